using System.IO.Compression;
using System.Text;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DinhNghia;

/// <summary>Tệp compound (MS-CFB v3, sector 512) tối giản; luồng dưới 4096 byte nằm trong mini stream.</summary>
static class TaoCfb
{
    const int S = 512;
    /// <summary>
    /// Het is the end-of-chain marker; Trong marks a free FAT entry or an absent sibling, child or
    /// stream.
    /// </summary>
    const uint Het = 0xFFFFFFFE, Trong = 0xFFFFFFFF;

    /// <summary>Mục theo thứ tự: loại 1 = thư mục (storage), 2 = luồng.</summary>
    public static byte[] Dung(params (string Ten, int Loai, byte[] DuLieu)[] muc)
    {
        // Sector 0 always holds the single FAT, and its own FAT entry carries the FAT-sector
        // marker. fat[i] therefore describes sec[i], which sits at byte 512 * (i + 1) after the
        // header.
        var sec = new List<byte[]> { new byte[S] };                      // sector 0: FAT
        var fat = new List<uint> { 0xFFFFFFFD };
        int Cap(byte[] du)
        {
            // At least one sector is allocated even for empty data. Sectors are contiguous, so
            // 5000 bytes take 10 sectors chained dau, dau+1, … with Het last.
            int dau = fat.Count, n = Math.Max(1, (du.Length + S - 1) / S);
            for (int k = 0; k < n; k++)
            {
                var s = new byte[S];
                Array.Copy(du, k * S, s, 0, Math.Min(S, du.Length - k * S));
                sec.Add(s);
                fat.Add(k == n - 1 ? Het : (uint)(dau + k + 1));
            }
            return dau;
        }
        var mini = new MemoryStream();
        var miniFat = new List<uint>();
        var batDau = new uint[muc.Length];
        for (int i = 0; i < muc.Length; i++)
        {
            var du = muc[i].DuLieu;
            // Storages own no data. Streams of at least 4096 bytes (the cutoff written in the
            // header) go to normal sectors, and shorter ones go to 64-byte mini sectors.
            if (muc[i].Loai != 2) batDau[i] = Het;
            else if (du.Length >= 4096) batDau[i] = (uint)Cap(du);
            else
            {
                int dau = miniFat.Count, n = (du.Length + 63) / 64;
                for (int k = 0; k < n; k++) miniFat.Add(k == n - 1 ? Het : (uint)(dau + k + 1));
                mini.Write(du, 0, du.Length);
                // Padding to a whole mini sector keeps the next stream aligned. A 100-byte stream
                // takes 2 mini sectors plus 28 zero bytes.
                mini.Write(new byte[n * 64 - du.Length], 0, n * 64 - du.Length);
                batDau[i] = (uint)dau;
            }
        }
        // If no short stream exists, the root has no mini stream and the header declares no mini
        // FAT.
        uint goc = Het, miniFatDau = Het;
        if (miniFat.Count > 0)
        {
            // The mini stream and then the mini FAT are allocated before the directory, because
            // Cap appends sectors as it goes.
            goc = (uint)Cap(mini.ToArray());
            miniFatDau = (uint)Cap(miniFat.SelectMany(BitConverter.GetBytes).ToArray());
        }

        // Entry 0 is the root. At 128 bytes per entry, each sector holds 4 entries.
        var dir = new byte[128 * (muc.Length + 1)];
        void Muc(int i, string ten, int loai, uint con, uint phai, uint dau, long co)
        {
            int o = 128 * i;
            // The name plus NUL must fit the 64-byte field, so names are limited to 31 characters.
            // The stored length is in bytes and includes the NUL.
            var t = Encoding.Unicode.GetBytes(ten + "\0");
            t.CopyTo(dir, o);
            BitConverter.GetBytes((ushort)t.Length).CopyTo(dir, o + 64);
            // Type goes at 66 and the colour flag 1 (black) at 67. The tree is all black and
            // chained only through right siblings.
            dir[o + 66] = (byte)loai; dir[o + 67] = 1;
            BitConverter.GetBytes(Trong).CopyTo(dir, o + 68);
            BitConverter.GetBytes(phai).CopyTo(dir, o + 72);
            BitConverter.GetBytes(con).CopyTo(dir, o + 76);
            BitConverter.GetBytes(dau).CopyTo(dir, o + 116);
            BitConverter.GetBytes(co).CopyTo(dir, o + 120);
        }
        // The root's start and size describe the mini stream. Its only child is entry 1, and every
        // later entry hangs off its predecessor's right sibling, so all entries are siblings under
        // the root.
        Muc(0, "Root Entry", 5, muc.Length > 0 ? 1u : Trong, Trong, goc, mini.Length);
        for (int i = 0; i < muc.Length; i++)
            Muc(i + 1, muc[i].Ten, muc[i].Loai, Trong, i + 1 < muc.Length ? (uint)(i + 2) : Trong, batDau[i], muc[i].Loai == 2 ? muc[i].DuLieu.Length : 0);
        int dirDau = Cap(dir);

        // One FAT sector maps 128 sectors, which caps the whole file at 64 KiB.
        Assert.True(fat.Count <= S / 4);                                  // một sector FAT là đủ
        for (int i = 0; i < S / 4; i++) BitConverter.GetBytes(i < fat.Count ? fat[i] : Trong).CopyTo(sec[0], 4 * i);
        var h = new byte[S];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(h, 0);
        void U(int o, uint v, int n = 4) => BitConverter.GetBytes(v).Take(n).ToArray().CopyTo(h, o);
        // Minor version 0x3E, major 3, byte order 0xFFFE, sector shift 9 (512) and mini sector
        // shift 6 (64).
        U(24, 0x3E, 2); U(26, 3, 2); U(28, 0xFFFE, 2); U(30, 9, 2); U(32, 6, 2);
        // Exactly one mini FAT sector is declared, so at most 128 mini sectors (8 KiB of short
        // streams) are supported.
        U(44, 1); U(48, (uint)dirDau); U(56, 4096); U(60, miniFatDau); U(64, miniFat.Count > 0 ? 1u : 0); U(68, Het);
        // Only the first header DIFAT slot is used, and it points at the FAT in sector 0.
        for (int i = 0; i < 109; i++) U(76 + 4 * i, i == 0 ? 0 : Trong);
        return h.Concat(sec.SelectMany(x => x)).ToArray();
    }
}

public class MetTests
{
    /// <summary>Luồng đo: chuỗi UTF-16 có tiền tố độ dài u32, rồi dãy float32.</summary>
    static byte[] LuongDo(string[] chuoi, float[] so)
    {
        var b = new List<byte>();
        foreach (var c in chuoi)
        {
            // The length prefix counts bytes including the UTF-16 NUL, so "Boost" gives 12.
            var t = Encoding.Unicode.GetBytes(c + "\0");
            b.AddRange(BitConverter.GetBytes(t.Length));
            b.AddRange(t);
        }
        // No count precedes the floats; they run to the end of the stream, here 16 bytes.
        foreach (var x in so) b.AddRange(BitConverter.GetBytes(x));
        return b.ToArray();
    }

    // .met = CFB chứa một CFB nén deflate; mỗi luồng trong thành một mục đo với chuỗi và dãy số.
    [Fact]
    public void Met_DocMucDo()
    {
        using var tam = new ThuMucTam();
        var trong = TaoCfb.Dung(("Run 1", 1, Array.Empty<byte>()),
                                ("m0", 2, LuongDo(new[] { "Boost", "Boost pressure" }, new[] { 1.5f, 2.5f, 3.25f, 4f })));
        using var nen = new MemoryStream();
        // leaveOpen keeps nen usable, and disposing the deflater flushes the final block before
        // ToArray.
        using (var d = new DeflateStream(nen, CompressionMode.Compress, true)) d.Write(trong, 0, trong.Length);
        // The compressed inner file is the only stream. The b.met case shows that a stream under
        // another name is refused.
        var ngoai = TaoCfb.Dung((ada.alq.acH(), 2, nen.ToArray()));
        File.WriteAllBytes(tam["a.met"], ngoai);

        Assert.True(Met.Looks(tam["a.met"]));
        var kq = Met.Load(tam["a.met"]);
        // Outer and Inner are byte lengths of the file on disk and of the decompressed inner file.
        Assert.Equal((ngoai.Length, trong.Length), (kq.Outer, kq.Inner));
        var m = Assert.Single(kq.Items);
        Assert.Equal(("Run 1", "Boost", "Boost pressure"), (m.Folder, m.Name, m.Display));
        // These floats are exact in binary, so comparing them as doubles is exact.
        Assert.Equal(new[] { 1.5, 2.5, 3.25, 4 }, Assert.Single(m.Arrays));

        // Không có luồng đo nén: từ chối; tệp không phải CFB: không nhận.
        File.WriteAllBytes(tam["b.met"], TaoCfb.Dung(("other", 2, new byte[100])));
        Assert.Throws<InvalidDataException>(() => Met.Load(tam["b.met"]));
        File.WriteAllText(tam["c.met"], "not a compound file");
        Assert.False(Met.Looks(tam["c.met"]));
    }
}
