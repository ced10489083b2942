/*
 * Edits the entry list of a Version .ols file by splitting the bytes into a HoSo, changing it, and
 * rebuilding the whole file. Each editing method follows the same path. MoHoSo checks the file and
 * cuts every entry into raw field bytes with DocMuc. The operation then edits the index-aligned
 * lists Muc, Anh and Crc. Ghi writes the original header regions, a recomputed summary string, the
 * CRC table, the entries and the images in Anh order. Bytes of untouched fields are carried over
 * as read. From version 383, Ghi rejects any result whose length or block positions differ, unless
 * khoaBoCuc is false.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVel.Map
{
    /// <summary>
    ///     GHI file <c>.ols</c> (Data Map <b>Definitions (Version)</b>) — nhân đôi, xoá, đổi chỗ, tách và sửa thông tin
    ///     một mục nhập của Edit Version.
    /// </summary>
    /// <remarks>
    ///     Mọi byte không bị đụng tới giữ nguyên; từ phiên bản 383 bố cục file bị khoá (xem <see cref="KhoaBoCuc"/>).
    /// </remarks>
    internal static class OlsVersionGhi
    {
        // ---------------- Add ----------------

        internal static string TenBanSao(string ten) { int x = ten.LastIndexOf('\\'); return ten[..(x + 1)] + ada.alq.Wk() + ten[(x + 1)..]; }

        internal const string TienToBanSao = "Copy of  ";

        internal const string ChecksumMoi = "NOCS";

        /// <summary>Số giá trị trạng thái hợp lệ (phiên bản 855).</summary>
        internal const int SoTrangThai = 12;

        /// <summary>Thêm vào cuối một bản sao của mục <paramref name="k"/>.</summary>
        internal static byte[] NhanDoi(byte[] d, int k, DateTime luc, bool khoaBoCuc = true)
        {
            // Each public operation reparses the input, so calls can be chained by feeding one
            // result into the next.
            HoSo hs = MoHoSo(d);
            KiemChiSo(hs, k, ada.alq.iW());
            MucTho nguon = hs.Muc[k];
            // The copy's name comes from TenBanSao, which inserts text after the last backslash,
            // so a folder prefix in the name is kept. The comment bytes are reused from the source
            // unchanged.
            MucTho moi = TaoMuc(hs.Bg.PhienBan, TenBanSao(nguon.TenChu), nguon.ChuThich, hs.Bg.CoByte0);
            // Passing 0u writes a zero creation time; the modification time is the given moment.
            GhiThoiGian(moi, hs.Bg.PhienBan, 0u, GiayUnix(luc));
            if (hs.Bg.PhienBan >= 397)
                DatChecksum(moi, ada.alq.Wj(), hs.Bg.CoByte0);
            hs.Muc.Add(moi);
            // The new row points at the source image. Ghi copies that image again, so the file
            // grows by one image of CoAnh bytes.
            hs.Anh.Add(k);
            // The CRC is computed from the original bytes of image k, because Anh and Crc must
            // stay aligned with Muc.
            hs.Crc.Add(OlsBanGhiVersion.Crc(d, hs.Bg.AnhThu(k), hs.Bg.CoAnh));
            // The file always grows here, by a new entry, an image and a CRC word. With the layout
            // lock active for version 383 and later, Ghi therefore throws unless khoaBoCuc is
            // false.
            return Ghi(hs, khoaBoCuc);
        }

        /// <summary>Xoá mục <paramref name="k"/> (mục đầu tiên không xoá được).</summary>
        internal static byte[] Xoa(byte[] d, int k, bool khoaBoCuc = true)
        {
            HoSo hs = MoHoSo(d);
            KiemChiSo(hs, k, ada.alq.iW());
            // Entry 0 is refused. Ghi reads the Tong8 value from the first original image and
            // writes a count of entries minus one.
            if (k == 0)
                throw new InvalidOperationException(ada.alq.WL());
            // All three lists lose the same index to keep them aligned; the image of the deleted
            // row is simply not written.
            hs.Muc.RemoveAt(k);
            hs.Anh.RemoveAt(k);
            hs.Crc.RemoveAt(k);
            return Ghi(hs, khoaBoCuc);
        }

        /// <summary>Hoán đổi hai mục: phần dữ liệu, phần thông tin hoặc cả hai.</summary>
        internal static byte[] DoiCho(byte[] d, int a, int b, PhanDoiCho phan, DateTime luc, bool khoaBoCuc = true)
        {
            HoSo hs = MoHoSo(d);
            KiemChiSo(hs, a, ada.alq.Wl());
            KiemChiSo(hs, b, ada.alq.WM());
            if (a == b)
                throw new ArgumentException(ada.alq.Wm());
            // Hexdump swaps images with their CRCs, ThongTin swaps the entry fields, and TatCa
            // does both. Any other value leaves both flags false and throws.
            bool doiAnh = phan == PhanDoiCho.Hexdump || phan == PhanDoiCho.TatCa;
            bool doiMuc = phan == PhanDoiCho.ThongTin || phan == PhanDoiCho.TatCa;
            if (!doiAnh && !doiMuc)
                throw new ArgumentOutOfRangeException(ada.alq.WN());
            if (doiAnh)
                (hs.Anh[a], hs.Anh[b]) = (hs.Anh[b], hs.Anh[a]);
            if (doiMuc)
                (hs.Muc[a], hs.Muc[b]) = (hs.Muc[b], hs.Muc[a]);
            if (doiAnh)
                (hs.Crc[a], hs.Crc[b]) = (hs.Crc[b], hs.Crc[a]);
            if (doiAnh)
            {
                // After a data swap, CRCs of rows other than 0 are recomputed from the image now
                // at that row. Row 0 keeps the CRC value swapped into it.
                foreach (int r in new[] { a, b })
                    if (r != 0)
                        hs.Crc[r] = OlsBanGhiVersion.Crc(d, hs.Bg.AnhThu(hs.Anh[r]), hs.Bg.CoAnh);
            }
            // Both rows get a new modification time. From version 397 they also get a new checksum
            // string, whichever part was swapped.
            foreach (int s in new[] { a, b })
            {
                GhiThoiGian(hs.Muc[s], hs.Bg.PhienBan, null, GiayUnix(luc));
                if (hs.Bg.PhienBan >= 397)
                    DatChecksum(hs.Muc[s], ada.alq.Wj(), hs.Bg.CoByte0);
            }
            return Ghi(hs, khoaBoCuc);
        }

        /// <summary>Thêm vào cuối một mục mới lấy dữ liệu của mục <paramref name="k"/>, với tên và chú thích riêng.</summary>
        internal static byte[] TachTu(byte[] d, int k, string ten, string? chuThich, DateTime tao, DateTime sua, bool khoaBoCuc = true)
        {
            HoSo hs = MoHoSo(d);
            KiemChiSo(hs, k, ada.alq.iW());
            KiemTen(ten);
            // A null comment is checked and encoded through the empty-string fallback. Line breaks
            // and tabs are allowed here, unlike in the name.
            KiemChuoi(chuThich ?? ada.alq.F(), ada.alq.he(), true);
            MucTho moi = TaoMuc(hs.Bg.PhienBan, ten, MaChuoi(chuThich ?? ada.alq.F(), hs.Bg.CoByte0), hs.Bg.CoByte0);
            // Unlike NhanDoi, the caller chooses both the creation and the modification time.
            GhiThoiGian(moi, hs.Bg.PhienBan, GiayUnix(tao), GiayUnix(sua));
            if (hs.Bg.PhienBan >= 397)
                DatChecksum(moi, ada.alq.Wj(), hs.Bg.CoByte0);
            hs.Muc.Add(moi);
            hs.Anh.Add(k);
            hs.Crc.Add(OlsBanGhiVersion.Crc(d, hs.Bg.AnhThu(k), hs.Bg.CoAnh));
            return Ghi(hs, khoaBoCuc);
        }

        /// <summary>Sửa thông tin (tên, mô tả, cvn, công suất, mô men, trạng thái, giá) của mục <paramref name="k"/>.</summary>
        internal static byte[] SuaThongTin(byte[] d, int k, ThongTinVersion tt, DateTime luc, bool khoaBoCuc = true)
        {
            if (tt == null)
                throw new ArgumentNullException(ada.alq.FQ());
            HoSo hs = MoHoSo(d);
            KiemChiSo(hs, k, ada.alq.iW());
            uint phien = hs.Bg.PhienBan;
            bool nul = hs.Bg.CoByte0;
            MucTho m = hs.Muc[k];
            // Null properties of tt are left unchanged. A new name updates both the raw bytes and
            // TenChu, which Ghi feeds into the summary string.
            if (tt.Ten != null)
            {
                KiemTen(tt.Ten);
                m.Ten = MaChuoi(tt.Ten, nul);
                m.TenChu = tt.Ten;
            }
            if (tt.MoTa != null)
            {
                KiemChuoi(tt.MoTa, ada.alq.he(), true);
                m.ChuThich = MaChuoi(tt.MoTa, nul);
            }
            if (tt.Cvn != null || tt.CongSuat != null || tt.MoMen != null)
            {
                // These three fields exist only from version 503, where DocMuc and TaoMuc fill
                // Cvn, CongSuat and MoMen.
                if (phien < 503)
                    throw new InvalidOperationException(ada.alq.Wn() + phien + ada.alq.WO());
                if (tt.Cvn != null)
                {
                    KiemChuoi(tt.Cvn, ada.alq.Wo(), false);
                    m.Cvn = MaChuoi(tt.Cvn, nul);
                }
                if (tt.CongSuat != null)
                {
                    KiemChuoi(tt.CongSuat, ada.alq.WP(), false);
                    m.CongSuat = MaChuoi(tt.CongSuat, nul);
                }
                if (tt.MoMen != null)
                {
                    KiemChuoi(tt.MoMen, ada.alq.Wp(), false);
                    m.MoMen = MaChuoi(tt.MoMen, nul);
                }
            }
            if (tt.TrangThai.HasValue || tt.Gia.HasValue)
            {
                // Status and price are accepted only for version 855 exactly, because their fixed
                // offsets in CoDinh apply to that layout.
                if (phien != 855)
                    throw new InvalidOperationException(ada.alq.Wn() + phien + ada.alq.WQ());
                if (tt.TrangThai is uint trangThai)
                {
                    // Valid statuses are 0 to SoTrangThai − 1, that is 0 to 11; a status of 12
                    // throws.
                    if (trangThai >= SoTrangThai)
                        throw new ArgumentOutOfRangeException(ada.alq.FQ(), ada.alq.Wq() + trangThai + ada.alq.WR() + (SoTrangThai - 1) + ada.alq.CS());
                    // The status is a 4-byte value at offset 36 of the fixed tail.
                    BitConverter.GetBytes(trangThai).CopyTo(m.CoDinh!, 36);
                }
                if (tt.Gia is int gia)
                {
                    // -1 is the lowest accepted price; TaoMuc writes the same -1 at offset 49 for
                    // a new entry.
                    if (gia < -1)
                        throw new ArgumentOutOfRangeException(ada.alq.FQ(), ada.alq.Wr() + gia + ada.alq.WS());
                    BitConverter.GetBytes(gia).CopyTo(m.CoDinh!, 49);
                    // The price goes into both the raw tail and Gia, because Ghi builds the
                    // summary from Gia and not from the bytes.
                    m.Gia = gia;
                }
            }
            // Only the modification time changes; the null creation time keeps the stored one.
            GhiThoiGian(m, phien, null, GiayUnix(luc));
            return Ghi(hs, khoaBoCuc);
        }

        #region Cấu trúc mục

        /// <summary>Một mục nhập, giữ nguyên byte của từng trường.</summary>
        private sealed class MucTho
        {
            // Mục nhập nguyên văn

            public byte[] Ten = null!;
            /// <summary>
            /// Every byte array holds a complete encoded field, length prefix included, so GhiMuc
            /// writes it back as is.
            /// </summary>
            public byte[] ChuThich = null!;
            public byte[] KhoiSo = null!;

            /// <summary>
            /// These fields stay null for files older than 397 or 503. GhiMuc tests Checksum and
            /// Cvn for null to decide whether to write each group.
            /// </summary>
            public byte[]? Checksum, A;           // phiên bản 397
            public byte[]? Cvn, X1, X2, CongSuat, MoMen;    // phiên bản 503
            /// <summary>
            /// A single byte that sits between X2 and CongSuat in the file.
            /// </summary>
            public byte B;
            public byte[]? CoDinh;

            /// <summary>
            /// Text copies of the name, checksum and price, used only to rebuild the summary string
            /// in Ghi.
            /// </summary>
            public string TenChu = ada.alq.F();
            public string ChecksumChu = ada.alq.F();
            public int Gia = -1;
        }

        /// <summary>File đã tách thành từng mục để thao tác.</summary>
        private sealed class HoSo
        {
            public byte[] D = null!;       // file nguyên bản
            public BanGhiVersionOls Bg = null!;
            public List<MucTho> Muc = new();
            public List<uint> Crc = new();
            /// <summary>
            /// Crc[k] belongs to the image written at row k, not to original image k.
            /// </summary>
            public List<int> Anh = new();   // mục k lấy ảnh của mục gốc Anh[k]
        }

        private static HoSo MoHoSo(byte[] d)
        {
            if (d == null)
                throw new ArgumentNullException(ada.alq.Jo());
            BanGhiVersionOls? g = OlsBanGhiVersion.Doc(d, out string? loi);
            if (g == null)
                throw new InvalidOperationException(ada.alq.Ws() + loi + ada.alq.WT());
            if (!OlsBanGhiVersion.GhiDuoc(g.PhienBan))
                throw new InvalidOperationException(ada.alq.Wt() + g.PhienBan + ada.alq.WU());
            // A zero image size is refused here, before the division below uses it.
            if (g.CoAnh == 0)
                throw new InvalidOperationException(ada.alq.Wu());
            // The images must exactly fill the bytes from KhoiDuLieu to the end. For example, 3
            // entries of CoAnh 1000 need 3000 bytes after KhoiDuLieu.
            long soAnh = ((long)d.Length - g.KhoiDuLieu) / g.CoAnh;
            if (soAnh != g.SoMuc)
                throw new InvalidOperationException(ada.alq.jb() + soAnh + ada.alq.jC() + g.SoMuc + ada.alq.WV());

            // The stored summary must match one recomputed from the parsed entries; Ghi then
            // rebuilds it with the same TomTat.
            string o21 = OlsBanGhiVersion.TomTat(g.PhienBan, g.Muc);
            if (o21 != g.O21)
                throw new InvalidOperationException(ada.alq.Wv() + g.O21 + ada.alq.WW() + o21 + ada.alq.Ww());

            var hs = new HoSo { D = d, Bg = g };
            for (int k = 0; k < g.SoMuc; k++)
            {
                hs.Muc.Add(DocMuc(d, g.Muc[k], g.PhienBan));
                hs.Crc.Add(g.Crc[k]);
                // Each row starts out pointing at its own image.
                hs.Anh.Add(k);
            }
            return hs;
        }

        private static void KiemChiSo(HoSo h, int k, string ten)
        {
            if (k < 0 || k >= h.Muc.Count)
                throw new ArgumentOutOfRangeException(ten, ada.alq.iw() + h.Muc.Count + ada.alq.iX() + k + ada.alq.CS());
        }

        /// <summary>Tách một mục nhập (đúng thứ tự file), kiểm chỗ cắt = cuối mục.</summary>
        private static MucTho DocMuc(byte[] a, MucVersionOls v, uint phien)
        {
            // Strings are cut with the flag true up to version 397 and false after it. The flag is
            // handed on to OlsDanhSachMap.Chuoi.
            bool boKhac0 = phien <= 397;
            int b = v.BatDau;
            var m = new MucTho { TenChu = v.Ten, ChecksumChu = v.Checksum, Gia = v.Gia };
            m.Ten = CatChuoi(a, ref b, boKhac0);
            m.ChuThich = CatChuoi(a, ref b, boKhac0);
            // The field order here must match GhiMuc exactly, or rewritten entries would be
            // shifted.
            m.KhoiSo = CatByte(a, ref b, OlsBanGhiVersion.CoKhoiSo(phien));
            if (phien >= 397)
            { m.Checksum = CatChuoi(a, ref b, boKhac0); m.A = CatByte(a, ref b, 4); }
            if (phien >= 503)
            {
                m.Cvn = CatChuoi(a, ref b, boKhac0);
                m.X1 = CatChuoi(a, ref b, boKhac0);
                m.X2 = CatChuoi(a, ref b, boKhac0);
                m.B = a[b++];
                m.CongSuat = CatChuoi(a, ref b, boKhac0);
                m.MoMen = CatChuoi(a, ref b, boKhac0);
                m.CoDinh = CatByte(a, ref b, OlsBanGhiVersion.DuoiCoDinh(phien));
            }
            // Reading must land exactly on the entry's recorded end. Otherwise it throws with the
            // signed difference.
            if (b != v.KetThuc)
                throw new InvalidOperationException(ada.alq.WX() + v.Ten + ada.alq.Wx() + (b - v.KetThuc) + ada.alq.WY());
            return m;
        }

        /// <summary>Mục nhập mới với các trường trống; ở phiên bản 855, 8 byte đầu của khối số lấy ngẫu nhiên.</summary>
        private static MucTho TaoMuc(uint phien, string ten, byte[] chuThich, bool boKhac0)
        {
            var m = new MucTho
            {
                Ten = MaChuoi(ten, boKhac0),
                TenChu = ten,
                ChuThich = chuThich,
                KhoiSo = new byte[OlsBanGhiVersion.CoKhoiSo(phien)]
            };
            // Outside version 855, a non-empty number block gets a fixed 4-byte value at offset 0;
            // time fields then start at offset 4.
            if (phien == 855)
                RandomNumberGenerator.Fill(m.KhoiSo.AsSpan(0, 8));
            else if (m.KhoiSo.Length != 0)
                BitConverter.GetBytes((uint)2478608897).CopyTo(m.KhoiSo, 0);
            if (phien >= 397)
            {
                // New entries get empty encoded strings for every optional text field, so GhiMuc
                // still writes each one.
                m.Checksum = MaChuoi(ada.alq.F(), boKhac0);
                m.A = new byte[4];
            }
            if (phien >= 503)
            {
                m.Cvn = MaChuoi(ada.alq.F(), boKhac0);
                m.X1 = MaChuoi(ada.alq.F(), boKhac0);
                m.X2 = MaChuoi(ada.alq.F(), boKhac0);
                m.CongSuat = MaChuoi(ada.alq.F(), boKhac0);
                m.MoMen = MaChuoi(ada.alq.F(), boKhac0);
                m.CoDinh = new byte[OlsBanGhiVersion.DuoiCoDinh(phien)];
                if (phien == 855)
                    BitConverter.GetBytes(-1).CopyTo(m.CoDinh, 49);
            }
            return m;
        }

        /// <summary>Ghi thời điểm tạo (nếu có) và thời điểm sửa vào khối số của mục.</summary>
        private static void GhiThoiGian(MucTho m, uint phien, uint? tao, uint sua)
        {
            // Files whose number block is empty carry no time fields, so nothing is written.
            if (m.KhoiSo.Length == 0)
                return;
            // In version 855 the times follow the 8 random bytes. There the creation time is at
            // bytes 8–11 and the modification time at bytes 12–15.
            int viTri = phien == 855 ? 8 : 4;
            if (tao is uint t)
                BitConverter.GetBytes(t).CopyTo(m.KhoiSo, viTri);
            BitConverter.GetBytes(sua).CopyTo(m.KhoiSo, viTri + 4);
        }

        private static void DatChecksum(MucTho m, string checksum, bool nul)
        {
            m.Checksum = MaChuoi(checksum, nul);
            m.ChecksumChu = checksum;
        }

        #endregion

        #region Ghi lại

        /// <summary>Từ phiên bản 383, file ghi lại phải giữ nguyên kích thước và vị trí các khối.</summary>
        internal static bool KhoaBoCuc(uint phienBan) => phienBan >= 383;

        /// <summary>Lý do từ chối ghi khi bố cục bị khoá; <paramref name="lech"/> = kích thước file ghi ra − kích thước file gốc.</summary>
        internal static string LyDoKhoaBoCuc(uint phienBan, long? lech = default)
            => ada.alq.Wy() + phienBan + ada.alq.WZ()
               + (lech is long d
                   ? ada.alq.Wz() + (d != 0 ? (d > 0 ? ada.alq.wa() : ada.alq.wA()) + Math.Abs(d).ToString(ada.alq.ch()) + ada.alq.ON() : ada.alq.wB()) + ada.alq.aq()
                   : ada.alq.F())
               + ada.alq.wb();

        /// <summary>Dựng lại toàn bộ file từ hồ sơ; với bố cục bị khoá thì từ chối nếu kích thước hoặc vị trí khối đổi.</summary>
        private static byte[] Ghi(HoSo hs, bool boKhoaBoCuc)
        {
            // The rebuild copies the original in regions and writes new data only where entries,
            // counts, CRCs or the summary live.
            byte[] goc = hs.D;
            BanGhiVersionOls g = hs.Bg;
            bool boKhac0 = g.CoByte0;
            int soKetTiep = hs.Muc.Count;
            var moSanh = new List<MucVersionOls>(soKetTiep);
            foreach (MucTho v in hs.Muc)
                moSanh.Add(new MucVersionOls { Ten = v.TenChu, Checksum = v.ChecksumChu, Gia = v.Gia });
            string o21 = OlsBanGhiVersion.TomTat(g.PhienBan, moSanh);

            // The capacity is only an estimate: the original size, plus or minus the images added
            // or removed, plus slack.
            using var ra = new MemoryStream(goc.Length + (soKetTiep - g.SoMuc) * g.CoAnh + 4096);
            ra.Write(goc, 0, g.O21BatDau);
            ra.Write(MaChuoi(o21, boKhac0));
            ra.Write(goc, g.O21KetThuc, g.ViTriCrc - g.O21KetThuc);
            GhiUint32(ra, (uint)soKetTiep);
            foreach (uint crc in hs.Crc)
                GhiUint32(ra, crc);
            // This value is always computed from the first original image, whatever row order Anh
            // now holds.
            GhiUint32(ra, OlsBanGhiVersion.Tong8(goc, g.AnhThu(0), g.CoAnh));

            // The original 4-byte Tong8 field is skipped, since a new value was just written in
            // its place.
            int b = g.ViTriTong8Original + 4;
            ra.Write(goc, b, g.ViTriTruoc - b);
            // This field stores the entry count minus one; for 5 entries it writes 4.
            GhiUint32(ra, (uint)(soKetTiep - 1));

            // The first four bytes copied from g.ViTri are overwritten later with the position of
            // the image group.
            long viTriNhom = ra.Position;
            ra.Write(goc, g.ViTri, g.ViTriSo - g.ViTri);
            GhiUint32(ra, (uint)soKetTiep);
            foreach (MucTho v in hs.Muc)
                GhiMuc(ra, v);
            // Four bytes before the data block are copied verbatim; their position is recorded as
            // the image group start.
            int batDauAnh = g.KhoiDuLieu - 4;
            ra.Write(goc, g.KetThuc, batDauAnh - g.KetThuc);
            long viTriNhomAnh = ra.Position;
            ra.Write(goc, batDauAnh, 4);

            foreach (int anh in hs.Anh)
                ra.Write(goc, g.AnhThu(anh), g.CoAnh);

            // Comparing the positions catches edits that keep the total length but move a block,
            // such as a longer name with a shorter comment.
            if (boKhoaBoCuc && KhoaBoCuc(g.PhienBan) && (ra.Length != goc.Length || viTriNhom != g.ViTri || viTriNhomAnh != g.KhoiDuLieu - 4))
                throw new InvalidOperationException(LyDoKhoaBoCuc(g.PhienBan, ra.Length - goc.Length));

            byte[] kq = ra.ToArray();
            // Both the patched position and the file length are stored as 32-bit values.
            if (viTriNhomAnh > uint.MaxValue || kq.Length > uint.MaxValue)
                throw new InvalidOperationException(ada.alq.wC());
            BitConverter.GetBytes((uint)viTriNhomAnh).CopyTo(kq, (int)viTriNhom);
            // The length at offset 20 is updated only when the version has that field and the
            // original value there was non-zero.
            if (OlsBanGhiVersion.CoOCoFile(g.PhienBan) && BitConverter.ToUInt32(goc, 20) != 0)
                BitConverter.GetBytes((uint)kq.Length).CopyTo(kq, 20);
            return kq;
        }

        private static void GhiMuc(Stream ra, MucTho m)
        {
            ra.Write(m.Ten);
            ra.Write(m.ChuThich);
            ra.Write(m.KhoiSo);
            if (m.Checksum != null)
            { ra.Write(m.Checksum); ra.Write(m.A); }
            if (m.Cvn != null)
            {
                ra.Write(m.Cvn); ra.Write(m.X1); ra.Write(m.X2); ra.WriteByte(m.B);
                ra.Write(m.CongSuat); ra.Write(m.MoMen); ra.Write(m.CoDinh);
            }
        }

        #endregion

        #region Tiện ích
        #region Mã hoá chuỗi v1.2.0

        /// <summary>Chuỗi có độ dài: 4-byte <c>int</c> độ dài + byte Latin-1 + <c>\0</c> (nếu khác rỗng và <paramref name="nul"/>).</summary>
        internal static byte[] MaChuoi(string s, bool nul)
        {
            byte[] b = Encoding.Latin1.GetBytes(s);
            // The length prefix counts only the Latin-1 bytes. "AB" with nul makes 7 bytes: length
            // 2, 'A', 'B' and a zero, the zero coming from array initialisation. An empty string
            // gives 4 zero bytes and no terminator.
            var kq = new byte[4 + b.Length + (nul && b.Length != 0 ? 1 : 0)];
            BitConverter.GetBytes(b.Length).CopyTo(kq, 0);
            b.CopyTo(kq, 4);
            return kq;
        }

        #endregion

        private static void KiemTen(string a)
        {
            KiemChuoi(a, ada.alq.wc(), false);
            if (a.Trim().Length == 0)
                throw new ArgumentException(ada.alq.wD());
            // The checked string is the separator that KetQuaKpPack.ThuMucNhap puts between folder
            // parts, so names cannot create empty path parts.
            if (a.StartsWith(ada.alq.DA()) || a.EndsWith(ada.alq.DA()) || a.Contains(ada.alq.Da()))
                throw new ArgumentException(ada.alq.wd() + a + ada.alq.wE());
        }

        private static void KiemChuoi(string a, string ten, bool boXuongDong)
        {
            foreach (char x in a)
            {
                // Characters above 0xFF are refused because MaChuoi encodes in Latin-1, one byte
                // per character.
                if (x > 0xFF)
                    throw new ArgumentException(ten + ada.alq.we() + x + ada.alq.wF());
                // Control characters are always refused, except CR, LF and tab when boXuongDong is
                // true.
                if ((int)x < 0x20)
                    if (!boXuongDong || x != '\r' && x != '\n' && x != '\t')
                        throw new ArgumentException(ten + ada.alq.wf() + (int)x + ada.alq.jh());
            }
        }

        private static byte[] CatChuoi(byte[] a, ref int b, bool boKhac0)
        {
            int bd = b;
            OlsDanhSachMap.Chuoi(a, ref b, boKhac0);
            // The slice covers the whole encoded string that Chuoi stepped over, prefix included.
            return a.AsSpan(bd, b - bd).ToArray();
        }

        private static byte[] CatByte(byte[] a, ref int b, int c)
        {
            // AsSpan throws if c bytes are not left, so a truncated entry fails here.
            byte[] kq = a.AsSpan(b, c).ToArray(); b += c; return kq;
        }

        private static void GhiUint32(Stream a, uint b)
        { a.Write(BitConverter.GetBytes(b)); }

        private static uint GiayUnix(DateTime a)
        {
            // A DateTime of Unspecified kind is read as UTC, and Local values are converted. Times
            // before the Unix epoch or beyond the uint range throw.
            long s = new DateTimeOffset(a.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(a, DateTimeKind.Utc) : a).ToUnixTimeSeconds();
            if (s is < 0 or > uint.MaxValue)
                throw new ArgumentOutOfRangeException(ada.alq.wG());
            return (uint)s;
        }
        #endregion
    }
}
