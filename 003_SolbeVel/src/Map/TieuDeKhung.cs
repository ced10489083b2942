using SolbeVel;

namespace SolbeVel.Map;

/// <summary>Thanh tiêu đề khung xổ: nút mũi ▼ bên phải bấm nhả → mở menu; nút X bên phải cùng bấm nhả → đóng.
/// Chữ bên trái, nền xám nhạt. Mũi ▼ và dấu X vẽ từ bảng điểm ảnh.</summary>
internal sealed class TieuDeKhung : Control {
	internal const int CAO_96 = 22;
	static internal Color Nen => MiroviaTheme.Chrome(Color.FromArgb(230, 230, 230));
	static internal Color ChuLamViec => MiroviaTheme.Enabled ? MiroviaTheme.Accent : Color.FromArgb(13, 100, 200);
	static internal Color ChuThuong => MiroviaTheme.Enabled ? MiroviaTheme.Accent : Color.FromArgb(70, 70, 70);

	private bool _lamViec;

	/// <summary>Có hiện nút mũi ▼ (mở menu) hay không. Khi tắt chỉ còn nút X để đóng. Mặc định bật.</summary>
	internal bool CoMenu {
		get { return _coMenu; }
		set {
			if (_coMenu == value) { return; }
			_coMenu = value;
			Invalidate();
		}
	}
	private bool _coMenu = true;

	internal event Action? BamDong;
	internal event Action? BamMenu;

	internal TieuDeKhung() {
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		// The strip never takes focus, so clicking its buttons leaves focus where it was.
		SetStyle(ControlStyles.Selectable, false);
		TabStop = false;
		BackColor = Nen;
		DatCao();
	}

	/// <summary>true → chữ màu <see cref="ChuLamViec"/>; false → chữ màu <see cref="ChuThuong"/>.</summary>
	internal bool LamViec {
		get { return _lamViec; }
		set {
			if (_lamViec == value) { return; }
			_lamViec = value;
			Invalidate();
		}
	}

	/// <summary>Màu chữ hiện tại theo <see cref="LamViec"/>.</summary>
	internal Color MauChu => _lamViec ? ChuLamViec : ChuThuong;

	/// <summary>
	/// Whole-pixel scale step for the bitmaps, never below 1. At 120 DPI it is 1. At 144 DPI
	/// Math.Round(1.5) gives 2. At 240 DPI Math.Round(2.5) rounds to even and also gives 2.
	/// </summary>
	private int K => Math.Max(1, (int)Math.Round(DeviceDpi / 96.0));

	internal void DatCao() {
		// The height is given in 96-DPI units and scaled here. For example, 22 at 144 DPI gives
		// 33.
		Height = (int)Math.Round((MiroviaTheme.Enabled ? MiroviaTheme.Metrics.TieuDeChieuCao : CAO_96) * DeviceDpi / 96.0);
	}

#if !MONO_WINFORMS
	protected override void OnDpiChangedAfterParent(EventArgs e) {
		base.OnDpiChangedAfterParent(e);
		// Recomputes the height when the monitor DPI changes, so the strip keeps its size relative
		// to the text.
		DatCao();
	}
#endif

	// Chữ nằm Ở TRÁI CÙNG, trước các nút.
	internal Point GocMuiTen => new(Width - 34 * K, (Height - 5 * K) / 2 + 2 * K);
	internal Point GocDauX => new(Width - 15 * K, (Height - 9 * K) / 2 + K);
	/// <summary>
	/// The hit box is wider than the 9-cell arrow, from 4k left of it to 17k wide, so clicks near
	/// the glyph still count.
	/// </summary>
	internal Rectangle ONutMenu => new(GocMuiTen.X - 4 * K, 0, 17 * K, Height);
	internal Rectangle ONutDong => new(GocDauX.X - 3 * K, 0, 15 * K, Height);

	internal static readonly byte[,] MuiTen = {
		{ 0xAC, 0x77, 0x77, 0x77, 0x77, 0x77, 0x77, 0x77, 0xAC },
		{ 0xDF, 0xA6, 0x77, 0x77, 0x77, 0x77, 0x77, 0xA6, 0xDF },
		{ 0xE6, 0xDB, 0xA0, 0x77, 0x77, 0x77, 0xA0, 0xDB, 0xE6 },
		{ 0xE6, 0xE6, 0xE1, 0x8E, 0x77, 0x8E, 0xE1, 0xE6, 0xE6 },
		{ 0xE6, 0xE6, 0xE6, 0xDB, 0x9A, 0xDB, 0xE6, 0xE6, 0xE6 },
	};
	internal static readonly byte[,] DauX = {
		{ 0xE6, 0xE1, 0xE6, 0xE6, 0xE6, 0xE6, 0xE6, 0xE1, 0xE6 },
		{ 0xE1, 0x77, 0xAA, 0xE6, 0xE6, 0xE6, 0xAA, 0x77, 0xE1 },
		{ 0xE6, 0xAA, 0x77, 0xAA, 0xE6, 0xAA, 0x77, 0xAA, 0xE6 },
		{ 0xE6, 0xE6, 0xAA, 0x77, 0x8F, 0x77, 0xAA, 0xE6, 0xE6 },
		{ 0xE6, 0xE6, 0xE6, 0x8F, 0x77, 0x8F, 0xE6, 0xE6, 0xE6 },
		{ 0xE6, 0xE6, 0xAA, 0x77, 0x8F, 0x77, 0xAA, 0xE6, 0xE6 },
		{ 0xE6, 0xAA, 0x77, 0xAA, 0xE6, 0xAA, 0x77, 0xAA, 0xE6 },
		{ 0xE1, 0x77, 0xAA, 0xE6, 0xE6, 0xE6, 0xAA, 0x77, 0xE1 },
		{ 0xE6, 0xE1, 0xE6, 0xE6, 0xE6, 0xE6, 0xE6, 0xE1, 0xE6 },
	};

	private static void Ve(Graphics g, byte[,] bang, Point goc, int k) {
		for (int r = 0; r < bang.GetLength(0); r++) {
			for (int c = 0; c < bang.GetLength(1); c++) {
				byte v = bang[r, c];
				// Cells equal to the 230 grey of the background are skipped, so the background
				// fill shows through unchanged.
				if (v == 0xE6) { continue; }
				// Every cell gets its own short-lived brush, so that theme changes in Chrome apply
				// on each paint.
				using var br = new SolidBrush(MiroviaTheme.Chrome(Color.FromArgb(v, v, v)));
				g.FillRectangle(br, goc.X + c * k, goc.Y + r * k, k, k);
			}
		}
	}

	protected override void OnTextChanged(EventArgs e) {
		base.OnTextChanged(e);
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		using (var br = new SolidBrush(Nen)) { g.FillRectangle(br, ClientRectangle); }
		int k = K;
		// Vùng chữ dừng trước nút mũi ▼ (hoặc nút X) nên không đè lên chúng.
		var rChu = new Rectangle(4 * k, 0, Math.Max(0, (_coMenu ? ONutMenu.Left : ONutDong.Left) - 4 * k), Height);
		TextRenderer.DrawText(g, Text, Font, rChu, MauChu, TextFormatFlags.VerticalCenter | TextFormatFlags.Left
			| TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
		// Mũi ▼ chỉ vẽ khi CoMenu; nút X luôn vẽ.
		if (_coMenu) { Ve(g, MuiTen, GocMuiTen, k); }
		Ve(g, DauX, GocDauX, k);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		if (e.Button != MouseButtons.Left) { return; }
		// Close is tested first and returns, so one click never fires both events.
		if (ONutDong.Contains(e.Location)) { BamDong?.Invoke(); return; }
		// Không có nút mũi ▼ (CoMenu=false) → không mở menu.
		if (_coMenu && ONutMenu.Contains(e.Location)) { BamMenu?.Invoke(); }
	}
}
