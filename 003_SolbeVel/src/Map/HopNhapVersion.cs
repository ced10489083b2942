using BeltaNix.App;
using SolbeVel.DinhDang;
namespace SolbeVel.Map;

/// <summary>
/// "New version" — the import wizard of the original: three pages — select the
/// file(s), file information, properties of the version.
///
/// Rebased onto the native startup import: the wizard no longer handles the
/// projects file (the old OLS machinery). It reads the chosen file as ITS
/// <see cref="LoadedImage.Image"/> and returns the edited version + file name
/// via <see cref="TenDayDu"/>. Field-level documentation of the
/// original is kept where available.
/// </summary>
internal sealed class HopNhapVersion : MiroviaForm
{
    // Page 1 — Select file(s)
    internal readonly TextBox DuongDan, ThongTinFile, MoTa;
    internal readonly ComboBox Loc, Khach, Ten, ThuMuc, TrangThai;
    internal readonly CheckBox TaoVersionMoi, CungKhach;
    internal readonly Label Tong8Version, Tong8Goc;
    internal readonly Button Lui, Toi, Huy, XongNgay, Duyet;
    internal readonly Label TieuDeDauFile;
    internal readonly Label CauDauFile;
    internal const string CAU_DAU_FILE = "The file begins with the following text: ";

    // The first characters of the file (the "signature"): letters, digits and a
    // few signs; the other side names the file by them (cat,...). Other signs
    // (NUL, +, ...) end the run.
    internal static string? ChuDauFile(byte[]? anh)
    {
        // A null buffer means the header could not be read, so no header is shown.
        if (anh == null) return null;
        int n = 0;
        while (n < anh.Length && n < 1024 && KyTuDauFile(anh[n])) n++;
        // Runs shorter than 4 bytes count as no header, so a file starting with one or two stray
        // letters shows no header block. The run is capped at 1024 bytes, the most DocDauFile
        // returns.
        return n < 4
            ? null
            : System.Text.Encoding.ASCII.GetString(anh, 0, n);
    }

    // The first 1024 bytes of the file, without reading the whole file — the
    // same existence case as for the defects: a file disappearing, or passing an
    // unfinished version of the record, stays without a header, no error.
    private static byte[]? DocDauFile(string f)
    {
        try
        {
            // FileShare.ReadWrite lets the header be read while another program still has the file
            // open for writing.
            using var vao = new System.IO.FileStream(f, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            // The buffer is 1024 bytes or the file length, whichever is smaller, so small files
            // are not padded with zeros. The cast is safe because the value never exceeds 1024.
            var d = new byte[(int) Math.Min(1024, vao.Length)];
            int n = 0, k;
            while (n < d.Length && (k = vao.Read(d, n, d.Length - n)) > 0) n += k;
            // If the file shrank while it was being read, only the bytes actually read are
            // returned.
            return n == d.Length ? d : d.AsSpan(0, n).ToArray();
        }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // The original only names the start made of letters, digits and a few signs
    // (CAT in File X03T02K1C1YN.cat begins X03T02K1C1YN); the other signs give
    // the NUL-padded areas of the buried files.
    private static bool KyTuDauFile(byte b) =>
        b is >= (byte) 'A' and <= (byte) 'Z' or >= (byte) 'a' and <= (byte) 'z'
                or >= (byte) '0' and <= (byte) '9' or (byte) ' ' or (byte) '!'
                or (byte) ',' or (byte) '-' or (byte) '.' or (byte) ';' or (byte) '_';

    // Page 2 — File information
    internal readonly Label TieuDeLoi;
    internal readonly Label CauLoi;
    internal readonly Button HuyNhap;
    private readonly Label _tdKhach;

    // Page rendering hook — the same as the version-choice dialog's.
    internal Func<string?>? ChonFileThay;

    internal SolbeVel.DinhDang.LoiEprom LoiEpromFile { get; private set; }
    internal bool CoDauFile { get; private set; }
    private readonly OlsProject? _pr;
    private readonly Func<string, LoadedImage> _doc;
    /// <summary>
    /// True for any check result other than None, the same test XepKhoiThongTin uses to show the
    /// error block.
    /// </summary>
    internal bool CoLoiEprom => LoiEpromFile != LoiEprom.None;

    // The native wizard's default reader: the same folded image the startup
    // import used to produce.
    internal static LoadedImage DocMacDinh(string p)
        => MapImage.Open(p, -1, CachGhepVung.AutoAddOn);
    private string? _daDoc;

    protected override bool CoGianVuaMan => true;

    /// <summary>"Import-Wizard: New version". Carries the original's three pages
    /// (file(s), infos, properties) preserving field order, names and defaults.</summary>
    /// <param name="native">The native startup wizard (the disabled fields point
    /// to Properties: Version after import).</param>
    internal HopNhapVersion(OlsProject? pr,
        Func<string, LoadedImage> doc, bool native = false)
    {
        _pr = pr;
        _doc = doc;
        Text = "Import-Wizard: New version";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SolbeVel.Ui.Body;
        BackColor = System.Drawing.SystemColors.Control;
        ClientSize = new System.Drawing.Size(SolbeVel.Ui.Dp(this, 1000), SolbeVel.Ui.Dp(this, 640));
        MinimumSize = SizeFromClientSize(new System.Drawing.Size(SolbeVel.Ui.Dp(this, 820), SolbeVel.Ui.Dp(this, 560)));
        // The hints live for the dialog's whole lifetime (20 s each): a shorter
        // delay made the long hints ("Not available yet: …") vanish before they
        // could be read.
        Disposed += (s, e) => _tip.Dispose();
        var mauTieuDe = System.Drawing.Color.FromArgb(30, 144, 216);
        var phongTieuDe = new System.Drawing.Font(Font.FontFamily, Font.Size * 1.55f);
        // The title font is created here, shared by all title labels, and freed with the form.
        Disposed += (s, e) => phongTieuDe.Dispose();

        // ===== Page 1: Select file(s) =====
        var p1 = Trang_(0, "Select file(s)");
        DuongDan = new TextBox { Location = Diem(222, 90), Width = SolbeVel.Ui.Dp(this, 660) };
        Duyet = new Button { Text = "Browse…", Location = Diem(888, 89), Size = Co(90, 23) };
        _tip.SetToolTip(Duyet, "Choose the file with the Windows file dialog.");
        Loc = new ComboBox
        {
            Location = Diem(222, 120), Width = SolbeVel.Ui.Dp(this, 756),
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        Loc.Items.Add("Tuning files");
        Loc.SelectedIndex = 0;
        p1.Controls.AddRange([DuongDan, Duyet, Loc]);
        Duyet.Click += (s, e) =>
        {
            var f = ChonFileThay != null ? ChonFileThay() : ChonFile();
            if (f != null) DuongDan.Text = f;
        };
        DuongDan.TextChanged += (s, e) => CapNhatNut();

        // ===== Page 2: File information =====
        var p2 = Trang_(1, "File infos");
        ThongTinFile = new TextBox
        {
            Location = Diem(222, 64), Size = Co(760, 60), Multiline = true,
            ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = System.Drawing.SystemColors.Control, TabStop = false,
        };
        const string KHONG_CO_O = "This file format (v292 / v303) has no such field — CVN / Output since v503, State / Price v855 only.";
        TieuDeDauFile = new Label
        {
            Text = "File header", AutoSize = true, ForeColor = mauTieuDe,
            Font = phongTieuDe, Visible = false,
        };
        CauDauFile = new Label { AutoSize = false, Size = Co(770, 15), UseMnemonic = false, Visible = false };
        TieuDeLoi = new Label
        {
            Text = "Eprom error", AutoSize = true, ForeColor = mauTieuDe,
            Font = phongTieuDe, Visible = false,
        };
        CauLoi = new Label { AutoSize = true, Visible = false };
        HuyNhap = new Button
        {
            Text = "&Cancel import", Size = Co(149, 23), DialogResult = DialogResult.Cancel, Visible = false,
        };
        _tdKhach = new Label { Text = "Client", AutoSize = true, ForeColor = mauTieuDe, Font = phongTieuDe };
        CungKhach = new CheckBox
        {
            Text = "Always use the same client as for import and for main window/project list",
            AutoSize = true, Enabled = false,
        };
        Khach = new ComboBox
        {
            Width = SolbeVel.Ui.Dp(this, 770),
            DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false,
        };
        Khach.Items.Add("Default");
        Khach.SelectedIndex = 0;
        _tip.SetToolTip(Khach, "Not available yet: the customer database.");
        p2.Controls.AddRange(
        [
            ThongTinFile, TieuDeDauFile, CauDauFile, TieuDeLoi, CauLoi, HuyNhap, _tdKhach, CungKhach, Khach,
        ]);
        XepKhoiThongTin();

        // ===== Page 3: Properties: Version =====
        var p3 = Trang_(2, "Properties: Version");
        TaoVersionMoi = new CheckBox
        {
            Text = "Create new version: (recommended)", AutoSize = true,
            Checked = true, Enabled = false, Location = Diem(224, 72),
        };
        _tip.SetToolTip(TaoVersionMoi, "MIROVIA Tune always creates a new version.");
        Nhan_(p3, "Name:", 222, 101);
        Ten = new ComboBox { Location = Diem(278, 98), Width = SolbeVel.Ui.Dp(this, 714), DropDownStyle = ComboBoxStyle.DropDown };
        Nhan_(p3, "Folder:", 222, 127);
        ThuMuc = new ComboBox { Location = Diem(278, 124), Width = SolbeVel.Ui.Dp(this, 714), DropDownStyle = ComboBoxStyle.DropDown };
        // Folder suggestions are the distinct names of the project's existing versions. A null
        // name becomes an empty entry, and with no project the list is empty.
        ThuMuc.Items.AddRange([.. (_pr?.Versions ?? []).Select(v => v.Name ?? "").Distinct()]);
        Nhan_(p3, "Bdm/Bsl-Details", 222, 157, xam: true);

        // The native wizard points the disabled fields to Properties: Version. Otherwise the hint
        // names the file-format versions that lack them.
        string KHONG_CO_OA = native
            ? "Not available in this import wizard — use Properties: Version after import."
            : KHONG_CO_O;
        Nhan_(p3, "Output:", 222, 180);
        O_(329, 177, 40);
        Nhan_(p3, "PS", 372, 180);
        O_(392, 177, 40);
        Nhan_(p3, "KW", 434, 180);
        Nhan_(p3, "Max. Torque:", 222, 202);
        O_(329, 199, 104);
        Nhan_(p3, "Nm", 436, 202);
        Nhan_(p3, "CVN:", 222, 227);
        O_(329, 224, 126);
        Nhan_(p3, "Signature:", 478, 174);
        Nhan_(p3, "8 Bit sum version:", 478, 205);
        Tong8Version = Nhan_(p3, "", 583, 205);
        Nhan_(p3, "8 Bit sum original:", 478, 226);
        Tong8Goc = Nhan_(p3, "", 583, 226);
        Nhan_(p3, "State:", 222, 253);
        TrangThai = new ComboBox
        {
            Location = Diem(329, 250), Width = SolbeVel.Ui.Dp(this, 663),
            DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false,
        };
        // The same states as the "New version" dialog (HopChonVersion).
        TrangThai.Items.AddRange(HopChonVersion.TenTrangThai);
        TrangThai.SelectedIndex = 0;
        _tip.SetToolTip(TrangThai, KHONG_CO_OA);
        Nhan_(p3, "Price:", 222, 277);
        O_(329, 274, 126, "empty = not purchasable");
        Nhan_(p3, "Credits (for Reseller)", 459, 277);
        Nhan_(p3, "Description:", 222, 306);
        MoTa = new TextBox
        {
            Location = Diem(222, 323), Size = Co(770, 114), Multiline = true,
            ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
        };
        Nhan_(p3, "Linked files:", 222, 446);
        var tepLienKet = new ListView { Location = Diem(222, 463), Size = Co(770, 66), View = System.Windows.Forms.View.Details, Enabled = false };
        _tip.SetToolTip(tepLienKet, "Linked files of the version — not written by MIROVIA Tune yet.");
        p3.Controls.AddRange([TaoVersionMoi, Ten, ThuMuc, TrangThai, MoTa, tepLienKet]);
        int x0 = 222;
        foreach (var nut in new[] { "Add...", "Delete", "View", "Save as..." })
        {
            var b = new Button { Text = nut, Location = Diem(x0, 534), Size = Co(95, 23), Enabled = false };
            _tip.SetToolTip(b, "Not available yet: Linked files; MIROVIA Tune does not have them.");
            p3.Controls.Add(b);
            x0 += 99;
        }

        // ===== Bottom buttons (shared by the pages) =====
        const AnchorStyles kiaNut2 = AnchorStyles.Bottom | AnchorStyles.Right;
        Lui = new Button { Text = "< &Back", Location = Diem(600, 604), Size = Co(75, 23), Anchor = kiaNut2 };
        Toi = new Button { Text = "&Next >", Location = Diem(675, 604), Size = Co(75, 23), Anchor = kiaNut2 };
        Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = Diem(760, 604), Size = Co(75, 23), Anchor = kiaNut2 };
        XongNgay = new Button { Text = "Finish immediately", Location = Diem(846, 604), Size = Co(145, 23), Anchor = kiaNut2 };
        Controls.AddRange([Lui, Toi, Huy, XongNgay]);
        CancelButton = Huy;
        // Enter presses Next/Finish, so it runs the same read and name checks as a click.
        AcceptButton = Toi;
        Lui.Click += (s, e) => DenTrang(TrangHien - 1);
        // Next on page 3 finishes instead of moving, matching its "Finish" caption.
        Toi.Click += (s, e) => { if (TrangHien < 2) DenTrang(TrangHien + 1); else Xong(); };
        XongNgay.Click += (s, e) => { Xong(); };

        // DenTrang(0) never reads the file and sets the initial button states. Language is applied
        // after all controls exist so that every text is covered.
        DenTrang(0);
        BeltaNix.App.UiLanguage.ApplyDialog(this);

        Panel Trang_(int i, string tieuDe)
        {
            const AnchorStyles kiaFull = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Only page 0 starts visible; DenTrang toggles the panels afterwards.
            var p = new Panel { Location = Diem(0, 0), Size = Co(1000, 590), Anchor = kiaFull, Visible = i == 0 };
            TieuDeTrang[i] = new Label
            {
                Text = tieuDe, AutoSize = true, Location = Diem(222, 26),
                ForeColor = mauTieuDe,
                Font = phongTieuDe,
            };
            p.Controls.Add(TieuDeTrang[i]);
            Trang[i] = p;
            Controls.Add(p);
            return p;
        }

        TextBox O_(int x, int y, int w, string? goiY = null)
        {
            var t = new TextBox
            {
                Location = Diem(x, y), Width = SolbeVel.Ui.Dp(this, w), Enabled = false,
                PlaceholderText = goiY ?? "",
            };
            _tip.SetToolTip(t, KHONG_CO_OA);
            p3.Controls.Add(t);
            return t;
        }
    }

    internal int TrangHien { get; private set; }
    // The file as the engine sees it — set while page 2 runs (after the reader
    // supplied it), kept afterwards so the caller uses the same image.
    internal LoadedImage? Anh { get; private set; }
    internal string? LoiDoc { get; private set; }
    internal readonly Panel[] Trang = new Panel[3];
    internal readonly Label[] TieuDeTrang = new Label[3];
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000 };

    private void XepKhoiThongTin()
    {
        System.Drawing.Point D(int x, int y) => new(SolbeVel.Ui.Dp(this, x), SolbeVel.Ui.Dp(this, y));
        // The error block is shown only when the check found something other than LoiEprom.None.
        bool co = LoiEpromFile != LoiEprom.None;
        TieuDeLoi.Visible = CauLoi.Visible = HuyNhap.Visible = co;
        TieuDeDauFile.Visible = CauDauFile.Visible = CoDauFile;
        // Blocks stack from y = 150: the header block takes 65 and the error block 90. With both
        // shown, the Client title sits at 150 + 65 + 90 = 305. With neither, it stays at 150.
        int y = 150;
        if (CoDauFile)
        {
            TieuDeDauFile.Location = D(222, y);
            CauDauFile.Location = D(224, y + 30);
            y += 65;
        }
        if (co)
        {
            TieuDeLoi.Location = D(222, y);
            CauLoi.Location = D(224, y + 30);
            HuyNhap.Location = D(224, y + 45);
            y += 90;
        }
        _tdKhach.Location = D(222, y);
        CungKhach.Location = D(224, y + 32);
        Khach.Location = D(222, y + 52);
    }

    private string? ChonFile()
    {
        using var d = new OpenFileDialog
        {
            Title = "Import file — Select file(s)",
            Filter = BoLocFile.AnhRom(),
        };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    }

    private void CapNhatNut()
    {
        // Next and Finish are enabled only while the trimmed path names an existing file. This
        // does not yet say the reader can parse it.
        bool coFile = System.IO.File.Exists((DuongDan.Text ?? "").Trim());
        Lui.Enabled = TrangHien > 0;
        // On the last page Next becomes Finish, passed through the UI language table like the
        // other texts.
        Toi.Text = BeltaNix.App.UiLanguage.Text(TrangHien < 2 ? "&Next >" : "Finish");
        Toi.Enabled = coFile;
        XongNgay.Enabled = coFile;
    }

    internal bool DenTrang(int i)
    {
        // The index is clamped to 0..2, so Back on the first page and a jump past the last page
        // land on a real page.
        i = Math.Max(0, Math.Min(2, i));
        // Any move past page 0 needs a successful read. On failure the current page, TrangHien and
        // the buttons stay as they were and the caller gets false.
        if (i > 0 && !DocFile()) return false;
        TrangHien = i;
        for (int t = 0; t < 3; t++) Trang[t].Visible = t == i;
        CapNhatNut();
        return true;
    }

    // Read the file — ITS image via the reader (the native .bin read, or an
    // injected one in tests); the file information is taken from it and the
    // file's first bytes are read again for its header text.
    private bool DocFile()
    {
        string path = (DuongDan.Text ?? "").Trim();
        // A repeat call for the same trimmed path returns at once while an image is held, so
        // moving between pages or pressing Finish does not re-run the reader. It also leaves the
        // Name and Description boxes as the user edited them, because they are only refilled on a
        // fresh read.
        if (path == _daDoc && Anh != null) return true;
        try
        {
            Anh = _doc(path);
            LoiDoc = null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException
                                    or InvalidOperationException or ArgumentException
                                    or NotSupportedException
                                    or UnauthorizedAccessException)
        {
            // A failed read clears Anh, so the cache check above cannot hand back the image of an
            // earlier file.
            Anh = null;
            LoiDoc = ex.Message;
        }
        if (Anh == null)
        {
            Bao("Could not read the file: " + (LoiDoc ?? "?"));
            return false;
        }
        _daDoc = path;
        var info = new System.IO.FileInfo(path);
        ThongTinFile.Text = (UiLanguage.Vietnamese ? "File:\t " : "File(s):\t ") + info.Name +
            (UiLanguage.Vietnamese ? "\r\nKiểu file:\t " : "\r\nFiletype:\t ") + LoaiFileChuan(Anh) +
            (UiLanguage.Vietnamese ? "\r\nĐộ dài:\t " : "\r\nLength:\t ") +
            KetQuaKpPack.DiaChiChuan(Anh.Image.Length);
        // The EPROM check runs on the image the reader produced, not on the raw file bytes. CauLoi
        // is set even when no error is found, but it is only shown when one is.
        LoiEpromFile = SolbeVel.DinhDang.KiemEprom.Kiem(Anh.Image);
        CauLoi.Text = SolbeVel.DinhDang.KiemEprom.CauChuan(LoiEpromFile);
        // The file's own start (e.g. "X03T02URK4.cat"), shown on the "File infos"
        // tab — only where there is one.
        string? chuDau = ChuDauFile(DocDauFile(path));
        CoDauFile = chuDau != null;
        CauDauFile.Text = chuDau == null ? ""
            : (UiLanguage.Vietnamese ? "File bắt đầu bằng đoạn chữ sau: " : CAU_DAU_FILE) + chuDau;
        XepKhoiThongTin();
        // The suggested name is the file name without its extension: "X03T02.bin" gives "X03T02".
        Ten.Text = System.IO.Path.GetFileNameWithoutExtension(path);
        // The description uses both the file's last-write date and today's date in the short
        // current-culture date format.
        MoTa.Text = MoTaChuan(path, info.LastWriteTime,
            Environment.UserName, DateTime.Now);
        // The 8 bit sum / version number of the read file, next to the original's.
        uint tong8 = OlsBanGhiVersion.Tong8(Anh.Image, 0, Anh.Image.Length);
        // The sum is shown as at least four hex digits, then in decimal: 0x1A2B shows as "1A2B
        // (6699)". The invariant culture keeps the digits the same in every locale.
        Tong8Version.Text =
            tong8.ToString("X4", System.Globalization.CultureInfo.InvariantCulture) + " (" +
            tong8.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        // The reference sum is taken from the project's first version when there is one, otherwise
        // from its Original. Without a project or either image, the label is left as it is.
        var goc = _pr?.Versions.Count > 0
            ? _pr.Versions[0].Image : _pr?.Original;
        if (goc != null)
        {
            uint tong8Goc = OlsBanGhiVersion.Tong8(goc, 0, goc.Length);
            Tong8Goc.Text =
                tong8Goc.ToString("X4", System.Globalization.CultureInfo.InvariantCulture) + " (" +
                tong8Goc.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
        return true;
    }


    // The "File type" line: the native image carries the detected format in
    // Kind. A container keeps its label, a binary is "Binary file".
    internal static string LoaiFileChuan(LoadedImage a)
        => a.Kind == "bin" ? "Binary file" : a.Label;

    // The description the original pre-fills for the new version.
    internal static string MoTaChuan(string duongDan, DateTime ngayFile, string nguoiDung, DateTime homNay)
        => "Imported from file:\r\n" + duongDan + " (" + ngayFile.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + ")\r\nby " +
           nguoiDung + " on " + homNay.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    internal bool Xong()
    {
        // Finish reads the file first as well, so "Finish immediately" from page 0 still goes
        // through the same read and checks as Next.
        if (!DocFile()) return false;
        string ten = (Ten.Text ?? "").Trim();
        // An empty name, or one holding a backslash, is refused: the folder part comes only from
        // the Folder box when TenDayDu joins the two. The dialog is sent to page 3 so the user
        // sees the Name box.
        if (ten.Length == 0 || ten.Contains('\\'))
        {
            DenTrang(2);
            Bao(ten.Length == 0 ? "Enter a version name." : "Choose the folder in the Folder box — the name must not contain \\.");
            return false;
        }
        DialogResult = DialogResult.OK;
        return true;
    }

    // The version's full path: the folder of the "Folder" box joined with the
    // name — the name carries no "\" (it is refused in Xong), like the original's
    // OLSVMGetCustomerVersionDir + in-folder name. Empty Folder = at the top.
    internal string TenDayDu
    {
        get
        {
            string ten = (Ten.Text ?? "").Trim();
            // Trailing backslashes are dropped so the join puts exactly one separator: "Tuning\"
            // plus "v1" gives "Tuning\v1". An empty folder gives just "v1".
            string thuMuc = (ThuMuc.Text ?? "").Trim().TrimEnd('\\');
            return thuMuc.Length > 0 ? thuMuc + "\\" + ten : ten;
        }
    }

    // Hook: tests set it to capture the message instead of popping up a modal MessageBox.
    internal Action<string>? BaoThay;
    private void Bao(string cau)
    {
        // When the hook is set, no MessageBox is shown, so callers can run the checks without a
        // modal window.
        if (BaoThay != null) { BaoThay(cau); return; }
        MessageBox.Show(this, cau, "Import-Wizard: New version", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private System.Drawing.Point Diem(int x, int y) => new(SolbeVel.Ui.Dp(this, x), SolbeVel.Ui.Dp(this, y));
    private System.Drawing.Size Co(int w, int h) => new(SolbeVel.Ui.Dp(this, w), SolbeVel.Ui.Dp(this, h));
    private Label Nhan_(Control cha, string chu, int x, int y,
        bool xam = false)
    {
        var l = new Label
        {
            Text = chu, AutoSize = true, Location = Diem(x, y),
            ForeColor = xam ? System.Drawing.SystemColors.GrayText : System.Drawing.SystemColors.ControlText,
        };
        cha.Controls.Add(l);
        return l;
    }
}
