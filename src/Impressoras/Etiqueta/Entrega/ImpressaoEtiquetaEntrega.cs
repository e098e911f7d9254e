/*
 * Runs a delivery label print and turns any thrown exception into a false result: the message is
 * logged and ETQ_Desativar is called before returning.
 */
using ModuloSeguranca.Impressoras;
using System;

namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {
        public bool Imprimir(dynamic EtiquetaConfig, dynamic DadosProduto, string PortaImpressora, string ModeloImpressora)
        {
            try
            {
                // True is returned only when ImprimirInterno completes without throwing.
                ImprimirInterno(EtiquetaConfig, DadosProduto, PortaImpressora, ModeloImpressora);
                return true;
            }
            catch (Exception ex)
            {
                BelbefenLogger.Log(ex.Message);
                // The code from ETQ_Desativar is passed to CheckResult, whose exceptions are
                // caught below.
                int resultado = ACBrETQ.ETQ_Desativar();
                // A failure to deactivate is only logged, so the print failure is still
                // reported as false.
                try
                {
                    ACBrETQ.CheckResult(resultado);
                }
                catch (Exception erroDesativar)
                {
                    BelbefenLogger.Log(erroDesativar.Message);
                }
                return false;
            }
        }
    }
}
