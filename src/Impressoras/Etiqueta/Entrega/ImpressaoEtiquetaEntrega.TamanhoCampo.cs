/*
 * Shortens a label field's text until its estimated printed width fits the field's tamanho. The
 * estimate multiplies the character count by a per-character width derived from tamanhoFonte,
 * which for ZPL printers first goes through a fixed table, and rounds up.
 */
using System;
using System.Text;
using System.Windows;

namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {
        private static readonly double SPACE_LETTER = 0.6666666666666667;

        #region Validar Tamanho Campo
        private string ValidarTamanhoCampo(dynamic Campo, string Value, string ModeloImpressora)
        {
            var utf8 = Encoding.UTF8;
            // The UTF-8 round trip replaces unpaired surrogate characters with U+FFFD before
            // measuring.
            string texto = utf8.GetString(utf8.GetBytes(Value));
            int TamanhoMaximoCampo = (int)Campo.tamanho;
            int TamanhoNecessario = 0;
            do
            {
                TamanhoNecessario = CalcularTamanhoNecessarioCampo(Campo, texto, ModeloImpressora);
                if (TamanhoNecessario > TamanhoMaximoCampo)
                {
                    // Drops one trailing character per pass and re-measures; an empty string
                    // measures 0.
                    texto = texto.Substring(0, texto.Length - 1);
                }
            }
            while (TamanhoNecessario > TamanhoMaximoCampo);
            return texto;
        }
        #endregion
        #region Calcular Tamanho Necessario Campo Zebra
        private int CalcularTamanhoNecessarioCampo(dynamic Campo, string Value, string ModeloImpressora)
        {
            double TamanhoFonte = Campo.tamanhoFonte;
            int TamanhoString = Value.Length;
            if (ModeloImpressora == "ZPL")
            {
                TamanhoFonte = converterTamanhoFonteZpl(TamanhoFonte);
            }
            // Example: ZPL font 3 maps to 2.33, about 1.553 per character, so 10 characters give
            // 15.53, rounded up to 16.
            var TemporarioValorReal = (SPACE_LETTER * TamanhoFonte) * TamanhoString;
            double truncated = Math.Truncate(TemporarioValorReal);
            double fractional = TemporarioValorReal - truncated;
            if (fractional > 0)
            {
                truncated++;
            }
            return Convert.ToInt32(truncated);
        }

        private double converterTamanhoFonteZpl(double TamanhoFonte)
        {
            // The cast drops any fractional size, so 2.7 uses case 2. Sizes outside 1–6 get the
            // same value as case 2.
            switch ((int)TamanhoFonte)
            {
                case 1:
                    return 1.23;
                case 2:
                    return 1.9;
                case 3:
                    return 2.33;
                case 4:
                    return 2.5;
                case 5:
                    return 3.10;
                case 6:
                    return 3.82;
                default:
                    return 1.9;
            }
        }
        #endregion
    }
}
