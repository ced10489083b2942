using System.Runtime.InteropServices;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>The map list (tree): its state, folders loaded on demand, sorting and selection by condition.</summary>
internal sealed partial class MapEditorForm
{
    private CayMapSelection _tree;
    /// <summary>Shift anchor of the multi-row selection, and the row a Ctrl click has just deselected.</summary>
    private TreeNode? _mocChonCay, _dongBoChon;
    /// <summary>The single Hexdump row of the project being filled.</summary>
    private TreeNode? _nodeHex;
    /// <summary>The owner-drawn row tooltip, its 0.5 s delay and the row it was built for.</summary>
    private ToolTip? _goiYDongMap;
    private System.Windows.Forms.Timer _choGoiYDongMap;
    private TreeNode? _dongGoiYMap;
    private CotSapMap _cotSapMap = CotSapMap.Address;
    private bool _sapMapGiam;
    /// <summary>Widths (96 dpi) of the marker column, of the address and size columns while no
    /// width was dragged (<c>_cotRongA</c>/<c>_cotRongS</c> 0), and of the parallel group column.</summary>
    private const int RONG_COT_M = 16, RONG_COT_A = 62, RONG_COT_S = 52, RONG_COT_NHOM = 40;

    /// <summary>Tag of the stand-in row under a folder whose rows are not loaded yet.</summary>
    internal const string GIU_CHO = "giu-cho";
    /// <summary>Tooltip delay when moving between rows (ms); also the busy poll of dropped files and
    /// the least width (dp) of the lock field on the status bar.</summary>
    internal const int BONG_NHIEU_MAP = 250;
    internal const string CHUA_CLIPBOARD = "Not available yet: the map clipboard format cannot be read or written yet.";

    /// <summary>Maps are shown at the image's base address plus their offset.</summary>
    internal uint NenDiaChiMap => _img?.BaseAddr ?? 0;

    /// <summary>Size of the map's record as shown: columns × rows.</summary>
    internal static (int dai, int rong) CoBanGhi(OlsMap m) => (Math.Max(1, m.Cols), Math.Max(1, m.Rows));

    private const int DSTINVERT = 0x00550009;
    [DllImport("gdi32.dll")]
    private static extern bool PatBlt(IntPtr hdc, int x, int y, int rong, int cao, int rop);

    /// <summary>A folder row: Hexdump, My maps, Potential maps or a folder of the project.</summary>
    internal static bool LaDongNhom(TreeNode n) => n?.Tag is "hexdir" or "my" or "scan" or "thumuc";

    /// <summary>The rows of a folder, also those still waiting to be loaded.</summary>
    internal IEnumerable<TreeNode> ConCuaThuMuc(TreeNode n)
        => _conChoNap.TryGetValue(n, out var cho) ? cho : n.Nodes.Cast<TreeNode>().Where(c => c.Tag as string != GIU_CHO);

    /// <summary>Puts the waiting rows of a folder into the tree, in place of its stand-in row.</summary>
    internal void NapThuMuc(TreeNode? n)
    {
        if (n == null || !_conChoNap.TryGetValue(n, out var cho)) return;
        _conChoNap.Remove(n);
        _tree?.BeginUpdate();
        try
        {
            n.Nodes.Clear();
            n.Nodes.AddRange(cho.ToArray());
            foreach (var c in cho) _choCuaNut.Remove(c);
        }
        finally { _tree?.EndUpdate(); }
    }

    /// <summary>Open all folders: every folder of every project, loaded and expanded.</summary>
    internal void MoHetThuMuc()
    {
        if (_tree == null) return;
        TrongMotLanVe(() => { foreach (TreeNode goc in _tree.Nodes) MoCaThuMuc(goc); });
    }

    /// <summary>Close all folders: the projects stay open, every folder under them closes.</summary>
    internal void DongHetThuMuc()
    {
        if (_tree == null) return;
        TrongMotLanVe(() =>
        {
            foreach (TreeNode goc in _tree.Nodes)
                foreach (TreeNode n in goc.Nodes)
                    if (LaDongNhom(n)) n.Collapse(false);
        });
    }

    /// <summary>Hiding active: hidden maps are left out of the list, or shown again (faded).</summary>
    internal void DaoHidingActive()
    {
        _anHoatDong = !_anHoatDong;
        FillTree();
        Bao(_anHoatDong ? "Hiding active: hidden maps are not shown." : "Hiding off: " + _mapAn.Count + " hidden map(s) are shown again (faded).");
    }

    /// <summary>Sorts the map rows of every folder (loaded or waiting) by the chosen column;
    /// folder rows keep their place ahead of the maps.</summary>
    private void SapCay()
    {
        if (_tree == null) return;
        foreach (var (n, cho) in _conChoNap.ToList())
            _conChoNap[n] = cho.Where(x => x.Tag is not OlsMap).Concat(SapDongMap(cho.Where(x => x.Tag is OlsMap))).ToList();
        void Sap(TreeNodeCollection ds)
        {
            var maps = ds.Cast<TreeNode>().Where(x => x.Tag is OlsMap).ToList();
            if (maps.Count > 1)
            {
                var moi = SapDongMap(maps).ToList();
                foreach (var m in maps) m.Remove();
                foreach (var m in moi) ds.Add(m);
            }
            foreach (TreeNode con in ds) if (con.Tag is not OlsMap) Sap(con.Nodes);
        }
        Sap(_tree.Nodes);
    }

    /// <summary>Left edges of the address, name and size columns and the right edge of the size
    /// column, in client pixels of the list header. Dragged widths (<c>_cotRongA</c>, name
    /// <c>_cotRongM</c>, <c>_cotRongS</c>, 96 dpi) are kept; without one the name takes the room
    /// the others leave. Hidden columns take no width.</summary>
    internal (int cotDiaChi, int cotTen, int cotCo, int cho) CotChoTest()
    {
        var ch = CauHinh.HienTai;
        int rong = ((Control?)_treeHead ?? _tree)?.ClientSize.Width ?? 0;
        int diaChi = Ui.Dp(this, RONG_COT_M);
        int ten = diaChi + (ch.AnCotDiaChi ? 0 : Ui.Dp(this, _cotRongA > 0 ? _cotRongA : RONG_COT_A));
        int rongCo = ch.AnCotCo ? 0 : Ui.Dp(this, _cotRongS > 0 ? _cotRongS : RONG_COT_S);
        int co = ch.AnCotTen ? ten
            : _cotRongM > 0 ? ten + Ui.Dp(this, _cotRongM)
            : Math.Max(ten, rong - (ch.HienCotNhom ? Ui.Dp(this, RONG_COT_NHOM) : 0) - rongCo);
        return (diaChi, ten, co, co + rongCo);
    }

    /// <summary>Selects the maps of a folder (or of the folder's whole project) that meet the
    /// conditions of the "Create map selection" dialog: all maps, or changed / unchanged ones.</summary>
    private void ChonMapTheoDieuKien(TreeNode dong, LuaChonMapDieuKien lc)
    {
        var goc = dong;
        while (!lc.ThuMuc && goc.Parent != null) goc = goc.Parent;
        // Folders are loaded and opened first: only shown rows can be used by the selection menu.
        TrongMotLanVe(() => MoCaThuMuc(goc));
        _chonCay.Clear();
        _dongBoChon = null;
        void Duyet(TreeNode n)
        {
            foreach (TreeNode c in n.Nodes)
            {
                if (c.Tag is OlsMap m)
                {
                    var doi = _changed.Contains(m);
                    if (!lc.CoDoi && !lc.KhongDoi || (lc.CoDoi && doi) || (lc.KhongDoi && !doi)) _chonCay.Add(c);
                }
                else Duyet(c);
            }
        }
        Duyet(goc);
        _mocChonCay = _chonCay.FirstOrDefault();
        _tree.Invalidate();
        CapNhatNutChepMap();
        Bao(_chonCay.Count + " map(s) selected in " + (goc.Tag as string == "root" ? "the project" : "folder '" + goc.Text + "'") + ".");
    }
}
