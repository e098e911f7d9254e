/*
 * Runs a three-step session against the CT-e portal. ObterDocFiscal loads the query form, copies
 * its hidden fields, adds the caller's hCaptcha token and access key, posts the form and returns
 * the result page. OberUrlParaDownload posts that page's download button and returns the redirect
 * target. BaixarXmlComCertificado posts to that target with a client certificate chosen by CNPJ
 * and returns the response bytes. The steps share the inherited Cookies value, which
 * ObterDocFiscal fills from its first GET, so they must run in that order; portal error text
 * becomes ErroConsultaCte and transport failures become ErroConexaoPortalCte.
 */
using Microsoft.Win32;
using ModuloSeguranca.CTe.Exceptions;
using Newtonsoft.Json;
using NSoup;
using NSoup.Helper;
using NSoup.Nodes;
using NSoup.Select;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ModuloSeguranca.CTe
{
    class DownloadCTeAN : Generic.GenericConnection
    {
        /// <summary>
        /// This one address serves both the GET that opens the session and the POST that submits
        /// the filled form back to the page that rendered it.
        /// </summary>
        private const string URL_CONSULTA = "https://www.cte.fazenda.gov.br/portal/consultaRecaptcha.aspx?tipoConsulta=resumo&tipoConteudo=cktLvUUKqh0=";
        /// <summary>
        /// This is the target of the download-button postback in OberUrlParaDownload, whose reply
        /// is expected to be a redirect rather than a page.
        /// </summary>
        private const string URL_CONSULTA_RESUMO = "https://www.cte.fazenda.gov.br/portal/consultaResumo.aspx?tipoConteudo=cktLvUUKqh0=";
        /// <summary>
        /// Every POST in this class sends this value; the opening GET goes through the inherited
        /// HttpGet instead.
        /// </summary>
        private const string USER_AGENT = "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/49.0.2623.87 Safari/537.36";

        /// <summary>
        /// The returned document is the page OberUrlParaDownload expects, because its hidden fields
        /// carry the state the download postback needs.
        /// </summary>
        public Document ObterDocFiscal(string chaveAcesso, string hCaptchaResponse)
        {
            // The below call is solely required to get the site's cookies for the session
            // as well as to read the inputs and viewstate which are needed to pass to the
            // POST request.
            using HttpWebResponse webResponse = HttpGet(URL_CONSULTA);
            string html = new System.IO.StreamReader(webResponse.GetResponseStream()).ReadToEnd();
            Document doc = NSoupClient.Parse(html);

            // Later requests in this class send whatever this assignment stores, so calling this
            // method again replaces the session they use.
            Cookies = GetCookies(webResponse.Headers);

            // Now we need to find all the inputs in the form and pass them back to the form
            Dictionary<string, string> inputs = new Dictionary<string, string>();
            Elements elements = doc.GetElementsByTag("input");
            // Dictionary.Add throws ArgumentException on a repeated key, so two hidden inputs with
            // one name, or a hidden input named like a key added below, stop the method here.
            foreach (var element in elements)
            {
                 var t = element.Attr("type");
                if (t != null && t.Equals("hidden"))
                {
                    var name = element.Attr("name");
                    var value = element.Val();
                    inputs.Add(name, value);

                }
               
            }

            inputs.Add("h-captcha-response", hCaptchaResponse);

            // The element is found by a substring of its id, but the posted key is its own name
            // attribute, which need not equal the id.
            Elements chaveAcessoElements = doc.GetElementsByAttributeValueContaining("id", "txtChaveAcessoResumo");
            Element chaveAcessoEl = chaveAcessoElements.First();
            inputs.Add(chaveAcessoEl.Attr("name"), chaveAcesso);
     
            Elements btnConElements = doc.GetElementsByAttributeValueContaining("id", "btnConsultar");
            Element btnConEl = btnConElements.First();

            // Sending the button's name and value is how a form post tells the server which submit
            // button was pressed.
            inputs.Add(btnConEl.Attr("name"), btnConEl.Val());
            inputs.Add("ctl00$txtPalavraChave", "");
            inputs.Add("hiddenInputToUpdateATBuffer_CommonToolkitScripts", "1");

            byte[] data = GetPostDataString(inputs);

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL_CONSULTA);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = USER_AGENT;

                string c = ObterCookies(Cookies);
                // ObterCookies joins pairs with '&', and the Cookie header needs "; ", so
                // "a=1&b=2" is sent as "a=1; b=2".
                webRequest.Headers.Add(HttpRequestHeader.Cookie, c.Replace("&", "; "));

				using (var stream = webRequest.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}

				HttpWebResponse webResponsePost = (HttpWebResponse)webRequest.GetResponse();
				string characterSet = webResponsePost.CharacterSet;
				// HttpGetRedirect reads the whole body and decodes it with the charset the server
				// declared.
				string responseBody = HttpGetRedirect(webResponsePost, characterSet);

				Document htmlDocument;
                try
				{
					htmlDocument = NSoupClient.Parse(responseBody);
					BelbefenLogger.Log("Obteve página html");
				}
				catch (System.IO.IOException ex)
				{
					string code = Convert.ToString(webResponsePost.StatusCode);
					BelbefenLogger.Log(code + ": " + ex.Message);
					throw new ErroConexaoPortalCte(code, ex.Message);
				}

				// The first child of the first element with class listaErro ends the call, so at
				// most one portal message reaches the caller.
				Elements errorElementList = htmlDocument.GetElementsByAttributeValue("class", "listaErro");
				foreach (var errorElement in errorElementList)
				{
					foreach (var childElement in errorElement.Children)
					{
						//por enquanto  traz apenas a primeira ocorrrencia.
						throw new ErroConsultaCte("E_msg_naotratada", childElement.Text());
					}
				}

				// These checks match the portal's exact wording; if that wording changes, the page
				// is returned as a success. Cancellation is tested before unavailability.
				if (!htmlDocument.GetElementsContainingText("Situação Atual: CANCELADA (Ambiente de autorização: produção)").IsEmpty)
				{
					throw new ErroConsultaCte("E_nfe_cancelada", "A NF-e selecionada está cancelada");
				}
				else if (!htmlDocument.GetElementsContainingText("Sistema temporariamente indisponível.").IsEmpty)
				{
					throw new ErroConsultaCte("E_sistema_indisponivel", "Sistema temporariamente indisponível. Tente novamente mais tarde.");
				}


				BelbefenLogger.Log("Captcha válido");
				return htmlDocument;
			}
            catch (WebException ex)
            {
                string code = Convert.ToString(ex.Status);
                BelbefenLogger.Log(code + ": " + ex.Message);
                throw new ErroConexaoPortalCte(code, ex.Message, ex);
            }
        }

        /// <summary>
        /// Reposts the hidden fields of the page from ObterDocFiscal, together with the download
        /// button and the keyword and certificate-requirement fields, using the same session
        /// cookies.
        /// </summary>
        public string OberUrlParaDownload(Document htmlDocument)
        {
            Dictionary<string, string> inputsAn = new Dictionary<string, string>();
            Elements elementsAn = htmlDocument.GetElementsByTag("input");
            foreach (var element in elementsAn)
            {
                var t = element.Attr("type");
                if (t != null && t.Equals("hidden"))
                {
                    var name = element.Attr("name");
                    var value = element.Val();
                    inputsAn.Add(name, value);
                }

            }

            Elements btnDownload = htmlDocument.GetElementsByAttributeValueContaining("id", "btnDownload");
            Element btnEl = btnDownload.First();
            inputsAn.Add(btnEl.Attr("name"), btnEl.Val());

            Elements txtPalavraChave = htmlDocument.GetElementsByAttributeValueContaining("id", "txtPalavraChave");
            Element txtPalavraChaveEl = txtPalavraChave.First();
            inputsAn.Add(txtPalavraChaveEl.Attr("name"), txtPalavraChaveEl.Val());

            Elements txtRequerCertificado = htmlDocument.GetElementsByAttributeValueContaining("id", "txtRequerCertificado");
            Element txtRequerCertificadoEl = txtRequerCertificado.First();
            inputsAn.Add(txtRequerCertificadoEl.Attr("name"), txtRequerCertificadoEl.Val());
            
            inputsAn.Add("hiddenInputToUpdateATBuffer_CommonToolkitScripts", "1");

            byte[] data = GetPostDataString(inputsAn);

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL_CONSULTA_RESUMO);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = USER_AGENT;
                // With automatic redirects off, the 3xx reply comes back as the response, so its
                // Location header can be read instead of followed.
                webRequest.AllowAutoRedirect = false;

                string c = ObterCookies(Cookies);
                webRequest.Headers.Add(HttpRequestHeader.Cookie, c.Replace("&", "; "));

				using (var requestStream = webRequest.GetRequestStream())
				{
					requestStream.Write(data, 0, data.Length);
				}

                // A non-redirect error status raises WebException, which is wrapped below. The
                // response is disposed when this block is left, by return or by throw.
                using WebResponse webResponse = webRequest.GetResponse();
                string redirectUrl = webResponse.Headers.Get("Location");

                // A missing or blank Location raises a plain Exception, which the WebException
                // handler below does not wrap.
                if (StringUtil.IsBlank(redirectUrl))
                {
                    throw new Exception("Falha ao obter a URL de redirect de download");
                }

                return redirectUrl;

            }
            catch (WebException ex)
            {
                string code = Convert.ToString(ex.Status);
                BelbefenLogger.Log(code + ": " + ex.Message);
                throw new ErroConexaoPortalCte(code, ex.Message, ex);
            }

        }

        /// <summary>
        /// Expects the URL returned by OberUrlParaDownload; the CNPJ picks the client certificate
        /// that the portal checks for authorization.
        /// </summary>
        public byte[] BaixarXmlComCertificado(string url, string cnpjCertificadoA3)
        {
            try
            {

                // An unknown CNPJ throws ErroConsultaCte here, before any request is made.
                X509CertificateCollection certificates = ObterCertificadoPorCnpj(cnpjCertificadoA3);

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = USER_AGENT;
                webRequest.ClientCertificates = certificates;

                string c = ObterCookies(Cookies);
                webRequest.Headers.Add(HttpRequestHeader.Cookie, c.Replace("&", "; "));

                // Opening and closing the request stream sends the POST with Content-Length 0.
                webRequest.GetRequestStream().Close();
                HttpWebResponse webResponsePost = (HttpWebResponse)webRequest.GetResponse();
                string characterSet = webResponsePost.CharacterSet;
                string responseBody = HttpGetRedirect(webResponsePost, characterSet);

                Document htmlDocument;
                try
                {
                    htmlDocument = NSoupClient.Parse(responseBody);
                    BelbefenLogger.Log("Obteve página html");
                }
                catch (System.IO.IOException ex)
                {
                    string code = Convert.ToString(webResponsePost.StatusCode);
                    BelbefenLogger.Log(code + ": " + ex.Message);
                    throw new ErroConexaoPortalCte(code, ex.Message);
                }

                // Any element whose id contains pnlErro counts as an error panel.
                Elements pnlErroElementList = htmlDocument.GetElementsByAttributeValueContaining("id", "pnlErro");

                foreach (var pnlErroElement in pnlErroElementList)
                {
                    string mensagem = pnlErroElement.Text();
                    // Panels with empty text are skipped; the first panel with text throws, and
                    // the unauthorized-certificate wording gets its own code.
                    if (mensagem.Contains("O CNPJ ou CPF do certificado não está autorizado a acessar informações do documento."))
                    {
                        throw new ErroConsultaCte("E_certificado_invalido", mensagem);
                    }
                    else if (!string.IsNullOrEmpty(mensagem))
                    {
                        throw new ErroConsultaCte("E_msg_naotratada", mensagem);
                    }
                }
                // The body was decoded with this charset and is encoded back with the same one, so
                // the bytes are in the server's declared encoding.
                return Encoding.GetEncoding(characterSet).GetBytes(responseBody);
            }
            catch (WebException ex)
            {
                string code = Convert.ToString(ex.Status);
                BelbefenLogger.Log(code + ": " + ex.Message);
                throw new ErroConexaoPortalCte(code, ex.Message, ex);
            }

        }




        /// <summary>
        /// Busca o certificado pelo cnpj na loja de certificadios do windousw
        /// </summary>
        /// <param name="cnpj"></param>
        /// <returns></returns>
        private X509CertificateCollection ObterCertificadoPorCnpj(string cnpj)
        {
            // ClientCertificates takes a collection, so the single certificate found is wrapped in
            // one.
            X509Certificate certificado = new RepositorioDeCertificado().CarregarCertificadoParaCnpj(cnpj);
            if (certificado == null)
            {
                throw new ErroConsultaCte("E_certificado_nao_encontrado", "Não foi encontrado certificado digital com o cnpj: " + cnpj);
            }
            X509CertificateCollection certificados = new X509CertificateCollection();
            certificados.Add(certificado);
            return certificados;
        }



        /// <summary>
        /// Copies the full body into memory and decodes it with the named encoding; it follows no
        /// redirect itself and disposes only the stream, not the response.
        /// </summary>
        private string HttpGetRedirect(HttpWebResponse response, string encoding)
        {
            try
            {
                using (var contentStream = response.GetResponseStream())
                using (var ms = new System.IO.MemoryStream())
                {
                    contentStream.CopyTo(ms);
                    return Encoding.GetEncoding(encoding).GetString(ms.ToArray());
                }
            }
            catch (WebException ex)
            {
                string code = Convert.ToString(ex.Status);
                BelbefenLogger.Log(code + ": " + ex.Message);
                throw new ErroConexaoPortalCte(code, ex.Message, ex);
            }
        }

        /// <summary>
        /// Uses an exact id match, unlike the substring searches above, and throws
        /// ErroConexaoPortalCte with code "500" when no element matches.
        /// </summary>
        private string obterElementoPorId(Document htmlDocument, string idElemento)
        {
            Element el = htmlDocument.GetElementById(idElemento);
            if (el == null)
            {
                throw new ErroConexaoPortalCte("500", "Falha ao obter o elemento: " + idElemento);
            }

            return el.Val();
        }

    }
}
