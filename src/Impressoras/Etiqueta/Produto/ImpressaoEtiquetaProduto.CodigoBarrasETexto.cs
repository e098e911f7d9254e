using Newtonsoft.Json.Linq;
using System;
using System.Management;
using System.Web;
using System.Windows.Forms;

namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        private void ImprimirCampoCodigoBarras(int ColunasGap, dynamic Campo, string Value)
        {
            // A null value prints nothing here, while ImprimirCampoTexto prints a null value as
            // empty text.
            if (Value == null) return;

            string TipoCodigoBarras = (string)(Campo.tipoCodigoBarras);
            int TamanhoFonte = (int)Campo.tamanhoFonte;
            int LinhaInicial = (int)Campo.posLinha;
            int ColunaInicial = ColunasGap + (int)Campo.posColuna;

            int Rotacao = 0;
            int EspessuraBarras = (int)Campo.espessuraBarras;
            // The narrow bar is half the configured width by integer division, so 2 gives 1 and 3
            // gives 1; a width of 1 would give 0, which the next line raises to 1.
            int Espessura = EspessuraBarras / 2;
            if (EspessuraBarras == 1) Espessura = 1;
            int estiloCodigoBarra = -1;
            // Any other type name, such as QR_CODE, throws before anything is sent to the printer.
            if (TipoCodigoBarras == "CODE_128") estiloCodigoBarra = (int)LibEscI9.CodigoBarras.CODE_128;
            else if (TipoCodigoBarras == "EAN_13") estiloCodigoBarra = (int)LibEscI9.CodigoBarras.EAN_13;
            else if (TipoCodigoBarras == "EAN_8") estiloCodigoBarra = (int)LibEscI9.CodigoBarras.EAN_8;
            else if (TipoCodigoBarras == "UPC_A") estiloCodigoBarra = (int)LibEscI9.CodigoBarras.UPC_A;
            else throw new ApplicationException("Não foi identificado o tipo do código de barra para ser usado na etiqueta.");
            ACBrETQ.ETQ_ImprimirBarras(Rotacao, estiloCodigoBarra, EspessuraBarras, Espessura, LinhaInicial, ColunaInicial, Value, TamanhoFonte, (int)LibEscI9.ETQSimNao.Nao);
        }



        private void ImprimirCampoTexto(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value)
        {

            // With no value, a configured prefix is still printed on its own.
            if (Value == null) Value = "";
            string prefixo = (string)Campo.nomeConfigurado;
            if (prefixo != null && prefixo.Length > 0)
            {
                // A single space joins the two, so "Para:" and "ANA" print as "Para: ANA".
                Value = prefixo + " " + Value;
            }
            // The check runs after the prefix is added, so the prefix counts toward the field's
            // size.
            Value = ValidarTamanhoCampo(Campo, Value, ModeloImpressora);
            int TamanhoFonte = (int)Campo.tamanhoFonte;
            int LinhaInicial = (int)Campo.posLinha;
            int ColunaInicial = ColunasGap + (int)Campo.posColuna;
            int Rotacao = 0;
            imprimirTexto(ModeloImpressora, Rotacao, TamanhoFonte, LinhaInicial, ColunaInicial, Value);
        }
    }
}
