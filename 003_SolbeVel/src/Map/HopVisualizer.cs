using System.Diagnostics;
using System.Globalization;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Window ▸ Visualizer: plays back a recorded log (.csv, <see cref="NhatKyObd"/>). One channel is
/// taken as the map's X axis (columns) and one as its Y axis (rows); at the playback time their
/// values give the working point, the interpolated map value, and the dot that the map tables
/// draw (<see cref="DiemTren"/>). No hardware connection; nothing is written.
/// </summary>
internal sealed class HopVisualizer : MiroviaForm
{
    const string KHONG_KENH = "—";

    /// <summary>The current map and its values, asked on every refresh.</summary>
    internal Func<(OlsMap? Map, double[,]? GiaTri)>? LayMap;
    /// <summary>Called whenever the working point may have moved (time, channels, log).</summary>
    internal Action? DaDoiDiem;

    internal NhatKyObd? NhatKy { get; private set; }
    /// <summary>Playback time in seconds of the log.</summary>
    internal double ThoiGian { get; private set; }

    internal readonly ComboBox KenhX, KenhY;
    internal readonly TrackBar Thanh;
    internal readonly Button MoFile, Chay;
    internal readonly Label DongFile, TrucX, TrucY, DongThoiGian, DongGiaTri;
    private readonly System.Windows.Forms.Timer _dongHo = new() { Interval = 100 };
    private readonly Stopwatch _dongChay = new();
    private bool _dangDat;

    internal HopVisualizer()
    {
        Text = "Visualizer"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.SizableToolWindow; ShowInTaskbar = false; HelpButton = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(Ui.Dp(this, 460), Ui.Dp(this, 250));
        MinimumSize = new Size(Ui.Dp(this, 360), Ui.Dp(this, 270));
        var bang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(Ui.Dp(this, 8)) };
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        void Dong(Control a, Control? b, Control? c = null, bool tran = false)
        {
            int h = bang.RowCount++;
            bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bang.Controls.Add(a, 0, h);
            if (b != null) bang.Controls.Add(b, 1, h);
            if (c != null) bang.Controls.Add(c, 2, h);
            if (tran) bang.SetColumnSpan(b ?? a, b == null ? 3 : 2);
        }
        MoFile = Ui.Btn("Open log…", click: (_, _) => ChonFile());
        DongFile = Ui.Text("No log open (.csv with a \"Time\" column).", Ui.Muted);
        Dong(MoFile, DongFile, tran: true);
        ComboBox Kenh() { var c = Ui.Pick(KHONG_KENH); c.Dock = DockStyle.Fill; c.SelectedIndexChanged += (_, _) => CapNhat(); return c; }
        KenhX = Kenh(); TrucX = Ui.Text("", Ui.Muted);
        KenhY = Kenh(); TrucY = Ui.Text("", Ui.Muted);
        Dong(Ui.Text("X axis (columns):"), KenhX, TrucX);
        Dong(Ui.Text("Y axis (rows):"), KenhY, TrucY);
        Chay = Ui.Btn("Play", click: (_, _) => DaoChay());
        Thanh = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, Minimum = 0, Maximum = 0, Enabled = false };
        Thanh.ValueChanged += (_, _) => { if (!_dangDat && NhatKy is { SoMau: > 0 } nk) DatThoiGian(nk.ThoiGian[Thanh.Value]); };
        Dong(Chay, Thanh, tran: true);
        DongThoiGian = Ui.Text(""); DongGiaTri = Ui.Text("");
        Dong(DongThoiGian, null, tran: true);
        Dong(DongGiaTri, null, tran: true);
        Dong(Ui.Text("No hardware connection; nothing is written.", Ui.Muted), null, tran: true);
        Controls.Add(bang);
        _dongHo.Tick += (_, _) => Buoc();
        Activated += (_, _) => CapNhat();
        FormClosed += (_, _) => _dongHo.Stop();
        Disposed += (_, _) => _dongHo.Dispose();
        CapNhat();
        UiLanguage.ApplyDialog(this);
    }

    /// <summary>Where the working point lies on <paramref name="m"/>, or null without a log, channels or a usable axis.</summary>
    internal DiemMap? DiemTren(OlsMap m, double[,] giaTri) => DiemTai(NhatKy, Kenh(KenhX), Kenh(KenhY), ThoiGian, m, giaTri);

    /// <summary>
    /// The point of map <paramref name="m"/> at log time <paramref name="t"/>: the X channel's
    /// value located on the column axis, the Y channel's on the row axis (each channel holding its
    /// last sample at or before t), and the map value interpolated there.
    /// </summary>
    internal static DiemMap? DiemTai(NhatKyObd? nk, KenhObd? x, KenhObd? y, double t, OlsMap? m, double[,]? giaTri)
        => nk == null || m == null || giaTri == null ? null : NoiSuyMap.Tinh(m, giaTri, nk.GiaTri(x, t), nk.GiaTri(y, t));

    /// <summary>Takes a log; channel choices are kept where the new log has channels of the same name.</summary>
    internal void NapNhatKy(NhatKyObd nk)
    {
        DungChay();
        string cuX = KenhX.Text, cuY = KenhY.Text;
        NhatKy = nk;
        foreach (var c in new[] { KenhX, KenhY })
        {
            c.Items.Clear(); c.Items.Add(KHONG_KENH);
            c.Items.AddRange(nk.Kenh.Select(k => (object)k.Ten).ToArray());
        }
        KenhX.SelectedIndex = Math.Max(0, KenhX.Items.IndexOf(nk.TheoTen(cuX)?.Ten ?? KHONG_KENH));
        KenhY.SelectedIndex = Math.Max(0, KenhY.Items.IndexOf(nk.TheoTen(cuY)?.Ten ?? KHONG_KENH));
        DongFile.Text = (nk.DuongDan.Length > 0 ? Path.GetFileName(nk.DuongDan) + ": " : "")
            + nk.SoMau + " samples, " + nk.Kenh.Count + " channels, " + So(nk.Cuoi - nk.Dau) + " s";
        DongFile.ForeColor = Ui.Ink;
        _dangDat = true;
        Thanh.Maximum = Math.Max(0, nk.SoMau - 1); Thanh.Value = 0; Thanh.Enabled = nk.SoMau > 1;
        _dangDat = false;
        DatThoiGian(nk.Dau);
    }

    /// <summary>Refreshes the axis names of the current map, the time and the readout, then the dots.</summary>
    internal void CapNhat()
    {
        var (m, giaTri) = LayMap?.Invoke() ?? (null, null);
        string Truc(OlsAxis? a) => a == null ? "" : (a.Name + (string.IsNullOrWhiteSpace(a.Unit) ? "" : " [" + a.Unit.Trim() + "]")).Trim();
        TrucX.Text = Truc(m?.X); TrucY.Text = Truc(m?.Y);
        var nk = NhatKy;
        Chay.Enabled = nk is { SoMau: > 1 };
        DongThoiGian.Text = nk == null ? "" : "Time: " + So(ThoiGian) + " s of " + So(nk.Cuoi) + " s";
        string GiaKenh(ComboBox c) => Kenh(c) is { } k && nk!.GiaTri(k, ThoiGian) is { } v ? k.Ten + " = " + So(v) : "";
        if (nk == null) DongGiaTri.Text = "";
        else if (m == null || giaTri == null) DongGiaTri.Text = "No map is open.";
        else
        {
            string kenh = string.Join(" · ", new[] { GiaKenh(KenhX), GiaKenh(KenhY) }.Where(s => s.Length > 0));
            DongGiaTri.Text = (kenh.Length > 0 ? kenh + " → " : "") + (DiemTai(nk, Kenh(KenhX), Kenh(KenhY), ThoiGian, m, giaTri) is { } d
                ? m.Name + " = " + So(d.GiaTri) + " (row " + So(d.Hang + 1) + ", column " + So(d.Cot + 1) + ")"
                : "no working point on " + m.Name + " — choose the channels of its axes.");
        }
        DaDoiDiem?.Invoke();
    }

    KenhObd? Kenh(ComboBox c) => c.SelectedIndex > 0 ? NhatKy?.TheoTen(c.Text) : null;

    static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    void ChonFile()
    {
        using var hop = new OpenFileDialog { Title = "Open log", Filter = "Log files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*" };
        if (hop.ShowDialog(this) != DialogResult.OK) return;
        try { NapNhatKy(NhatKyObd.Doc(hop.FileName)); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            DongFile.Text = Path.GetFileName(hop.FileName) + ": " + e.Message;
            DongFile.ForeColor = Ui.Danger;
        }
    }

    void DatThoiGian(double t)
    {
        ThoiGian = t;
        if (NhatKy is { SoMau: > 0 } nk)
        {
            _dangDat = true;
            Thanh.Value = Math.Max(0, Math.Min(Thanh.Maximum, nk.ChiSoTai(t)));
            _dangDat = false;
        }
        CapNhat();
    }

    void DaoChay()
    {
        if (_dongHo.Enabled) { DungChay(); return; }
        if (NhatKy is not { SoMau: > 1 } nk) return;
        // Playing from the end starts over.
        if (ThoiGian >= nk.Cuoi) DatThoiGian(nk.Dau);
        _dongChay.Restart(); _dongHo.Start(); Chay.Text = "Pause";
    }

    void DungChay() { _dongHo.Stop(); _dongChay.Reset(); Chay.Text = "Play"; }

    /// <summary>Playback in real time: the log time advances by the time passed since the last tick.</summary>
    void Buoc()
    {
        if (NhatKy is not { } nk) { DungChay(); return; }
        double troi = _dongChay.Elapsed.TotalSeconds;
        _dongChay.Restart();
        double t = Math.Min(nk.Cuoi, ThoiGian + troi);
        if (t >= nk.Cuoi) DungChay();
        DatThoiGian(t);
    }
}
