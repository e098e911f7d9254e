// Stand-in for the entry points of the ACBr label-printer library (ACBrLib ETQ), a device driver
// that is not available here. It reads the port from the [ETQ] section of the ini file it is
// given, records each command as one readable line, and writes the recorded label to the port
// (a device or plain file) when asked to print.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ModuloSeguranca.Impressoras
{
    public static class ACBrETQ
    {
        private static string porta;
        private static string modelo;
        private static FileStream saida;
        private static readonly List<string> etiqueta = new List<string>();
        private static string ultimaMensagem = "";

        /// <summary>
        /// The library uses eChaveCrypt to decrypt protected values in the ini file; this stub
        /// ignores it and reads only Porta and Modelo.
        /// </summary>
        public static int ETQ_Inicializar(string eArqConfig, string eChaveCrypt)
        {
            if (!File.Exists(eArqConfig))
            {
                return Falha(-1, "Arquivo de configuração não encontrado: " + eArqConfig);
            }
            IniFile ini = new IniFile(eArqConfig);
            porta = ini.Read("Porta", "ETQ");
            modelo = ini.Read("Modelo", "ETQ");
            return 0;
        }

        public static int ETQ_Ativar()
        {
            if (string.IsNullOrEmpty(porta))
            {
                return Falha(-10, "Porta da impressora não configurada");
            }
            try
            {
                saida = new FileStream(porta, FileMode.OpenOrCreate, FileAccess.Write);
                if (saida.CanSeek)
                {
                    saida.Seek(0, SeekOrigin.End);
                }
                etiqueta.Clear();
                return 0;
            }
            catch (Exception e)
            {
                return Falha(-11, "Não foi possível abrir a porta " + porta + ": " + e.Message);
            }
        }

        public static int ETQ_ImprimirTexto(int orientacao, string fonte, int multiplicadorH, int multiplicadorV, int vertical, int horizontal, string texto, int subFonte, bool imprimirReverso)
        {
            return Registrar("TEXTO orientacao=" + orientacao + " fonte=" + fonte + " multH=" + multiplicadorH + " multV=" + multiplicadorV
                + " linha=" + vertical + " coluna=" + horizontal + " subFonte=" + subFonte + " reverso=" + imprimirReverso + " texto=" + texto);
        }

        public static int ETQ_ImprimirTexto(int orientacao, int fonte, int multiplicadorH, int multiplicadorV, int vertical, int horizontal, string texto, int subFonte, bool imprimirReverso)
        {
            return ETQ_ImprimirTexto(orientacao, fonte.ToString(), multiplicadorH, multiplicadorV, vertical, horizontal, texto, subFonte, imprimirReverso);
        }

        public static int ETQ_ImprimirBarras(int orientacao, int tipoBarras, int larguraBarraLarga, int larguraBarraFina, int vertical, int horizontal, string texto, int alturaCodBarras, int exibeCodigo)
        {
            return Registrar("BARRAS orientacao=" + orientacao + " tipo=" + tipoBarras + " larga=" + larguraBarraLarga + " fina=" + larguraBarraFina
                + " linha=" + vertical + " coluna=" + horizontal + " altura=" + alturaCodBarras + " exibeCodigo=" + exibeCodigo + " texto=" + texto);
        }

        public static int ETQ_ImprimirLinha(int vertical, int horizontal, int largura, int altura)
        {
            return Registrar("LINHA linha=" + vertical + " coluna=" + horizontal + " largura=" + largura + " altura=" + altura);
        }

        /// <summary>Writes the recorded label to the port copias times and starts a new one.</summary>
        public static int ETQ_Imprimir(int copias, int avancoEtq)
        {
            if (saida == null)
            {
                return Falha(-10, "Impressora de etiquetas não ativada");
            }
            StringBuilder texto = new StringBuilder();
            for (int i = 0; i < copias; i++)
            {
                // Here avancoEtq is only written into the text, whereas the library sends it to
                // the printer as the label advance.
                texto.Append("ETIQUETA modelo=" + modelo + " avanco=" + avancoEtq + "\n");
                etiqueta.ForEach(linha => texto.Append(linha + "\n"));
                texto.Append("FIM\n");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(texto.ToString());
            saida.Write(bytes, 0, bytes.Length);
            saida.Flush();
            etiqueta.Clear();
            return 0;
        }

        public static int ETQ_Desativar()
        {
            if (saida != null)
            {
                saida.Close();
                saida = null;
            }
            return 0;
        }

        public static void CheckResult(int resultado)
        {
            if (resultado < 0)
            {
                throw new ApplicationException(ultimaMensagem);
            }
        }

        private static int Registrar(string comando)
        {
            if (saida == null)
            {
                return Falha(-10, "Impressora de etiquetas não ativada");
            }
            etiqueta.Add(comando);
            return 0;
        }

        private static int Falha(int codigo, string mensagem)
        {
            ultimaMensagem = mensagem;
            return codigo;
        }
    }
}
