using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVel.Map
{
    // Mô tả map Siemens 16 bit: record 12 byte gồm ba word LE dạng 0xA0xxxxxx,
    // lần lượt là offset trục X, offset trục Y và offset dữ liệu. Trục là một word
    // số điểm rồi các giá trị ushort tăng dần; dữ liệu là số điểm X * số điểm Y
    // giá trị ushort LE.
    internal static class MapMoTaSiemens
    {
        internal const string TEN = "Map \"Siemens 16\"";
        private const uint GOC = 0xA000_0000u;
        private const int MIN_DIEM = 2;
        private const int MAX_DIEM = 64;

        private static ushort DocU16(byte[] b, long c) => (ushort)(b[c] | b[c + 1] << 8);
        private static uint DocU32(byte[] b, long c) => (uint)(b[c] | b[c + 1] << 8 | b[c + 2] << 16 | b[c + 3] << 24);

        // Offset trong word nếu word đúng dạng và offset nằm trong ảnh, ngược lại -1.
        private static long OffsetTuWord(uint b, long c) => (b & 0xFF00_0000u) == GOC && (b & 0x00FF_FFFFu) < c ? (long)(b & 0x00FF_FFFFu) : -1;

        // Số điểm trục (2..64) nếu tại p là một trục tăng dần và không phẳng; 0 nếu không phải.
        internal static int SoDiemTruc(byte[] d, long p)
        {
            if (p < 0 || p + 2 > d.Length) return 0;
            int n = DocU16(d, p);
            // The count word and all n following ushort values must fit inside the image.
            if (n < MIN_DIEM || n > MAX_DIEM || p + 2 + 2L * n > d.Length) return 0;
            ushort bd = DocU16(d, p + 2);
            ushort pt = bd;
            for (int i = 1; i < n; i++)
            {
                ushort c = DocU16(d, p + 2 + 2L * i);
                if (c < pt) return 0;
                pt = c;
            }
            // An axis whose values are all equal is rejected even when every other check passes.
            return pt > bd ? n : 0;
        }

        internal static List<OlsMap> Tim(byte[] anh)
        {
            var v = new List<(long, long)>();
            var ds = new List<OlsMap>();
            if (anh == null || anh.Length < 12) return ds;
            long s = anh.Length;
            // Records are tested only at 4-byte aligned positions.
            for (long i = 0; i + 12 <= s; i += 4)
            {
                uint x = DocU32(anh, i), y = DocU32(anh, i + 4), d = DocU32(anh, i + 8);
                long p = OffsetTuWord(x, s), q = OffsetTuWord(y, s), da = OffsetTuWord(d, s);
                if (p < 0 || q < 0 || da < 0) continue;
                int m = SoDiemTruc(anh, p), n = SoDiemTruc(anh, q);
                // A valid-looking axis at the data offset means the record is not a map, so it is
                // rejected.
                if (m == 0 || n == 0 || SoDiemTruc(anh, da) != 0) continue;
                long end = da + 2L * m * n;
                if (end > s) continue;
                // Bỏ vùng dữ liệu đã có hoặc bắt đầu bên trong một vùng đã có.
                if (v.Any(k => k.Item1 == da || (k.Item1 < da && da < k.Item2))) continue;
                v.Add((da, end));
                // Axis addresses skip the 2-byte count word, so they point at the first value.
                ds.Add(TaoMap(anh, (uint)da, (uint)p + 2, m, (uint)q + 2, n));
            }
            return ds;
        }

        private static OlsAxis TaoTruc(byte[] anh, uint addr, int count)
        {
            OlsAxis truc = new OlsAxis
            {
                Name = ada.alq.Ev(), Unit = ada.alq.Ev(), Addr = addr, Count = count, Elem = 2, Be = false, Signed = false,
                Factor = 1, Offset = 0, Precision = -1, DataSrc = 1, DataOrg = 3,
            };
            Ols.FillAxis(truc, anh, false);
            return truc;
        }

        private static OlsMap TaoMap(byte[] anh, uint addr, uint xAddr, int xCount, uint yAddr, int yCount) => new OlsMap
        {
            Name = ada.alq.aaM(), Desc = ada.alq.Ev(), Unit = ada.alq.Ev(), Addr = addr, EndAddr = addr + (uint)(2 * xCount * yCount),
            Rows = yCount, Cols = xCount, Elem = 2, Be = false, Signed = false, Factor = 1, Offset = 0, Precision = -1,
            Type = 0x04, DataOrg = 3, Gen = 1, X = TaoTruc(anh, xAddr, xCount), Y = TaoTruc(anh, yAddr, yCount),
        };
    }
}
