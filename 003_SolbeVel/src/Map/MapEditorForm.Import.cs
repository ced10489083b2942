using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;
using BeltaNix.Licence;
using SolbeVel.DinhDang;
using SolbeVel.Tune;

namespace SolbeVel.Map
{
	internal sealed partial class MapEditorForm : Form
	{
		internal void DongBoNutDieuHuong()
		{
			if (_bMapSel != null && _split != null)
				SetOn(_bMapSel, !_split.Panel1Collapsed);
			bool coKetQua = _search != null && !_search.IsDisposed && _search.CoKetQua;
			if (_bTimLui != null)
				_bTimLui.Enabled = coKetQua;
			if (_bTimToi != null)
				_bTimToi.Enabled = coKetQua;
			if (_bDanhDauMap != null)
				SetOn(_bDanhDauMap, _danhDauMap);
		}

		internal void DatDanhDauMap(bool bat)
		{
			_danhDauMap = bat;
			// While already running inside a project (_dangTam > 0), or with no projects, only the
			// current hex view is set. Otherwise every open project receives the flag through
			// TrongDuAn.
			if (_dangTam > 0 || _cacDuAn.Count == 0)
			{
				if (_hex != null)
					_hex.DanhDauMapHienTai = bat;
			}
			else
				foreach (var duAn in _cacDuAn.ToArray())
					TrongDuAn(duAn, () =>
					{
						if (_hex != null)
							_hex.DanhDauMapHienTai = bat;
					});
			DongBoNutDieuHuong();
		}

		/// <summary>One font size for the hex views and grids of every open project (4 to 999 pt).</summary>
		private void SetHexFont(float pt)
		{
			// Clamped to 4..999. For example, 2 becomes 4 and 1200 becomes 999.
			pt = Math.Max(4f, Math.Min(999f, pt));
			_hexFontPt = pt;
			// Captured before the loop, because TrongDuAn switches the current project for each
			// callback. Only the project that was current refills its open windows.
			var lamViec = _duAn;
			if (_dangTam > 0 || _cacDuAn.Count == 0)
				ApCoChu(pt, true);
			else
				foreach (var duAn in _cacDuAn.ToArray())
					TrongDuAn(duAn, () => ApCoChu(pt, duAn == lamViec));
			DongBoOThanhView();
		}

		private void ApCoChu(float pt, bool lamViec)
		{
			if (_hex != null)
				_hex.FontPt = pt;
			if (_hex2 != null)
				_hex2.FontPt = pt;

			var grids = new List<DataGridView>();
			if (_table != null)
				grids.Add(_table);
			// _table and _tableIdle can be the same grid (BuildPage2d sets them equal). The
			// Contains check keeps a grid from receiving the font twice.
			if (_tableIdle != null && !grids.Contains(_tableIdle))
				grids.Add(_tableIdle);
			if (_panes != null)
				foreach (var paneEintrag in _panes)
					if (paneEintrag.Grid != null && !grids.Contains(paneEintrag.Grid))
						grids.Add(paneEintrag.Grid);

			foreach (var grid in grids)
			{
				// The same font is already set — keep it and drop the new one.
				var neu = Ui.MonoDuLieu(pt, grid.DeviceDpi);
				var alt = grid.DefaultCellStyle.Font;
				// A tolerance of 0.01 pt treats rounding differences as the same size, so an
				// unchanged font does not reset row heights.
				if (alt != null && alt.Unit == GraphicsUnit.Point
					&& Math.Abs(alt.Size - neu.Size) < 0.01f && alt.Name == neu.Name)
				{
					// The new font is disposed because it was never assigned to the grid.
					neu.Dispose();
					continue;
				}
				grid.DefaultCellStyle.Font = neu;
				grid.ColumnHeadersDefaultCellStyle.Font = neu;
				DatCoBangChuan(grid);
				// Rows already filled take the new height as well — otherwise they would keep the old one.
				foreach (DataGridViewRow zeile in grid.Rows)
					zeile.Height = grid.RowTemplate.Height;
			}

			// Views of other projects only take the font. Refilling windows is done for the
			// working project alone.
			if (!lamViec || _panes == null)
				return;

			// A font change does not refill the open windows by itself — without that the values keep their
			// colors/symbol widths of the old size (editor and 3D window).
			foreach (var fenster in _panes.ToArray())
				if (fenster.Filled)
					FillPane(fenster);
		}

		private void BuildTreeMenu(ContextMenuStrip menu)
		{
			menu.Items.Clear();
			// The menu acts on the project of the clicked node — activate it first.
			var knoten = _tree.SelectedNode;
			// The activation happens before the selection is read, because the menu builders work
			// on the current project.
			var dieGeklickte = DuAnCuaNut(knoten);
			if (dieGeklickte != null && dieGeklickte != _duAn)
				KichHoatDuAn(dieGeklickte, true);

			// Take the selection from the clicked node now — the menu items run after the context menu has closed
			// and SelectedNode might have changed.
			var vungChonNoch = knoten == null ? null : VungChonChoMenu(knoten);
			if (vungChonNoch != null && vungChonNoch.Any(n => n.Tag is OlsMap))
				DungMenuVungChon(menu, vungChonNoch);
			else if (knoten?.Tag is OlsMap map)
				DungMenuMap(menu, map);
			else if (knoten?.Tag is string dann && (dann == "scan" || dann == "my" || dann == "thumuc" || dann == "hexdir"))
				DungMenuThuMucMap(menu, knoten);
		}

		private void DaoCuaSoCay(TreeNode node)
		{
			// The null check compares by reference. While the tree is loading, a toggle is
			// ignored.
			if (_loading || (object?)node == null)
				return;
			var dieser = DuAnCuaNut(node);
			if (dieser != null && dieser != _duAn)
				KichHoatDuAn(dieser, true);   // current project first — the opening/closing work on _duAn
			if (node.Tag is OlsMap map)
			{
				if (PaneFor(map) != null)
					DongCuaSoCay(map);
				else
					SelectMap(map, true);   // the view opens as a separate window (table editor or 3D surface)
			}
			else if ((object?)node == _nodeHex)
				ShowPage(0);
		}

		/// <summary>Closes the window of a map; the tree redraws its check mark.</summary>
		private void DongCuaSoCay(OlsMap m)
		{
			var fenster = PaneFor(m);
			if (fenster == null)
				return;
			ClosePane(fenster, true);
			_tree?.Invalidate();   // deselect the ☑ — the pane is gone
		}

		private Control BuildPageText()
		{
			_hex = new HexView
			{
				Dock = DockStyle.Fill,
				Margin = new Padding(0),
				LayGocDuAn = () => _pr?.Original,
			};
			// Every cursor move updates the status line and the views that follow the cursor.
			_hex.CursorMoved += UpdateStatus;
			// The handler is bound to this view instance. A later replacement of _hex by another
			// project's view does not trigger the tri-view follow.
			var hexTriView = _hex;
			_hex.CursorMoved += () =>
			{
				if (ReferenceEquals(_hex, hexTriView))
					TheoConTroTriView();
			};
			_hex.CursorMoved += XemTruocVungChon;
			_hex.NguoiDoiConTro += DongBoCayTheoConTro;
			_hex.Bump += d => BumpHex(Math.Sign(d), true);
			_hex.BuocGhiChu += DoStepNote;
			_hex.PhimLenh = PhimLenhHex;
			_hex.JumpPointer += DoJumpPointer;
			_hex.SuaTaiCho += MoSuaTaiChoHex;
			_hex.CheckChecksum += DoChecksum;
			_hex.DetectMap += lui => Bao(DetectMap(lui));
			_hex.MouseDown += (s, e) => HoTroChonKhiBamChuot(s as HexView, e);
			_hex.MouseUp += (s, e) => HoTroChonKhiNhaChuot(s as HexView, e);
			_hex.BoChonMoc += BoChonTheoMoc;
			// Reports only; nothing is computed for the key.
			_hex.KhoangChecksum += () => Bao("Checksum ranges (Shift+C) — Not available yet.");
			_hex.ChuotPhai += MoMenuChuotPhai;
			_hex.KhongConChoKhac += BaoKhongConChoKhac;
			_hex.GocDoi += () =>
			{
				// The start address changed — the partner view follows.
				SyncPeerView(false);
				UpdateStatus();
				Bao("Start address: " + _hex.StartAddress);
			};
			_hex.OpenMap += _ => MoMapTaiConTro();
			// These handlers act only while this text view is still the current one — after loading another
			// project they would otherwise refresh the wrong view.
			var hexNay = _hex;
			hexNay.Scrolled += () =>
			{
				if (ReferenceEquals(hexNay, _hex) && KhacBietDangMo && _khacBiet!.PhamViChon == CuaSoKhacBiet.PhamVi.VungDangThay)
					DongBoKhacBiet();
			};
			hexNay.KeoVachCot += () =>
			{
				if (!ReferenceEquals(hexNay, _hex))
					return;
				SyncPeerView(false);   // the partner view follows
				UpdateStatus();
			};
			SyncHexBar();
			_hex2d = new HexDo2d(_hex) { Dock = DockStyle.Fill, Margin = new Padding(0), Visible = false };
			_hex2d.ChuotPhai += (vung, p) => MoMenuChuotPhai(vung, p, _hex2d);
			_hex2d.DupNgoaiVungChon += DupNgoaiMap2d;
			_hex2d.ZoomDoi += () =>
			{
				// The sidebar shows the current zoom factor.
				DongBoOThanhView();
				Bao(HexDo2d.ChuZoom(_hex2d.ZoomX, _hex2d.ZoomY));
			};
			_hex2d.Enter += (_, _) => KichHoat(0);
			_hex2d.MouseDown += (_, _) => KichHoat(0);
			_hex3d = new HexDo3d(_hex) { Dock = DockStyle.Fill, Margin = new Padding(0), Visible = false, CoChuToiUu = true };
			_hex3d.ChuotPhai += (vung, p) => MoMenuChuotPhai(vung, p, _hex3d);
			_hex3d.XemDoi += () =>
			{
				// The view direction changed in 3D — the sidebar and the view buttons follow.
				DongBoOThanhView();
				DongBoNutXem();
				Bao(HexDo3d.ChuXoay(_hex3d.Xoay) + "  " + _hex3d.ChuZHienThi);
			};
			_hex3d.Enter += (_, _) => KichHoat(0);
			_hex3d.MouseDown += (_, _) => KichHoat(0);
			_hex3d.DupChuot += DupHex3d;
			return BuildComparePane(_hex, _hex2d, _hex3d);
		}

		/// <summary>Opens the map under the cursor, selects it in the tree and shows the map page.</summary>
		private void MoMapTaiConTro() =>
			MoMapOConTro(m =>
			{
				SelectTreeNode(m);
				ShowPage(1);
			});

		private Control BuildPage2d()
		{
			_tableIdle = NewGrid();
			_tableIdle.Visible = false;
			// Both fields start on the same hidden grid, so code that uses _table always has a
			// grid before any map is opened.
			_table = _tableIdle;
			BuildTools();
			return BuildPanes();
		}

		private Control BuildTools()
		{
			// AutoSize: the toolbar takes the height of its wrapped rows.
			var bar = new FlowLayoutPanel
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Dock = DockStyle.Top,
				WrapContents = true,
				Margin = new Padding(0, 6, 0, 0),   // a little distance above
				BackColor = DkBack,
			};
			_op = Ui.Pick("%", "+", "=");
			_op.Margin = new Padding(0, 4, 6, 4);
			_op.Width = Ui.Dp(bar, 54);
			_amount = Ui.Input();
			// Default step size for Apply and for the +/− keys in the table.
			_amount.Text = "10";
			_amount.Width = Ui.Dp(bar, 52);
			_amount.Margin = new Padding(0, 4, 6, 4);
			_onlySel = Ui.Check("selected cells", true);
			_onlySel.ForeColor = DkInk;
			_heat = Ui.Check("colors", false);
			_heat.ForeColor = DkInk;
			_heat.CheckedChanged += (_, _) => PaintCells();
			_colsBox = Ui.Input();
			_colsBox.Width = Ui.Dp(bar, 44);
			_colsBox.Margin = new Padding(0, 4, 6, 4);
			_colsBox.KeyDown += (_, e) =>
			{
				if (e.KeyCode != Keys.Enter)
					return;
				e.SuppressKeyPress = true;
				Reshape();
			};
			// Enter and leaving the field both call Reshape, so pressing Enter and then leaving
			// applies it twice.
			_colsBox.Leave += (_, _) => Reshape();   // leaving the field applies it as well
			bar.Controls.Add(_op);
			bar.Controls.Add(_amount);
			bar.Controls.Add(Ui.Btn("Apply", Ui.Look.Primary, (_, _) => DoApply()));
			bar.Controls.Add(Ui.Btn("Smooth", Ui.Look.Normal, (_, _) => DoSmooth()));
			_btnUndo = Ui.Btn("Undo", Ui.Look.Normal, (_, _) => DoUndo());
			bar.Controls.Add(_btnUndo);
			bar.Controls.Add(_onlySel);
			bar.Controls.Add(_heat);
			bar.Controls.Add(Ui.Text("columns:", DkMuted));
			bar.Controls.Add(_colsBox);
			var hinweis = new ToolTip();
			hinweis.SetToolTip(_op, "% = change by percent · + = add · = set to value");
			hinweis.SetToolTip(_onlySel, "On: edits only the selected cells. Off: edits the whole table.");
			hinweis.SetToolTip(_heat, "Colors the background by value (low → high). Off: green text on black.");
			hinweis.SetToolTip(_amount, "Keys in the table: +/− change by one step, Shift by 10 steps");
			return bar;
		}

		private Control BuildPage3d() =>
			_s3d = new Surface3D { Dock = DockStyle.Fill, Margin = new Padding(0), CoChuToiUu = true };

		// ----------------------------------------------------------- open / import

		internal void DoOpen() => DoOpen(null);
		// Shows the project picker of the project store; the chosen project (or several) opens,
		// then xong runs — also when the picker is cancelled.
		private void DoOpen(Action? xong)
		{
			List<BeltaNix.App.KhoProject.MucKho> liste;
			string rohe;
			int version;
			List<string> cac;
			try
			{
				liste = BeltaNix.App.KhoProject.DanhSach();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				_wb.Log("Could not read the project store (" + ex.Message + ").");
				liste = new List<BeltaNix.App.KhoProject.MucKho>();
			}
			// The chosen values are copied out of the dialog before it is disposed. Opening runs
			// after the using block, with the dialog already closed.
			using (var hop = new HopMoDuAn(liste, p => DuAnCuaDuongDan(p) != null, BeltaNix.App.KhoProject.Goc))
			{
				// The dialog can reload the store — after deleting/renaming there must be no stale entries.
				hop.DocLaiKho = BeltaNix.App.KhoProject.DanhSach;
				hop.CoMenuChuot = true; hop.NhapThuMucTuHop = MoNhapThuMuc;
				// Updating the chosen projects runs with the dialog as owner.
				{ var hopAlias = hop; hop.CapNhatDaChon = chon => MoCapNhatDuAn(chon, hopAlias); }
				if (BeltaNix.App.CauHinh.HienTai.MoNhoTim && hop.LocThayTim && !string.IsNullOrEmpty(_chuTimMo))
					hop.OTim.Text = _chuTimMo;   // reopen with the last search text
				// A replacement delegate, when set, takes the place of the modal dialog and
				// returns its result.
				var ok = HopMoDuAnThay != null ? HopMoDuAnThay(hop) : hop.ShowDialog(this);
				// The search text and the picker settings are stored even when the picker is
				// cancelled.
				_chuTimMo = hop.OTim.Text;
				hop.LuuCauHinh(_wb.Log);
				// A cancel or an empty choice still runs xong, so a caller waiting on the chain
				// always continues.
				if (ok != DialogResult.OK || string.IsNullOrEmpty(hop.TepChon))
				{
					if (xong != null)
						xong();
					return;
				}
				rohe = hop.TepChon;
				version = hop.VersionChon;
				cac = hop.CacTepChon.ToList();
			}
			MoTuHopKho(rohe, version, cac, xong);
		}

		/// <summary>Opens the projects chosen in the picker — several one after another, then xong runs.</summary>
		internal void MoTuHopKho(string tep, int version, List<string> cac, Action? xong = null)
		{
			if (cac.Count > 1)
			{
				// With several projects the setting decides whether each one asks for its version.
				var hoiTung = CauHinh.HienTai.MoNhieuHoiVersion;
				// Each project opens only after the previous one calls back, so the version
				// questions come one at a time. Every project here uses version -1; its version is
				// asked for or left open according to hoiTung.
				void TiepTheo(int i)
				{
					if (i < cac.Count)
						MoDuAnTrongKho(cac[i], -1, hoiTung, () => TiepTheo(i + 1));
					else if (xong != null)
						xong();
				}
				TiepTheo(0);
			}
			else
				MoDuAnTrongKho(tep, version, true, xong);
		}

		/// <summary>Opens one project from the store; a project that is already open is only activated.</summary>
		internal void MoDuAnTrongKho(string tep, int version = -1, bool hoiVersion = true, Action? xong = null)
		{
			var vorh = DuAnCuaDuongDan(tep);
			if (vorh != null)
			{
				// An already open project is not loaded a second time. xong still runs, so a chain
				// of several projects continues.
				KichHoatDuAn(vorh, true);
				_wb.Log(Path.GetFileName(tep) + " is already open — switched to its window.");
				if (xong != null)
					xong();
				return;
			}

			// A project of the store opens with its chosen version; anything else is detected from the content.
			var rigProjekt = BeltaNix.App.KhoProject.LaProjectOls(tep);
			// The version is passed only for store projects. Auto-detected files always get -1.
			OpenPath(tep, -1, rigProjekt ? LoaiFile.Rigp : LoaiFile.TuDongNhan, true, null,
				rigProjekt ? version : -1, hoiVersion, xong);
		}

		internal void DoImportFile()
		{
			// When the file is taken in as a version of the current project, the normal import is
			// skipped.
			if (NhapFileThanhVersion(null))
				return;
			string? duong;
			if (ChonFileNhapThay != null)
				duong = ChonFileNhapThay(BoLocFile.AnhRom());
			else
			{
				using var lg = new OpenFileDialog { Title = "Import file", Filter = BoLocFile.AnhRom() };
				duong = lg.ShowDialog(this) == DialogResult.OK ? lg.FileName : null;
			}
			if (string.IsNullOrEmpty(duong))
				return;
			string ten;
			LoaiFile loai;
			using (var hop = new HopNhapFile(duong, _img != null))
			{
				// Stops on cancel, on no choice, or on a type without a reader.
				if ((HopNhapFileThay != null ? HopNhapFileThay(hop) : hop.ShowDialog(this)) != DialogResult.OK
					|| hop.Chon == null || !hop.Chon.CoBoDoc)
					return;
				ten = hop.Chon.Ten;
				loai = hop.Chon.Loai;
			}
			_wb.Log("Import file — chosen type: " + ten + (loai == LoaiFile.TuDongNhan
				? " (detected from the content)." : " (reader forced)."));
			OpenPath(duong, -1, loai, true, null);
		}

		/// <summary>Opens any file by its kind — definitions, A2L, .ecfg, scripts, map packs, projects or a new hexdump.</summary>
		public void OpenAny(string path)
		{
			// XDF/E2M definitions
			if (DefinitionImport.LooksXdf(path) || path.EndsWith(".xdf", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".e2m", StringComparison.OrdinalIgnoreCase))
			{
				NhapXdfE2mTu(path);
				return;
			}
			if (A2l.Looks(path))
			{
				LoadA2l(path, hoiOffset: true);
				return;
			}
			if (EcfgMeta.Looks(path))
			{
				LoadEcfg(path);
				return;
			}
			if (path.EndsWith(DUOI_SCRIPT, StringComparison.OrdinalIgnoreCase))
			{
				NhapScriptTu(path);
				return;
			}
			if (path.EndsWith(".kp", StringComparison.OrdinalIgnoreCase))
			{
				NhapMapPackTu(path);
				return;
			}
			if (MapPack.Looks(path))
			{
				Bao(Path.GetFileName(path) + " is a .vdmp pack of the old MIROVIA — this format is no longer supported. Import a map pack (.kp) with Project ▸ Export && Import ▸ Import map pack…");
				return;
			}
			if (Ols.Looks(path) || path.EndsWith(".rignostune", StringComparison.OrdinalIgnoreCase))
			{
				// A project loads both hex dump and maps — routed by the dispatch in OpenPath.
				OpenPath(path);
				return;
			}
			// Anything else opens as a new project from the hexdump.
			NhapDuAnMoi(path, true);
		}

		// The .ecfg holds names and factors only; the addresses come from the index table of the open
		// .xcal, so importing is only possible with a .xcal open.
		private void LoadEcfg(string path)
		{
			// The .ecfg import runs only on an .xcal image, because the addresses come from its
			// index table.
			if (_img == null || _img.Kind != "xcal")
			{
				MessageBox.Show(this, "Open the Cummins calibration file (.xcal or HD…/HC…) first." + "\r\n\r\n"
					+ "The .ecfg only holds names and factors; the addresses are in the index table of the cal file itself.",
					"Import .ecfg", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// The header comes from the parsed Cummins image when available, otherwise it is read
			// from the file.
			var hdr = (_img.Xcal as CumminsCal.Anh)?.Header ?? Xcal.ReadHeaderLine(_img.Path);
			// The image is copied for the background work, so edits during the import do not
			// change what it reads.
			var anh = (byte[])_img.Image.Clone();
			var nen = _img.BaseAddr;
			this.ChayNenChoDuAn("Import .ecfg",
				() => GhepChiMucEcfg(hdr, anh, nen, path),
				fertig =>
				{
					var (map, meta, added, ziel) = fertig;
					if (map.Maps.Count == 0)
					{
						_wb.Log("Import .ecfg " + Path.GetFileName(path) + ": nothing recognizable.");
						Bao("No matching map could be found for any of the .ecfg addresses — Windows charts are read from DEFINITION.ols and Allison addresses must exist in the index table of the .xcal.");
						return;
					}
					_pr.Maps.Clear();
					_pr.Maps.AddRange(map.Maps);
					_pr.ProgFirst = map.ProgFirst;
					_pr.ProgEnd = map.ProgEnd;
					// _loading suppresses tree event handlers while the tree is rebuilt. The
					// finally block resets it even if filling fails.
					_loading = true;
					_mapSuche.Clear();
					try { _tree.Nodes.Clear(); FillTree(); }
					finally { _loading = false; }
					foreach (var m in _pr.Maps)
					{
						// Showrange is on only when both bounds are set; one bound alone leaves it
						// off.
						m.Showrange = m.ValueRangeMin != null && m.ValueRangeMax != null;
						ApplySelection(m);
					}
					DongBoOThanhView();
					UpdateAnsicht();
					AktualisiereAnsicht();
					// The factor is mentioned only when it is not zero.
					var zus = (meta.CalScale != 0 ? " VDC factor " + meta.CalScale.ToString(CultureInfo.InvariantCulture) + "." : "")
						+ (ziel != null ? " Definition template: " + Path.GetFileName(ziel) + "." : "");
					var hinzu = added > 0 ? " Added " + added + " by libhardware." : "";
					_wb.Log("Import .ecfg " + Path.GetFileName(path) + " into " + (_img?.Title ?? "?") + ": " + map.Maps.Count + " maps." + zus + hinzu);
					SetStatus(map.Maps.Count + " maps");
				});
		}

		/// <summary>Shows a message of the A2L import.</summary>
		private void BaoA2l(string cau)
		{
			if (BaoA2lThay != null)
			{
				BaoA2lThay(cau);
				return;
			}
			MessageBox.Show(this, cau, "Import A2L", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		private void LoadA2l(string path, bool hoiOffset = false)
		{
			// With hoiOffset the Damos dialog takes over, and nothing below runs.
			if (hoiOffset)
			{
				NhapDamos(path);
				return;
			}
			if (!CoAnhChoA2l())
				return;
			A2lResult ergebnis;
			try
			{
				// Any exception from reading is reported. Existing maps are untouched, because
				// clearing happens only after success.
				ergebnis = A2l.Load(path, _pr.Image);
			}
			catch (Exception ex)
			{
				_wb.Log("A2L could not be read: " + ex.Message);
				BaoA2l(ex.Message);
				return;
			}
			if (ergebnis.Maps.Count == 0)
			{
				_wb.Log("Import A2L " + Path.GetFileName(path) + ": no map lies inside the image — stopped, existing maps kept.");
				BaoA2l("No map of " + Path.GetFileName(path) + " lies inside the hexdump with this offset — usually the A2L and the hexdump do not belong together. Not imported; existing maps are kept.");
				return;
			}
			// Success: the imported maps replace the existing ones.
			_pr.Maps.Clear();
			_pr.Maps.AddRange(ergebnis.Maps);
			SauKhiNhapA2l(path, ergebnis, ergebnis.Maps.Count, false);
		}

		/// <summary>Damos import: the user picks maps from an A2L; when most of them already exist, only
		/// their value ranges can be taken over.</summary>
		private void NhapDamos(string tepSan)
		{
			if (!CoAnhChoA2l())
				return;
			// Imports apply to this project, not to whichever project is active after the dialog close.
			var duProjekt = _duAn;
			// Snapshot of the maps — shows whether they were changed while the dialog was open.
			var heutezugriff = ChotMapNguon(_pr.Maps);
			using var hop = new HopNhapDamos(_pr.Image, _img?.BaseAddr ?? 0u, tepSan);
			var ok = HopNhapDamosThay != null ? HopNhapDamosThay(hop) : hop.ShowDialog(this);
			var a2lErg = hop.KetQua;
			var ziel = ok == DialogResult.OK && a2lErg != null
				? hop.DaChon.ToList() : new List<OlsMap>();
			if (ziel.Count == 0)
			{
				_wb.Log("Damos Import cancelled" + (tepSan != null ? " " + Path.GetFileName(tepSan) : "") + ".");
				return;
			}
			// The snapshot is compared after the dialog. If the maps were changed meanwhile, the
			// import stops instead of mixing with the newer state.
			if (!KiemNguonSua(duProjekt, heutezugriff, "Damos Import"))
				return;
			// Quotes are stripped so a path pasted with surrounding quotes still gives a usable
			// file name for the log.
			var path = (hop.TepA2l.Text ?? "").Trim().Trim('"');
			// The name scheme of the A2L load — Damos Import maps look like .ols ones after that.
			foreach (var m in ziel)
				HopNhapDamos.DatTen(m, HopNhapDamos.CachDatTen, HopNhapDamos.MoTaThanhGhiChu);

			// When at least 90 % of the imported maps already exist (same address and format), ask whether
			// to take over only their value ranges.
			var daCo = new Dictionary<(uint, int, int, int), OlsMap>();
			foreach (var m in _pr.Maps)
				daCo.TryAdd((m.Addr, m.Cols, m.Rows, m.Elem), m);
			var trungen = ziel.Where(m => daCo.ContainsKey((m.Addr, m.Cols, m.Rows, m.Elem))).ToList();
			// Integer percent test in long, so large counts cannot overflow. For example, 9
			// matches of 10 maps gives 900 >= 900 and asks; 8 of 10 gives 800 < 900 and imports
			// normally. The list is never empty here because of the return above, so the division
			// in the question is safe.
			if (trungen.Count * 100L >= ziel.Count * 90L)
			{
				// The percentage is truncated. For example, 19 of 20 shows 95%, and 9 of 10 shows
				// 90%.
				var frage = (100L * trungen.Count / ziel.Count) + "% of the imported maps already existed before the import. " +
					"Do you want to take over only the value ranges and discard the rest of the import?";
				var wieder = HoiTrungThay != null ? HoiTrungThay(frage) : MessageBox.Show(this, frage, "Damos Import", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
				// Checked again after the question, because the project's maps can change while
				// the message box is open.
				if (!KiemNguonSua(duProjekt, heutezugriff, "Damos Import"))
					return;
				if (wieder == DialogResult.OK)
				{
					var gesetzt = 0;
					// Here alt is the imported map and eig the existing one. A map with neither
					// bound set is skipped. If only one bound is set, the existing map's other
					// bound is overwritten with null.
					foreach (var alt in trungen)
						if (alt.ValueRangeMin != null || alt.ValueRangeMax != null)
						{
							var eig = daCo[(alt.Addr, alt.Cols, alt.Rows, alt.Elem)];
							eig.ValueRangeMin = alt.ValueRangeMin; eig.ValueRangeMax = alt.ValueRangeMax;
							gesetzt++;
						}
					var nur = "Damos Import " + Path.GetFileName(path)
						+ ": Value range only — " + gesetzt + " maps changed" + (gesetzt == 0
						? " (A2L limits are not read into Value range yet)" : "") + "; no map added.";
					_wb.Log(nur);
					Bao(nur);
					return;
				}
			}

			// The count of maps the A2L held, before only the chosen ones are kept.
			var angelegt = a2lErg.Maps.Count;
			// Compared by reference, so only the exact map objects picked in the dialog survive,
			// even if other maps compare equal.
			var aufWahl = new HashSet<OlsMap>(ziel, ReferenceEqualityComparer.Instance);
			a2lErg.Maps.RemoveAll(m => !aufWahl.Contains(m));   // keep only the chosen maps
			_pr.Maps.AddRange(a2lErg.Maps);
			SauKhiNhapA2l(path, a2lErg, angelegt, true);
		}
	}
}
