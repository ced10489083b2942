using System.Globalization;
using System.Text;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

// Cell text, painting, printing and clipboard forms of the hexdump.
internal sealed partial class HexView
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const TextFormatFlags Chu1Dong = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    /// <summary>
    /// -1 until RongO computes the width; RongO reuses it while it is positive.
    /// </summary>
    private int _rongO = -1;

    // ======================================================================== cell text
    /// <summary>Decimals of integer cells with factor/offset: from the map, the precision, else
    /// as many as the factor and offset need (at most 6).</summary>
    private int SoLeNguyen => _soLe >= 0 ? Math.Min(15, _soLe) : _precision >= 0 ? Math.Min(15, _precision)
        : Math.Max(SoLeCan(_factor), SoLeCan(_doDoi));

    /// <summary>
    /// Smallest count of decimals, 0 to 6, that shows x exactly; the tolerance grows with p.
    /// Example: 0.25 gives 2, and 1/3 stops at 6.
    /// </summary>
    private static int SoLeCan(double x)
    {
        int le = 0;
        for (double p = 1; le < 6 && Math.Abs(x * p - Math.Round(x * p)) > 1e-9 * p; p *= 10) le++;
        return le;
    }

    private bool KhongTyLe => _factor == 1 && _doDoi == 0 && SoLeNguyen == 0;

    /// <summary>Characters of a cell: the widest text the current format can give.</summary>
    private int RongO()
    {
        if (_rongO > 0) return _rongO;
        int e8 = _elem * 8, w;
        bool hieu = _kieuHien == KieuHienO.Chenh;
        if (_binary) w = e8;
        else if (_hexBase) w = 2 * _elem + (hieu || _signed && !SoThuc ? 1 : 0);
        else if (SoThuc) { int le = LeSoThucHien; w = 1 + (_leading >= 0 ? _leading : 6) + (le > 0 ? le + 1 : 0); }
        else
        {
            double lo = _signed ? -Math.Pow(2, e8 - 1) : 0, hi = _signed ? Math.Pow(2, e8 - 1) - 1 : Math.Pow(2, e8) - 1;
            double a = lo * _factor + _doDoi, b = hi * _factor + _doDoi;
            int le = SoLeNguyen;
            // Integer digits of the larger magnitude; the 1e-12 keeps exact powers of ten from
            // rounding down, so 1000 gives 4. Magnitudes below 10 take 1 digit, which also keeps
            // Log10 away from 0. Example: unsigned 1-byte with factor 1 and offset 0 spans 0 to
            // 255, so 3 digits.
            int truoc = _leading >= 0 ? _leading : Math.Max(Math.Abs(a), Math.Abs(b)) < 10 ? 1 : (int)Math.Floor(Math.Log10(Math.Max(Math.Abs(a), Math.Abs(b))) + 1e-12) + 1;
            // One more character for a sign when the range reaches below zero or differences are
            // shown; a plain signed 2-byte cell gives 1 + 5 = 6.
            w = (Math.Min(a, b) < 0 || hieu ? 1 : 0) + truoc + (le > 0 ? le + 1 : 0);
        }
        // Room for the widest percentages: "-100.0%" has 7 characters.
        if (_kieuHien == KieuHienO.PhanTram) w = Math.Max(w, 7);
        return _rongO = Math.Max(1, w);
    }

    /// <summary>The text of cell o as shown: the data (or the reference with
    /// <see cref="ShowOrig"/>) in the cell format, or its difference / percent against the
    /// reference; "" where the shown bytes end.</summary>
    private string ChuO(long o)
    {
        var b = _showOrig ? MocHien : _data;
        // A cell is shown only when all of its _elem bytes lie inside the buffer.
        if (b == null || o < 0 || o + _elem > b.LongLength || _showOrig && !_gocGoc && NgoaiMienMocLech(o, _elem)) return "";
        int p = (int)o, e8 = _elem * 8;
        string Hex(ulong u) => u.ToString("X" + 2 * _elem, Inv);
        // With 64 bits there is no mask, because C# takes a long's shift count mod 64 and 1L << 64
        // would be 1.
        string Bin(long u) => Convert.ToString(e8 >= 64 ? u : u & ((1L << e8) - 1), 2).PadLeft(e8, '0');
        if (!_showOrig && _kieuHien != KieuHienO.GiaTri && DocSoSanh(o, out var mb, out long mp))
        {
            double v = Raw.Num(b, p, _elem, _be, _signed, SoThuc), g = Raw.Num(mb, (int)mp, _elem, _be, _signed, SoThuc);
            if (_kieuHien == KieuHienO.PhanTram)
            {
                // Percent is taken on scaled values, so the offset changes it; the differences
                // below use raw values, where the offset cancels and only the factor applies.
                double pt = PhanTramO(v * _factor + _doDoi, g * _factor + _doDoi);
                return double.IsNaN(pt) ? "" : pt.ToString("F1", Inv) + "%";
            }
            double d = v - g;
            if (SoThuc) return InSoThuc(d * _factor, LeSoThucHien);
            if (_binary) return Bin((long)d);
            if (_hexBase) return (d < 0 ? "-" : "+") + Hex((ulong)Math.Abs((long)d));
            return KhongTyLe ? ((long)d).ToString(Inv) : (d * _factor).ToString("F" + SoLeNguyen, Inv);
        }
        if (_binary) return Bin(Raw.Get(b, p, _elem, _be, false));
        // Unsigned and float cells show their raw bits in hex; signed integers go on to get a
        // minus sign.
        if (_hexBase && (SoThuc || !_signed)) return Hex((ulong)Raw.Get(b, p, _elem, _be, false));
        if (SoThuc) return InSoThuc(Raw.Num(b, p, _elem, _be, false, true) * _factor + _doDoi, LeSoThucHien);
        long n = Raw.Get(b, p, _elem, _be, _signed);
        if (_hexBase) return n < 0 ? "-" + Hex((ulong)-n) : Hex((ulong)n);
        // An 8-byte unsigned cell with the top bit set reads as a negative long and is
        // reinterpreted as ulong.
        bool lon = _elem == 8 && !_signed && n < 0;
        if (KhongTyLe) return lon ? ((ulong)n).ToString(Inv) : n.ToString(Inv);
        return ((lon ? (double)(ulong)n : n) * _factor + _doDoi).ToString("F" + SoLeNguyen, Inv);
    }

    private string DiaChi(long dau)
    {
        long a = _nen + dau;
        // Digits are sized from the end address, so every row's address has the same width.
        string f = "X" + SoChuSoDiaChi(_nen + _data.LongLength);
        return a >= 0 ? a.ToString(f, Inv) : "-" + (-a).ToString(f, Inv);
    }

    private string ChuAscii(long dau)
    {
        var b = _showOrig ? MocHien : _data;
        var sb = new StringBuilder(_perRow);
        for (long i = dau; i < dau + _perRow; i++)
            sb.Append(b == null || i < 0 || i >= b.LongLength ? ' ' : b[i] is >= 32 and < 127 ? (char)b[i] : '.');
        return sb.ToString();
    }

    // ======================================================================== geometry
    private int NhomO => Math.Max(1, 8 / _elem);
    private int RongPx => (int)Math.Ceiling(RongO() * _cw);
    private float XO0 => Le + (SoChuSoDiaChi(_nen + _data.LongLength) + 2) * _cw;
    /// <summary>Left edge of cell column c; a one-character gap after every 8 bytes.</summary>
    private float XO(int c) => XO0 + c * (RongO() + 1) * _cw + c / NhomO * _cw;
    private float XBar => XO(SoOMoiHang) + _cw;
    private int RongBar => Math.Max(2, (int)(_cw * 0.8f));
    private bool CoBar => _benPhai is BenPhai.Bar or BenPhai.CaHai;
    private bool CoAscii => _benPhai is BenPhai.Ascii or BenPhai.CaHai;
    private float XAscii => XBar + (CoBar ? SoOMoiHang * RongBar + _cw : 0);
    private float XVachCot => XO(SoOMoiHang) - _cw / 2;

    private bool GanVachCot(Point p) => p.Y >= Le && p.Y < Le + VisibleRows * _lh && Math.Abs(p.X - XVachCot) <= Ui.Dp(this, 3);

    /// <summary>How many cells lie left of x (their middle before it).</summary>
    private int SoOTruocX(int x)
    {
        int n = 0;
        while (XO(n) + RongPx / 2f < x && n < 65536) n++;
        return n;
    }

    /// <summary>What is at a client point: the area and the cell offset (-1 when no cell).</summary>
    private (VungHex Vung, long Off) ChamTai(Point p, bool kep = false)
    {
        int n = SoOMoiHang;
        // While dragging, x is clamped into the cell area, so points outside still hit the nearest
        // column.
        if (kep) p.X = (int)Math.Max(XO0, Math.Min(p.X, XO(n) - _cw));
        if (p.Y < Le) return (VungHex.Ngoai, -1);
        long dau = DauHang(_top + (p.Y - Le) / _lh);
        long o = -1;
        VungHex vung = VungHex.DuLieu;
        if (p.X >= XO0 && p.X < XO(n) - _cw)
        {
            int c = 0;
            while (c + 1 < n && XO(c + 1) <= p.X) c++;
            o = dau + (long)c * _elem;
        }
        else if (CoBar && p.X >= XBar && p.X < XBar + n * RongBar)
        { o = dau + (long)((p.X - XBar) / RongBar) * _elem; vung = VungHex.BenPhai; }
        else if (CoAscii && p.X >= XAscii && p.X < XAscii + _perRow * _cw)
        { o = DauO(dau + (long)((p.X - XAscii) / _cw)); vung = VungHex.BenPhai; }
        // Past the data, points right of the cells still report the right window.
        if (o < 0 || o >= _data.LongLength) return (CoAscii || CoBar) && p.X >= XBar ? (VungHex.BenPhai, -1) : (VungHex.Ngoai, -1);
        if (kep) o = KepConTro(o);
        return (vung, o);
    }

    // ======================================================================== colours
    private static bool Theme => MiroviaTheme.Enabled;
    private static Color CNen => Theme ? MiroviaTheme.HexCanvas : Color.Black;
    private static Color CChu => Theme ? MiroviaTheme.HexInk : Color.FromArgb(0, 230, 0);
    private static Color CDiaChi => Theme ? MiroviaTheme.Muted : Color.FromArgb(150, 150, 150);
    private static Color CLuoi => Theme ? MiroviaTheme.Line : Color.FromArgb(64, 64, 64);
    private static Color CConTro => Theme ? MiroviaTheme.Accent : Color.White;
    private static Color CChon => MiroviaTheme.Data(Color.FromArgb(0x33, 0x66, 0xCC));
    private static Color CChuChon => MiroviaTheme.Data(Color.White);
    private static Color CTang => MiroviaTheme.Data(Color.FromArgb(0xFF, 0x80, 0x80));
    private static Color CGiam => MiroviaTheme.Data(Color.FromArgb(0x80, 0x80, 0xE0));
    private static Color CMap => MiroviaTheme.Data(Color.FromArgb(0x3C, 0x3C, 0x8C));
    private static Color CMapNhat => MiroviaTheme.Data(Color.FromArgb(0x1E, 0x1E, 0x46));
    private static Color CKhungMap => MiroviaTheme.Data(Color.FromArgb(0xFF, 0, 0));
    private static Color CGhiChu => MiroviaTheme.Data(Color.FromArgb(0xFF, 0xFF, 0));

    /// <summary>Blue (low) over green to red (high).</summary>
    private static Color MauNhiet(double t)
    {
        // t = 1 gives red (255,0,0), 0.5 green and 0 blue; Min(3) keeps t = 0 (h = 4) in the last
        // band.
        double h = (1 - t) * 4;
        int i = Math.Min(3, (int)h);
        int f = (int)Math.Round((h - i) * 255);
        return i switch
        {
            0 => Color.FromArgb(255, f, 0),
            1 => Color.FromArgb(255 - f, 255, 0),
            2 => Color.FromArgb(0, 255, f),
            _ => Color.FromArgb(0, 255 - f, 255),
        };
    }

    private Color Mo(Color c)
    {
        if (_dim >= 1) return c;
        var n = CNen;
        // _dim 1 keeps the colour and 0 gives the background; at 0.5, red 200 over black becomes
        // 100.
        int Tron(int a, int b) => (int)Math.Round(b + (a - b) * _dim);
        return Color.FromArgb(Tron(c.R, n.R), Tron(c.G, n.G), Tron(c.B, n.B));
    }

    /// <summary>Background of a cell from notes and map regions; null = none.</summary>
    private Color? MauVung(long o)
    {
        // A background note wins over map regions, and the first overlapping note decides.
        if (_ghiChu != null)
            foreach (var gc in _ghiChu)
                if (!gc.LaMarker && gc.CoNen && gc.Dau < o + _elem && o <= gc.Cuoi) return MiroviaTheme.Data(MauColorRef(gc.MauNen));
        int loai = LoaiVung(o);
        return loai < 0 ? null : loai == 0 ? CMap : CMapNhat;
    }

    /// <summary>The range bars and height colours are scaled to: the visible values (Dynamic),
    /// else the fixed range, else the cell type's range.</summary>
    private (double lo, double hi) DaiGiaTri()
    {
        if (_dynamic)
        {
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (long o in CacODangThay()) { double x = GiaTriO(o); if (x < lo) lo = x; if (x > hi) hi = x; }
            // With no spread among the visible values (all equal, or none), this falls through to
            // the type's range and skips the fixed range.
            if (hi > lo) return (lo, hi);
        }
        else if (_vungBar is { } v && v.Max > v.Min) return (v.Min, v.Max);
        if (SoThuc) return (0, 1);
        int e8 = _elem * 8;
        double a = (_signed ? -Math.Pow(2, e8 - 1) : 0) * _factor + _doDoi, b = (_signed ? Math.Pow(2, e8 - 1) - 1 : Math.Pow(2, e8) - 1) * _factor + _doDoi;
        // Min and Max are needed because a negative factor turns the range around.
        return (Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>
    /// NaN values sit at the bottom; all others are clamped to 0 to 1.
    /// </summary>
    private static double TiLe(double v, double lo, double hi) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, (v - lo) / (hi - lo)));

    // ======================================================================== painting
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(CNen);
        var b = _showOrig ? MocHien : _data;
        if (b == null || b.Length == 0) return;
        // One row more than VisibleRows, so a partly shown last row is painted too.
        int n = SoOMoiHang, hien = VisibleRows + 1, w = RongPx, bw = RongBar;
        var (lo, hi) = CoBar || _heat ? DaiGiaTri() : (0, 1);
        var buts = new Dictionary<Color, SolidBrush>();
        // Brushes are cached per colour for this paint only and disposed in finally.
        SolidBrush But(Color c) => buts.TryGetValue(c, out var x) ? x : buts[c] = new SolidBrush(c);
        try
        {
            for (int i = 0; i < hien; i++)
            {
                long dau = DauHang(_top + i);
                if (dau >= b.LongLength) break;
                // Rows that end before offset 0 are skipped, while later rows are still painted.
                if (dau + _perRow <= 0) continue;
                int y = Le + i * _lh;
                TextRenderer.DrawText(g, DiaChi(dau), Font, new Point(Le, y), CDiaChi, Chu1Dong);
                for (int c = 0; c < n; c++)
                {
                    long o = dau + (long)c * _elem;
                    if (o < 0 || o + _elem > b.LongLength) continue;
                    var (nen, chu) = MauO(o, lo, hi);
                    int x = (int)XO(c);
                    if (nen is { } mn) g.FillRectangle(But(mn), x - 1, y, w + 2, _lh);
                    TextRenderer.DrawText(g, ChuO(o), Font, new Rectangle(x, y, w, _lh), chu, Chu1Dong | TextFormatFlags.Right);
                    if (CoBar)
                    {
                        // Example: _lh 17 and a value at half range give a bar Round(0.5 × 14) = 7
                        // pixels high.
                        int h = (int)Math.Round(TiLe(GiaTriO(o), lo, hi) * (_lh - 3));
                        if (h > 0) g.FillRectangle(But(nen == null ? chu : Mo(CChu)), XBar + c * bw, y + _lh - 1 - h, bw - 1, h);
                    }
                    if (o == _cursor) using (var p = new Pen(CConTro, Focused ? 2 : 1)) g.DrawRectangle(p, x - 2, y, w + 3, _lh - 1);
                    if (_conTroPhu >= 0 && DauO(_conTroPhu) == o)
                        using (var p = new Pen(CConTro) { DashPattern = new[] { 2f, 2f } }) g.DrawRectangle(p, x - 2, y, w + 3, _lh - 1);
                }
                if (CoAscii) VeAscii(g, b, dau, y, lo, hi, But);
            }
            VeKhungVaVach(g, hien);
        }
        finally { foreach (var x in buts.Values) x.Dispose(); }
    }

    /// <summary>Background (null = none) and text colour of cell o.</summary>
    private (Color? Nen, Color Chu) MauO(long o, double lo, double hi)
    {
        // Selection colours override change, heat and region colours.
        if (LaOChon(o)) return (CChon, CChuChon);
        int doi = _showOrig ? 0 : MauDoi(o);
        // Unchanged cells are dimmed while a comparison or reference is present.
        Color chu = doi > 0 ? CTang : doi < 0 ? CGiam : _peer != null || MocHien != null ? Mo(CChu) : CChu;
        if (_heat && GiaTriO(o) is var v && !double.IsNaN(v))
        {
            var nen = MauNhiet(TiLe(v, lo, hi));
            // A changed cell keeps its change colour over the heat background.
            return (nen, doi == 0 ? MiroviaTheme.HeatInk(nen) : chu);
        }
        return (MauVung(o), chu);
    }

    private void VeAscii(Graphics g, byte[] b, long dau, int y, double lo, double hi, Func<Color, SolidBrush> but)
    {
        string s = ChuAscii(dau);
        float x0 = XAscii;
        for (int j = 0; j < s.Length; j++)
        {
            long o = dau + j;
            if (o < 0 || o >= b.LongLength) continue;
            // Each ASCII byte takes the colours of the cell holding it; tail bytes too short for a
            // whole cell get plain ink and no background.
            var (nen, chu) = o + _elem <= b.LongLength ? MauO(DauO(o), lo, hi) : (null, CChu);
            int x = (int)(x0 + j * _cw);
            if (nen is { } mn) g.FillRectangle(but(mn), x, y, (int)Math.Ceiling(_cw), _lh);
            TextRenderer.DrawText(g, s[j].ToString(), Font, new Point(x, y), chu, Chu1Dong);
        }
    }

    /// <summary>Frames of notes, markers and the current map; the line between 8-byte groups and
    /// before the right window.</summary>
    private void VeKhungVaVach(Graphics g, int hien)
    {
        using (var vach = new Pen(CLuoi))
        {
            int y2 = Le + hien * _lh;
            for (int c = NhomO; c < SoOMoiHang; c += NhomO) g.DrawLine(vach, XO(c) - _cw, Le, XO(c) - _cw, y2);
            if (_benPhai != BenPhai.Khong) g.DrawLine(vach, XVachCot, Le, XVachCot, y2);
        }
        long dau = DauHang(_top), cuoi = DauHang(_top + hien) - 1;
        if (_ghiChu != null)
            foreach (var gc in _ghiChu.Where(x => x.Cuoi >= dau && x.Dau <= cuoi))
            {
                // Only non-marker notes with CoDau 1 use their own frame colour; all others are
                // yellow.
                using var p = new Pen(gc.CoDau == 1 && !gc.LaMarker ? MiroviaTheme.Data(MauColorRef(gc.MauKhung)) : CGhiChu);
                if (gc.LaMarker) p.DashPattern = new[] { 3f, 3f };
                // Max keeps at least the start byte framed when Cuoi lies before Dau.
                VeKhung(g, p, gc.Dau, Math.Max(gc.Dau, gc.Cuoi), hien);
            }
        if (_danhDauMap && _mapHienTai is { ByteLen: > 0 } m)
            using (var p = new Pen(CKhungMap, 2)) VeKhung(g, p, m.Addr, (long)m.Addr + m.ByteLen - 1, hien);
    }

    /// <summary>Outline of the cells holding bytes tu … den on the visible rows.</summary>
    private void VeKhung(Graphics g, Pen but, long tu, long den, int hien)
    {
        float Trai(int c) => XO(c) - 2;
        float Phai(int c) => XO(c) + RongPx + 1;
        // Starts from the row above the top one, so a region continuing from above gets no top
        // edge.
        var truoc = NhipDoan(tu, den, _top - 1);
        for (int i = 0; i < hien; i++)
        {
            var o = NhipDoan(tu, den, _top + i);
            var sau = NhipDoan(tu, den, _top + i + 1);
            int y = Le + i * _lh, y2 = y + _lh - 1;
            // Sides are drawn on every row the region touches, but top and bottom edges only where
            // PhanNgoai yields columns against the row above or below, so a region over several
            // rows forms one outline.
            if (o.Tu >= 0)
            {
                g.DrawLine(but, Trai(o.Tu), y, Trai(o.Tu), y2);
                g.DrawLine(but, Phai(o.Den), y, Phai(o.Den), y2);
                foreach (var (a, b) in PhanNgoai(o, truoc)) g.DrawLine(but, Trai(a), y, Phai(b), y);
                foreach (var (a, b) in PhanNgoai(o, sau)) g.DrawLine(but, Trai(a), y2, Phai(b), y2);
            }
            truoc = o;
        }
    }

    /// <summary>Columns of row r holding bytes tu … den; (-1, -1) when none.</summary>
    private (int Tu, int Den) NhipDoan(long tu, long den, long r)
    {
        long a = DauHang(r), b = a + _perRow - 1;
        return den < a || tu > b ? (-1, -1) : (CotCuaByte(Math.Max(tu, a)), CotCuaByte(Math.Min(den, b)));
    }

    // ======================================================================== printing
    /// <summary>Row r for printing: address, cell texts (equal width), change direction per
    /// cell, ASCII text (when the right window shows it).</summary>
    internal Func<long, (string Dao, string[] O, int[] VungO, string Dau)> HangIn => r =>
    {
        long dau = DauHang(r);
        int n = SoOMoiHang, w = RongO();
        var o = new string[n];
        var vung = new int[n];
        for (int c = 0; c < n; c++)
        {
            long x = dau + (long)c * _elem;
            // Padding to RongO keeps printed columns aligned.
            o[c] = ChuO(x).PadLeft(w);
            vung[c] = _showOrig ? 0 : MauDoi(x);
        }
        return (DiaChi(dau), o, vung, CoAscii ? ChuAscii(dau) : "");
    };

    /// <summary>Cells of row r printed pale (scan-found map regions).</summary>
    internal Func<long, bool[]>? NhatHangIn => r => Enumerable.Range(0, SoOMoiHang).Select(c => LaVungNhat(DauHang(r) + (long)c * _elem)).ToArray();
    /// <summary>A line after every this many cells (8 bytes); 0 = none.</summary>
    internal int OMoiVachIn => SoOMoiHang > NhomO ? NhomO : 0;
    internal long SoHangIn => RowCount;

    /// <summary>The frame of the marked current map: its columns per row, the row and column of
    /// its label, the label.</summary>
    internal (Func<long, (int Tu, int Den)> Nhip, long Hang, int Cot, string So)? KhungMapIn()
    {
        if (!_danhDauMap || _mapHienTai is not { ByteLen: > 0 } m) return null;
        long tu = m.Addr, den = tu + m.ByteLen - 1;
        return (r => NhipDoan(tu, den, r), HangCuaOffset(tu), CotCuaByte(tu), m.Name.Trim());
    }

    // ======================================================================== clipboard and block file
    /// <summary>The selected cells, or the cursor cell without a selection.</summary>
    private List<long> OChep() => _chon.Count > 0 ? CacOChon().ToList() : _data.Length > 0 ? new List<long> { _cursor } : new List<long>();

    private List<long> OTrongDoan(long tu, long den)
    {
        var kq = new List<long>();
        // Starts at the cell holding tu (never before ODau) and stops where a whole cell no longer
        // fits.
        for (long o = Math.Max(ODau, DauO(tu)); o <= den && o + _elem <= _data.LongLength; o += _elem) kq.Add(o);
        return kq;
    }

    /// <summary>The selection as text: one line per row, the cells as shown.</summary>
    internal string ChuVungChon() => ChuCacO(OChep());
    internal string ChuVungByte(long tu, long den) => ChuCacO(OTrongDoan(tu, den));
    private string ChuCacO(List<long> cs)
        => string.Join("\r\n", cs.GroupBy(HangCuaOffset).Select(h => string.Join(" ", h.Select(o => ChuO(o).Trim()))));

    /// <summary>The selection in the program's own clipboard form (null for float cells): a line
    /// "G|C|P" (values, differences, percent) + "L" (one value per line, consecutive cells) or
    /// "R" (lines "row column value" relative to the first row and column), then the values.</summary>
    internal string? GoiChep() => GoiCacO(OChep());
    internal string? GoiVungByte(long tu, long den) => GoiCacO(OTrongDoan(tu, den));

    private string? GoiCacO(List<long> cs)
    {
        if (cs.Count == 0 || SoThuc) return null;
        char loai = _showOrig || !HasOriginal && _peer == null ? 'G' : _kieuHien == KieuHienO.Chenh ? 'C' : _kieuHien == KieuHienO.PhanTram ? 'P' : 'G';
        // L only when every cell follows the previous one by exactly _elem bytes; otherwise each
        // line carries its row and column.
        bool lien = cs.Zip(cs.Skip(1), (a, b) => b - a).All(d => d == _elem);
        long h0 = cs.Min(HangCuaOffset);
        int c0 = cs.Min(CotCuaByte);
        var sb = new StringBuilder().Append(loai).Append(lien ? 'L' : 'R').Append('\n');
        foreach (long o in cs)
        {
            long v = Raw.Get(_data, (int)o, _elem, _be, _signed);
            if (loai != 'G' && DocSoSanh(o, out var b, out long p))
            {
                long g = Raw.Get(b, (int)p, _elem, _be, _signed);
                // Raw values, without factor or offset. Percent truncates toward zero, so 100
                // against 120 gives -16; a zero reference gives 0, as do cells DocSoSanh finds
                // nothing for.
                v = loai == 'C' ? v - g : g == 0 ? 0 : (long)Math.Truncate((v - g) * 100.0 / g);
            }
            else if (loai != 'G') v = 0;
            if (!lien) sb.Append((HangCuaOffset(o) - h0).ToString(Inv)).Append(' ').Append((CotCuaByte(o) - c0).ToString(Inv)).Append(' ');
            sb.Append(v.ToString(Inv)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The selection in the common binary clipboard block; null when the cell type has no code.</summary>
    internal byte[]? GoiChuan()
    {
        var cs = OChep();
        // Cell sizes other than 1, 2 and 4 bytes, and floats other than 4 bytes, get 0 and yield
        // no block.
        uint toChuc = SoThuc ? (_elem == 4 ? (_be ? 6u : 7u) : 0u) : _elem switch { 1 => 1u, 2 => _be ? 2u : 3u, 4 => _be ? 4u : 5u, _ => 0u };
        if (cs.Count == 0 || toChuc == 0) return null;
        long h0 = cs.Min(HangCuaOffset);
        int c0 = cs.Min(CotCuaByte);
        var o = cs.Select(x =>
        {
            var tho = new byte[_elem];
            Array.Copy(_data, x, tho, 0, _elem);
            return (cot: CotCuaByte(x) - c0, hang: (int)(HangCuaOffset(x) - h0), byte0: tho, giaTri: NumAt(x, false) * _factor + _doDoi, tho: (long)_nen + x);
        }).ToList();
        // The block spans the largest relative column and row plus one.
        return KhoiOChuan.Ghi(o.Max(x => x.cot) + 1, o.Max(x => x.hang) + 1, _elem, toChuc, o);
    }

    /// <summary>The selected bytes as a block file: the range count, then per range its start
    /// address, its length and its bytes (32-bit little-endian numbers).</summary>
    internal byte[]? TaoBlk(out string loi)
    {
        var doan = CacDoanChonByte();
        if (doan.Count == 0) { loi = "nothing is selected in the hexdump."; return null; }
        loi = "";
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // BinaryWriter writes little-endian. Ranges are inclusive, so a range 0x10 to 0x1F writes
        // length 16.
        w.Write(doan.Count);
        foreach (var (a, b) in doan)
        {
            w.Write((uint)(_nen + a));
            w.Write((int)(b - a + 1));
            w.Write(_data, (int)a, (int)(b - a + 1));
        }
        w.Flush();
        return ms.ToArray();
    }
}
