using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Sơ đồ toàn cảnh của file. Mỗi ô được tô theo loại vùng chiếm nhiều nhất — chỗ nào xanh lá là chỗ đó có khả năng đang chứa bản đồ cần tìm.
///
/// Mỗi hàng có <see cref="COT"/> ô, mỗi ô biểu diễn <see cref="ByteMoiO"/> byte. Tỷ lệ không cố định mà co dần cho vừa chiều cao.
/// </summary>
internal sealed class BanDoTongQuan : Control
{
    /// <summary>
    /// Each row holds 64 cells, so one row covers 64 × ByteMoiO bytes, e.g. 16384 bytes at 256 per
    /// cell.
    /// </summary>
    internal const int COT = 64;
    internal int ByteMoiO { get; private set; } = 256;

    private long _length;
    private uint _base;

    internal static Color MauO(LopKhoi l) => l switch
    {
        LopKhoi.Map8 => Color.FromArgb(192, 0, 0),
        LopKhoi.Map16 => Color.FromArgb(192, 0, 192),
        LopKhoi.Map32 => Color.FromArgb(150, 71, 0),
        LopKhoi.Possible => Color.FromArgb(0, 128, 0),
        LopKhoi.Recognized => Color.FromArgb(128, 128, 255),
        LopKhoi.Empty => Color.FromArgb(64, 64, 64),
        LopKhoi.ProgramCode => Color.FromArgb(0, 128, 128),
        _ => Color.FromArgb(128, 128, 0),
    };

    /// <summary>
    /// Pha màu nửa với xám 128 — dùng cho các dải 4 hàng xen kẽ để mắt dễ bám hàng.
    /// </summary>
    internal static Color Pha(Color c) => Color.FromArgb((c.R + 128) / 2, (c.G + 128) / 2, (c.B + 128) / 2);

    /// <summary>Bấm chuột trái: offset byte của ô được bấm.</summary>
    internal event Action<long>? Nhay;
    /// <summary>Rê chuột: báo địa chỉ và loại vùng của ô dưới con trỏ.</summary>
    internal event Action<string>? DiaChi;

    /// <summary>
    /// One entry per 256 bytes of the file; LopCuaO relies on that spacing when it merges entries
    /// into a cell.
    /// </summary>
    private LopKhoi[] _lop = Array.Empty<LopKhoi>();

    internal BanDoTongQuan()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        BackColor = Color.Black;
    }

    /// <summary>Cạnh một ô tính bằng pixel, co theo DPI.</summary>
    internal int CoO => Math.Max(1, Ui.Dp(this, 1));

    /// <summary>
    /// A null array is treated as empty, so painting then draws nothing; the scale is recomputed
    /// before repainting.
    /// </summary>
    internal void DatLop(LopKhoi[] lop, long length, uint displayBase)
    {
        _lop = lop ?? Array.Empty<LopKhoi>();
        _length = length;
        _base = displayBase;
        TinhTyLe();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        TinhTyLe();
    }

    private void TinhTyLe()
    {
        int bpc = 256;                                 // byte trên mỗi ô: bắt đầu 256, gấp đôi đến khi vừa chiều cao
        // Doubles until the rows fit the height, capped at 2^24 bytes per cell; with zero length
        // or height the scale stays at 256. At 1 MB and 300 px with 1 px cells: 256 gives 64 rows,
        // which already fits.
        while (_length > 0 && Height > 0 && SoHang(bpc) * CoO > Height && bpc < 1 << 24)
        {
            bpc *= 2;
        }
        ByteMoiO = bpc;
    }

    /// <summary>
    /// Ceiling division so a partly filled last row still counts, e.g. 20000 bytes at 256 gives 2
    /// rows.
    /// </summary>
    private long SoHang(int bpc) => (_length + bpc * COT - 1) / (bpc * COT);

    /// <summary>Loại của ô thứ <paramref name="o"/>: loại xuất hiện nhiều nhất trong các phần tử mà ô gộp lại.</summary>
    internal LopKhoi LopCuaO(long o)
    {
        // gop is how many 256-byte entries a cell covers; ByteMoiO is always 256 times a power of
        // two, so the division is exact.
        int gop = ByteMoiO / 256;
        long bit = o * gop;
        if (bit >= _lop.Length)
        {
            return LopKhoi.Empty;
        }
        if (gop == 1)
        {
            return _lop[bit];
        }
        // Indexing by the enum's byte value assumes LopKhoi values stay within 0..7.
        int[] dem = new int[8];
        for (long i = bit; i < Math.Min(_lop.Length, bit + gop); i++)
        {
            dem[(byte)_lop[i]]++;
        }
        int tl = 0;
        // Ties go to the lower enum value because only a strictly larger count replaces the
        // leader.
        for (int i = 1; i < 8; i++)
        {
            if (dem[i] > dem[tl])
            {
                tl = i;
            }
        }
        return (LopKhoi)(byte)tl;
    }

    private int Trai => Math.Max(0, (Width - COT * CoO) / 2);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Color.Black);
        if (_length <= 0 || _lop.Length == 0)
        {
            return;
        }
        int o = CoO;
        int trai = Trai;
        long hang = SoHang(ByteMoiO);
        // moiO is the number of cells that hold real bytes; cells beyond it in the last row are
        // left unpainted.
        long moiO = (_length + ByteMoiO - 1) / ByteMoiO;
        using SolidBrush den = new(Color.FromArgb(64, 64, 64));
        // Brushes are cached per colour so each colour is created once per paint, and all are
        // disposed in the finally block.
        Dictionary<Color, SolidBrush> palt = new();
        SolidBrush Brush(Color c)
        {
            if (!palt.TryGetValue(c, out SolidBrush? b))
            {
                palt[c] = b = new SolidBrush(c);
            }
            return b;
        }
        try
        {
            // Rows below the visible height are skipped, although the scale is normally chosen so
            // that they fit.
            for (long h = 0; h < hang && h * o < Height; h++)
            {
                // Rows 4 to 7, 12 to 15 and so on form the muted bands.
                bool le = h / 4 % 2 == 1;   // band 4 rows — làn đường, không phải xen kẽ từng hàng
                if (le)
                {
                    g.FillRectangle(den, 0, (int)(h * o), Width, o);   // nhuộm cả hàng trước — ô trống vẫn nhìn ra làn đường
                }
                for (int c = 0; c < COT; c++)
                {
                    long cot = h * COT + c;
                    if (cot >= moiO)
                    {
                        break;
                    }
                    Color m = MauO(LopCuaO(cot));
                    g.FillRectangle(Brush(le ? Pha(m) : m), trai + c * o, (int)(h * o), o, o);
                }
            }
        }
        finally
        {
            foreach (SolidBrush b in palt.Values)
            {
                b.Dispose();
            }
        }
    }

    /// <summary>Offset byte của một điểm trên sơ đồ, -1 nếu ngoài vùng byte thực tế (lấp chỗ trống cuối hàng 64).</summary>
    internal long OffsetTai(int x, int y)
    {
        int o = CoO;
        // The position is read through Trai, so the horizontal centring used for painting must
        // match it, or clicks land on the wrong cell.
        int cot = (x - Trai) / o;
        if (_length <= 0 || x < Trai || cot >= COT || y < 0)
        {
            return -1;
        }
        // y is not checked against the row count; clicks below the last row give an offset past
        // _length and so return -1.
        long onho = (y / o) * COT + cot;
        long bit = onho * ByteMoiO;
        return bit < _length ? bit : -1;
    }

    internal static string TenLop(LopKhoi l) => l switch
    {
        LopKhoi.Map8 => "8 bit mapdata",
        LopKhoi.Map16 => "16 bit mapdata",
        LopKhoi.Map32 => "32 bit mapdata",
        LopKhoi.Possible => "Possible maps",
        LopKhoi.Recognized => "Recognized maps",
        LopKhoi.Empty => "Empty areas",
        LopKhoi.ProgramCode => "Program code",
        _ => "Unrecognized areas",
    };

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        long bit = OffsetTai(e.X, e.Y);
        if (bit >= 0)
        {
            // The display base only shifts the address shown; the offset given to LopCuaO stays
            // relative to the file.
            DiaChi?.Invoke($"0x{_base + bit:X} · {TenLop(LopCuaO(bit / ByteMoiO))}");
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        long bit = OffsetTai(e.X, e.Y);
        if (e.Button == MouseButtons.Left && bit >= 0)
        {
            Nhay?.Invoke(bit);
        }
    }
}
