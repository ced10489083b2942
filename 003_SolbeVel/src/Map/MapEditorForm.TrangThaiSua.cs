using System.Drawing.Printing;

namespace SolbeVel.Map;

// State of the value editing: the open map and its values, the undo budget, the last edit
// (Again), the command line, printing and the test hooks of the editing dialogs.
internal sealed partial class MapEditorForm : Form
{
    // ---- the working map ----
    private HoSoOls? _hs;
    private OlsMap? _cur;
    private double[,] _vals = null!;
    private DataGridView _table = null!;
    private Label _mapInfo = new() { AutoSize = true, UseMnemonic = false };
    private Button _btnUndo = null!;
    private bool _daSuaTuLanLuu;
    private bool _ghiChuTuDuAn;
    private string? _catLyDo;
    private object? _catLyDoCua;

    // ---- undo ----
    /// <summary>Below this many steps (and inside the byte budget) nothing is trimmed; also the
    /// cell count of the default 16 x 16 map and the widest row the selection assistant tries.</summary>
    internal const int UndoSoft = 256;
    /// <summary>The most steps kept once the stack is trimmed.</summary>
    internal const int UndoDepth = 1024;
    /// <summary>Bytes the undo stack may hold (snapshots plus definition steps).</summary>
    internal const long UndoBudget = 64L << 20;
    private long _undoBytes;
    private bool _undoFullSaid;
    private ((uint, byte[], OlsMap, BuocDinhNghia)[] Undo, (uint, byte[], OlsMap, BuocDinhNghia)[] Redo, long Bytes, bool Full)? _lichSuTruocBuoc;

    // ---- Again and the change dialogs ----
    private Action? _lanCuoi;
    private string _tenLanCuoi = "";
    private bool _tuongDoiPhanTram, _tuongDoiTangAm;
    private IReadOnlyList<long> _oSuaTaiCho = Array.Empty<long>();
    private Func<double, long?> _thanhThoSuaTaiCho = _ => null;
    private Func<string, double?> _docSuaTaiCho = _ => null;

    // ---- command line ----
    private Panel _khungDongLenh = null!;
    private TextBox _oDongLenh = null!;
    private bool _dongLenhBat;
    internal const string MAP_STATISTIC = "Map statistic:";

    // ---- selection ----
    private bool _hoTroChonBatHan;
    private List<(long dau, long cuoi)>? _chonLucBam;
    private object? _chonDoiGoc, _chonDoiCuaSo, _chonDoiKy;
    private bool _chonDoiThem;
    private int _duLanBang;

    // ---- windows kept open ----
    private HopGhiChuDuAn? _hopGhiChu;
    private HopChepVungNho? _hopChepVung;
    private CuaSoKhacBiet? _khacBiet;
    private PrinterSettings? _mayIn;
    private TuyChonCapNhatDuAn? _nhoCapNhatDuAn;
    /// <summary>The assistant pane while it floats in a window of its own; null while docked.</summary>
    internal Form? CuaSoTroLyNoi { get; set; }

    /// <summary>Counts the map lookups by address, so tests can see per-byte paths use a table.</summary>
    internal int SoLanMapAtChoTest;

    // ---- command names and messages ----
    internal const string LENH_K = "Selection -> Map";
    internal const string LENH_HO_TRO_CHON = "Support map selection";
    internal const string CAP_NHAT_MAP = "Update map list from CSV/JSON";
    internal const string CAU_SUA_MAP_RIENG =
        "OK changes this map in the MIROVIA project — Save keeps the map definition. Disabled fields: MIROVIA Tune does not support them yet.";
    internal const string CAU_NGOAI_MIEN_SO_THUC =
        "{0} is outside the range of a 32-bit float cell (±3.4E+38) — it would be written as infinity. Nothing changed.";
    internal const string LY_DO_DAN_XAM =
        "the clipboard holds no cells or map properties that can be pasted here (plain text is not pasted).";
    /// <summary>Upper end of the value range of a new 8-bit map.</summary>
    internal const double TRO_LY_HEP_NHAT = 255;

    // ---- private clipboard formats ----
    internal const string DINH_DANG_HEX = "MIROVIA Tune hexdump cells";
    internal const string DINH_DANG_RIENG = "MIROVIA Tune map cells";
    internal const string DINH_DANG_THUOC_TINH = "MIROVIA Tune map properties";

    // ---- test hooks: null in the program ----
    internal Func<HopDoiTuyetDoi, DialogResult>? HopDoiTuyetDoiThay;
    internal Func<HopDoiTuongDoi, DialogResult>? HopDoiTuongDoiThay;
    internal Func<HopDongBoConTro, DialogResult>? HopDongBoThay;
    internal Func<HopDanMap, DialogResult>? HopDanMapThay;
    internal Func<HopTaoMap, DialogResult>? HopTaoMapThay;
    internal Func<HopThuocTinhMap, DialogResult>? HopMapMoiThay;
    internal Func<HopHoanTacNhieu, DialogResult>? HopHoanTacNhieuThay;
    internal Func<HopInAn, DialogResult>? HopInAnThay;
    internal Action<BanIn, PrintDocument>? InThay, XemTruocInThay;
    internal Func<PrinterSettings?, PrinterSettings?>? ChonMayInThay;
    internal Func<string?>? ChonTepBlkThay;
    internal Func<int, bool>? HopMeoThay;
    internal Func<bool>? CtrlGiuThay;
    internal Action<IDataObject>? DatClipboardThay;
    internal Func<IDataObject?>? LayClipboardThay;
    internal Action<HopGhiChuDuAn>? HienHopGhiChuThay;
    internal Action<HopChepVungNho>? HienHopChepVungThay;
    internal Action<string>? BaoChepVungThay, MoNhatKyCapNhatThay;
    internal Func<HopSmooth, DialogResult>? HopSmoothThay;
    internal Func<HopNoiSuy, DialogResult>? HopNoiSuyThay;
    internal Func<HopLamTron, DialogResult>? HopLamTronThay;
    internal Func<HopSuaNhieuMap, DialogResult>? HopSuaNhieuMapThay;
    internal Func<HopNhapDuAn, DialogResult>? HopNhapDuAnThay;
    internal Func<HopNhapVersion, DialogResult>? HopNhapVersionThay;
    internal Func<HopCapNhatDuAn, DialogResult>? HopCapNhatDuAnThay;
    internal Func<string, bool>? XacNhanCapNhatDanhSachMapThay;
}
