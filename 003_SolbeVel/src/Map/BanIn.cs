using System.Drawing.Printing;

namespace SolbeVel.Map;

/// <summary>Bản in: đầu trang, rồi bảng số hoặc một hình.</summary>
internal sealed class BanIn : IDisposable
{
	public List<string> TieuDe = [];
	/// <summary>Dòng tiêu đề của bảng số, in trên hàng đầu tiên mỗi trang.</summary>
	public string? TieuDeBang;
	/// <summary>Đường dẫn in ở đỉnh mỗi trang, rút gọn khi quá dài.</summary>
	public string? DuongDanTrang;
	public Image? Logo;
	/// <summary>Kích thước logo in ra, mm.</summary>
	public SizeF LogoMm;
	/// <summary>Bảng số: nội dung của hàng thứ i.</summary>
	public Func<long, (string Dao, string[] O, int[] VungO, string Dau)>? Hang;
	public long HangDau;
	/// <summary>Kẻ vạch dọc sau mỗi N ô (0 = không kẻ).</summary>
	public int OMoiVach;
	/// <summary>Tùy chọn «In màu».</summary>
	public bool Mau;
	/// <summary>Ô được đánh dấu của hàng i, in màu xám.</summary>
	public Func<long, bool[]>? NhatHang;
	public long HangCuoi = -1;
	/// <summary>Khung bao vùng map: khoảng ô của mỗi hàng, hàng và cột của nhãn, nội dung nhãn.</summary>
	public (Func<long, (int Tu, int Den)> Nhip, long Hang, int Cot, string So)? KhungMap;
	/// <summary>Hình hoặc ảnh cần in — in một trang.</summary>
	public Image? Anh;
	public Action<Graphics, RectangleF>? VeHinh;
	/// <summary>Mốc trang cần in, từ 1.</summary>
	public int TrangTu = 1, TrangDen = int.MaxValue;
	public string HoChu = "Consolas";
	public float CoChu = 8f;
	/// <summary>Tên tài liệu trong hàng đợi in.</summary>
	public string TenTaiLieu = "MIROVIA Tune";

	/// <summary>
	/// HangCuoi defaults to -1, so there are no rows until a range is set. Math.Max keeps a
	/// reversed range at zero.
	/// </summary>
	public long SoHang => Hang == null ? 0 : Math.Max(0, HangCuoi - HangDau + 1);
	internal static string ChuHang((string Dao, string[] O, int[] VungO, string Dau) h) =>
		h.Dao + "  " + string.Join(" ", h.O) + (h.Dau.Length > 0 ? "  " + h.Dau : "");
	/// <summary>
	/// Ceiling division, with at least one page. For example, 130 rows at 60 per page gives 3
	/// pages.
	/// </summary>
	internal int SoTrang(int hangMoiTrang) => Hang == null ? 1 : (int)Math.Max(1, (SoHang + hangMoiTrang - 1) / Math.Max(1, hangMoiTrang));
	internal IEnumerable<long> HangCuaTrang(int trang, int hangMoiTrang)
	{
		long dau = HangDau + (trang - 1L) * hangMoiTrang;
		// Stops at HangCuoi, so the last page can be shorter.
		for (long h = dau; h < dau + hangMoiTrang && h <= HangCuoi; h++)
			yield return h;
	}

	/// <summary>Trang đầu và trang cuối cần in.</summary>
	internal (int Tu, int Den) TrangIn(int hangMoiTrang)
	{
		int tong = SoTrang(hangMoiTrang);
		// Both bounds are clamped to the page count. A TrangTu past the end prints only the last
		// page.
		return (Math.Min(TrangTu, tong), Math.Min(TrangDen, tong));
	}

	/// <summary>Chiều cao phần đầu trang. Trả về y dưới đáy.</summary>
	float DinhThan(Graphics g, Rectangle le) => VeDauTrang(g, le, 0, 0, false);

	/// <summary>Vẽ phần đầu trang — hoặc chỉ tính chiều cao của nó.</summary>
	float VeDauTrang(Graphics g, Rectangle le, int trang, int tong, bool ve)
	{
		TaoChu();
		float y = le.Top, ro = _chu!.GetHeight(g);
		foreach (var dong in TieuDe)
		{
			if (ve) g.DrawString(dong, _tieuDe!, Brushes.Black, le.Left, y);
			y += _tieuDe!.GetHeight(g);
		}
		float yTieuDe = y;
		if (DuongDanTrang != null)
		{
			if (ve)
			{
				// GenericTypographic: không đệm, chiều rộng đo được khớp với chữ vẽ ra.
				var fmt = new StringFormat(StringFormat.GenericTypographic)
				{ Trimming = StringTrimming.Character, FormatFlags = StringFormatFlags.NoWrap };
				string so = "P. " + trang + "/" + tong;
				float rongSo = g.MeasureString(so, _chu, PointF.Empty, fmt).Width;
				g.DrawString(DuongDanTrang, _chu, Brushes.Black,
					new RectangleF(le.Left, y, Math.Max(0, le.Width - rongSo - ro * 0.5f), ro), fmt);
				g.DrawString(so, _chu, Brushes.Black, le.Right - rongSo, y, fmt);
			}
			y += ro;
		}
		if (Logo != null)
		{
			// Millimetres are converted to hundredths of an inch, the page unit here. A 30 mm logo
			// gives 30 / 25.4 * 100 ≈ 118 units.
			float rogn = LogoMm.Width / 25.4f * 100f, chao = LogoMm.Height / 25.4f * 100f;
			if (ve) g.DrawImage(Logo, le.Right - rogn, y, rogn, chao);
			y += chao;
		}
		if (DuongDanTrang != null)
		{
			float ket = Logo != null ? y + ro * 0.5f : yTieuDe + ro * 1.2f;
			if (ve) g.DrawLine(Pens.Black, le.Left, ket, le.Right, ket);
			y = ket + ro * 0.8f;
		}
		// Without the path line and its rule, half a title line is added as a gap before the body.
		return y + (DuongDanTrang == null && (TieuDe.Count > 0 || Logo != null) ? _tieuDe!.GetHeight(g) * 0.5f : 0);
	}

	/// <summary>Số hàng vừa một trang giữa lề.</summary>
	internal int HangMoiTrang(Graphics g, Rectangle le)
	{
		TaoChu();
		int tieuDeBang = TieuDeBang != null ? 1 : 0;
		// At least one row, even when the header fills the page. One line is reserved for
		// TieuDeBang when it is set.
		return Math.Max(1, (int)((le.Bottom - DinhThan(g, le)) / _chu!.GetHeight(g)) - tieuDeBang);
	}

	/// <summary>In một trang và cho biết còn trang nữa không.</summary>
	internal bool VeTrang(Graphics g, Rectangle le, int trang)
	{
		TaoChu();
		// The total is computed with the same rows per page that drives the rows drawn below.
		int tong = Hang == null ? 1 : SoTrang(HangMoiTrang(g, le));
		float y = VeDauTrang(g, le, trang, tong, true);
		if (Hang == null)
		{
			if (VeHinh != null) VeHinh(g, new RectangleF(le.Left, y, le.Width, Math.Max(1, le.Bottom - y)));
			else if (Anh != null)
			{
				float kh = Math.Min((float)le.Width / Anh.Width, (float)(le.Bottom - y) / Anh.Height);
				// The picture is fitted to the free area but never scaled above 1.25 / 1.2 ≈ 1.04.
				kh = Math.Min(kh, 1.25f / 1.2f);
				g.DrawImage(Anh, le.Left, y, Anh.Width * kh, Anh.Height * kh);
			}
			return false;
		}
		int hangMoi = HangMoiTrang(g, le);
		// GenericTypographic: không đệm mép — mỗi ký tự rộng đúng một phần mười của mười chữ số.
		var fmt = StringFormat.GenericTypographic;
		// The width of one character is the average over ten zeros. Positions are counted in
		// characters, which only lines up with a monospaced HoChu.
		float rongKyTu = g.MeasureString(new string('0', 10), _chu!, PointF.Empty, fmt).Width / 10f,
			d = _chu!.GetHeight(g);
		if (TieuDeBang != null)
		{
			g.DrawString(TieuDeBang, _chu, Brushes.Black, le.Left, y, fmt);
			y += d;
		}
		float yDau = y;
		void VeDong((string Dao, string[] O, int[] VungO, string Dau) h, bool[]? nhat)
		{
			float x = le.Left;
			void Ve(string chuoi, Color mau)
			{
				using var ch = new SolidBrush(mau);
				g.DrawString(chuoi, _chu!, ch, x, y, fmt);
				x += chuoi.Length * rongKyTu;
			}
			Ve(h.Dao + "  ", Color.Black);
			for (int u = 0; u < h.O.Length; u++)
			{
				// Colour comes from VungO only when Mau is set. Positive is red and negative is
				// blue. Otherwise a marked cell is grey and the rest is black.
				int c = Mau ? h.VungO[u] : 0;
				Ve(h.O[u] + (u + 1 < h.O.Length ? " " : ""),
					c > 0 ? MauTang : c < 0 ? MauGiam : nhat != null && u < nhat.Length && nhat[u] ? MauNhat : Color.Black);
			}
			if (h.Dau.Length > 0) Ve("  " + h.Dau, Color.Black);
		}
		(string Dao, string[] O, int[] VungO, string Dau)? dauTrang = null;
		using (var e = HangCuaTrang(trang, hangMoi).GetEnumerator())
		while (e.MoveNext())
		{
			var h = Hang!(e.Current);
			dauTrang ??= h;
			var oNhat = NhatHang?.Invoke(e.Current);
			// Fast path: with colour off and no marked cell, the row is drawn as one string.
			// ChuHang must produce the same spacing that VeDong does.
			if (!Mau && (oNhat == null || !oNhat.Any(n => n)))
				g.DrawString(ChuHang(h), _chu, Brushes.Black, le.Left, y, fmt);
			else
				VeDong(h, oNhat);
			y += d;
		}
		// Vạch dọc trước cột số đầu tiên và sau mỗi nhóm OMoiVach ô.
		if (OMoiVach > 0 && dauTrang is { } dh && dh.O.Length > 0 && y > yDau)
		{
			// Cells start after Dao and two spaces. Every cell is assumed to be as wide as the
			// first one plus one separator, so this needs a monospaced font and cells of equal
			// length.
			float xSo = le.Left + (dh.Dao.Length + 2) * rongKyTu, oRong = (dh.O[0].Length + 1) * rongKyTu;
			g.DrawLine(Pens.Black, xSo - rongKyTu, yDau, xSo - rongKyTu, y);
			using var nhat = new Pen(MauVach4);
			for (int u = OMoiVach; u < dh.O.Length; u += OMoiVach)
				g.DrawLine(nhat, xSo + u * oRong - rongKyTu / 2, yDau, xSo + u * oRong - rongKyTu / 2, y);
		}
		// Đường bao vùng map: cạnh trái/phải mỗi hàng, cạnh trên/dưới ở phần không trùng với hàng kề.
		if (KhungMap is { } km && dauTrang is { } dh2 && dh2.O.Length > 0 && y > yDau)
		{
			float xSo = le.Left + (dh2.Dao.Length + 2) * rongKyTu, oRong = (dh2.O[0].Length + 1) * rongKyTu;
			float Toa(int c) => xSo + c * oRong - rongKyTu / 2; // đường mép giữa hai ô
			var hangTrong = HangCuaTrang(trang, hangMoi).ToList();
			using var but = new Pen(MauKhungMap);
			// Nhip is called for the row before the first one on the page and the row after the
			// last one. It must accept indices such as HangDau - 1 and HangCuoi + 1. A negative Tu
			// means the row has no frame.
			var truoc = km.Nhip(hangTrong[0] - 1);
			for (int u = 0; u < hangTrong.Count; u++)
			{
				var o = km.Nhip(hangTrong[u]);
				var sau = km.Nhip(hangTrong[u] + 1);
				float yh = yDau + u * d;
				if (o.Tu >= 0)
				{
					g.DrawLine(but, Toa(o.Tu), yh, Toa(o.Tu), yh + d);
					g.DrawLine(but, Toa(o.Den + 1), yh, Toa(o.Den + 1), yh + d);
					// Only the part of a top or bottom edge that the neighbouring row does not
					// cover is drawn. This way the outline follows a ragged map shape instead of
					// boxing each row.
					foreach (var (tu, den) in HexView.PhanNgoai(o, truoc))
						g.DrawLine(but, Toa(tu), yh, Toa(den + 1), yh);
					foreach (var (tu, den) in HexView.PhanNgoai(o, sau))
						g.DrawLine(but, Toa(tu), yh + d, Toa(den + 1), yh + d);
				}
				// Nhãn của khung, in ngay trên hàng được chỉ định.
				if (hangTrong[u] == km.Hang && !string.IsNullOrEmpty(km.So))
					using (var font = new Font("Tahoma", Math.Max(4, CoChu * 0.6f), FontStyle.Regular, GraphicsUnit.Point))
					{
						var co = g.MeasureString(km.So, font, PointF.Empty, fmt);
						using var nen = new SolidBrush(MauKhungMap);
						// The label sits on a filled box just above its row. On the first row of a
						// page it overlaps the table title or the header gap.
						g.FillRectangle(nen, Toa(km.Cot), yh - co.Height, co.Width + 2, co.Height);
						g.DrawString(km.So, font, Brushes.White, Toa(km.Cot) + 1, yh - co.Height, fmt);
					}
				truoc = o;
			}
		}
		// More pages follow until the last requested page, clamped to the real page count.
		// Pagination is measured on the printer Graphics, so it can differ from a screen preview.
		return trang < TrangIn(hangMoi).Den;
	}

	/// <summary>Tạo tài liệu in với máy in, lề và chế độ màu đã chọn.</summary>
	internal PrintDocument TaoTaiLieu(PrinterSettings? mayIn, Margins le)
	{
		var tl = new PrintDocument { DocumentName = TenTaiLieu };
		// The settings are cloned, so later changes to the caller's PrinterSettings do not reach
		// this document.
		if (mayIn != null) tl.PrinterSettings = (PrinterSettings)mayIn.Clone();
		tl.QueryPageSettings += (s, e) =>
		{
			e.PageSettings.Margins = new Margins(le.Left, le.Right, le.Top, le.Bottom);
			e.PageSettings.Color = Mau;
		};
		tl.BeginPrint += (s, e) => _trangSau = -1;
		tl.PrintPage += (s, e) =>
		{
			// The start page needs a Graphics to measure rows per page, so it is found on the
			// first PrintPage. BeginPrint resets _trangSau to -1, so each new print run starts
			// over.
			if (_trangSau < 0) _trangSau = Hang == null ? 1 : TrangIn(HangMoiTrang(e.Graphics!, e.MarginBounds)).Tu;
			e.HasMorePages = VeTrang(e.Graphics!, e.MarginBounds, _trangSau);
			_trangSau++;
		};
		return tl;
	}

	static readonly Color MauTang = Color.FromArgb(192, 0, 0), MauGiam = Color.FromArgb(0, 0, 192), MauNhat = Color.FromArgb(127, 127, 127);
	static readonly Color MauVach4 = Color.FromArgb(0, 63, 0);
	static readonly Color MauKhungMap = Color.FromArgb(255, 0, 0);
	Font? _chu, _tieuDe;
	int _trangSau;

	void TaoChu()
	{
		// Fonts are made once. Changing HoChu or CoChu after the first measure or draw has no
		// effect.
		if (_chu != null) return;
		_chu = new Font(HoChu, CoChu, FontStyle.Regular, GraphicsUnit.Point);
		_tieuDe = new Font(HoChu, CoChu, FontStyle.Regular, GraphicsUnit.Point);
	}

	public void Dispose()
	{
		_chu?.Dispose();
		_tieuDe?.Dispose();
		// BanIn owns Logo and Anh and disposes them with its fonts.
		Logo?.Dispose();
		Anh?.Dispose();
		_chu = _tieuDe = null;
		Logo = Anh = null;
	}
}

/// <summary>Tùy chọn nhập thư mục.</summary>
internal sealed class TuyChonNhapThuMuc
{
	public string ThuMuc = "";
	public bool ThuMucCon;
	public bool LocDuong;
	public string MauDuong = "ori;*.org;*.ori;*.mod;*.ver;*.tuning;version*.*;*.v*";
	public bool LocAm = false;
	public string MauAm = "";
	public bool BoKhongLienQuan = true;
	public bool NhanVersion;
	public bool CuNhatLaGoc;
	public string MauGoc = "ori;*.org;*.ori;*.original";
	public bool CungThuMuc = false;
	public bool KhacDuoi = false;
	public bool CoNhom = false;
	public string Nhom = "*.dtf / *.*";
	public bool TenNguon = false;
	public bool BoQuaDaCo = true;

	/// <summary>
	/// This is a shallow copy. All fields are values or strings, so the copy is independent.
	/// </summary>
	internal TuyChonNhapThuMuc SaoChep() => (TuyChonNhapThuMuc)MemberwiseClone();
}

internal sealed class DuAnNhapThuMuc
{
	public string Goc = "";
	public List<(string File, string Ver)> Versions = [];
}

internal sealed class KeHoachNhapThuMuc
{
	public List<DuAnNhapThuMuc> DuAn = [];
	public List<(string File, string Ly)> BoQua = [];
}

internal sealed class KetQuaNhapThuMuc
{
	public int SoTep;
	public List<(string File, string Ld, int Ver)> DaNhap = [];
	public List<(string File, string Duong)> DaCo = [];
	public List<(string File, string Ly)> BoQua = [];
	public List<(string File, string Ly)> Loi = [];

	/// <summary>
	/// The version total appears only when it is above zero. Other parts appear only when their
	/// list is non-empty.
	/// </summary>
	internal string TomTat => $"Import directory: {SoTep} file(s) · {DaNhap.Count} project(s) imported"
		+ (DaNhap.Sum(x => x.Ver) > 0 ? $" ({DaNhap.Sum(x => x.Ver)} version(s))" : "")
		+ (DaCo.Count > 0 ? $" · {DaCo.Count} already in the store" : "")
		+ (BoQua.Count > 0 ? $" · {BoQua.Count} skipped" : "")
		+ (Loi.Count > 0 ? $" · {Loi.Count} error(s)" : "") + ".";

	/// <summary>Tóm tắt cộng danh sách chi tiết.</summary>
	internal string ToanVan(int toiDa = 40)
	{
		var sb = new System.Text.StringBuilder(TomTat);
		void ThemMuc<T>(string tieuDe, IReadOnlyList<T> ds, Func<T, string> dong)
		{
			if (ds.Count == 0) return;
			sb.Append("\r\n\r\n").Append(tieuDe).Append(" (").Append(ds.Count).Append("):");
			foreach (var x in ds.Take(toiDa)) sb.Append("\r\n  • ").Append(dong(x));
			// Each list shows at most toiDa entries, followed by a count of the rest.
			if (ds.Count > toiDa) sb.Append("\r\n  • … ").Append(ds.Count - toiDa).Append(" more");
		}
		ThemMuc("Imported", DaNhap, x => Path.GetFileName(x.File) + " ← " + x.Ld + (x.Ver > 0 ? " + " + x.Ver + " version(s)" : ""));
		ThemMuc("Already in the project store", DaCo, x => x.File + " = " + x.Duong);
		ThemMuc("Errors", Loi, x => x.File + " — " + x.Ly);
		ThemMuc("Skipped", BoQua, x => x.File + " — " + x.Ly);
		return sb.ToString();
	}
}
