/*
 * Builds and sends the responses to requests, and holds a few checks used while handling them.
 * Success and error payloads start as expando objects that carry a status text and the app
 * version, gain extra fields, and then pass to sendResponse, which writes them as compact JSON or
 * as XML depending on the request type. Beside these sit a certificate password check, a .NET
 * Framework registry check and a logo-id lookup from an ini file; the logo lookup also sends its
 * own response.
 */
using Microsoft.Win32;
using ModuloSeguranca.Generic;
using ModuloSeguranca.Impressoras;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace ModuloSeguranca
{
    internal partial class App
    {
        /// <summary>
        /// Adds the signed XML and the dictionary of signed EPEC keys to a standard success
        /// payload.
        /// </summary>
        private static void successResponseSign(string signedXml, Dictionary<string, string> chavesEpec, string tipo)
        {
            dynamic Response = criarRespostaSucesso();
            Response.signedXml = signedXml;
            Response.chavesEpecAssinadas = chavesEpec;
            sendResponse(Response, tipo);
        }

        /// <summary>
        /// Only the certificate's expiry date (NotAfter) is returned, nested under a certificado
        /// object.
        /// </summary>
        private static void successResponseValidate(X509Certificate2 X509, string tipo)
        {
            dynamic Response = criarRespostaSucesso();
            dynamic certificado = new System.Dynamic.ExpandoObject();
            certificado.expiraEm = X509.NotAfter;
            Response.certificado = certificado;
            sendResponse(Response, tipo);
        }

        /// <summary>
        /// Every success payload starts here, so "SUCESSO" and the version are always present.
        /// </summary>
        private static dynamic criarRespostaSucesso()
        {
            dynamic Response = new System.Dynamic.ExpandoObject();
            Response.mensagem = "SUCESSO";
            Response.versao = Constantes.VERSAO_APP;
            return Response;
        }

        private static void enviarRespostaErro(string codigo, string mensagem, string tipo)
        {
            enviarRespostaErro(codigo, mensagem, null, tipo);
        }

        private static void enviarRespostaErro(string codigo, string mensagem, string causa, string tipo)
        {
            dynamic Response = criarRespostaErro(codigo, mensagem, causa);
            sendResponse(Response, tipo);
        }

        /// <summary>
        /// The status word "ERRO" goes in mensagem, while the caller's text goes in detalhes; causa
        /// may be null through the shorter overload.
        /// </summary>
        private static dynamic criarRespostaErro(string codigo, string mensagem, string causa)
        {
            dynamic Response = new System.Dynamic.ExpandoObject();
            Response.mensagem = "ERRO";
            Response.codigo = codigo;
            Response.detalhes = mensagem;
            Response.causa = causa;
            Response.versao = Constantes.VERSAO_APP;
            return Response;
        }

        /// <summary>
        /// Checks only that a certificate was chosen; expiry and chain are not examined.
        /// </summary>
        private static bool isValidCertificate(X509Certificate2 certificado)
        {
            bool status = certificado != null;
            BelbefenLogger.Log($"Certificado foi selecionado? {status}");
            return status;
        }

        private static void sendResponse(dynamic Response, string tipo)
        {
            // Native requests get single-line JSON; any other type gets the same data converted to
            // XML.
            if (tipo == RequestData.TIPO_NATIVE)
            {
                JObject resposta = JObject.FromObject(Response);
                RequestResponse.OpenStandardStreamOut(resposta.ToString(Newtonsoft.Json.Formatting.None), tipo);
            }
            else
            {
                JObject resposta = JObject.FromObject(Response);
                // The JSON is wrapped in a root element named "result", with each payload property
                // becoming a child element.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(resposta.ToString(), "result");
                BelbefenLogger.Log($"Resposta: {doc.OuterXml}");
                RequestResponse.OpenStandardStreamOut(doc.OuterXml, tipo);
            }
        }

        /// <summary>
        /// A null password skips the check and counts as valid.
        /// </summary>
        private static bool validarSenhaCertificado(X509Certificate2 X509Cert, string senhaCert)
        {
            if (senhaCert != null)
            {
                System.Security.SecureString passwordSecureString = new System.Security.SecureString();
                foreach (char c in senhaCert.ToCharArray()) passwordSecureString.AppendChar(c);

                System.Security.Cryptography.RSACryptoServiceProvider rsa = (System.Security.Cryptography.RSACryptoServiceProvider)X509Cert.PrivateKey;
                System.Security.Cryptography.CspParameters cp = new System.Security.Cryptography.CspParameters();
                cp.ProviderName = rsa.CspKeyContainerInfo.ProviderName; // CSP name.
                cp.ProviderType = rsa.CspKeyContainerInfo.ProviderType; // Provider type.
                // Maps the key's role to the CSP key numbers: 1 for exchange and 2 for signature.
                cp.KeyNumber = rsa.CspKeyContainerInfo.KeyNumber == System.Security.Cryptography.KeyNumber.Exchange ? 1 : 2;
                cp.KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName; // Key container name.
                // UseExistingKey makes the constructor open the certificate's existing container
                // rather than create one, so a wrong KeyPassword makes it throw.
                cp.Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey;
                cp.KeyPassword = passwordSecureString; // Specify secure password.

                try
                {
                    // The instance is never used; constructing it is the test itself.
                    System.Security.Cryptography.RSACryptoServiceProvider myrsa = new System.Security.Cryptography.RSACryptoServiceProvider(cp);
                }
                catch (Exception e)
                {
                    // Logs the exception text with the CSP details, but not the password, and
                    // reports failure.
                    string errorMessage = e.Message;
                    errorMessage += "ProviderName: " + cp.ProviderName + " ";
                    errorMessage += "ProviderType: " + cp.ProviderType + " ";
                    errorMessage += "KeyContainerName: " + cp.KeyContainerName + " ";
                    errorMessage += "KeyNumber: " + cp.KeyNumber + " ";
                    BelbefenLogger.Log(errorMessage);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports whether the .NET Framework 4 Full setup key exists under HKLM; any exception,
        /// such as denied access, counts as absent.
        /// </summary>
        private static bool ValidarExistenciaChaveRegistroPontoNetFramework()
        {
            try
            {
                RegistryKey localMachineKey = Registry.LocalMachine;
                using RegistryKey subKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");

                if (subKey == null) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the PathLogo/DANFE entry from ACBrLib.ini in the application base directory and
        /// returns the logo id taken from that path.
        /// </summary>
        private static void obterPropriedadeLogotipoArquivoIni(string tipo)
        {
            string arquivo = AppDomain.CurrentDomain.BaseDirectory + "ACBrLib.ini";
            IniFile myIni = new IniFile(arquivo);
            string caminhoLogo = myIni.Read("PathLogo", "DANFE");
            dynamic resposta = criarRespostaSucesso();

            // A missing or empty path still sends a success response, just without a logotipo
            // field.
            if (caminhoLogo != null && caminhoLogo != "")
            {
                string siglaLogotipos = "Logotipos";
                int posicaoSiglaLogotipos = caminhoLogo.IndexOf(siglaLogotipos);

                // A match at index 0 is skipped along with no match (-1).
                if (posicaoSiglaLogotipos > 0)
                {
                    // Math.Min keeps the start inside the string when the path ends right after
                    // "Logotipos".
                    int posicaoInicialIDLogotipo = Math.Min(posicaoSiglaLogotipos + siglaLogotipos.Length + 1, caminhoLogo.Length);
                    // A dot that comes before the start, such as one in a parent folder's name, is
                    // ignored, and the id then runs to the end of the path.
                    int posicaoFinalIDLogotipo = caminhoLogo.LastIndexOf('.') >= posicaoInicialIDLogotipo ? caminhoLogo.LastIndexOf('.') : caminhoLogo.Length;

                    // The segment between "Logotipos" plus one separator character and the
                    // extension's dot (or the end, without one) is the logo id. For example,
                    // "C:\Logotipos\123.png" has the match at 3, so it starts at 3+9+1=13, ends at
                    // the dot at 16, and gives "123"; the folder itself gives an empty id.
                    string idLogo = caminhoLogo.Substring(posicaoInicialIDLogotipo, posicaoFinalIDLogotipo - posicaoInicialIDLogotipo);
                    resposta.logotipo = idLogo;
                }
            }

            // Sent in every case, with or without the logo id.
            sendResponse(resposta, tipo);
        }
    }
}
