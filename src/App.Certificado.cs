/*
 * Handles two certificate requests from a client: one finds an installed X.509 certificate by CNPJ
 * or serial and returns its key-storage details and owner data, the other checks a certificate's
 * PIN. Both read a dynamic payload and pass the tipo string unchanged to sendResponse or
 * enviarRespostaErro, so each reply goes out in the request's form. Lookups go through
 * RepositorioDeCertificado, and AssinaturaDigital.RequerSenha decides whether a PIN matters. Each
 * early exit sends an error reply before it returns.
 */
using System;
using System.Dynamic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ModuloSeguranca.Exceptions;

namespace ModuloSeguranca
{
    partial class App
    {


        /**
       * Função para processar a requisição de seleção do certificado instalado na máquina do usuário
       */
        private static void ProcessarRequestCertificado(dynamic dadosCertificado, String tipo)
        {
            BelbefenLogger.Log("Processando request de seleção do Certificado");

            String cnpj = dadosCertificado.cnpj;
            String serial = dadosCertificado.serial;

 
            // Only a payload missing both keys is rejected here; when both are sent, the branch
            // below uses the CNPJ and ignores the serial.
            if (cnpj == null && serial == null)
            {
                enviarRespostaErro(
                    "E_param_invalido",
                    "O CNPJ da empresa ou o serial do certificado é obrigatório para esta operação",
                    tipo
                );
                return;
            }

            X509Certificate2 certificado = null; 
            RepositorioDeCertificado repositorio = new RepositorioDeCertificado();
            
            // Failures during lookup and while building the reply are caught below: a
            // BaseException keeps its own error code, and any other exception becomes E_erro with
            // its message.
            try
            {
                if (cnpj != null)
                {
                    certificado = carregarViaCnpj(repositorio, cnpj);
                }
                else
                {
                    certificado = carregarViaSerial(repositorio, serial);
                }

                // Certificado nulo            
                if (!isValidCertificate(certificado))
                {
                    // Either lookup can come back without a usable certificate; isValidCertificate
                    // screens that, and the reply uses the same code as the validation request.
                    enviarRespostaErro(
                        "E_certificado_nao_encontrado",
                        "Nenhum certificado selecionado",
                        tipo
                    );
                    return;
                }

                BelbefenLogger.Log("ID do certificado: " + certificado.SerialNumber);

                // Device, provider, key container and protection details go at the top level of
                // the reply, beside the serial.
                var infoCertificado = repositorio.InfoCertificado(certificado);

                // Cria a resposta
                dynamic resposta = criarRespostaSucesso();

                // Owner and validity data go into this nested object, which is attached to the
                // reply as resposta.certificado.
                dynamic certData = new ExpandoObject();
                
                // serial and SerialNumber carry the same value under two keys.
                resposta.serial             = certificado.SerialNumber;
                resposta.HardwareDevice     = infoCertificado.HardwareDevice;
                resposta.ProviderName       = infoCertificado.ProviderName;
                resposta.ProviderType       = infoCertificado.ProviderType;
                resposta.KeyContainerName   = infoCertificado.KeyContainerName;
                resposta.Protected          = infoCertificado.Protected;
                resposta.SerialNumber       = certificado.SerialNumber;

                certData.cnpjCpfProprietario    = RepositorioDeCertificado.ObterCnpjCertificado(certificado);
                certData.nomeProprietario       = RepositorioDeCertificado.ObterProprietarioCertificado(certificado);
                certData.aliasCertificado       = certificado.FriendlyName;

                certData.vigenciaInicio         = certificado.NotBefore;
                certData.vigenciaFim            = certificado.NotAfter;

                // This is the same check the validation request uses to decide whether a PIN is
                // needed, so the client knows in advance whether to ask the user for one.
                certData.requerSenha            = new AssinaturaDigital().RequerSenha(certificado);
                
                resposta.certificado = certData;

                sendResponse(resposta, tipo);
            } 
            catch (BaseException e)
            {
                BelbefenLogger.Log(e.Message);
                // Coded domain errors go back with their own code and cause, in the form the
                // request came in.
                enviarRespostaErro(e.CodigoErro, e.Message, e.Causa, tipo);
            }
            catch (Exception e)
            {
                // Any other failure inside the try block reaches the client as E_erro.
                BelbefenLogger.Log(e.Message);
                enviarRespostaErro("E_erro", e.Message, tipo);
            }
        }


        /**
         * Método para recuperar o certificado por SERIAL
         */
        private static X509Certificate2 carregarViaSerial(RepositorioDeCertificado repo, String serial)
        {
            // The result is returned unchecked, so a null or unusable certificate is left for the
            // caller's isValidCertificate test.
            X509Certificate2 certificado = repo.BuscarCertificadoPorNumeroSerie(serial);

            BelbefenLogger.Log("Busca pelo CNPJ/CPF: \r\n" + certificado);
            return certificado;
        }

        /**
         * Método para recuperar o certificado por CNPJ
         */
        private static X509Certificate2 carregarViaCnpj(RepositorioDeCertificado repo, String cnpj)
        {            
            // Like the serial search, this returns the certificate unchecked;
            // ProcessarRequestCertificado tests it before using it.
            X509Certificate2 cert = new RepositorioDeCertificado().CarregarCertificadoParaCnpj(cnpj);

            BelbefenLogger.Log("Busca pelo CNPJ: \r\n" + cert);
            return cert;
        }

      

        /// <summary>
        /// Replies with success or an error for a serial and PIN pair. There is no try/catch here,
        /// so any exception from the lookup or the PIN check goes to the caller.
        /// </summary>
        private static void ProcessarRequestValidacao(dynamic info, String tipo)
        {
            BelbefenLogger.Log("Processar Request de Validação");

            // Valida o serial do certificado

            String serial = info.serial;

            if (serial == null)
            {
                enviarRespostaErro(
                    "E_serial_requerido",
                    "O Número de série do certificado é obrigatório para esta operação",
                    tipo
                );
                return;
            }

            RepositorioDeCertificado repo = new RepositorioDeCertificado();

            // Only the serial selects the certificate here; a CNPJ in the payload plays no part.
            X509Certificate2 certificado = repo.BuscarCertificadoPorNumeroSerie(serial);

            if (!isValidCertificate(certificado))
            {
                enviarRespostaErro(
                    "E_certificado_nao_encontrado",
                    "Nenhum certificado selecionado",
                    tipo
                );
                return;
            }

            String senha = info.pin;

            // Verifica se realmente é necessario a validação da senha
            AssinaturaDigital digital = new AssinaturaDigital();
            // A certificate that needs no PIN succeeds at once, whatever pin was sent, even none.
            if(digital.RequerSenha(certificado) == false)
            {
                successResponseValidate(certificado, tipo);
                return;
            }

            // Verifica se a senha foi enviada
            if (senha == null)
            {
                enviarRespostaErro(
                    "E_certificado_senha_invalida",
                    "A senha informada para o certificado está inválida",
                    tipo
                );
                return;
            }

            // Valida no hardware se a senha é válida
            bool senhaValida = validarSenhaCertificado(certificado, senha);

            // Verifica se a senha informada é compativel com o certificado
            if (senhaValida)
            {
                // Cria e envia a resposta de sucesso
                successResponseValidate(certificado, tipo);
                return;
            }
            else
            {
                enviarRespostaErro(
                    "E_certificado_senha_invalida",
                    "A senha informada para o certificado está inválida",
                    tipo
                );
                return;
            }
        }







    }
}
