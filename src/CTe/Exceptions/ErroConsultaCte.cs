/*
 * A portal query error whose code is chosen by the thrower, such as E_nfe_cancelada, and carried
 * in CodigoErro with the message.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CTe.Exceptions
{
    class ErroConsultaCte : BaseException
    {
        public ErroConsultaCte(string codigo, string message) : this(codigo, message, null) { }
        public ErroConsultaCte(string codigo, string message, Exception inner) : base(message, inner)
        {
            this.CodigoErro = codigo;
        }

    }
}
