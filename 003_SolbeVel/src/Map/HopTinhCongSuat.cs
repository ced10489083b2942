using System.Globalization;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Window ▸ Calculate output: torque (Nm) and engine speed (RPM) give the power in kW and PS and
/// the torque in in-lbs. A tool window that stays open; the results follow every keystroke.
/// </summary>
internal sealed class HopTinhCongSuat : MiroviaForm
{
    /// <summary>In-lbs per Nm (1 in-lb = 0.112984829 Nm).</summary>
    internal const double INLB_MOI_NM = 1 / 0.112984829;

    internal readonly TextBox MoMen, VongQuay, Kw, Ps, InLbs;
    internal readonly Label Loi;

    internal HopTinhCongSuat()
    {
        Text = "Calculate output"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.FixedToolWindow; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var bang = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Ui.Dp(this, 10)) };
        TextBox O(string nhan, string donVi, bool chiDoc)
        {
            var o = Ui.Input(); o.Width = Ui.Dp(this, 110); o.TextAlign = HorizontalAlignment.Right; o.ReadOnly = chiDoc;
            int h = bang.RowCount++;
            bang.Controls.Add(Ui.Text(nhan), 0, h); bang.Controls.Add(o, 1, h); bang.Controls.Add(Ui.Text(donVi), 2, h);
            return o;
        }
        MoMen = O("Torque:", "Nm", false);
        VongQuay = O("Engine speed:", "RPM", false);
        Kw = O("Power:", "kW", true);
        Ps = O("", "PS", true);
        InLbs = O("Torque:", "In-Lbs", true);
        Loi = Ui.Text("", Ui.Danger);
        bang.Controls.Add(Loi, 0, bang.RowCount++); bang.SetColumnSpan(Loi, 3);
        var dong = Ui.Btn("Close", click: (_, _) => Close());
        var nut = Ui.Buttons(dong);
        bang.Controls.Add(nut, 0, bang.RowCount++); bang.SetColumnSpan(nut, 3);
        Controls.Add(bang);
        CancelButton = dong;
        MoMen.TextChanged += (_, _) => CapNhat();
        VongQuay.TextChanged += (_, _) => CapNhat();
        UiLanguage.ApplyDialog(this);
    }

    /// <summary>P[kW] = T[Nm] · n[RPM] · 2π / 60000; 100 Nm at 6000 RPM are 62.8 kW (85.4 PS).</summary>
    internal static (double Kw, double Ps, double InLbs) Tinh(double nm, double rpm)
    {
        double kw = nm * rpm * 2 * Math.PI / 60000;
        return (kw, kw * HopThuocTinhVersion.PS_MOI_KW, nm * INLB_MOI_NM);
    }

    /// <summary>A number ≥ 0, with a dot or a comma as decimal separator.</summary>
    static bool So(string s, out double v)
        => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0 && !double.IsInfinity(v);

    void CapNhat()
    {
        bool coMoMen = So(MoMen.Text, out double nm), coVong = So(VongQuay.Text, out double rpm);
        string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        // Each result needs only its own inputs: in-lbs from the torque alone.
        var kq = Tinh(nm, rpm);
        Kw.Text = coMoMen && coVong ? F(kq.Kw) : "";
        Ps.Text = coMoMen && coVong ? F(kq.Ps) : "";
        InLbs.Text = coMoMen ? F(kq.InLbs) : "";
        Loi.Text = !coMoMen && MoMen.Text.Trim().Length > 0 || !coVong && VongQuay.Text.Trim().Length > 0
            ? "Enter numbers ≥ 0 (e.g. 320 Nm, 4000 RPM)." : "";
    }
}
