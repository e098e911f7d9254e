/*
 * Gives the portal's "service unavailable" reply its own exception type, fixing the code to
 * E_servico_indisponivel whatever message is passed.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.CNPJ.Exceptions
{
    /// <summary>
    /// Exceção ao estar indisponível o serviço
    /// </summary>
    class ErroServicoIndisponivelException : BaseException
    {

        public ErroServicoIndisponivelException(string message) : this(message, null)
        {
        }

        public ErroServicoIndisponivelException(string message, Exception inner) : base(message, inner)
        {
            CodigoErro = "E_servico_indisponivel";
        }
    }
}
