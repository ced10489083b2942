/*
 * Reads a .kp project package by checking the 16-byte header, inflating the first ZIP entry into a
 * map-list stream, parsing map records, and looking for a trailing value block whose size equals
 * the summed map and axis byte counts. Every record except kind 1 is shifted by offset1 − offset2,
 * checked against the target image, compared with the value block and turned into a map with its
 * folder attached. Slice positions kept in GiaTri let ChepGiaTri later copy values into an image
 * of the same length. When the stream cannot be inflated and the caller allows it, a version-597
 * file with no ZIP entry and a matching extension is read directly through KpNguonDuAn, which
 * yields map definitions only.
 */
using CS = ada.alq;
using System.Text;
namespace SolbeVel.Map;

/// <summary>Đọc gói dự án OLS (.kp).</summary>
public static class KpPack
{
    internal const string Magic = "WinOLS File";
    /// <summary>
    /// Size cap of 256 MiB (268,435,456 bytes) on the inflated stream and on the blank image built
    /// when no image is passed.
    /// </summary>
    internal const long TranIntern = 256L << 20;
    /// <summary>
    /// Four-byte marker that must sit just before the value block; CoKhoi matches it.
    /// </summary>
    static ReadOnlySpan<byte> DauKhoi => [(byte)'3', 0x88, 0x72, 0x98];

    /// <summary>Kiểm tra đầu file có chữ ký "WinOLS File" tại offset 4.</summary>
    public static bool Looks(string path)
    {
        try
        {
            var d = new byte[16];
            using var f = File.OpenRead(path);
            // A file shorter than 16 bytes gives a short read and returns false; any I/O exception
            // also returns false.
            return f.Read(d, 0, 16) == 16 && DauHopLe(d);
        }
        catch { return false; }
    }
    /// <summary>
    /// Header layout: a uint32 at 0 equal to Magic's length (11), the ASCII text of Magic at 4..14,
    /// and a zero byte at 15.
    /// </summary>
    internal static bool DauHopLe(byte[] b) => b.Length >= 16
        && BitConverter.ToUInt32(b, 0) == Magic.Length
        && Encoding.ASCII.GetString(b, 4, Magic.Length) == Magic
        && b[15] == 0;

    /// <summary>
    /// Đọc danh sách map của gói .kp; địa chỉ được dời theo <c>offset1 − offset2</c>.
    /// Không đọc được thì trả <c>null</c> cùng <paramref name="lyDo"/>.
    /// </summary>
    public static KetQuaKpPack Doc(string path, byte[] anh, out string lyDo,
        long offset1 = 0, long offset2 = 0, bool caMapNgoai = false)
        => Doc(path, anh, out lyDo, offset1, offset2, caMapNgoai, false, out _);

    /// <summary>
    /// Như <see cref="Doc(string, byte[], out string, long, long, bool)"/>, nhưng khi luồng nén không đọc được
    /// thì thử đọc thẳng nguồn dự án OLS (phiên bản 597).
    /// </summary>
    internal static KetQuaKpPack DocChoNhap(string path, byte[] anh, out string lyDo,
        out KpNguonDuAn nguonDuAn)
        => Doc(path, anh, out lyDo, 0, 0, false, true, out nguonDuAn);

    static KetQuaKpPack Doc(string path, byte[] anh, out string lyDo,
        long offset1, long offset2, bool caMapNgoai, bool choNguonDuAn, out KpNguonDuAn? nguonDuAn)
    {
        lyDo = null; nguonDuAn = null;
        byte[] kp;
        try { kp = File.ReadAllBytes(path); } catch (Exception e) { lyDo = CS.wJ() + e.Message; return null; }
        // The version uint32 at offset 16 needs at least 20 bytes.
        if (!DauHopLe(kp) || kp.Length < 20) { lyDo = CS.wj(); return null; }
        var ver = BitConverter.ToUInt32(kp, 16);
        byte[] luong;
        try { luong = LayLuongIntern(kp); }
        catch (Exception nen)
        {
            // The fallback runs only when the caller asked for it, the version is 597, the
            // extension matches and the file holds no ZIP local header at all.
            if (choNguonDuAn && ver == 597
                && string.Equals(Path.GetExtension(path), CS.wK(), StringComparison.OrdinalIgnoreCase)
                && TimDauZip(kp) < 0)
            {
                nguonDuAn = KpNguonDuAn.Doc(kp);
                if (nguonDuAn != null)
                    return nguonDuAn.Ap(anh, offset1, offset2, caMapNgoai);
            }
            // The reason depends on whether the bytes parse as a version record; otherwise it
            // carries the inflate exception message.
            lyDo = OlsBanGhiVersion.DocBanGhi(kp, out _, false) != null ? CS.wL()
                : CS.wk() + nen.Message;
            return null;
        }
        var danhSach = OlsDanhSachMap.DocMapPack(luong, ver, out var lyLux);
        if (danhSach == null) { lyDo = CS.wl() + ver + CS.fm() + lyLux; return null; }
        // The folder tree is read from the bytes after the ZIP end record; CuoiZip gives -1 when
        // that record is absent.
        OlsDanhSachMap.DocCayMapPack(kp, CuoiZip(kp), ver, danhSach);
        // Kind-1 records are dropped for everything below; kind-2 records are kept but are neither
        // compared nor counted in coLuong.
        var pack = danhSach.BanGhi.FindAll(r => r.Kieu != 1);
        // CoAnh comes from the third address of the first record in the full list (kind 1
        // included); with no records it falls back to the given image length.
        var kq = new KetQuaKpPack { PhienBan = ver, SoBanGhi = danhSach.SoKhai, CoAnh = danhSach.BanGhi.Count > 0 ? (int)danhSach.BanGhi[0].DiaChi[2] : (anh?.Length ?? 0), Offset1 = offset1, Offset2 = offset2, SoMapPack = pack.Count, CoAnhDich = anh?.Length ?? 0, ThuMuc = danhSach.ThuMuc, LyDoThuMuc = danhSach.LyDoPhanSau };
        if (pack.Count > 0)
        {
            kq.TenMau = pack[0].Ten.Length > 0 ? pack[0].Ten : pack[0].Id;
            kq.DiaChiMau = pack[0].DiaChi[0];
        }
        long khoi = 0;
        int coLuong = 0;
        foreach (var r in pack)
        {
            // Expected block size. Example: a 16×8 map of 2-byte cells with data-bearing axes of
            // 16 and 8 elements at 2 bytes gives 256 + 32 + 16 = 304 bytes.
            khoi += SoByteMap(r) + SoByteTruc(r.X, r.Cot) + SoByteTruc(r.Y, r.Hang);
            if (r.Kieu != 2) coLuong++;
        }
        // The value block must be exactly khoi bytes at the end of the file, or KhoiGiaTri stays
        // null with a reason.
        kq.KhoiGiaTri = LayKhoiGiaTri(kp, khoi, out var lyKhoi);
        kq.LyDoKhongGiaTri = lyKhoi;
        bool coAnh = anh != null;
        // Without an image, a zero-filled image of CoAnh bytes is built; a negative size or one
        // above the cap is refused.
        if (!coAnh && (kq.CoAnh < 0 || kq.CoAnh > TranIntern)) { lyDo = LoiQuaTran(TranIntern); return null; }
        byte[] ganBase = anh ?? new byte[kq.CoAnh];
        long lechOffset = offset1 - offset2;
        long soByteGiong = 0, soByteSoSanh = 0;
        int xong = 0, viTri = 0;
        int viTriSoSanh = 0;
        foreach (var r in pack)
        {
            int nOwn = SoByteMap(r), nxWin = SoByteTruc(r.X, r.Cot), nyWin = SoByteTruc(r.Y, r.Hang);
            // nv is this map's slice start in the value block. Slices run map, X, Y in pack order,
            // which is the same order as the sum above, so positions line up.
            int nv = viTri; viTri += nOwn + nxWin + nyWin;
            long da = r.DiaChi[0] + lechOffset, dax = r.X.DiaChi + lechOffset, day = r.Y.DiaChi + lechOffset;
            // Only start addresses are checked here, not ends; an axis with no bytes in the block
            // always passes.
            bool okO = da >= 0 && da < ganBase.Length, okX = nxWin == 0 || (dax >= 0 && dax < ganBase.Length),
                okY = nyWin == 0 || (day >= 0 && day < ganBase.Length), trong = okO && okX && okY;
            bool cha = r.Kieu == 2;
            if (coAnh && trong && !cha) xong++;
            if (coAnh && kq.KhoiGiaTri != null)
            {
                // Kind-2 maps are not compared; each map starts comparing at its own slice.
                viTriSoSanh = nv;
                if (!cha && okO)
                {
                    // SoSanh advances viTriSoSanh itself. A map whose own address falls outside the
                    // image is not compared; the next map still starts at its own slice.
                    SoSanh(kq.KhoiGiaTri, ref viTriSoSanh, anh!, da, nOwn, ref soByteGiong, ref soByteSoSanh, true);
                    if (nxWin > 0 && okX) SoSanh(kq.KhoiGiaTri, ref viTriSoSanh, anh!, dax, nxWin, ref soByteGiong, ref soByteSoSanh, true);
                    if (nyWin > 0 && okY) SoSanh(kq.KhoiGiaTri, ref viTriSoSanh, anh!, day, nyWin, ref soByteGiong, ref soByteSoSanh, true);
                }
            }
            // Maps outside the image are counted and dropped unless caMapNgoai is set.
            if (coAnh && !trong)
            {
                kq.SoMapNgoai++;
                if (!caMapNgoai) continue;
            }
            // Addresses are written back into the record itself. Example: offset1 0x10000 and
            // offset2 0x8000 give a shift of 0x8000, so address 0x1000 becomes 0x9000.
            if (lechOffset != 0)
            {
                r.DiaChi[0] = (uint)da;
                r.DiaChi[1] = (uint)(r.DiaChi[1] + lechOffset);
                if (TrucCoDuLieu(r.X)) r.X.DiaChi = (uint)dax;
                if (TrucCoDuLieu(r.Y)) r.Y.DiaChi = (uint)day;
            }
            // Shift 0 is passed because the record addresses were already moved above.
            var map = Ols.TuBanGhi(r, ganBase, 0);
            kq.GanThuMuc(map, kq.ThuMuc.Find(t => t.ChiSo == map.ThuMuc));
            // The folder index is cleared once the folder object has been attached.
            map.ThuMuc = -1;
            kq.Maps.Add(map);
            // Example: nv 100, nOwn 256 and nxWin 32 give ViTriX 356 and ViTriY 388.
            if (kq.KhoiGiaTri != null) kq.GiaTri[map] = new DoanGiaTriKp { ViTri = nv, Dai = nOwn, DiaChi = da, ViTriX = nv + nOwn, DaiX = nxWin, DiaChiX = dax, ViTriY = nv + nOwn + nxWin, DaiY = nyWin, DiaChiY = day };
        }
        if (coAnh)
        {
            // Percentage of non-kind-2 maps that fit the image; it stays null when none fit.
            kq.TiLeTrong = xong == 0 ? null : 100.0 * xong / coLuong;
            kq.TiLeGiong = soByteSoSanh == 0 ? null : 100.0 * soByteGiong / soByteSoSanh;
            kq.TuKiem = TuKiemDinhNghia.Kiem(anh!, kq.Maps);
        }
        return kq;
    }

    /// <summary>Chép <paramref name="kq"/>.<c>KhoiGiaTri</c> vào <paramref name="anh"/> tại địa chỉ từng map;
    /// trả số byte đã đổi.</summary>
    internal static int ChepGiaTri(KetQuaKpPack kq, byte[] anh)
    {
        if (kq == null) throw new ArgumentNullException(CS.JT());
        if (anh == null) throw new ArgumentNullException(CS.Fm());
        if (kq.KhoiGiaTri == null)
            throw new InvalidOperationException(CS.wM() + (kq.LyDoKhongGiaTri == null ? CS.F() : CS.fm() + kq.LyDoKhongGiaTri) + CS.CS());
        // Stored addresses were checked against the image used at read time, so the target must
        // have the same length.
        if (kq.CoAnhDich != anh.Length)
            throw new InvalidOperationException(CS.wm() + kq.CoAnhDich.ToString(CS.ch()) + CS.wN() + anh.Length.ToString(CS.ch()) + CS.wn());
        int tong = 0;
        foreach (var map in kq.Maps)
        {
            // Maps with no slice entry, or whose own range runs past the image, are skipped; each
            // axis is checked separately.
            if (!kq.GiaTri.TryGetValue(map, out var vt) || !TrongAnh(vt.DiaChi, vt.Dai, anh.Length)) continue;
            tong += Chep(kq.KhoiGiaTri, vt.ViTri, anh, vt.DiaChi, vt.Dai);
            if (vt.DaiX > 0 && TrongAnh(vt.DiaChiX, vt.DaiX, anh.Length)) tong += Chep(kq.KhoiGiaTri, vt.ViTriX, anh, vt.DiaChiX, vt.DaiX);
            if (vt.DaiY > 0 && TrongAnh(vt.DiaChiY, vt.DaiY, anh.Length)) tong += Chep(kq.KhoiGiaTri, vt.ViTriY, anh, vt.DiaChiY, vt.DaiY);
        }
        return tong;
    }

    /// <summary>Giải nén (deflate) mục ZIP đầu tiên trong .kp; vượt <paramref name="tran"/> byte thì báo
    /// <c>InvalidDataException</c>.</summary>
    internal static byte[] LayLuongIntern(byte[] kp, long tran = TranIntern)
    {
        // 30 bytes is the fixed size of a ZIP local file header.
        if (kp == null || kp.Length < 30) throw new InvalidDataException(CS.wO());
        int t = TimDauZip(kp);
        if (t < 0) throw new InvalidDataException(CS.wo());
        if (t + 30 > kp.Length) throw new InvalidDataException(CS.wP());
        // Local header fields: flags at +6, compression method at +8, compressed size at +18.
        ushort co = BitConverter.ToUInt16(kp, t + 6), nen = BitConverter.ToUInt16(kp, t + 8);
        long alen = BitConverter.ToUInt32(kp, t + 18);
        // Data starts after the 30-byte header plus the file-name and extra-field lengths stored
        // at +26 and +28.
        long encrOff = t + 30 + BitConverter.ToUInt16(kp, t + 26) + BitConverter.ToUInt16(kp, t + 28), encrLen = alen;
        if (encrOff > kp.Length) throw new InvalidDataException(CS.wp());
        // Flag bit 3 means the sizes sit in a data descriptor after the data, which this reader
        // does not handle.
        if ((co & 0x0008) != 0) throw new InvalidDataException(CS.wQ());
        // Only method 8 (deflate) is accepted.
        if (nen != 8) throw new InvalidDataException(CS.wq() + nen + CS.wR());
        // A zero or overlong compressed size falls back to inflating up to the end of the file.
        if (encrLen <= 0 || encrOff + encrLen > kp.Length) encrLen = kp.Length - encrOff;
        // The declared uncompressed size at +22 is checked first; the loop below also enforces the
        // cap on the bytes actually produced.
        if (BitConverter.ToUInt32(kp, t + 22) > tran) throw new InvalidDataException(LoiQuaTran(tran));
        using var ms = new MemoryStream(kp, (int)encrOff, (int)encrLen, false);
        using var df = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
        using var o = new MemoryStream();
        var bien = new byte[81920]; int n;
        while ((n = df.Read(bien, 0, bien.Length)) > 0)
        {
            if (o.Length + n > tran) throw new InvalidDataException(LoiQuaTran(tran));
            o.Write(bien, 0, n);
        }
        return o.ToArray();
    }
    /// <summary>
    /// The message shows the cap in MiB, which is 256 for the default.
    /// </summary>
    static string LoiQuaTran(long t) => CS.wr() + (t / (1L << 20)) + CS.wS();

    /// <summary>Vị trí đầu mục ZIP (PK\x03\x04) trong .kp; -1 nếu không có.</summary>
    static int TimDauZip(byte[] kp)
        => kp.AsSpan().IndexOf<byte>([0x50, 0x4B, 3, 4]);

    /// <summary>
    /// Returns the offset just past the ZIP end-of-central-directory record, found from the first
    /// local header: 22 fixed bytes plus the comment length at +20. Example: a record at 5000 with
    /// no comment gives 5022.
    /// </summary>
    static int CuoiZip(byte[] kp)
    {
        var s = TimDauZip(kp);
        if (s < 0) return -1;
        var dt = kp.AsSpan(s).IndexOf<byte>([0x50, 0x4B, 5, 6]);
        if (dt < 0 || s + dt + 22 > kp.Length) return -1;
        return s + dt + 22 + BitConverter.ToUInt16(kp, s + dt + 20);
    }
    /// <summary>
    /// Zero dimensions count as 1, so every map takes at least CoO bytes.
    /// </summary>
    static int SoByteMap(BanGhiMapOls r) => Math.Max(1, r.Cot) * Math.Max(1, r.Hang) * (int)r.CoO;
    /// <summary>
    /// Only axes with Nguon 1 or 3 take bytes in the value block.
    /// </summary>
    static bool TrucCoDuLieu(TrucOlsGhi t) => t.Nguon == 1 || t.Nguon == 3;
    static int SoByteTruc(TrucOlsGhi t, int soPT) => TrucCoDuLieu(t) ? Math.Max(1, soPT) * (int)t.CoO : 0;
    static bool TrongAnh(long d, int dai, int maxLeng) => d >= 0 && d + dai <= maxLeng;

    /// <summary>
    /// So sánh <c>khoi[d, d+dai)</c> với <c>anh[de, de+dai)</c>, cộng số byte giống vào <paramref name="soByteGiong"/>
    /// và tổng vào <paramref name="soByteSoSanh"/>; <paramref name="d"/> tiến thêm <paramref name="dai"/>.
    /// </summary>
    static void SoSanh(byte[] khoi, ref int d, byte[] anh, long de, int dai, ref long soByteGiong, ref long soByteSoSanh, bool guiT)
    {
        // Comparison stops at the end of the block, but d still advances by the full dai so later
        // slices stay aligned.
        for (int z = 0; z < dai && guiT; z++)
        {
            long e = de + z;
            if (d + z >= khoi.Length) break;
            if (e >= anh.Length || khoi[d + z] == anh[e]) soByteGiong++;
            soByteSoSanh++;
        }
        d += dai;
    }

    /// <summary>Chép <c>khoi[o, o+dai)</c> vào <c>anh[d, d+dai)</c>; trả số byte đã đổi.</summary>
    static int Chep(byte[] khoi, int o, byte[] anh, long d, int dai)
    {
        int doi = 0;
        // Only bytes that actually differ are written and counted.
        for (int z = 0; z < dai; z++)
            if (anh[d + z] != khoi[o + z]) { anh[d + z] = khoi[o + z]; doi++; }
        return doi;
    }

    /// <summary>
    /// Lấy khối giá trị <paramref name="luong"/> byte ở cuối file; không tìm thấy thì trả <c>null</c>
    /// cùng <paramref name="lyDo"/>.
    /// </summary>
    static byte[] LayKhoiGiaTri(byte[] file, long luong, out string lyDo)
    {
        lyDo = null;
        // A marker just before the last 4 bytes with a zero length entry means the value block is
        // empty.
        if (CoKhoi(file, file.Length - 4, 0))
        {
            lyDo = CS.ws() + (luong > 0 ? CS.wT() + luong.ToString(CS.ch()) + CS.gc() : CS.F()) + CS.aq();
            return null;
        }
        // The marker must sit 4 bytes before a block of exactly luong bytes. Example: a
        // 10,000-byte file with luong 304 puts the marker at 9692 and the block at 9696..9999.
        if (luong > 0 && luong <= file.Length - 4 && CoKhoi(file, (int)(file.Length - 4 - luong), luong))
            return file.AsSpan((int)(file.Length - luong)).ToArray();
        lyDo = CS.wt() + luong.ToString(CS.ch()) + CS.wU();
        return null;
    }

    static bool CoKhoi(byte[] file, int da, long luong)
    {
        // da must be at least 8 so the 8-byte reference can lie before it.
        if (da < 8 || da + 4 > file.Length || !file.AsSpan(da, 4).SequenceEqual(DauKhoi)) return false;
        var kh = new byte[8];
        BitConverter.GetBytes((uint)da).CopyTo(kh, 0);
        BitConverter.GetBytes((uint)luong).CopyTo(kh, 4);
        // The bytes before the marker must contain its position and luong as two uint32s in
        // BitConverter byte order.
        return file.AsSpan(0, da).IndexOf(kh) >= 0;
    }

}

/// <summary>Nguồn dự án OLS (phiên bản 597) đọc thẳng từ .kp, chỉ có định nghĩa map.</summary>
internal sealed class KpNguonDuAn
{
    internal const string ChiDinhNghia = "This .kp contains an OLS project. Only map definitions can be imported.";
    private readonly DanhSachMapOls _danhSach;
    private readonly List<BanGhiMapOls> _maps;
    private readonly int _coAnh;

    internal KpNguonDuAn(DanhSachMapOls danhSach, int coAnh)
    {
        _danhSach = danhSach;
        // Kind-1 records are excluded, as in KpPack.
        _maps = danhSach.BanGhi.Where(r => r.Kieu != 1).ToList();
        _coAnh = coAnh;
    }

    /// <summary>
    /// Returns null unless the record parses, has version 597 and a positive image size, and the
    /// map list reads.
    /// </summary>
    internal static KpNguonDuAn? Doc(byte[] d)
    {
        var banGhi = OlsBanGhiVersion.DocBanGhi(d, out _, false);
        if (banGhi == null) return null;
        if (banGhi.PhienBan != 597) return null;
        if (banGhi.CoAnh <= 0) return null;
        var danhSach = OlsDanhSachMap.Doc(d, banGhi.CoAnh, out _);
        return danhSach == null ? null : new KpNguonDuAn(danhSach, banGhi.CoAnh);
    }

    internal KetQuaKpPack Ap(byte[] anh, long offset1, long offset2, bool caMapNgoai)
    {
        // Both offsets must fit in a uint32.
        if (offset1 < 0 || offset1 > 0xFFFFFFFF) throw new ArgumentOutOfRangeException(CS.wu());
        if (offset2 < 0 || offset2 > 0xFFFFFFFF) throw new ArgumentOutOfRangeException(CS.wV());
        long lech = offset1 - offset2;
        var kq = new KetQuaKpPack
        {
            PhienBan = 597,
            SoBanGhi = _danhSach.SoKhai,
            SoMapPack = _maps.Count,
            CoAnh = _coAnh,
            CoAnhDich = anh.Length,
            Offset1 = offset1,
            Offset2 = offset2,
            ThuMuc = _danhSach.ThuMuc,
            LyDoThuMuc = _danhSach.LyDoPhanSau,
            LyDoKhongGiaTri = CS.wv(),
        };
        if (_maps.Count > 0)
        {
            var r = _maps[0];
            kq.TenMau = r.Ten.Length > 0 ? r.Ten : r.Id;
            kq.DiaChiMau = r.DiaChi[0];
        }
        var tho = new Dictionary<int, OlsThuMuc>();
        foreach (var t in _danhSach.ThuMuc)
            tho.TryAdd(t.ChiSo, t);
        int xong = 0, coLuong = 0;
        foreach (var r in _maps)
        {
            int hien = Ols.CotHien(r), hang = Ols.HangHien(r);
            long da = r.DiaChi[0] + lech;
            // Layout 9 packs one bit per cell: 10×3 cells give (30 + 7) / 8 = 4 bytes; other
            // layouts use cells × CoO.
            long n = r.ToChuc == 9 ? ((long)hien * hang + 7) / 8 : (long)hien * hang * r.CoO;
            // Unlike KpPack.Doc, the whole byte range and both axis spans must fit the image.
            bool ok = n > 0 && da >= 0 && da + n <= anh.Length && TrucTrongAnh(r.X, hien, lech, anh.Length) && TrucTrongAnh(r.Y, hang, lech, anh.Length);
            if (r.Kieu != 2)
            {
                coLuong++;
                if (ok) xong++;
            }
            if (!ok)
            {
                kq.SoMapNgoai++;
                if (!caMapNgoai) continue;
            }
            // An address of 0 stays 0 instead of being shifted.
            long addr1 = r.DiaChi[1] == 0 ? 0 : r.DiaChi[1] + lech;
            // Even with caMapNgoai set, maps with no bytes or with addresses outside uint32 range
            // are dropped.
            if (n <= 0 || da < 0 || da + n > 0xFFFFFFFF || addr1 < 0 || addr1 > 0xFFFFFFFF) continue;
            // The shift is passed here because records in this path are not modified.
            var map = Ols.TuBanGhi(r, anh, lech);
            map.RecordAt = 0;
            // A map whose folder index has no entry gets null.
            kq.GanThuMuc(map, tho.GetValueOrDefault(map.ThuMuc));
            map.ThuMuc = -1;
            kq.Maps.Add(map);
        }
        // Unlike KpPack.Doc, the rate is 0 rather than null when no map fits.
        kq.TiLeTrong = coLuong == 0 ? null : 100.0 * xong / coLuong;
        return kq;
    }

    /// <summary>
    /// Axes with at most one element, or a Nguon outside 1, 2, 3 and 5, always pass. Otherwise the
    /// span is (b − 1)·(CoO + BoQua) + CoO; for example 16 elements of 2 bytes with BoQua 2 give
    /// 15·4 + 2 = 62 bytes.
    /// </summary>
    private static bool TrucTrongAnh(TrucOlsGhi a, int b, long c, int d)
    {
        if (b <= 1) return true;
        var ngo = a.Nguon == 1 || a.Nguon == 2 || a.Nguon == 3 || a.Nguon == 5;
        if (!ngo) return true;
        var da = a.DiaChi + c;
        var n = (b - 1) * (a.CoO + a.BoQua) + a.CoO;
        return da >= 0 && n > 0 && da + n <= d;
    }
}
