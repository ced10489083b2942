namespace SolbeVel.Map;

/// <summary>
/// The 2d chart of a map: one curve per row of the table, drawn by a <see cref="HexDo2d"/> in map
/// mode over a hidden hex view that holds the table's values as bytes, one map row per hex row, so
/// cursor and selection work as in the hexdump (same layout as Surface3D).
/// </summary>
internal sealed class DoThi2D : Control
{
    private readonly HexView _hv = new() { Visible = false };
    private readonly HexDo2d _do;
    private OlsMap? _map;
    private double[,]? _vals, _goc;
    private double _san, _tran;
    private bool _canVuaX;

    public DoThi2D()
    {
        _do = new HexDo2d(_hv) { Dock = DockStyle.Fill };
        Controls.Add(_hv);
        Controls.Add(_do);
        // Clicks on the chart are also clicks on this control.
        _do.MouseDown += (_, e) => OnMouseDown(e);
        // Values come from the tables themselves, not from the encoded bytes.
        _do.GiaTriMap = (o, goc) => GiaTriTai(o, goc);
    }

    /// <summary>The drawing child.</summary>
    internal HexDo2d BoVe => _do;
    /// <summary>The hex view holding the map's bytes.</summary>
    internal HexView NguonO => _hv;
    /// <summary>Set while the chart moves its own cursor or loads a map; CursorMoved then is not the user's.</summary>
    internal bool DangDat { get; private set; }

    /// <summary>
    /// The table's cells encoded with the map's cell format, row-major in table order (cell (r, c)
    /// at (r·Cols + c)·Elem), whatever the map's own layout in memory; a cell that cannot be encoded
    /// (NaN, factor 0) stays 0.
    /// </summary>
    internal static byte[] MaHoa(OlsMap m, double[,] vals)
    {
        var k = m.SaoNong();
        k.Addr = 0; k.ColumnDir = k.GuongCot = k.GuongHang = k.Bit = false; k.KhongDocDuoc = null;
        k.Elem = Math.Max(1, m.Elem);
        var b = new byte[k.ByteLen];
        for (int r = 0; r < k.Rows; r++)
            for (int c = 0; c < k.Cols; c++)
                try { k.WriteCell(b, r, c, vals[r, c]); }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        return b;
    }

    /// <summary>
    /// Shows a map: <paramref name="goc"/> is its reference table, used only inside
    /// <paramref name="mienMoc"/> (bytes relative to the map's cells); <paramref name="cuoiAnh"/> is
    /// the image's end address, which sets the width of the address labels.
    /// </summary>
    public void SetMap(OlsMap? m, double[,]? vals, double[,]? goc, long cuoiAnh, (long From, long To)? mienMoc = default)
    {
        if (m == null || vals == null || vals.Length == 0 || vals.GetLength(0) != m.Rows || vals.GetLength(1) != m.Cols)
        { Clear(); return; }
        // The reference as shown: the map's own value outside the reference range.
        double[,]? gocHien = null;
        if (goc != null && goc.GetLength(0) == m.Rows && goc.GetLength(1) == m.Cols)
        {
            var gop = Surface3D.GopHaiLop(vals, goc, m, mienMoc);
            gocHien = new double[m.Rows, m.Cols];
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++)
                    gocHien[r, c] = gop[m.Rows + r, c];
        }
        bool moi = !ReferenceEquals(m, _map);
        long cur = !moi ? _hv.CursorOffset : 0;
        DangDat = true;
        try
        {
            _map = m; _vals = vals; _goc = gocHien;
            _hv.SetData(MaHoa(m, vals), gocHien == null ? null : MaHoa(m, gocHien), m.Addr);
            _hv.Elem = Math.Max(1, m.Elem); _hv.Be = m.Be; _hv.Signed = m.Signed; _hv.HexBase = false;
            _hv.PerRow = Math.Max(1, m.Cols) * _hv.Elem;
            _hv.Goc = 0;
            if (cur > 0) _hv.GotoOffset(cur);
        }
        finally { DangDat = false; }
        // The scale is set for a new map, or when the values leave the range last set, so an edit
        // keeps the user's zoom.
        var (san, tran) = Surface3D.SanTranZ(gocHien == null ? vals : Surface3D.GopHaiLop(vals, gocHien), m.Rows == 1 || m.Cols == 1);
        if (moi || san < _san || san + tran > _san + _tran)
        {
            (_san, _tran) = (san, tran);
            // The full range of the cell type is the base the zoom is measured against.
            double day = m.Float || m.Bit ? tran : Math.Pow(2, 8 * _hv.Elem) * Math.Abs(m.Factor);
            _do.DatMap(m.Factor, m.Offset, tran, san, day);
        }
        if (moi) { _canVuaX = true; VuaX(); }
        _do.CuoiAnhNhanX = cuoiAnh;
        _do.Invalidate();
    }

    /// <summary>
    /// Spreads a new map over the width: the largest X zoom step at which every cell fits. Waits
    /// for the first size when the chart has none yet.
    /// </summary>
    private void VuaX()
    {
        if (!_canVuaX || _map == null || _do.Width < 2) return;
        _canVuaX = false;
        double vua = 100.0 * (_do.PhaiVe - _do.KhungVe.Left) / (_map.Rows * _map.Cols);
        _do.ZoomX = HexDo2d.BuocZoomX.Where(z => z <= vua).DefaultIfEmpty(HexDo2d.BuocZoomX[0]).Max();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        VuaX();
    }

    public void Clear()
    {
        _map = null; _vals = _goc = null;
        DangDat = true;
        try { _hv.SetData(Array.Empty<byte>(), null, 0); }
        finally { DangDat = false; }
        _do.Invalidate();
    }

    /// <summary>Value of the cell at byte <paramref name="o"/> of the hex view: table or reference.</summary>
    private double GiaTriTai(long o, bool goc)
    {
        var t = goc ? _goc ?? _vals : _vals;
        if (t == null || o < 0) return double.NaN;
        long r = o / _hv.PerRow, c = o % _hv.PerRow / _hv.Elem;
        return r < t.GetLength(0) && c < t.GetLength(1) ? t[r, c] : double.NaN;
    }

    /// <summary>The table cell under the chart's cursor, null without a map.</summary>
    internal (int row, int col)? OConTro2d
    {
        get
        {
            if (_map == null) return null;
            long k = _hv.CursorOffset / _hv.Elem, cols = Math.Max(1, _map.Cols);
            return k / cols < _map.Rows ? ((int)(k / cols), (int)(k % cols)) : null;
        }
    }

    /// <summary>Puts the chart's cursor on a table cell (the table's selected cell).</summary>
    internal (int row, int col)? OChon
    {
        set
        {
            if (_map == null || value is not var (r, c) || r < 0 || c < 0 || r >= _map.Rows || c >= _map.Cols) return;
            long pos = (long)r * _hv.PerRow + (long)c * _hv.Elem;
            if (_hv.CursorOffset == pos) return;
            DangDat = true;
            try { _hv.GotoOffset(pos); }
            finally { DangDat = false; }
        }
    }
}
