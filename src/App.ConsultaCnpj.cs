/*
 * Serves two company lookups by CNPJ and sends each result back base64-encoded through
 * sendResponse, using the caller's tipo. The captcha path decodes base64 form inputs to UTF-8 text
 * and passes them, with the cookies, captcha text and action, to ConsultaCnpj. It then re-encodes
 * the returned page as ISO-8859-1 bytes. The Receita WS path needs only the cnpj and encodes its
 * result as UTF-8. Both paths turn BaseException into an enviarRespostaErro reply, and two small
 * helpers send a bare success reply or forward signed XML.
 */
using Microsoft.Win32;
using ModuloSeguranca.CNPJ;
using ModuloSeguranca.CNPJ.Exceptions;
using ModuloSeguranca.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace ModuloSeguranca
{
    partial class App
    {
        /// <summary>
        /// Handles a captcha-based company lookup and replies with the page as base64; the portal's
        /// coded errors (wrong captcha, invalid or unknown CNPJ, service or connection failure) are
        /// turned into an error reply, any other exception leaves this method unanswered.
        /// </summary>
        private static void ProcessarRequestConsultaCnpj(dynamic requestDetail, string tipo)
        {
            BelbefenLogger.Log("Realizar consulta por Cnpj, cnpj=" + requestDetail.cnpj + ", captcha=" + requestDetail.texto_captcha);
            string cnpj = requestDetail.cnpj;
            string backendCaptchaText = requestDetail.texto_captcha;
            string backendCookies = requestDetail.cookies;
            string backendInputs = requestDetail.inputs;
            string action = requestDetail.action;
            // Decoding runs before the try, so malformed base64 throws a FormatException that the
            // BaseException handler below never sees.
            var inputsBytes = Convert.FromBase64String(backendInputs);
            var encoding = Encoding.UTF8;
            String dadosParaSubmit = encoding.GetString(inputsBytes);
            var response = "";
            try
            {
                ConsultaCnpj consultaCnpj = new ConsultaCnpj();
                response = consultaCnpj.ObterDadosPessoaJuridica(cnpj, backendCaptchaText, backendCookies, dadosParaSubmit, action);

                var retorno = criarRespostaSucesso();
                // ISO-8859-1 writes one byte per character, so "É" becomes the single byte 0xC9,
                // and reading the html back needs the same encoding.
                var responseBuffer = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(response);
                retorno.html = Convert.ToBase64String(responseBuffer);
                sendResponse(retorno, tipo);
            }
            catch (BaseException error)
            {
                BelbefenLogger.Log("Retornando erro " + error.CodigoErro + " menssagem: " + error.Message);
                enviarRespostaErro(error.CodigoErro, error.Message, error.Causa, tipo);
            }
        }

        /// <summary>
        /// Looks up the CNPJ alone, with no captcha, cookies or form inputs, and only BaseException
        /// failures become error replies.
        /// </summary>
        private static void ProcessarRequestConsultaCnpjReceitaWs(dynamic requestDetail, string tipo)
        {
            BelbefenLogger.Log("Realizar consulta por Cnpj Receita WS, cnpj=" + requestDetail.cnpj);
            string cnpj = requestDetail.cnpj;
            var response = "";
            try
            {
                ConsultaCnpj consultaCnpj = new ConsultaCnpj();
                response = consultaCnpj.ObterDadosPessoaJuridicaReceitaWs(cnpj);

                // Unlike the captcha path, this uses UTF-8, so "É" becomes the two bytes 0xC3
                // 0x89.
                var responseBuffer = System.Text.Encoding.GetEncoding("utf-8").GetBytes(response);
                var retorno = criarRespostaSucesso();
                retorno.html = Convert.ToBase64String(responseBuffer);
                sendResponse(retorno, tipo);
            }
            catch (BaseException error)
            {
                BelbefenLogger.Log("Retornando erro " + error.CodigoErro + " menssagem: " + error.Message);
                enviarRespostaErro(error.CodigoErro, error.Message, error.Causa, tipo);
            }
        }

        /// <summary>
        /// Sends the reply exactly as criarRespostaSucesso builds it, with no html field added
        /// here.
        /// </summary>
        private static void successResponse(string tipo)
        {
            var resposta = criarRespostaSucesso();
            sendResponse(resposta, tipo);
        }

        private static void successResponseSign(string signedXml, string tipo)
        {
            // Delegates to the three-argument overload, passing null as its middle argument.
            successResponseSign(signedXml, null, tipo);
        }
    }
}
