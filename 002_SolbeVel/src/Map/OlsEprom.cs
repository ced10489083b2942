/*
 * Parses the eprom settings region of an .ols project and builds export images that follow those
 * settings. `Doc` reads the format version at offset 16 to pick the layout. It then walks a cursor
 * from the anchor through the swap flag, the line maps, the invert flags, two strings, skipped
 * bytes and trailing 32-bit fields. Any failure is reported through an out reason and a null
 * result. `AnhXuat` takes the project's parsed `EpromOls`, rejects address-line changes and the
 * combined-with-swap layout, and remaps data lines through `HoanDuongEprom`. It then lets
 * `GhepXuat` put the first version's image in front when the one-eprom flag is set.
 */
using System;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>
/// Eprom settings of an .ols project: eprom line swap/invert + original/version-in-one.
/// </summary>
public sealed class EpromOls
{
    /// <summary>
    /// Set only when the stored swap byte is exactly 1; `Doc` rejects values above 1.
    /// </summary>
    public bool HoanDuongBat;
    /// <summary>
    /// Holds the index field, which is either within 0..20 or the value -777 that `Doc` lets
    /// through unchecked.
    /// </summary>
    public int MaCo;
    public bool GocVaVersionMotEprom;
    public uint ToChuc, BaoVe, Chip;
    public int ViTri; // start of the eprom region

    /// <summary>
    /// Entry i gives the line that line i maps to. An identity map (i maps to i) with no inversion
    /// means the lines are untouched.
    /// </summary>
    public int[] DuongDuLieu = new int[16];
    public bool[] DaoDuLieu = new bool[16];
    public int[] DuongDiaChi = new int[20];
    public bool[] DaoDiaChi = new bool[20];

    /// <summary>
    /// True only when all 20 address entries equal their own index and none is inverted; for
    /// example, `DuongDiaChi[3] == 5` makes it false.
    /// </summary>
    public bool DiaChiNguyen
    {
        get
        {
            for (int i = 0; i < 20; i++)
                if (DuongDiaChi[i] != i || DaoDiaChi[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Decides whether export must remap data lines. Altered address lines count as a change here,
    /// but `AnhXuat` rejects that case before it uses this property.
    /// </summary>
    public bool HoanDuongBienDoi
    {
        get
        {
            if (!HoanDuongBat) return false;
            if (!DiaChiNguyen) return true;
            for (int r = 0; r < 16; r++)
                if (DuongDuLieu[r] != r || DaoDuLieu[r]) return true;
            return false;
        }
    }

    /// <summary>
    /// Combines the export image: with "original and version in one eprom" the original is
    /// placed in front of the version image, otherwise the version image is returned as is.
    /// </summary>
    public byte[] GhepXuat(byte[] goc, byte[] version)
    {
        if (version == null) throw new ArgumentNullException(nameof(version));
        if (!GocVaVersionMotEprom) return version;
        // The combined image is exactly twice the original's size, with the version starting at
        // offset `goc.Length`. For example, two 0x80000-byte images give 0x100000 bytes.
        if (goc == null || goc.Length != version.Length)
            throw new LoiDinhDang("OLS \"Original and version in one eprom\" image needs a matching original of the same size.");
        byte[] img = new byte[goc.Length * 2];
        Buffer.BlockCopy(goc, 0, img, 0, goc.Length);
        Buffer.BlockCopy(version, 0, img, goc.Length, version.Length);
        return img;
    }
}

internal static class OlsEprom
{
    internal const string CauDiaChi = "This project swaps or inverts eprom ADDRESS lines — exporting with that is not supported yet. Nothing written.";
    internal const string CauGhepVaHoan = "This project has \"Original and version in one eprom\" and swapped eprom lines at the same time — exporting that combination is not supported yet. Nothing written.";

    internal static EpromOls Doc(byte[] d, int hetCay, out string lyDo)
    {
        lyDo = null;
        // Buffers shorter than 20 bytes yield 0, which then fails the version test below with a
        // reason.
        uint ver = d != null && d.Length >= 20 ? BitConverter.ToUInt32(d, 16) : 0;
        if (hetCay < 0) { lyDo = "eprom anchor missing"; return null; }
        bool union;
        if (ver >= 0x4F && ver <= 0x255) union = false;
        else if (ver == 0x357 || ver == 0x35B) union = true;
        else { lyDo = "OLS version " + ver + " is outside the supported eprom form (needs 79..597 or one of 855/859)."; return null; }
        try
        {
            int pos = hetCay;
            var e = new EpromOls { ViTri = hetCay };
            byte sw = U8(d, pos++);
            if (sw > 1) throw new FormatException("nEpromSwap=" + sw);
            e.HoanDuongBat = sw == 1;
            // Each map and flag entry takes 2 bytes, so the four loops consume 40 + 32 + 40 + 32 =
            // 144 bytes after the swap byte.
            for (int i = 0; i < 20; i++) { e.DuongDiaChi[i] = H(d, pos); pos += 2; }
            for (int i = 0; i < 16; i++) { e.DuongDuLieu[i] = H(d, pos); pos += 2; }
            for (int i = 0; i < 20; i++) { e.DaoDiaChi[i] = Bool(d, pos, "nEpromInvertAdd[" + i); pos += 2; }
            for (int i = 0; i < 16; i++) { e.DaoDuLieu[i] = Bool(d, pos, "nEpromInvertData[" + i); pos += 2; }
            // Both maps must be permutations, or the remapping at export would lose or duplicate
            // lines.
            Xac(e.DuongDiaChi, "nEpromSwapAdd");
            Xac(e.DuongDuLieu, "nEpromSwapData");
            pos += 4; // faultbytes
            // Versions up to 397 pass true to `Chuoi` for both strings that follow.
            bool rut = ver <= 0x18D;
            OlsDanhSachMap.Chuoi(d, ref pos, rut);
            OlsDanhSachMap.Chuoi(d, ref pos, rut);
            pos += 26; // Unkdata1..3
            // The 855/859 layout skips 8 bytes. Versions 79..597 must instead carry the 4-byte
            // signature `Dau` at this spot.
            if (union) pos += 8;
            else
            {
                if (pos + 4 > d.Length || !d.AsSpan(pos, 4).SequenceEqual(Dau))
                    throw new FormatException("eepromMagic missing at 0x" + pos.ToString("X"));
                pos += 4;
            }
            int maco = B(d, pos), macoMarker = B(d, pos + 4);
            if (maco != -777)
                if (maco < 0 || maco > 20) throw new FormatException("nECUIndex=" + maco);
            // A marker of -1 is accepted as is; any other marker must repeat the index.
            if (macoMarker != -1 && macoMarker != maco)
                throw new FormatException("nECUIndexMarker=" + macoMarker + " does not match nECUIndex=" + maco);
            e.MaCo = maco;
            e.ToChuc = (uint)B(d, pos + 8);
            e.GocVaVersionMotEprom = B(d, pos + 12) != 0;
            e.BaoVe = (uint)B(d, pos + 16);
            e.Chip = (uint)B(d, pos + 20);
            // Read only so that a region too short to hold all 28 trailing bytes fails.
            _ = B(d, pos + 24); // unused uint slot
            return e;
        }
        catch (Exception ex) { lyDo = "corrupt or unreadable eprom region (" + ex.Message; return null; }
    }

    internal static byte[] AnhXuat(OlsProject pr, int i)
    {
        if (pr == null) throw new ArgumentNullException(nameof(pr));
        if (i < 0 || i >= pr.Versions.Count) throw new ArgumentOutOfRangeException(nameof(i));
        byte[] o = pr.Versions[i].Image;
        EpromOls e = pr.Eprom;
        if (e == null) return o;
        // The address check runs first, so a project with both problems reports the address-line
        // message.
        if (e.HoanDuongBat && !e.DiaChiNguyen)
            throw new LoiDinhDang(OlsEprom.CauDiaChi);
        if (e.GocVaVersionMotEprom && e.HoanDuongBienDoi)
            throw new LoiDinhDang(OlsEprom.CauGhepVaHoan);
        if (e.HoanDuongBienDoi)
            o = HoanDuongEprom.Xuat(o, e.DuongDuLieu, e.DaoDuLieu);
        // Version 0's image serves as the original that is prepended.
        return e.GhepXuat(pr.Versions[0].Image, o);
    }

    private static readonly byte[] Dau = { 0x32, 0x42, 0x76, 0x89 };

    private static byte U8(byte[] d, int p)
    {
        if (p >= d.Length) throw new FormatException("field beyond eprom region at 0x" + p.ToString("X"));
        return d[p];
    }

    private static int H(byte[] d, int p)
    {
        if (p + 2 > d.Length) throw new FormatException("field beyond eprom region at 0x" + p.ToString("X"));
        return BitConverter.ToUInt16(d, p);
    }

    private static int B(byte[] d, int p)
    {
        if (p + 4 > d.Length) throw new FormatException("field beyond eprom region at 0x" + p.ToString("X"));
        return BitConverter.ToInt32(d, p);
    }

    private static bool Bool(byte[] d, int p, string nhan)
    {
        int v = H(d, p);
        if (v > 1) throw new FormatException(nhan + "]=" + v);
        return v == 1;
    }

    /// <summary>
    /// For example, {1,0,2} passes, while {0,0,2} fails at the repeated 0 and {0,3,1} fails because
    /// 3 is out of range.
    /// </summary>
    private static void Xac(int[] m, string nhan)
    {
        bool[] thay = new bool[m.Length];
        for (int i = 0; i < m.Length; i++)
        {
            if (m[i] < 0 || m[i] >= m.Length || thay[m[i]])
                throw new FormatException(nhan + " is not a 1-1 map over 0.." + (m.Length - 1));
            thay[m[i]] = true;
        }
    }
}
