// Stand-in for the entry points of the ACBr NF-e library (ACBrLib NFe) that print a DANFE; the
// renderer is not available here. It loads NF-e/NFC-e XML and writes a plain-text rendering to
// the port of the named printer from the printers file (see System.Management stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ModuloSeguranca.Impressoras.NaoFiscal
{
    public static class ACBrNFeDLL
    {
        private static string arquivoConfig;
        private static readonly List<XmlDocument> notas = new List<XmlDocument>();
        private static string ultimaMensagem = "";

        public static string ToUTF8(string valor)
        {
            return valor;
        }

        /// <summary>An empty path means ACBrLib.ini beside the executable.</summary>
        public static int NFE_Inicializar(string eArqConfig, string eChaveCrypt)
        {
            arquivoConfig = string.IsNullOrEmpty(eArqConfig) ? AppDomain.CurrentDomain.BaseDirectory + "ACBrLib.ini" : eArqConfig;
            notas.Clear();
            return 0;
        }

        public static int NFE_LimparLista()
        {
            notas.Clear();
            return 0;
        }

        public static int NFE_CarregarXML(string eArquivoOuXML)
        {
            if (arquivoConfig == null)
            {
                return Falha(-1, "Biblioteca não inicializada");
            }
            XmlDocument documento = new XmlDocument();
            try
            {
                // Only XML text is parsed here. The library also accepts a file path, which this
                // stub rejects as invalid XML.
                documento.LoadXml(eArquivoOuXML);
            }
            catch (Exception e)
            {
                return Falha(-10, "XML inválido: " + e.Message);
            }
            string modelo = Valor(documento, "//*[local-name()='infNFe']/*[local-name()='ide']/*[local-name()='mod']");
            if (modelo != "55" && modelo != "65")
            {
                return Falha(-10, "O XML informado não é uma NF-e ou NFC-e");
            }
            notas.Add(documento);
            return 0;
        }

        public static int NFE_Imprimir(string cImpressora, int nNumCopias, string cProtocolo, string bMostrarPreview, string cMarcaDagua, string bViaConsumidor, string bSimplificado)
        {
            // An empty cImpressora fails here unless a printer has that name, whereas the library
            // then uses its configured printer.
            MyPrinter impressora = new ListaImpressoras().GetAllPrinters(false).FirstOrDefault(p => p.Name == cImpressora);
            if (impressora == null)
            {
                return Falha(-10, "Impressora não encontrada: " + cImpressora);
            }
            if (notas.Count == 0)
            {
                return Falha(-10, "Nenhuma NF-e carregada");
            }
            // cProtocolo, bMostrarPreview, cMarcaDagua, bViaConsumidor and bSimplificado are
            // ignored here; the library applies them to the DANFE it prints.
            string logo = new IniFile(arquivoConfig).Read("PathLogo", "DANFE");
            StringBuilder texto = new StringBuilder();
            foreach (XmlDocument nota in notas)
            {
                for (int copia = 1; copia <= Math.Max(1, nNumCopias); copia++)
                {
                    Renderizar(nota, logo, copia, texto);
                }
            }
            try
            {
                File.AppendAllText(impressora.PortName, texto.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception e)
            {
                return Falha(-11, "Não foi possível escrever na porta " + impressora.PortName + ": " + e.Message);
            }
        }

        public static void CheckResult(int resultado)
        {
            if (resultado < 0)
            {
                throw new ApplicationException(ultimaMensagem);
            }
        }

        private static void Renderizar(XmlDocument nota, string logo, int copia, StringBuilder texto)
        {
            const string inf = "//*[local-name()='infNFe']";
            texto.Append("DANFE modelo " + Valor(nota, inf + "/*[local-name()='ide']/*[local-name()='mod']") + " copia " + copia + "\n");
            texto.Append("Logo: " + logo + "\n");
            texto.Append("Chave de acesso: " + nota.SelectSingleNode(inf).Attributes["Id"]?.Value.Replace("NFe", "") + "\n");
            texto.Append("Emitente: " + Valor(nota, inf + "/*[local-name()='emit']/*[local-name()='xNome']")
                + " CNPJ " + Valor(nota, inf + "/*[local-name()='emit']/*[local-name()='CNPJ']") + "\n");
            string destino = inf + "/*[local-name()='dest']/*";
            texto.Append("Destinatário: " + Valor(nota, destino + "[local-name()='xNome']")
                + " " + Valor(nota, destino + "[local-name()='CNPJ' or local-name()='CPF']") + "\n");
            foreach (XmlNode produto in nota.SelectNodes(inf + "/*[local-name()='det']/*[local-name()='prod']"))
            {
                texto.Append("Item: " + Valor(produto, "*[local-name()='cProd']") + " " + Valor(produto, "*[local-name()='xProd']")
                    + " " + Valor(produto, "*[local-name()='qCom']") + " " + Valor(produto, "*[local-name()='uCom']")
                    + " " + Valor(produto, "*[local-name()='vProd']") + "\n");
            }
            texto.Append("Total: " + Valor(nota, inf + "/*[local-name()='total']/*[local-name()='ICMSTot']/*[local-name()='vNF']") + "\n");
        }

        private static string Valor(XmlNode no, string caminho)
        {
            XmlNode encontrado = no.SelectSingleNode(caminho);
            return encontrado == null ? "" : encontrado.InnerText;
        }

        private static int Falha(int codigo, string mensagem)
        {
            ultimaMensagem = mensagem;
            return codigo;
        }
    }
}
