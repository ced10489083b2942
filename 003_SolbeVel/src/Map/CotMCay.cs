/*
 * Paints small pixel-art markers into a grid cell, scaled by an integer pixel size p, or a digit
 * for markers 200 to 209. KyHieu picks the symbol kind from a map's marker number, comment, factor
 * and offset, and Ve draws it centered in the cell. Numbers in MauCo reuse the flag pattern Co
 * recolored, while those in HinhKhac carry their own pattern, palette string and colors.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Ký hiệu marker cột `M N`, dùng cho lưới overview.</summary>
internal static class CotMCay
{
	/// <summary>
	/// Splits a 0xRRGGBB value into an opaque Color; 0x808000 gives (128, 128, 0).
	/// </summary>
	private static Color Mau(int rgb) => Color.FromArgb(rgb >> 16 & 0xff, rgb >> 8 & 0xff, rgb & 0xff);

	private static (Color ChinhGiua, Color Vien)? MauCo(byte so) => so switch
	{
		1 => (Do, DoSam),
		2 => (Mau(0x0000FF), Mau(0x000080)),
		3 => (Mau(0x00FF00), Mau(0x008000)),
		4 => (Mau(0xFFFF00), Mau(0x808000)),
		5 => (Mau(0xF916DD), Mau(0x800080)),
		13 => (Mau(0xFFAE01), Mau(0x805700)),
		_ => null,
	};

	/// <summary>
	/// 8 by 10 pattern: X is painted gray, R the main color, r the second color, spaces stay
	/// unpainted.
	/// </summary>
	private static readonly string[] Co =
	[
		"X       ",
		"XRrR    ",
		"XRrRr   ",
		"XRrRrRRr",
		"XRrRrRRr",
		"Xr rrRr ",
		"X   rr  ",
		"X       ",
		"X       ",
		"X       ",
	];

	/// <summary>
	/// Each character's index in the palette string picks its color, so with "Gg" G uses 0x00FF00
	/// and g 0x008000; characters outside the palette, such as spaces, are skipped.
	/// </summary>
	private static (string[] Hang, string BangMau, Color[] Mau)? HinhKhac(byte so) => so switch
	{
		6 => (["        ", "   R    ", "   R    ", "   R    ", "   R    ", "   R    ", "   R    ", "        ", "   R    ", "        "], "R", [Mau(0xFF0000)]),
		7 => (["   NN   ", "  N  N  ", "  N  N  ", "     N  ", "    N   ", "   N    ", "   N    ", "        ", "   N    ", "        "], "N", [Mau(0x000080)]),
		8 => (["        ", "       G", "      Gg", "     Gg ", "G   Gg  ", "gG  Gg  ", " gGGg   ", "  gGg   ", "   g    ", "        "], "Gg", [Mau(0x00FF00), Mau(0x008000)]),
		9 => (["        ", "   o    ", "   o    ", "  oYo   ", "ooYYYoo ", " oYYYo  ", "  ooo   ", " oo oo  ", "oo   oo ", "        "], "Yo", [Mau(0xFFFF00), Mau(0x808000)]),
		10 => (["        ", " RR  RR ", "RRRRRRRR", "RRRRRRRR", "RRRRRRRR", " RRRRRR ", "  RRRR  ", "   RR   ", "        ", "        "], "R", [Mau(0xFF0000)]),
		11 => (["        ", "  oooo  ", " oYYYYo ", "oYNYYNYo", "oYYYYYYo", "oYNYYNYo", "oYYNNYYo", " oYYYYo ", "  oooo  ", "        "], "YoN", [Mau(0xFFFF00), Mau(0x808000), Mau(0x000080)]),
		12 => (["        ", "  oooo  ", " oYYYYo ", "oYNYYNYo", "oYYYYYYo", "oYYNNYYo", "oYNYYNYo", " oYYYYo ", "  oooo  ", "        "], "YoN", [Mau(0xFFFF00), Mau(0x808000), Mau(0x000080)]),
		14 => (["  XXXK  ", " XXKXXK ", "XXK  XXK", "XK    XK", "KK    KK", "TTTTTTtT", "TTTTTTTt", "TTTKKTTt", "TTTKXTTt", "Tttttttt"], "XKTt", [Mau(0x808080), Mau(0x404040), Mau(0xEDC87E), Mau(0xAA8F5A)]),
		_ => null,
	};

	/// <summary>Marker `M N` tại toàn bộ vùng ô trong settings OLS.</summary>
	internal static bool VeDuoc(byte so) =>
		(so >= 1 && so <= 14) || (so >= 200 && so <= 209);

	/// <summary>
	/// A number outside VeDuoc gives GhiChu when a comment exists, otherwise HeSo, unless factor is
	/// 1 and offset 0, which gives no symbol.
	/// </summary>
	internal static KyHieuCotM KyHieu(OlsMap m) =>
   m == null ? KyHieuCotM.Khong
       : !VeDuoc(m.SoMarker) ? (string.IsNullOrEmpty(m.Comment) ? (m.Factor == 1 && m.Offset == 0 ? KyHieuCotM.Khong : KyHieuCotM.HeSo) : KyHieuCotM.GhiChu)
       : KyHieuCotM.Co;

	/// <summary>Vẽ marker vừa khít <paramref name="o"/>, không có viền ngoài.</summary>
	internal static void Ve(Graphics g, KyHieuCotM k, Rectangle o, int p) =>
   Ve(g, k, o, p, 1, null, Color.Empty);

	/// <summary>Vẽ marker; loại 200-209 dùng đúng cửa sổ TextRenderer của OLS.</summary>
	internal static void Ve(Graphics g, KyHieuCotM k, Rectangle o, int p, byte soMarker, Font font, Color mauChu)
	{
		p = Math.Max(1, p);
		var tamX = o.X + o.Width / 2;
		var tamY = o.Y + o.Height / 2;
		switch (k)
		{
			case KyHieuCotM.Co:
				// Shifting by 4p and 5p centers the 8 by 10 pattern: a 20 by 20 cell at the origin
				// with p = 2 has center (10, 10) and puts the pattern at (2, 0) through (17, 19).
				var gocX = tamX - 4 * p;
				var gocY = tamY - 5 * p;
				if (soMarker is >= 200 and <= 209 && font != null)
				{
					// Marker 203 becomes the text "3", drawn from gocX to the cell's right edge in
					// mauChu, or lime when mauChu is empty.
					TextRenderer.DrawText(g, ((char)('0' + soMarker - 200)).ToString(), font,
						new Rectangle(gocX, o.Y, Math.Max(1, o.Right - gocX), o.Height),
						mauChu.IsEmpty ? Color.Lime : mauChu,
						TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
					break;
				}
				// Numbers 1 to 14 each fall in exactly one of MauCo or HinhKhac; 200 to 209
				// without a font match neither and draw nothing.
				if (MauCo(soMarker) is (var chinhGiua, var vien))
				{
					using var cachVien = new SolidBrush(CanCo);
					using var brushGiua = new SolidBrush(chinhGiua);
					using var brushVien = new SolidBrush(vien);
					for (var y = 0; y < Co.Length; y++)
					for (var x = 0; x < Co[y].Length; x++)
						if (Co[y][x] switch { 'X' => cachVien, 'R' => brushGiua, 'r' => brushVien, _ => null } is { } brush)
							g.FillRectangle(brush, gocX + x * p, gocY + y * p, p, p);
				}
				else if (HinhKhac(soMarker) is (var prototype, var bangMau, var mauKhac))
				{
					// Brushes are made one by one inside the try, so the null check in finally
					// disposes only those created before any failure.
					var brush = new SolidBrush[mauKhac.Length];
					try
					{
						for (var i = 0; i < mauKhac.Length; i++)
							brush[i] = new SolidBrush(mauKhac[i]);
						for (var y = 0; y < prototype.Length; y++)
						for (var x = 0; x < prototype[y].Length; x++)
						{
							var chi = bangMau.IndexOf(prototype[y][x]);
							if (chi >= 0)
								g.FillRectangle(brush[chi], gocX + x * p, gocY + y * p, p, p);
						}
					}
					finally
					{
						foreach (var cove in brush)
							cove?.Dispose();
					}
				}
				break;

			case KyHieuCotM.GhiChu:
				// Three bars 7p wide and p tall, at tamY - 2p, tamY and tamY + 2p.
				using (var brush = new SolidBrush(XanhGhiChu))
					for (var i = -1; i <= 1; i++)
						g.FillRectangle(brush, tamX - 3 * p, tamY + i * 2 * p, 7 * p, p);
				break;

			case KyHieuCotM.HeSo:
				// Horizontal and vertical strokes nine cells long cross at the center, and the
				// diagonals reach only three cells out, giving an eight-armed star.
				using (var brush = new SolidBrush(XanhHeSo))
					for (var i = -4; i <= 4; i++)
					{
						g.FillRectangle(brush, tamX, tamY + i * p, p, p);
						g.FillRectangle(brush, tamX + i * p, tamY, p, p);
						if (i != 0 && Math.Abs(i) <= 3)
						{
							g.FillRectangle(brush, tamX + i * p, tamY + i * p, p, p);
							g.FillRectangle(brush, tamX + i * p, tamY - i * p, p, p);
						}
					}
				break;
		}
	}

	internal static readonly Color CanCo = Color.FromArgb(128, 128, 128);
	internal static readonly Color Do = Color.FromArgb(255, 0, 0);
	internal static readonly Color DoSam = Color.FromArgb(128, 0, 0);
	internal static readonly Color XanhGhiChu = Color.FromArgb(0, 190, 0);
	internal static readonly Color XanhHeSo = Color.FromArgb(0, 76, 0);
}
