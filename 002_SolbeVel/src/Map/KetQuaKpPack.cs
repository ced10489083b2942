#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVel.Map
{
    #region VERSION OSE

    /// <summary>Kết quả đọc một pack: các map, khối thư mục và kết quả tự kiểm.</summary>
    public sealed class KetQuaKpPack
    {
        /// <summary>Các map của pack, theo đúng thứ tự ghi.</summary>
        public List<OlsMap> Maps = new();

        /// <summary>Khối thư mục của pack.</summary>
        public List<OlsThuMuc> ThuMuc = new();

        /// <summary>
        /// Keyed by reference, not by value: two maps with equal fields stay distinct entries here,
        /// matching how the duplicate check removes one specific object.
        /// </summary>
        private readonly Dictionary<OlsMap, OlsThuMuc> _thuMucCuaMap = new(ReferenceEqualityComparer.Instance);

        /// <summary>Thư mục trong khối mà map <paramref name="m"/> thuộc vào; <c>null</c> nếu không có.</summary>
        public OlsThuMuc? ThuMucTrongPack(OlsMap m)
            => m != null && _thuMucCuaMap.TryGetValue(m, out OlsThuMuc? t) ? t : null;

        /// <summary>Ghi nhận map thuộc thư mục nào trong khối.</summary>
        internal void GanThuMuc(OlsMap m, OlsThuMuc? t)
        { if (t != null) _thuMucCuaMap[m] = t; }

        /// <summary>Thêm một tiền tố <b>vào tên</b> của toàn bộ các map trong pack này.</summary>
        public void GanTienTo(string? tienTo)
        {
            // Null or empty prefix leaves names untouched; calling this twice adds the prefix
            // twice.
            if (string.IsNullOrEmpty(tienTo)) return;
            foreach (OlsMap m in Maps) m.Name = tienTo + m.Name;
        }

        /// <summary>Đường dẫn thư mục của map <paramref name="m"/> trong pack, đặt dưới <paramref name="thuMucCha"/> nếu có; <c>null</c> nếu map không thuộc thư mục nào.</summary>
        public string? ThuMucNhap(OlsMap m, string? thuMucCha = null)
        {
            OlsThuMuc? tm = ThuMucTrongPack(m);
            if (tm == null)
                return null;
            // Falls back to the folder's own name when no full path can be built from the folder
            // block.
            string url = OlsThuMuc.DuongDan(ThuMuc, tm.ChiSo) ?? tm.Ten;
            return string.IsNullOrEmpty(thuMucCha) ? url : thuMucCha + ada.alq.DA() + url;
        }

        /// <summary>
        ///     Bỏ khỏi pack các map <b>trùng</b> map đã có (hoặc trùng một map đứng trước trong chính pack).
        /// </summary>
        /// <param name="daCo">Các map coi là đã có.</param>
        /// <param name="boTruc">Bỏ qua trục X/Y khi so.</param>
        /// <param name="boChu">Bỏ qua tên/đơn vị/mô tả/định danh khi so.</param>
        /// <returns>Số map bị bỏ; map bị bỏ cũng được loại khỏi <see cref="GiaTri"/> và khỏi khối thư mục.</returns>
        public int BoMapTrung(IEnumerable<OlsMap> daCo, bool boTruc, bool boChu)
        {
            if (daCo == null)
                throw new ArgumentNullException(nameof(daCo));
            // Ordinal comparison because the key is built with invariant culture; an empty daCo
            // only removes duplicates inside the pack itself.
            var tap = new HashSet<string>(daCo.Select(m => KhoaMap(m, boTruc, boChu)), StringComparer.Ordinal);
            // Maps never removed go into the set as they pass, so a later map that matches an
            // earlier map in this same pack is dropped as well; the first of each key is always
            // kept.
            int bo = Maps.RemoveAll(m =>
            {
                if (tap.Add(KhoaMap(m, boTruc, boChu)))
                    return false;                 // giữ
                // The dropped map also leaves the value-position table and the folder lookup, so
                // no later rewrite or folder query still sees it.
                GiaTri.Remove(m);
                _thuMucCuaMap.Remove(m);         // khỏi thư mục của khối
                return true;
            });
            return bo;
        }

        /// <summary>Khoá nhận diện map (để <see cref="BoMapTrung"/> biết hai map có trùng nhau không).</summary>
        private static string KhoaMap(OlsMap a, bool boTruc, bool boChu)
        {
            var sb = new StringBuilder();

            void Tr(object? x) => sb.Append(Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)).Append('\u0001');

            Tr(a.Addr); Tr(a.Type); Tr(a.Cols); Tr(a.Rows);
            Tr(a.DataOrg); Tr(a.Signed);
            // Factor and Offset use a fixed format string with invariant culture, so equal doubles
            // always give the same text whatever the thread culture is.
            Tr(a.Factor.ToString(ada.alq.EH(), System.Globalization.CultureInfo.InvariantCulture));
            Tr(a.Offset.ToString(ada.alq.EH(), System.Globalization.CultureInfo.InvariantCulture));
            // With boTruc set, two maps that differ only in their axes give the same key and count
            // as duplicates.
            if (!boTruc)
            { Truc(a.X); Truc(a.Y); }
            if (!boChu)
            { Tr(a.Name); Tr(a.Unit); Tr(a.Desc); Tr(a.IdName); }
            return sb.ToString();

            void Truc(OlsAxis? t)
            {
                // A missing axis still writes a marker field, so a map without an axis never
                // matches one whose axis fields happen to be empty.
                if (t == null)
                { Tr(ada.alq.Ev()); return; }
                Tr(t.DataSrc); Tr(t.Addr); Tr(t.DataOrg); Tr(t.Count); Tr(t.Signed);
                Tr(t.Factor.ToString(ada.alq.EH(), System.Globalization.CultureInfo.InvariantCulture));
                Tr(t.Offset.ToString(ada.alq.EH(), System.Globalization.CultureInfo.InvariantCulture));
                // Axis name and unit follow the same boChu switch as the map's own text fields.
                if (!boChu) { Tr(t.Name); Tr(t.Unit); }
            }
        }

        /// <summary>Địa chỉ mẫu đã tịnh tiến theo hiệu <see cref="Offset1"/> − <see cref="Offset2"/>.</summary>
        public long DiaChiMauSauOffset => DiaChiMau + Offset1 - Offset2;

        public string TenMau = ada.alq.F();

        /// <summary>Lý do pack không được phép ghi ra — <c>null</c> = được phép.</summary>
        public string? LyDoKhoaGhi
        {
            get
            {
                // No self-check result means writing is refused.
                if (TuKiem == null) return ada.alq.wH();
                // A refusal reason from the self-check itself takes precedence over the verdict.
                if (TuKiem.LyDoKhoaGhi != null) return TuKiem.LyDoKhoaGhi;
                // Only the Dat and Xam verdicts allow writing; every other verdict, ChuaKiemDuoc
                // included, returns a reason.
                return TuKiem.Nen switch
                {
                    KetLuanKiem.ChuaKiemDuoc => ada.alq.wh() + TuKiem.NenTong + ada.alq.wI() + 8 + ada.alq.jh(),
                    KetLuanKiem.Dat or KetLuanKiem.Xam => null,  // được ghi
                    _ => ada.alq.wh() + TuKiem.NenTiLe.ToString(ada.alq.jJ()) + ada.alq.ju() + TuKiem.NenTang + ada.alq.k() + TuKiem.NenTong + ada.alq.wi()
                };
            }
        }

        public string? LyDoKhongGiaTri;

        /// <summary>Kết quả tự kiểm của pack.</summary>
        public KetQuaTuKiem? TuKiem;

        /// <summary>Phiên bản pack.</summary>
        public uint PhienBan;
        /// <summary>Kích thước mục nhập.</summary>
        public int CoAnh;
        /// <summary>Số bản ghi.</summary>
        public int SoBanGhi;

        /// <summary>Lý do không xếp được thư mục — <c>null</c> nếu không có.</summary>
        public string? LyDoThuMuc;

        public long Offset1;
        public long Offset2;
        public int SoMapPack;

        public long DiaChiMau;

        public double? TiLeGiong;
        public double? TiLeTrong;

        public int SoMapNgoai;

        public int CoAnhDich;

        public byte[]? KhoiGiaTri;

        /// <summary>Vị trí các trường giá trị của từng map trong file gốc.</summary>
        internal readonly Dictionary<OlsMap, DoanGiaTriKp> GiaTri = new(ReferenceEqualityComparer.Instance);

        /// <summary>Địa chỉ dạng hex hoa (số âm coi như 32-bit không dấu), nhóm 4 chữ số từ phải sang trái.</summary>
        public static string DiaChiChuan(long a)
        {
            // A negative address is cast to uint, so it prints as its 32-bit two's-complement
            // value instead of with a minus sign.
            string s = (a < 0 ? (uint)a : a).ToString(ada.alq.Q(), System.Globalization.CultureInfo.InvariantCulture);
            var r = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // Comma goes before index i when the characters left are a multiple of 4, e.g. 6
                // digits give "12,3456".
                if (i > 0 && (s.Length - i) % 4 == 0)
                    r.Append(',');
                r.Append(s[i]);
            }
            return ada.alq.cf() + r;
        }

        /// <summary>Định dạng một tỉ lệ phần trăm.</summary>
        public static string TiLeChuan(double? p) => p is double x ? x.ToString(ada.alq.R(), System.Globalization.CultureInfo.InvariantCulture) + ada.alq.r() : ada.alq.ay();
    }

    /// <summary>Vị trí một trường GIÁ TRỊ trong file gốc, để mã hoá lại đè lên đúng chỗ đó.</summary>
    internal sealed class DoanGiaTriKp
    {
        /// <summary>
        /// Offset and length inside the source file of the value field; the X and Y sets below do
        /// the same for each axis.
        /// </summary>
        public int ViTri, Dai;          // giá trị F(x,y)
        public long DiaChi;
        public int ViTriX, DaiX; public long DiaChiX;   // trục 1
        public int ViTriY, DaiY; public long DiaChiY;   // trục 2
    }
    #endregion
}
