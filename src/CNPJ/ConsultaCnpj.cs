/*
 * Queries a company registry (CNPJ) in two steps against the Receita Federal portal, and also
 * offers a single JSON lookup on receitaws. Captcha loads the query page, keeps its session
 * cookies on the inherited Cookies property, and returns the captcha image, the serialized form
 * inputs, the post target and a cookie string. The caller then passes these back, with the solved
 * captcha text, to ObterDadosPessoaJuridica. That method rebuilds Cookies, fills in the form and
 * posts it through Valida, which reads the reply through HttpGetRedirect and VerificaErros.
 * Network failures surface as ErroConexaoPortalPessoaJuridica carrying the status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using ModuloSeguranca.CNPJ.Exceptions;
using System.Security.Cryptography;
using NSoup;
using NSoup.Helper;
using NSoup.Nodes;
using NSoup.Select;
using NSoup.Parse;
using System.Dynamic;

namespace ModuloSeguranca.CNPJ
{
    public class ConsultaCnpj : Generic.GenericConnection
    {
        public const string CHARSET_ENCODING = "ISO-8859-1";
        private const string URL_BASE = "http://www.receita.fazenda.gov.br/pessoajuridica/cnpj/cnpjreva/";

        private const string URL_CONSULTA = "http://www.receita.fazenda.gov.br/pessoajuridica/cnpj/cnpjreva/cnpjreva_solicitacao2.asp";


        /// <summary>
        /// Returns an ExpandoObject with captcha (Base64 image bytes), inputs (Base64 text of the
        /// form fields), action and cookies. The caller must keep these for the second step.
        /// </summary>
        public dynamic Captcha()
        {
            Document doc = null;
            try
            {
                using HttpWebResponse resHomePage = HttpGet(URL_CONSULTA);

                using var read = new StreamReader(resHomePage.GetResponseStream());
                var html = read.ReadToEnd();
                doc = NSoupClient.Parse(html);

                BelbefenLogger.Log("Obteve página inicial");

                // The query form must carry the id theForm. If it is missing, the page is treated
                // as a failed connection rather than parsed further.
                Element aspnetForm = doc.GetElementById("theForm");

                if (aspnetForm == null)
                {
                    BelbefenLogger.Log("Erro ao obter a página");
                    throw new ErroConexaoPortalPessoaJuridica("Ocorreu um erro ao conectar com o sistema da Receita Federal");
                }

                // Cookies are taken only after the form check passes. They are stored on the
                // instance before the captcha image is downloaded.
                Cookies = GetCookies(resHomePage.Headers);
                var cookies = ObterCookies(Cookies);

                dynamic dados = new ExpandoObject();
                dados.captcha = ObterCaptcha(aspnetForm, cookies);
                dados.inputs = ObterInputsForm(aspnetForm);
                // The post target is fixed under URL_BASE and is not read from the form, so it
                // passes the base check in Valida.
                dados.action = URL_BASE + "valida.asp";
                dados.cookies = cookies;

                return dados;
            }
            catch (WebException webErr)
            {
                // For connection failures there is no HTTP status, so the WebExceptionStatus name
                // (for example Timeout) serves as the code.
                var statusCode = Convert.ToString(webErr.Status);
                BelbefenLogger.Log(statusCode + ": " + webErr.Message);
                throw new ErroConexaoPortalPessoaJuridica(statusCode, webErr.Message, webErr);
            }

        }




        /// <summary>
        /// Runs the second step on a fresh instance. It needs the cookie string and action from
        /// Captcha, and dadosParaSubmit already Base64-decoded, because obterFormData splits it on
        /// '&amp;' without decoding.
        /// </summary>
        public string ObterDadosPessoaJuridica(string cnpj, string textoCaptcha, string cookies, string dadosParaSubmit, string action)
        {

            BelbefenLogger.Log("Obteve conexão com o Portal de Consulta Pessoa Jurídica");

            // Any earlier Cookies are discarded. Each pair splits on the first '=' only, so
            // "ASPSESSION=ab=c" keeps "ab=c" as its value. Entries with no '=' are dropped, and a
            // repeated name makes Dictionary.Add throw.
            Cookies = new Dictionary<string, string>();
            string[] listaCookies = cookies.Split('&');
            foreach (string cookie in listaCookies)
            {
                string[] keyValuePair = cookie.Split(new[] { '=' }, 2);
                if (keyValuePair.Length > 1)
                {
                    Cookies.Add(keyValuePair.GetValue(0).ToString(), keyValuePair.GetValue(1).ToString());
                }
            }

            Dictionary<string, string> formData = obterFormData(cnpj, textoCaptcha, dadosParaSubmit);
            return Valida(action, formData);
        }



        /// <summary>
        /// Returns the raw JSON body unparsed. Only WebException is translated, and other
        /// exceptions propagate.
        /// </summary>
        public string ObterDadosPessoaJuridicaReceitaWs(string cnpj)
        {
            try
            {
                using HttpWebResponse resHomePage = HttpGet("http://receitaws.com.br/v1/cnpj/" + cnpj);

                using var read = new StreamReader(resHomePage.GetResponseStream());
                return read.ReadToEnd();
            }
            catch (WebException err)
            {
                // An HTTP error reply yields a query error coded with the HttpStatusCode enum
                // name. Failures without a response (DNS, timeout) fall through to a connection
                // error.
                if (err.Response is HttpWebResponse)
                {
                    HttpWebResponse webResponse = err.Response as HttpWebResponse;
                    var statusCode = webResponse.StatusCode.ToString();
                    BelbefenLogger.Log(statusCode + ": " + err.Message);
                    throw new ErroConsultaPessoaJuridica(statusCode, err.Message, err);
                }

                var status = Convert.ToString(err.Status);
                BelbefenLogger.Log(status + ": " + err.Message);
                throw new ErroConexaoPortalPessoaJuridica(status, err.Message, err);

            }


        }

        private string Valida(string action, Dictionary<string, string> formData)
        {
            Uri baseUri = new Uri(URL_BASE);
            Uri actionUri;
            // The action must be an absolute URI under URL_BASE. For example,
            // ".../cnpjreva/valida.asp" passes, while another host or a relative path throws
            // ArgumentException before any request is made.
            if (!Uri.TryCreate(action, UriKind.Absolute, out actionUri) || !baseUri.IsBaseOf(actionUri))
            {
                throw new ArgumentException("Endereço de envio inválido", "action");
            }

            byte[] formDataAsArray = GetPostDataString(formData);

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(actionUri);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before the request stream is opened and must equal the
                // bytes written.
                request.ContentLength = formDataAsArray.Length;

                var cookies = ObterCookies(Cookies);
                // The stored cookies are sent as one Cookie header with the separator turned into
                // "; ", as a browser would send them.
                request.Headers.Add(HttpRequestHeader.Cookie, cookies.Replace(PARAMETER_SEPARATOR, "; "));

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(formDataAsArray, 0, formDataAsArray.Length);
                }

                var resPostAction = (HttpWebResponse)request.GetResponse();
                // HttpWebRequest follows redirects by default, so the response handed on reflects
                // the final page, which VerificaErros inspects.
                return HttpGetRedirect(resPostAction, URL_BASE);

            }
            catch (WebException err)
            {
                var status = Convert.ToString(err.Status);
                BelbefenLogger.Log(status + ": " + err.Message);
                throw new ErroConexaoPortalPessoaJuridica(status, err.Message, err);
            }
        }

        /// <summary>
        /// Reads the whole body and decodes it as ISO-8859-1, matching CHARSET_ENCODING. Error
        /// checks run before the text is returned, so callers only receive pages that passed them.
        /// </summary>
        private string HttpGetRedirect(HttpWebResponse response, string path)
        {
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (var mem = new MemoryStream())
                    {
                        stream.CopyTo(mem);

                        Encoding enc = Encoding.GetEncoding("iso-8859-1");
                        string responseMessage = enc.GetString(mem.ToArray());

                        VerificaErros(response, responseMessage);

                        return responseMessage;
                    }
                }
            }
            catch (WebException err)
            {
                var status = Convert.ToString(err.Status);
                BelbefenLogger.Log(status + ": " + err.Message);
                throw new ErroConexaoPortalPessoaJuridica(status, err.Message, err);
            }
        }





        /// <summary>
        /// The URL is checked first, then the HTML. Only the error texts listed here become typed
        /// exceptions, and an error URL with any other message falls through to the HTML checks.
        /// </summary>
        private void VerificaErros(HttpWebResponse response, string html)
        {
            //Verifica se está ocorrendo um erro ao realizar a consulta
            var URLdaRequisicao = response.ResponseUri.ToString();
            if (URLdaRequisicao.Contains("Cnpjreva_Erro.asp"))
            {
                if (!URLdaRequisicao.Contains("erro="))
                {
                    throw new ErroConsultaPessoaJuridica("E_desconhecido", "Erro não identificado na obtenção dos dados");
                }

                // Adding 5 skips past "erro=" itself. Everything after the first occurrence, to
                // the end of the URL, is the message.
                var iIndex = URLdaRequisicao.IndexOf("erro=") + 5;
                var iCriTam = URLdaRequisicao.Length - iIndex;

                var Mensagemerro = URLdaRequisicao.Substring(iIndex, iCriTam);

                if (Mensagemerro.IndexOf("O número do CNPJ não é válido. Verifique se o mesmo foi digitado corretamente.") >= 0 || Mensagemerro.IndexOf("O número do CNPJ não possui 14 dígitos. Verifique se o mesmo foi digitado corretamente.") >= 0)
                {
                    throw new ErroCNPJInvalidoException(Mensagemerro);
                }
                else if (Mensagemerro.IndexOf("O número informado não consta") >= 0 || Mensagemerro.IndexOf("Não existe no Cadastro de Pessoas Jurídicas o número de CNPJ informado. Verifique se o mesmo foi digitado corretamente.") >= 0)
                {
                    throw new ErroCNPJNaoEncontradoException(Mensagemerro);
                }

            }

            // Obtem as informações de erro definidas na página

            if (html.IndexOf("Digite os caracteres acima") >= 0)
            {
                // The captcha prompt in the reply means the form was shown again instead of the
                // result, which is reported as a wrong captcha.
                throw new ErroConsultaPessoaJuridica("E_captcha_invalido", "Captcha inválido");
            }

            if (html.IndexOf("No momento não podemos atender a sua solicitação") >= 0)
            {
                throw new ErroServicoIndisponivelException("No momento não podemos atender a sua solicitação");
            }

            if (html.IndexOf("Erro na Consulta") >= 0)
            {
                // A generic query error page is also reported under the invalid-captcha code.
                throw new ErroConsultaPessoaJuridica("E_captcha_invalido", "Captcha inválido");
            }

        }

        /// <summary>
        /// Builds "elementName=a;elementValue=x" entries joined by '&amp;', omitting the value part
        /// when it is empty, and skipping reset inputs. For example, inputs cnpj (empty) and
        /// origem=comprovante give
        /// "elementName=cnpj&amp;elementName=origem;elementValue=comprovante", which is then
        /// Base64-encoded as UTF-8.
        /// </summary>
        private string ObterInputsForm(Element aspnetForm)
        {

            var result = "";

            var inputs = aspnetForm.GetElementsByTag("input");
            foreach (var element in inputs)
            {
                if (element.Attr("type").Contains("reset"))
                    continue;

                if (!result.Equals(""))
                {
                    result += "&";
                }

                result += "elementName=" + element.Attr("name");

                if (!element.Attr("value").Equals(""))
                {
                    result += ";elementValue=" + element.Attr("value");
                }
            }

            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(result);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Finds elements whose id contains "imgCaptcha" and takes the first img src, resolved
        /// against URL_BASE, so the src must be relative. The image bytes are returned as Base64.
        /// </summary>
        private string ObterCaptcha(Element aspnetForm, string cookies)
        {
            var imgCaptchaElement = aspnetForm.GetElementsByAttributeValueContaining("id", "imgCaptcha");

            var imgsOfImgCaptchaElemen = imgCaptchaElement.Select("img");

            if (imgsOfImgCaptchaElemen.IsEmpty)
            {
                throw new ErroConexaoPortalPessoaJuridica("Não foi possível obter o captcha");
            }

            var captchaImg = imgsOfImgCaptchaElemen.First().Attr("src");
            var pathCaptcha = URL_BASE + captchaImg;

            var get = HttpGet(pathCaptcha);

            using (Stream stream = get.GetResponseStream())
            {
                using (var mem = new MemoryStream())
                {
                    stream.CopyTo(mem);

                    return Convert.ToBase64String(mem.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses the format built by ObterInputsForm. Text after the first '=' is used, or the
        /// whole part if there is no '='. Empty entries are skipped, and a repeated field name
        /// makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> obterFormData(string cnpj, string textoCaptcha, string dadosParaSubmit)
        {


            string[] submits = dadosParaSubmit.Split('&');

            BelbefenLogger.Log(dadosParaSubmit);
            BelbefenLogger.Log("tamaho lista" + submits.Length);

            var formData = new Dictionary<string, string>();

            foreach (string submit in submits)
            {
                string[] split = submit.Split(';');

                string elementName = split.GetValue(0).ToString();
                if (elementName.Equals(""))
                    continue;

                string name = elementName.Substring(elementName.IndexOf('=') + 1);

                string value = "";

                if (split.Length > 1)
                {
                    string elementValue = split.GetValue(1).ToString();
                    value = elementValue.Substring(elementValue.IndexOf('=') + 1);
                }

                // Any field whose name contains "cnpj" gets the caller's CNPJ. The captcha field
                // gets the typed text, and all other fields keep their page values.
                if (name.Contains("cnpj"))
                {
                    value = cnpj;

                }
                else if (name.Contains("txtTexto_captcha_serpro_gov_br"))
                {
                    value = textoCaptcha;
                }

                formData.Add(name, value);
            }

            return formData;

        }


        private static void setProxy()
        {
            var proxy = new WebProxy("127.0.0.1", 2000);

            WebRequest.DefaultWebProxy = proxy;
        }
    }

}
