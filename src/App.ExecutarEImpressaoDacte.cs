/*
 * Handlers in the App class that print a DACTE, a label, or both, and that launch the
 * ModuloSeguranca executable. Each print handler reads string fields from a dynamic request object
 * and passes them to ImpressaoDacte or ImpressaoEtiquetaColetaEntrega. It logs the result and ends
 * with successResponse(tipo). Nothing here catches a print exception, so a failing print skips the
 * success response.
 */
using Newtonsoft.Json;
using System;
using System.Web;
using ModuloSeguranca.Impressoras;
using ModuloSeguranca.Impressoras.Etiqueta.ColetaEntrega;



namespace ModuloSeguranca
{
    partial class App
    {
        /// <summary>
        /// Starts ModuloSeguranca.exe through the shell with param as its command line. If the
        /// launch throws, the message is sent as error "E_erro_iniciar_app" rather than rethrown,
        /// and no success response is sent in either case.
        /// </summary>
        private static void RunApp(dynamic param, string tipo)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("ModuloSeguranca.exe");
            startInfo.UseShellExecute = true;
            // param is the message's param field, converted to a string at run time.
            startInfo.Arguments = param;

            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception e)
            {
                enviarRespostaErro("E_erro_iniciar_app", e.Message, tipo);
            }
        }

        /// <summary>
        /// The DACTE prints before the label, so an exception from ImprimirDacte leaves the label
        /// unprinted and no response sent.
        /// </summary>
        private static void ProcessarRequestImprimirDacteEtiqueta(dynamic json, string tipo)
        {
            BelbefenLogger.Log("Impressora dacte: " + json.nomeImpressoraDacte + " " + "Porta Impressora Etiqueta: " + json.portaImpressora);

            string dacte = json.dacte;
            string impressoraDacte = json.nomeImpressoraDacte;

            // Impressão da DACTE
            var impressaDacte = new ImpressaoDacte();
            impressaDacte.ImprimirDacte(dacte, impressoraDacte);
            BelbefenLogger.Log("Impressao da Dacte concluída");

            string zplEtiqueta = json.etiquetaMontada;
            string portaEtiqueta = json.portaImpressora;

            // Impressão da etiqueta na porta informada
            var impressaEtiqueta = new ImpressaoEtiquetaColetaEntrega();
            // The label goes to a serial port named by portaImpressora, unlike
            // ProcessarRequestImprimirEtiqueta, which prints to a share.
            impressaEtiqueta.ImprimirEtiquetaSerial(zplEtiqueta, portaEtiqueta);

            BelbefenLogger.Log("Dacte e etiqueta impressas com sucesso.");

            successResponse(tipo);
        }

        /// <summary>
        /// Takes no request data and prints fixed DACTE and printer-name strings.
        /// </summary>
        private static void ProcessarRequestImprimirDacteTESTE(string tipo)
        {
            string dacte = "INSERIR BASE64 DACTE"; 
            string impressora = "Enviar para";

            var impressao = new ImpressaoDacte();
            impressao.ImprimirDacte(dacte, impressora);

            BelbefenLogger.Log("Dacte impressa com sucesso.");

            successResponse(tipo);
        }

        private static void ProcessarRequestImprimirDacte(dynamic json, string tipo)
        {
            string dacte = json.dacte;
            // Here the printer name comes from nomeImpressora, not nomeImpressoraDacte.
            string impressora = json.nomeImpressora;

            var impressao = new ImpressaoDacte();
            impressao.ImprimirDacte(dacte, impressora);

            BelbefenLogger.Log("Dacte impressa com sucesso.");

            successResponse(tipo);
        }

        private static void ProcessarRequestImprimirEtiqueta(dynamic json, string tipo)
        {
            var impressao = new ImpressaoEtiquetaColetaEntrega();

            string etiqueta = json.etiquetaMontada;
            // nomeCompartilhamento names the share that the label is sent to.
            string compartilhamento = json.nomeCompartilhamento;

            impressao.ImprimirEtiqueta(etiqueta, compartilhamento);

            BelbefenLogger.Log("Etiqueta impressa com sucesso.");
            successResponse(tipo);
        }
    }
}
