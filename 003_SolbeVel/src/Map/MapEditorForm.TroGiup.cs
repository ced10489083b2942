using System.Diagnostics;
using System.Globalization;
using System.Text;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>The handlers of the ? and Miscellaneous menus: help, tips, problem report, licence,
/// product and plug-in information, updates, calculator, scripts and the eprom line swap.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Test hooks (null in the program).</summary>
    internal Action<ProcessStartInfo>? MoMayTinhThay;
    internal Func<HopBaoLoi, DialogResult>? HopBaoLoiThay;
    internal Func<HopKichBan, DialogResult>? HopKichBanThay;
    internal Func<string?>? ChonScriptThay;
    internal Func<HopTaoScript, DialogResult>? HopTaoScriptThay;
    internal Func<string, string, string?>? ChonFileScriptMoiThay;
    internal Func<HopHoanDuong, DialogResult>? HopHoanDuongThay;

    // ---- Help ----

    /// <summary>Help topics: the contents for an empty key, else the topic of the key.</summary>
    private void MoMoTaTroGiup(string khoa) => MoTroGiup(string.IsNullOrEmpty(khoa) ? null : khoa);

    /// <summary>Help for the active window (F1).</summary>
    private void MoTaTroGiup() => MoTroGiup(HelpContext);

    private void MoTinMoi() => Mj.OnHelpChanges();

    /// <summary>? ▸ More ▸ Help topics : … (<see cref="HelpTopics"/>).</summary>
    private void MoMrTopic(string chuDe) => Mj.OnHelpTopic(chuDe);

    /// <summary>A small tip from the menu, also when the tips are turned off.</summary>
    private void MoMeoNho(int so) => MoMeoTuMenu(so);

    /// <summary>Bubble tips (hints shown once after a file opens): turned off, and the ones shown
    /// already; kept for all projects of this run.</summary>
    internal static bool BongTat;
    internal static readonly HashSet<string> BongDaHien = new(StringComparer.Ordinal);

    private void BongHienLai()
    {
        BongTat = false;
        BongDaHien.Clear();
        Bao("Bubble tips: every tip appears once more.");
    }

    private void BongTatHet()
    {
        BongTat = true;
        Bao("Bubble tips: they no longer appear (? ▸ More ▸ Bubble-Tips ▸ Show all again turns them back on).");
    }

    // ---- Problem report, about, licence, plug-ins, updates ----

    /// <summary>Create problem report: version, system, recent commands and recorded errors,
    /// filtered and shown before they are saved as a .zip. Nothing is sent.</summary>
    private void MoBaoLoi()
    {
        var may = new ThongTinMay
        {
            PhienBan = GiayPhepApp.PhienBanApp,
            Windows = Environment.OSVersion.VersionString,
            DotNet = Environment.Version.ToString(),
            TienTrinh = Environment.Is64BitProcess ? "64-bit" : "32-bit",
            NgonNgu = CultureInfo.CurrentUICulture.Name + (UiLanguage.Vietnamese ? " (UI: vi)" : " (UI: en)"),
            Dpi = DeviceDpi,
            ManHinh = Screen.AllScreens.Select(s => s.Bounds.Width + "x" + s.Bounds.Height + (s.Primary ? " (primary)" : "")).ToArray(),
        };
        var rieng = new List<TuRieng> { new(Environment.MachineName, "<computer>"), new(Environment.UserName, "<user>") };
        var loi = BaoLoi.DocLoiGanDay(NhatKyLoi.ThuMuc, DateTime.Now);
        using var hop = new HopBaoLoi(may, BaoLoi.LenhGanDay.DanhSach(), loi, rieng, DateTime.Now);
        if ((HopBaoLoiThay != null ? HopBaoLoiThay(hop) : hop.ShowDialog(this)) == DialogResult.OK)
            _wb.Log("Problem report saved (" + loi.Count + " recorded error(s)); nothing was sent.");
    }

    /// <summary>About MIROVIA Tune; with Shift the installed plug-ins.</summary>
    private void MoGioiThieu() => LenhThongTin((ModifierKeys & Keys.Shift) != 0);

    private void MoThongTinPlugin() => LenhThongTin(true);

    /// <summary>Account && licence: activate, refresh or deactivate this computer.</summary>
    private void MoHopGiayPhep()
    {
        using (var hop = new HopGiayPhep(GiayPhepApp.GiayPhep, GiayPhepApp.PhienBanApp)) hop.ShowDialog(this);
        // The licence may have changed: the write states follow it.
        CapNhatKhoaGhi();
    }

    private void MoCapNhatAuto() => Mj.OnCheckUpdates();

    /// <summary>Calculator: the Windows calculator, when it is installed.</summary>
    private void MoMayTinh()
    {
        var chay = ChayHeThong.Lenh(ChayHeThong.MayTinh, "");
        if (MoMayTinhThay != null) { MoMayTinhThay(chay); return; }
        try { Process.Start(chay)?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { Bao("Calculator — " + ChayHeThong.MayTinh + " could not be started: " + e.Message); }
    }

    // ---- Scripts ----

    /// <summary>The built-in script folder, used while Configuration names none.</summary>
    internal static string ThuMucScript => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CauHinh.DuongDan)) ?? "", "scripts");

    /// <summary>The script folder chosen in the Scripts window is kept in the configuration.</summary>
    internal static void LuuThuMucScript(string thuMuc)
    {
        var c = CauHinh.HienTai.BanSao();
        c.ThuMucScript = thuMuc;
        CauHinh.Luu(c);
    }

    private string LocScript => "Scripts (*" + DUOI_SCRIPT + ")|*" + DUOI_SCRIPT + "|All files (*.*)|*.*";

    /// <summary>Scripts (F8): the script folder; the chosen script is previewed and applied.</summary>
    private void MoScript()
    {
        if (_pr?.Image is not { Length: > 0 }) { Bao("Scripts — open a project first."); return; }
        string thuMuc = string.IsNullOrWhiteSpace(CauHinh.HienTai.ThuMucScript) ? ThuMucScript : CauHinh.HienTai.ThuMucScript!;
        using var hop = new HopKichBan(this, thuMuc, _page != 0, LyDoKhongApDungScript);
        if ((HopKichBanThay != null ? HopKichBanThay(hop) : hop.ShowDialog(this)) != DialogResult.OK || hop.DuongDanChon is not { } tep) return;
        NhapScriptTu(tep, hop.CheDoChon);
    }

    /// <summary>Why a script cannot be applied to the open project and window, or null.</summary>
    private string? LyDoKhongApDungScript(string tep)
    {
        if (_pr?.Image is not { Length: > 0 }) return "No project is open.";
        try
        {
            string text = WorkScript.ReadText(tep);
            var khong = WorkScript.UnsupportedWithReplace(text);
            if (khong.Count > 0) return "Not supported yet: " + khong[0];
            bool ghi = WorkScript.HasReplace(text);
            var cheDo = ghi ? WorkScript.ReplaceModes(text) : Array.Empty<string>();
            if (ghi && cheDo.Count == 0) return "The script offers no replace mode.";
            using var huy = new CancellationTokenSource(TranKiemScript);
            var plan = ChuanBiScript(text, ghi ? cheDo[0] : null, huy.Token);
            return plan.Stopped ?? LyDoCuaSoScript(plan);
        }
        catch (OperationCanceledException) { return "Not checked: the check took longer than " + TranKiemScript.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s."; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or FormatException or ScriptStopException) { return e.Message; }
    }

    /// <summary>Open… in the Scripts window: a script file from anywhere.</summary>
    internal string? ChonFileScript() => ChonScriptThay != null ? ChonScriptThay() : ChonFileMo("Open script", LocScript);

    /// <summary>
    /// Add… in the Scripts window: a script made from this project's changes against its original
    /// (changed maps, changed data outside maps) through the Create scripts dialog, saved in
    /// <paramref name="thuMuc"/> or where the user chooses. Returns the new file, or null.
    /// </summary>
    internal string? TaoScriptMoi(string thuMuc)
    {
        const string TEN = "Create scripts";
        if (_pr?.Image is not { Length: > 0 } ban) { Bao(TEN + " — open a project first."); return null; }
        byte[]? goc = AnhGocDuAn();
        if (goc == null || ReferenceEquals(goc, ban) || goc.Length != ban.Length)
        { Bao(TEN + " — this project has no original of the same size, so it has no changes to export."); return null; }
        var tatCa = _pr.Maps.Where(m => m.KhongDocDuoc == null && (long)m.Addr + m.ByteLen <= ban.Length && m.ByteLen > 0).ToList();
        (List<VungScript> maps, List<VungScript> vung, List<VungScript> tatCaMap) Lap(bool tiemNang)
        {
            var ds = tatCa.Where(m => tiemNang || CatOf(m) == 0).Select(m => VungCuaMap(m, goc, ban)).ToList();
            return (ds.Where(v => v.SoODoi > 0 || v.TrucDoi.Count > 0).ToList(), VungNgoaiMap(ds, goc, ban), ds);
        }
        var co = Lap(true);
        var khong = Lap(false);
        if (co.maps.Count == 0 && co.vung.Count == 0) { Bao(TEN + " — no byte differs from the original; there is nothing to export."); return null; }
        var chon = _chonCay.Select(n => n.Tag as OlsMap).Where(m => m != null).Cast<OlsMap>();
        using var hop = new HopTaoScript(goc, co.maps, co.vung, _pr.ThuocTinh, _cur, co.tatCaMap, _pr.Maps.ToList(), chon, (khong.maps, khong.vung, khong.tatCaMap));
        if ((HopTaoScriptThay != null ? HopTaoScriptThay(hop) : hop.ShowDialog(this)) != DialogResult.OK || hop.KetQua == null) return null;
        string text = TaoScript.Tao(hop.VungChon, hop.KetQua, goc, ban, _pr.ThuocTinh);
        string goiY = Path.GetFileNameWithoutExtension(_pr.Path ?? _img?.Path ?? "changes") + DUOI_SCRIPT;
        string? path = ChonFileScriptMoiThay != null ? ChonFileScriptMoiThay(thuMuc, goiY) : ChonFileScriptMoi(thuMuc, goiY);
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? thuMuc);
            GhiFileAnToan.Ghi(path, new UTF8Encoding(false).GetBytes(text));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Bao(TEN + " — the script could not be saved: " + e.Message); return null; }
        _wb.Log(TEN + ": " + path + " (" + hop.VungChon.Count + " area(s)).");
        return path;
    }

    private string? ChonFileScriptMoi(string thuMuc, string ten)
    {
        using var dlg = new SaveFileDialog { Title = "Save script", Filter = LocScript, FileName = ten, InitialDirectory = Directory.Exists(thuMuc) ? thuMuc : "" };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>A map as a script area: which cells (in memory order) and axis points differ.</summary>
    private static VungScript VungCuaMap(OlsMap m, byte[] goc, byte[] ban)
    {
        var doi = new bool[m.Count];
        for (int k = 0; k < doi.Length; k++)
        {
            if (m.Bit) { long b = m.Addr + k / 8; doi[k] = ((goc[b] ^ ban[b]) >> (k % 8) & 1) != 0; continue; }
            long p = m.Addr + (long)k * m.Elem;
            for (int i = 0; i < m.Elem && !doi[k]; i++) doi[k] = goc[p + i] != ban[p + i];
        }
        var v = new VungScript { DiaChi = m.Addr, SoO = m.Count, CoO = m.Bit ? 1 : m.Elem, Be = m.Be, Map = m, Bit = m.Bit, Float = m.Float, Doi = doi };
        foreach (var a in new[] { m.X, m.Y })
        {
            if (a == null || a.DataSrc != 1 || a.Nhung || a.Count <= 0 || (long)a.Addr + a.DoDaiByte > ban.Length) continue;
            var d = Enumerable.Range(0, a.Count).Select(i => Enumerable.Range(0, a.Elem).Any(j => goc[a.Addr + (long)i * a.Buoc + j] != ban[a.Addr + (long)i * a.Buoc + j])).ToArray();
            if (d.Any(x => x)) v.TrucDoi.Add((a, d));
        }
        return v;
    }

    /// <summary>Runs of changed bytes that no map or map axis covers.</summary>
    private static List<VungScript> VungNgoaiMap(IEnumerable<VungScript> maps, byte[] goc, byte[] ban)
    {
        var phu = new bool[ban.Length];
        void Phu(long tu, long dai) { for (long i = Math.Max(0, tu); i < Math.Min(ban.Length, tu + dai); i++) phu[i] = true; }
        foreach (var v in maps)
        {
            Phu(v.DiaChi, v.SoByte);
            foreach (var a in new[] { v.Map.X, v.Map.Y }) if (a is { DataSrc: 1, Nhung: false }) Phu(a.Addr, a.DoDaiByte);
        }
        var ds = new List<VungScript>();
        for (int i = 0; i < ban.Length; i++)
        {
            if (phu[i] || goc[i] == ban[i]) continue;
            int j = i;
            while (j + 1 < ban.Length && !phu[j + 1] && goc[j + 1] != ban[j + 1]) j++;
            ds.Add(new VungScript { DiaChi = (uint)i, SoO = j - i + 1, CoO = 1, Doi = Enumerable.Repeat(true, j - i + 1).ToArray() });
            i = j;
        }
        return ds;
    }

    // ---- Hardware ----

    /// <summary>Swap lines: the data line swap / inversion applied on Export, kept for the session.</summary>
    private void MoHoanDuong()
    {
        if (_pr == null) { Bao("Swap lines — no project is open."); return; }
        using var hop = new HopHoanDuong(HoanDuong);
        if ((HopHoanDuongThay != null ? HopHoanDuongThay(hop) : hop.ShowDialog(this)) != DialogResult.OK) return;
        HoanDuong = hop.KetQua;
        string bao = "Swap lines: " + (HoanDuong.CoBienDoi ? "on — applied on Export (Swap lines according to the current eprom-properties)." : "no line is swapped or inverted.")
            + " The setting is kept for this session.";
        _wb.Log(bao);
        Bao(bao);
    }
}

/// <summary>Topic keys of the help ▸ More entries.</summary>
internal static class HelpTopics
{
    internal const string MoImE = "context-menus";
    internal const string KeoIm = "drag-drop";
    internal const string DongToi = "dialogs";
    internal const string BanPhim = "keyboard";
    internal const string ConTro = "mouse";
    internal const string ChonVung = "selection";
}

/// <summary>Interface words shown in the current interface language.</summary>
internal static class UiNgonNgu
{
    internal enum Ku { Default }

    internal static string Chu(Ku tu) => UiLanguage.Text(tu.ToString());
}

/// <summary>Programs of the operating system that the editor starts.</summary>
internal static class ChayHeThong
{
    private static bool LaWindows => Environment.OSVersion.Platform is PlatformID.Win32NT or PlatformID.Win32Windows;

    /// <summary>The text editor for scripts.</summary>
    internal static string Notepad => LaWindows ? "notepad.exe" : "xdg-open";

    internal static string MayTinh => "calc.exe";

    /// <summary>Starts <paramref name="chuongTrinh"/> with <paramref name="thamSo"/>.</summary>
    internal static ProcessStartInfo Lenh(string chuongTrinh, string thamSo) => new(chuongTrinh, thamSo) { UseShellExecute = false };

    /// <summary>Shows a folder in the file manager.</summary>
    internal static ProcessStartInfo MoThuMuc(string thuMuc) => new(thuMuc) { UseShellExecute = true };
}
