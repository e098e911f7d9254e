/*
 * Prints label text fields through ACBrETQ, reading font size, position and maximum width from a
 * dynamic field configuration. Single-line fields get the configured label prepended and are
 * fitted by ValidarTamanhoCampo. Multi-line fields are word-wrapped, with
 * CalcularTamanhoNecessarioCampo measuring each candidate line. Both paths add the caller's column
 * gap and send output through imprimirTexto, which picks a font for the printer model.
 */
using System;
using System.Text;

namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {
        private void ImprimirCampoTexto(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value)
        {
            if (Value == null)
            {
                Value = "";
            }
            string labelText = (string)Campo.nomeConfigurado;

            if (labelText != null && labelText.Length > 0)
            {
                // The label and value are joined before fitting, so a long label leaves less room
                // for the value.
                Value = labelText + " " + Value;
            }

            Value = ValidarTamanhoCampo(Campo, Value, ModeloImpressora);
            int tamanhoFonte = (int)Campo.tamanhoFonte;
            int Linha = (int)Campo.posLinha;
            int Coluna = ColunasGap + (int)Campo.posColuna;
            int Orientacao = 0;

            imprimirTexto(ModeloImpressora, Orientacao, tamanhoFonte, Linha, Coluna, Value);
        }

        private void ImprimirCampoTextoMultiplasLinhas(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value, int QuantidadeLinhas)
        {
            if (Value == null)
            {
                Value = "";
            }

            int tamanhoFonte = (int)Campo.tamanhoFonte;
            int Coluna = ColunasGap + (int)Campo.posColuna;
            int Orientacao = 0;
            int Linha = (int)Campo.posLinha;

            // Lines are printed from the highest row downward. With posLinha 10, font size 2 and 3
            // lines, the rows are 14, 12, then 10, so the last allowed line lands on posLinha.
            Linha += (QuantidadeLinhas - 1) * tamanhoFonte;

            Encoding utf8 = Encoding.UTF8;
            // Round-tripping through UTF-8 turns any unpaired surrogate into U+FFFD; other text
            // comes back unchanged.
            string text = utf8.GetString(utf8.GetBytes(Value));

            int tamanhoMaxTexto = (int)Campo.tamanho;

            //Quebra de linhas
            int Tamanho = 0;
            int LinhaAtual = 1;
            // Each newline-separated paragraph starts a fresh line, and an empty paragraph still
            // prints an empty line if rows remain.
            foreach (var stringDaLinha in text.Split('\n'))
            {
                string[] s = stringDaLinha.Split(' ');
                string acumulador = s[0];

                for (int i = 1; i < s.Length; i++)
                {
                    // This check comes before measuring, so no more words are processed once the
                    // row budget is spent.
                    if (LinhaAtual > QuantidadeLinhas)
                    {
                        break;
                    }

                    Tamanho = CalcularTamanhoNecessarioCampo(Campo, acumulador + " " + s[i], ModeloImpressora);

                    // The comparison is strict, so a candidate exactly as wide as tamanho moves to
                    // the next line.
                    if (Tamanho < tamanhoMaxTexto)
                    {
                        acumulador = acumulador + " " + s[i];
                        continue;
                    }

                    // A single word wider than the limit is never split here; it only passes
                    // through ValidarTamanhoCampo.
                    acumulador = ValidarTamanhoCampo(Campo, acumulador, ModeloImpressora);
                    imprimirTexto(ModeloImpressora, Orientacao, tamanhoFonte, Linha, Coluna, acumulador);
                    LinhaAtual++;
                    Linha -= tamanhoFonte;
                    acumulador = s[i];
                }

                // Leftover words of a paragraph that ran out of rows are dropped, and every later
                // paragraph stops at this same check.
                if (LinhaAtual > QuantidadeLinhas)
                {
                    continue;
                }

                acumulador = ValidarTamanhoCampo(Campo, acumulador, ModeloImpressora);
                imprimirTexto(ModeloImpressora, Orientacao, tamanhoFonte, Linha, Coluna, acumulador);
                LinhaAtual++;
                Linha -= tamanhoFonte;
            }
        }

        private void imprimirTexto(string ModeloImpressora, int Orientacao, int TamanhoFonte, int Linha, int Coluna, string Value)
        {
            // Only the exact string "ZPL" selects named fonts; any other model gets the numeric
            // size as its font.
            if (ModeloImpressora == "ZPL")
            {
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
                    // Sizes outside 1 to 6 fall back to the same font as size 2.
                    default:
                        ACBrETQ.ETQ_ImprimirTexto(Orientacao, "Q", 1, 1, Linha, Coluna, Value, 0, false);
                        break;

                }
            }
            else
            {
                ACBrETQ.ETQ_ImprimirTexto(Orientacao, TamanhoFonte, 1, 1, Linha, Coluna, Value, 0, false);

            }
        }
    }
}
