namespace SolbeVel.Map;

/// <summary>Pages and document windows, the tool window strip at the bottom and the status bar.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>The shown page: 0 the hexdump, else the map window's mode (1 Text, 2 3d, 3 2d, 4 slices).</summary>
    private int _page;
    /// <summary>How deep the form is inside a temporary switch to another project (TrongDuAn).</summary>
    private int _dangTam;
    private bool _dangTheoTriView;
    private CuaSoCon? _wMap, _wHex;
    /// <summary>The mode tabs of the map window and of the hexdump window.</summary>
    private ToolStripButton _mText, _m2d, _m3d, _mLat, _hText, _h2d, _h3d, _hLat;
    private string _tieuDeCu = "";
    /// <summary>The window title changed (the host shows it in its own caption).</summary>
    internal event Action<string>? TieuDeDoi;

    private Panel _dock, _dockBody;
    private Splitter _dockSplit;
    private FlowLayoutPanel _dockTabs;
    private CongCu? _ccDangHien;
    /// <summary>Height of the tool strip the user dragged; 0 until then.</summary>
    private int _caoDock;

    private StatusStrip _status;
    private ToolStripStatusLabel _stMsg, _stKhoa, _stCursor;

    /// <summary>After the active window changed: the commands whose write kind depends on the
    /// window are checked again, and the view-mode buttons follow that window.</summary>
    internal void CapNhatLenhTheoCuaSo()
    {
        void Duyet(ToolStripItemCollection ds)
        {
            foreach (ToolStripItem i in ds)
            {
                if (i is not ToolStripMenuItem m) continue;
                if (m.Tag is LenhGhiTag { TheoCuaSo: true }) DatTrangThaiGhi(m);
                if (m.HasDropDownItems) Duyet(m.DropDownItems);
            }
        }
        if (_menu != null) Duyet(_menu.Items);
        DongBoNutChenh();
    }
}
