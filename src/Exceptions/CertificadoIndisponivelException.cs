using System;

namespace ModuloSeguranca.Exceptions
{
    /// <summary>
    /// The certificate's private key could not be opened. Causa copies the inner exception's
    /// message when there is one.
    /// </summary>
    class CertificadoIndisponivelException : BaseException
    {
        public CertificadoIndisponivelException() : this(null)
        {
        }

        public CertificadoIndisponivelException(Exception inner) : base("Ocorreu um erro ao comunicar com o certificado digital. Verifique se seu Certificado Digital está instalado e conectado ao seu computador", inner)
        {
            CodigoErro = "E_certificado_indisponivel";
            if (inner != null)
            {
                Causa = inner.Message;
            }
        }
    }
}
