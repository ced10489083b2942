/*
 * Scores how alike two byte arrays are by cutting each, trimmed to an even length, into SO_KHOI
 * blocks and counting equal blocks, ignoring blocks that are constant on both sides. Equal lengths
 * are judged from VanTayGiong hashes alone. Unequal lengths get a decay factor from HeSoKhacCo,
 * and only if that passes the caller's threshold are the bytes fetched through docA/docB and
 * compared by SoPhanChung.
 */
using System;

namespace SolbeVel.SoSanh {
    /// <summary>
    /// Độ giống giữa hai dữ liệu, so theo <see cref="SO_KHOI"/> khối đều nhau trên độ dài chẵn.
    /// </summary>
    internal static class DoGiong {

        /// <summary>
        /// Block i spans [i*L/160, (i+1)*L/160). For L = 1000, block 0 is bytes 0–5 and block 159
        /// is 993–999, so block sizes differ by at most one. When L &lt; 160 some blocks are empty.
        /// </summary>
        internal const int SO_KHOI = 160;

        internal const int TRAN_DU_LIEU = 98;

        internal const int TRAN_PROJECT = 95;

        internal const int NGUONG_HIEN = 10;

        // Tham số hệ số khác cỡ.
        internal const double K0 = 96;

        internal const double MU = 0.44;

        internal const double P = 0.96;

        internal const double CO_CHUAN = 262144;

        /// <summary>
        /// Clears the low bit, so 1001 becomes 1000 and a trailing odd byte is never in any block.
        /// </summary>
        internal static long DoDaiChan(long n) => n & ~1L;

        /// <returns>Biên bắt đầu và kết thúc của khối trong dữ liệu.</returns>
        internal static (long bd, long kt) Khoi(long L, int i) => (i * L / SO_KHOI, (i + 1) * L / SO_KHOI);

        /// <summary>
        /// Empty and one-byte spans count as constant.
        /// </summary>
        internal static bool LaHang(ReadOnlySpan<byte> k) {
            for (int i = 1; i < k.Length; i++) {
                if (k[i] != k[0]) {
                    return false;
                }
            }

            return true;
        }

        internal static double HeSoKhacCo(long chenh, long coLon) {
            if (chenh <= 0) {
                return 1;
            }

            // With coLon equal to CO_CHUAN, k is 96, so a length difference of 96 gives exp(-1) ≈
            // 0.37. Larger inputs raise k and so tolerate bigger differences.
            double k = K0 * Math.Pow(Math.Max(1, coLon) / CO_CHUAN, MU);

            return Math.Exp(-Math.Pow(chenh / k, P));
        }

        internal static KetQuaGiong So(byte[] a, byte[] b) {
            byte[] duLieuA = a, duLieuB = b;

            duLieuA ??= Array.Empty<byte>();
            duLieuB ??= Array.Empty<byte>();

            // Null inputs become empty arrays, and the callbacks just hand back the arrays already
            // in memory.
            return So(VanTayGiong.Tinh(duLieuA), duLieuA.LongLength, VanTayGiong.Tinh(duLieuB), duLieuB.LongLength, () => duLieuA, () => duLieuB, 0) ?? new KetQuaGiong(false, null, 0);
        }

        /// <param name="docA">Đọc dữ liệu A khi cần so từng khối.</param>
        /// <param name="docB">Đọc dữ liệu B khi cần so từng khối.</param>
        internal static KetQuaGiong? So(VanTayGiong a, long coA, VanTayGiong b, long coB, Func<byte[]> docA, Func<byte[]> docB, int nguong) {
            if (a == null || b == null) {
                return null;
            }

            // Equal DoDai can still hide a one-byte size difference, in which case the second
            // score is null.
            bool cungCo = (coA == coB);

            if (a.DoDai == b.DoDai) {
                int hangTrong = 0, trungKhop = 0;
                bool cungHang = true;

                for (int i = 0; i < SO_KHOI; i++) {
                    bool trung = a.Bam[i] == b.Bam[i] && a.Hang[i] == b.Hang[i];

                    if (!trung) {
                        cungHang = false;
                    }

                    // Only blocks not constant on both sides are counted. Two constant blocks of
                    // different bytes break cungHang but count as no mismatch. With 40 counted and
                    // 30 equal, pt is 75.
                    if (!a.Hang[i] || !b.Hang[i]) {
                        hangTrong++;

                        if (trung) {
                            trungKhop++;
                        }
                    }
                }

                if (cungHang) {
                    return new KetQuaGiong(true, cungCo ? 100 : null, 100);
                }

                int pt = hangTrong == 0 ? 0 : Math.Min(TRAN_DU_LIEU, 100 * trungKhop / hangTrong);

                return new KetQuaGiong(false, cungCo ? Math.Min(TRAN_PROJECT, pt) : null, pt);
            }

            double heSo = HeSoKhacCo(Math.Abs(a.DoDai - b.DoDai), Math.Max(a.DoDai, b.DoDai));

            // Checked before the callbacks run, so a too-distant size never reads the data.
            if (Math.Floor(100 * heSo) < nguong) {
                return null;
            }

            byte[] x = docA?.Invoke(), y = docB?.Invoke();

            if (x == null || y == null) {
                return null;
            }

            double exact = SoPhanChung(x, y, Math.Min(a.DoDai, b.DoDai));

            return new KetQuaGiong(false, null, Math.Min(TRAN_DU_LIEU, (int)Math.Floor(exact * heSo)));
        }

        internal static double SoPhanChung(byte[] x, byte[] y, long L) {
            // Clamps L to the real array sizes so the spans stay inside both arrays.
            L = Math.Min(L, DoDaiChan(Math.Min(x.LongLength, y.LongLength)));

            int khopDuoc = 0, khopHang = 0;

            for (int i = 0; i < SO_KHOI; i++) {
                (long bd, long kt) = Khoi(L, i);

                ReadOnlySpan<byte> k1 = new ReadOnlySpan<byte>(x, (int)bd, (int)(kt - bd));
                ReadOnlySpan<byte> k2 = new ReadOnlySpan<byte>(y, (int)bd, (int)(kt - bd));

                if (!LaHang(k1) || !LaHang(k2)) {
                    khopDuoc++;

                    if (k1.SequenceEqual(k2)) {
                        khopHang++;
                    }
                }
            }

            return khopDuoc == 0 ? 0 : 100.0 * khopHang / khopDuoc;
        }
    }
}
