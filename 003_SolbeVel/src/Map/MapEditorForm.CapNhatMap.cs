/*
 * Applies a CSV or JSON map table to the open project. Each row is either matched to an existing
 * map or turned into a new map definition. Every cell is compared with the current value, so only
 * differing cells produce edits, and all edits are gathered into one definition step. After a
 * confirmation, source checks, a write-reason check and a licence prompt, the step is applied and
 * pushed. The Doc* helpers each read one cell, return the old value when the cell is absent or
 * unchanged, and throw InvalidDataException on bad input, which the outer catch reports. The file
 * also opens the all-projects update dialog and its log file.
 */
using System.Globalization;
using System.Diagnostics;
using BeltaNix.App;
using SolbeVel.DinhDang;

namespace SolbeVel.Map
{
    partial class MapEditorForm : Form
    {
        // Update map properties from a CSV/JSON table. Only cells present in the table
        // change.
        internal bool CapNhatDanhSachMapTu(string path)
        {
            // Without a loaded project the method reports and returns false before touching the
            // file.
            if (_img?.DuAnRieng == null)
            { Bao("Update map list from CSV/JSON — open a MIROVIA project first."); return false; }
            // The project and map-source snapshot are taken before any dialog opens. KiemNguonSua
            // checks them again after each dialog, and a failed check returns false.
            var duAn = _duAn; var chotNguon = ChotMapNguon(_pr!.Maps);
            try
            {
                // The extension alone decides the format, compared case-insensitively; any other
                // extension throws, and the catch below turns that into a message.
                string ext = Path.GetExtension(path); bool json = ext.Equals(".json", StringComparison.OrdinalIgnoreCase);
                if (!json && !ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a .csv or .json map table.");
                // Ghep pairs each row with an existing map, or with null when the row matches no
                // map; the loop treats null as a request for a new map.
                var hang = DanhSachMapNhap.Ghep(_pr!, DanhSachMapNhap.DocTep(path, json));
                var buoc = new BuocDinhNghia();
                // A lookup rather than a dictionary keeps folders whose display paths collide, so
                // DocThuMuc can reject an ambiguous name instead of picking one.
                var thuMucDuAn = _pr!.ThuMuc.ToLookup(tm => CsvMaps.Dong(CsvMaps.ThuMuc(_pr!.ThuMuc, tm.ChiSo)), StringComparer.Ordinal);
                // Missing column or text equal to the current folder keeps the old index; an empty
                // name gives -1. Exactly one match gives that folder; no match keeps the old value
                // for a new map and throws for an existing one. Example: a name shared by two
                // folders makes Take(2) return length 2, which throws.
                int? DocThuMuc(Dictionary<string, string> o, int cu, bool mapMoi)
                {
                    if (!o.TryGetValue("FolderName", out string? ten) || ten == CsvMaps.Dong(CsvMaps.ThuMuc(_pr!.ThuMuc, cu))) return cu;
                    if (ten!.Length == 0) return -1;
                    var khop = thuMucDuAn[ten].Take(2).ToArray();
                    return khop.Length == 1 ? khop[0].ChiSo : khop.Length == 0 && mapMoi ? cu : throw new InvalidDataException(khop.Length == 0 ? $"Folder '{ten}' does not exist in the project." : $"Folder '{ten}' matches multiple folders in the project.");
                }
                // bo counts unmatched rows that cannot form a map. dia and id only catch
                // duplicates among the new maps of this table.
                int bo = 0; var dia = new HashSet<(uint, string)>(); var id = new HashSet<string>(StringComparer.Ordinal);
                foreach (var (map, o) in hang)
                {
                    if (map == null)
                    {
                        var moi = DanhSachMapNhap.TaoMapMoi(_pr!, o);
                        // A row TaoMapMoi cannot turn into a map is counted and skipped, not
                        // rejected.
                        if (moi == null) { bo++; continue; }
                        // A repeated (address, ID) pair, or a repeated non-empty ID, aborts the
                        // whole import; nothing has been applied at this point.
                        if (!dia.Add((moi.Addr, moi.IdName)) || moi.IdName.Length > 0 && !id.Add(moi.IdName))
                            throw new InvalidDataException("Duplicate new map address and ID, or duplicate new map ID.");
                        moi.ThuMuc = DocThuMuc(o, moi.ThuMuc, true)!.Value;
                        // The target index is the append position. Example: 10 maps with 2 already
                        // queued gives 12.
                        buoc.ThemVaoDanhSach.Add((moi, _pr!.Maps.Count + buoc.ThemVaoDanhSach.Count));
                        continue;
                    }
                    var sua = map.SaoNong();
                    sua.Name = DocChu(o, "Name", map.Name);
                    // The IdName column wins; the Id column is only the fallback when IdName is
                    // absent.
                    sua.IdName = DocChu(o, "IdName", DocChu(o, "Id", map.IdName));
                    sua.Comment = DocChu(o, "Comment", map.Comment);
                    sua.Desc = DocChu(o, "Fieldvalues.Name", map.Desc);
                    sua.Unit = DocChu(o, "Fieldvalues.Unit", map.Unit);
                    // The order column changes the meaning of the two metadata axes.
                    // It is required only for an inverse 2D map, whose axes swap.
                    bool doi2DMetadata = map.Type == 5 && TrucTheoThuTuLuu(o, "AxisMetadataOrder", o.ContainsKey("AxisX.DataSrc") || o.ContainsKey("AxisY.DataSrc"));
                    // The value columns swap only for an inverse 2D map with an embedded axis.
                    // AxisValuesOrder is mandatory only when a DataSrc column and a non-blank
                    // Values column are both present.
                    bool doi2DValueAlias = map.Type == 5 && (map.X?.Nhung == true || map.Y?.Nhung == true) &&
                        TrucTheoThuTuLuu(o, "AxisValuesOrder", (o.ContainsKey("AxisX.DataSrc") || o.ContainsKey("AxisY.DataSrc")) &&
                            (CoDiemTruc(o, "AxisX.Values") || CoDiemTruc(o, "AxisY.Values")));
                    // With a swapped metadata order, AxisY.* columns feed the column side and
                    // AxisX.* the row side. Example: on a swapped inverse 2D map, AxisY.Name
                    // renames sua.X.
                    string cotTrenRom = doi2DMetadata ? "AxisY." : "AxisX.", cotDungRom = doi2DMetadata ? "AxisX." : "AxisY.";
                    string diemTrenRom = doi2DValueAlias ? "AxisY.Values" : "AxisX.Values", diemDungRom = doi2DValueAlias ? "AxisX.Values" : "AxisY.Values";
                    sua.X = DocHienThiTruc(o, cotTrenRom, diemTrenRom, map.X);
                    sua.Y = DocHienThiTruc(o, cotDungRom, diemDungRom, map.Y);
                    // The ordinal axes read the same columns as X and Y, so one column set updates
                    // whichever of the pair exists.
                    sua.SoThuTuCot = DocHienThiTruc(o, cotTrenRom, diemTrenRom, map.SoThuTuCot);
                    sua.SoThuTuHang = DocHienThiTruc(o, cotDungRom, diemDungRom, map.SoThuTuHang);
                    // X is preferred over the ordinal axis. A changed visible direction is copied
                    // into GuongCot so the map-level flag follows the axis.
                    if ((sua.X ?? sua.SoThuTuCot)?.Guong != (map.X ?? map.SoThuTuCot)?.Guong)
                        sua.GuongCot = (sua.X ?? sua.SoThuTuCot)!.Guong;
                    if ((sua.Y ?? sua.SoThuTuHang)?.Guong != (map.Y ?? map.SoThuTuHang)?.Guong)
                        sua.GuongHang = (sua.Y ?? sua.SoThuTuHang)!.Guong;
                    // Labels may only be edited on a side that already has labels; a text axis
                    // cannot be created here.
                    if (!map.CotCoNhan && CoDiemTruc(o, cotTrenRom + "Labels") ||
                        !map.HangCoNhan && CoDiemTruc(o, cotDungRom + "Labels"))
                        throw new InvalidDataException("Labels can only update an existing text axis.");
                    if (map.CotCoNhan)
                    {
                        // The label axis's own bBackwards cell can override the direction taken
                        // from the numeric axis. When the result differs from map.GuongCot,
                        // DocNhanTruc reverses omitted labels.
                        sua.GuongCot = DocHuongNhan(o, cotTrenRom, sua.GuongCot);
                        sua.NhanCot = DocNhanTruc(o, cotTrenRom, map.NhanCot, map.Cols, sua.GuongCot != map.GuongCot);
                        sua.TenTrucNhanCot = DocChu(o, cotTrenRom + "Name", map.TenTrucNhanCot);
                        sua.DonViTrucNhanCot = DocChu(o, cotTrenRom + "Unit", map.DonViTrucNhanCot);
                    }
                    if (map.HangCoNhan)
                    {
                        sua.GuongHang = DocHuongNhan(o, cotDungRom, sua.GuongHang);
                        sua.NhanHang = DocNhanTruc(o, cotDungRom, map.NhanHang, map.Rows, sua.GuongHang != map.GuongHang);
                        sua.TenTrucNhanHang = DocChu(o, cotDungRom + "Name", map.TenTrucNhanHang);
                        sua.DonViTrucNhanHang = DocChu(o, cotDungRom + "Unit", map.DonViTrucNhanHang);
                    }
                    // Existing maps must name an existing folder; the false flag turns an unknown
                    // name into an error.
                    sua.ThuMuc = DocThuMuc(o, map.ThuMuc, false)!.Value;
                    sua.Factor = DocSo(o, "Fieldvalues.Factor", map.Factor);
                    sua.Offset = DocSo(o, "Fieldvalues.Offset", map.Offset);
                    sua.ValueRangeMin = DocSo(o, "ValueRangeMin", map.ValueRangeMin);
                    sua.ValueRangeMax = DocSo(o, "ValueRangeMax", map.ValueRangeMax);
                    // Nullable.Equals treats two nulls as equal. The range is validated only when
                    // it changed, so an untouched stored range is accepted as is.
                    bool doiVung = !Nullable.Equals(sua.ValueRangeMin, map.ValueRangeMin) || !Nullable.Equals(sua.ValueRangeMax, map.ValueRangeMax);
                    if (doiVung) DanhSachMapNhap.KiemVung(sua.ValueRangeMin, sua.ValueRangeMax);
                    // Precision is compared as invariant text, and only differing text is parsed,
                    // limited to 0..16.
                    if (o.TryGetValue("Precision", out string? soChu) && soChu != map.Precision.ToString(CultureInfo.InvariantCulture))
                        sua.Precision = DanhSachMapNhap.DocSoNguyen("Precision", soChu, 0, 16);
                    // DocMa accepts the stored value even outside 1..4 or 0..3; a new value must
                    // lie in range.
                    sua.ViewMode = (int)DocMa(o, "ViewMode", (uint)map.ViewMode, 1, 4);
                    sua.RightSide = DocMa(o, "RWin", map.RightSide, 0, 3);
                    sua.Signed = DocCo(o, "bSigned", map.Signed);
                    sua.NghichDao = DocCo(o, "bReciprocal", map.NghichDao);
                    sua.Delta = DocCo(o, "bDelta", map.Delta);
                    sua.PhanTram = DocCo(o, "bPercent", map.PhanTram);
                    sua.BoHeSo = DocCo(o, "bOriginal", map.BoHeSo);
                    // The marker is parsed only when its text differs from the stored number.
                    if (o.TryGetValue("Marker", out string? markerChu) && markerChu != map.SoMarker.ToString(CultureInfo.InvariantCulture))
                        sua.SoMarker = DanhSachMapNhap.DocMarker(markerChu);
                    // Zero is rejected only as a new factor; a map that already has factor 0 keeps
                    // loading.
                    if (sua.Factor != map.Factor && sua.Factor == 0)
                        throw new InvalidDataException("Fieldvalues.Factor cannot be zero.");
                    // Flipping signed or reciprocal is refused on float, bit or unreadable maps,
                    // even if the map already has the flag.
                    if ((sua.Signed != map.Signed || sua.NghichDao != map.NghichDao) &&
                        (map.Float || map.Bit || map.KhongDocDuoc != null))
                        throw new InvalidDataException("Signed and reciprocal flags can only be changed on supported integer maps.");
                    // Example: setting bReciprocal to 1 on a map with offset 5 throws. A
                    // reciprocal map whose flag and offset are both unchanged is left alone.
                    if (sua.NghichDao && (sua.NghichDao != map.NghichDao || sua.Offset != map.Offset) && sua.Offset != 0)
                        throw new InvalidDataException("Fieldvalues.Offset must be zero for a reciprocal map.");
                    // Labels and axes are compared by reference because the helpers return the old
                    // instance when nothing changed. Any new instance counts as an edit.
                    bool doiThuocTinh = sua.Name != map.Name || sua.IdName != map.IdName || sua.Comment != map.Comment ||
                        sua.Desc != map.Desc || sua.Unit != map.Unit || sua.Factor != map.Factor || sua.Offset != map.Offset ||
                        sua.Precision != map.Precision || sua.ViewMode != map.ViewMode || sua.RightSide != map.RightSide ||
                        sua.Signed != map.Signed || sua.NghichDao != map.NghichDao || sua.Delta != map.Delta || sua.PhanTram != map.PhanTram ||
                        sua.BoHeSo != map.BoHeSo || sua.SoMarker != map.SoMarker || sua.ThuMuc != map.ThuMuc || doiVung ||
                        sua.GuongCot != map.GuongCot || sua.GuongHang != map.GuongHang ||
                        !ReferenceEquals(sua.NhanCot, map.NhanCot) || !ReferenceEquals(sua.NhanHang, map.NhanHang) ||
                        !ReferenceEquals(sua.X, map.X) || !ReferenceEquals(sua.Y, map.Y) ||
                        !ReferenceEquals(sua.SoThuTuCot, map.SoThuTuCot) || !ReferenceEquals(sua.SoThuTuHang, map.SoThuTuHang) ||
                        sua.TenTrucNhanCot != map.TenTrucNhanCot || sua.DonViTrucNhanCot != map.DonViTrucNhanCot ||
                        sua.TenTrucNhanHang != map.TenTrucNhanHang || sua.DonViTrucNhanHang != map.DonViTrucNhanHang;
                    // Phien keeps the live map, a SaoNong snapshot of it, and the edited value.
                    // Rows without differences add nothing.
                    if (doiThuocTinh) buoc.Phien.Add((map, map.SaoNong(), sua));
                }
                int soCapNhat = buoc.Phien.Count, soThem = buoc.ThemVaoDanhSach.Count;
                string bo1 = bo == 0 ? "" : $" {bo} unmatched row(s) lack the columns required to create a map.";
                // A table that changes nothing still counts as success and reports the skipped
                // rows.
                if (soCapNhat + soThem == 0) { Bao(CAP_NHAT_MAP + " — no map changes." + bo1); return true; }
                string mucXacNhan = $"Update properties of {soCapNhat} map(s) and create {soThem} map definition(s)?{bo1}\n\n" +
                    "Existing maps receive text properties, scaling, value range, view settings, markers and folder assignment. " +
                    "New maps use existing folders when available. ECU bytes are kept as they are and editing values in the new maps is locked.";
                // When XacNhanCapNhatDanhSachMapThay is set, it replaces the message box. Cancel
                // returns false with the project untouched.
                if (!(XacNhanCapNhatDanhSachMapThay?.Invoke(mucXacNhan)
                        ?? MessageBox.Show(this, mucXacNhan, CAP_NHAT_MAP, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK))
                    return false;
                if (!KiemNguonSua(duAn, chotNguon, CAP_NHAT_MAP)) return false;
                // LyDoGhi returns a reason when a raw edit is not allowed now; any reason stops
                // the import.
                string? ly1 = LyDoGhi(ViecGhi.SuaTho);
                if (ly1 != null) { Bao(CAP_NHAT_MAP + " — " + ly1); return false; }
                // The editor window remains visible while its modal licence dialog is
                // open. Return from that dialog without a save or undo step.
                var cho = GiayPhepApp.Hoi("Edit map properties");
                if (!cho.Mo) { Bao(CAP_NHAT_MAP + " — " + cho.Cau); return false; }
                // The licence dialog is modal as well, so the source is checked again after it
                // closes.
                if (!KiemNguonSua(duAn, chotNguon, CAP_NHAT_MAP)) return false;
                buoc.Nhan = $"{soCapNhat} map(s) updated, {soThem} map(s) created from CSV/JSON";
                // If applying fails, the step is never pushed, so no half-applied change enters
                // the history.
                if (!ApBuocDinhNghia(buoc, false)) return false;
                DayBuocDinhNghia(buoc, true);
                UpdateStatus();
                Bao(CAP_NHAT_MAP + $" — updated {soCapNhat} map(s), created {soThem} map definition(s)." + bo1);
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
            { Bao(CAP_NHAT_MAP + " — " + ex.Message); return false; }
        }

        /// <summary>
        /// A missing order cell means no swap, unless the caller says the column is required; then
        /// it throws.
        /// </summary>
        private static bool TrucTheoThuTuLuu(Dictionary<string, string> o, string cot, bool batBuoc)
        {
            bool? doi = DanhSachMapNhap.DocThuTuTruc(o, cot);
            return doi ?? (batBuoc ? throw new InvalidDataException(cot + " is required for an inverse 2D map.") : false);
        }

        /// <summary>
        /// A whitespace-only cell counts as absent.
        /// </summary>
        private static bool CoDiemTruc(Dictionary<string, string> o, string cot)
            => o.TryGetValue(cot, out string? v) && !string.IsNullOrWhiteSpace(v);

        private static string[] DocNhanTruc(Dictionary<string, string> o, string tienTo, string[] cu, int soDiem, bool dao)
        {
            // When the visible axis direction changes, preserve the captioned point
            // pairs by reversing omitted columns.
            string cot = tienTo + "Labels";
            // A blank cell counts as omitted. Omitted labels keep the old array instance unless
            // the direction flipped.
            if (!o.TryGetValue(cot, out string? chu) || string.IsNullOrWhiteSpace(chu))
                return dao ? Enumerable.Reverse(cu).ToArray() : cu;
            var nhan = DanhSachMapNhap.DocNhanTruc(cot, chu, soDiem);
            // Returning the old instance for equal labels lets the caller's ReferenceEquals check
            // see no change.
            return nhan.SequenceEqual(cu) ? cu : nhan;
        }

        /// <summary>
        /// Only 0 or 1 is accepted; blank or missing keeps the old direction.
        /// </summary>
        private static bool DocHuongNhan(Dictionary<string, string> o, string tienTo, bool cu)
        {
            string cot = tienTo + "bBackwards";
            return o.TryGetValue(cot, out string? chu) && !string.IsNullOrWhiteSpace(chu)
                ? DanhSachMapNhap.DocSoNguyen(cot, chu, 0, 1) == 1 : cu;
        }

        /// <summary>Update one table column and its values. Graph/binding metadata stays unchanged.</summary>
        private OlsAxis? DocHienThiTruc(Dictionary<string, string> o, string tienTo, string cotDiem, OlsAxis? cu)
        {
            // A map without this axis keeps null, and its columns are ignored.
            if (cu == null) return null;
            string ten = DocChu(o, tienTo + "Name", cu.Name);
            string unit = DocChu(o, tienTo + "Unit", cu.Unit);
            int digit = cu.Precision;
            // An empty or unchanged precision keeps the stored one; a new value may be -1..16.
            if (o.TryGetValue(tienTo + "Precision", out string? digitText) && digitText.Length > 0 &&
                digitText != cu.Precision.ToString(CultureInfo.InvariantCulture))
                digit = DanhSachMapNhap.DocSoNguyen(tienTo + "Precision", digitText, -1, 16);
            // The nullable DocSo overload starts from a non-null old value, so .Value always has a
            // value, and a blank cell keeps it.
            double scale = DocSo(o, tienTo + "Factor", (double?)cu.Factor).Value, offset = DocSo(o, tienTo + "Offset", (double?)cu.Offset).Value;
            bool scalingChanged = scale != cu.Factor || offset != cu.Offset;

            // Only ROM axes can switch source, and only between supported ROM sources.
            uint sourceOld = cu.Nhung ? 4u : cu.DataSrc, source = sourceOld;
            // An embedded axis is treated as source 4 here, so a DataSrc of 4 on such an axis
            // counts as unchanged.
            if (o.TryGetValue(tienTo + "DataSrc", out string? sourceText) && !string.IsNullOrWhiteSpace(sourceText))
                source = DocMa(o, tienTo + "DataSrc", source, 0, 7);
            bool sourceChanged = source != sourceOld;
            // Only non-embedded axes whose source is 1, 2, 3 or 5 may be rebound; the checks below
            // all depend on this.
            bool movable = !cu.Nhung && cu.DataSrc is 1 or 2 or 3 or 5;
            if (sourceChanged && (!movable || source is not (1 or 2 or 3 or 5)))
                throw new InvalidDataException(tienTo + "DataSrc can only switch between supported ROM sources.");
            bool signed = cu.Signed;
            if (o.TryGetValue(tienTo + "bSigned", out string? signedText) && !string.IsNullOrWhiteSpace(signedText))
                signed = DanhSachMapNhap.DocSoNguyen(tienTo + "bSigned", signedText, 0, 1) == 1;
            // Signedness changes need a movable axis, and source 2 cannot become signed.
            if (signed != cu.Signed && (!movable || source == 2 && signed))
                throw new InvalidDataException(tienTo + "bSigned cannot change signedness for this axis source.");
            bool guong = DocHuongNhan(o, tienTo, cu.Guong);
            // An ordinal axis (non-embedded, Elem 0, DataSrc 0) may flip direction, since it is
            // rebuilt by FillOrdinalAxis.
            bool ordinal = !cu.Nhung && cu.Elem == 0 && cu.DataSrc == 0;
            if (guong != cu.Guong && !movable && !cu.Nhung && !ordinal)
                throw new InvalidDataException(tienTo + "bBackwards requires a supported numeric axis.");
            uint addr = cu.Addr;
            // The address text is trimmed before parsing; a parse failure throws rather than
            // keeping the old address.
            if (o.TryGetValue(tienTo + "DataAddr", out string? addrText) && !string.IsNullOrWhiteSpace(addrText) &&
                !DanhSachMapNhap.DocDiaChi(addrText.Trim(), out addr))
                throw new InvalidDataException(tienTo + "DataAddr is invalid.");
            bool addrChanged = addr != cu.Addr;
            if (addrChanged && !movable)
                throw new InvalidDataException(tienTo + "DataAddr can only move a ROM axis.");
            uint org = cu.DataOrg;
            if (o.TryGetValue(tienTo + "DataOrg", out string? orgText) && !string.IsNullOrWhiteSpace(orgText))
                org = DocMa(o, tienTo + "DataOrg", org, 1, 7);
            bool orgChanged = org != cu.DataOrg;
            // DocMa already limits new values to 1..7. The range test still matters when the
            // stored value is outside it.
            if (orgChanged && (!movable || org < 1 || org > 7))
                throw new InvalidDataException(tienTo + "DataOrg requires a supported ROM axis format.");
            int boQua = cu.BoQua;
            if (o.TryGetValue(tienTo + "SkipBytes", out string? skipText) && !string.IsNullOrWhiteSpace(skipText))
                boQua = DanhSachMapNhap.DocSoNguyen(tienTo + "SkipBytes", skipText, 0, 64);
            bool skipChanged = boQua != cu.BoQua;
            if (skipChanged && !movable)
                throw new InvalidDataException(tienTo + "SkipBytes requires a ROM axis.");
            // Sources 2 and 3 need DataOrg 1, source 2 must be unsigned, and SkipBytes must be 0
            // except for source 1. Example: switching to source 3 with DataOrg 2 throws.
            if ((sourceChanged || orgChanged || skipChanged) &&
                (source is 2 or 3 && org != 1 || source == 2 && signed || source != 1 && boQua != 0))
                throw new InvalidDataException(tienTo + "DataSrc, DataOrg, bSigned and SkipBytes are incompatible.");
            // Any of these changes means the point values must be recomputed or rebound, not only
            // relabelled.
            bool binding = sourceChanged || scalingChanged || signed != cu.Signed || guong != cu.Guong || addrChanged || orgChanged || skipChanged;
            double[]? doiDiem = null;
            // Values are read only for embedded axes, with the point count fixed by cu.Count.
            // Equal numbers still count as new when scaling or direction changed.
            if (cu.Nhung && CoDiemTruc(o, cotDiem))
            {
                double[] input = DanhSachMapNhap.DocDiemTruc(cotDiem, o[cotDiem], cu.Count);
                if (scalingChanged || guong != cu.Guong || !input.SequenceEqual(cu.Values)) doiDiem = input;
            }
            // An unchanged axis returns cu itself, which the caller detects by reference.
            if (ten == cu.Name && unit == cu.Unit && digit == cu.Precision && !binding && doiDiem == null) return cu;
            var sua = cu.SaoDocLap(); sua.Name = ten; sua.Unit = unit; sua.Precision = digit;
            if (doiDiem != null) sua.Values = doiDiem;
            if (binding)
            {
                // Factor and offset are validated only when a rebind happens, so a stored bad
                // factor is left as is.
                if (scale == 0 || !double.IsFinite(scale) || !double.IsFinite(offset))
                    throw new InvalidDataException(tienTo + "Factor and Offset require finite values and a nonzero factor.");
                sua.Factor = scale;
                sua.Offset = offset;
                sua.Signed = signed;
                sua.Guong = guong;
                sua.Addr = addr;
                sua.BoQua = boQua;
                if (sourceChanged) sua.DataSrc = source;
                if (orgChanged)
                {
                    // Element size follows the organisation: 1 gives 1 byte, 2–3 give 2, 4–7 give
                    // 4.
                    sua.DataOrg = org;
                    // ROM descriptor byte size from the table order.
                    sua.Elem = org == 1 ? 1 : org <= 3 ? 2 : 4;
                    (sua.Be, sua.Float) = Ols.ToChuc(org);
                }
                // Embedded axes return early; their points come from the table, not from the
                // image.
                if (cu.Nhung)
                {
                    // An embedded axis carries raw point data, so rescaling needs an
                    // updated value column. It is never reconstructed from a raw axis.
                    if (scalingChanged && doiDiem == null)
                        throw new InvalidDataException(tienTo + "Values is required when changing scaling on an embedded axis.");
                    if (guong != cu.Guong && doiDiem == null)
                        // Reversing a visible ramp converts the same raw points between
                        // opposite directions.
                        Array.Reverse(sua.Values!);
                    return sua;
                }
                // Ordinal axes are regenerated; other ROM axes are read back from the image with
                // the new binding.
                if (ordinal)
                    Ols.FillOrdinalAxis(sua);
                else
                {
                    int old = sua.Elem;
                    // The read needs element size 1, 2 or 4, a step no smaller than the element,
                    // and the whole span inside the image. The long cast keeps Addr plus length
                    // from wrapping around in uint.
                    if (old is 1 or 2 or 4 && sua.Buoc >= sua.Elem &&
                        (long)sua.Addr + sua.DoDaiByte <= _pr!.Image.Length)
                        Ols.FillAxis(sua, _pr.Image, sua.Be);
                    else
                        throw new InvalidDataException(tienTo + "ROM axis cannot be read from the image.");
                }
                // A factor or offset that passed the finite check can still overflow the raw
                // points, so the results are checked.
                if (sua.Values!.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException(tienTo + "scaling produces non-finite axis values.");
            }
            return sua;
        }

        /// <summary>
        /// Non-numeric text is passed to CsvMaps.MaCot. NumberStyles.None rejects signs and spaces.
        /// A stored value is accepted even out of range. Example: RWin "9" with max 3 throws unless
        /// the map already has 9.
        /// </summary>
        private static uint DocMa(Dictionary<string, string> o, string cot, uint cu, uint min, uint max)
        {
            if (!o.TryGetValue(cot, out string? chu)) return cu;
            if (!uint.TryParse(chu, NumberStyles.None, CultureInfo.InvariantCulture, out uint ma))
                return CsvMaps.MaCot(cot, chu);
            return ma == cu || ma >= min && ma <= max ? ma : throw new InvalidDataException("Unsupported " + cot + " in the map table.");
        }

        /// <summary>
        /// Any present cell must parse as 0 or 1.
        /// </summary>
        private static bool DocCo(Dictionary<string, string> o, string cot, bool cu)
            => !o.TryGetValue(cot, out string? chu) ? cu : DanhSachMapNhap.DocSoNguyen(cot, chu, 0, 1) == 1;

        /// <summary>
        /// Text equal to the formatted old value keeps the exact old double, so a round-trip
        /// through CsvMaps.So cannot alter it.
        /// </summary>
        private static double DocSo(Dictionary<string, string> o, string cot, double cu)
            => o.TryGetValue(cot, out string? chu) && chu != CsvMaps.So(cu) ? DanhSachMapNhap.DocSoThuc(cot, chu) : cu;

        /// <summary>
        /// A blank cell keeps the old value, so this helper never clears a nullable value to null.
        /// </summary>
        private static double? DocSo(Dictionary<string, string> o, string cot, double? cu)
            => !o.TryGetValue(cot, out string? chu) || string.IsNullOrWhiteSpace(chu) ||
                cu.HasValue && chu == CsvMaps.So(cu.Value) ? cu : DanhSachMapNhap.DocSoThuc(cot, chu);

        /// <summary>
        /// The cell is compared with the table form of the old text; changed text has "&lt;br&gt;"
        /// turned back into line breaks.
        /// </summary>
        private static string DocChu(Dictionary<string, string> o, string cot, string cu)
            => !o.TryGetValue(cot, out string? chu) || chu == CsvMaps.Dong(cu)
                ? cu : chu.Replace("<br>", "\n", StringComparison.Ordinal);

        internal void MoCapNhatDuAn()
            => MoCapNhatDuAn(null, null);

        internal void MoCapNhatDuAn(IReadOnlyList<KhoProject.MucKho>? chon,
            IWin32Window? chu)
        {
            // The dialog starts from the remembered options, or defaults, and knows whether a log
            // exists and how many projects were selected.
            var hop = new HopCapNhatDuAn(_nhoCapNhatDuAn ?? new TuyChonCapNhatDuAn(),
                File.Exists(KhoProject.NhatKyCapNhat), chon?.Count);
            try
            {
                // When MoNhatKyCapNhatThay is set, it replaces opening the log file.
                hop.MoNhatKyThay = MoNhatKyCapNhatThay ?? MoFileNhatKy;
                var xacNhan = HopCapNhatDuAnThay?.Invoke(hop) ?? hop.ShowDialog(chu ?? this);
                // Options are remembered on OK or Yes, but only OK runs the update below.
                if ((xacNhan == DialogResult.OK || xacNhan == DialogResult.Yes) && hop.KetQua != null) _nhoCapNhatDuAn = hop.KetQua.SaoChep();
                if (xacNhan != DialogResult.OK || hop.KetQua == null) return;
                // The explorer's checked set travels with the options; when chon is
                // null, no set is passed.
                var chonTen = chon == null ? null : new HashSet<string>(
                    chon.Select(m => m.Ten), StringComparer.OrdinalIgnoreCase);
                // A null chonTen tells CapNhatDuAnTu that no explorer selection applies.
                CapNhatDuAnTu(hop.KetQua, chonTen, chu);
            }
            finally { hop.Dispose(); }
        }

        private void MoFileNhatKy(string duongDan)
        {
            try
            {
                // UseShellExecute opens the log with its associated program. The returned Process
                // is disposed immediately, and start errors become a message, not an exception.
                var chay = new ProcessStartInfo(duongDan) { UseShellExecute = true };
                Process.Start(chay)?.Dispose();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            { Bao("Update all projects — could not open the log file " + duongDan + ": " + ex.Message); }
        }
    }
}
