/*
 * Plots the HexView's data as a 2D line graph, with the element index running across and the
 * numeric value running up, and lets the user scroll, zoom and reshape the hex selection with the
 * mouse. Horizontal position is a byte offset (_dauOff), which is turned into element indices
 * through the row phase. Vertical position is the fraction of the full value range that lies below
 * the bottom edge (_yDuoiTi), at a zoom ZY. CapNhatThanhCuon re-clamps both positions and writes
 * them to the scroll bars under _datTuCode, so the bars' handlers do not echo the change back. In
 * map mode, which DatMap sets, values are scaled or come from GiaTriMap, and VeBanIn reuses Ve for
 * printing through the thread-static t_in flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map;

sealed class HexDo2d : Control
{
	/// <summary>
	/// True only while VeBanIn runs Ve. The static color properties and the text helpers switch to
	/// print output when it is set. Because the field is per thread, only painting on the printing
	/// thread sees it.
	/// </summary>
	[ThreadStatic]
	private static bool t_in;
	private readonly HexView _hex;

	/// <summary>
	/// Byte offset of the first plotted element. It is always on an element boundary, because every
	/// caller passes it through OffCuaO.
	/// </summary>
	private long _dauOff;

	/// <summary>
	/// Zoom in percent. _zoomX is the pixels per element times 100, and _zoomY is the vertical
	/// magnification of the full range outside map mode.
	/// </summary>
	private double _zoomX = 100, _zoomY = 100;
	/// <summary>
	/// Fraction of the full value range (DaiDu) that lies below the visible window, kept between 0
	/// and 1 - 100/ZY. For example, at ZY 400 the window shows a quarter of the range, so this
	/// value runs from 0 to 0.75.
	/// </summary>
	private double _yDuoiTi;

	private bool _noi = true, _luoi = true;

	/// <summary>
	/// Anchor offset for a plain click-drag selection; it stays -1 until the first click.
	/// </summary>
	private long _neo = -1;

	private readonly HScrollBar _hs = new HScrollBar { Dock = DockStyle.Bottom };
	private readonly VScrollBar _vs = new VScrollBar { Dock = DockStyle.Right };

	/// <summary>
	/// Map-mode scale factor, zoom relative to the map range, map range span and base span; all are
	/// set in DatMap.
	/// </summary>
	private double _heSo = 1, _zoomYMap = 100;
	private double _daiMap = 65536, _daiDayMap = 65536;
	/// <summary>
	/// True while CapNhatThanhCuon writes scroll bar values, so that both ValueChanged handlers
	/// ignore those writes.
	/// </summary>
	private bool _datTuCode;

	/// <summary>
	/// Optional value source in map mode. It takes an offset and whether to read the original
	/// bytes. When it is null, map values are NumAt times _heSo plus _doDoi.
	/// </summary>
	internal Func<long, bool, double>? GiaTriMap;

	/// <summary>
	/// Optional map-mode filter that decides whether a change direction at an offset gets colored.
	/// A null filter lets every direction through.
	/// </summary>
	internal Func<long, int, bool>? LocMauMap;

	private bool _map, _keo;

	private double _duoiMap, _doDoi;

	private readonly List<string> _nhanXVe = [];
	private string? _cotNhanKhoa;
	private int _cotNhanRong;

	/// <summary>
	/// Cached text metrics, which stay -1 until DoChu measures them.
	/// </summary>
	private int _chuCao = -1, _nhanXRong = -1;
	/// <summary>
	/// Minimum spacing between value labels in pixels at 96 DPI; BuocNhanY scales it by the actual
	/// DPI.
	/// </summary>
	internal const double NguongNhan2d = 16;
	/// <summary>
	/// When positive, replaces the end address that sets the digit count of the X labels.
	/// </summary>
	private long _cuoiAnhNhanX;
	/// <summary>
	/// State of a drag on the right-hand value scale: the y position and the zoom at mouse down.
	/// </summary>
	private bool _keoThangY;
	private int _yNhanThangY;
	private double _zNhanThangY;

	/// <summary>
	/// Kind of drag in progress. _daRe becomes true once the mouse leaves the system drag
	/// threshold, and the _...Keo fields snapshot the selection, Goc and view at mouse down.
	/// </summary>
	private ChoKeo2d _kieuKeo2d = ChoKeo2d.Khong;
	private bool _daRe;
	private Point _nhanTai;
	private long _o0Keo, _dauKeo, _cuoiKeo, _gocKeo, _dauOffKeo;
	/// <summary>
	/// Byte offset of the row divider grabbed in a VachHang drag, or -1 when none is grabbed.
	/// </summary>
	private long _vachKeo = -1;
	/// <summary>
	/// Wheel delta left over that HexView.NacLan has not yet turned into whole notches.
	/// </summary>
	private int _duLan;

	/// <summary>
	/// Number of elements scrolled per wheel notch when no modifier is held.
	/// </summary>
	internal const int ONacLan = 5;

	/// <summary>
	/// Optional replacement for the hex view's jump used by Ctrl+Shift+wheel. It is given a
	/// direction and returns whether it moved.
	/// </summary>
	internal Func<int, bool>? NhayKhacThay;
	/// <summary>
	/// Source of the modifier keys read during clicks and drags; it defaults to the live keyboard
	/// state.
	/// </summary>
	internal Func<Keys> PhimGiu = () => ModifierKeys;

	internal HexDo2d(HexView hex)
	{
		_hex = hex ?? throw new ArgumentNullException(nameof(hex));
		SetStyle(ControlStyles.AllPaintingInWmPaint
			| ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
			| ControlStyles.UserPaint | ControlStyles.Selectable, true);
		TabStop = true;
		BackColor = CNen;
		Font = Ui.Mono;

		// The scroll bars are docked children, and KhungVe subtracts their size from the drawing
		// area while they are visible.
		Controls.Add(_vs);
		Controls.Add(_hs);

		_hs.ValueChanged += (s, e) =>
		{
			if (_datTuCode)
				return;
			// The horizontal bar's value is an element index, so it is turned back into an aligned
			// byte offset.
			DatDauOff(OffCuaO(_hs.Value));
			Invalidate();
		};
		_vs.ValueChanged += (s, e) =>
		{
			if (_datTuCode)
				return;
			// The bar runs top-down while values run bottom-up, so its position is inverted; rong
			// is the largest Value it can reach. For example, LargeChange 16384 (ZY 400) gives
			// rong 49152, so Value 0 maps to _yDuoiTi 0.75 and Value 49152 maps to 0.
			int rong = Math.Max(1, _vs.Maximum - _vs.LargeChange + 1);
			_yDuoiTi = (1.0 - (double)_vs.Value / rong) * (1.0 - 100.0 / ZY);
			Invalidate();
		};

		// Element count and phase come from the hex view, so any invalidation there re-derives the
		// scroll ranges. A hidden graph skips this work and catches up in OnVisibleChanged.
		_hex.Invalidated += (s, e) =>
		{
			if (!Visible)
				return;
			CapNhatThanhCuon();
			Invalidate();
		};

		// A cursor move scrolls the graph so the cursor stays visible, unless the hex view reports
		// DangDoiMoc.
		_hex.CursorMoved += () =>
		{
			if (!Visible)
				return;
			if (!_hex.DangDoiMoc)
				DamBaoThayConTro();
			Invalidate();
		};
	}

	internal double ZoomX
	{
		get => _zoomX;
		// Setting this zooms X with the middle of the plot width as the fixed point.
		set => DatZoomX(value, Math.Max(0, (PhaiVe - KhungVe.Left) / 2));
	}

	internal int ZoomY
	{
		get => (int)Math.Round(_zoomY);
		set
		{
			// Snaps to the nearest BuocZoomY step and keeps the window centre fixed; giua is that
			// centre as a fraction of the range. In map mode the map zoom is rescaled so that it
			// equals the step relative to the base span.
			int g = GanNhat(BuocZoomY, value);
			if (g == _zoomY)
				return;
			double giua = _yDuoiTi + 50.0 / ZY;
			_zoomY = g;
			if (_map)
				_zoomYMap = g * _daiMap / _daiDayMap;
			_yDuoiTi = Kep(giua - 50.0 / ZY, 0, 1.0 - 100.0 / ZY);
			CapNhatThanhCuon();
			Invalidate();
			ZoomDoi?.Invoke();
		}
	}

	/// <summary>
	/// Zoom as the user sees it: in map mode it is measured against the base span, not the map
	/// range. Example: a map range of 131072, a base of 65536 and _zoomYMap 200 give 100.
	/// </summary>
	internal double ZoomYThat => _map ? ZY * _daiDayMap / _daiMap : ZY;

	/// <summary>
	/// Inverse of ZoomYThat, after which the zoom is set with the bottom edge kept in place.
	/// </summary>
	internal void DatZoomYHienGiuDay(double hien)
		=> DatZoomYGiuDay(_map ? hien * _daiMap / _daiDayMap : hien);

	private double ZY => _map ? _zoomYMap : _zoomY;

	/// <summary>
	/// Enters map mode. The range starts at duoi or 0, whichever is lower, and reaches duoi + tran,
	/// widened to at least daiDay. The zoom is chosen so the window spans tran values, starting at
	/// duoi. Example: duoi 0, tran 1000 and daiDay 65536 give _daiMap 65536, _zoomYMap 6553.6 and a
	/// window of 1000 values. An invalid daiDay falls back to 65536.
	/// </summary>
	internal void DatMap(double heSo, double doDoi, double tran, double duoi = 0, double daiDay = 65536)
	{
		_map = true;
		_duoiMap = Math.Min(0, duoi);
		_daiDayMap = daiDay > 0 && double.IsFinite(daiDay) ? daiDay : 65536;
		_daiMap = Math.Max(_daiDayMap, duoi - _duoiMap + tran);
		_heSo = heSo;
		_doDoi = doDoi;

		_zoomYMap = Math.Max(1, 100 * _daiMap / Math.Max(1e-9, tran));
		_yDuoiTi = Kep((duoi - _duoiMap) / _daiMap, 0, 1.0 - 100.0 / _zoomYMap);
		// Clearing the cache key forces CotNhanY to remeasure, because the key may not change when
		// _map is already true.
		_cotNhanKhoa = null;
		CapNhatThanhCuon();
		Invalidate();
		ZoomDoi?.Invoke();
	}

	internal bool NoiDiem
	{
		get => _noi;
		set
		{
			if (_noi == value)
				return;
			_noi = value;
			Invalidate();
			CoXemDoi?.Invoke();
		}
	}

	internal bool DuongPhu
	{
		get => _luoi;
		set
		{
			if (_luoi == value)
				return;
			_luoi = value;
			Invalidate();
			CoXemDoi?.Invoke();
		}
	}

	/// <summary>
	/// Prints the graph into khung, scaled uniformly to fit the on-screen plot size. During
	/// printing, dauHang takes the place of the grid-line flag and t_in switches colors and text to
	/// print output. The finally block restores both flags and the graphics state even if painting
	/// throws.
	/// </summary>
	internal void VeBanIn(Graphics g, RectangleF khung, bool dauHang)
	{
		var vung = KhungVe;

		if (vung.Width < 2 || vung.Height < 2 || khung.Width < 1f || khung.Height < 1f)
			return;

		float tiLe = Math.Min(khung.Width / vung.Width, khung.Height / vung.Height);

		var trang = g.Save();
		bool luoiCu = _luoi;
		try
		{
			g.TranslateTransform(khung.Left, khung.Top);
			g.ScaleTransform(tiLe, tiLe);
			g.IntersectClip(new Rectangle(0, 0, vung.Width, vung.Height));

			_luoi = dauHang;
			t_in = true;
			Ve(g);
		}
		finally
		{
			t_in = false;
			_luoi = luoiCu;
			g.Restore(trang);
		}
	}

	/// <summary>
	/// On screen, text goes through TextRenderer. In print mode, GDI+ DrawString is used with a
	/// world-unit font sized in screen pixels, so the text scales with the print transform.
	/// </summary>
	private void VeChu(Graphics g, string s, Font font, Point p, Color mau, TextFormatFlags f)
	{
		if (!t_in)
		{
			TextRenderer.DrawText(g, s, font, p, mau, f);
			return;
		}

		using var but = new SolidBrush(mau);
		using var f2 = PhongGiay(font);

		g.DrawString(s, f2, but, p, StringFormat.GenericTypographic);
	}

	private void VeChu(Graphics g, string s, Font font, Rectangle r, Color mau, TextFormatFlags f)
	{
		if (!t_in)
		{
			TextRenderer.DrawText(g, s, font, r, mau, f);
			return;
		}

		using var but = new SolidBrush(mau);
		using var f2 = PhongGiay(font);

		using var dinhDang = new StringFormat(StringFormat.GenericTypographic)
		{
			LineAlignment = StringAlignment.Center,
			FormatFlags = StringFormatFlags.NoWrap
		};

		g.DrawString(s, f2, but, r, dinhDang);
	}

	/// <summary>
	/// In print mode the width is measured without the printer Graphics, so it comes out in screen
	/// pixels that match the scaled drawing.
	/// </summary>
	private int RongChu(Graphics g, string s, Font font, TextFormatFlags f)
	{
		if (!t_in)
			return TextRenderer.MeasureText(g, s, font, Size.Empty, f).Width;

		return TextRenderer.MeasureText(s, font, Size.Empty, f).Width;
	}

	/// <summary>
	/// Converts the point size to pixels at the control's DPI; for example, a 9 pt font at 96 DPI
	/// becomes 12 world units.
	/// </summary>
	private Font PhongGiay(Font f) =>
		new Font(f.FontFamily, f.SizeInPoints * DeviceDpi / 72.0f, f.Style, GraphicsUnit.World);

	internal event Action? CoXemDoi;

	internal long DauOff => _dauOff;

	/// <summary>
	/// Aligns an offset to an element start and clamps it to the scrollable range, without
	/// scrolling.
	/// </summary>
	internal long KepDauNhich(long off) => OffCuaO(Kep(OCuaOff(off), 0, DauToiDa));

	internal void CuonToi(long off)
	{
		DatDauOff(OffCuaO(Kep(OCuaOff(off), 0, DauToiDa)));
		CapNhatThanhCuon();
		Invalidate();
	}

	/// <summary>
	/// Shows the hex view's top row first, then scrolls further only if the cursor would be
	/// off-screen.
	/// </summary>
	internal void VaoTuText()
	{
		CuonToi(Math.Max(0, _hex.DauHangTren));
		DamBaoThayConTro();
	}

	internal static string ChuZoom(double x, int y) => "X:" + ChuPhanTram(x) + "%  Y:" + y + "%";

	internal static string ChuZoom(double x, double y)
		=> "X:" + ChuPhanTram(x) + "%  Y:" + Math.Round(y).ToString(CultureInfo.InvariantCulture) + "%";

	/// <summary>
	/// At 10% and above only the integer part is shown; below that, two decimals are shown. For
	/// example, 12.5 gives "12" and 0.78125 gives "0.78".
	/// </summary>
	internal static string ChuPhanTram(double z) => z >= 10
		? ((long)z).ToString(CultureInfo.InvariantCulture)
		: Math.Round(z, 2, MidpointRounding.ToEven).ToString("0.00", CultureInfo.InvariantCulture);

	private int Elem => _hex.Elem;

	/// <summary>
	/// Phase of the element boundaries, so that elements line up with rows. Example: RowBias 5 and
	/// Elem 2 give Pha 1, so elements start at offsets 1, 3, 5 and so on.
	/// </summary>
	private long Pha => Mod(_hex.RowBias, Elem);

	/// <summary>
	/// Number of whole elements after the phase; a trailing partial element is not counted.
	/// </summary>
	private long SoO => Math.Max(0, (_hex.Data.Length - Pha) / Elem);
	private long OffCuaO(long k) => Pha + k * Elem;

	/// <summary>
	/// Uses floor division, so offsets before the phase map to negative indices instead of 0.
	/// </summary>
	internal long OCuaOff(long o) => FloorDiv(o - Pha, Elem);
	/// <summary>
	/// Raises DauDoi only when the start actually changes.
	/// </summary>
	private void DatDauOff(long off)
	{
		if (off == _dauOff)
			return;
		_dauOff = off;
		DauDoi?.Invoke();
	}

	private long Dau => OCuaOff(_dauOff);

	private int OMoiHang => Math.Max(1, _hex.PerRow / Elem);

	/// <summary>
	/// Indices of the elements at RowBias and at Goc; row lines and X label spacing are counted
	/// from these.
	/// </summary>
	private long K0 => FloorDiv(_hex.RowBias - Pha, Elem);

	private long KGoc => FloorDiv(_hex.Goc - Pha, Elem);

	internal double GiaTri(long o, bool goc)
	{
		if (goc && _hex.ThieuMocDangDoc(o, Elem))
			return double.NaN;

		if (!_map || GiaTriMap == null)
			return _map ? _hex.NumAt(o, goc) * _heSo + _doDoi : _hex.NumAt(o, goc);
		return GiaTriMap(o, goc);
	}

	internal Rectangle KhungVe
		=> new(0, 0,
			Math.Max(1, ClientSize.Width - (_vs.Visible ? _vs.Width : 0)),
			Math.Max(1, ClientSize.Height - (_hs.Visible ? _hs.Height : 0)));

	/// <summary>
	/// The plot top leaves 31 dp for the change markers and map name boxes, and the baseline Y0
	/// leaves 28 dp below for the X labels.
	/// </summary>
	internal int YTren => KhungVe.Top + Ui.Dp(this, 31);
	internal int Y0 => KhungVe.Bottom - Ui.Dp(this, 28);
	private int CaoVe => Math.Max(1, Y0 - YTren);

	public event Action<VungHex, Point>? ChuotPhai;

	public event Action<long>? DupNgoaiVungChon;

	public event Action? ZoomDoi;

	public event Action? DauDoi;

	private double Px => _zoomX / 100.0;

	internal int PxNguyen => Math.Max(1, (int)Math.Round(Px));

	/// <summary>
	/// Rectangle for one plotted point. It is a single pixel, or, with the DiemLon2d setting, a
	/// block at least 2 px tall and at most one element wide that ends at x.
	/// </summary>
	private Rectangle OCuaDiem(int x, int y)
	{
		if (!CauHinh.HienTai.DiemLon2d)
			return new Rectangle(x, y, 1, 1);
		int caoO = Math.Max(2, Ui.Dp(this, 2));
		int rong = Math.Min(caoO, PxNguyen);
		return new Rectangle(x - rong + 1, y, rong, caoO);
	}

	/// <summary>
	/// Number of whole elements that fit between the left edge and the label column, never less
	/// than 1.
	/// </summary>
	private long SoOTron => Math.Max(1, (long)Math.Floor((PhaiVe - KhungVe.Left) / Px));

	internal long SoOTronChoTest => SoOTron;

	internal int PhaiVe => Math.Max(KhungVe.Left + 1, KhungVe.Right - CotNhanY);
	/// <summary>
	/// Width of the value label column: the widest label plus 7 dp, or 0 when the ThangY2d setting
	/// is off. Measuring means generating every label, so the result is cached under a key built
	/// from all the inputs the labels and font depend on.
	/// </summary>
	private int CotNhanY
	{
		get
		{
			if (!CauHinh.HienTai.ThangY2d)
				return 0;

			string khoa = Elem + "|" + _hex.HexBase + _hex.Binary + _hex.Signed + "|"
				+ ZY.ToString("R", CultureInfo.InvariantCulture) + "|"
				+ _yDuoiTi.ToString("R", CultureInfo.InvariantCulture) + "|"
				+ CaoVe + "|" + Font.Size + "|" + _map;

			if (khoa == _cotNhanKhoa)
				return _cotNhanRong;

			var dsY = NhanY();
			int tren = 0;

			foreach (var nhan in dsY)
			{
				string s = nhan.Chu;
				var sz = TextRenderer.MeasureText(s, Font, Size.Empty,
					TextFormatFlags.NoPadding);

				tren = Math.Max(tren, sz.Width);
			}

			_cotNhanKhoa = khoa;
			_cotNhanRong = tren + Ui.Dp(this, 7);
			return _cotNhanRong;
		}
	}

	internal IReadOnlyList<string> NhanXDaVe => _nhanXVe;

	internal List<(double Gia, string Chu)> NhanYHienThi() => NhanY();

	/// <summary>
	/// Labels are placed at multiples of the step, starting at the first multiple at or above the
	/// visible bottom. They run up to the value at the top of the whole drawing area (including the
	/// space above YTren), but not past the end of the range. The 1e-9 step tolerance keeps the
	/// last label when a floating-point sum lands just above it.
	/// </summary>
	private List<(double Gia, string Chu)> NhanY()
	{
		var dsY = new List<(double Gia, string Chu)>();
		double buoc = BuocNhanY();
		double duoiHien = YDuoi;
		double cuoiHien = Math.Min(VMin + DaiDu,
			duoiHien + DaiThay * (Y0 - KhungVe.Top) / CaoVe);

		for (double v = Math.Ceiling(duoiHien / buoc) * buoc;
			 v <= cuoiHien + buoc * 1e-9; v += buoc)
		{
			dsY.Add((v, ChuNhanY(v)));
		}
		return dsY;
	}

	private long DauToiDa => Math.Max(0, SoO - SoOTron);
	internal int XCuaO(long k) => KhungVe.Left + (int)Math.Floor((k - Dau) * Px);

	internal int XVach(long k) => XCuaO(k) - (PxNguyen + 1) / 2 - 1;

	internal long OTaiX(int x) => Kep(
		Dau + (long)Math.Floor((x - KhungVe.Left + Px / 2.0) / Px), 0, Math.Max(0, SoO - 1));

	private int Bit => Elem * 8;

	/// <summary>
	/// Full value range: the map span, or 2^(8*Elem) for raw data. Signed raw data is centred on 0.
	/// </summary>
	private double DaiDu => _map ? _daiMap : Math.Pow(2, Bit);
	private double VMin => _map ? _duoiMap : (_hex.Signed ? -DaiDu / 2 : 0);

	/// <summary>
	/// Number of values that fit in the plot height; for example, 2-byte data at ZY 400 shows
	/// 16384.
	/// </summary>
	private double DaiThay => DaiDu * 100.0 / ZY;

	private double YDuoi => VMin + _yDuoiTi * DaiDu;

	/// <summary>
	/// Screen y of a value, where larger values appear higher up.
	/// </summary>
	internal double YCuaGiaTri(double v) => Y0 - (v - YDuoi) * CaoVe / DaiThay;

	internal double BuocNhanY() => BuocLuyThua2(CaoVe / DaiThay, NguongNhan2d * DeviceDpi / 96.0, DaiDu);

	/// <summary>
	/// Doubles the step from 1 until step*thuoc passes nguong or the step reaches daiDu. Example:
	/// 400 px over 65536 values gives thuoc ≈ 0.0061; with threshold 16, a step of 2048 is only
	/// 12.5 px, so the step becomes 4096 (25 px).
	/// </summary>
	internal static double BuocLuyThua2(double thuoc, double nguong, double daiDu)
	{
		double buoc = 1;
		while (buoc * thuoc <= nguong && buoc < daiDu)
			buoc *= 2;
		return buoc;
	}

	/// <summary>
	/// Map mode and decimal display print the rounded value. Hex and binary display both print hex,
	/// padded to the digit count of the range size (half the range when signed). Example: the
	/// 1-byte unsigned range 256 is "100", so labels get 3 digits and 255 prints as "0FF".
	/// </summary>
	internal string ChuNhanY(double v)
	{
		long n = (long)Math.Round(v);
		if (_map || (!_hex.HexBase && !_hex.Binary))
			return n.ToString(CultureInfo.InvariantCulture);
		int rong = ((long)(_hex.Signed ? DaiDu / 2 : DaiDu)).ToString("X").Length;
		return (n < 0 ? "-" : "") + Math.Abs(n).ToString("X" + rong);
	}

	/// <summary>
	/// Number of rows between X labels so that a six-zero label plus 4 dp fits. Example: 46 px
	/// needed with 16 elements per row at 1 px each gives a label on every 3rd row.
	/// </summary>
	internal int HangMoiNhanX()
	{
		double rongHang = OMoiHang * Px;
		return Math.Max(1, (int)Math.Ceiling((NhanXRong + Ui.Dp(this, 4)) / Math.Max(0.01, rongHang)));
	}

	/// <summary>
	/// Address in hex, padded to the number of digits needed for the last address.
	/// </summary>
	internal string ChuNhanX(long off)
	{
		long dc = _hex.DisplayBase + off;
		return dc.ToString("X" + HexView.SoChuSoDiaChi(_cuoiAnhNhanX > 0
			? _cuoiAnhNhanX : _hex.DisplayBase + _hex.Data.Length));
	}

	internal long CuoiAnhNhanX
	{
		get => _cuoiAnhNhanX;
		set
		{
			if (_cuoiAnhNhanX == value)
				return;
			_cuoiAnhNhanX = value;
			Invalidate();
		}
	}

	private int ChuCao
	{
		get { DoChu(); return _chuCao; }
	}

	private int NhanXRong
	{
		get { DoChu(); return _nhanXRong; }
	}

	/// <summary>
	/// Measures once per font; OnFontChanged resets the cache.
	/// </summary>
	private void DoChu()
	{
		if (_chuCao > 0)
			return;

		var cc = TextFormatFlags.NoPadding;
		var sz = TextRenderer.MeasureText("0", Font, Size.Empty, cc);
		_chuCao = sz.Height;
		_nhanXRong = TextRenderer.MeasureText(new string('0', 6), Font, Size.Empty, cc).Width;
	}

	protected override void OnFontChanged(EventArgs e)
	{
		_chuCao = _nhanXRong = -1;
		base.OnFontChanged(e);
	}

	/// <summary>
	/// Clamps the start, then mirrors the view into the scroll bars. The horizontal bar counts
	/// elements and is capped to the int range. The vertical bar uses a fixed 0 to 65535 scale with
	/// a thumb the size of the visible fraction (ZY 400 gives 16384). It is inverted so the top
	/// means the highest values, and disabled at 100%, where everything fits.
	/// </summary>
	private void CapNhatThanhCuon()
	{
		_datTuCode = true;
		try
		{
			DatDauOff(OffCuaO(Kep(Dau, 0, DauToiDa)));
			long soO = Math.Max(1, SoO);
			_hs.Minimum = 0;
			_hs.Maximum = (int)Math.Min(int.MaxValue - 1, soO - 1);
			_hs.LargeChange = (int)Math.Max(1, Math.Min(1073741823, SoOTron));
			_hs.SmallChange = OMoiHang;
			_hs.Value = (int)Math.Max(_hs.Minimum, Math.Min(Dau, _hs.Maximum));

			int bienThe = Math.Max(1, (int)Math.Round(65536.0 * 100.0 / ZY));
			_vs.Minimum = 0;
			_vs.Maximum = 65535;
			_vs.LargeChange = bienThe;

			double daiThang = 1.0 - 100.0 / ZY;
			_yDuoiTi = Kep(_yDuoiTi, 0, daiThang);
			int rongThang = Math.Max(0, 65536 - bienThe);
			_vs.Value = daiThang <= 0 ? 0 : (int)Math.Round((1.0 - _yDuoiTi / daiThang) * rongThang);
			_vs.Enabled = ZY > 100;
		}
		finally
		{
			// Reset in finally so that a throwing setter cannot leave the handlers muted.
			_datTuCode = false;
		}
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		CapNhatThanhCuon();
	}

	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		if (Visible)
			CapNhatThanhCuon();
	}

	/// <summary>
	/// Scrolls the least amount needed to bring the cursor's element into view. It moves the
	/// element to the left edge if it lies before the view, or to the last column if it lies after;
	/// otherwise nothing changes.
	/// </summary>
	private void DamBaoThayConTro()
	{
		if (_hex.Data.Length == 0)
			return;
		long k = OCuaOff(_hex.CursorOffset);
		long dau = Dau;
		if (k < dau)
			dau = k;
		else if (k >= dau + SoOTron)
			dau = k - SoOTron + 1;
		else
			return;
		DatDauOff(OffCuaO(Kep(dau, 0, DauToiDa)));
		CapNhatThanhCuon();
	}

	protected override void OnPaint(PaintEventArgs e) => Ve(e.Graphics);

	/// <summary>
	/// Paint order: background, map backgrounds, selection, horizontal grid, row lines,
	/// original-value points, data, X labels, value labels, change markers, then map name boxes.
	/// Print mode skips the background, map backgrounds and selection. cuoi reaches one element
	/// past the visible columns so that lines continue to the right edge.
	/// </summary>
	private void Ve(Graphics g)
	{
		var vung = KhungVe;
		if (!t_in)
			g.Clear(CNen);

		byte[] d = _hex.Data;
		if (d.Length == 0 || SoO == 0)
			return;

		long dau = Dau;
		int phai = PhaiVe;
		long cuoi = Math.Min(SoO - 1, dau + (long)Math.Ceiling((phai - vung.Left) / Px) + 1);
		int y0 = Y0;
		int yen = YTren;
		var toi = new Rectangle(vung.Left, vung.Top, Math.Max(1, phai - vung.Left), vung.Height);
		Region? clipCu = g.Clip;
		if (!t_in)
			VeNenMap(g, toi, dau, cuoi, y0);
		g.Clip = clipCu;

		if (_hex.VungChon != null && !t_in)
		{
			g.SetClip(toi);

			using var butC = new SolidBrush(CChon);

			for (long k = dau; k <= cuoi; k++)
				if (_hex.LaOChon(OffCuaO(k)))
					g.FillRectangle(butC, XCuaO(k), yen - 1, PxNguyen, y0 - yen + 2);

			g.Clip = clipCu;
		}

		using var butLuoi = new Pen(CLuoi);

		var nhanY = new List<(int Viec, string Chu)>();

		foreach (var nhan in NhanY())
		{
			double giaTri = nhan.Gia;
			string chu = nhan.Chu;
			nhanY.Add(((int)Math.Floor(YCuaGiaTri(giaTri)), chu));
		}

		foreach (var hang in nhanY)
		{
			int viec = hang.Viec;
			// With the grid on and the VachNgang2d setting, lines cross the whole plot; otherwise
			// they are only ticks inside the label column.
			g.DrawLine(butLuoi, _luoi && CauHinh.HienTai.VachNgang2d ? vung.Left : phai, viec, vung.Right - 1, viec);
		}

		int n = HangMoiNhanX();
		long k0 = K0;
		long goc = KGoc;
		long oh = OMoiHang;
		// First row start at or before dau, aligned to K0. Row lines are drawn only when rows are
		// at least 3 px apart (duHangThang).
		long dauHang = k0 + FloorDiv(dau - k0, oh) * oh;
		bool duHangThang = oh * Px >= 3;
		var nhanX = new List<(int Viec, string Chu)>();

		// Outside map mode the loop stops after the last element; in map mode it runs until x
		// passes the right edge.
		long before = _map ? long.MaxValue : cuoi + 1;
		for (long k = dauHang; k <= before; k += oh)
		{
			if (k < dau)
				continue;
			// Outside map mode, index 0 and below are skipped entirely. In map mode they keep
			// their label but get no line.
			bool zero = k <= 0;
			if (zero && !_map)
				continue;
			// closed marks a row that starts past the end of the data, where only labelled ticks
			// are drawn. coNhan marks every n-th row counted from the Goc element; Mod keeps rows
			// before Goc in the same rhythm.
			bool closed = k > SoO;
			bool coNhan = Mod(FloorDiv(k - goc, oh), n) == 0;
			if (!(coNhan || !closed && duHangThang && _luoi))
				continue;

			int x = XVach(k);
			if (x >= phai)
				break;
			if (!zero)
			{
				if (_luoi && !closed)
					g.DrawLine(butLuoi, x, yen - 1, x, vung.Bottom - 1);
				else if (coNhan)
					g.DrawLine(butLuoi, x, y0 + Ui.Dp(this, 4), x, vung.Bottom - 1);
			}
			if (coNhan)
				nhanX.Add((Math.Max(vung.Left + 1, x + 3), ChuNhanX(OffCuaO(k))));
		}

		// The label texts just drawn are kept for NhanXDaVe.
		_nhanXVe.Clear();
		foreach (var xa in nhanX)
			_nhanXVe.Add(xa.Chu);

		// The data clip extends two pixels below the baseline.
		var khungVe = new Rectangle(vung.Left, vung.Top, toi.Width,
			Math.Max(1, y0 + 2 - vung.Top));
		g.SetClip(khungVe);

		if (!_hex.ShowOrig && CauHinh.HienTai.HienMoc2d)
			VeDiemMoc(g, d, dau, cuoi);

		// At 1 px per element or more, each element gets its own x. Below that, several elements
		// share a pixel column and VeDon merges them.
		if (Px >= 1)
			VeTungHang(g, d, dau, cuoi, dauHang, oh);
		else
			VeDon(g, d, dau, cuoi);

		g.SetClip(toi);
		var nhanHang = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
			| TextFormatFlags.SingleLine;
		int viecX = y0 + Ui.Dp(this, 9);
		foreach (var xa in nhanX)
			VeChu(g, xa.Chu, Font, new Point(xa.Viec, viecX), CChu,
				nhanHang | TextFormatFlags.PreserveGraphicsClipping);

		g.Clip = clipCu;
		if (CauHinh.HienTai.ThangY2d)
			foreach (var ya in nhanY)
			{
				int viec = ya.Viec;
				string chu = ya.Chu;
				int rong = RongChu(g, chu, Font, nhanHang);
				VeChu(g, chu, Font, new Point(vung.Right - 1 - rong, viec + 1), CChu, nhanHang);
			}

		g.SetClip(toi);
		using (var butTang = new SolidBrush(CTang))
		using (var butGiam = new SolidBrush(CGiam))
			for (long k = dau; k <= cuoi; k++)
			{
				// Marker strip at the top: one block per changed element, colored by the direction
				// of the change.
				int chieu = ChieuDoi(OffCuaO(k));
				if (chieu != 0)
					g.FillRectangle(chieu > 0 ? butTang : butGiam,
						XCuaO(k), vung.Top + Ui.Dp(this, 2), PxNguyen, Ui.Dp(this, 10));
			}

		VeKhungTenMap(g, toi, dau, cuoi, y0);
		g.Clip = clipCu;
	}

	internal int YHopMap => KhungVe.Top + Ui.Dp(this, 26);

	internal static string ChuHopMap(OlsMap m)
		=> m.Name + ": " + m.Cols + "x" + m.Rows + " (" + (m.Bit ? 1 : m.Elem * 8) + " Bit)";

	internal (int X, int Phai) XMap(OlsMap m)
		=> (XCuaO(OCuaOff(m.Addr)), XCuaO(OCuaOff(m.Addr + m.ByteLen - 1)) + PxNguyen);

	/// <summary>
	/// True when b continues a: same level, name, shape and element size, and b starts exactly
	/// where a ends. VeKhungTenMap labels only the last piece of such a chain.
	/// </summary>
	private static bool CungDai((OlsMap M, int Muc) a, (OlsMap M, int Muc) b)
		=> a.Muc == b.Muc && b.M.Addr == a.M.Addr + a.M.ByteLen
		&& b.M.Name == a.M.Name && b.M.Cols == a.M.Cols && b.M.Rows == a.M.Rows
		&& b.M.Elem == a.M.Elem;

	/// <summary>
	/// Shades each map that overlaps the visible span. Level 0 maps use the main colors and the
	/// others darker ones; each gets a line at name-box height, plus a separator where a map starts
	/// right after the previous one. The break at the first map starting past the view relies on
	/// MapVe being in address order.
	/// </summary>
	private void VeNenMap(Graphics g, Rectangle vungCong, long dau, long cuoi, int y0)
	{
		var maps = _hex.MapVe;
		if (_map || maps.Count == 0)
			return;

		long d0 = OffCuaO(dau), d1 = OffCuaO(cuoi) + Elem;
		int top = KhungVe.Top, hop = YHopMap;

		g.SetClip(vungCong);
		using var nPhu = new SolidBrush(CNenMap);
		using var nDo = new SolidBrush(CNenMapDo);
		using var vPhu = new Pen(CVienMap);
		using var vDo = new Pen(CVienMapDo);

		for (int i = 0; i < maps.Count; i++)
		{
			var (m, muc) = maps[i];
			if ((long)m.Addr + m.ByteLen <= d0)
				continue;
			if ((long)m.Addr >= d1)
				break;

			var (x1, x2) = XMap(m);
			bool phu = muc == 0;
			g.FillRectangle(phu ? nPhu : nDo, x1, top, Math.Max(1, x2 - x1), Math.Max(1, y0 - top));
			g.DrawLine(phu ? vPhu : vDo, x1, hop, Math.Max(x1, x2 - 1), hop);
			if (i > 0 && (long)maps[i - 1].M.Addr + maps[i - 1].M.ByteLen == m.Addr)
				g.DrawLine(phu ? vPhu : vDo, x1, top, x1, y0 - 1);
		}
	}

	/// <summary>
	/// Draws name boxes right-aligned to the end of level-0 maps, skipping maps continued by the
	/// next entry and maps whose end is off the right. It then draws a red frame around CurrentMap,
	/// with its name box at the map's left edge.
	/// </summary>
	private void VeKhungTenMap(Graphics g, Rectangle vungCong, long dau, long cuoi, int y0)
	{
		var maps = _hex.MapVe;
		if (_map || maps.Count == 0)
			return;

		long d0 = OffCuaO(dau), d1 = OffCuaO(cuoi) + Elem;
		int yHop = YHopMap, caoHop = Ui.Dp(this, 15), netNgang = Ui.Dp(this, 3), dem = Ui.Dp(this, 4);
		const TextFormatFlags f = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
			| TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter;
		var chuHop = Ui.Body;

		void Hop(string s, int x, bool canhPhai, Color nen)
		{
			int rong = RongChu(g, s, chuHop, f) + 2 * dem;
			var hop = new Rectangle(canhPhai ? x - rong : x, yHop - caoHop + 1, rong, caoHop);
			using (var nen2 = new SolidBrush(nen))
				g.FillRectangle(nen2, hop);

			VeChu(g, s, chuHop, new Rectangle(hop.X + dem, hop.Y, hop.Width - dem, hop.Height), Color.White, f);
		}

		g.SetClip(vungCong);

		for (int i = 0; i < maps.Count; i++)
		{
			var (m, muc) = maps[i];
			if (muc != 0 || i + 1 < maps.Count && CungDai(maps[i], maps[i + 1]))
				continue;
			if ((long)m.Addr + m.ByteLen <= d0 || (long)m.Addr >= d1)
				continue;

			int x2 = XMap(m).Phai;
			if (x2 <= vungCong.Right)
				Hop(ChuHopMap(m), x2, true, CVienMap);
		}

		var mapGiua = _hex.CurrentMap;
		if (mapGiua == null || mapGiua.ByteLen <= 0 || (long)mapGiua.Addr + mapGiua.ByteLen <= d0
			|| (long)mapGiua.Addr >= d1)
			return;
		var (gx, gx2) = XMap(mapGiua);

		using (var but = new SolidBrush(CKhungDo))
		{
			g.FillRectangle(but, gx, yHop, netNgang, y0 - yHop);
			g.FillRectangle(but, Math.Max(gx, gx2 - netNgang), yHop, netNgang, y0 - yHop);
			g.FillRectangle(but, gx, yHop, Math.Max(netNgang, gx2 - gx), netNgang);
			g.FillRectangle(but, gx, y0 - netNgang, Math.Max(netNgang, gx2 - gx), netNgang);
		}
		Hop(ChuHopMap(mapGiua), gx + 1, false, CKhungDo);
	}

	/// <summary>
	/// Shows the original values of changed elements as points behind the data, stopping at the
	/// first element that is not fully inside the data.
	/// </summary>
	private void VeDiemMoc(Graphics g, byte[] d, long dau, long cuoi)
	{
		if (!_hex.HasOriginal)
			return;
		using var butMoc = new SolidBrush(CMoc);

		for (long k = Math.Max(0, dau); k <= cuoi; k++)
		{
			long off = OffCuaO(k);
			if (off < 0)
				break;
			if (off + Elem > d.Length)
				return;
			if (ChieuDoi(off) == 0)
				continue;

			g.FillRectangle(butMoc, OCuaDiem(XCuaO(k), (int)Math.Floor(YCuaGiaTri(GiaTri(off, true)))));
		}
	}

	/// <summary>
	/// Direction of a change: 0 if the bytes equal the original, -1 if the value fell, and 1
	/// otherwise, including when either value is NaN. Outside map mode the hex view may filter the
	/// direction; in map mode LocMauMap may suppress it.
	/// </summary>
	internal int ChieuDoi(long o)
	{
		if (!_hex.KhacGoc(o))
			return 0;
		double na = GiaTri(o, false), goc = GiaTri(o, true);
		int chieu = na < goc ? -1 : 1;
		if (!_map)
			return _hex.LocChieuDoi(chieu);
		return LocMauMap?.Invoke(o, chieu) != false ? chieu : 0;
	}

	/// <summary>
	/// Color class used as the index into the pen and brush arrays and into MauNet: 2 increase, 3
	/// decrease, 1 faded region, 0 normal.
	/// </summary>
	private int KieuNet(long o)
	{
		int cd = ChieuDoi(o);
		return cd > 0 ? 2 : cd < 0 ? 3 : _hex.LaVungNhat(o) ? 1 : 0;
	}

	private static Color MauNet(int kieu) => kieu switch
	{
		1 => CNhat,
		2 => CTang,
		3 => CGiam,
		_ => CDuong
	};

	/// <summary>
	/// Draws row by row so that rows can stay unconnected when the KhongNoiHangMoi2d setting is on.
	/// Each row starts one element before the view so the line enters from the left. A NaN value
	/// ends the segment and cuts the link to the next point. When the color class changes, the
	/// segment is flushed and a new one starts at the previous point, so the line stays continuous.
	/// </summary>
	private void VeTungHang(Graphics g, byte[] d,
		long dau, long cuoi, long hangDau, long oh)
	{
		bool goc = _hex.ShowOrig;

		var butBut = new[] { new Pen(CDuong), new Pen(CNhat), new Pen(CTang), new Pen(CGiam) };
		var butNen = new[] { new SolidBrush(CDuong), new SolidBrush(CNhat),
			new SolidBrush(CTang), new SolidBrush(CGiam) };

		try
		{
			var diemHang = new List<Point>();
			bool noiCaHang = _noi && !CauHinh.HienTai.KhongNoiHangMoi2d;
			Point? diemCuoiTruoc = null;

			for (long hang = hangDau; hang <= cuoi; hang += oh)
			{
				long tu = Math.Max(Math.Max(hang, dau - 1), 0);
				long den = Math.Min(hang + oh - 1, cuoi);
				if (tu > den)
				{
					diemCuoiTruoc = null;
					continue;
				}

				diemHang.Clear();
				int kieu = 0;
				Point? diemCuoiHang = null;

				for (long k = tu; k <= den; k++)
				{
					long o = OffCuaO(k);
					if (o < 0 || o + Elem > d.Length)
						break;

					double giaTri = GiaTri(o, goc);
					if (double.IsNaN(giaTri))
					{
						VeDoan(g, diemHang, butBut[kieu]);
						diemHang.Clear();
						diemCuoiTruoc = diemCuoiHang = null;
						continue;
					}
					var diem = new Point(XCuaO(k), (int)Math.Floor(YCuaGiaTri(giaTri)));
					int kieuA = KieuNet(o);

					if (diemCuoiHang == null)
					{
						kieu = kieuA;
						if (noiCaHang && diemCuoiTruoc is Point truoc)
							g.DrawLine(butBut[kieuA], truoc, diem);

						// A 2 px bar from just right of the row divider to the first point marks
						// where a row begins.
						int x0 = Math.Min(XVach(k) + 2, diem.X);
						g.FillRectangle(butNen[kieuA], x0, diem.Y, diem.X - x0 + 1, 2);
						diemHang.Add(diem);
					}
					else if (kieuA == kieu)
					{
						diemHang.Add(diem);
					}
					else
					{
						VeDoan(g, diemHang, butBut[kieu]);
						diemHang.Clear();
						diemHang.Add(diemCuoiHang.Value);
						diemHang.Add(diem);
						kieu = kieuA;
					}

					diemCuoiHang = diem;
				}

				VeDoan(g, diemHang, butBut[kieu]);
				diemCuoiTruoc = diemCuoiHang;
			}
		}
		finally
		{
			foreach (var but in butBut) but.Dispose();
			foreach (var nen in butNen) nen.Dispose();
		}
	}

	/// <summary>
	/// With connecting on and two or more points, draws a polyline, plus 3 px dots when the
	/// DiemLonKhiNoi2d setting is on. Otherwise each point is drawn as an OCuaDiem block, which
	/// also covers a lone point while connecting is on.
	/// </summary>
	private void VeDoan(Graphics g, List<Point> diem, Pen but)
	{
		if (diem.Count == 0)
			return;
		if (_noi && diem.Count >= 2)
		{
			g.DrawLines(but, diem.ToArray());
			if (!CauHinh.HienTai.DiemLonKhiNoi2d)
				return;
			using var nenDiem = new SolidBrush(but.Color);
			int diem2 = Math.Max(3, Ui.Dp(this, 3));
			foreach (var p in diem)
				g.FillRectangle(nenDiem, p.X - diem2 / 2, p.Y - diem2 / 2, diem2, diem2);
			return;
		}
		using var nen = new SolidBrush(but.Color);
		foreach (var p in diem)
			g.FillRectangle(nen, OCuaDiem(p.X, p.Y));
	}

	/// <summary>
	/// Used below 1 px per element: all elements that fall on the same pixel column become one
	/// vertical bar from min to max y. The bar takes the increase color if increases at least equal
	/// decreases and there are any, the decrease color if decreases outnumber them, and otherwise
	/// the faded color only if every element lies in a faded region. With connecting on, a line
	/// joins the previous column's last y to this column's first y. A NaN value ends the column and
	/// breaks that link.
	/// </summary>
	private void VeDon(Graphics g, byte[] d, long dau, long cuoi)
	{
		bool goc = _hex.ShowOrig;

		int tang = 0, giam = 0, x = 0, yMin = 0, yMax = 0, yDau = 0, yCuoi = 0;
		int xTruoc = 0, yCuoiTruoc = 0;
		bool coTruoc = false, nhatCa = true;

		void VeCot()
		{
			Color mau = tang + giam > 0 ? (tang >= giam ? CTang : CGiam)
					  : (nhatCa ? CNhat : CDuong);

			using var but = new Pen(mau);
			using (var nen = new SolidBrush(mau))
				g.FillRectangle(nen, x, yMin, 1, yMax - yMin + 1);

			if (_noi && coTruoc)
				g.DrawLine(but, xTruoc, yCuoiTruoc, x, yDau);

			coTruoc = true;
			xTruoc = x;
			yCuoiTruoc = yCuoi;
		}

		bool coTiep = false;
		for (long k = Math.Max(0, dau - 1); k <= cuoi; k++)
		{
			long o = OffCuaO(k);
			if (o < 0 || o + Elem > d.Length)
				break;

			double giaTri = GiaTri(o, goc);
			if (double.IsNaN(giaTri))
			{
				if (coTiep)
					VeCot();
				coTiep = coTruoc = false;
				continue;
			}

			int xa = XCuaO(k);
			int va = (int)Math.Floor(YCuaGiaTri(giaTri));
			bool vung = _hex.LaVungNhat(o);

			int cd = ChieuDoi(o);

			if (!coTiep || xa != x)
			{
				if (coTiep)
					VeCot();
				coTiep = true;
				x = xa;
				yDau = yMax = yMin = va;
				nhatCa = vung;
				giam = tang = 0;
			}
			else
			{
				yMin = Math.Min(yMin, va);
				yMax = Math.Max(yMax, va);
				nhatCa &= vung;
			}

			if (cd > 0)
				tang++;
			else if (cd < 0)
				giam++;
			yCuoi = va;
		}
		if (coTiep)
			VeCot();
	}

	/// <summary>
	/// X steps run from 100/128 % (1/128 px per element) up to 6400 % (64 px per element).
	/// </summary>
	internal static readonly double[] BuocZoomX = { 100.0 / 128.0, 200.0 / 128.0, 400.0 / 128.0,
		800.0 / 128.0, 1600.0 / 128.0, 25, 50, 100, 200, 400, 800, 1600, 3200, 6400 };

	internal static readonly int[] BuocZoomY = { 100, 200, 400, 800, 1600, 3200, 6400, 12800,
		25600, 51200, 102400, 204800, 409600, 819200, 1638400, 3276800, 6553600 };

	/// <summary>
	/// Zooms X while keeping the element under xNeo at the same x. Example: element 1000 sits under
	/// x 200 at 100%; at 200% the new start is 1000 - 100 = 900, then clamped.
	/// </summary>
	private void DatZoomX(double ziMuon, int xNeo)
	{
		double g = GanNhat(BuocZoomX, ziMuon);
		if (g == _zoomX)
			return;

		long off = OTaiX(xNeo);
		_zoomX = g;
		long dauMoi = off - (long)Math.Floor((xNeo - KhungVe.Left) / Px);
		DatDauOff(OffCuaO(Kep(dauMoi, 0, DauToiDa)));
		CapNhatThanhCuon();
		Invalidate();
		ZoomDoi?.Invoke();
	}

	/// <summary>
	/// Performs one zoom step. Vertically, map mode doubles or halves around the centre, and raw
	/// mode doubles or halves with the bottom kept fixed. Horizontally it moves one BuocZoomX
	/// index; _zoomX is always one of those steps because DatZoomX snaps to them.
	/// </summary>
	internal void ZoomNac(int huong, bool doc, int xNeo = -1)
	{

		if (doc)
		{
			if (_map)
				DatZoomYMap(_zoomYMap * Math.Pow(2, Math.Sign(huong)));
			else
				DatZoomYGiuDay(huong > 0 ? _zoomY * 2 : Math.Floor(_zoomY / 2));
		}
		else
		{
			int i = Array.IndexOf(BuocZoomX, _zoomX);
			DatZoomX(BuocZoomX[Kep(i + huong, 0, BuocZoomX.Length - 1)],
				xNeo >= 0 ? xNeo : (PhaiVe - KhungVe.Left) / 2);
		}
	}

	/// <summary>
	/// Sets the Y zoom while keeping the bottom edge fixed. The raw zoom is clamped between 100 and
	/// the largest step, and the map zoom between SanZoomYMap and 1e15. Values between steps are
	/// allowed here.
	/// </summary>
	internal void DatZoomYGiuDay(double z)
	{
		z = _map ? Math.Clamp(z, SanZoomYMap, 1e15) : Math.Clamp(z, 100, BuocZoomY[^1]);
		if (z == ZY)
			return;
		double da = _yDuoiTi;
		if (_map)
			_zoomYMap = z;
		else
			_zoomY = z;
		_yDuoiTi = Kep(da, 0, 1.0 - 100.0 / ZY);
		CapNhatThanhCuon();
		Invalidate();
		ZoomDoi?.Invoke();
	}

	/// <summary>
	/// Lowest map zoom: the one whose window spans the base span, or the current zoom if that is
	/// already lower.
	/// </summary>
	private double SanZoomYMap => Math.Min(100.0 * _daiMap / _daiDayMap, _zoomYMap);

	internal void DatZoomYMap(double y)
	{
		if (!_map)
			return;
		double giua = _yDuoiTi + 50.0 / ZY;
		_zoomYMap = Math.Clamp(y, SanZoomYMap, 1e15);
		_yDuoiTi = Kep(giua - 50.0 / ZY, 0, 1.0 - 100.0 / ZY);
		CapNhatThanhCuon();
		Invalidate();
		ZoomDoi?.Invoke();
	}

	/// <summary>
	/// Resets the zoom to 100%. In map mode _zoomY is zeroed first so the ZoomY setter's comparison
	/// against _zoomY cannot return early. The setter then sets the map zoom to show exactly the
	/// base span.
	/// </summary>
	internal void Ti11(bool doc = false)
	{
		if (!doc)
			DatZoomX(100, (PhaiVe - KhungVe.Left) / 2);
		else
		{
			if (_map)
				_zoomY = 0;
			ZoomY = 100;
		}
	}

	internal bool TrenThangPhai(Point p)
		=> p.X >= PhaiVe && p.X < KhungVe.Right && p.Y >= KhungVe.Top && p.Y < KhungVe.Bottom;

	/// <summary>
	/// Zoom scales with the distance from the bottom edge. Example: grabbed 200 px above the bottom
	/// at 400% and moved to 100 px above, the zoom becomes 200%.
	/// </summary>
	internal static double ZoomKeoThangY(double zNhan, int b, int yNhan, int y)
		=> zNhan * Math.Max(1, b - y) / Math.Max(1, b - yNhan);

	/// <summary>
	/// Classifies a right-click; any point past the drawing area counts as outside.
	/// </summary>
	private VungHex VungTai(Point p, long k)
	{
		if (p.X >= KhungVe.Right || p.Y >= KhungVe.Bottom)
			return VungHex.Ngoai;
		long off = OffCuaO(k);
		return _hex.LaOChon(off) ? VungHex.DaChon : VungHex.DuLieu;
	}

	/// <summary>
	/// Hit test for drag kinds, checked in this order. First the value scale; then nothing in map
	/// mode or outside the plot; then the label strip below the baseline. Finally the point is
	/// tested against the contiguous selection: the end handles are two element widths wide inside
	/// each end, row dividers lie in between, and anything else is inside.
	/// </summary>
	internal ChoKeo2d ChoTai(Point p)
	{
		if (SoO == 0)
			return ChoKeo2d.Khong;
		if (TrenThangPhai(p))
			return ChoKeo2d.ThangPhai;

		var vung = KhungVe;
		if (_map || p.X < vung.Left || p.X >= PhaiVe || p.Y < vung.Top || p.Y >= vung.Bottom)
			return ChoKeo2d.Khong;
		if (p.Y > Y0)
			return ChoKeo2d.DaiNhan;

		if (_hex.DoanChonLien() is not var (tu, den))
			return ChoKeo2d.Khong;
		int xDau = XVach(OCuaOff(tu));
		int xCuoi = XVach(OCuaOff(den) + 1);
		double net = 2 * Px;
		if (p.X <= xDau || p.X > xCuoi)
			return ChoKeo2d.Khong;
		if (p.X <= xDau + net)
			return ChoKeo2d.DauChon;
		if (p.X > xCuoi - net)
			return ChoKeo2d.CuoiChon;
		if (VachHangTai(p.X, tu, den) >= 0)
			return ChoKeo2d.VachHang;
		return ChoKeo2d.TrongChon;
	}

	/// <summary>
	/// Returns the first row start after the selection start whose divider lies left of x by at
	/// most two element widths, or -1 if there is none.
	/// </summary>
	private long VachHangTai(int x, long tu, long den)
	{
		double net = 2 * Px;
		for (long o = DauHangByte(tu) + _hex.PerRow; o <= den; o += _hex.PerRow)
		{
			int xVach = XVach(OCuaOff(o));
			if (xVach >= x)
				break;
			if (x <= xVach + net)
				return o;
		}
		return -1;
	}

	/// <summary>
	/// Runs only when the selection starts at a row start and the dragged divider is its first row
	/// boundary. The new row width becomes the dragged element count times Elem, capped at 4096
	/// bytes. Example: a selection at element 10 released at element 18 with Elem 2 gives PerRow
	/// 16.
	/// </summary>
	private void DoiSoCotTheoVach(long kTha)
	{
		long o0 = OffCuaO(_dauKeo);
		if (DauHangByte(o0) != o0 || _vachKeo != o0 + _hex.PerRow)
			return;
		long soMoi = kTha - _dauKeo;
		if (soMoi >= 1)
			_hex.PerRow = (int)Math.Min(4096, soMoi * Elem);
	}

	private static Cursor ConTroCua(ChoKeo2d cho) => cho switch
	{
		ChoKeo2d.ThangPhai => Cursors.SizeNS,
		ChoKeo2d.DaiNhan => Cursors.SizeWE,
		ChoKeo2d.DauChon => ConTro2d.Dau,
		ChoKeo2d.CuoiChon => ConTro2d.Cuoi,
		ChoKeo2d.VachHang => ConTro2d.VachHang,
		ChoKeo2d.TrongChon => ConTro2d.Trong,
		_ => Cursors.Default
	};

	/// <summary>
	/// Start byte of the row containing o for the current RowBias; Mod keeps the result correct for
	/// o before RowBias.
	/// </summary>
	private long DauHangByte(long o) => o - Mod(o - _hex.RowBias, _hex.PerRow);

	private long DauHangO(long k) => OCuaOff(DauHangByte(OffCuaO(k)));
	private long CuoiHangO(long k) => OCuaOff(DauHangByte(OffCuaO(k)) + _hex.PerRow - Elem);

	internal enum ChoKeo2d { Khong, ThangPhai, DaiNhan, DauChon, CuoiChon, VachHang, TrongChon }

	/// <summary>
	/// Applies a drag once the mouse has moved past half the system drag size. A label strip drag
	/// scrolls by whole elements relative to the view at mouse down. An end handle moves the
	/// selection start or end, snapping to a row start or end unless Shift is held, and never
	/// crosses the other end. A drag inside the selection shifts Goc by the number of elements
	/// moved.
	/// </summary>
	private void KeoTheo(Point p)
	{
		if (!_daRe)
		{
			var soi = SystemInformation.DragSize;
			_daRe = Math.Abs(p.X - _nhanTai.X) > soi.Width / 2
				|| Math.Abs(p.Y - _nhanTai.Y) > soi.Height / 2;
			if (!_daRe)
				return;
		}

		long k = OTaiX(p.X);
		bool giuKhung = (PhimGiu() & Keys.Shift) != 0;
		switch (_kieuKeo2d)
		{
			case ChoKeo2d.DaiNhan:
				{
					CuonToi(OffCuaO(OCuaOff(_dauOffKeo) - (long)Math.Round((p.X - _nhanTai.X) / Px)));
					break;
				}
			case ChoKeo2d.DauChon:
				{
					long tu = giuKhung ? k : DauHangO(k);
					_hex.DatVungVaConTro(OffCuaO(Math.Min(tu, _cuoiKeo)),
						OffCuaO(_cuoiKeo), OffCuaO(k));
					break;
				}
			case ChoKeo2d.CuoiChon:
				{
					long den = giuKhung ? k : CuoiHangO(k);
					_hex.DatVungVaConTro(OffCuaO(_dauKeo),
						OffCuaO(Math.Max(den, _dauKeo)), OffCuaO(k));
					break;
				}
			case ChoKeo2d.TrongChon:
				{
					_hex.Goc = _gocKeo + (k - _o0Keo) * Elem;

					break;
				}
		}
	}

	/// <summary>
	/// A press on the value scale starts a zoom drag, and a press in a drag region records the
	/// snapshots and captures the mouse. Any other press sets the cursor: with Shift it extends the
	/// selection, otherwise it sets a new drag anchor.
	/// </summary>
	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		Focus();
		if (e.Button != MouseButtons.Left || SoO == 0)
			return;
		var cho = ChoTai(e.Location);
		if (cho == ChoKeo2d.ThangPhai)
		{
			_keoThangY = true;
			_yNhanThangY = e.Y;
			_zNhanThangY = ZY;
			return;
		}
		if (cho != ChoKeo2d.Khong)
		{
			_kieuKeo2d = cho;
			_daRe = false;
			_nhanTai = e.Location;
			_o0Keo = OTaiX(e.X);
			_dauOffKeo = _dauOff;
			_gocKeo = _hex.Goc;
			if (_hex.DoanChonLien() is var (dau, den))
			{
				_dauKeo = OCuaOff(dau);
				_cuoiKeo = OCuaOff(den);
				_vachKeo = cho == ChoKeo2d.VachHang ? VachHangTai(e.X, dau, den) : -1;
			}

			Capture = true;
			return;
		}
		{
			long k = OTaiX(e.X);
			long off = OffCuaO(k);
			if ((PhimGiu() & Keys.Shift) != 0)
			{
				_hex.DatConTro(off, true, false);
				return;
			}

			_neo = off;
			_keo = true;

			_hex.DatConTro(off, false, false);
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (_keoThangY)
		{
			if (e.Button == MouseButtons.Left)
				DatZoomYGiuDay(ZoomKeoThangY(_zNhanThangY, KhungVe.Bottom, _yNhanThangY, e.Y));
			return;
		}
		if (_kieuKeo2d != ChoKeo2d.Khong)
		{
			if (e.Button == MouseButtons.Left)
				KeoTheo(e.Location);
			return;
		}
		// The cursor shape is updated only while no button is held, so it stays fixed during other
		// drags.
		if (e.Button == MouseButtons.None)
			Cursor = ConTroCua(ChoTai(e.Location));
		if (!_keo || e.Button != MouseButtons.Left)
			return;
		long k = OTaiX(e.X);
		long off = OffCuaO(k);
		if (off != _hex.CursorOffset)
			_hex.KeoChon(_neo, off);
	}

	/// <summary>
	/// On release, the final drag position is applied, a divider drag may change the row width, and
	/// the selection is set again with the cursor at the release point (except after a label strip
	/// drag). A right-click moves the cursor onto unselected data before raising ChuotPhai. A plain
	/// click that left the cursor at the anchor clears the selection.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (_keoThangY && e.Button == MouseButtons.Left)
		{
			_keoThangY = false;
			return;
		}
		if (_kieuKeo2d != ChoKeo2d.Khong && e.Button == MouseButtons.Left)
		{
			var kieu = _kieuKeo2d;
			KeoTheo(e.Location);
			_kieuKeo2d = ChoKeo2d.Khong;
			Capture = false;
			if (kieu == ChoKeo2d.VachHang && _daRe)
				DoiSoCotTheoVach(OTaiX(e.X));
			if (kieu != ChoKeo2d.DaiNhan && _hex.DoanChonLien() is var (dau, den))
				_hex.DatVungVaConTro(dau, den, OffCuaO(OTaiX(e.X)));
			return;
		}

		if (e.Button == MouseButtons.Right)
		{
			long k = OTaiX(e.X);
			var vung = VungTai(e.Location, k);

			if (vung == VungHex.DuLieu)
				_hex.DatConTro(OffCuaO(k), false, false);

			if (vung != VungHex.Ngoai)
				ChuotPhai?.Invoke(vung, e.Location);
			return;
		}

		if (!_keo)
			return;
		_keo = false;
		if (_hex.CursorOffset == _neo)
			_hex.BoChon();
	}

	/// <summary>
	/// A double-click on a selection handle or inside the selection extends it to whole rows.
	/// Anywhere else in the plot outside map mode, it raises DupNgoaiVungChon.
	/// </summary>
	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		base.OnMouseDoubleClick(e);
		if (e.Button != MouseButtons.Left || SoO == 0)
			return;

		if (_hex.DoanChonLien() is not var (dau, den)
			|| ChoTai(e.Location) is not (ChoKeo2d.CuoiChon or ChoKeo2d.DauChon or ChoKeo2d.VachHang or ChoKeo2d.TrongChon))
		{
			var vung = KhungVe;
			if (!_map && e.X >= vung.Left && e.X < PhaiVe
				&& e.Y >= vung.Top && e.Y <= Y0)
				DupNgoaiVungChon?.Invoke(OffCuaO(OTaiX(e.X)));
			return;
		}

		// soHang is the number of rows needed to cover the selection, rounded up. Example: a 3, b
		// 20 and 16 per row give (17+16)/16 = 2 rows, or 32 elements, so the end handle moves the
		// end to element 34, clamped to the data. A double-click inside sets Goc to the start's
		// column and moves the selection to its row start, keeping its length.
		long a = OCuaOff(dau), b = OCuaOff(den), oh = OMoiHang;
		long soHang = (b - a + oh) / oh;
		long nguyen = soHang * oh;

		switch (ChoTai(e.Location))
		{
			case ChoKeo2d.CuoiChon:
				_hex.DatVungVaConTro(dau, OffCuaO(Math.Min(a + nguyen - 1, SoO - 1)), _hex.CursorOffset);
				break;

			case ChoKeo2d.DauChon:
				_hex.DatVungVaConTro(OffCuaO(Math.Max(0, b - nguyen + 1)), den, _hex.CursorOffset);
				break;

			case ChoKeo2d.TrongChon:
				long tu = DauHangByte(dau);
				_hex.Goc = Mod(dau, _hex.PerRow);
				_hex.DatVungVaConTro(tu, tu + (den - dau), _hex.CursorOffset);
				break;

		}
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		LanChuot(e.Delta, ModifierKeys, e.X);
	}

	/// <summary>
	/// Ctrl alone zooms X around x. Otherwise notches accumulate. With Ctrl+Shift each notch jumps
	/// to another change (wheel up goes backwards), stopping when a jump fails. Shift scrolls one
	/// screen per notch, and no modifier scrolls five elements per notch.
	/// </summary>
	internal void LanChuot(int delta, Keys phim, int x)
	{
		bool ctrl = (phim & Keys.Control) != 0, shift = (phim & Keys.Shift) != 0;
		if (ctrl && !shift)
		{
			ZoomNac(delta > 0 ? +1 : -1, false, x);
			return;
		}

		int nac = HexView.NacLan(ref _duLan, delta);
		if (nac == 0)
			return;

		if (ctrl)
		{
			for (int i = 0; i < Math.Abs(nac); i++)
			{
				int huong = nac > 0 ? -1 : +1;
				bool tien = NhayKhacThay != null ? NhayKhacThay(huong) : _hex.NhayChoKhacBao(huong);
				if (!tien)
					break;
			}
			return;
		}

		long buoc = shift ? SoOTron : ONacLan;
		DatDauOff(OffCuaO(Kep(Dau - nac * buoc, 0, DauToiDa)));
		CapNhatThanhCuon();
		Invalidate();
	}

	/// <summary>
	/// Arrow and paging keys must reach OnKeyDown instead of moving focus to another control.
	/// </summary>
	protected override bool IsInputKey(Keys k)
	{
		var ma = k & Keys.KeyCode;
		if (ma is Keys.Up or Keys.Down or Keys.Left or Keys.Right
			or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End)
			return true;
		return base.IsInputKey(k);
	}

	/// <summary>
	/// PageUp and PageDown move the view and the cursor together by one screen, and Shift extends
	/// the selection. All other keys go to the hex view.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled || SoO == 0)
			return;

		if ((e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown) && !e.Control && !e.Alt)
		{
			long buoc = e.KeyCode == Keys.PageUp ? -SoOTron : SoOTron;
			long offKGian = Kep(OCuaOff(_hex.CursorOffset) + buoc, 0, SoO - 1);
			long dauMoi = Kep(Dau + buoc, 0, DauToiDa);
			DatDauOff(OffCuaO(dauMoi));
			_hex.DatConTro(OffCuaO(offKGian), e.Shift, true);
			e.Handled = true;
			return;
		}

		_hex.XuLyPhim(e);
	}

	/// <summary>
	/// Floor division for b &gt; 0: -1/4 gives (-1-4+1)/4 = -1 instead of 0.
	/// </summary>
	private static long FloorDiv(long a, long b) => (a >= 0 ? a : a - b + 1) / b;
	/// <summary>
	/// Remainder that is never negative for b &gt; 0.
	/// </summary>
	private static long Mod(long a, long b) { long m = a % b; return m < 0 ? m + b : m; }
	private static long Kep(long v, long lo, long hi) => v < lo ? lo : v > hi ? hi : v;
	private static int Kep(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
	private static double Kep(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
	/// <summary>
	/// Returns the nearest step; on a tie the earlier entry wins.
	/// </summary>
	private static int GanNhat(int[] buoc, int v)
	{
		int tot = buoc[0];
		foreach (int b in buoc)
			if (Math.Abs(b - v) < Math.Abs(tot - v))
				tot = b;
		return tot;
	}

	private static double GanNhat(double[] buoc, double v)
	{
		double tot = buoc[0];
		foreach (double b in buoc)
			if (Math.Abs(b - v) < Math.Abs(tot - v))
				tot = b;
		return tot;
	}

	/// <summary>
	/// One-pixel-wide, full-height rectangle at the cursor's element, or null when the data is
	/// empty or the cursor is off-screen.
	/// </summary>
	internal Rectangle? KhungCaret2d
	{
		get
		{
			if (SoO == 0)
				return null;
			var vung = KhungVe;
			int x = XCuaO(OCuaOff(_hex.CursorOffset));
			if (x < vung.Left || x >= vung.Right)
				return null;
			return new Rectangle(x, vung.Top, 1, vung.Height);
		}
	}

	private Size _caret;

	/// <summary>
	/// Keeps a system caret matching KhungCaret2d. It is recreated when its size changes, and
	/// destroyed when the control is unfocused, hidden or the cursor is off-screen. _caret holds
	/// the size of the created caret and is empty when none exists.
	/// </summary>
	private void CapNhatCaret2d()
	{
		Rectangle? can = IsHandleCreated && Focused && Visible ? KhungCaret2d : null;
		if (can is Rectangle r)
		{
			if (_caret != r.Size)
			{
				if (!_caret.IsEmpty)
					DestroyCaret();
				_caret = CreateCaret(Handle, IntPtr.Zero, r.Width, r.Height) ? r.Size : Size.Empty;
				if (!_caret.IsEmpty)
				{
					SetCaretPos(r.X, r.Y);
					ShowCaret(Handle);
				}
			}
			else
				SetCaretPos(r.X, r.Y);
		}
		else if (!_caret.IsEmpty)
		{
			DestroyCaret();
			_caret = Size.Empty;
		}
	}

	/// <summary>
	/// The caret follows every repaint request.
	/// </summary>
	protected override void OnInvalidated(InvalidateEventArgs e)
	{
		base.OnInvalidated(e);
		CapNhatCaret2d();
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		CapNhatCaret2d();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		if (!_caret.IsEmpty)
		{
			DestroyCaret();
			_caret = Size.Empty;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (!_caret.IsEmpty)
		{
			DestroyCaret();
			_caret = Size.Empty;
		}

		base.Dispose(disposing);
	}

	[DllImport("user32.dll")] private static extern bool CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);

	[DllImport("user32.dll")] private static extern bool DestroyCaret();

	[DllImport("user32.dll")] private static extern bool SetCaretPos(int x, int y);

	[DllImport("user32.dll")] private static extern bool ShowCaret(IntPtr hWnd);

	/// <summary>
	/// Print mode uses black on white, with gray for faded parts and darker red and blue for
	/// changes; on screen, theme colors or fixed defaults are used. Colors used only by parts that
	/// print mode skips have no print variant, while the map outline color has one because name
	/// boxes are also printed.
	/// </summary>
	private static Color CNen => t_in ? Color.White : MiroviaTheme.Data(Color.Black);
	private static Color CDuong => t_in ? Color.Black
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dLine : Color.FromArgb(0, 255, 0);
	private static Color CNhat => t_in ? Color.FromArgb(128, 128, 128)
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dFaded : Color.FromArgb(0, 127, 0);
	private static Color CMoc => t_in ? Color.FromArgb(128, 128, 128)
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dFaded : Color.FromArgb(0, 255, 0);
	private static Color CLuoi => t_in ? Color.Black
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dGrid : Color.FromArgb(96, 96, 96);
	private static Color CChu => t_in ? Color.Black
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dText : Color.FromArgb(96, 187, 96);
	private static Color CChon => MiroviaTheme.Enabled
		? MiroviaTheme.Graph2dSelection : Color.FromArgb(51, 102, 204);
	private static Color CTang => t_in ? Color.FromArgb(192, 0, 0)
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dIncreased : Color.FromArgb(255, 128, 128);
	private static Color CGiam => t_in ? Color.FromArgb(0, 0, 192)
		: MiroviaTheme.Enabled ? MiroviaTheme.Graph2dDecreased : Color.FromArgb(128, 128, 224);
	private static Color CNenMap => MiroviaTheme.Enabled
		? MiroviaTheme.Graph2dMapArea : Color.FromArgb(60, 60, 140);
	private static Color CNenMapDo => MiroviaTheme.Data(Color.FromArgb(30, 30, 70));
	private static Color CVienMap => t_in ? Color.FromArgb(128, 128, 128) : MiroviaTheme.Data(Color.FromArgb(80, 80, 186));
	private static Color CVienMapDo => MiroviaTheme.Data(Color.FromArgb(40, 40, 93));
	private static Color CKhungDo => MiroviaTheme.Data(Color.FromArgb(255, 0, 0));
}
