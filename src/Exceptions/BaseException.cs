using System;

namespace ModuloSeguranca.Exceptions
{
    /// <summary>
    /// Base of the program's coded errors: CodigoErro ("E_...") and Causa go back to the caller in
    /// the error reply.
    /// </summary>
    public class BaseException : Exception
    {
        public string CodigoErro { get; set; }

        public string Causa { get; set; }

        public BaseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
