/*
 * Lays out a window with an address map and its legend across the top 60 percent, and below them a
 * chart with caption, address text and a difference toggle; clicks from both views are relayed as
 * one Nhay event. DatDuLieu and DatMoc pass data straight to the chart, while HenLop only stores
 * layer inputs and restarts a 150 ms timer, so a burst of calls yields one TinhLop. TinhLop
 * classifies the stored image into layers for the map and keeps the legend scale in step.
 */
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Cửa sổ phụ thứ nhất: biểu đồ trên và lưới overview mọi map dưới, cao bằng nhau.</summary>
internal sealed class CuaSoTongQuan : MiroviaForm
{
	internal event Action<long> Nhay;
	internal readonly BieuDoTongQuan BieuDo = new() { Dock = DockStyle.Fill };
	internal readonly BanDoTongQuan BanDo = new() { Dock = DockStyle.Fill };
	internal readonly ChuThichTongQuan ChuThich = new() { Dock = DockStyle.Fill };
	private readonly System.Windows.Forms.Timer _choLop = new() { Interval = 150 };
	private readonly Label _chuGiai = new() { AutoSize = true };
	private readonly Label _diaChi = new() { AutoSize = true };
	private readonly CheckBox _khacBiet = new() { Text = "Show differences", AutoSize = true };
	/// <summary>
	/// The baseline in _moc reaches the chart only while the checkbox is ticked.
	/// </summary>
	private byte[] _anhLop, _anh, _moc;
	private IEnumerable<OlsMap> _mapLop;
	private uint _gocLop;
	private (long Start, long End)? _mien;
	/// <summary>
	/// Last potential-map scan and the array it came from, compared by reference so the same
	/// original is not rescanned.
	/// </summary>
	private byte[] _originalLop, _originalDaDo;
	private List<OlsMap> _tiemDaDo;

	internal CuaSoTongQuan()
	{
		Text = "Overview";
		var goc = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
		goc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		goc.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		goc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		goc.Controls.Add(_chuGiai, 0, 0);
		goc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		goc.Controls.Add(BieuDo, 0, 1);
		goc.Controls.Add(_khacBiet, 0, 3);
		var tren = new Panel { Dock = DockStyle.Top, Padding = new Padding(8, 8, 8, 0) };
		void BaLop()
		{
			// Recomputed on every Resize so the top panel stays at 60 percent of the client
			// height.
			tren.Height = ClientSize.Height * 60 / 100;
		}
		var hang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
		hang.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Dp(this, 104)));
		hang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		hang.Controls.Add(BanDo, 0, 0);
		hang.Controls.Add(ChuThich, 1, 0);
		tren.Controls.Add(hang);
		BaLop();
		Resize += (_, _) => BaLop();
		BanDo.DiaChi += s => _diaChi.Text = s;
		BanDo.Nhay += off => Nhay?.Invoke(off);
		BanDo.Resize += (_, _) => ChuThich.DatTyLe(BanDo.ByteMoiO);
		_choLop.Tick += (_, _) => TinhLop();
		Disposed += (_, _) => _choLop.Dispose();
		_khacBiet.CheckedChanged += (_, _) => DatLopKhacBiet();
		goc.Controls.Add(_diaChi, 0, 2);
		BieuDo.DiaChi += s => _diaChi.Text = s;
		BieuDo.Nhay += off => Nhay?.Invoke(off);
		// goc, docked Fill, is added before the Top panel so the panel claims its height first and
		// goc fills what remains.
		Controls.Add(goc);
		Controls.Add(tren);
	}

	internal void DatDuLieu(long length, uint displayBase, IEnumerable<OlsMap> maps, IReadOnlyList<(long Start, long End)> coverage = null)
	{
		BieuDo.DatDuLieu(length, displayBase, maps, coverage);
		_diaChi.Text = length <= 0 ? "No project is open." : "Dark areas have no readable map definition.";
		_chuGiai.Text = length <= 0 ? "" : "Map rows from top: 8-bit · 16-bit · 32-bit · Other" + (BieuDo.CoKhoangKhongPhu ? " · No source record" : "") + ". Click to go to an address.";
	}

	internal void DatMoc(byte[] anh, byte[] moc, (long Start, long End)? mien)
	{
		_anh = anh; _moc = moc; _mien = mien;
		_khacBiet.Enabled = anh != null && moc != null;
		DatLopKhacBiet();
	}

	private void DatLopKhacBiet()
	{
		BieuDo.DatMoc(_anh, _khacBiet.Checked ? _moc : null, _mien);
	}

	internal void HenLop(byte[] anh, IEnumerable<OlsMap> maps, uint goc, byte[] original = null)
	{
		_anhLop = anh; _mapLop = maps; _gocLop = goc; _originalLop = original;
		_choLop.Stop();
		_choLop.Start();
	}

	internal void TinhLop()
	{
		// Stopping here makes each tick one-shot and cancels a pending tick when TinhLop is called
		// directly.
		_choLop.Stop();
		var maps = _mapLop?.Where(m => m != null && m.KhongDocDuoc == null).ToList();
		List<OlsMap> tiem = null;
		// Potential maps from the original bytes are used only when no readable map has Gen 1.
		if (maps == null || !maps.Any(m => m.Gen == 1))
		{
			if (_originalDaDo != _originalLop)
			{
				var bytes = _originalLop;
				var found = LopTongQuan.MapTiemNang(null, _originalLop);
				_originalDaDo = bytes;
				_tiemDaDo = found;
			}
			tiem = _tiemDaDo;
		}
		var lop = LopTongQuan.PhanLoai(_anhLop, maps, tiem);
		BanDo.DatLop(lop, _anhLop?.Length ?? 0, _gocLop);
		ChuThich.DatTyLe(BanDo.ByteMoiO);
	}
}
