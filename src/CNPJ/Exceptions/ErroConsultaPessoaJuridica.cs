using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CNPJ.Exceptions
{
    /// <summary>
    /// Carries a query error whose code is chosen by the caller, such as E_captcha_invalido or an
    /// HTTP status name.
    /// </summary>
    class ErroConsultaPessoaJuridica : BaseException
    {
        public ErroConsultaPessoaJuridica(string codigo, string message) : this(codigo, message, null)
        {
        }
        public ErroConsultaPessoaJuridica(string codigo, string message, Exception inner) : base(message, inner)
        {
            CodigoErro = codigo;
        }
    }
}
