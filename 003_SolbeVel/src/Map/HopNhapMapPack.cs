/*
 * Shows a fixed-size dialog that previews a map pack import and collects the offsets and import
 * options. The constructor builds the controls, takes the first read result as KetQua and, when
 * that result carries values, runs the offset search once without reporting failure. Editing
 * either offset box or the outside-maps option calls DocLai: it parses both hex offsets, then
 * either re-reads the pack from its path or applies the project source to the image, and stores
 * KetQua or the error in LoiDoc. VeTomTat then refreshes the labels, the values checkbox, the OK
 * button and the overview bar, all of which read the shared KetQua.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Import of map packs: overview of what the pack will do to the project, the offset(s) as hex
/// numbers (optional) and the import options. Opens centered over its owner.</summary>
sealed class HopNhapMapPack : MiroviaForm
{
	/// <summary>
	/// A non-null nguonDuAn switches the dialog to project-definition mode: offsets must lie in
	/// 0..uint.MaxValue, the offset search button is off and DocLai calls Ap instead of KpPack.Doc.
	/// The result dau is shown unchanged until an offset or option is edited.
	/// </summary>
	internal HopNhapMapPack(string duongDan, byte[] anh, KetQuaKpPack dau, string lyDoKhongGiaTri, KpNguonDuAn nguonDuAn = null)
	{
		// D and C scale design pixels through Ui.Dp, so every position and size below follows the
		// form's DPI.
		Point D(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
		Size C(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));
		Label Nhan(string chu, int x, int y) => new Label { Text = chu, AutoSize = true, Location = D(x, y) };
		Label LabelGiaTri(int x, int y) => new Label { Text = "", AutoSize = false, Location = D(x, y), Size = C(300, 19), TextAlign = ContentAlignment.MiddleLeft };

		_duongDan = duongDan; _anh = anh; _nguonDuAn = nguonDuAn; _lyDoKhongGiaTri = lyDoKhongGiaTri;
		Text = nguonDuAn == null ? "Import map pack" : "Import map pack — project definitions";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Font = Ui.Body;
		BackColor = SystemColors.Control;
		ClientSize = new Size(Ui.Dp(this, 806), Ui.Dp(this, 488));
		TenMau = LabelGiaTri(333, 8); DiaChiMau = LabelGiaTri(333, 27); SauOffset = LabelGiaTri(333, 46);
		// Giong and Trong are narrowed to 81 because they show only a percentage on a coloured
		// background chosen by MauTiLe.
		Giong = LabelGiaTri(333, 65); Giong.Size = C(81, 19);
		Trong = LabelGiaTri(333, 84); Trong.Size = C(81, 19);

		Controls.AddRange(new Control[] {
			NhanSoMap = Nhan("You are about to import 0 maps like...", 16, 10), TenMau,
			Nhan("...with addresses like:", 16, 29), DiaChiMau,
			Nhan("After applying the offset(s):", 16, 48), SauOffset,
			Nhan("...are these map bytes identical:", 16, 67), Giong,
			Nhan("...are these maps inside the project:", 16, 86), Trong,
			Nhan("Clickable overview where the maps will be in the target project:", 16, 106)});
		TongQuan = new Panel { Location = D(16, 124), Size = C(774, 37), BackColor = System.Drawing.Color.Black };
		TongQuan.Paint += VeTongQuan;
		_tip.SetToolTip(TongQuan, "Where the maps of the pack will lie in the project (grey bar = project image).");

		// — offset (optional; hex only, no decimal numbers)
		var dVat = new GroupBox { Text = "", Location = D(16, 178), Size = C(440, 140) };
		// Placed in form coordinates over the top edge of the untitled offset group box; the
		// BringToFront call after all controls are added keeps it drawn above that box, where it
		// serves as the box caption.
		DungElement = new CheckBox { Text = "Use element informationen:", AutoSize = true, Checked = true, Enabled = false, Location = D(24, 176) };
		_tip.SetToolTip(DungElement, CHUA_DO);
		Offset1 = new ComboBox { Location = D(76, 57), Width = Ui.Dp(this, 93), DropDownStyle = ComboBoxStyle.DropDown };
		Offset2 = new ComboBox { Location = D(76, 85), Width = Ui.Dp(this, 93), DropDownStyle = ComboBoxStyle.DropDown };
		TuDong = new Button { Text = "Automatically", Location = D(316, 56), Size = C(111, 49) };
		_tip.SetToolTip(TuDong,
			"Find the offset that places the pack maps correctly in this image: searches the image for the ROM axes of the maps (map cells are ignored; a pack without values cannot be searched). Positive shift goes to Offset 1, negative to Offset 2.");
		// A click searches with imLang false, so a failed search is always reported to the user.
		TuDong.Click += (s, e) => TuDongDoOffset();
		if (_nguonDuAn != null)
		{
			Text = "Import map pack — project definitions";
			TuDong.Enabled = false;
			_tip.SetToolTip(TuDong, "Enter the offset manually. Project definitions are imported without matching source image values.");
		}
		dVat.Controls.AddRange(new Control[] {
			new Label { Text = "You may enter an offset for the import. All maps will be moved by this offset.", AutoSize = true, Location = D(12, 26) },
			new Label { Text = "Offset 1: +", AutoSize = true, Location = D(12, 61) }, Offset1,
			new Label { Text = "(Hex, Optional)", AutoSize = true, Location = D(172, 61) },
			new Label { Text = "Offset 2:  -", AutoSize = true, Location = D(12, 89) }, Offset2,
			new Label { Text = "(Hex, Optional)", AutoSize = true, Location = D(172, 89) },
			TuDong,
			new Label { Text = "The first offset is added to the address. The second subtracted.", AutoSize = true, Location = D(12, 117) }});

		// — what to do
		var dViec = new GroupBox { Text = "Import:", Location = D(16, 332), Size = C(440, 111) };
		GiaTri = new CheckBox { Text = "Map values", AutoSize = true, Location = D(12, 24) };
		CauTruc = new CheckBox { Text = "Map structure", AutoSize = true, Checked = true, Location = D(12, 45) };
		CaMapNgoai = new CheckBox { Text = "Also maps for which no hexdump is available", AutoSize = true, Location = D(30, 66) };
		CaThuMucRong = new CheckBox { Text = "Also import empty folders", AutoSize = true, Checked = true, Enabled = false, Location = D(30, 87) };
		_tip.SetToolTip(CaThuMucRong, CHUA_DO);
		_tip.SetToolTip(CaMapNgoai, "Also import maps that fall outside the project image after the offset (skipped by default).");
		dViec.Controls.AddRange(new Control[] { GiaTri, CauTruc, CaMapNgoai, CaThuMucRong });

		// — Duplicates: by map values (compatibility, axes)
		var dTrung = new GroupBox { Text = "Duplicates:", Location = D(464, 178), Size = C(326, 103) };
		// NhoTranhTrung is static, so its value seeds this checkbox in every dialog instance.
		TranhTrung = new CheckBox { Text = "Avoid duplicates", AutoSize = true, Checked = NhoTranhTrung, Location = D(12, 24) };
		Label soSanh = new Label { Text = "When comparing:", AutoSize = true, Location = D(30, 44) };
		BoTruc = new CheckBox { Text = "Ignore axis", AutoSize = true, Enabled = false, Location = D(30, 62) };
		BoChu = new CheckBox { Text = "Ignore texts", AutoSize = true, Location = D(30, 82) };
		_tip.SetToolTip(TranhTrung, "Skip maps identical to a map already in the project (or to an earlier map in the pack) — values included. By default texts are compared too: a different name (\"PX_…\") is still imported.");
		_tip.SetToolTip(BoChu, "Leave texts (name, unit, description, id) out of the comparison — maps differing only by name count as duplicates.");
		_tip.SetToolTip(BoTruc, CHUA_DO);
		dTrung.Controls.AddRange(new Control[] { TranhTrung, soSanh, BoTruc, BoChu });
		TranhTrung.CheckedChanged += (s, e) => capNhapTrung();
		// Called once here so the comparison options start enabled or disabled to match the
		// initial TranhTrung state.
		capNhapTrung();

		var dDanhDau = new GroupBox { Text = "Mark imported maps:", Location = D(464, 299), Size = C(326, 108) };
		Panel bieuTuong = new Panel { Location = D(122, 22), Size = C(23, 19), BackColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, Enabled = false };
		// the prefix is written without a space — users type the separator themselves ("PX_").
		TienTo = new TextBox { Location = D(124, 53), Width = Ui.Dp(this, 190) };
		ThuMucCha = new TextBox { Location = D(124, 78), Width = Ui.Dp(this, 190) };
		dDanhDau.Controls.AddRange(new Control[] {
			new Label { Text = "Icon map:", AutoSize = true, Enabled = false, Location = D(12, 28) }, bieuTuong,
			new Label { Text = "Prefix map name:", AutoSize = true, Location = D(12, 57) }, TienTo,
			new Label { Text = "Parent folder:", AutoSize = true, Location = D(12, 82) }, ThuMucCha });
		_tip.SetToolTip(bieuTuong, CHUA_DO);
		_tip.SetToolTip(TienTo, "Prepended to the name of every imported map, without a space (\"PX_\" + \"Map\" = \"PX_Map\").");
		_tip.SetToolTip(ThuMucCha, "The whole folder tree of the pack goes under this folder (e.g. \"PAR\": maps go to \"PAR\\My maps\"). Empty = the map's own folder in the pack (\"My maps\").");

		Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = D(16, 455), Size = C(75, 23) };
		Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = D(98, 455), Size = C(75, 23) };
		AcceptButton = Ok; CancelButton = Huy;
		Controls.AddRange(new Control[] { TongQuan, DungElement, dVat, dViec, dTrung, dDanhDau, Ok, Huy });
		// Needed because DungElement and TongQuan overlap other controls added in the same call.
		DungElement.BringToFront(); TongQuan.BringToFront();

		// Every offset edit re-reads the pack; CaMapNgoai also triggers a re-read because it is
		// passed to the read and decides whether maps outside the image are kept.
		Offset1.TextChanged += (s, e) => DocLai();
		Offset2.TextChanged += (s, e) => DocLai();
		CaMapNgoai.CheckedChanged += (s, e) => DocLai();
		// The two import checkboxes only affect whether OK is allowed, so no re-read is needed.
		GiaTri.CheckedChanged += (s, e) => CapNhatOk();
		CauTruc.CheckedChanged += (s, e) => CapNhatOk();
		// The tooltip and the small font are fields owned by this form and are released with it.
		Disposed += (s, e) => { _tip.Dispose(); _chuNho.Dispose(); };

		// Set before VeTomTat so the first summary shows the initial result; if dau is null,
		// LoiDoc is still null at this point and the sample name stays empty.
		KetQua = dau;
		void capNhapTrung()
		{
			soSanh.Enabled = BoChu.Enabled = TranhTrung.Checked;
		}
		VeTomTat();
		// the pack carries values: try to find the offset automatically right away.
		if (dau != null && dau.KhoiGiaTri != null) TuDongDoOffset(imLang: true);
		ActiveControl = Offset1;
	}

	internal KetQuaKpPack KetQua { get; private set; }
	internal string LoiDoc { get; private set; }
	/// <summary>
	/// Holds the latest search result even when nothing was found, so a caller can read its LyDo.
	/// </summary>
	internal KetQuaTuDongOffset DoTuDong { get; private set; }
	/// <summary>When the search finds nothing: receives the explanation instead of a message box.</summary>
	internal Action<string> BaoKhongDoDuoc;

	/// <summary>Find the offset automatically. Only write the fields when something was found.</summary>
	internal void TuDongDoOffset(bool imLang = false)
	{
		// The search works from the path and the image only; offsets already typed in are not
		// passed to it.
		DoTuDong = KpTuDongOffset.Tim(_duongDan, _anh);
		// A null DoDoi means no match. BaoKhongDoDuoc, when set, receives the text in place of the
		// message box.
		if (DoTuDong.DoDoi == null)
		{
			if (imLang) return;   // tried at opening, nothing found: the offset is set manually
			var cauTra = "Could not find an offset for this map pack.\r\n\r\n" + DoTuDong.LyDo;
			if (BaoKhongDoDuoc != null) BaoKhongDoDuoc(cauTra);
			else MessageBox.Show(this, cauTra, "Automatically", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		// A zero shift leaves the boxes untouched, so no re-read happens.
		if (DoTuDong.DoDoi == 0) return;   // the pack already fits: the existing offset (empty) is right
		// Written as plain uppercase hex, which DocHex reads back, e.g. 6751 becomes "1A5F". Zero
		// becomes an empty box. Each assignment fires DocLai, so the pack is read once after
		// Offset1 changes and again after Offset2 changes.
		Offset1.Text = DoTuDong.Offset1 != 0 ? DoTuDong.Offset1.ToString("X", CultureInfo.InvariantCulture) : "";
		Offset2.Text = DoTuDong.Offset2 != 0 ? DoTuDong.Offset2.ToString("X", CultureInfo.InvariantCulture) : "";
	}

	/// <summary>Hex parsing: "0x1a5f" or "1a5f"; empty counts as 0. Returns false on garbage.</summary>
	internal static bool DocHex(string s, out long v)
	{
		// Null is handled like an empty string.
		v = 0; s = (s ?? "").Trim();
		// drop a 0x prefix
		if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
		// AllowHexSpecifier accepts neither a sign nor inner spaces. "0x1a5f" becomes "1a5f" and
		// gives 6751. A bare "0x" leaves an empty string and so counts as 0. Sixteen digits with
		// the top bit set parse as a negative long, e.g. "FFFFFFFFFFFFFFFF" gives -1.
		return s.Length == 0 || long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v);
	}

	/// <summary>
	/// On any unparsable or out-of-range offset, both boxes are coloured, KetQua is cleared and the
	/// summary shows the hex message, which also disables OK.
	/// </summary>
	private void DocLai()
	{
		// The 0..uint.MaxValue range applies only in project mode; a pack read accepts any long,
		// negatives included.
		bool okO1 = DocHex(Offset1.Text, out long o1)
			&& (_nguonDuAn == null || (o1 >= 0 && o1 <= uint.MaxValue));
		bool okO2 = DocHex(Offset2.Text, out long o2)
			&& (_nguonDuAn == null || (o2 >= 0 && o2 <= uint.MaxValue));
		Offset1.BackColor = okO1 ? SystemColors.Window : Color.MistyRose;
		Offset2.BackColor = okO2 ? SystemColors.Window : Color.MistyRose;
		if (!okO1 || !okO2) { KetQua = null; LoiDoc = "Offset must be a hex number."; VeTomTat(); return; }
		if (_nguonDuAn != null)
		{
			// Applies both offsets to the stored image; no error text is produced on this path.
			KetQua = _nguonDuAn.Ap(_anh, o1, o2, CaMapNgoai.Checked);
			LoiDoc = null;
		}
		else
		{
			// Re-reads the pack from disk on every change. The error text is kept only when the
			// read fails.
			KetQua = KpPack.Doc(_duongDan, _anh, out string loi, o1, o2, CaMapNgoai.Checked);
			LoiDoc = KetQua == null ? loi : null;
		}
		VeTomTat();
	}

	private void VeTomTat()
	{
		KetQuaKpPack k = KetQua;
		// In project mode this is replaced by "kept of total", e.g. "12 of 40 map definitions
		// available".
		NhanSoMap.Text = "You are about to import " + (k?.SoMapPack ?? 0).ToString(CultureInfo.InvariantCulture) + " maps like...";
		if (_nguonDuAn != null && k != null)
			NhanSoMap.Text = k.Maps.Count.ToString(CultureInfo.InvariantCulture) + " of "
				+ k.SoMapPack.ToString(CultureInfo.InvariantCulture) + " map definitions available";
		// With no result, the first value label shows the read error instead of a map name.
		TenMau.Text = k != null ? k.TenMau : LoiDoc ?? "";
		DiaChiMau.Text = k == null ? "" : KetQuaKpPack.DiaChiChuan(k.DiaChiMau);
		SauOffset.Text = k == null ? "" : KetQuaKpPack.DiaChiChuan(k.DiaChiMauSauOffset);
		Giong.Text = k == null ? "" : KetQuaKpPack.TiLeChuan(k.TiLeGiong);
		Trong.Text = k == null ? "" : KetQuaKpPack.TiLeChuan(k.TiLeTrong);
		Giong.BackColor = k == null ? SystemColors.Control : MauTiLe(k.TiLeGiong);
		Trong.BackColor = k == null ? SystemColors.Control : MauTiLe(k.TiLeTrong);
		// only offer map values when the pack carries them and nothing speaks against them (otherwise structure only).
		bool coGiaTri = k?.KhoiGiaTri != null && _lyDoKhongGiaTri == null;
		GiaTri.Enabled = coGiaTri;
		if (!coGiaTri) GiaTri.Checked = false;
		// Tooltip priority in pack mode: the constructor's reason, then the result's own reason,
		// then the fixed fallback text.
		_tip.SetToolTip(GiaTri, coGiaTri ? "Copy the cell + axis values of the pack into the project (written through the pack base check)."
			: (_nguonDuAn == null ? (_lyDoKhongGiaTri ?? k?.LyDoKhongGiaTri) : "This .kp contains an OLS project. Only map definitions can be imported.")
			  ?? "The pack carries no map values.");
		CapNhatOk();
		TongQuan.Invalidate();
	}

	/// <summary>
	/// Null or below 20 gives red, 20 to below 40 yellow, 40 to below 95 the normal control colour,
	/// and 95 or more green. For example, 37.5 is yellow and 95 is green.
	/// </summary>
	internal static Color MauTiLe(double? p) =>
		p is null || p < 20 ? Color.FromArgb(255, 128, 128) :
		p < 40 ? Color.FromArgb(255, 255, 128) :
		p < 95 ? SystemColors.Control : Color.FromArgb(128, 255, 128);

	private void CapNhatOk()
	{
		// OK requires a result, at least one of structure or values checked and, in project mode,
		// at least one kept map definition. When KetQua is null, the lifted comparison
		// KetQua?.Maps.Count == 0 is false.
		Ok.Enabled = KetQua != null && !((_nguonDuAn != null && KetQua?.Maps.Count == 0) || (!CauTruc.Checked && !GiaTri.Checked));
		_tip.SetToolTip(Ok, KetQua == null ? LoiDoc : ((_nguonDuAn != null && KetQua?.Maps.Count == 0) || (!CauTruc.Checked && !GiaTri.Checked))
			? (_nguonDuAn != null && KetQua?.Maps.Count == 0) ? "No map definitions fit. Check the offsets."
				: "Select Map values or Map structure."
			: null);
	}

	/// <summary>The bar: image area of the project grey, the maps of the pack yellow where they lie, 0 green at the left, end address green at the right.</summary>
	private void VeTongQuan(object sender, PaintEventArgs e)
	{
		Graphics g = e.Graphics; int breit = TongQuan.ClientSize.Width, hoch = TongQuan.ClientSize.Height;
		// The margins leave room for the "0" label on the left and the end address on the right.
		// Labels are drawn below the bar, starting at fuss.
		int beginn = Ui.Dp(this, 77), ende = breit - Ui.Dp(this, 79), top = Ui.Dp(this, 9), fuss = Ui.Dp(this, 25);   // left the label "0", right the end address
		// Nothing is drawn when the panel is too narrow or there is no image to scale against.
		if (ende <= beginn || _anh == null || _anh.Length == 0) return;
		using (SolidBrush grau = new SolidBrush(Color.FromArgb(80, 80, 80)))
			g.FillRectangle(grau, beginn, top, ende - beginn, fuss - top);
		KetQuaKpPack k = KetQua;
		if (k != null)
			using (SolidBrush gelb = new SolidBrush(Color.FromArgb(160, 160, 0)))
				foreach (OlsMap m in k.Maps)
				{
					// Clamps the map to the image and treats a zero length as 1 byte.
					double von = Math.Max(0, m.Addr), bis = Math.Min(_anh.Length, m.Addr + Math.Max(1, m.ByteLen));
					// Skips maps lying wholly before or after the image.
					if (bis <= 0 || von >= _anh.Length) continue;
					// Linear scale where the start is truncated and the end rounded up. For a
					// 65536-byte image, a 600 px bar and a 2-byte map at 0x8000: x1 = beginn +
					// 300, and the end is 32770/65536*600 = 300.02, which rounds up to 301, giving
					// a 1 px mark.
					int x1 = beginn + (int)(von / _anh.Length * (ende - beginn));
					int x2 = beginn + (int)Math.Ceiling(bis / _anh.Length * (ende - beginn));
					g.FillRectangle(gelb, x1, top, Math.Max(1, x2 - x1), fuss - top);   // even the smallest 2-byte map shows up as at least 1 pixel
				}
		TextRenderer.DrawText(g, "0", _chuNho, new Point(beginn, fuss), Color.FromArgb(0, 192, 0));
		// The label is the last valid address: a 65536-byte image shows "FFFF".
		string ende16 = (_anh.Length - 1).ToString("X", CultureInfo.InvariantCulture);
		// right-aligned at the end of the bar: measure the text first so its right edge ends at the bar's end — never past it.
		Size gr = TextRenderer.MeasureText(ende16, _chuNho);
		// Measuring first lets the text's right edge sit exactly at the bar's end.
		TextRenderer.DrawText(g, ende16, _chuNho, new Point(ende - gr.Width, fuss), Color.FromArgb(0, 192, 0));
	}

	internal static bool NhoTranhTrung;   // initial state of "Avoid duplicates"
	/// <summary>
	/// Value labels are rewritten by VeTomTat on each read.
	/// </summary>
	internal readonly Label NhanSoMap, TenMau, DiaChiMau, SauOffset, Giong, Trong;
	/// <summary>
	/// Editable drop-downs whose text DocLai parses as hex.
	/// </summary>
	internal readonly ComboBox Offset1, Offset2;
	internal readonly CheckBox DungElement, GiaTri, CauTruc, CaMapNgoai, CaThuMucRong, TranhTrung, BoTruc, BoChu;
	internal readonly Button TuDong, Ok, Huy;
	internal readonly Panel TongQuan;
	internal readonly TextBox TienTo, ThuMucCha;
	/// <summary>
	/// Tooltip text for controls that are shown but disabled.
	/// </summary>
	internal const string CHUA_DO = "Not available yet.";

	private readonly string _duongDan;
	/// <summary>
	/// The project image; it sets the overview scale and is passed to every read and search.
	/// </summary>
	private readonly byte[] _anh;
	private readonly KpNguonDuAn _nguonDuAn;
	private readonly string _lyDoKhongGiaTri;
	private readonly ToolTip _tip = new ToolTip { AutoPopDelay = 20000 };
	/// <summary>
	/// Disposed with the form together with the tooltip.
	/// </summary>
	private readonly Font _chuNho = new Font("Courier New", 7.5f);   // the markers left/right of the overview bar (monospace for the numbers)
}
