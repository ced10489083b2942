using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVel.Map
{
    /// <summary>
    /// Tự kiểm định nghĩa map trên chính ảnh ECU, biến độ lệch thành dữ kiện khách quan:
    ///
    ///   NỀN ĐỊA CHỈ: trục đọc tại địa chỉ khai phải tăng đơn điệu theo chỉ số; nếu
    ///     không, dò độ dời (bước 4096 byte, ±1 MiB) cho tỉ lệ trục tăng cao nhất.
    ///
    ///   NỀN NHỎ: bảng thật trơn nhất (tổng độ nhảy giữa các ô kề nhau nhỏ nhất)
    ///     tại đúng địa chỉ khai, so với các độ dời ±8 byte.
    ///
    ///   CHIỀU XẾP, THỨ TỰ BYTE, DẤU TRỤC: so hướng khai với hướng đảo và bỏ phiếu.
    /// </summary>
    public static class TuKiemDinhNghia
    {
        public const int ItNhat = 8;                 // số mẫu tối thiểu để kết luận
        public const int CuaSoNho = 8;               // cửa sổ ±8 byte quanh địa chỉ khai

        public static KetQuaTuKiem Kiem(byte[] img, IReadOnlyList<OlsMap> maps)
        {
            var r = new KetQuaTuKiem();

            var trucSoLe = maps.Where(m => m.Gen == 0 && m.KhongDocDuoc == null)
                .SelectMany(m => new[] { m.X, m.Y })
                .Where(a => a is not null && !a.Nhung && !a.CongDon && a.Elem > 0 && a.Count >= 3)
                .GroupBy(a => (a.Addr, a.Count, a.Elem, a.Be, a.Float))
                .Select(g => g.First()).ToList();

            KiemTrucDangAp(img, trucSoLe, r);

            var kho = maps.Where(m => m.Gen == 0 && m.KhongDocDuoc == null).ToList();
            KiemIn(img, kho, r);
            KiemBienIn(img, kho, r);

            KiemMangDo(img, kho, trucSoLe, r);

            KiemLechDauTruc(img, kho, r);
            return r;
        }

        /// <summary>
        /// Kiểm nền địa chỉ: tỉ lệ trục tăng đơn điệu tại địa chỉ khai; nếu thấp, dò các
        /// độ dời ứng viên và giữ tối đa 5 ứng viên tốt nhất.
        /// </summary>
        static void KiemTrucDangAp(byte[] b, List<OlsAxis> c, KetQuaTuKiem d)
        {
            var (nenTang, nenTong) = TinhDoDoi(b, c, 0);
            d.NenTang = nenTang;
            d.NenTong = nenTong;
            if (d.NenTong < ItNhat) { d.Nen = KetLuanKiem.ChuaKiemDuoc; return; }
            if (d.NenTiLe >= 95) { d.Nen = KetLuanKiem.Dat; return; }

            // Above 150 axes, keep every (Count/150+1)-th one so the scan stays cheap, e.g. 400
            // axes gives a step of 3 and 134 kept; the top candidates are then rescored on the
            // full list.
            var truc = c.Count > 150 ? c.Where((_, i) => i % (c.Count / 150 + 1) == 0).ToList() : c;
            var tiuChuan = new List<(long d, int tang)>();
            for (long dd = -1048576; dd <= 1048576; dd += 4096)
            {
                if (dd == 0) continue;
                var (tg, tg2) = TinhDoDoi(b, truc, dd);
                // A shift only becomes a candidate if enough axes are still readable there; the
                // limit drops to the sample size when fewer than ItNhat axes were sampled.
                if (tg2 >= Math.Min(ItNhat, truc.Count)) tiuChuan.Add((dd, tg));
            }
            foreach (var u in tiuChuan.OrderByDescending(x => x.Item2).Take(5))
            {
                long dd = u.Item1;
                var (tang, tong) = TinhDoDoi(b, c, dd);
                if (tong < ItNhat) continue;
                d.UngVien.Add(new UngVienNen { DoDoi = dd, Tang = tang, Tong = tong });
            }
            d.UngVien = d.UngVien.OrderByDescending(u => u.TiLe).ToList();

            if (d.NenTiLe >= 80) d.Nen = KetLuanKiem.Xam;
            else d.Nen = d.UngVien.Count > 0 && d.UngVien[0].TiLe >= 80 ? KetLuanKiem.KhongRo : KetLuanKiem.Lech;
        }

        static (int Tang, int Tong) TinhDoDoi(byte[] b, List<OlsAxis> c, long dd)
        {
            int tang = 0, tong = 0;
            foreach (var a in c)
            {
                var v = Doc(b, a, dd, a.Be, a.Signed);
                // A flat axis rises under any reading and would add votes that separate nothing,
                // so it is left out of the total.
                if (v == null || Phang(v)) continue;           // trục phẳng: không phiếu
                tong++;
                // An integer axis also counts as rising if it rises when read with the opposite
                // sign, so a wrong signedness is not taken as a wrong base.
                if (Tang(v) || (!a.Float && Tang(Doc(b, a, dd, a.Be, !a.Signed)))) tang++;
            }
            return (tang, tong);
        }

        /// <summary>
        /// Kiểm nền nhỏ: với mỗi bảng (tối đa 600 mẫu), tính tổng độ nhảy giữa các ô kề
        /// nhau ở các độ dời -8..+8 byte. Đạt khi địa chỉ khai cho tổng nhỏ nhất; nếu
        /// không, ghi nhận độ dời cho tổng nhỏ nhất làm ứng viên.
        /// </summary>
        static void KiemIn(byte[] b, List<OlsMap> c, KetQuaTuKiem d)
        {
            var sai = new Dictionary<long, int>();
            int khai = 0, tong = 0;
            // Addr >= 8 and the +8 byte margin keep every shifted read from -8 to +8 inside the
            // image.
            foreach (var m in Mau(c.Where(m => !m.Bit && m.Count >= 4 && m.Count <= 1024
                                       && m.Addr >= 8 && !(m.Addr + m.ByteLen + 8L > b.Length)), 600))
            {
                var diem = new double[17];
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                for (int o = -8; o <= 8; o++)
                {
                    var deltaO = diem[o + 8] = TongNhay(b, m, m.ColumnDir, m.Be, o);
                    if (deltaO < lo) lo = deltaO;
                    if (deltaO > hi) hi = deltaO;
                }
                // If every shift from -8 to +8 gives the same jump sum, the table cannot tell one
                // position from another and casts no vote.
                if (hi <= lo) continue;                        // mọi offset cùng tổng: không phiếu
                tong++;
                // Ties at the minimum count for the declared address; the relative slack of 1e-9
                // absorbs floating rounding between equal sums.
                if (diem[8] <= lo * (1 + 1e-9)) { khai++; continue; }   // địa chỉ khai đạt minimum (đồng hạng): đạt
                double diem0 = double.PositiveInfinity; long off = 0;
                for (int o = -8; o <= 8; o++)
                    if (diem[o + 8] < diem0 || (diem[o + 8] == diem0 && Math.Abs(o) < Math.Abs(off))) { diem0 = diem[o + 8]; off = o; }
                sai[off] = sai.TryGetValue(off, out var n) ? n + 1 : 1;
            }
            d.NenNhoKhai = khai; d.NenNhoTong = tong;
            d.UngVienNho = sai.OrderByDescending(x => x.Value).ThenBy(x => Math.Abs(x.Key))
                .Take(3).Select(x => new UngVienNen { DoDoi = x.Key, Tang = x.Value, Tong = tong }).ToList();
            if (tong < ItNhat) { d.NenNho = KetLuanKiem.ChuaKiemDuoc; return; }
            double tl = d.NenNhoTiLe;
            if (tl >= 50) d.NenNho = KetLuanKiem.Dat;
            else if (tl >= 35) d.NenNho = KetLuanKiem.Xam;
            else
            {
                var dung0 = d.UngVienNho.Count > 0 ? d.UngVienNho[0].TiLe : 0;
                // A candidate shift is reported only if it clearly beats the declared address: at
                // least 40% and at least twice the declared rate, e.g. declared 15% needs a
                // candidate of 40% or more.
                d.NenNho = dung0 >= 40 && dung0 >= 2 * tl ? KetLuanKiem.KhongRo : KetLuanKiem.Lech;
            }
        }

        /// <summary>
        /// Kiểm chiều xếp (theo hàng/theo cột) trên các bảng 2 chiều không vuông:
        /// hướng nào cho tổng độ nhảy nhỏ hơn thì được phiếu.
        /// </summary>
        static void KiemBienIn(byte[] b, List<OlsMap> c, KetQuaTuKiem d)
        {
            // Square tables are left out because swapping rows and columns keeps the same
            // neighbour pairs, so both orders give the same sum.
            foreach (var m in Mau(c.Where(m => m.Is2D && m.Rows != m.Cols && !m.Bit && VuaAnh(m, b))))
            {
                double khai = TongNhay(b, m, m.ColumnDir, m.Be, 0);
                double dao = TongNhay(b, m, !m.ColumnDir, m.Be, 0);
                Phieu(khai, dao, ref d.ChieuKhaiThang, ref d.ChieuDaoThang);
            }
            d.ChieuXep = KetLuan(d.ChieuKhaiThang, d.ChieuDaoThang);
        }

        /// <summary>
        /// Kiểm thứ tự byte: trục nhiều byte tăng đơn điệu ở thứ tự nào, và bảng nhiều
        /// byte trơn hơn ở thứ tự nào.
        /// </summary>
        static void KiemMangDo(byte[] b, List<OlsMap> c, List<OlsAxis> truc, KetQuaTuKiem d)
        {
            foreach (var a in truc.Where(a => a.Elem > 1))
            {
                var khai = Doc(b, a, 0, a.Be, a.Signed);
                var dao = Doc(b, a, 0, !a.Be, a.Signed);
                // An axis is skipped if either byte order cannot be read or if it is flat as
                // declared.
                if (khai == null || dao == null || Phang(khai)) continue;
                bool khaiTang = Tang(khai) || (!a.Float && Tang(Doc(b, a, 0, a.Be, !a.Signed)));
                bool daoTang = Tang(dao) || (!a.Float && Tang(Doc(b, a, 0, !a.Be, !a.Signed)));
                // A vote goes only to the order that alone rises; if both or neither rise, the
                // axis is not counted.
                if (khaiTang && !daoTang) d.ByteKhaiThang++;
                else if (daoTang && !khaiTang) d.ByteDaoThang++;
            }
            foreach (var m in Mau(c.Where(m => m.Elem > 1 && !m.Bit && m.Count >= 4 && VuaAnh(m, b))))
                Phieu(TongNhay(b, m, m.ColumnDir, m.Be, 0), TongNhay(b, m, m.ColumnDir, !m.Be, 0),
                      ref d.ByteKhaiThang, ref d.ByteDaoThang);
            d.ThuTuByte = KetLuan(d.ByteKhaiThang, d.ByteDaoThang);
        }

        /// <summary>
        /// Ghi nhận map có trục chỉ tăng đơn điệu khi đọc với dấu ngược với khai báo.
        /// </summary>
        static void KiemLechDauTruc(byte[] b, List<OlsMap> c, KetQuaTuKiem d)
        {
            foreach (var m in c)
            {
                foreach (var a in new[] { m.X, m.Y })
                {
                    if (a == null || a.Nhung || a.CongDon || a.Float || a.Elem == 0 || a.Count < 3) continue;
                    var v = Doc(b, a, 0, a.Be, a.Signed);
                    // A map is listed only when the declared sign fails to rise and the flipped
                    // sign rises; break keeps each map in the list once.
                    if (v != null && !Phang(v) && !Tang(v) && Tang(Doc(b, a, 0, a.Be, !a.Signed)))
                    {
                        d.LechDauTruc.Add(m);
                        break;
                    }
                }
            }
        }

        static double[] Doc(byte[] b, OlsAxis a, long doi, bool be, bool signed)
        {
            long goc = a.Addr + doi;
            // Returns null when the axis, moved by the shift, falls partly or wholly outside the
            // image; callers treat that as no vote.
            if (goc < 0 || goc + a.DoDaiByte > b.Length) return null;
            var v = new double[a.Count];
            for (int i = 0; i < a.Count; i++)
                v[i] = Raw.Num(b, (int)goc + i * a.Buoc, a.Elem, be, signed, a.Float);
            return v;
        }

        static bool Tang(double[] v)
        {
            if (v == null) return false;
            for (int i = 1; i < v.Length; i++)
                if (!(v[i] >= v[i - 1])) return false;
            return true;
        }

        static bool Phang(double[] v)
        {
            for (int i = 1; i < v.Length; i++)
                if (v[i] != v[0]) return false;
            return true;
        }

        static bool VuaAnh(OlsMap m, byte[] img) => (long)m.Addr + m.ByteLen <= img.Length;

        /// <summary>Tổng độ nhảy tuyệt đối giữa các ô kề nhau (phải và dưới); NaN thành +∞.</summary>
        static double TongNhay(byte[] img, OlsMap m, bool theoCot, bool be, long doi = 0)
        {
            int goc = (int)(m.Addr + doi);
            double Gia(int r, int c)
            {
                // Cell index in storage: by column, r + c*Rows; by row, r*Cols + c. E.g. 3x4 cell
                // (1,2) is at 7 by column and 6 by row.
                int i = theoCot ? c * m.Rows + r : r * m.Cols + c;
                return Raw.Num(img, goc + i * m.Elem, m.Elem, be, m.Signed, m.Float);
            }

            double tong = 0;
            for (int hang = 0; hang < m.Rows; hang++)
            {
                for (int cot = 0; cot < m.Cols; cot++)
                {
                    double g = Gia(hang, cot);
                    if (cot + 1 < m.Cols) tong += Math.Abs(Gia(hang, cot + 1) - g);
                    if (hang + 1 < m.Rows) tong += Math.Abs(Gia(hang + 1, cot) - g);
                }
            }
            // A NaN from a float cell becomes +∞ so that reading scores worst and never wins a
            // comparison.
            return double.IsNaN(tong) ? double.PositiveInfinity : tong;
        }

        static void Phieu(double khai, double dao, ref int khaiThang, ref int daoThang)
        {
            // Near-equal sums within a relative 1e-9 count as a tie and give no vote.
            if (khai == dao || Math.Abs(khai - dao) <= 1e-9 * (Math.Abs(khai) + Math.Abs(dao))) return;
            if (khai < dao) khaiThang++;
            else daoThang++;
        }

        static KetLuanKiem KetLuan(int khai, int dao)
        {
            if (khai + dao < ItNhat) return KetLuanKiem.ChuaKiemDuoc;
            // Ties go to the declared setting; fewer than ItNhat votes in total is no verdict.
            return dao <= khai ? KetLuanKiem.Dat : KetLuanKiem.Lech;
        }

        static IEnumerable<OlsMap> Mau(IEnumerable<OlsMap> nguon, int toiDa = 2000)
        {
            var l = nguon.ToList();
            // Keeps every (n/toiDa+1)-th item, so the sample stays at or below toiDa; e.g. 2500
            // with a limit of 2000 gives a step of 2 and 1250 kept.
            if (l.Count > toiDa) return l.Where((_, i) => i % (l.Count / toiDa + 1) == 0);
            return l;
        }
    }
}
