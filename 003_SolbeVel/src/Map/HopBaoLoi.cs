using System.IO;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>Hộp <b>báo lỗi</b> — người dùng mô tả vấn đề và xem TRƯỚC đúng nội dung sẽ lưu, rồi
/// lưu thành gói .zip để tự gửi đi; hộp không gửi gì đi cả.
///
/// Nội dung chọn được theo từng mục (lệnh gần đây, lỗi đã ghi); mỗi lệnh và lỗi đều đi qua
/// <see cref="LocBaoLoi.Loc"/> trước khi vào hộp. Nơi lưu gợi ý là Desktop.</summary>
internal sealed class HopBaoLoi : MiroviaForm {
    /// <summary>
    /// Test hook that receives the dialog; nothing in this dialog calls it, so any effect depends
    /// on code that reads it.
    /// </summary>
    internal static Action<HopBaoLoi>? Thay;

    /// <summary>Cho kiểm thử: thay hộp chọn file gói (nhận tên gợi ý, trả về đường dẫn lưu; null =
    /// huỷ). Mặc định là <see cref="SaveFileDialog"/>.</summary>
    internal static Func<string, string?>? ChonFileThay;

    internal readonly TextBox MoTa, NoiDung;
    internal readonly CheckBox KemLoi, KemLenh;
    internal readonly Button Luu, Huy;
    internal readonly Label Loi;
    private readonly ThongTinMay _may;
    private readonly IReadOnlyList<TuRieng> _tuRieng;
    private readonly IReadOnlyList<string> _lenhLoc, _loiLoc;
    private readonly DateTime _luc;

    protected override bool CoGianVuaMan => true;

    /// <summary>Tên file gói nếu người dùng đã lưu; null nếu chưa lưu.</summary>
    internal string? DaLuu { get; private set; }

    /// <summary>Nội dung cuối cùng (xem ở khung trên) — đọc được sau khi đóng hộp qua kết quả OK.</summary>
    internal string Json { get; private set; } = "";

    /// <param name="luc">Thời điểm ghim vào nội dung và tên file gói gợi ý.</param>
    internal HopBaoLoi(ThongTinMay may, IReadOnlyList<string> lenh, IReadOnlyList<string> loi,
        IReadOnlyList<TuRieng> tuRieng, DateTime luc)
    {
        // A null machine info or private-word list becomes an empty default, so later steps never
        // have to check for null.
        _may = may ?? new ThongTinMay();
        _tuRieng = tuRieng ?? Array.Empty<TuRieng>();
        _luc = luc;
        // Lệnh và lỗi đi qua bộ lọc trước khi vào hộp.
        _lenhLoc = (lenh ?? Array.Empty<string>()).Select(x => LocBaoLoi.Loc(x, _tuRieng)).ToList();
        _loiLoc = (loi ?? Array.Empty<string>()).Select(x => LocBaoLoi.Loc(x, _tuRieng)).ToList();

        Text = "Create problem report";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        ClientSize = new Size(680, 600);
        MinimumSize = new Size(520, 460);

        var tl = new TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
        };
        tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Them(new Label
        {
            AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 8),
            Text = "Nothing is sent. The report is saved as a .zip file and you decide whom to send it to. " +
                "ECU files, projects and map data are never included. Paths, file names, the machine name, " +
                "the Windows account, e-mail addresses, the licence account, VIN and client details are removed. " +
                "The box below shows exactly what is saved.",
        });
        Them(new Label
        {
            Text = "Describe the problem (what you did, what you expected, what happened):", AutoSize = true,
            Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 2),
        });
        MoTa = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill, Height = 90 };
        Them(MoTa, SizeType.Absolute, 96);

        var hop = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true, Margin = new Padding(0, 4, 0, 2),
        };
        // The count shows the filtered entries; with zero entries the box stays checked but
        // disabled, and CapNhat then adds an empty list.
        KemLoi = new CheckBox { Text = $"Include recorded errors ({_loiLoc.Count})", AutoSize = true, Checked = true, Enabled = _loiLoc.Count > 0 };
        KemLenh = new CheckBox { Text = $"Include recent commands ({_lenhLoc.Count})", AutoSize = true, Checked = true, Enabled = _lenhLoc.Count > 0 };
        hop.Controls.Add(KemLoi);
        hop.Controls.Add(KemLenh);
        Them(hop);

        Them(new Label
        {
            Text = "Content of the report:", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(3, 4, 3, 2),
        });
        NoiDung = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Dock = DockStyle.Fill, Font = Ui.Mono,
            BackColor = SystemColors.Window,
        };
        Them(NoiDung, SizeType.Percent, 100);

        Loi = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.Firebrick, Margin = new Padding(3, 4, 3, 0) };
        Them(Loi);

        var duoi = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 0),
        };
        Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
        Luu = new Button { Text = "Save report…", AutoSize = true, MinimumSize = new Size(100, 0) };
        duoi.Controls.Add(Huy);
        duoi.Controls.Add(Luu);
        Them(duoi);

        Controls.Add(tl);
        CancelButton = Huy;

        // Xem trước là cái người dùng đánh giá — vẽ lại mỗi lần đổi mô tả hoặc tick.
        MoTa.TextChanged += (_, _) => CapNhat();
        KemLoi.CheckedChanged += (_, _) => CapNhat();
        KemLenh.CheckedChanged += (_, _) => CapNhat();

        // The dialog closes with OK only after the file is written; a cancel or a failed write
        // keeps it open with the error shown.
        Luu.Click += (_, _) => { if (BamLuu()) { DialogResult = DialogResult.OK; Close(); } };

        // Runs once before any events fire, so Json and the preview are filled even if the user
        // never types.
        CapNhat();
        // Set after the controls are built, so the DPI scaling applies to the finished layout.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;

        void Them(Control c, SizeType kieu = SizeType.AutoSize, float cao = 0f)
        {
            tl.RowStyles.Add(new RowStyle(kieu, cao));
            // Each call adds one row style and puts the control in that new row, so rows appear in
            // call order.
            tl.Controls.Add(c, 0, tl.RowStyles.Count - 1);
        }
    }

    /// <summary>Dựng lại JSON từ nội dung đang nhập rồi hiện lên khung (xuống dòng CRLF). Mục không
    /// đính kèm thì truyền danh sách rỗng.</summary>
    internal void CapNhat()
    {
        var may = _may;
        var moTa = MoTa.Text;
        var lenh = KemLenh.Checked ? _lenhLoc : Array.Empty<string>();
        var loi = KemLoi.Checked ? _loiLoc : Array.Empty<string>();
        // Json is rebuilt on every change, so what is saved is always the text shown at that
        // moment.
        Json = BaoLoi.TaoJson(may, moTa, lenh, loi, _tuRieng, _luc, true, true);
        // Line endings are normalised to CRLF in two steps, so existing CRLF pairs are not
        // doubled; a multiline TextBox needs CRLF to break lines.
        NoiDung.Text = Json.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>Mở hộp chọn nơi lưu (tên gợi ý, lọc .zip, hỏi ghi đè) rồi ghi file.
    /// Trả false nếu người dùng huỷ hoặc không ghi được.</summary>
    internal bool BamLuu()
    {
        var ten = BaoLoi.TenFileGoiY(_luc);
        string? file;
        // When the test hook is set, the system dialog is skipped entirely.
        if (ChonFileThay != null) file = ChonFileThay(ten);
        else
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Save problem report",
                Filter = "Problem report (*.zip)|*.zip",
                FileName = ten,
                OverwritePrompt = true,
            };
            // Vị trí gợi ý: Desktop.
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            file = dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }
        // Covers both a cancel (null) and a blank path returned by the hook.
        if (string.IsNullOrWhiteSpace(file)) return false;
        try
        {
            // Zips the last previewed Json; the timestamp fixed at construction is passed again,
            // so the content and suggested name match.
            File.WriteAllBytes(file, BaoLoi.TaoZip(Json, _luc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Loi.Text = "Could not save the report: " + ex.Message;
            return false;
        }
        DaLuu = file;
        return true;
    }
}
