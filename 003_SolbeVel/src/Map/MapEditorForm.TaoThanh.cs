/*
 * Builds the editor form's main toolbar, the title-bar button row of the map selection pane, and
 * the recent-projects menu. Local factory functions create every toolbar button; each handler is
 * wrapped by GhiLenhThanh under a name taken from the button text or, through TenNutThanh, from
 * its tooltip. Fields keep references to the buttons whose state other code changes later, such as
 * _tbSave, _nutKhac, the data-width buttons and the display-mode buttons. The display-mode buttons
 * get hover handlers so a mode can be previewed before it is kept. The recent-projects menu is
 * created once and refilled from CauHinh.HienTai.GanDay on every call.
 */
using BeltaNix.App;
using System.Text.Json;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Creates _thanh, fills it in a fixed order and returns it; with flow layout, the order of
    /// Items is the on-screen order, and the strip wraps onto further rows when the window is
    /// narrow.
    /// </summary>
    private Control BuildSymbolBar()
    {
        // Text-only button; its handler is recorded under the button text itself. With a null
        // handler no Click is wired, as for _c8, _c16 and _c32.
        ToolStripButton Nut(string chu, string goiY, EventHandler? lam)
        {
            var b = new ToolStripButton(chu)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = StripFont(), ForeColor = Ui.ChromeText,
                ToolTipText = goiY, AutoToolTip = false,
                Padding = new Padding(3, 0, 3, 0),
            };
            if (lam != null) b.Click += GhiLenhThanh(chu, lam);
            return b;
        }

        // Icon button drawn by the ve delegate; the tooltip doubles as the source of the command
        // name (via TenNutThanh) under which GhiLenhThanh records the click.
        NutKiHieu KH(Func<Luoi> ve, string goiY, EventHandler? lam)
            => new NutKiHieu(ve, goiY, lam == null ? null : GhiLenhThanh(TenNutThanh(goiY), lam))
            { Padding = new Padding(2, 2, 2, 2) };

        // Button of feature that is not yet available in MIROVIA Tune.
        NutKiHieu ChuaCo(Func<Luoi> ve, string goiY)
        {
            var b = KH(ve, goiY + " — not available in MIROVIA Tune yet.", null!);
            b.Enabled = false;
            return b;
        }

        // Separators have a fixed size scaled by Ui.Dp, 8 by 24 units, because AutoSize is off.
        ToolStripSeparator Vach() => new()
        { AutoSize = false, Size = new Size(Ui.Dp(this, 8), Ui.Dp(this, 24)) };

        _thanh = new ThanhTayNam
        {
            Dock = DockStyle.Top, Renderer = Ui.KieuThanh, GripStyle = ToolStripGripStyle.Hidden,
            BackColor = Ui.WoNenThanh, Font = StripFont(),
            Padding = new Padding(Ui.Dp(this, 14), 0, 4, 0),
            LayoutStyle = ToolStripLayoutStyle.Flow, ShowItemToolTips = true,
        };
        _thanh.Items.Add(KH(MapIcons.TrangMoi, "New (Ctrl+N) — creates a new project: the file is imported into the project store.",
            (s, e) => DoNewProject()));
        _thanh.Items.Add(KH(MapIcons.Mo, "Open (Ctrl+O) — the projects of the project store (Default). A file from outside: Project ▸ New or drop it on the window.",
            (s, e) => DoOpen()));
        _tbMoVersion = KH(MapIcons.MoVersion, "Open: Version (Ctrl+Shift+O) — chooses a version of the project: date, 8 Bit sum, maps changed against the Original.",
            (s, e) => MoChonVersion());
        _thanh.Items.Add(_tbMoVersion);
        // Save runs through GiayPhepApp.ChayLenh under the name "Save", with Bao passed for
        // reporting; the button starts disabled here.
        _tbSave = KH(MapIcons.Luu, "Save (Ctrl+S) — This file is read-only. Editing values and saving are only open for OLS projects (.ols) — this format has no test yet against an independent source (an exported reference file, an OEM stock file with a correct checksum, or a tuner's stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched.", (s, e) => GiayPhepApp.ChayLenh("Save", () => DoSave(), Bao));
        _tbSave.Enabled = false;
        _thanh.Items.Add(_tbSave);
        _thanh.Items.Add(Vach());
        _thanh.Items.Add(ChuaCo(MapIcons.ChonClient, "Choose client — clients allow you to quickly switch between eprom file data paths")); // Not yet in the app: client picker
        _thanh.Items.Add(Vach());
        _bMoc = KH(MapIcons.Moc, "Choose reference version — chooses a version as reference instead of the Original.",
            (s, e) => MoChonMoc());
        _thanh.Items.Add(_bMoc);
        _thanh.Items.Add(KH(MapIcons.KetNoiCuaSo, "Connect windows (Ctrl+2) — connects the current window with another project's window: synchronized scrolling and jumping between differences. Shift: skip the dialog and connect with the window used last time (Ctrl+Shift+2).",
            (s, e) => DoCompareLive()));
        _thanh.Items.Add(Vach());
        // Jump to the next/last difference to the reference, laid out along where the arrow points: ﹝◁, ◁, List, ▷, ▷﹞.
        _nutKhac =
        [
            KH(() => MapIcons.TamGiacDoi(false), "Differences - first (E) — goes to the first difference to the reference.", (s, e) => NhayKhac(0)),
            KH(() => MapIcons.TamGiac(false), "Differences - previous (V) — the previous difference to the reference.", (s, e) => NhayKhac(-1)),
            KH(MapIcons.BangKhacBiet, "Differences (Ctrl+U) — Shows the differences of the current map as a list: every element that differs from the reference.",
                (s, e) => MoKhacBiet()),
            KH(() => MapIcons.TamGiac(true), "Differences - next (N) — the next difference to the reference.", (s, e) => NhayKhac(1)),
            KH(() => MapIcons.TamGiacDoi(true), "Differences - last (L) — the last difference to the reference.", (s, e) => NhayKhac(2)),
        ];
        // The five difference buttons go in as one block: first (0), previous (-1), list, next
        // (1), last (2), so the list button sits between the arrows.
        _thanh.Items.AddRange(_nutKhac);
        // Uses the same icon as the Configuration button further on; only the tooltip tells them
        // apart.
        _thanh.Items.Add(KH(MapIcons.CauHinh, "Refresh comparison — recalculate differences and map-list colours from open data.",
            (s, e) => RefreshComparison()));
        _thanh.Items.Add(Vach());
        _bMapSel = KH(MapIcons.CayMapSelection, "Map selection (Ctrl+K) — shows / hides the Map selection pane: an overview of all maps.",
            (s, e) => DaoMapSelection());
        _thanh.Items.Add(_bMapSel);
        _thanh.Items.Add(KH(MapIcons.XemTruoc, "Preview (P) — toggles the preview window", (s, e) => DaoXemTruoc()));
        _thanh.Items.Add(KH(MapIcons.TongQuan, "Overview (O) — shows map coverage across the project image", (s, e) => MoTongQuan()));
        _thanh.Items.Add(Vach());
        _thanh.Items.Add(KH(MapIcons.DiToi, "Go to address (Ctrl+G) — hold Shift to skip the dialog and jump to the address from the clipboard",
            (s, e) => DoGoto()));
        _thanh.Items.Add(Vach());
        // Both search-continue buttons are created first so they can bracket the two search
        // buttons: backward (-1), find, find-selection, forward (+1).
        _bTimLui = KH(() => MapIcons.TamGiac(false), "Search backwards (Shift+F3) — continues the search backwards: the previous result of the Find dialog.", (s, e) => DoTimTiep(-1));
        _bTimToi = KH(() => MapIcons.TamGiac(true), "Search forwards (F3) — continues the search forwards: the next result of the Find dialog.", (s, e) => DoTimTiep(1));
        _thanh.Items.Add(_bTimLui);
        _thanh.Items.Add(KH(MapIcons.Tim, "Byte sequence / Text (Ctrl+F)", (s, e) => DoSearch()));
        _thanh.Items.Add(KH(MapIcons.TimVungChon, "Search marked text (Ctrl+Alt+F) — searches an area which resembles the current selection",
            (s, e) => DoTimVungChon()));
        _thanh.Items.Add(_bTimToi);
        _thanh.Items.Add(Vach());
        _thanh.Items.Add(KH(MapIcons.ThuocTinh, "Properties: Window (Alt+Enter) — shows the properties of the current map / hexdump window.",
            (s, e) => MoThuocTinhHex()));
        _thanh.Items.Add(KH(MapIcons.ThuocTinhVersion, "Properties: Version (Shift+Alt+Enter) — shows the properties of the active version.",
            (s, e) => MoThuocTinhVersion()));
        _thanh.Items.Add(KH(MapIcons.ThuocTinhDuAn, "Properties: Project (Shift+P) — shows the properties of the active project.",
            (s, e) => MoThuocTinhDuAn()));
        _thanh.Items.Add(Vach());
        _thanh.Items.Add(KH(MapIcons.CauHinh, "Configuration (F12) — starts the configuration for global options.", (s, e) => MoCauHinh()));
        // ModifierKeys is read when the click happens, so holding Shift while clicking selects the
        // plug-in info.
        _thanh.Items.Add(KH(MapIcons.ThongTin, "Info — shows program information and the version number. With Shift: Info about plug-ins.", (s, e) => LenhThongTin(ModifierKeys.HasFlag(Keys.Shift))));
        _thanh.Items.Add(KH(MapIcons.TroGiupDay, "Help (F1) — opens the offline guide for the active window.", (s, e) => MoTroGiup()));
        _thanh.Items.Add(Vach());

        // SetElem gets the cell width in bytes (1, 2 or 4); the float button is drawn as 4 bytes
        // wide but calls SetFloat instead.
        _b8 = KH(() => MapIcons.DoRong(1, "8"), "8-bit data (#) — 1-byte cells", (s, e) => SetElem(1));
        _b16 = KH(() => MapIcons.DoRong(2, "16"), "16-bit data (#) — 2-byte cells", (s, e) => SetElem(2));
        _b32 = KH(() => MapIcons.DoRong(4, "32"), "32-bit data (#) — 4-byte cells", (s, e) => SetElem(4));
        _bFl = KH(() => MapIcons.DoRong(4, "Fl."), "float (32-bit) data (#) — interprets the hex data as float (32-bit)", (s, e) => SetFloat());
        // The icon lambda reads _hex.Be each time it is drawn and shows the false variant while
        // _hex is null.
        _bThuTu = KH(() => MapIcons.ThuTuByte(_hex != null && _hex.Be), CauThuTu(false), (s, e) => SetBe(!_hex!.Be));
        _bSign = KH(MapIcons.CoDau, "signed / unsigned numbers — reads cells as signed. Display only, changes no bytes.", (s, e) => SetSigned(!_hex!.Signed));
        _bDec = KH(() => MapIcons.CoSo("255"), "decimal numbers", (s, e) => SetHex(false));
        _bHexB = KH(() => MapIcons.CoSo("FF"), "hex numbers", (s, e) => SetHex(true));
        _bBin = KH(() => MapIcons.CoSo("111"), "binary numbers — each cell as a bit string", (s, e) => SetBin());
        // Created here but added further on, inside the block of display-mode buttons.
        _bOrig = KH(MapIcons.Org, "Original values (Shift+O) — shows the reference (Original, or the reference version if one is chosen) instead of the open version, in the active window. Hover the button to preview, leave to return; click to keep.", (s, e) => BamCheDo(CheDoXem.Org));
        // After flipping ColorByValue, SyncHexBar brings the toolbar's button states in line with
        // the new setting.
        _bHeat = KH(MapIcons.CoMau, "Turn height colors on/off — colors each cell by value.", (s, e) => { _hex!.ColorByValue = !_hex.ColorByValue; SyncHexBar(); });
        // Hosts an OSoXoay at its own fixed size and forwards its Xoay event; sau tells
        // XoayOThanhView which box fired, false for _oCo1 and true for _oCo2.
        ToolStripControlHost OCo(OSoXoay o, bool sau)
        {
            o.Xoay += l => XoayOThanhView(sau, l);
            return new ToolStripControlHost(o) { AutoSize = false, Size = o.Size, Margin = new Padding(Ui.Dp(this, 2), Ui.Dp(this, 1), 0, Ui.Dp(this, 2)) };
        }
        _c8 = Nut("8", null, null);
        _c16 = Nut("16", null, null);
        _c32 = Nut("32", null, null);
        _oCo1 = new OSoXoay(70) { Font = StripFont() };
        _oCo2 = new OSoXoay(66) { Font = StripFont() };
        _oCoHost1 = OCo(_oCo1, false);
        _oCoHost2 = OCo(_oCo2, true);
        _thanh.Items.Add(_oCoHost1);
        _thanh.Items.Add(_oCoHost2);
        // The zoom, 1:1 and unzoom buttons exist only in the MiroviaTheme.Khung layout; elsewhere
        // these fields stay unset.
        if (MiroviaTheme.Khung)
        {
            _bZoom = KH(() => MapIcons.PhongTo(true), "Zoom (Ctrl+Mousewheel) — Text: larger text; 2d: stretch horizontally (hold Shift: vertically); 3d: Z +100 %.", (s, e) => ZoomCuaSo(1));
            _bTi11 = KH(MapIcons.Ti11, "Scale of 1:1 — 2d: horizontal display to X:100 % (hold Shift: vertical, Y:100 %).", (s, e) => Ti11CuaSo());
            _bUnzoom = KH(() => MapIcons.PhongTo(false), "Unzoom (Ctrl+Mousewheel) — Text: smaller text; 2d: shrink horizontally (hold Shift: vertically); 3d: Z −100 %.", (s, e) => ZoomCuaSo(-1));
            _thanh.Items.Add(_bZoom);
            _thanh.Items.Add(_bTi11);
            _thanh.Items.Add(_bUnzoom);
        }
        // Runs after the boxes (and, in the Khung layout, the zoom buttons) are in the strip, so
        // they are synced with the current view from the start.
        DongBoOThanhView();
        // The icon picks its 3d variant only when there is no working 2d view but there is a 3d
        // one; both this button and _bLuoi decide this at draw time.
        _bNoiMat = KH(() => MapIcons.NoiDiemToMat(Hai2dLamViec == null && Mat3dLamViec != null),
                      "Connect dots / Fill surfaces — 2d: connects the dots of a row; 3d: fills the mesh surfaces by view angle.",
                      (s, e) => DaoNoiMat());
        _bLuoi = KH(() => MapIcons.DuongPhu(Hai2dLamViec == null && Mat3dLamViec != null),
                    "Show rowmarkers / helping lines — 2d: grid across the whole view; 3d: dashed grid on the floor and both walls.",
                    (s, e) => DaoDuongPhu());
        // In a map table view this toggles the bar column; otherwise BenPhaiKe picks the next
        // right-side mode from the hexdump's current one.
        _bPhai = KH(VeBenPhai, "Right window — hexdump: cycles bars → ASCII → both → none; map window: shows / hides the bar column to the right of the table (Text only).",
            (s, e) => { if (BangMapLamViec) DaoCotBarMap(); else DatBenPhai(BenPhaiKe(_hex.RightSide)); });
        // Assignments inside the collection expression both store the field and add the button, so
        // field and item are the same instance.
        _thanh.Items.AddRange(
        [
            Vach(), _bNoiMat, _bLuoi, Vach(), _bPhai,
            Vach(), _b8, _b16, _b32, _bFl, Vach(),
            _bThuTu, _bSign, Vach(),
            _bDec, _bHexB, _bBin, Vach(),
            _bPct = KH(MapIcons.PhanTram, "(De-)Activates the display of the difference as percent (Shift+R) — map / hexdump cells as % of the reference (Original or reference version), one decimal. Hover the button to preview, leave to return; click to keep.", (s, e) => BamCheDo(CheDoXem.PhanTram)),
            _bDelta = KH(MapIcons.Delta, "(De-)Activates the display of the difference (Shift+D) — map / hexdump cells as the difference to the reference (Original or reference version). Hover the button to preview, leave to return; click to keep.", (s, e) => BamCheDo(CheDoXem.Chenh)),
            _bX1 = KH(MapIcons.NhanMot, "Shows the values of the version and ignores factor and offset (Shift+1) — raw cell values. Hover the button to preview, leave to return; click to keep.", (s, e) => BamCheDo(CheDoXem.X1)),
            _bOrig,
            _bOrgOrg = KH(MapIcons.OrgOrg, "Original original values (Ctrl+Shift+Alt+O) — the Original of the project itself, ignoring the reference version; only while a reference version is chosen. Hover the button to preview, leave to return; click to keep.", (s, e) => BamCheDo(CheDoXem.OrgOrg)),
            Vach(), _bHeat,
            Vach(),
            KH(MapIcons.ToiUuDai, "Optimize value range (Ctrl+B) — calculates the optimal value range for the bar display",
                (s, e) => DoToiUuVung()),
            KH(MapIcons.DoMap, "Detect Map (F; Shift+F = backwards) — searches a map which covers the current cursor position; if no map is found, the search continues along the hexdump.",
                (s, e) => Bao(DetectMap(ModifierKeys.HasFlag(Keys.Shift)))),
            KH(MapIcons.HoTroChonMap, "Support map selection — supports the selection of maps by improving the selected area",
                (s, e) => Bao(HoTroChonMap())),
            Vach(),
            KH(MapIcons.ChonRaMap, "Selection -> Map (K) — creates a new map from the selection in the hexdump.", (s, e) => CreateMapFromSelection()),
            Vach(),
            KH(MapIcons.DongBoConTro, "Sync cursors — keeps the map list cursor in sync with the hexdump cursor", (s, e) => MoHopDongBo()),
            _bDanhDauMap = KH(MapIcons.DanhDauMap, "Mark current map — marks the map at the hexdump cursor with a red border (on / off).",
                (s, e) => DatDanhDauMap(!_danhDauMap)),
            Vach(),
            KH(() => MapIcons.TamGiac(false), "Previous map (Ctrl+Shift+V)", (s, e) => DoStepMap(-1)),
            KH(() => MapIcons.TamGiac(true), "Next map (Ctrl+Shift+N)", (s, e) => DoStepMap(1)),
            Vach(),
            _nutTroLy = KH(MapIcons.TroLyAI, GOI_Y_NUT_TRO_LY, (s, e) => DaoTroLy()),
        ]);
        // Without the assistant, the button and the separator just before it are removed, so the
        // strip does not end on a bare separator; e.g. button at index 60, separator at 59:
        // RemoveAt(59), then Remove by reference, which still finds the button after the shift.
        if (!CoTroLy)
        {
            var chiSo = _thanh.Items.IndexOf(_nutTroLy);
            if (chiSo > 0 && _thanh.Items[chiSo - 1] is ToolStripSeparator)
                _thanh.Items.RemoveAt(chiSo - 1);
            _thanh.Items.Remove(_nutTroLy);
            // Null tells later code that the assistant button does not exist.
            _nutTroLy = null;
        }
        // Display mode buttons: hovering previews the mode, leaving returns to the previous one.
        foreach (var (nut, cheDo) in NamNut())
        {
            // Entering previews the mode and leaving ends the preview; only the click handler,
            // BamCheDo, keeps the mode.
            nut.MouseEnter += (s, e) => XemThuCheDo(cheDo, true);
            nut.MouseLeave += (s, e) => XemThuCheDo(cheDo, false);
        }
        // Starts hidden; DropDownList allows only entries from the list.
        _catMod = new ToolStripComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = Ui.Dp(this, 170),
            Visible = false, ToolTipText = "Chooses the module in a multi-module Caterpillar file",
        };
        _catMod.SelectedIndexChanged += (s, e) =>
        {
            // _catModFilling keeps index changes made while the list is being filled from
            // reopening the file, and only images of Kind "cat" react.
            if (_catModFilling || _img == null || _img.Kind != "cat") return;
            // Picking the module already open does nothing; e.g. CatModule 2 and index 2 returns,
            // while index 0 calls OpenPath(path, 0).
            if (_catMod.SelectedIndex == _img.CatModule) return;
            OpenPath(_img.Path, _catMod.SelectedIndex); // reopens the same file with the chosen module
        };
        _thanh.Items.Add(_catMod);
        _tbKhoa = new ToolStripLabel(" READ-ONLY ")
        { BackColor = WoKhoaBg, ForeColor = WoKhoaFg, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
          ToolTipText = "This file is read-only. Editing values and saving are only open for OLS projects " +
                        "(.ols) — this format has no test yet against an independent source (an exported reference file, " +
                        "an OEM stock file with a correct checksum, or a tuner's stock/mod pair) proving that the app " +
                        "writes every byte correctly. The original file on disk is not touched.",
          Padding = new Padding(4, 1, 4, 1) };
        // Clicking the label shows its tooltip text through Bao; ?? "" covers a null tooltip.
        _tbKhoa.Click += (s, e) => Bao(_tbKhoa.ToolTipText ?? "");
        _thanh.Items.Add(_tbKhoa);
        // The strip is also kept in _thanh for the rest of the form.
        return _thanh;
    }

    // ------- Title bar -------

    private T Nho<T>(string ten, T it) where T : ToolStripItem
    {
        // Registers the item under ten, replacing any earlier item with the same name, and returns
        // it so it can be created and registered in one expression.
        _mucNut[ten] = it;
        return it;
    }

    /// <summary>
    /// Exposes the row stored in _hangNut.
    /// </summary>
    internal HangNutMapSel HangNutMs => _hangNut;

    /// <summary>Title bar of the map selection window.</summary>
    internal TieuDeKhung TieuDeMs => _tieuDe;

    /// <summary>
    /// Each Nut call takes a name, a position and size (x, y, width, height), an icon and a
    /// tooltip: New and Save are stacked at x 0 (y 0 and 23), Open spans the full 46 height at x
    /// 30, and the import/export buttons form two rows of three at x 160, 183, 207. The Session
    /// entry computes its text on each call of LayChu: with PhienId 3 and name "A" it shows
    /// "Session: A (3)"; with PhienId 0 or less it shows the default label.
    /// </summary>
    private HangNutMapSel DungHangNut()
        => new HangNutMapSel()
        {
            Dock = DockStyle.Fill, BackColor = Ui.WoNenKhung, Font = StripFont(),
            Margin = new Padding(Ui.Dp(this, 5), Ui.Dp(this, 6), Ui.Dp(this, 11), Ui.Dp(this, 10)),
        }
            .Nut("New", 0, 0, 24, 23, MapIcons.TrangMoi, "New (Ctrl+N)\r\nOpens a new, empty project. (Shift: Immediately start import wizard)")
            .Nut("Save", 0, 23, 24, 23, MapIcons.Luu, "Save (Ctrl+S)\r\nSaves the current project.")
            .Nut("Open", 30, 0, 48, 46, MapIcons.Mo, "Open (Ctrl+O / ö)\r\nDisplays the list of previous projects.")
            .Them(new HangNutMapSel.Nut {
                Ten = "OpenRecent", O96 = new Rectangle(78, 0, 17, 46), MuiTenXuong = true,
                GoiY = "Open recent project\r\nOpens a menu with the most recent projects.",
                Lam = BamGanDay })
            .Nut("OpenVersion", 105, 0, 48, 46, MapIcons.MoVersion, "Open: Version (Ctrl+Shift+O / Ö)\r\nDisplays a list of the versions of the current project.")
            .Nut("ImportFile", 160, 0, 24, 23, MapIcons.NhapFile, "Import file (Ctrl+I)\r\nImports an external file as a version into the current project.")
            .Nut("ImportChanges", 183, 0, 24, 23, MapIcons.NhapThayDoi, "Import changes (Ctrl+Alt+I)\r\nTransfer the changes from another project to the current one. Either manually or automatically.")
            .Nut("SearchSimilar", 207, 0, 24, 23, MapIcons.TimDuAnGiong, "Search similar projects (Ctrl+Alt+O)\r\nSearches the local project list or the database of a reseller for projects with similar content.")
            .Nut("ExportFile", 160, 23, 24, 23, MapIcons.XuatFile, "Export file (Ctrl+E)\r\nExports the current version (or all versions) to an external file.")
            .Nut("SendMail", 183, 23, 24, 23, MapIcons.GuiMail, "Send project as mail (Ctrl+M)\r\nOpens an e-mail and attaches the current project. Requires a locally installed e-mail program.")
            .Nut("Solutions", 207, 23, 24, 23, MapIcons.GiaiPhap, "Solutions (F7)\r\nUploads the project to a reseller who will make all the desired changes for you in a matter of seconds.")
            .Them(new HangNutMapSel.Nut { Ten = "Session", O96 = new Rectangle(0, 49, 0, 25),
                LayChu = () => "Session: " + (CauHinh.HienTai.PhienId > 0
                    ? CauHinh.HienTai.TenPhien + " (" + CauHinh.HienTai.PhienId + ")" : UiNgonNgu.Chu(UiNgonNgu.Ku.Default)),
                GoiY = "Sessions\r\nSwitches to another session. All projects/windows are closed and those of the other session are opened.",
                Lam = BamPhien });

    /// <summary>
    /// Creates the menu only on the first call; later calls dispose the old items and rebuild them
    /// from the current recent list, so the menu always mirrors CauHinh.HienTai.GanDay.
    /// </summary>
    internal ContextMenuStrip DungMenuGanDay()
    {
        _menuGanDay ??= new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
        // The items are copied with ToList first, because removing from a collection while
        // enumerating it throws.
        foreach (var o in _menuGanDay.Items.Cast<ToolStripItem>().ToList()) { _menuGanDay.Items.Remove(o); o.Dispose(); }
        var ds = CauHinh.HienTai.GanDay;
        // At most 16 entries; a null list gives zero items and an empty menu.
        int n = Math.Min(16, ds?.Count ?? 0);
        for (int i = 0; i < n; i++)
        {
            var muc = ds![i];
            // Entries 1 to 9 get an & so their digit acts as an access key; from 10 on there is
            // none. A literal & in the text is doubled so it shows as text: "A & B" in first place
            // becomes "&1 A && B".
            var o = new ToolStripMenuItem((i < 9 ? "&" : "") + (i + 1) + " " + muc.Chu.Replace("&", "&&")) { ToolTipText = muc.DuongDan };
            // muc is declared inside the loop, so each item's closure opens its own entry.
            o.Click += (s, e) => MoGanDay(muc);
            _menuGanDay.Items.Add(o);
        }
        return _menuGanDay;
    }
}
