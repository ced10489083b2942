using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// The 3D view of a map's table. A hidden hex view holds the map's bytes, so
/// cursor and scroll position follow the map being shown.
///
/// A height must not become incomparable because another cell happens to be NaN:
/// only finite cells count for the z-range.
/// </summary>
internal sealed class Surface3D : Control
{
    // The data palette — the one the editor and 2D use (theme data colours).
    private static Color CNen => MiroviaTheme.Data(Color.Black);
    private static Color CChu => MiroviaTheme.Data(Color.FromArgb(0, 200, 0));
    private static Color CMo => MiroviaTheme.Data(Color.FromArgb(0, 138, 70));

    /// <summary>
    /// Draws the surface; its clicks are forwarded to this control's own mouse-down handling so
    /// both raise the same event.
    /// </summary>
    private readonly HexDo3d _do;
    /// <summary>The hex view the 3D view is switched onto — the same map and
    /// the same bytes.</summary>
    private readonly HexView _hv = new() { Visible = false };

    /// <summary>
    /// Text shown in place of the surface when no map is drawn; null while a map is shown.
    /// </summary>
    private string? _lyDo;
    /// <summary>
    /// Picks the colour of that text: true for the neutral "select a map" hint, false for a map
    /// that cannot be drawn.
    /// </summary>
    private bool _mo;

    public Surface3D()
    {
        // UserPaint with double buffering: OnPaint clears and draws everything itself, so the
        // background must not also be erased.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = CNen;
        Font = Ui.Mono;
        // The drawing child is built on the hidden hex view, so both read the same bytes.
        _do = new HexDo3d(_hv) { Dock = DockStyle.Fill, Visible = false };
        Controls.Add(_hv);
        Controls.Add(_do);
        // Forwarding the child's MouseDown lets handlers attached to this control see clicks that
        // land on the surface.
        _do.MouseDown += (_, e) => OnMouseDown(e);
    }

    /// <summary>The drawing child — its clicks are <em>also</em> passed on as
    /// mouse events of the 3D view.</summary>
    internal HexDo3d BoVe => _do;

    /// <summary>Whether the corner text is on — the corner button's state.</summary>
    internal bool CoChuToiUu { get => _do.CoChuToiUu; set => _do.CoChuToiUu = value; }

    /// <summary>The hex view holding the shown map's bytes.</summary>
    internal HexView NguonO => _hv;

    /// <summary>z-range of a table. The range comes only from cells that are
    /// finite: a NaN cell places no claim on it at all. If nothing is finite,
    /// the range is (0, 1).</summary>
    internal static (double zFloor, double zExtent) SanTranZ(double[,] v, bool phang)
    {
        // The floor is at most 0: a table with only positive values stands on
        // the floor; it moves only down to a cell that is below it.
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        // NaN and infinite cells are skipped, so one bad cell cannot make lo or hi incomparable.
        foreach (double x in v)
            if (double.IsFinite(x))
            { if (x < lo) lo = x; if (x > hi) hi = x; }
        // lo still infinite means no finite cell was seen, including an empty table.
        if (double.IsInfinity(lo)) return (0, 1);
        // Example: cells 20..80 give floor 0 and extent 80; cells -10..80 give floor -10 and
        // extent 90.
        double zFloor = Math.Min(0, lo);
        // A flat (one-row or one-column) table gets 5% headroom above its crest.
        double zExtent = (phang ? hi + 0.05d * (hi - lo) : hi) - zFloor;
        // An all-zero table gives extent 0, which is replaced by 1 so later division by the extent
        // stays defined.
        return (zFloor, zExtent > 0 ? zExtent : 1);
    }

    /// <summary>
    /// The map's table and its reference table stacked into one table, so
    /// both halves get the same z-range.
    /// </summary>
    /// <param name="mienMoc">Byte range (half-open, relative to the map's cells)
    /// inside which the reference is used; cells outside it repeat the map's own
    /// value. Null uses the reference for every cell.</param>
    internal static double[,] GopHaiLop(double[,] a, double[,] b,
        OlsMap? map = null, (long From, long To)? mienMoc = default)
    {
        // The output has 2r rows: rows 0..r-1 are the map, rows r..2r-1 are the reference, and b
        // must be at least r by c.
        int r = a.GetLength(0), c = a.GetLength(1);
        var o = new double[2 * r, c];
        for (int i = 0; i < r; i++)
            for (int j = 0; j < c; j++)
            {
                o[i, j] = a[i, j];
                // Byte offset of the cell inside the map; example: cell index 5 with Elem 2 gives
                // rel 10.
                long rel = map == null ? 0 : (long)map.Cell(i, j) * map.Elem;
                // A cell is inside the range only when all of its bytes are; rel 10, Elem 2 needs
                // From <= 10 and To >= 12.
                o[r + i, j] = map != null && mienMoc != null && (rel < mienMoc.Value.From || rel + map.Elem > mienMoc.Value.To)
                    ? a[i, j] : b[i, j];
            }
        return o;
    }

    /// <summary>The highest non-NaN value of a table; an empty, all-NaN or
    /// non-positive table gets 1 so the height formula stays defined.</summary>
    internal static double TranZ(double[,] v)
    {
        // Only NaN is skipped here; +Infinity would become the maximum.
        double hi = double.NegativeInfinity;
        foreach (double x in v)
            if (!double.IsNaN(x) && x > hi) hi = x;
        // Example: a table whose highest value is -3 returns 1, not -3.
        return hi > 0 ? hi : 1;
    }

    /// <summary>The map currently drawn, or null when the view is off.</summary>
    internal OlsMap? MapDangVe { get; private set; }

    /// <summary>Loads a reference map's table: the 3D view's original map is
    /// this table instead of the selected map's.</summary>
    internal void DoiMoc(double[,]? reference, (long From, long To)? mienMoc = default)
    {
        // A reference of another size than the shown table is dropped.
        var mine = _do.GiaTriMap;
        // A null shown table also drops the reference, since its size cannot be compared.
        if (reference != null && (mine == null || reference.GetLength(0) != mine.GetLength(0)
                                               || reference.GetLength(1) != mine.GetLength(1)))
            reference = null;
        // A reference with a non-finite cell is dropped too.
        if (reference != null)
            foreach (double v in reference)
                if (!double.IsFinite(v)) { reference = null; break; }
        // The range is stored even when the reference was dropped.
        _do.GiaTriMapGoc = reference;
        _do.MienMocMap = mienMoc;
        _do.Invalidate();
    }

    /// <summary>Set while the hex view's bytes are being loaded — its
    /// ValueChanged must not be taken as a change to the map's numbers.</summary>
    internal bool DangNap { get; private set; }

    /// <summary>Shows a map's table as a 3D surface.</summary>
    public void SetMap(OlsMap m, double[,] vals, double[,]? goc = null,
        (long From, long To)? mienMoc = default)
    {
        // No map or an empty table shows the neutral hint, not an error.
        if (m == null || vals == null || vals.Length == 0) { Tat("(select a map in the tree on the left, then click the 3d tab)", true); return; }
        if (m.KhongDocDuoc != null) { Tat(m.Name + ": cannot be drawn — " + m.KhongDocDuoc, false); return; }
        if (m.Bit) { Tat(m.Name + ": 1-bit maps have no 3d mode yet.", false); return; }
        // Rows and columns must match the map exactly, because encoding and the hex layout use the
        // map's size.
        if (vals.GetLength(0) != m.Rows || vals.GetLength(1) != m.Cols) { Tat(m.Name + ": value table does not match the map size.", false); return; }
        // A single non-finite cell stops drawing, because the values are encoded into bytes next.
        foreach (double v in vals) if (!double.IsFinite(v)) { Tat(m.Name + ": cannot be drawn — value is not finite.", false); return; }

        byte[] data = DoThi2D.MaHoa(m, vals);
        // The cursor is kept only when the same map object is reloaded with the same byte length;
        // -1 means do not restore it.
        long cur = ReferenceEquals(m, MapDangVe) && _hv.Data.Length == data.Length ? _hv.CursorOffset : -1;
        // DangNap stays set while SetData and the layout changes raise ValueChanged, and the
        // finally clears it even if one of them throws.
        DangNap = true;
        try
        {
            // The map's address is passed as the base, so offsets shown in the hex view match file
            // addresses.
            _hv.SetData(data, null, m.Addr);
            _hv.Elem = m.Elem; _hv.Be = m.Be; _hv.Signed = m.Signed; _hv.HexBase = false;
            // The hex rows follow the width the map actually occupies.
            _hv.PerRow = Math.Max(1, m.Cols) * m.Elem;
            _hv.Goc = 0;
            // Offset 0 is the default position, so only a later offset is restored.
            if (cur > 0) _hv.GotoOffset(cur);
        }
        finally { DangNap = false; }
        _do.VaoTu(0);
        // A one-row (or one-column) table is drawn flat, with headroom above it.
        bool phang = m.Rows == 1 || m.Cols == 1;
        // A reference table of another size, or with a non-finite cell, is dropped.
        if (goc != null && (goc.GetLength(0) != vals.GetLength(0) || goc.GetLength(1) != vals.GetLength(1)))
            goc = null;
        // This check repeats DoiMoc's, because SetMap can receive a reference directly.
        if (goc != null) foreach (double v in goc)
            if (!double.IsFinite(v)) { goc = null; break; }
        double floor, ext;
        // A flat table ignores the reference when scaling and uses only its own values.
        if (goc != null && !phang)
        {
            // Original and reference live on one surface, one scale.
            (floor, ext) = SanTranZ(GopHaiLop(vals, goc, m, mienMoc), phang);
        }
        else
        {
            (floor, ext) = SanTranZ(vals, phang);
        }
        // Values are stored before DatMap so the drawing child has the table when it takes the new
        // scale.
        _do.GiaTriMap = vals; _do.GiaTriMapGoc = goc;
        _do.MienMocMap = mienMoc;
        _do.DatMap(m, ext, floor);
        _lyDo = null;
        // View settings are applied only when the map changes; redrawing the same map keeps the
        // switches the user set.
        if (!ReferenceEquals(m, MapDangVe)) ApCoMap(m);
        // MapDangVe is set after ApCoMap, so the XemDoi events raised while the settings are
        // applied cannot reach a map.
        MapDangVe = m;
        _do.Visible = true;
        Invalidate();
    }

    /// <summary>The saved 3D view settings of the map being shown land in the
    /// view, and the view's switches are written back onto the map as they
    /// change.</summary>
    private bool _dangApCo, _ghiCoDaGan;

    private void ApCoMap(OlsMap m)
    {
        var cfg = CauHinh.HienTai;
        // The handler is attached once; attaching it on every map change would write each change
        // several times.
        if (!_ghiCoDaGan) { _do.XemDoi += GhiCoMap; _ghiCoDaGan = true; }
        // While the settings are applied, the XemDoi events they raise must not be written back as
        // user choices.
        _dangApCo = true;
        try
        {
            // A map with no saved value follows the machine default.
            _do.DuongPhu = m.Luoi3dLuu ?? cfg.LuoiPhu3d;
            _do.HienNhanTruc = m.NhanTrucLuu ?? true;
            _do.HienNhanZ = m.NhanZLuu ?? true;
            _do.ToMat = cfg.ToMat3d;        // a machine setting — no per-map memory
        }
        finally { _dangApCo = false; }
    }

    /// <summary>
    /// A value is stored on the map only when it differs from the effective one, so untouched maps
    /// keep null and keep following the default.
    /// </summary>
    private void GhiCoMap()
    {
        var m = MapDangVe;
        if (m == null || _dangApCo) return;
        if ((m.Luoi3dLuu ?? CauHinh.HienTai.LuoiPhu3d) != _do.DuongPhu)
            m.Luoi3dLuu = _do.DuongPhu;
        if ((m.NhanTrucLuu ?? true) != _do.HienNhanTruc)
            m.NhanTrucLuu = _do.HienNhanTruc;
        if ((m.NhanZLuu ?? true) != _do.HienNhanZ)
            m.NhanZLuu = _do.HienNhanZ;
    }

    /// <summary>
    /// Clearing MapDangVe makes the next SetMap treat any map as new and apply its settings again.
    /// </summary>
    private void Tat(string lyDo, bool mo) { _lyDo = lyDo; _mo = mo; MapDangVe = null; _do.Visible = false;
        // No map: the hex view is cleared too — the empty view holds no bytes.
        _hv.SetData(Array.Empty<byte>(), null, 0); Invalidate(); }

    public void Clear() => Tat("(select a map in the tree on the left, then click the 3d tab)", true);

    /// <summary>
    /// An empty reason draws a blank background, because OnPaint only checks for null.
    /// </summary>
    internal void XoaTrong() => Tat("", true);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(CNen);
        // A reason is drawn only while the surface child is hidden.
        if (_lyDo != null)
            TextRenderer.DrawText(e.Graphics, _lyDo, Font, new Point(Ui.Dp(this, 8), Ui.Dp(this, 8)),
                _mo ? CMo : CChu, TextFormatFlags.NoPadding);
    }
}
