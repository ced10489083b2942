/*
 * Holds the editor form's shared static tables and a set of small helpers. The tables cover fonts,
 * colours, the filter menu groups, field-name lists for project and shared state, and JSON
 * options. The helpers do range overlap tests, byte matching against an image, axis comparison and
 * rebuilding from dialog values, float bit conversions, and table cell selection. Most helpers
 * read their inputs from a context struct passed by ref, so one prepared context serves many calls
 * without copying. Only ChonOBang writes back through that context, by counting selected cells.
 * The static fields are shared by every form instance.
 */
using System.Drawing.Drawing2D;
using SolbeVel.DinhDang;
using static SolbeVel.Ui;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    static readonly Font FontNhanGhiChuBang = new("Tahoma", 8f);
    static readonly string[] TEN_LOAI_DOI = ["changed", "increased", "decreased"];
    /// <summary>Every instance field of a map.</summary>
    static readonly System.Reflection.FieldInfo[] TRUONG_MAP = typeof(OlsMap)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    internal static readonly string[] KHOA_TRUNG = ["EcuSoftwareVersion", "EcuProdNr", "EcuStgNr"];
    /// <summary>
    /// Static and mutable, so every editor form in the process shares one value rather than each
    /// window having its own.
    /// </summary>
    static int _locDanhSach = 3;
    internal static readonly Color VienOTimTieuDiem = Color.FromArgb(150, 150, 150);
    internal static readonly Color MuiThaTim = Color.FromArgb(166, 166, 166);
    internal static readonly Color MuiThaTimDinh = Color.FromArgb(136, 136, 136);
    internal static readonly Color MuiThaTimDau = Color.FromArgb(186, 186, 186);
    /// <summary>
    /// FromArgb with three arguments gives fully opaque colours.
    /// </summary>
    internal static readonly Color NenCoKetQua = Color.FromArgb(255, 0, 0);
    internal static readonly Color NenOffsetLaKetQua = Color.FromArgb(252, 169, 28);
    internal static readonly Color NenChiGoc = Color.FromArgb(64, 128, 255);

    private static readonly int[] TolSteps = [0, 1, 2, 5, 10];
    internal static readonly Font CayChu = new("Tahoma", 8.25f);
    static readonly Font CayChuDam = new("Tahoma", 8.25f, FontStyle.Bold);
    static readonly string[] Makers = { "Bosch", "Temic", "Siemens", "Continental", "Delphi", "Denso", "Marelli", "Motorola" };
    private static readonly int[] DimSteps = { 20, 40, 55, 80 };
    /// <summary>
    /// Each group pairs a filter number with its entries: the menu text, the code stored for that
    /// choice, and a flag. Only the one-bit width entry has the flag false. Code 0 is the "all"
    /// entry in every group. The hexdump width uses -1. In the size group, X/Y-size codes 4 to 6
    /// come before organization codes 1 to 3, so an entry's position in the list is not its code.
    /// </summary>
    internal static readonly (int Loai, (string, int, bool)[] Muc)[] NhomLoc593 =
    [
        (0, [("Bit width: All maps", 0, true), ("Bit width: Only 1 bit", 1, false),
             ("Bit width: Only 8 bit", 8, true), ("Bit width: Only 16 bit", 16, true),
             ("Bit width: Only 32 bit", 32, true), ("Bit width: Only hexdump bit width", -1, true)]),
        (1, [("Changes: All maps", 0, true), ("Changes: Only changed", 1, true), ("Changes: Only unchanged", 2, true)]),
        (2, [("Size: All maps", 0, true), ("X/Y-Size: Only single values", 4, true),
             ("X/Y-Size: Only onedimensional", 5, true), ("X/Y-Size: Only twodimensional", 6, true),
             ("Organization: Only single values", 1, true), ("Organization: Only onedimensional", 2, true),
             ("Organization: Only twodimensional", 3, true)]),
        (3, [("Markers: All maps", 0, true), ("Markers: Only marked", 1, true), ("Markers: Only unmarked", 2, true),
             ("Markers: Only with comment", 3, true), ("Markers: Only without comment", 4, true)]),
        (4, [("Duplicate: Show everything", 0, true), ("Duplicate: Hide", 1, true), ("Duplicate: Only Duplicate", 2, true)])
    ];

    #region State

    /// <summary>
    /// Entries are spelled as exact field names, including angle-bracketed auto-property
    /// backing-field names. Anything looking fields up by these strings needs them kept in step
    /// with the declarations when a field is renamed.
    /// </summary>
    internal static readonly string[] BIEN_DU_AN =
    [ "_img", "_pr", "_hs", "_luuRa", "_anhLucMo", "_mocProjectRieng", "_nhanChuaLuu", "_mapDaLuuRieng", "_mapTrongFile", "_tt", "HoanDuong", "_undo", "_redo", "_lichSuTruocBuoc", "_kemDongBo", "_khoiDaTraLoi", "<OSuaTaiChoHex>k__BackingField", "_oSuaTaiCho", "_thanhThoSuaTaiCho", "_docSuaTaiCho", "_undoBytes", "_undoFullSaid", "_notes", "_markers", "_ghiChuTuDuAn", "_moc", "_mocSong", "_lechMoc", "_anhMocLech", "_dungSaiMoc", "_kieuMoc", "_cur", "_vals", "_cs", "_csFor", "_csUndo", "_csGoc", "_catSpans", "_catSpansFor", "_wMap", "_wHex", "_host", "_page2d", "_page3d", "_pageText", "_hex", "_hex2d", "_hex3d", "_g2d", "_s3d",
      "_table", "_tableIdle", "_mText", "_m2d", "_m3d", "_mLat", "_tachDoi", "_xepDoi", "_dsDoi", "_doiLam", "_tachDoiHex", "_xepDoiHex", "_dsDoiHex", "_hText", "_h2d", "_h3d", "_hLat", "_nodeHex", "_op", "_amount", "_onlySel", "_heat", "_colsBox", "_btnUndo", "_panes", "_active", "_paneCols", "_paneDock", "_paneEmpty", "_paneGrid", "_paneLaying", "_paneRoot", "_paneSerial", "_phongTo", "_thuViPhongTo", "_bangChon", "_neoChon", "_cuoiChon", "_xemThu", "_cheDoTruocXemThu", "_khungXemThu", "_xemThuHex", "_page", "_mapMode", "_hexMode", "_stale2d", "_stale3d",
      "_cmpB", "_cmpBar", "_cmpConf", "_cmpConnect", "_cmpDelta", "_cmpDeltaTyping", "_cmpDim", "_cmpFile", "_cmpFindLbl", "_cmpGrid", "_cmpNav", "_cmpOverlap", "_cmpShare", "_cmpSplit", "_cmpSticky", "_cmpSync", "_cmpTol", "_cmpWarn", "_delta", "_cmp2d", "_cmp3d", "_dangCanDoThiNhung", "_diffAt", "_diffs", "_hex2", "_ribbon",
      "_hitAt", "_hits", "_nutDoiVai", "_nutSangB", "_mocNoi", "_mocNhungTay", "_nutTamDung", "_nutChepMapTrai", "_nutChepMapPhai", "_nutTim", "_nutTuApTim", "_mapTuApTen", "_choNutTuApTen", "_oTuTim", "_oTuChep", "_thanhKetQua", "_kieuThanhDoc", "_mapAn", "_anHoatDong", "_daSuaTuLanLuu", "_chonDoiLan", "_chonDoiCuaSo", "_chonDoiThem", "_chonDoiKy", "_chonDoiGoc", "_vuaTao", "_tenVersionGoiY", "_mapTaoTrongPhien" ];

    /// <summary>
    /// A second name list of the same kind, spelled the same way, so the same care applies when
    /// fields are renamed or added.
    /// </summary>
    internal static readonly string[] BIEN_CHUNG =
    [ "_nhanUndoCache", "_nhanRedoCache", "HopNhapDinhNghiaThay", "HoiTrucXThay", "HoiLechKhungThay", "HopChonMapThay", "_luaChonMap", "HopChepKhacGocThay", "_dongBoChon", "_trongLuotChuyen", "_huyLuotChuyen", "_khongHoiTrucX", "_trucTatCa", "_trucTatCaY", "_b16", "_b32", "_b8", "_bFl", "_dongKhongHoi", "_nhanDungLai", "_conChoNap",
      "_choCuaNut", "MoMayTinhThay", "ChonFileCuuThay", "HopCuuThay", "ChonNoiLuuCuuThay", "ChonThuMucCuuThay", "BaoCuuThay", "ChonTenXuatThay", "ChonFileIniThay", "HopXuatDanhSachThay", "HopHoanTacNhieuThay", "HopXoaMapThay", "HopTimTrungThay", "HoiMapTrungThay", "BaoTimTrungThay", "HopMapMoiThay", "HopXoaDuAnThay", "HopDongBoThay", "_xoaDuAnKhiDong", "_khungDongLenh", "_oDongLenh", "_dongLenhBat", "BaoA2lThay",
      "BaoLoiMoThay", "_bBin", "_bDec", "_bDelta", "_bHeat", "_bHexB", "_bienSach", "_bLuoi", "_bMoc", "_bNoiMat", "_bOrgOrg", "_bOrig", "_bPct", "_bPhai", "_bSign", "_bThuTu", "_bX1", "_c16", "_c32", "_c8", "_cacDuAn", "_catMod", "_catModFilling", "_cauGiayPhep", "_ccDangHien", "_changed", "HopMoDuAnThay", "HopLuuKhiThoatThay", "HopTimChecksumThay", "HopLuuDuAnThay", "ChonFileCsvThay", "ChonFileLuuThay", "ChonScriptThay", "HopScriptThay", "ChonFileNhapThay", "ChonMapPackThay", "HopNoiThay", "BaoKhongThayVungThay", "ChonOlsNhapMapThay",
      "_congCu", "_cotM", "_dangTam", "_choHetMuon", "_dangDongBo", "DatClipboardThay", "_demDuAn", "_dock", "_dockBody", "_caoDock", "_dockSplit", "_dockTabs", "_khungTroLy", "_tachTroLy", "_oTroLyGuiDi", "_oTroLyHoiThoai", "_oTroLyHoi", "_mucTroLy", "_troLyBat", "_rongTroLy", "_mapTroLyGhim", "_duAnTroLyGhim", "_nutTroLy", "_troLyNoi", "_cuaSoTroLy", "_ruotTroLy", "_nutNoiTroLy", "_oTroLyLietKe", "_dangDocNen", "DocAnhThay", "_theHePhien", "_phienCho", "_saveTuChoiDangHien", "_sauPhien", "TranKiemScript", "_duAn", "_filter", "_gocDuAn", "_group",
      "_hexFontPt", "_oCo1", "_oCo2", "_oCoHost1", "_oCoHost2", "_hideOnClose", "_duLanBang", "_bMapSel", "_bTimLui", "_bTimToi", "_bDanhDauMap", "_danhDauMap", "_mucNut", "_hangNut", "_menuGanDay", "_menuPhien", "HopDanhSachPhienThay", "HopDoiTenThay", "GiaiThichPhienThay", "_menuTamGiac", "GiaiThichDanhSachMapThay", "_henLocLai", "_goiYDongMap", "_choGoiYDongMap", "_dongGoiYMap", "_tieuDeGoiYMap", "_noiDungGoiYMap", "_cotSapMap", "_sapMapGiam", "_bamCotSap", "HopMeoNgayThay", "BaoScriptThay", "LoiNhanScriptThay",
      "BongThay", "_bong", "_nutTamGiac", "_hoTroChonBatHan", "_chonLucBam", "_khungTim", "_thaTim", "_dsTim", "_oTimCoTieuDiem", "MoThaTimThay", "_tieuDe", "HoiCachGhepThay", "HoiLuuThay", "HoiMatMapNgoaiThay", "HoiTrungThay", "HoiXoaMapThay", "HopCauHinhThay", "HopChonVersionThay", "HopDoiTheoSuaThay", "HopDoiTuongDoiThay", "HopDoiTuyetDoiThay", "HopHoanDuongThay", "HopLamTronThay", "HopMeoThay", "HopMocThay", "HopNhapDamosThay", "HopNhanDangFileThay", "HopNhapDuAnThay",
      "HopNhapFileThay", "HopNhapMapPackThay", "HopNhapVersionThay", "HopNoiSuyThay", "HopSmoothThay", "HopTaoMapThay", "HopChepThuocTinhThay", "HopMapSongSongThay", "HopDanMapThay", "HopHoiDongBoThay", "_khongLanTruyen", "HopTenVersionMoiThay", "HopTaoVersionMoiThay", "HopThuocTinhDuAnThay", "HopThuocTinhHexThay", "HopThuocTinhMapThay", "HopThuocTinhVersionThay", "_toiUuVungMap", "_toiUuVungLuc", "_giuVungKhiMo", "_toiUuVungHexTruoc", "HienMenuChonMap", "_dangCan3d", "_gocKhoiPhuc",
      "_catLyDoCua", "_catLyDo", "_info", "_ketNoi", "_khacBiet", "_khoaKhacBiet", "<KieuChonMap>k__BackingField", "_lanCuoi", "LayClipboardThay", "_mapPaneWidth96", "_mapPaneUpdating", "_mapPanePending", "_lichSuTuyetDoi", "_loading", "_mapInfo", "_menu", "_menuBenPhai", "_menuVua", "_node", "_noiNhanTha", "_nutKhac", "_paneTip", "_search", "_split", "_status", "_stB", "_stCs", "_stCursor", "_stKhoa", "_stMsg", "SuaTheoSoHien", "_tbKhoa", "_tbSave", "_tbMoVersion", "HopXuatFileThay", "HopChecksumThay", "HopChecksumsThay",
      "GuiMailThay", "ThuMucMailCuoi", "_tenLanCuoi", "ThaFileThay", "_thanh", "_tieuDeCu", "TieuDeDoi", "_tree", "_treeHead", "_tuongDoiPhanTram", "_tuongDoiTangAm", "_tuongDoiW", "_vung", "_wb", "XinDong", "_hexKhac", "_locBit", "_locDoi", "_locCo", "_locDau", "_locTrung", "_khungXemTruoc", "_tachXemTruoc", "_xemTruoc", "_xemTruocBat", "_hopGhiChu", "HienHopGhiChuThay", "_hopCongSuat", "HienHopCongSuatThay", "ChonTepBlkThay", "_hopChepVung", "HienHopChepVungThay", "BaoChepVungThay", "_hangLoc", "_nutLoc", "_menuLoc", "_luaChuyen", "_luaChuyenVung",
      "HopChuyenMapThay", "HopChepKhacTrucThay", "HopSuaNhieuMapThay", "_loGhi", "_loDai", "_loCay", "SoLanDungCayChoTest", "SoLanLamMoiChoTest", "SoLanMapAtChoTest", "_henDungCay", "_phimTimLuc", "_lanDungCayMs", "_chonCay", "_mocChonCay", "_cotRongM", "_cotRongA", "_cotRongS", "_keoCot", "HoiLoVanBanThay", "_henTuTim", "_henTuTimChu", "_tuTimLan", "_noiLanTruoc", "_congOffset", "_offsetChu", "HopDiToiThay", "HopThamSoTimThay", "_khungTaoVung", "_taoVungKieu", "CtrlGiuThay", "_lichSuBang", "HopPluginThay",
      "HopAboutThay", "HoiGiuDuAnThay", "HopGiuDuAnThay", "ChonVersionMoNhieuThay", "_chuTimMo", "_miroviaLight", "_miroviaBackground", "_miroviaLogo", "_miroviaCoDien", "_bZoom", "_bTi11", "_bUnzoom", "_dongBoCheDoNoi", "_dangCan2d", "_dangDongBoLat", "_lenhNoiDangDoi", "HopNhapThayDoiThay", "_khoKhoiPhuc", "_dongHoChup", "_dauChup", "_maChup", "_loiChupDaBao", "HoiKhoiPhucThay", "_hangDoiKhoiPhuc", "_khoaHangKhoiPhuc", "_dongHoTuLuu", "_tuLuuTu", "_tuLuuDau", "_tuLuuBoQua", "_dangTuLuu", "GioTuLuuThay", "HopTuLuuThay",
      "HopSuaGhiChuThay", "HopBoHangCotThay", "XacNhanCapNhatDanhSachMapThay", "HopInAnThay", "InThay", "XemTruocInThay", "ChonMayInThay", "HopKichBanThay", "HopTaoScriptThay", "ChonFileScriptMoiThay", "HopNhapThuMucThay", "BaoNhapThuMucThay", "HopCapNhatDuAnThay", "BaoCapNhatDuAnThay", "MoNhatKyCapNhatThay", "_visualizer", "_chamVisualizer",
      "HienVisualizerThay", "_tongQuan", "_noiDaAn", "_tuyChonIn", "_mayIn", "_dangTheoTriView" ];

    /// <summary>
    /// Allows NaN and the infinities to be written and read as the named literals "NaN", "Infinity"
    /// and "-Infinity" instead of making System.Text.Json throw.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions XemJson = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    #endregion

    #region Tri nho anh

    /// <summary>
    /// MemberwiseClone is protected on object, so it is reached through reflection with NonPublic |
    /// Instance. Invoking it gives a shallow copy whose reference fields still point at the same
    /// objects.
    /// </summary>
    static readonly System.Reflection.MethodInfo ChepNong = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
    private void ThuGonCay()
    {
        // With no tree the list is empty and the method does nothing.
        var cay = _tree?.Nodes.Cast<TreeNode>().ToList()
               ?? [];
        // Collapse(false) folds the node and all its descendants; Collapse(true) folds the node
        // itself and leaves its children's state alone.
        foreach (TreeNode nut in cay) { nut.Collapse(false); nut.Collapse(true); }
        // Afterwards only the first root shows its direct children.
        cay.FirstOrDefault()?.Expand();
    }
    /// <summary>
    /// Tests half-open ranges [a, a+n) and [b, b+m). For a=10, n=4 and b=14, m=2: 10 &lt; 16 holds
    /// but 14 &lt; 14 fails, so the ranges do not overlap. An empty first range never overlaps. An
    /// empty second range counts as overlapping when b lies strictly inside the first range.
    /// </summary>
    internal static bool GiaoNhau(long a, long n, long b, long m) => n > 0 && a < b + m && b < a + n;
    /// <summary>The cell a position lies in.</summary>
    static (int, int) OTaiViTri(long p, long l, ref nq ngCanh)
    {
        // MepHien turns p and l into a pair using the context's m. The first item of the result
        // comes from XMepCot and the second from YMepHang, both against the context's t.
        var (xe, ye) = MepHien(ngCanh.m, p, l);
        return (XMepCot(ngCanh.t, xe), YMepHang(ngCanh.t, ye));
    }
    internal static void DatCaoTieuDe(Control c)
    {
        // Recursion continues below a matched header too, so nested headers inside one are also
        // resized.
        if (c is TieuDeKhung t) t.DatCao();
        foreach (Control con in c.Controls) DatCaoTieuDe(con);
    }
    /// <summary>Whether the image holds the expected bytes at a position.</summary>
    static bool KhopTaiCho(long p, ref pl ngCanh)
    {
        // Rejects positions before the image or where co bytes would run past its end. It compares
        // the first byte alone before entering the loop.
        if (p < 0 || p + ngCanh.co > ngCanh.anh.Length || ngCanh.anh[p] != ngCanh.can[0]) return false;
        // Element x starts at p + x*Buoc in the image, while the expected bytes sit packed at
        // x*Elem in can. With Elem 2 and Buoc 4, element 1 compares image bytes p+4 and p+5
        // against can[2] and can[3]. The long cast keeps large strides from overflowing int.
        for (int x = 0; x < ngCanh.t.Count; x++)
            for (int k = 0; k < ngCanh.t.Elem; k++)
                if (ngCanh.anh[p + (long)x * ngCanh.t.Buoc + k] != ngCanh.can[x * ngCanh.t.Elem + k]) return false;
        return true;
    }
    /// <summary>
    /// Packs an axis; only its name and unit when only the text is wanted.
    /// </summary>
    static GoiTruc GoiTrucCua(OlsAxis a, ref qm ngCanh)
        => a == null ? null
         : ngCanh.chiChu ? new GoiTruc { Ten = a.Name ?? "", DonVi = a.Unit ?? "" }
         : GoiCua(a);
    /// <summary>Whether an axis still matches what was saved for it.</summary>
    internal static bool TrucKhopGhi(OlsAxis a, TrucOlsGhi t, bool chiChu)
    {
        // A missing axis or missing saved record never counts as a match.
        if (a == null || t == null) return false;
        // Null name or unit compares as an empty string, matching how the saved text is stored.
        if ((a.Name ?? "") != t.Ten || (a.Unit ?? "") != t.DonVi) return false;
        // In text-only mode a name and unit match is enough. Otherwise factor, offset and
        // precision must be exactly equal doubles, and signedness must match, so any rounding
        // difference counts as a change.
        return chiChu || (a.Factor == t.HeSo && a.Offset == t.DoDoi && a.Precision == t.Precision && a.Signed == t.CoDau);
    }
    /// <summary>The clipboard bytes for an axis, or null with the reason.</summary>
    static byte[] TrucRaClipboard(OlsAxis a, TrucOlsGhi t, out string ly, ref qn ngCanh)
    {
        ly = null;
        // The reason text is set here only on a mismatch; on the other path PhanTrucClipboard may
        // set it through ref.
        if (!TrucKhopGhi(a, t, ngCanh.chiChu))
        { ly = "the axis was changed after the project was saved"; return null; }
        // The flag passed is the inverse of text-only, so full data is requested only when more
        // than the text is wanted.
        return OlsDanhSachMap.PhanTrucClipboard(ngCanh.f, t, ngCanh.v, !ngCanh.chiChu, ref ly);
    }
    /// <summary>Start of the chosen version.</summary>
    private long DiaChiGocVersion() => _img?.BaseAddr ?? 0;
    /// <summary>Rebuilds one axis from the dialog.</summary>
    private OlsAxis DungLaiTruc(OlsAxis axis, ThuocTinhTruc t, bool thuTu)
    {
        // The dialog's source wins. Otherwise it is 0 when converting to ordinal, or else the
        // axis's current source.
        uint nguon = t.Nguon ?? (thuTu ? 0u : axis.DataSrc);
        // Only sources 0 and 1 can be produced. Embedded axes are refused. An existing axis with
        // source 0 or above 1 is refused unless it is being converted. For example, DataSrc 2 with
        // thuTu false throws here.
        if (axis.Nhung || (!thuTu && axis.DataSrc is 0 or > 1) || nguon > 1)
            throw new InvalidDataException("The axis storage properties cannot be changed on this map.");
        // Ordinal axes carry no stored bytes, so signedness has nothing to apply to.
        if (t.CoDau == true && nguon == 0) throw new InvalidDataException("Signedness cannot be applied to an ordinal axis.");
        // && binds tighter than ||, so three checks apply: a given factor must be finite and
        // non-zero, a given offset finite, and precision within -1..8. A null precision passes.
        if (t.HeSo is { } hsc && (!double.IsFinite(hsc) || hsc == 0) || t.DoDoi is { } dd && !double.IsFinite(dd) || t.Precision is < -1 or > 8)
            throw new InvalidDataException("Invalid axis factor, offset or precision.");

        // All edits go to the copy, so any later throw leaves the original axis untouched.
        var a = axis.SaoDocLap();
        // Null dialog fields keep the axis's current values.
        a.Name = t.Ten ?? axis.Name; a.Unit = t.DonVi ?? axis.Unit;
        a.Factor = t.HeSo ?? axis.Factor; a.Offset = t.DoDoi ?? axis.Offset; a.Precision = t.Precision ?? axis.Precision;
        a.Nhung = false;
        if (nguon == 0)
        {
            // Source 0 clears the storage fields, defaults organization to 1 and lets
            // FillOrdinalAxis produce the values.
            a.DataSrc = 0; a.DataOrg = t.ToChuc ?? 1;
            a.Addr = 0; a.Elem = 0; a.BoQua = 0; a.Float = false; a.Signed = false;
            Ols.FillOrdinalAxis(a);
        }
        else
        {
            uint org = t.ToChuc ?? axis.DataOrg;
            // The organization code gives the element byte size, the flag later passed to
            // FillAxis, and whether elements are floats. Codes 1 to 7 map to 1, 2, 2, 4, 4, 4 and
            // 4 bytes; 6 and 7 are floats. Any other code throws.
            var (elem, int16, flt) = org switch
            {
                1 => (1, false, false),
                2 => (2, true, false),
                3 => (2, false, false),
                4 => (4, true, false),
                5 => (4, false, false),
                6 => (4, true, true),
                7 => (4, false, true),
                _ => throw new InvalidDataException("Axis data organization code " + org + " is not supported."),
            };
            // When converting from ordinal, the old address is not reused, so a ROM axis then
            // needs an address from the dialog.
            uint? addr = t.DiaChi ?? (thuTu ? null : axis.Addr);
            if (addr == null) throw new InvalidDataException("An axis taken from the ROM needs an address.");
            a.DataSrc = 1; a.DataOrg = org; a.Addr = addr.Value; a.Elem = (int)elem; a.Float = flt;
            // Skip count is reset only on conversion from ordinal; otherwise the copied value is
            // kept.
            if (thuTu) a.BoQua = 0;
            // Without a dialog choice, a converted axis becomes unsigned and an existing one keeps
            // its signedness.
            a.Signed = t.CoDau ?? (!thuTu && axis.Signed);
            // Widened to long so a high address plus the byte length cannot wrap around before the
            // comparison.
            if ((long)a.Addr + a.DoDaiByte > _pr.Image.Length)
                throw new InvalidDataException("The axis at " + Disp(a.Addr) + " reaches beyond the end of the image.");
            Ols.FillAxis(a, _pr.Image, int16);
        }
        // Checked after filling, because valid float organizations can still read NaN or infinity
        // from the image bytes.
        if (a.Values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("The axis would contain non-finite values.");
        return a;
    }
    /// <summary>
    /// Returns null for NaN, infinities and magnitudes beyond float range. Otherwise it returns the
    /// float bit pattern as an unsigned value in 0..0xFFFFFFFF, never negative. For example, 1.0
    /// gives 0x3F800000 and -1.0 gives 0xBF800000.
    /// </summary>
    internal static long? BitCuaFloat(double v) => double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > float.MaxValue ? null : (uint)BitConverter.SingleToInt32Bits((float)v);
    /// <summary>
    /// The int cast keeps the low 32 bits, so values from BitCuaFloat round-trip back to their
    /// float.
    /// </summary>
    internal static double FloatCuaBit(long t) => BitConverter.Int32BitsToSingle((int)t);
    /// <summary>
    /// Up to twelve decimals, no trailing zeros and invariant culture, so 1.0 prints as "1" on
    /// every locale.
    /// </summary>
    internal static string ChuFloatCuaBit(long t) => FloatCuaBit(t).ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null both when the text does not parse and when the number has no float bit pattern.
    /// </summary>
    internal static long? DocBitFloat(string chu) => HopDoiTuyetDoi.DocSo(chu, out var v) ? BitCuaFloat(v) : null;
    /// <summary>
    /// The first entry becomes the title and the rest the items; h must hold at least one entry.
    /// </summary>
    internal static (string, string[], int[], string) TachHangTieuDe(string[] h, int dau) => (h[0], [.. h.Skip(1)], [0, 0, 0, dau, dau], "");
    /// <summary>
    /// Value tuples compare by content, so two maps with the same address, name and IdName yield
    /// equal keys.
    /// </summary>
    internal static (uint, string, string) KhoaCuaMap(OlsMap m) => (m.Addr, m.Name, m.IdName);
    private long SoPhanTuTruoc(long off, ref tw ngCanh)
    {
        // Byte distance from the map start; a position at or before the start has no elements
        // before it.
        long b = off - ngCanh.m.Addr;
        // Bit maps count eight elements per byte, and plain maps divide by the element size, with
        // at least 1. Both are capped at n. With Addr 100, off 110 and Elem 2, the result is 5.
        return b <= 0 ? 0 : Math.Min(ngCanh.n, ngCanh.m.Bit ? (b >= ngCanh.n ? ngCanh.n : b * 8) : b / Math.Max(1, ngCanh.m.Elem));
    }
    /// <summary>Row and column of the element at a linear index.</summary>
    private (long, long) HangCotPhanTu(long i, ref tw ngCanh) => ngCanh.m.ColumnDir ? (i % ngCanh.m.Rows, i / ngCanh.m.Rows) : (i / ngCanh.m.Cols, i % ngCanh.m.Cols);
    private void ChonOBang(long r, long c, ref tw ngCanh)
    {
        // Positions outside the map are ignored instead of throwing.
        if (r < 0 || c < 0 || r >= ngCanh.m.Rows || c >= ngCanh.m.Cols) return;
        // Mirrored maps flip the index, so with 4 columns and GuongCot set, column 0 selects
        // column 3.
        if (ngCanh.m.GuongCot) c = ngCanh.m.Cols - 1 - c;
        if (ngCanh.m.GuongHang) r = ngCanh.m.Rows - 1 - r;
        // The grid may hold fewer rows or columns than the map. Data cells start at grid column 1,
        // hence the +1.
        if (r >= _table.Rows.Count || c + 1 >= _table.Columns.Count) return;
        _table.Rows[(int)r].Cells[(int)c + 1].Selected = true;
        // Counts each cell actually selected, for the caller to read back from the context.
        ngCanh.so++;
    }
    /// <summary>What the assistant's map actions work on: the open project, its image and bytes, the history,
    /// the export plan, the open version and the export gate.</summary>
    private (OlsProject, LoadedImage, byte[], HoanDuongDuAn, SolbeVel.DinhDang.XuatTheoElement, string, System.Func<bool>) TrangThaiTroLy()
    {
        // Prefers the loaded version's image over the project's. With neither, the export plan is
        // null, but the other items are still returned.
        var anhTan = _img?.Image ?? _pr?.Image;
        return (_pr, _img, anhTan, HoanDuong,
                anhTan == null ? null : KeHoachXuat(anhTan),
                TenVersionDangMo(), ChotNguonXuat());
    }
    /// <summary>Whether a node holds anything but empty folders.</summary>
    internal static bool CoNoiDung(TreeNode n) => n.Nodes.Cast<TreeNode>().Any(x => x.Tag as string != "thumuc" || CoNoiDung(x));
    /// <summary>A muted label for a tool strip.</summary>
    internal static ToolStripLabel NhanThanhCongCu(string t, Color? c = null) => new(t) { ForeColor = c ?? ChromeMuted };
    #endregion
}
