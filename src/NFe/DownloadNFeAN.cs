/*
 * Drives a session on the national NF-e portal to fetch an invoice XML. ObterPaginaResumo loads
 * the summary query form, posts it with the access key and a caller-supplied reCAPTCHA response,
 * and stores the session cookies in the inherited Cookies property. OberUrlParaDownload posts the
 * resulting page back to request a download and returns the redirect target.
 * BaixarXmlComCertificado posts to that URL with a client certificate chosen by CNPJ and returns
 * the body bytes. The calls must run in that order, because each consumes the previous result and
 * the later two send the Cookies the first one set; portal error panels become ErroConsultaNfe
 * codes and transport failures ErroConexaoPortalNfe.
 */
using ModuloSeguranca.NFe.Exceptions;
using NSoup;
using NSoup.Nodes;
using NSoup.Select;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ModuloSeguranca.NFe
{
	public class DownloadNFeAN : ModuloSeguranca.Generic.GenericConnection
	{
		private const string URL_CONSULTA = "https://www.nfe.fazenda.gov.br/portal/consultaRecaptcha.aspx?tipoConsulta=resumo&tipoConteudo=7PhJ%20gAVw2g=";

		private const string URL_CONSULTA_RESUMO = "https://www.nfe.fazenda.gov.br/portal/consultaResumo.aspx?tipoConteudo=7PhJ%20gAVw2g=";

		private const string USER_AGENT = "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/49.0.2623.87 Safari/537.36";

		/// <summary>
		/// Searched for as contained text in both result pages; a match ends the flow with
		/// E_nfe_cancelada.
		/// </summary>
		private const string TEXTO_CANCELADA = "Situação Atual: CANCELADA (Ambiente de autorização: produção)";

		public Document ObterPaginaResumo(string chNFe, string gRecaptchaResponse)
		{
			using HttpWebResponse response = HttpGet(URL_CONSULTA);
			// The GET page is parsed only to harvest its form fields, and its response headers
			// supply the session cookies that every later POST sends back.
			string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
			Document doc = NSoupClient.Parse(content);
			Cookies = GetCookies(response.Headers);

			IDictionary<string, string> data = new Dictionary<string, string>();
			System.String value = null;
			System.String name = null;
			Elements inputs = doc.GetElementsByTag("input");
			// Copies every hidden input by name and value, carrying the page's form state into the
			// postback; Dictionary.Add throws ArgumentException if two hidden inputs share a name
			// or one clashes with a field added below.
			foreach (var input in inputs)
			{
				if ((value = input.Attr("type")) == null)
				{
					continue;
				}
				if (value.Equals("hidden"))
				{
					name = input.Attr("name");
					value = input.Val();
					data.Add(name, value);
				}
			}
			data.Add("g-recaptcha-response", gRecaptchaResponse);
			Elements chaveAcesso = doc.GetElementsByAttributeValueContaining("id", "txtChaveAcessoResumo");
			// First throws InvalidOperationException when no element id contains the text, so a
			// changed page layout fails here before any POST is made.
			Element chaveAcessoInput = chaveAcesso.First<Element>();
			data.Add(chaveAcessoInput.Attr("name"), chNFe);
			Elements btConsultar = doc.GetElementsByAttributeValueContaining("id", "btnConsultar");
			Element btnConsultar = btConsultar.First<Element>();
			data.Add(btnConsultar.Attr("name"), btnConsultar.Val());
			data.Add("ctl00$txtPalavraChave", "");
			data.Add("hiddenInputToUpdateATBuffer_CommonToolkitScripts", "1");
			byte[] postData = GetPostDataString(data);

			try
			{
				HttpWebRequest httpPost = (HttpWebRequest)WebRequest.Create(URL_CONSULTA);
				httpPost.Method = "POST";
				httpPost.ContentType = "application/x-www-form-urlencoded";
				httpPost.UserAgent = USER_AGENT;

				var cookieHeader = ObterCookies(Cookies);
				// ObterCookies separates pairs with &; replacing that with "; " gives the syntax
				// the Cookie header expects.
				httpPost.Headers.Add(HttpRequestHeader.Cookie, cookieHeader.Replace("&", "; "));

				using (Stream s = httpPost.GetRequestStream())
				{
					s.Write(postData, 0, postData.Length);
				}

				HttpWebResponse resp = (HttpWebResponse)httpPost.GetResponse();
				string encode = resp.CharacterSet;

				// The body is decoded with the charset the response declares, so the accented
				// portal texts compared below can match.
				string responseBody = HttpGetRedirect(resp, encode);

				Document htmlDocument;
				try
				{
					htmlDocument = NSoupClient.Parse(responseBody);
					BelbefenLogger.Log("Obteve página html");
				}
				catch (IOException e)
				{
					string statusCode = Convert.ToString(resp.StatusCode);
					BelbefenLogger.Log(statusCode + ": " + e.Message);
					throw new ErroConexaoPortalNfe(statusCode, e.Message);
				}

				// The first element whose id contains MensagensErro always throws, even when its
				// text is empty: the invalid-captcha text maps to E_captcha_invalido and anything
				// else to E_msg_naotratada.
				Elements erro = htmlDocument.GetElementsByAttributeValueContaining("id", "MensagensErro");
				foreach (var element in erro)
				{
					var message = element.Text();
					if (message.Contains("Código da Imagem inválido."))
					{
						throw new ErroConsultaNfe("E_captcha_invalido", message);
					}

					throw new ErroConsultaNfe("E_msg_naotratada", message);
				}

				// Checked only after the error panels, so an error message takes precedence over
				// the cancelled state.
				if (!htmlDocument.GetElementsContainingText(TEXTO_CANCELADA).IsEmpty)
				{
					throw new ErroConsultaNfe("E_nfe_cancelada", "A NF-e selecionada está cancelada");
				}

				BelbefenLogger.Log("Captcha válido");
				return htmlDocument;
			}
			catch (WebException e)
			{
				// Only WebException is caught here, so the ErroConsultaNfe and
				// ErroConexaoPortalNfe thrown above pass through; the Status enum name, such as
				// ProtocolError for an HTTP error reply, becomes StatusCode.
				var message = Convert.ToString(e.Status);
				BelbefenLogger.Log(message + ": " + e.Message);
				throw new ErroConexaoPortalNfe(message, e.Message, e);
			}
		}

		public string OberUrlParaDownload(Document htmlDocument)
		{
			string cookieHeader = ObterCookies(Cookies);

			IDictionary<string, string> data = new Dictionary<string, string>();
			Elements inputs = htmlDocument.GetElementsByTag("input");
			foreach (var input in inputs)
			{
				var value = input.Attr("type");
				if (value == null)
				{
					continue;
				}
				if (value.Equals("hidden"))
				{
					var name = input.Attr("name");
					value = input.Val();
					data.Add(name, value);
				}
			}

			// The download button, keyword box and certificate-required field are located by
			// partial id and posted with their current values; if any is missing, First throws.
			Elements downloadInput = htmlDocument.GetElementsByAttributeValueContaining("id", "btnDownload");
			Element downloadButton = downloadInput.First<Element>();
			data.Add(downloadButton.Attr("name"), downloadButton.Val());

			Elements idNFeInput = htmlDocument.GetElementsByAttributeValueContaining("id", "txtPalavraChave");
			Element idNFeElement = idNFeInput.First<Element>();
			data.Add(idNFeElement.Attr("name"), idNFeElement.Val());

			Elements requerInput = htmlDocument.GetElementsByAttributeValueContaining("id", "txtRequerCertificado");
			Element requerElement = requerInput.First<Element>();
			data.Add(requerElement.Attr("name"), requerElement.Val());

			data.Add("hiddenInputToUpdateATBuffer_CommonToolkitScripts", "1");
			byte[] postData = GetPostDataString(data);

			try
			{
				HttpWebRequest httpPost = (HttpWebRequest)WebRequest.Create(URL_CONSULTA_RESUMO);
				httpPost.Method = "POST";
				httpPost.ContentType = "application/x-www-form-urlencoded";
				httpPost.UserAgent = USER_AGENT;
				// Redirects are not followed, so the Location header of the portal's redirect
				// reply can be returned instead of the page it points to.
				httpPost.AllowAutoRedirect = false;

				cookieHeader = ObterCookies(Cookies);
				httpPost.Headers.Add(HttpRequestHeader.Cookie, cookieHeader.Replace("&", "; "));

				using (Stream s = httpPost.GetRequestStream())
				{
					s.Write(postData, 0, postData.Length);
				}

				using WebResponse response = httpPost.GetResponse();
				var location = response.Headers.Get("Location");
				// Without a Location header, location is null and EscapeUriString throws
				// ArgumentNullException; otherwise characters such as spaces are percent-encoded,
				// so "a b" becomes "a%20b".
				return Uri.EscapeUriString(location);
			}
			catch (WebException e)
			{
				var message = Convert.ToString(e.Status);
				BelbefenLogger.Log(message + ": " + e.Message);
				throw new ErroConexaoPortalNfe(message, e.Message, e);
			}
		}

		public byte[] BaixarXmlComCertificado(string url, string cnpjCertificadoA3)
		{
			try
			{
				HttpWebRequest httpPost = (HttpWebRequest)WebRequest.Create(url);
				httpPost.Method = "POST";
				httpPost.ContentType = "application/x-www-form-urlencoded";
				httpPost.UserAgent = USER_AGENT;
				// The certificate is offered in the TLS handshake as the client certificate.
				httpPost.ClientCertificates = ObterCertificadoPorCnpj(cnpjCertificadoA3);

				var cookieHeader = ObterCookies(Cookies);
				httpPost.Headers.Add(HttpRequestHeader.Cookie, cookieHeader.Replace("&", "; "));
				// Opening and closing the request stream sends the POST with an empty body; apart
				// from the URL, only the cookies and the certificate go with it.
				httpPost.GetRequestStream().Close();

				HttpWebResponse resp = (HttpWebResponse)httpPost.GetResponse();
				string encode = resp.CharacterSet;

				string responseBody = HttpGetRedirect(resp, encode);

				Document htmlDocument;
				try
				{
					htmlDocument = NSoupClient.Parse(responseBody);
					BelbefenLogger.Log("Obteve página html");
				}
				catch (IOException e)
				{
					string statusCode = Convert.ToString(resp.StatusCode);
					BelbefenLogger.Log(statusCode + ": " + e.Message);
					throw new ErroConexaoPortalNfe(statusCode, e.Message);
				}

				// Unlike the MensagensErro check in ObterPaginaResumo, a pnlErro element with
				// empty text is skipped, so only a panel with a message stops the download.
				Elements erro = htmlDocument.GetElementsByAttributeValueContaining("id", "pnlErro");
				foreach (var element in erro)
				{
					var message = element.Text();
					if (message.Contains("O CNPJ ou CPF do certificado não está autorizado a realizar consulta completa aos dados da NF-e."))
					{
						throw new ErroConsultaNfe("E_certificado_invalido", message);
					}
					else if (!(String.IsNullOrEmpty(message)))
					{
                        throw new ErroConsultaNfe("E_msg_naotratada", message);
                    }
				}

				if (!htmlDocument.GetElementsContainingText(TEXTO_CANCELADA).IsEmpty)
				{
					throw new ErroConsultaNfe("E_nfe_cancelada", "A NF-e selecionada está cancelada");
				}

				// The decoded text is re-encoded with the same charset, so the returned bytes
				// follow the response's declared encoding.
				return System.Text.Encoding.GetEncoding(encode).GetBytes(responseBody);
			}
			catch (WebException e)
			{
				var message = Convert.ToString(e.Status);
				BelbefenLogger.Log(message + ": " + e.Message);
				throw new ErroConexaoPortalNfe(message, e.Message, e);
			}
		}

		/// <summary>
		/// Wraps the stored certificate for the CNPJ in a one-item collection, the type
		/// ClientCertificates takes; a null lookup becomes E_certificado_nao_encontrado before
		/// anything is sent.
		/// </summary>
		private X509CertificateCollection ObterCertificadoPorCnpj(string cnpj)
		{
			var cert = new RepositorioDeCertificado().CarregarCertificadoParaCnpj(cnpj);

			if (cert == null) {
				throw new ErroConsultaNfe("E_certificado_nao_encontrado", "Não foi encontrado certificado digital com o cnpj: " + cnpj);
			}

			X509CertificateCollection certificates = new X509CertificateCollection();
			certificates.Add(cert);
			return certificates;
		}

		/// <summary>
		/// Reads the whole body into memory and decodes it with the named charset; it makes no
		/// request of its own and only consumes the response it is given.
		/// </summary>
		private string HttpGetRedirect(HttpWebResponse response, string encoding)
		{
			try
			{
				using (Stream responseStream = response.GetResponseStream())
				{
					using (var ms = new System.IO.MemoryStream())
					{
						responseStream.CopyTo(ms);
						return System.Text.Encoding.GetEncoding(encoding).GetString(ms.ToArray());
					}
				}
			}
			catch (WebException e)
			{
				var message = Convert.ToString(e.Status);
				BelbefenLogger.Log(message + ": " + e.Message);
				throw new ErroConexaoPortalNfe(message, e.Message, e);
			}
		}

		/// <summary>
		/// Returns the value of the element with exactly this id, or throws ErroConexaoPortalNfe
		/// with status "500" when the page lacks it.
		/// </summary>
		private string obterElementoPorId(Document htmlDocument, string idElemento)
		{
			Element element = htmlDocument.GetElementById(idElemento);
			if (element == null)
			{
				throw new ErroConexaoPortalNfe("500", "Falha ao obter o elemento: " + idElemento);
			}
			return element.Val();
		}
	}
}
