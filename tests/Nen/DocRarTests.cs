using System.Text;
using SolbeVel.DinhDang;
using SolbeVel.Services;
using Xunit;

namespace MiroviaTune.Tests.Nen;

/// <summary>Dựng tệp RAR nhỏ bằng tay: các mục lưu thẳng, CRC đầu khối đúng.</summary>
static class TaoRar
{
    public const string TenViet = "Bản đồ.bin";
    public static readonly byte[] DuLieu1 = Encoding.ASCII.GetBytes("first entry");
    public static readonly byte[] DuLieu2 = { 0x00, 0xFF, 0x10, 0x20, 0x7E, 0x81, 0x42 };

    /// <summary>
    /// RAR5 stores '/' in names and RAR4 stores '\\'. The reader returns them as stored.
    /// </summary>
    public static byte[] Mau(bool rar5, bool maHoa = false) => rar5
        ? Rar5(maHoa, ("map/a.txt", DuLieu1), (TenViet, DuLieu2))
        : Rar4(maHoa, ("map\\a.txt", DuLieu1), (TenViet, DuLieu2));

    static uint Crc(byte[] b) => Crc32.Tinh(b, 0, b.Length);
    static void U16(List<byte> o, int v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }
    /// <summary>
    /// Little-endian, low byte first.
    /// </summary>
    static void U32(List<byte> o, uint v) { for (int i = 0; i < 32; i += 8) o.Add((byte)(v >> i)); }

    // ---------- RAR4 ----------
    public static byte[] Rar4(bool maHoa, params (string Ten, byte[] DuLieu)[] muc)
    {
        // The 7-byte RAR4 signature, then a main header (type 0x73) with 6 zero bytes.
        var o = new List<byte> { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
        Khoi4(o, 0x73, 0, new byte[6]);
        foreach (var (ten, duLieu) in muc)
        {
            bool unicode = ten.Any(c => c >= 0x80);
            byte[] tenB = unicode ? TenUnicode4(ten) : Encoding.ASCII.GetBytes(ten);
            var b = new List<byte>();
            // Packed and unpacked sizes are equal because entries are stored.
            U32(b, (uint)duLieu.Length); U32(b, (uint)duLieu.Length);
            b.Add(2);                                      // host OS: Windows
            U32(b, Crc(duLieu)); U32(b, 0x5A21_6000);
            b.Add(29); b.Add(0x30);                        // version 2.9, stored
            U16(b, tenB.Length); U32(b, 0x20);
            b.AddRange(tenB);
            // 0x8000 means data follows the header, 0x200 marks a Unicode name and 0x04 marks an
            // encrypted entry.
            Khoi4(o, 0x74, 0x8000 | (unicode ? 0x200 : 0) | (maHoa ? 0x04 : 0), b.ToArray());
            o.AddRange(duLieu);
        }
        Khoi4(o, 0x7B, 0x4000, Array.Empty<byte>());
        return o.ToArray();
    }

    static void Khoi4(List<byte> o, int loai, int co, byte[] than)
    {
        var h = new List<byte> { (byte)loai };
        // The header size counts CRC (2), type (1), flags (2) and size (2), so it is 7 plus the
        // body.
        U16(h, co); U16(h, 7 + than.Length); h.AddRange(than);
        // The header CRC is the low 16 bits of CRC32 over everything after the CRC field.
        U16(o, (int)(Crc(h.ToArray()) & 0xFFFF));
        o.AddRange(h);
    }

    /// <summary>8-bit name with '_' for non-ASCII, a zero, then the encoded name using all four codes.</summary>
    static byte[] TenUnicode4(string ten)
    {
        // Unicode names hold the plain 8-bit name, a zero, this high byte, then 2-bit codes packed
        // four to a flag byte, with the first code in the top bits. TenViet gives codes 0,1,3,2
        // then 1,3.
        const int cao = 0x1E;
        var ma = new List<(int Ma, byte[] Byte)>();
        for (int i = 0; i < ten.Length;)
        {
            int chay = 0;
            while (i + chay < ten.Length && ten[i + chay] < 0x80) chay++;
            char c = ten[i];
            // A run of two or more ASCII characters is copied from the 8-bit name as code 3,
            // storing its length minus 2. A lone ASCII character falls through to code 0.
            if (chay >= 2) { ma.Add((3, new[] { (byte)(chay - 2) })); i += chay; continue; }
            // Code 0 is a low byte with high byte 0, code 1 a low byte with high byte cao, and
            // code 2 a full little-endian char.
            if (c < 0x100) ma.Add((0, new[] { (byte)c }));
            else if (c >> 8 == cao) ma.Add((1, new[] { (byte)c }));
            else ma.Add((2, new[] { (byte)c, (byte)(c >> 8) }));
            i++;
        }
        var o = ten.Select(c => c < 0x80 ? (byte)c : (byte)'_').ToList();
        o.Add(0); o.Add(cao);
        for (int k = 0; k < ma.Count; k += 4)
        {
            int co = 0;
            // A short last group is padded with code 0 in the flag byte, but no bytes are written
            // for the padding.
            for (int j = 0; j < 4; j++) co |= (k + j < ma.Count ? ma[k + j].Ma : 0) << (6 - 2 * j);
            o.Add((byte)co);
            for (int j = k; j < Math.Min(k + 4, ma.Count); j++) o.AddRange(ma[j].Byte);
        }
        return o.ToArray();
    }

    // ---------- RAR5 ----------
    public static byte[] Rar5(bool maHoa, params (string Ten, byte[] DuLieu)[] muc)
    {
        // The 8-byte RAR5 signature, followed by a main header (type 1) whose body is a single
        // zero.
        var o = new List<byte> { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 };
        Khoi5(o, 1, new byte[] { 0 }, null, 0);
        foreach (var (ten, duLieu) in muc)
        {
            var tenB = Encoding.UTF8.GetBytes(ten);
            var b = new List<byte>();
            Vint(b, 0x4); Vint(b, (ulong)duLieu.Length); Vint(b, 0x20);  // flags: CRC present
            U32(b, Crc(duLieu));
            Vint(b, 0); Vint(b, 1);                                     // stored, host Unix
            Vint(b, (ulong)tenB.Length); b.AddRange(tenB);
            // Encryption record: size, type 1, version 0, flags 0, then filler.
            byte[]? phu = maHoa ? new byte[] { 4, 1, 0, 0, 15 } : null;
            Khoi5(o, 2, b.ToArray(), phu, duLieu.Length);
            o.AddRange(duLieu);
        }
        Khoi5(o, 5, new byte[] { 0 }, null, 0);
        return o.ToArray();
    }

    static void Khoi5(List<byte> o, int loai, byte[] than, byte[]? phu, int duLieu)
    {
        var h = new List<byte>();
        Vint(h, (ulong)loai);
        // Bit 1 means an extra area follows and bit 2 means a data area follows. Their sizes come
        // in that order, before the body.
        Vint(h, (phu != null ? 1u : 0) | (duLieu > 0 ? 2u : 0));
        if (phu != null) Vint(h, (ulong)phu.Length);
        if (duLieu > 0) Vint(h, (ulong)duLieu);
        h.AddRange(than);
        if (phu != null) h.AddRange(phu);
        var co = new List<byte>();
        // The header-size vint leads, and the CRC32 covers the size and the header together.
        Vint(co, (ulong)h.Count);
        co.AddRange(h);
        var dau = co.ToArray();
        U32(o, Crc(dau));
        o.AddRange(dau);
    }

    static void Vint(List<byte> o, ulong v)
    {
        // 7 bits per byte, low bits first, with the high bit set while more follow. 300 becomes AC
        // 02.
        while (v >= 0x80) { o.Add((byte)(v | 0x80)); v >>= 7; }
        o.Add((byte)v);
    }
}

public class DocRarTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LietKeMuc(bool rar5)
    {
        var ds = DocRar.LietKe(TaoRar.Mau(rar5));

        Assert.Equal(2, ds.Count);
        Assert.Equal(rar5 ? "map/a.txt" : "map\\a.txt", ds[0].Ten);
        Assert.Equal(TaoRar.TenViet, ds[1].Ten);
        Assert.Equal(TaoRar.DuLieu1.Length, ds[0].CoGiaiNen);
        Assert.Equal(TaoRar.DuLieu2.Length, ds[1].CoNen);
        Assert.Equal(Crc32.Tinh(TaoRar.DuLieu2, 0, TaoRar.DuLieu2.Length), ds[1].Crc);
        Assert.All(ds, m =>
        {
            Assert.Equal(rar5, m.Rar5);
            // Both formats report stored entries as 0x30, even though the RAR5 header holds method
            // 0.
            Assert.Equal(0x30, m.PhuongPhap);
            Assert.False(m.LaThuMuc || m.MaHoa || m.NhieuPhan || m.Solid);
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GiaiMucThuHai(bool rar5)
    {
        var tep = TaoRar.Mau(rar5);
        Assert.Equal(TaoRar.DuLieu2, DocRar.Giai(tep, DocRar.LietKe(tep)[1]));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TuChoiTepHongHoacKhongDoc(bool rar5)
    {
        var tep = TaoRar.Mau(rar5);
        var ds = DocRar.LietKe(tep);

        // A changed name byte in the first file header breaks its header CRC.
        var hongDau = (byte[])tep.Clone();
        // ViTri is where the entry's data starts, so the byte before it is the last byte of the
        // name.
        hongDau[(int)ds[0].ViTri - 1] ^= 0x01;
        Assert.Throws<LoiDinhDang>(() => DocRar.LietKe(hongDau));

        // A changed data byte lists fine but fails the data CRC.
        var hongDuLieu = (byte[])tep.Clone();
        // The first data byte of the second entry.
        hongDuLieu[(int)ds[1].ViTri] ^= 0x01;
        Assert.Throws<LoiDinhDang>(() => DocRar.Giai(hongDuLieu, ds[1]));

        var maHoa = TaoRar.Mau(rar5, maHoa: true);
        var dsMaHoa = DocRar.LietKe(maHoa);
        Assert.True(dsMaHoa[1].MaHoa);
        // An encrypted entry is still listed with MaHoa set, but extracting it is refused.
        Assert.Throws<LoiDinhDang>(() => DocRar.Giai(maHoa, dsMaHoa[1]));

        // A ZIP local-header signature, not RAR.
        Assert.Throws<LoiDinhDang>(() => DocRar.LietKe(Encoding.ASCII.GetBytes("PK\x03\x04 not a rar archive")));
    }
}
