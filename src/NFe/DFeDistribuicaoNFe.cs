namespace ModuloSeguranca.NFe
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    /// <summary>
    /// Classe que implementa a distribuição de DF-e de interesse do Ator.
    /// Manual de Distribuição de DFe - Nota Técnica 2014.002 - Outubro de 2015.
    /// Padrões Técnicos de Comunicação - Anexo 1.
    /// Anexo I – Manual de Orientação do Contribuinte
    /// 4.0 - Outubro / 2014
    /// Anexo III – Informações sobre Soluções Webservice
    /// </summary>
    internal class DFeDistribuicaoNFe
    {
        /// <summary>
        /// Returns the service's raw reply unchanged. The certificate lookup happens before any XML
        /// is built, so a missing certificate fails fast without building a request.
        /// </summary>
        public string Consultar(string cnpjCpf, string xmlCorpo, string nameSpace, string ulrConsulta)
        {
            RepositorioDeCertificado rc = new RepositorioDeCertificado();
            X509Certificate2 cert = rc.CarregarCertificadoParaCnpj(cnpjCpf);
            // A null certificate raises ArgumentException naming the CPF/CNPJ, instead of letting
            // the connection fail later without context.
            if (cert == null)
                throw new ArgumentException("Não foi localizado o certificado para o CPF/CNPJ [" + cnpjCpf + "]");

            string xmlEnvio = GerarXmlEnvio(xmlCorpo, nameSpace);

            HttpsConnectionSsl httpsDistribuicaoNfe = new HttpsConnectionSsl(cert, ulrConsulta);
            return httpsDistribuicaoNfe.Send(xmlEnvio, nameSpace);
        }



        /// <summary>
        /// CorpoXml is inserted verbatim and nameSpace is not escaped, so both must already be
        /// valid XML text. The same nameSpace is used for both wrapper elements and also passed to
        /// Send.
        /// </summary>
        private string GerarXmlEnvio(string CorpoXml, string nameSpace)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<soap:Envelope ");
            sb.Append("\t\txmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\">");
            sb.Append("<soap:Body>");
            sb.Append("\t\t<nfeDistDFeInteresse xmlns=\"" + nameSpace + "\">");
            sb.Append("<nfeDadosMsg xmlns=\"" + nameSpace + "\">");
            sb.Append(CorpoXml);
            sb.Append("</nfeDadosMsg>");
            sb.Append("\t\t</nfeDistDFeInteresse>");
            sb.Append("</soap:Body>");
            sb.Append("</soap:Envelope>");

            return sb.ToString();
        }
    }
}
