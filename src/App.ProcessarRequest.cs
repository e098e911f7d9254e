/*
 * Reads one request, parses its message text as JSON and routes it by the string in its "method"
 * field to a single handler. The request's tipo value is passed unchanged to whichever handler
 * runs. A method name that matches none of the branches gets a "404" error response instead. The
 * steps always run in the same order: log, read input, parse, then dispatch.
 */
using System;
using Newtonsoft.Json.Linq;
using ModuloSeguranca;
using ModuloSeguranca.Generic;
using Newtonsoft.Json;
using System.Web;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using Newtonsoft.Json.Serialization;
using URI = System.Uri;
using ModuloSeguranca.Exceptions;

namespace ModuloSeguranca
{
    #region Namespace ModuloSeguranca

    #region Class Program

    internal partial class App
    {
        /// <summary>
        /// Entry point for handling one request. The method returns nothing. Each branch handler,
        /// or the error branch, is left to produce the reply.
        /// </summary>
        public static void processarRequest()
        {
            // Logged before any input is read, so this entry appears even if reading or parsing
            // later throws.
            BelbefenLogger.Log("Processando requisição - Antes do parser JSON");
            //Lê os dados de entrada do Standard Input
            RequestData request = RequestResponse.OpenStandardStreamIn();

            #region Parse da Mensagem do Request

            //Conteúdo da mensagem que solicita o processo
            dynamic mensagem = JObject.Parse(request.mensagem);

            //obtém o método que foi especificado para este processo
            string metodo = mensagem.method;

            // Despite the label, this logs the whole parsed message rather than only the method
            // name.
            BelbefenLogger.Log("SELECTED METHOD: " + mensagem);

            #endregion

            #region Selects do Método

            // Matching uses C# string equality, which is exact and case-sensitive, so "testar"
            // falls through to the error branch. If the JSON has no "method" field, metodo is
            // null, matches no branch and also ends in the error response.
            if (metodo == "TESTAR")
            {
                // Like the CONECTAR_CONSULTA_CNPJ, CONSULTAR_LISTAIMPRESSORAS and
                // OBTER_LOGO_ARQUIVO_INI branches, this handler receives only tipo and not the
                // message.
                ProcessarRequestTeste(request.tipo);
            }
            else if (metodo == "CERTIFICADO")
            {
                ProcessarRequestCertificado(mensagem, request.tipo);
            }
            else if (metodo == "VALIDAR")
            {
                ProcessarRequestValidacao(mensagem, request.tipo);
            }
            else if (metodo == "ASSINAR")
            {
                ProcessarRequestAssinatura(mensagem, request.tipo);
            }
            else if (metodo == "ASSINAR_ESOCIAL")
            {
                ProcessarRequestAssinaturaESocial(mensagem, request.tipo);
            }
            else if (metodo == "CONSULTAR_DOC_FISCAL")
            {
                ProcessarRequestConsultaDocFiscal(mensagem, request.tipo);
            }
            else if (metodo == "CONECTAR_CONSULTA_CNPJ")
            {
                ProcessarRequestConexaoCnpj(request.tipo);
            }
            else if (metodo == "CONSULTAR_CNPJ")
            {
                ProcessarRequestConsultaCnpj(mensagem, request.tipo);
            }
            else if (metodo == "CONSULTAR_LISTAIMPRESSORAS")
            {
                ProcessarRequestConsultarListaImpressoras(request.tipo);
            }
            else if (metodo == "IMPRIMIR_ETIQUETA")
            {
                ProcessarRequestImprimirEtiqueta(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_ETIQUETA_PRODUTO")
            {
                ProcessarRequestImprimirEtiquetaProduto(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_ETIQUETA_ENTREGA")
            {
                ProcessarRequestImprimirEtiquetaEntrega(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_ETIQUETAPORTA")
            {
                ProcessarRequestImprimirEtiquetaPorta(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_DACTE")
            {
                ProcessarRequestImprimirDacte(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_DACTEETIQUETA")
            {
                ProcessarRequestImprimirDacteEtiqueta(mensagem, request.tipo);
            }
            else if (metodo == "CONSULTAR_CNPJ_RECEITAWS")
            {
                ProcessarRequestConsultaCnpjReceitaWs(mensagem, request.tipo);
            }
            else if (metodo == "IMPRIMIR_CUPOM_FISCAL")
            {
                ProcessarRequestImprimirCupomFiscal(mensagem, request.tipo);
            }
            else if (metodo == "OBTER_LOGO_ARQUIVO_INI")
            {
                obterPropriedadeLogotipoArquivoIni(request.tipo);
            }
            else if (metodo == "GRAVAR_LOGO_ARQUIVO_INI")
            {
                gravarPropriedadeLogotipoArquivoIni(mensagem, request.tipo);
            }
            else if (metodo == "CONSULTAR_DEST")
            {
                consultarDestinatarioSefaz(mensagem, request.tipo);
            }
            else if (metodo == "EXECUTAR")
            {
                // Only the message's param member is forwarded here, not the whole message.
                RunApp(mensagem.param, request.tipo);
            }
            else
            {
                // Reached for any method string not listed above, including null.
                BelbefenLogger.Log("Método de request inválido." + mensagem);
                // The error text includes the full JSON message, so the caller can see what was
                // sent. The third argument is passed as null.
                object response = criarRespostaErro("404", "Método de request não encontrado. " + mensagem, null);

                // This is the only reply sent directly by this method. Every other branch
                // delegates sending to its handler.
                sendResponse(response, request.tipo);
            }
            #endregion
        }
    }
    #endregion
    #endregion
}
