using BeltaNix.App;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Trình bày form: sắp xếp danh sách map, chế độ xem ba khung.</summary>
internal sealed partial class MapEditorForm
{
    internal void SapXepMapList(CotSapMap cot)
    {
        AnGoiYDongMap();
        // Clicking the same column again flips the direction; a new column starts ascending.
        _sapMapGiam = cot == _cotSapMap && !_sapMapGiam;
        _cotSapMap = cot;
        // Chụp trạng thái cây trước khi sắp lại để khôi phục sau đó.
        var chon = _tree.SelectedNode; var top = _tree.TopNode;
        var mo = new HashSet<TreeNode>();
        foreach (TreeNode n in _tree.Nodes) enu(n);
        TrongMotLanVe(() =>
        {
            SapCay();
            if (chon != null) _tree.SelectedNode = chon;
            // TopNode can throw ArgumentOutOfRangeException after the tree is re-sorted; the
            // scroll position is then left as it is.
            if (top != null) try { _tree.TopNode = top; } catch (ArgumentOutOfRangeException) { }
        });
        _treeHead.Invalidate();

        // Only expanded nodes are collected, and the walk goes down only through expanded nodes.
        void enu(TreeNode n) { if (n.IsExpanded) { mo.Add(n); foreach (TreeNode c in n.Nodes) enu(c); } }
    }

    private int SoMapList(OlsMap x, OlsMap y)
    {
        int so = _cotSapMap switch
        {
            CotSapMap.Name => StringComparer.Ordinal.Compare(x.Name ?? "", y.Name ?? ""),
            CotSapMap.Size => ((long)x.Cols * x.Rows).CompareTo((long)y.Cols * y.Rows),
            _ => x.Addr.CompareTo(y.Addr),
        };
        // Ties are broken by address, so equal names or sizes still come out in a fixed order.
        if (so == 0) so = x.Addr.CompareTo(y.Addr);
        // Math.Sign keeps the value within ±1, so the negation cannot overflow on int.MinValue.
        return _sapMapGiam ? -Math.Sign(so) : so;
    }

    private IEnumerable<TreeNode> SapDongMap(IEnumerable<TreeNode> rows) =>
        rows.OrderBy(x => (OlsMap)x.Tag!, Comparer<OlsMap>.Create(SoMapList));

    private IEnumerable<OlsMap> SapMapKhiDung(IEnumerable<OlsMap> maps) =>
        maps.OrderBy(x => x, Comparer<OlsMap>.Create(SoMapList));

    private CotSapMap? CotSapTai(int x)
    {
        var c = CotChoTest();
        var ha = BeltaNix.App.CauHinh.HienTai;
        if (!ha.AnCotDiaChi && x >= c.cotDiaChi && x < c.cotTen) return CotSapMap.Address;
        if (!ha.AnCotTen && x >= c.cotTen && x < c.cotCo) return CotSapMap.Name;
        if (!ha.AnCotCo && x >= c.cotCo && x < c.cho) return CotSapMap.Size;
        return null;
    }

    private void VeMuiTenSapMap(Graphics g, int height)
    {
        var c = CotChoTest();
        int rightAlign = _cotSapMap == CotSapMap.Address ? c.cotTen : _cotSapMap == CotSapMap.Name ? c.cotCo : c.cho;
        // The arrow is drawn only when its position falls inside the sorted column; a hidden
        // column draws none.
        if (CotSapTai(Math.Max(0, rightAlign - Ui.Dp(this, 10))) != _cotSapMap) return;
        int nh = Math.Max(1, Ui.Dp(this, 1));
        // At 100% scale nh is 1, so the 6×4 triangle begins 10 px left of the column's right edge.
        int x = rightAlign - 10 * nh;
        int y = height / 2;
        using var brush = new SolidBrush(Ui.ChromeText);
        g.FillPolygon(brush, _sapMapGiam
            ? new[] { new Point(x, y - 2 * nh), new Point(x + 6 * nh, y - 2 * nh), new Point(x + 3 * nh, y + 2 * nh) }
            : new[] { new Point(x, y + 2 * nh), new Point(x + 6 * nh, y + 2 * nh), new Point(x + 3 * nh, y - 2 * nh) });
    }

    /// <summary>Bật chế độ xem ba khung Map/Hex/Details: các khung xếp dọc, Hex nằm dưới;
    /// <paramref name="textLon"/> dành cho khung trên hai phần ba chiều cao.</summary>
    internal void MoTriView(bool textLon)
    {
        if (_duAn is null || _hex?.Data.Length is not > 0) return;
        if (!_dsDoiHex.Any(k => k.CheDo is 1))
        {
            ThemKhungDoiHex(1);
            if (!_dsDoiHex.Any(k => k.CheDo is 1)) return; // tạo không được
        }
        DatCheDoHex(0, true, false);
        DatXep(VungMdi.Xep.Doc);
        // With a height of 600 and a splitter width of 4, the usable height is 596, so the top
        // pane gets 397 when textLon is true and 298 otherwise.
        int traiBien = _tachDoiHex.Height - _tachDoiHex.SplitterWidth; // chiều cao dùng được, không tính splitter
        int min1 = _tachDoiHex.Panel1MinSize, min2 = _tachDoiHex.Panel2MinSize;
        int maxBien = traiBien - min2; // WinForms: SplitterDistance ngoài [min1, maxBien] = ArgumentOutOfRange
        // When the minimum sizes do not fit, the distance is left unchanged rather than set out of
        // range.
        if (maxBien >= min1) _tachDoiHex.SplitterDistance = Math.Clamp(textLon ? traiBien * 2 / 3 : traiBien / 2, min1, maxBien);
        _duAn.TriView = true;
        TheoConTroTriView();
    }

    /// <summary>Trong chế độ xem ba khung, mở map nằm dưới con trỏ Hex và đóng khung map
    /// do chế độ này mở trước đó. _dangTheoTriView chặn gọi đệ quy khi kích hoạt khung.</summary>
    private void TheoConTroTriView()
    {
        if (_dangTheoTriView || _dangTam > 0 || _duAn?.TriView != true || _page != 0 || _hexMode != 0
            || _vung.KieuXep != VungMdi.Xep.Doc || !_dsDoiHex.Any(k => k.CheDo is 1)) return;
        var map = _hex.MapTaiConTro;
        if (map is null || map.KhongDocDuoc is not null) return; // không thấy map: giữ map cũ
        var trieu = _duAn.KhungMapTriView;
        // No change is made when the map is already active and is either the tri-view pane or
        // pinned without one.
        if (ReferenceEquals(_active?.Map, map) && (trieu is null || ReferenceEquals(trieu, _active))) return;
        _dangTheoTriView = true;
        try
        {
            var p = PaneFor(map);
            if (p is null) { p = OpenPane(map); _duAn.KhungMapTriView = p; }
            else if (!ReferenceEquals(p, trieu)) _duAn.KhungMapTriView = null; // ghim tay: để nguyên map
            ActivatePane(p);
            // The new pane is activated before the old one is closed, so there is always an active
            // pane.
            if (trieu is not null && !ReferenceEquals(trieu, p)) ClosePane(trieu, true);
            ShowPage(0);
        }
        finally { _dangTheoTriView = false; }
    }
}
