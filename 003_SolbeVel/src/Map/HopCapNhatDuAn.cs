/*
 * Builds the "Update all projects" dialog. Only three options can be changed: Checksums, its "only
 * if missing" sub-option, and Indexing. Every other checkbox and button is created disabled, with
 * its reason as a tooltip. The constructor places controls at design coordinates scaled by D and
 * C, then VaoKhung moves each group's controls into its GroupBox. The starting state comes from a
 * TuyChonCapNhatDuAn, and Start or Save + Close goes through Dong, which copies the three options
 * into KetQua before closing. Cancel closes without Dong, so KetQua stays null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Hộp thoại “Update all projects” — chỉ Checksums và Indexing dùng được,
/// các ô còn lại xám kèm lý do ở chú giải.
/// </summary>
internal sealed class HopCapNhatDuAn : SolbeVel.MiroviaForm
{
	/// <summary>
	/// These reason texts are passed as lyDo to TaoO or TaoNut, where a non-null reason disables
	/// the control and becomes its tooltip. Several constants are shared by more than one control.
	/// </summary>
	internal const string LY_DO_XE =
		"Not available yet: MIROVIA Tune has no online vehicle data search.";

	internal const string LY_DO_CHUAN_HOA =
		"Not available yet: MIROVIA Tune does not change the project properties "
		+ "stored in project files here.";

	internal const string LY_DO_QUICKTEST =
		"MIROVIA Tune only recognises which checksum plug-in fits the data: it "
		+ "never asks questions and never enters checksum blocks into a project.";

	internal const string LY_DO_SCRIPT =
		"Not available yet: checking which scripts apply to each project.";

	internal const string LY_DO_TEN =
		"Not available yet: renaming project files into the namespace of the "
		+ "project store.";

	internal const string LY_DO_XOA =
		"Not available: MIROVIA Tune does not delete or overwrite data inside the "
		+ "projects of the store.";

	internal const string LY_DO_NHAN_BAN =
		"Not available yet: copying project properties from similar projects "
		+ "changes the project files.";

	internal const string LY_DO_VUNG =
		"Not available yet: detecting data areas / the processor of every project.";

	internal const string LY_DO_NGUYEN_VEN =
		"Not available: MIROVIA Tune never moves project files. Files that cannot "
		+ "be read are listed in the result and in the log.";

	internal const string LY_DO_NGAY =
		"Not available: MIROVIA Tune only reads the project files here, so their "
		+ "dates never change.";

	internal const string LY_DO_MA_HOA =
		"Not available: MIROVIA Tune projects are not encrypted.";

	internal const string LY_DO_NGON_NGU =
		"Not available yet: changing the language of map texts.";

	internal const string LY_DO_VERSION =
		"Not available yet: version rules (rename, delete, delete duplicates, "
		+ "combine, sort, credits) change the project files.";

	/// <summary>
	/// All are assigned once in the constructor. Only Checksum, ChecksumChiKhiThieu and ChiMuc are
	/// created without a reason, and only they are read back by Dong.
	/// </summary>
	internal readonly CheckBox TimXe, TimXeChiKhiThieu, NhanBan, ChuanHoaXe,
		Checksum, ChecksumChiKhiThieu, Quicktest, VungDuLieu, BoXuLy,
		Script, ScriptChiKhiThieu, ChiMuc, TenFile, NguyenVen, KhongXacNhan,
		Touch, AntiTouch, MaHoa, NgonNgu,
		XoaDuLieu, GhiDeQuyen, XoaChecksum;
	/// <summary>
	/// XoaMuc holds the 13 left-column delete items followed by the 4 right-column ones. VersionMuc
	/// and NutLuatVersion are built from the same list, so index i of each belongs to the same
	/// version rule.
	/// </summary>
	internal readonly CheckBox[] XoaMuc, VersionMuc;
	internal readonly Button NutMu, NutNone, NutLuatNhanBan, NutQuyen,
		NutStart, NutLuu, NutHuy;
	internal readonly Button[] NutLuatVersion;
	internal readonly ComboBox ChonNgonNgu, ChonTruongRieng;
	internal readonly LinkLabel MoNhatKy;
	/// <summary>
	/// Called with the update log path when the link is clicked. If it is null, the click does
	/// nothing.
	/// </summary>
	internal Action<string>? MoNhatKyThay;          // (tên) → mở cửa sổ đọc ở chủ
	private readonly ToolTip _tip;

	/// <summary>Lựa chọn đã ghi nhận khi đóng (null nếu bấm Hủy).</summary>
	internal TuyChonCapNhatDuAn? KetQua { get; private set; }

	internal HopCapNhatDuAn(TuyChonCapNhatDuAn? tc, bool coNhatKy,
		int? soChon = null)
	{
		// A 20000 ms pop delay keeps the longer reason texts readable. The tooltip is disposed
		// together with the form.
		_tip = new ToolTip { AutoPopDelay = 20000 };
		// A null argument falls back to a fresh default options object, so the three checkboxes
		// below always have a source.
		tc ??= new TuyChonCapNhatDuAn();
		Text = "Update all projects";
		Font = SolbeVel.Ui.Small;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = C(802, 610);
		Disposed += (_, _) => _tip.Dispose();

		// Các ô con tạo ở toạ độ tuyệt đối của hộp → hạ thành toạ độ tương
		// đối khung rồi mới lồng vào khung.
		void VaoKhung(GroupBox khunh, IEnumerable<Control> cs)
		{
			// The sequence is materialised once before the form's Controls collection is changed
			// inside the loop.
			foreach (var o in cs.ToList())
			{
				// Labels made by ThemNhan are already children of the form and must leave it
				// before joining the group. Controls made by TaoO or TaoNut have no parent yet.
				Controls.Remove(o);
				// Both locations are already scaled, so subtracting them gives the offset inside
				// the box. For example, TimXe at design (35,78) in a box at (16,58) ends up at
				// (19,20) at 100% scale.
				o.Location = new Point(o.Left - khunh.Left,
					o.Top - khunh.Top);
				khunh.Controls.Add(o);
			}
			Controls.Add(khunh);
		}
		GroupBox Khoi(string s, int x, int y, int w, int p) => new()
		{
			Text     = s,
			Location = D(x, y),
			Size     = C(w, p),
		};

		ThemNhan("With this function you can update projects. Current target:",
			16, 11, 770);
		NutMu = TaoNut("", 16, 28, 22, 23,
			"MIROVIA Tune has one client (Default).");
		NutMu.Image = MapIcons.Raster(MapIcons.Mo(),
			SolbeVel.Ui.Dp(this, 16), true);
		// A null soChon names all projects. A value of 3 gives "3 selected project(s) in:
		// Default".
		var nhan = ThemNhan((soChon is { } soC
			? $"{soC} selected project(s) in: Default"
			: "All projects in: Default"),
			43, 32, 320);
		_tip.SetToolTip(nhan, BeltaNix.App.KhoProject.Goc);
		NutNone = TaoNut("&None", 373, 37, 52, 16);
		_tip.SetToolTip(NutNone, "Clears every option.");
		NutNone.Click += (_, _) => BoChonHet();
		Controls.AddRange(new Control[] { NutMu, NutNone });

		// — Bên trái: Update —
		var maU = Khoi("Update:", 16, 58, 373, 495);
		TimXe = TaoO("Search &vehicle data (refering to dialog \"project "
			+ "properties\")", 35, 78, 336, 16, LY_DO_XE);
		TimXeChiKhiThieu = TaoO(
			"Only if there isn't any data yet", 58, 99, 272, 16, LY_DO_XE);
		NhanBan = TaoO("Clone from similar projects", 58, 121, 212, 16,
			LY_DO_NHAN_BAN);
		NutLuatNhanBan = TaoNut("Rules...", 319, 116, 62, 22, LY_DO_NHAN_BAN);
		ChuanHoaXe = TaoO("&Normalize vehicle data\n(Volkswagen => VW, 200CDI "
			+ "=> 200 CDI, ...)", 35, 150, 335, 27, LY_DO_CHUAN_HOA);
		// No reason is passed, so this checkbox stays enabled. The same holds for
		// ChecksumChiKhiThieu and ChiMuc.
		Checksum = TaoO("&Checksums", 35, 182, 288, 16);
		_tip.SetToolTip(Checksum, "Recognises the checksum plug-in of every "
			+ "project and shows it in the Checksum column of Project ▸ Open. "
			+ "Project files are only read.");
		ChecksumChiKhiThieu = TaoO("Only if there isn't any data yet or the "
			+ "data is obsolete", 58, 199, 311, 16);
		_tip.SetToolTip(ChecksumChiKhiThieu, "Skips projects whose checksum "
			+ "plug-in was already recognised by this version of MIROVIA Tune.");
		Quicktest = TaoO("Quicktest (no questions)", 58, 216, 141, 16,
			LY_DO_QUICKTEST);
		// It shows as checked but is disabled, and Dong never reads it, so it has no effect on
		// KetQua.
		Quicktest.Checked = true;
		VungDuLieu = TaoO("Data areas", 35, 236, 95, 16, LY_DO_VUNG);
		BoXuLy = TaoO("Processor detection", 35, 255, 216, 16, LY_DO_VUNG);
		Script = TaoO("Check &script'ability (slow)", 35, 275, 323, 16,
			LY_DO_SCRIPT);
		ScriptChiKhiThieu = TaoO("Only if there isn't any data yet", 58, 294,
			315, 16, LY_DO_SCRIPT);
		ChiMuc = TaoO("Indexing for similar-project-search", 35, 313, 245, 16);
		_tip.SetToolTip(ChiMuc, "Reads every project again and renews what "
			+ "Find similar projects and the Open list use: md5, fingerprint, "
			+ "properties, maps, versions.");
		TenFile = TaoO("Filename (if it's not already in the namespace)\nReseller"
			+ "-Folder: Caution, customers will be unable to re-download "
			+ "projects, because the identification is done by the name.",
			35, 335, 342, 49, LY_DO_TEN);
		NguyenVen = TaoO("Test Integrity\nMoves the project to the CorruptFiles"
			+ " subfolder in case of an error.", 35, 385, 350, 25,
			LY_DO_NGUYEN_VEN);
		KhongXacNhan = TaoO("Without confirmation", 58, 414, 317, 16,
			LY_DO_NGUYEN_VEN);
		Touch = TaoO("Touch (Update last-modified-date)", 35, 438, 342, 16,
			LY_DO_NGAY);
		AntiTouch = TaoO("Anti-Touch (Preserve last-modified-date)\nGood for "
			+ "reseller comparison", 35, 455, 338, 25, LY_DO_NGAY);
		MaHoa = TaoO("Adapt encryption to current configuration "
			+ "(F12>Miscellaneous)", 35, 489, 347, 16, LY_DO_MA_HOA);
		NgonNgu = TaoO("Correct map language to:", 35, 513, 201, 16,
			LY_DO_NGON_NGU);
		// Disabled, with a single entry selected, so the list only displays a value.
		ChonNgonNgu = new ComboBox
		{
			Location      = D(238, 508), Width = SolbeVel.Ui.Dp(this, 144),
			DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false,
		};
		ChonNgonNgu.Items.Add("English");
		ChonNgonNgu.SelectedIndex = 0;
		_tip.SetToolTip(ChonNgonNgu, LY_DO_NGON_NGU);
		var ghiChuNN = ThemNhan("Changes the current language choice without "
			+ "changing the texts", 49, 532, 330);
		VaoKhung(maU, new Control[] {
			TimXe, TimXeChiKhiThieu, NhanBan, NutLuatNhanBan, ChuanHoaXe,
			Checksum, ChecksumChiKhiThieu, Quicktest, VungDuLieu, BoXuLy,
			Script, ScriptChiKhiThieu, ChiMuc, TenFile, NguyenVen, KhongXacNhan,
			Touch, AntiTouch, MaHoa, NgonNgu, ChonNgonNgu, ghiChuNN,
		});

		// — Bên phải trên: Delete / Overwrite —
		var maX = Khoi("Delete / Overwrite:", 404, 58, 381, 360);
		XoaDuLieu = TaoO("Delete data", 421, 78, 80, 16, LY_DO_XOA);
		var mucXoa = new (string s, int y)[]
		{
			("Name (Client)", 99), ("VIN", 117), ("Licence plate", 136),
			("Ecu: Prod/Ecu/Soft/Ver", 157),
			("Created / changed by (person)", 178),
			("Created / changed on (date)", 199), ("Version descriptions", 216),
			("All maps in the 'My maps' folder", 235),
			("All maps+folders", 253), ("Filename/-path from import", 272),
			("User-defined fields:", 291),
			("User tag (only in project properties)", 311),
			("Icon (in front of project status)", 332),
		};
		var mucXoa2 = new (string s, int y)[]
		{
			("Linked URLs", 99), ("Linked files", 119),
			("Attached files", 138), ("Project comment", 157),
		};
		// The spread joins both columns into one array, left column first.
		XoaMuc = [.. mucXoa.Select(m => TaoO(m.s, 445, m.y, 196, 16, LY_DO_XOA)),
			.. mucXoa2.Select(m => TaoO(m.s, 631, m.y, 104, 16, LY_DO_XOA))];
		ChonTruongRieng = new ComboBox
		{
			Location      = D(572, 288), Width = SolbeVel.Ui.Dp(this, 130),
			DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false,
		};
		ChonTruongRieng.Items.Add("All");
		ChonTruongRieng.SelectedIndex = 0;
		_tip.SetToolTip(ChonTruongRieng, LY_DO_XOA);
		GhiDeQuyen = TaoO("Overwrite rights with:", 421, 353, 121, 16,
			LY_DO_XOA);
		NutQuyen = TaoNut("&Rights...", 544, 349, 75, 22, LY_DO_XOA);
		XoaChecksum = TaoO("Delete all checksum blocks and restore original "
			+ "values *)\nWARNING: This applies to ALL versions.", 421, 377,
			286, 27, LY_DO_XOA);
		VaoKhung(maX, new Control[] {
			XoaDuLieu, ChonTruongRieng, GhiDeQuyen, NutQuyen, XoaChecksum,
		}.Concat(XoaMuc));

		// — Bên phải dưới: Versions —
		var maV = Khoi("Versions:", 404, 435, 381, 96);
		var mucVer = new (string s, int x, int y)[]
		{
			("Rename", 421, 457), ("Delete", 421, 480),
			("Del. Dupli.", 421, 503), ("Combine", 622, 457),
			("Sort", 622, 480), ("Credits", 622, 503),
		};
		VersionMuc = [.. mucVer.Select(m => TaoO(m.s, m.x, m.y, 70, 16,
			LY_DO_VERSION))];
		// Each Rules button sits 78 design pixels right of and 5 above its checkbox. For example,
		// Rename at (421,457) gets its button at (499,452).
		NutLuatVersion = [.. mucVer.Select(m => TaoNut("Rules...", m.x + 78,
			m.y - 5, 64, 22, LY_DO_VERSION))];
		VaoKhung(maV, VersionMuc.Cast<Control>().Concat(NutLuatVersion));

		ThemNhan("The options are kept until MIROVIA Tune is closed. Project files "
			+ "are only read: only the project list of the store changes.",
			16, 564, 640);
		NutStart = TaoNut("&Start", 16, 580, 75, 22);
		// Start yields OK and Save + Close yields Yes, so the caller can tell them apart. Both
		// record the same KetQua.
		NutStart.Click += (_, _) => Dong(DialogResult.OK);
		ThemNhan("Note: This process may take several minutes.", 97, 589, 255);
		MoNhatKy = new LinkLabel
		{
			Text = "Open logfile", Location = D(371, 589),
			Size = C(80, 13), Enabled = coNhatKy, LinkColor = Color.Green,
		};
		// Without a log, the link is disabled and the tooltip explains why instead of showing the
		// log path.
		_tip.SetToolTip(MoNhatKy, coNhatKy ? BeltaNix.App.KhoProject.NhatKyCapNhat
			: "No log yet: the log of the last run is written when Start finishes.");
		MoNhatKy.LinkClicked += (_, _) => MoNhatKyThay?.Invoke(
			BeltaNix.App.KhoProject.NhatKyCapNhat);
		NutLuu = TaoNut("Save + C&lose", 616, 580, 90, 22);
		NutLuu.Click += (_, _) => Dong(DialogResult.Yes);
		NutHuy = TaoNut("&Cancel", 710, 580, 75, 22);
		// Cancel closes through its DialogResult alone and never calls Dong, which is what leaves
		// KetQua null.
		NutHuy.DialogResult = DialogResult.Cancel;
		Controls.AddRange(new Control[] { NutStart, MoNhatKy, NutLuu, NutHuy });
		// Enter clicks Start and Escape clicks Cancel, so the keyboard follows the same paths as
		// the buttons.
		AcceptButton = NutStart;
		CancelButton = NutHuy;

		// These values are set before CheckedChanged is subscribed, so no handler runs here. The
		// explicit CapNhatXam call then matches the sub-option's enabled state to the starting
		// Checksum value.
		Checksum.Checked             = tc.Checksum;
		ChecksumChiKhiThieu.Checked  = tc.ChecksumChiKhiThieu;
		ChiMuc.Checked               = tc.ChiMuc;
		Checksum.CheckedChanged += (_, _) => CapNhatXam();
		CapNhatXam();
	}

	/// <summary>
	/// Every position and size in the dialog goes through Ui.Dp, so the layout scales with the
	/// display.
	/// </summary>
	private Point D(int x, int y) => new(SolbeVel.Ui.Dp(this, x),
		SolbeVel.Ui.Dp(this, y));

	private Size C(int w, int h) => new(SolbeVel.Ui.Dp(this, w),
		SolbeVel.Ui.Dp(this, h));

	/// <summary>Nhãn chữ tự co, thêm thẳng vào hộp.</summary>
	private Label ThemNhan(string s, int x, int y, int w, int h = 16)
	{
		// AutoSize is on, so the text sets the label's size rather than the width argument.
		var nhan = new Label { Text = s, Location = D(x, y), AutoSize = true };
		Controls.Add(nhan);
		return nhan;
	}

	/// <summary>Ô chọn; có lý do thì xám và lý do thành chú giải.</summary>
	private CheckBox TaoO(string s, int x, int y, int w, int h = 16,
		string? lyDo = null)
	{
		// The line count picks the layout. One line auto-sizes. More lines get a fixed box w+30
		// wide and max(h+4, 4+15·lines) high. For example, ChuanHoaXe (2 lines, h 27) gets
		// max(31,34)=34, and TenFile (3 lines, h 49) gets max(53,49)=53.
		int soDong = s.Split('\n').Length;
		var o = new CheckBox
		{
			Text       = s,
			Location   = D(x, y),
			CheckAlign = ContentAlignment.TopLeft,
			TextAlign  = ContentAlignment.TopLeft,
			AutoSize   = soDong == 1,
			Size       = C(soDong == 1 ? w : w + 30,
				soDong == 1 ? h : Math.Max(h + 4, 4 + 15 * soDong)),
		};
		// A reason both disables the checkbox and explains it, so a disabled checkbox always has a
		// tooltip.
		if (lyDo != null)
		{
			o.Enabled = false;
			_tip.SetToolTip(o, lyDo);
		}
		return o;
	}

	/// <summary>Nút; có lý do thì xám và lý do thành chú giải.</summary>
	private Button TaoNut(string s, int x, int y, int w, int h = 22,
		string? lyDo = null)
	{
		var nut = new Button { Text = s, Location = D(x, y), Size = C(w, h) };
		if (lyDo != null)
		{
			nut.Enabled = false;
			_tip.SetToolTip(nut, lyDo);
		}
		return nut;
	}

	/// <summary>Các ô dùng được, đang bật (Enabled).</summary>
	private IEnumerable<CheckBox> CacOBat() => new[]
	{
		Checksum, ChecksumChiKhiThieu, ChiMuc,
	}.Where(o => o.Enabled);

	/// <summary>Bỏ chọn mọi ô đang bật (Enabled).</summary>
	internal void BoChonHet()
	{
		// The list is fixed before the loop. Unchecking Checksum runs CapNhatXam and disables
		// ChecksumChiKhiThieu. With a lazy Where, the sub-option would then be skipped and stay
		// checked.
		foreach (var o in CacOBat().ToList()) o.Checked = false;
	}

	private void CapNhatXam()
	{
		// Disabling does not clear the sub-option's checked state, so it reappears when Checksums
		// is checked again.
		ChecksumChiKhiThieu.Enabled = Checksum.Checked;
	}

	private void Dong(DialogResult r)
	{
		// The sub-option is recorded only together with Checksums. A sub-option left checked while
		// Checksums is off is saved as false.
		KetQua = new TuyChonCapNhatDuAn
		{
			Checksum             = Checksum.Checked,
			ChecksumChiKhiThieu  = Checksum.Checked && ChecksumChiKhiThieu.Checked,
			ChiMuc               = ChiMuc.Checked,
		};
		// Setting DialogResult on the modal dialog closes it, after KetQua has already been set.
		DialogResult = r;
	}

	// Giống hệt bấm Start / Save + Close.
	internal void BamStart() => Dong(DialogResult.OK);
	/// <summary>
	/// BamLuu, like BamStart above, lets calling code take the exact button path: KetQua is filled,
	/// then the dialog closes with Yes or OK.
	/// </summary>
	internal void BamLuu()   => Dong(DialogResult.Yes);
}
