/*
 * Holds the copy-map-properties choices in TuyChonChepThuocTinh and edits them in a fixed-size
 * dialog. The constructor builds the checkboxes, radios and text boxes, then loads them from the
 * static Nho, so each new dialog starts from the last remembered choices. TuyChon reads the
 * controls back into a fresh options object, and GhiNho stores that object into Nho. Dependent
 * controls (the offset box, the value-mode radios and the replacement fields) follow their parent
 * checkbox through CheckedChanged handlers. SoHex and GiaTriThay parse the hex and replacement
 * text that the dialog collects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;
#nullable enable

/// <summary>
/// Tùy chọn chép thuộc tính map: từ X-axis / Y-axis / khối map
/// nào, chép những thuộc tính nào.
/// </summary>
internal sealed class TuyChonChepThuocTinh
{
    /// <summary>
    /// These flags start unchecked, and each one matches the checkbox of the same name in
    /// HopChepThuocTinh.
    /// </summary>
    public bool ThuMuc = false, ChuThich = false, ToChuc = false,
        DiaChi = false, TuApDung = false, DoiXY = false, GiaTri = false;
    public int GiaTriKieu = 0;          // 0 tuyệt đối, 1 chênh lệch, 2 phần trăm
    public uint DoDoiDiaChi = 0;        // độ dời địa chỉ (hex)
    /// <summary>Bản sao của tùy chọn.</summary>
    public TuyChonChepThuocTinh Chep() => (TuyChonChepThuocTinh)this.MemberwiseClone();
    /// <summary>
    /// These flags start true, so a first dialog opens with view mode, type, size, name, id,
    /// factor, all three description areas, all three data areas and 'Even unchanged' ticked.
    /// </summary>
    public bool CheDoXem = true, Kieu = true, Co = true, Ten = true, Id = true, HeSo = true,
        MoTaX = true, MoTaY = true, MoTaMap = true, DuLieuX = true, DuLieuY = true,
        DuLieuMap = true, ChepCaKhongDoi = true;
    /// <summary>
    /// Raw text of the two replacement fields, kept unparsed, which GiaTriThay later turns into a
    /// number.
    /// </summary>
    public string ThayThapPhan = "", ThayHex = "";
}

internal sealed class HopChepThuocTinh : MiroviaForm
{
    /// <summary>
    /// Tooltip text for checkboxes created disabled; none of those boxes is read by TuyChon.
    /// </summary>
    internal const string CHUA_CO = "Not available yet in MIROVIA Tune.";
    internal readonly CheckBox CheDoXem, Kieu, Co, Ten, Id, HeSo, ThuMuc, ChuThich, MoTaX,
        MoTaY, MoTaMap, ToChuc, ChinhHiLo, DiaChi, ChinhDiaChiTruc, DiaChiTuongDoi, GiaTri,
        ChepCaKhongDoi, DuLieuX, DuLieuY, DuLieuMap, TuApDung, DoiXY;
    internal readonly RadioButton ChenhLech, PhanTram, TuyetDoi;
    internal readonly TextBox DoDoi, ThayThapPhan, ThayHex;
    internal readonly Button DongY, Huy;

    /// <summary>
    /// One ToolTip serves every disabled checkbox, so it is created first because CheckCat uses it.
    /// </summary>
    private readonly ToolTip _tip;

    internal HopChepThuocTinh()
    {
        _tip = new ToolTip { AutoPopDelay = 15000 };
        Text = "Copy map properties";
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new(Ui.Dp(this, 774), Ui.Dp(this, 530));
        var nhan = new Label { Text = "Which properties to you want to copy?", Location = D(11, 11), AutoSize = true };
        CheDoXem = CheckCat("&View mode", 11, 33, 107, 16, true);
        Kieu = CheckCat("&Type", 11, 54, 107, 16, true);

        var copy = new GroupBox { Text = "Description:", Location = D(11, 86), Size = C(285, 281) };
        Co = CheckCat("&Size", 13, 26, 107, 16, true);
        Ten = CheckCat("&Name, Description, Unit", 13, 49, 260, 16, true);
        Id = CheckCat("Id", 13, 73, 60, 16, true);
        HeSo = CheckCat("&Factor, Offset, Precision, Number to text,\nRight side", 13, 96, 261, 33, true);
        ThuMuc = CheckCat("Folder", 13, 137, 201, 16, false);
        ChuThich = CheckCat("Comment", 13, 159, 201, 16, false);
        var trucNguon = new Label { Text = "From which areas?", Location = D(21, 223), AutoSize = true };
        MoTaX = CheckCat("&X-Axis", 144, 223, 125, 16, true);
        MoTaY = CheckCat("&Y-Axis", 22, 247, 108, 16, true);
        MoTaMap = CheckCat("&Map", 144, 247, 123, 16, true);
        copy.Controls.AddRange(new Control[] { Co, Ten, Id, HeSo, ThuMuc, ChuThich, trucNguon, MoTaX, MoTaY, MoTaMap });

        var du = new GroupBox { Text = "Data:", Location = D(308, 86), Size = C(455, 281) };
        ToChuc = CheckCat("&Data organization", 9, 25, 128, 16, false);
        ChinhHiLo = CheckCat("Adjust HiLo (like target project hexdump)", 141, 26, 248, 16, false, false);
        DiaChi = CheckCat("Data source + &address (Optional offset:", 9, 47, 240, 16, false);
        // Starts disabled, and the handler below enables it only while DiaChi is ticked.
        DoDoi = new TextBox { Text = "0", Location = D(257, 42), Size = C(101, 23), Enabled = false };
        DiaChi.CheckedChanged += (_, __) => DoDoi.Enabled = DiaChi.Checked;
        var dongNgoac = new Label { Text = ", hex)", Location = D(363, 47), AutoSize = true };
        var truc = new Label { Text = "Axes:", Location = D(31, 80), AutoSize = true };
        ChinhDiaChiTruc = CheckCat("Adjust address if same content is found elsewhere", 73, 70, 300, 16, false, false);
        DiaChiTuongDoi = CheckCat("Treat addresses as relative to map address", 73, 88, 300, 16, false, false);
        GiaTri = CheckCat("C&ontents (values)", 9, 111, 138, 16, false);
        ChenhLech = new RadioButton { Text = "&Difference", Location = D(24, 130), Size = C(111, 16), Enabled = false };
        PhanTram = new RadioButton { Text = "&Percentual", Location = D(24, 150), Size = C(114, 16), Enabled = false };
        TuyetDoi = new RadioButton { Text = "&Absolute", Location = D(24, 169), Size = C(123, 16), Enabled = false, Checked = true };
        ChepCaKhongDoi = CheckCat("Even unchanged", 39, 187, 350, 16, true);
        ChepCaKhongDoi.Enabled = false;
        // The value-mode radios and 'Even unchanged' can be used only while GiaTri is ticked.
        GiaTri.CheckedChanged += (_, __) => TuyetDoi.Enabled = ChepCaKhongDoi.Enabled = ChenhLech.Enabled = PhanTram.Enabled = GiaTri.Checked;
        // The handler reads ThayThapPhan and ThayHex when it runs, not when it is attached, so
        // they only need to exist before GiaTri is first set during the restore below.
        GiaTri.CheckedChanged += (_, __) => ThayThapPhan.Enabled = ThayHex.Enabled = GiaTri.Checked;
        var thay = new Label { Text = "If something is pasted, use this value instead:", Location = D(154, 112), AutoSize = true };
        ThayThapPhan = new TextBox { Location = D(151, 127), Size = C(117, 23), Enabled = false };
        ThayHex = new TextBox { Location = D(151, 151), Size = C(117, 23), Enabled = false };
        var thapPhan = new Label { Text = "(decimal)", Location = D(325, 132), AutoSize = true };
        var hex = new Label { Text = "(hex)", Location = D(325, 155), AutoSize = true };
        var trucNguon2 = new Label { Text = "From which areas?", Location = D(15, 223), AutoSize = true };
        DuLieuX = CheckCat("&X-Axis", 142, 223, 134, 16, true);
        DuLieuY = CheckCat("&Y-Axis", 15, 249, 114, 16, true);
        DuLieuMap = CheckCat("Map", 142, 249, 137, 16, true);
        du.Controls.AddRange(new Control[] { ToChuc, ChinhHiLo, DiaChi, DoDoi, dongNgoac, truc, ChinhDiaChiTruc,
            DiaChiTuongDoi, GiaTri, ChenhLech, PhanTram, TuyetDoi, ChepCaKhongDoi, thay, ThayThapPhan,
            ThayHex, thapPhan, hex, trucNguon2, DuLieuX, DuLieuY, DuLieuMap });
        TuApDung = CheckCat("Apply automatically when a new 1x1 map is created.\n(Works until you copy something else into the clipboard. Addresses are automatically adjusted.)", 11, 395, 686, 33, false);
        DoiXY = CheckCat("When pasting swap X/Y", 11, 431, 353, 16, false);
        var huong = new Label { Text = "You can apply the copied properties with 'Edit > Paste (Ctrl+V)' to the current map or the maps selected in hexdump / map list.", Location = D(11, 463), Size = C(686, 28) };
        DongY = new Button { Text = "&OK", Location = D(11, 496), Size = C(75, 23), DialogResult = DialogResult.OK };
        Huy = new Button { Text = "&Cancel", Location = D(92, 496), Size = C(75, 23), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { nhan, CheDoXem, Kieu, copy, du, TuApDung, DoiXY, huong, DongY, Huy });
        AcceptButton = DongY; CancelButton = Huy;

        // Nho is static, so the restored choices are shared by every instance of this dialog in
        // the process.
        var n = Nho;
        CheDoXem.Checked = n.CheDoXem; Kieu.Checked = n.Kieu; Co.Checked = n.Co; Ten.Checked = n.Ten;
        Id.Checked = n.Id; HeSo.Checked = n.HeSo; ThuMuc.Checked = n.ThuMuc; ChuThich.Checked = n.ChuThich;
        MoTaX.Checked = n.MoTaX; MoTaY.Checked = n.MoTaY; MoTaMap.Checked = n.MoTaMap;
        ToChuc.Checked = n.ToChuc; DiaChi.Checked = n.DiaChi; DuLieuX.Checked = n.DuLieuX;
        DuLieuY.Checked = n.DuLieuY; DuLieuMap.Checked = n.DuLieuMap; TuApDung.Checked = n.TuApDung;
        DoiXY.Checked = n.DoiXY; GiaTri.Checked = n.GiaTri; ChepCaKhongDoi.Checked = n.ChepCaKhongDoi;
        (n.GiaTriKieu == 1 ? ChenhLech : n.GiaTriKieu == 2 ? PhanTram : TuyetDoi).Checked = true;
        // Setting GiaTri.Checked above raises CheckedChanged only when the value changes, so the
        // enabled states are set again here to match in every case.
        TuyetDoi.Enabled = ChepCaKhongDoi.Enabled = ChenhLech.Enabled = PhanTram.Enabled = GiaTri.Checked;
        // The offset is shown as hex without a prefix, for example 4096 becomes "1000", which
        // SoHex reads back as 4096.
        DoDoi.Text = n.DoDoiDiaChi.ToString("X"); ThayThapPhan.Text = n.ThayThapPhan; ThayHex.Text = n.ThayHex;
        DoDoi.Enabled = DiaChi.Checked; ThayThapPhan.Enabled = ThayHex.Enabled = GiaTri.Checked;
    }

    internal TuyChonChepThuocTinh TuyChon
    {
        get
        {
            var t = new TuyChonChepThuocTinh
            {
                CheDoXem = CheDoXem.Checked, Kieu = Kieu.Checked, Co = Co.Checked, Ten = Ten.Checked,
                Id = Id.Checked, HeSo = HeSo.Checked, ThuMuc = ThuMuc.Checked, ChuThich = ChuThich.Checked,
                MoTaX = MoTaX.Checked, MoTaY = MoTaY.Checked, MoTaMap = MoTaMap.Checked,
                ToChuc = ToChuc.Checked, DiaChi = DiaChi.Checked, DuLieuX = DuLieuX.Checked,
                DuLieuY = DuLieuY.Checked, DuLieuMap = DuLieuMap.Checked, TuApDung = TuApDung.Checked,
                DoiXY = DoiXY.Checked, GiaTri = GiaTri.Checked, ChepCaKhongDoi = ChepCaKhongDoi.Checked,
            };
            // With no radio ticked this falls through to 0, the same as Absolute.
            t.GiaTriKieu = ChenhLech.Checked ? 1 : PhanTram.Checked ? 2 : 0;
            // Offset text outside the uint range becomes 0. For example, "100000000" parses to
            // 4294967296 and fails the upper bound, sixteen F digits parse as -1 and fail the
            // lower bound, and unparseable text gives null and also 0.
            t.DoDoiDiaChi = (uint)(SoHex(DoDoi.Text) is long v && v >= 0 && v <= uint.MaxValue ? v : 0);
            t.ThayThapPhan = ThayThapPhan.Text ?? ""; t.ThayHex = ThayHex.Text ?? "";
            return t;
        }
    }
    /// <summary>
    /// Copies the controls' current state into Nho, which the next constructor loads.
    /// </summary>
    internal void GhiNho() => Nho = TuyChon;
    internal static TuyChonChepThuocTinh Nho = new();

    /// <summary>Số hex (không dấu 0x/$ thì vẫn hiểu là hex).</summary>
    internal static long? SoHex(string chu)
    {
        // Null becomes empty, and an empty or prefix-only string then fails the parse and yields
        // null.
        chu = (chu ?? "").Trim();
        // An optional 0x (any case) or $ prefix is stripped, so "0x1F", "$1F" and "1F" all give
        // 31.
        if (chu.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) chu = chu[2..];
        else if (chu.StartsWith("$")) chu = chu[1..];
        // AllowHexSpecifier permits no sign or inner spaces; outer spaces are already trimmed, and
        // a value with the top bit set comes back negative.
        return long.TryParse(chu, System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>Giá trị thay: nhập thập phân trước, bỏ trống thì lấy hex.</summary>
    internal static double? GiaTriThay(string thapPhan, string hex)
    {
        // A non-blank decimal field wins even when it does not parse, so "abc" returns null
        // without trying the hex field.
        if (!string.IsNullOrWhiteSpace(thapPhan))
        {
            // Commas become dots before the invariant parse, so "1,5" gives 1.5, but "1,000.5"
            // turns into "1.000.5" and fails.
            return double.TryParse(thapPhan.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        }
        // With the decimal field blank the hex field is used: "FF" gives 255.0, while blank or bad
        // hex gives null.
        return SoHex(hex) is long h ? h : null;
    }

    private Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    private Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

    /// <summary>
    /// tich is the default tick and sang says whether the box is usable; a box with sang false is
    /// always unchecked and disabled and gets the CHUA_CO tooltip.
    /// </summary>
    private CheckBox CheckCat(string chu, int x, int y, int w, int h, bool tich, bool sang = true)
    {
        var cb = new CheckBox
        { Text = chu, Location = D(x, y), Size = C(w, h), Checked = sang && tich, Enabled = sang };
        if (!sang) _tip.SetToolTip(cb, CHUA_CO);
        return cb;
    }
}
