// Stands in for System.Security.Cryptography.HKDF, which net48 lacks; BouncyCastle does the work.
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal static class HKDF
{
    /// <summary>
    /// The parameters follow HKDF.DeriveKey's order: the output length comes before salt and info.
    /// </summary>
    public static byte[] DeriveKey(HashAlgorithmName bam, byte[] khoaVao, int soByte, byte[] muoi, byte[] thongTin)
    {
        var g = new HkdfBytesGenerator(DigestUtilities.GetDigest(bam.Name));
        g.Init(new HkdfParameters(khoaVao, muoi, thongTin));
        var ra = new byte[soByte];
        g.GenerateBytes(ra, 0, soByte);
        return ra;
    }
}
