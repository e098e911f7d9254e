using System;

namespace ModuloSeguranca.Exceptions
{
    /// <summary>
    /// The user's certificate store could not be read.
    /// </summary>
    class RepositorioDeCertificadoIndisponivel : BaseException
    {
        public RepositorioDeCertificadoIndisponivel(string message) : this(message, null)
        {
        }

        public RepositorioDeCertificadoIndisponivel(string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "E_repositorio_certificado_indisponivel";
        }
    }
}
