using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModuloSeguranca.Tests
{
    public class ImpressaoTests
    {
        private static string Base64(string texto)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        }

        /// <summary>Writes the printers file the WMI stand-in reads: a label printer and a receipt printer, each on a file port.</summary>
        private static void GravarImpressoras(Programa programa, string compartilhamento = "etiquetas")
        {
            string arquivo = Path.Combine(programa.Home, ".config", "ModuloSeguranca", "impressoras.json");
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, new JArray
            {
                new JObject { ["Name"] = "Zebra Expedicao", ["PortName"] = Path.Combine(programa.Pasta, "zebra.prn"), ["ShareName"] = compartilhamento, ["Default"] = true },
                new JObject { ["Name"] = "Cupom", ["PortName"] = Path.Combine(programa.Pasta, "cupom.prn"), ["ShareName"] = null, ["Default"] = false },
            }.ToString());
        }

        private static string[] Etiquetas(string porta)
        {
            // Each label ends in a line "FIM", so splitting there gives one label per element, and
            // the empty piece after the last one is dropped.
            return Regex.Split(File.ReadAllText(porta), "^FIM\n", RegexOptions.Multiline).Where(e => e.Length > 0).ToArray();
        }

        [Fact]
        public void ListaImpressorasComAPadraoMarcada()
        {
            using (Programa programa = new Programa())
            {
                GravarImpressoras(programa);
                JArray impressoras = (JArray)programa.EnviarNativo("{\"method\":\"CONSULTAR_LISTAIMPRESSORAS\"}")["impressoras"];
                Assert.Equal(new[] { "Zebra Expedicao", "Cupom" }, impressoras.Select(i => (string)i["Name"]));
                // PrinterDefault in the reply comes from each entry's Default value.
                Assert.Equal(new[] { true, false }, impressoras.Select(i => (bool)i["PrinterDefault"]));
                Assert.Equal("etiquetas", (string)impressoras[0]["ShareName"]);
                Assert.Equal(Environment.MachineName, (string)impressoras[0]["Server"]);
            }
        }

        private static string PedidoProduto(string porta, string tipoCodigoBarras)
        {
            // With width 300 and margin 20, the second column starts 320 to the right, so
            // posColuna 5 prints at 325.
            JObject configuracao = new JObject
            {
                ["colunasEtiqueta"] = 2, ["larguraDocumento"] = 300, ["margemEsquerda"] = 20, ["quantidadeEtiqueta"] = 2,
                ["campoNome"] = new JObject { ["imprime"] = true, ["tamanhoFonte"] = 2, ["posLinha"] = 10, ["posColuna"] = 5, ["tamanho"] = 200 },
                ["campoCodigoBarras"] = new JObject { ["imprime"] = true, ["tipoCodigoBarras"] = tipoCodigoBarras, ["tamanhoFonte"] = 50, ["posLinha"] = 40, ["posColuna"] = 5, ["espessuraBarras"] = 2 },
                ["campoObservacao"] = new JObject { ["imprime"] = true, ["tamanhoFonte"] = 2, ["posLinha"] = 100, ["posColuna"] = 5, ["tamanho"] = 20, ["quantidadeLinhas"] = 2 },
                ["campoValorVenda"] = new JObject { ["imprime"] = false, ["tamanhoFonte"] = 2, ["posLinha"] = 70, ["posColuna"] = 5, ["tamanho"] = 50 },
            };
            // campoValorVenda has imprime false, so "2,50" must not appear on the label.
            JArray produtos = new JArray
            {
                new JObject { ["nome"] = "CANETA AZUL", ["codigoBarras"] = "7891234567895", ["observacao"] = "UM DOIS TRES QUATRO", ["valorVenda"] = "2,50" },
                new JObject { ["nome"] = "LAPIS", ["codigoBarras"] = "7891234567888", ["observacao"] = "CURTA", ["valorVenda"] = "1,00" },
            };
            return new JObject
            {
                ["method"] = "IMPRIMIR_ETIQUETA_PRODUTO",
                ["etiquetaConfig"] = Base64(configuracao.ToString()),
                ["dadosProduto"] = Base64(produtos.ToString()),
                ["portaImpressora"] = porta,
                ["modeloImpressora"] = "ZPL",
            }.ToString();
        }

        [Fact]
        public void EtiquetaProdutoEmDuasColunas()
        {
            using (Programa programa = new Programa())
            {
                string porta = Path.Combine(programa.Pasta, "etiqueta.prn");
                Assert.Equal("SUCESSO", (string)programa.EnviarNativo(PedidoProduto(porta, "EAN_13"))["mensagem"]);

                string[] etiquetas = Etiquetas(porta);
                // quantidadeEtiqueta 2 prints the same two-column label twice.
                Assert.Equal(2, etiquetas.Length);
                Assert.Equal(etiquetas[0], etiquetas[1]);
                string etiqueta = etiquetas[0];
                Assert.StartsWith("ETIQUETA modelo=3 ", etiqueta);
                Assert.Contains("TEXTO orientacao=0 fonte=Q multH=1 multV=1 linha=10 coluna=5 subFonte=0 reverso=False texto=CANETA AZUL\n", etiqueta);
                Assert.Contains("fonte=Q multH=1 multV=1 linha=10 coluna=325 subFonte=0 reverso=False texto=LAPIS\n", etiqueta);
                // espessuraBarras 2 records larga=2 and fina=1, which is half.
                Assert.Contains("BARRAS orientacao=0 tipo=0 larga=2 fina=1 linha=40 coluna=5 altura=50 exibeCodigo=2 texto=7891234567895\n", etiqueta);
                Assert.Contains("BARRAS orientacao=0 tipo=0 larga=2 fina=1 linha=40 coluna=325 altura=50 exibeCodigo=2 texto=7891234567888\n", etiqueta);
                // The observation wraps: the first line on the lower row, the rest above it.
                Assert.Contains("linha=102 coluna=5 subFonte=0 reverso=False texto=UM DOIS TRES\n", etiqueta);
                Assert.Contains("linha=100 coluna=5 subFonte=0 reverso=False texto=QUATRO\n", etiqueta);
                Assert.Contains("linha=102 coluna=325 subFonte=0 reverso=False texto=CURTA\n", etiqueta);
                Assert.DoesNotContain("2,50", etiqueta);
            }
        }

        [Fact]
        public void EtiquetaProdutoComCodigoDeBarrasDesconhecido()
        {
            using (Programa programa = new Programa())
            {
                JObject resposta = programa.EnviarNativo(PedidoProduto(Path.Combine(programa.Pasta, "etiqueta.prn"), "QR_CODE"));
                // The exception for an unknown barcode type is answered as codigo "0001".
                Assert.Equal("0001", (string)resposta["codigo"]);
            }
        }

        [Fact]
        public void EtiquetaEntregaTresItensEmDuasColunas()
        {
            using (Programa programa = new Programa())
            {
                string porta = Path.Combine(programa.Pasta, "entrega.prn");
                JObject configuracao = new JObject
                {
                    ["colunasEtiqueta"] = 2, ["larguraDocumento"] = 400, ["margemEsquerda"] = 20, ["quantidadeEtiqueta"] = 1,
                    ["campoDestinatarioNome"] = new JObject { ["imprime"] = true, ["tamanhoFonte"] = 3, ["posLinha"] = 30, ["posColuna"] = 10, ["tamanho"] = 300, ["nomeConfigurado"] = "Para:" },
                    ["campoCodigoRastreamento"] = new JObject { ["imprime"] = true, ["tipoCodigoBarras"] = "CODE_128", ["tamanhoFonte"] = 60, ["posLinha"] = 2, ["posColuna"] = 10, ["espessuraBarras"] = 3 },
                    ["campoRotuloDestinatario"] = new JObject { ["imprime"] = true, ["titulo"] = "DESTINATARIO", ["tamanhoFonte"] = 2, ["posLinha"] = 20, ["posColuna"] = 10, ["tamanho"] = 300 },
                    ["campoLinha1"] = new JObject { ["imprime"] = true, ["campoIsTipoLinha"] = true, ["isHorizontal"] = true, ["tamanhoFonte"] = 2, ["posLinha"] = 50, ["posColuna"] = 0, ["tamanho"] = 38 },
                };
                // Three deliveries in two columns make two labels, and the second holds only CAIO
                // in the first column.
                JArray entregas = new JArray(
                    new JObject { ["destinatarioNome"] = "ANA", ["codigoRastreamento"] = "BR001" },
                    new JObject { ["destinatarioNome"] = "BETO", ["codigoRastreamento"] = "BR002" },
                    new JObject { ["destinatarioNome"] = "CAIO", ["codigoRastreamento"] = "BR003" });
                JObject resposta = programa.EnviarNativo(new JObject
                {
                    ["method"] = "IMPRIMIR_ETIQUETA_ENTREGA",
                    ["etiquetaConfig"] = Base64(configuracao.ToString()),
                    ["dadosProduto"] = Base64(entregas.ToString()),
                    ["portaImpressora"] = porta,
                    ["modeloImpressora"] = "PPLA",
                }.ToString());
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);

                string[] linhas = Etiquetas(porta);
                Assert.Equal(2, linhas.Length);
                Assert.StartsWith("ETIQUETA modelo=1 ", linhas[0]);
                Assert.Contains("fonte=3 multH=1 multV=1 linha=30 coluna=10 subFonte=0 reverso=False texto=Para: ANA\n", linhas[0]);
                // Width 400 plus margin 20 shifts the second column by 420, so posColuna 10 prints
                // at 430.
                Assert.Contains("fonte=3 multH=1 multV=1 linha=30 coluna=430 subFonte=0 reverso=False texto=Para: BETO\n", linhas[0]);
                // espessuraBarras 3 gives fina=1, because 3/2 is 1 in integer division.
                Assert.Contains("BARRAS orientacao=0 tipo=4 larga=3 fina=1 linha=2 coluna=430 altura=60 exibeCodigo=2 texto=BR002\n", linhas[0]);
                // The fixed title is printed once in each column.
                Assert.Equal(2, Regex.Matches(linhas[0], "texto=DESTINATARIO\n").Count);
                // The line starts at 0 + 420 in the second column, and tamanho 38 is recorded as
                // largura 380.
                Assert.Contains("LINHA linha=50 coluna=420 largura=380 altura=2\n", linhas[0]);
                Assert.Contains("linha=30 coluna=10 subFonte=0 reverso=False texto=Para: CAIO\n", linhas[1]);
                Assert.DoesNotContain("BETO", linhas[1]);
            }
        }

        [Fact]
        public void EtiquetaNoCompartilhamentoDaImpressora()
        {
            using (Programa programa = new Programa())
            {
                // A random share name keeps a file left by another run from blocking this one.
                string compartilhamento = "etq" + Guid.NewGuid().ToString("N").Substring(0, 8);
                GravarImpressoras(programa, compartilhamento);
                // Under Mono with MONO_IOMAP=all, \\SERVER\share is /SERVER/share, and the
                // program's C:\temp\ is the folder "C:/temp" in the working directory.
                string servidor = "/" + Environment.MachineName;
                Directory.CreateDirectory(servidor);
                Directory.CreateDirectory(Path.Combine(programa.Bin, "C:", "temp"));
                string destino = Path.Combine(servidor, compartilhamento);
                try
                {
                    // The share is sent in upper case but still found, so the lookup ignores case.
                    JObject resposta = programa.EnviarNativo("{\"method\":\"IMPRIMIR_ETIQUETA\",\"etiquetaMontada\":\"" + Base64("^XA^FDOla^FS^XZ") + "\",\"nomeCompartilhamento\":\"" + compartilhamento.ToUpper() + "\"}");
                    Assert.Equal("SUCESSO", (string)resposta["mensagem"]);
                    Assert.Equal("^XA^FDOla^FS^XZ", File.ReadAllText(destino));

                    // While the first label is still there the copy is refused, and the reply is
                    // valid JSON with the copy's own error, which quotes the share's path.
                    JObject recusada = JObject.Parse(programa.Enviar("{\"method\":\"IMPRIMIR_ETIQUETA\",\"etiquetaMontada\":\"" + Base64("^XA^XZ") + "\",\"nomeCompartilhamento\":\"" + compartilhamento + "\"}"));
                    Assert.Equal("ERRO", (string)recusada["mensagem"]);
                    Assert.Contains("\"" + destino + "\"", (string)recusada["detalhes"]);
                }
                finally
                {
                    // The label file is deleted even when an assertion fails, because the program
                    // refuses to print while it exists.
                    File.Delete(destino);
                }

                string recusa = programa.Enviar("{\"method\":\"IMPRIMIR_ETIQUETA\",\"etiquetaMontada\":\"" + Base64("^XA^XZ") + "\",\"nomeCompartilhamento\":\"outra\"}");
                Assert.Contains("Não conseguiu obter a impressora pelo nome do compartilhamento", recusa);
            }
        }

        private static string Nfe(string chave, string produto)
        {
            // The key follows "NFe" in the Id, and the DANFE prints it without that prefix.
            return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\"><ide><mod>65</mod></ide>"
                + "<emit><CNPJ>11222333000181</CNPJ><xNome>EMPRESA TESTE LTDA</xNome></emit>"
                + "<det nItem=\"1\"><prod><cProd>9</cProd><xProd>" + produto + "</xProd><qCom>1.0000</qCom><uCom>UN</uCom><vProd>3.00</vProd></prod></det>"
                + "<total><ICMSTot><vNF>3.00</vNF></ICMSTot></total></infNFe></NFe></nfeProc>";
        }

        [Fact]
        public void CupomFiscalDeDuasNotasComLogo()
        {
            const string imagem = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";
            const string chave1 = "35260111222333000181650010000000011000000011";
            const string chave2 = "35260111222333000181650010000000021000000022";
            using (Programa programa = new Programa())
            {
                GravarImpressoras(programa);
                // The logo is saved under the name 77, and the DANFE later shows Logotipos/77.jpg
                // beside the executable.
                programa.EnviarNativo("{\"method\":\"GRAVAR_LOGO_ARQUIVO_INI\",\"imagemBase64\":\"" + imagem + "\",\"nomeImagemBase64\":\"77\"}");

                // Both notes go into the same print job, so the output holds both keys and both
                // items.
                JObject resposta = programa.EnviarNativo("{\"method\":\"IMPRIMIR_CUPOM_FISCAL\",\"nomeImpressora\":\"Cupom\",\"listaXmlImpressao\":[\""
                    + Base64(Nfe(chave1, "CAFE")) + "\",\"" + Base64(Nfe(chave2, "PAO")) + "\"]}");
                Assert.Equal("SUCESSO", (string)resposta["mensagem"]);

                string impresso = File.ReadAllText(Path.Combine(programa.Pasta, "cupom.prn"));
                Assert.Contains("Chave de acesso: " + chave1 + "\n", impresso);
                Assert.Contains("Item: 9 CAFE 1.0000 UN 3.00\n", impresso);
                Assert.Contains("Chave de acesso: " + chave2 + "\n", impresso);
                Assert.Contains("Item: 9 PAO 1.0000 UN 3.00\n", impresso);
                Assert.Contains("Logo: " + Path.Combine(programa.Bin, "Logotipos", "77.jpg") + "\n", impresso);

                // A CT-e is refused by the model check, which accepts only 55 and 65.
                string recusa = programa.Enviar("{\"method\":\"IMPRIMIR_CUPOM_FISCAL\",\"nomeImpressora\":\"Cupom\",\"listaXmlImpressao\":[\"" + Base64("<CTe><infCte/></CTe>") + "\"]}");
                Assert.Contains("O XML informado não é uma NF-e ou NFC-e", recusa);
            }
        }

        [Fact]
        public void DacteGravaOPdfEImpressoraDesconhecidaRecusada()
        {
            using (Programa programa = new Programa())
            {
                GravarImpressoras(programa);
                string pdf = Base64("%PDF-1.4 dacte");
                // An unknown printer is refused before the PDF is written to the log folder.
                Assert.Contains("Impressora não localizada", programa.Enviar("{\"method\":\"IMPRIMIR_DACTE\",\"dacte\":\"" + pdf + "\",\"nomeImpressora\":\"Laser\"}"));
                Assert.False(File.Exists(Path.Combine(programa.PastaLog, "file.pdf")));

                // The printer is found; the PDF goes to the log folder before the Windows shell's
                // PrintTo verb, which Mono cannot run, and the shell's own error is answered.
                string resposta = programa.Enviar("{\"method\":\"IMPRIMIR_DACTE\",\"dacte\":\"" + pdf + "\",\"nomeImpressora\":\"zebra\"}");
                Assert.Equal("%PDF-1.4 dacte", File.ReadAllText(Path.Combine(programa.PastaLog, "file.pdf")));
                Assert.Equal("Access denied", (string)JObject.Parse(resposta)["detalhes"]);
            }
        }

        [Fact]
        public void DacteEEtiquetaComImpressoraDesconhecidaRecusada()
        {
            using (Programa programa = new Programa())
            {
                GravarImpressoras(programa);
                string porta = Path.Combine(programa.Pasta, "serial.prn");
                string resposta = programa.Enviar("{\"method\":\"IMPRIMIR_DACTEETIQUETA\",\"dacte\":\"" + Base64("%PDF") + "\",\"nomeImpressoraDacte\":\"Laser\",\"etiquetaMontada\":\"" + Base64("^XA^XZ") + "\",\"portaImpressora\":\"" + porta + "\"}");
                Assert.Contains("Impressora não localizada", resposta);
                // The DACTE printer is checked first, so the label never reaches the port.
                Assert.False(File.Exists(porta));
            }
        }

        [Fact]
        public void EtiquetaNaPortaRespondeOErroDaPorta()
        {
            using (Programa programa = new Programa())
            {
                // Mono has no kernel32 CreateFile; the reply names that failure.
                string resposta = programa.Enviar("{\"method\":\"IMPRIMIR_ETIQUETAPORTA\",\"etiquetaMontada\":\"" + Base64("^XA^XZ") + "\",\"portaImpressora\":\"" + Path.Combine(programa.Pasta, "porta.prn") + "\"}");
                Assert.StartsWith("CreateFile", (string)JObject.Parse(resposta)["detalhes"]);
            }
        }

        [Fact]
        public void ExecutarIniciaOModulo()
        {
            using (Programa programa = new Programa())
            {
                // A started module answers nothing itself; the reply comes from the module it
                // started, which finds no request on the input it inherits.
                string resposta = programa.Enviar("{\"method\":\"EXECUTAR\",\"param\":\"--atualizar\"}");
                Assert.DoesNotContain("E_erro_iniciar_app", resposta);
                Assert.StartsWith("{ \"mensagem\": \"ERRO\"", resposta);
            }
        }
    }
}
