namespace SolbeVel.Map;

/// <summary>Trạng thái so sánh hai bên (file B nhúng hoặc hai dự án nối) và thanh Connect.</summary>
internal sealed partial class MapEditorForm
{
    // ---- the compared image and the offset: address in B = address in A + Δ
    private LoadedImage? _cmpB;
    private KetNoiDuAn? _ketNoi;
    private long _delta, _cmpOverlap;
    /// <summary>Set while the program moves the views, so scroll events do not echo back.</summary>
    private bool _cmpSync, _cmpDeltaTyping, _dangCanDoThiNhung, _dangCan2d, _dongBoCheDoNoi;
    /// <summary>Counts the moves the connection makes itself (not the user's).</summary>
    private int _lenhNoiDangDoi;
    private MapCompare.FindHits? _hits;
    private OlsMap[]? _mapTuApTen;
    private int _tuTimLan;
    private System.Windows.Forms.Timer? _henTuTim;
    private DuAnMo? _henTuTimChu;
    /// <summary>Writable spans of the open Caterpillar module, cached for the image in <see cref="_catSpansFor"/>.</summary>
    private (long Start, long End)[]? _catSpans;
    private LoadedImage? _catSpansFor;

    // ---- the compare panes (BuildComparePane) and the Connect bar (BuildConnect)
    private HexView _hex2;
    private HexDo2d? _cmp2d;
    private HexDo3d? _cmp3d;
    private HexDo3d _hex3d;
    private DpiSplitContainer _cmpSplit;
    private TableLayoutPanel _cmpGrid;
    private DiffRibbon _ribbon;
    private ToolStrip? _cmpBar;
    private ToolStripLabel? _cmpFile, _cmpNav, _cmpWarn;
    private ToolStripTextBox? _cmpDelta;
    private ToolStripComboBox? _cmpTol, _cmpDim;
    private Panel _cmpConnect;
    private CheckBox? _cmpSticky, _oTuTim, _oTuChep;
    private Label? _cmpConf, _cmpFindLbl;
    private TrackBar? _thanhKetQua;
    private NutTim[]? _nutTim;
    private ToolStripButton[]? _nutTuApTim;
    private ToolStripItem? _choNutTuApTen;
    private List<ToolStripItem>? _nutSangB;
    private ToolStripButton? _nutChepMapTrai, _nutChepMapPhai, _nutDoiVai, _nutTamDung;
    private ToolStripStatusLabel? _stB;

    private const string TIP_DONG_BO = "Connect: both windows scroll together at the offset. Off: each window scrolls on its own and the offset follows what the two windows show (Shift+2).";
    private const string TIP_CHEP_VUNG_TRAI = "Copy the selection (or the cell under the cursor) from the right window into the left one at the offset";
    private const string TIP_CHEP_VUNG_PHAI = "Copy the selection (or the cell under the cursor) from the left window into the right one at the offset (two connected projects)";
    private const string TIP_CHEP_MAP_TRAI = "Copy the map under the cursor of the right window into the left project (Shift: with the last settings, no dialog)";
    private const string TIP_CHEP_MAP_PHAI = "Copy the map under the cursor of the left window into the right project (Shift: with the last settings, no dialog)";

    /// <summary>A text item of the compare bar; an empty colour keeps the bar's own.</summary>
    private ToolStripLabel Label(string chu, Color mau) => new(chu) { ForeColor = mau };

    /// <summary>The Connect bar belongs to side A: a click made while side B is the working project
    /// makes A the working one first.</summary>
    private void TuThanhNoi(Action viec)
    {
        var kn = _ketNoi;
        if (kn != null && ReferenceEquals(kn.B, _duAn)) KichHoatDuAn(kn.A, bamVaoThanh: true);
        viec();
    }

    /// <summary>✕ of the Connect bar: disconnects two projects, or closes file B.</summary>
    private void DongSoSanh()
    {
        if (_ketNoi != null && DangNoi(_duAn)) DoCompareLive();
        else if (_cmpB != null) { CloseCompare(); _wb.Log("── Live compare closed."); }
    }
}
