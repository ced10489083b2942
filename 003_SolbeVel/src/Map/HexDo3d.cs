using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SolbeVel.Map;

/// <summary>
/// The 3D view: <see cref="SoHangHex"/> rows of the hex view's row width from <see cref="Dau"/>, or a
/// map's table once <see cref="DatMap"/> ran (the hex view then holds the map's bytes, one map row
/// per hex row). Drawn with GDI+ as a surface or as slices in perspective, coloured by value.
/// Dragging rotates (left/right) and tilts (up/down); the wheel scrolls rows of a hexdump, Ctrl+wheel
/// (and the wheel on a map) scales Z; Ctrl+Shift+arrows rotate and tilt.
/// </summary>
internal sealed class HexDo3d : Control
{
    private const int XOAY_MAC_DINH = 30, SO_HANG_MAC_DINH = 32;
    /// <summary>Height of the Z box; the floor is a unit square.</summary>
    private const double CAO = 0.5;

    private readonly HexView _hex;
    private long _dau;
    private int _soHang = SO_HANG_MAC_DINH, _xoay = XOAY_MAC_DINH, _duLan;
    private double _nghieng = 35, _phoiCanh = 1, _zoomZ = 100, _sanHex, _zoomZMap = 100, _sanMap;
    private bool _huongMacDinh = true, _zRieng, _lat, _choToiUu, _coChu, _luoi = true, _toMat = true, _nhanTruc = true, _nhanZ = true;
    private OlsMap? _map;
    /// <summary>The map's natural Z range from <see cref="DatMap"/>: floor and extent.</summary>
    private double _sanGoc, _tranGoc = 1;

    /// <summary>Screen points of the cells at the last paint, for picking a cell with the mouse.</summary>
    private PointF[,]? _diem;
    private RectangleF _oChu;
    private Point _nhan;
    private bool _keo, _daRe;
    private int _xoayNhan;
    private double _nghiengNhan;

    /// <summary>Measured points per map, so every 3D view of a map shows the same ones.</summary>
    private static readonly ConditionalWeakTable<OlsMap, DiemDoMap> s_diemDo = new();

    internal HexDo3d(HexView hex)
    {
        _hex = hex ?? throw new ArgumentNullException(nameof(hex));
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = CNen;
        Font = Ui.Mono;
        _hex.CursorMoved += () =>
        {
            if (!Visible) return;
            if (!CheDoMap) ThayConTro();
            Invalidate();
        };
        // New bytes or another layout of the hex view: redraw, refitting Z when that is on.
        _hex.Invalidated += (_, _) =>
        {
            if (!Visible) return;
            if (_choToiUu) ToiUuThangMap();
            Invalidate();
        };
    }

    /// <summary>Rotation, tilt, zoom, floor or a display switch changed.</summary>
    internal event Action? XemDoi;
    /// <summary>The first byte shown (<see cref="Dau"/>) changed.</summary>
    internal event Action? DauDoi;
    internal event Action? DupChuot;
    internal event Action<VungHex, Point>? ChuotPhai;

    // ---- what is shown

    /// <summary>The map's table (map mode) and its reference table; the reference is used only
    /// inside <see cref="MienMocMap"/> (bytes relative to the map's cells), as in Surface3D.</summary>
    internal double[,]? GiaTriMap { get; set; }
    internal double[,]? GiaTriMapGoc { get; set; }
    internal (long From, long To)? MienMocMap { get; set; }

    internal OlsMap? MapDangVe => _map;
    internal bool CheDoMap => _map != null;

    /// <summary>Slices: one curve per row (or per column when turned by 90°) instead of a surface.</summary>
    internal bool CheDoLat { get => _lat; set => Dat(ref _lat, value); }

    internal long Dau => _dau;

    internal int SoHangHex
    {
        get => _soHang;
        set
        {
            int v = Math.Clamp(value, 2, 128);
            if (v == _soHang) return;
            _soHang = v;
            VaoTu(_dau);
            DoiXem();
        }
    }

    private int Elem => Math.Max(1, _hex.Elem);
    private int PerRow => Math.Max(1, _hex.PerRow);

    /// <summary>
    /// Starts the rows at <paramref name="off"/>. The rows keep its phase inside a row: the first one
    /// may start before byte 0, and the last start allowed leaves one row of tail space (the same
    /// arithmetic as the compare nudging). Example: PerRow 16, off 5 gives rows at 5, 21, …
    /// </summary>
    internal void VaoTu(long off)
    {
        int pr = PerRow;
        long lech = Mod(off, pr), bias = lech > 0 ? lech - pr : 0;
        long hang = (_hex.Data.Length - bias + pr - 1) / pr;
        long top = Math.Clamp(FloorDiv(off - bias, pr), 0, Math.Max(0, hang - (_soHang - 1)));
        long dau = bias + top * pr;
        if (dau == _dau) return;
        _dau = dau;
        if (_choToiUu) ToiUuThangMap();
        Invalidate();
        DauDoi?.Invoke();
    }

    /// <summary>Slices start on a row of the hex view's own row grid, the one holding <paramref name="off"/>.</summary>
    internal void VaoLatTu(long off) => VaoTu(off - Mod(off - _hex.RowBias, PerRow));

    /// <summary>A map's table as the surface; <paramref name="tran"/> and <paramref name="san"/> are its
    /// natural Z extent and floor. A map other than the last one brings its stored view.</summary>
    internal void DatMap(OlsMap m, double tran, double san)
    {
        bool moi = !ReferenceEquals(m, _map);
        _map = m;
        _tranGoc = tran > 0 && double.IsFinite(tran) ? tran : 1;
        _sanGoc = double.IsFinite(san) ? san : 0;
        if (moi)
        {
            _huongMacDinh = !m.CoXoayLuu;
            _xoay = m.CoXoayLuu ? ChuanGoc((int)Math.Round(m.Rot3d)) : XOAY_MAC_DINH;
            _phoiCanh = m.PhoiCanhLuu is double p && p > 0 ? p : 1;
            _zoomZMap = m.ZoomZLuu is double z && z > 0 ? z : 100;
            _zRieng = m.ZoomZLuu != null;
            _sanMap = m.SanZLuu ?? 0;
            _choToiUu = m.ChuToiUuLucMo;
        }
        if (_choToiUu) ToiUuThangMap();
        Invalidate();
        if (moi) XemDoi?.Invoke();
    }

    /// <summary>Writes the view into the map's stored 3D settings. The stored rotation lies 90° behind
    /// the shown one (<see cref="OlsMap.Rot3d"/> adds it back); only a zoom the user chose is stored.</summary>
    internal void GhiGocVaoMap()
    {
        if (_map is not { } m) return;
        m.CoXoayLuu = !_huongMacDinh;
        if (m.CoXoayLuu) m.XoayLuu = ChuanGoc(_xoay - 90);
        m.PhoiCanhLuu = _phoiCanh;
        m.ZoomZLuu = _zRieng ? _zoomZMap : null;
        m.SanZLuu = _sanMap;
        m.ChuToiUuLucMo = _choToiUu;
    }

    /// <summary>The hexdump's stored 3D settings; <paramref name="xoay"/> 0xFF is the default direction.</summary>
    internal void DatThangHexdump(OlsHexdump? h, int xoay)
    {
        _soHang = Math.Clamp(h?.SoHang3d ?? SO_HANG_MAC_DINH, 2, 128);
        _huongMacDinh = xoay == 0xFF;
        _xoay = _huongMacDinh ? XOAY_MAC_DINH : ChuanGoc(xoay);
        _phoiCanh = h?.PhoiCanhLuu is double p && p > 0 ? p : 1;
        _zoomZ = h?.ZoomZLuu is double z && z > 0 ? z : 100;
        _sanHex = h?.SanZLuu ?? 0;
        _choToiUu = h?.ChuToiUuLucMo == true;
        VaoTu(_dau);
        if (_choToiUu) ToiUuThangMap();
        DoiXem();
    }

    // ---- view

    internal int Xoay
    {
        get => _xoay;
        set
        {
            int v = ChuanGoc(value);
            if (v == _xoay) return;
            _xoay = v;
            _huongMacDinh = false;
            DoiXem();
        }
    }

    /// <summary>The view looks from the default direction (30°).</summary>
    internal bool HuongMacDinh
    {
        get => _huongMacDinh;
        set
        {
            if (value == _huongMacDinh) return;
            _huongMacDinh = value;
            if (value) _xoay = XOAY_MAC_DINH;
            DoiXem();
        }
    }

    /// <summary>Slices look straight along rows or columns: the rotation in steps of 90°.</summary>
    private int GocLat => ChuanGoc((int)Math.Round(_xoay / 90.0) * 90);

    /// <summary>One notch: 15° on the surface, 90° in slices.</summary>
    internal void XoayNac(int huong) => Xoay = _lat ? GocLat + 90 * huong : _xoay + 15 * huong;

    private void Nghieng(double v) => Dat(ref _nghieng, Math.Clamp(v, 0, 90));

    internal double PhoiCanh => _phoiCanh;
    internal void DatPhoiCanh(double v) { if (v > 0 && double.IsFinite(v)) Dat(ref _phoiCanh, v); }

    /// <summary>Z scale of the hexdump, in percent of the full range of the cell size.</summary>
    internal double ZoomZ { get => _zoomZ; set { if (value > 0 && double.IsFinite(value)) Dat(ref _zoomZ, value); } }
    /// <summary>Floor of the hexdump above the natural one, in cell values.</summary>
    internal double SanHex { get => _sanHex; set { if (double.IsFinite(value)) Dat(ref _sanHex, value); } }

    /// <summary>Z scale of a map, in percent of its natural extent.</summary>
    internal double ZoomZMap => _zoomZMap;
    internal double SanMap => _sanMap;
    internal void DatSanMap(double v) { if (double.IsFinite(v)) Dat(ref _sanMap, v); }

    /// <summary>Sets the map's Z scale; <paramref name="rieng"/> marks it as the map's own zoom, the one
    /// <see cref="GhiGocVaoMap"/> stores (a zoom set by a button only moves the view).</summary>
    internal void DatZoomZHop(double z, bool rieng)
    {
        if (!(z > 0) || !double.IsFinite(z)) return;
        _zRieng = rieng;
        Dat(ref _zoomZMap, z);
    }

    private double ZoomHienTai => CheDoMap ? _zoomZMap : _zoomZ;

    /// <summary>One notch of Z scale, ×1.25 up or down.</summary>
    internal void ZoomNac(int huong)
    {
        double z = Math.Clamp(ZoomHienTai * Math.Pow(1.25, huong), 1, 1e7);
        if (CheDoMap) DatZoomZHop(z, true); else ZoomZ = z;
    }

    internal bool DuongPhu { get => _luoi; set => Dat(ref _luoi, value); }
    internal bool ToMat { get => _toMat; set => Dat(ref _toMat, value); }
    internal bool HienNhanTruc { get => _nhanTruc; set => Dat(ref _nhanTruc, value); }
    internal bool HienNhanZ { get => _nhanZ; set => Dat(ref _nhanZ, value); }

    /// <summary>The corner text "Optimal Z" is shown; clicking it switches <see cref="ChoToiUu"/>.</summary>
    internal bool CoChuToiUu { get => _coChu; set { _coChu = value; Invalidate(); } }

    /// <summary>Z is kept fitted to the data shown (refitted whenever it changes).</summary>
    internal bool ChoToiUu => _choToiUu;
    internal void DatChoToiUu(bool on)
    {
        if (on) ToiUuThangMap();
        Dat(ref _choToiUu, on);
    }

    internal static string ChuXoay(int xoay) => "R:" + xoay + "°";
    internal string ChuXoayHienThi => ChuXoay(_lat ? GocLat : _xoay);
    internal string ChuZHienThi => "Z:" + HexDo2d.ChuPhanTram(ZoomHienTai) + "%";

    // ---- Z range

    /// <summary>
    /// The natural Z range of the shown data (floor, full extent): a map's from <see cref="DatMap"/>;
    /// for integer cells every value of the cell size, signed ones centred on 0 (8 bit signed:
    /// -128, 256); float cells use the data as Surface3D does.
    /// </summary>
    private (double San, double Dai) ThangGoc(double[,] z)
    {
        if (CheDoMap) return (_sanGoc, _tranGoc);
        if (_hex.SoThuc) return Surface3D.SanTranZ(z, false);
        double dai = Math.Pow(2, 8 * Elem);
        return (_hex.Signed ? -dai / 2 : 0, dai);
    }

    /// <summary>Value at the floor of the view.</summary>
    internal double SanZ => ThangGoc(Luoi()).San + (CheDoMap ? _sanMap : _sanHex);
    /// <summary>Values the view height spans.</summary>
    internal double DaiThang => ThangGoc(Luoi()).Dai * 100 / ZoomHienTai;
    internal double TranZ => DaiThang;

    /// <summary>
    /// The floor offset and the scale factor (1 = 100 %) that make the lowest finite value shown
    /// (with a map's reference) the floor and the highest the top; null without two distinct values.
    /// </summary>
    internal (double San, double Ti)? ThangToiUuHex()
    {
        var z = Luoi();
        var (lo, hi) = MinMax(z, LuoiGoc(z));
        if (!(hi > lo)) return null;
        var (san, dai) = ThangGoc(z);
        return (lo - san, dai / (hi - lo));
    }

    /// <summary>Fits Z to the data shown; false when there is nothing to fit.</summary>
    internal bool ToiUuThangMap()
    {
        if (ThangToiUuHex() is not var (san, ti)) return false;
        var truoc = (_sanMap, _zoomZMap, _sanHex, _zoomZ);
        if (CheDoMap) (_sanMap, _zoomZMap) = (san, 100 * ti);
        else (_sanHex, _zoomZ) = (san, 100 * ti);
        // Only a real change is reported, so refitting on every data change cannot echo.
        if (truoc != (_sanMap, _zoomZMap, _sanHex, _zoomZ)) DoiXem();
        return true;
    }

    /// <summary>The Z scale (percent) that brings the highest value to the top over the current floor.</summary>
    internal double? ZToiUuMap()
    {
        var z = Luoi();
        double hi = MinMax(z, LuoiGoc(z)).Hi, san = SanZ;
        return hi > san ? 100 * ThangGoc(z).Dai / (hi - san) : null;
    }

    private static (double Lo, double Hi) MinMax(double[,] a, double[,]? b)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var t in b == null ? new[] { a } : new[] { a, b })
            foreach (double v in t)
                if (double.IsFinite(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        return (lo, hi);
    }

    // ---- the grid

    /// <summary>
    /// Values of the cells shown: the map's table, or SoHangHex × (PerRow / Elem) hexdump cells, cell
    /// (i, j) at byte Dau + i·PerRow + j·Elem (the original's when the hex view shows originals);
    /// bytes outside the data are NaN.
    /// </summary>
    internal double[,] Luoi()
    {
        if (CheDoMap) return GiaTriMap ?? new double[0, 0];
        int nC = Math.Max(1, _hex.PerRow / Elem), e = Elem;
        var z = new double[_soHang, nC];
        bool goc = _hex.ShowOrig;
        long n = _hex.Data.Length;
        for (int i = 0; i < _soHang; i++)
            for (int j = 0; j < nC; j++)
            {
                long o = OffsetO(i, j);
                z[i, j] = o < 0 || o + e > n || goc && _hex.ThieuMocDangDoc(o, e) ? double.NaN : _hex.NumAt(o, goc);
            }
        return z;
    }

    /// <summary>The reference table of a map, the map's own value outside the reference range; null
    /// without one of the table's size.</summary>
    private double[,]? LuoiGoc(double[,] z)
    {
        var g = GiaTriMapGoc;
        if (!CheDoMap || g == null || g.GetLength(0) != z.GetLength(0) || g.GetLength(1) != z.GetLength(1)) return null;
        var gop = Surface3D.GopHaiLop(z, g, _map, MienMocMap);
        int r = z.GetLength(0), c = z.GetLength(1);
        var o = new double[r, c];
        for (int i = 0; i < r; i++)
            for (int j = 0; j < c; j++)
                o[i, j] = gop[r + i, j];
        return o;
    }

    private long OffsetO(int i, int j) => _dau + (long)i * PerRow + (long)j * Elem;

    /// <summary>The cell holding the hex view's cursor, null outside the cells shown.</summary>
    internal (int row, int col)? OConTroLat
    {
        get
        {
            long d = _hex.CursorOffset - _dau;
            if (d < 0) return null;
            var z = Luoi();
            long r = d / PerRow, c = d % PerRow / Elem;
            return r < z.GetLength(0) && c < z.GetLength(1) ? ((int)r, (int)c) : null;
        }
    }

    /// <summary>Scrolls the hexdump rows just enough to show the cursor.</summary>
    private void ThayConTro()
    {
        long c = _hex.CursorOffset, pr = PerRow;
        if (c < _dau) VaoTu(_dau - (_dau - c + pr - 1) / pr * pr);
        else if (c >= _dau + _soHang * pr) VaoTu(_dau + ((c - _dau) / pr - (_soHang - 1)) * pr);
    }

    // ---- measured points

    internal DiemDoMap? DiemDo => _map != null && s_diemDo.TryGetValue(_map, out var d) ? d : null;

    /// <summary>Measured values of the map from a CSV file (X;Y;value), shown as points over the surface.</summary>
    internal void DatDiemDo(string duongDan, bool hien, bool doiCot12, bool locGanNhat)
    {
        if (_map == null) return;
        s_diemDo.Remove(_map);
        s_diemDo.Add(_map, new DiemDoMap
        {
            Hien = hien, DuongDan = duongDan ?? "", DoiCot12 = doiCot12, LocGanNhat = locGanNhat,
            Diem = hien ? DiemDoCsv.DocTep(duongDan, doiCot12) : null,
        });
        Invalidate();
    }

    // ---- drawing

    /// <summary>There is something to print as vector graphics.</summary>
    internal bool InDuocNet => Luoi().Length > 0 && (CheDoMap || _hex.Data.Length > 0);

    internal void VeBanIn(Graphics g, RectangleF khung)
    {
        var trang = g.Save();
        try { g.SetClip(khung); Ve(g, khung, true); }
        finally { g.Restore(trang); }
    }

    protected override void OnPaint(PaintEventArgs e) => Ve(e.Graphics, ClientRectangle, false);

    /// <summary>Rotation, tilt and perspective of one drawing, fitted to a rectangle.</summary>
    internal sealed class May
    {
        private readonly double _cos, _sin, _cosN, _sinN, _d;
        private double _k = 1, _x0, _y0;

        internal May(double xoay, double nghieng, double phoiCanh)
        {
            double a = xoay * Math.PI / 180, n = nghieng * Math.PI / 180;
            (_cos, _sin, _cosN, _sinN) = (Math.Cos(a), Math.Sin(a), Math.Cos(n), Math.Sin(n));
            // The eye distance: 3 box widths at perspective 1, nearly parallel at 0.01.
            _d = 1 + 2 / Math.Max(0.01, phoiCanh);
        }

        /// <summary>Floor point (x, y in -0.5…0.5) at height z → screen point and depth (larger = farther).</summary>
        internal (PointF P, double Sau) Chieu(double x, double y, double z)
        {
            double xr = x * _cos - y * _sin, yr = x * _sin + y * _cos;
            double u = z * _cosN + yr * _sinN, w = yr * _cosN - z * _sinN, f = _d / (_d + w);
            return (new PointF((float)(_x0 + _k * xr * f), (float)(_y0 - _k * u * f)), w);
        }

        /// <summary>Scales and centres the box, with the axis labels around its floor, so it fills
        /// <paramref name="khung"/> less a margin.</summary>
        internal void Vua(RectangleF khung, float le)
        {
            _k = 1; _x0 = _y0 = 0;
            float x1 = float.MaxValue, x2 = float.MinValue, y1 = float.MaxValue, y2 = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var p = Chieu(((i & 1) - 0.5) * 1.24, ((i >> 1 & 1) - 0.5) * 1.24, (i >> 2) * CAO).P;
                x1 = Math.Min(x1, p.X); x2 = Math.Max(x2, p.X); y1 = Math.Min(y1, p.Y); y2 = Math.Max(y2, p.Y);
            }
            _k = Math.Max(1e-3, Math.Min((khung.Width - 2 * le) / Math.Max(1e-6, x2 - x1), (khung.Height - 2 * le) / Math.Max(1e-6, y2 - y1)));
            _x0 = khung.Left + khung.Width / 2 - _k * (x1 + x2) / 2;
            _y0 = khung.Top + khung.Height / 2 - _k * (y1 + y2) / 2;
        }
    }

    internal May TaoMay(RectangleF khung)
    {
        var may = new May(_lat ? GocLat : _xoay, _nghieng, _phoiCanh);
        may.Vua(khung, Ui.Dp(this, 28));
        return may;
    }

    /// <summary>Height in the box of value <paramref name="v"/>: the floor is 0, the top CAO; values
    /// beyond stay at the floor or top.</summary>
    private static double Cao(double v, double san, double dai) => CAO * Math.Clamp((v - san) / dai, 0, 1);

    /// <summary>Colour of a value at <paramref name="t"/> of the height: blue at the floor through green
    /// and yellow to red at the top.</summary>
    internal static Color MauGiaTri(double t)
    {
        double h = 4 * (1 - Math.Clamp(double.IsNaN(t) ? 0 : t, 0, 1)), f = h - Math.Floor(h);
        int q = (int)Math.Round(255 * (1 - f)), p = (int)Math.Round(255 * f);
        return (int)Math.Floor(h) switch
        {
            0 => Color.FromArgb(255, p, 0),
            1 => Color.FromArgb(q, 255, 0),
            2 => Color.FromArgb(0, 255, p),
            3 => Color.FromArgb(0, q, 255),
            _ => Color.FromArgb(0, 0, 255),
        };
    }

    private void Ve(Graphics g, RectangleF khung, bool inGiay)
    {
        if (!inGiay) g.Clear(CNen);
        var z = Luoi();
        int nR = z.GetLength(0), nC = z.GetLength(1);
        if (!inGiay) _diem = null;
        if (nR == 0 || nC == 0 || khung.Width < 4 || khung.Height < 4) { VeChuGoc(g, inGiay); return; }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var (san0, dai0) = ThangGoc(z);
        double san = san0 + (CheDoMap ? _sanMap : _sanHex), dai = dai0 * 100 / ZoomHienTai;
        var zg = LuoiGoc(z);
        var may = TaoMay(khung);
        double X(double j) => nC > 1 ? j / (nC - 1) - 0.5 : 0;
        double Y(double i) => nR > 1 ? i / (nR - 1) - 0.5 : 0;
        var p = new PointF[nR, nC];
        var w = new double[nR, nC];
        for (int i = 0; i < nR; i++)
            for (int j = 0; j < nC; j++)
                (p[i, j], w[i, j]) = double.IsNaN(z[i, j]) ? (new PointF(float.NaN, float.NaN), 0) : may.Chieu(X(j), Y(i), Cao(z[i, j], san, dai));
        Color cLuoi = inGiay ? Color.Gray : CLuoi, cChu = inGiay ? Color.Black : CChu, cNen = inGiay ? Color.White : CNen;
        using var butLuoi = new Pen(cLuoi);
        using var butChu = new SolidBrush(cChu);
        using var butNen = new SolidBrush(cNen);

        // The floor corner farthest away carries the vertical Z edge.
        var (gx, gy) = (0.5, 0.5);
        foreach (var (cx, cy) in new[] { (-0.5, -0.5), (0.5, -0.5), (-0.5, 0.5) })
            if (may.Chieu(cx, cy, 0).Sau > may.Chieu(gx, gy, 0).Sau) (gx, gy) = (cx, cy);
        if (_luoi)
        {
            int bc = Math.Max(1, (nC - 1) / 10), bh = Math.Max(1, (nR - 1) / 10);
            for (int j = 0; j < nC; j += bc) g.DrawLine(butLuoi, may.Chieu(X(j), -0.5, 0).P, may.Chieu(X(j), 0.5, 0).P);
            for (int i = 0; i < nR; i += bh) g.DrawLine(butLuoi, may.Chieu(-0.5, Y(i), 0).P, may.Chieu(0.5, Y(i), 0).P);
            g.DrawPolygon(butLuoi, new[] { may.Chieu(-0.5, -0.5, 0).P, may.Chieu(0.5, -0.5, 0).P, may.Chieu(0.5, 0.5, 0).P, may.Chieu(-0.5, 0.5, 0).P });
            g.DrawLine(butLuoi, may.Chieu(gx, gy, 0).P, may.Chieu(gx, gy, CAO).P);
        }

        // A one-row or one-column table is drawn as one slice.
        bool lat = _lat || nR == 1 || nC == 1;
        if (!lat) VeMat(g, z, zg, p, w, san, dai, may, X, Y, inGiay);
        else VeLat(g, z, zg, p, w, san, dai, may, X, Y, nC > 1 && (nR == 1 || GocLat % 180 == 0), cNen);

        if (_nhanZ)
            for (int k = 0; k <= 2; k++)
            {
                var q = may.Chieu(gx, gy, CAO * k / 2).P;
                VeNhan(g, SoChu(san + dai * k / 2), new PointF(q.X - Ui.Dp(this, 3), q.Y), true, butChu, butNen);
            }
        if (_nhanTruc) VeNhanTruc(g, may, nR, nC, X, Y, butChu, butNen);

        if (OConTroLat is var (r, c) && !float.IsNaN(p[r, c].X) && !inGiay)
        {
            float k = Ui.Dp(this, 4);
            using var b = new SolidBrush(CConTro);
            g.FillEllipse(b, p[r, c].X - k, p[r, c].Y - k, 2 * k, 2 * k);
            g.DrawEllipse(Pens.Black, p[r, c].X - k, p[r, c].Y - k, 2 * k, 2 * k);
        }
        VeDiemDo(g, may, nR, nC, san, dai);
        if (!inGiay) _diem = p;
        VeChuGoc(g, inGiay);
    }

    private void VeMat(Graphics g, double[,] z, double[,]? zg, PointF[,] p, double[,] w, double san, double dai,
        May may, Func<double, double> X, Func<double, double> Y, bool inGiay)
    {
        int nR = z.GetLength(0), nC = z.GetLength(1);
        // Painter's order: every quad (and reference quad) from the farthest to the nearest.
        var ds = new List<(double Sau, PointF[] P, Color Mau, bool Mat)>();
        for (int i = 0; i + 1 < nR; i++)
            for (int j = 0; j + 1 < nC; j++)
            {
                double v = (z[i, j] + z[i, j + 1] + z[i + 1, j + 1] + z[i + 1, j]) / 4;
                if (double.IsNaN(v)) continue;
                var mau = !CheDoMap && _hex.LaOChon(OffsetO(i, j)) ? CChon : MauGiaTri((v - san) / dai);
                ds.Add(((w[i, j] + w[i, j + 1] + w[i + 1, j + 1] + w[i + 1, j]) / 4,
                    new[] { p[i, j], p[i, j + 1], p[i + 1, j + 1], p[i + 1, j] }, mau, true));
                if (zg == null) continue;
                var q = new[] { (i, j), (i, j + 1), (i + 1, j + 1), (i + 1, j) }
                    .Select(o => may.Chieu(X(o.Item2), Y(o.Item1), Cao(zg[o.Item1, o.Item2], san, dai))).ToArray();
                if (q.All(o => !float.IsNaN(o.P.Y)))
                    ds.Add((q.Average(o => o.Sau), q.Select(o => o.P).ToArray(), inGiay ? Color.Gray : CMoc, false));
            }
        ds.Sort((a, b) => b.Sau.CompareTo(a.Sau));
        foreach (var (_, q, mau, mat) in ds)
        {
            bool day = mat && _toMat;
            if (day)
                using (var b = new SolidBrush(mau)) g.FillPolygon(b, q);
            // A filled quad gets a darker edge of its own colour.
            using var but = new Pen(day ? Color.FromArgb(mau.R * 3 / 5, mau.G * 3 / 5, mau.B * 3 / 5) : mau);
            g.DrawPolygon(but, q);
        }
    }

    /// <summary>Slices along rows (<paramref name="theoHang"/>) or columns, far to near, each one hiding
    /// what lies behind it down to the floor.</summary>
    private void VeLat(Graphics g, double[,] z, double[,]? zg, PointF[,] p, double[,] w, double san, double dai,
        May may, Func<double, double> X, Func<double, double> Y, bool theoHang, Color cNen)
    {
        int nR = z.GetLength(0), nC = z.GetLength(1), soLat = theoHang ? nR : nC, dai2 = theoHang ? nC : nR;
        (int, int) O(int s, int k) => theoHang ? (s, k) : (k, s);
        var thu = Enumerable.Range(0, soLat).OrderByDescending(s => may.Chieu(theoHang ? 0 : X(s), theoHang ? Y(s) : 0, 0).Sau);
        using var nen = new SolidBrush(cNen);
        using var butMoc = new Pen(CMoc);
        foreach (int s in thu)
        {
            var duong = new List<PointF>();
            for (int k = 0; k < dai2; k++)
            {
                var (i, j) = O(s, k);
                duong.Add(double.IsNaN(z[i, j]) ? may.Chieu(X(j), Y(i), 0).P : p[i, j]);
            }
            var (i0, j0) = O(s, 0);
            var (i1, j1) = O(s, dai2 - 1);
            g.FillPolygon(nen, duong.Concat(new[] { may.Chieu(X(j1), Y(i1), 0).P, may.Chieu(X(j0), Y(i0), 0).P }).ToArray());
            for (int k = 0; k + 1 < dai2; k++)
            {
                var (a, b) = (O(s, k), O(s, k + 1));
                if (zg != null && double.IsFinite(zg[a.Item1, a.Item2]) && double.IsFinite(zg[b.Item1, b.Item2]))
                    g.DrawLine(butMoc, may.Chieu(X(a.Item2), Y(a.Item1), Cao(zg[a.Item1, a.Item2], san, dai)).P,
                        may.Chieu(X(b.Item2), Y(b.Item1), Cao(zg[b.Item1, b.Item2], san, dai)).P);
                double v = (z[a.Item1, a.Item2] + z[b.Item1, b.Item2]) / 2;
                if (double.IsNaN(v)) continue;
                using var but = new Pen(!CheDoMap && _hex.LaOChon(OffsetO(a.Item1, a.Item2)) ? CChon : MauGiaTri((v - san) / dai), 1.5f);
                g.DrawLine(but, duong[k], duong[k + 1]);
            }
        }
    }

    /// <summary>Column and row labels along the two floor edges nearest the eye: a map's axis values
    /// (their index without an axis of the table's size), a hexdump's byte in the row and row address.</summary>
    private void VeNhanTruc(Graphics g, May may, int nR, int nC, Func<double, double> X, Func<double, double> Y, Brush chu, Brush nen)
    {
        double yGan = may.Chieu(0, -0.5, 0).Sau < may.Chieu(0, 0.5, 0).Sau ? -0.62 : 0.62;
        double xGan = may.Chieu(-0.5, 0, 0).Sau < may.Chieu(0.5, 0, 0).Sau ? -0.62 : 0.62;
        string Nhan(OlsAxis? t, int n, int k, Func<int, string> hex)
            => CheDoMap ? (t?.Values.Length == n ? SoChu(t.Values[k]) : k.ToString(CultureInfo.InvariantCulture)) : hex(k);
        for (int j = 0; j < nC; j += Math.Max(1, (nC + 11) / 12))
            VeNhan(g, Nhan(_map?.X, nC, j, k => "+" + (k * Elem).ToString("X")), may.Chieu(X(j), yGan, 0).P, false, chu, nen);
        for (int i = 0; i < nR; i += Math.Max(1, (nR + 11) / 12))
            VeNhan(g, Nhan(_map?.Y, nR, i, k => (_hex.DisplayBase + OffsetO(k, 0)).ToString("X")), may.Chieu(xGan, Y(i), 0).P, false, chu, nen);
    }

    /// <summary>A label on a patch of background, readable over the surface: centred on
    /// <paramref name="q"/>, or ending there (<paramref name="denQ"/>).</summary>
    private void VeNhan(Graphics g, string s, PointF q, bool denQ, Brush chu, Brush nen)
    {
        var c = g.MeasureString(s, Font);
        var o = new RectangleF(q.X - (denQ ? c.Width : c.Width / 2), q.Y - c.Height / 2, c.Width, c.Height);
        g.FillRectangle(nen, o);
        g.DrawString(s, Font, chu, o.Location);
    }

    /// <summary>Measured points over the map: placed by their X/Y on the map's axes, at their value's height.</summary>
    private void VeDiemDo(Graphics g, May may, int nR, int nC, double san, double dai)
    {
        if (DiemDo is not { Hien: true, Diem: { } ds } d || _map?.X is not { } tx || _map.Y is not { } ty) return;
        if (d.LocGanNhat) ds = DiemDoCsv.LocGanNhat(ds, tx.Values, ty.Values);
        float k = Ui.Dp(this, 3);
        using var b = new SolidBrush(CConTro);
        foreach (var dd in ds)
        {
            if (DiemDoCsv.ChiSoLe(tx.Values, dd.X) is not double cx || DiemDoCsv.ChiSoLe(ty.Values, dd.Y) is not double cy) continue;
            var q = may.Chieu(nC > 1 ? cx / (nC - 1) - 0.5 : 0, nR > 1 ? cy / (nR - 1) - 0.5 : 0, Cao(dd.GiaTri, san, dai)).P;
            g.FillEllipse(b, q.X - k, q.Y - k, 2 * k, 2 * k);
        }
    }

    private void VeChuGoc(Graphics g, bool inGiay)
    {
        _oChu = RectangleF.Empty;
        if (!_coChu || inGiay) return;
        const string s = "Optimal Z";
        var c = g.MeasureString(s, Font);
        _oChu = new RectangleF(Ui.Dp(this, 6), Ui.Dp(this, 4), c.Width, c.Height);
        using var b = new SolidBrush(_choToiUu ? CConTro : CChu);
        g.DrawString(s, Font, b, _oChu.Location);
        if (_choToiUu) using (var but = new Pen(CConTro)) g.DrawRectangle(but, _oChu.X - 2, _oChu.Y - 1, _oChu.Width + 3, _oChu.Height + 1);
    }

    private static string SoChu(double v) => v.ToString("G5", CultureInfo.InvariantCulture);

    // ---- mouse and keys

    /// <summary>The cell drawn nearest to <paramref name="p"/>, within 16 px.</summary>
    private (int r, int c)? OTai(Point p)
    {
        if (_diem is not { } d) return null;
        (int, int)? tot = null;
        double gan = Math.Pow(Ui.Dp(this, 16), 2);
        for (int i = 0; i < d.GetLength(0); i++)
            for (int j = 0; j < d.GetLength(1); j++)
            {
                double dx = d[i, j].X - p.X, dy = d[i, j].Y - p.Y;
                if (dx * dx + dy * dy < gan) { gan = dx * dx + dy * dy; tot = (i, j); }
            }
        return tot;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        if (_oChu.Contains(e.Location)) { DatChoToiUu(!_choToiUu); return; }
        (_nhan, _keo, _daRe, _xoayNhan, _nghiengNhan) = (e.Location, true, false, _xoay, _nghieng);
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_keo || e.Button != MouseButtons.Left) return;
        int dx = e.X - _nhan.X, dy = e.Y - _nhan.Y;
        _daRe |= Math.Abs(dx) > SystemInformation.DragSize.Width / 2 || Math.Abs(dy) > SystemInformation.DragSize.Height / 2;
        if (!_daRe) return;
        // Half a degree per pixel at 96 DPI.
        double doMoiPx = 48.0 / Ui.Dp(this, 96);
        Xoay = _xoayNhan - (int)Math.Round(dx * doMoiPx);
        Nghieng(_nghiengNhan + dy * doMoiPx);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right)
        {
            if (OTai(e.Location) is not var (r, c)) return;
            long off = OffsetO(r, c);
            bool chon = _hex.LaOChon(off);
            if (!chon) _hex.DatConTro(off, false, false);
            ChuotPhai?.Invoke(chon ? VungHex.DaChon : VungHex.DuLieu, e.Location);
            return;
        }
        if (!_keo || e.Button != MouseButtons.Left) return;
        _keo = false;
        Capture = false;
        // A click without a drag puts the cursor on the cell (Shift extends the selection).
        if (!_daRe && OTai(e.Location) is var (r2, c2))
            _hex.DatConTro(OffsetO(r2, c2), (ModifierKeys & Keys.Shift) != 0, false);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && !_oChu.Contains(e.Location)) DupChuot?.Invoke();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        int nac = HexView.NacLan(ref _duLan, e.Delta);
        if (nac == 0) return;
        if (CheDoMap || (ModifierKeys & Keys.Control) != 0) ZoomNac(nac);
        else VaoTu(_dau - (long)nac * PerRow * ((ModifierKeys & Keys.Shift) != 0 ? _soHang - 1 : 1));
    }

    protected override bool IsInputKey(Keys k)
        => (k & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.PageUp or Keys.PageDown
           || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        if (e.Control && e.Shift && e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            if (e.KeyCode is Keys.Left or Keys.Right) XoayNac(e.KeyCode == Keys.Left ? -1 : 1);
            else Nghieng(_nghieng + (e.KeyCode == Keys.Up ? 5 : -5));
            e.Handled = true;
            return;
        }
        if (!CheDoMap && e.KeyCode is Keys.PageUp or Keys.PageDown && !e.Control && !e.Alt)
        {
            long buoc = (long)(_soHang - 1) * PerRow * (e.KeyCode == Keys.PageUp ? -1 : 1);
            VaoTu(_dau + buoc);
            _hex.DatConTro(Math.Clamp(_hex.CursorOffset + buoc, 0, Math.Max(0, _hex.Data.Length - 1)), e.Shift, false);
            e.Handled = true;
            return;
        }
        _hex.XuLyPhim(e);
    }

    // ---- helpers

    private void Dat<T>(ref T o, T v)
    {
        if (EqualityComparer<T>.Default.Equals(o, v)) return;
        o = v;
        DoiXem();
    }

    private void DoiXem()
    {
        Invalidate();
        XemDoi?.Invoke();
    }

    private static int ChuanGoc(int d) => (d % 360 + 360) % 360;
    private static long Mod(long a, long b) { long m = a % b; return m < 0 ? m + b : m; }
    private static long FloorDiv(long a, long b) => (a >= 0 ? a : a - b + 1) / b;

    private static Color CNen => MiroviaTheme.Data(Color.Black);
    private static Color CLuoi => MiroviaTheme.Enabled ? MiroviaTheme.Graph2dGrid : Color.FromArgb(96, 96, 96);
    private static Color CChu => MiroviaTheme.Enabled ? MiroviaTheme.Graph2dText : Color.FromArgb(96, 187, 96);
    private static Color CMoc => MiroviaTheme.Enabled ? MiroviaTheme.Graph2dFaded : Color.FromArgb(128, 128, 128);
    private static Color CChon => MiroviaTheme.Enabled ? MiroviaTheme.Graph2dSelection : Color.FromArgb(51, 102, 204);
    private static Color CConTro => MiroviaTheme.Data(Color.White);
}
