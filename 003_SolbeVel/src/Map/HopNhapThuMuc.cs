using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVel.Map;

/// <summary>
/// MIROVIA Tune, directory import: chooses the source folder, the filters and how files
/// are grouped as an original and its versions. What MIROVIA Tune cannot do yet is greyed out.
/// </summary>
internal sealed class HopNhapThuMuc : SolbeVel.MiroviaForm
{
    internal const string LY_DO_DI_CHUYEN = "MIROVIA Tune never moves or deletes the source files: they are only read.";
    internal const string LY_DO_XE = "Not available yet: MIROVIA Tune has no online vehicle data search.";
    internal const string LY_DO_CHECKSUM = "MIROVIA Tune always recognises the checksum plug-in when a file enters the project store (Checksum column of Project ▸ Open).";
    internal const string LY_DO_CUNG_TEN = "Not available yet: importing the map list (.csv / .json), map pack (.kp) or project properties (.ini / .txt / .ifo) that have the same name as the imported file.";
    internal const string LY_DO_CMD = "Not available: MIROVIA Tune does not read CMD files.";
    internal readonly System.Windows.Forms.TextBox ThuMuc, MauDuong, MauAm, MauGoc, Nhom, DuongDiChuyen, DuongDiChuyenLoi;
    internal readonly System.Windows.Forms.CheckBox ThuMucCon, DiChuyen, DiChuyenLoi, LocDuong, LocAm, BoKhongLienQuan, TimXe, ChuanHoa,
        TenNguon, TimChecksum, NhanVersion, CuNhatLaGoc, CungThuMuc, KhacDuoi, CoNhom, BoQuaDaCo;
    internal readonly System.Windows.Forms.CheckBox[] CungTen;
    internal readonly System.Windows.Forms.ComboBox ChonTenVersion, ChonCmd;
    internal readonly System.Windows.Forms.Button Duyet, DuyetDiChuyen, DuyetDiChuyenLoi, NutNhap, NutXemTruoc, NutHuy;
    readonly System.Windows.Forms.Label _nhanGoc, _viDuGoc, _nhanLoaiVersion, _viDuNhom, _nhanTenVersion;

    /// <summary> Test hooks for MIROVIA Tune: the folder picker and the reporter. </summary>
    internal Func<string, string> ChonThuMucThay;
    internal Action<string> BaoThay;

    readonly System.Windows.Forms.ToolTip _tip = new() { AutoPopDelay = 20000 };

    internal HopNhapThuMuc(TuyChonNhapThuMuc tc)
    {
        // A null argument falls back to the default options.
        tc ??= new TuyChonNhapThuMuc();
        Text = "Import directory";
        Font = SolbeVel.Ui.Small;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        // All sizes and positions are given at 96 dpi and scaled through Dp. For example, at 144
        // dpi the 792×590 client area becomes 1188×885.
        ClientSize = C(792, 590);
        // The tooltip component is not in the Controls tree, so it is disposed together with the
        // form.
        Disposed += (_, _) => _tip.Dispose();

        System.Windows.Forms.Label Nhan(string s, int x, int y)
        {
            var l = new System.Windows.Forms.Label { Text = s, Location = D(x, y), AutoSize = true };
            Controls.Add(l);
            return l;
        }
        System.Windows.Forms.Label NhanRong(string s, int x, int y, int w, int m)
        {
            var l = new System.Windows.Forms.Label { Text = s, Location = D(x, y), Size = C(w, m) };
            Controls.Add(l);
            return l;
        }
        System.Windows.Forms.TextBox Chu(string s, int x, int y, int w)
        {
            var box = new System.Windows.Forms.TextBox { Text = s ?? "", Location = D(x, y), Width = SolbeVel.Ui.Dp(this, w) };
            Controls.Add(box);
            return box;
        }
        System.Windows.Forms.GroupBox Khoi(string s, int x, int y, int w, int p) => new() { Text = s, Location = D(x, y), Size = C(w, p) };
        // Designer form: children of a group box are moved in via Controls.Add.
        void VaoKhung(System.Windows.Forms.GroupBox g, IEnumerable<System.Windows.Forms.Control> cs)
        {
            // The list is copied first because moving a control out of Controls changes the
            // collection being enumerated. Each control's location is rebased from form
            // coordinates to coordinates inside the group box, so a control placed at 26,116 in a
            // box at 16,86 ends up at 10,30.
            foreach (var ctrl in cs.ToList()) {
                Controls.Remove(ctrl);
                ctrl.Location = new System.Drawing.Point(ctrl.Left - g.Left, ctrl.Top - g.Top);
                g.Controls.Add(ctrl);
            }
            // The group box is added after its children, so they are already inside it when it
            // joins the form.
            Controls.Add(g);
        }

        // X,Y are 96-dpi coordinates, scaled at creation.
        Nhan("Source folder:", 16, 14);
        ThuMuc = Chu(tc.ThuMuc, 16, 32, 723);
        Duyet = Nut("...", 746, 31, 30);
        _tip.SetToolTip(Duyet, "Choose the source folder.");
        Duyet.Click += (_, _) => ChonThuMuc();
        ThuMucCon = ODanhDau("Including subfolders", tc.ThuMucCon, 16, 57);
        var dichuyen = Khoi("Move:", 16, 86, 760, 94);
        // The move options start unchecked and disabled because the source files are only read.
        DiChuyen = ODanhDau("Move source file in case of success:", false, 26, 116, LY_DO_DI_CHUYEN);
        DuongDiChuyen = Chu("", 223, 111, 508); DuongDiChuyen.Enabled = false;
        DuyetDiChuyen = Nut("...", 737, 110, 30, LY_DO_DI_CHUYEN);
        DiChuyenLoi = ODanhDau("Move source file in case of errors:", false, 26, 144, LY_DO_DI_CHUYEN);
        DuongDiChuyenLoi = Chu("", 223, 139, 508); DuongDiChuyenLoi.Enabled = false;
        DuyetDiChuyenLoi = Nut("...", 737, 139, 30, LY_DO_DI_CHUYEN);
        VaoKhung(dichuyen, new System.Windows.Forms.Control[] { DiChuyen, DuongDiChuyen, DuyetDiChuyen, DiChuyenLoi, DuongDiChuyenLoi, DuyetDiChuyenLoi });
        var loc = Khoi("Filter:", 16, 192, 375, 209);
        LocDuong = ODanhDau("Only import files where the filename matches this pattern:", tc.LocDuong, 26, 219);
        MauDuong = Chu(tc.MauDuong, 40, 240, 334);
        var viDuLoc = Nhan("Example: *.ori;*.mod;version*.*", 41, 264);
        LocAm = ODanhDau("Ignore files where the filename matches this pattern:", tc.LocAm, 26, 292);
        MauAm = Chu(tc.MauAm, 40, 315, 334);
        var viDuAm = Nhan("Example: *.jpg;*.pdf", 41, 338);
        // This label needs two lines, so it is given a fixed size instead of AutoSize.
        BoKhongLienQuan = ODanhDau("Ignore files, which are not related to tuning\nExample: Images", tc.BoKhongLienQuan, 26, 367, null, 355, 33);
        _tip.SetToolTip(BoKhongLienQuan,
            "MIROVIA Tune skips documents, images, spreadsheets, archives, programs, mails, videos and the side files of a project (map lists, map packs, properties): " +
            "*.txt;*.pdf;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.csv;*.json;*.xml;*.ini;*.kp;*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.heic;*.zip;*.rar;*.7z;*.exe;*.dll;*.msi;*.lnk;*.url;*.htm;*.html;*.msg;*.eml;*.mp4;*.avi;*.mov;*.db;*.log");
        VaoKhung(loc, new System.Windows.Forms.Control[] { LocDuong, MauDuong, viDuLoc, LocAm, MauAm, viDuAm, BoKhongLienQuan });
        TimXe = ODanhDau("Search vehicle data", false, 16, 413, LY_DO_XE);
        ChuanHoa = ODanhDau("Normalize vehicle data", false, 16, 433, LY_DO_XE);
        TenNguon = ODanhDau("Use source filename as ols filename (if free)", tc.TenNguon, 16, 453);
        _tip.SetToolTip(TenNguon, "The project in the store gets the name of the source file when that name is still free there; otherwise the automatic name (<COMPUTER>_<number>).");
        // This box is shown checked but disabled because checksum recognition always happens when
        // a file enters the store.
        TimChecksum = ODanhDau("Search checksums", true, 224, 413, LY_DO_CHECKSUM);
        BoQuaDaCo = ODanhDau("Skip data already in the store", tc.BoQuaDaCo, 224, 433);
        _tip.SetToolTip(BoQuaDaCo, "MIROVIA Tune: an original whose ECU data (md5) is already in the project store is not imported again.");
        Nhan("Import files with the same name:", 16, 488);
        CungTen = new[]
        {
            ODanhDau(".csv", false, 26, 505, LY_DO_CUNG_TEN), ODanhDau(".json", false, 79, 505, LY_DO_CUNG_TEN),
            ODanhDau(".kp", false, 134, 505, LY_DO_CUNG_TEN), ODanhDau(".ini/.txt/.ifo", false, 178, 505, LY_DO_CUNG_TEN)
        };
        var ver = Khoi("", 403, 192, 373, 334);
        var viDu = NhanRong("Matching binary files can automatically be imported as versions into the same ols-project.", 416, 219, 349, 33);
        _nhanGoc = Nhan("The original file can be recognized by this filename pattern:", 416, 261);
        MauGoc = Chu(tc.MauGoc, 416, 276, 352);
        _viDuGoc = Nhan("Example: *.org;*.ori;orginal*.*", 416, 300);
        CuNhatLaGoc = ODanhDau("If necessary just take the oldest file as original", tc.CuNhatLaGoc, 415, 321);
        _nhanLoaiVersion = Nhan("Version files are:", 416, 355);
        CungThuMuc = ODanhDau("All other files that are stored in the same folder", tc.CungThuMuc, 416, 374);
        KhacDuoi = ODanhDau("All other files that start with the same filename as the original file without suffix", tc.KhacDuoi, 416, 392, null, 352, 32);
        CoNhom = ODanhDau("In the same group:", tc.CoNhom, 415, 424);
        Nhom = Chu(tc.Nhom, 430, 443, 334);
        _viDuNhom = Nhan("Example: *.group1 / *.group2a; *.group2b / *.*", 430, 467);
        _nhanTenVersion = Nhan("Version name:", 415, 494);
        // With DropDownList only the listed items can be chosen, and "Automatically" is the only
        // item.
        ChonTenVersion = new() { Location = D(506, 491), Width = SolbeVel.Ui.Dp(this, 250), DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        ChonTenVersion.Items.Add("Automatically");
        ChonTenVersion.SelectedIndex = 0;
        _tip.SetToolTip(ChonTenVersion, "Automatically: the extension (files that differ only in the extension) or the file name without extension.");
        Controls.Add(ChonTenVersion);
        NhanVersion = ODanhDau("Version detection:", tc.NhanVersion, 415, 192);
        VaoKhung(ver, new System.Windows.Forms.Control[] { NhanVersion, viDu, _nhanGoc, MauGoc, _viDuGoc, CuNhatLaGoc, _nhanLoaiVersion, CungThuMuc, KhacDuoi, CoNhom, Nhom, _viDuNhom, _nhanTenVersion, ChonTenVersion });
        Nhan("In case of CMD-file:", 16, 540);
        // The CMD choice is always disabled, and its only item is selected so the box does not
        // appear blank.
        ChonCmd = new() { Location = D(119, 536), Width = SolbeVel.Ui.Dp(this, 657), DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Enabled = false };
        ChonCmd.Items.Add("Import unchanged (for re-exporting it in CMD format.)");
        ChonCmd.SelectedIndex = 0;
        _tip.SetToolTip(ChonCmd, LY_DO_CMD);
        Controls.Add(ChonCmd);
        NutNhap = Nut("&OK", 16, 560, 75);
        NutNhap.Click += (_, _) => BamNhap();
        NutXemTruoc = Nut("Preview filenames...", 97, 560, 153);
        NutXemTruoc.Click += (_, _) => XemTruoc();
        NutHuy = Nut("&Cancel", 701, 560, 75);
        // Cancel closes the dialog without validation.
        NutHuy.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        AcceptButton = NutNhap;
        CancelButton = NutHuy;
        // These four switches, together with the folder text, are the only inputs that change
        // which controls are greyed out.
        foreach (var c in new[] { LocDuong, LocAm, NhanVersion, CoNhom }) c.CheckedChanged += (_, _) => CapNhatXam();
        ThuMuc.TextChanged += (_, _) => CapNhatXam();
        // This runs once during construction so the initial state matches the options passed in.
        CapNhatXam();
    }

    System.Drawing.Point D(int x, int y) => new(SolbeVel.Ui.Dp(this, x), SolbeVel.Ui.Dp(this, y));
    System.Drawing.Size C(int w, int h) => new(SolbeVel.Ui.Dp(this, w), SolbeVel.Ui.Dp(this, h));

    /// <summary> The enabling chain of the import workflow: pattern fields and gray rule groups follow the switches. </summary>
    void CapNhatXam()
    {
        MauDuong.Enabled = LocDuong.Checked;
        MauAm.Enabled = LocAm.Checked;
        // Every rule control for originals and versions depends on this one switch. CoNhom and
        // Nhom are not in the list, so they follow only their own switch.
        bool v = NhanVersion.Checked;
        foreach (var c in new System.Windows.Forms.Control[] { _nhanGoc, MauGoc, _viDuGoc, CuNhatLaGoc, _nhanLoaiVersion, CungThuMuc, KhacDuoi, _nhanTenVersion, ChonTenVersion })
            c.Enabled = v;
        // The group example label follows the group switch, unlike the other example labels, which
        // stay enabled.
        Nhom.Enabled = _viDuNhom.Enabled = CoNhom.Checked;
        // This only catches an empty field; whether the folder exists is checked again by
        // LyDoChuaNhap when OK is clicked.
        NutNhap.Enabled = ThuMuc.Text.Trim().Length > 0; // MIROVIA Tune: nothing to import without a source folder
    }

    /// <summary>
    /// Only these options are carried back. The moving, vehicle-data, checksum, same-name and CMD
    /// controls are not part of the result, and neither is the version name choice.
    /// </summary>
    internal TuyChonNhapThuMuc KetQua => new()
    {
        ThuMuc = ThuMuc.Text.Trim(), ThuMucCon = ThuMucCon.Checked,
        LocDuong = LocDuong.Checked, MauDuong = MauDuong.Text, LocAm = LocAm.Checked, MauAm = MauAm.Text,
        BoKhongLienQuan = BoKhongLienQuan.Checked, NhanVersion = NhanVersion.Checked,
        MauGoc = MauGoc.Text, CuNhatLaGoc = CuNhatLaGoc.Checked, CungThuMuc = CungThuMuc.Checked, KhacDuoi = KhacDuoi.Checked,
        CoNhom = CoNhom.Checked, Nhom = Nhom.Text, TenNguon = TenNguon.Checked, BoQuaDaCo = BoQuaDaCo.Checked,
    };

    /// <summary> The plain reason why the current import must not run, null when it can. </summary>
    internal string LyDoChuaNhap()
    {
        // The check runs on the same snapshot that the import receives, so the folder is trimmed
        // here exactly as it is in KetQua.
        var tc = KetQua;
        if (tc.ThuMuc.Length == 0)
            return "Choose the source folder.";
        if (!System.IO.Directory.Exists(tc.ThuMuc))
            return "The source folder does not exist: " + tc.ThuMuc;
        if (tc.LocDuong && NhapThuMuc.CacMau(tc.MauDuong).Count == 0)
            return "Enter at least one pattern for \"Only import files where the filename matches\".";
        // Version detection needs at least one rule for which files form a version; with both
        // unchecked, no file could be grouped.
        if (tc.NhanVersion && !tc.CungThuMuc && !tc.KhacDuoi)
            return "Choose which files belong together as versions: all other files of the same folder, or files that only differ in the extension.";
        // Without an original pattern, the oldest-file fallback is the only way left to choose an
        // original, so one of the two is required.
        if (tc.NhanVersion && NhapThuMuc.CacMau(tc.MauGoc).Count == 0 && !tc.CuNhatLaGoc)
            return "Enter the pattern of the originals, or let the oldest file be the original.";
        // The group field separates groups with '/' and the patterns within a group with ';'.
        // Turning '/' into ';' makes the check count every pattern across all groups, so "*.group1
        // / *.group2a; *.group2b" yields three patterns and passes.
        if (tc.CoNhom && NhapThuMuc.CacMau(tc.Nhom.Replace('/', ';')).Count == 0)
            return "Enter the groups for \"In the same group\".";
        return null;
    }

    void BamNhap()
    {
        string loi = LyDoChuaNhap();
        if (loi != null) { Bao(loi); return; }
        // Setting DialogResult closes the modal dialog. NutNhap has no DialogResult of its own, so
        // OK cannot close the dialog before validation passes.
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }

    internal void XemTruoc()
    {
        string loi = LyDoChuaNhap();
        if (loi != null) { Bao(loi); return; }
        string ketQua;
        // The preview is capped at 200 entries. Only file-system and argument errors are shown to
        // the user as the preview text; any other exception still propagates.
        try { ketQua = NhapThuMuc.XemTruoc(KetQua, 200); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.ArgumentException) { ketQua = ex.Message; }
        Bao(ketQua);
    }

    void ChonThuMuc()
    {
        // The current text is passed to the picker only when it names an existing folder;
        // otherwise the picker starts with an empty path.
        string dangChon = System.IO.Directory.Exists(ThuMuc.Text.Trim()) ? ThuMuc.Text.Trim() : "";
        string thuMuc;
        // When the test hook is set, it replaces the folder dialog and receives the same starting
        // path.
        if (ChonThuMucThay != null) { thuMuc = ChonThuMucThay(dangChon); }
        else using (var dlg = new System.Windows.Forms.FolderBrowserDialog
                    { Description = "Folder whose files are imported as projects (the files are only read)", SelectedPath = dangChon,
#if !MONO_WINFORMS
                      UseDescriptionForTitle = true,
#endif
                    })
            thuMuc = dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
        // An empty or null result means the user cancelled, and the typed folder is left
        // unchanged.
        if (!string.IsNullOrEmpty(thuMuc)) ThuMuc.Text = thuMuc;
    }

    void Bao(string s)
    {
        // When the test hook is set, messages go to it instead of a modal box, so validation can
        // run without a UI.
        if (BaoThay != null) BaoThay(s);
        else System.Windows.Forms.MessageBox.Show(this, s, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
    }

    /// <summary> A check box at 96-dpi coordinates; with a reason it is greyed out and the reason is its tooltip. </summary>
    System.Windows.Forms.CheckBox ODanhDau(string s, bool v, int x, int y, string lyDo = null, int w = 0, int h = 0)
    {
        var o = new System.Windows.Forms.CheckBox
        {
            Text = s, Checked = v, Location = D(x, y),
            CheckAlign = System.Drawing.ContentAlignment.TopLeft, TextAlign = System.Drawing.ContentAlignment.TopLeft
        };
        // A width greater than zero gives the box a fixed, scaled size so long text can wrap.
        // Otherwise the box sizes itself to fit its text.
        if (w > 0) o.Size = C(w, h);
        else o.AutoSize = true;
        // A reason marks a feature that is not available: the box is disabled and the reason is
        // shown as its tooltip.
        if (lyDo != null) { o.Enabled = false; _tip.SetToolTip(o, lyDo); }
        Controls.Add(o);
        return o;
    }

    /// <summary> A button at 96-dpi coordinates; with a reason it is greyed out and the reason is its tooltip. </summary>
    System.Windows.Forms.Button Nut(string s, int x, int y, int w, string lyDo = null)
    {
        var b = new System.Windows.Forms.Button { Text = s, Location = D(x, y), Size = C(w, 22) };
        if (lyDo != null) { b.Enabled = false; _tip.SetToolTip(b, lyDo); }
        Controls.Add(b);
        return b;
    }
}
