using System;
namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        /// <summary>
        /// Returns true only when ImprimirInterno completes without throwing; any exception is
        /// converted into a false result instead of propagating.
        /// </summary>
        public bool Imprimir(dynamic EtiquetaConfig, dynamic DadosProduto, String PortaImpressora, String ModeloImpressora)
        {
            try
            {
                ImprimirInterno(EtiquetaConfig, DadosProduto, PortaImpressora, ModeloImpressora);
                return true;
            }
            catch (Exception e)
            {
                BelbefenLogger.Log(e.Message);
                // Printer is deactivated after failure.
                int ret = ACBrETQ.ETQ_Desativar();
                // A failure to deactivate is only logged, so the print failure is still
                // reported as false.
                try
                {
                    ACBrETQ.CheckResult(ret);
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
