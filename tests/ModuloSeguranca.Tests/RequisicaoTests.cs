/*
 * Checks requests that need no portal or certificate: each test builds a bare Programa without a
 * proxy, talks to it in raw JSON or in the browser's length-prefixed framing, and inspects the
 * replies and the files left in its bin folder.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModuloSeguranca.Tests
{
    public class RequisicaoTests
    {
        // A 1x1 PNG.
        private const string Imagem = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

        [Fact]
        public void TestarRespondeSucessoNasDuasFormas()
        {
            using (Programa programa = new Programa())
            {
                // Raw JSON gets an XML reply, while the framed request below gets the same fields
                // back as JSON.
                Assert.Equal("<result><mensagem>SUCESSO</mensagem><versao>1.90.04</versao></result>", programa.Enviar("{\"method\":\"TESTAR\"}"));

                JObject nativa = programa.EnviarNativo("{\"method\":\"TESTAR\"}");
                Assert.Equal("SUCESSO", (string)nativa["mensagem"]);
                Assert.Equal("1.90.04", (string)nativa["versao"]);
            }
        }

        [Fact]
        public void MetodoDesconhecidoRespondeCodigo404()
        {
            using (Programa programa = new Programa())
            {
                JObject resposta = programa.EnviarNativo("{\"method\":\"NAO_EXISTE\"}");
                Assert.Equal("ERRO", (string)resposta["mensagem"]);
                Assert.Equal("404", (string)resposta["codigo"]);

                // The framed message is UTF-8: accented text comes back as it was sent.
                Assert.Contains("\"AÇÃO\"", (string)programa.EnviarNativo("{\"method\":\"AÇÃO\"}")["detalhes"]);
            }
        }

        [Fact]
        public void LogoGravadoEObtidoPeloId()
        {
            using (Programa programa = new Programa())
            {
                // The logo lands as Logotipos/4321.jpg under Bin, the program's working directory,
                // and its name is recorded so OBTER returns it.
                JObject gravado = programa.EnviarNativo("{\"method\":\"GRAVAR_LOGO_ARQUIVO_INI\",\"imagemBase64\":\"" + Imagem + "\",\"nomeImagemBase64\":\"4321\"}");
                Assert.Equal("SUCESSO", (string)gravado["mensagem"]);
                Assert.True(File.Exists(Path.Combine(programa.Bin, "Logotipos", "4321.jpg")));

                JObject obtido = programa.EnviarNativo("{\"method\":\"OBTER_LOGO_ARQUIVO_INI\"}");
                Assert.Equal("4321", (string)obtido["logotipo"]);

                // Without an image the logo is removed from the ini file.
                programa.EnviarNativo("{\"method\":\"GRAVAR_LOGO_ARQUIVO_INI\"}");
                // After the GRAVAR without an image the logotipo key is absent, so the JObject
                // indexer gives null.
                Assert.Null(programa.EnviarNativo("{\"method\":\"OBTER_LOGO_ARQUIVO_INI\"}")["logotipo"]);
            }
        }

        [Fact]
        public void LogoForaDaPastaLogotiposRecusado()
        {
            using (Programa programa = new Programa())
            {
                // A name climbing out with "../" must be refused; the raw reply is checked as
                // formatted JSON text, hence the space after the colon.
                string resposta = programa.Enviar("{\"method\":\"GRAVAR_LOGO_ARQUIVO_INI\",\"imagemBase64\":\"" + Imagem + "\",\"nomeImagemBase64\":\"../fora\"}");
                Assert.Contains("\"mensagem\": \"ERRO\"", resposta);
                Assert.Contains("Nome de imagem inválido", resposta);
                Assert.False(File.Exists(Path.Combine(programa.Bin, "fora.jpg")));
                // Neither the image nor the ini file may exist afterwards, so nothing was written
                // to disk for the refused name.
                Assert.False(File.Exists(Path.Combine(programa.Bin, "ACBrLib.ini")));
            }
        }
    }
}
