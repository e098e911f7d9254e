using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModuloSeguranca.Tests
{
    public class PortaisTests : IClassFixture<Portais>
    {
        /// <summary>
        /// The two NF-e keys differ only in their number and check digit, and the tests expect the
        /// certificate to be accepted for the first and refused for the second. Characters 20-21 of
        /// each key, "55" here and "57" in the CT-e key, pick the portal in ConsultarDocumento.
        /// </summary>
        private const string NfeDoCertificado = "35260199888777000100550010000001231000000123";
        private const string NfeDeOutro = "35260199888777000100550010000001241000000124";
        private const string CteDoCertificado = "35260199888777000100570010000000451000000457";
        private const string Distribuicao = "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";

        private readonly Portais portais;

        public PortaisTests(Portais portais)
        {
            this.portais = portais;
        }

        /// <summary>
        /// Reverses the packing used for xml fields and docZip nodes: Base64 text to bytes, gunzip,
        /// then read as UTF-8. A null or non-Base64 token throws and fails the test.
        /// </summary>
        private static string Descompactar(JToken valor)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)valor)), CompressionMode.Decompress))
            {
                return new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>Opens the registry lookup, reads its captcha and asks for the CNPJ.</summary>
        private static JObject ConsultarCnpj(Programa programa, string cnpj, bool captchaCerto = true)
        {
            // First step: the reply must be SUCESSO and carries a Base64 SVG captcha plus the
            // cookies, hidden inputs and form action that the second step echoes back unchanged.
            JObject conexao = programa.EnviarNativo("{\"method\":\"CONECTAR_CONSULTA_CNPJ\"}");
            Assert.Equal("SUCESSO", (string)conexao["mensagem"]);
            // Decodes the SVG and takes the content of its first <text> element, the same reading
            // LerCaptcha does for the document portals.
            string captcha = Portais.TextoDaImagem(Encoding.UTF8.GetString(Convert.FromBase64String((string)conexao["captcha"])));
            // A wrong captcha is built by prefixing "X", so it can never equal the one shown; the
            // session fields are copied over as JSON tokens, whatever their shape.
            JObject pedido = new JObject
            {
                ["method"] = "CONSULTAR_CNPJ",
                ["cnpj"] = cnpj,
                ["texto_captcha"] = captchaCerto ? captcha : "X" + captcha,
                ["cookies"] = conexao["cookies"],
                ["inputs"] = conexao["inputs"],
                ["action"] = conexao["action"],
            };
            return programa.EnviarNativo(pedido.ToString());
        }

        private JObject ConsultarDocumento(Programa programa, string chave, string cnpjCertificado, string captcha = null)
        {
            // For NfeDoCertificado characters 20-21 are "55", giving the NF-e host; "57" in
            // CteDoCertificado, or any other value, gives the CT-e host.
            string portal = chave.Substring(20, 2) == "55" ? "www.nfe.fazenda.gov.br" : "www.cte.fazenda.gov.br";
            // With no captcha given, a fresh one is fetched through the proxy from that portal's
            // captcha page; passing one, such as "ERRADO", skips the fetch.
            JObject pedido = new JObject
            {
                ["method"] = "CONSULTAR_DOC_FISCAL",
                ["chaveAcesso"] = chave,
                ["hCaptchaResponse"] = captcha ?? portais.LerCaptcha("http://" + portal + "/portal/captcha.aspx"),
            };
            // Without cnpjCertificadoA3 the tests expect a download redirect and a session cookie
            // instead of the XML.
            if (cnpjCertificado != null)
            {
                pedido["cnpjCertificadoA3"] = cnpjCertificado;
            }
            return programa.EnviarNativo(pedido.ToString());
        }

        [Fact]
        public void ConsultaCnpjComCaptcha()
        {
            using (Programa programa = portais.Programa())
            {
                // The formatted CNPJ is accepted here; ConsultaCnpjErros passes bare digits.
                JObject resposta = ConsultarCnpj(programa, "11.222.333/0001-81");
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);
                // The page comes back in ISO-8859-1, so it must be decoded that way for "Situação"
                // to match.
                string pagina = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String((string)resposta["html"]));
                Assert.Contains("EMPRESA TESTE LTDA", pagina);
                Assert.Contains("Situação Cadastral", pagina);
            }
        }

        [Fact]
        public void ConsultaCnpjErros()
        {
            using (Programa programa = portais.Programa())
            {
                Assert.Equal("E_captcha_invalido", (string)ConsultarCnpj(programa, "11222333000181", false)["codigo"]);
                Assert.Equal("E_cnpj_invalido", (string)ConsultarCnpj(programa, "11222333000182")["codigo"]);
                Assert.Equal("E_cnpj_nao_encontrado", (string)ConsultarCnpj(programa, "44555666000181")["codigo"]);

                // Binding port 0 gets a free port from the system; stopping the listener right
                // after leaves that port closed, so the program's proxy connection is refused
                // instead of hanging.
                TcpListener fechada = new TcpListener(IPAddress.Loopback, 0);
                fechada.Start();
                programa.Proxy = "http://127.0.0.1:" + ((IPEndPoint)fechada.LocalEndpoint).Port;
                fechada.Stop();
                // The failing call goes to ReceitaWS, yet the expected code is the CNPJ portal
                // connection error.
                JObject semServico = programa.EnviarNativo("{\"method\":\"CONSULTAR_CNPJ_RECEITAWS\",\"cnpj\":\"99888777000100\"}");
                Assert.Equal("conexao_portal_cnpj", (string)semServico["codigo"]);
            }
        }

        [Fact]
        public void ConsultaReceitaWs()
        {
            using (Programa programa = portais.Programa())
            {
                JObject resposta = programa.EnviarNativo("{\"method\":\"CONSULTAR_CNPJ_RECEITAWS\",\"cnpj\":\"99888777000100\"}");
                // For ReceitaWS the html field holds Base64 JSON, not a page; its status field
                // tells success (OK) from failure (ERROR).
                JObject empresa = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["html"])));
                Assert.Equal("OK", (string)empresa["status"]);
                Assert.Equal("TRANSPORTADORA EXEMPLO S.A.", (string)empresa["nome"]);

                // For the CNPJ with the wrong last digit, the failure is read from the status
                // inside the decoded payload.
                resposta = programa.EnviarNativo("{\"method\":\"CONSULTAR_CNPJ_RECEITAWS\",\"cnpj\":\"11222333000182\"}");
                Assert.Equal("ERROR", (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["html"])))["status"]);
            }
        }

        [Fact]
        public void DocumentoFiscalNfeComESemCertificado()
        {
            using (Programa programa = portais.Programa())
            {
                // With the certificate's CNPJ the reply holds the document itself, gzip-compressed
                // in xml, whose infNFe Id is "NFe" followed by the key.
                JObject comCertificado = ConsultarDocumento(programa, NfeDoCertificado, CertificadoTeste.Cnpj);
                Assert.Equal("SUCESSO", (string)comCertificado["mensagem"]);
                Assert.Contains("<infNFe Id=\"NFe" + NfeDoCertificado + "\"", Descompactar(comCertificado["xml"]));

                // Same key without the CNPJ: the reply gives a download URL on the NF-e portal and
                // an ASP.NET session cookie to go with it.
                JObject semCertificado = ConsultarDocumento(programa, NfeDoCertificado, null);
                Assert.StartsWith("https://www.nfe.fazenda.gov.br/portal/download.aspx?id=", (string)semCertificado["urlRedirect"]);
                Assert.StartsWith("ASP.NET_SessionId=", (string)semCertificado["cookies"]);
            }
        }

        [Fact]
        public void DocumentoFiscalCteComESemCertificado()
        {
            using (Programa programa = portais.Programa())
            {
                // CT-e keys take the same route, checked through infCte and the CT-e portal host.
                JObject comCertificado = ConsultarDocumento(programa, CteDoCertificado, CertificadoTeste.Cnpj);
                Assert.Contains("<infCte Id=\"CTe" + CteDoCertificado + "\"", Descompactar(comCertificado["xml"]));

                JObject semCertificado = ConsultarDocumento(programa, CteDoCertificado, null);
                Assert.StartsWith("https://www.cte.fazenda.gov.br/portal/download.aspx?id=", (string)semCertificado["urlRedirect"]);
            }
        }

        [Fact]
        public void DocumentoFiscalErros()
        {
            using (Programa programa = portais.Programa())
            {
                Assert.Equal("E_captcha_invalido", (string)ConsultarDocumento(programa, NfeDoCertificado, CertificadoTeste.Cnpj, "ERRADO")["codigo"]);
                JObject desconhecida = ConsultarDocumento(programa, "35260199888777000100550010000009991000000999", CertificadoTeste.Cnpj);
                Assert.Equal("E_msg_naotratada", (string)desconhecida["codigo"]);
                Assert.Contains("inexistente", (string)desconhecida["detalhes"]);
                // A key the certificate is not accepted for yields the certificate error rather
                // than a document.
                Assert.Equal("E_certificado_invalido", (string)ConsultarDocumento(programa, NfeDeOutro, CertificadoTeste.Cnpj)["codigo"]);
                JObject cteDesconhecido = ConsultarDocumento(programa, "35260199888777000100570010000009991000000999", CertificadoTeste.Cnpj);
                Assert.Equal("E_msg_naotratada", (string)cteDesconhecido["codigo"]);
                Assert.Contains("Chave de Acesso inexistente", (string)cteDesconhecido["detalhes"]);
            }
        }

        /// <summary>
        /// Wraps each query fragment in a distDFeInt element with tpAmb 1 and cUFAutor 35,
        /// Base64-encodes it and numbers the items from 1 in argument order; those ids are what the
        /// batch reply's distribuicaoItem elements carry. The alias picks the certificate: the
        /// tests pass either the test certificate's serial number or an unknown value.
        /// </summary>
        private static string PedidoDestinatario(string alias, params string[] consultas)
        {
            JArray itens = new JArray();
            for (int i = 0; i < consultas.Length; i++)
            {
                itens.Add(new JObject { ["id"] = i + 1, ["xml"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    "<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\"><tpAmb>1</tpAmb><cUFAutor>35</cUFAutor>" + consultas[i] + "</distDFeInt>")) });
            }
            return new JObject
            {
                ["method"] = "CONSULTAR_DEST",
                ["certificadoDigitalFilial"] = new JObject { ["aliasCertificado"] = alias },
                ["cnpjCpf"] = CertificadoTeste.Cnpj,
                ["urlConsulta"] = Distribuicao,
                ["nameSpace"] = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe",
                ["dtoEnvioGenerico"] = itens,
            }.ToString();
        }

        [Fact]
        public void ConsultaDestinatarioDistribuicaoDFe()
        {
            using (Programa programa = portais.Programa())
            {
                // Item 1 asks by NSU for documents of the certificate's CNPJ; item 2 asks for one
                // key on behalf of another CNPJ.
                JObject resposta = programa.EnviarNativo(PedidoDestinatario(CertificadoTeste.Certificado.SerialNumber,
                    "<CNPJ>" + CertificadoTeste.Cnpj + "</CNPJ><distNSU><ultNSU>000000000000000</ultNSU></distNSU>",
                    "<CNPJ>44555666000181</CNPJ><consChNFe><chNFe>" + NfeDoCertificado + "</chNFe></consChNFe>"));
                XmlDocument lote = new XmlDocument();
                // xmlResponse is a Base64 batch document rooted at lote; the NF-e namespace must
                // be bound to a prefix for XPath to match the service elements.
                lote.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["xmlResponse"])));
                XmlNamespaceManager ns = new XmlNamespaceManager(lote.NameTable);
                ns.AddNamespace("n", "http://www.portalfiscal.inf.br/nfe");

                // The // step finds retDistDFeInt at any depth under the item, whatever envelope
                // surrounds it.
                XmlNode primeiro = lote.SelectSingleNode("/lote/distribuicaoItem[@id='1']//n:retDistDFeInt", ns);
                // Item 1 must answer status 138, and item 2 status 137 further down.
                Assert.Equal("138", primeiro.SelectSingleNode("n:cStat", ns).InnerText);
                XmlNodeList documentos = primeiro.SelectNodes("n:loteDistDFeInt/n:docZip", ns);
                // Without this check an empty result would pass the loop below without testing
                // anything.
                Assert.NotEmpty(documentos);
                foreach (XmlNode documento in documentos)
                {
                    // Each docZip is Base64 gzip like the xml fields and must name the
                    // certificate's CNPJ inside dest.
                    Assert.Contains("<dest><CNPJ>" + CertificadoTeste.Cnpj + "</CNPJ>", Descompactar(documento.InnerText));
                }

                Assert.Equal("137", lote.SelectSingleNode("/lote/distribuicaoItem[@id='2']//n:retDistDFeInt/n:cStat", ns).InnerText);

                // A service that takes the connection and never answers gets an error reply once
                // the 30-second timeout has passed (Mono's own limit would be 100 seconds).
                TcpListener muda = new TcpListener(IPAddress.Loopback, 0);
                // The listener is started but never accepts, so the program's connection is queued
                // by the system and no byte ever comes back.
                muda.Start();
                try
                {
                    programa.Proxy = "http://127.0.0.1:" + ((IPEndPoint)muda.LocalEndpoint).Port;
                    Stopwatch tempo = Stopwatch.StartNew();
                    JObject semResposta = programa.EnviarNativo(PedidoDestinatario(CertificadoTeste.Certificado.SerialNumber, "<CNPJ>" + CertificadoTeste.Cnpj + "</CNPJ><distNSU><ultNSU>0</ultNSU></distNSU>"));
                    Assert.Equal("E_erro", (string)semResposta["codigo"]);
                    // The 60-second upper bound keeps a reply that arrives only at Mono's longer
                    // limit from passing.
                    Assert.InRange(tempo.Elapsed.TotalSeconds, 30, 60);
                }
                finally
                {
                    // Stopping in finally frees the port even when an assertion above fails.
                    muda.Stop();
                }
            }
        }

        [Fact]
        public void ConsultaDestinatarioCertificadoDesconhecidoRespondeUmaVez()
        {
            using (Programa programa = portais.Programa())
            {
                // EnviarNativo refuses a reply that holds more than one frame.
                JObject resposta = programa.EnviarNativo(PedidoDestinatario("0102", "<CNPJ>" + CertificadoTeste.Cnpj + "</CNPJ><distNSU><ultNSU>0</ultNSU></distNSU>"));
                // Getting here means the reply was a single frame; the unknown alias "0102" must
                // give the certificate error.
                Assert.Equal("E_certificado_nao_encontrado", (string)resposta["codigo"]);
            }
        }
    }
}
