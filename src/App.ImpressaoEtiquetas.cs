/*
 * Handles the printer-related requests of App. The product and delivery handlers decode base64
 * fields holding UTF-8 JSON into a label configuration and an item array. They pass these, with
 * the printer port and model, to a label printer and reply success or error code 0001 based on its
 * boolean result. The door handler sends an already assembled label straight to a port. Other
 * handlers list the installed printers or answer a test request. Each handler passes the request
 * type on to the reply so the response matches the request.
 */
using ModuloSeguranca.Impressoras;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using ModuloSeguranca.Impressoras.Etiqueta.Produto;
using ModuloSeguranca.Impressoras.Etiqueta.Entrega;
using ModuloSeguranca.Impressoras.Etiqueta.ColetaEntrega;

namespace ModuloSeguranca
{
    internal partial class App
    {
        private static void ProcessarRequestImprimirEtiquetaProduto(dynamic json, string tipo)
        {
            Encoding enc = Encoding.UTF8;

            String dadosBase64 = json.dadosProduto;
            String etiquetaBase64 = json.etiquetaConfig;

            // The configuration must decode to a JSON object and the data to a JSON array;
            // otherwise parsing throws before anything is printed.
            dynamic etiqueta = JObject.Parse(enc.GetString(Convert.FromBase64String(etiquetaBase64)));
            dynamic dadosProduto = JArray.Parse(enc.GetString(Convert.FromBase64String(dadosBase64)));

            ImpressaoEtiquetaProduto imp = new ImpressaoEtiquetaProduto();
            // Port and model are cast to string from the dynamic request, and a false return
            // produces error 0001 with a product-specific message.
            bool imprimiu = imp.Imprimir(etiqueta, dadosProduto, (string)json.portaImpressora, (string)json.modeloImpressora);
            if (imprimiu)
            {
                successResponse(tipo);
            }
            else
            {
                enviarRespostaErro("0001", "Falha ao imprimir etiqueta produto", tipo);
            }
        }

        private static void ProcessarRequestImprimirEtiquetaEntrega(dynamic json, string tipo)
        {
            Encoding enc = Encoding.UTF8;

            String dadosBase64 = json.dadosProduto;
            String etiquetaBase64 = json.etiquetaConfig;

            // Decoding is the same as in the product handler, and the data still comes from the
            // dadosProduto field.
            dynamic etiqueta = JObject.Parse(enc.GetString(Convert.FromBase64String(etiquetaBase64)));
            dynamic dadosProduto = JArray.Parse(enc.GetString(Convert.FromBase64String(dadosBase64)));

            ImpressaoEtiquetaEntrega imp = new ImpressaoEtiquetaEntrega();
            bool imprimiu = imp.Imprimir(etiqueta, dadosProduto, (string)json.portaImpressora, (string)json.modeloImpressora);
            if (imprimiu)
            {
                successResponse(tipo);
            }
            else
            {
                enviarRespostaErro("0001", "Falha ao imprimir etiqueta entrega", tipo);
            }
        }

        private static void ProcessarRequestImprimirEtiquetaPorta(dynamic json, string tipo)
        {
            ImpressaoEtiquetaColetaEntrega imp = new ImpressaoEtiquetaColetaEntrega();

            // This label arrives already assembled, so it is not decoded or parsed.
            string serial = json.etiquetaMontada;
            string porta = json.portaImpressora;

            imp.ImprimirEtiquetaSerial(serial, porta);

            // No result is checked, so success is sent whenever the print call returns without
            // throwing.
            BelbefenLogger.Log("Etiqueta serial impressa com sucesso.");
            successResponse(tipo);
        }

        private static void ProcessarRequestConsultarListaImpressoras(string tipo)
        {
            ListaImpressoras lista = new ListaImpressoras();
            List<MyPrinter> impressoras = lista.GetAllPrinters(true);
            BelbefenLogger.Log("Buscou todas as impressoras.");
            dynamic resposta = criarRespostaSucesso();
            // The printer list is attached under impressoras to the standard success object before
            // it is sent.
            resposta.impressoras = impressoras;
            sendResponse(resposta, tipo);
        }

        private static void ProcessarRequestTeste(string tipo)
        {
            // It replies success without doing any work, which checks the request and response
            // path on its own.
            BelbefenLogger.Log("Processar Request Teste (Sucesso na Resposta)");
            successResponse(tipo);
        }
    }
}
