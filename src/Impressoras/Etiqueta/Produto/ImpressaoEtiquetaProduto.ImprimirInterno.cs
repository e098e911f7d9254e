/*
 * Lays out one label per product side by side across the page and sends the batch to the label
 * printer through ACBrETQ. ImprimirInterno first configures the printer for the given port and
 * model. It then computes a horizontal offset for each entry in DadosProduto and hands every
 * configured field, with that product's value, to ImprimirCampo. Finally it prints the requested
 * quantity and passes the return code to CheckResult.
 */
using System.Web;
using Newtonsoft.Json.Linq;

namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        private void ImprimirInterno(dynamic EtiquetaConfig, dynamic DadosProduto, string PortaImpressora, string ModeloImpressora)
        {
            // Runs before any field is sent, so the fields and the final print use the port and
            // model passed in.
            Configurar(PortaImpressora, ModeloImpressora);

            int ACBrRetorno = 0;
            int qtdEtiquetas = (int)EtiquetaConfig.colunasEtiqueta;
            int larguraDocumento = (int)EtiquetaConfig.larguraDocumento;
            int margemCada = (int)EtiquetaConfig.margemEsquerda;
            int HS;

            // Each product index becomes one column, so the number of products, not
            // colunasEtiqueta, decides how many columns are filled.
            for (int i = 0; i < DadosProduto.Count; i++)
            {
                // Column i starts i times one label width plus its margin from the left. With
                // width 400 and margin 20, i = 2 gives 840, and the first product always starts at
                // 0.
                HS = (larguraDocumento + margemCada) * i;

                // The barcode and its numeric text both take codigoBarras, just as the two GTIN
                // fields below both take codigoGtin; each field's own config sets where it is
                // placed.
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoCodigoBarras, (string)DadosProduto[i].codigoBarras);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoCodigoBarrasNumerico, (string)DadosProduto[i].codigoBarras);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoCodigo, (string)DadosProduto[i].codigo);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoNome, (string)DadosProduto[i].nome);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoValorVenda, (string)DadosProduto[i].valorVenda);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoGrupo, (string)DadosProduto[i].grupo);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoSubGrupo, (string)DadosProduto[i].subGrupo);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoMarca, (string)DadosProduto[i].marca);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoVolume, (string)DadosProduto[i].volume);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoPesoBruto, (string)DadosProduto[i].pesoBruto);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoPesoLiquido, (string)DadosProduto[i].pesoLiquido);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoCor, (string)DadosProduto[i].cor);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoEmbalagem, (string)DadosProduto[i].embalagem);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoGtinBarras, (string)DadosProduto[i].codigoGtin);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoGtinNumerico, (string)DadosProduto[i].codigoGtin);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoTamanho, (string)DadosProduto[i].tamanho);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoUnidade, (string)DadosProduto[i].unidade);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoLocalizacaoProduto, (string)DadosProduto[i].localizacaoProduto);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoObservacao, (string)DadosProduto[i].observacao);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoNomeFornecedor, (string)DadosProduto[i].nomeFornecedor);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoRazaoSocial, (string)DadosProduto[i].razaoSocial);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoNomeFantasia, (string)DadosProduto[i].nomeFantasia);
                ImprimirCampo(ModeloImpressora, HS, EtiquetaConfig.campoMensagem, (string)DadosProduto[i].mensagem);
            }

            // Printing happens once, after all columns have been laid out, with quantidadeEtiqueta
            // as the quantity argument and 0 as the second.
            int quantidadeEtiqueta = (int)EtiquetaConfig.quantidadeEtiqueta;
            ACBrRetorno = ACBrETQ.ETQ_Imprimir(quantidadeEtiqueta, 0);
            // Only the print call's return code is checked here; the ImprimirCampo calls return
            // nothing to this method.
            ACBrETQ.CheckResult(ACBrRetorno);
        }
    }
}
