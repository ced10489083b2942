using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SolbeVel;
using SolbeVel.Cs;

namespace BeltaNix.App;

/// <summary>Hộp "Info about MIROVIA Tune…": phiên bản app, build, bản quyền và tài khoản giấy phép.</summary>
internal sealed class HopThongTinApp : MiroviaForm
{
    internal readonly Button Ok;
    internal readonly LinkLabel DangKy;
    internal readonly Label PhienBan;
    internal readonly Label BanDung;
    internal readonly Label GiayPhep;
    internal readonly Label HeThong;
    internal bool MoDangKy { get; private set; }
    private readonly Font _tieuDe;

    /// <summary>
    /// About dialog; closing it via the account link sets MoDangKy and returns DialogResult.Retry,
    /// so the caller can tell that from OK and open account settings.
    /// </summary>
    internal HopThongTinApp(string giayPhep, string taiKhoan)
    {
        Text = "Info about MIROVIA Tune"; Font = Ui.Body; BackColor = SystemColors.Control;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 510);
        // The heading font is created here and owned by the form, so it is disposed with the form
        // rather than by each heading label that shares it.
        _tieuDe = new Font(Font.FontFamily, 14F, FontStyle.Regular);
        Disposed += (_, _) => _tieuDe.Dispose();

        var goc = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 2 };
        goc.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        goc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        goc.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        goc.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

        var trai = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 14, 0) };
        trai.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        trai.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
        trai.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var logo = new Logo { Dock = DockStyle.Fill, AccessibleName = "MIROVIA Tune" };
        trai.Controls.Add(logo, 0, 0);
        var banQuyen = Nhan("Copyright © 2026 MIROVIA\r\n\r\nECU file editor");
        banQuyen.MaximumSize = new Size(126, 0);
        trai.Controls.Add(banQuyen, 0, 1);
        goc.Controls.Add(trai, 0, 0);

        var detail = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Margin = Padding.Empty };
        // Eight auto-sized rows hold the details; the ninth, percent row takes up leftover height
        // so the rows stay packed at the top.
        for (var i = 0; i < 8; i++)
            detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.Controls.Add(TieuDe("MIROVIA Tune"), 0, 0);
        PhienBan = Nhan("Version " + GiayPhepApp.PhienBanApp + " (" + RuntimeInformation.ProcessArchitecture + ")");
        detail.Controls.Add(PhienBan, 0, 1);
        var thongTinBuild = typeof(HopThongTinApp).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back to the app version when the assembly carries no informational version, so the
        // line never reads "Build: " with nothing after it.
        BanDung = Nhan("Build: " + (string.IsNullOrWhiteSpace(thongTinBuild) ? GiayPhepApp.PhienBanApp : thongTinBuild));
        detail.Controls.Add(BanDung, 0, 2);
        // "&&" shows a single ampersand; a lone "&" would be taken as a mnemonic marker.
        DangKy = new LinkLabel { Text = "Account && licence…", AutoSize = true, Margin = new Padding(0, 6, 0, 10) };
        // Retry is used as a separate result meaning "open account settings"; the caller must
        // check MoDangKy or Retry, not OK.
        DangKy.LinkClicked += (_, _) => { MoDangKy = true; DialogResult = DialogResult.Retry; Close(); };
        detail.Controls.Add(DangKy, 0, 3);
        detail.Controls.Add(TieuDe("Registration"), 0, 4);
        GiayPhep = Nhan((UiLanguage.Vietnamese ? "Tài khoản giấy phép: " : "License account: ")
            + (string.IsNullOrWhiteSpace(taiKhoan) ? "—" : taiKhoan) + "\r\n"
            + (UiLanguage.Vietnamese ? "Máy tính: " : "Computer: ") + Environment.MachineName + "\r\n"
            + (UiLanguage.Vietnamese ? "Tài khoản Windows: " : "Windows account: ")
            + Environment.UserName + "\r\n\r\n" + giayPhep);
        GiayPhep.Margin = new Padding(0, 0, 0, 18);
        detail.Controls.Add(GiayPhep, 0, 5);
        detail.Controls.Add(TieuDe("System"), 0, 6);
        HeThong = Nhan(RuntimeInformation.OSDescription + "\r\n" + RuntimeInformation.FrameworkDescription);
        detail.Controls.Add(HeThong, 0, 7);
        goc.Controls.Add(detail, 1, 0);

        Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
        goc.Controls.Add(Ok, 0, 1);
        goc.SetColumnSpan(Ok, 2);
        // OK is both the accept and cancel button, so Enter and Esc both close the dialog with OK.
        AcceptButton = CancelButton = Ok;
        Controls.Add(goc);
        // Nhãn tự đo theo chiều rộng client của khối: co nhãn mà không cho vượt quá.
        detail.SizeChanged += (_, _) =>
        {
            foreach (Control c in detail.Controls)
                if (c is Label l)
                    l.MaximumSize = new Size(Math.Max(1, detail.ClientSize.Width - l.Margin.Horizontal), 0);
        };
        UiLanguage.ApplyDialog(this);
        // Scaling is set last, after every control is added, so the 96 DPI base applies to the
        // whole finished layout.
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
    }

    private Label Nhan(string text)
        => new() { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };

    private Label TieuDe(string text)
    {
        // The English heading is translated here; plain Nhan text is not translated.
        var nhan = Nhan(UiLanguage.Text(text));
        nhan.Font = _tieuDe;
        nhan.ForeColor = SystemColors.HotTrack;
        nhan.Margin = new Padding(0, 0, 0, 8);
        return nhan;
    }

    private sealed class Logo : Control
    {
        internal Logo()
            => SetStyle(ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The brand is drawn at a quarter of the width high, e.g. 126 px wide gives 31 px; the
            // minimum of 1 keeps the height positive when the control has zero width.
            var s = Math.Max(1, ClientSize.Width / 4);
            MiroviaBrand.Draw(e.Graphics, new Rectangle(0, 10, ClientSize.Width, s), false, 1f);
        }
    }
}

/// <summary>Hộp "Info about plug-ins…": liệt kê các họ checksum đã cài.</summary>
internal sealed class HopThongTinPlugin : MiroviaForm
{
    internal const string TEN_LENH = "Calculate checksum";
    internal const string KHONG_DLL = "Only available if conflicts between two or more DLLs occurred "
                                    + "during startup — MIROVIA Tune loads no plug-in DLLs: its plug-ins are built into the program.";
    internal const string KHONG_THU_MUC = "MIROVIA Tune plug-ins are built into the program — there is no plug-in folder.";

    internal readonly Label NhanChecksum, NhanKhac;
    internal readonly ListView BangChecksum, BangKhac;
    internal readonly Button NutMoTa, Ok, NutXungDot, NutThuMuc, NutBatLai;
    /// <summary>Nếu có, được gọi thay MessageBox khi bấm Description: tham số là (tiêu đề, nội dung).</summary>
    internal Action<string, string> BaoThay;
    internal bool DaBatLai { get; private set; }
    private readonly ToolTip _tip;

    /// <summary>
    /// Layout uses absolute positions scaled by Dp; the table widths and button row are worked out
    /// together so the rightmost button lines up with the checksum table's right edge.
    /// </summary>
    internal HopThongTinPlugin()
    {
        _tip = new ToolTip { AutoPopDelay = 20000 };
        Text = "Info about plug-ins";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        HelpButton = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        // ToolTip là component chứ không phải Control nên không bị gỡ cùng form.
        Disposed += (_, _) => _tip.Dispose();

        NhanChecksum = new Label { Text = "The following checksum plug-ins are installed:", AutoSize = true, Location = new Point(Dp(11), Dp(11)) };
        BangChecksum = BangMoi(Dp(27), Dp(278));
        BangChecksum.Columns.Add("Productnumber", Dp(57));
        BangChecksum.Columns.Add("Name", Dp(182));
        BangChecksum.Columns.Add("Version", Dp(80));
        BangChecksum.Columns.Add("Date", Dp(121));
        BangChecksum.Columns.Add("Registered?", Dp(67));
        BangChecksum.Columns.Add("More", Dp(60));
        // This handler refers to NutMoTa, which is only assigned below; that is fine because the
        // event cannot fire before the constructor ends.
        BangChecksum.SelectedIndexChanged += (_, _) => NutMoTa.Enabled = BangChecksum.SelectedItems.Count > 0;
        NutMoTa = new Button { Text = "&Description...", Location = new Point(Dp(11), Dp(308)) };
        // Buttons are as wide as their text needs, never narrower than the base width, so
        // translated captions are not cut off.
        NutMoTa.Size = new Size(Math.Max(Dp(91), DoChu(NutMoTa)), Dp(21));
        NutMoTa.Click += (_, _) => MoTaDongChon();

        NhanKhac = new Label { Text = "The following other plug-ins are installed:", AutoSize = true, Location = new Point(Dp(11), Dp(345)) };
        BangKhac = BangMoi(Dp(367), Dp(122));
        BangKhac.Columns.Add("Productnumber", Dp(57));
        BangKhac.Columns.Add("Name", Dp(182));
        BangKhac.Columns.Add("Version", Dp(80));
        BangKhac.Columns.Add("Date", Dp(121));
        BangKhac.Columns.Add("Registered?", Dp(67));

        Ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        NutXungDot = new Button { Text = "DLL-&Conflicts...", Enabled = false };
        NutThuMuc = new Button { Text = "&Open plug-in folder...", Enabled = false };
        NutBatLai = new Button { Text = "Re-activate plugin..." };
        NutBatLai.Click += (_, _) => BatLai();
        _tip.SetToolTip(NutXungDot, KHONG_DLL);
        _tip.SetToolTip(NutThuMuc, KHONG_THU_MUC);
        _tip.SetToolTip(NutBatLai, "Switches on again the checksum plug-ins that were disabled because they caused"
                                 + " an exception while searching (otherwise they stay off until MIROVIA Tune is restarted).");
        var x = Dp(12); var y = Dp(501); var cao = Dp(23);
        foreach (var (nut, rong) in new[] { (Ok, 88), (NutXungDot, 97), (NutThuMuc, 105) })
        {
            nut.Bounds = new Rectangle(x, y, Math.Max(Dp(rong), DoChu(nut)), cao);
            // Each button starts 17 scaled px after the previous one's right edge.
            x = nut.Right + Dp(17);
        }
        // "Re-activate plugin…" kéo dãn tới cạnh phải bảng checksum (canh với nút Description).
        var phai = BangChecksum.Right;
        // If the text is wider than the space left, the button goes past the table edge; the check
        // below then widens the dialog and tables to match.
        NutBatLai.Bounds = new Rectangle(x, y, Math.Max(DoChu(NutBatLai), phai - x), cao);
        var rongCan = Math.Max(Dp(680), NutBatLai.Right + Dp(11));
        if (rongCan > Dp(680))
        {
            // The tables keep 11 px margins on each side, which is why 22 is taken off; the button
            // is then stretched again to the new table edge.
            BangKhac.Width = BangChecksum.Width = rongCan - Dp(22);
            NutBatLai.Width = BangChecksum.Right - NutBatLai.Left;
        }
        ClientSize = new Size(rongCan, Dp(536));
        // Columns are sized twice: now for a first layout, and again once shown, when the final
        // scaled widths are known.
        DatCot();
        Shown += (_, _) => DatCot();
        AcceptButton = CancelButton = Ok;
        Controls.AddRange([NhanChecksum, BangChecksum, NutMoTa, NhanKhac, BangKhac, Ok, NutXungDot, NutThuMuc, NutBatLai]);
        NapDong();
        UiLanguage.ApplyDialog(this);
    }

    /// <summary>Mỗi lần đổi DPI: đo lại độ rộng cột.</summary>
#if !MONO_WINFORMS
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        DatCot();
    }
#endif

    private void DatCot()
    {
        foreach (var bang in new[] { BangChecksum, BangKhac })
        {
            // Usable width inside the table's 3D border on both sides.
            var vung = bang.Width - SystemInformation.Border3DSize.Width * 2;
            var productnumber = Math.Max(Ui.Dp(this, 80), DoTieuDe("Productnumber"));
            var version = Math.Max(Ui.Dp(this, 65), DoTieuDe("Version"));
            var ngay = Math.Max(Ui.Dp(this, 70), DoTieuDe("Date"));
            var dky = Math.Max(Ui.Dp(this, 90), DoTieuDe("Registered?"));
            var more = ReferenceEquals(bang, BangChecksum) ? Math.Max(Ui.Dp(this, 60), DoTieuDe("More")) : 0;
            bang.Columns[0].Width = productnumber;
            // Name takes whatever width is left but never less than 120 scaled px, so narrow
            // tables scroll sideways instead of hiding the name.
            bang.Columns[1].Width = Math.Max(Ui.Dp(this, 120), vung - productnumber - version - ngay - dky - more);
            bang.Columns[2].Width = version;
            bang.Columns[3].Width = ngay;
            bang.Columns[4].Width = dky;
            if (ReferenceEquals(bang, BangChecksum)) bang.Columns[5].Width = more;
        }
    }

    private ListView BangMoi(int y, int cao)
        => new()
        {
            Location = new Point(Ui.Dp(this, 11), y), Size = new Size(Ui.Dp(this, 658), cao),
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };

    private int Dp(int px) => Ui.Dp(this, px);

    private int DoChu(Control c) => TextRenderer.MeasureText(UiLanguage.Text(c.Text).Replace("&", ""), Font).Width
        + Ui.Dp(this, 20);

    private int DoTieuDe(string en) => TextRenderer.MeasureText(UiLanguage.Text(en), Font).Width + Ui.Dp(this, 14);

    private void NapDong()
    {
        // The selection is remembered by product number text, because Clear discards the items and
        // their selected state.
        var chon = BangChecksum.SelectedItems.Count > 0 ? BangChecksum.SelectedItems[0].Text : null;
        BangChecksum.BeginUpdate();
        try
        {
            BangChecksum.Items.Clear();
            foreach (var ho in Router.CaiSan)
            {
                var sothe = GiayPhepApp.PluginChecksum(ho);
                var dong = new ListViewItem([sothe, Router.Label(ho), "", "",
                    DaDangKy(ho) ? T("Yes", "Có") : T("No", "Chưa"),
                    Router.LyDoTat(ho) == null ? "" : T("Disabled", "Đã tắt")])
                { Tag = ho };
                BangChecksum.Items.Add(dong);
                if (sothe == chon) dong.Selected = true;
            }
        }
        finally { BangChecksum.EndUpdate(); }
        NutMoTa.Enabled = BangChecksum.SelectedItems.Count > 0;
        // Re-activation is only offered while at least one built-in family is disabled.
        NutBatLai.Enabled = Router.CaiSan.Any(ho => Router.LyDoTat(ho) != null);
    }

    /// <summary>Plugin checksum đã có giấy phép cho lệnh tính checksum hay chưa.</summary>
    internal static bool DaDangKy(SolbeVel.Cs.Family ho)
        => GiayPhepApp.Hoi(TEN_LENH, GiayPhepApp.PluginChecksum(ho), default(DateTime?)).Mo;

    private static string T(string en, string vi) => UiLanguage.Vietnamese ? vi : en;

    /// <summary>Nội dung nút Description — hiện cả nếu plugin bị tự tắt ở phiên này (để biết tat vi sao).</summary>
    internal static string MoTa(SolbeVel.Cs.Family ho, bool daDangKy)
    {
        var ten = Router.Label(ho);
        var noi = new StringBuilder();
        noi.Append(GiayPhepApp.PluginChecksum(ho)).Append(" - ").Append(ten).Append("\r\n\r\n");
        noi.Append(T("Identifies " + ten + " files.", "Nhận ra file " + ten + ".")).Append("\r\n");
        noi.Append(daDangKy ? T("Registered: yes.", "Đã đăng ký: có.") : T("Registered: no.", "Đã đăng ký: chưa."))
           .Append("\r\n\r\n");
        noi.Append(T(Router.NangLuc(ho, false), Router.NangLuc(ho, true)));
        var tat = Router.LyDoTat(ho);
        if (tat != null)
            noi.Append("\r\n\r\n").Append(T(
                "Disabled until MIROVIA Tune is restarted: the plug-in caused an exception while searching ("
                    + tat + "). Re-activate plugin… switches it on again.",
                "Đã tự tắt tới khi mở lại MIROVIA Tune: plugin gây lỗi trong lúc dò ("
                    + tat + "). Re-activate plugin… bật lại."));
        return noi.ToString();
    }

    private void MoTaDongChon()
    {
        if (BangChecksum.SelectedItems.Count == 0) return;
        // Tag always holds the Family, set by NapDong.
        var ho = (SolbeVel.Cs.Family)BangChecksum.SelectedItems[0].Tag;
        var tieuDe = GiayPhepApp.PluginChecksum(ho) + " - " + Router.Label(ho);
        var noi = MoTa(ho, DaDangKy(ho));
        // When BaoThay is set it replaces the message box completely.
        if (BaoThay != null) { BaoThay(tieuDe, noi); return; }
        MessageBox.Show(this, noi, tieuDe, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BatLai()
    {
        // DaBatLai is only set when at least one plug-in was turned back on; the list is reloaded
        // either way.
        if (Router.KichHoatLai() > 0) DaBatLai = true;
        NapDong();
    }
}
