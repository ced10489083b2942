/*
 * Smooth dialog together with the smoothing calculation. The text box and slider hold the same
 * 1–100 strength and are kept in step through the _dangDongBo flag; OK is disabled while the text
 * is not a valid strength. Nho saves the strength and axis choice to statics that the next dialog
 * loads. ApDung takes the value grid and a set of cells, blends each cell with an estimate from
 * its neighbours, and for integer maps forces the result onto a value the raw storage can hold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Edit ▸ Smooth: TrackBar 1–100 và ô Edit dùng cùng một giá trị; chỉ ô trong vùng chọn được thay; Dùng giá trị
/// trục căn theo X/Y.
/// </summary>
internal sealed class HopSmooth : MiroviaForm
{
    internal readonly TextBox CuongDo;
    internal readonly TrackBar Thanh;
    internal readonly CheckBox DungTruc;
    internal readonly Button DongY, Huy;
    /// <summary>
    /// Guards against the loop where a text change sets the slider, whose change would set the text
    /// again.
    /// </summary>
    private bool _dangDongBo;

    internal HopSmooth()
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Text = "Smooth"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; HelpButton = true; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(480, 209);
        var mota = new Label { Text = "All selected values are smoothed by their neighbors.",
            Location = D(12, 14), AutoSize = true };
        var nhan = new Label { Text = "Strength:", Location = D(12, 49), AutoSize = true };
        // The box shows the stored value as is while the slider clamps it to 1–100.
        CuongDo = new() { Text = CuongDoNho.ToString(CultureInfo.InvariantCulture),
            Location = D(79, 45), Size = C(48, 23), TextAlign = HorizontalAlignment.Right };
        var nhanPt = new Label { Text = "%", Location = D(132, 49), AutoSize = true };
        Thanh = new() { Location = D(12, 74), Size = C(456, 40), Minimum = 1, Maximum = 100,
            TickStyle = TickStyle.None, Value = Math.Max(1, Math.Min(100, CuongDoNho)) };
        DungTruc = new() { Text = "&Use axis values", Location = D(12, 120), AutoSize = true, Checked = DungTrucNho };
        DongY = new() { Text = "&OK", Location = D(295, 174), Size = C(82, 24), DialogResult = DialogResult.OK };
        Huy = new() { Text = "&Cancel", Location = D(386, 174), Size = C(82, 24), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ mota, nhan, CuongDo, nhanPt, Thanh, DungTruc, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
        // Invalid text only disables OK; the slider keeps its previous value.
        CuongDo.TextChanged += (_, _) => { if (_dangDongBo) return; bool ok = DocCuongDo(out int p); DongY.Enabled = ok;
            if (!ok) return; _dangDongBo = true; Thanh.Value = p; _dangDongBo = false; };
        // Slider values are always valid, so moving it re-enables OK.
        Thanh.ValueChanged += (_, _) => { if (_dangDongBo) return;
            _dangDongBo = true; CuongDo.Text = Thanh.Value.ToString(CultureInfo.InvariantCulture); DongY.Enabled = true; _dangDongBo = false; };
    }

    /// <summary>
    /// Surrounding spaces are trimmed and a sign is allowed: " 25 " gives 25, while "0" or "abc"
    /// gives false.
    /// </summary>
    internal bool DocCuongDo(out int p)
        => int.TryParse((CuongDo.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) && p is >= 1 and <= 100;

    /// <summary>
    /// With invalid text nothing is saved, not even the checkbox state.
    /// </summary>
    internal void Nho() { if (!DocCuongDo(out var p)) return; CuongDoNho = p; DungTrucNho = DungTruc.Checked; }
    internal static int CuongDoNho = 10;
    internal static bool DungTrucNho = true;

    internal static double[,] ApDung(OlsMap map, double[,] nguon, IEnumerable<(int i, int j)> cells, int cuongDo, bool dungTruc)
    {
        if (map == null) throw new ArgumentNullException(nameof(map));
        if (nguon == null) throw new ArgumentNullException(nameof(nguon));
        if (cuongDo is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(cuongDo));
        int rows = nguon.GetLength(0), cols = nguon.GetLength(1);
        // Neighbours are read from nguon, never from kq, so cell order does not matter and
        // duplicate cells just write the same value again.
        var kq = (double[,])nguon.Clone();
        foreach (var (i, j) in cells)
        {
            // Cells outside the grid are skipped without error.
            if (i < 0 || j < 0 || i >= rows || j >= cols) continue;
            bool cot0 = i == 0, cotN = i == rows - 1, hang0 = j == 0, hangN = j == cols - 1;
            if ((cot0 || cotN) && (hang0 || hangN)) continue;          // ô góc của bảng giữ nguyên
            double trieu, hanh;
            // The cot flags test the first and last i (dimension 0), where only the j-neighbours
            // exist, so it interpolates along X; the hang flags use the i-neighbours along Y.
            // Inside the grid, left 10, right 20, up 30, down 50 give x=15, y=40, trieu=27.5.
            if (cot0 || cotN)
                trieu = Giua(nguon[i, j - 1], nguon[i, j + 1], map.X?.Values, j, dungTruc);
            else if (hang0 || hangN)
                trieu = Giua(nguon[i - 1, j], nguon[i + 1, j], map.Y?.Values, i, dungTruc);
            else
            {
                double x = Giua(nguon[i, j - 1], nguon[i, j + 1], map.X?.Values, j, dungTruc);
                double y = Giua(nguon[i - 1, j], nguon[i + 1, j], map.Y?.Values, i, dungTruc);
                trieu = (x + y) / 2;
            }
            // Weighted blend: value 10, trieu 30, strength 25 gives (10·75 + 30·25)/100 = 15;
            // strength 100 replaces the value fully.
            hanh = (nguon[i, j] * (100 - cuongDo) + trieu * cuongDo) / 100;
            kq[i, j] = VeBoiTho(map, hanh);
        }
        return kq;
    }

    /// <summary>
    /// Axis-weighted interpolation when the axis has values on both sides of i: axis 1000, 1500,
    /// 3000 with a=10, b=40 gives 10 + 30·500/2000 = 17.5. It falls back to the plain midpoint when
    /// the axis is off or missing, i is at an end, or the span is near zero or not finite.
    /// </summary>
    private static double Giua(double a, double b, double[] truc, int i, bool dungTruc)
    {
        if (dungTruc && truc != null && i > 0 && i + 1 < truc.Length)
        {
            double tong = truc[i + 1] - truc[i - 1], giua = truc[i] - truc[i - 1];
            if (!double.IsNaN(tong) && !double.IsInfinity(tong) && Math.Abs(tong) > 1e-15 &&
                !double.IsNaN(giua) && !double.IsInfinity(giua)) return a + (b - a) * giua / tong;
        }
        return (a + b) / 2;
    }

    private static double VeBoiTho(OlsMap map, double v)
    {
        // Float, bit, zero-factor and non-finite values are returned unchanged.
        if (map.Float || map.Bit || map.Factor == 0 || double.IsNaN(v) || double.IsInfinity(v)) return v;
        // Raw value truncated toward zero: Factor 0.5, Offset 0, v 7.9 gives 15.8 and then 15;
        // -3.7 would give -3.
        double hanhRaw = Math.Truncate((v - map.Offset) * (1 / map.Factor));
        double toiThieu, toiDa;
        // Elem 1 and 2 use 8- and 16-bit limits; any other Elem uses 32-bit limits.
        if (map.Elem == 1) { toiThieu = map.Signed ? -128 : 0; toiDa = map.Signed ? 127 : 255; }
        else if (map.Elem == 2) { toiThieu = map.Signed ? -32768 : 0; toiDa = map.Signed ? 32767 : 65535; }
        else { toiThieu = map.Signed ? int.MinValue : 0; toiDa = map.Signed ? int.MaxValue : uint.MaxValue; }
        // The clamp comes before the cast, and uint.MaxValue fits in a long.
        long raw = (long)Math.Max(toiThieu, Math.Min(toiDa, hanhRaw));
        return MapEditorForm.ThanhHien(map, raw);
    }
}
