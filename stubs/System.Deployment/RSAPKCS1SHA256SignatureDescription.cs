// Stand-in for the .NET Framework's RSAPKCS1SHA256SignatureDescription (System.Deployment), which
// Mono's System.Deployment lacks: the description of RSA PKCS#1 signatures over SHA-256 that XML
// signatures look up by algorithm URI.
using System.Security.Cryptography;

namespace System.Deployment.Internal.CodeSigning
{
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureFormatter formatador = new RSAPKCS1SignatureFormatter(key);
            formatador.SetHashAlgorithm("SHA256");
            return formatador;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureDeformatter verificador = new RSAPKCS1SignatureDeformatter(key);
            verificador.SetHashAlgorithm("SHA256");
            return verificador;
        }
    }
}
