using System;
using System.Collections.Generic;
using System.IO;

namespace ModuloSeguranca.Impressoras
{
    /// <summary>
    /// Reads and writes one key of an ini file the way the Windows profile functions do: sections
    /// and keys match without regard to case, a missing key reads as "", and writing a null value
    /// removes the key. The file is created on the first write.
    /// </summary>
    public class IniFile
    {
        private readonly string caminho;

        public IniFile(string caminho)
        {
            this.caminho = caminho;
        }

        public string Read(string chave, string secao)
        {
            List<string> linhas = LerLinhas();
            int inicio = InicioSecao(linhas, secao);
            for (int i = inicio; inicio >= 0 && i < linhas.Count && !IsSecao(linhas[i]); i++)
            {
                if (IsChave(linhas[i], chave))
                {
                    return linhas[i].Substring(linhas[i].IndexOf('=') + 1).Trim();
                }
            }
            return "";
        }

        public void Write(string chave, string valor, string secao)
        {
            List<string> linhas = LerLinhas();
            int inicio = InicioSecao(linhas, secao);
            if (inicio < 0)
            {
                if (valor == null)
                {
                    return;
                }
                linhas.Add("[" + secao + "]");
                inicio = linhas.Count;
            }

            int fim = inicio;
            while (fim < linhas.Count && !IsSecao(linhas[fim]))
            {
                if (IsChave(linhas[fim], chave))
                {
                    linhas.RemoveAt(fim);
                    continue;
                }
                fim++;
            }
            // A new value goes after the section's last non-blank line.
            while (fim > inicio && linhas[fim - 1].Trim() == "")
            {
                fim--;
            }
            if (valor != null)
            {
                linhas.Insert(fim, chave + "=" + valor);
            }
            File.WriteAllLines(caminho, linhas);
        }

        private List<string> LerLinhas()
        {
            return File.Exists(caminho) ? new List<string>(File.ReadAllLines(caminho)) : new List<string>();
        }

        /// <summary>
        /// Index of the first line after the section's header, or -1 when the file lacks it.
        /// </summary>
        private static int InicioSecao(List<string> linhas, string secao)
        {
            for (int i = 0; i < linhas.Count; i++)
            {
                if (IsSecao(linhas[i]) && string.Equals(linhas[i].Trim().Trim('[', ']').Trim(), secao, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1;
                }
            }
            return -1;
        }

        private static bool IsSecao(string linha)
        {
            return linha.TrimStart().StartsWith("[");
        }

        private static bool IsChave(string linha, string chave)
        {
            int igual = linha.IndexOf('=');
            return igual > 0 && string.Equals(linha.Substring(0, igual).Trim(), chave, StringComparison.OrdinalIgnoreCase);
        }
    }
}
