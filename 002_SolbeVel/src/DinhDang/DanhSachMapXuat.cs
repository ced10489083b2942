/*
 * Builds a map list export (JSON objects or delimited text) from a project's map records and
 * returns UTF-8 bytes, or null with a reason in lyDo. Xuat filters records by type and selection
 * mode, decodes each one into an OlsMap, and asks the row builder A for (heading, value) pairs. In
 * candidate mode it then appends rows from Gen 1 maps, or from MapMoTaSiemens.Tim. A and
 * ThemDiaChi share one row list through NguCanhDong. XuatBangCapNhat writes a fixed 48-column
 * table of map properties, and the small Xuat* helpers format its cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeVel.Map;

namespace SolbeVel.DinhDang
{
    /// <summary>Dựng bảng (hoặc JSON) danh sách map; không xuất được thì trả null kèm lý do.</summary>
    internal static class DanhSachMapXuat
    {
        /// <summary>
        /// Column layout of CsvMaps.Cot and CsvMaps.HangMot: columns 0..27 are copied as they are,
        /// 28 is the map address, X axis data fills 29..44 and Y axis data fills 45..60, and column
        /// 12 of each 16-column axis block holds the axis address.
        /// </summary>
        private const int O_START = 28;
        private const int O_TRUC_X = 29;
        private const int O_TRUC_Y = 45;
        private const int SO_O_TRUC = 16;
        private const int O_DIA_CHI_TRUC = 12;

        /// <summary>
        /// Row state passed by ref to ThemDiaChi; o is the same list instance the row builder
        /// fills, so address columns land in order inside the row.
        /// </summary>
        private struct NguCanhDong
        {
            public bool cpu;
            public List<(string, string)> o;
            public BanGhiMapOls? r;
            public IReadOnlyList<Element>? el;
            public TuyChonDanhSachMap tc;
            public bool tho;
        }

        public static byte[]? Xuat(OlsProject pr, byte[]? anh, byte[]? goc, TuyChonDanhSachMap tc, bool json, out string? lyDo)
        {
            lyDo = null;
            // A null project or missing record list gives no output, and the reason uses
            // pr.LyDoDanhSachMap when one is set.
            if (pr?.BanGhiMap == null)
            {
                lyDo = ada.alq.dv() + (pr?.LyDoDanhSachMap ?? ada.alq.cr()) + ada.alq.dW();
                return null;
            }
            // The changed-only mode compares the current image with the original, so it needs both
            // buffers.
            if (tc.Chon == MapXuatDanhSach.CoThayDoi && (goc == null || anh == null)) { lyDo = ada.alq.dw(); return null; }
            List<OlsMap>? theo = null;
            if (tc.CaTiemNang)
            {
                // Candidate mode rejects options that need record data: all columns, values, Id,
                // comment, or the selected and marked modes.
                if (tc.TatCaCot || tc.GiaTri || tc.Id || tc.ChuThich || tc.Chon == MapXuatDanhSach.DaChon || tc.Chon == MapXuatDanhSach.CoDanhDau) { lyDo = ada.alq.dX(); return null; }
                List<OlsMap> mapTenRong = pr.Maps.Where(m => m.Gen == 1).OrderBy(m => m.RecordAt).ToList();
                // Gen 1 maps ordered by RecordAt are preferred; otherwise MapMoTaSiemens.Tim gets
                // the first non-null of goc, pr.Original, anh and pr.Image.
                theo = mapTenRong.Count > 0 ? mapTenRong : MapMoTaSiemens.Tim(goc ?? pr.Original ?? anh ?? pr.Image);
            }
            if (tc.GiaTri && anh == null) { lyDo = ada.alq.dx(); return null; }
            // Records of Kieu 1 never appear in the list.
            List<BanGhiMapOls> banGhi = pr.BanGhiMap.Where(r => r.Kieu != 1).ToList();
            // The CPU address is shown unless only the raw address was asked for. With both flags
            // off, cpu is true and tho is false.
            bool cpu = tc.DiaChiCpu || !tc.DiaChiTho, tho = tc.DiaChiTho;
            var el = pr.ThuocTinh?.Elements;
            var sb = new System.Text.StringBuilder(json ? ada.alq.cm() : ada.alq.F());
            // Becomes true once any row is written. It decides whether a JSON separator is needed
            // and whether the text header has already been emitted.
            bool dongDauTien = false;
            for (int i = 0; i < banGhi.Count; i++)
            {
                BanGhiMapOls r = banGhi[i];
                // The type filter runs before the map is decoded, so skipped records cost nothing.
                if (!A(r.Kieu, tc)) continue;
                OlsMap m = Ols.TuBanGhi(r, anh ?? pr.Image, 0);
                if (tc.Chon == MapXuatDanhSach.DaChon && (tc.ViTriDaChon == null || !tc.ViTriDaChon.Contains(r.ViTri))) continue;
                if (tc.Chon == MapXuatDanhSach.CoThayDoi && !A(anh!, goc!, m.Addr, m.ByteLen)) continue;
                if (tc.Chon == MapXuatDanhSach.CoDanhDau && r.SoMarker == 0) continue;
                // A null row aborts the whole export; A has already set lyDo.
                var o = A(pr, r, m, anh, tc, cpu, tho, el, out lyDo);
                if (o == null) return null;
                if (json)
                {
                    if (dongDauTien) sb.Append(ada.alq.cQ());
                    sb.Append(ada.alq.cN());
                    // Keys are appended unescaped while values go through ThoatJson, and the last
                    // field gets a different terminator from the separator.
                    for (int t = 0; t < o.Count; t++) sb.Append(ada.alq.cn()).Append(o[t].Item1).Append(ada.alq.cO()).Append(CsvMaps.ThoatJson(o[t].Item2)).Append(t + 1 < o.Count ? ada.alq.cP() : ada.alq.co());
                    dongDauTien = true;
                }
                else
                {
                    // The text header is taken from the keys of the first row written and is not
                    // repeated later.
                    if (!dongDauTien) { sb.Append(string.Join(ada.alq.cM(), o.Select(x => x.Item1))).Append(ada.alq.CT()); dongDauTien = true; }
                    sb.Append(string.Join(ada.alq.cM(), o.Select(x => CsvMaps.Chu(x.Item2)))).Append(ada.alq.CT());
                }
            }
            if (theo != null)
            {
                // Candidate rows only apply the type filter and the changed check, because the
                // selected and marked modes were rejected earlier.
                List<OlsMap> danhSach = theo.Where(m => A(m.Type, tc) && (tc.Chon != MapXuatDanhSach.CoThayDoi || A(anh!, goc!, m.Addr, m.ByteLen))).ToList();
                for (int i = 0; i < danhSach.Count; i++)
                {
                    OlsMap m = danhSach[i];
                    var o = new List<(string, string)>();
                    if (tc.DiaChi)
                    {
                        if (cpu) o.Add((ada.alq.dY(), A(Cpu(m.Addr, el), tc.DiaChiHex)));
                        // Decimal output casts to int, so raw addresses above int.MaxValue print
                        // as negative numbers.
                        if (tho) o.Add((ada.alq.dy(), tc.DiaChiHex ? CsvMaps.DiaChi(m.Addr) : ((int)m.Addr).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    if (tc.Ten) o.Add((ada.alq.Df(), CsvMaps.Dong(m.Name)));
                    // Each dimension is raised to at least 1, so Cols 0 and Rows 8 becomes 1 and 8
                    // around the ada.alq.aQ() value.
                    if (tc.Co) o.Add((ada.alq.dZ(), Math.Max(1, m.Cols) + ada.alq.aQ() + Math.Max(1, m.Rows)));
                    if (json)
                    {
                        if (dongDauTien) sb.Append(ada.alq.cQ());
                        sb.Append(ada.alq.cN());
                        for (int t = 0; t < o.Count; t++) sb.Append(ada.alq.cn()).Append(o[t].Item1).Append(ada.alq.cO()).Append(CsvMaps.ThoatJson(o[t].Item2)).Append(t + 1 < o.Count ? ada.alq.cP() : ada.alq.co());
                        dongDauTien = true;
                    }
                    else
                    {
                        if (!dongDauTien) { sb.Append(string.Join(ada.alq.cM(), o.Select(x => x.Item1))).Append(ada.alq.CT()); dongDauTien = true; }
                        sb.Append(string.Join(ada.alq.cM(), o.Select(x => CsvMaps.Chu(x.Item2)))).Append(ada.alq.CT());
                    }
                }
            }
            // Text output with no rows still gets a header, built by calling A with a null record;
            // that call never returns null because the null record path returns before any map is
            // read.
            if (json) { if (dongDauTien) sb.Append(ada.alq.cp()); sb.Append(ada.alq.cq()); }
            else if (!dongDauTien) sb.Append(string.Join(ada.alq.cM(), A(pr, null, null, null, tc, cpu, tho, el, out _)!.Select(x => x.Item1))).Append(ada.alq.CT());
            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>Bảng thông tin các map đã cập nhật, dạng CSV hoặc JSON.</summary>
        internal static byte[] XuatBangCapNhat(OlsProject pr, IEnumerable<OlsMap> maps, bool json)
        {
            // 48 headings, paired by position with the 48 cells built for each map below.
            string[] cot =
            [
                ada.alq.dy(), ada.alq.aM(), ada.alq.Df(), ada.alq.Dl(), ada.alq.Dg(), ada.alq.Dp(), ada.alq.DQ(), ada.alq.Dq(), ada.alq.DR(), ada.alq.DM(),
                ada.alq.Dh(), ada.alq.DH(), ada.alq.DI(), ada.alq.Di(), ada.alq.DJ(), ada.alq.cu(), ada.alq.cV(), ada.alq.DP(), ada.alq.Dn(), ada.alq.DO(),
                ada.alq.DS(), ada.alq.DT(), ada.alq.Dw(), ada.alq.Dt(), ada.alq.DU(), ada.alq.dz(), ada.alq.DW(), ada.alq.DV(), ada.alq.DY(), ada.alq.Dy(),
                ada.alq.Dz(), ada.alq.DX(), ada.alq.EA(), ada.alq.dA(), ada.alq.dB(), ada.alq.de(), ada.alq.db(), ada.alq.dC(), ada.alq.Ea(), ada.alq.dE(),
                ada.alq.dD(), ada.alq.dG(), ada.alq.dg(), ada.alq.dh(), ada.alq.dF(), ada.alq.EB(), ada.alq.Eb(), ada.alq.EC()
            ];
            // When CotCoNhan or HangCoNhan is set, the name, unit and mirror cells come from the
            // labeled-axis fields and the labels are serialized as JSON; otherwise they come from
            // X or Y, falling back to the index axis.
            IEnumerable<string[]> hang = maps.Select<OlsMap, string[]>(m =>
            [
                CsvMaps.DiaChi(m.Addr), CsvMaps.Dong(m.IdName), CsvMaps.Dong(m.Name), CsvMaps.Dong(m.Comment), CsvMaps.Dong(CsvMaps.ThuMuc(pr.ThuMuc, m.ThuMuc)),
                CsvMaps.Dong(m.Desc), CsvMaps.Dong(m.Unit), XuatSo(m.Factor), XuatSo(m.Offset), m.Precision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m.Signed ? ada.alq.cT() : ada.alq.cs(), m.NghichDao ? ada.alq.cT() : ada.alq.cs(), m.Delta ? ada.alq.cT() : ada.alq.cs(), m.PhanTram ? ada.alq.cT() : ada.alq.cs(), m.BoHeSo ? ada.alq.cT() : ada.alq.cs(),
                m.ViewMode.ToString(System.Globalization.CultureInfo.InvariantCulture), m.RightSide.ToString(System.Globalization.CultureInfo.InvariantCulture), m.SoMarker.ToString(System.Globalization.CultureInfo.InvariantCulture),
                XuatSoRong(m.ValueRangeMin), XuatSoRong(m.ValueRangeMax),
                CsvMaps.Dong(!m.CotCoNhan ? (m.X ?? m.SoThuTuCot)?.Name : m.TenTrucNhanCot), CsvMaps.Dong(!m.CotCoNhan ? (m.X ?? m.SoThuTuCot)?.Unit : m.DonViTrucNhanCot), XuatDoChinhXac(m.X ?? m.SoThuTuCot), XuatSoRong((m.X ?? m.SoThuTuCot)?.Factor), XuatSoRong((m.X ?? m.SoThuTuCot)?.Offset), XuatGiaTriTruc(m.X), m.X == null ? ada.alq.F() : m.X.Signed ? ada.alq.cT() : ada.alq.cs(), XuatGuong(!m.CotCoNhan ? (m.X ?? m.SoThuTuCot)?.Guong : m.GuongCot), XuatDiaChiTruc(m.X), XuatDataOrg(m.X), XuatBoQua(m.X), XuatDataSrc(m.X), m.CotCoNhan ? System.Text.Json.JsonSerializer.Serialize(m.NhanCot) : ada.alq.F(),
                CsvMaps.Dong(!m.HangCoNhan ? (m.Y ?? m.SoThuTuHang)?.Name : m.TenTrucNhanHang), CsvMaps.Dong(!m.HangCoNhan ? (m.Y ?? m.SoThuTuHang)?.Unit : m.DonViTrucNhanHang), XuatDoChinhXac(m.Y ?? m.SoThuTuHang), XuatSoRong((m.Y ?? m.SoThuTuHang)?.Factor), XuatSoRong((m.Y ?? m.SoThuTuHang)?.Offset), XuatGiaTriTruc(m.Y), m.Y == null ? ada.alq.F() : m.Y.Signed ? ada.alq.cT() : ada.alq.cs(), XuatGuong(!m.HangCoNhan ? (m.Y ?? m.SoThuTuHang)?.Guong : m.GuongHang), XuatDiaChiTruc(m.Y), XuatDataOrg(m.Y), XuatBoQua(m.Y), XuatDataSrc(m.Y), m.HangCoNhan ? System.Text.Json.JsonSerializer.Serialize(m.NhanHang) : ada.alq.F(),
                m.Type == 5 ? ada.alq.aCi() : ada.alq.F(), m.Type == 5 ? ada.alq.aCi() : ada.alq.F()
            ]);
            // JSON output is one object whose SCALARS array holds one heading-to-cell dictionary
            // per map, built with Zip.
            if (json) return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { SCALARS = hang.Select(h => cot.Zip(h).ToDictionary(o => o.First, o => o.Second)) });
            var sb = new System.Text.StringBuilder(string.Join(ada.alq.cM(), cot)).Append(ada.alq.CT());
            foreach (string[] h in hang) sb.Append(string.Join(ada.alq.cM(), h.Select(CsvMaps.Chu))).Append(ada.alq.CT());
            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Type filter: 2 checks MotGiaTri, 3 checks MotChieu, 4 and 5 check HaiChieu, and any
        /// other type passes.
        /// </summary>
        private static bool A(uint a, TuyChonDanhSachMap b) => a switch { 2 => b.MotGiaTri, 3 => b.MotChieu, 4 or 5 => b.HaiChieu, _ => true };
        private static bool A(byte[] a, byte[] b, long c, long d)
        {
            // Compares bytes from c to c+d-1, clipped to both arrays, and returns true at the
            // first difference. For example, c=0x10 and d=4 checks 0x10..0x13; a range past either
            // array's end yields false.
            for (long i = c; i < c + d && i < a.Length && i < b.Length; i++) if (a[i] != b[i]) return true;
            return false;
        }

        /// <summary>Dựng các cột của một dòng; không đọc được giá trị map thì trả null kèm lý do.</summary>
        private static List<(string, string)>? A(OlsProject a, BanGhiMapOls? b, OlsMap? c, byte[]? d, TuyChonDanhSachMap e, bool f, bool g, IReadOnlyList<Element>? h, out string? i)
        {
            i = null;
            List<(string, string)> o = [];
            NguCanhDong nc = new() { cpu = f, o = o, r = b, el = h, tc = e, tho = g };
            // Records of Kieu 5 get the axis and value swaps below.
            bool ct = b != null && b.Kieu == 5;
            if (e.TatCaCot)
            {
                // With no record, an empty array of Cot length supplies null cells, so only the
                // headings matter.
                string[] hang = b == null ? new string[CsvMaps.Cot.Length] : CsvMaps.HangMot(a, b);
                for (int j = 0; j < O_START; j++) o.Add((CsvMaps.Cot[j], hang[j]));
                // Column 28 is not copied but rebuilt by ThemDiaChi, which can emit both CPU and
                // raw variants.
                ThemDiaChi(CsvMaps.Cot[O_START], b?.DiaChi[0] ?? 0, ref nc);
                bool d2n = ct && e.DoiTruc2dNguoc;
                for (int k = 0; k < 2; k++)
                {
                    // The off value picks which axis block the data comes from, and dauTenCot picks the
                    // column names. With the 2D reverse on, at k=0 off is 45 and dauTenCot is 29, so Y
                    // data lands under the X headings.
                    int off = (k == 0) != d2n ? O_TRUC_X : O_TRUC_Y, dauTenCot = k == 0 ? O_TRUC_X : O_TRUC_Y;
                    for (int j = 0; j < SO_O_TRUC; j++)
                    {
                        // The axis address follows off, so it stays with the swapped data. With no
                        // reverse, k=0 writes headings 29..44 and takes the address from b.X.
                        if (j == O_DIA_CHI_TRUC) ThemDiaChi(CsvMaps.Cot[dauTenCot + j], b == null ? 0 : (off == O_TRUC_X ? b.X : b.Y).DiaChi, ref nc);
                        else o.Add((CsvMaps.Cot[dauTenCot + j], hang[off + j]));
                    }
                }
            }
            else
            {
                // Short form: the address, name, Id, size and comment columns are each optional,
                // in this fixed order.
                if (e.DiaChi) ThemDiaChi(ada.alq.dy(), b?.DiaChi[0] ?? 0, ref nc);
                if (e.Ten) o.Add((ada.alq.Df(), b == null ? ada.alq.F() : CsvMaps.Dong(b.Ten)));
                if (e.Id) o.Add((ada.alq.aM(), b == null ? ada.alq.F() : CsvMaps.Dong(b.Id)));
                if (e.Co) o.Add((ada.alq.dZ(), b == null ? ada.alq.F() : Math.Max(1, b.Cot) + ada.alq.aQ() + Math.Max(1, b.Hang)));
                if (e.ChuThich) o.Add((ada.alq.Dl(), b == null ? ada.alq.F() : CsvMaps.Dong(b.ChuThich)));
            }
            if (!e.GiaTri) return o;
            // With no record, the three value columns are added with ada.alq.F() values so the
            // header still lists them.
            if (b == null) { o.Add((ada.alq.Ec(), ada.alq.F())); o.Add((ada.alq.dz(), ada.alq.F())); o.Add((ada.alq.Ea(), ada.alq.F())); return o; }
            // Label for error messages: the record name, or its Id when the name is empty, plus
            // its first address.
            string nd = ada.alq.cZ() + (b.Ten.Length > 0 ? b.Ten : b.Id) + ada.alq.ED() + b.DiaChi[0].ToString(ada.alq.Q(), System.Globalization.CultureInfo.InvariantCulture) + ada.alq.aq();
            // Maps that cannot be read, and bit maps, stop the export; a generic reason is used
            // when KhongDocDuoc is null.
            if (c!.KhongDocDuoc != null || c.Bit) { i = ada.alq.Ed() + nd + ada.alq.EE() + (c.KhongDocDuoc ?? ada.alq.Ee()) + ada.alq.EF(); return null; }
            List<double> gt = new(c.Count);
            // Kieu 5 without the value reverse reads Count raw values in storage order; otherwise
            // Read's matrix is flattened row by row.
            if (ct && !e.DoiGiaTri2dNguoc) for (int v = 0; v < c.Count; v++) gt.Add(c.VatLy(c.RawAt(d!, v)));
            else { double[,] m = c.Read(d!); for (int v = 0; v < c.Rows; v++) for (int w = 0; w < c.Cols; w++) gt.Add(m[v, w]); }
            OlsAxis? x = c.X, y = c.Y;
            // Each further option toggles the swap again. Kieu 5 with DoiGiaTri2dNguoc on and the
            // axis reverse off swaps twice, leaving x and y as read.
            if (ct) (y, x) = (x, y);
            if (ct && e.DoiGiaTri2dNguoc) (y, x) = (x, y);
            if (ct && e.TatCaCot && e.DoiTruc2dNguoc) (y, x) = (x, y);
            // Negative precisions are clamped to 0 before formatting.
            string? vCot = A(gt, Math.Max(0, c.Precision)), vX = x == null ? ada.alq.F() : A(x.Values, Math.Max(0, x.Precision)), vY = y == null ? ada.alq.F() : A(y.Values, Math.Max(0, y.Precision));
            // A NaN or infinite value in the data or either axis stops the export with a reason.
            if (vCot == null || vX == null || vY == null) { i = ada.alq.Ef() + nd + ada.alq.EG(); return null; }
            o.Add((ada.alq.Ec(), vCot)); o.Add((ada.alq.dz(), vX)); o.Add((ada.alq.Ea(), vY));
            return o;
        }
        private static string? A(IEnumerable<double> a, int b)
        {
            System.Text.StringBuilder sb = new();
            // The format string is ada.alq.Eg() followed by the precision digits.
            string fmt = ada.alq.Eg() + b.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (double v in a)
            {
                // Returns null on the first NaN or infinity; an empty sequence gives an empty
                // string.
                if (double.IsNaN(v) || double.IsInfinity(v)) return null;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        internal static uint Cpu(uint a, IReadOnlyList<Element>? el)
        {
            if (el != null)
            {
                // The first hardware element whose inclusive From..To range holds the address
                // wins. CpuOffset uint.MaxValue keeps the address; otherwise it maps to CpuOffset
                // + (a - From). For example, From 0x1000, CpuOffset 0x80000 and a 0x1010 gives
                // 0x80010. With no match the address is returned unchanged.
                foreach (Element e in el) if (e.Hardware && a >= e.From && a <= e.To) return e.CpuOffset == uint.MaxValue ? a : e.CpuOffset + (uint)((long)a - e.From);
            }
            return a;
        }
        /// <summary>
        /// Hex output puts the ada.alq.De() value before the ada.alq.Q() format; otherwise the
        /// number is plain decimal.
        /// </summary>
        private static string A(uint a, bool b) => b ? ada.alq.De() + a.ToString(ada.alq.Q(), System.Globalization.CultureInfo.InvariantCulture) : a.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Non-finite numbers are formatted by CsvMaps.So instead.
        /// </summary>
        internal static string XuatSo(double v) => double.IsFinite(v) ? v.ToString(ada.alq.EH(), System.Globalization.CultureInfo.InvariantCulture) : CsvMaps.So(v);
        internal static string XuatDoChinhXac(OlsAxis? a) => a?.Precision.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ada.alq.F();
        internal static string XuatSoRong(double? value) => value is not double v ? ada.alq.F() : XuatSo(v);
        /// <summary>
        /// Axis values are written only for embedded axes whose Values length equals Count and
        /// whose values are all finite.
        /// </summary>
        internal static string XuatGiaTriTruc(OlsAxis? a) => a is { Nhung: true, Values: { Length: var kc } v } && kc == a.Count && v.All(double.IsFinite) ? string.Join(ada.alq.ad(), v.Select(XuatSo)) : ada.alq.F();
        /// <summary>
        /// Address, DataOrg and DataSrc cells are filled only for non-embedded axes with DataSrc 1,
        /// 2, 3 or 5.
        /// </summary>
        internal static string XuatDiaChiTruc(OlsAxis? a) => a is { Nhung: false } && a.DataSrc is 1 or 2 or 3 or 5 ? CsvMaps.DiaChi(a.Addr) : ada.alq.F();
        internal static string XuatDataOrg(OlsAxis? a) => a is { Nhung: false } && a.DataSrc is 1 or 2 or 3 or 5 ? a.DataOrg.ToString(System.Globalization.CultureInfo.InvariantCulture) : ada.alq.F();
        /// <summary>
        /// BoQua is written only for non-embedded axes with DataSrc 1.
        /// </summary>
        internal static string XuatBoQua(OlsAxis? a) => a is { Nhung: false, DataSrc: 1 } ? a.BoQua.ToString(System.Globalization.CultureInfo.InvariantCulture) : ada.alq.F();
        internal static string XuatDataSrc(OlsAxis? a) => a is { Nhung: false } && a.DataSrc is 1 or 2 or 3 or 5 ? a.DataSrc.ToString(System.Globalization.CultureInfo.InvariantCulture) : ada.alq.F();
        internal static string XuatGuong(bool? guong) => guong == null ? ada.alq.F() : guong.Value ? ada.alq.cT() : ada.alq.cs();
        /// <summary>Thêm cột địa chỉ CPU và/hoặc địa chỉ thô theo tùy chọn.</summary>
        private static void ThemDiaChi(string khoa, uint a, ref NguCanhDong b)
        {
            // The CPU column uses the key plus the ada.alq.Eh() suffix, and the raw column uses
            // the bare key; without a record both values are ada.alq.F().
            if (b.cpu) b.o.Add((khoa + ada.alq.Eh(), b.r == null ? ada.alq.F() : A(Cpu(a, b.el), b.tc.DiaChiHex)));
            if (b.tho) b.o.Add((khoa, b.r == null ? ada.alq.F() : b.tc.DiaChiHex ? CsvMaps.DiaChi(a) : ((int)a).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
