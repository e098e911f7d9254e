/*
 * Defines the label-printing error, which always carries an error code.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.Impressoras.Exceptions
{
    class ErroImpressaoEtiqueta : BaseException
    {
        public ErroImpressaoEtiqueta(string codigo, string message) : this(codigo, message, null)
        {
        }

        public ErroImpressaoEtiqueta(string codigo, string message, Exception inner)
            : base(message, inner)
        {
            this.CodigoErro = codigo;
            // A null or empty code is replaced with a fixed generic code.
            if (String.IsNullOrEmpty(this.CodigoErro))
            {
                this.CodigoErro = "E_erro_generico_impressao_etiquetas";
            }
        }
    }
}
