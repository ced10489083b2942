using System.Runtime.CompilerServices;

namespace SolbeVel.Map;

/// <summary>Vẽ lưới biểu tượng ra ảnh và gắn ảnh vào mục menu / nút, theo bảng màu của giao diện.</summary>
internal static partial class MapIcons
{
    /// <summary>
    /// What an item's icon was last drawn from. Hinh is null for buttons that draw their own icon
    /// (NutKiHieu, NutTim): for them only the theme seen last is kept.
    /// </summary>
    private sealed class HinhMuc
    {
        internal Func<Luoi>? Hinh;
        internal Luoi? DaVe;
        internal int Co, Kieu = -1;
        internal Bitmap? Anh, Xam;
    }

    private static readonly ConditionalWeakTable<ToolStripItem, HinhMuc> Muc = new();

    /// <summary>The palette in use: classic, Mirovia light or Mirovia dark.</summary>
    private static int KieuMau => !MiroviaTheme.IconMirovia ? 0 : MiroviaTheme.Dark ? 2 : 1;

    /// <summary>
    /// A square image co x co. The grid is scaled as a 16x16 icon (a larger grid by its longer side)
    /// and centred, so a 13x11 grid keeps its pixels at 16 and grows with co at higher DPI.
    /// forDisabled gives the greyed form.
    /// </summary>
    internal static Bitmap Raster(Luoi luoi, int co, bool forDisabled = false)
        => VeAnh(luoi, co, co, co / (float)Math.Max(16, Math.Max(luoi.W, luoi.H)), forDisabled ? MauXam : MauThuong);

    /// <summary>A strip cao pixels high; the width follows the grid's aspect (64x16 at 16 gives 64).</summary>
    internal static Bitmap RasterNgang(Luoi luoi, int cao)
    {
        var k = cao / (float)luoi.H;
        return VeAnh(luoi, (int)Math.Round(luoi.W * k), cao, k, MauThuong);
    }

    /// <summary>The shape only, every drawn pixel in one colour (a flat disabled shadow).</summary>
    internal static Bitmap BongPhang(Luoi luoi, int co, Color mau)
        => VeAnh(luoi, co, co, co / (float)Math.Max(16, Math.Max(luoi.W, luoi.H)), _ => mau);

    /// <summary>
    /// Gives the item the icon drawn from hinh, sized to its owner's image size, and keeps hinh so
    /// RefreshTheme can redraw it in another palette or size. Calling it again replaces the figure.
    /// </summary>
    internal static T GanHinh<T>(this T muc, Func<Luoi> hinh) where T : ToolStripItem
    {
        if (!Muc.TryGetValue(muc, out var m))
        {
            Muc.Add(muc, m = new HinhMuc());
            // Menu items are built before they join a menu, so the size is known only then.
            muc.OwnerChanged += (_, _) => VeMuc(muc, m, false);
        }
        m.Hinh = hinh;
        VeMuc(muc, m, true);
        return muc;
    }

    /// <summary>A two-way icon passed whole (() => MapIcons.PhongTo): the item shows the "on" form.</summary>
    internal static T GanHinh<T>(this T muc, Func<Func<bool, Luoi>> hinh) where T : ToolStripItem
        => muc.GanHinh(() => hinh()(true));

    /// <summary>
    /// Brings the item's icon in line with the current palette, size and figure: icons set by
    /// GanHinh are redrawn when one of them changed, NutKiHieu and NutTim redraw themselves when
    /// the palette changed. Other items are left alone.
    /// </summary>
    internal static void RefreshTheme(ToolStripItem muc)
    {
        if (muc is NutKiHieu or NutTim)
        {
            var m = Muc.GetValue(muc, _ => new HinhMuc());
            if (m.Kieu == KieuMau) return;
            m.Kieu = KieuMau;
            if (muc is NutKiHieu k) k.VeLai(true); else ((NutTim)muc).RefreshIcon();
        }
        else if (Muc.TryGetValue(muc, out var h)) VeMuc(muc, h, false);
    }

    /// <summary>Takes back an icon that GanHinh set; an image set by anyone else stays.</summary>
    internal static void RemoveThemeIcon(ToolStripItem muc)
    {
        if (!Muc.TryGetValue(muc, out var m) || m.Hinh == null) return;
        if (muc.Image == m.Anh) muc.Image = null;
        m.Anh?.Dispose(); m.Xam?.Dispose();
        m.Hinh = null; m.DaVe = null; m.Anh = m.Xam = null; m.Kieu = -1;
    }

    /// <summary>
    /// The greyed icon of a disabled item, the same size as its image, or null when MapIcons
    /// knows no icon for it. Built once per drawing and kept with the item.
    /// </summary>
    internal static Image? AnhXamCua(ToolStripItem muc) => muc switch
    {
        NutKiHieu k => k.AnhXam,
        NutTim t => t.AnhXam,
        _ => Muc.TryGetValue(muc, out var m) && m.DaVe != null ? m.Xam ??= Raster(m.DaVe, m.Co, true) : null,
    };

    private static void VeMuc(ToolStripItem muc, HinhMuc m, bool buoc)
    {
        if (m.Hinh == null) return;
        var luoi = m.Hinh();
        // The owner's image size already follows its DPI; items without an owner yet get 16.
        int co = Math.Max(16, muc.Owner?.ImageScalingSize.Height ?? 16), kieu = KieuMau;
        if (!buoc && co == m.Co && kieu == m.Kieu && luoi.Giong(m.DaVe)) return;
        var cu = m.Anh; var cuXam = m.Xam;
        m.DaVe = luoi; m.Co = co; m.Kieu = kieu; m.Xam = null;
        // The new image goes in before the old ones are freed, so the item never paints a disposed one.
        muc.Image = m.Anh = Raster(luoi, co);
        cu?.Dispose(); cuXam?.Dispose();
    }

    /// <summary>
    /// Cell (x, y) covers the pixels from round(x*k) to round((x+1)*k), at least one, so lines keep
    /// their place at any scale; '\0' cells stay transparent.
    /// </summary>
    private static Bitmap VeAnh(Luoi luoi, int rong, int cao, float k, Func<char, Color> mau)
    {
        var anh = new Bitmap(Math.Max(1, rong), Math.Max(1, cao));
        int ox = (rong - (int)Math.Round(luoi.W * k)) / 2, oy = (cao - (int)Math.Round(luoi.H * k)) / 2;
        var buts = new Dictionary<char, SolidBrush>();
        try
        {
            using var g = Graphics.FromImage(anh);
            for (int y = 0; y < luoi.H; y++)
                for (int x = 0; x < luoi.W; x++)
                {
                    var c = luoi[x, y];
                    if (c == '\0') continue;
                    if (!buts.TryGetValue(c, out var but)) buts[c] = but = new SolidBrush(mau(c));
                    int x0 = ox + (int)Math.Round(x * k), y0 = oy + (int)Math.Round(y * k);
                    g.FillRectangle(but, x0, y0, Math.Max(1, ox + (int)Math.Round((x + 1) * k) - x0), Math.Max(1, oy + (int)Math.Round((y + 1) * k) - y0));
                }
        }
        finally
        {
            foreach (var but in buts.Values) but.Dispose();
        }
        return anh;
    }

    private static Color MauThuong(char c) => MiroviaTheme.Icon(c, MauCoDien(c));

    /// <summary>Disabled: the colour's brightness as grey at 45 % opacity, dim on light and dark ground.</summary>
    private static Color MauXam(char c)
    {
        var m = MauThuong(c);
        var xam = (m.R * 299 + m.G * 587 + m.B * 114) / 1000;
        return Color.FromArgb(115, xam, xam, xam);
    }

    /// <summary>The classic colours of the one-letter codes, used as they are outside the Mirovia palette.</summary>
    private static Color MauCoDien(char c) => c switch
    {
        'N' => Color.Navy,
        'u' or 'b' => Color.Blue,
        'v' => Color.Green,
        'z' => Color.Maroon,
        'r' => Color.Red,
        'g' or 'q' => Color.Gray,
        'y' => Color.Yellow,
        'w' => Color.White,
        _ => Color.Black,
    };
}
