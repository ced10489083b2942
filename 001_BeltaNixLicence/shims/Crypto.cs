// Stands in for the static helpers that net48 lacks: SHA256.HashData,
// RandomNumberGenerator.GetBytes(int), Rfc2898DeriveBytes.Pbkdf2 (PBKDF2 by BouncyCastle),
// CryptographicOperations.FixedTimeEquals, and RSA's SubjectPublicKeyInfo import and export
// (parsed and written by BouncyCastle).
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BeltaNix.Licence;

internal static class CryptoNet48
{
    extension(SHA256)
    {
        public static byte[] HashData(byte[] b)
        {
            using var h = SHA256.Create();
            return h.ComputeHash(b);
        }
    }

    extension(RandomNumberGenerator)
    {
        // Each call uses a fresh generator. Zero gives an empty array; a negative count throws
        // OverflowException.
        public static byte[] GetBytes(int soByte)
        {
            var b = new byte[soByte];
            using var r = RandomNumberGenerator.Create();
            r.GetBytes(b);
            return b;
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] matKhau, byte[] muoi, int soVong, HashAlgorithmName bam, int soByte)
        {
            // The digest is chosen by the algorithm's Name, e.g. "SHA256".
            var g = new Pkcs5S2ParametersGenerator(DigestUtilities.GetDigest(bam.Name));
            g.Init(matKhau, muoi, soVong);
            // The length is asked for in bits: 32 bytes is 256.
            return ((KeyParameter)g.GenerateDerivedMacParameters(soByte * 8)).GetKey();
        }
    }

    extension(RSA rsa)
    {
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> nguon, out int daDoc)
        {
            var b = nguon.ToArray();
            RsaKeyParameters k;
            // A parse failure, or a key that is not RSA (the failed cast), is rethrown as
            // CryptographicException.
            try { k = (RsaKeyParameters)PublicKeyFactory.CreateKey(b); }
            catch (Exception ex) when (ex is not CryptographicException) { throw new CryptographicException(ex.Message, ex); }
            // Only the modulus and exponent are imported, giving a public-only key.
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = k.Modulus.ToByteArrayUnsigned(),
                Exponent = k.Exponent.ToByteArrayUnsigned(),
            });
            // daDoc is set to the whole input length.
            daDoc = b.Length;
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            var p = rsa.ExportParameters(false);
            // Sign 1 reads the bytes as unsigned big-endian, so a modulus with its top bit set
            // stays positive.
            var k = new RsaKeyParameters(false, new BigInteger(1, p.Modulus), new BigInteger(1, p.Exponent));
            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k).GetDerEncoded();
        }
    }
}
