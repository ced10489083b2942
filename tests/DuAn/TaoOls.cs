/*
 * Builds a small .ols project in memory, byte by byte, so tests can write it to disk and open it.
 * Mau fills the version list, map records and folders. Map and Truc encode single records, Cay
 * encodes the folder tree, and Dung lays everything out in file order. PhienBan is shared state
 * that decides which optional fields each encoder writes, so it must be set before records are
 * built. Dung patches two values once the size is known: the data-block offset into its
 * placeholder and the total length at offset 20.
 */
using System.Text;
using SolbeVel.Map;

namespace MiroviaTune.Tests.DuAn;

/// <summary>
/// Dựng một tệp .ols nhỏ theo khuôn mà mã đọc ghi lại (OlsBanGhiVersion, OlsDanhSachMap,
/// OlsEprom): đầu tệp, các ô đầu, bảng Version, danh sách map, cây thư mục, eprom, khối dữ liệu.
/// </summary>
sealed class TaoOls
{
    public uint PhienBan = 503;
    public int CoAnh = 256;
    public List<(string Ten, string ChuThich, byte[] Anh)> Version = new();
    public List<byte[]> BanGhi = new();
    public List<(int ChiSo, int Cha, string Ten)> ThuMuc = new();
    public string[] Header = Enumerable.Range(0, 26).Select(i => i switch { 1 => "Audi", 2 => "A4", 12 => "SW123", 15 => "CAGA", _ => "" }).ToArray();
    public bool EpromHoan, EpromGhep;

    /// <summary>
    /// Versions up to 397 end each non-empty string with a NUL byte that the length prefix does not
    /// count.
    /// </summary>
    bool Nul => PhienBan <= 397;

    public byte[] Chuoi(string s)
    {
        // Code page 28591 is Latin-1, one byte per character. For example, "Audi" at version 303
        // is 4 length bytes holding 4, then 4 characters, then a zero byte: 9 bytes in all. An
        // empty string is always just its 4-byte zero length.
        var b = Encoding.GetEncoding(28591).GetBytes(s);
        var kq = new byte[4 + b.Length + (Nul && b.Length > 0 ? 1 : 0)];
        BitConverter.GetBytes(b.Length).CopyTo(kq, 0);
        b.CopyTo(kq, 4);
        return kq;
    }

    /// <summary>Một trục: tên, đơn vị, biến vào, khối số 56 byte, giá trị nhúng, nhãn.</summary>
    public byte[] Truc(string ten = "", uint nguon = 0, uint diaChi = 0, uint toChuc = 1, double heSo = 1, double doDoi = 0, byte[]? nhung = null, string bienVao = "")
    {
        var ms = new MemoryStream();
        // The input-variable string exists only from version 250; older layouts leave it out.
        ms.Viet(Chuoi(ten)); ms.Viet(Chuoi("")); if (PhienBan >= 250) ms.Viet(Chuoi(bienVao));
        var so = new byte[56];
        BitConverter.GetBytes(heSo).CopyTo(so, 0); BitConverter.GetBytes(doDoi).CopyTo(so, 8);
        BitConverter.GetBytes(nguon).CopyTo(so, 16); BitConverter.GetBytes(diaChi).CopyTo(so, 20);
        // The element-size field is derived from the organisation code with
        // OlsThuocTinhGhi.CoPhanTu rather than passed in.
        BitConverter.GetBytes(toChuc).CopyTo(so, 24); BitConverter.GetBytes((uint)SolbeVel.Map.OlsThuocTinhGhi.CoPhanTu(toChuc)).CopyTo(so, 28);
        BitConverter.GetBytes(10u).CopyTo(so, 32); BitConverter.GetBytes(-1).CopyTo(so, 52);
        ms.Viet(so);
        // Embedded values are length-prefixed; a null argument writes a zero length and no bytes,
        // and a final zero int ends the axis.
        nhung ??= Array.Empty<byte>();
        ms.Viet(BitConverter.GetBytes(nhung.Length)); ms.Viet(nhung);
        ms.Viet(BitConverter.GetBytes(0));
        return ms.ToArray();
    }

    /// <summary>Một bản ghi map theo khuôn của <see cref="OlsDanhSachMap"/>.</summary>
    public byte[] Map(uint kieu, string ten, uint toChuc, int cot, int hang, uint diaChi, bool coDau = false,
        double heSo = 1, double doDoi = 0, byte[]? x = null, byte[]? y = null, string id = "", uint thuMuc = 0, byte marker = 0)
    {
        var ms = new MemoryStream();
        var k = new byte[44];
        uint coO = (uint)SolbeVel.Map.OlsThuocTinhGhi.CoPhanTu(toChuc);
        BitConverter.GetBytes(kieu).CopyTo(k, 0); BitConverter.GetBytes(2u).CopyTo(k, 4);
        BitConverter.GetBytes(toChuc).CopyTo(k, 8); BitConverter.GetBytes(coO).CopyTo(k, 12);
        BitConverter.GetBytes(10u).CopyTo(k, 16); BitConverter.GetBytes(thuMuc).CopyTo(k, 20);
        BitConverter.GetBytes(diaChi).CopyTo(k, 28); k[36] = marker;
        ms.Viet(k);
        // The name is the second of these strings; the id string is present only from version 250.
        ms.Viet(Chuoi("")); ms.Viet(Chuoi(ten)); if (PhienBan >= 250) ms.Viet(Chuoi(id));
        ms.Viet(Chuoi("")); ms.Viet(Chuoi(""));
        var dau = new byte[32];
        dau[9] = (byte)(coDau ? 1 : 0);
        BitConverter.GetBytes(cot).CopyTo(dau, 12); BitConverter.GetBytes(hang).CopyTo(dau, 16); BitConverter.GetBytes(2).CopyTo(dau, 28);
        ms.Viet(dau);
        if (PhienBan >= 250) ms.Viet(new byte[20]);
        var so = new byte[56];
        BitConverter.GetBytes(heSo).CopyTo(so, 0); BitConverter.GetBytes(doDoi).CopyTo(so, 8);
        // Byte length of the cell data, with each dimension counted as at least 1. Organisation 9
        // packs one bit per cell, rounded up to whole bytes: Broken's 1×1 cell takes (1+7)/8 = 1
        // byte, so its end address is 0xB1. Other organisations multiply the cell count by the
        // element size.
        long co = toChuc == 9 ? ((long)Math.Max(1, cot) * Math.Max(1, hang) + 7) / 8 : (long)Math.Max(1, cot) * Math.Max(1, hang) * coO;
        BitConverter.GetBytes(diaChi).CopyTo(so, 16); BitConverter.GetBytes((uint)(diaChi + co)).CopyTo(so, 20);
        BitConverter.GetBytes((uint)CoAnh).CopyTo(so, 24);
        ms.Viet(so);
        ms.Viet(x ?? Truc()); ms.Viet(y ?? Truc());
        // Later versions append more fields: an int from 440, an 80-byte block from 303 with
        // doubles at the unaligned offsets 41 and 57, and a longer tail from 503.
        if (PhienBan >= 440) ms.Viet(BitConverter.GetBytes(0));
        if (PhienBan >= 303) { var e = new byte[80]; BitConverter.GetBytes(300.0).CopyTo(e, 41); BitConverter.GetBytes(1.0).CopyTo(e, 57); ms.Viet(e); }
        var duoi = new byte[PhienBan >= 503 ? 84 : 18];
        BitConverter.GetBytes(1u).CopyTo(duoi, 14);
        if (PhienBan >= 503) BitConverter.GetBytes(-1).CopyTo(duoi, 80);
        ms.Viet(duoi);
        return ms.ToArray();
    }

    /// <summary>Cây thư mục: số thư mục, rồi từng thư mục (chỉ số, cha, mã dựng sẵn, tên, ghi chú; chuỗi không NUL).</summary>
    public byte[] Cay()
    {
        var d = new MemoryStream();
        d.Viet(BitConverter.GetBytes(ThuMuc.Count));
        foreach (var (chiSo, cha, ten) in ThuMuc)
        {
            d.Viet(BitConverter.GetBytes(chiSo)); d.Viet(BitConverter.GetBytes(cha)); d.Viet(BitConverter.GetBytes(0));
            // PhienBan is raised to 999 for these two strings so Chuoi never adds the NUL,
            // whatever the project version, and is restored right after.
            var luu = PhienBan; PhienBan = 999; d.Viet(Chuoi(ten)); d.Viet(Chuoi("")); PhienBan = luu;
        }
        return d.ToArray();
    }

    public byte[] Dung()
    {
        var d = new MemoryStream();
        // Header: the int 11, the magic shared with .kp packs, a zero byte, the version, then four
        // bytes later overwritten with the file length.
        d.Viet(BitConverter.GetBytes(11)); d.Viet(Encoding.ASCII.GetBytes(KpPack.Magic)); d.WriteByte(0);
        d.Viet(BitConverter.GetBytes(PhienBan)); d.Viet(new byte[4]);
        var muc = Version.Select(v => new MucVersionOls { Ten = v.Ten }).ToList();
        for (int i = 0; i < 26; i++)
        {
            // Header slots 16 and 17 are plain uint values, not strings; slot 21 holds the version
            // summary built from the version names.
            if (i is 16 or 17) { d.Viet(BitConverter.GetBytes(i == 16 ? 150u : 110u)); continue; }
            d.Viet(Chuoi(i == 21 ? OlsBanGhiVersion.TomTat(PhienBan, muc) : Header[i]));
        }
        d.Viet(BitConverter.GetBytes(Version.Count));
        foreach (var v in Version) d.Viet(BitConverter.GetBytes(OlsBanGhiVersion.Crc(v.Anh, 0, v.Anh.Length)));
        // Each version gets a CRC over its whole image, but this 8-bit sum covers only the first
        // version's first CoAnh bytes. Dung therefore needs at least one version whose image is
        // that long.
        d.Viet(BitConverter.GetBytes(OlsBanGhiVersion.Tong8(Version[0].Anh, 0, CoAnh)));
        d.Viet(BitConverter.GetBytes(Version.Count - 1));
        // Placeholder for the data-block offset, patched at the end once that offset is known.
        int viTri = (int)d.Position;
        d.Viet(new byte[4]);
        d.Viet(BitConverter.GetBytes(CoAnh)); d.Viet(BitConverter.GetBytes(0x42007899u)); d.Viet(BitConverter.GetBytes(Version.Count));
        foreach (var v in Version)
        {
            d.Viet(Chuoi(v.Ten)); d.Viet(Chuoi(v.ChuThich));
            // The size of the per-version numeric block depends on PhienBan and may be zero; in
            // that case no marker or fixed values are written.
            var so = new byte[OlsBanGhiVersion.CoKhoiSo(PhienBan)];
            if (so.Length > 0) { BitConverter.GetBytes(OlsBanGhiVersion.DauMuc).CopyTo(so, 0); BitConverter.GetBytes(1700000000u).CopyTo(so, 4); BitConverter.GetBytes(1700000100u).CopyTo(so, 8); }
            d.Viet(so);
            if (PhienBan >= 397) { d.Viet(Chuoi("")); d.Viet(new byte[4]); }
            if (PhienBan >= 478) { d.Viet(Chuoi("")); d.Viet(Chuoi("")); d.Viet(Chuoi("")); d.WriteByte(0); d.Viet(Chuoi("")); d.Viet(Chuoi("")); d.Viet(new byte[OlsBanGhiVersion.DuoiCoDinh(PhienBan)]); }
        }
        // Map-list marker; the record count follows these four bytes directly, and the records are
        // written verbatim, so malformed ones pass through unchanged.
        d.Viet(new byte[] { 0x77, 0x33, 0x88, 0x11 });
        d.Viet(BitConverter.GetBytes(BanGhi.Count));
        foreach (var b in BanGhi) d.Viet(b);
        d.Viet(Cay());
        d.WriteByte((byte)(EpromHoan ? 1 : 0));
        for (int i = 0; i < 20; i++) d.Viet(BitConverter.GetBytes((ushort)i));
        // With EpromHoan, the first two entries of this 16-entry table are swapped to 1, 0;
        // otherwise it runs 0 through 15.
        for (int i = 0; i < 16; i++) d.Viet(BitConverter.GetBytes((ushort)(EpromHoan && i < 2 ? 1 - i : i)));
        d.Viet(new byte[40 + 32 + 4]);
        d.Viet(Chuoi("")); d.Viet(Chuoi(""));
        d.Viet(new byte[26]);
        d.Viet(new byte[] { 0x32, 0x42, 0x76, 0x89 });
        d.Viet(BitConverter.GetBytes(0)); d.Viet(BitConverter.GetBytes(-1)); d.Viet(BitConverter.GetBytes(0));
        d.Viet(BitConverter.GetBytes(EpromGhep ? 1 : 0)); d.Viet(new byte[12]);
        // Data block: a marker, then every version image back to back in list order. Its start is
        // the value the placeholder receives.
        int khoi = (int)d.Position;
        d.Viet(new byte[] { 0x33, 0x88, 0x72, 0x98 });
        foreach (var v in Version) d.Viet(v.Anh);
        var kq = d.ToArray();
        BitConverter.GetBytes((uint)khoi).CopyTo(kq, viTri);
        // The total file length goes to offset 20, after the data-block offset has been patched.
        BitConverter.GetBytes((uint)kq.Length).CopyTo(kq, 20);
        return kq;
    }

    /// <summary>Dự án thử: hai Version, ba map hợp lệ (16 bit cao-thấp có dấu với trục X 8 bit và trục Y nhúng; đường 8 bit;
    /// giá trị số thực thấp-cao), một bản ghi hỏng và cửa sổ hexdump.</summary>
    public static TaoOls Mau(uint phienBan = 503)
    {
        // The caller's version steers every record built below, since Truc and Map both read
        // PhienBan.
        var t = new TaoOls { PhienBan = phienBan };
        var anh = new byte[256];
        // Map "Tbl" at 0x40: 3 rows × 4 columns, 16-bit big-endian signed, factor 0.5.
        for (int i = 0; i < 12; i++) { short v = (short)(i * 10 - 20); anh[0x40 + 2 * i] = (byte)(v >> 8); anh[0x41 + 2 * i] = (byte)v; }
        // X axis at 0x10: 4 bytes 10, 20, 30, 40.
        for (int i = 0; i < 4; i++) anh[0x10 + i] = (byte)(10 * (i + 1));
        // Curve at 0x80: 4 bytes.
        for (int i = 0; i < 4; i++) anh[0x80 + i] = (byte)(5 + i);
        // Float at 0xA0: 2.5f little-endian.
        BitConverter.GetBytes(2.5f).CopyTo(anh, 0xA0);
        // The clone is taken before 0x40 changes, so Original keeps the computed high byte while
        // Stage 1 gets 0x7F.
        var goc = (byte[])anh.Clone();
        anh[0x40] = 0x7F;
        t.Version.Add(("Original", "", goc));
        t.Version.Add(("Stage 1", "tune", anh));
        // The Y axis carries six embedded bytes instead of pointing into the image; the X axis
        // reads four bytes from the image at 0x10 through source 1.
        var y = t.Truc("rpm", 0, 0, 2, 1, 0, new byte[] { 1, 0, 2, 0, 3, 0 });
        // Record order fixes the map indices that tests rely on: Tbl 0, Curve 1, Value 2.
        t.BanGhi.Add(t.Map(5, "Tbl", 3, 4, 3, 0x40, coDau: true, heSo: 0.5, x: t.Truc("load", 1, 0x10, 1), y: y, id: "TBL1", thuMuc: 1));
        t.BanGhi.Add(t.Map(4, "Curve", 1, 4, 1, 0x80, id: "CRV"));
        t.BanGhi.Add(t.Map(3, "Value", 6, 1, 1, 0xA0, id: "VAL"));
        t.BanGhi.Add(t.Map(9, "Broken", 1, 1, 1, 0xB0));
        t.BanGhi.Add(t.Map(1, "", 1, 16, 1, 0));
        // Folder 1 has parent -1, so it is a root; Tbl's thuMuc 1 places it there.
        t.ThuMuc.Add((1, -1, "Fuel"));
        return t;
    }
}
