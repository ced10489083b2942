/*
 * Builds the hexdump window's right-click menus and the Properties dialogs they open, both for the
 * hexdump itself and for a single map. Each menu is put together from item helpers. When no map is
 * under the cursor, map-dependent entries become disabled items that carry a reason. Both property
 * paths record the source project and an edit-state snapshot before the dialog opens, and check
 * them again before applying, so any change in between aborts the edit. A map property write goes
 * through a licence query and then changes the map either for the session or in its .ols record;
 * after that, a definition step is pushed from a snapshot taken at the first write.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using BeltaNix.App;
using BeltaNix.Licence;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm
{
	/// <summary>
	/// Builds the right-window menu only once and caches it in _menuBenPhai, so later calls return
	/// the same strip along with its handlers.
	/// </summary>
	internal ContextMenuStrip MenuBenPhai()
	{
		if (_menuBenPhai != null) return _menuBenPhai;
		var m = new ContextMenuStrip { Renderer = Ui.KieuThanh, Font = StripFont(), ShowItemToolTips = true };
		m.Items.AddRange(new ToolStripItem[]
		{
			CheDoBenPhai("Right window: &nothing", BenPhai.Khong), CheDoBenPhai("Right window: &bar", BenPhai.Bar),
			CheDoBenPhai("Right window: &ASCII", BenPhai.Ascii), CheDoBenPhai("Right window: b&oth", BenPhai.CaHai),
			new ToolStripSeparator(),
		LenhGhi("As te&xt…", null, ViecGhi.SuaTho, 0, "Ctrl+Shift+T", null),
			new ToolStripMenuItem("Copy as text:") { Enabled = false },
		LenhGhi("…to Build", null, ViecGhi.Khac),
		LenhGhi("…to ECU-Nr. Prod.", null, ViecGhi.Khac), LenhGhi("…to ECU-Nr. ECU", null, ViecGhi.Khac),
		LenhGhi("…to Software", null, ViecGhi.Khac),
		});
		// Help binding and translation run before the items are copied, so the copied array holds
		// the final, translated items.
		BeltaNix.App.HelpContext.BindMenus(m, t => MoTroGiup(t), "context-menus");
		UiLanguage.ApplyItems(m.Items);
		// The Opening handler closes over this array rather than m.Items, and passes it to
		// DanhDauBenPhai each time the menu opens.
		var duoi = new ToolStripItem[m.Items.Count]; m.Items.CopyTo(duoi, 0);
		m.Opening += (_, _) => DanhDauBenPhai(duoi);
		return _menuBenPhai = m;
	}

	/// <summary>
	/// Null when there is no hexdump; otherwise it is whatever MapAt returns for the cursor offset.
	/// </summary>
	internal OlsMap MapTaiConTro => _hex != null ? MapAt(_hex.CursorOffset) : null;

	internal void HienMapToiUu(OlsMap m)
	{
		if (m == null || _hex == null) return;
		// Only integer maps with a positive cell size are applied; float and bit maps stop here
		// with a message and leave the hexdump unchanged.
		if (m.Float || m.Bit || m.Elem < 1)
		{
			Bao($"Display map optimally: {(m.Float ? "float" : "bit")} map — the hexdump cannot display this cell type yet.");
			return;
		}
		_hex.HexBase = false;
		_hex.Binary = false;
		_hex.SoThuc = false;
		_hex.Elem = m.Elem;
		_hex.Be = m.Be;
		// A factor of 0 is treated as 1.
		_hex.Factor = m.Factor == 0d ? 1d : m.Factor;
		// When NghichDao is set, the map offset is not applied and the hexdump offset becomes 0.
		_hex.DoDoi = m.NghichDao ? 0d : m.Offset;
		// Precision is clamped to 0..2 decimals; for example, precision 5 shows 2 and -1 shows 0.
		_hex.SoLeHien = Math.Max(0, Math.Min(2, m.Precision));
		// Row width in bytes is columns × cell size, so 12 columns of 2-byte cells give 24 bytes
		// per row.
		_hex.PerRow = m.Cols * m.Elem;
		// Setting Goc to the map address aligns row starts with the map, and GotoOffset then moves
		// the cursor onto its first cell.
		_hex.Goc = m.Addr;
		_hex.GotoOffset(m.Addr, 0);
		SyncHexBar();
		UpdateStatus();
		// Cell width is reported in bits as Elem × 8; for example, Elem 2 reads "16 bit".
		Bao($"Display map optimally: \"{m.Name}\" — {m.Cols} columns of {m.Elem * 8} bit, factor {_hex.Factor.ToString("G6", CultureInfo.InvariantCulture)}, rows start at {Disp(m.Addr)}.");
	}

	/// <summary>
	/// Rebuilt on every call, unlike the right-window menu, so its entries reflect the map under
	/// the cursor at the moment it opens.
	/// </summary>
	internal ContextMenuStrip MenuDuLieu()
	{
		var map = MapTaiConTro;
		var muc = new List<ToolStripItem>
		{
			Lenh("Copy address", ChepDiaChi, 0, "Ctrl+Shift+C", "Copy the cursor address."),
			new ToolStripSeparator(),
			Lenh("Copy", ChepHex, 0, "Ctrl+C", "Copy the cursor cell (or the selection) as text, exactly as displayed.").GanHinh(MapIcons.Chep),
			map != null ? Lenh("Copy map", () => Bao(ChepMapChuan()), 0, null, "Copy the map at the cursor (definition, values and axis points) — paste it in a hexdump with Paste map.")
				: Xam("Copy map", null, CAN_MAP),
		};
		// The "Copy map properties" placeholder appears only when a map is under the cursor.
		if (map != null) muc.Add(ChuaCo("Copy map properties…", "Ctrl+Alt+C"));
		muc.AddRange(new ToolStripItem[]
		{
			Ghi("Cut", "Ctrl+X", ViecGhi.SuaTho, CatTheoCuaSo).GanHinh(MapIcons.Cat),
			LenhDan("Paste").GanHinh(MapIcons.Dan),
			new ToolStripSeparator(),
		});
		// The first map CacMapMoDuoc finds at the cursor names the Open entry; with none found,
		// the entry is disabled and shows LyDoKhongCoMap.
		var more = _hex != null ? CacMapMoDuoc(_hex.CursorOffset) : new List<OlsMap>();
		muc.Add(more.Count > 0
			? Lenh($"Open map \"{more[0].Name}\"", () => MoMapOConTro(x => SelectMap(x, true)), 0, "Shift+K")
			: Xam("Open map", "Shift+K", LyDoKhongCoMap()));
		muc.Add((map != null
			? Lenh($"Delete map \"{map.Name}\"", () => DeleteMaps(new[] { map }), 0, "Ctrl+Delete",
				"Closes and deletes the map at the current cursor position. A map defined in the .ols file is removed from the project (Save writes a new file); the ROM image is not touched.")
			: Xam("Delete map", "Ctrl+Delete", CAN_MAP)).GanHinh(MapIcons.Xoa));
		// Transfer is offered only when the window connection has this project as A or B, compared
		// by reference.
		bool conNoiDoi = _ketNoi != null && (ReferenceEquals(_ketNoi.A, _duAn) || ReferenceEquals(_ketNoi.B, _duAn));
		muc.Add(map == null ? Xam("Transfer map…", "Ctrl+Alt+T", CAN_MAP)
			: !conNoiDoi ? Xam("Transfer map…", "Ctrl+Alt+T", "Only while two projects are connected (View ▸ Connect windows): copies this map into the other project.")
			: Lenh("Transfer map…", () => MoChuyenMap(map), 0, "Ctrl+Alt+T", "Copies the map into the connected window. (Hold shift to skip the dialog)"));
		if (map != null)
		{
			// Whether the entry reads "Show" or "Hide" depends on whether the map is currently in
			// _mapAn.
			bool an = _mapAn.Contains(map);
			muc.Add(Lenh(an ? "Show map" : "Hide map", () => DatAnMap(map, !an), 0, null,
				an ? "Unhides the current map in the map list" : "Hides the current map in the map list"));
		}
		muc.Add(map != null ? Lenh("Display map optimally", () => HienMapToiUu(map), 0, null,
				"Switches the hexdump to this map's column count, cell size, byte order, sign and factor; rows aligned so the map starts at a row start.")
			: Xam("Display map optimally", null, CAN_MAP));
		if (map != null) muc.Add(ChuaCo("Set flag…", "Ctrl+Q"));
		muc.AddRange(new ToolStripItem[]
		{
			Ghi("Set map to original", "Ctrl+F11", ViecGhi.SuaMap),
			new ToolStripSeparator(),
			LenhGhiChu("Insert / edit comment…").GanHinh(MapIcons.GhiChu),
			new ToolStripSeparator(),
			LenhGhi("Insert/delete marker", DoiMarkerTaiConTro, ViecGhi.SuaTho, 0, "Ctrl+F5", ViecChuThich).GanHinh(MapIcons.DauMoc),
			new ToolStripSeparator(), MenuCon("Selection mode", CheDoChon()), MenuCon("Navigation", DieuHuong()),
			new ToolStripSeparator(),
			Lenh("Go to address…", DoGoto, 0, "A").GanHinh(MapIcons.DiToi),
			Lenh("Jump to address from hexdump", DoJumpPointer, 0, "J", "Reads the cell under the cursor as an address and jumps there."),
			new ToolStripSeparator(),
		});
		// The extra items from MucHoiTroLyVaVach are added only when a map is under the cursor.
		if (map != null) muc.AddRange(MucHoiTroLyVaVach(map));
		muc.Add(Lenh("Properties…", MoThuocTinhHex, 0, "Alt+Enter", "Properties: Hexdump — columns, Start address, cell size, number format, right window.").GanHinh(MapIcons.ThuocTinh));
		return DungMenu(muc);
	}

	/// <summary>
	/// On a map page this opens the open map's properties. On the hexdump page a map under the
	/// cursor takes precedence, and the hexdump dialog opens only when there is none.
	/// </summary>
	internal void MoThuocTinhHex()
	{
		if (_hex == null || _pr == null) return;
		if (_page != 0)
		{
			if (_cur == null)
			{
				Bao("No map is open — double-click a map in the Map selection tree first.");
				return;
			}
			MoThuocTinhMap(_cur);
			return;
		}
		var maps = CacMapMoDuoc(_hex.CursorOffset);
		if (maps != null && maps.Count > 0)
		{
			MoThuocTinhMap(maps[0]);
			return;
		}
		// The source project and snapshot are taken before the dialog opens so that KiemNguonSua
		// can reject the result if either changes while it is open.
		var nguon = _duAn;
		var conNguon = ChotNguonSua();
		var doi = _doiLam;
		// Mode and 3D state come from _doiLam when it is a hex view, otherwise from this window;
		// mode 1 maps to "2d", 2 or more to "3d", and anything else to "Text".
		int cheDo = doi != null && doi.LaHex ? doi.CheDo : _hexMode;
		var hex3d = doi != null && doi.LaHex ? doi.Hex3d : _hex3d;
		// Hexdump settings are taken from the loaded .ols data, falling back to _pr. Without
		// settings the factor is 1, the offset 0, and the last flag true; otherwise that flag is
		// true unless BoHeSo is true.
		var hd = _hs?.Du?.Hexdump ?? _pr?.Hexdump;
		using var hop = new HopThuocTinhHex(_hex, cheDo == 1 ? "2d" : cheDo >= 2 ? "3d" : "Text", _hex.PrecisionHex, _hex.LeadingHex,
			hd != null ? hd.HeSo : 1d, hd != null ? hd.DoDoi : 0d, hd == null || !hd.BoHeSo.GetValueOrDefault(), cheDo >= 2 ? hex3d : null);
		// When HopThuocTinhHexThay is set, it replaces ShowDialog and supplies the result.
		var kq = HopThuocTinhHexThay != null ? HopThuocTinhHexThay(hop) : hop.ShowDialog(this);
		if (kq != DialogResult.OK)
		{
			// On any result other than OK, TraLai3d is called before returning.
			hop.TraLai3d();
			return;
		}
		if (!KiemNguonSua(nguon, conNguon, "Properties: Hexdump")) return;
		hop.ApDung();
		SyncHexBar();
		var thayDoi = hop.ThayDoiDuAn;
		// Project-level changes are saved only when the dialog reports some; otherwise luu stays
		// null.
		string luu = thayDoi != null ? LuuThuocTinhHexdump(thayDoi) : null;
		UpdateStatus();
		// Non-null messages are joined with spaces into one report, and nothing is reported when
		// all are null.
		var cau = new[] { hop.ValuesChuaCo, hop.OSai, luu }.Where(s => s != null).ToList();
		if (cau.Count > 0) Bao(string.Join(" ", cau));
	}

	/// <summary>
	/// Opens hexdump properties only when a 3D working view exists and is not in CheDoLat mode.
	/// </summary>
	private void DupHex3d()
	{
		var ba3d = Ba3dLamViec;
		if (ba3d != null && !ba3d.CheDoLat) MoThuocTinhHex();
	}

	private void MoThuocTinhMap(OlsMap m, bool tuDanhSach = false)
	{
		var nguonHop = _duAn;
		var conNguonHop = ChotMapNguon(new[] { m });
		// Maps created in this session, or any map in a private project, are edited for the
		// session. Any other map needs a record in the open .ols project, and each way that can
		// fail yields its own read-only reason.
		bool trongPhien = LaMapTaoTrongPhien(m) || LaProjectRieng;
		string chiDoc = null;
		if (!trongPhien)
		{
			if (_hs == null)
				chiDoc = "Read-only — the open file is not an .ols project; there is no map record to write.";
			else if (!_hs.LaMapTrongFile(m))
				chiDoc = "Read-only — this map is not defined in the file (A2L, map pack, auto-detected…): its properties are not stored in the .ols.";
			else
			{
				var lyDo = OlsGhi.LyDoKhongSuaBanGhi(_hs);
				chiDoc = lyDo != null ? $"Read-only — {lyDo}" : null;
			}
		}
		OlsMap moi = null;
		MocDinhNghia moc = null;
		bool quyenDaKiem = false;
		Func<ThuocTinhMap, string> ghiThuocTinh = null;
		// No writer is built when a read-only reason exists, so the dialog then receives a null
		// write callback.
		if (chiDoc == null && trongPhien)
			ghiThuocTinh = tt =>
			{
				// The snapshot is taken lazily with ??= so that repeated OK attempts keep the
				// snapshot from the first write.
				moc ??= ChupMocDinhNghia(new[] { m }, false);
				return SuaThuocTinhMapPhien(m, tt);
			};
		else if (chiDoc == null)
			ghiThuocTinh = tt =>
			{
				moc ??= ChupMocDinhNghia(null, true);
				return SuaThuocTinhMapApp(m, tt, out moi);
			};
		// Before writing, the wrapper checks the source, LyDoGhi and the licence. It checks the
		// source both before and after the licence query, so a change during the query also stops
		// the write.
		Func<ThuocTinhMap, string> ghi = null;
		if (ghiThuocTinh != null)
			ghi = tt =>
			{
				if (!KiemNguonSua(nguonHop, conNguonHop, "Properties of…"))
					return "The source project, map or edit history changed. Nothing changed. Start again.";
				var lyDo = LyDoGhi(ViecGhi.SuaTho);
				if (lyDo != null) return lyDo;
				var quyen = GiayPhepApp.Hoi("Edit data", null, null);
				if (!quyen.Mo) return quyen.Cau;
				if (!KiemNguonSua(nguonHop, conNguonHop, "Properties of…"))
					return "The source project, map or edit history changed. Nothing changed. Start again.";
				// quyenDaKiem records that permission was granted here, and it is passed on when
				// the definition step is pushed.
				quyenDaKiem = true;
				return ghiThuocTinh(tt);
			};
		var doi = _doiLam;
		// Mode is 0 when opened from the list or from the hexdump page. Otherwise it comes from
		// _doiLam when that is a non-hex view, and from _page when it is not.
		int cheDo = tuDanhSach || _page == 0 ? 0 : doi != null && !doi.LaHex ? doi.CheDo : _page;
		// The 3D surface is passed only in mode 2, and mode 3 turns off the following flag.
		var mat3d = cheDo == 2 ? Mat3dLamViec : null;
		Action sauKhiDong;
		bool daLuu;
		using (var hop = new HopThuocTinhMap(m, NenDiaChiMap, tuDanhSach ? null : new Action(DoSimilar), tuDanhSach ? null : new Action(DoParallel), ghi, chiDoc,
			LaProjectRieng ? CAU_SUA_MAP_RIENG
				: trongPhien ? "OK changes this map for the current session — MIROVIA Tune cannot write map definitions to the project file yet. Disabled fields: MIROVIA Tune does not support them yet." : null,
			mat3d, cheDo != 3, tuDanhSach ? "Open this map window to use this tool." : null))
		{
			// With HopThuocTinhMapThay set, the hook runs instead of the dialog, there is no OK
			// check, and sauKhiDong stays null.
			if (HopThuocTinhMapThay != null) HopThuocTinhMapThay(hop);
			else if (hop.ShowDialog(this) != DialogResult.OK)
			{
				UpdateStatus();
				return;
			}
			sauKhiDong = HopThuocTinhMapThay != null ? null : hop.ViecSauKhiDong;
			daLuu = hop.DaLuu;
		}
		// Rechecks the source after the dialog, but only when something was saved or an
		// after-close action is pending.
		if ((daLuu || sauKhiDong != null) && !KiemNguonSua(nguonHop, conNguonHop, "Properties of…")) return;
		UpdateStatus();
		// Session maps are refreshed and their step is pushed here, while record edits go through
		// SauSuaThuocTinhMap using the map returned by the write.
		if (daLuu && trongPhien)
		{
			SauSuaMapPhien(m);
			DayBuocDinhNghia(DongMocDinhNghia(moc, "1 map(s) changed", false), quyenDaKiem);
		}
		else if (daLuu)
			SauSuaThuocTinhMap(moi, moc, "1 map(s) changed", quyenDaKiem, !tuDanhSach);
		sauKhiDong?.Invoke();
	}

	private string LuuThuocTinhHexdump(ThuocTinhHexdump tt)
	{
		// Returns null without saving unless the image is an .ols with loaded data.
		if (_img?.Kind != "ols" || _hs?.Du == null) return null;
		try
		{
			var boQua = OlsGhi.SuaThuocTinhHexdump(_hs, tt);
			DongBoCuaSoKhac();
			// Fields the format cannot store come back as a list and are reported as kept for this
			// session only; an empty list gives null.
			return boQua.Count == 0 ? null : $"Properties: Hexdump — this project format cannot store {string.Join(", ", boQua)}: kept for this session only.";
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
		{
			return "Properties: Hexdump — kept for this session only: " + ex.Message;
		}
	}

	/// <summary>
	/// Returns null on success, with moi set to the map from OlsGhi, or the message to show on
	/// refusal or failure.
	/// </summary>
	private string SuaThuocTinhMapApp(OlsMap m, ThuocTinhMap tt, out OlsMap moi)
	{
		moi = null;
		var nguon = _duAn;
		// Takes its own snapshot before its licence query, so a change during the query is caught
		// before the record is written.
		var conNguon = ChotMapNguon(Array.Empty<OlsMap>());
		var quyen = GiayPhepApp.Hoi("Edit map properties", null, null);
		if (!quyen.Mo) return quyen.Cau;
		if (!KiemNguonSua(nguon, conNguon, "Properties of…"))
			return "The source project, map or edit history changed. Nothing changed. Start again.";
		try
		{
			moi = OlsGhi.SuaThuocTinhMap(_hs, m, tt);
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is InvalidDataException)
		{
			return ex.Message;
		}
		_wb.Log($"{m.Name} @{Disp(m.Addr)}: map properties edited (Properties of…) — written to the map record; Save writes a new file.");
		return null;
	}

	private void SauSuaThuocTinhMap(OlsMap moi, MocDinhNghia moc, string nhan = "1 map(s) changed", bool quyenDaKiem = false, bool moMap = true)
	{
		// Closes the snapshot into a step, but pushes it only when a label is given.
		var buoc = DongMocDinhNghia(moc, nhan, true);
		if (nhan != null) DayBuocDinhNghia(buoc, quyenDaKiem);
		OlsMap map = null;
		if (moi != null)
			map = _pr?.Maps.FirstOrDefault(x => ReferenceEquals(x, moi))
				?? _pr?.Maps.FirstOrDefault(x => x.RecordAt == moi.RecordAt);
		if (map != null && moMap) SelectMap(map, true);
		Bao($"Properties of {map?.Name ?? "map"} updated — {(CoDoiChuaLuu ? "there are unsaved changes; " : "")}Save writes a new .ols file.");
	}

	internal ContextMenuStrip MenuDaChon() => DungMenu(new List<ToolStripItem>
	{
		Lenh("Copy", ChepHex, 0, "Ctrl+C", "Copy the selection as text, exactly as displayed.").GanHinh(MapIcons.Chep),
		Ghi("Cut", "Ctrl+X", ViecGhi.SuaTho, CatTheoCuaSo).GanHinh(MapIcons.Cat),
		LenhDan("Paste").GanHinh(MapIcons.Dan),
		new ToolStripSeparator(),
		Lenh(LENH_K, CreateMapFromSelection, 0, "K", "Create a new map from the selection. Only adds a map definition — no bytes are changed."),
		ChuaCo("Selection (Pointer table) -> Maps…", null),
		ChuaCo(LENH_HO_TRO_CHON, null),
		new ToolStripSeparator(),
		ChuaCo("Copy selected maps", null),
		Lenh("Delete selected maps", XoaMapTrongVungChon, 0, "Ctrl+Delete", "Deletes every map that has at least one byte inside the selection."),
		ChuaCo("Move selected maps…", null),
		Lenh("Edit multiple maps…", SuaNhieuMapTuHexdump, 0, null, "Edits every map that has at least one byte inside the selection."),
		ChuaCo("Set flag…", "Ctrl+Q"),
		new ToolStripSeparator(),
		MenuCon("Selection", LenhVungChon()),
		MenuCon("Selection mode", CheDoChon()),
		MenuCon("Deselect", BoChonMap()),
		new ToolStripSeparator(),
		Ghi("Value + 1", "+", ViecGhi.SuaTho, () => BumpHex(1, false)),
		Ghi("Value - 1", "-", ViecGhi.SuaTho, () => BumpHex(-1, false)),
		Ghi("Change absolute…", "=", ViecGhi.SuaTho, DoiTuyetDoiHex),
		Ghi("Change relative…", "%", ViecGhi.SuaTho, () => DoiTuongDoiHex(null)),
		Ghi("Change by edit…", "/", ViecGhi.SuaTho),
		Ghi("Round/limit values…", "Ctrl+Alt+R", ViecGhi.SuaTho),
		Ghi("Interpolate values…", "I", ViecGhi.SuaTho),
		Ghi("Original value", "F11", ViecGhi.SuaTho, DoOriginalValue),
	});

    /// <summary>
    /// Each mode item is checked when it matches the hexdump's current KieuChonHex, and clicking it
    /// switches the mode on the hexdump.
    /// </summary>
    private System.Windows.Forms.ToolStripItem[] CheDoChon()
	{
		ToolStripMenuItem Muc(string chu, KieuChon k, string phim, string giai)
		{
			var mn = new ToolStripMenuItem(chu) { Checked = _hex?.KieuChonHex == k, ShortcutKeyDisplayString = phim, ToolTipText = giai };
			mn.Click += (_, _) => _hex?.DoiKieuChon(k);
			return mn;
		}
		return new System.Windows.Forms.ToolStripItem[]
		{
			Muc("Consecutive", KieuChon.LienMach, "Ctrl+Shift+M", "Select a consecutive address range."),
			Muc("Rectangle", KieuChon.ChuNhat, "Ctrl+Shift+M", "Select a rectangular block between two cells."),
			Muc("Columns", KieuChon.Cot, null, "Select the columns dragged over in the visible area."),
			Muc("Rows", KieuChon.Hang, null, "Select whole rows dragged over."),
		};
	}

	private System.Windows.Forms.ToolStripItem[] DieuHuong() => new System.Windows.Forms.ToolStripItem[]
	{
		Lenh("Differences", MoKhacBiet, 0, "U", "Differences from the reference — as Window ▸ Differences… (Ctrl+U)."),
		Lenh("- first", () => NhayKhac(0), 0, "E", "Go to the first difference from the reference."),
		Lenh("- previous", () => NhayKhac(-1), 0, "V", "Go to the previous difference from the reference."),
		Lenh("- next", () => NhayKhac(1), 0, "N", "Go to the next difference from the reference."),
		Lenh("- last", () => NhayKhac(2), 0, "L", "Go to the last difference from the reference."),
	};

	/// <summary>
	/// kieu is passed straight to NhayChoKhac; the menu uses 0 for first, -1 for previous, 1 for
	/// next and 2 for last. Returns false and reports the reason when there is no jump.
	/// </summary>
	private bool NhayKhac(int kieu)
	{
		if (_hex == null) return false;
		if (_hex.NhayChoKhac(kieu)) return true;
		BaoKhongConChoKhac();
		return false;
	}

	/// <summary>
	/// Says "the Original" when TenMoc is "Original", and any other reference by its own name.
	/// </summary>
	private void BaoKhongConChoKhac() =>
		Bao(_hex.HasOriginal
			? $"No more differences from {(TenMoc == "Original" ? "the Original" : TenMoc)} in that direction."
			: "This file has no Original version — no differences to jump to.");

	private System.Windows.Forms.ToolStripItem[] LenhVungChon() => new System.Windows.Forms.ToolStripItem[]
	{
		ChuaCo("Search selection…", "Ctrl+Alt+F"),
		new ToolStripSeparator(),
		Lenh("Select row", () => _hex.ChonHang(CtrlGiu), 0, null,
			"Select the whole cursor row. Hold Ctrl to add it to the selection."),
		Lenh("Select column", () => _hex.ChonCot(CtrlGiu), 0, null,
			"Select the cursor column in the visible rows. Hold Ctrl to add it to the selection."),
		Lenh("Select screen", () => _hex.ChonManHinh(), 0, null,
			"Select all visible cells."),
		Lenh("Invert screen selection", () => _hex.DaoChonManHinh(), 0, null,
			"Invert the selection of all visible cells; the off-screen area is unchanged."),
		new ToolStripSeparator(),
		Lenh("Select nothing", () => _hex.BoChon(), 0, "Delete", "Clear the selection."),
		Lenh("Restore last selection", () => Bao(TraVungChon()), 0, null,
			"Restores the last selection."),
		new ToolStripSeparator(),
		ChuaCo("Load…", "Ctrl+R"), ChuaCo("Save…", "Ctrl+W"),
		new ToolStripSeparator(),
		Lenh("Selection beginning", () => _hex.DatMocChon(true), 0, "Ctrl+Shift+B",
			"Set the selection start at the cursor; if the end is already set, the range is selected."),
		Lenh("Selection end", () => _hex.DatMocChon(false), 0, "Ctrl+Shift+K",
			"Set the selection end at the cursor; if the start is already set, the range is selected."),
	};

	/// <summary>
	/// Puts the cursor address on the clipboard and reports it.
	/// </summary>
	private void ChepDiaChi() => DatClipboard(_hex.DiaChiConTro, $"Copied address {_hex.DiaChiConTro}.");

	private void ChepHex()
	{
		// Stops when the selection text is null or empty, so the clipboard is then left as it was.
		var txt = _hex.ChuVungChon();
		if (string.IsNullOrEmpty(txt)) return;
		var data = new DataObject();
		// Text is always set. The private hex format and the "WinOLS Clipboard Format" stream are
		// added only when their data is non-null.
		data.SetText(txt);                                                 // plain text for other apps
		var xml = _hex.GoiChep();
		if (xml != null) data.SetData(DINH_DANG_HEX, ClipboardRieng.Goi(xml));
		var chuan = _hex.GoiChuan();
		if (chuan != null) data.SetData("WinOLS Clipboard Format", new MemoryStream(chuan));
		DatClipboard(data, $"Copied {(_hex.VungChon == null ? "the cursor cell" : "the selection")} as text.");
	}
}
