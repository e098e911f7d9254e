/*
 * Prints a product-label text field across a limited number of lines, wrapping words by an
 * estimated printed width. ImprimirCampoTextoMultiplasLinhas splits the value into paragraphs and
 * words, measures each candidate line with CalcularTamanhoNecessarioCampo, trims any line still
 * too wide with ValidarTamanhoCampo, and sends it to imprimirTexto, which calls ACBrETQ. The width
 * estimate is SPACE_LETTER times a font factor times the character count, with ZPL sizes mapped
 * through converterTamanhoFonteZpl. Row positions start at the largest value and drop by the font
 * size for each printed line.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NSoup;
using NSoup.Nodes;
using NSoup.Select;
using System;
using System.Text;
using System.Dynamic;

namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        /// <summary>
        /// Width units per character per font unit; for example, non-ZPL font 2 with 10 characters
        /// gives 0.6667*2*10 = 13.33, rounded up to 14.
        /// </summary>
        private static readonly double SPACE_LETTER = 0.6666666666666667;

        private void ImprimirCampoTextoMultiplasLinhas(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value, int QuantidadeLinhas)
        {
            if (Value == null) Value = "";
            String prefixo = (string)Campo.nomeConfigurado;
            if (prefixo != null && prefixo.Length > 0)
            {
                Value = prefixo + " " + Value;
            }

            int tamanhoFonte = (int)Campo.tamanhoFonte;
            int colunaInicio = ColunasGap + (int)Campo.posColuna;
            int orientacao = 0;
            // Example: configured row 10, 3 lines, font 2 gives rows 14, 12 and 10, so the last
            // possible line lands on the configured row.
            int posLinha = (int)Campo.posLinha + ((QuantidadeLinhas - 1) * tamanhoFonte); // Baseado na quantidade de linhas utilizada no texto


            Encoding utf8 = System.Text.Encoding.UTF8;
            string text = utf8.GetString(utf8.GetBytes(Value));

            int tamanho = (int)Campo.tamanho;
            int tamanhoNecessario = 0;
            int countLinha = 1;
            string[] splitNovaLinha = text.Split('\n');

            for (int i = 0; i < splitNovaLinha.Length; i++)
            {
                // Consecutive spaces produce empty words, which are kept and rejoined as extra
                // spaces.
                string[] splited = splitNovaLinha[i].Split(' ');
                String textoTotal = splited[0];
                for (int j = 1; j < splited.Length; j++)
                {
                    // Once every allowed line is printed, the remaining words are skipped and the
                    // check after this loop prints nothing more.
                    if (countLinha > QuantidadeLinhas)
                    {
                        break;
                    }

                    tamanhoNecessario = CalcularTamanhoNecessarioCampo(Campo, textoTotal + " " + splited[j], ModeloImpressora);
                    // Because the test is >=, a line that would exactly fill the field also wraps.
                    // A single word wider than the field is not split across lines;
                    // ValidarTamanhoCampo cuts it instead.
                    if (tamanhoNecessario >= tamanho)
                    {
                        textoTotal = ValidarTamanhoCampo(Campo, textoTotal, ModeloImpressora);
                        imprimirTexto(ModeloImpressora, orientacao, tamanhoFonte, posLinha, colunaInicio, textoTotal);
                        countLinha++;
                        posLinha -= tamanhoFonte;
                        textoTotal = splited[j];
                    }
                    else
                    {
                        textoTotal = textoTotal + " " + splited[j];
                    }
                }

                // Prints what is left of each paragraph, so every newline starts a new printed
                // line, even after a short paragraph.
                if (countLinha <= QuantidadeLinhas)
                {
                    textoTotal = ValidarTamanhoCampo(Campo, textoTotal, ModeloImpressora);
                    imprimirTexto(ModeloImpressora, orientacao, tamanhoFonte, posLinha, colunaInicio, textoTotal);
                    countLinha++;
                    posLinha -= tamanhoFonte;
                }
            }
        }

        private void imprimirTexto(string ModeloImpressora, int Orientacao, int TamanhoFonte, int Linha, int Coluna, string Value)
        {
            if (ModeloImpressora == "ZPL")
            {
                // Sizes 1 to 6 select ZPL fonts P to U; any other size falls back to Q, matching
                // size 2, just as converterTamanhoFonteZpl defaults to the size 2 factor.
                switch (TamanhoFonte)
                {
                    case 1:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "P", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    case 2:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "Q", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    case 3:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "R", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    case 4:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "S", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    case 5:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "T", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    case 6:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "U", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                    default:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "Q", 1, 1, Linha, Coluna, Value, 0, false);
                        break;
                }
            }
            else
            {
                // Non-ZPL models receive the numeric font size unchanged.
                ACBrETQ.ETQ_ImprimirTexto(Orientacao, TamanhoFonte, 1, 1, Linha, Coluna, Value, 0, false);
            }
        }

        private string ValidarTamanhoCampo(dynamic Campo, string Value, string ModeloImpressora)
        {
            Encoding utf8 = System.Text.Encoding.UTF8;
            string retorno = utf8.GetString(utf8.GetBytes(Value));

            int tamanho = (int)Campo.tamanho;
            int tamanhoNecessario = 0;
            bool tamanhoExcedido;

            // Removes one character from the end at a time until the estimate fits. An empty
            // string measures 0, so the loop stops there for any non-negative field width; with a
            // negative width, Substring on an empty string throws ArgumentOutOfRangeException.
            do
            {
                tamanhoNecessario = CalcularTamanhoNecessarioCampo(Campo, retorno, ModeloImpressora);
                tamanhoExcedido = tamanhoNecessario > tamanho;
                if (tamanhoExcedido)
                {
                    retorno = retorno.Substring(0, retorno.Length - 1);
                }
            } while (tamanhoExcedido);

            return retorno;
        }

        private int CalcularTamanhoNecessarioCampo(dynamic Campo, string Value, string ModeloImpressora)
        {
            double tamanhoFonte = Campo.tamanhoFonte;
            int tamanhoCampo = Value.Length;
            if (ModeloImpressora == "ZPL")
            {
                tamanhoFonte = converterTamanhoFonteZpl(tamanhoFonte);
            }
            double letterInPixel = SPACE_LETTER * tamanhoFonte * tamanhoCampo;
            double result = Math.Truncate(letterInPixel);
            double difference = letterInPixel - result;
            // Rounds any fractional width up, so a partly used unit counts as a whole one.
            if (difference > 0) result++;

            return Convert.ToInt32(result);
        }
        private double converterTamanhoFonteZpl(double TamanhoFonte)
        {
            // The cast truncates, so a size of 2.7 is treated as 2.
            switch ((int)TamanhoFonte)
            {
                case 1: return 1.23;
                case 2: return 1.9;
                case 3: return 2.33;
                case 4: return 2.5;
                case 5: return 3.1;
                case 6: return 3.82;
                default: return 1.9;
            }
        }
    }
}
