/*
 * Runs as the entry point of a process that answers over standard output. When
 * ValidarExistenciaChaveRegistroPontoNetFramework returns false, Main sends an install error;
 * otherwise it runs processarRequest and turns any exception into a JSON reply built by
 * buildResponse. A load failure of a core System assembly becomes a restart prompt, and any other
 * error passes its message through. Exceptions escaping elsewhere are logged by the
 * unhandled-exception handler, which then ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Net.Security;
using ModuloSeguranca.Generic;
using System.Management;
using Microsoft.Win32;


namespace ModuloSeguranca
{
    partial class App
    {
        /// <summary>
        /// Maps a document kind key to an element name. A key not in the table makes the indexer
        /// throw KeyNotFoundException, and the table is rebuilt on each call. "NFE_INUT" and "INUT"
        /// both give "infInut", as do "NFE_EVENTO" and "EVENTO" with "infEvento".
        /// </summary>
        static string convertUri(string uri)
        {
            var urnsUriReturn = new Dictionary<string, string>();
            urnsUriReturn.Add("NFE", "infNFe");
            urnsUriReturn.Add("NFE_INUT", "infInut");
            urnsUriReturn.Add("NFE_EVENTO", "infEvento");
            urnsUriReturn.Add("CTE", "infCte");
            urnsUriReturn.Add("MDFE", "infMDFe");
            urnsUriReturn.Add("INUT", "infInut");
            urnsUriReturn.Add("EVENTO", "infEvento");
            return urnsUriReturn[uri];
        }
        static public void Main()
        {
            // Registered before anything else so that failures outside the try block below,
            // including in the install check, are still logged before the process exits.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionTrapper);

            if (!ValidarExistenciaChaveRegistroPontoNetFramework())
            {
                BelbefenLogger.Log("Instalação .NET Framework não está completa");
                var mensagemErro = "Instalação .NET Framework não está completa";
                string error = buildResponse("ERRO_INSTALACAO_PONTONET", mensagemErro, Constantes.VERSAO_APP);
                RequestResponse.OpenStandardStreamOut(error, RequestData.TIPO_PADRAO);

            }
            else
            {
                // The log is cleared only on the path that goes on to process a request, so the
                // install error logged in the branch above is kept.
                BelbefenLogger.LimparLog();
                try
                {
                    processarRequest();
                }
                catch (Exception e)
                {
                    BelbefenLogger.Log(e.Message);


                    string resultado = null;

                    // The entries are assembly names matched against the exception message, not
                    // libraries known to be absent.
                    List<string> librariesMissing = new List<string>();
                    librariesMissing.Add("System.Core");
                    librariesMissing.Add("System.Data");
                    librariesMissing.Add("System.Numerics");
                    librariesMissing.Add("System.Security");
                    librariesMissing.Add("System.Web");
                    librariesMissing.Add("System.Xml");
                    librariesMissing.Add("System");

                    // A library matches only as an assembly name in a load error ("Could not load
                    // file or assembly 'System.Web, Version=..."), so a message that merely names a
                    // System type keeps its own text; the first hit wins and the reply becomes the
                    // restart prompt.
                    foreach (string library in librariesMissing)
                    {
                        if (e.Message.Contains("'" + library + ","))
                        {
                            string mensagemErroInstalacaoPontoNet = "Reinicie o computador para concluir a instalação do .NET Framework";
                            resultado = buildResponse("ERRO_INSTALACAO_PONTONET", mensagemErroInstalacaoPontoNet, Constantes.VERSAO_APP);
                            break;
                        }
                    }

                    // Still null means no listed assembly matched, so the raw message is sent with
                    // the code ERRO.
                    if (resultado == null)
                    {
                        resultado = buildResponse("ERRO", e.Message, Constantes.VERSAO_APP);
                    }

                    RequestResponse.OpenStandardStreamOut(resultado, RequestData.TIPO_PADRAO);
                }
            }
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Logging is wrapped so that a failure inside the logger cannot stop the exit
                // below.
                BelbefenLogger.Log("Erro Não Tratado na Aplicação: " + e.ExceptionObject.ToString());
            }
            catch (Exception)
            {

            }

            // Exit code 1 ends the process without writing any JSON reply to the output stream.
            Environment.Exit(1);
        }

        static string buildResponse(string mensagem, string detalhes, string versao)
        {
            // Each value is written as an escaped JSON string, so a quote or backslash in the
            // details (for example from an exception message) keeps the reply valid JSON.
            return "{ \"mensagem\": " + JsonConvert.ToString(mensagem) + ", \"detalhes\": " + JsonConvert.ToString(detalhes) + ", \"versao\": " + JsonConvert.ToString(versao) + "}";
        }
    }
}
