/*
 * Signals that the portal found no company registered under the given CNPJ, with the code
 * E_cnpj_nao_encontrado.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CNPJ.Exceptions
{
    class ErroCNPJNaoEncontradoException : BaseException
    {

        public ErroCNPJNaoEncontradoException(string message) : this(message, null)
        {
        }

        public ErroCNPJNaoEncontradoException(string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "E_cnpj_nao_encontrado";
        }
    }
}
