// Stand-in for the framework's ECDsa and DSASignatureFormat, which Mono does not implement: only
// the members Program.cs calls, with the work done by BouncyCastle. Keys are named-curve PKCS#8 and
// SubjectPublicKeyInfo DER, and signatures DER sequences, as the framework writes them.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat
    {
        Rfc3279DerSequence
    }

    public class ECDsa : IDisposable
    {
        private AsymmetricKeyParameter? privada;
        private AsymmetricKeyParameter? publica;

        /// <summary>
        /// Gives an object with no key at all, whereas the framework's Create() makes one when
        /// first needed.
        /// </summary>
        public static ECDsa Create()
        {
            return new ECDsa();
        }

        public static ECDsa Create(ECCurve curva)
        {
            var generador = new ECKeyPairGenerator();
            generador.Init(new ECKeyGenerationParameters(
                new DerObjectIdentifier(curva.Oid.Value),
                new SecureRandom()));

            var par = generador.GenerateKeyPair();

            return new ECDsa { privada = par.Private, publica = par.Public };
        }

        public byte[] ExportPkcs8PrivateKey()
        {
            return PrivateKeyInfoFactory.CreatePrivateKeyInfo(privada).GetDerEncoded();
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publica).GetDerEncoded();
        }

        /// <summary>
        /// Unlike the framework, this sets only the private key, leaving the public key as it was,
        /// and always reports every byte as read.
        /// </summary>
        public void ImportPkcs8PrivateKey(byte[] origen, out int bytesLeidos)
        {
            privada = PrivateKeyFactory.CreateKey(origen);
            bytesLeidos = origen.Length;
        }

        public void ImportSubjectPublicKeyInfo(byte[] origen, out int bytesLeidos)
        {
            publica = PublicKeyFactory.CreateKey(origen);
            bytesLeidos = origen.Length;
        }

        /// <summary>
        /// The format argument is ignored here.
        /// </summary>
        public byte[] SignData(byte[] datos, HashAlgorithmName hash, DSASignatureFormat formato)
        {
            var firmador = CrearFirmador(hash);
            firmador.Init(true, privada);
            firmador.BlockUpdate(datos, 0, datos.Length);
            return firmador.GenerateSignature();
        }

        public bool VerifyData(byte[] datos, byte[] firma, HashAlgorithmName hash, DSASignatureFormat formato)
        {
            var verificador = CrearFirmador(hash);
            verificador.Init(false, publica);
            verificador.BlockUpdate(datos, 0, datos.Length);
            return verificador.VerifySignature(firma);
        }

        // BouncyCastle's "SHA-256withECDSA" signer writes and reads DER sequences, the only
        // format Program.cs asks for.
        private static ISigner CrearFirmador(HashAlgorithmName hash)
        {
            return SignerUtilities.GetSigner(hash.Name.Replace("SHA", "SHA-") + "withECDSA");
        }

        public void Dispose()
        {
        }
    }
}
