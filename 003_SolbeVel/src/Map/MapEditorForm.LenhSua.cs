using System.Globalization;
using BeltaNix.App;

namespace SolbeVel.Map;

// Editing commands around the values: go to, checksums, project properties, selection mode,
// the assistant item, the store update, and the reread after a .ols record change.
internal sealed partial class MapEditorForm : Form
{
    internal Func<HopThuocTinhDuAn, DialogResult>? HopThuocTinhDuAnThay;
    internal Action<string>? BaoCapNhatDuAnThay;

    /// <summary>Moves the hexdump cursor to an address: hex, or ±hex from the cursor;
    /// <paramref name="vaFileSize"/> ANDs it with (file size − 1), <paramref name="congThem"/> is a
    /// hex offset added to it, <paramref name="ghiLichSu"/> keeps it in the Go-to history.
    /// Returns the status text.</summary>
    internal string DiToi(string chu, bool vaFileSize, object? congThem, bool ghiLichSu)
    {
        if (_pr?.Image == null || _pr.Image.Length == 0 || _hex == null) return "Go to — no file is open.";
        static bool DocHex(string? s, out long v, out int dau)
        {
            s = (s ?? "").Trim();
            dau = s.StartsWith("-") ? -1 : s.StartsWith("+") ? 1 : 0;
            if (dau != 0) s = s.Substring(1).Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            return long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v) && s.Length > 0;
        }
        if (!DocHex(chu, out long a, out int huong)) return "Go to — \"" + chu + "\" is not a hex address.";
        long them = 0;
        if (congThem is string s && s.Trim().Length > 0)
        {
            if (!DocHex(s, out them, out int dauThem)) return "Go to — the offset \"" + s + "\" is not a hex number.";
            if (dauThem < 0) them = -them;
        }
        long off; string? cach = null;
        if (huong != 0) off = _hex.CursorOffset + huong * a + them;
        else if (vaFileSize) off = (a + them) & (_pr.Image.Length - 1);
        else if (!TryAddrToOffset((ulong)Math.Max(0, a + them), true, out off, out cach)) off = -1;
        if (off < 0 || off >= _pr.Image.Length) return "Go to — " + chu.Trim() + " lies outside the image.";
        if (_page != 0) ShowPage(0);
        _hex.GotoOffset(off, 0);
        if (ghiLichSu)
        {
            var ch = CauHinh.HienTai.BanSao();
            var ds = (ch.DiToiLichSu ?? new List<string>()).Where(x => !string.Equals(x, chu.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            ds.Insert(0, chu.Trim());
            ch.DiToiLichSu = ds.Take(16).ToList();
            ch.DiToiVaFileSize = vaFileSize;
            CauHinh.Luu(ch);
        }
        return "Go to " + Disp(off) + (cach != null ? " (" + cach + ")" : "") + ".";
    }

    /// <summary>Checksums (F2): checks the image's checksum and offers the fix.</summary>
    private void DoChecksum() => Bao(KiemSuaChecksum());

    /// <summary>Properties: Project. Editable in native MIROVIA projects; read-only for other files,
    /// whose project properties MIROVIA Tune does not write.</summary>
    private void MoThuocTinhDuAn()
    {
        if (_pr == null) { Bao("Properties: Project — no project is open."); return; }
        bool choSua = LaProjectRieng && LyDoGhi(ViecGhi.Luu) == null;
        var duAn = _duAn;
        var chot = ChotNguonSua();
        bool daDoi = false;
        string? Luu(OlsThuocTinh tt)
        {
            if (!KiemNguonSua(duAn, chot, "Properties: Project")) return "The project changed while the dialog was open. Nothing changed.";
            _pr.ThuocTinh = tt;
            _daSuaTuLanLuu = daDoi = true;
            return null;
        }
        using var hop = new HopThuocTinhDuAn(_pr, _img?.Path ?? _pr.Path ?? "", choSua ? Luu : null, choSua);
        if ((HopThuocTinhDuAnThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || !daDoi) return;
        var laOls = _tt?.LaDuAnOls ?? true;
        _tt = ThongTinDuAn.Doc(_img?.Path ?? _pr.Path ?? "", _pr);
        _tt.LaDuAnOls = laOls;
        FillTree();
        CapNhatTieuDe();
        Bao("Project properties changed — Save keeps them in the project.");
    }

    /// <summary>The selection modes of the map table.</summary>
    private ToolStripItem[] CheDoChonMap()
    {
        ToolStripMenuItem Muc(string chu, KieuChon k, string giai)
        {
            var mn = new ToolStripMenuItem(chu) { Checked = KieuChonMap == k, ToolTipText = giai };
            mn.Click += (_, _) => { KieuChonMap = k; Bao("Selection mode of the map table: " + chu + "."); };
            return mn;
        }
        return
        [
            Muc("Consecutive", KieuChon.LienMach, "Select consecutive cells in storage order."),
            Muc("Rectangle", KieuChon.ChuNhat, "Select a rectangular block between two cells."),
            Muc("Columns", KieuChon.Cot, "Select the whole columns dragged over."),
            Muc("Rows", KieuChon.Hang, "Select the whole rows dragged over."),
        ];
    }

    /// <summary>"Ask the assistant about this map" and a separator; nothing without the assistant.</summary>
    private IEnumerable<ToolStripItem> MucHoiTroLyVaVach(OlsMap m)
    {
        if (!CoTroLy) return [];
        return
        [
            Lenh("Ask the assistant about this map", () => { SelectMap(m, false); DaoTroLy(); }, Keys.None, null,
                "Opens \"" + m.Name + "\" and the assistant pane. Nothing is sent until you press Send."),
            new ToolStripSeparator(),
        ];
    }

    /// <summary>Update all projects: rereads the store's projects in the background (checksum
    /// labels, similarity index), then writes the log and reports.</summary>
    private void CapNhatDuAnTu(TuyChonCapNhatDuAn tc, HashSet<string>? chonTen, IWin32Window? chu)
    {
        if (KhoProject.DangCapNhat) { Bao("Update all projects — an update is already running."); return; }
        var dangMo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in _cacDuAn)
            TrongDuAn(d, () => { var p = _img?.Path ?? _pr?.Path; if (!string.IsNullOrEmpty(p)) dangMo.Add(Path.GetFileName(p)); });
        void TienDo(int doi, int xong, int tong, string ten)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => Bao($"Update all projects — {xong} / {tong}: {ten}")));
        }
        Bao("Update all projects — started; open projects are skipped.");
        Task.Run(() => KhoProject.CapNhatTatCa(tc.Checksum, tc.ChecksumChiKhiThieu, tc.ChiMuc, dangMo, TienDo, chonTen))
            .ContinueWith(t =>
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => XongCapNhatDuAn(t, chu)));
            });
    }

    private void XongCapNhatDuAn(Task<KhoProject.KetQuaCapNhat> t, IWin32Window? chu)
    {
        if (t.IsFaulted) { Bao("Update all projects — " + t.Exception?.GetBaseException().Message); return; }
        var kq = t.Result;
        var dong = new List<string> { "MIROVIA Tune — Update all projects, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
        dong.AddRange(kq.Doi.Select(x => "changed: " + x.Ten + " — " + x.LyDo));
        dong.AddRange(kq.DangMo.Select(x => "skipped (open): " + x));
        dong.AddRange(kq.Loi.Select(x => "not readable: " + x.Ten + " — " + x.Loi));
        string cau = $"Update all projects — {kq.DaXuLy} of {kq.Tong} checked, {kq.DaDoi} changed, {kq.DangMo.Count} open (skipped), {kq.Loi.Count} not readable."
            + (kq.LoiGhiChiMuc != null ? " The index could not be written: " + kq.LoiGhiChiMuc : "");
        try { File.WriteAllLines(KhoProject.NhatKyCapNhat, dong.Append(cau)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { cau += " The log could not be written: " + ex.Message; }
        _wb.Log(cau);
        if (BaoCapNhatDuAnThay != null) BaoCapNhatDuAnThay(cau);
        else MessageBox.Show(chu ?? this, cau, "Update all projects", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Keeps a connection of this project's windows across a .ols record command (which
    /// reloads the windows); the returned action connects them again as they were.</summary>
    private Action? GiuNoiQuaLenhVersionOls()
    {
        var kn = _ketNoi;
        if (kn == null || _duAn == null) return null;
        var s = new ReconnectScope { form = this, source = _duAn, a = kn.A, b = kn.B, old = kn, paused = kn.TamDung };
        if (!s.IsGroupMember(kn.A) && !s.IsGroupMember(kn.B)) return null;
        TrongDuAn(kn.A, () => { s.sticky = s.IsSticky(); s.delta = s.CurrentDelta(); s.modeA = s.ModeA(); });
        s.modeB = TrongDuAn(kn.B, s.ModeB);
        s.restoreA = s.CaptureView(kn.A);
        s.restoreB = s.CaptureView(kn.B);
        return s.Reconnect;
    }

    /// <summary>Reads the open .ols project again after its records changed; the reference and
    /// the saved-to path stay.</summary>
    private void HienLaiSauVersion()
    {
        if (_hs?.Du == null) return;
        string? luuRa = _luuRa;
        var (moc, song, lech, dungSai, kieu) = (_moc, _mocSong, _lechMoc, _dungSaiMoc, _kieuMoc);
        var img = new LoadedImage { Path = _hs.DuongDanMo, Kind = "ols", Image = _hs.Du.Image, Original = _hs.Du.Original, Project = _hs.Du };
        if (!FinishLoad(_hs.DuongDanMo, img, _hs, null)) return;
        _luuRa = luuRa;
        if (moc == null) return;
        DatMocDaChon(moc, song, lech, dungSai);
        _kieuMoc = kieu;
        ApDungMoc();
    }

    /// <summary>The plain-text copy of table cells: one line, as the window shows them.</summary>
    private string ChuChepChuan(List<(int, int)> o)
    {
        var cd = CheDoCua(KhungLamViec);
        var luoi = LuoiTheoCheDo(cd);
        var m = _cur!;
        var so = new NumberFormat
        {
            giaTri = cd == CheDoXem.X1 ? (r, c) => m.RawAt(_pr!.Image, m.Cell(r, c)) : luoi != null ? (r, c) => luoi[r, c] : (r, c) => _vals[r, c],
            soLe = cd == CheDoXem.X1 ? 0 : cd == CheDoXem.PhanTram ? 1 : m.Precision,
        };
        return string.Join(" ", o.Select(x => so.Format(so.ValueAt(x))));
    }

    /// <summary>The property changes "Edit multiple maps" makes on one map; an error text or null.</summary>
    private string? KiemTinhMapPhien(OlsMap m, bool coLeading, BanGhiMapOls? r, SuaNhieuChon chon, out ThuocTinhMap tt)
        => new MultiEditState { chon = chon, owner = this }.BuildMapProperties(m, coLeading, r!, out tt);
}
