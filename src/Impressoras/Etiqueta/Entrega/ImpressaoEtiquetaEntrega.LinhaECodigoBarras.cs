namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {

        /// <summary>
        /// Draws one line field: row and column come from the field, shifted right by ColunasGap,
        /// and the length is scaled per printer language.
        /// </summary>
        private void ImprimirCampoLinha(string ModeloImpressora, int ColunasGap, dynamic Campo)
        {
            int coluna = (int)Campo.posLinha;
            int valori = ColunasGap + (int)Campo.posColuna;

            bool isHorizontal = (bool)Campo.isHorizontal;
            int valori2 = 0;
            if (ModeloImpressora == "PPLA")
            {
                // PPLA takes length in finer units, so a size of 5 becomes 50; other languages get
                // the size as is.
                valori2 = ((int)Campo.tamanho) * 10;
            }
            else
            {
                valori2 = (int)Campo.tamanho;
            }
            int linha = valori2;

            int tam = (int)Campo.tamanhoFonte;
            if (isHorizontal)
            {
                ACBrETQ.ETQ_ImprimirLinha(coluna, valori, linha, tam);
            }
            else
            {
                // Vertical lines swap length and thickness, so the same pair draws down instead of
                // across.
                ACBrETQ.ETQ_ImprimirLinha(coluna, valori, tam, linha);
            }
        }
        /// <summary>
        /// A null value prints nothing; an unknown barcode type throws and stops the label.
        /// </summary>
        private void ImprimirCampoCodigoBarras(int ColunasGap, dynamic Campo, string Value)
        {
            if (Value == null)
            {
                return;
            }
            string tipo = (string)Campo.tipoCodigoBarras;
            int LarguraArea = (int)Campo.tamanhoFonte;
            int LarguraBarrasFinas = (int)Campo.posLinha;
            int val = ColunasGap + (int)Campo.posColuna;
            int RazaoFimPq = 0;
            int espessura = (int)Campo.espessuraBarras;
            // Wide bars are half the thickness by integer division, so thickness 1 would give 0;
            // it is raised to 1.
            int LarguraBarrasLargas = espessura / 2;
            if (espessura == 1)
            {
                LarguraBarrasLargas = 1;
            }

            int digitos = -1;
            if (tipo == "CODE_128")
            {
                digitos = (int)LibEscI9.CodigoBarras.CODE_128;
            }
            else if (tipo == "EAN_13")
            {
                digitos = (int)LibEscI9.CodigoBarras.EAN_13;
            }
            else if (tipo == "EAN_8")
            {
                digitos = (int)LibEscI9.CodigoBarras.EAN_8;
            }
            else if (tipo == "UPC_A")
            {
                digitos = (int)LibEscI9.CodigoBarras.UPC_A;
            }
            else
            {
                throw new System.ApplicationException("Não foi identificado o tipo do código de barra para ser usado na etiqueta.");
            }
            // The last argument keeps the human-readable text from printing under the bars.
            ACBrETQ.ETQ_ImprimirBarras(
                RazaoFimPq
                , digitos
                , espessura
                , LarguraBarrasLargas
                , LarguraBarrasFinas
                , val
                , Value
                , LarguraArea
                ,(int)LibEscI9.ETQSimNao.Nao //NaoMostra_Texto
            );
        }

    }
}
