/*
 * Fills a selected block of a map with values computed from cells around it and blends them with
 * the block's current values. Tinh validates the block, then either interpolates bilinearly from
 * the block's four corner cells or runs BoChieu along each row (BoTheoHang) and/or each column
 * (BoTheoCot). BoChieu picks a spline, linear interpolation or linear extrapolation from how many
 * cells lie on each side. A calculation that cannot be done comes back as a status and message,
 * not an exception.
 */
namespace SolbeVel.Map;

public sealed class TuyChonNoiSuy
{
    public CachNoiSuy Cach;
    public PhiaNoiSuy Phia = PhiaNoiSuy.BonPhia;

    /// <summary>
    /// Lets BoChieu extend linearly when the selection reaches one end of a line.
    /// </summary>
    public bool ChoNgoaiSuy = true;

    /// <summary>
    /// With a single direction chosen, lets Tinh fall back to the other direction when the chosen
    /// one fails.
    /// </summary>
    public bool NeuCanBonPhia;

    /// <summary>Dùng giá trị trục thay cho vị trí trong ô.</summary>
    public bool DungTruc;

    /// <summary>
    /// Share, 0 to 100, of the computed value in the result; the rest is the current cell value.
    /// </summary>
    public int PhanTram = 100;

    public TuyChonNoiSuy Chep() => (TuyChonNoiSuy)MemberwiseClone();
}

public sealed class KetQuaNoiSuy
{
    public TrangThaiNoiSuy TrangThai;
    public string? Cau;
    public double[,]? GiaTri;
}

public static class NoiSuy
{
    public const string CAU_KHONG_DUOC = "A calculation is not possible with these options+selection.";
    public const string CAU_HA_CAP = "A calculation was only possible with a lower quality than selected.";
    public const string CAU_NGOAI_SUY = "For the calculation extrapolation was used";

    public const string CAU_GOC_MOT_HANG = "The 4 selected corner values need a selection of at least 2 rows and 2 columns.";

    public const string CAU_GOC_TRUC = "Use axis values is not available together with the 4 selected corner values.";

    public const string CAU_TRUC_TRUNG = "A calculation is not possible: two axis points it needs have the same value (or are not valid numbers).";

    public static KetQuaNoiSuy Tinh(double[,] v, int r0, int r1, int c0, int c1,
                                    TuyChonNoiSuy tc, double[]? trucX, double[]? trucY)
    {
        if (v is null) throw new ArgumentNullException(nameof(v));
        if (tc is null) throw new ArgumentNullException(nameof(tc));
        int r = v.GetLength(0), c = v.GetLength(1);
        if (r0 < 0 || c0 < 0 || r1 >= r || c1 >= c || r0 > r1 || c0 > c1)
            throw new ArgumentOutOfRangeException(nameof(r0), "A selected block lies outside the map — not a full matrix or header/footer map.");
        if (tc.PhanTram is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(tc), "Value quality must be between 0 % and 100 %.");

        int rc = r1 - r0 + 1, cc = c1 - c0 + 1;
        // An axis whose length does not match the map is dropped, so positions fall back to cell
        // indices.
        if (trucX is { Length: var lx } && lx != c) trucX = null;
        if (trucY is { Length: var ly } && ly != r) trucY = null;

        double[,]? tho;
        TrangThaiNoiSuy tt;

        // ── Bốn góc ─────────────────────────────────────────────────────────
        if (tc.Cach == CachNoiSuy.BonGoc)
        {
            // Corner interpolation divides by the block's row and column spans, so a single row or
            // column is rejected.
            if (rc < 2 || cc < 2) return A(CAU_GOC_MOT_HANG);
            if (tc.DungTruc) return A(CAU_GOC_TRUC);
            double[,] goc = new double[rc, cc];
            double v00 = v[r0, c0], v10 = v[r0, c1], v01 = v[r1, c0], v11 = v[r1, c1];
            for (int i = r0; i <= r1; i++)
                for (int j = c0; j <= c1; j++)
                {
                    // dx and dy run from 0 at the first corner to 1 at the opposite one, so the
                    // four corners keep their values and the cells between are bilinear.
                    double dx = (double)(j - c0) / (c1 - c0);
                    double dy = (double)(i - r0) / (r1 - r0);
                    goc[i - r0, j - c0] = v00 * (1 - dx) * (1 - dy) + v10 * dx * (1 - dy)
                                        + v01 * (1 - dx) * dy + v11 * dx * dy;
                }
            tho = goc;
            tt = TrangThaiNoiSuy.Duoc;
        }
        else
        {
            // ── Hai phía ───────────────────────────────────────────────────────
            var hang = tc.Phia == PhiaNoiSuy.TrenDuoi ? default : BoTheoHang(v, r0, r1, c0, c1, tc, trucX);
            var cot = tc.Phia == PhiaNoiSuy.TraiPhai ? default : BoTheoCot(v, r0, r1, c0, c1, tc, trucY);

            switch (tc.Phia)
            {
                case PhiaNoiSuy.TraiPhai:
                    // The fallback result is stored in hang so the code below reads a single
                    // variable.
                    if (hang.Tho is null && tc.NeuCanBonPhia) hang = BoTheoCot(v, r0, r1, c0, c1, tc, trucY);
                    if (hang.Tho is null) return A(CAU_KHONG_DUOC);
                    (tho, tt) = hang;
                    break;
                case PhiaNoiSuy.TrenDuoi:
                    if (cot.Tho is null && tc.NeuCanBonPhia) cot = BoTheoHang(v, r0, r1, c0, c1, tc, trucX);
                    if (cot.Tho is null) return A(CAU_KHONG_DUOC);
                    (tho, tt) = cot;
                    break;
                default:
                    // Here both passes must succeed; each cell is their mean, and the status is
                    // the worse of the two, with extrapolation ranked above downgrade.
                    if (hang.Tho is null || cot.Tho is null) return A(CAU_KHONG_DUOC);
                    tho = new double[rc, cc];
                    for (int i = 0; i < rc; i++)
                        for (int j = 0; j < cc; j++)
                            tho[i, j] = (hang.Tho[i, j] + cot.Tho[i, j]) / 2;
                    tt = hang.TT == TrangThaiNoiSuy.NgoaiSuy || cot.TT == TrangThaiNoiSuy.NgoaiSuy ? TrangThaiNoiSuy.NgoaiSuy
                       : hang.TT == TrangThaiNoiSuy.HaCap || cot.TT == TrangThaiNoiSuy.HaCap ? TrangThaiNoiSuy.HaCap
                       : TrangThaiNoiSuy.Duoc;
                    break;
            }
        }

        double[,] kq = new double[rc, cc];
        for (int i = 0; i < rc; i++)
            for (int j = 0; j < cc; j++)
            {
                // Example: PhanTram 25, current 10 and computed 30 give (10·75 + 30·25)/100 = 15.
                // A non-finite cell, as Noi yields for equal axis positions, fails the whole
                // calculation.
                kq[i, j] = (v[r0 + i, c0 + j] * (100 - tc.PhanTram) + tho[i, j] * tc.PhanTram) / 100;
                if (!double.IsFinite(kq[i, j])) return A("A calculation is not possible with these options+selection.");
            }
        return Dat(kq);

        // A reports failure with a message; Dat reports success with the message matching tt.
        KetQuaNoiSuy A(string? c) => new() { TrangThai = TrangThaiNoiSuy.KhongDuoc, Cau = c };
        KetQuaNoiSuy Dat(double[,] so) => new()
        {
            TrangThai = tt,
            Cau = tt == TrangThaiNoiSuy.NgoaiSuy ? CAU_NGOAI_SUY : tt == TrangThaiNoiSuy.HaCap ? CAU_HA_CAP : null,
            GiaTri = so,
        };
    }

    // — Từng hàng ———————————————————————————————————————————————————————

    private static (double[,]? Tho, TrangThaiNoiSuy TT) BoTheoHang(double[,] v, int r0, int r1, int c0, int c1,
                                                  TuyChonNoiSuy tc, double[]? truc)
    {
        int nc = v.GetLength(1);
        var tho = new double[r1 - r0 + 1, c1 - c0 + 1];
        var tt = TrangThaiNoiSuy.Duoc;

        // A row that BoChieu cannot fill fails the whole pass; the status kept is the greatest
        // seen over all rows.
        for (int i = r0; i <= r1; i++)
        {
            int r = i;
            (double[]? t, TrangThaiNoiSuy m) = BoChieu(j => v[r, j], nc, c0, c1, tc, truc);
            if (t is null) return default;
            for (int j = 0; j < t.Length; j++) tho[i - r0, j] = t[j];
            if (m > tt) tt = m;
        }

        return (tho, tt);
    }

    // — Từng cột ————————————————————————————————————————————————————————

    private static (double[,]? Tho, TrangThaiNoiSuy TT) BoTheoCot(double[,] v, int r0, int r1, int c0, int c1,
                                                  TuyChonNoiSuy tc, double[]? truc)
    {
        int nr = v.GetLength(0);
        var tho = new double[r1 - r0 + 1, c1 - c0 + 1];
        var tt = TrangThaiNoiSuy.Duoc;

        for (int j = c0; j <= c1; j++)
        {
            int c = j;
            (double[]? t, TrangThaiNoiSuy m) = BoChieu(i => v[i, c], nr, r0, r1, tc, truc);
            if (t is null) return default;
            for (int i = 0; i < t.Length; i++) tho[i, j - c0] = t[i];
            if (m > tt) tt = m;
        }

        return (tho, tt);
    }

    // — Hàng/cột đã lấy giá trị ————————————————————————————————————————

    private static (double[]? Ket, TrangThaiNoiSuy TT) BoChieu(Func<int, double> gia, int so,
                                                     int lo, int hi, TuyChonNoiSuy tc, double[]? truc)
    {
        int t = lo;                  // số giá trị hợp lệ bên trái vùng chọn
        int p = so - 1 - hi;         // số bên phải
        var ra = new double[hi - lo + 1];

        // gia reads cell k of a line of so cells, and cells lo..hi are replaced. Cubic with two
        // cells on each side uses a natural spline through cells lo-2, lo-1, hi+1 and hi+2 at
        // their index positions.
        if (tc.Cach == CachNoiSuy.Cubic && t >= 2 && p >= 2)
        {
            var xs = new[] { (double)(lo - 2), lo - 1, hi + 1, hi + 2 };
            var ys = new[] { gia(lo - 2), gia(lo - 1), gia(hi + 1), gia(hi + 2) };
            for (int i = lo; i <= hi; i++) ra[i - lo] = SplineTuNhien(xs, ys, i);
            return (ra, TrangThaiNoiSuy.Duoc);
        }

        // With one cell on each side, interpolates linearly between the nearest two. Axis
        // positions are used with DungTruc and also whenever Cubic was asked, which is then
        // reported as a downgrade. Example: lo 3, hi 4, cell 2 = 10, cell 5 = 40 give 20 and 30.
        if (t >= 1 && p >= 1)
        {
            bool trucCubic = tc.Cach == CachNoiSuy.Cubic;
            Func<int, double> vt = trucCubic || tc.DungTruc ? i => truc == null ? i : truc[i] : i => i;
            double x0 = vt(lo - 1), x1 = vt(hi + 1);
            double y0 = gia(lo - 1), y1 = gia(hi + 1);
            for (int i = lo; i <= hi; i++) ra[i - lo] = Noi(x0, y0, x1, y1, vt(i));
            return (ra, trucCubic ? TrangThaiNoiSuy.HaCap : TrangThaiNoiSuy.Duoc);
        }

        // Extrapolation needs exactly one empty side and at least two cells on the other, using
        // the two nearest; axis positions apply only with DungTruc and a non-cubic method. Both
        // sides empty, or a single cell on the only side, ends in failure.
        if (tc.ChoNgoaiSuy && (t == 0) != (p == 0))
        {
            Func<int, double> vt = tc.DungTruc && tc.Cach != CachNoiSuy.Cubic ? (Func<int, double>)(i => truc == null ? i : truc[i])
                                                                              : i => i;
            if (t == 0 && p >= 2)
            {
                // Example: lo 0, hi 1, cell 2 = 20, cell 3 = 30: cell 0 = 20 + 10·(0 − 2)/1 = 0
                // and cell 1 = 10.
                double x0 = vt(hi + 1), y0 = gia(hi + 1);
                double x1 = vt(hi + 2), y1 = gia(hi + 2);
                for (int i = lo; i <= hi; i++) ra[i - lo] = Noi(x0, y0, x1, y1, vt(i));
                return (ra, TrangThaiNoiSuy.NgoaiSuy);
            }

            if (p == 0 && t >= 2)
            {
                double x0 = vt(lo - 2), y0 = gia(lo - 2);
                double x1 = vt(lo - 1), y1 = gia(lo - 1);
                for (int i = lo; i <= hi; i++) ra[i - lo] = Noi(x0, y0, x1, y1, vt(i));
                return (ra, TrangThaiNoiSuy.NgoaiSuy);
            }
        }

        return default;
    }

    /// <summary>Điểm giữa hai giá trị: tả + (boải − tả) * (x − x_tả) / (x_boải − x_tả).</summary>
    private static double Noi(double x0, double y0, double x1, double y1, double x)
        => y0 + (y1 - y0) * (x - x0) / (x1 - x0);

    /// <summary>Spline bậc ba tự nhiên định giá tại x (bốn mốc).</summary>
    internal static double SplineTuNhien(double[] xs, double[] ys, double x)
    {
        // End second derivatives are zero, so only m1 and m2 at xs[1] and xs[2] are unknown; the
        // 2x2 system is solved by Cramer's rule.
        double h0 = xs[1] - xs[0], h1 = xs[2] - xs[1], h2 = xs[3] - xs[2];
        double b0 = 6 * ((ys[2] - ys[1]) / h1 - (ys[1] - ys[0]) / h0);
        double b1 = 6 * ((ys[3] - ys[2]) / h2 - (ys[2] - ys[1]) / h1);

        double a = 2 * (h0 + h1), c = h1, e = h1, d = 2 * (h1 + h2);
        double det = a * d - c * e;
        double m1 = (b0 * d - c * b1) / det;
        double m2 = (a * b1 - e * b0) / det;

        // Only the middle piece between xs[1] and xs[2] is evaluated, which covers every x BoChieu
        // passes, since the selection lies between the inner knots.
        double a3 = xs[2] - x, a2 = x - xs[1];
        return m1 * a3 * a3 * a3 / (6 * h1) + m2 * a2 * a2 * a2 / (6 * h1)
             + (ys[1] / h1 - m1 * h1 / 6) * a3 + (ys[2] / h1 - m2 * h1 / 6) * a2;
    }
}
