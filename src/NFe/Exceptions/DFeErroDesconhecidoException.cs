/*
 * Exception with the fixed code E_dfe_erro_desconhecido; every constructor ends in the (message,
 * inner) one, and the cause-only form supplies a default message about the digital certificate.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.NFe.Exceptions
{
    class DFeErroDesconhecidoException : BaseException
    {
        public DFeErroDesconhecidoException(Exception cause) : this("Ocorreu um erro ao comunicar com o certificado digital. Verifique se seu Certificado Digital está instalado e conectado ao seu computador", cause)
        {
        }

        public DFeErroDesconhecidoException(string message) : this(message, null)
        {
        }

        public DFeErroDesconhecidoException(string message, Exception inner) : base(message, inner)
        {
            this.CodigoErro = "E_dfe_erro_desconhecido";
            // Causa is set only when an inner exception exists, so the message-only constructor
            // leaves it unset.
            if (inner != null)
            {
                this.Causa = inner.Message;
            }
        }
    }
}
