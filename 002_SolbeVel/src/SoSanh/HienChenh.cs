using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>
/// == Cách hiện chênh ==
/// <para>
/// Tính ma trận chênh và ma trận phần trăm độc lập với bảng — mỗi cái một ma trận.
/// </para>
/// </summary>
internal static class HienChenh
{
    /// <summary>
    /// Cắt biên cho phần trăm (±999%).
    /// </summary>
    public const double TRAN_PHAN_TRAM = 999.0;

    /// <summary>Cắt hai biên ±tran; tran ≤ 0 hoặc NaN thì giữ nguyên.</summary>
    private static double Cat(double a, double tran) => tran <= 0 || double.IsNaN(a) ? a : a > tran ? tran : a < -tran ? -tran : a;

    /// <summary>Kiểu hiện mặc định: Delta→"chênh"; IsPercent→"%"; còn lại "giá trị".</summary>
    public static KieuHienO KieuMacDinh(OlsMap? m) =>
        m == null ? KieuHienO.GiaTri
        : m.Delta ? KieuHienO.Chenh
        : m.PhanTram ? KieuHienO.PhanTram
        : KieuHienO.GiaTri;

    /// <summary>Trả true khi bảng này nên mở đường áp bộ hệ số: phải là BoHeSo, không phải Delta
    /// và không phải bảng đã hiện % (chồng % lên % là vô nghĩa).</summary>
    public static bool MoBoHeSo(OlsMap? m) => m != null && m.BoHeSo && !m.Delta && !m.PhanTram;

    /// <summary>Chênh: ô(bản xem) − ô(gốc), theo byte thô hoặc theo giá trị vật lý.</summary>
    public static double[,]? Chenh(OlsMap? m, byte[]? anhGoc, byte[]? anhXem, bool theoVatLy = true)
    {
        if (!HopLe(m, anhGoc, anhXem)) return null!;
        var ma = new double[m!.Rows, m.Cols];
        for (int i = 0; i < m.Rows; i++) for (int j = 0; j < m.Cols; j++)
        {
            int he = m.Cell(i, j);
            double goc = m.RawAt(anhGoc!, he), xem = m.RawAt(anhXem!, he);
            ma[i, j] = !theoVatLy
                ? xem - goc                                   // chênh thẳng theo byte
                : m.NghichDao
                ? m.VatLy(xem) - m.VatLy(goc)
                : (xem - goc) * m.Factor;
        }
        return ma;
    }

    /// <summary>
    /// Chênh phần trăm so với gốc, theo giá trị vật lý hoặc byte thô, cắt ở ±<paramref name="tran"/>.
    /// </summary>
    public static double[,]? PhanTram(OlsMap? m, byte[]? anhGoc, byte[]? anhXem, bool theoVatLy = true, double tran = TRAN_PHAN_TRAM)
    {
        if (!HopLe(m, anhGoc, anhXem)) return null!;
        var ma = new double[m!.Rows, m.Cols];
        for (int i = 0; i < m.Rows; i++) for (int j = 0; j < m.Cols; j++)
        {
            int he = m.Cell(i, j);
            double goc = m.RawAt(anhGoc!, he), xem = m.RawAt(anhXem!, he);
            double g = theoVatLy ? m.VatLy(goc) : goc, x = theoVatLy ? m.VatLy(xem) : xem;
            // Percent is relative to the original value; 50 to 75 gives 50, and large jumps are
            // clipped at ±tran.
            ma[i, j] = g != 0 ? Cat((x - g) / g * 100.0, tran)
                : x == 0 ? 0 : x > 0 ? 100.0 : -100.0;       // g=0 mà x≠0: thay đổi hoàn toàn
        }
        return ma;
    }

    /// <summary>Tóm tắt cho nhãn khung — số ô đổi và chênh lớn nhất.</summary>
    public static (int SoO, double LonNhat) TomTat(OlsMap? m, byte[]? anhGoc, byte[]? anhXem, bool theoVatLy = true, Func<int, int, bool>? duMoc = null)
    {
        // duMoc: chỉ đếm/lấy cực trị trên những ô nó cho qua, để nhãn cùng phạm vi với bảng đang xem.
        var ma = Chenh(m, anhGoc, anhXem, theoVatLy);
        if (ma == null) return (0, 0);
        int dem = 0;
        double lon = 0;
        for (int i = 0; i < ma.GetLength(0); i++)
            for (int j = 0; j < ma.GetLength(1); j++)
            {
                var v = ma[i, j];
                // Zero differences are skipped before the filter, so unchanged cells never count.
                if (v == 0) continue;
                if (duMoc != null && !duMoc(i, j)) continue;
                dem++;
                // Keeps the largest magnitude with its sign, so -8 beats +5.
                if (Math.Abs(v) > Math.Abs(lon)) lon = v;
            }
        return (dem, lon);
    }

    /// <summary>Chỉ tính khi map có kích thước và dải của nó nằm trọn trong cả hai ảnh.</summary>
    private static bool HopLe(OlsMap? a, byte[]? b, byte[]? c)
        => a != null && b != null && c != null
            && a.Rows > 0 && a.Cols > 0 && a.Count > 0
            && a.Addr + a.ByteLen <= b.Length && a.Addr + a.ByteLen <= c.Length;
}
