namespace SolbeVel.Map;

/// <summary>The Mirovia chrome of the main window: logo, appearance buttons and the colours of
/// the read-only field and of the chosen tool tab.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>The product logo; it sits on the themed title strip and keeps its context text in step.</summary>
    private readonly MiroviaBrandLabel _miroviaLogo = new();
    private NutKiHieu _miroviaLight, _miroviaCoDien, _miroviaBackground;

    /// <summary>Colours of the READ-ONLY label on the symbol bar and on the status bar.</summary>
    private static Color WoKhoaBg => MiroviaTheme.Enabled ? MiroviaTheme.Modified : Color.FromArgb(192, 0, 0);
    private static Color WoKhoaFg => MiroviaTheme.Enabled ? MiroviaTheme.Canvas : Color.White;
    /// <summary>Background of the chosen tab of the tool window strip (its text is white).</summary>
    private static Color WoCapOn => MiroviaTheme.Enabled ? MiroviaTheme.Accent : Color.FromArgb(0, 120, 212);

    /// <summary>Redraws the checksum icons of the status bar at the height of its font (after a font or DPI change).</summary>
    private void AtlasIconThanhTaskbar()
    {
        if (_stCs == null || _status == null) return;
        var cu = _stCs.Image;
        _stCs.Image = MapIcons.RasterNgang(MapIcons.BaTrangThaiCs(), MiroviaTheme.Khung ? Math.Max(Ui.Dp(_status, 16), _stCs.Font.Height) : _stCs.Font.Height);
        cu?.Dispose();
    }

    /// <summary>Test hook: replaces handing the mail to MAPI (subject, body, files → MAPI result).</summary>
    internal Func<string, string, string[], int>? GuiMailThay;
    /// <summary>The temporary folder of the last "Send project as mail" (removed when the send ends).</summary>
    internal string? ThuMucMailCuoi;

    /// <summary>Test hooks: replace showing the configuration and the "Create map selection" dialogs.</summary>
    internal Func<HopCauHinh, DialogResult>? HopCauHinhThay;
    internal Func<HopChonMapDieuKien, DialogResult>? HopChonMapThay;

    /// <summary>Timer of the recovery copies of open projects, when the host runs one.</summary>
    private System.Windows.Forms.Timer? _dongHoChup;

    /// <summary>A new interval of the recovery copies (seconds, as the configuration allows: 10 to 3600).</summary>
    internal void DoiNhipKhoiPhuc(int giay)
    {
        if (_dongHoChup != null) _dongHoChup.Interval = Math.Max(10, Math.Min(3600, giay)) * 1000;
    }
}
