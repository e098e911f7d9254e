/*
 * Signals that the portal rejected the CNPJ number itself, tagging it with the code
 * E_cnpj_invalido.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CNPJ.Exceptions
{
    class ErroCNPJInvalidoException : BaseException
    {

        public ErroCNPJInvalidoException(string message) : this(message, null)
        {
        }

        public ErroCNPJInvalidoException(string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "E_cnpj_invalido";
        }
    }
}
