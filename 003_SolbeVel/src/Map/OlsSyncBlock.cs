namespace SolbeVel.Map;

/// <summary>Khối đồng bộ (sync block) của dự án: vùng I (<see cref="SyncBlockOls.Dich"/>) và vùng II
/// (<see cref="SyncBlockOls.Nguon"/>) cùng cỡ, giữ giống nhau hoặc chuyển thay đổi theo chênh lệch /
/// phần trăm. Khối chép thẳng không có byte cờ; khối tay mang cờ trong <see cref="SyncBlockOls.Con"/>:
/// [DAU_TAY, chế độ].</summary>
internal static class OlsSyncBlock
{
    /// <summary>How a block passes a change from one area to the other.</summary>
    internal enum CheDoKhoi : byte
    {
        /// <summary>Copy: both areas stay identical.</summary>
        KhongChenhLech,
        /// <summary>The change is added as a difference.</summary>
        DieuChinh,
        /// <summary>The change is applied in percent.</summary>
        PhanTram,
        /// <summary>The areas may differ until the maps are written.</summary>
        TheoGhi,
        /// <summary>The areas may differ until the maps are deleted.</summary>
        TheoXoa,
        ChenhLech = DieuChinh,
        ChenhPhanTram = PhanTram,
    }

    /// <summary>First flag byte of a manually made block.</summary>
    private const byte DAU_TAY = 1;

    internal static SyncBlockOls TaoChepThang(uint dich, uint nguon, uint soByte)
        => new() { Dich = dich, Nguon = nguon, SoByte = soByte };

    internal static SyncBlockOls TaoTay(uint dich, uint nguon, uint soByte, CheDoKhoi cheDo)
        => new() { Dich = dich, Nguon = nguon, SoByte = soByte, Con = [DAU_TAY, (byte)cheDo] };

    /// <summary>A plain copy block: no flag bytes at all.</summary>
    internal static bool ChepThang(SyncBlockOls s) => s.Con.Length == 0;

    /// <summary>Reads the flags of a manual block. False when the block has none (or none this program
    /// knows); <paramref name="coLech"/> when the flag record holds more than the mode, so the block is
    /// not a plain manual block.</summary>
    internal static bool DocCo(SyncBlockOls? s, out CheDoKhoi cheDo, out bool coCheDo, out bool coLech)
    {
        cheDo = CheDoKhoi.KhongChenhLech; coCheDo = coLech = false;
        if (s is null || s.Con.Length < 2 || s.Con[0] != DAU_TAY) return false;
        coCheDo = Enum.IsDefined(typeof(CheDoKhoi), s.Con[1]);
        if (coCheDo) cheDo = (CheDoKhoi)s.Con[1];
        coLech = s.Con.Length > 2;
        return true;
    }

    /// <summary>Whether both areas hold the same bytes; null when an area lies outside the image.</summary>
    internal static bool? Trung(SyncBlockOls s, byte[]? anh)
    {
        if (anh is null || (long)s.Dich + s.SoByte > anh.Length || (long)s.Nguon + s.SoByte > anh.Length) return null;
        return anh.AsSpan((int)s.Dich, (int)s.SoByte).SequenceEqual(anh.AsSpan((int)s.Nguon, (int)s.SoByte));
    }

    /// <summary>One line on the blocks: how many, and how many have areas that differ
    /// (blocks <paramref name="daDongBo"/> accepts count as synchronised).</summary>
    internal static string TrangThai(List<SyncBlockOls>? khoi, byte[]? anh, Func<SyncBlockOls, bool>? daDongBo)
    {
        if (khoi is null || khoi.Count == 0) return "No sync blocks available";
        int sai = khoi.Count(s => daDongBo?.Invoke(s) != true && Trung(s, anh) != true);
        return khoi.Count + " sync block(s), " + (sai == 0 ? "all identical" : sai + " not identical");
    }

    /// <summary>The writes that carry the change of the area touched at addr..addr+len over to the other
    /// area of a difference / percent block: other = other's base + change (difference), or other's base
    /// × value / base (percent). Cells whose start <paramref name="trongVung"/> refuses are left;
    /// <paramref name="lyDo"/> tells about cells that could not be computed.</summary>
    internal static List<(uint ViTri, byte[] Byte)> ChuyenWord(SyncBlockOls s, byte[] anh, byte[] goc, uint addr, int len,
        bool phanTram, Func<long, bool> trongVung, out string? lyDo, bool le, int size, bool soThuc, bool coDau)
    {
        var ghi = new List<(uint, byte[])>();
        lyDo = null;
        // The edited side is the one the change touches; the other side follows (as CoOChuyen reads it).
        bool tuNguon = addr < (long)s.Nguon + s.SoByte && s.Nguon < (long)addr + len;
        long tu = tuNguon ? s.Nguon : s.Dich, den = tuNguon ? s.Dich : s.Nguon;
        if (size <= 0 || tu + s.SoByte > anh.Length || den + s.SoByte > anh.Length || goc.Length < anh.Length) return ghi;
        int boQua = 0;
        for (long o = 0; o + size <= s.SoByte; o += size)
        {
            long p = tu + o, q = den + o;
            if (!trongVung(p)) continue;
            double gia = Raw.Num(anh, (int)p, size, !le, coDau, soThuc), giaGoc = Raw.Num(goc, (int)p, size, !le, coDau, soThuc);
            double kiaGoc = Raw.Num(goc, (int)q, size, !le, coDau, soThuc);
            if (phanTram && giaGoc == 0) { boQua++; continue; }
            double moi = phanTram ? kiaGoc * gia / giaGoc : kiaGoc + (gia - giaGoc);
            var o2 = new byte[size];
            if (soThuc) Raw.SetFloat(o2, 0, size, !le, moi);
            else Raw.Set(o2, 0, size, !le, Raw.Clamp((long)Math.Round(moi), size, coDau));
            if (!o2.AsSpan().SequenceEqual(anh.AsSpan((int)q, size))) ghi.Add(((uint)q, o2));
        }
        if (boQua > 0) lyDo = boQua + " cell(s) not carried over: their base value is 0, so there is no percentage";
        return ghi;
    }
}
