/*
 * Answers a request to query fiscal-document distribution for one recipient taxpayer ID. A
 * certificate serial must be present and found in the certificate repository, otherwise an error
 * response ends the request. Each entry of dtoEnvioGenerico is base64-decoded to UTF-8 XML, sent
 * through DFeDistribuicaoNFe.Consultar, and its reply is wrapped in a distribuicaoItem element
 * inside one lote. The lote is then base64-encoded and returned as xmlResponse.
 */
using ModuloSeguranca.Exceptions;
using ModuloSeguranca.NFe;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO.Compression;
using System.Linq;

namespace ModuloSeguranca
{
    partial class App
    {
        static void consultarDestinatarioSefaz(dynamic json, string tipo)
        {
            BelbefenLogger.Log("Processar Request de Assinatura");

            string numeroSerieCertificado = json.certificadoDigitalFilial.aliasCertificado;
            // A missing aliasCertificado in the dynamic JSON arrives here as null, so the request
            // stops before any repository lookup.
            if (numeroSerieCertificado == null)
            {
                enviarRespostaErro("E_param_invalido", "O Número de série do certificado é obrigatório para esta operação", tipo);
                return;
            }

            //Busca o certificado pelo numero de serie
            RepositorioDeCertificado repositorioCertificado = new RepositorioDeCertificado();
            X509Certificate2 certificado = repositorioCertificado.BuscarCertificadoPorNumeroSerie(numeroSerieCertificado);
            if (certificado == null)
            {
                BelbefenLogger.Log("Nenhum certificado encontrado com o Número de Série: " + numeroSerieCertificado);
                enviarRespostaErro("E_certificado_nao_encontrado", "Certificado não encontrado", tipo);
                return;
            }

            string cnpjCpfDestinatario = json.cnpjCpf;
            string urlDistribuicaoDFe = json.urlConsulta;
            string nameSpace = json.nameSpace;

            // The closing lote tag is appended only after every item succeeds, so an exception
            // mid-loop discards the partial batch.
            var xmlEnvio = new StringBuilder();
            xmlEnvio.Append("<lote>");

            try
            {
                Encoding enc8 = System.Text.Encoding.UTF8;
                // An empty list still yields a success response whose payload is an empty lote
                // element.
                foreach (var item in json.dtoEnvioGenerico)
                {
                    xmlEnvio.Append("<distribuicaoItem");
                    xmlEnvio.Append(" id=\"" + item.id + "\" ");

                    if (item.chaveAcesso != null)
                        xmlEnvio.Append(" chave=\"" + item.chaveAcesso + "\" ");

                    xmlEnvio.Append(">");
                    string xmlItemBase64 = item.xml;
                    // Invalid base64 throws here, and the general handler below reports it as
                    // E_erro, aborting the whole batch.
                    byte[] data = Convert.FromBase64String(xmlItemBase64);
                    string nfeHeaderXML = enc8.GetString(data);
                    DFeDistribuicaoNFe distribuicao = new DFeDistribuicaoNFe();
                    // A fresh DFeDistribuicaoNFe is used per item, and its returned string is
                    // appended unchanged as the item's content.
                    string retornoDFe= distribuicao.Consultar(cnpjCpfDestinatario, nfeHeaderXML, nameSpace, urlDistribuicaoDFe);
                    xmlEnvio.Append(retornoDFe);
                    xmlEnvio.Append("</distribuicaoItem>");

                }
                xmlEnvio.Append("</lote>");
                byte[] bytesLote = enc8.GetBytes(xmlEnvio.ToString());
                string xmlResult = Convert.ToBase64String(bytesLote);

                var respostaSucesso = criarRespostaSucesso();
                respostaSucesso.xmlResponse = xmlResult;
                sendResponse(respostaSucesso, tipo);

            }
            catch (BaseException be)
            {
                // BaseException supplies its own error code and cause, and both are forwarded in
                // the error response.
                BelbefenLogger.Log(be.Message);
                enviarRespostaErro(be.CodigoErro, be.Message, be.Causa, tipo);
            }
            catch (Exception exp)
            {
                BelbefenLogger.Log(exp.Message);
                enviarRespostaErro("E_erro", exp.Message, tipo);
            }
        }
    }
}
