using System.Globalization;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

// Cursor, selection, differences, keys and mouse of the hexdump.
internal sealed partial class HexView
{
    private long _cursor, _neo, _conTroPhu = -1, _mocChonDau = -1, _mocChonCuoi = -1;
    /// <summary>The selection: sorted, merged byte ranges [Tu, Den], whole cells when made.</summary>
    private List<(long Tu, long Den)> _chon = new();
    private List<(long Tu, long Den)>? _chonTruoc;
    private KieuChon _kieuChon;
    private bool _keo, _daKeo, _keoVach;
    private int _duLan;

    internal long CursorOffset => _cursor;
    internal string DiaChiConTro => (_nen + _cursor).ToString("X" + SoChuSoDiaChi(_nen + _data.LongLength), CultureInfo.InvariantCulture);
    /// <summary>The other window's cursor shown here as a frame; -1 = none.</summary>
    internal long ConTroPhu { get => _conTroPhu; set { _conTroPhu = value; VeLai(); } }
    /// <summary>Where the next mouse press puts the cursor (without selecting); -1 = none.</summary>
    internal long ConTroSauBam { get; set; } = -1;
    internal KieuChon KieuChonHex => _kieuChon;
    internal void DoiKieuChon(KieuChon k) => _kieuChon = k;

    // ======================================================================== cursor
    /// <summary>A cell start inside the data, nearest to o.</summary>
    private long KepConTro(long o)
    {
        long n = _data.LongLength;
        if (n == 0) return 0;
        long c = DauO(Math.Max(0, Math.Min(o, n - 1)));
        if (c < 0) c += _elem;
        while (c > 0 && c + _elem > n) c -= _elem;
        return Math.Max(0, c);
    }

    /// <summary>Moves the cursor as the user does: <paramref name="moRong"/> selects from the anchor
    /// (in the selection mode), <paramref name="cuon"/> scrolls it into view.</summary>
    internal void DatConTro(long off, bool moRong, bool cuon)
    {
        off = KepConTro(off);
        if (moRong) DatChon(VungTheoKieu(_neo, off, _kieuChon, true), false);
        else _neo = off;
        _cursor = off;
        if (cuon) DamBaoThay(false);
        VeLai();
        CursorMoved?.Invoke();
        NguoiDoiConTro?.Invoke();
    }

    /// <summary>Puts the cursor on <paramref name="off"/> and scrolls to it; with a length the
    /// bytes are selected.</summary>
    internal void GotoOffset(long off, int dai = 0)
    {
        _cursor = _neo = KepConTro(off);
        if (dai > 0) DatChon(Gop(new[] { (DauO(off), DauO(off + dai - 1) + _elem - 1) }), false);
        DamBaoThay(true);
        VeLai();
        CursorMoved?.Invoke();
    }

    private void DamBaoThay(bool giua = true)
    {
        long r = HangCuaOffset(_cursor);
        int hien = VisibleRows;
        if (r < _top) TopRow = giua ? r - hien / 3 : r;
        else if (r >= _top + hien) TopRow = giua ? r - hien / 3 : r - hien + 1;
    }

    /// <summary>Client rectangle of the cell holding <paramref name="o"/>; empty when off screen.</summary>
    internal Rectangle HinhChuO(long o)
    {
        o = DauO(o);
        long r = HangCuaOffset(o) - _top;
        if (r < 0 || r >= VisibleRows) return Rectangle.Empty;
        return new Rectangle((int)XO(CotCuaByte(o)), Le + (int)r * _lh, RongPx, _lh);
    }

    /// <summary>The cell under a screen point; -1 when none.</summary>
    internal long ODiemManHinh(Point p) => ChamTai(PointToClient(p)).Off;

    // ======================================================================== selection
    internal List<(long dau, long cuoi)> DoanChon
    {
        get
        {
            var kq = new List<(long dau, long cuoi)>();
            foreach (var (t, d) in _chon)
            {
                long a = DauO(t), b = DauO(d);
                if (kq.Count > 0 && a <= kq[kq.Count - 1].cuoi + _elem) kq[kq.Count - 1] = (kq[kq.Count - 1].dau, Math.Max(b, kq[kq.Count - 1].cuoi));
                else kq.Add((a, b));
            }
            return kq;
        }
    }

    /// <summary>Selected byte ranges [Dau, Cuoi].</summary>
    internal List<(long Dau, long Cuoi)> CacDoanChonByte() => _chon.Select(x => (x.Tu, x.Den)).ToList();
    /// <summary>First and last selected byte; null without a selection.</summary>
    internal (long, long)? VungChon => _chon.Count == 0 ? null : (_chon[0].Tu, _chon[_chon.Count - 1].Den);
    /// <summary>Start and length of the selection; (-1, 0) without one.</summary>
    internal (long, int) Selection => _chon.Count == 0 ? (-1, 0)
        : (_chon[0].Tu, (int)Math.Min(int.MaxValue, _chon[_chon.Count - 1].Den - _chon[0].Tu + 1));
    /// <summary>Changes whenever the selection does.</summary>
    internal string ChuKyVungChon => _elem + ":" + string.Join(";", _chon);

    internal bool VungLienMach(out long s, out int n)
    {
        if (_chon.Count == 1) { s = _chon[0].Tu; n = (int)Math.Min(int.MaxValue, _chon[0].Den - s + 1); return true; }
        s = _cursor; n = _elem;
        return false;
    }

    /// <summary>First and last cell of a selection without gaps.</summary>
    internal (long, long)? DoanChonLien() => _chon.Count == 1 ? (DauO(_chon[0].Tu), DauO(_chon[0].Den)) : null;

    internal bool LaOChon(long off)
    {
        long a = DauO(off), b = a + _elem - 1;
        int lo = 0, hi = _chon.Count - 1;
        while (lo <= hi)
        {
            int m = (lo + hi) / 2;
            if (_chon[m].Den < a) lo = m + 1;
            else if (_chon[m].Tu > b) hi = m - 1;
            else return true;
        }
        return false;
    }

    /// <summary>Selected cells in address order.</summary>
    internal IEnumerable<long> CacOChon()
    {
        long truoc = long.MinValue;
        foreach (var (t, d) in _chon)
            for (long o = DauO(t); o <= d; o += _elem)
                if (o > truoc && o >= 0 && o + _elem <= _data.LongLength) { yield return o; truoc = o; }
    }

    private void DatChon(List<(long Tu, long Den)> moi, bool bao = true)
    {
        if (_chon.Count > 0 && !_chon.SequenceEqual(moi)) _chonTruoc = _chon;
        _chon = moi;
        VeLai();
        if (bao) CursorMoved?.Invoke();
    }

    /// <summary>Sorted, merged ranges clipped to the data.</summary>
    private List<(long Tu, long Den)> Gop(IEnumerable<(long Tu, long Den)> ds)
    {
        long het = _data.LongLength - 1;
        var kq = new List<(long Tu, long Den)>();
        foreach (var (a, b) in ds.Select(x => (Math.Max(0, Math.Min(x.Tu, x.Den)), Math.Min(het, Math.Max(x.Tu, x.Den))))
                     .Where(x => x.Item1 <= x.Item2).OrderBy(x => x.Item1))
        {
            if (kq.Count > 0 && a <= kq[kq.Count - 1].Den + 1) kq[kq.Count - 1] = (kq[kq.Count - 1].Tu, Math.Max(kq[kq.Count - 1].Den, b));
            else kq.Add((a, b));
        }
        return kq;
    }

    private static List<(long Tu, long Den)> Tru(List<(long Tu, long Den)> ds, long a, long b)
    {
        var kq = new List<(long Tu, long Den)>();
        foreach (var (t, d) in ds)
        {
            if (d < a || t > b) { kq.Add((t, d)); continue; }
            if (t < a) kq.Add((t, a - 1));
            if (d > b) kq.Add((b + 1, d));
        }
        return kq;
    }

    private long DauHang(long h) => _bias + h * _perRow;

    /// <summary>The cells between two offsets in a selection mode; columns span the visible rows
    /// (<paramref name="manHinh"/>) or all rows.</summary>
    private List<(long Tu, long Den)> VungTheoKieu(long a, long b, KieuChon kieu, bool manHinh)
    {
        a = DauO(a); b = DauO(b);
        long ha = Math.Min(HangCuaOffset(a), HangCuaOffset(b)), hb = Math.Max(HangCuaOffset(a), HangCuaOffset(b));
        int ca = Math.Min(CotCuaByte(a), CotCuaByte(b)), cb = Math.Max(CotCuaByte(a), CotCuaByte(b));
        IEnumerable<(long, long)> ds = kieu switch
        {
            KieuChon.ChuNhat => HangCot(ha, hb, ca, cb),
            KieuChon.Cot => manHinh ? HangCot(_top, _top + VisibleRows - 1, ca, cb)
                : HangCot(HangCuaOffset(0), HangCuaOffset(Math.Max(0, _data.LongLength - 1)), ca, cb),
            KieuChon.Hang => new[] { (DauHang(ha), DauHang(hb) + _perRow - 1) },
            _ => new[] { (Math.Min(a, b), Math.Max(a, b) + _elem - 1) },
        };
        return Gop(ds);
    }

    private IEnumerable<(long, long)> HangCot(long h0, long h1, int c0, int c1)
    {
        for (long h = h0; h <= h1; h++) yield return (DauHang(h) + c0 * _elem, DauHang(h) + c1 * _elem + _elem - 1);
    }

    internal void BoChon()
    {
        if (_chon.Count > 0) DatChon(new());
    }

    /// <summary>Selects the cells holding bytes <paramref name="tu"/> … <paramref name="den"/>.</summary>
    internal void Chon(long tu, long den) => DatChon(Gop(new[] { (DauO(Math.Min(tu, den)), DauO(Math.Max(tu, den)) + _elem - 1) }));

    internal void ChonTheoKieu(long a, long b, KieuChon kieu) => DatChon(VungTheoKieu(a, b, kieu, false));
    internal void ChonCacO(List<long> cacO) => DatChon(Gop(cacO.Select(o => (DauO(o), DauO(o) + _elem - 1))));
    internal void ChonTatCa() => DatChon(Gop(new[] { (0L, _data.LongLength - 1) }));

    /// <summary>The cursor row; <paramref name="giu"/> adds it to the selection.</summary>
    internal void ChonHang(bool giu) => Them(VungTheoKieu(_cursor, _cursor, KieuChon.Hang, true), giu);
    /// <summary>The cursor column in the visible rows; <paramref name="giu"/> adds it.</summary>
    internal void ChonCot(bool giu) => Them(VungTheoKieu(_cursor, _cursor, KieuChon.Cot, true), giu);
    private void Them(List<(long Tu, long Den)> moi, bool giu) => DatChon(giu ? Gop(_chon.Concat(moi)) : moi);

    internal void ChonManHinh() { var (a, b) = DaiDangThay(); DatChon(Gop(new[] { (DauO(a), b) })); }

    /// <summary>Inverts the selection of the visible cells; cells off screen keep theirs.</summary>
    internal void DaoChonManHinh()
    {
        var (a, b) = DaiDangThay();
        a = DauO(a);
        var ngoai = Tru(_chon, a, b);
        var trong = Gop(new[] { (a, b) });
        foreach (var (t, d) in _chon) trong = Tru(trong, t, d);
        DatChon(Gop(ngoai.Concat(trong)));
    }

    /// <summary>Selection start (true) or end at the cursor; with both set the range is selected.</summary>
    internal void DatMocChon(bool dau)
    {
        if (dau) _mocChonDau = _cursor; else _mocChonCuoi = _cursor;
        if (_mocChonDau >= 0 && _mocChonCuoi >= 0) DatChon(VungTheoKieu(_mocChonDau, _mocChonCuoi, _kieuChon, false));
    }

    /// <summary>Selects from <paramref name="neo"/> to <paramref name="off"/> (a drag) and moves the cursor there.</summary>
    internal void KeoChon(long neo, long off)
    {
        _cursor = KepConTro(off);
        DatChon(VungTheoKieu(neo, _cursor, _kieuChon, true), false);
        CursorMoved?.Invoke();
        NguoiDoiConTro?.Invoke();
    }

    /// <summary>One consecutive selection from cell <paramref name="dau"/> to cell <paramref name="cuoi"/>, cursor on <paramref name="conTro"/>.</summary>
    internal void DatVungVaConTro(long dau, long cuoi, long conTro)
    {
        _cursor = KepConTro(conTro);
        DatChon(Gop(new[] { (DauO(Math.Min(dau, cuoi)), DauO(Math.Max(dau, cuoi)) + _elem - 1) }));
    }

    /// <summary>Brings back the selection before the last change.</summary>
    internal bool TraVungTruoc()
    {
        if (_chonTruoc is not { Count: > 0 } truoc) return false;
        DatChon(truoc);
        return true;
    }

    // ======================================================================== differences
    /// <summary>The bytes cell o is compared with: the compare partner at o + lech, else the
    /// reference at o inside its valid range.</summary>
    private bool DocSoSanh(long o, out byte[] b, out long p)
    {
        b = _data; p = o;
        if (o < 0 || o + _elem > _data.LongLength) return false;
        if (_peer != null) { b = _peer; p = o + _lechPeer; return p >= 0 && p + _elem <= _peer.LongLength; }
        if (MocHien is not { } m || ThieuMocDangDoc(o, _elem)) return false;
        b = m;
        return true;
    }

    /// <summary>Cell o differs from its reference by more than the tolerance.</summary>
    internal bool KhacGoc(long o)
    {
        if (!DocSoSanh(o, out var b, out long p)) return false;
        bool khac = false;
        for (int i = 0; i < _elem && !khac; i++) khac = _data[o + i] != b[p + i];
        return khac && (_dungSai <= 0 || !(Math.Abs(Raw.Num(_data, (int)o, _elem, _be, _signed, SoThuc) - Raw.Num(b, (int)p, _elem, _be, _signed, SoThuc)) <= _dungSai));
    }

    /// <summary>+1 increased, -1 decreased, 0 unchanged (equal values of differing bytes count as increased).</summary>
    private int ChieuO(long o)
    {
        if (!KhacGoc(o) || !DocSoSanh(o, out var b, out long p)) return 0;
        return Raw.Num(_data, (int)o, _elem, _be, _signed, SoThuc) < Raw.Num(b, (int)p, _elem, _be, _signed, SoThuc) ? -1 : 1;
    }

    /// <summary>The direction if the comparison kind shows it (only increases / decreases), else 0.</summary>
    internal int LocChieuDoi(int chieu) => _kieuMoc switch
    {
        KieuSoSanh.LonHon => chieu > 0 ? chieu : 0,
        KieuSoSanh.NhoHon => chieu < 0 ? chieu : 0,
        _ => chieu,
    };

    /// <summary>The change colour of cell o: +1, -1 or 0.</summary>
    private int MauDoi(long o) => LocChieuDoi(ChieuO(o));

    private long ODau => KepConTro(0);
    private long OCuoi => KepConTro(_data.LongLength - 1);

    /// <summary>Jumps to the first (0), previous (-1), next (1) or last (2) changed run.</summary>
    internal bool NhayChoKhac(int kieu)
    {
        if (_data.Length == 0) return false;
        long o;
        if (kieu == 0) o = TimKhac(ODau, 1);
        else if (kieu == 2) o = DauLoat(TimKhac(OCuoi, -1));
        else
        {
            long t = _cursor;
            while (t >= ODau && t <= OCuoi && MauDoi(t) != 0) t += kieu > 0 ? _elem : -_elem;
            o = kieu > 0 ? TimKhac(t, 1) : DauLoat(TimKhac(t, -1));
        }
        if (o < 0) return false;
        GotoOffset(o);
        NguoiDoiConTro?.Invoke();
        return true;
    }

    /// <summary>As <see cref="NhayChoKhac"/>, and raises <see cref="KhongConChoKhac"/> when nothing is found.</summary>
    internal bool NhayChoKhacBao(int kieu)
    {
        bool co = NhayChoKhac(kieu);
        if (!co) KhongConChoKhac?.Invoke();
        return co;
    }

    private long TimKhac(long tu, int huong)
    {
        for (long o = tu; o >= ODau && o <= OCuoi; o += huong * _elem)
            if (MauDoi(o) != 0) return o;
        return -1;
    }

    private long DauLoat(long o)
    {
        while (o > ODau && MauDoi(o - _elem) != 0) o -= _elem;
        return o;
    }

    /// <summary>Selects the changed cells (<paramref name="huong"/>: 0 all, 1 increased, -1
    /// decreased) of the data or only of the screen, added to <paramref name="truoc"/> (cells
    /// [dau, cuoi]) when given; returns the count of changed cells.</summary>
    internal int ChonOThayDoi(int huong, List<(long, long)>? truoc, bool chiPhanThay)
    {
        var (a, b) = chiPhanThay ? DaiDangThay() : (0, _data.LongLength - 1);
        var moi = new List<(long, long)>();
        int dem = 0;
        for (long o = Math.Max(ODau, DauO(a)); o <= b && o + _elem <= _data.LongLength; o += _elem)
        {
            int d = MauDoi(o);
            if (d != 0 && (huong == 0 || d == huong)) { moi.Add((o, o + _elem - 1)); dem++; }
        }
        if (truoc != null) moi.AddRange(truoc.Select(x => (x.Item1, x.Item2 + _elem - 1)));
        DatChon(Gop(moi));
        return dem;
    }

    /// <summary>Removes from the selection the changed (0), increased (1), decreased (-1) or
    /// unchanged (other) cells; returns how many.</summary>
    internal int BoChonTheoMoc(int kieu)
    {
        var bo = CacOChon().Where(o =>
        {
            int c = ChieuO(o);
            return kieu switch { 0 => c != 0, 1 => c > 0, -1 => c < 0, _ => c == 0 };
        }).ToList();
        var moi = _chon;
        foreach (long o in bo) moi = Tru(moi, o, o + _elem - 1);
        if (bo.Count > 0) DatChon(moi);
        return bo.Count;
    }

    // ======================================================================== keys
    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown
            or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled) XuLyPhim(e);
    }

    /// <summary>Cursor keys (Shift selects) and the hexdump's command keys.</summary>
    internal void XuLyPhim(KeyEventArgs e)
    {
        long rong = (long)VisibleRows * _perRow;
        long? toi = e.Alt ? null : e.KeyCode switch
        {
            Keys.Left => _cursor - _elem,
            Keys.Right => _cursor + _elem,
            Keys.Up => _cursor - _perRow,
            Keys.Down => _cursor + _perRow,
            Keys.PageUp => _cursor - rong,
            Keys.PageDown => _cursor + rong,
            Keys.Home => e.Control ? 0 : Math.Max(0, DauHang(HangCuaOffset(_cursor))),
            Keys.End => e.Control ? _data.LongLength - 1 : DauHang(HangCuaOffset(_cursor)) + _perRow - 1,
            _ => null,
        };
        if (toi is long o)
        {
            if (e.KeyCode is Keys.PageUp or Keys.PageDown) TopRow += e.KeyCode == Keys.PageUp ? -VisibleRows : VisibleRows;
            if (!e.Shift && _chon.Count > 0) DatChon(new(), false);
            DatConTro(o, e.Shift, true);
        }
        else if (!LenhPhim(e.KeyCode, e.Control, e.Alt, e.Shift)) return;
        e.Handled = e.SuppressKeyPress = true;
    }

    private bool LenhPhim(Keys k, bool ctrl, bool alt, bool shift)
    {
        bool tron = !ctrl && !alt;
        switch (k)
        {
            case Keys.Enter when tron && !shift: SuaTaiCho?.Invoke(); return true;
            case Keys.Delete when tron && !shift: BoChon(); return true;
            case Keys.Insert when tron && !shift: Chon(_cursor, _cursor); return true;
            case Keys.Add or Keys.Oemplus when ctrl && alt: BoChonMoc?.Invoke(1); return true;
            case Keys.Subtract or Keys.OemMinus when ctrl && alt: BoChonMoc?.Invoke(-1); return true;
            case Keys.D0 or Keys.NumPad0 when ctrl && alt: BoChonMoc?.Invoke(2); return true;
            case Keys.Add or Keys.Oemplus when ctrl: Bump?.Invoke(1); return true;
            case Keys.Subtract or Keys.OemMinus when ctrl: Bump?.Invoke(-1); return true;
            case Keys.E when tron && !shift: NhayChoKhacBao(0); return true;
            case Keys.L when tron && !shift: NhayChoKhacBao(2); return true;
            case Keys.V or Keys.N when tron:
                int h = k == Keys.V ? -1 : 1;
                if (shift) BuocGhiChu?.Invoke(h); else NhayChoKhacBao(h);
                return true;
            case Keys.C when tron: (shift ? KhoangChecksum : CheckChecksum)?.Invoke(); return true;
            case Keys.F when tron: DetectMap?.Invoke(shift); return true;
            case Keys.J when tron && !shift: JumpPointer?.Invoke(); return true;
        }
        return false;
    }

    /// <summary>A digit opens the owner's in-place editor and becomes its first character; other
    /// characters go to <see cref="PhimLenh"/>.</summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        char k = e.KeyChar;
        if (e.Handled || char.IsControl(k)) return;
        if (k is >= '0' and <= '9' && SuaTaiCho != null)
        {
            var cu = Controls.OfType<TextBoxBase>().ToList();
            SuaTaiCho();
            if (Controls.OfType<TextBoxBase>().FirstOrDefault(t => !cu.Contains(t)) is { } o) o.SelectedText = k.ToString();
            e.Handled = true;
        }
        else if (PhimLenh?.Invoke(k) == true) e.Handled = true;
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); VeLai(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); VeLai(); }

    // ======================================================================== mouse
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CanFocus) Focus();
        if (ConTroSauBam >= 0)
        {
            long sau = ConTroSauBam;
            ConTroSauBam = -1;
            DatConTro(sau, false, true);
            return;
        }
        long off = ChamTai(e.Location).Off;
        if (e.Button == MouseButtons.Left)
        {
            if (GanVachCot(e.Location)) { _keoVach = true; Capture = true; return; }
            if (off < 0) return;
            if ((ModifierKeys & Keys.Shift) != 0) { DatConTro(off, true, false); return; }
            _keo = true; _daKeo = false;
            DatConTro(off, false, false);
        }
        else if (e.Button == MouseButtons.Right && off >= 0 && !LaOChon(off)) DatConTro(off, false, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_keoVach)
        {
            int n = Math.Max(1, Math.Min(4096 / _elem, SoOTruocX(e.X)));
            if (n * _elem != _perRow) PerRow = n * _elem;
            return;
        }
        if (e.Button == MouseButtons.None) { Cursor = GanVachCot(e.Location) ? Cursors.VSplit : Cursors.Default; return; }
        if (!_keo || e.Button != MouseButtons.Left) return;
        // Dragging past the top or the bottom scrolls.
        int day = Le + VisibleRows * _lh;
        if (e.Y < Le) TopRow--; else if (e.Y >= day) TopRow++;
        long off = ChamTai(new Point(e.X, Math.Max(Le, Math.Min(e.Y, day - 1))), true).Off;
        if (off >= 0 && off != _cursor) { _daKeo = true; KeoChon(_neo, off); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _keoVach) { _keoVach = false; Capture = false; KeoVachCot?.Invoke(); }
        else if (e.Button == MouseButtons.Left && _keo)
        {
            _keo = false;
            // A click without a drag clears the selection.
            if (!_daKeo) BoChon(); else KeoChonXong?.Invoke();
        }
        else if (e.Button == MouseButtons.Right && ChamTai(e.Location) is var (vung, o) && vung != VungHex.Ngoai)
            ChuotPhai?.Invoke(vung == VungHex.DuLieu && LaOChon(o) ? VungHex.DaChon : vung, e.Location);
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && ChamTai(e.Location).Off >= 0 && MapTaiConTro is { } m) OpenMap?.Invoke(m);
    }

    /// <summary>Wheel scrolls (Shift: pages); Ctrl zooms the font, Ctrl+Shift jumps between
    /// differences, Alt steps the value.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var k = ModifierKeys;
        bool ctrl = (k & Keys.Control) != 0, shift = (k & Keys.Shift) != 0;
        if (ctrl && !shift)
        {
            float pt = CoSauLan(_coChu, e.Delta);
            if (FontSizeChanged != null) FontSizeChanged(pt); else FontPt = pt;
            return;
        }
        int nac = NacLan(ref _duLan, e.Delta);
        if (nac == 0) return;
        if (ctrl) { for (int i = 0; i < Math.Abs(nac) && NhayChoKhacBao(nac > 0 ? -1 : 1); i++) { } }
        else if ((k & Keys.Alt) != 0) Bump?.Invoke(nac);
        else TopRow -= (long)nac * (shift ? VisibleRows : 3);
    }
}
