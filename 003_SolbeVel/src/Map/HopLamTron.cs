using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Edit ▸ Round/limit values: round the selected cells to N decimals (up, down, nearest) or limit
/// them to a maximum / minimum. OK changes the values; Select (Yes) and Deselect (No) mark the
/// cells that lie within the limit instead.
/// </summary>
internal sealed class HopLamTron : MiroviaForm
{
    /// <summary>Functions 0–6; 5 and 6 (Highest / Lowest) are not available yet.</summary>
    internal static readonly string[] TenHam = [.. HopSuaNhieuMap.LAM_TRON, "Highest", "Lowest"];
    // Remembered for the session; Edit many maps reads and writes them too.
    internal static int HamNho = 1;
    internal static string ChuSoNho = "0", GiaTriNho = "0";
    internal readonly ComboBox OHam;
    internal readonly TextBox OChuSo, OGiaTri;
    internal readonly Button DongY, Chon, BoChon, Huy;

    internal int HamChon => OHam.SelectedIndex;

    internal HopLamTron()
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Text = "Round/limit values"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(356, 152);
        OHam = new() { Location = D(126, 10), Size = C(218, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        OHam.Items.AddRange(TenHam);
        OHam.SelectedIndex = HamNho >= 0 && HamNho < TenHam.Length ? HamNho : 1;
        OChuSo = new() { Text = ChuSoNho, Location = D(126, 42), Size = C(60, 23), TextAlign = HorizontalAlignment.Right };
        OGiaTri = new() { Text = GiaTriNho, Location = D(126, 74), Size = C(100, 23), TextAlign = HorizontalAlignment.Right };
        DongY = new() { Text = "&OK", Location = D(12, 116), Size = C(75, 24), DialogResult = DialogResult.OK };
        Chon = new() { Text = "&Select", Location = D(97, 116), Size = C(75, 24), DialogResult = DialogResult.Yes };
        BoChon = new() { Text = "&Deselect", Location = D(182, 116), Size = C(75, 24), DialogResult = DialogResult.No };
        Huy = new() { Text = "&Cancel", Location = D(269, 116), Size = C(75, 24), DialogResult = DialogResult.Cancel };
        var tip = new ToolTip();
        Disposed += (_, _) => tip.Dispose();
        tip.SetToolTip(OChuSo, "Decimal places kept (0 to 10).");
        tip.SetToolTip(Chon, "Selects the cells of the map that lie within the limit (Maximum / Minimum).");
        tip.SetToolTip(BoChon, "Deselects the cells of the map that lie within the limit (Maximum / Minimum).");
        Controls.AddRange([ new Label { Text = "Function:", Location = D(12, 14), AutoSize = true }, OHam,
            new Label { Text = "Desired precision:", Location = D(12, 46), AutoSize = true }, OChuSo,
            new Label { Text = "Value:", Location = D(12, 78), AutoSize = true }, OGiaTri,
            DongY, Chon, BoChon, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
        foreach (var c in new Control[] { OHam, OChuSo, OGiaTri }) c.TextChanged += (_, _) => CapNhat();
        OHam.SelectedIndexChanged += (_, _) => CapNhat();
        CapNhat();
    }

    // Precision for functions 0–2, a value for the limits; Select/Deselect only for Maximum/Minimum.
    private void CapNhat()
    {
        int ham = HamChon;
        OChuSo.Enabled = ham <= 2;
        OGiaTri.Enabled = ham >= 3;
        Chon.Enabled = BoChon.Enabled = ham is 3 or 4 && DocGiaTri(out _);
        DongY.Enabled = ham <= 2 ? DocChuSo(out _) : ham > 4 || DocGiaTri(out _);
    }

    /// <summary>Whole number up to 10; a negative precision counts as 0.</summary>
    internal bool DocChuSo(out int chuSo)
    {
        bool ok = int.TryParse((OChuSo.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out chuSo) && chuSo <= 10;
        chuSo = ok ? Math.Max(0, chuSo) : 0;
        return ok;
    }

    internal bool DocGiaTri(out double giaTri) => HopDoiTuyetDoi.DocSo(OGiaTri.Text, out giaTri);

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancel keeps the remembered choice.
        if (DialogResult != DialogResult.Cancel) { HamNho = HamChon; ChuSoNho = OChuSo.Text; GiaTriNho = OGiaTri.Text; }
        base.OnFormClosed(e);
    }

    /// <summary>The new value of one cell. Round down cuts toward 0, round up away from 0, nearest
    /// rounds halves away from 0; Maximum / Minimum clamp to <paramref name="giaTri"/>.</summary>
    internal static double ApDung(int ham, double v, int chuSo, double giaTri)
    {
        if (ham == 3) return double.IsNaN(v) ? v : Math.Min(v, giaTri);
        if (ham == 4) return double.IsNaN(v) ? v : Math.Max(v, giaTri);
        if (ham is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(ham), "Not available yet: Highest / Lowest.");
        // Whole numbers beyond 1e15 carry no decimals in a double; non-finite values stay.
        if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) >= 1e15) return v;
        int n = Math.Max(0, Math.Min(10, chuSo));
        // Decimal keeps the 15 significant digits of the shown value, so 1.15 stays 1.15 at two
        // digits instead of becoming 1.14 from 114.99999999999999.
        decimal d = (decimal)v, k = 1m;
        for (int i = 0; i < n; i++) k *= 10m;
        // Below decimal's range: only rounding up moves the value, to one step of the precision.
        if (d == 0m) return ham == 0 && v != 0 ? Math.Sign(v) / (double)k : 0;
        decimal x = d * k;
        x = ham switch
        {
            0 => x >= 0 ? Math.Ceiling(x) : Math.Floor(x),
            1 => Math.Truncate(x),
            _ => Math.Round(x, MidpointRounding.AwayFromZero),
        };
        return (double)(x / k);
    }

    /// <summary>Whether a value satisfies the limit: at most the Maximum (3), at least the Minimum (4).</summary>
    internal static bool TrongGioiHan(int ham, double v, double gioiHan)
        => ham == 3 ? v <= gioiHan : ham == 4 && v >= gioiHan;
}
