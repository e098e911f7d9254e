/*
 * Handles two kinds of request from the shared App class: consulting a fiscal document (NF-e or
 * CT-e) by its access key, and opening the first connection to the legal-entity portal to obtain
 * captcha data. For a fiscal document, the model digits in the key choose the CT-e or NF-e
 * downloader. The result is either the XML fetched with an A3 certificate, or the portal's cookies
 * and download URL so the caller can do the redirect itself. Binary or HTML payloads go back
 * gzip-compressed and Base64-encoded through ZiparValor. Every reply goes out through sendResponse
 * or the error helpers, tagged with the caller's tipo.
 */
using ModuloSeguranca.CNPJ.Exceptions;
using NSoup.Nodes;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace ModuloSeguranca
{
    internal partial class App
    {
        private static void ProcessarRequestConsultaDocFiscal(dynamic requestDetail, string tipo)
        {
            string chaveAcesso = requestDetail.chaveAcesso;
            string hCaptchaResponse = requestDetail.hCaptchaResponse;
            string cnpjCertificado = requestDetail.cnpjCertificadoA3;
            // In the 44-digit access key, characters 20–21 (zero-based) hold the document model,
            // so a key containing "...57..." there is a CT-e and "...55..." an NF-e.
            string modelo = chaveAcesso.Substring(20, 2);
            bool isCte = modelo.Equals("57");
            bool isNfe = modelo.Equals("55");
            // A null cnpjCertificadoA3 means the caller downloads the XML itself, so only cookies
            // and the URL are returned.
            bool usarCertificado = cnpjCertificado != null;
            BelbefenLogger.Log("Realizar consulta, chave de acesso= " + chaveAcesso + ", responseCaptcha= " + hCaptchaResponse + ", cnpjCertificado= " + cnpjCertificado);
            try
            {
                // Only BaseException is caught here, so other exceptions, including the
                // unhandled-model one, leave this method without a reply.
                dynamic resposta = criarRespostaSucesso();
                if (isCte)
                {
                    CTe.DownloadCTeAN cteDownload = new CTe.DownloadCTeAN();
                    // The CT-e URL lookup is retried, while the NF-e summary page below is fetched
                    // only once.
                    string urlDownload = oberUrlParaDownloadCte(cteDownload, chaveAcesso, hCaptchaResponse);
                    if (usarCertificado)
                    {
                        byte[] buffer = cteDownload.BaixarXmlComCertificado(urlDownload, cnpjCertificado);
                        resposta.xml = ZiparValor(buffer);
                    }
                    else
                    {
                        resposta.cookies = cteDownload.ObterCookies();
                        resposta.urlRedirect = urlDownload;
                    }
                }
                else if (isNfe)
                {
                    NFe.DownloadNFeAN nfeDownload = new NFe.DownloadNFeAN();
                    Document doc = nfeDownload.ObterPaginaResumo(chaveAcesso, hCaptchaResponse);
                    // Without the full-consultation button the summary page is the final answer,
                    // so its HTML is returned instead of a download URL.
                    if (doc.GetElementById("ctl00_ContentPlaceHolder1_btnConsultaCompleta") == null)
                    {
                        string html = doc.Html();
                        byte[] bytes = Encoding.UTF8.GetBytes(html);
                        resposta.html = ZiparValor(bytes);
                    }
                    else
                    {
                        // The URL is taken from the same summary document, so it depends on the
                        // session that ObterPaginaResumo opened.
                        string urlDownloadNfe = nfeDownload.OberUrlParaDownload(doc);
                        if (usarCertificado)
                        {
                            byte[] xmlNfe = nfeDownload.BaixarXmlComCertificado(urlDownloadNfe, cnpjCertificado);
                            resposta.xml = ZiparValor(xmlNfe);
                        }
                        else
                        {
                            resposta.cookies = nfeDownload.ObterCookies();
                            resposta.urlRedirect = urlDownloadNfe;
                        }
                    }
                }
                else
                {
                    throw new Exception("Modelo [" + modelo + "] da chave [" + chaveAcesso + "] não tratado.");
                }
                sendResponse(resposta, tipo);
            }
            catch (Exceptions.BaseException exception)
            {
                BelbefenLogger.Log("Retornando erro " + exception.CodigoErro + " menssagem: " + exception.Message);
                enviarRespostaErro(exception.CodigoErro, exception.Message, exception.Causa, tipo);
            }
        }

        private static string oberUrlParaDownloadCte(CTe.DownloadCTeAN cteDownload, string chaveAcesso, string hCaptchaResponse)
        {
            Exception exception = null;
            int tentativa = 0;
            // Post-increment makes tentativa run 0 through 4 before the test, giving five attempts
            // in all.
            while (tentativa++ < 5)
            {
                try
                {
                    Document doc = cteDownload.ObterDocFiscal(chaveAcesso, hCaptchaResponse);
                    return cteDownload.OberUrlParaDownload(doc);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    // The pause also runs after the fifth failure, so a total failure costs about
                    // 2.5 seconds of sleeping before the throw.
                    Thread.Sleep(500);
                }
            }
            // Only reached when all five attempts failed, so exception holds the last error seen.
            throw exception;
        }

        private static string ZiparValor(byte[] value)
        {
            MemoryStream stream = new MemoryStream();
            try
            {
                // leaveOpen is true so the MemoryStream stays usable after the gzip stream is
                // disposed. Disposing it first flushes the gzip footer, which ToArray must
                // include.
                using (GZipStream gzip = new GZipStream(stream, CompressionMode.Compress, true))
                {
                    gzip.Write(value, 0, value.Length);
                }
                // The compressed bytes become text so they can sit in a dynamic reply field.
                return Convert.ToBase64String(stream.ToArray());
            }
            finally
            {
                stream.Close();
            }
        }

        private static void ProcessarRequestConexaoCnpj(string tipo)
        {
            try
            {
                BelbefenLogger.Log("Iniciando primeira conexão com o portal pessoa juridica");
                CNPJ.ConsultaCnpj consulta = new CNPJ.ConsultaCnpj();
                // The captcha, hidden inputs, cookies and form action are copied unchanged, so the
                // client can submit the portal's form itself in the same session.
                dynamic dadosCaptcha = consulta.Captcha();
                dynamic resposta = criarRespostaSucesso();
                resposta.captcha = dadosCaptcha.captcha;
                resposta.inputs = dadosCaptcha.inputs;
                resposta.cookies = dadosCaptcha.cookies;
                resposta.action = dadosCaptcha.action;
                BelbefenLogger.Log("Obteve os dados da primeira página com sucesso");
                sendResponse(resposta, tipo);
            }
            catch (ErroConexaoPortalPessoaJuridica ex)
            {
                BelbefenLogger.Log(ex.Message);
                dynamic respostaErro = criarRespostaErro(ex.CodigoErro, ex.Message, ex.Causa);
                // Only this portal error carries an HTTP status code, which is added to the error
                // reply.
                respostaErro.statusCode = ex.StatusCode;
                sendResponse(respostaErro, tipo);
            }
            catch (Exception ex)
            {
                BelbefenLogger.Log(ex.Message);
                // Any other failure is reported under the fixed code "E_erro" with the exception's
                // message.
                enviarRespostaErro("E_erro", ex.Message, tipo);
            }
        }
    }
}
