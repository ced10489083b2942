namespace SolbeVel.Map;

/// <summary>Một điểm trên map: giá trị và vị trí (theo chỉ số, hàng/cột có thể lẻ).</summary>
internal readonly struct DiemMap
{
    public readonly double GiaTri;
    public readonly double Hang;   // chỉ số hàng (có thể lẻ)
    public readonly double Cot;    // chỉ số cột (có thể lẻ)
    public DiemMap(double giaTri, double hang, double cot) { GiaTri = giaTri; Hang = hang; Cot = cot; }
}

/// <summary>
/// Nội suy giá trị trên map theo trục tọa độ.
///
/// Vị trí của điểm trên trục tính bằng nội suy tuyến tính giữa các ô trên trục
/// thay vì giả định khoảng cách đều.
/// </summary>
internal static class NoiSuyMap
{
    /// <summary>
    /// Vị trí (chỉ số, có thể lẻ) của v trên n phần tử đầu của trục, kẹp trong [0, n-1].
    /// <c>null</c> khi trục null, ngắn hơn n, có giá trị không hữu hạn hoặc không đơn điệu ngặt.
    /// Trục giảm được xử lý như trục tăng bằng cách đổi dấu.
    /// </summary>
    internal static double? ViTri(double[]? truc, int n, double v)
    {
        if (truc == null || n < 1 || truc.Length < n || !double.IsFinite(v)) return null;
        for (int i = 0; i < n; i++)
        {
            if (!double.IsFinite(truc[i])) return null;
        }
        if (n == 1) return 0;
        // The direction is taken from the first two points. Equal first points give chieu 0, and
        // the axis is rejected as non-monotonic.
        int chieu = Math.Sign(truc[1] - truc[0]);
        double Lay(int k) { return chieu > 0 ? truc[k] : -truc[k]; }  // trục giảm: đổi dấu thành tăng
        if (chieu == 0) return null;
        for (int i = 2; i < n; i++) if (Math.Sign(truc[i] - truc[i - 1]) != chieu) return null;  // dãy không đơn điệu ngặt
        // Negating both the value and a descending axis turns it into an ascending one. For axis
        // [30, 20, 10] and v = 15, the result is 1.5.
        double val = chieu > 0 ? v : -v;
        if (val <= Lay(0)) return 0;
        if (val >= Lay(n - 1)) return n - 1;
        int k = 0;
        while (k < n - 2 && val > Lay(k + 1)) k++;
        return k + (val - Lay(k)) / (Lay(k + 1) - Lay(k));
    }

    /// <summary>Trục cột/hàng: X/Y, không có thì trục số thứ tự.</summary>
    internal static OlsAxis? TrucCot(OlsMap? m) => m?.X ?? m?.SoThuTuCot;
    internal static OlsAxis? TrucHang(OlsMap? m) => m?.Y ?? m?.SoThuTuHang;

    /// <summary>
    /// Giá trị nội suy song tuyến trên map <c>m</c> tại (x = cột, y = hàng).
    /// <c>null</c> khi không xác định được vị trí, khi trục là nhãn, hoặc khi ô cần dùng không hữu hạn.
    /// </summary>
    internal static DiemMap? Tinh(OlsMap? m, double[,] giaTri, double? x, double? y)
    {
        if (m == null || giaTri == null) return null;
        int soHang = giaTri.GetLength(0), soCot = giaTri.GetLength(1);
        if (soHang < 1 || soCot < 1) return null;

        double viCot = 0, viHang = 0;
        // With a single column or row, the axis and the x or y input are not needed, and a null
        // value is accepted.
        if (soCot > 1)   // bảng một cột: vị trí cột là 0
        {
            var tc = TrucCot(m);
            if (x == null || m.CotCoNhan || tc == null) return null;
            var v = ViTri(tc.Values, soCot, x.Value);
            if (v == null) return null;
            viCot = v.Value;
        }
        if (soHang > 1)
        {
            var th = TrucHang(m);
            if (y == null || m.HangCoNhan || th == null) return null;
            var v = ViTri(th.Values, soHang, y.Value);
            if (v == null) return null;
            viHang = v.Value;
        }
        int cot = (int)Math.Floor(viCot), hang = (int)Math.Floor(viHang);
        double dCot = viCot - cot, dHang = viHang - hang;
        // At the last column or row, c1 and h1 are clamped onto the same cell. dCot or dHang is 0
        // there, so the index never goes out of range.
        int c1 = Math.Min(cot + 1, soCot - 1), h1 = Math.Min(hang + 1, soHang - 1);
        double a11 = giaTri[hang, cot], a12 = giaTri[hang, c1];
        double a21 = giaTri[h1, cot], a22 = giaTri[h1, c1];

        double gia = 0;
        foreach (var (a, w) in new[] {
            (a11, (1 - dHang) * (1 - dCot)), (a12, (1 - dHang) * dCot),
            (a21, dHang * (1 - dCot)), (a22, dHang * dCot) })
        {
            // An exact hit on a grid point uses only that cell, so a NaN in a neighbouring cell
            // does not spoil the result.
            if (w == 0) continue;                 // ô có trọng số 0 không ảnh hưởng, kể cả khi là NaN
            if (!double.IsFinite(a)) return null;
            gia += a * w;
        }
        return new DiemMap(gia, viHang, viCot);
    }
}
