/*
 * Two modal option dialogs for map work. HopDanMap collects paste options: it starts from the
 * static Nho, or from a fresh TuyChonDanMap, and re-validates through Doc after every relevant
 * edit so OK is enabled only for valid input. When it is closed with OK, it copies the validated
 * options back into Nho. Its static DiaChiDan turns such options, plus source start, length,
 * cursor and base, into the list of target addresses. HopDiToi takes an address text, offset
 * settings and a list of comments; picking a comment writes its address into the address box, and
 * Accept reports to the ChapNhanBam callback without closing the dialog.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Phep dan map: dan lai map da copy. Nguoi dung chon co dan gia tri cua map khong; co dan truc cua map
/// khong; co chuyen cau truc thu muc khong; va dan theo offset (+offset, -offset 2), dan vao vi tri con
/// tro, hay dan tai dia chi.
/// </summary>
internal sealed class HopDanMap : MiroviaForm
{
    /// <summary>
    /// Tooltip cua tuy chon "gia tri tu do" chua san sang.
    /// </summary>
    internal const string LY_DO_TU_DO = "Not available yet: converting a pasted map into free editable values.";

    /// <summary>
    /// Tuy chon dan gan nhat, luu tinh de lan mo sau dung lai.
    /// </summary>
    internal static TuyChonDanMap Nho = null;

    /// <summary>
    /// GiaTri, Truc, CauTrucThuMuc and CungThuMuc are restored from Nho, and Doc reads them back
    /// into the matching TuyChonDanMap fields.
    /// </summary>
    internal readonly CheckBox GiaTri;               // "Dan gia tri cua map"
    internal readonly CheckBox Truc;                 // "Dan gia tri truc"
    internal readonly CheckBox CauTrucThuMuc;        // "Chuyen cau truc thu muc"
    internal readonly CheckBox CungThuMuc;
    internal readonly TextBox ThuMuc;

    /// <summary>
    /// ThamChieu is forced on in the constructor and TuDo is created disabled and unchecked, so Doc
    /// reads TuDo as false.
    /// </summary>
    internal readonly RadioButton ThamChieu;         // "Gia tri theo tham chieu"
    internal readonly RadioButton TuDo;              // chua san sang (tooltip ly do)

    /// <summary>
    /// TheoLech, TaiConTro and TaiDiaChi pick address mode 0, 1 and 2; DongBo enables only the
    /// inputs that belong to the chosen mode.
    /// </summary>
    internal readonly RadioButton TheoLech;          // kieu dia chi
    internal readonly TextBox Lech;
    internal readonly TextBox Lech2;
    internal readonly RadioButton TaiConTro;
    internal readonly CheckBox LaCuoi;
    internal readonly TextBox SoLan;
    internal readonly TextBox KhoangTrong;
    internal readonly RadioButton TaiDiaChi;
    internal readonly TextBox DiaChi;
    internal readonly CheckBox GiuTruc;

    internal readonly Button Ok;
    internal readonly Button Huy;

    /// <summary>
    /// Shared by the constructor and DongBo, which reuses it to show why OK is disabled.
    /// </summary>
    private readonly ToolTip _tip;

    internal HopDanMap(string thuMucNguon)
    {
        Text = "Paste map";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 484), Ui.Dp(this, 560));
        _tip = new ToolTip { AutoPopDelay = 20000 };
        // The tooltip is created without a container, so it is disposed here together with the
        // form.
        Disposed += (s, e) => _tip.Dispose();

        // D and C pass every design coordinate and size through Ui.Dp before building the Point or
        // Size.
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        // Adds a label to the given parent, either the form or a group box, and returns it.
        Label Nhan(Control cha, string chu, int x, int y)
        {
            var l = new Label { Text = chu, Location = D(x, y), AutoSize = true };
            cha.Controls.Add(l);
            return l;
        }

        GiaTri = new CheckBox { Text = "&Also paste content values of the map", Location = D(19, 12), AutoSize = true };
        Truc = new CheckBox { Text = "Also paste a&xis values of the map", Location = D(19, 35), AutoSize = true };
        CauTrucThuMuc = new CheckBox { Text = "Transfer &folder structure", Location = D(19, 58), AutoSize = true };

        Nhan(this, "Paste into:", 19, 86);
        CungThuMuc = new CheckBox { Text = "&Same folder as before", Location = D(98, 84), AutoSize = true };
        ThuMuc = new TextBox { Location = D(33, 108), Size = C(431, 23) };

        var nhom5 = new GroupBox { Text = "Transfer of map values:", Location = D(19, 146), Size = C(445, 92) };
        ThamChieu = new RadioButton { Text = "As &reference into the hexdump", Location = D(16, 26), AutoSize = true };
        TuDo = new RadioButton { Text = "Convert into \"free editable\" values (without reference to the hexdump)", Location = D(16, 54), AutoSize = true, Enabled = false };
        nhom5.Controls.AddRange(new Control[] { ThamChieu, TuDo });
        _tip.SetToolTip(TuDo, LY_DO_TU_DO);

        var nhom6 = new GroupBox { Text = "Address:", Location = D(19, 250), Size = C(445, 262) };
        TheoLech = new RadioButton { Text = "Insert with &offset: +", Location = D(16, 28), AutoSize = true };
        Lech = new TextBox { Location = D(154, 25), Size = C(105, 23) };
        Nhan(nhom6, "(Hex)", 266, 28);
        Nhan(nhom6, "Offset 2: -", 86, 57);
        Lech2 = new TextBox { Location = D(154, 54), Size = C(105, 23) };
        Nhan(nhom6, "(Hex, Optional)", 266, 57);
        Nhan(nhom6, "The first offset is added to the address. The second subtracted.", 34, 86);

        TaiConTro = new RadioButton { Text = "At &Hexdump-cursor-address", Location = D(16, 116), AutoSize = true };
        LaCuoi = new CheckBox { Text = "...is the &end", Location = D(232, 115), AutoSize = true };
        SoLan = new TextBox { Location = D(34, 143), Size = C(60, 23) };
        Nhan(nhom6, "x consecutively. In-between:", 100, 146);
        KhoangTrong = new TextBox { Location = D(276, 143), Size = C(52, 23) };
        Nhan(nhom6, "Bytes free space", 334, 146);

        TaiDiaChi = new RadioButton { Text = "At A&ddress:", Location = D(16, 184), AutoSize = true };
        DiaChi = new TextBox { Location = D(108, 181), Size = C(106, 23) };
        Nhan(nhom6, "(Hex)", 221, 184);

        GiuTruc = new CheckBox { Text = "Don't change a&xes addresses", Location = D(16, 222), AutoSize = true };
        nhom6.Controls.AddRange(new Control[] { TheoLech, Lech, Lech2, TaiConTro, LaCuoi, SoLan, KhoangTrong,
            TaiDiaChi, DiaChi, GiuTruc });

        Ok = new Button { Text = "OK", Location = D(19, 524), Size = C(86, 25), DialogResult = DialogResult.OK };
        Huy = new Button { Text = "Cancel", Location = D(112, 524), Size = C(96, 25), DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] { GiaTri, Truc, CauTrucThuMuc, CungThuMuc, ThuMuc, nhom5, nhom6, Ok, Huy });
        AcceptButton = Ok;
        CancelButton = Huy;

        // On the first open Nho is still null, so a new TuyChonDanMap supplies the start values.
        var t = Nho ?? new TuyChonDanMap();
        GiaTri.Checked = t.GiaTri;
        Truc.Checked = t.Truc;
        CauTrucThuMuc.Checked = t.CauTrucThuMuc;
        CungThuMuc.Checked = t.CungThuMuc;
        // The folder box comes from the argument, not from the remembered options; null shows as
        // an empty box.
        ThuMuc.Text = thuMucNguon ?? "";
        ThamChieu.Checked = true;                // tham chieu luon duoc chon

        // Exactly one radio is checked only when KieuDiaChi is 0, 1 or 2; any other value leaves
        // all three unchecked, which Doc then reads as mode 0.
        TheoLech.Checked = t.KieuDiaChi == 0;
        TaiConTro.Checked = t.KieuDiaChi == 1;
        TaiDiaChi.Checked = t.KieuDiaChi == 2;
        // Offsets and the address are shown as hex without a prefix, and the count and gap as
        // decimal; these are the same forms that Doc parses back.
        Lech.Text = t.Lech.ToString("X", CultureInfo.InvariantCulture);
        Lech2.Text = t.Lech2.ToString("X", CultureInfo.InvariantCulture);
        SoLan.Text = t.SoLan.ToString(CultureInfo.InvariantCulture);
        KhoangTrong.Text = t.KhoangTrong.ToString(CultureInfo.InvariantCulture);
        // A negative address is shown as an empty box, which Doc rejects while address mode is
        // chosen.
        DiaChi.Text = t.DiaChi >= 0 ? t.DiaChi.ToString("X", CultureInfo.InvariantCulture) : "";
        LaCuoi.Checked = t.LaCuoi;
        GiuTruc.Checked = t.GiuTruc;

        // Handlers are attached only after the start values are set, and DongBo is then called
        // once at the end.
        foreach (var rb in new RadioButton[] { TheoLech, TaiConTro, TaiDiaChi })
            rb.CheckedChanged += (s, e) => DongBo();
        foreach (var tb in new TextBox[] { Lech, Lech2, SoLan, KhoangTrong, DiaChi })
            tb.TextChanged += (s, e) => DongBo();
        CungThuMuc.CheckedChanged += (s, e) => DongBo();

        // Nho is replaced only when the dialog closes with OK and Doc accepts the input, so Cancel
        // or invalid text keeps the previous options for the next open.
        FormClosed += (s, e) =>
        {
            if (DialogResult == DialogResult.OK && Doc(out var chon, out _))
                Nho = chon;
        };
        DongBo();
    }

    private void DongBo()
    {
        // Only the inputs of the chosen address mode are enabled, and the folder box is disabled
        // while the same folder is kept.
        Lech.Enabled = Lech2.Enabled = TheoLech.Checked;
        LaCuoi.Enabled = SoLan.Enabled = KhoangTrong.Enabled = TaiConTro.Checked;
        DiaChi.Enabled = TaiDiaChi.Checked;
        ThuMuc.Enabled = !CungThuMuc.Checked;
        // The OK button follows Doc on each change; while input is invalid its tooltip shows Doc's
        // reason, and a valid state clears the tooltip.
        bool hopLe = Doc(out _, out var lyDo);
        Ok.Enabled = hopLe;
        _tip.SetToolTip(Ok, hopLe ? "" : lyDo);
    }

    /// <summary>
    /// Accepts hex digits with surrounding spaces and treats null as empty, which fails to parse.
    /// The range check rejects values above FFFFFFFF, and also 16-digit values such as
    /// FFFFFFFFFFFFFFFF that the hex parse into long reads as negative.
    /// </summary>
    private static bool Hex(string s, out long v) =>
        long.TryParse((s ?? "").Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) &&
        v >= 0 && v <= uint.MaxValue;

    /// <summary>
    /// Builds a TuyChonDanMap from the controls but validates only the fields of the chosen address
    /// mode. Numeric fields of the other modes keep whatever a new TuyChonDanMap starts with, and
    /// those values are what Nho stores. Returns false with a user-facing reason at the first bad
    /// field.
    /// </summary>
    internal bool Doc(out TuyChonDanMap t, out string lyDo)
    {
        t = new TuyChonDanMap
        {
            GiaTri = GiaTri.Checked,
            Truc = Truc.Checked,
            CauTrucThuMuc = CauTrucThuMuc.Checked,
            CungThuMuc = CungThuMuc.Checked,
            ThuMuc = ThuMuc.Text ?? "",
            TuDo = TuDo.Checked,
            GiuTruc = GiuTruc.Checked,
            LaCuoi = LaCuoi.Checked,
            KieuDiaChi = TaiConTro.Checked ? 1 : TaiDiaChi.Checked ? 2 : 0,
        };
        lyDo = null;
        if (t.KieuDiaChi == 0)
        {
            if (!Hex(Lech.Text, out t.Lech)) { lyDo = "Enter the offset as a hexadecimal number."; return false; }
            // A blank box skips the parse and leaves Lech2 at its start value; any text that is
            // present must be valid hex within the range Hex allows.
            if ((Lech2.Text ?? "").Trim().Length > 0 && !Hex(Lech2.Text, out t.Lech2))
            { lyDo = "Enter offset 2 as a hexadecimal number (or leave it empty)."; return false; }
        }
        else if (t.KieuDiaChi == 1)
        {
            // So lan dan: 1 den 1000.
            if (!int.TryParse((SoLan.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out t.SoLan)
                || t.SoLan < 1 || t.SoLan > 1000)
            { lyDo = "Enter how many times to paste (1 … 1000)."; return false; }
            // Khoang trong giua cac map dan lap, tinh bang byte (thap phan).
            if (!int.TryParse((KhoangTrong.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out t.KhoangTrong)
                || t.KhoangTrong < 0)
            { lyDo = "Enter the free space between the maps in bytes (decimal, 0 or more)."; return false; }
        }
        else if (!Hex(DiaChi.Text, out t.DiaChi)) { lyDo = "Enter the address as a hexadecimal number."; return false; }
        // Reached only when every field of the chosen mode parsed and passed its range check.
        return true;
    }

    /// <summary>
    /// Cac dia chi dich de dan: theo offset thi <c>dauNguon + Lech - Lech2</c>; tai con tro thi bat dau o con
    /// tro (hoac ket thuc o con tro neu LaCuoi), lap SoLan lan, moi lan cach <c>dai + KhoangTrong</c>; tai dia
    /// chi thi <c>DiaChi - coSo</c>.
    /// </summary>
    internal static long[] DiaChiDan(long dauNguon, long dai, TuyChonDanMap t, long conTro, long coSo, int coO = 1)
    {
        // In mode 1 the copies start at the cursor, or end there when LaCuoi is set, with coO
        // raised to at least 1. With conTro 0x100, coO 1 and dai 0x10 the start is 0x100 + 1 -
        // 0x10 = 0xF1, so the last byte lands on 0x100.
        switch (t.KieuDiaChi)
        {
            case 1:
            {
                long dau = t.LaCuoi ? conTro + Math.Max(1, coO) - dai : conTro;
                // At least one address is returned even when SoLan is 0 or negative. Each copy
                // starts dai + KhoangTrong bytes after the previous one: start 0x100, dai 0x10,
                // gap 4 and SoLan 3 give 0x100, 0x114 and 0x128.
                var n = new long[Math.Max(1, t.SoLan)];
                for (int i = 0; i < n.Length; i++) n[i] = dau + i * (dai + t.KhoangTrong);
                return n;
            }
            case 2:
                // Mode 2 converts the typed address by subtracting coSo; for example, 0x8010 with
                // coSo 0x8000 gives 0x10.
                return new[] { t.DiaChi - coSo };
            default:
                // Mode 0, and any other mode value, shifts the source start by both offsets; for
                // example, 0x2000 + 0x100 - 0x10 = 0x20F0.
                return new[] { dauNguon + t.Lech - t.Lech2 };
        }
    }
}

/// <summary>
/// Hop thoai "Go to address": nhap dia chi (hex), co the cong them offset va AND voi (kich thuoc file - 1),
/// hoac chon mot dia chi tu danh sach ghi chu. Nut Accept di chuyen con tro ma van giu hop thoai mo.
/// </summary>
internal sealed class HopDiToi : MiroviaForm
{
    /// <summary>
    /// DiToi is editable: its drop-down lists the history entries, but any text can be typed.
    /// </summary>
    internal readonly ComboBox DiToi;
    internal readonly CheckBox CongOffset;
    internal readonly CheckBox VaFileSize;
    internal readonly TextBox Offset;
    internal readonly ListView GhiChu;
    internal readonly Button Ok;
    internal readonly Button ChapNhan;
    internal readonly Button Huy;

    /// <summary>
    /// Goi khi bam Accept; hop thoai van mo.
    /// </summary>
    internal Action<HopDiToi> ChapNhanBam;

    // Cac dia chi cua GhiChu, theo dung thu tu.
    private readonly System.Collections.Generic.List<long> _diaChiGhiChu;

    /// <summary>
    /// A null default text, history, offset text or comment sequence is treated as empty.
    /// </summary>
    internal HopDiToi(string macDinh, System.Collections.Generic.IEnumerable<string> lichSu, bool vaFileSize,
        bool congOffset, string offset,
        System.Collections.Generic.IEnumerable<(long diaChi, string ten)> ghiChu)
    {
        // Filled in the same loop that adds the list rows, so row index i maps to _diaChiGhiChu[i]
        // for ChonGhiChu.
        _diaChiGhiChu = new System.Collections.Generic.List<long>();

        Text = "Go to address";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        HelpButton = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 451), Ui.Dp(this, 490));
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

        // A local tooltip, disposed with the form because it has no container.
        var tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (s, e) => tip.Dispose();

        var nhan = new Label { Text = "Go to:", AutoSize = true, Location = D(18, 15) };
        DiToi = new ComboBox { Location = D(87, 10), Width = Ui.Dp(this, 346), DropDownStyle = ComboBoxStyle.DropDown };
        foreach (var muc in lichSu ?? System.Array.Empty<string>())
            DiToi.Items.Add(muc);
        DiToi.Text = macDinh ?? "";
        tip.SetToolTip(DiToi,
            "Address (hex) · +/− before the value moves relative to the cursor · name or Id of a map · text of a comment.");

        CongOffset = new CheckBox { Text = "+ O&ffset:", AutoSize = true, Location = D(89, 40), Checked = congOffset };
        Offset = new TextBox { Location = D(161, 35), Size = C(272, 22), Text = offset ?? "", Enabled = congOffset };
        // The offset box is editable only while the checkbox is on, both at start and after each
        // toggle.
        CongOffset.CheckedChanged += (s, e) => Offset.Enabled = CongOffset.Checked;
        tip.SetToolTip(CongOffset, "Adds this hex value to the address you enter (e.g. 2000 with offset 100 → 2100).");

        VaFileSize = new CheckBox
        {
            Text = "A&ddress binaryand (Filesize-1)",
            AutoSize = true, Location = D(89, 64), Checked = vaFileSize,
        };
        tip.SetToolTip(VaFileSize,
            "The address you enter is ANDed with the file size − 1 (e.g. 1E02E8 in a 40000-byte file → 202E8).");

        var nhanGhiChu = new Label { Text = "Comments:", AutoSize = true, Location = D(18, 112) };
        GhiChu = new ListView
        {
            Location = D(87, 106), Size = C(346, 326),
            View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        GhiChu.Columns.Add("Address", Ui.Dp(this, 80), HorizontalAlignment.Right);
        GhiChu.Columns.Add("Name", Ui.Dp(this, 240));
        foreach (var (dc, ten) in ghiChu ?? System.Array.Empty<(long, string)>())
        {
            // The row shows the address padded to five hex digits, such as 0x002E8 for 0x2E8,
            // while the raw value is stored for ChonGhiChu.
            GhiChu.Items.Add(new ListViewItem(new[] { ChuDiaChiGhiChu(dc), ten ?? "" }));
            _diaChiGhiChu.Add(dc);
        }
        // GetItemAt returns null for clicks outside any row, and those clicks are ignored; a
        // single click and a double click do the same thing.
        GhiChu.MouseClick += (s, e) => { var muc = GhiChu.GetItemAt(e.X, e.Y); if (muc != null) ChonGhiChu(muc.Index); };
        GhiChu.MouseDoubleClick += (s, e) => { var muc = GhiChu.GetItemAt(e.X, e.Y); if (muc != null) ChonGhiChu(muc.Index); };

        Ok = new Button { Text = "&OK", Location = D(18, 449), Size = C(75, 23), DialogResult = DialogResult.OK };
        // This button has no DialogResult, so clicking it runs BamChapNhan without closing the
        // form, unlike OK and Cancel.
        ChapNhan = new Button { Text = "&Accept", Location = D(102, 449), Size = C(75, 23) };
        ChapNhan.Click += (s, e) => BamChapNhan();
        tip.SetToolTip(ChapNhan, "Moves the cursor and keeps this dialog open.");
        Huy = new Button { Text = "Cancel", Location = D(358, 449), Size = C(75, 23), DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] { nhan, DiToi, CongOffset, Offset, VaFileSize, nhanGhiChu, GhiChu, Ok, ChapNhan, Huy });
        AcceptButton = Ok;
        CancelButton = Huy;
        // Focus starts in the address box, and its text is selected once the form is shown, so
        // typing replaces the default.
        ActiveControl = DiToi;
        Shown += (s, e) => DiToi.SelectAll();
    }

    /// <summary>
    /// Bao cho chu hop thoai rang nguoi dung bam Accept.
    /// </summary>
    internal void BamChapNhan() => ChapNhanBam?.Invoke(this);

    /// <summary>
    /// Dia chi ghi chu dang "0x" va it nhat 5 chu so hex.
    /// </summary>
    internal static string ChuDiaChiGhiChu(long diaChi) => "0x" + diaChi.ToString("X5");

    /// <summary>
    /// Dua dia chi cua dong ghi chu da chon vao o dia chi (hex) va dat focus vao o do.
    /// </summary>
    internal void ChonGhiChu(int i)
    {
        // Indexes outside the stored list are ignored.
        if (i < 0 || i >= _diaChiGhiChu.Count) return;
        // Written as plain hex without the 0x prefix shown in the list; for example, the row
        // 0x002E8 enters 2E8.
        DiToi.Text = _diaChiGhiChu[i].ToString("X");
        DiToi.Focus();
    }
}
