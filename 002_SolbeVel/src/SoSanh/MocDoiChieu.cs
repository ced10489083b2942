using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>Một "mốc" (chuẩn) để so sánh 1V1 — có thể là bản gốc của project,
/// hoặc 1 version cụ thể của project.</summary>
sealed class MocDoiChieu
{
    public string    Ten        = "";
    public string    TenProject = "";
    public byte[]    Anh        = Array.Empty<byte>();
    /// <summary>
    /// Only version index 0 of the current project counts as the original; a version 0 from another
    /// project does not.
    /// </summary>
    public bool      LaOriginal => ChiSo == 0 && !ProjectKhac;
    public int       ChiSo;
    public bool      ProjectKhac;
    public string    KhoaProject = "";
    public string    DuongDanProject = "";
    public DateTime? TaoLuc;
    public DateTime? SuaLuc;

    public int       ByteLech;
    public string    Nhan => $"{Ten} · {ByteLech} byte lệch";
    public override string ToString() => (ProjectKhac ? $"{TenProject} · " : "") + Nhan;
}

/// <summary>Dựng danh sách mốc từ các version của project + ảnh dùng so sánh.</summary>
static class ChonMoc
{
    /// <summary>Tạo mốc cho project: bản gốc là version 0, các version thêm sau.
    /// <paramref name="anhTungVersion"/>[i] là ảnh đã serialize của version i; <paramref name="tenVersion"/> cùng chỉ số.</summary>
    public static List<MocDoiChieu> TuProject(IReadOnlyList<byte[]> anhTungVersion,
                                              IReadOnlyList<string> tenVersion,
                                              byte[] dangXem, string tenProject = "")
    {
        var ds = new List<MocDoiChieu>();
        if (anhTungVersion == null) return ds;
        for (int i = 0; i < anhTungVersion.Count; i++)
        {
            var a = anhTungVersion[i];
            if (a == null) continue;
            // A missing, short or blank name list falls back to a generated label by index.
            string ten = tenVersion != null && i < tenVersion.Count && !string.IsNullOrWhiteSpace(tenVersion[i])
                       ? tenVersion[i]
                       : (i == 0 ? "Bản gốc của project" : "Bản#" + i);
            ds.Add(new MocDoiChieu {
                Ten = ten,
                TenProject = tenProject,
                Anh = a, ChiSo = i,
                ByteLech = dangXem==null ? 0 : SoSanh.So(a, dangXem, khe:1, nguongChenh:0).TongByteLech,
            });
        }
        return ds;
    }

    /// <summary>Mốc mặc định lúc đầu: bản gốc của project nếu có, không thì mốc đầu tiên.</summary>
    public static MocDoiChieu MacDinh(IReadOnlyList<MocDoiChieu> ds)
    {
        if (ds == null || ds.Count == 0) return null;
        // Falls back to the first entry when no original exists, e.g. when version 0 was null and
        // skipped.
        return ds.FirstOrDefault(m => m.LaOriginal) ?? ds[0];
    }

    /// <summary>So sánh ảnh dangXem với mốc, hỗ trợ dịch align + ngưỡng chênh +
    /// chế độ Khác / Lớn hơn / Nhỏ hơn.</summary>
    public static KetQuaSoSanh So(MocDoiChieu moc, byte[] dangXem,
                                  KieuSoSanh kieu = KieuSoSanh.Khac,
                                  int tolerance   = 0,
                                  int offset      = 0,
                                  int khe         = 1)
    {
        if (moc == null || dangXem == null) return new KetQuaSoSanh();
        byte[] goc = moc.Anh;

        if (kieu == KieuSoSanh.Khac)
        {
            // chế độ "Khác": so byte-với-byte.
            return offset != 0
                ? SoSanh.SoLechDiaChi(goc, dangXem, doiChieu: offset, khe: khe, nguongChenh: tolerance)
                : SoSanh.So(goc, dangXem, khe: khe, nguongChenh: tolerance);
        }

        // Larger/Smaller modes build a copy of the reference with only qualifying bytes replaced,
        // then reuse the plain byte comparison; both arrays have the trimmed common length.
        var (g1, m1) = Cat(goc, dangXem, offset);
        var mBien = new byte[m1.Length];
        Buffer.BlockCopy(g1, 0, mBien, 0, g1.Length);
        for (int i = 0; i < mBien.Length; i++)
        {
            // Example for LonHon: goc 10, xem 12 keeps 12 (counted if above tolerance); goc 10,
            // xem 8 keeps 10 (not counted).
            bool dieuKien = kieu == KieuSoSanh.LonHon ? (m1[i] > g1[i]) : (m1[i] < g1[i]);
            if (dieuKien) mBien[i] = m1[i];
        }
        // byte không thỏa điều kiện Lớn/Nhỏ hơn được giữ bằng giá trị gốc nên không bị tính là lệch.
        var kq = SoSanh.So(g1, mBien, khe: khe, nguongChenh: tolerance);
        if (offset != 0)
            foreach (var v in kq.Vung) { v.Dau += A(offset); v.Cuoi += A(offset); }
        // Length mismatch reflects the full untrimmed images, not the trimmed common part.
        kq.LechCoAnh = goc.Length != dangXem.Length;
        return kq;
    }

    /// <summary>Số byte bị bỏ ở đầu ảnh gốc khi dịch align: offset âm thì bỏ -offset, dương thì không bỏ.</summary>
    static int A(int offset) => offset > 0 ? 0 : -offset;

    /// <summary>Cắt cả hai ảnh ở đầu sao cho dịch <paramref name="offset"/> align lại đầu nhau
    /// (dương → bỏ ở đầu ảnh đang xem, âm → bỏ ở đầu ảnh gốc).</summary>
    static (byte[] g1, byte[] m1) Cat(byte[] goc, byte[] m, int offset)
    {
        // Same trimming rule as SoLechDiaChi; both must agree so regions map to the same addresses
        // in either mode.
        int boGoc    = offset > 0 ? 0      : -offset;
        int boDgw    = offset > 0 ? offset :  0;
        int chung    = Math.Min(goc.Length - boGoc, m.Length - boDgw);
        // No overlap yields two empty arrays, which So then reports as zero differences.
        if (chung <= 0) return (Array.Empty<byte>(), Array.Empty<byte>());
        var gB = new byte[chung]; var dB = new byte[chung];
        Buffer.BlockCopy(goc, boGoc, gB, 0, chung);
        Buffer.BlockCopy(m,   boDgw, dB, 0, chung);
        return (gB, dB);
    }
}
