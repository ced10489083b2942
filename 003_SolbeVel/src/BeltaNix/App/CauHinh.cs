using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BeltaNix.App;

/// <summary>
/// The program's settings, kept as one JSON file in the user's application-data folder
/// (<see cref="DuongDan"/>). Callers change a copy from <see cref="BanSao"/> (or the current object)
/// and hand it to <see cref="Luu"/>, which makes it current and writes it. Defaults are those of
/// the Configuration pages and the "Reset" items of the menus that own each setting.
/// </summary>
internal sealed class CauHinh
{
    /// <summary>The number of session slots (the Session menu shows all ten).</summary>
    internal const int SO_PHIEN = 10;
    const int TOI_DA_GAN_DAY = 16, TOI_DA_TAO_VUNG = 16;

    static readonly JsonSerializerOptions TuyChonJson = new()
    {
        WriteIndented = true,
        // Paths and Vietnamese names stay readable in the file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };
    static readonly object KhoaGhiFile = new();
    static CauHinh? _hienTai;

    /// <summary>The settings file. Settable so a test can point it at a folder of its own.</summary>
    internal static string DuongDan { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROVIA Tune", "settings.json");

    /// <summary>The settings in force: read from <see cref="DuongDan"/> on first use, replaced by <see cref="Luu"/>.</summary>
    internal static CauHinh HienTai
    {
        get => _hienTai ??= Doc(DuongDan);
        private set => _hienTai = value;
    }

    // ---- Map list (tree) ----
    public bool AnCotDiaChi { get; set; }
    public bool AnCotTen { get; set; }
    public bool AnCotCo { get; set; }
    public bool HienCotNhom { get; set; }
    public bool DauHeSoCay { get; set; } = true;
    public bool TimChiDuAnLamViec { get; set; }
    public bool AnThuMucRongKhiTim { get; set; } = true;

    // ---- Sync map list <=> hexdump: DongBoCay 0 off, 1 open windows, 2 all maps ----
    public int DongBoCay { get; set; } = 1;
    public bool DongBoCuon { get; set; } = true;
    public bool DongBoCoO { get; set; } = true;
    public bool DongBoChinhHex { get; set; } = true;
    public bool DongBoHeSo { get; set; } = true;
    public bool DongBoDau { get; set; } = true;
    public bool DongBoSoLe { get; set; } = true;

    // ---- Default view for new hexdumps (Configuration ▸ View) ----
    public int HexCoO { get; set; } = 1;
    public bool HexBe { get; set; }
    /// <summary>10 for decimal; any other value shows hex.</summary>
    public int HexCoSo { get; set; } = 16;
    /// <summary>A <see cref="SolbeVel.Map.BenPhai"/> value.</summary>
    public int HexBenPhai { get; set; } = (int)SolbeVel.Map.BenPhai.Bar;
    public int HexCot { get; set; } = 16;
    public double HexVungMin { get; set; }
    public double HexVungMax { get; set; } = 256;
    /// <summary>The least number of decimals when float display is switched on.</summary>
    public int HexLeSoThuc { get; set; } = 2;
    /// <summary>Font size (pt) of the hexdump and map tables.</summary>
    public float CoChuHex { get; set; } = 11f;
    public bool ToiUuVungTuDong { get; set; } = true;

    // ---- Editing ----
    /// <summary>Edits take the shown number's decimals.</summary>
    public bool SuaTheoSoHien { get; set; }
    /// <summary>Step of Value +1/−1 for 8-, 16- and 32-bit cells, without and with Ctrl.</summary>
    public List<int> NacThuong { get; set; } = [1, 1, 1];
    public List<int> NacCtrl { get; set; } = [10, 10, 10];
    public bool ChonManHinhChiPhanThay { get; set; }
    public bool ChonThayDoiChiPhanThay { get; set; }

    // ---- 2d and 3d windows ----
    public bool DiemLon2d { get; set; } = true;
    public bool DiemLonKhiNoi2d { get; set; }
    public bool ThangY2d { get; set; } = true;
    public bool VachNgang2d { get; set; } = true;
    public bool HienMoc2d { get; set; } = true;
    public bool KhongNoiHangMoi2d { get; set; } = true;
    public bool NoiDiem2d { get; set; } = true;
    public bool LuoiPhu2d { get; set; } = true;
    /// <summary>X zoom of a new 2d window, in percent.</summary>
    public double ZoomX2d { get; set; } = 100;
    public bool DiemLon3d { get; set; } = true;
    public bool LuoiPhu3d { get; set; } = true;
    public bool ToMat3d { get; set; } = true;

    // ---- Connected windows ----
    public bool ConTroPhuNoi { get; set; } = true;
    public bool NoiDayCaHexdump { get; set; } = true;
    public bool NoiGioiHanMap { get; set; }
    /// <summary>How the connect offset is found: 0 none, 2 cursors, 3 top rows, other: search around the cursor.</summary>
    public int NoiCachOffset { get; set; } = 1;
    public int NoiByteTruoc { get; set; } = 16;
    public int NoiByteSau { get; set; } = 16;
    /// <summary>Reference set on connect, left and right: 0 original, 1 previous version, 2 parent version.</summary>
    public int NoiSoTrai { get; set; }
    public int NoiSoPhai { get; set; }
    public bool NoiTimVersion { get; set; } = true;
    public bool NoiTimOriginal { get; set; }

    // ---- Search dialog (defaults = its "Reset this menu") ----
    /// <summary>0 automatic, 1 byte, 2 word, 3 dword.</summary>
    public int FindDiaChi { get; set; }
    /// <summary>Values end on: 0 any, 1 0/5, 2 0, 3 00/50, 4 00.</summary>
    public int FindTanCung { get; set; }
    public bool FindChiCotConTro { get; set; }
    public bool FindAsciiChuSo { get; set; }
    public bool FindMoVoiVungChon { get; set; } = true;
    public bool FindHoiKhiVong { get; set; }
    public bool FindCotTenMap { get; set; }
    public bool FindCotViTri { get; set; }
    public bool FindCotChiTiet { get; set; } = true;
    public bool FindCotIdMap { get; set; } = true;
    public bool FindCotMoTa { get; set; }
    public bool FindCotDonVi { get; set; }
    public List<string> FindLichSu { get; set; } = [];
    public List<string> FindThayLichSu { get; set; } = [];

    // ---- Open project dialog; sort column -1 means none stored yet ----
    public bool MoNhieuHoiVersion { get; set; } = true;
    public bool MoNhoTim { get; set; } = true;
    public bool MoNhoDuAn { get; set; } = true;
    public bool MoLocThayTim { get; set; }
    public int MoSapCot { get; set; } = -1;
    public bool MoSapGiam { get; set; }
    /// <summary>Column widths; null when none were stored.</summary>
    public List<int>? MoBeRongCot { get; set; }
    public string? MoDuAnNho { get; set; }
    public List<string> MoLichSuTim { get; set; } = [];
    public int TuongTuSapCot { get; set; } = -1;
    public bool TuongTuSapGiam { get; set; }
    /// <summary>Width of the similarity column; 0 when none was stored.</summary>
    public int TuongTuRongPhanTram { get; set; }
    /// <summary>Least similarity (%) of a similar project, 10…90.</summary>
    public int MinTuongTu { get; set; } = 50;

    // ---- Go to, create selection ----
    public List<string> DiToiLichSu { get; set; } = [];
    public bool DiToiVaFileSize { get; set; }
    public List<string> TaoVungTuLichSu { get; set; } = [];
    public List<string> TaoVungDenLichSu { get; set; } = [];
    public bool TaoVungCongConTro { get; set; }

    // ---- Messages turned off ----
    public bool TatBaoKhongThayVung { get; set; }
    public bool TatCanhBaoThayHet { get; set; }
    public bool TatHoiXoaMap { get; set; }
    /// <summary>The stored answer to "keep the new project?": "Giu", "Xoa" or "" (ask).</summary>
    public string TatHopGiuDuAn { get; set; } = "";
    public bool HienTimChecksum { get; set; } = true;

    // ---- Tips ----
    public bool MeoTatHet { get; set; }
    public List<int> MeoDaTat { get; set; } = [];
    public bool MeoNgayKhiMo { get; set; }
    public bool MeoNgayKhiTienTrinh { get; set; } = true;
    public int MeoNgaySo { get; set; }

    // ---- Appearance and language ----
    /// <summary>0 classic, 1 light, 2 dark.</summary>
    public int GiaoDien { get; set; } = 1;
    public bool NenTron { get; set; }
    public bool NenLuoiCoDien { get; set; }
    /// <summary>"vi" for Vietnamese; read once per run (UiLanguage).</summary>
    public string NgonNgu { get; set; } = "en";

    // ---- Saving, recovery, paths, mail, printing ----
    public bool TuLuu { get; set; }
    public double TuLuuPhut { get; set; } = 10;
    public bool TuLuuHoi { get; set; } = true;
    /// <summary>Seconds between crash-recovery snapshots.</summary>
    public int KhoiPhucGiay { get; set; } = 60;
    /// <summary>Null or blank: the default script folder.</summary>
    public string? ThuMucScript { get; set; }
    public string MailTieuDe { get; set; } = "MIROVIA Tune file";
    public string MailDau { get; set; } = "Hi!\r\n\r\nPlease find the MIROVIA Tune file enclosed:\r\n";
    public string MailCuoi { get; set; } = "\r\n\r\nGreetings";
    public string TenInClient { get; set; } = "";
    /// <summary>Where the checksum plug-in catalog is asked; by default the stand-in on this machine (stubs/).</summary>
    public string DiaChiDanhMucPlugin { get; set; } = "http://localhost:48620/api/tune/plugins";

    // ---- Recent projects and sessions ----
    public List<MucGanDay> GanDay { get; set; } = [];
    public List<PhienLamViec> Phien { get; set; } = PhienMacDinh();
    public int PhienDangDung { get; set; }

    /// <summary>Number of the active session; 0 is the default session.</summary>
    internal int PhienId => PhienDangDung;
    internal string TenPhien => Phien[PhienDangDung].Ten;

    /// <summary>A deep copy (through the file format, so nothing is shared).</summary>
    internal CauHinh BanSao() => TuChu(JsonSerializer.Serialize(this, TuyChonJson));

    /// <summary>
    /// Makes <paramref name="cauHinh"/> current and writes it. Returns null, or the reason the
    /// file could not be written; the settings stay in force for this run either way.
    /// </summary>
    internal static string? Luu(CauHinh cauHinh)
    {
        HienTai = cauHinh ?? throw new ArgumentNullException(nameof(cauHinh));
        try
        {
            lock (KhoaGhiFile) Ghi(cauHinh, DuongDan);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            return e.Message;
        }
    }

    /// <summary>Reads a settings file. A missing, unreadable or damaged file gives the defaults.</summary>
    internal static CauHinh Doc(string duongDan)
    {
        try
        {
            if (File.Exists(duongDan)) return TuChu(File.ReadAllText(duongDan, Encoding.UTF8));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return new CauHinh();
    }

    static CauHinh TuChu(string json) => (JsonSerializer.Deserialize<CauHinh>(json, TuyChonJson) ?? new CauHinh()).ChuanHoa();

    /// <summary>Written to a temporary file beside the target, then swapped in, so a failed write never leaves half a file.</summary>
    static void Ghi(CauHinh cauHinh, string duongDan)
    {
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duongDan))!;
        Directory.CreateDirectory(thuMuc);
        var tam = duongDan + ".tmp";
        var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(cauHinh, TuyChonJson));
        using (var fs = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }
        if (File.Exists(duongDan)) File.Replace(tam, duongDan, null);
        else File.Move(tam, duongDan);
    }

    /// <summary>Repairs what a hand-edited or older file can leave out: null lists, too few sessions, an index out of range.</summary>
    CauHinh ChuanHoa()
    {
        NacThuong ??= [1, 1, 1];
        NacCtrl ??= [10, 10, 10];
        FindLichSu ??= []; FindThayLichSu ??= []; MoLichSuTim ??= []; DiToiLichSu ??= [];
        TaoVungTuLichSu ??= []; TaoVungDenLichSu ??= []; MeoDaTat ??= [];
        TatHopGiuDuAn ??= ""; NgonNgu ??= "en"; TenInClient ??= "";
        MailTieuDe ??= ""; MailDau ??= ""; MailCuoi ??= "";
        GanDay = (GanDay ?? []).Where(m => m != null).Select(ChuanHoa).ToList();
        var mau = PhienMacDinh();
        Phien = (Phien ?? []).Take(SO_PHIEN).ToList();
        for (int i = 0; i < SO_PHIEN; i++)
        {
            if (i == Phien.Count) Phien.Add(mau[i]);
            else if (Phien[i] == null) Phien[i] = mau[i];
            var p = Phien[i];
            p.Ten ??= mau[i].Ten;
            p.DuAn = (p.DuAn ?? []).Where(m => m != null).Select(ChuanHoa).ToList();
        }
        PhienDangDung = Math.Max(0, Math.Min(SO_PHIEN - 1, PhienDangDung));
        return this;
    }

    static MucGanDay ChuanHoa(MucGanDay m)
    {
        m.DuongDan ??= ""; m.Chu ??= ""; m.TenVersion ??= ""; m.BamMoc ??= "";
        return m;
    }

    static List<PhienLamViec> PhienMacDinh() =>
        Enumerable.Range(0, SO_PHIEN).Select(i => new PhienLamViec { Ten = i == 0 ? "Default" : "Session " + i }).ToList();

    /// <summary>"Reset session list": ten empty sessions, the default one active.</summary>
    internal void DatLaiPhien()
    {
        Phien = PhienMacDinh();
        PhienDangDung = 0;
    }

    /// <summary>Puts a project (file and version) at the top of the recent list, at most 16 entries.</summary>
    internal void ThemGanDay(string duongDan, string chu, int version, string tenVersion)
    {
        BoGanDay(duongDan, version);
        GanDay.Insert(0, new MucGanDay { DuongDan = duongDan, Chu = chu ?? "", Version = version, TenVersion = tenVersion ?? "" });
        if (GanDay.Count > TOI_DA_GAN_DAY) GanDay.RemoveRange(TOI_DA_GAN_DAY, GanDay.Count - TOI_DA_GAN_DAY);
    }

    /// <summary>Removes the recent entries of this file and version; true when one was removed.</summary>
    internal bool BoGanDay(string duongDan, int version) =>
        GanDay.RemoveAll(m => m.Version == version && string.Equals(m.DuongDan, duongDan, StringComparison.OrdinalIgnoreCase)) > 0;

    /// <summary>Step of one Value +1/−1 for a cell of <paramref name="coO"/> bytes.</summary>
    internal int SoNac(int coO, bool ctrl)
    {
        var ds = ctrl ? NacCtrl : NacThuong;
        int i = coO >= 4 ? 2 : coO >= 2 ? 1 : 0;
        return i < ds.Count ? Math.Max(1, ds[i]) : 1;
    }

    /// <summary>Remembers the last "Create selection" input (blank fields too, so the pair stays matched).</summary>
    internal void ThemTaoVung(string tu, string den, bool congConTro)
    {
        TaoVungTuLichSu = DatDau(TaoVungTuLichSu, tu ?? "", TOI_DA_TAO_VUNG);
        TaoVungDenLichSu = DatDau(TaoVungDenLichSu, den ?? "", TOI_DA_TAO_VUNG);
        TaoVungCongConTro = congConTro;
    }

    /// <summary>
    /// A search history with <paramref name="chu"/> in front, without repeats, at most
    /// <paramref name="toiDa"/> entries. Blank text leaves the history as it was.
    /// </summary>
    internal static List<string> LichSuTimSau(IEnumerable<string>? lichSu, string? chu, int toiDa) =>
        string.IsNullOrWhiteSpace(chu)
            ? (lichSu ?? []).Where(s => s != null).Take(toiDa).ToList()
            : DatDau(lichSu, chu!, toiDa);

    static List<string> DatDau(IEnumerable<string>? lichSu, string chu, int toiDa) =>
        new[] { chu }.Concat((lichSu ?? []).Where(s => s != null && s != chu)).Take(Math.Max(1, toiDa)).ToList();

    /// <summary>Content-addressed snapshots of session reference versions, beside the settings file.</summary>
    internal static string ThuMucAnhMocPhien(string duongDanCauHinh) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(duongDanCauHinh)) ?? "", "session-references");

    /// <summary>
    /// Opens the snapshot store and locks it for this run (held until the program exits). Null when
    /// the store cannot be created or another running copy holds it.
    /// </summary>
    internal static FileStream? MoKhoAnhMocPhien(string duongDanCauHinh)
    {
        FileStream? fs = null;
        try
        {
            var thuMuc = ThuMucAnhMocPhien(duongDanCauHinh);
            Directory.CreateDirectory(thuMuc);
            fs = new FileStream(Path.Combine(thuMuc, "dang-dung.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // A byte-range lock, unlike FileShare, is seen by other processes under Mono too.
            fs.Lock(0, 1);
            return fs;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            fs?.Dispose();
            return null;
        }
    }
}
