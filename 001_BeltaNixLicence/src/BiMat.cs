using System;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence
{
    /// <summary>
    /// Bí mật dùng chung và các khóa dẫn xuất từ nó.
    ///
    /// Khóa gói nội dung = PBKDF2(bí mật + mã máy, muối cố định, 150000 vòng, SHA-256).
    /// </summary>
    internal static class BiMat
    {
        /// <summary>
        /// The domain and data are joined by a newline before the HMAC, so a different split of the
        /// same characters gives a different input.
        /// </summary>
        internal static byte[] Dau(string mien, string duLieu)
        {
            using var hmac = new HMACSHA256(A());
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(mien + '\n' + duLieu));
        }

        /// <summary>Khóa gói nội dung bí mật, dẫn theo mã máy khách để chỉ máy ấy mở được.</summary>
        internal static byte[] KhoaGoiChoMay(string maMay)
        {
            // The machine code is upper-cased first, so keys wrapped for the same machine code in
            // either case derive the same 32-byte key.
            return Rfc2898DeriveBytes.Pbkdf2(Noi(A(), Encoding.UTF8.GetBytes(maMay.ToUpperInvariant())), Encoding.UTF8.GetBytes(VeNgu2.Tieu49), 150000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>Bí mật = Che ⊕ Dem.</summary>
        private static byte[] A()
        {
            // The secret is rebuilt on every call from the two halves, XOR-ed byte by byte; both
            // halves must be at least 32 bytes.
            var b = new byte[32];
            for (var i = 0; i < 32; i++)
                b[i] = (byte)(Che[i] ^ Dem[i]);
            return b;
        }

        /// <summary>
        /// Plain concatenation: the result is a followed directly by b, with nothing between them.
        /// </summary>
        private static byte[] Noi(byte[] a, byte[] b)
        {
            var c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }

        private static readonly byte[] Che = Convert.FromHexString(VeNgu2.Tieu50);
        private static readonly byte[] Dem = Convert.FromHexString(VeNgu2.Tieu51);
    }
}
