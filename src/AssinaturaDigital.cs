/*
 * Signs XML documents and plain strings with the private key of an X509 certificate.
 * obterProviderPorTipoCriptografia and obterRsaProvider turn the certificate's private key into an
 * RSACryptoServiceProvider, reopening its key container when needed. The XML signing methods then
 * use that provider. assinarSHA256 signs a whole element with an enveloped RSA-SHA256 signature
 * and appends the signature inside that element. Assinar instead signs each element with a given
 * tag using RSA-SHA1 and appends each signature to the element's parent.
 * assinarEventosEsocialSHA256 splits a batch into its eSocial elements, signs each one through
 * assinarSHA256 and wraps the results, while AssinarChavesEpec signs strings with SHA-1 and
 * returns the signatures in Base64.
 */
namespace ModuloSeguranca
{
    using System;
    using System.Collections.Generic;
    using System.Deployment.Internal.CodeSigning;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml;
    using ModuloSeguranca.Exceptions;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Classe para assinar digitalmente documentos Xml.
    /// </summary>
    public class AssinaturaDigital
    {
        /// <summary>
        /// Algorithm URIs for the RSA-SHA256 signature and SHA-256 digest used by assinarSHA256;
        /// signatureMethod is also the name registered with CryptoConfig in
        /// assinarEventosEsocialSHA256.
        /// </summary>
        private string signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        private string digestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

        public AssinaturaDigital()
        {
        }

        /// <summary>
        /// Returns a provider that can sign with the certificate's private key. For a software key
        /// whose provider type is not 24, the key is reopened from the same container name and key
        /// number with type 24. For a hardware key, it is reopened with its own provider name and
        /// type, and the password is set as KeyPassword. A failure while reading or reopening the
        /// key becomes CertificadoIndisponivelException.
        /// </summary>
        private RSACryptoServiceProvider obterProviderPorTipoCriptografia(X509Certificate2 X509Cert, string senhaCert)
        {
            RSACryptoServiceProvider rsa = null;
            try
            {
                // The cast throws when the private key is not an RSACryptoServiceProvider, and the
                // catch turns that into CertificadoIndisponivelException.
                rsa = (RSACryptoServiceProvider)X509Cert.PrivateKey;
            }
            catch (Exception exception)
            {
                throw new CertificadoIndisponivelException(exception);
            }

            if (!rsa.CspKeyContainerInfo.HardwareDevice)
            {
                // A key with no container (Mono's store keys) cannot be reopened by name and is
                // used as it is.
                if (rsa.CspKeyContainerInfo.ProviderType != 24 && rsa.CspKeyContainerInfo.KeyContainerName != null)
                {
                    CspParameters parameters = new CspParameters();
                    parameters.ProviderType = 24;
                    parameters.KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName;
                    parameters.KeyNumber = (int)rsa.CspKeyContainerInfo.KeyNumber;
                    // Keeps the machine key store flag so the container is looked up in the store
                    // the key came from. Flags is assigned here and OR-ed in the next step, so
                    // both flags survive.
                    if (rsa.CspKeyContainerInfo.MachineKeyStore)
                    {
                        parameters.Flags = CspProviderFlags.UseMachineKeyStore;
                    }

                    // UseExistingKey makes the constructor open the key already in the container
                    // instead of creating a new one there.
                    parameters.Flags |= CspProviderFlags.UseExistingKey;
                    rsa = new RSACryptoServiceProvider(parameters);
                }
            }
            else
            {
                SecureString senha = null;
                // Copies the password into a SecureString because CspParameters.KeyPassword takes
                // only that type; a null password leaves KeyPassword null.
                if (senhaCert != null)
                {
                    senha = new SecureString();
                    foreach (char chr in senhaCert.ToCharArray())
                        senha.AppendChar(chr);
                }
                 
                CspParameters parameters = new CspParameters();
                parameters.ProviderName = rsa.CspKeyContainerInfo.ProviderName;
                parameters.ProviderType = rsa.CspKeyContainerInfo.ProviderType;
                // Converts the KeyNumber enum to the integer CspParameters uses: 1 for Exchange, 2
                // for anything else.
                parameters.KeyNumber = (rsa.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange) ? 1 : 2;
                parameters.KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName;
                parameters.Flags = CspProviderFlags.UseExistingKey;
                parameters.KeyPassword = senha;
                try
                {
                    rsa = new RSACryptoServiceProvider(parameters);
                }
                catch (Exception exception)
                {
                    throw new CertificadoIndisponivelException(exception);
                }
            }

            return rsa;
        }
        
        
        /// <summary>
        /// Signs the element with an enveloped RSA-SHA256 signature and returns its outer XML with
        /// the Signature element appended as the last child. The empty reference URI covers the
        /// whole owner document of the element; in assinarEventosEsocialSHA256 that document holds
        /// only the one event. KeyInfo carries the certificate, so a verifier can take the public
        /// key from the signature itself.
        /// </summary>
        public string assinarSHA256(XmlElement xmlDocument, string RefUri, X509Certificate2 X509Cert, string senhaCert)
        {
            RSACryptoServiceProvider rsa = obterProviderPorTipoCriptografia(X509Cert, senhaCert);

            SignedXml signedXml = new SignedXml(xmlDocument);
            
            try
            {
                signedXml.SigningKey = rsa;
            }
            catch (Exception exception)
            {
                throw new CertificadoIndisponivelException(exception);
            }

            Reference reference = new Reference("");
            // Order matters: the enveloped transform first removes the Signature element from what
            // is digested, so appending it afterwards leaves the digest unchanged. C14N without
            // comments then canonicalizes what remains.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(false));
            reference.AddTransform(new XmlDsigC14NTransform(false));
            reference.DigestMethod = digestMethod;
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(X509Cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);
            signedXml.SignedInfo.SignatureMethod = signatureMethod;
            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            xmlDocument.AppendChild(xmlDigitalSignature);
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Signs every element named RefUri with RSA-SHA1 using a provider supplied by the caller,
        /// and returns the whole document as text. Each signature refers to its element as '#' plus
        /// the element's Id attribute and is appended to that element's parent, so it ends up after
        /// the element as a sibling. Throws DocumentoNaoPossuiElementosParaAssinarException when no
        /// element matches.
        /// </summary>
        public String Assinar(string XMLString, string RefUri, X509Certificate2 X509Cert, RSACryptoServiceProvider rsaKey)
        {
            XmlDocument doc = new XmlDocument();

            // Insignificant whitespace is dropped on load, so both the digest and the returned
            // text are computed over the document without it.
            doc.PreserveWhitespace = false;
            doc.LoadXml(XMLString);
            XmlNodeList nodeList = doc.GetElementsByTagName(RefUri);

            if (nodeList.Count == 0)
            {
                throw new DocumentoNaoPossuiElementosParaAssinarException("A tag de assinatura " + RefUri.Trim() + " inexiste");
            }

            // A fresh SignedXml per element keeps the signatures independent: two matching
            // elements give two Signature elements, one appended to each element's parent.
            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlNode elem = nodeList.Item(i);
                SignedXml signedXml = new SignedXml(doc);

                try
                {
                    signedXml.SigningKey = rsaKey;
                }
                catch (Exception exception)
                {
                    throw new CertificadoIndisponivelException(exception);
                }



                Reference reference = new Reference();

                // Only an attribute named exactly Id is used, so 'id' or 'ID' leaves the reference
                // URI unset; if several matched, the last one would win.
                foreach (XmlAttribute xa in elem.Attributes)
                {
                    if (xa.Name == "Id")
                    {
                        reference.Uri = "#" + xa.InnerText;
                    }
                }

                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                // SHA-1 is used for both the digest and the signature here, unlike assinarSHA256.
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;

                signedXml.AddReference(reference);
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(X509Cert));

                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                XmlNode pai = elem.ParentNode;
                // ImportNode copies the signature into doc before it is attached after the signed
                // element.
                pai.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
            }

            return doc.OuterXml;
        }
               

        /// <summary>
        /// Signs each eSocial element of the batch on its own and returns the signed events in
        /// document order between '&lt;loteEventos&gt;' and '&lt;/loteEventos&gt;'. For example,
        /// two events give the opening tag, signed event one, signed event two and then the closing
        /// tag. With no eSocial element, the result is just the empty wrapper.
        /// </summary>
        public string assinarEventosEsocialSHA256(string xmlString, string RefUri, X509Certificate2 cert, string senhaCert)
        {
            // Strips empty default-namespace declarations from the text before parsing, so they
            // are not part of the signed events.
            xmlString = xmlString.Replace("xmlns=\"\"", "");
            // Registers RSAPKCS1SHA256SignatureDescription under the URI in signatureMethod so
            // SignedXml can find an implementation for it when computing the signature.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), signatureMethod);

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.LoadXml(xmlString);
            XmlNodeList nodeList = doc.GetElementsByTagName("eSocial");

            String response = "<loteEventos>";

            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlElement elem = (XmlElement)nodeList.Item(i);
                String xml = elem.OuterXml;
                XmlDocument docEvento = new XmlDocument();
                docEvento.PreserveWhitespace = false;
                // Each event is copied into its own document so that the empty-URI reference in
                // assinarSHA256 digests only that event and not the whole batch.
                docEvento.LoadXml(xml);

                // The copy was loaded from the element's OuterXml, which has no XML declaration,
                // so FirstChild is the event element itself.
                XmlElement nodeElement = (XmlElement)docEvento.FirstChild;

                String signedXml = assinarSHA256(nodeElement, RefUri, cert, senhaCert);

                response += signedXml;               
            }

            response += "</loteEventos>";

            return response;
        }

        /// <summary>
        /// Returns the name of the first child of the document's first node; for example,
        /// '&lt;a&gt;&lt;b/&gt;&lt;/a&gt;' gives 'b'.
        /// </summary>
        private string obtemElementoAssinar(string xmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            return doc.FirstChild.FirstChild.Name;
        }

        /// <summary>
        /// Reports whether the key container of the certificate is protected. A
        /// CryptographicException while reading this counts as not protected. Any other failure
        /// becomes CertificadoIndisponivelException, including a key that is not an
        /// RSACryptoServiceProvider and so is null after the 'as' cast.
        /// </summary>
        internal bool RequerSenha(X509Certificate2 x509Certificate2)
        {
            try
            {
                RSACryptoServiceProvider key = x509Certificate2.PrivateKey as RSACryptoServiceProvider;
                return key.CspKeyContainerInfo.Protected;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (Exception ex)
            {
                throw new CertificadoIndisponivelException(ex);
            }
            
        }

        /// <summary>
        /// Signs the UTF-8 bytes of each string in the JSON array with RSA over SHA-1 and maps each
        /// string to its Base64 signature. An empty array gives an empty dictionary, and a repeated
        /// string makes Dictionary.Add throw.
        /// </summary>
        internal Dictionary<string, string> AssinarChavesEpec(RSACryptoServiceProvider rsa, JArray chavesEpecAssinar)
        {
            var arrayChavesPendentes = chavesEpecAssinar.ToObject<List<string>>();
            var resultado = new Dictionary<string, string>();
            foreach (var chave in arrayChavesPendentes)
            {
                var message = Encoding.UTF8.GetBytes(chave);
                var assinatura = rsa.SignData(message, CryptoConfig.MapNameToOID("SHA1"));
                var assinaturaBase64 = Convert.ToBase64String(assinatura);
                resultado.Add(chave, assinaturaBase64);
            }

            return resultado;
        }

        /// <summary>
        /// Returns the certificate's RSA provider as it is when the password is null. Otherwise it
        /// reopens the same provider and container with the password as KeyPassword. Unlike
        /// obterProviderPorTipoCriptografia, it neither checks HardwareDevice nor changes the
        /// provider type. Any failure, including the cast, becomes
        /// CertificadoIndisponivelException.
        /// </summary>
        internal RSACryptoServiceProvider obterRsaProvider(X509Certificate2 certificado, string senhaCert)
        {
           
            try
            {
                var rsa = (RSACryptoServiceProvider)certificado.PrivateKey;

                if (senhaCert != null)
                {
                    var senha = new SecureString();
                    foreach (var caracter in senhaCert.ToCharArray())
                    {
                        senha.AppendChar(caracter);
                    }

                    var parametros = new CspParameters();
                    parametros.ProviderName = rsa.CspKeyContainerInfo.ProviderName;
                    parametros.ProviderType = rsa.CspKeyContainerInfo.ProviderType;
                    parametros.KeyNumber = (rsa.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange) ? 1 : 2;
                    parametros.KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName;
                    parametros.Flags = CspProviderFlags.UseExistingKey;
                    parametros.KeyPassword = senha;

                    return new RSACryptoServiceProvider(parametros);
                } else
                    return rsa;
            }
            catch (Exception e)
            {
                throw new CertificadoIndisponivelException(e);
            }
        }
    }
}
