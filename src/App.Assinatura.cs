/*
 * Handles two kinds of signing request that arrive as dynamic JSON: general XML signing with
 * optional EPEC key signing, and signing of eSocial events. Both follow the same path: check that
 * the certificate serial and sign type are present, find the certificate by serial, decide whether
 * a PIN is needed, decode the Base64 XML, sign it, then return the signed XML as Base64.
 * Validation failures send an error response through `enviarRespostaErro` with the request's
 * `tipo` and stop; success goes through `successResponseSign`. Each method builds its own
 * repository and signer, so no state is shared between calls.
 */
using ModuloSeguranca.Exceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ModuloSeguranca
{
    internal partial class App
    {
        /// <summary>
        /// Monta e realiza a validacoes da request para assinatura da NFE, enviando a resposta da operacao para o tipo passado.
        /// </summary>
        /// <param name="xmlInfo">JObject Json com informacoes do XML e certificado para o processo de assinatura</param>
        private static void ProcessarRequestAssinatura(dynamic xmlInfo, string tipo)
        {
            BelbefenLogger.Log("Processar Request de Assinatura");
            string numeroSerie = (string)xmlInfo.serial;

            if (numeroSerie == null)
            {
                enviarRespostaErro("E_param_invalido", "O Número de série do certificado é obrigatório para esta operação", tipo);
            }
            else
            {
                // `signType` is read only after the serial check passes, so a request missing both
                // fields reports only the missing serial.
                string signType = (string)xmlInfo.sign.signType;
                if (signType == null)
                {
                    enviarRespostaErro("E_param_invalido", "O tipo da assinatura é obrigatório para esta operação", tipo);
                }
                else
                {
                    BelbefenLogger.Log(signType);

                    // The signer receives the value returned by `convertUri`, not the raw
                    // `signType`; the eSocial method below passes `signType` unchanged.
                    string uri = convertUri(signType);

                    BelbefenLogger.Log("SignType alterado: " + uri);
                    BelbefenLogger.Log("URI a ser assinada(Ex.: infCanc, infCte, infInut, etc.) : " + uri);
                    RepositorioDeCertificado repo = new RepositorioDeCertificado();
                    X509Certificate2 cert = repo.BuscarCertificadoPorNumeroSerie(numeroSerie);

                    // The certificate has to be found before the PIN rule can be applied, because
                    // `RequerSenha` takes the certificate.
                    if (cert == null)
                    {
                        BelbefenLogger.Log("Nenhum certificado encontrado com o Número de Série: " + numeroSerie);
                        enviarRespostaErro("E_certificado_nao_encontrado", "Certificado não encontrado", tipo);
                        return;
                    }
                    string senhaCertificado = (string)xmlInfo.pin;
                    AssinaturaDigital assinador = new AssinaturaDigital();
                    // A PIN is rejected as missing only when the certificate requires one.
                    // Otherwise any PIN the client sent is dropped, so that `obterRsaProvider`
                    // gets null.
                    if (assinador.RequerSenha(cert))
                    {
                        if (senhaCertificado == null)
                        {
                            enviarRespostaErro("E_senha_requerida", "É obrigatório informar a senha do certificado", tipo);
                            return;
                        }
                    }
                    else
                    {
                        senhaCertificado = null;
                    }
                    // The same UTF-8 encoding decodes the input and encodes the output. The XML
                    // text therefore round-trips unchanged apart from what the signer adds.
                    Encoding encoding = Encoding.UTF8;
                    try
                    {
                        // The RSA provider is obtained before the XML is decoded, so a problem
                        // with the key or PIN is reported ahead of any problem with the payload.
                        // The same provider is then reused for the EPEC keys.
                        RSACryptoServiceProvider rsaProvider = assinador.obterRsaProvider(cert, senhaCertificado);
                        string xmlBase64 = (string)xmlInfo.sign.xml;
                        // Malformed Base64 throws `FormatException`, which the general catch
                        // reports as `E_erro`. For example, "PGE+" decodes to the three bytes of
                        // "<a>".
                        Byte[] byte64DecodeArray = Convert.FromBase64String(xmlBase64);
                        string xml = encoding.GetString(byte64DecodeArray);

                        string xmlAssinado = assinador.Assinar(xml, uri, cert, rsaProvider);

                        Byte[] xmlAssinadoBytes = encoding.GetBytes(xmlAssinado);
                        string strBase64 = Convert.ToBase64String(xmlAssinadoBytes);
                        // EPEC key signing is optional. When `chavesEpecAssinar` is absent, null
                        // is passed on to the response.
                        Dictionary<string, string> chavesEpecAssinar = null;
                        dynamic chavesEpec = xmlInfo.sign.chavesEpecAssinar;
                        if (chavesEpec != null)
                        {
                            // The field is cast to `JArray`. A value that is not an array throws
                            // `InvalidCastException`, which the general catch turns into `E_erro`.
                            chavesEpecAssinar = assinador.AssinarChavesEpec(rsaProvider, (JArray)chavesEpec);
                        }
                        successResponseSign(strBase64, chavesEpecAssinar, tipo);
                    }
                    catch (BaseException e)
                    {
                        BelbefenLogger.Log(e.Message);
                        // Errors raised by the signing code carry their own code and cause.
                        enviarRespostaErro(e.CodigoErro, e.Message, e.Causa, tipo);
                    }
                    catch (Exception e)
                    {
                        BelbefenLogger.Log(e.Message);
                        enviarRespostaErro("E_erro", e.Message, tipo);
                    }
                }

            }
        }

        /// <summary>
        /// Same request checks as `ProcessarRequestAssinatura`, but for eSocial events. The sign
        /// type goes to the signer unconverted, the signer receives the PIN instead of an RSA
        /// provider, and no EPEC keys are handled.
        /// </summary>
        private static void ProcessarRequestAssinaturaESocial(dynamic xmlInfo, string tipo)
        {
            BelbefenLogger.Log("Processar Request de Assinatura de eventos esocial");
            string numeroSerie = (string)xmlInfo.serial;

            if (numeroSerie == null)
            {
                enviarRespostaErro("E_param_invalido", "O Número de série do certificado é obrigatório para esta operação", tipo);
            }
            else
            {
                string signType = (string)xmlInfo.sign.signType;
                if (signType == null)
                {
                    enviarRespostaErro("E_param_invalido", "O tipo da assinatura é obrigatório para esta operação", tipo);
                }
                else
                {
                    RepositorioDeCertificado repo = new RepositorioDeCertificado();
                    X509Certificate2 cert = repo.BuscarCertificadoPorNumeroSerie(numeroSerie);

                    if (cert == null)
                    {
                        BelbefenLogger.Log("Nenhum certificado encontrado com o Número de Série: " + numeroSerie);
                        enviarRespostaErro("E_certificado_nao_encontrado", "Certificado não encontrado", tipo);
                        return;
                    }
                    // The PIN rules match the general method: it is required only when
                    // `RequerSenha` is true and is otherwise cleared to null before signing.
                    string senhaCertificado = (string)xmlInfo.pin;
                    AssinaturaDigital assinador = new AssinaturaDigital();
                    if (assinador.RequerSenha(cert))
                    {
                        if (senhaCertificado == null)
                        {
                            enviarRespostaErro("E_senha_requerida", "É obrigatório informar a senha do certificado", tipo);
                            return;
                        }
                    }
                    else
                    {
                        senhaCertificado = null;
                    }
                    // Unlike the general method, the encoding is declared inside the try block. It
                    // is used only there.
                    try
                    {
                        Encoding encoding = Encoding.UTF8;
                        string xmlBase64 = (string)xmlInfo.sign.xml;
                        Byte[] byte64DecodeArray = Convert.FromBase64String(xmlBase64);
                        string xml = encoding.GetString(byte64DecodeArray);

                        BelbefenLogger.Log("Xml para assinar: " + xml);
                        // The certificate and PIN go straight to the eSocial signer, which takes
                        // the sign type as its third argument's companion in place of a converted
                        // URI.
                        string xmlAssinado = assinador.assinarEventosEsocialSHA256(xml, signType, cert, senhaCertificado);

                        BelbefenLogger.Log("Xml assinado: " + xmlAssinado);
                        Byte[] xmlAssinadoBytes = encoding.GetBytes(xmlAssinado);
                        string strBase64 = Convert.ToBase64String(xmlAssinadoBytes);
                        // This is the two-argument response overload, so the reply carries no EPEC
                        // key map.
                        successResponseSign(strBase64, tipo);
                    }
                    catch (BaseException e)
                    {
                        BelbefenLogger.Log(e.Message);
                        // Errors from `BaseException` keep their own error code and cause, as in
                        // the general method.
                        enviarRespostaErro(e.CodigoErro, e.Message, e.Causa, tipo);
                    }
                    catch (Exception e)
                    {
                        BelbefenLogger.Log(e.Message);
                        enviarRespostaErro("E_erro", e.Message, tipo);
                    }
                }

            }
        }
    }
}
