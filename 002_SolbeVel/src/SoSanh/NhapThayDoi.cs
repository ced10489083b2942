using System;
using System.Collections.Generic;
using System.Linq;
using SolbeVel.Map;

namespace SolbeVel.SoSanh
{
    /// <summary>
    /// Nhập thay đổi: ghi giá trị từ dữ liệu đã sửa vào bản nháp của dữ liệu đang mở.
    /// Tách bạch bước so sánh (chỉ đọc) khỏi bước ghi.
    /// </summary>
    internal static class NhapThayDoi
    {
        // Mảng tên, chỉ số trùng số trường thật.
        internal static readonly string[] TEN_CHE_DO =
        {
            "Giữ mức hiệu chỉnh riêng (sạch nhất)", "Nhận giá trị từ dữ liệu đã sửa",
            "Quy theo tỉ lệ thay đổi", "Đưa về mức mặc định",
            "Nhận mức hiệu chỉnh từ dữ liệu đã sửa",
        };
        internal static readonly string[] TEN_CACH_NHAN = { "Địa chỉ", "Tên và kích thước", "Định danh bản đồ" };

        /// <summary>Số điểm dữ liệu tối đa lấy mỗi bên để chấm diểm so sánh.</summary>
        private const int DIEM_TOI_DA = 256;

        /// <summary>
        /// Lọc ô bản đồ theo phần tên hoặc đường dẫn thư mục (bỏ phân biệt hoa thường).
        /// Trả <c>null</c> khi không lọc.
        /// </summary>
        internal static Func<OlsMap, bool>? LocTheoChu(string chu, IReadOnlyList<OlsThuMuc> thuMuc)
        {
            if (string.IsNullOrEmpty(chu))
                return null;
            var cay = thuMuc ?? Array.Empty<OlsThuMuc>();
            bool Co(string? s) => !string.IsNullOrEmpty(s) && s.IndexOf(chu, StringComparison.OrdinalIgnoreCase) >= 0;
            return m => m != null && (Co(m.Name) || Co(m.ThuMuc >= 0 ? OlsThuMuc.DuongDan(cay, m.ThuMuc) : null));
        }
        /// <param name="nguonGoc">Dữ liệu gốc lúc mở (byte thô) — làm mốc so sánh.</param>
        /// <param name="nguonBan">Dữ liệu đang sửa trên project nguồn (byte thô; cùng độ dài với dữ liệu gốc).</param>
        /// <param name="mapNguon">Bản đồ nhận diện trên dữ liệu gốc.</param>
        /// <param name="dichGoc">Dữ liệu gốc lúc mở phía project dích.</param>
        /// <param name="mapDich">Bản đồ nhận diện trên dữ liệu project dích (để xem trước khi nhận diện theo tên/kích thước).</param>
        /// <param name="cach">Radio: nhận diện theo địa chỉ hay theo tên.</param>
        /// <param name="chiMapDoi">Chỉ liệt kê ô bị dữ liệu sửa thay đổi.</param>
        /// <param name="boNgoaiMap">Bỏ vùng dữ liệu sửa đổi ngoài ô bản đồ.</param>
        /// <param name="loc">Lọc ô theo phần tên, bỏ phân biệt hoa thường; <c>null</c> là không lọc.</param>
        public static KetQuaDoNhap Do(byte[] nguonGoc, byte[] nguonBan,
            IReadOnlyList<OlsMap> mapNguon, byte[] dichGoc, IReadOnlyList<OlsMap> mapDich,
            CachNhanDiaChi cach, bool chiMapDoi, bool boNgoaiMap, Func<OlsMap, bool>? loc = null)
        {
            if (nguonGoc == null) throw new ArgumentNullException(nameof(nguonGoc));
            if (nguonBan == null) throw new ArgumentNullException(nameof(nguonBan));
            if (dichGoc == null) throw new ArgumentNullException(nameof(dichGoc));
            if (nguonGoc.Length != nguonBan.Length)
                throw new ArgumentException($"Dữ liệu đã sửa khác độ dài gốc ({nguonGoc.Length} / {nguonBan.Length} byte) — không so được.");

            var ketQua = new KetQuaDoNhap();
            // Theo thứ tự địa chỉ.
            var ds = (mapNguon ?? Array.Empty<OlsMap>()).Where(m => m != null).OrderBy(m => m.Addr).ToList();
            // Despite its name, this marks every byte covered by a map; DaiNgoaiMap treats true as
            // "inside a map" and skips it. Map ends are clamped to the image length.
            var ngoai = new bool[nguonGoc.Length];
            foreach (var m in ds)
            {
                var batDau = (long)m.Addr;
                var ket = (int)Math.Min(batDau + m.ByteLen, nguonGoc.Length);
                for (var i = batDau; i < ket; i++) ngoai[i] = true;
            }
            var dai = DaiNgoaiMap(nguonGoc, nguonBan, ngoai);
            // True when any byte differs at all, inside or outside maps. It is used below only
            // when no loose range was found, so the denominator still counts one slot when the
            // changes sit only inside maps.
            var coVungNgoaiMap = dai.Count > 0 || ds.Any(m => MapDoi(m, nguonGoc, nguonBan));
            var tap = loc == null ? ds : ds.Where(loc).ToList();
            foreach (var m in tap)
            {
                var doi = MapDoi(m, nguonGoc, nguonBan);
                if (chiMapDoi && !doi) continue;
                ketQua.Map.Add(new MapNhap { Nguon = m, Doi = doi });
            }

            if (cach == CachNhanDiaChi.NoiDung)
            {
                // Mẫu số, gồm cả vùng ngoài bản đồ khi không lọc.
                var loVung = loc == null ? 1 : 0;
                // Example: with chiMapDoi, 3 changed maps, no filter and no loose ranges but some
                // change present, the denominator is 3 + 1 = 4. Without chiMapDoi it is always the
                // map count plus one when unfiltered.
                ketQua.MauSo = chiMapDoi ? ketQua.Map.Count + (coVungNgoaiMap && dai.Count == 0 ? loVung : 0) : ketQua.Map.Count + loVung;
                var viecDoi = new List<Viec>();
                foreach (var x in ketQua.Map)
                {
                    if (x.Nguon.KhongDocDuoc != null) x.LyDo = "Không đọc được ở dữ liệu gốc: " + x.Nguon.KhongDocDuoc;
                    else if (x.Nguon.ByteLen <= 0 || (long)x.Nguon.Addr + x.Nguon.ByteLen > nguonGoc.Length)
                        x.LyDo = "Ô nằm ngoài dữ liệu gốc — không tra được vị trí.";
                    else viecDoi.Add(new Viec { DiaChi = x.Nguon.Addr, Co = x.Nguon.ByteLen, Dat = o => x.Offset = o });
                }
                if (!boNgoaiMap)
                    foreach (var v in dai)
                    {
                        ketQua.Vung.Add(v);
                        // The lambda captures this loop's v, so each task writes its offset back
                        // to its own range.
                        viecDoi.Add(new Viec { DiaChi = v.Tu, Co = v.SoByte, Dat = o => v.Offset = o });
                    }
                // Map and loose-range tasks are resolved together, so a range with no unique match
                // can borrow the offset of a nearby map, and the other way round.
                TimViTri(nguonGoc, dichGoc, viecDoi);
                foreach (var x in ketQua.Map)
                    if (!x.NhapDuoc && x.LyDo == null)
                        x.LyDo = "Project không cùng dữ liệu này ở ô đó — bỏ qua.";
                // Bỏ ô mà vị trí dời nằm ngoài dữ liệu dích.
                foreach (var x in ketQua.Map)
                    if (x.NhapDuoc && (long)x.Nguon.Addr + x.Offset!.Value + x.Nguon.ByteLen > dichGoc.Length)
                    {
                        x.Offset = null;
                        x.LyDo = "Project ở vị trí ngoài phạm vi dữ liệu — bỏ qua.";
                    }
            }
            else
            {
                ketQua.MauSo = tap.Count;
                var dichCay = (mapDich ?? Array.Empty<OlsMap>()).Where(m => m != null).ToList();
                Func<OlsMap, string> khoa = cach == CachNhanDiaChi.MapId ? m => m.IdName ?? "" : m => m.Name ?? "";
                // Counts use every source map, not just the filtered set, so a key that repeats
                // anywhere in the source image is rejected even when the filter hides the other
                // copy.
                var soLan = ds.GroupBy(khoa, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
                var dich = dichCay.GroupBy(khoa, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
                var nhan = cach == CachNhanDiaChi.MapId ? "định danh" : "tên";
                foreach (var x in ketQua.Map)
                {
                    var ten = khoa(x.Nguon);
                    if (ten.Length == 0) x.LyDo = "Ô nguồn không có " + nhan;
                    else if (soLan[ten] > 1) x.LyDo = nhan + " " + ten + " bị lặp trong dữ liệu gốc — không tách được.";
                    else if (!dich.TryGetValue(ten, out var timing)) x.LyDo = "Dữ liệu dích không có " + nhan + " này.";
                    else if (timing.Count > 1) x.LyDo = nhan + " " + ten + " có ở nhiều chỗ trong project dích — không tách được.";
                    else
                    {
                        var dd = timing[0];
                        if (dd.Rows != x.Nguon.Rows || dd.Cols != x.Nguon.Cols)
                            x.LyDo = $"Project {dd.Cols}×{dd.Rows} khác kích thước dữ liệu.";
                        else if (dd.KhongDocDuoc != null || (long)dd.Addr + dd.ByteLen > dichGoc.Length)
                            x.LyDo = "Project ở vị trí ngoài phạm vi dữ liệu.";
                        else
                        {
                            x.Dich = dd;
                            // The offset is kept as well as Dich, so NhapDuoc treats this map the
                            // same way as one matched by address.
                            x.Offset = (long)dd.Addr - (long)x.Nguon.Addr;
                        }
                    }
                }
            }
            return ketQua;
        }

        /// <summary>Ô bản đồ có giá trị thô khác nhau giữa hai bản.</summary>
        internal static bool MapDoi(OlsMap m, byte[] goc, byte[] ban)
        {
            if (m == null || m.KhongDocDuoc != null || m.ByteLen <= 0) return false;
            if ((long)m.Addr + m.ByteLen > goc.Length || (long)m.Addr + m.ByteLen > ban.Length) return false;
            // Values are compared through RawAt, so each cell is read in the map's own element
            // width rather than byte by byte.
            for (var i = 0; i < m.Count; i++)
                if (!m.RawAt(goc, i).Equals(m.RawAt(ban, i))) return true;
            return false;
        }

        /// <summary>Dãy byte ngoài mọi bản đồ mà hai bản sao khác nhau. Theo thứ tự địa chỉ.</summary>
        internal static List<VungNgoaiMap> DaiNgoaiMap(byte[] goc, byte[] ban, bool[] trong)
        {
            var ds = new List<VungNgoaiMap>();
            var n = Math.Min(goc.Length, ban.Length);
            for (var i = 0; i < n; i++)
            {
                if (goc[i] == ban[i] || trong[i]) continue;
                var j = i;
                while (j + 1 < n && goc[j + 1] != ban[j + 1] && !trong[j + 1]) j++;
                ds.Add(new VungNgoaiMap { Tu = i, Den = j });
                i = j;
            }
            return ds;
        }

        private sealed class Viec
        {
            public long DiaChi;
            public int Co;
            public Action<long?> Dat = null!;
            public long? Offset;
        }

        /// <summary>
        /// Tìm lệch của mỗi vùng trên dữ liệu dích. Vùng không tìm được chỗ khớp duy nhất thì tìm chỗ khớp
        /// gần lệch của vùng đã tìm được có địa chỉ gần nhất.
        /// </summary>
        private static void TimViTri(byte[] nguon, byte[] dich, List<Viec> viec)
        {
            foreach (var v in viec) v.Offset = TimLech(nguon, dich, v.DiaChi, v.Co);
            // Only tasks with a unique match serve as anchors; estimates are never taken from
            // other estimates.
            var tamThoi = viec.Where(x => x.Offset != null).OrderBy(x => x.DiaChi).ToList();
            foreach (var v in viec.Where(x => x.Offset == null).ToList())
            {
                var uocTinh = 0L;
                // Ước tính lệch từ vùng đã tìm được gần nhất.
                if (tamThoi.Count > 0) uocTinh = tamThoi.OrderBy(g => Math.Abs(g.DiaChi - v.DiaChi)).First().Offset!.Value;
                v.Offset = TimGan(nguon, dich, v.DiaChi, v.Co, uocTinh);
            }
            // Results are written back only after every offset has been settled, so the anchor
            // list stays fixed while fallbacks are estimated.
            foreach (var v in viec) v.Dat(v.Offset);
        }

        private static long? TimLech(byte[] nguon, byte[] dich, long diaChi, int co)
        {
            foreach (var h in L_HAI_PHIA)
            {
                var tu = Math.Max(0, diaChi - h);
                var den = Math.Min(nguon.Length, diaChi + co + h);
                // Asks for at most 2 hits, which is enough to tell unique from ambiguous.
                var viTri = TimHet(dich, nguon.AsSpan((int)tu, (int)(den - tu)), 2);
                // The hit is the position of the window start; adding (diaChi - tu) and
                // subtracting diaChi gives the offset of the region itself.
                if (viTri.Count == 1) return viTri[0] + (diaChi - tu) - diaChi;
                // With no hit, a wider window cannot match either, so the search moves on to
                // one-sided windows.
                if (viTri.Count == 0) break;
            }

            long? phia1 = null, phia2 = null;
            foreach (var h in L_MOT_PHIA)
            {
                var tu = Math.Max(0, diaChi - h);
                var viTri = TimHet(dich, nguon.AsSpan((int)tu, (int)(diaChi + co - tu)), 2);
                if (viTri.Count == 1) { phia1 = viTri[0] + (diaChi - tu) - diaChi; break; }
                // Once tu reaches 0 the window cannot grow toward lower addresses any more.
                if (viTri.Count == 0 || tu == 0) break;
            }
            foreach (var h in L_MOT_PHIA)
            {
                var den = Math.Min(nguon.Length, diaChi + co + h);
                var viTri = TimHet(dich, nguon.AsSpan((int)diaChi, (int)(den - diaChi)), 2);
                if (viTri.Count == 1) { phia2 = viTri[0] - diaChi; break; }
                if (viTri.Count == 0 || den == nguon.Length) break;
            }
            // The two one-sided searches may each find a unique but different place; context bytes
            // around the region decide between them.
            if (phia1 != null && phia2 != null && phia1 != phia2)
            {
                // Phía nào khớp được nhiều byte liền kề hơn thì thắng; điểm hòa thì lấy lệch nhỏ hơn.
                var d1 = DiemKhop(nguon, dich, diaChi, co, (long)phia1);
                var d2 = DiemKhop(nguon, dich, diaChi, co, (long)phia2);
                return d1 == d2 ? (Math.Abs((long)phia1) > Math.Abs((long)phia2) ? phia2 : phia1) : (d1 > d2 ? phia1 : phia2);
            }
            return phia1 ?? phia2;
        }

        /// <summary>Tìm chỗ khớp nguyên vùng gần vị trí ước tính nhất, mở rộng khung tìm dần.</summary>
        private static long? TimGan(byte[] nguon, byte[] dich, long diaChi, int co, long lech)
        {
            var khung = nguon.AsSpan((int)diaChi, co);
            var gx = diaChi + lech;
            // Tìm rộng dần 4KB, 64KB rồi cả dữ liệu; chọn chỗ gần vị trí ước tính nhất.
            foreach (var kh in new[] { 4096L, 65536L, long.MaxValue })
            {
                var tu = kh == long.MaxValue ? 0 : Math.Max(0, gx - kh);
                var den = kh == long.MaxValue ? dich.Length : Math.Min(dich.Length, gx + kh + co);
                // The window is smaller than the region (near the image end), so no match can fit
                // in it.
                if (den - tu < co) continue;
                var tot = -1L;
                var xg = long.MaxValue;
                var vung = dich.AsSpan((int)tu, (int)(den - tu));
                for (var p = 0; p <= vung.Length - co; )
                {
                    var k = vung[p..].IndexOf(khung);
                    if (k < 0)
                        break;
                    var vt = tu + p + k;
                    var xga = Math.Abs(vt - gx);
                    if (xga < xg) { xg = xga; tot = vt; }
                    // Steps one byte past each hit so that overlapping matches are also
                    // considered.
                    p += k + 1;
                }
                // The first window size that finds any match wins, even if a wider window would
                // hold a closer one.
                if (tot >= 0) return tot - diaChi;
            }
            return null;
        }

        /// <summary>Nửa khung mở rộng về cả hai phía của vùng khi tìm chỗ khớp duy nhất.</summary>
        private static readonly int[] L_HAI_PHIA = { 16, 64, 256 };
        /// <summary>Độ mở rộng về một phía của vùng khi tìm chỗ khớp duy nhất.</summary>
        private static readonly int[] L_MOT_PHIA = { 4, 8, 16, 32, 64, 128, 256 };

        /// <summary>Đếm số byte liền trước và liền sau vùng mà hai bên khớp nhau với lệch đã cho, tối đa 256 mỗi phía.</summary>
        private static int DiemKhop(byte[] goc, byte[] ban, long da, int co, long lech)
        {
            var bu = 0;
            // Compares up to 256 bytes before the region and 256 after it; the count stops at the
            // first mismatch on each side.
            for (var i = 1; i <= DIEM_TOI_DA; i++)
            {
                var a = da - i;
                var do_ = da + lech - i;
                if (a < 0 || do_ < 0 || goc[a] != ban[do_]) break;
                bu++;
            }
            for (var i = 0; i < DIEM_TOI_DA; i++)
            {
                var a = da + co + i;
                var do_ = da + lech + co + i;
                if (a >= goc.Length || do_ >= ban.Length || goc[a] != ban[do_]) break;
                bu++;
            }
            return bu;
        }

        private static List<long> TimHet(byte[] duLieu, ReadOnlySpan<byte> mau, int toiDa)
        {
            var ds = new List<long>(toiDa);
            if (mau.Length == 0) return ds;
            var span = duLieu.AsSpan();
            var tu = 0;
            while (ds.Count < toiDa && tu <= span.Length - mau.Length)
            {
                var k = span[tu..].IndexOf(mau);
                if (k < 0) break;
                ds.Add(tu + k);
                tu += k + 1;
            }
            return ds;
        }

        /// <summary>
        /// Ghi chênh lệch vào bản nháp. Đổi giá trị bản đồ trước rồi mới chép vùng ngoài bản đồ nguyên vẹn,
        /// để byte của vùng thắng khi chồng lên bản đồ.
        /// </summary>
        public static KetQuaChepNhap Chep(IEnumerable<MapNhap> map, IEnumerable<VungNgoaiMap> vung, CheDoNhap cheDo,
            byte[] nguonGoc, byte[] nguonBan, byte[] dichGoc, byte[] dichDangMo)
        {
            if (nguonGoc == null) throw new ArgumentNullException(nameof(nguonGoc));
            if (nguonBan == null) throw new ArgumentNullException(nameof(nguonBan));
            if (dichGoc == null) throw new ArgumentNullException(nameof(dichGoc));
            if (dichDangMo == null) throw new ArgumentNullException(nameof(dichDangMo));
            if (dichGoc.Length != dichDangMo.Length)
                throw new ArgumentException("Dữ liệu gốc của project và cửa sổ đang mở khác độ dài (" +
                    dichGoc.Length + " / " + dichDangMo.Length + ") — không ghi được.");

            var ketQua = new KetQuaChepNhap { Anh = (byte[])dichDangMo.Clone() };
            // In these modes, cells left unchanged by the edit are skipped; in the others, every
            // cell of the map is written.
            var soSanh = cheDo == CheDoNhap.MoiOGoc || cheDo == CheDoNhap.DoiChenhLech || cheDo == CheDoNhap.DoiPhanTram;

            // Bản đồ trước: byte nguyên vẹn sau đó đè lên giá trị dữ liệu sửa ở vùng ngoài bản đồ.
            foreach (var x in map ?? Enumerable.Empty<MapNhap>())
            {
                if (x == null || !x.NhapDuoc) continue;
                var nguon = x.Nguon;
                // A map matched by name or id uses the target's own address; a map matched by
                // address uses the source address moved by the offset.
                var dDich = x.Dich != null ? x.Dich.Addr : nguon.Addr + x.Offset!.Value;
                // A negative target address gives no map, and the map is then skipped with a note.
                var dich = x.Dich ?? (dDich >= 0 ? DoiDiaChi(nguon, x.Offset!.Value) : null);
                if (dich == null || nguon.KhongDocDuoc != null || dich.KhongDocDuoc != null
                    || nguon.Rows != dich.Rows || nguon.Cols != dich.Cols
                    || (long)nguon.Addr + nguon.ByteLen > nguonGoc.Length
                    || dDich + dich.ByteLen > ketQua.Anh.Length)
                {
                    ketQua.GhiChu.Add(TenO(nguon) + " — bỏ qua.");
                    continue;
                }
                var gocF = nguon.Read(nguonGoc);
                var banF = nguon.Read(nguonBan);
                var dichF = dich.Read(dichGoc);
                for (var r = 0; r < nguon.Rows; r++)
                    for (var c = 0; c < nguon.Cols; c++)
                    {
                        var i = nguon.Cell(r, c);
                        // Ô không bị dữ liệu sửa thay đổi thì giữ giá trị riêng của project.
                        if (soSanh && nguon.RawAt(nguonGoc, i).Equals(nguon.RawAt(nguonBan, i))) continue;
                        double v;
                        switch (cheDo)
                        {
                            case CheDoNhap.DoiTuyetDoi: v = banF[r, c]; break;
                            // Example: original 100, edited 110, target 95 gives 95 + 10 = 105.
                            case CheDoNhap.DoiChenhLech: v = dichF[r, c] + (banF[r, c] - gocF[r, c]); break;
                            case CheDoNhap.DoiPhanTram:
                                // Bản gốc bằng 0 thì không quy tỷ lệ được — bỏ qua ô.
                                if (gocF[r, c] == 0) { ketQua.SoOBoQua++; continue; }
                                // The ratio is rounded to 3 decimals first. Example: 110 / 100 =
                                // 1.1, and a target of 95 gives 104.5.
                                v = dichF[r, c] * Math.Round(banF[r, c] / gocF[r, c], 3, MidpointRounding.AwayFromZero);
                                break;
                            case CheDoNhap.MoiOGoc: v = gocF[r, c]; break;
                            default: v = banF[r, c]; break;
                        }
                        // Catches NaN or infinite results from values that were read, so no
                        // non-finite value reaches WriteCell.
                        if (double.IsNaN(v) || double.IsInfinity(v)) { ketQua.SoOBoQua++; continue; }
                        // Counts only cells that WriteCell reports as written.
                        if (dich.WriteCell(ketQua.Anh, r, c, v)) ketQua.SoODoi++;
                    }
            }

            // Vùng ngoài bản đồ chép sau cùng để byte nguyên vẹn thắng giá trị dữ liệu sửa trùng chồng.
            foreach (var v in vung ?? Enumerable.Empty<VungNgoaiMap>())
            {
                if (v == null || !v.NhapDuoc) continue;
                var dich = v.Tu + v.Offset!.Value;
                if (v.Tu < 0 || v.Den >= nguonBan.Length || dich < 0 || dich + v.SoByte > ketQua.Anh.Length)
                {
                    ketQua.GhiChu.Add($"Vùng ngoài bản đồ {v.Tu.ToString("X")}–{v.Den.ToString("X")} nằm ngoài dữ liệu — bỏ qua.");
                    continue;
                }
                // The edited bytes are copied as they are, with no value conversion, and they
                // overwrite any map cells written above.
                Buffer.BlockCopy(nguonBan, (int)v.Tu, ketQua.Anh, (int)dich, v.SoByte);
                ketQua.SoByteVung += v.SoByte;
            }
            return ketQua;
        }

        /// <summary>Một bản đồ ở chỗ khác bên Project.</summary>
        internal static OlsMap DoiDiaChi(OlsMap m, long lech)
        {
            var x = m.SaoNong();
            x.Addr = (uint)((long)m.Addr + lech);
            // An EndAddr of 0 is kept as is rather than shifted.
            if (m.EndAddr != 0) x.EndAddr = (uint)((long)m.EndAddr + lech);
            return x;
        }

        /// <summary>Tên ô nguồn để ghi chú, không có tên thì ghi địa chỉ.</summary>
        private static string TenO(OlsMap m) => string.IsNullOrWhiteSpace(m?.Name) ? "Ô @" + m?.Addr.ToString("X") : m!.Name;
    }
}
