/*
 * Sends one label field to the matching print routine, choosing the routine by which optional
 * properties the dynamic field descriptor carries; a null field, or one whose imprime flag is
 * false, prints nothing.
 */
using System.Management;
using System.Windows.Forms;
using System.Net.Sockets;
using ModuloSeguranca.Impressoras.Etiqueta;
using Newtonsoft.Json;

namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {
        private void ImprimirCampo(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value)
        {
            if (Campo == null) { }
            else if ((bool)Campo.imprime)
            {

                // Checks run in order and the first match wins, so a field with both a barcode
                // type and a title prints as a barcode.
                if (Campo.tipoCodigoBarras != null)
                {
                    this.ImprimirCampoCodigoBarras(ColunasGap, Campo, Value);
                }
                else if (Campo.titulo != null)
                {
                    // A titled field prints its own title text, and Value is not used.
                    this.ImprimirCampoTexto(ModeloImpressora, ColunasGap, Campo, (string)Campo.titulo);
                }
                else if (Campo.campoIsTipoLinha != null)
                {
                    this.ImprimirCampoLinha(ModeloImpressora, ColunasGap, Campo);
                }
                else if (Campo.quantidadeLinhas != null)
                {
                    // The dynamic line count is cast to int before the multi-line text routine
                    // receives it.
                    int quantidadeLinhas = (int)Campo.quantidadeLinhas;
                    this.ImprimirCampoTextoMultiplasLinhas(ModeloImpressora, ColunasGap, Campo, Value, quantidadeLinhas);
                }
                else
                {
                    this.ImprimirCampoTexto(ModeloImpressora, ColunasGap, Campo, Value);
                }
            }
        }
    }
}
