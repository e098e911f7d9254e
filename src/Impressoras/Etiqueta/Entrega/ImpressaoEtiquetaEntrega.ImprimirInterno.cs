/*
 * Lays out delivery-label items across a row of label columns and sends each completed row to the
 * printer through ACBrETQ. ImprimirInterno reads layout numbers from the dynamic label config and
 * places every configured field of each item at a horizontal offset for its column. It issues a
 * print once the row's last column is filled. A final print after the loop flushes a partly filled
 * row, so items that don't fill a whole row are still printed.
 */
using Newtonsoft.Json.Linq;


namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {

        private void ImprimirInterno(dynamic EtiquetaConfig, dynamic DadosProduto, string PortaImpressora, string ModeloImpressora)
        {

            // Runs once, before any field is placed, with the same port and model that are also
            // passed to every field call.
            Configurar(PortaImpressora, ModeloImpressora);

            int retorno;

            // Columns per row, label width and the gap between labels all come from the config and
            // drive the offset and row-break logic below.
            int QTDCOLUNA = EtiquetaConfig.colunasEtiqueta;
            int TAMANHO = EtiquetaConfig.larguraDocumento;
            int GAP = EtiquetaConfig.margemEsquerda;
            // Index of the next free column in the current row; it is reset to zero after each
            // print.
            int Coluna = 0;
            dynamic jToken = null;
            // Declared outside the loop so the flush after it can tell whether the last item
            // closed its row.
            bool ultimaColuna = false;


            for (int i = 0; i < DadosProduto.Count; i++)
            {
                jToken = DadosProduto[i];

                // Horizontal offset of this label: with width 300, gap 20 and Coluna 2, the offset
                // is (300 + 20) * 2 = 640.
                var coluna = (TAMANHO + GAP) * Coluna;

                // Computed before Coluna is incremented. With 3 columns it becomes true at Coluna
                // 2. With 1 or 0 columns it is true for every item, so each label prints on its
                // own.
                ultimaColuna = Coluna >= QTDCOLUNA - 1;

                // Each field call takes the config entry for that field and the matching item
                // property cast to string, all at the same column offset.
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoCodigoBarras, (string)jToken.codigoBarras);


                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoUnidadeEntregaSigla, (string)jToken.unidadeEntregaSigla);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoUnidadeEntregaNome, (string)jToken.unidadeEntregaNome);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoUnidadeEntregaMunicipioEstadoBairro, (string)jToken.unidadeEntregaMunicipioEstadoBairro);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoCodigoRastreamento, (string)jToken.codigoRastreamento);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioNome, (string)jToken.destinatarioNome);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioLogradouro, (string)jToken.destinatarioLogradouro);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioNumero, (string)jToken.destinatarioNumero);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioComplemento, (string)jToken.destinatarioComplemento);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioBairro, (string)jToken.destinatarioBairro);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioMunicipio, (string)jToken.destinatarioMunicipio);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioMunicipioSigla, (string)jToken.destinatarioMunicipioSigla);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioEstado, (string)jToken.destinatarioEstado);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoDestinatarioCep, (string)jToken.destinatarioCep);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteNome, (string)jToken.remetenteNome);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteLogradouro, (string)jToken.remetenteLogradouro);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteNumero, (string)jToken.remetenteNumero);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteComplemento, (string)jToken.remetenteComplemento);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteBairro, (string)jToken.remetenteBairro);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteMunicipio, (string)jToken.remetenteMunicipio);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteMunicipioSigla, (string)jToken.remetenteMunicipioSigla);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteEstado, (string)jToken.remetenteEstado);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRemetenteCep, (string)jToken.remetenteCep);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoNumeroDocumento, (string)jToken.numeroDocumento);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoOrigemDocumento, (string)jToken.origemDocumento);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoVolume, (string)jToken.volume);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoOrigemMercadoria, (string)jToken.origemMercadoria);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoNumeroMercadoria, (string)jToken.numeroMercadoria);

                // These fixed fields pass null instead of item data, so what they show depends
                // only on their config entry and ImprimirCampo.
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRotuloDestinatario, null);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoRotuloRemetente, null);

                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoLinha1, null);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoLinha2, null);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoLinha3, null);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoLinha4, null);
                this.ImprimirCampo(ModeloImpressora, coluna, EtiquetaConfig.campoLinha5, null);

                Coluna += 1;

                if (ultimaColuna)
                {
                    var QuantidadeEtiqueta = (int)EtiquetaConfig.quantidadeEtiqueta;
                    // Prints the fields placed so far for this row, in the configured quantity of
                    // copies. The next row then starts again at column 0.
                    retorno = ACBrETQ.ETQ_Imprimir(QuantidadeEtiqueta, 0);
                    ACBrETQ.CheckResult(retorno);
                    Coluna = 0;
                }
            }

            // True when the last item left its row unfinished. An empty item list also leaves it
            // false, so one print call is still made.
            if (!ultimaColuna)
            {
                var QuantidadeEtiqueta = (int)EtiquetaConfig.quantidadeEtiqueta;
                retorno = ACBrETQ.ETQ_Imprimir(QuantidadeEtiqueta, 0);
                ACBrETQ.CheckResult(retorno);
            }

        }

    }

}
