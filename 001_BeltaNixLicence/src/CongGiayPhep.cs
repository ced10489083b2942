/*
 * Merges a licence check result, an optional plugin, an optional build release date and the
 * outcome of the hardware check into one verdict. Checks run in a fixed order: licence state,
 * plugin, feature date, then hardware. The first failure returns a closed verdict with its reason
 * code, message and next step, and only when all pass is the verdict open. chotHaiDongY is taken
 * as given, so the caller must run the hardware check, such as ChotHai.DongY, beforehand.
 */
using System;
using System.Globalization;

namespace BeltaNix.Licence
{
    /// <summary>Cổng giấy phép: gộp kết quả giấy phép, tính năng và chốt hai thành một phán quyết.</summary>
    public static class CongGiayPhep
    {
        public static PhanQuyetGiayPhep Hoi(
            KetQuaGiayPhep kq,
            bool chotHaiDongY,
            string tenLenh,
            string? plugin = null,
            DateTime? ngayRaDoi = null)
        {
            if (kq == null) throw new ArgumentNullException("kq");
            // A blank command name is replaced by a default, so every message starts with a name.
            var tenMuot = string.IsNullOrWhiteSpace(tenLenh) ? VeNgu2.Tieu22 : tenLenh.Trim();

            if (!kq.DungDuoc)
                return new PhanQuyetGiayPhep
                {
                    Mo = false,
                    MaLyDo = kq.TrangThai switch
                    {
                        TrangThaiGiayPhep.KhongHopLe => VeNgu2.Tieu23,
                        TrangThaiGiayPhep.KhacSanPham => VeNgu2.Tieu24,
                        TrangThaiGiayPhep.DinhDangMoiHon => VeNgu2.Tieu25,
                        TrangThaiGiayPhep.SaiMay => VeNgu2.Tieu26,
                        TrangThaiGiayPhep.HetHan => VeNgu2.Tieu27,
                        TrangThaiGiayPhep.HetLuot => VeNgu2.Tieu28,
                        TrangThaiGiayPhep.KhongCoMaMay => VeNgu2.Tieu29,
                        TrangThaiGiayPhep.DaGo => VeNgu2.Tieu30,
                        _ => VeNgu2.Tieu31,
                    },
                    LyDo = tenMuot + VeNgu2.Tieu32 + kq.LyDo,
                    BuocTiep = kq.BuocTiep,
                };

            // The plugin is only checked when one is asked for.
            if (plugin != null && !kq.CoPlugin(plugin))
                return new PhanQuyetGiayPhep
                {
                    Mo = false,
                    MaLyDo = VeNgu2.Tieu33,
                    LyDo = tenMuot + VeNgu2.Tieu34 + Plugin.Ten(plugin) + VeNgu2.Tieu35 + plugin + VeNgu2.Tieu36,
                    BuocTiep = VeNgu2.Tieu37 + plugin + VeNgu2.Tieu38,
                };

            if (!kq.CoTinhNang(ngayRaDoi))
                return new PhanQuyetGiayPhep
                {
                    Mo = false,
                    MaLyDo = VeNgu2.Tieu39,
                    LyDo = kq.GoiDen == null
                        ? tenMuot + VeNgu2.Tieu40 + ngayRaDoi!.Value.ToString(VeNgu2.Tieu63, CultureInfo.InvariantCulture) + VeNgu2.Tieu41
                        : tenMuot + VeNgu2.Tieu42 + ngayRaDoi!.Value.ToString(VeNgu2.Tieu63, CultureInfo.InvariantCulture)
                          + VeNgu2.Tieu43 + kq.GoiDen.Value.ToString(VeNgu2.Tieu63, CultureInfo.InvariantCulture) + VeNgu2.Tieu44,
                    BuocTiep = VeNgu2.Tieu45,
                };

            if (!chotHaiDongY)
                return new PhanQuyetGiayPhep
                {
                    Mo = false,
                    MaLyDo = VeNgu2.Tieu46,
                    LyDo = tenMuot + VeNgu2.Tieu47,
                    BuocTiep = VeNgu2.Tieu48,
                };

            // An open verdict keeps LyDo and BuocTiep at their defaults.
            return new PhanQuyetGiayPhep
            {
                Mo = true,
                MaLyDo = VeNgu2.Tieu21,
            };
        }
    }
}
