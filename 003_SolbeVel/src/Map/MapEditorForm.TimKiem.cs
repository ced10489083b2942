using SolbeVel.SoSanh;
using BeltaNix.App;
using System.IO.Compression;
using System.Text.Json;
namespace SolbeVel.Map;
sealed partial class MapEditorForm : Form
{
        internal IReadOnlyList<OlsMap> SearchDanhSachMap => (IReadOnlyList<OlsMap>?)_pr?.Maps ?? Array.Empty<OlsMap>();
        internal bool SearchMapTrongThuMucDong(OlsMap m) {
            // A map that has no tree node is reported as not hidden.
            if (m is null || !_node.TryGetValue(m, out var nut)) return false;
            if (DongChoNap(nut)) return true;
            // The map counts as hidden if it is still lazy-loaded or any ancestor folder is
            // collapsed.
            for (var cha = nut.Parent; cha is not null; cha = cha.Parent)
                if (!cha.IsExpanded) return true;
            return false;
        }
        internal void SearchChonMaps(IEnumerable<OlsMap> maps) {
            _chonCay.Clear(); _dongBoChon = null;
            var cac = new List<TreeNode>();
            foreach (var m in maps ?? Enumerable.Empty<OlsMap>())
                if (_node.TryGetValue(m, out var n)) cac.Add(n);
            // Lazy nodes are loaded inside a single redraw before they are selected, so the
            // selection refers to materialised nodes.
            if (cac.Any(DongChoNap))
                TrongMotLanVe(() => { foreach (var n in cac) NapDenNut(n); });
            foreach (var n in cac) _chonCay.Add(n);
            // The first selected node becomes the anchor for later shift-range selection. The set
            // is empty when no map was found.
            _mocChonCay = _chonCay.FirstOrDefault();
            _tree?.Invalidate();
            CapNhatNutChepMap();
        }
        internal void SearchDenMap(OlsMap m) {
            // A map whose address lies past the end of the image is ignored instead of jumping
            // there.
            if (m is null || _hex is null || _pr?.Image is null || m.Addr >= _pr.Image.Length) return;
            ShowPage(0);
            _hex.GotoOffset(m.Addr, 0);
        }
        void DoSearch() {
            if (_pr is null || _pr.Image is null || _pr.Image.Length == 0) { _wb.Log("No file is open — nothing to search."); return; }
            var f = HopTim();
            f.MoLai();
            if (!f.Visible) f.Show(this);
            f.BringToFront();
            f.OTim.Focus();
        }
        internal void DoTimTiep(int d) {
            if (_search is not null && !_search.IsDisposed && _search.CoKetQua) Bao(_search.TimTiep(d));
            else DoSearch();
        }
        internal void DoTimVungChon() {
            if (_pr is null || _pr.Image is null || _pr.Image.Length == 0) { Bao("Find ▸ Selection: open a project first."); return; }
            var gt = SearchGiaTriVungChon();
            if (gt is null) { Bao("Find ▸ Selection: select an area in the hexdump first — its values are searched for."); return; }
            Bao(HopTim().TimVungChon(gt));
        }
        internal void DoBatDauTim() {
            if (_pr is null || _pr.Image is null || _pr.Image.Length == 0) { Bao("Start search: open a project first."); return; }
            var f = HopTim();
            using var hop = new HopThamSoTim(f.Tu.Text, f.Den.Text, f.Len.Text, f.Xuong.Text);
            // The injected handler, when set, replaces the modal dialog so the flow can run
            // without UI.
            if ((HopThamSoTimThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK) return;
            f.DatThamSo(hop.Tu.Text, hop.Den.Text, hop.Len.Text, hop.Xuong.Text);
            Bao(f.CoChuTim ? f.TimTiep(1) : "Start search: enter a search text in the Find dialog (Ctrl+F) first.");
        }
        internal void TimDuAnGiong() => TimDuAnGiong(null);

        /// <summary>Opens the project store dialog: every entry is compared with the fingerprint of
        /// the current image and with its ECU properties (software version, production and control
        /// unit numbers); the chosen file and version are then opened.</summary>
        /// <param name="xong">run when the dialog is cancelled or there is no image; otherwise passed
        /// on to the opening of the chosen file.</param>
        void TimDuAnGiong(Action xong) {
            if (_img is null) { xong?.Invoke(); return; }
            var d = KhoProject.DuLieuSo(_img);
            var vt = VanTayGiong.Tinh(d);
            var tp = _img.Project?.ThuocTinh;
            var cua = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["EcuSoftwareVersion"] = tp?.EcuSoftwareVersion,
                ["EcuProdNr"] = tp?.EcuProdNr,
                ["EcuStgNr"] = tp?.EcuStgNr,
            };
            List<KhoProject.MucKho> ds;
            try { ds = KhoProject.DanhSach(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _wb.Log("Could not read the project store (" + e.Message + ").");
                ds = new List<KhoProject.MucKho>(); }
            string tepChon; int verChon; List<string> chon;
            using (var hop = new HopMoDuAn(ds, p => DuAnCuaDuongDan(p) is not null, KhoProject.Goc, "Default",
                (m, nguong) => KhoProject.SoVoi(vt, d, m, nguong), (m, khoa) => TrungO(cua, m, khoa))) {
                hop.DocLaiKho = KhoProject.DanhSach;
                var kq = HopMoDuAnThay?.Invoke(hop) ?? hop.ShowDialog(this);
                // The dialog settings are saved whatever the result, including on cancel.
                hop.LuuCauHinh(_wb.Log);
                if (kq != DialogResult.OK || string.IsNullOrEmpty(hop.TepChon)) { xong?.Invoke(); return; }
                tepChon = hop.TepChon; verChon = hop.VersionChon; chon = hop.CacTepChon.ToList();
            }
            MoTuHopKho(tepChon, verChon, chon, xong);
        }
        internal static bool TrungO(IReadOnlyDictionary<string, string> cua, KhoProject.MucKho m, string khoa) {
            // Only keys listed in KHOA_TRUNG are compared. A null dictionary, entry or key never
            // counts as a match.
            if (cua is null || m?.ThuocTinh is null || khoa is null || Array.IndexOf(KHOA_TRUNG, khoa) < 0) return false;
            string a = cua.TryGetValue(khoa, out var va) ? va?.Trim() : null, b = m.ThuocTinh.TryGetValue(khoa, out var vb) ? vb?.Trim() : null;
            // Values are trimmed before an ordinal comparison. An empty current value never
            // matches, so two blank fields are not reported as equal.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);
        }
        internal static bool TrungThuocTinh(IReadOnlyDictionary<string, string> cua, KhoProject.MucKho m)
            => KHOA_TRUNG.Any(k => TrungO(cua, m, k));
        internal void MoTimTrung() {
            if (_pr is null) { Bao("Find duplicate objects — no project is open."); return; }
            using var hop = new HopTimTrung();
            if ((HopTimTrungThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || !hop.MapTrung.Checked) return;
            TimMapTrung(hop.ChiDiaChiCo.Checked, hop.CungThuMuc.Checked);
        }
        internal int TimMapTrung(bool chiDiaChiCo, bool cungThuMuc) {
            if (_pr is null) return 0;
            // gốc trước rồi mới các bản ghi phụ — để trong cặp trùng, bản gốc là bên "còn lại"
            var cac = ThuTuBanGhi(_pr.Maps.Where(m => m.Gen != 1));
            var xoa = new List<OlsMap>();
            int soCap = 0;
            bool coHetThayThe = false;
            // Each map is compared only with earlier maps that are not already queued for
            // deletion. With three identical maps A, B, C, B matches A (1 pair), and C matches A
            // and B (2 pairs), so soCap is 3 and two maps are offered for deletion.
            for (int i = 1; i < cac.Count; i++) {
                OlsMap? giong = null;
                int soBan = 0;
                for (int j = 0; j < i; j++)
                    if (!xoa.Contains(cac[j]) && MapTrung(cac[j], cac[i], chiDiaChiCo, cungThuMuc)) { soBan++; giong ??= cac[j]; }
                if (soBan == 0) continue;
                soCap += soBan;
                // After "yes to all", every later duplicate is queued without asking. "No to all"
                // or cancel stops the scan, but maps already queued are still deleted below.
                if (coHetThayThe) xoa.Add(cac[i]);
                else {
                    var kq = HoiMapTrung(CauHoiMapTrung(giong!));
                    if (kq == TraLoiTrung.Co || kq == TraLoiTrung.CoHet) xoa.Add(cac[i]);
                    if (kq == TraLoiTrung.CoHet) coHetThayThe = true;
                    if (kq == TraLoiTrung.KhongHet || kq == TraLoiTrung.Huy) break;
                }
            }
            int xoaDuoc = 0;
            if (xoa.Count > 0) {
                XoaMapKhongHoi(xoa);
                // Maps still in the project after XoaMapKhongHoi count as not deleted, and the
                // message points to the status bar for the reason.
                xoaDuoc = xoa.Count(m => _pr is null || !_pr.Maps.Contains(m));
            }
            string dong = soCap + " doublette(s) were found." + (xoaDuoc < xoa.Count ? " " + (xoa.Count - xoaDuoc) + " were not deleted — the reason is in the status bar." : "");
            _wb.Log("Find duplicate objects: " + dong + (xoaDuoc > 0 ? " " + xoaDuoc + " deleted." : ""));
            if (BaoTimTrungThay is not null) BaoTimTrungThay(dong);
            else MessageBox.Show(this, dong, "MIROVIA Tune", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return soCap;
        }
        /// <summary>Thứ tự quét: bản ghi gốc (RecordAt &gt; 0) trước các bản ghi phụ (RecordAt &lt;= 0),
        /// rồi theo vị trí trong tệp — trong một cặp trùng, bản gốc luôn là bên được giữ lại, bất kể
        /// thứ tự khai báo trong tệp .ols.</summary>
        internal static List<OlsMap> ThuTuBanGhi(IEnumerable<OlsMap> maps)
            => maps.OrderBy(m => m.RecordAt <= 0 ? 1 : 0).ThenBy(m => m.RecordAt > 0 ? m.RecordAt : 0).ToList();
        TraLoiTrung HoiMapTrung(string cau) {
            if (HoiMapTrungThay is not null) return HoiMapTrungThay(cau);
            using var hop = new HopMapTrung(cau, false, false);
            hop.ShowDialog(this);
            return hop.TraLoi;
        }
        internal string CauHoiMapTrung(OlsMap m) {
            // For Type 5 the row and column counts are swapped in the shown size, so the question
            // shows the same WxH the user sees elsewhere.
            int cot = m.Type == 5 ? m.Rows : m.Cols, hang = m.Type == 5 ? m.Cols : m.Rows;
            // The shown address is BaseAddr + Addr when an image is loaded and the raw Addr
            // otherwise. For example, base 0x80000000 and Addr 0x1234 gives 0x80001234.
            return "This map was found more than once:\n0x" + ((ulong?)_img?.BaseAddr + m.Addr ?? m.Addr).ToString("X")
                + " " + m.Name + " (" + cot + "x" + hang + ")\n\nDo you want to delete one of it?";
        }
        /// <summary>Hai map coi là trùng? Luôn so địa chỉ, kích thước, kiểu, cách đọc giá trị và dạng
        /// trục; tuỳ chọn: cùng thư mục nhóm. Khi không chỉ so địa chỉ: cùng tên/mô tả/ĐVT/hệ số/dấu/
        /// ghi chú, và mô tả trục X/Y cũng phải khớp.</summary>
        internal static bool MapTrung(OlsMap a, OlsMap b, bool chiDiaChiCo, bool cungThuMuc) {
            if (a is null || b is null || ReferenceEquals(a, b)) return false;
            if (a.Addr != b.Addr || a.Rows != b.Rows || a.Cols != b.Cols || KieuChuan(a) != KieuChuan(b)) return false;
            if (a.Elem != b.Elem || a.Be != b.Be || a.Float != b.Float || a.Bit != b.Bit || a.ColumnDir != b.ColumnDir) return false;
            // dạng trục (X/Y) quyết định cách đọc toạ độ của map,
            // nên luôn phải khớp, không phụ thuộc tuỳ chọn "cùng tên".
            if (!TrucCo(a.X, b.X) || !TrucCo(a.Y, b.Y)) return false;
            if (cungThuMuc && a.ThuMuc != b.ThuMuc) return false;
            if (chiDiaChiCo) return true;
            return a.Name == b.Name && a.Desc == b.Desc && a.Unit == b.Unit && a.IdName == b.IdName
                && a.Factor.Equals(b.Factor) && a.Offset.Equals(b.Offset) && a.Signed == b.Signed
                && a.NghichDao == b.NghichDao && a.Comment == b.Comment
                && TrucMoTa(a.X, b.X) && TrucMoTa(a.Y, b.Y);
        }
        /// <summary>
        /// A Type of 0 is normalised from the shape before comparing. A 1xN or Nx1 map with Count
        /// &lt;= 1 becomes 2, any other single row or column becomes 3, and a full grid becomes 4.
        /// This way an unset type still matches an explicit one of the same shape.
        /// </summary>
        static uint KieuChuan(OlsMap m) => m.Type != 0 ? m.Type : (m.Rows <= 1 || m.Cols <= 1) ? (m.Count <= 1 ? 2u : 3u) : 4u;
        static bool TrucCo(OlsAxis? a, OlsAxis? b) {
            if (a is null || b is null) return a is null && b is null;
            // A DataSrc of 0 or below is treated as 1, so an unset source equals source 1.
            if (Math.Max(1, a.DataSrc) != Math.Max(1, b.DataSrc) || a.Elem != b.Elem || a.Be != b.Be || a.Float != b.Float
                || a.Count != b.Count || a.BoQua != b.BoQua || a.Guong != b.Guong || a.Nhung != b.Nhung || a.Signed != b.Signed) return false;
            // Axis values are compared only for embedded axes (Nhung). Other axes read their
            // values from the image, so the layout fields above are enough.
            return !a.Nhung || a.Values.SequenceEqual(b.Values);
        }
        static bool TrucMoTa(OlsAxis? a, OlsAxis? b)
            => a is null || b is null || (a.Name == b.Name && a.Unit == b.Unit
                && a.Factor.Equals(b.Factor) && a.Offset.Equals(b.Offset) && a.Precision == b.Precision);
        internal HopTinhCongSuat? HopTinhCongSuat => _hopCongSuat is { IsDisposed: false } ? _hopCongSuat : null;
        /// <summary>Công cụ ▸ Power Calculator: one non-modal window; if it is
        /// already open, bring it to the front instead of opening a second one.</summary>
        internal void MoTinhCongSuat() {
            var hien = HopTinhCongSuat;
            if (hien is not null) { hien.Activate(); return; }
            var h = new HopTinhCongSuat();
            // Clearing is guarded by identity, so a late close of an older window cannot drop the
            // reference to a newer one.
            h.FormClosed += (_, _) => { if (ReferenceEquals(_hopCongSuat, h)) _hopCongSuat = null; };
            _hopCongSuat = h;
            if (HienHopCongSuatThay is not null) HienHopCongSuatThay(h); else h.Show(this);
        }
        /// <summary>Miền giá trị (với toàn số liệu) của một map, hoặc null nếu không có số liệu.</summary>
        (double Min, double Max)? VungDuLieu(OlsMap m) {
            // The map must lie fully within the image. The sum uses long so that Addr + ByteLen
            // cannot overflow.
            if (_pr?.Image is null || m is null || (long)m.Addr + m.ByteLen > _pr.Image.Length) return null;
            double[,] vals;
            try { vals = m.Read(_pr.Image); } catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException) { return null; }
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (double v in vals)
                if (double.IsFinite(v)) { if (v < lo) lo = v; if (v > hi) hi = v; }
            // NaN and infinite cells are skipped. If no finite value remains, lo > hi and the
            // result is null.
            return lo <= hi ? (lo, hi) : null;
        }
        /// <summary>Tối ưu vùng tự động lúc mở map: khi tuỳ chọn bật và map đang hiện dạng Text,
        /// đặt vùng min/max trực tiếp theo giá trị thật trong map.</summary>
        void ToiUuVungKhiMo(OlsMap m) {
            // _giuVungKhiMo stops this from overwriting a range that was just set explicitly while
            // the map view is rebuilt.
            if (_giuVungKhiMo || !CauHinh.HienTai.ToiUuVungTuDong || _mapMode != 1) return;
            var v = VungDuLieu(m);
            // A constant map (Max == Min) keeps its existing range.
            if (v is { Min: var a, Max: var b } && b > a) { m.ValueRangeMin = a; m.ValueRangeMax = b; }
        }
        /// <summary>Công cụ ▸ Optimize Range: một lần = toàn bộ số liệu của map hiện tại,
        /// hai lần liên tiếp = toàn bộ miền giá trị có thể.</summary>
        void DoToiUuVung() => Bao(ToiUuVungGiaTri());
        static string SoVung(double x) => x.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>Tối ưu vùng giá trị. Khi bảng hexdump đang hiện, lệnh áp lên thanh màu hexdump.
        /// Khi mở bảng của map: một lần = toàn bộ số liệu; bấm hai lần liên tiếp (dưới 700 ms) = toàn
        /// bộ miền giá trị có thể. Map định nghĩa trong tệp .ols thì ghi luôn vào bảng map nếu bản ghi
        /// sửa được; còn lại chỉ trên phiên làm việc. <paramref name="haiLan"/> ép lần một / lần hai,
        /// bỏ qua quy tắc 700 ms.</summary>
        internal string ToiUuVungGiaTri(bool? haiLan = null) {
            if (_pr is not null && _page == 0 && _hex is not null) return ToiUuVungHex(haiLan);
            if (_pr is null || _cur is null || _page == 0) return "Optimize value range — open a map window first: the value range of the current map is optimized.";
            _toiUuVungHexTruoc = false;
            var m = _cur; var luc = DateTime.UtcNow;
            // The second press counts only for the same map within 700 ms. After a second press
            // the map is reset, so a third press starts again at the data range.
            bool lanHai = haiLan ?? (ReferenceEquals(_toiUuVungMap, m) && (luc - _toiUuVungLuc).TotalMilliseconds < 700);
            _toiUuVungMap = lanHai ? null : m;
            _toiUuVungLuc = luc;
            double lo, hi;
            if (lanHai) {
                if (m.Bit) return "Optimize value range — the entire value range of a bit map is not supported yet; value range unchanged.";
                double rong = Math.Pow(2.0, 8 * Math.Max(1, m.Elem));
                lo = (m.Signed ? -rong / 2 : 0) * m.Factor + m.Offset;
                // The full range covers every raw value of the element width, scaled. For example,
                // with Elem 2, Factor 0.1 and Offset -40, the range is -40 … 65536*0.1-40 =
                // 6513.6. A signed map covers -32768 … 32768 raw instead.
                hi = (m.Signed ? rong / 2 : rong) * m.Factor + m.Offset;
            } else {
                var dLam = Ba3dLamViec;
                // In a 3d map view the Z scale of the view is fitted instead, and the map's range
                // stays unchanged.
                if (dLam is { CheDoMap: true } && dLam.ToiUuThangMap())
                    return "Optimize value range — 3d view of '" + m.Name + "': " + SoVung(dLam.SanZ) + " … " + SoVung(dLam.SanZ + dLam.TranZ)
                        + " (" + dLam.ChuZHienThi + "); the value range of the map is not changed.";
                if (_mapMode != 1) return "Optimize value range — in the 2d / 3d view the value range is not changed; press twice quickly for the entire value range, or switch to Text.";
                var v = VungDuLieu(m);
                if (v is not { Min: var a, Max: var b } || b <= a) return "Optimize value range — the map is constant: value range unchanged.";
                lo = a; hi = b;
            }
            var dong = "Optimize value range of '" + m.Name + "': " + SoVung(lo) + " … " + SoVung(hi) + (lanHai ? " (entire value range)" : "");
            bool tuSua = _hs is not null && _hs.LaMapTrongFile(m);
            if (tuSua && OlsGhi.LyDoKhongSuaBanGhi(_hs!) is null) {
                // Ghi ngay vào bảng map (xem OlsGhi) — Save lưu vào tệp.
                var ban = ChupMocDinhNghia(null, false);
                var le = SuaThuocTinhMapApp(m, new ThuocTinhMap { VungMin = lo, VungMax = hi }, out var sua);
                if (le is null) {
                    // The flag stays set only during the refresh and is reset in finally. This
                    // stops ToiUuVungKhiMo from replacing the range that was just written.
                    _giuVungKhiMo = true;
                    try { SauSuaThuocTinhMap(sua, ban, null); }
                    finally { _giuVungKhiMo = false; }
                    // After a first press the current map is re-armed, because the refresh may
                    // replace _cur.
                    if (lanHai) _toiUuVungMap = null; else _toiUuVungMap = _cur;
                    return dong + " — Save writes it to the project.";
                }
                // không sửa được bản ghi: chỉ đổi trên phiên và bảng, không ghi vào tệp nguồn
                m.ValueRangeMin = lo; m.ValueRangeMax = hi; _table?.Invalidate();
                return dong + " — kept for this session only: " + le;
            }
            m.ValueRangeMin = lo; m.ValueRangeMax = hi; _table?.Invalidate();
            return dong + (tuSua ? " — kept for this session only." : " — this session only (the map is not defined in the .ols file).");
        }
        /// <summary>Lệnh Optimize value range khi đang xem bảng hexdump: mục tiêu là vùng đã chọn hoặc
        /// các ô đang thấy; hai lần liên tiếp = toàn miền giá trị của kiểu phần tử. Ghi luôn vào công
        /// thức hexdump của tệp .ols; hiệu lực ngay trên phiên mở.</summary>
        string ToiUuVungHex(bool? haiLan) {
            // Dạng 2d / Slices: tối ưu trục Z của khung 3d; vùng của thanh màu không đổi.
            if (_hexMode is 2 or 3 && _hex3d is { } d3 && d3.ToiUuThangMap())
                return "Optimize value range — " + (_hexMode == 3 ? "Slices" : "3d") + " view of the hexdump: " + SoVung(d3.SanZ) + " … " + SoVung(d3.SanZ + d3.DaiThang)
                    + " (" + d3.ChuZHienThi + "); the value range of the bars is not changed.";
            if (_hexMode != 0) return "Optimize value range — in the hexdump's 2d / 3d view this command adjusts the view, which is not supported yet; switch to Text for the bars.";
            var luc = DateTime.UtcNow;
            bool lanHai = haiLan ?? (_toiUuVungHexTruoc && (luc - _toiUuVungLuc).TotalMilliseconds < 700);
            _toiUuVungHexTruoc = !lanHai;
            _toiUuVungMap = null; _toiUuVungLuc = luc;
            double lo, hi; string xem;
            if (lanHai) {
                // The hexdump full range starts at 0 without factor or offset. For example, Elem 1
                // gives 0 … 256.
                lo = 0; hi = Math.Pow(2.0, 8 * Math.Max(1, _hex.Elem)); xem = "entire value range";
            } else {
                var chon = _hex.CacOChon().ToList();
                xem = chon.Count > 0 ? "selection" : "visible rows";
                lo = double.PositiveInfinity; hi = double.NegativeInfinity;
                foreach (var o in chon.Count > 0 ? chon : _hex.CacODangThay()) {
                    double v = _hex.GiaTriO(o);
                    if (!double.IsFinite(v)) continue;
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                // The negated test also catches the case where no finite value was seen, when lo
                // stays +∞ and hi stays −∞.
                if (!(hi > lo)) return "Optimize value range — all " + (chon.Count > 0 ? "selected" : "visible") + " values are equal: value range unchanged.";
            }
            // Dynamic is switched off so that the fixed range is not recalculated from the visible
            // data.
            _hex.VungBar = (lo, hi); _hex.Dynamic = false;
            var dong = "Optimize value range of the hexdump (" + xem + "): " + SoVung(lo) + " … " + SoVung(hi);
            // Only .ols images that have a hexdump formula can store the range. For all others the
            // range lasts only for this session.
            if (_img?.Kind != "ols" || _hs?.Du?.Hexdump is null) return dong + " — this session only.";
            try {
                OlsGhi.SuaVungHexdump(_hs, lo, hi); DongBoCuaSoKhac(); UpdateStatus();
                return dong + " — Save writes it to the project.";
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException) {
                return dong + " — kept for this session only: " + e.Message;
            }
        }
        internal sealed class LichSuChonBang { public HashSet<(int Row, int Col)>? Nho; public bool Hen; public bool An; }
        LichSuChonBang LichSuBang(DataGridView t) => _lichSuBang.GetValue(t, _ => new());
        void GanLichSuChon(DataGridView t) {
            t.SelectionChanged += (_, _) => HenGhiNhanBang(t);
            // Chuột: ghi nhận vùng chọn sau khi nhả nút.
            t.MouseUp += (_, _) => { HenGhiNhanBang(t); };
            // Thao tác chuột bỏ trạng thái Giấu của lần trước.
            t.MouseDown += (_, _) => { LichSuBang(t).An = false; };
            t.KeyDown += (_, e) => {
                if (e.Shift || e.Control || e.Alt || t.IsCurrentCellInEditMode) return;
                // Keys.PageUp through Keys.Down cover PageUp, PageDown, End, Home and the four
                // arrows.
                if (e.KeyCode is >= Keys.PageUp and <= Keys.Down) PhimDoiBang(t);
            };
        }
        /// <summary>Phím đi ô (PageUp/PageDown, Home/End, mũi tên): nếu vùng nhớ đang ở trạng thái Giấu
        /// thì bỏ nó, để lần nhảy lại sau đó không quay về vùng cũ.</summary>
        void PhimDoiBang(DataGridView t) {
            var s = LichSuBang(t);
            if (s.An) s.Nho = null;
            s.An = false;
        }
        void GiauVungBang(DataGridView t) {
            if (t is null) return;
            GhiNhanBang(t);
            var chon = OChonCuaBang(t);
            var o = t.CurrentCell;
            // Column indices are shifted by one because column 0 is a header column. The
            // remembered area is marked hidden only when more than the current cell is selected.
            if (chon.Count > 1 || (chon.Count == 1 && (o is null || !chon.Contains((o.RowIndex, o.ColumnIndex - 1))))) LichSuBang(t).An = true;
        }
        void QuenVungNhoBang(DataGridView t) { var s = LichSuBang(t); s.Nho = null; s.An = false; }
        /// <summary>Hẹn ghi nhận vùng chọn ở lượt sau của vòng lặp thông điệp — một lần hẹn cho cả
        /// loạt sự kiện đổi vùng chọn; khi nút chuột còn giữ thì chờ lần nhả.</summary>
        void HenGhiNhanBang(DataGridView t) {
            // While a mouse button is held, recording waits for MouseUp, so a drag records only
            // its final area.
            if (System.Windows.Forms.Control.MouseButtons != MouseButtons.None) return;
            var ls = _lichSuBang.GetValue(t, _ => new());
            if (ls.Hen) return;                            // đã có một lần hẹn đang chờ
            // Cửa sổ chưa có handle: không hẹn được, ghi ngay.
            if (!IsHandleCreated) { GhiNhanBang(t); return; }
            ls.Hen = true;
            // Hen is cleared before recording, so any selection change made during the recording
            // can schedule a new pass.
            BeginInvoke(() => { ls.Hen = false; GhiNhanBang(t); });
        }
        static HashSet<(int, int)> OChonCuaBang(DataGridView t) {
            var o = new HashSet<(int, int)>();
            foreach (DataGridViewCell c in t.SelectedCells)
                if (c.ColumnIndex >= 1 && c.RowIndex >= 0) o.Add((c.RowIndex, c.ColumnIndex - 1));
            return o;
        }
        void GhiNhanBang(DataGridView t) {
            if (t is null || t.IsDisposed) return;
            var ls = _lichSuBang.GetValue(t, _ => new());
            var chon = OChonCuaBang(t);
            var o = t.CurrentCell;
            // An empty selection, or one that is only the current cell, leaves the remembered area
            // intact. This way simple navigation does not erase it.
            bool chiMotO = chon.Count == 0 || (chon.Count == 1 && o is not null && chon.Contains((o.RowIndex, o.ColumnIndex - 1)));
            if (chiMotO) return; // một ô — giữ nguyên vùng nhớ cũ
            ls.Nho = chon;
            ls.An = false;     // vùng vừa chọn là vùng nhớ mới — bỏ trạng thái Giấu
        }
}
