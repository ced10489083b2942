/*
 * Builds four 32x32 custom mouse cursors on first use and keeps them in static fields. Each cursor
 * property hands a drawing callback and a hotspot to Tao, which paints onto a transparent ARGB
 * bitmap, turns it into an icon handle, rewrites the icon info as a cursor with that hotspot, and
 * frees the intermediate Win32 handles. Every stroke goes through Net, so shapes keep a white halo
 * around a black core.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Con trỏ 2D tự vẽ để khớp đáy chỉ thị trong OLS.</summary>
internal static class ConTro2d
{
	/// <summary>
	/// Whatever Tao returns, including Cursors.Default after a failure, is stored by ??= and never
	/// rebuilt.
	/// </summary>
	private static Cursor _dau;
	private static Cursor _cuoi;
	private static Cursor _vach;
	private static Cursor _trong;

	[StructLayout(LayoutKind.Sequential)]
	private struct ICONINFO
	{
		public bool fIcon; public int xHotspot; public int yHotspot;
		public nint hbmMask; public nint hbmColor;
	}
	[DllImport("user32.dll")]
	private static extern nint CreateIconIndirect(ref ICONINFO icon);
	[DllImport("user32.dll")]
	private static extern bool GetIconInfo(nint hIcon, out ICONINFO info);
	[DllImport("user32.dll")]
	private static extern bool DestroyIcon(nint hIcon);
	[DllImport("gdi32.dll")]
	private static extern bool DeleteObject(nint h);

	internal static Cursor Dau => _dau ??= Tao(g =>
	{
		Vach(g, 8);
		MuiTen(g, 22, 10, 11);
		Luoi(g, 13, 17);
	}, 8, 15);

	internal static Cursor Cuoi => _cuoi ??= Tao(g =>
	{
		Vach(g, 23);
		MuiTen(g, 9, 21, 11);
		Luoi(g, 6, 17);
	}, 23, 15);

	internal static Cursor VachHang => _vach ??= Tao(g =>
	{
		Vach(g, 15);
		MuiTen(g, 3, 13, 11);
		MuiTen(g, 27, 17, 11);
		Luoi(g, 10, 18);
	}, 15, 15);

	/// <summary>
	/// Hotspot (1, 1) is the tip of the pointer polygon drawn by MuiChi.
	/// </summary>
	internal static Cursor Trong => _trong ??= Tao(g =>
	{
		MuiChi(g);
		Luoi(g, 16, 13);
		MuiTen(g, 15, 30, 26, true);
	}, 1, 1);

	/// <summary>
	/// The 3-pixel white pen with square caps is drawn first, so the 1-pixel black stroke lands on
	/// top and every line is outlined in white.
	/// </summary>
	private static void Net(Graphics g, Action<System.Drawing.Pen> ve)
	{
		using (var ngoai = new System.Drawing.Pen(System.Drawing.Color.White, 3) { StartCap = System.Drawing.Drawing2D.LineCap.Square, EndCap = System.Drawing.Drawing2D.LineCap.Square })
			ve(ngoai);
		using (var trong = new System.Drawing.Pen(System.Drawing.Color.Black, 1))
			ve(trong);
	}

	private static void Vach(Graphics g, int x)
	{
		Net(g, p => g.DrawLine(p, x, 4, x, 27));
	}

	private static void MuiTen(Graphics g, int tu, int den, int y, bool haiDau = false)
	{
		// c is +1, -1 or 0 for the direction from tu to den, so the head strokes step 3 pixels
		// back toward tu; for Dau, tu = 22 and den = 10 give c = -1 and strokes from (10, 11) to
		// (13, 8) and (13, 14).
		var c = Math.Sign(den - tu);
		Net(g, p =>
		{
			g.DrawLine(p, tu, y, den, y);
			g.DrawLine(p, den, y, den - 3 * c, y - 3);
			g.DrawLine(p, den, y, den - 3 * c, y + 3);
			if (haiDau)
			{
				g.DrawLine(p, tu, y, tu + 3 * c, y - 3);
				g.DrawLine(p, tu, y, tu + 3 * c, y + 3);
			}
		});
	}

	private static void Luoi(Graphics g, int x, int y)
	{
		using var nen = new System.Drawing.SolidBrush(System.Drawing.Color.White);
		g.FillRectangle(nen, x - 1, y - 1, 15, 11);
		using var but = new System.Drawing.Pen(System.Drawing.Color.Black);
		g.DrawRectangle(but, x, y, 12, 8);
		for (var i = 1; i < 4; i++)
			g.DrawLine(but, x + 3 * i, y + 2, x + 3 * i, y + 6);
		g.DrawLine(but, x + 2, y + 4, x + 10, y + 4);
	}

	private static void MuiChi(Graphics g)
	{
		System.Drawing.Point[] tamGiac = [new(1, 1), new(1, 17), new(5, 13), new(8, 20), new(10, 19), new(7, 12), new(12, 12)];
		using (var nen = new System.Drawing.SolidBrush(System.Drawing.Color.White))
			g.FillPolygon(nen, tamGiac);
		using var viemen = new System.Drawing.Pen(System.Drawing.Color.Black);
		g.DrawPolygon(viemen, tamGiac);
	}

	private static Cursor Tao(Action<Graphics> ve, int hx, int hy)
	{
		try
		{
			using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			using (var g = Graphics.FromImage(bmp))
			{
				g.Clear(System.Drawing.Color.Transparent);
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
				ve(g);
			}
			var hIcon = bmp.GetHicon();
			try
			{
				// GetIconInfo hands back its own mask and color bitmaps, which the inner finally
				// deletes once CreateIconIndirect has built the cursor from them.
				if (!GetIconInfo(hIcon, out var info))
					return Cursors.Default;
				try
				{
					// With fIcon false, CreateIconIndirect builds a cursor, and only then are the
					// hotspot fields used.
					info.fIcon = false;
					info.xHotspot = hx;
					info.yHotspot = hy;
					var con = CreateIconIndirect(ref info);
					return con != nint.Zero ? new Cursor(con) : Cursors.Default;
				}
				finally
				{
					DeleteObject(info.hbmColor);
					DeleteObject(info.hbmMask);
				}
			}
			finally
			{
				DestroyIcon(hIcon);
			}
		}
		catch (ExternalException)
		{
			return Cursors.Default;
		}
	}
}
