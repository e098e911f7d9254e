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
                // Printer is deactivated after failure; if CheckResult throws here, that exception
                // escapes and no false is returned.
                int ret = ACBrETQ.ETQ_Desativar();
                ACBrETQ.CheckResult(ret);
                return false;
            }
        }
    }
}
