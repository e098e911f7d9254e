/*
 * Prints the line and barcode fields of a delivery label through ACBrETQ. Both methods read
 * position and size from a dynamic field object and shift the column by ColunasGap. Lines use the
 * field size as length and tamanhoFonte as thickness. Barcodes map a type name to a LibEscI9 style
 * before printing.
 */
namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {

        private void ImprimirCampoLinha(string ModeloImpressora, int ColunasGap, dynamic Campo)
        {
            int linha = (int)Campo.posLinha;
            int coluna = ColunasGap + (int)Campo.posColuna;

            bool isHorizontal = (bool)Campo.isHorizontal;
            int comprimento = 0;
            // For PPLA the size is multiplied by 10, so tamanho 5 gives length 50; other models
            // take the size unchanged.
            if (ModeloImpressora == "PPLA")
            {
                comprimento = ((int)Campo.tamanho) * 10;
            }
            else
            {
                comprimento = (int)Campo.tamanho;
            }

            int espessura = (int)Campo.tamanhoFonte;
            // Horizontal lines pass length then thickness as the two size arguments; vertical
            // lines swap them.
            if (isHorizontal)
            {
                ACBrETQ.ETQ_ImprimirLinha(linha, coluna, comprimento, espessura);
            }
            else
            {
                ACBrETQ.ETQ_ImprimirLinha(linha, coluna, espessura, comprimento);
            }
        }
        private void ImprimirCampoCodigoBarras(int ColunasGap, dynamic Campo, string Value)
        {
            // A null value prints nothing and also skips the type check below, so a bad type only
            // throws when a value exists.
            if (Value == null)
            {
                return;
            }
            string tipo = (string)Campo.tipoCodigoBarras;
            // The field's tamanhoFonte serves as the bar height here, as it serves as thickness
            // for lines.
            int AlturaCodigoBarras = (int)Campo.tamanhoFonte;
            int LinhaInicial = (int)Campo.posLinha;
            int ColunaInicial = ColunasGap + (int)Campo.posColuna;
            int Rotacao = 0;
            int espessura = (int)Campo.espessuraBarras;
            // Narrow bars are half the thickness by integer division, so thickness 1 would give
            // 0; it is raised to 1.
            int LarguraBarrasFinas = espessura / 2;
            if (espessura == 1)
            {
                LarguraBarrasFinas = 1;
            }

            // Only four type names are accepted; any other name, including null, throws before
            // printing.
            int estiloCodigoBarra = -1;
            if (tipo == "CODE_128")
            {
                estiloCodigoBarra = (int)LibEscI9.CodigoBarras.CODE_128;
            }
            else if (tipo == "EAN_13")
            {
                estiloCodigoBarra = (int)LibEscI9.CodigoBarras.EAN_13;
            }
            else if (tipo == "EAN_8")
            {
                estiloCodigoBarra = (int)LibEscI9.CodigoBarras.EAN_8;
            }
            else if (tipo == "UPC_A")
            {
                estiloCodigoBarra = (int)LibEscI9.CodigoBarras.UPC_A;
            }
            else
            {
                throw new System.ApplicationException("Não foi identificado o tipo do código de barra para ser usado na etiqueta.");
            }
            // Rotation is fixed at 0, and the human-readable text under the bars is never printed.
            ACBrETQ.ETQ_ImprimirBarras(
                Rotacao
                , estiloCodigoBarra
                , espessura
                , LarguraBarrasFinas
                , LinhaInicial
                , ColunaInicial
                , Value
                , AlturaCodigoBarras
                ,(int)LibEscI9.ETQSimNao.Nao //NaoMostra_Texto
            );
        }

    }
}
