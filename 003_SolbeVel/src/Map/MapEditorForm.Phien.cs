using System.Runtime.InteropServices;
using BeltaNix.App;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>Sessions, autosave and the fields of the project menus: the state the session restore,
/// the autosave timer and the test hooks of those files keep.</summary>
internal sealed partial class MapEditorForm
{
    // ---- Sessions ----

    private HangNutMapSel? _hangNut;
    private ContextMenuStrip? _menuPhien;
    /// <summary>Generation of the running session restore; a newer restore stops an older one.</summary>
    private int _theHePhien;
    /// <summary>Entries of the session being restored that are not open yet.</summary>
    private List<MucGanDay>? _phienCho;
    /// <summary>What runs when the session restore has finished.</summary>
    private Action? _sauPhien;

    /// <summary>The largest reference snapshot a session keeps on disk (64 MiB).</summary>
    private const int CO_ANH_MOC_TOI_DA = 64 * 1024 * 1024;

    private const string CAU_PHIEN = "A session is a named set of open projects. MIROVIA Tune remembers, per session, which projects are open, "
        + "the version shown and the reference version chosen. Click a session to switch: the open projects are closed (you are asked to save "
        + "changes) and those of the other session are opened.\r\n\r\nShift+click renames a session, Ctrl+click copies the open projects into it, "
        + "Ctrl+Shift+click swaps it with the current one. Edit... reorders and renames the ten sessions.";

    /// <summary>Test hooks (null in the program).</summary>
    internal Action<string>? GiaiThichPhienThay;
    internal Func<HopDanhSachPhien, DialogResult>? HopDanhSachPhienThay;
    internal Func<HopDoiTenThuocTinh, DialogResult>? HopDoiTenThay;
    internal Func<string, LoadedImage>? DocAnhThay;

    /// <summary>
    /// Runs <paramref name="viec"/> once no other project is borrowed into the form's fields
    /// (<see cref="_dangTam"/>); until then it waits in <see cref="_choHetMuon"/>, in order. A
    /// background job's result arriving while a dialog inside another project runs thus never acts
    /// on the borrowed project.
    /// </summary>
    private void SauKhiHetMuon(Action viec)
    {
        if (_dangTam == 0 && _choHetMuon.Count == 0) { viec(); return; }
        _choHetMuon.Add(viec);
        if (_choHetMuon.Count == 1) ChoHetMuon();
    }

    private void ChoHetMuon()
    {
        var dongHo = new System.Windows.Forms.Timer { Interval = 40 };
        dongHo.Tick += (_, _) =>
        {
            if (IsDisposed) { dongHo.Dispose(); _choHetMuon.Clear(); return; }
            if (_dangTam > 0) return;
            dongHo.Dispose();
            while (_choHetMuon.Count > 0 && _dangTam == 0 && !IsDisposed)
            {
                var viec = _choHetMuon[0];
                _choHetMuon.RemoveAt(0);
                viec();
            }
            if (_choHetMuon.Count > 0 && !IsDisposed) ChoHetMuon();
        };
        dongHo.Start();
    }

    /// <summary>Sets the chosen reference (live link to its project, offset and tolerance) and
    /// applies it to the views.</summary>
    private void DoiMoc(MocDoiChieu moc, MocSong? song, long lech, int dungSai)
    {
        DatMocDaChon(moc, song, lech, dungSai);
        ApDungMoc();
        _wb.Log("Reference: " + moc.Ten + (lech != 0 ? ", offset " + lech : "") + (dungSai != 0 ? ", tolerance " + dungSai : "") + ".");
    }

    /// <summary>
    /// Opens version <paramref name="chiSo"/> of an .ols project read in the background without the
    /// version question (a restored session or recent entry already names it); a negative index
    /// keeps the version the file opens with. False when that version cannot be opened.
    /// </summary>
    private bool MoKhongHoiVersion(string path, HoSoOls? hs, ref LoadedImage img, int chiSo)
    {
        if (hs == null || chiSo < 0 || chiSo == hs.Du.VersionMo) return true;
        try
        {
            OlsGhi.MoVersion(hs, chiSo);
            Ols.DecideEndian(hs.Du);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or InvalidDataException or FormatException)
        {
            FinishLoad(path, null, null, e);
            return false;
        }
        img = new LoadedImage { Path = path, Kind = "ols", Image = hs.Du.Image, Original = hs.Du.Original, Project = hs.Du };
        return true;
    }

    // ---- Autosave ----

    private System.Windows.Forms.Timer? _dongHoTuLuu;
    private bool _dangTuLuu;

    /// <summary>Test hooks of the questions a save asks (null in the program).</summary>
    internal Func<HopTuLuu, DialogResult>? HopTuLuuThay;
    /// <summary>The clock of autosave (null: now).</summary>
    internal Func<DateTime>? GioTuLuuThay;
    internal Func<string, DialogResult>? HopTaoVersionMoiThay;
    internal Func<string?>? ChonFileLuuThay;
    internal Func<string, bool>? HoiLoVanBanThay;
    internal Func<string, DialogResult>? HoiMatMapNgoaiThay;

    /// <summary>
    /// A cheap signature of the working project's save state: it changes with every edit, undo,
    /// save, version switch or map added, so the slower "unsaved changes?" test is only run again
    /// when it changed.
    /// </summary>
    private object DauHieuChup()
        => (_pr, _pr?.Image, _pr?.VersionMo ?? -1, _pr?.Versions.Count ?? 0, _pr?.Maps.Count ?? 0,
            _undo.Count, _undo.Count > 0 ? _undo.Peek() : default, _redo.Count, _daSuaTuLanLuu, _luuRa,
            _hs?.VersionMoTruocSua, _hs?.SoLanDoiVersion ?? 0, _img?.DuAnRieng);

    private static class WinApi
    {
        [DllImport("user32.dll")] internal static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool IsWindowEnabled(IntPtr hwnd);
    }

    /// <summary>The root window of <paramref name="h"/> (2 = GA_ROOT); without user32 (Mono) the
    /// top-level control.</summary>
    private static IntPtr GetAncestor(IntPtr h, uint kieu)
    {
        try { return WinApi.GetAncestor(h, kieu); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return Control.FromHandle(h) is { } c ? (c.TopLevelControl ?? c).Handle : IntPtr.Zero; }
    }

    private static bool IsWindowEnabled(IntPtr h)
    {
        try { return WinApi.IsWindowEnabled(h); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return Control.FromHandle(h)?.Enabled ?? true; }
    }

    // ---- Map pack, tips, map choice (14) ----

    internal Func<int, bool, (bool khiMo, int so)>? HopMeoNgayThay;
    internal Func<string?>? ChonOlsNhapMapThay;
    internal Func<string?>? ChonMapPackThay;
    internal Func<HopNhapMapPack, DialogResult>? HopNhapMapPackThay;
    internal Action<IReadOnlyList<OlsMap>, Action<OlsMap>>? HienMenuChonMap;

    /// <summary>The open projects, in the order of their windows.</summary>
    internal IReadOnlyList<DuAnMo> CacDuAn => _cacDuAn;

    /// <summary>The project whose fields the form shows.</summary>
    internal DuAnMo? DuAnLamViec => _duAn;

    // ---- Map windows, export, visualizer (17) ----

    private HopVisualizer? _visualizer;
    internal Func<string, string, string, string?>? ChonTenXuatThay;
    internal Func<BoiCanhXuat, ThietLapXuat?>? HopXuatFileThay;
    internal Action<HopVisualizer>? HienVisualizerThay;
    internal Func<string, DialogResult>? HoiXoaMapThay;
    internal Func<HopXoaMap, DialogResult>? HopXoaMapThay;

    private const string CAU_NGUON_XUAT_DOI = "The project or its version changed while the export was being prepared. Nothing was written — start the export again.";
    private const string KHONG_CO_VUNG_NHO = "Restore last selection — there is no earlier selection to restore.";

    // ---- Hexdump right-click menus ----

    internal Action<HopThuocTinhMap>? HopThuocTinhMapThay;
    internal Func<HopThuocTinhHex, DialogResult>? HopThuocTinhHexThay;

    private const string CAN_MAP = "Only available when the cursor is on a map.";

    /// <summary>Why no map can be opened at the hexdump cursor.</summary>
    private string LyDoKhongCoMap()
        => _pr == null ? "No project is open."
         : _pr.Maps.Count == 0 ? "This project has no maps yet — create one with Selection -> Map, or import an A2L or a map pack."
         : "No map lies at the cursor.";

    /// <summary>Hides or shows a map in the map list (this session only).</summary>
    private void DatAnMap(OlsMap m, bool an)
    {
        if (an ? _mapAn.Add(m) : _mapAn.Remove(m)) FillTree();
        Bao("\"" + m.Name + "\" " + (an ? "hidden from" : "shown again in") + " the map list (session only — not saved to the .ols file).");
    }
}
