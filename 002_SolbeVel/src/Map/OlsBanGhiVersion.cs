/*
 * Locates and parses a version table in a file image held as a byte array. The version number at
 * offset 16 selects the layout, and a four-byte marker locates the data block. A backward scan for
 * the marker's offset, written as little-endian bytes, then finds the record header. DocBanGhi and
 * Doc decode the header and its entries into BanGhiVersionOls and MucVersionOls. Pt then walks the
 * header fields from the start of the file to capture field 21 and the CRC array. Crc, Tong8 and
 * TomTat are standalone helpers over the bytes and the parsed entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SolbeVel.Map
{
    internal sealed class MucVersionOls
    {
        public string Ten = "";
        public string ChuThich = "";
        /// <summary>
        /// Absolute offset of the entry's first string, and the offset just past the last byte
        /// parsed for it.
        /// </summary>
        public int BatDau, KetThuc;
        public int ViTriKhoiSo;       // -1 khi phiên bản không có khối số
        public uint TaoLuc, SuaLuc;
        public string Checksum = "";
        /// <summary>
        /// Offset of the checksum string; stays -1 for versions below 397, which read no checksum.
        /// </summary>
        public int ViTriChecksum = -1;
        public string Cvn = "", CongSuat = "", MoMen = "";
        public uint TrangThai;
        /// <summary>
        /// Stays -1 unless the version uses the 20-byte block layout, is at least 478, and the four
        /// bytes at 49 past the MoMen string lie inside the array.
        /// </summary>
        public int Gia = -1;
    }

    internal sealed class BanGhiVersionOls
    {
        public uint PhienBan;
        /// <summary>
        /// ViTriTruoc is the offset of the word just before the header, ViTri the header offset,
        /// ViTriSo the entry count offset, and CoAnh the size of one copy in the data block.
        /// </summary>
        public int ViTriTruoc, ViTri, ViTriSo, CoAnh;
        /// <summary>
        /// KhoiDuLieu is the first byte after the data block marker; KetThuc is the offset just
        /// past the last entry.
        /// </summary>
        public int KhoiDuLieu, KetThuc;
        /// <summary>
        /// Bounds of header field 21, filled by Pt.
        /// </summary>
        public int O21BatDau, O21KetThuc;
        public string O21 = "";
        public int ViTriCrc;
        public uint[] Crc = Array.Empty<uint>();
        public List<MucVersionOls> Muc = new();
        /// <summary>
        /// Offset just past the CRC array: a count word plus four bytes per value, so 3 CRCs at
        /// 0x200 end at 0x210.
        /// </summary>
        public int ViTriTong8Original => ViTriCrc + 4 + 4 * Crc.Length;
        /// <summary>
        /// Versions up to 397 use the older string form, the same cut Doc uses for its theCu flag.
        /// </summary>
        public bool CoByte0 => PhienBan <= 397;
        public int SoMuc => Muc.Count;
        /// <summary>
        /// Start of copy i; with KhoiDuLieu 0x1000 and CoAnh 0x400, copy 2 starts at 0x1800.
        /// </summary>
        public int AnhThu(int i) => KhoiDuLieu + i * CoAnh;
    }

    internal static class OlsBanGhiVersion
    {
        /// <summary>
        /// Must open each entry's fixed block in layouts other than the 20-byte one.
        /// </summary>
        internal const uint DauMuc = 0x93BC9201u;
        /// <summary>
        /// Required 8 bytes into the header, except in the 20-byte layout.
        /// </summary>
        private const uint HangBanGhi = 0x42007899u;
        private static ReadOnlySpan<byte> DauKhoiDuLieu => new byte[] { 0x33, 0x88, 0x72, 0x98 };
        /// <summary>
        /// Must directly follow the last entry in layouts other than the 20-byte one.
        /// </summary>
        private static ReadOnlySpan<byte> DauDanhSachMap => new byte[] { 0x77, 0x33, 0x88, 0x11 };

        /// <summary>
        /// Bytes skipped after each entry's MoMen string for versions 478 and up; zero for versions
        /// not listed.
        /// </summary>
        internal static int DuoiCoDinh(uint v) => v switch { 503 => 36, 597 => 45, 804 or 834 or 839 or 855 or 859 => 53, _ => 0 };

        internal static bool KhuonMa8(uint v) => v is 839 or 855 or 859;
        internal static bool GhiDuoc(uint v) => v is not (804 or 834 or 839);
        internal static bool LaDoiDau(uint v) => v == 88 || (v >= 93 && v <= 122);
        internal static bool KhongNgay(uint v) => v == 79 || v == 86;
        internal static bool CoOCoFile(uint v) => v >= 247;
        /// <summary>
        /// Size of the per-entry fixed block, matching how far Doc advances pos: 0, 12, 20 or 16
        /// bytes.
        /// </summary>
        internal static int CoKhoiSo(uint v) => KhongNgay(v) ? 0 : LaDoiDau(v) ? 12 : KhuonMa8(v) ? 20 : 16;
        internal static bool BietPhienBan(uint v) =>
            KhongNgay(v) || LaDoiDau(v) || v is 131 or 132 or 243 or 247 or 250 or 256 or 264 or 268 or 269 or 270 or 285 or 288 or 289 or 290 or 292 or 303 or 383 or 397 or 440 or 478 or 503 or 597 or 804 or 834 or 839 or 855 or 859;

        /// <summary>
        /// Strict read: the data block must hold at least one copy per entry, then the header
        /// fields and CRC array must check out.
        /// </summary>
        internal static BanGhiVersionOls? Doc(byte[] d, out string lyDo)
        {
            var bg = DocBanGhi(d, out lyDo);
            return bg != null && Pt(d, bg, out lyDo) ? bg : null;
        }

        /// <summary>
        /// Runs the same header search, but returns the copy size only when the block splits evenly
        /// into fewer copies than the entry count, the case the strict check rejects; null for the
        /// 20-byte layout.
        /// </summary>
        internal static int? CoAnhKhiThieuAnh(byte[] d)
        {
            if (d is null || d.Length < 28) return null;
            uint v = BitConverter.ToUInt32(d, 16);
            if (!BietPhienBan(v) || KhuonMa8(v)) return null;

            int from = d.AsSpan().IndexOf(DauKhoiDuLieu);
            if (from < 0) return null;

            var sig = BitConverter.GetBytes((uint)from);
            // Bytes after the four-byte marker up to the end of the array.
            long du = d.LongLength - (from + 4);
            for (int p = d.AsSpan(0, from).IndexOf(sig); p >= 0 && p + 20 <= from; ) {
                uint c = Doc32(d, p + 12), anh = Doc32(d, p + 4);
                // Example: c=4, anh=0x10000 and du=0x20000 give two copies, fewer than four, so
                // 0x10000 is returned.
                if (Doc32(d, p + 8) == HangBanGhi && p >= 4 && c >= 2 && c <= 4096 && Doc32(d, p - 4) < c
                    && anh > 0 && du % anh == 0 && du / anh >= 1 && du / anh < c) {
                    return (int)anh;
                }
                // Resume one byte after the rejected candidate, still bounded by the marker.
                int j = d.AsSpan(p + 1, from - p - 1).IndexOf(sig);
                p = j < 0 ? -1 : p + 1 + j;
            }
            return null;
        }

        /// <summary>
        /// Relaxed read: the copy size only needs to be nonzero and fit in an int, so a shortened
        /// data block still parses.
        /// </summary>
        internal static BanGhiVersionOls? DocChoCuu(byte[] d, out string lyDo)
        {
            var bg = DocBanGhi(d, out lyDo, khoiCat: true);
            return bg != null && Pt(d, bg, out lyDo) ? bg : null;
        }

        /// <summary>
        /// Tries each occurrence of the marker offset before the marker, in file order, and keeps
        /// the first candidate Doc accepts; otherwise lyDo carries the reason from the last one
        /// rejected.
        /// </summary>
        internal static BanGhiVersionOls? DocBanGhi(byte[] d, out string lyDo, bool khoiCat = false)
        {
            lyDo = null;
            if (d is null || d.Length < 28) { lyDo = "File quá ngắn, không thể có bảng Version."; return null; }
            uint v = BitConverter.ToUInt32(d, 16);
            if (!BietPhienBan(v)) { lyDo = "Phiên bản Version " + v + " không được hỗ trợ."; return null; }

            int from = d.AsSpan().IndexOf(DauKhoiDuLieu);
            if (from < 0) { lyDo = "Không thấy dấu khối dữ liệu bảng Version (33 88 72 98)."; return null; }

            BanGhiVersionOls? bg = null;
            string thieu = "Không tìm thấy bản ghi Version hợp lệ.";
            var sig = BitConverter.GetBytes((uint)from);
            // p + 20 <= from keeps every header word a candidate reads before the marker.
            for (int p = d.AsSpan(0, from).IndexOf(sig); p >= 0 && p + 20 <= from; ) {
                bg = Doc(d, v, p, from, khoiCat, out string doan);
                if (bg != null) break;
                thieu = doan;
                int j = d.AsSpan(p + 1, from - p - 1).IndexOf(sig);
                p = j < 0 ? -1 : p + 1 + j;
            }
            if (bg == null) { lyDo = "Không giải được bảng Version. " + thieu; return null; }
            return bg;
        }

        /// <summary>
        /// Validates and decodes one candidate header at p, with thu as the marker offset; failures
        /// return null with the reason in doan instead of throwing.
        /// </summary>
        private static BanGhiVersionOls? Doc(byte[] a, uint v, int p, int thu, bool cho, out string doan)
        {
            doan = null!;
            bool khuon = KhuonMa8(v);
            if (!khuon && Doc32(a, p + 8) != HangBanGhi) { doan = "Bản ghi ở 0x" + p.ToString("X") + ": pnt 8 byte trước phiên bản không phải 0x42120159."; return null; }
            // Entry count sits at p+12, or at p+16 in the 20-byte layout.
            int sle = khuon ? p + 16 : p + 12;
            const int skAt = 4;
            uint dem = Doc32(a, sle), anh = Doc32(a, p + 4);
            long du = a.LongLength - (thu + skAt);
            // The count must be 1..4096, and the word at p-4 must be below it.
            if (p < 4 || dem == 0 || dem > 4096 || Doc32(a, p - 4) >= dem) { doan = "Bản ghi ở 0x" + p.ToString("X") + ": số mục " + dem + " không hợp lệ hoặc con trỏ bản ghi trước " + Doc32(a, p - 4) + " không khớp."; return null; }
            // Strict mode allows anh 0 only for an empty block; otherwise the block must split
            // evenly into at least dem copies, e.g. du=0x30000, anh=0x10000 and dem=2 pass with
            // three copies.
            if (cho ? anh == 0 || anh > int.MaxValue
                    : anh == 0 ? du != 0 : du % anh != 0 || du / anh < dem) { doan = "Bản ghi ở 0x" + p.ToString("X") + ": khối dài " + du + " byte, số mục " + dem + " với kích thước bản sao " + anh + " byte không khớp."; return null; }

            var bg = new BanGhiVersionOls { PhienBan = v, ViTriTruoc = p - 4, ViTri = p, ViTriSo = sle, CoAnh = (int)anh, KhoiDuLieu = thu + skAt };
            var theCu = v <= 397;
            int pos = sle + skAt;
            try {
                for (int i = 0; i < dem; i++) {
                    var m = new MucVersionOls { BatDau = pos };
                    m.Ten = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                    m.ChuThich = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                    // The two strings are followed by a fixed block unless the version has none.
                    m.ViTriKhoiSo = KhongNgay(v) ? -1 : pos;
                    if (!KhongNgay(v)) {
                        if (!khuon) {
                            if (Doc32(a, pos) != DauMuc) throw new FormatException("Mục " + i + " không có dấu khối Version tại 0x" + pos.ToString("X"));
                            m.TaoLuc = Doc32(a, pos + 4);
                            m.SuaLuc = Doc32(a, pos + 8);
                            pos += LaDoiDau(v) ? 12 : 16;
                        } else {
                            m.TaoLuc = Doc32(a, pos + 8);
                            m.SuaLuc = Doc32(a, pos + 12);
                            pos += 20;
                        }
                    }
                    // The checksum string is followed by four bytes that are skipped.
                    if (v >= 397) {
                        m.ViTriChecksum = pos;
                        m.Checksum = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        pos += 4;
                    }
                    if (v >= 478) {
                        m.Cvn = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        // Two strings are read only to advance pos, then one byte is skipped.
                        OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        pos += 1;
                        m.CongSuat = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        m.MoMen = OlsDanhSachMap.Chuoi(a, ref pos, theCu);
                        // In the 20-byte layout two more values sit at fixed distances past the
                        // MoMen string, inside the DuoiCoDinh skip.
                        if (khuon) {
                            m.TrangThai = Doc32(a, pos + 36);
                            m.Gia = pos + 53 <= a.Length ? BitConverter.ToInt32(a, pos + 49) : -1;
                        }
                        pos += DuoiCoDinh(v);
                    }
                    // An entry running past the marker offset drops the candidate through the
                    // catch below.
                    if (pos > thu) throw new FormatException("Mục " + i + " vượt quá khối dữ liệu.");
                    m.KetThuc = pos;
                    bg.Muc.Add(m);
                }
            }
            catch (Exception ex) { doan = "Bản ghi ở 0x" + p.ToString("X") + ": " + ex.Message; return null; }

            // The end of the entries is confirmed by the map list marker, or in the 20-byte layout
            // by fixed byte checks that must fit before the data marker; a tail shorter than four
            // bytes fails SequenceEqual.
            if (!khuon) {
                var chuSau = a.AsSpan(pos, Math.Min(4, a.Length - pos));
                if (!chuSau.SequenceEqual(DauDanhSachMap)) { doan = "Sau mục cuối (0x" + pos.ToString("X") + ") không có dấu danh sách bản đồ (77 33 88 11)."; return null; }
            } else if (pos + 18 > thu || a[pos + 8] != 0 || a[pos + 13] > 1 || Doc32(a, pos + 14) != 0xFFFFFFFF) { doan = "Sau mục cuối (0x" + pos.ToString("X") + ") không có đủ cục ProCded/X trước khối dữ liệu."; return null; }
            bg.KetThuc = pos;
            return bg;
        }

        /// <summary>
        /// Walks 26 header fields: 16 and 17 are fixed four-byte values and the rest are strings.
        /// It then needs a CRC count equal to the entry count, with the array ending before
        /// ViTriTruoc.
        /// </summary>
        private static bool Pt(byte[] a, BanGhiVersionOls bg, out string? lyDo)
        {
            lyDo = null;
            bool cu = bg.CoByte0;
            // Versions 247 and up have four more bytes before the first field.
            int p = CoOCoFile(bg.PhienBan) ? 24 : 20;
            try {
                for (int i = 0; i < 26; i++) {
                    if (i is 16 or 17) { p += 4; continue; }
                    int start = p;
                    string gt = OlsDanhSachMap.Chuoi(a, ref p, cu);
                    if (i == 21) { bg.O21BatDau = start; bg.O21KetThuc = p; bg.O21 = gt; }
                }
            }
            catch (Exception ex) { lyDo = "O21 không hợp lệ: " + ex.Message; return false; }
            uint n = Doc32(a, p);
            // Example: 3 entries with p=0x300 need p+8+12=0x314 not past ViTriTruoc.
            if (n != (uint)bg.Muc.Count || p + 8 + 4L * n > bg.ViTriTruoc) { lyDo = "Offset 0x" + p.ToString("X") + ": số lượng CRC " + n + " không khớp số mục " + bg.Muc.Count + " hoặc bị lẫn sang bản ghi trước."; return false; }
            bg.ViTriCrc = p;
            bg.Crc = new uint[n];
            for (int i = 0; i < n; i++) bg.Crc[i] = Doc32(a, p + 4 + 4 * i);
            return true;
        }

        private static readonly uint[] BangCrc = TaoBang();
        private static uint[] TaoBang()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint c = i;
                // Builds the reflected CRC-32 table for polynomial 0xEDB88320, once per process.
                for (int k = 0; k < 8; k++) c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>
        /// Table-driven CRC-32 over dai bytes from tu; without the usual final XOR, the result is
        /// the bitwise complement of the standard CRC-32.
        /// </summary>
        internal static uint Crc(byte[] d, int tu, int dai)
        {
            uint c = 0xFFFFFFFF;
            int cuoi = tu + dai;
            for (int i = tu; i < cuoi; i++) c = BangCrc[(c ^ d[i]) & 0xFF] ^ (c >> 8);
            return c;  // không đảo bit
        }

        /// <summary>
        /// Plain byte sum kept to 16 bits, so FF FF 02 gives 0x200.
        /// </summary>
        internal static uint Tong8(byte[] d, int tu, int dai)
        {
            uint s = 0;
            int cuoi = tu + dai;
            for (int i = tu; i < cuoi; i++) s += d[i];
            return s & 0xFFFF;
        }

        /// <summary>
        /// Out-of-range reads give 0 instead of throwing, so header checks near the array edges
        /// simply fail.
        /// </summary>
        private static uint Doc32(byte[] a, int p) => p < 0 || p + 4 > a.Length ? 0u : BitConverter.ToUInt32(a, p);

        /// <summary>
        /// Summary string: the entry count minus one, followed for most versions by the names in
        /// parentheses; version 290 with entries A and B gives "1 (A + B)".
        /// </summary>
        internal static string TomTat(uint v, IReadOnlyList<MucVersionOls> muc)
        {
            if (v <= 131 || v == 243 || v == 247)
                return (muc.Count - 1).ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append(muc.Count - 1).Append(" (");
            for (int i = 0; i < muc.Count; i++) {
                var m = muc[i];
                if (i > 0) sb.Append(v is 397 or 597 or 855 or 859 ? " | " : " + ");
                sb.Append(m.Ten);
                // 397 adds a checksum that is neither empty nor 0000; 597 adds it from the second
                // entry on; 855 and 859 add it (blank on the first entry) and Gia when it is not
                // -1.
                if (v == 397 && m.Checksum.Length > 0 && m.Checksum != "0000")
                    sb.Append(" (").Append(m.Checksum);
                else if (v == 597 && i > 0)
                    sb.Append(" (").Append(m.Checksum);
                else if (v is 855 or 859)
                    sb.Append(" (").Append(i == 0 ? "" : m.Checksum).Append(" (").Append(m.Gia >= 0 ? m.Gia.ToString() : "");
            }
            return sb.Append(')').ToString();
        }
    }

    /// <summary>
    /// Nullable values sharing names with several MucVersionOls fields; null marks a value that was
    /// not set.
    /// </summary>
    internal sealed class ThongTinVersion
    {
        public string? Ten, MoTa, Cvn, CongSuat, MoMen;
        public uint? TrangThai; public int? Gia;
    }
}
