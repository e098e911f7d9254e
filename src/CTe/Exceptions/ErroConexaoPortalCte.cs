/*
 * A portal connection failure with fixed code conexao_portal_cte; the constructors without a
 * status pass null, and the parameterless one also supplies a default message.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CTe.Exceptions
{
    class ErroConexaoPortalCte : BaseException
    {
        /// <summary>
        /// Callers store a WebException status name, an HTTP status name or "500" here.
        /// </summary>
        public string StatusCode { get; set; }

        public ErroConexaoPortalCte() : this(null, "Erro ao conectar com o Portal de CT-e") { }

        public ErroConexaoPortalCte(string StatusCode, string message) : this(StatusCode, message, null) { }
        public ErroConexaoPortalCte(string message) : this(null, message) { }
        public ErroConexaoPortalCte(string StatusCode, string message, Exception inner) : base(message, inner)
        {
            this.CodigoErro = "conexao_portal_cte";
            this.StatusCode = StatusCode;
        }
    }
}
