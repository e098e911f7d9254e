/*
 * Two request handlers on App, each reading a dynamic JSON payload and finishing with a success
 * response sent through sendResponse for the given request type. The first decodes a base64 image,
 * saves it in a hidden Logotipos folder under the application directory and writes its path as
 * PathLogo in the DANFE section of ACBrLib.ini. The second initializes the ACBr NFe library and
 * prints each base64-encoded XML in listaXmlImpressao on the named printer, passing every native
 * return code to CheckResult.
 */
using System;
using System.Text;
using ModuloSeguranca.Impressoras;
using ModuloSeguranca.Impressoras.NaoFiscal;

namespace ModuloSeguranca
{
    partial class App
    {
        static void gravarPropriedadeLogotipoArquivoIni(dynamic json, string tipo)
        {
            string strImage = json.imagemBase64;
            // When imagemBase64 is null, no file is written and this null is what reaches the ini
            // write below.
            string newPath = null;

            if (strImage != null)
            {
                byte[] bytes = Convert.FromBase64String(strImage);
                using System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes, 0, bytes.Length);
                // Convert byte[] to Image
                ms.Write(bytes, 0, bytes.Length);
                using System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);

                string path = new System.IO.FileInfo(AppDomain.CurrentDomain.BaseDirectory + "/Logotipos/").FullName.ToString();

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path).Attributes =
                            System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory;
                }

                string nomeImagemBase64 = json.nomeImagemBase64;
                newPath = path + nomeImagemBase64 + ".jpg";

                // A trailing separator is required so that a sibling folder such as "Logotipos2"
                // does not pass the prefix test.
                string pastaBase = path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                    ? path
                    : path + System.IO.Path.DirectorySeparatorChar;
                // GetFullPath resolves ".." in the supplied name, so a name like "../x" lands
                // outside pastaBase and is rejected before anything is saved.
                string caminhoCompleto = System.IO.Path.GetFullPath(newPath);
                if (!caminhoCompleto.StartsWith(pastaBase, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Nome de imagem inválido: " + nomeImagemBase64);
                }

                image.Save(newPath);

            }
            string arquivoIni = AppDomain.CurrentDomain.BaseDirectory + "ACBrLib.ini";

            IniFile iniFile = new IniFile(arquivoIni);
            iniFile.Write("PathLogo", newPath, "DANFE");

            var resposta = criarRespostaSucesso();
            sendResponse(resposta, tipo);

        }


        static void ProcessarRequestImprimirCupomFiscal(dynamic json, string tipo)
        {
            
            int ret = ACBrNFeDLL.NFE_Inicializar(ACBrNFeDLL.ToUTF8(""), ACBrNFeDLL.ToUTF8(""));
            ACBrNFeDLL.CheckResult(ret);

            foreach (string xml in json.listaXmlImpressao)
            {
                byte[] data = Convert.FromBase64String(xml);
                string decodedString = Encoding.UTF8.GetString(data);

                // The list is cleared before each load so every print job holds only the current
                // XML, not ones loaded in earlier iterations.
                ret = ACBrNFeDLL.NFE_LimparLista();
                ACBrNFeDLL.CheckResult(ret);

                ret = ACBrNFeDLL.NFE_CarregarXML(decodedString);
                ACBrNFeDLL.CheckResult(ret);

              
                // The same printer name is read on every iteration, so all documents go to one
                // printer.
                string nomeImpressora = json.nomeImpressora;
                ret = ACBrNFeDLL.NFE_Imprimir(nomeImpressora, 1, "", "0", "", "0", "");
                ACBrNFeDLL.CheckResult(ret);
     
            }

            var resposta = criarRespostaSucesso();
            sendResponse(resposta, tipo);

        }

      
    }
}
