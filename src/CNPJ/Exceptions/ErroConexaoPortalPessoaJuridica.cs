/*
 * Signals a failure to reach or read the Receita Federal portal, with the code conexao_portal_cnpj
 * and an optional status text.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CNPJ.Exceptions
{
    class ErroConexaoPortalPessoaJuridica : BaseException
    {
        public string StatusCode { get; set; }
        public ErroConexaoPortalPessoaJuridica() : this(null, "Erro ao conectar com o Portal de Consulta Pessoa Jurídica")
        { }

        public ErroConexaoPortalPessoaJuridica(string StatusCode, string message) : this(StatusCode, message, null)
        {
            
        }

        public ErroConexaoPortalPessoaJuridica(string message) : this(null, message)
        { }

        /// <summary>
        /// Every other constructor chains here. StatusCode stays null unless given, and
        /// ConsultaCnpj passes status names such as WebExceptionStatus values.
        /// </summary>
        public ErroConexaoPortalPessoaJuridica(string StatusCode, string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "conexao_portal_cnpj";
            this.StatusCode = StatusCode;
        }
    }
}
