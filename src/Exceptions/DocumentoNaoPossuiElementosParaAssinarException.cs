using System;

namespace ModuloSeguranca.Exceptions
{
    /// <summary>
    /// The XML has no element of the type asked to be signed.
    /// </summary>
    class DocumentoNaoPossuiElementosParaAssinarException : BaseException
    {
        public DocumentoNaoPossuiElementosParaAssinarException(string message) : this(message, null)
        {
        }

        public DocumentoNaoPossuiElementosParaAssinarException(string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "E_documento_sem_elementos_assinar";
        }
    }
}
