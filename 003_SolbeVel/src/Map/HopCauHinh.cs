using System.Globalization;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Miscellaneous ▸ Configuration: the settings of <see cref="CauHinh"/> that belong to the
/// configuration pages, on a page tree. Edits go to a copy; OK checks every field and hands the
/// copy over as <see cref="KetQua"/> (the caller saves and applies it). Cancel leaves nothing.
/// </summary>
internal sealed class HopCauHinh : MiroviaForm
{
    internal readonly TreeView Cay;
    internal readonly Button Ok, Huy;
    /// <summary>The edited settings after a successful OK; null otherwise.</summary>
    internal CauHinh? KetQua { get; private set; }
    /// <summary>Replaces the message box for input errors when set.</summary>
    internal Action<string>? BaoThay;

    private readonly CauHinh _ban;
    private readonly Panel _khung;
    private readonly Font _dam;
    // Each field writes its control back into _ban, or returns why it cannot.
    private readonly List<(Control O, Func<string?> Ghi)> _ghi = new();

    internal HopCauHinh(CauHinh hienTai)
    {
        // All edits go to a copy, so Cancel leaves the caller's settings as they were. A null
        // argument throws at once.
        _ban = (hienTai ?? throw new ArgumentNullException(nameof(hienTai))).BanSao();
        Text = "Configuration"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = MaximizeBox = false; HelpButton = true;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 720), Ui.Dp(this, 520));
        _dam = new Font(Ui.Body, FontStyle.Bold);
        Disposed += (_, _) => _dam.Dispose();

        Ok = Ui.Btn("OK", Ui.Look.Primary, (_, _) => BamOk());
        Huy = Ui.Btn("Cancel"); Huy.DialogResult = DialogResult.Cancel;
        var nut = Ui.Buttons(Ok, Huy); nut.Dock = DockStyle.Bottom;
        Cay = new TreeView { Dock = DockStyle.Left, Width = Ui.Dp(this, 170), HideSelection = false, FullRowSelect = true };
        _khung = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 10), 0, 0, 0) };
        // Docked last-added first: the button row spans the width, the tree takes the left.
        Controls.Add(_khung); Controls.Add(Cay); Controls.Add(nut);
        AcceptButton = Ok; CancelButton = Huy;

        // Page order here is also the order of _ghi, so OK reports the first bad field in tree
        // order. Edit and Language hang under Miscellaneous because they get khac as parent.
        TrangXem(Trang("View"));
        TrangThongBao(Trang("Messages"));
        TrangDuongDan(Trang("Paths"));
        TrangXuat(Trang("Export"));
        var khac = Trang("Miscellaneous");
        TrangLuu(khac);
        TrangSua(Trang("Edit", khac));
        TrangNgonNgu(Trang("Language", khac));
        Cay.ExpandAll();
        Cay.AfterSelect += (_, e) => HienTrang(e.Node);
        Cay.SelectedNode = Cay.Nodes[0];
        // Called directly so the first page shows whether or not setting SelectedNode raised
        // AfterSelect.
        HienTrang(Cay.Nodes[0]);
        UiLanguage.ApplyConfiguration(this);
    }

    /// <summary>Checks and writes every field; on success sets <see cref="KetQua"/> and closes with OK.</summary>
    internal string? BamOk()
    {
        // Fields run in the order they were added, and the first error stops the loop. Fields
        // before it have already written into the copy, but KetQua stays null.
        foreach (var (o, ghi) in _ghi)
        {
            if (ghi() is not { } loi) continue;
            // The page of the faulty field is brought up and the field focused.
            for (Control? c = o; c != null; c = c.Parent)
                if (c.Tag is TreeNode n) { Cay.SelectedNode = n; break; }
            o.Focus();
            if (BaoThay != null) BaoThay(loi);
            else MessageBox.Show(this, loi, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The message is also returned, so a caller can see which check failed.
            return loi;
        }
        // The working copy itself is handed over; no second copy is made.
        KetQua = _ban;
        DialogResult = DialogResult.OK;
        return null;
    }

    // ---- pages

    void TrangXem(TableLayoutPanel t)
    {
        TieuDe(t, "Default view for new hexdumps:");
        // HexCoO 1, 2 and 4 map to items 0, 1 and 2, and back through 1 << i. Any other stored
        // value shows as 8 Bit and is saved as 1.
        Pick(t, "Values:", ["8 Bit", "16 Bit", "32 Bit"], _ban.HexCoO switch { 2 => 1, 4 => 2, _ => 0 }, i => _ban.HexCoO = 1 << i);
        Pick(t, "Byte order:", ["Lo-Hi (Intel)", "Hi-Lo (Motorola)"], _ban.HexBe ? 1 : 0, i => _ban.HexBe = i == 1);
        Pick(t, "Number format:", ["Hex", "Decimal"], _ban.HexCoSo == 10 ? 1 : 0, i => _ban.HexCoSo = i == 1 ? 10 : 16);
        // The items follow the values of BenPhai: none, ASCII, bars, both.
        Pick(t, "Right side:", ["None", "ASCII", "Bars", "ASCII + Bars"], Math.Max(0, Math.Min(3, _ban.HexBenPhai)), i => _ban.HexBenPhai = i);
        Hang(t, "Columns:", So("Columns", _ban.HexCot, 1, 256, true, v => _ban.HexCot = (int)v));
        // Both ends share one label so either error names the same setting.
        var tu = So("Value range", _ban.HexVungMin, -1e12, 1e12, false, v => _ban.HexVungMin = v);
        var den = So("Value range", _ban.HexVungMax, -1e12, 1e12, false, v => _ban.HexVungMax = v);
        Hang(t, "Value range:", tu, Ui.Text("-"), den);
        // This check is added after both range boxes, so both are written before it compares them.
        // A failure focuses the end box.
        _ghi.Add((den, () => _ban.HexVungMin < _ban.HexVungMax ? null : "Value range: the start must be below the end."));
        Hang(t, "When activating float, set a precision of at least", So("Precision", _ban.HexLeSoThuc, 0, 15, true, v => _ban.HexLeSoThuc = (int)v));
        Chon(t, "Optimize value range automatically (maps)", _ban.ToiUuVungTuDong, b => _ban.ToiUuVungTuDong = b);
        Hang(t, "Hexdump + map font size:", So("Font size", _ban.CoChuHex, 6, 36, false, v => _ban.CoChuHex = (float)v), Ui.Text("pt"));
        TieuDe(t, "2d-Mode:");
        Chon(t, "Big pixel", _ban.DiemLon2d, b => _ban.DiemLon2d = b);
        Chon(t, "Big pixel while displaying lines", _ban.DiemLonKhiNoi2d, b => _ban.DiemLonKhiNoi2d = b);
        Chon(t, "Show original values", _ban.HienMoc2d, b => _ban.HienMoc2d = b);
        Chon(t, "Horizontal guides", _ban.VachNgang2d, b => _ban.VachNgang2d = b);
        Chon(t, "Show Y scale", _ban.ThangY2d, b => _ban.ThangY2d = b);
        Chon(t, "Don't connect when starting new row [Alt+.]", _ban.KhongNoiHangMoi2d, b => _ban.KhongNoiHangMoi2d = b);
        TieuDe(t, "Default values for new 2d windows:");
        Chon(t, "Connect dots", _ban.NoiDiem2d, b => _ban.NoiDiem2d = b);
        Chon(t, "Show helping lines", _ban.LuoiPhu2d, b => _ban.LuoiPhu2d = b);
        Hang(t, "X-Zoom:", So("X-Zoom", _ban.ZoomX2d, 10, 1000, false, v => _ban.ZoomX2d = v), Ui.Text("%"));
        TieuDe(t, "3d-Mode:");
        Chon(t, "Big pixel", _ban.DiemLon3d, b => _ban.DiemLon3d = b);
        Chon(t, "Fill areas", _ban.ToMat3d, b => _ban.ToMat3d = b);
        Chon(t, "Show helping lines", _ban.LuoiPhu3d, b => _ban.LuoiPhu3d = b);
        TieuDe(t, "Connected windows:");
        Chon(t, "Auxiliary cursor: in the connected window", _ban.ConTroPhuNoi, b => _ban.ConTroPhuNoi = b);
    }

    void TrangThongBao(TableLayoutPanel t)
    {
        TieuDe(t, "Requests:");
        Chon(t, "Search checksum plug-ins on import when no plug-in recognises the file", _ban.HienTimChecksum, b => _ban.HienTimChecksum = b);
        TieuDe(t, "Turned off (untick to show the message again):");
        Chon(t, "No similar area found in the other project", _ban.TatBaoKhongThayVung, b => _ban.TatBaoKhongThayVung = b);
        Chon(t, "Warning before Replace all", _ban.TatCanhBaoThayHet, b => _ban.TatCanhBaoThayHet = b);
        Chon(t, "Question before deleting maps", _ban.TatHoiXoaMap, b => _ban.TatHoiXoaMap = b);
        string[] giu = ["", "Giu", "Xoa"];
        // Items match giu by index. A stored value not in giu gives IndexOf -1, which shows as Ask
        // and saves as "".
        Pick(t, "Keep a new, unchanged project on closing?", ["Ask", "Keep it", "Delete it permanently"],
            Math.Max(0, Array.IndexOf(giu, _ban.TatHopGiuDuAn)), i => _ban.TatHopGiuDuAn = giu[i]);
    }

    void TrangDuongDan(TableLayoutPanel t)
    {
        var thuMuc = Ui.Input(); thuMuc.Width = Ui.Dp(this, 380); thuMuc.Text = _ban.ThuMucScript ?? "";
        // A blank or whitespace-only entry is stored as null, which means the default folder. Any
        // other entry is stored trimmed.
        _ghi.Add((thuMuc, () => { _ban.ThuMucScript = thuMuc.Text.Trim().Length == 0 ? null : thuMuc.Text.Trim(); return null; }));
        var chon = Ui.Btn("...", click: (_, _) =>
        {
            using var hop = new FolderBrowserDialog { SelectedPath = thuMuc.Text };
            if (hop.ShowDialog(this) == DialogResult.OK) thuMuc.Text = hop.SelectedPath;
        });
        Hang(t, "Script path:", thuMuc, chon);
        Ui.Row(t, Ui.Note("Empty: the default script folder."), false);
        TieuDe(t, "Place for configuration files:");
        // Shown only: no writer is added, so this path is never saved.
        var file = Ui.Input(); file.ReadOnly = true; file.Dock = DockStyle.Fill; file.Text = CauHinh.DuongDan;
        Ui.Row(t, file, false);
    }

    void TrangXuat(TableLayoutPanel t)
    {
        TieuDe(t, "Sending by e-mail:");
        Chu(t, "Subject:", _ban.MailTieuDe, s => _ban.MailTieuDe = s);
        Chu(t, "Beginning of the message:", _ban.MailDau, s => _ban.MailDau = s, true);
        Chu(t, "End of the message:", _ban.MailCuoi, s => _ban.MailCuoi = s, true);
    }

    void TrangLuu(TableLayoutPanel t)
    {
        TieuDe(t, "Saving:");
        // With no table the check box is not placed here; it goes into the Hang row below. It is
        // still registered in _ghi.
        var tuLuu = Chon(null, "Autosave every", _ban.TuLuu, b => _ban.TuLuu = b);
        Hang(t, "", tuLuu, So("Autosave", _ban.TuLuuPhut, 1, 1440, false, v => _ban.TuLuuPhut = v), Ui.Text("minutes..."));
        var hoi = Chon(t, "...and ask before autosave", _ban.TuLuuHoi, b => _ban.TuLuuHoi = b);
        // The follow-up question is greyed while autosave is off. Its value is still written on
        // OK.
        hoi.Enabled = tuLuu.Checked;
        tuLuu.CheckedChanged += (_, _) => hoi.Enabled = tuLuu.Checked;
        TieuDe(t, "Crash recovery:");
        Hang(t, "Recovery copy of open projects every", So("Crash recovery", _ban.KhoiPhucGiay, 10, 3600, true, v => _ban.KhoiPhucGiay = (int)v), Ui.Text("seconds"));
    }

    void TrangSua(TableLayoutPanel t)
    {
        TieuDe(t, "Strength of...");
        string[] co = ["8 Bit", "16 Bit", "32 Bit"];
        foreach (var (nhan, ds) in new[] { ("...the function value +/- 1:", _ban.NacThuong), ("...Ctrl + PageUp / PageDown:", _ban.NacCtrl) })
        {
            while (ds.Count < 3) ds.Add(1);
            var o = new List<Control>();
            for (int i = 0; i < 3; i++)
            {
                // A C# for variable is shared by all closures. Without k, every box would write
                // ds[3], which is out of range.
                int k = i;
                // The trimmed label names the field in errors: "...the function value +/- 1:"
                // becomes "the function value +/- 1".
                o.Add(Ui.Text(co[i])); o.Add(So(nhan.Trim('.', ':'), ds[k], 1, 1_000_000, true, v => ds[k] = (int)v));
            }
            Hang(t, nhan, o.ToArray());
        }
        TieuDe(t, "When selecting, only use visible parts for:");
        Chon(t, "Screen", _ban.ChonManHinhChiPhanThay, b => _ban.ChonManHinhChiPhanThay = b);
        Chon(t, "Changes", _ban.ChonThayDoiChiPhanThay, b => _ban.ChonThayDoiChiPhanThay = b);
        TieuDe(t, "Editing:");
        Chon(t, "Editing operations work with shown values (Text+2d)", _ban.SuaTheoSoHien, b => _ban.SuaTheoSoHien = b);
    }

    void TrangNgonNgu(TableLayoutPanel t)
    {
        string[] ma = ["en", "vi"];
        // Any stored value other than "vi" shows as English and is saved as "en".
        Pick(t, "Language:", ["English", "Tiếng Việt"], _ban.NgonNgu == "vi" ? 1 : 0, i => _ban.NgonNgu = ma[i]);
        Ui.Row(t, Ui.Note("Changing the interface language takes effect after restarting MIROVIA Tune."), false);
    }

    // ---- building blocks

    /// <summary>A tree node (under <paramref name="cha"/>) and its scrolling page; later rows go to that page.</summary>
    TableLayoutPanel Trang(string ten, TableLayoutPanel? cha = null)
    {
        var nut = new TreeNode(ten);
        (cha?.Tag is TreeNode n ? n.Nodes : Cay.Nodes).Add(nut);
        var t = Ui.Stack(false);
        t.Tag = nut;
        // Every page fills _khung and starts hidden; HienTrang shows one at a time.
        var cuon = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
        cuon.Controls.Add(t);
        nut.Tag = cuon;
        _khung.Controls.Add(cuon);
        return t;
    }

    void HienTrang(TreeNode? nut)
    {
        // A null node hides every page.
        foreach (Control c in _khung.Controls) c.Visible = nut?.Tag == c;
    }

    void TieuDe(TableLayoutPanel t, string chu)
    {
        var l = Ui.Text(chu); l.Font = _dam;
        l.Margin = new Padding(l.Margin.Left, Ui.Dp(this, 12), l.Margin.Right, l.Margin.Bottom);
        Ui.Row(t, l, false);
    }

    /// <summary>A row: a label, then the controls side by side.</summary>
    void Hang(TableLayoutPanel t, string nhan, params Control[] cs)
    {
        var dong = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        // An empty label adds no label. The 120 dp minimum lines up the controls of labelled rows.
        if (nhan.Length > 0) { var l = Ui.Text(nhan); l.MinimumSize = new Size(Ui.Dp(this, 120), 0); dong.Controls.Add(l); }
        dong.Controls.AddRange(cs);
        Ui.Row(t, dong, false);
    }

    /// <summary>A check box, as a row of <paramref name="t"/> when given.</summary>
    CheckBox Chon(TableLayoutPanel? t, string chu, bool giaTri, Action<bool> dat)
    {
        var c = Ui.Check(chu, giaTri);
        if (t != null) Ui.Row(t, c, false);
        _ghi.Add((c, () => { dat(c.Checked); return null; }));
        return c;
    }

    void Pick(TableLayoutPanel t, string nhan, string[] chon, int chiSo, Action<int> dat)
    {
        var c = Ui.Pick(chon);
        c.SelectedIndex = chiSo;
        c.Width = Ui.Dp(this, 180);
        Hang(t, nhan, c);
        // No selection (-1) is written as the first item.
        _ghi.Add((c, () => { dat(Math.Max(0, c.SelectedIndex)); return null; }));
    }

    void Chu(TableLayoutPanel t, string nhan, string giaTri, Action<string> dat, bool nhieuDong = false)
    {
        Ui.Row(t, Ui.Text(nhan), false);
        var o = Ui.Input();
        // Lone LF becomes CRLF so the TextBox shows line breaks: "a\nb" and "a\r\nb" both become
        // "a\r\nb". The box's text is what gets saved back.
        o.Dock = DockStyle.Fill; o.Text = (giaTri ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        if (nhieuDong) { o.Multiline = true; o.AcceptsReturn = true; o.ScrollBars = ScrollBars.Vertical; o.Height = Ui.Dp(this, 70); }
        Ui.Row(t, o, false);
        _ghi.Add((o, () => { dat(o.Text); return null; }));
    }

    /// <summary>
    /// A number box; on OK the text must be a number from <paramref name="min"/> to
    /// <paramref name="max"/> (whole when <paramref name="nguyen"/>), with a dot or a comma.
    /// </summary>
    TextBox So(string ten, double giaTri, double min, double max, bool nguyen, Action<double> dat)
    {
        var o = Ui.Input();
        o.Width = Ui.Dp(this, 70); o.TextAlign = HorizontalAlignment.Right;
        // Shown with at most three decimals, so 1.23456 appears as "1.235". Pressing OK saves the
        // rounded value.
        o.Text = giaTri.ToString("0.###", CultureInfo.InvariantCulture);
        _ghi.Add((o, () =>
        {
            // A comma counts as the decimal sign, so "1,5" is 1.5, but "1,000" is 1. With nguyen,
            // 2.5 is refused. Bounds are inclusive.
            if (!double.TryParse(o.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                || v < min || v > max || nguyen && v != Math.Floor(v))
                return ten + ": enter " + (nguyen ? "a whole number" : "a number") + " from "
                    + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".";
            dat(v);
            return null;
        }));
        return o;
    }
}
