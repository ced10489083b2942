/*
 * Three modal dialogs built on MiroviaForm. HopDocBanCuu runs a supplied action on a thread-pool
 * task as soon as it is shown, with a marquee bar and a status line. It keeps any exception in Loi
 * and closes itself when the action ends. HopCuuDuAn shows a text report built from a
 * KetQuaCuuDuAn, with a save button that returns OK and a cancel button. HopDanhSachPhien lists
 * names, renames the selected one through the HoiTen callback, and moves it up or down with the
 * painted NutMuiTen buttons. Each move is mirrored in ThuTu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed class HopDocBanCuu : MiroviaForm
{
    private readonly Action _doc;
    /// <summary>
    /// _xong is set only in OnShown's finally block, and OnFormClosing reads it to refuse user
    /// closes while the action runs. Loi stays null unless the action threw; callers read it after
    /// the dialog has closed.
    /// </summary>
    private bool _xong; internal Exception Loi { get; private set; }

    internal readonly Label Meo;
    internal readonly Label TrangThai;

    internal HopDocBanCuu(Action doc, string meo,
        string trangThai = "Reading and checking the project…",
        string tieuDe = "Rescue project")
    {
        _doc = doc; Text = tieuDe; Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        // The dialog's height is 85 without a tip and 175 with one, both passed through Ui.Dp, so
        // the hidden Meo row takes no space.
        ClientSize = new Size(Ui.Dp(this, 430), Ui.Dp(this, string.IsNullOrEmpty(meo) ? 85 : 175));

        var ban = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            Padding = new Padding(Ui.Dp(this, 12)) };
        ban.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The status row sizes to its label, the progress bar gets a fixed 25, and the tip row
        // takes whatever height is left.
        ban.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, 25)));
        ban.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        TrangThai = new Label { Text = trangThai, AutoSize = false,
            AutoEllipsis = true, UseMnemonic = false, Dock = DockStyle.Fill,
            Height = Ui.Dp(this, 22), Margin = new Padding(0) };
        ban.Controls.Add(TrangThai, 0, 0);
        ban.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Fill }, 0, 1);
        Meo = new Label { Text = meo ?? "", Dock = DockStyle.Fill,
            UseMnemonic = false, Visible = !string.IsNullOrEmpty(meo) };
        ban.Controls.Add(Meo, 0, 2);
        Controls.Add(ban);
    }

    internal void DatTrangThai(string s)
    {
        // With no window handle yet, BeginInvoke cannot post, so the text is dropped. The catch
        // covers a handle destroyed between this check and the call, letting the worker thread
        // call this at any time.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke((Action)(() => { if (!IsDisposed) TrangThai.Text = s ?? ""; })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The handler is async void, so the UI thread returns to its message loop and keeps the
    /// marquee moving while _doc runs on the thread pool. A failure is stored in Loi, not rethrown,
    /// and the finally block closes the dialog whatever the outcome.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try { await Task.Run(_doc); }
        catch (Exception ex) { Loi = ex; }
        finally { _xong = true; if (!IsDisposed) Close(); }
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only UserClosing is blocked until the work ends. Because OnShown sets _xong before
        // calling Close, its own close goes through.
        if (!_xong && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
    }
}

internal sealed class HopCuuDuAn : MiroviaForm
{
    internal readonly TextBox BaoCao;
    internal readonly Button NutLuu;
    internal readonly Button NutHuy;

    internal HopCuuDuAn(string ten, KetQuaCuuDuAn kq)
    {
        BaoCao = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            BackColor = SystemColors.Window, TabStop = false };
        NutLuu = new Button { DialogResult = DialogResult.OK, Height = 26 };
        NutHuy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Height = 26 };

        Text = "Rescue project"; Font = Ui.Body; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
        ClientSize = new Size(620, 380); MinimumSize = new Size(460, 300);
        // The label reflects whether a rescued HoSo exists or only images can be saved.
        NutLuu.Text = kq.HoSo is not null ? "&Save rescued project…" : "&Save images…";
        BaoCao.Text = NoiDung(kq);

        var ban = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3,
            Padding = new Padding(12, 10, 12, 10) };
        ban.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        ban.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ban.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ban.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ban.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        ban.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var loi = new Label { Text = "Some data of " + ten +
            " could be rescued. The damaged file is not changed; the rescued data is saved to " +
            "a new file. Please check any rescued data carefully before actually using it.",
            AutoSize = true,
            MaximumSize = new Size(Ui.Dp(this, 596), 0), Margin = new Padding(0, 0, 0, 8) };
        ban.Controls.Add(loi, 0, 0); ban.SetColumnSpan(loi, 3);
        ban.Controls.Add(BaoCao, 0, 1); ban.SetColumnSpan(BaoCao, 3);
        (NutLuu.Margin, NutHuy.Margin) = (new Padding(8, 10, 0, 0), new Padding(8, 10, 0, 0));
        ban.Controls.Add(NutLuu, 1, 2); ban.Controls.Add(NutHuy, 2, 2);
        Controls.Add(ban);
        AcceptButton = NutLuu;
        CancelButton = NutHuy;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Each button is at least 120 (or 90) wide through Ui.Dp, or wider when its measured text
        // plus 40 needs more room.
        NutLuu.Width = Math.Max(Ui.Dp(this, 120), TextRenderer.MeasureText(NutLuu.Text, Font).Width + Ui.Dp(this, 40));
        NutHuy.Width = Math.Max(Ui.Dp(this, 90), TextRenderer.MeasureText(NutHuy.Text, Font).Width + Ui.Dp(this, 40));
    }
    protected override bool CoGianVuaMan => true;

    /// <summary>
    /// The report lists one bullet per DaCuu and Mat entry. For example, LyDoHong "bad header",
    /// DaCuu ["a"] and an empty Mat give "Damage found: bad header", a blank line, "Rescued:", "  •
    /// a", a blank line, "Lost:", "  • Nothing.". TrimEnd drops the last CRLF. An empty DaCuu
    /// leaves the Rescued heading with no bullets.
    /// </summary>
    internal static string NoiDung(KetQuaCuuDuAn kq)
    {
        var b = new System.Text.StringBuilder();
        b.Append("Damage found: ").Append(kq.LyDoHong).Append("\r\n\r\nRescued:\r\n");
        foreach (var t in kq.DaCuu) b.Append("  • ").Append(t).Append("\r\n");
        b.Append("\r\nLost:\r\n");
        if (kq.Mat.Count == 0) b.Append("  • Nothing.\r\n");
        foreach (var t in kq.Mat) b.Append("  • ").Append(t).Append("\r\n");
        return b.ToString().TrimEnd();
    }
}

internal sealed class HopDanhSachPhien : MiroviaForm
{
    /// <summary>
    /// These colours come from MiroviaTheme when it is enabled, and otherwise are fixed RGB values.
    /// </summary>
    internal static Color NenDanhSach => MiroviaTheme.Enabled
        ? MiroviaTheme.Canvas : Color.FromArgb(253, 253, 253);
    internal static Color MuiTenSang => MiroviaTheme.Enabled ? MiroviaTheme.Ink : Color.FromArgb(0, 0, 0);
    internal static Color MuiTenXam => MiroviaTheme.Enabled ? MiroviaTheme.Muted : Color.FromArgb(160, 160, 160);
    internal readonly ListView Ds;
    internal readonly Button Sua, Ok, Huy;
    internal readonly HopDanhSachPhien.NutMuiTen Len, Xuong;
    /// <summary>
    /// ThuTu[k] is the original index of the name now at row k. It starts as 0..n-1 and is swapped
    /// in step with Ten, so the caller can map the final order back.
    /// </summary>
    internal readonly List<int> ThuTu;
    internal readonly List<string> Ten;
    /// <summary>
    /// -1 means no row is selected. SelectedIndexChanged and Chon keep this in step with the list.
    /// </summary>
    private int _chon = -1;
    /// <summary>
    /// HoiTen gets the current name and returns the new one. If it returns null or whitespace, the
    /// name stays unchanged. If HoiTen is unset, renaming does nothing.
    /// </summary>
    internal Func<string, string> HoiTen;

    internal HopDanhSachPhien(IEnumerable<string> ten)
    {
        // Null names become empty strings, so Ten, ThuTu and the list items always have the same
        // count.
        Ten = (ten ?? Enumerable.Empty<string>()).Select(t => t ?? "").ToList();
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        ThuTu = Enumerable.Range(0, Ten.Count).ToList();
        Text = "Edit list"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; Font = Ui.Body;
        BackColor = SystemColors.Control; ClientSize = new Size(Ui.Dp(this, 710), Ui.Dp(this, 286));

        Ds = new ListView { View = View.Details, HeaderStyle = ColumnHeaderStyle.None,
            FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Location = D(11, 11), Size = C(611, 237),
            BackColor = NenDanhSach };
        Ds.Columns.Add("", Ds.ClientSize.Width - Ui.Dp(this, 4));
        foreach (var t in Ten) Ds.Items.Add(new ListViewItem(t));
        Sua = new Button { Text = "&Edit...", Location = D(624, 11), Size = C(75, 23) };
        Len = new NutMuiTen(true) { Location = D(623, 202), Size = C(77, 23) };
        Xuong = new NutMuiTen(false) { Location = D(623, 226), Size = C(77, 23) };
        Ok = new Button { Text = "&OK", DialogResult = DialogResult.OK,
            Location = D(11, 252), Size = C(75, 23) };
        Huy = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel,
            Location = D(92, 252), Size = C(75, 23) };
        AcceptButton = Ok; CancelButton = Huy;

        Ds.SelectedIndexChanged += (s, e) => { _chon = Ds.SelectedIndices.Count > 0 ? Ds.SelectedIndices[0] : -1; CapNhatNut(); };
        Ds.DoubleClick += (s, e) => DoiTen();
        Sua.Click += (s, e) => DoiTen();
        Len.Click += (s, e) => Doi(-1);
        Xuong.Click += (s, e) => Doi(1);
        Controls.AddRange(new Control[] { Ds, Sua, Len, Xuong, Ok, Huy });
        CapNhatNut();
    }
    internal int DongChon => _chon;
    /// <summary>
    /// Chon clears every selection, then selects i only when it is in range; otherwise it records
    /// -1. EnsureVisible is skipped until the list has a handle.
    /// </summary>
    internal void Chon(int i)
    {
        foreach (ListViewItem m in Ds.Items) m.Selected = false;
        bool ok = i >= 0 && i < Ds.Items.Count;
        if (ok)
        {
            Ds.Items[i].Selected = true; Ds.Items[i].Focused = true;
            if (Ds.IsHandleCreated) Ds.EnsureVisible(i);
        }
        _chon = ok ? i : -1;
        CapNhatNut();
    }
    private void CapNhatNut()
    {
        int n = DongChon;
        // Up is off at row 0 or with no selection, and Down is off at the last row. With 3 rows
        // and row 2 chosen, Up is on and Down is off.
        Len.Enabled = n > 0;
        Xuong.Enabled = n >= 0 && n < Ds.Items.Count - 1;
    }
    internal void DoiTen()
    {
        int n = DongChon;
        if (n < 0 || HoiTen is null) return;
        string moi = HoiTen(Ten[n]);
        if (moi == null || moi.Trim().Length == 0) return;
        // The name is stored untrimmed; trimming only decides whether it is blank.
        Ten[n] = moi;
        Ds.Items[n].Text = moi;
    }
    internal void Doi(int huong)
    {
        // A huong of -1 moves the row up and +1 moves it down. For example, i=2 and huong=-1 give
        // j=1: rows 2 and 1 swap in Ten and ThuTu, and the selection follows to row 1.
        int i = DongChon, j = i + huong;
        if (i < 0 || j < 0 || j >= Ten.Count) return;
        (Ten[i], Ten[j]) = (Ten[j], Ten[i]);
        (ThuTu[i], ThuTu[j]) = (ThuTu[j], ThuTu[i]);
        Ds.Items[i].Text = Ten[i]; Ds.Items[j].Text = Ten[j];
        Chon(j);
    }

    /// <summary>
    /// A flat, borderless button that draws an arrow glyph in place of text.
    /// </summary>
    internal sealed class NutMuiTen : Button
    {
        private readonly bool _len;
        internal NutMuiTen(bool len)
        { _len = len; FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            TabStop = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var lai = new SolidBrush(BackColor)) g.FillRectangle(lai, ClientRectangle);
            // c is the glyph's pixel unit, DeviceDpi/96 rounded and at least 1. At 144 dpi, 1.5
            // rounds to 2; at 120 dpi, 1.25 gives 1.
            int c = Math.Max(1, (int)Math.Round(this.DeviceDpi / 96.0));
            // The glyph is 11c wide and 9c tall, centred in the button.
            int baseX = (Width - 11 * c) / 2, baseY = (Height - 9 * c) / 2;
            using var but = new SolidBrush(Enabled ? MuiTenSang : MuiTenXam);
            // There are six bars of widths 1, 3, 5 … 11 units, each centred on unit column 5. For
            // up they widen downward from the tip at row 0; for down, row i is drawn at 8-i.
            for (int i = 0; i < 6; i++)
            {
                int j = 2 * i + 1;
                int yo = _len ? baseY + i * c : baseY + (8 - i) * c;
                g.FillRectangle(but, baseX + (5 - i) * c, yo, j * c, c);
            }
            // A 3×3 stem on columns 4–6 fills rows 6–8 under an up arrow, or rows 0–2 above a down
            // arrow.
            int yc = _len ? baseY + 6 * c : baseY;
            g.FillRectangle(but, baseX + 4 * c, yc, 3 * c, 3 * c);
        }
    }
}
