using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;
/// Hộp thoại Nhập file: các định dạng lấy từ danh sách định dạng.
/// AUTO đoán theo nội dung file.
sealed class HopNhapFile : MiroviaForm
{
    internal readonly ListView DanhSach;
    internal readonly Label OGhiChu;
    internal readonly Button NutOk;
    /// <summary>
    /// This is fixed at construction, so the version note does not follow later changes to the open
    /// project.
    /// </summary>
    readonly bool _coDuAnMo; // có dự án đang mở → ghi chú thêm về phiên bản
    internal readonly string TepDangNhap;
    DinhDangFile _chon;

    /// Ghi chú khi có dự án đang mở: định dạng khoá cấu trúc → file mở thành dự án riêng.
    internal const string CAU_VERSION =
        "A project is open: the file would normally be added to it as a new version. "
      + "This project format has a locked layout (v383+), so MIROVIA Tune cannot add "
      + "a version — the file opens as a separate project (the open project is closed).";

    // Bảng bố cục: ghi chú wrap sẽ tự cao ra → phải CHỪA chỗ cho nó.
    readonly TableLayoutPanel _bang;

    internal HopNhapFile(string tep = null, bool coDuAnMo = false)
    {
        _coDuAnMo = coDuAnMo;
        TepDangNhap = tep;
        Text = string.IsNullOrEmpty(tep)
            ? "Import file" : "Import file — " + Path.GetFileName(tep);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = Ui.Surface;
        ClientSize = new Size(Ui.Dp(this, 620), Ui.Dp(this, 470));

        // Danh sách định dạng, có cột "Hỗ trợ".
        DanhSach = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false,
                                  HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                                  Dock = DockStyle.Fill };
        DanhSach.Columns.Add("Format", Ui.Dp(this, 150));
        DanhSach.Columns.Add("Extension", Ui.Dp(this, 210));
        DanhSach.Columns.Add("", Ui.Dp(this, 120));   // cột Hỗ trợ (sẽ giãn theo OnLoad)
        foreach (DinhDangFile d in DanhSachDinhDang.TatCa)
        {
            // The list shows extensions separated by spaces, while the file filter below needs
            // semicolons.
            string duoi = d.Loai == LoaiFile.TuNhanDang ? "all readable formats"
                        : d.Loai == LoaiFile.Tho ? "*.*"
                        : string.Join(" ", d.Duoi.Select(x => "*" + x));
            var item = new ListViewItem(new[] { d.Ten, duoi, d.CoBoDoc ? "" : "plugin required" })
                       { Tag = d, ForeColor = d.CoBoDoc ? SystemColors.WindowText : SystemColors.GrayText,
                         ToolTipText = d.CanGi };
            DanhSach.Items.Add(item);
        }
        DanhSach.ShowItemToolTips = true;

        OGhiChu = new Label { Dock = DockStyle.Fill, AutoSize = false,
                              Padding = new Padding(2, 6, 2, 0) };

        NutOk = Ui.Btn("OK", Ui.Look.Primary);
        NutOk.DialogResult = DialogResult.OK;
        var nutHuy = Ui.Btn("Cancel", Ui.Look.Normal);
        nutHuy.DialogResult = DialogResult.Cancel;
        var goc = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                                        AutoSize = true };
        goc.Controls.Add(nutHuy); goc.Controls.Add(NutOk);

        _bang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                                       Padding = new Padding(10) };
        _bang.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _bang.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, 60))); // ghi chú (sẽ nở)
        _bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var nhom = new GroupBox { Text = "File format", Dock = DockStyle.Fill, Padding = new Padding(8) };
        nhom.Controls.Add(DanhSach);
        _bang.Controls.Add(nhom, 0, 0);
        _bang.Controls.Add(OGhiChu, 0, 1);
        _bang.Controls.Add(goc, 0, 2);
        Controls.Add(_bang);
        AcceptButton = NutOk; CancelButton = nutHuy;

        DanhSach.SelectedIndexChanged += (_, _) =>
            { _chon = DanhSach.SelectedItems.Count == 0 ? null
                      : DanhSach.SelectedItems[0].Tag as DinhDangFile; CapNhat(); };
        // Auto-detect is selected first, so the dialog opens with OK enabled and an explanation
        // already shown.
        ChonDinhDang(LoaiFile.TuNhanDang);
    }

    /// Cột Hỗ trợ lấp chỗ còn lại; ghi chú wrap cao theo chỗ thật (DPI/ghi chú dài).
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Whatever width the first two columns leave goes to the support column. If they already
        // fill the list, it keeps its 120 dp width.
        int phan = DanhSach.ClientSize.Width - DanhSach.Columns[0].Width - DanhSach.Columns[1].Width;
        if (phan > 0) DanhSach.Columns[2].Width = phan;
        ChinhCaoGhiChu();
    }

    internal DinhDangFile Chon => _chon;
    /// Tên các định dạng lấy thẳng từ danh sách định dạng.
    internal static IReadOnlyList<string> TenHost =>
        DanhSachDinhDang.TatCa.Select(d => d.Ten).ToList();
    internal static IReadOnlyList<string> TenChuaCoBoDoc =>
        DanhSachDinhDang.TatCa.Where(d => !d.CoBoDoc).Select(d => d.Ten).ToList();
    internal string TenChon => _chon?.Ten;
    /// <summary>
    /// First throws if no format has this exact name, so callers must pass a name from TenHost.
    /// </summary>
    internal void ChonTheoTen(string ten) =>
        ChonDinhDang(DanhSachDinhDang.TatCa.First(d => d.Ten == ten).Loai);
    /// Cho Dialog.Filter: chỉ đuôi của ĐỊNH DẠNG ĐANG CHỌN (chọn định dạng trước).
    internal string BoLoc
    {
        get
        {
            DinhDangFile d = Chon;
            // With no selection or with auto-detect, the filter offers every readable ROM type,
            // because the format is not known yet.
            if (d == null || d.Loai == LoaiFile.TuNhanDang) return BoLocFile.AnhRom();
            if (d.Loai == LoaiFile.Tho) return "Binary file (*.*)|*.*";
            // Mục của định dạng đang chọn, kèm mục "All files".
            string maus = d.Duoi.Length == 0 ? "*.*"
                        : string.Join(";", d.Duoi.Select(x => "*" + x));
            return d.Ten + " (" + maus + ")|" + maus + "|All files (*.*)|*.*";
        }
    }

    internal void ChonDinhDang(LoaiFile loai)
    {
        foreach (ListViewItem it in DanhSach.Items)
        {
            bool khop = it.Tag is DinhDangFile d && d.Loai == loai;
            it.Selected = khop;
            // _chon is set here directly, so the note and the OK button are right as soon as
            // CapNhat runs.
            if (khop) { it.Focused = true; it.EnsureVisible(); _chon = (DinhDangFile)it.Tag; }
        }
        CapNhat();
    }

    void CapNhat()
    {
        DinhDangFile d = Chon;
        // A format without a reader cannot be imported, so OK stays off until one with a reader is
        // chosen.
        NutOk.Enabled = d != null && d.CoBoDoc;  // định dạng chưa có bộ đọc cần plugin
        // A format that needs a plugin shows its requirement text in a warning colour.
        OGhiChu.ForeColor = d != null && !d.CoBoDoc ? Color.FromArgb(176, 64, 0) : SystemColors.ControlText;
        OGhiChu.Text = d == null ? "Select a format." :
            !d.CoBoDoc ? d.CanGi :
            (d.Loai == LoaiFile.TuNhanDang
                ? "Detects the format from the file content — no need to choose first."
                : "Forces the " + d.Ten + " format: a file in another format gives an error and is not opened."
                  + (d.Loai == LoaiFile.Tho ? " Binary reads the raw bytes, even of Intel-Hex / Motorola-Hex / .ols files." : "")) +
            (_coDuAnMo ? "\r\n" + CAU_VERSION : "");
        ChinhCaoGhiChu();
    }

    /// Ghi chú dài sẽ wrap nhiều dòng — nở ô thay vì cắt.
    void ChinhCaoGhiChu()
    {
        // The guard covers calls made before the layout table exists; once it is built, every note
        // change resizes the note row.
        if (_bang == null) return;
        // Before the handle exists the label width is still zero, so the width is estimated from
        // the dialog width minus the table padding and the label margin.
        int rong = OGhiChu.IsHandleCreated && OGhiChu.Width > 0
                 ? OGhiChu.Width
                 : ClientSize.Width - _bang.Padding.Horizontal - OGhiChu.Margin.Horizontal;
        int cao = TextRenderer.MeasureText(OGhiChu.Text ?? "", OGhiChu.Font,
                    new Size(Math.Max(1, rong - OGhiChu.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height
                  + OGhiChu.Padding.Vertical + Ui.Dp(this, 4);
        // The row grows to fit a long note but never drops below 60 dp. A short note therefore
        // keeps a steady layout.
        _bang.RowStyles[1].Height = Math.Max(Ui.Dp(this, 60), cao);
    }
}
