using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>The filter row and the search box above the map list.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Active toolbar filters: bit width (0 all, 8/16/32, -1 hexdump width), changes,
    /// size, markers and duplicates; 0 means off (codes of <see cref="NhomLoc593"/>).</summary>
    private int _locBit, _locDoi, _locCo, _locDau, _locTrung;
    private ToolStripButton[] _nutLoc;
    private ToolStripButton _nutTamGiac;
    private ContextMenuStrip _menuLoc;
    private ToolStrip _hangLoc;
    /// <summary>The framed search box of the map list, its history drop-down and its focus.</summary>
    private Panel _khungTim;
    private ToolStripDropDown? _thaTim;
    private bool _oTimCoTieuDiem;
    /// <summary>Searches typed into the map list box this session, newest first.</summary>
    private List<string> _dsTim = [];
    /// <summary>Layout of the connect bar's controls while it is laid out horizontally; null when vertical.</summary>
    private Dictionary<Control, (DockStyle Dock, AnchorStyles Anchor, Size Size, Padding Margin)>? _kieuThanhDoc;

    internal const string LY_DO_MOT_BIT = "Not available yet: 1-bit maps (bit flags) are not told apart from 8-bit maps in the map list.";
    internal const string TIP_TU_CHEP = "Automatic copying via mouse: each selection made with the mouse is transferred to the other window.\r\nTransfer changes by: ";

    /// <summary>A button of the filter row: its glyph when given, else its text; <paramref name="rong"/>
    /// is a fixed width in dp (0: the width of its glyph or text).</summary>
    internal ToolStripButton Nut(string chu, string goiY, bool bat, Func<Luoi>? hinh, int rong = 0)
    {
        var b = new ToolStripButton(chu)
        {
            ToolTipText = goiY, AutoToolTip = false, Enabled = bat,
            Margin = new Padding(Ui.Dp(this, 1), 0, 0, 0), Padding = Padding.Empty,
        };
        if (hinh != null)
        {
            b.DisplayStyle = ToolStripItemDisplayStyle.Image;
            b.Tag = hinh;
            if (MiroviaTheme.Khung) MapIcons.GanHinh(b, hinh);
            else b.Image = MapIcons.Raster(hinh(), Ui.Dp(this, 16));
        }
        if (rong > 0 || hinh != null)
        {
            // The renderer draws the glyph 4 dp in and 2 dp down, so the face leaves that margin.
            b.AutoSize = false;
            b.Size = new Size(Ui.Dp(this, rong > 0 ? rong : 24), Ui.Dp(this, 18));
        }
        return b;
    }

    /// <summary>Stores the map list search in the session's history (newest first, at most 16) and
    /// refills the history drop-down of the search box with it; an entry puts its text back.</summary>
    internal void GhiLichSuTimMapSel()
    {
        var chu = _filter?.Text?.Trim();
        _dsTim = CauHinh.LichSuTimSau(_dsTim, chu, 16);
        _thaTim ??= new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
        foreach (var o in _thaTim.Items.Cast<ToolStripItem>().ToList()) { _thaTim.Items.Remove(o); o.Dispose(); }
        foreach (var s in _dsTim)
        {
            var muc = new ToolStripMenuItem(s.Replace("&", "&&"));
            muc.Click += (_, _) => { if (_filter != null) _filter.Text = s; };
            _thaTim.Items.Add(muc);
        }
    }
}
