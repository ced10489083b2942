/*
 * Checks a signed licence key string and turns it into a result object that callers read for
 * status, messages and feature checks. The public Cham imports the embedded RSA public keys, runs
 * the key through Doc and disposes the keys afterwards. Doc strips whitespace, checks the leading
 * version tag, splits the three dot-separated parts, base64url-decodes body and signature,
 * verifies the signature with each key in turn, then parses the body into name=value fields and a
 * NoiDungKhoa. The second Cham stage checks that content against the machine id and the
 * TrangThaiDem counters in a fixed order, and KetQuaGiayPhep derives its display text from the
 * resulting status and dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence
{
    /// <summary>
    /// Holds the status plus the fields copied from a verified key; setters are internal, so only
    /// this assembly fills it in.
    /// </summary>
    public sealed class KetQuaGiayPhep
    {
        public const string DuongMenu = "Miscellaneous ▸ Account & licence";

        public TrangThaiGiayPhep TrangThai { get; internal set; }

        public string MaKhoa { get; internal set; } = cl.dh.E();

        public string ChoMay { get; internal set; } = cl.dh.E();

        public string TaiKhoan { get; internal set; } = cl.dh.E();

        public string Khach { get; internal set; } = cl.dh.E();

        public DateTime? NgayCap { get; internal set; }

        public DateTime? HetHan { get; internal set; }

        public DateTime? NgayGo { get; internal set; }

        public int LuotToiDa { get; internal set; }

        public int LuotDaDung { get; internal set; }

        public DateTime? GoiDen { get; internal set; }

        public IReadOnlyList<string> CacPlugin { get; internal set; } = Array.Empty<string>();

        public DateTime? NgayHieuLuc { get; internal set; }

        internal string KhoGoi { get; set; } = cl.dh.E();

        public bool DungDuoc => TrangThai == TrangThaiGiayPhep.HoatDong;

        /// <summary>
        /// These three statuses are only set after signature, product, machine and NgayGo checks
        /// have all passed, so they mark a key that really belongs to this machine even if it can
        /// no longer be used.
        /// </summary>
        public bool LaKhoaThatCuaMayNay =>
            TrangThai is TrangThaiGiayPhep.HoatDong or TrangThaiGiayPhep.HetHan or TrangThaiGiayPhep.HetLuot;

        /// <summary>
        /// Clamped so overuse never shows a negative count: LuotToiDa 5 with LuotDaDung 7 gives 0,
        /// not -2.
        /// </summary>
        public int LuotCon => Math.Max(0, LuotToiDa - LuotDaDung);

        public bool CoPlugin(string ma)
        {
            // The special entry cl.dh.j() matches any requested code; other entries match ignoring
            // case, and an empty list always returns false.
            foreach (var m in CacPlugin)
                if (m == cl.dh.j() || string.Equals(m, ma, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// A null release date means the feature needs no entitlement; otherwise GoiDen must exist
        /// and fall on or after the release day, so a release one day after GoiDen returns false.
        /// </summary>
        public bool CoTinhNang(DateTime? ngayRaDoi)
        {
            if (ngayRaDoi == null) return true;
            if (GoiDen == null) return false;
            return ngayRaDoi.Value.Date <= GoiDen.Value.Date;
        }

        public int? SoNgayCon(DateTime nay)
        {
            if (HetHan == null) return null;
            // Counting starts from NgayHieuLuc when it is later than today, so a clock set
            // backwards does not add days; the count includes both ends, so expiry on the start
            // day gives 1, two days later gives 3, and a past expiry gives 0.
            var moc = NgayHieuLuc is { } hl && hl > nay.Date ? hl : nay.Date;
            return Math.Max(0, (int)(HetHan.Value.Date - moc).TotalDays + 1);
        }

        /// <summary>
        /// A null date yields the fallback text instead of throwing.
        /// </summary>
        static string ChuNgay(DateTime? a) => (a?.ToString(cl.dh.aU(), CultureInfo.InvariantCulture)) ?? cl.dh.bF();

        /// <summary>
        /// Builds the reason text for each status; SaiMay embeds the bound machine id, HetHan the
        /// expiry date, HetLuot the maximum count and DaGo the NgayGo date.
        /// </summary>
        public string LyDo => TrangThai switch
        {
            TrangThaiGiayPhep.HoatDong      => cl.dh.bf(),
            TrangThaiGiayPhep.KhongHopLe    => cl.dh.bG(),
            TrangThaiGiayPhep.KhacSanPham   => cl.dh.bg(),
            TrangThaiGiayPhep.DinhDangMoiHon => cl.dh.bH(),
            TrangThaiGiayPhep.SaiMay        => cl.dh.bh() + ChoMay + cl.dh.aW(),
            TrangThaiGiayPhep.HetHan        => cl.dh.bI() + ChuNgay(HetHan) + cl.dh.i(),
            TrangThaiGiayPhep.HetLuot       => cl.dh.bi() + LuotToiDa + cl.dh.bJ(),
            TrangThaiGiayPhep.KhongCoMaMay  => cl.dh.bj(),
            TrangThaiGiayPhep.DaGo          => cl.dh.bK() + ChuNgay(NgayGo) + cl.dh.bk(),
            _                               => cl.dh.bL(),
        };

        /// <summary>
        /// HetHan and HetLuot share one next-step text, and any unlisted status reuses the SaiMay
        /// text.
        /// </summary>
        public string BuocTiep => TrangThai switch
        {
            TrangThaiGiayPhep.HoatDong       => cl.dh.E(),
            TrangThaiGiayPhep.HetHan         => cl.dh.bl(),
            TrangThaiGiayPhep.HetLuot        => cl.dh.bl(),
            TrangThaiGiayPhep.SaiMay         => cl.dh.bM(),
            TrangThaiGiayPhep.KhacSanPham    => cl.dh.bm(),
            TrangThaiGiayPhep.DinhDangMoiHon => cl.dh.bN(),
            TrangThaiGiayPhep.KhongCoMaMay   => cl.dh.bn(),
            TrangThaiGiayPhep.DaGo           => cl.dh.bO(),
            _                                => cl.dh.bM(),
        };

        /// <summary>
        /// For an active key, the count text is chosen by number: exactly 1 gets its own suffix,
        /// and zero remaining switches to a different line that still shows the expiry date.
        /// </summary>
        public string DongDemNguoc => TrangThai switch
        {
            TrangThaiGiayPhep.HoatDong =>
                LuotCon > 0
                    ? LuotCon + (LuotCon == 1 ? cl.dh.bP() : cl.dh.bo()) + cl.dh.bp() + ChuNgay(HetHan) + cl.dh.i()
                    : cl.dh.bQ() + ChuNgay(HetHan) + cl.dh.bq(),
            TrangThaiGiayPhep.HetLuot =>
                cl.dh.bi() + LuotToiDa + cl.dh.bR(),
            TrangThaiGiayPhep.HetHan =>
                cl.dh.br() + ChuNgay(HetHan) + cl.dh.i(),
            _ => cl.dh.E(),
        };

        /// <summary>
        /// Checked top to bottom: nothing for keys not bound to this machine, then no GoiDen, then
        /// GoiDen earlier than NgayHieuLuc, otherwise the plain GoiDen date.
        /// </summary>
        public string DongGoiNam =>
            !LaKhoaThatCuaMayNay                              ? cl.dh.E() :
            GoiDen == null                                    ? cl.dh.bS() :
            NgayHieuLuc is { } hl && GoiDen.Value.Date < hl.Date ? cl.dh.bT() + ChuNgay(GoiDen) + cl.dh.bt() :
                                                              cl.dh.bs() + ChuNgay(GoiDen) + cl.dh.i();
    }

    public static class GiayPhep
    {
        public const string SanPham = "rignostune";

        /// <summary>
        /// Keys must begin with "v" followed by this exact number and a dot; see DocDinhDang.
        /// </summary>
        public const int DinhDang = 4;

        /// <summary>
        /// DungNoiDung demands exactly this set of names, no more and no fewer; Doc also reads the
        /// product value under the first name.
        /// </summary>
        internal static readonly string[] CacTruong =
        [
            cl.dh.T(),
            cl.dh.bV(),
            cl.dh.t(),
            cl.dh.bv(),
            cl.dh.bW(),
            cl.dh.bX(),
            cl.dh.U(),
            cl.dh.bx(),
            cl.dh.v(),
            cl.dh.V(),
            cl.dh.bw(),
        ];

        internal static readonly string[] CacKhoaCongKhai =
        [
            cl.dh.aK(),
        ];

        /// <summary>
        /// Each call creates new RSA objects, and the caller owns them and must dispose them, as
        /// the public Cham does in its finally block.
        /// </summary>
        internal static RSA[] CacKhoaNhung()
        {
            var mang = new RSA[CacKhoaCongKhai.Length];
            for (int i = 0; i < mang.Length; i++)
            {
                mang[i] = RSA.Create();
                mang[i].ImportSubjectPublicKeyInfo(Convert.FromBase64String(CacKhoaCongKhai[i]), out _);
            }
            return mang;
        }

        public static KetQuaGiayPhep Cham(string khoa, string maMay, DateTime nay)
        {
            var cac = CacKhoaNhung();
            try { return Cham(khoa, maMay, nay, cac); }
            finally { foreach (var k in cac) k.Dispose(); }
        }

        internal static KetQuaGiayPhep Cham(string khoa, string maMay, DateTime nay, RSA khoaCongKhai, TrangThaiDem dem = default)
            => Cham(khoa, maMay, nay, [khoaCongKhai], dem);

        /// <summary>
        /// Doc returns content only for HoatDong, so every failure status comes back here with no
        /// key fields filled.
        /// </summary>
        internal static KetQuaGiayPhep Cham(string khoa, string maMay, DateTime nay, IReadOnlyList<RSA> cacKhoa, TrangThaiDem dem = default, string? sanPham = null)
        {
            var (trangThai, nd) = Doc(khoa, cacKhoa, sanPham);
            if (nd == null) return new KetQuaGiayPhep { TrangThai = trangThai };
            return Cham(nd, maMay, nay, dem);
        }

        /// <summary>
        /// The first failing check wins, in this order: machine, NgayGo, expiry, use count; a key
        /// for another machine reports SaiMay even if it has also expired.
        /// </summary>
        internal static KetQuaGiayPhep Cham(NoiDungKhoa nd, string maMay, DateTime nay, TrangThaiDem dem)
        {
            var kq = new KetQuaGiayPhep
            {
                MaKhoa    = nd.MaKhoa,
                ChoMay    = nd.May,
                TaiKhoan  = nd.TaiKhoan,
                Khach     = nd.Khach,
                NgayCap   = nd.Cap,
                HetHan    = nd.Het,
                LuotToiDa = nd.Luot,
                LuotDaDung = dem.DaDung,
                GoiDen    = nd.Goi,
                CacPlugin = nd.Plugin,
                KhoGoi    = nd.Kho,
            };

            if (!string.Equals(nd.May, maMay, StringComparison.OrdinalIgnoreCase))
            {
                kq.TrangThai = TrangThaiGiayPhep.SaiMay;
                return kq;
            }

            // Any NgayGo value makes the key DaGo regardless of its dates or counts.
            if (dem.NgayGo != null)
            {
                kq.NgayGo = dem.NgayGo.Value.Date;
                kq.TrangThai = TrangThaiGiayPhep.DaGo;
                return kq;
            }

            // Chống chỉnh ngược giờ máy: lấy mốc cao nhất trong
            // hôm nay, lần dùng cuối và ngày cấp, để việc chỉnh
            // lùi đồng hồ không mang giấy phép về quá khứ.
            var mocHieuLuc = nay.Date;
            if (nd.Cap.Date > mocHieuLuc) mocHieuLuc = nd.Cap.Date;
            if (dem.LanCuoi is { } lc && lc.Date > mocHieuLuc) mocHieuLuc = lc.Date;
            // NgayHieuLuc is set only once the key gets past the machine and NgayGo checks, and
            // SoNgayCon and DongGoiNam rely on it.
            kq.NgayHieuLuc = mocHieuLuc;

            // If LanCuoi is one day after the expiry day while the clock reads three days before
            // it, the reference date lands after expiry and the key is HetHan.
            if (mocHieuLuc > nd.Het.Date)
            {
                kq.TrangThai = TrangThaiGiayPhep.HetHan;
                return kq;
            }
            // Strictly greater: Luot 3 with DaDung 3 stays HoatDong, and DaDung 4 becomes HetLuot.
            if (dem.DaDung > nd.Luot)
            {
                kq.TrangThai = TrangThaiGiayPhep.HetLuot;
                return kq;
            }

            kq.TrangThai = TrangThaiGiayPhep.HoatDong;
            return kq;
        }

        internal static (TrangThaiGiayPhep TrangThai, NoiDungKhoa? NoiDung) Doc(string khoa, RSA khoaCongKhai)
            => Doc(khoa, [khoaCongKhai]);

        internal static (TrangThaiGiayPhep TrangThai, NoiDungKhoa? NoiDung) Doc(string khoa, IReadOnlyList<RSA> cacKhoa, string? sanPham = null)
        {
            // All whitespace is removed anywhere in the key, so a key pasted with line breaks
            // still parses; null or empty input becomes ChuaCo.
            var s = BoKhoangTrang(khoa);
            if (s.Length == 0)
                return (TrangThaiGiayPhep.ChuaCo, null);

            // These prefixes are rejected as another product before any version or signature work.
            if (s.StartsWith(cl.dh.bU(), StringComparison.Ordinal) || s.StartsWith(cl.dh.bu(), StringComparison.Ordinal))
                return (TrangThaiGiayPhep.KhacSanPham, null);

            // A higher version becomes DinhDangMoiHon; lower versions and unparsable tags (0)
            // become KhongHopLe.
            var dinhDang = DocDinhDang(s);
            if (dinhDang > DinhDang)
                return (TrangThaiGiayPhep.DinhDangMoiHon, null);
            if (dinhDang != DinhDang)
                return (TrangThaiGiayPhep.KhongHopLe, null);

            // The parts are version tag, body and signature, and only the body bytes are verified.
            var thanh = s.Split('.');
            if (thanh.Length != 3)
                return (TrangThaiGiayPhep.KhongHopLe, null);

            var noiDung = Base64Url.Giai(thanh[1]);
            var chuKy = Base64Url.Giai(thanh[2]);
            if (noiDung == null || chuKy == null)
                return (TrangThaiGiayPhep.KhongHopLe, null);

            bool hopLe = false;
            // Tries each embedded key and stops at the first one that verifies; a key that throws
            // counts as no match.
            foreach (var khoaTin in cacKhoa)
            {
                try
                {
                    if (khoaTin.VerifyData(noiDung, chuKy,
                            HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1))
                    { hopLe = true; break; }
                }
                catch (CryptographicException)
                {
                    // Khoá này không xác nhận được chữ ký –
                    // bỏ qua và thử khoá kế tiếp.
                }
            }
            if (!hopLe)
                return (TrangThaiGiayPhep.KhongHopLe, null);

            // The body is decoded and parsed only after a signature has verified.
            var payload = Encoding.UTF8.GetString(noiDung);
            var truong = TachTruong(payload);
            string ketQua;
            if (truong == null || !truong.TryGetValue(cl.dh.T(), out ketQua!))
                return (TrangThaiGiayPhep.KhongHopLe, null);
            // Chữ ký đã xác nhận; đúng là giấy phép của loại khác thì
            // báo riêng, không gộp vào KhongHopLe lẫn với giả mạo.
            if (ketQua != (sanPham ?? cl.dh.e()))
                return (TrangThaiGiayPhep.KhacSanPham, null);
            var nd = DungNoiDung(truong);
            if (nd is null)
                return (TrangThaiGiayPhep.KhongHopLe, null);
            return (TrangThaiGiayPhep.HoatDong, nd);
        }

        /// <summary>
        /// Example: "v4.x" reads digit 4, stops at index 2 on '.', and returns 4; "v.x", "v4" and
        /// "v1234567." all return 0, since at most five digits are read and a dot must follow.
        /// </summary>
        static int DocDinhDang(string s)
        {
            if (s.Length < 3 || s[0] != 'v') return 0;
            int i = 1, so = 0;
            while (i < s.Length && i < 6 && s[i] >= '0' && s[i] <= '9')
                so = so * 10 + (s[i++] - '0');
            return i > 1 && i < s.Length && s[i] == '.' ? so : 0;
        }

        /// <summary>
        /// Each line is split at its first '=', so values may contain '='; an empty line, a line
        /// starting with '=' or a repeated name (names are case-sensitive) rejects the whole body.
        /// </summary>
        internal static Dictionary<string, string>? TachTruong(string payload)
        {
            var ket = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var dong in payload.Split('\n'))
            {
                int cham = dong.IndexOf('=');
                if (cham <= 0) return null;
                var khoa = dong[..cham];
                if (!ket.TryAdd(khoa, dong[(cham + 1)..]))
                    return null;
            }
            return ket;
        }

        static NoiDungKhoa? DungNoiDung(Dictionary<string, string> m)
        {
            // Matching the count as well as each name means extra or missing fields both fail.
            if (m.Count != CacTruong.Length) return null;
            foreach (var t in CacTruong) if (!m.ContainsKey(t)) return null;

            var nd = new NoiDungKhoa
            {
                MaKhoa   = m[cl.dh.bV()],
                May      = m[cl.dh.t()],
                TaiKhoan = m[cl.dh.bv()],
                Khach    = m[cl.dh.bW()],
                Kho      = m[cl.dh.bw()],
            };

            if (!LaMaKhoa(nd.MaKhoa) || !MaMay.DungDang(nd.May)) return null;
            if (CoKyTuDieuKhien(nd.TaiKhoan) || CoKyTuDieuKhien(nd.Khach)) return null;

            var cap = DocNgay(m[cl.dh.bX()]);
            var het = DocNgay(m[cl.dh.U()]);
            // Expiry may equal the issue date but not precede it.
            if (cap == null || het == null || het < cap) return null;
            nd.Cap = cap.Value;
            nd.Het = het.Value;

            // NumberStyles.None rejects signs, spaces and separators, and the count must lie
            // between 1 and 100000.
            if (!int.TryParse(m[cl.dh.bx()], NumberStyles.None, CultureInfo.InvariantCulture, out var luot) ||
                luot < 1 || luot > 100_000)
                return null;
            nd.Luot = luot;

            // An empty value leaves Goi unset, which later makes CoTinhNang false for any dated
            // feature.
            if (m[cl.dh.v()].Length > 0)
            {
                nd.Goi = DocNgay(m[cl.dh.v()]);
                if (nd.Goi == null) return null;
            }

            var plugin = m[cl.dh.V()];
            // The special value is kept as a one-element list; otherwise each comma-separated code
            // must be 1 to 16 uppercase letters or digits.
            if (plugin == cl.dh.j()) nd.Plugin = [cl.dh.j()];
            else if (plugin.Length > 0)
            {
                nd.Plugin = plugin.Split(',');
                foreach (var p in nd.Plugin)
                    if (!LaMaPlugin(p)) return null;
            }

            // A non-empty Kho must decode as strict base64url to exactly 60 bytes.
            if (nd.Kho.Length > 0 && Base64Url.Giai(nd.Kho)?.Length != 60)
                return null;

            return nd;
        }

        internal static DateTime? DocNgay(string s)
        {
            // The length check rejects inputs of the wrong length before TryParseExact; parse
            // failures also give null.
            if (s.Length != 10 ||
                !DateTime.TryParseExact(s, cl.dh.u(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                return null;
            return d;
        }

        internal static string Ngay(DateTime d) => d.ToString(cl.dh.u(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Exactly 10 characters, each found in the cl.dh.s() alphabet.
        /// </summary>
        internal static bool LaMaKhoa(string s)
        {
            if (s.Length != 10) return false;
            foreach (var ch in s)
                if (cl.dh.s().IndexOf(ch) < 0) return false;
            return true;
        }

        internal static bool LaMaPlugin(string s)
        {
            if (s.Length == 0 || s.Length > 16) return false;
            foreach (var ch in s)
                if ((ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9')) return false;
            return true;
        }

        /// <summary>
        /// 2 to 32 characters, starting with a lowercase letter and then only lowercase letters or
        /// digits.
        /// </summary>
        internal static bool LaMaSanPham(string s)
        {
            if (s.Length < 2 ||
                s.Length > 32 ||
                s[0] < 'a' || s[0] > 'z') return false;
            foreach (var ch in s)
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9')) return false;
            return true;
        }

        internal static bool CoKyTuDieuKhien(string s)
        {
            foreach (var ch in s)
                if (char.IsControl(ch)) return true;
            return false;
        }

        /// <summary>
        /// Null or empty input returns cl.dh.E() without allocating a builder.
        /// </summary>
        internal static string BoKhoangTrang(string s)
        {
            if (string.IsNullOrEmpty(s)) return cl.dh.E();
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            return sb.ToString();
        }
    }

    internal static class Base64Url
    {
        /// <summary>
        /// Standard base64 with the trailing '=' removed and '+' and '/' swapped for '-' and '_';
        /// one byte becomes two characters.
        /// </summary>
        public static string Ma(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[]? Giai(string s)
        {
            // Độ dài chỉ có thể là 0, 2 hoặc 3 (mod 4)
            if (s.Length == 0 || s.Length % 4 == 1) return null;
            // Padding and the standard '+' and '/' characters are rejected here, so only the
            // URL-safe alphabet reaches decoding.
            foreach (var ch in s)
                if ((ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') &&
                    ch != '-' && ch != '_')
                    return null;

            var b64 = s.Replace('-', '+').Replace('_', '/');
            // A suffix is appended according to length mod 4 before the standard decoder runs,
            // since the input arrives with no padding.
            if (b64.Length % 4 == 2) b64 += cl.dh.bY();
            else if (b64.Length % 4 == 3) b64 += cl.dh.by();

            byte[] b;
            // Malformed input gives null instead of an exception.
            try { b = Convert.FromBase64String(b64); }
            catch (FormatException) { return null; }

            // Chỉ nhận đúng dạng Ma(b), để một chữ ký chỉ đi
            // với DUY NHẤT một cách ghi văn bản.
            return Ma(b) == s ? b : null;
        }
    }
}
