/*
 * Sends a SOAP 1.2 envelope over HTTPS with a client certificate and returns the reply text. Each
 * Send builds a fresh HttpWebRequest through Connect, because a request object can be used only
 * once. It then writes the reparsed XML and waits up to the configured timeout for the response.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace ModuloSeguranca.NFe
{
    internal class HttpsConnectionSsl
    {
        /// <summary>
        /// Timeout padrão de 30 segundos
        /// </summary>
        private const int DEFAULT_TIMEOUT = 30000;

        private X509Certificate2 _Certificate;
        private string _Url;
        /// <summary>
        /// Milliseconds; it is set as the request Timeout and also bounds the wait on the
        /// asynchronous response in Send, so 30000 means at most 30 seconds.
        /// </summary>
        private int _Timeout;

        private HttpWebRequest _Request;

        public HttpsConnectionSsl(X509Certificate2 Certificate, string Url) : this(Certificate, Url, DEFAULT_TIMEOUT) { }

        public HttpsConnectionSsl(X509Certificate2 Certificate, string Url, int Timeout)
        {
            _Certificate = Certificate;
            _Url = Url;
            _Timeout = Timeout;
        }

        private void Connect()
        {
            _Request = (HttpWebRequest)WebRequest.Create(_Url);
            _Request.Accept = "text/xml";
            _Request.ContentType = "application/soap+xml; charset=utf-8";
            _Request.Method = "POST";
            _Request.ClientCertificates.Add(_Certificate);
            _Request.Timeout = _Timeout;
        }

        private XmlDocument ConvertStringToXmlDocumento(string Xml)
        {
            XmlDocument XmlDoc = new XmlDocument();
            // A null XmlResolver stops the parser from fetching external DTDs or entities while
            // the outgoing XML is loaded.
            XmlDoc.XmlResolver = null;
            XmlDoc.LoadXml(Xml);
            return XmlDoc;
        }

        public string Send(string XmlEnvio, string nameSpace)
        {
            Connect();
            _Request.Headers.Add("SOAPAction", nameSpace);

            // The request stream is opened before the XML is parsed, so a malformed XmlEnvio
            // throws XmlException only after the stream is open.
            using (Stream Stream = _Request.GetRequestStream())
            {
                // Loading and saving through XmlDocument serializes the envelope anew instead of
                // copying the caller's string byte for byte.
                ConvertStringToXmlDocumento(XmlEnvio).Save(Stream);
            }

            // Waiting on the handle right after BeginGetResponse blocks the caller just like a
            // synchronous call, for at most the timeout; an unanswered request is then aborted and
            // EndGetResponse throws WebException.
            IAsyncResult AsyncResult = _Request.BeginGetResponse(null, null);
            if (!AsyncResult.AsyncWaitHandle.WaitOne(_Timeout))
            {
                _Request.Abort();
            }
            using (WebResponse webResponse = _Request.EndGetResponse(AsyncResult))
            {
                using (StreamReader httpResponseStream = new StreamReader(webResponse.GetResponseStream()))
                {
                    var xml = httpResponseStream.ReadToEnd();
                    // Only this exact double-quoted UTF-8 declaration is removed; one with single
                    // quotes or another encoding stays in the returned text.
                    return xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                }
            }
        }
    }
}
