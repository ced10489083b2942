/*
 * Builds the form's main menu bar in a single method. Each top-level menu is one nested expression
 * of helper calls, and each entry gives a caption, the handler it runs, and optionally bound Keys,
 * a KMuc text and a KGoiY text. Several menus get DropDownOpening handlers, so their items are
 * updated each time the menu opens rather than fixed at build time. Once every menu exists, the
 * assistant item is dropped if CoTroLy is false. The ten top-level menus are then added in display
 * order, and the strip goes to UiLanguage, HelpContext and MainMenuStrip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map {
    internal sealed partial class MapEditorForm : Form {
        /// <summary>
        /// Builds the complete strip and returns it as a Control for the caller to place. The same
        /// instance is also kept in _menu and set as MainMenuStrip. Handlers are only referenced
        /// here, not run: method groups and lambdas execute when an item is clicked or its key is
        /// pressed. What does run now is each helper call (Lenh, LenhGhi, MenuCon, Nho,
        /// MapIcons.GanHinh and others), plus StripFont, CheDoBenPhai, BoChonMap and
        /// BuildCompareMenu. Their results are fixed into the tree at this point.
        /// </summary>
        Control BuildMenu() {
            // The strip is stored in _menu before any item is made, so the later steps of this
            // method can use the field directly. MinimumSize has width 0, so only the height has a
            // floor, Ui.Dp(this, 26). MenuStrip leaves ShowItemToolTips off by default, so it is
            // switched on here; without it, item ToolTipText would not appear on hover.
            _menu = new MenuStrip {
                Dock = DockStyle.Top, Renderer = Ui.KieuThanh, BackColor = Ui.WoNenMenu, ForeColor = Color.Black,
                Font = StripFont(), Padding = new Padding(0, 1, 0, 1), MinimumSize = new Size(0, Ui.Dp(this, 26)), GripStyle = ToolStripGripStyle.Visible, GripMargin = new Padding(5, 2, 0, 2),
                ShowItemToolTips = true,
            };
            // Created before the Project menu expression so it can be passed as that menu's final
            // entry, after the last separator. Its handler is the form's own Close method.
            // Choosing it therefore goes through the normal form-closing path, including any
            // FormClosing handlers, rather than ending the process directly.
            var vThoat = Lenh("E&xit", Close);

            // Project
            var mProject = MenuCon("&Project", Nho("New", MapIcons.GanHinh(Lenh("&New…", DoNewProject, Keys.Control | Keys.N), MapIcons.TrangMoi)),
                       Nho("Open", MapIcons.GanHinh(Lenh("&Open…", DoOpen, Keys.Control | Keys.O,
                           KGoiY: "Open project: the \"Open project for Default\" dialog — the projects of the project store. A file from outside (e-mail, USB) is imported with Project ▸ New or by dropping it on the window: it goes into the store first. Opening is read-only — the file on disk is not written."),
                           MapIcons.Mo)),
                       Nho("OpenVersion", MapIcons.GanHinh(Lenh("Open: Version…", MoChonVersion, Keys.Control | Keys.Shift | Keys.O, KGoiY: GOI_Y_MO_VERSION),
                           MapIcons.MoVersion)),
                       Lenh("&Close", DongDuAn, KGoiY: "Closes the open project."),
                       MenuCon("Advanced",
                               Lenh("Save all projects", () => BeltaNix.App.GiayPhepApp.ChayLenh("Save", DoSaveAll, Bao), Keys.Control | Keys.Shift | Keys.S, KGoiY: "Saves every open project with unsaved changes, one after another (each like Ctrl+S — to a new file)."),
                               Lenh("Close all with saving", DongMoiDuAn, KGoiY: "Closes every open project; asks \"Save changes?\" for each project with unsaved changes (Cancel stops)."),
                               Lenh("Close all without saving", DongMoiDuAnKhongHoi, KGoiY: "Closes every open project without asking — unsaved changes are discarded."),
                               Lenh("Close all (except this) with saving", DongMoiDuAnTru, KGoiY: "Closes every other open project; asks \"Save changes?\" for each one with unsaved changes (Cancel stops)."),
                               Lenh("Close all (except this) without saving", DongMoiDuAnTruKhongHoi, KGoiY: "Closes every other open project without asking — their unsaved changes are discarded."),
                               Lenh("Close + delete project", DongVaXoaDuAn, KGoiY: "Closes the project and moves its file into the trash of the project store (asks first)."),
                               ChuaCo("Delete all maps and folders")),
                       new ToolStripSeparator(),
                       Nho("Save", MapIcons.GanHinh(LenhGhi("&Save", () => LuuVaoFile(false), ViecGhi.Luu, Keys.Control | Keys.S),
                           MapIcons.Luu)),
                       Lenh("File identification…", ShowFileIdentification, KGoiY: "Shows software and ECU information found in the opened file."),
                       MapIcons.GanHinh(Lenh("Properties: P&roject…", MoThuocTinhDuAn, Keys.Control | Keys.Alt | Keys.Enter,
                           KMuc: "Shift+P",
                           KGoiY: "The \"Project properties\" dialog — Client, Vehicle, ECU, Engine, Project, Reseller, Communication (read-only). Ctrl+Alt+Enter also opens it."),
                           MapIcons.ThuocTinhDuAn),
                       MapIcons.GanHinh(Lenh("Properties: &Version…", MoThuocTinhVersion, Keys.Shift | Keys.Alt | Keys.Enter,
                           KMuc: "Shift+Alt+Enter",
                           KGoiY: "The \"Version properties\" dialog of the open version — name, folder, Output, Torque, CVN, State, Price, description."),
                           MapIcons.ThuocTinhVersion),
                       new ToolStripSeparator(),
                       Nho("SearchSimilar", MapIcons.GanHinh(Lenh("Find similar projects…", TimDuAnGiong, Keys.Control | Keys.Alt | Keys.O,
                           KGoiY: GOI_Y_TIM_GIONG),
                           MapIcons.TimDuAnGiong)),
                       MapIcons.GanHinh(Lenh("Find duplicate objects…", MoTimTrung, KGoiY: "Searches the current project for maps defined more than once and asks whether to delete each duplicate."),
                           MapIcons.TimTrung),
                       MapIcons.GanHinh(Lenh("Update all projects…", MoCapNhatDuAn, KGoiY: "Reads every project of the project store again: recognises its checksum plug-in (Checksum column of Project ▸ Open) and renews the data of Find similar projects. Open projects are skipped; project files are only read."),
                           MapIcons.CapNhatDuAn),
                       new ToolStripSeparator(),
                       MenuCon("Export && Import",
                           Nho("ExportFile", LenhGhi("&Export file…", XuatFile, ViecGhi.XuatAnh, Keys.Control | Keys.E)),
                           Nho("ImportFile", Lenh("&Import file…", DoImportWizard, Keys.Control | Keys.I,
                               KGoiY: "Choose a file, then the format. Formats without a reader stay in the list with a note on what they need. Opening is read-only.")),
                           Nho("SendMail", LenhGhi("Send project as mail…", GuiDuAnQuaMail, ViecGhi.XuatAnh, Keys.Control | Keys.M)),
                           Lenh("Import directory…", MoNhapThuMuc,
                               KGoiY: "Imports every file of a folder into the project store as new projects: filters, subfolders, original + versions. The source files are only read."),
                           MucChuaCo("AutoUpdate/AutoImport…", "Not available yet: the AutoExport / AutoImport / AutoUpdate flags per project."),
                           new ToolStripSeparator(),
                           Lenh("Export CSV/JSON map list…", XuatDanhSachMap, Keys.Control | Keys.Alt | Keys.J,
                               KGoiY: "Export map definitions and values as CSV or JSON using the Export maps options."),
                           Lenh("Update map list from CSV/JSON…", MoCapNhatDanhSachMap,
                               KGoiY: "Updates map properties or adds map definitions from a CSV or JSON table in a MIROVIA project."),
                           new ToolStripSeparator(),
                           MucChuaCo("Export map pack…", CHUA_CO_KP),
                           Lenh("Import map pack…", PackImport, Keys.Shift | Keys.Alt | Keys.I,
                               KGoiY: "The Import map pack dialog: loads a map pack (.kp) onto the open project — map definitions (Map structure), and values if the pack carries them (Map values)."),
                           Lenh("Import maps from .OLS project…", NhapMapTuOls, Keys.Control | Keys.Shift | Keys.I,
                               KGoiY: "Imports all map definitions (not the hexdump) of another OLS project into this project. No byte of the image changes; the source project is only read."),
                           Nho("ImportChanges", LenhGhi("Import changes…", NhapThayDoiChuan, ViecGhi.SuaTho, Keys.Control | Keys.Alt | Keys.I)),
                           MucChuaCo("Translate map text…", "Not available yet: translating map names / descriptions."),
                           MucChuaCo("Import IDA Pro map-file…", "Not available yet: importing IDA Pro .map files."),
                           new ToolStripSeparator(),
                           Lenh("Export project properties…", XuatThuocTinhDuAn,
                               KGoiY: "Writes the project properties to an .ini file — the same lines as the .ini of Export."),
                           MucChuaCo("Import project properties…", "Not available yet: loading the project properties from an .ini file."),
                           new ToolStripSeparator(),
                           Lenh("Import XDF / E2M…", NhapXdfE2m, KGoiY: "Preview and import map definitions onto the matching calibration."),
                           Lenh("Import Damos && ASAP2…", NhapA2l, Keys.Control | Keys.D,
                               KGoiY: "Loads map definitions from an A2L file for the open image. Only adds definitions — changes no bytes.")),
                       new ToolStripSeparator(),
                       Lenh("&Print…", () => InCuaSo(false), Keys.Control | Keys.P,
                           KGoiY: "Prints the active window: a Hexdump in Text mode as text (All / Pages / Selection / Screen / Address), other windows as shown. Headlines, logo and print options in the Print options dialog."),
                       MapIcons.GanHinh(Lenh("Print preview…", Inphutruoc,
                               KGoiY: "Shows the pages that Print would produce, with the same Print options."), MapIcons.XemTruocIn),
                       Lenh("Configure printer …", ChonMayIn, KGoiY: "Chooses the printer used by Print and Print preview."),
                       new ToolStripSeparator(), vThoat);
            // Runs every time the Project menu is about to open. The export entries, the Save item
            // and the save status are recomputed from the state at that moment, not the state when
            // the menu was built. vExportFile is hidden whenever vViec is null, and in that case
            // the null-conditional call also skips RefreshOpenItems. The calls run in the written
            // order before the drop-down shows, with Sa(this, null) last.
            mProject.DropDownOpening += (_, __) => { RefreshExportMenu(); RefreshSaveItem(); RefreshSaveStatus(); vExportFile.Visible = vViec != null; vViec?.RefreshOpenItems(this); Sa(this, null); };

            // Edit
            var ePaste = LenhDan("&Paste");
            // The Edit menu mixes Lenh items with LenhGhi items. Each LenhGhi call also carries a
            // ViecGhi value (SuaTho or SuaMap here), and several pass ViecTheoCuaSo as KViec.
            // Where only KMuc is given, as with Copy ("Ctrl+C") or Cut ("Ctrl+X"), no Keys
            // argument is passed; the text travels separately from any bound key. GanHinh receives
            // its icon either directly or as a lambda such as () => MapIcons.HoanTac. ePaste, made
            // just above with LenhDan, is inserted after Cut with its icon.
            var mEdit = MenuCon("&Edit", Nho("Undo", MapIcons.GanHinh(LenhGhi("&Undo", DoUndo, ViecGhi.SuaTho, Keys.Control | Keys.Z, KMuc: "Alt+Backspace"),
                           () => MapIcons.HoanTac)),
                        LenhGhi("Undo more…", MoHoanTacNhieu, ViecGhi.SuaTho),
                        Nho("Redo", MapIcons.GanHinh(LenhGhi("&Redo", DoRedo, ViecGhi.SuaTho, Keys.Control | Keys.Y), () => MapIcons.LamLai)),
                        new ToolStripSeparator(),
                        MapIcons.GanHinh(Lenh("&Copy", ChepTheoCuaSo, KMuc: "Ctrl+C",
                            KGoiY: "Copies the selected cells: map window — one line, space-separated, decimals truncated (pasting back into MIROVIA Tune keeps the full decimals); hexdump — exactly as displayed."),
                            MapIcons.Chep),
                        MenuCon("Copy advanced",
                            Lenh("Copy address", ChepDiaChiTheoCuaSo, KMuc: "Ctrl+Shift+C", KGoiY: "Cursor address, upper-case hex."),
                            Lenh("Copy map", () => ChepMapHienTai(), KGoiY: "Copy the current map (definition, values and axis points) — paste it in a hexdump with Paste map."),
                            Lenh("Copy map properties…", DoChepThuocTinhMap, Keys.Control | Keys.Alt | Keys.C,
                                KGoiY: "Copy selected properties of the current map; Paste (Ctrl+V) in another map window applies them."),
                            Lenh("Copy both axes", () => ChepTruc(true, true, false)),
                            Lenh("Copy both axes (Text only)", () => ChepTruc(true, true, true)),
                            Lenh("Copy X axis", () => ChepTruc(true, false, false)),
                            Lenh("Copy X axis (Text only)", () => ChepTruc(true, false, true)),
                            Lenh("Copy Y axis", () => ChepTruc(false, true, false)),
                            Lenh("Copy Y axis (Text only)", () => ChepTruc(false, true, true)),
                            Lenh("Copy as C array", ChepMangC, KGoiY: "Selected cells as a C array: numbers (decimals truncated) in hex by cell size — 0x004C,0x004C,…"),
                            Lenh("Copy as C string", ChepChuoiC, KGoiY: "Selected cells as a C string: \"\\x01\\x00…\" — numbers (decimals truncated) in hex by cell size, 8-bit and 16-bit maps."),
                            Lenh("Copy as text", ChepKyTu, KGoiY: "Selected cells as characters by the low byte: 76 → \"L\"; 0 is skipped, values below 0x20 become a space, bit 7 is dropped."),
                            Lenh("Copy memory ranges…", MoChepVungNho, KGoiY: "Copies a memory range of the project to another address, or into the clipboard.")),
                        MapIcons.GanHinh(LenhGhi("Cu&t", CatTheoCuaSo, ViecGhi.SuaMap, KMuc: "Ctrl+X", KViec: ViecTheoCuaSo),
                            MapIcons.Cat),
                        MapIcons.GanHinh(ePaste, MapIcons.Dan),
                        new ToolStripSeparator(),
                        MenuCon("Insert / Delete window",
                            Lenh("Activate Hexdump window", () => KichHoatCuaSoHex(), Keys.Control | Keys.Alt | Keys.H, KGoiY: "Makes the hexdump window the active window."),
                            Xam("Insert new &Hexdump", null, "Not available yet: MIROVIA Tune has one hexdump window per project."),
                            Lenh("Insert new &Map", ChenMapMoi, Keys.Control | Keys.Alt | Keys.K,
                                KGoiY: "Inserts a new map window: the Properties dialog of a new default map (16 x 16, 8 Bit, address 0) — OK adds it to My maps."),
                            Lenh("Close all map windows", DongMoiCuaSoMap, KMuc: "Ctrl+Shift+F4", KGoiY: "Closes all currently open windows showing maps (for all projects)."),
                            Lenh("Close all minimized map windows", DongKhungDaThu, KGoiY: "Closes every minimized map window in the tab row at the bottom; open windows are kept."),
                            Lenh("&Delete Window", XoaCuaSo, KGoiY: "Closes the active map window and deletes its map, without asking (Undo brings it back). The hexdump window stays open."),
                            Lenh("Open map", () => MoMapTaiConTro(), KMuc: "Shift+K", KGoiY: "Opens the map at the hexdump cursor."),
                            Lenh("Delete m&ap", () => XoaMapTaiConTro(), KMuc: "Ctrl+Del", KGoiY: "Closes and deletes the map at the current cursor position."),
                            Lenh("Delete selected maps", XoaMapTrongVungChon, KMuc: "Ctrl+Del", KGoiY: "Deletes every map that has at least one byte inside the hexdump selection.")),
                        new ToolStripSeparator(),
                        MapIcons.GanHinh(LenhGhi("As te&xt…", null, ViecGhi.SuaTho,
                           KMuc: "Ctrl+Shift+T"), MapIcons.ChuAb),
                        MapIcons.GanHinh(Lenh("&Inplace Edit", DoSuaTaiCho, KMuc: "Enter"), MapIcons.OSuaTaiCho),
                        MapIcons.GanHinh(Xam("Si&gn hexdump…", null, "Not available yet."), MapIcons.KyHexdump),
                        ChuaCo("QuickFix…", "Shift+Q"),
                        new ToolStripSeparator(),
                        MapIcons.GanHinh(LenhGhi("Value &+ 1", CongMotGia, ViecGhi.SuaMap, KMuc: "+", KViec: ViecTheoCuaSo), MapIcons.CongMot),
                        MapIcons.GanHinh(LenhGhi("Value -& 1", TruMotGia, ViecGhi.SuaMap, KMuc: "-", KViec: ViecTheoCuaSo), MapIcons.TruMot),
                        MapIcons.GanHinh(LenhGhi("Change a&bsolute…", DoChangeAbsolute, ViecGhi.SuaMap, KMuc: "=", KViec: ViecTheoCuaSo), MapIcons.DoiTuyetDoi),
                        MapIcons.GanHinh(LenhGhi("Change re&lative…", DoiTuongDoi, ViecGhi.SuaMap, KMuc: "%", KViec: ViecTheoCuaSo), MapIcons.DoiTuongDoi),
                        MapIcons.GanHinh(LenhGhi("Change by &edit…", DoChangeByEdit, ViecGhi.SuaMap, KMuc: "/"), MapIcons.DoiTheoSua),
                        LenhGhi("&Original value", DoOriginalValue, ViecGhi.SuaMap, Keys.F11, KViec: ViecTheoCuaSo),
                        new ToolStripSeparator(),
                        LenhGhi("Round/li&mit values…", DoRoundLimit, ViecGhi.SuaMap, Keys.Control | Keys.Alt | Keys.R),
                        LenhGhi("&Smooth values…", DoSmooth, ViecGhi.SuaMap),
                        LenhGhi("Interpol&ate values…", DoInterpolate, ViecGhi.SuaMap, KMuc: "I"),
                        LenhGhi("Remo&ve row / column…", DoBoHangCot, ViecGhi.SuaMap, Keys.Alt | Keys.Control | Keys.Shift | Keys.Delete, KMuc: "Ctrl+Shift+Alt+Delete"),
                        new ToolStripSeparator(),
                        LenhGhi("Again", DoAgain, ViecGhi.SuaMap, Keys.F9, KViec: ViecTheoCuaSo),
                        new ToolStripSeparator(),
                        MapIcons.GanHinh(Lenh("C&hecksums…", DoChecksum, Keys.F2, "C",
                           KGoiY: "Checks the edited image and offers correction for supported checksum plug-ins when applicable. Key C (table / hexdump) or F2."), MapIcons.TongKiem),
                        Xam("Apply all checksums and patches", "Ctrl+Alt+F2",
                            "Applying all checksums and patches in one command is not available. Use Checksums or Export file for supported images."),
                        MapIcons.GanHinh(Lenh("Search checksum o&nline…", MoTimChecksum,
                           KGoiY: "Searches for matching checksum plug-ins for the original data of the open project — on this computer with the plug-ins built into MIROVIA Tune; nothing is sent."), MapIcons.TimChecksumOnline),
                        ChuaCo("Checksum ranges…", "Shift+C"),
                        new ToolStripSeparator(),
                        MapIcons.GanHinh(Lenh("Properties: &Window…", MoThuocTinhHex, Keys.Alt | Keys.Enter,
                           KGoiY: "Properties of the active window — hexdump: columns, Start address, cell size, number format, right side."), MapIcons.ThuocTinh));
            // Attached after the whole Edit tree exists. ChueChinhSuaMenu runs on every opening of
            // the Edit menu, before its items are shown. Anything it changes on them therefore
            // reflects the moment of opening, while the items themselves are built only once.
            mEdit.DropDownOpening += ChueChinhSuaMenu;

            // View
            var vTi11 = Lenh("Scale of &1:1", Ti11CuaSo, KGoiY: "Resets the 2d display horizontally to 100 % (hold Shift: vertically).");
            // Built ahead of the View menu and inserted in its zoom group right after Unzoom,
            // followed by vLuoi. Like the zoom icons beside it, its icon is passed as a lambda
            // rather than a value.
            var vNoi = MapIcons.GanHinh(Lenh("Connect dot&s", DaoNoiMat, KMuc: ".", KGoiY: "Connects the dots of a row with straight lines."), () => MapIcons.NoiMat);
            // Placed right after vNoi in the View menu. Both call handlers that take no argument
            // (DaoNoiMat, DaoDuongPhu), so the item passes no state of its own to them.
            var vLuoi = MapIcons.GanHinh(Lenh("Sho&w helping lines", DaoDuongPhu, KGoiY: "Draws the grid across the whole 2d view (off: ticks only in the label strip)."), () => MapIcons.Luoi);
            // DaoCheDoXem gets the string key "Marker" here and "StatusLine" for the status bar
            // item below. These keys are plain strings, so they must match exactly what
            // DaoCheDoXem expects; the compiler will not catch a misspelling. This item becomes
            // the last entry of the View menu.
            var vDanhDau = MapIcons.GanHinh(Lenh("Mark current map", () => DaoCheDoXem("Marker"), KGoiY: "Marks the map at the hexdump cursor with a red border (on / off) — for every open project."), MapIcons.DanhDauMap);
            // Placed near the top of the View menu, just after the Symbol bars submenu. It shares
            // DaoCheDoXem with vDanhDau but uses the key "StatusLine".
            var vTrangThai = Lenh("Status bar", () => DaoCheDoXem("StatusLine"), KGoiY: "Shows / hides the status bar at the bottom of the window.");
            // The five number-mode items vPct, vDelta, vX1, vOrg and vOrgOrg all call DatCheDoSo
            // with a string key ("Percent", "Delta", "Org1", "Org0", "OrgOrg1"). They are grouped
            // in the Percent && Co. submenu. Their keys appear only as KMuc text (Shift+R, Shift+D
            // and so on), with no Keys argument.
            var vPct = Lenh("&Percent", () => DatCheDoSo("Percent"), KMuc: "Shift+R", KGoiY: "Cells as % of the reference (Original or reference version) — active window.");
            // Same pattern as vPct, with the key "Delta". A single DatCheDoSo method serves every
            // number mode, and only this string selects which one.
            var vDelta = Lenh("&Delta", () => DatCheDoSo("Delta"), KMuc: "Shift+D", KGoiY: "Cells as the difference to the reference (Original or reference version) — active window.");
            // Its key is "Org1", while vOrg uses "Org0" and vOrgOrg "OrgOrg1". Only the string
            // separates these modes, so an edit must keep each one matching what DatCheDoSo
            // compares against.
            var vX1 = Lenh("&Ignore factor / offset", () => DatCheDoSo("Org1"), KMuc: "Shift+1", KGoiY: "×1 — raw cell values, ignoring factor / offset.");
            // Carries Shift+O only as KMuc text. The Project menu binds Control|O to Open and
            // Control|Shift|O to Open: Version, so the modifiers keep these O combinations apart.
            var vOrg = Lenh("Original values", () => DatCheDoSo("Org0"), KMuc: "Shift+O", KGoiY: "Shows the reference (Original, or the reference version if one is chosen) instead of the open version.");
            // The KMuc text Ctrl+Shift+Alt+O comes without a matching Keys value. Find similar
            // projects in the Project menu binds Control|Alt|O, and adding Shift makes this a
            // separate combination.
            var vOrgOrg = Lenh("Original Original values", () => DatCheDoSo("OrgOrg1"), KMuc: "Ctrl+Shift+Alt+O", KGoiY: "Shows the Original of the project, ignoring the reference version — only while a reference version is chosen.");
            // One item per BenPhai value (Khong, Bar, Ascii, CaHai), each made by CheDoBenPhai
            // from a caption, the value and a hint. The array is passed whole to MenuCon as the
            // Right side submenu's items, so its order here is the order shown. A new BenPhai
            // value needs its own entry here to be reachable from the menu.
            var vPhai = new[]
            {
                CheDoBenPhai("Right side: &nothing", BenPhai.Khong, "Turns the right side off — the hexdump gets narrower."),
                CheDoBenPhai("Right side: &bars", BenPhai.Bar, "One bar per cell, height by value — the shape of the map at a glance."),
                CheDoBenPhai("Right side: &ASCII", BenPhai.Ascii, "Shows characters — for reading strings such as software numbers."),
                CheDoBenPhai("Right side: b&oth", BenPhai.CaHai, "Bars first, then characters."),
            };
            // Declared before the View menu so that the item made for LENH_HO_TRO_CHON can be
            // stored by an assignment inside that menu's argument list. The assignment expression
            // yields the item itself, which GanHinh then receives. The variable stays null until
            // that argument is evaluated.
            ToolStripMenuItem vHoTroChon = null;

            // Arguments are evaluated left to right, so the locals built above already exist here
            // and appear where listed. vTrangThai comes second, the vPct group and vPhai sit in
            // submenus, vTi11, vNoi and vLuoi surround the zoom items, and vDanhDau is last. Many
            // hexdump keys (M, W, Z, E, V, N, L, F) are given only as KMuc text. The four
            // Differences items each call their own handler for first, previous, next and last.
            var mView = MenuCon("&View",
                MenuCon("Symbol bars", Xam("View", null, THANH_GOP), Xam("File", null, THANH_GOP), Xam("Navigation", null, THANH_GOP), Xam("Edit", null, THANH_GOP), Xam("Maps", null, THANH_GOP), Xam("Selection", null, THANH_GOP), Xam("Hardware", null, THANH_GOP)),
                vTrangThai,
                new ToolStripSeparator(),
                Lenh("Move origin left", () => DichGocHex(-1), KMuc: "Ctrl+Left", KGoiY: "Moves the row start of the hexdump one cell to the left."),
                Lenh("Move origin right", () => DichGocHex(1), KMuc: "Ctrl+Right", KGoiY: "Moves the row start of the hexdump one cell to the right."),
                Lenh("Cursor position as origin", DatGocTheoOKong, Keys.Control | Keys.J, KGoiY: "Starts the hexdump row exactly at the cursor cell. Press twice quickly on a cell holding n to skip n cells and select the next n."),
                new ToolStripSeparator(),
                Lenh("More columns", ColHexEx, KMuc: "M", KGoiY: "Adds one column to the hexdump."),
                Lenh("Less columns", ColHexVe, KMuc: "W", KGoiY: "Removes one column from the hexdump."),
                Lenh("Default view", DefaultViewHex, KMuc: "Z",
                    KGoiY: "Resets the hexdump view (columns, cell size, number format, right side, value range) to Configuration ▸ View ▸ Hexdump; the origin is kept."),
                new ToolStripSeparator(),
                MenuCon("Percent && Co.", vPct, vDelta, vX1, vOrg, vOrgOrg),
                MenuCon("&Right side", vPhai),
                MenuCon("Differences", Lenh("- first", ToiSaiKhacDT_Dau, KMuc: "E", KGoiY: "Goes to the first difference to the reference in the active window."),
                    Lenh("- previous", ToiSaiKhacDT_TruocConTro, KMuc: "V", KGoiY: "Goes to the previous difference to the reference."),
                    Lenh("- next", ToiSaiKhacDT_SauConTro, KMuc: "N", KGoiY: "Goes to the next difference to the reference."),
                    Lenh("- last", ToiSaiKhacDT_Cuoi, KMuc: "L", KGoiY: "Goes to the last difference to the reference.")),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("&Zoom", PhongToCuaSo, KMuc: "Ctrl+Mousewheel",
                    KGoiY: "Zoom in: in Text mode larger text, in 2d mode horizontal stretch (hold Shift while clicking: vertical)."), () => MapIcons.PhongTo),
                vTi11, MapIcons.GanHinh(Lenh("&Unzoom", ThuNhoCuaSo, KMuc: "Ctrl+Mousewheel",
                    KGoiY: "Zoom out."), () => MapIcons.ThuNho), vNoi, vLuoi,
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("Choose reference version…", MoChonMoc, KGoiY: "Chooses a version as reference instead of the Original — changed-cell colors, Differences, Δ / %, Org all compare against it."), MapIcons.Moc),
                MapIcons.GanHinh(Lenh("Connect windows…", DoCompareLive, Keys.Control | Keys.D2, KGoiY: "Activates the connection between the current window and another window. (Shift to skip the dialog: connects with the window used last time — also Ctrl+Shift+2.) Both hexdumps scroll together, differences are highlighted (Ctrl+↑ / Ctrl+↓ jump between them)."), MapIcons.KetNoiCuaSo),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("Optimize value range", DoToiUuVung, Keys.Control | Keys.B, KGoiY: "Calculates the optimal value range (bar display scale) of the current map, or of the hexdump from the selection (without a selection: the visible rows). Use it twice quickly in a row to show the entire possible value range."), MapIcons.ToiUuDai),
                MapIcons.GanHinh(Lenh("Detect map", DoTimMap, KMuc: "F", KGoiY: "Searches a map which covers the current cursor position. If no map is found, the search is continued along the hexdump. (Shift+F = backwards; uses the Potential maps of the map list)"), MapIcons.DoMap),
                MapIcons.GanHinh(vHoTroChon = Lenh(LENH_HO_TRO_CHON, HoTroChonBlock,
                    KGoiY: "Corrects the selection for a map: recognizes the number of columns and the start of the rows (from a map that the selection touches, otherwise from the data), sets the hexdump to them and extends the selection to whole rows."), MapIcons.HoTroChonMap),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("Sync cursors…", MoHopDongBo, KGoiY: "Keeps the map list cursor in sync with the hexdump cursor (Off · For open windows · For all maps)."), MapIcons.DongBoConTro),
                MenuConXam("Details"), vDanhDau);
            // HienThiMenu is attached both here and to the Window menu below, so it runs when
            // either menu opens. If it needs to treat the two differently, it can only tell them
            // apart through its sender.
            mView.DropDownOpening += HienThiMenu;

            // Selection
            var mKieuChon = MenuCon("Selection mode", new ToolStripMenuItem("…") { Enabled = false });
            // The submenu starts with one disabled "…" item so that it is treated as a submenu and
            // its drop-down can open. Without a child, DropDownOpening would not fire.
            // DungNhapKieuChon then receives the submenu itself on each opening, so its content is
            // decided when it opens, not at build time.
            mKieuChon.DropDownOpening += (_, __) => DungNhapKieuChon(mKieuChon);
            // The Original entry here reuses DoOriginalValue from the Edit menu, but only the Edit
            // item binds Keys.F11; this one passes "F11" as KMuc text. Deselect gets its children
            // from BoChonMap(), evaluated once now. mKieuChon sits before the Selection beginning
            // and Selection end items, which bind Control|Shift|B and Control|Shift|K.
            var mChon = MenuCon("Sele&ction",
                MapIcons.GanHinh(Lenh("Select &cell", ChonOCon, KMuc: "Insert", KGoiY: "Selects the cursor cell."), MapIcons.ChonO),
                MapIcons.GanHinh(Lenh("Select &row", ChonHangCon, KGoiY: "Selects the whole cursor row. Hold Ctrl to add it to the selection."), MapIcons.ChonHang),
                MapIcons.GanHinh(Lenh("Select col&umn", ChonCotCon, KGoiY: "Selects the cursor column in the visible rows. Hold Ctrl to add it to the selection."), MapIcons.ChonCot),
                Lenh("Select all", ChonTatCa, KMuc: "Ctrl+A", KGoiY: "Selects all cells of the active window. Map window: only the visible cells while Configuration ▸ Edit ▸ Screen is ticked."),
                MapIcons.GanHinh(Lenh("Select screen", ChonManHinh, KGoiY: "Selects all visible cells."), MapIcons.ChonManHinh),
                MapIcons.GanHinh(Lenh("&Invert screen selection", DaoManHinh, KGoiY: "Inverts the selection of the visible cells; cells off screen are kept."), MapIcons.DaoChonManHinh),
                Lenh("Select changes", DoSelectChanges, Keys.Shift | Keys.Alt | Keys.D, KMuc: "Shift+Alt+D", KGoiY: "Selects all cells with changes. Use repeatedly to select only \"increased\" or \"decreased\" cells. Add Ctrl to add to current selection (Ctrl+Alt+Shift+D)."),
                Lenh("Create selection…", DoCreateSelection, Keys.Control | Keys.Alt | Keys.L, KGoiY: "Creates a selection from a start and an end address and a selection mode, as if dragged manually. Ctrl+Alt+Shift+L (or Shift when clicking) applies the last applied values without the panel."),
                Lenh("Selection from clipboard", SelectionTuClipboard, Keys.Control | Keys.Shift | Keys.Insert, KMuc: "Ctrl+Shift+Ins", KGoiY: "Creates a selection from the clipboard. Just like Paste, but without modifying values."),
                ChuaCo("Selection from live search", "Ctrl+L"),
                new ToolStripSeparator(),
                MenuCon("&Deselect", BoChonMap()),
                Lenh("Select &nothing", ChonKhong, KMuc: "Delete", KGoiY: "Clears the selection."),
                Lenh("R&estore last selection", ChonBoLanTruoc, KGoiY: "Restores the last selection."),
                new ToolStripSeparator(),
                LenhGhi("&Original", DoOriginalValue, ViecGhi.SuaMap, KMuc: "F11", KViec: ViecTheoCuaSo),
                MapIcons.GanHinh(Lenh("Selection -> &Map", CreateMapFromSelection, KMuc: "K", KGoiY: "Creates a new map from the selection in the hexdump. Only adds a map definition — changes no bytes."), MapIcons.ChonRaMap),
                ChuaCo("Selection (Pointer table) -> Maps…"),
                new ToolStripSeparator(),
                MapIcons.GanHinh(ChuaCo("&Load…", "Ctrl+R"), MapIcons.TaiVungChon),
                MapIcons.GanHinh(Lenh("&Save…", LuuVungChon, Keys.Control | Keys.W, KGoiY: "Saves the cells selected in the hexdump into an OLS block file (*.blk)."), MapIcons.LuuVungChon),
                new ToolStripSeparator(),
                mKieuChon,
                MapIcons.GanHinh(Lenh("Selection &beginning", ChonDauTaiConTro, Keys.Control | Keys.Shift | Keys.B, KGoiY: "Sets the selection start at the cursor; if the end is set, selects at once."), () => MapIcons.DauChonBatDau),
                MapIcons.GanHinh(Lenh("Selection end", ChonCuoiTaiConTro, Keys.Control | Keys.Shift | Keys.K, KGoiY: "Sets the selection end at the cursor; if the start is set, selects at once."), () => MapIcons.DauChonKetThuc));
            // Find
            var mFind = MenuCon("&Find",
                MapIcons.GanHinh(Lenh("&Byte sequence / Text…", DoSearch, Keys.Control | Keys.F,
                    KGoiY: "Searches for hex / decimal / text strings in the hexdump."), MapIcons.Tim),
                MapIcons.GanHinh(Lenh("&Selection…", DoTimVungChon, Keys.Control | Keys.Alt | Keys.F,
                    KGoiY: "Searches an area which resembles the current selection: its values become the search text."), MapIcons.TimVungChon),
                Lenh("S&tart search", DoBatDauTim, Keys.Alt | Keys.F3,
                    KGoiY: "Search parameters: the search range and the maximum difference; then continues the search from the cursor."),
                MapIcons.GanHinh(Lenh("&Continue search", TiepTuc, Keys.F3,
                    KGoiY: "Jumps to the next result of the Find dialog; if nothing was searched, opens the Find dialog."), () => MapIcons.TimTiep),
                MapIcons.GanHinh(Lenh("Search back&warts", TimLui, Keys.Shift | Keys.F3,
                    KGoiY: "Jumps to the previous result of the Find dialog."), () => MapIcons.TimLui),
                new ToolStripSeparator(),
                Lenh("Restart background map search", DoScan,
                    KGoiY: "Searches for maps in the image (no .ols / A2L needed). Results go to Potential maps."),
                MapIcons.GanHinh(ChuaCo("Axis description profiles…", "Shift+Alt+P"), MapIcons.HoSoTruc),
                Lenh("&Parallel maps…", DoParallel, Keys.Control | Keys.Alt | Keys.P,
                        KGoiY: "Searches for maps that run parallel to the open map."),
                Lenh("Find similar maps…", DoSimilar, Keys.Shift | Keys.Alt | Keys.K, KMuc: "Shift+Alt+K",
                        KGoiY: "Searches the image for places similar to the open map."),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("&Go to address…", DoGoto, Keys.Control | Keys.G,
                        KMuc: "A",
                        KGoiY: "Sets the cursor to an address (hex), +/− a value from the cursor, the name or Id of a map or the text of a comment; the list recalls the last 16 positions and the comments. Key A (hexdump) or Ctrl+G; Ctrl+Shift+G skips the dialog and uses the clipboard."), MapIcons.DiToi),
                Lenh("Jump to address from hexdump", DoJumpPointer, KMuc: "J", KGoiY: "Reads the cell at the cursor as an address and jumps there."),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("Previous map", ChuyenConTroMapTruoc, Keys.Control | Keys.Shift | Keys.V), () => MapIcons.MapTruoc),
                MapIcons.GanHinh(Lenh("Next map", ChuyenConTroMapSau, Keys.Control | Keys.Shift | Keys.N), () => MapIcons.MapSau),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("&Previous comment", ChuyenDenChuThichTruoc, KMuc: "Shift+V"), () => MapIcons.GhiChuTruoc),
                MapIcons.GanHinh(Lenh("&Next comment", ChuyenDenChuThichSau, KMuc: "Shift+N"), () => MapIcons.GhiChuSau),
                MapIcons.GanHinh(LenhGhiChu("&Insert / edit comment…"), MapIcons.GhiChu),
                MapIcons.GanHinh(LenhGhi("&Delete comment", XoaGhiChuTaiConTro, ViecGhi.SuaTho, KViec: ViecChuThich), MapIcons.XoaChuThich),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("Previous marker", () => TimMarker(true), Keys.Shift | Keys.F5, KMuc: "Shift+F5"), () => MapIcons.DauTruoc),
                MapIcons.GanHinh(Lenh("Next marker", () => TimMarker(false), Keys.F5, KMuc: "F5"), () => MapIcons.DauSau),
                MapIcons.GanHinh(LenhGhi("Insert/delete marker", DoiMarkerTaiConTro, ViecGhi.SuaTho, Keys.Control | Keys.F5, KViec: ViecChuThich), MapIcons.DauMoc),
                new ToolStripSeparator(),
                Nho("Solutions", MapIcons.GanHinh(Xam("&Solutions…", "F7", "Not available in MIROVIA Tune."), MapIcons.GiaiPhap)),
                MapIcons.GanHinh(Lenh("&Scripts…", MoScript, Keys.F8), MapIcons.KichBan));

            // Tools
            var mTool = MenuCon("&Miscellaneous",
                MapIcons.GanHinh(Lenh("Account && licence…", MoHopGiayPhep, Keys.Alt | Keys.F1,
                    KGoiY: "Activates MIROVIA Tune on this computer, renews or removes the licence. Opening and viewing files needs no licence."), MapIcons.CapNhatDangKy),
                MapIcons.GanHinh(Lenh("Software updates…", MoCapNhatAuto,
                    KGoiY: "Current version and official Tune downloads."), MapIcons.CapNhatDangKy),
                new ToolStripSeparator(),
                Lenh("R&escue project…", MoCuuDuAn, KGoiY: "Rescues the readable parts of a damaged MIROVIA project (.rignostune) into a new file; the damaged file is not changed."),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("&Configuration…", MoCauHinh, Keys.F12, KGoiY: "Configuration (page Miscellaneous ▸ Edit: displayed / eprom values, +/− step). Saved next to the executable."), MapIcons.CauHinh),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("C&alculator…", MoMayTinh, KGoiY: "Starts the Windows calculator (calc.exe), if it is installed."), MapIcons.MayTinh),
                MapIcons.GanHinh(Xam("Synchronize &projects with notebook…", null, "Synchronizing the project store between computers is not available (it needs a separate synchronization tool)."), MapIcons.DongBoMayKhac));

            // Window
            var wTab = Lenh("Tab mode", () => DaoCheDoTab(), KGoiY: "Shows the windows as tabs: one tab group fills the work area, the tab strip shows each window's title. Choose again to return every window to its place and size.");
            // TachCuaSo takes a bool for the direction: false for this horizontal split, true for
            // the vertical one below. These window locals are created first and placed into the
            // Window menu further down, after wTab.
            var wTachNgang = Lenh("Split window horizontally", () => TachCuaSo(false), KGoiY: "Tab mode: moves the active window to a new tab group below its group.");
            // Shares TachCuaSo with wTachNgang and differs only in passing true. Both split items
            // follow wTab in the Window menu.
            var wTachDoc = Lenh("Split window vertically", () => TachCuaSo(true), KGoiY: "Tab mode: moves the active window to a new tab group to the right of its group.");
            // The Ctrl+digit keys are spread over several menus. Ctrl+1 is here, Ctrl+2 is Connect
            // windows in View, Ctrl+3 is Tri-View, Ctrl+4 to Ctrl+6 are the three arrangement
            // items below, and Ctrl+9 is Optimal size. A new Ctrl+digit binding would collide with
            // one of these unless it picks a free digit.
            var wMax = Lenh("Maximize", () => PhongToHet(), Keys.Control | Keys.D1);
            // Cascade, Tile horizontally and Tile vertically are built as locals and inserted
            // together, after Tri-View, in the Window menu. Each wraps its call in a lambda
            // instead of passing a method group.
            var vCascade = Lenh("Cascade", () => XepChong(), Keys.Control | Keys.D4,
                KGoiY: "Cascades the windows from the top-left corner, the active window on top; the grey background shows through.");
            // XepNgang and XepDoc are called without arguments, unlike TachCuaSo, so the direction
            // is fixed by which method runs.
            var wNgang = Lenh("Tile horizontally", () => XepNgang(), Keys.Control | Keys.D5);
            // Ctrl+6 completes the run Ctrl+4 to Ctrl+6 for the three arrangement commands.
            var wDoc = Lenh("Tile vertically", () => XepDoc(), Keys.Control | Keys.D6);
            // Binds Control|K, which is distinct from the other K combinations bound in this
            // method. Those are Control|Alt|K (Insert new Map), Control|Shift|K (Selection end)
            // and Shift|Alt|K (Find similar maps). Selection -> Map carries only the KMuc text
            // "K". The item is inserted in the Window menu after the Map database entry.
            var wSel = MapIcons.GanHinh(Lenh("Map selection…", DaoMapSelection, Keys.Control | Keys.K, KGoiY: "Shows / hides the Map selection pane on the left."), MapIcons.CayMapSelection);
            // Visualizer and Close all map windows also appear elsewhere with the same handlers,
            // in the Hardware menu and Edit ▸ Insert / Delete window. Here Close all map windows
            // binds Control|Shift|F4, while the Edit entry only shows that text as KMuc. Command
            // line binds Control|Enter. Properties: Window binds Alt|Enter, and the two property
            // dialogs in Project bind Control|Alt|Enter and Shift|Alt|Enter, so each Enter
            // combination reaches a different handler.
            var mWindow = MenuCon("&Window", Lenh("Calculate output…", MoTinhCongSuat, KGoiY: "Torque (Nm) and engine speed (RPM) → power in PS and KW, torque in In-Lbs."),
                     Lenh("Command line…", DaoDongLenh, Keys.Control | Keys.Enter,
                         KGoiY: "Shows / hides the Command line: arithmetic on the selection (+5 · =20 · +10%), jumps (:80000 · :+1000), ranges (100..1FF), map Id / name, comment text, file name. Go! or Enter runs it."),
                     MapIcons.GanHinh(Lenh("Differences…", MoKhacBiet, Keys.Control | Keys.U, KMuc: "U", KGoiY: "The \"N Differences\" pane: every element that differs from the reference (No. · Address · Original · Version · Change · Change %), following the active window, cursor synchronized both ways. Key U (hexdump) or Ctrl+U."), MapIcons.BangKhacBiet),
                     Xam("LUA…", "Ctrl+F9", "Not available yet: LUA scripts."),
                     Xam("Map database…", null, "Not available yet: the Map database (map recognition / naming)."),
                     wSel,
                     MapIcons.GanHinh(Lenh("Overview…", MoTongQuan, KMuc: "O", KGoiY: "Shows map coverage across the project image."), MapIcons.TongQuan),
                     MapIcons.GanHinh(Lenh("Preview…", DaoXemTruoc, KMuc: "P", KGoiY: "Shows / hides the Preview pane on the right: a 3d preview of the selected map, the rectangular selection or the map being edited."), MapIcons.XemTruoc),
                     Lenh("Project comment…", MoGhiChuDuAn, KGoiY: "Shows the comment of the working project (and its attached files)."),
                     Lenh("Visualizer…", MoVisualizer, KGoiY: "Plays back a recorded log file (.csv): maps its columns to the axes of the current map, shows the interpolated map value and a dot at the working point in the map table. No hardware connection; nothing is written."),
                     new ToolStripSeparator(),
                     wTab,
                     wTachNgang,
                     wTachDoc,
                     new ToolStripSeparator(),
                     Lenh("Toggle floating windows", () => AnHienCuaSoLeo(), KMuc: "Tab", KGoiY: "Hides all floating windows that are shown (Find, Project comment); the next time shows them again. Docked panes stay."),
                     new ToolStripSeparator(),
                     wMax, new ToolStripSeparator(),
                     Lenh("Tri-View", ChieuBaOT, Keys.Control | Keys.D3),
                     vCascade, wNgang, wDoc,
                     Lenh("Optimal size", KichThuocToiUu, Keys.Control | Keys.D9, KGoiY: "Sizes the active map window to show every cell; a table larger than the work area still scrolls."),
                     new ToolStripSeparator(),
                     Lenh("Close all map windows", DongMoiCuaSoMap, Keys.Control | Keys.Shift | Keys.F4, KGoiY: "Closes all currently open windows showing maps (for all projects)."));
            // The same HienThiMenu handler as the View menu. Each opening of Window runs it before
            // the items are shown.
            mWindow.DropDownOpening += HienThiMenu;

            // Hardware
            var mPhanCung = MenuCon("&Hardware",
                Xam("Producer…", "Ctrl+Shift+H", "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only."),
                MapIcons.GanHinh(Lenh("Swap lines…", MoHoanDuong, KGoiY: "The Swap eprom lines dialog: swaps / inverts data lines CPU ↔ eprom (adapters with crossed wiring) — applied on Export. The setting is kept for the session (not saved to the .ols yet)."), MapIcons.HoanDuong),
                new ToolStripSeparator(),
                MenuConXam("BDM", "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only."),
                MenuConXam("BSL", "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only."),
                MenuConXam("Eprom", "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only."),
                Lenh("Visualizer…", MoVisualizer, KGoiY: "Plays back a recorded log file (.csv): maps its columns to the axes of the current map, shows the interpolated map value and a dot at the working point in the map table. No hardware connection; nothing is written."),
                MenuConXam("Simulator", "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only."));

            // ? (Help)
            var mHelp = MenuCon("&?",
                MapIcons.GanHinh(Lenh("Help topics", () => MoMoTaTroGiup(""), KGoiY: "Opens the offline user guide. F1 opens help for the active window."), MapIcons.SachTroGiup),
                Lenh("Help for this window", () => MoTaTroGiup(), Keys.F1),
                Lenh("What's new?", () => MoTinMoi(), Keys.Control | Keys.F1),
                _mucTroLy = Lenh("AI assistant", ChuyenTroLy, Keys.Shift | Keys.F1, KGoiY: "Shows or hides the assistant pane on the right of the work area. Nothing is sent until you press Send."),
                new ToolStripSeparator(),
                MenuCon("More", Lenh("Help topics : Context menus", () => MoMrTopic(HelpTopics.MoImE)), Lenh("Help topics : Drag && Drop", () => MoMrTopic(HelpTopics.KeoIm)),
                    Lenh("Help topics : Floating / dockable dialogs", () => MoMrTopic(HelpTopics.DongToi)), Lenh("Help topics : Keyboard", () => MoMrTopic(HelpTopics.BanPhim)),
                    Lenh("Help topics : Mouse cursor", () => MoMrTopic(HelpTopics.ConTro)), Lenh("Help topics : Selections", () => MoMrTopic(HelpTopics.ChonVung)),
                    new ToolStripSeparator(),
                    MenuCon("\"A small tip\"", Lenh("1. View in 3d", () => MoMeoNho(1), KGoiY: "A small tip: turning the 3d view and changing the angle of view with the mouse."),
                        Lenh("2. Recognize checksums", () => MoMeoNho(2), KGoiY: "A small tip: checksums are recognized and corrected best when the project contains the unmodified original."),
                        Lenh("3. Selections in 2d", () => MoMeoNho(3), KGoiY: "A small tip: changing a selection in 2d with the mouse."),
                        Lenh("4. Selection wizard", () => MoMeoNho(4), KGoiY: "A small tip: View > Support map selection corrects a selection for a map."),
                        new ToolStripSeparator(), Lenh("Don't show tips any more", TatHetMeo, KGoiY: "The small tips no longer open when you switch to 2d or 3d (they can still be opened from this menu).")),
                    MenuCon("Bubble-Tips", Lenh("Show all again", BongHienLai, KGoiY: "Every bubble tip appears once more (also after Don't show anymore)."),
                        Lenh("Don't show anymore", BongTatHet, KGoiY: "Bubble tips no longer appear.")),
                    Lenh("Tip of the day...", MoMeoNgay, KGoiY: "Shows the \"Tip of the day\" window.")),
                new ToolStripSeparator(),
                Lenh("Create problem report…", MoBaoLoi, KGoiY: "Saves a .zip with the app version, system details, recent command names and recorded errors — filtered, shown before saving. Nothing is sent; no ECU file or project is included."),
                new ToolStripSeparator(),
                MapIcons.GanHinh(Lenh("About plug-ins…", MoThongTinPlugin, KGoiY: "Shows all installed plug-ins."), MapIcons.VePlugin),
                MapIcons.GanHinh(Lenh("About MIROVIA Tune…", MoGioiThieu, KGoiY: "Shows program information and the version number. With Shift: Info about plug-ins."), MapIcons.ThongTin));

            // CoTroLy is read once, while the menu is built. When it is false, the assistant item
            // already created inside the Help expression is taken out of the Help drop-down, and
            // _mucTroLy is reset to null. The field is therefore null whenever the item is not in
            // the menu. The ! only satisfies the nullable check; at this point the field holds the
            // item just assigned.
            if (!CoTroLy) { mHelp.DropDownItems.Remove(_mucTroLy!); _mucTroLy = null; }

            // AddRange sets the display order, which differs from construction order. Hardware is
            // built after Window but shown third. BuildCompareMenu is only called now, and its
            // menu sits between View and Selection. Find and Miscellaneous follow Selection, and
            // the help menu "&?" comes last.
            _menu.Items.AddRange(new ToolStripItem[] { mProject, mEdit, mPhanCung, mView, BuildCompareMenu(), mChon, mFind, mTool, mWindow, mHelp });
            // Only the ten top-level items get this margin: Ui.Dp(this, 1) above and below and
            // zero at the sides; nested items keep their defaults. It has to follow AddRange,
            // because it walks _menu.Items.
            foreach (ToolStripItem goc in _menu.Items) goc.Margin = new Padding(0, Ui.Dp(this, 1), 0, Ui.Dp(this, 1));
            // Called once the tree is final: all ten menus are attached and the optional assistant
            // item has already been removed. Only items actually in the strip are passed on.
            BeltaNix.App.UiLanguage.ApplyMenu(_menu);
            // Form.MainMenuStrip names this strip as the form's main menu. WinForms uses it for
            // keyboard activation with Alt and as the merge target for MDI child menus.
            MainMenuStrip = _menu;
            // The callback maps a key k to MoMoTaTroGiup(k). The Help topics item calls the same
            // method with an empty string.
            BeltaNix.App.HelpContext.BindMenus(_menu, k => MoMoTaTroGiup(k));
            // The caller receives the same instance held in _menu and MainMenuStrip, already
            // docked to the top.
            return _menu;
        }
    }
}
