namespace SolbeVel.Map;

/// <summary>
/// The overview chart over the whole image, offset 0 at the left edge and the image end at the
/// right. Lanes from the top: maps of 8-bit, 16-bit, 32-bit and other cells, then the bytes no
/// source record covers (text images) and, when a reference is set, the bytes that differ from it.
/// Dark is background: no readable map there. A click jumps to the offset; hovering reports the
/// address and the maps under the pointer.
/// </summary>
internal sealed class BieuDoTongQuan : Control
{
    private const int SO_LAN_MAP = 4;
    private long _dai;
    private uint _nen;
    private readonly List<(int Lan, long Start, long End, string Ten)> _maps = [];
    private List<(long Start, long End)> _khongPhu = [];
    private List<(long Start, long End)>? _khac;

    internal event Action<long>? Nhay;
    internal event Action<string>? DiaChi;

    internal BieuDoTongQuan()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        BackColor = Color.Black;
    }

    /// <summary>Some bytes of the image lie outside every source record.</summary>
    internal bool CoKhoangKhongPhu => _khongPhu.Count > 0;

    /// <summary>Spans of bytes that differ from the reference; null without a reference.</summary>
    internal IReadOnlyList<(long Start, long End)>? KhacBiet => _khac;

    /// <summary>The image's length, its display base, its maps and, for text images, the spans its
    /// records cover (half-open); null coverage means everything is covered.</summary>
    internal void DatDuLieu(long length, uint displayBase, IEnumerable<OlsMap> maps, IReadOnlyList<(long Start, long End)>? coverage)
    {
        _dai = Math.Max(0, length);
        _nen = displayBase;
        _maps.Clear();
        foreach (var m in maps ?? [])
            if (m != null && m.KhongDocDuoc == null && m.ByteLen > 0 && m.Addr < _dai)
                _maps.Add((m.Bit ? 3 : m.Elem switch { 1 => 0, 2 => 1, 4 => 2, _ => 3 }, m.Addr, Math.Min(_dai, (long)m.Addr + m.ByteLen), m.Name));
        // Uncovered = the gaps between the covered spans, in address order.
        _khongPhu = [];
        if (coverage != null)
        {
            long tu = 0;
            foreach (var (s, e) in coverage.OrderBy(k => k.Start))
            {
                if (s > tu) _khongPhu.Add((tu, Math.Min(s, _dai)));
                tu = Math.Max(tu, e);
                if (tu >= _dai) break;
            }
            if (tu < _dai) _khongPhu.Add((tu, _dai));
            _khongPhu.RemoveAll(k => k.End <= k.Start);
        }
        Invalidate();
    }

    /// <summary>
    /// The image and the reference to compare it with; only bytes inside <paramref name="mien"/>
    /// (half-open, the whole common length when null) count. A null reference removes the lane.
    /// </summary>
    internal void DatMoc(byte[]? anh, byte[]? moc, (long Start, long End)? mien)
    {
        _khac = null;
        if (anh != null && moc != null)
        {
            _khac = [];
            long het = Math.Min(anh.Length, moc.Length), tu = Math.Max(0, mien?.Start ?? 0), den = Math.Min(het, mien?.End ?? het);
            for (long i = tu; i < den; i++)
            {
                if (anh[i] == moc[i]) continue;
                long j = i;
                while (j < den && anh[j] != moc[j]) j++;
                _khac.Add((i, j));
                i = j;
            }
        }
        Invalidate();
    }

    private int SoLan => SO_LAN_MAP + (CoKhoangKhongPhu ? 1 : 0) + (_khac != null ? 1 : 0);

    private Rectangle KhungLan(int lan)
    {
        int cao = Math.Max(1, Height / SoLan), ke = Math.Max(1, Ui.Dp(this, 2));
        return new Rectangle(0, lan * cao + ke / 2, Width, Math.Max(1, cao - ke));
    }

    /// <summary>Byte offset at pixel column <paramref name="x"/>, -1 without an image.</summary>
    internal long OffsetTai(int x) => _dai <= 0 || Width <= 0 ? -1 : Math.Clamp(x * _dai / Width, 0, _dai - 1);

    private (int X, int Rong) Cot(long tu, long den)
    {
        int x1 = (int)(tu * Width / _dai), x2 = (int)((den * Width + _dai - 1) / _dai);
        return (x1, Math.Max(1, x2 - x1));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_dai <= 0) return;
        using var toi = new SolidBrush(Color.FromArgb(64, 64, 64));
        for (int l = 0; l < SoLan; l++) g.FillRectangle(toi, KhungLan(l));
        var mau = new[] { LopKhoi.Map8, LopKhoi.Map16, LopKhoi.Map32, LopKhoi.Recognized }.Select(k => new SolidBrush(BanDoTongQuan.MauO(k))).ToArray();
        try
        {
            foreach (var (lan, s, en, _) in _maps) Ve(mau[lan], lan, s, en);
        }
        finally { foreach (var b in mau) b.Dispose(); }
        using (var xam = new SolidBrush(Color.FromArgb(176, 176, 176)))
            foreach (var (s, en) in _khongPhu) Ve(xam, SO_LAN_MAP, s, en);
        using (var khac = new SolidBrush(Color.FromArgb(255, 64, 64)))
            foreach (var (s, en) in _khac ?? []) Ve(khac, SoLan - 1, s, en);

        void Ve(Brush b, int lan, long tu, long den)
        {
            var (x, rong) = Cot(tu, den);
            var k = KhungLan(lan);
            g.FillRectangle(b, x, k.Y, rong, k.Height);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        long off = OffsetTai(e.X);
        if (off < 0) return;
        // The bytes under the pointer's pixel column; the maps of the lane under it are named.
        long den = Math.Max(off + 1, OffsetTai(e.X + 1));
        int lan = Math.Max(0, e.Y) / Math.Max(1, Height / SoLan);
        var ten = _maps.Where(m => m.Lan == lan && m.Start < den && m.End > off).Select(m => m.Ten).Distinct().Take(3);
        DiaChi?.Invoke(string.Join(" · ", new[] { $"0x{_nen + off:X}" }.Concat(ten)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        long off = OffsetTai(e.X);
        if (e.Button == MouseButtons.Left && off >= 0) Nhay?.Invoke(off);
    }
}
