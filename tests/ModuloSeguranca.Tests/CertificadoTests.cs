using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModuloSeguranca.Tests
{
    public class CertificadoTests
    {
        /// <summary>
        /// The minimal NF-e has an infNFe Id, which the signature must reference as "#" plus that
        /// Id.
        /// </summary>
        private const string Nfe = "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe35200111222333000181550010000000011000000010\" versao=\"4.00\"><ide><mod>55</mod></ide></infNFe></NFe>";

        private static string Serial
        {
            get { return CertificadoTeste.Certificado.SerialNumber; }
        }

        private static string Base64(string texto)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        }

        private static Programa ProgramaComCertificado()
        {
            Programa programa = new Programa();
            CertificadoTeste.Instalar(programa);
            return programa;
        }

        [Fact]
        public void CertificadoPorCnpjEPorSerial()
        {
            using (Programa programa = ProgramaComCertificado())
            {
                // Two lookups, one by a punctuated CNPJ and one by serial, must return the same
                // certificate.
                foreach (string pedido in new[] { "\"cnpj\":\"11.222.333/0001-81\"", "\"serial\":\"" + Serial + "\"" })
                {
                    JObject resposta = programa.EnviarNativo("{\"method\":\"CERTIFICADO\"," + pedido + "}");
                    Assert.Equal("SUCESSO", (string)resposta["mensagem"]);
                    Assert.Equal(Serial, (string)resposta["serial"]);
                    Assert.Equal(CertificadoTeste.Cnpj, (string)resposta["certificado"]["cnpjCpfProprietario"]);
                    Assert.Equal(CertificadoTeste.Dono, (string)resposta["certificado"]["nomeProprietario"]);
                    // Dates are compared in UTC with a one-second tolerance, so a reply without
                    // fractional seconds or with another offset still matches.
                    Assert.Equal(CertificadoTeste.Certificado.NotAfter.ToUniversalTime(), ((DateTime)resposta["certificado"]["vigenciaFim"]).ToUniversalTime(), TimeSpan.FromSeconds(1));
                    Assert.Equal(CertificadoTeste.Certificado.NotBefore.ToUniversalTime(), ((DateTime)resposta["certificado"]["vigenciaInicio"]).ToUniversalTime(), TimeSpan.FromSeconds(1));
                }

                // When both keys are null the parameters are rejected, while an unknown serial
                // gives a not-found error.
                Assert.Equal("E_param_invalido", (string)programa.EnviarNativo("{\"method\":\"CERTIFICADO\",\"cnpj\":null,\"serial\":null}")["codigo"]);
                Assert.Equal("E_certificado_nao_encontrado", (string)programa.EnviarNativo("{\"method\":\"CERTIFICADO\",\"cnpj\":null,\"serial\":\"0102\"}")["codigo"]);
            }
        }

        [Fact]
        public void ValidarDevolveAExpiracao()
        {
            using (Programa programa = ProgramaComCertificado())
            {
                JObject resposta = programa.EnviarNativo("{\"method\":\"VALIDAR\",\"serial\":\"" + Serial + "\"}");
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);
                Assert.Equal(CertificadoTeste.Certificado.NotAfter.ToUniversalTime(), ((DateTime)resposta["certificado"]["expiraEm"]).ToUniversalTime(), TimeSpan.FromSeconds(1));

                // VALIDAR requires a serial and does not fall back to a CNPJ.
                Assert.Equal("E_serial_requerido", (string)programa.EnviarNativo("{\"method\":\"VALIDAR\",\"serial\":null}")["codigo"]);
            }
        }

        [Fact]
        public void AssinarNfeEChavesEpec()
        {
            using (Programa programa = ProgramaComCertificado())
            {
                // Each EPEC key is signed on its own and returned under its own value in
                // chavesEpecAssinadas.
                JObject resposta = programa.EnviarNativo("{\"method\":\"ASSINAR\",\"serial\":\"" + Serial + "\",\"sign\":{\"signType\":\"NFE\",\"xml\":\"" + Base64(Nfe) + "\",\"chavesEpecAssinar\":[\"111\",\"222\"]}}");
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);

                XmlDocument assinado = new XmlDocument();
                assinado.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["signedXml"])));
                XmlNodeList assinaturas = assinado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                Assert.Equal(1, assinaturas.Count);
                SignedXml verificador = new SignedXml(assinado);
                verificador.LoadXml((XmlElement)assinaturas[0]);
                // Passing true checks only the signature against this certificate's key, not its
                // chain.
                Assert.True(verificador.CheckSignature(CertificadoTeste.Certificado, true));
                Assert.Equal("#NFe35200111222333000181550010000000011000000010", ((Reference)verificador.SignedInfo.References[0]).Uri);
                // NF-e signing is expected to use RSA-SHA1 with a SHA-1 digest, unlike the eSocial
                // test below.
                Assert.Equal("http://www.w3.org/2000/09/xmldsig#rsa-sha1", verificador.SignatureMethod);
                Assert.Equal("http://www.w3.org/2000/09/xmldsig#sha1", ((Reference)verificador.SignedInfo.References[0]).DigestMethod);

                RSACryptoServiceProvider publica = (RSACryptoServiceProvider)CertificadoTeste.Certificado.PublicKey.Key;
                JObject chaves = (JObject)resposta["chavesEpecAssinadas"];
                Assert.Equal(2, chaves.Count);
                foreach (string chave in new[] { "111", "222" })
                {
                    // Each EPEC signature is RSA over the UTF-8 bytes of the key with SHA-1.
                    Assert.True(publica.VerifyData(Encoding.UTF8.GetBytes(chave), CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String((string)chaves[chave])));
                }
            }
        }

        [Fact]
        public void AssinarXmlSemElementoDaErroCodificadoEnquadrado()
        {
            using (Programa programa = ProgramaComCertificado())
            {
                // signType CTE on an NF-e finds no element to sign, and the failure still comes
                // back as a coded ERRO reply.
                JObject resposta = programa.EnviarNativo("{\"method\":\"ASSINAR\",\"serial\":\"" + Serial + "\",\"sign\":{\"signType\":\"CTE\",\"xml\":\"" + Base64(Nfe) + "\"}}");
                Assert.Equal("ERRO", (string)resposta["mensagem"]);
                Assert.Equal("E_documento_sem_elementos_assinar", (string)resposta["codigo"]);
            }
        }

        [Fact]
        public void AssinarLoteESocialComRsaSha256()
        {
            const string evento = "<eSocial xmlns=\"http://www.esocial.gov.br/schema/evt/evtInfoEmpregador/v02_04_02\"><evtInfoEmpregador Id=\"ID{0}\"><ideEvento><tpAmb>2</tpAmb></ideEvento></evtInfoEmpregador></eSocial>";
            // The batch holds two events with Ids ID1 and ID2, and each must come back signed.
            string lote = "<lote>" + string.Format(evento, 1) + string.Format(evento, 2) + "</lote>";
            using (Programa programa = ProgramaComCertificado())
            {
                JObject resposta = programa.EnviarNativo("{\"method\":\"ASSINAR_ESOCIAL\",\"serial\":\"" + Serial + "\",\"sign\":{\"signType\":\"evtInfoEmpregador\",\"xml\":\"" + Base64(lote) + "\"}}");
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);

                XmlDocument assinado = new XmlDocument();
                assinado.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["signedXml"])));
                // The reply's root is loteEventos, not the lote element that was sent.
                Assert.Equal("loteEventos", assinado.DocumentElement.Name);
                Assert.Equal(2, assinado.DocumentElement.ChildNodes.Count);
                foreach (XmlElement eSocial in assinado.DocumentElement.ChildNodes)
                {
                    XmlDocument documento = new XmlDocument();
                    // Each event is loaded alone, so its signature is checked with only its own Id
                    // in the document.
                    documento.LoadXml(eSocial.OuterXml);
                    SignedXml verificador = new SignedXml(documento);
                    verificador.LoadXml((XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                    // eSocial expects RSA-SHA256, unlike the NF-e signature.
                    Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", verificador.SignatureMethod);
                    Assert.True(verificador.CheckSignature(CertificadoTeste.Certificado, true));
                }
            }
        }
    }
}
