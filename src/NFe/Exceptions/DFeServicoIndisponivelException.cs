/*
 * Exception with the fixed code E_dfe_servico_indisponivel; all constructors end in the (message,
 * inner) one, and the cause-only form uses the same certificate message as
 * DFeErroDesconhecidoException.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.NFe.Exceptions
{
    class DFeServicoIndisponivelException : BaseException
    {
        public DFeServicoIndisponivelException(Exception cause) : this("Ocorreu um erro ao comunicar com o certificado digital. Verifique se seu Certificado Digital está instalado e conectado ao seu computador", cause)
        {
        }

        public DFeServicoIndisponivelException(string message) : this(message, null)
        {
        }

        public DFeServicoIndisponivelException(string message, Exception inner) : base(message, inner)
        {
            this.CodigoErro = "E_dfe_servico_indisponivel";
            if (inner != null)
            {
                // Copies the inner exception's message only when there is one; the message-only
                // constructor leaves Causa unset.
                this.Causa = inner.Message;
            }
        }
    }
}
