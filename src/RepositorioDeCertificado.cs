/*
 * Finds signing certificates in the current user's personal store. Only certificates that are
 * valid now, have a private key and carry a CNPJ or CPF in their extensions are kept. The list is
 * loaded into the certificados field by the first search and reused by later ones.
 * BuscarCertificadoParaCnpj prefers an exact CNPJ match, falls back to one sharing the first eight
 * digits, and in each group keeps the certificate that expires last. Numbers and owner names are
 * read from the formatted extension text, after FormatarOutroNomeMono rewrites Mono-style lines
 * into the form the parsers expect.
 */
namespace ModuloSeguranca
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using ModuloSeguranca.Exceptions;
    using ModuloSeguranca.Generic;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    
    /// <summary>
    /// Classe responsável por gerenciar os Certificados Digitais.
    /// </summary>
    public class RepositorioDeCertificado
    {
        /// <summary>
        /// Cache of usable certificates, null until the first search loads it. It is never
        /// reloaded, so certificates added to the store later are not seen by this instance.
        /// </summary>
        private X509Certificate2Collection certificados;

        public RepositorioDeCertificado()
        {
        }

        public X509Certificate2 CarregarCertificadoParaCnpj(string cnpj)
        {
            X509Certificate2 certificadoEscolhido = BuscarCertificadoParaCnpj(cnpj);
                        
            if (certificadoEscolhido != null)
            {
                BelbefenLogger.Info("Certificado selecionado automaticamente: " + certificadoEscolhido.FriendlyName);
                return certificadoEscolhido;
            }                       
            
            return null;
        }

        /// <summary>
        /// Returns a cached certificate with the given serial number, preferring one that passes
        /// chain validation (validOnly true) and otherwise taking one that does not. An empty
        /// serial returns null without searching; a serial with no match is logged and returns
        /// null.
        /// </summary>
        public X509Certificate2 BuscarCertificadoPorNumeroSerie(string nroSerie)
        {            
            if (certificados == null)
            {
                BelbefenLogger.Fine("Carregando lista inicial de certificados");
                certificados = ObterCertificadosDisponiveis();
            }

            if (nroSerie != "")
            {
                X509Certificate2Collection certificadoValido = certificados.Find(X509FindType.FindBySerialNumber, nroSerie, true);
                if (certificadoValido.Count != 0)
                {
                    return certificadoValido[0];
                }
                else
                {
                    X509Certificate2Collection certificadoExpirado = certificados.Find(X509FindType.FindBySerialNumber, nroSerie, false);
                    if (certificadoExpirado.Count != 0)
                        return certificadoExpirado[0];
                    else
                        BelbefenLogger.Log("Nenhum certificado válido foi encontrado com o número de série informado: " + nroSerie);
                }
            }

            return null;
        }

        private X509Certificate2 BuscarCertificadoParaCnpj(string cnpj)
        {
            // Keeps only digits, so '12.345.678/0001-90' becomes '12345678000190', and its first
            // eight digits '12345678' become the base compared below.
            cnpj = Regex.Replace(cnpj, "[^0-9]", "");

            BelbefenLogger.Fine("Buscando certificados para o cnpj " + cnpj);

            var certificadoDaEmpresa = (X509Certificate2)null;
            var certificadoDaRaiz = (X509Certificate2)null;

            // Input with fewer than eight digits after cleaning, or an empty cached list, returns
            // null.
            if (cnpj == null || cnpj.Length < 8)
            {
                return null;
            }

            if (certificados == null)
            {
                BelbefenLogger.Fine("Carregando lista inicial de certificados");
                certificados = ObterCertificadosDisponiveis();
            }

            if (certificados.Count == 0)
            {
                return null;
            }

            string cnpjDaEmpresaBase = cnpj.Substring(0, 8);


            X509Certificate2Enumerator enumerator = certificados.GetEnumerator();

            while (enumerator.MoveNext())
            {
                X509Certificate2 certificado = enumerator.Current;
                string cnpjCertificado = ObterCnpjCertificado(certificado);

                // An exact match also starts with the base, so such a certificate is a candidate
                // for both the company choice and the root choice.
                if (cnpjCertificado.Equals(cnpj))
                {
                    certificadoDaEmpresa = BuscarPorDataDeExpiracao(certificadoDaEmpresa, certificado);
                }

                if (cnpjCertificado.StartsWith(cnpjDaEmpresaBase))
                {
                    certificadoDaRaiz = BuscarPorDataDeExpiracao(certificadoDaRaiz, certificado);
                    BelbefenLogger.Fine("Encontrado certificado raiz " + cnpjCertificado + 
                        "para o CNPJ " + cnpj);
                }

            }//FIM DO WHILE                       
            
            // With no exact CNPJ match, the latest-expiring certificate sharing the base is
            // returned, or null if there is none.
            if (certificadoDaEmpresa == null)
            {
                certificadoDaEmpresa = certificadoDaRaiz;
            }
            return certificadoDaEmpresa;
        }

        /// <summary>
        /// Opens the current user's 'MY' store without creating it and keeps certificates that are
        /// valid now by date only (validOnly false, so no chain check), that have a private key,
        /// and for which ObterCnpjCertificado finds a number. If an error occurs, it is logged, the
        /// store is closed, and RepositorioDeCertificadoIndisponivel is thrown; the throw after
        /// finally is reached only through the catch.
        /// </summary>
        private X509Certificate2Collection ObterCertificadosDisponiveis()
        {
            X509Store store = null;
            try
            {
                store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates;

                //filtra apenas os válidos
                X509Certificate2Collection certificadosValidos = collection.Find(X509FindType.FindByTimeValid, System.DateTime.Now, false);              
                X509Certificate2Collection certificadosAdicionados = new X509Certificate2Collection();
                
                X509Certificate2Enumerator enumerator = certificadosValidos.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 certificado = enumerator.Current;

                    //verifica se certificado é ICP BRASIL válido
                    string cnpj = ObterCnpjCertificado(certificado);

                    if (certificado.HasPrivateKey && cnpj != String.Empty)
                    {
                        // transfere os certificados validos para a collection           
                        certificadosAdicionados.Add(certificado);
                    }

                }   

                return certificadosAdicionados;                             
            }                               
            catch (Exception ex)
            {
                BelbefenLogger.Severe("Ocorreu um erro durante a leitura dos certificados: " + ex.Message);
                BelbefenLogger.Fine("Ocorreu um erro durante a leitura dos certificados " + ex.Message);
            }
            finally
            {
                store.Close();
            }
            throw new RepositorioDeCertificadoIndisponivel("Ocorreu um erro durante a leitura dos certificados");
        }

        /// <summary>
        /// Prefixes compared with the start of each trimmed line of formatted extension text.
        /// </summary>
        private static string PERSON_NAME_OID = "2.16.76.1.3.2";
        private static string CNPJ_OID = "2.16.76.1.3.3";
        private static string CPF_OID = "2.16.76.1.3.1";

        /// <summary>
        /// Scans each extension's formatted text, line by line, for a line starting with CNPJ_OID
        /// or CPF_OID. It decodes the hex bytes after '=' as UTF-8 and takes a fixed slice of the
        /// result: 11 characters from offset 10 for a CPF, or 14 from offset 2 for a CNPJ. The
        /// first match ends the search. With no match it returns the empty string, which
        /// ObterCertificadosDisponiveis uses to reject the certificate.
        /// </summary>
        public static string ObterCnpjCertificado(X509Certificate2 certificado)
        {
            string numero = string.Empty;
            X509ExtensionEnumerator e = certificado.Extensions.GetEnumerator();

            while (e.MoveNext())
            {
                X509Extension current = e.Current;
                string data = current.Format(true);
                string[] values = data.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < values.Length; ++i)
                {
                    values[i] = FormatarOutroNomeMono(values[i]);
                    if (values[i].Trim().StartsWith(CNPJ_OID) || values[i].Trim().StartsWith(CPF_OID))
                    {
                        string value;
                        string[] bytesValue;
                        byte[] readBytes;
                        string descriptionText;
                        bool isCpf = values[i].Trim().StartsWith(CPF_OID);

                        value = values[i].Substring(values[i].IndexOf('=') + 1);
                        bytesValue = value.Split(' ');

                        readBytes = new byte[bytesValue.Length];

                        for (int j = 0; j < bytesValue.Length; ++j)
                        {
                            // Each space-separated token is one byte in hex, e.g. '0e' becomes 14.
                            readBytes[j] = Convert.ToByte(bytesValue[j], 16);
                        }
                        descriptionText = Encoding.UTF8.GetString(readBytes);

                        if (isCpf)
                        {
                            numero = descriptionText.Substring(10, 11);
                        }
                        else
                        {
                            numero = descriptionText.Substring(2, 14);
                        }
                        break;
                    }
                }
                // Stops at the first extension that yielded a number, so numbers in later
                // extensions are ignored.
                if (!String.IsNullOrEmpty(numero))
                {
                    break;
                }
            }

            return numero;
        }

        /// <summary>
        /// Uses the same scan as ObterCnpjCertificado, but looks for PERSON_NAME_OID and returns
        /// the decoded bytes as the owner name, or the empty string when no line matches.
        /// </summary>
        public static string ObterProprietarioCertificado(X509Certificate2 certificado)
        {
            string proprietario = string.Empty;
            X509ExtensionEnumerator e = certificado.Extensions.GetEnumerator();

            while (e.MoveNext())
            {
                X509Extension current = e.Current;
                string data = current.Format(true);
                string[] values = data.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < values.Length; ++i)
                {
                    values[i] = FormatarOutroNomeMono(values[i]);
                    if (values[i].Trim().StartsWith(PERSON_NAME_OID))
                    {
                        string value;
                        string[] bytesValue;
                        byte[] readBytes;

                        value = values[i].Substring(values[i].IndexOf('=') + 1);
                        bytesValue = value.Split(' ');

                        // Skips the first two bytes of the value, which are the tag and length in
                        // the form FormatarOutroNomeMono produces; five hex tokens leave an array
                        // of three bytes.
                        readBytes = new byte[bytesValue.Length - 2];

                        for (int j = 0; j < readBytes.Length; ++j)
                            readBytes[j] = Convert.ToByte(bytesValue[j + 2], 16);

                        proprietario = Encoding.UTF8.GetString(readBytes);
                        break;
                    }
                }
                if (!String.IsNullOrEmpty(proprietario))
                {
                    break;
                }
            }

            return proprietario;
        }
       
        /// <summary>
        /// Mono prints each otherName of the subject alternative name as "Unknown (160)=" and the
        /// hex of its DER (the OID, then [0] holding the value). This rewrites such a line in the
        /// Windows form, "OID=" and the value's bytes in hex with spaces, tag and length first;
        /// any other line is returned as it is.
        /// </summary>
        private static string FormatarOutroNomeMono(string linha)
        {
            const string prefixo = "Unknown (160)=";
            if (!linha.Trim().StartsWith(prefixo))
            {
                return linha;
            }
            string hex = linha.Trim().Substring(prefixo.Length);
            // Two hex characters per byte, since the text after the prefix has no spaces.
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++)
            {
                der[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            // Starts at 1 to skip the OID tag byte at index 0; LerTamanhoDer then leaves posicao
            // on the first OID content byte.
            int posicao = 1;
            int tamanhoOid = LerTamanhoDer(der, ref posicao);
            // The first OID byte packs the first two arcs as 40*a+b, so byte 43 gives '1.3'.
            StringBuilder oid = new StringBuilder((der[posicao] / 40) + "." + (der[posicao] % 40));
            int componente = 0;
            for (int i = posicao + 1; i < posicao + tamanhoOid; i++)
            {
                // The remaining arcs are base-128 with the high bit marking continuation: bytes
                // 0x86 0x48 give (6<<7)|0x48 = 840.
                componente = (componente << 7) | (der[i] & 0x7F);
                if ((der[i] & 0x80) == 0)
                {
                    oid.Append("." + componente);
                    componente = 0;
                }
            }
            // Skips the OID contents and the [0] tag byte; LerTamanhoDer then steps over the [0]
            // length, leaving posicao on the value's own tag.
            posicao += tamanhoOid + 1;
            LerTamanhoDer(der, ref posicao);

            // BitConverter gives 'AB-CD'; dashes become spaces and the letters become lower case,
            // e.g. 'ab cd', matching the parsers' split on spaces.
            return oid + "=" + BitConverter.ToString(der, posicao).Replace("-", " ").ToLowerInvariant();
        }

        /// <summary>
        /// Reads a DER length at posicao and leaves posicao on the first byte of the contents.
        /// </summary>
        private static int LerTamanhoDer(byte[] der, ref int posicao)
        {
            int tamanho = der[posicao++];
            // A first byte above 0x80 gives the count of length bytes that follow, read
            // big-endian, so 0x82 0x01 0x00 gives 256; any other value is taken as the length
            // itself.
            if (tamanho > 0x80)
            {
                int bytes = tamanho & 0x7F;
                tamanho = 0;
                for (int i = 0; i < bytes; i++)
                {
                    tamanho = (tamanho << 8) | der[posicao++];
                }
            }
            return tamanho;
        }

        /// <summary>
        /// Returns whichever certificate expires later by NotAfter. A null current choice yields
        /// the new certificate, and equal dates keep the current one.
        /// </summary>
        private X509Certificate2 BuscarPorDataDeExpiracao(X509Certificate2 certificadoEmpresa, X509Certificate2 certificado)
        {
            bool empresaAusenteOuDataExpiracaoMaiorParaEmpresa;

            if (certificadoEmpresa != null)
            {
                empresaAusenteOuDataExpiracaoMaiorParaEmpresa = certificado.NotAfter > certificadoEmpresa.NotAfter;
            }
            else
            {
                empresaAusenteOuDataExpiracaoMaiorParaEmpresa = true;
            }

            if (empresaAusenteOuDataExpiracaoMaiorParaEmpresa)
            {
                return certificado;
            }
            else
            {
                return certificadoEmpresa;
            }                        
         }

        /// <summary>
        /// Returns the container info of the certificate's RSA key. Any failure, including a key
        /// that is null after the 'as' cast, becomes CertificadoIndisponivelException with no inner
        /// exception.
        /// </summary>
        internal CspKeyContainerInfo InfoCertificado(X509Certificate2 x509Certificate2)
        {
            try
            {
                RSACryptoServiceProvider key = x509Certificate2.PrivateKey as RSACryptoServiceProvider;
                return key.CspKeyContainerInfo;
            }
            catch (Exception)
            {
                throw new CertificadoIndisponivelException();
            }
           
        }
    }
}
