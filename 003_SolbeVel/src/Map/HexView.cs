using System.Globalization;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>The window at the right of the hexdump rows. The numbers are the codes the project
/// record stores (0 off, 1 ASCII, 2 bars, 3 both).</summary>
internal enum BenPhai
{
    Khong = 0,
    /// <summary>Same as <see cref="Khong"/>.</summary>
    None = Khong,
    Ascii = 1,
    Bar = 2,
    CaHai = 3,
}

/// <summary>Where a right click landed: outside the data, on a cell, on a selected cell, or in
/// the right window.</summary>
internal enum VungHex { Ngoai, DuLieu, DaChon, BenPhai }

/// <summary>
/// The hexdump of an image: rows of <see cref="PerRow"/> bytes starting at the row origin
/// (<see cref="RowBias"/>), cells of <see cref="Elem"/> bytes shown as hex, decimal, binary or
/// float, with factor/offset, a right window (bars, ASCII), a cursor and a byte selection, the
/// colours of differences against a reference image, map regions and notes. Editing is the
/// owner's: keys raise events (<see cref="SuaTaiCho"/>, <see cref="Bump"/>, ...) and the owner
/// writes the bytes through its undo and lock checks, then repaints.
/// </summary>
internal sealed partial class HexView : Control
{
    // ---- data: the image shown, the reference (Original or chosen version, aligned to the
    // image, valid inside _mienMoc) and the peer file of a compare (at offset _lechPeer).
    private byte[] _data = Array.Empty<byte>();
    private byte[]? _moc, _peer;
    private (long Tu, long Den)? _mienMoc;
    private long _lechPeer;
    private uint _nen;

    // ---- view settings
    private int _elem = 1, _perRow = 16, _precision = -1, _leading = -1, _soLe = -1, _dungSai;
    private bool _be, _signed, _soThuc, _hexBase = true, _binary, _showOrig, _gocGoc, _heat, _dynamic = true, _danhDauMap;
    private double _factor = 1, _doDoi, _dim = 1;
    private (double Min, double Max)? _vungBar;
    private BenPhai _benPhai = BenPhai.Bar;
    private KieuHienO _kieuHien = KieuHienO.GiaTri;
    private KieuSoSanh _kieuMoc;
    private float _coChu = 11f;
    private Font? _fontRieng;

    // ---- rows and scrolling
    private long _bias, _top, _minRows;
    private readonly VScrollBar _vs = new() { Dock = DockStyle.Right };
    private bool _datThanh;

    // ---- maps, regions and notes
    private List<(OlsMap M, int Muc)> _mapVe = new();
    private long[] _vDau = Array.Empty<long>(), _vCuoi = Array.Empty<long>(), _vMax = Array.Empty<long>();
    private int[] _vLoai = Array.Empty<int>();

    internal HexView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        _vs.ValueChanged += (_, _) => { if (!_datThanh) TopRow = _vs.Value; };
        Controls.Add(_vs);
        DatCoChu(_coChu);
    }

    // ======================================================================== events
    /// <summary>The cursor or the selection changed.</summary>
    internal event Action? CursorMoved;
    /// <summary>The user moved the cursor (mouse or keys), not the program.</summary>
    internal event Action? NguoiDoiConTro;
    /// <summary>The top row changed.</summary>
    internal event Action? Scrolled;
    /// <summary>The row origin was set through <see cref="Goc"/>.</summary>
    internal event Action? GocDoi;
    /// <summary>The user dragged the line after the last column to a new column count.</summary>
    internal event Action? KeoVachCot;
    /// <summary>A mouse drag ended with a new selection.</summary>
    internal event Action? KeoChonXong;
    /// <summary>Enter or a digit: the owner opens its in-place editor over the cursor cell.</summary>
    internal event Action? SuaTaiCho;
    internal event Action? JumpPointer, CheckChecksum, KhoangChecksum;
    /// <summary>A difference jump found nothing further in that direction.</summary>
    internal event Action? KhongConChoKhac;
    /// <summary>Value +/- (Ctrl+numpad +/-, Alt+wheel): the step sign.</summary>
    internal event Action<int>? Bump;
    /// <summary>Previous/next note (Shift+V / Shift+N).</summary>
    internal event Action<int>? BuocGhiChu;
    /// <summary>Deselect by reference (Ctrl+Alt + / - / 0): 1, -1, 2.</summary>
    internal event Action<int>? BoChonMoc;
    /// <summary>Detect map (F; Shift+F backwards).</summary>
    internal event Action<bool>? DetectMap;
    internal event Action<VungHex, Point>? ChuotPhai;
    /// <summary>Double click in a map: the map under the cursor.</summary>
    internal event Action<OlsMap?>? OpenMap;
    /// <summary>Ctrl+wheel: the new font size; without a handler the view sets it itself.</summary>
    internal event Action<float>? FontSizeChanged;
    /// <summary>One-character commands the owner handles; true = handled.</summary>
    internal Func<char, bool>? PhimLenh { get; set; }
    /// <summary>The project's Original, used as the reference when none was given.</summary>
    internal Func<byte[]?>? LayGocDuAn { get; set; }

    // ======================================================================== data
    internal byte[] Data => _data;
    internal uint DisplayBase => _nen;
    /// <summary>True while <see cref="DatMoc"/> announces the new reference (views that follow the
    /// cursor should not scroll then).</summary>
    internal bool DangDoiMoc { get; private set; }

    /// <summary>Shows <paramref name="data"/> with the reference <paramref name="moc"/> (valid in
    /// <paramref name="mienMoc"/> = [from, to) when given) at display address <paramref name="nen"/>.
    /// Another length resets cursor, scroll and selection.</summary>
    internal void SetData(byte[]? data, byte[]? moc, uint nen, (long, long)? mienMoc = null)
    {
        data ??= Array.Empty<byte>();
        if (data.Length != _data.Length) { _chon.Clear(); _cursor = _neo = 0; _top = 0; }
        _data = data; _moc = moc; _mienMoc = mienMoc; _nen = nen;
        _cursor = KepConTro(_cursor);
        Doi();
        CursorMoved?.Invoke();
    }

    /// <summary>A new reference image (aligned to the data, valid in [from, to)).</summary>
    internal void DatMoc(byte[]? anh, (long, long) mien)
    {
        _moc = anh; _mienMoc = mien;
        DangDoiMoc = true;
        try { Doi(); CursorMoved?.Invoke(); } finally { DangDoiMoc = false; }
    }

    /// <summary>The other file of a compare: byte o here faces byte o + lech there.</summary>
    internal void SetPeer(byte[]? peer, long lech)
    {
        _peer = peer; _lechPeer = peer == null ? 0 : lech;
        VeLai();
    }

    internal long LechPeer => _lechPeer;
    /// <summary>The data changed outside the view (an edit in the other window).</summary>
    internal void RefreshData() { _cursor = KepConTro(_cursor); Doi(); }

    private byte[]? MocHien => _gocGoc ? LayGocDuAn?.Invoke() : _moc ?? LayGocDuAn?.Invoke();
    internal bool HasOriginal => MocHien != null;
    /// <summary>The reference the difference colours are measured against.</summary>
    internal byte[]? AnhMocSoSanh => MocHien;
    internal long DoDaiMangDoc(bool og) => og ? MocHien?.LongLength ?? 0 : _data.LongLength;

    /// <summary>The reference lacks bytes [p, p + n) (none, too short, or outside its valid range).</summary>
    internal bool ThieuMocDangDoc(long p, int n)
    {
        var m = MocHien;
        return m == null || p < 0 || p + n > m.LongLength || !_gocGoc && NgoaiMienMocLech(p, n);
    }

    /// <summary>[at, at + e) is not wholly inside the valid range of a shifted reference.</summary>
    internal bool NgoaiMienMocLech(long at, int e) => _mienMoc is { } m && (at < m.Tu || at + e > m.Den);

    // ======================================================================== settings
    internal int Elem
    {
        get => _elem;
        set
        {
            int v = value is 2 or 4 or 8 ? value : 1;
            if (v == _elem) return;
            _elem = v;
            if (_perRow % v != 0) _perRow = (_perRow + v - 1) / v * v;
            _cursor = KepConTro(_cursor);
            Doi();
        }
    }

    /// <summary>Bytes per row, a multiple of the cell size.</summary>
    internal int PerRow
    {
        get => _perRow;
        set
        {
            int v = Math.Max(_elem, (Math.Min(Math.Max(1, value), 65536) + _elem - 1) / _elem * _elem);
            if (v == _perRow) return;
            long goc = Goc;
            _perRow = v;
            _bias = ChuanBias(goc);
            Doi();
            DamBaoThay();
        }
    }

    /// <summary>Changes the row width and keeps the first byte of the top row on top.</summary>
    internal void DoiCoHangGiuHangTren(int perRow)
    {
        long dau = Math.Max(0, DauHangTren);
        PerRow = perRow;
        TopRow = HangCuaOffset(dau);
    }

    internal bool Be { get => _be; set { _be = value; Doi(); } }
    internal bool Signed { get => _signed; set { _signed = value; Doi(); } }
    /// <summary>Float cells (4 or 8 bytes).</summary>
    internal bool SoThuc { get => _soThuc && _elem >= 4; set { _soThuc = value; Doi(); } }
    /// <summary>Hex numbers; setting it leaves binary display.</summary>
    internal bool HexBase { get => _hexBase; set { _hexBase = value; _binary = false; Doi(); } }
    /// <summary>Binary numbers; overrides hex and decimal while on.</summary>
    internal bool Binary { get => _binary; set { _binary = value; Doi(); } }
    internal double Factor { get => _factor; set { _factor = value == 0 || double.IsNaN(value) ? 1 : value; Doi(); } }
    internal double DoDoi { get => _doDoi; set { _doDoi = double.IsNaN(value) ? 0 : value; Doi(); } }
    /// <summary>The project's precision (decimals), -1 = automatic.</summary>
    internal int PrecisionHex { get => _precision; set { _precision = value; Doi(); } }
    /// <summary>Integer digits of a cell, -1 = automatic.</summary>
    internal int LeadingHex { get => _leading; set { _leading = value; Doi(); } }
    /// <summary>Decimals taken from a map shown in the hexdump, -1 = from the precision.</summary>
    internal int SoLeHien { get => _soLe; set { _soLe = value; Doi(); } }
    /// <summary>The decimals float cells are shown with.</summary>
    internal int LeSoThucHien => _precision >= 0 ? Math.Min(15, _precision) : _soLe >= 0 ? Math.Min(15, _soLe) : 3;
    internal BenPhai RightSide { get => _benPhai; set { _benPhai = value; Doi(); } }
    /// <summary>Colour each cell by its value.</summary>
    internal bool ColorByValue { get => _heat; set { _heat = value; Doi(); } }
    /// <summary>Bars and height colours take their range from the visible values.</summary>
    internal bool Dynamic { get => _dynamic; set { _dynamic = value; Doi(); } }
    /// <summary>The fixed value range of bars and height colours.</summary>
    internal (double Min, double Max)? VungBar { get => _vungBar; set { _vungBar = value; Doi(); } }
    /// <summary>Show the reference's bytes instead of the data.</summary>
    internal bool ShowOrig { get => _showOrig; set { _showOrig = value; _gocGoc &= value; Doi(); } }
    /// <summary>With <see cref="ShowOrig"/>: the project's own Original is shown, not the reference (Original original values).</summary>
    internal bool GocGoc { get => _gocGoc; set { _gocGoc = value; Doi(); } }
    /// <summary>Values, difference or percent against the reference.</summary>
    internal KieuHienO KieuHien { get => _kieuHien; set { _kieuHien = value; Doi(); } }
    /// <summary>Which changes count: all, only increases or only decreases.</summary>
    internal KieuSoSanh KieuMoc { get => _kieuMoc; set { _kieuMoc = value; Doi(); } }
    /// <summary>Differences of at most this much (raw value) are not marked.</summary>
    internal int DungSaiMoc { get => _dungSai; set { _dungSai = Math.Max(0, value); Doi(); } }
    /// <summary>Text intensity of the cells that equal the reference (1 = full).</summary>
    internal double Dim { get => _dim; set { _dim = Math.Max(0, Math.Min(1, value)); VeLai(); } }
    internal bool DanhDauMapHienTai { get => _danhDauMap; set { _danhDauMap = value; VeLai(); } }
    /// <summary>The map open in the map window; framed when <see cref="DanhDauMapHienTai"/>.</summary>
    internal OlsMap? CurrentMap { get => _mapHienTai; set { _mapHienTai = value; VeLai(); } }
    private OlsMap? _mapHienTai;
    /// <summary>The project's comments and markers.</summary>
    internal List<GhiChuOls>? GhiChu { get => _ghiChu; set { _ghiChu = value; VeLai(); } }
    private List<GhiChuOls>? _ghiChu;

    internal float FontPt
    {
        get => _coChu;
        set { if (value > 0 && value != _coChu) { DatCoChu(value); Doi(); } }
    }

    private void DatCoChu(float pt)
    {
        _coChu = pt;
        var cu = _fontRieng;
        Font = _fontRieng = Ui.MonoDuLieu(pt, Ui.Dp(this, 96));
        cu?.Dispose();
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        _cw = Math.Max(1f, TextRenderer.MeasureText(g, "0000000000", Font, Size.Empty, TextFormatFlags.NoPadding).Width / 10f);
        _lh = Math.Max(4, Font.Height + 1);
    }

    // ======================================================================== rows and scrolling
    private float _cw = 7;
    private int _lh = 14;
    private int Le => Ui.Dp(this, 4);

    /// <summary>Row r starts at RowBias + r * PerRow.</summary>
    internal long RowBias
    {
        get => _bias;
        set { if (value == _bias) return; _bias = value; Doi(); }
    }

    /// <summary>The row origin as an offset inside the first row (0 .. PerRow − 1). Setting it moves
    /// the rows so that the given offset starts a row, keeps the top byte in view and raises
    /// <see cref="GocDoi"/>.</summary>
    internal long Goc
    {
        get => Mod(_bias, _perRow);
        set { if (ChuanBias(value) == _bias) return; DatGocLuu(value); GocDoi?.Invoke(); }
    }

    /// <summary>Sets the origin stored in the project, without the event.</summary>
    internal void DatGocLuu(long goc)
    {
        long dau = DauHangTren;
        _bias = ChuanBias(goc);
        Doi();
        TopRow = HangCuaOffset(dau);
    }

    /// <summary>The address that starts a row, as shown in the properties.</summary>
    internal string StartAddress => (_nen + Goc).ToString("X", CultureInfo.InvariantCulture);
    /// <summary>The row origin that makes <paramref name="diaChi"/> (an address) start a row.</summary>
    internal long ViTriTuStartAddress(long diaChi) => ChuanBias(diaChi - _nen);
    private long ChuanBias(long goc) { long m = Mod(goc, _perRow); return m == 0 ? 0 : m - _perRow; }

    internal long TopRow
    {
        get => _top;
        set
        {
            long v = Math.Max(0, Math.Min(value, MaxTopRow));
            if (v == _top) return;
            _top = v;
            CapNhatThanh();
            VeLai();
            Scrolled?.Invoke();
        }
    }

    /// <summary>Rows needed for the data from the origin on.</summary>
    internal long RowCount => Math.Max(0, CeilDiv(_data.LongLength - _bias, _perRow));
    /// <summary>The view scrolls over at least this many rows (a compare partner's count).</summary>
    internal long MinRows { get => _minRows; set { _minRows = Math.Max(0, value); Doi(); } }
    private long SoHangCuon => Math.Max(RowCount, _minRows);
    internal long MaxTopRow => Math.Max(0, SoHangCuon - VisibleRows);
    internal int VisibleRows => Math.Max(1, (ClientSize.Height - Le) / _lh);
    /// <summary>Offset of the first byte of the top row.</summary>
    internal long DauHangTren => _bias + _top * _perRow;
    internal long HangCuaOffset(long o) => FloorDiv(o - _bias, _perRow);
    /// <summary>Column (cell index in its row) of a byte.</summary>
    internal int CotCuaByte(long off) => (int)(Mod(off - _bias, _perRow) / _elem);
    private int SoOMoiHang => _perRow / _elem;
    internal (long dau, int sl) HangDangThay => (_top, VisibleRows);

    /// <summary>First and last byte on screen, inside the data.</summary>
    internal (long Dau, long Cuoi) DaiDangThay()
        => (Math.Max(0, DauHangTren), Math.Min(_data.LongLength - 1, DauHangTren + (long)VisibleRows * _perRow - 1));

    /// <summary>Cells of the visible rows.</summary>
    internal IEnumerable<long> CacODangThay()
    {
        var (dau, cuoi) = DaiDangThay();
        for (long o = DauO(dau); o <= cuoi; o += _elem)
            if (o >= 0 && o + _elem <= _data.LongLength) yield return o;
    }

    /// <summary>Settings changed: drop cached layout, clamp the scroll, repaint.</summary>
    private void Doi()
    {
        _rongO = -1;
        long v = Math.Max(0, Math.Min(_top, MaxTopRow));
        if (v != _top) { _top = v; CapNhatThanh(); VeLai(); Scrolled?.Invoke(); return; }
        CapNhatThanh();
        VeLai();
    }

    /// <summary>Repaint; a hidden view (or one without a window) still tells its listeners, which
    /// Mono's Invalidate does not.</summary>
    private void VeLai()
    {
        if (IsHandleCreated && Visible) Invalidate();
        else OnInvalidated(new InvalidateEventArgs(ClientRectangle));
    }

    private void CapNhatThanh()
    {
        _datThanh = true;
        try
        {
            int hien = VisibleRows;
            long tong = SoHangCuon;
            _vs.LargeChange = hien;
            _vs.Maximum = (int)Math.Min(int.MaxValue - 1, Math.Max(0, tong - 1));
            _vs.Value = (int)Math.Min(_vs.Maximum, _top);
            _vs.Enabled = tong > hien;
        }
        finally { _datThanh = false; }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Doi();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) _fontRieng?.Dispose();
    }

    // ======================================================================== maps and regions
    /// <summary>The maps drawn in the views (category 0 = defined, 1 = found by a scan), by address.</summary>
    internal IReadOnlyList<(OlsMap M, int Muc)> MapVe => _mapVe;

    internal void DatMapVe(IEnumerable<(OlsMap, int)>? maps)
    {
        _mapVe = (maps ?? Enumerable.Empty<(OlsMap, int)>()).Where(x => x.Item1 != null)
            .OrderBy(x => x.Item1.Addr).ThenBy(x => x.Item1.ByteLen).Select(x => (x.Item1, x.Item2)).ToList();
        VeLai();
    }

    /// <summary>The byte ranges coloured as maps: (address, length, category).</summary>
    internal void SetRegions(IEnumerable<(uint, int, int)>? vung)
    {
        var ds = (vung ?? Enumerable.Empty<(uint, int, int)>()).Where(x => x.Item2 > 0).OrderBy(x => x.Item1).ToArray();
        _vDau = ds.Select(x => (long)x.Item1).ToArray();
        _vCuoi = ds.Select(x => (long)x.Item1 + x.Item2).ToArray();
        _vLoai = ds.Select(x => x.Item3).ToArray();
        _vMax = new long[ds.Length];
        for (int i = 0; i < ds.Length; i++) _vMax[i] = Math.Max(i > 0 ? _vMax[i - 1] : long.MinValue, _vCuoi[i]);
        VeLai();
    }

    /// <summary>Category of the region holding byte o (the lowest when several), -1 = none.</summary>
    private int LoaiVung(long o)
    {
        int i = Array.BinarySearch(_vDau, o);
        if (i < 0) i = ~i - 1;
        else while (i + 1 < _vDau.Length && _vDau[i + 1] == o) i++;
        int loai = -1;
        for (; i >= 0 && _vMax[i] > o; i--)
            if (_vCuoi[i] > o && (loai < 0 || _vLoai[i] < loai)) loai = _vLoai[i];
        return loai;
    }

    /// <summary>The cell lies in a region of a scan-found map (drawn pale).</summary>
    internal bool LaVungNhat(long o) => LoaiVung(o) > 0;

    /// <summary>The defined map under the cursor (a scan-found one when no defined map covers it).</summary>
    internal OlsMap? MapTaiConTro => MapTai(_cursor);

    private OlsMap? MapTai(long o)
    {
        OlsMap? phu = null;
        foreach (var (m, muc) in _mapVe)
        {
            if (m.Addr > o) break;
            if (o < (long)m.Addr + Math.Max(1, m.ByteLen))
            {
                if (muc == 0) return m;
                phu ??= m;
            }
        }
        return phu;
    }

    /// <summary>Defined maps overlapping [tu, den).</summary>
    internal List<OlsMap> MapChamDoan(long tu, long den)
        => _mapVe.Where(x => x.Muc == 0 && x.M.Addr < den && (long)x.M.Addr + Math.Max(1, x.M.ByteLen) > tu).Select(x => x.M).ToList();

    // ======================================================================== values
    /// <summary>The number in cell o of the data or the reference (no factor); NaN when missing.</summary>
    internal double NumAt(long o, bool goc)
    {
        var b = goc ? MocHien : _data;
        if (b == null || o < 0 || o + _elem > b.LongLength || goc && !_gocGoc && NgoaiMienMocLech(o, _elem)) return double.NaN;
        return Raw.Num(b, (int)o, _elem, _be, _signed, SoThuc);
    }

    /// <summary>The value shown for cell o (factor and offset applied).</summary>
    internal double GiaTriO(long o) => NumAt(o, _showOrig) * _factor + _doDoi;

    /// <summary>The 32-bit float at s; NaN when missing.</summary>
    internal double SoThucAt(long s, bool goc)
    {
        var b = goc ? MocHien : _data;
        return b == null || s < 0 || s + 4 > b.LongLength ? double.NaN : Raw.Num(b, (int)s, 4, _be, false, true);
    }

    /// <summary>Unsigned value of <paramref name="size"/> bytes at p in the shown byte order.</summary>
    internal ulong ValueAtSize(long p, int size, bool og)
    {
        var b = og ? MocHien : _data;
        return b == null || p < 0 || p + size > b.LongLength ? 0 : (ulong)Raw.Get(b, (int)p, Math.Min(8, size), _be, false);
    }

    // ======================================================================== static helpers
    /// <summary>A float with <paramref name="le"/> decimals (negative: 7 significant digits).</summary>
    internal static string InSoThuc(double v, int le)
        => le < 0 ? v.ToString("G7", CultureInfo.InvariantCulture) : v.ToString("F" + Math.Min(15, le), CultureInfo.InvariantCulture);

    /// <summary>The 32-bit float pattern of <paramref name="v"/> in hex (8 digits) or binary (32).</summary>
    internal static string ChuOSoThucCoSo(double v, bool nhiPhan)
    {
        uint u = BitConverter.ToUInt32(BitConverter.GetBytes((float)v), 0);
        return nhiPhan ? Convert.ToString(u, 2).PadLeft(32, '0') : u.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>Change in percent from <paramref name="truoc"/> to <paramref name="sau"/>; NaN from 0.</summary>
    internal static double PhanTramO(double sau, double truoc)
        => sau == truoc ? 0 : truoc == 0 || double.IsNaN(sau) || double.IsNaN(truoc) ? double.NaN : (sau - truoc) / Math.Abs(truoc) * 100;

    /// <summary>Hex digits for addresses up to <paramref name="cuoi"/> (exclusive): 6, 8, ...</summary>
    internal static int SoChuSoDiaChi(long cuoi)
    {
        int n = 1;
        for (ulong v = (ulong)Math.Max(0, cuoi - 1); v > 0xF; v >>= 4) n++;
        return Math.Max(6, (n + 1) / 2 * 2);
    }

    /// <summary>Font size after a wheel turn: one point per notch.</summary>
    internal static float CoSauLan(float pt, int delta) => Math.Max(4f, Math.Min(999f, pt + delta / 120f));

    /// <summary>Collects wheel deltas in <paramref name="du"/>; returns the whole notches (up = positive).</summary>
    internal static int NacLan(ref int du, int delta)
    {
        du += delta;
        int nac = du / 120;
        du -= nac * 120;
        return nac;
    }

    /// <summary>A Windows COLORREF (0x00BBGGRR) as a colour.</summary>
    internal static Color MauColorRef(uint c) => Color.FromArgb((int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));

    /// <summary>The parts of the cell range <paramref name="o"/> not covered by <paramref name="khac"/>
    /// (a negative Tu is an empty range).</summary>
    internal static IEnumerable<(int Tu, int Den)> PhanNgoai((int Tu, int Den) o, (int Tu, int Den) khac)
    {
        if (o.Tu < 0 || o.Den < o.Tu) yield break;
        if (khac.Tu < 0 || khac.Den < khac.Tu || khac.Den < o.Tu || khac.Tu > o.Den) { yield return o; yield break; }
        if (o.Tu < khac.Tu) yield return (o.Tu, khac.Tu - 1);
        if (o.Den > khac.Den) yield return (khac.Den + 1, o.Den);
    }

    private static long Mod(long a, long b) => (a % b + b) % b;
    private static long FloorDiv(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);
    private static long CeilDiv(long a, long b) => -FloorDiv(-a, b);
    /// <summary>Start of the cell holding byte o.</summary>
    private long DauO(long o) => o - Mod(o - _bias, _elem);
}
