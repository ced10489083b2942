/*
 * Builds, encodes and parses a per-block fingerprint made of the even length plus, for each
 * SO_KHOI block, a 64-bit hash and a constant-block flag. Tinh computes it from bytes. Ma writes
 * it as a prefixed Base64 string, and Doc reads that back, returning null on malformed input, so
 * DoGiong.So can compare stored fingerprints without the data.
 */
using System.Security.Cryptography;

namespace SolbeVel.SoSanh {
    /// <summary>
    /// Dấu vân tay độ giống, dựng từ các khối của <see cref="DoGiong.Khoi(long, int)"/>.
    /// </summary>
    internal sealed class VanTayGiong {

        private const string DAU = "g1:";

        /// <summary>
        /// Even byte length the blocks were cut from.
        /// </summary>
        private readonly long aoh;

        /// <summary>
        /// One hash per block.
        /// </summary>
        private readonly ulong[] aoi;

        /// <summary>
        /// One constant flag per block.
        /// </summary>
        private readonly bool[] aoj;

        private VanTayGiong(long doDai, ulong[] bam, bool[] hang) {
            aoh = doDai;
            aoi = bam;
            aoj = hang;
        }

        internal long DoDai {

            get {
                return aoh;
            }
        }

        internal ulong[] Bam {

            get {
                return aoi;
            }
        }

        internal bool[] Hang {

            get {
                return aoj;
            }
        }

        internal static VanTayGiong Tinh(byte[] duLieu) {
            byte[] a = duLieu ?? System.Array.Empty<byte>();
            long b = DoGiong.DoDaiChan(a.Length);

            ulong[] c = new ulong[DoGiong.SO_KHOI];

            bool[] d = new bool[DoGiong.SO_KHOI];

            for (int e = 0; e < DoGiong.SO_KHOI; e++) {
                (long f, long g) = DoGiong.Khoi(b, e);
                System.ReadOnlySpan<byte> h = new System.ReadOnlySpan<byte>(a, (int)f, (int)(g - f));

                d[e] = DoGiong.LaHang(h);
                // Keeps the first 8 of MD5's 16 bytes, read in the platform's byte order, so
                // encoded values match only between machines of the same endianness.
                c[e] = System.BitConverter.ToUInt64(MD5.HashData(h), 0);
            }

            return new VanTayGiong(b, c, d);
        }

        /// <summary>
        /// Mã gồm 8 byte độ dài, 8 byte băm cho mỗi khối rồi một tập cờ hàng, viết bằng Base64 sau phần đầu.
        /// </summary>
        internal string Ma() {
            int a = DoGiong.SO_KHOI;
            // Holds the length, 8 bytes per hash and one bit per flag rounded up, which is 8 +
            // 1280 + 20 = 1308 bytes for 160 blocks.
            byte[] b = new byte[8 + 8 * a + (a + 7) / 8];

            System.BitConverter.GetBytes(DoDai).CopyTo(b, 0);

            for (int c = 0; c < a; c++) {
                System.BitConverter.GetBytes(Bam[c]).CopyTo(b, 8 + 8 * c);

                if (Hang[c]) {
                    // Flag c is bit c % 8 of flag byte c / 8, so block 10 sets bit 2 of the second
                    // flag byte.
                    b[8 + 8 * a + c / 8] |= (byte)(1 << (c % 8));
                }
            }

            return DAU + System.Convert.ToBase64String(b);
        }

        internal static VanTayGiong Doc(string ma) {
            if (string.IsNullOrEmpty(ma) || !ma.StartsWith(DAU, System.StringComparison.Ordinal)) {
                return null;
            }

            byte[] b;
            try {
                b = System.Convert.FromBase64String(ma.Substring(DAU.Length));
            } catch (System.FormatException) {
                return null;
            }

            int a = DoGiong.SO_KHOI;
            // Any size but Ma's exact layout is rejected, including codes built with another
            // SO_KHOI.
            if (b.Length != 8 + 8 * a + (a + 7) / 8) {
                return null;
            }

            long c = System.BitConverter.ToInt64(b, 0);

            // Tinh only yields non-negative even lengths, so other values are refused. The hashes
            // themselves cannot be checked.
            if (c < 0 || (c & 1) != 0) {
                return null;
            }

            ulong[] d = new ulong[a];
            bool[] e = new bool[a];

            for (int g = 0; g < a; g++) {
                d[g] = System.BitConverter.ToUInt64(b, 8 + 8 * g);
                e[g] = (b[8 + 8 * a + g / 8] & (1 << (g % 8))) != 0;
            }

            return new VanTayGiong(c, d, e);
        }
    }
}
