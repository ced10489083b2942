/*
 * Builds and reads the two signed text codes a machine sends out: a request code prefixed RYC1 and
 * a reset code prefixed RGO1. Each is the prefix, the Base64Url form of newline-joined key=value
 * lines, and the Base64Url form of an 8-byte tag cut from BiMat.Dau over that text. Doc reverses
 * this. It picks the kind from the prefix and checks the tag before reading any field, then
 * demands the exact field set of that kind. The file also holds the day-count rule that spaces out
 * resets.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence;

/// <summary>
/// Mã máy gửi đi — hai dạng, đều một chuỗi <c>tiền tố.thân.dấu</c>.
///  · Yêu cầu: máy cần giấy phép
///  · Gỡ: máy trả lại giấy phép đang giữ
/// </summary>
public sealed class MaGuiDi
{
    private const string Mien = "rignostune/ma-gui/1";

    public const string CauMinhBach = "This code contains exactly the lines above — no file name, path, customer name or vehicle data.";

    /// <summary>Một chuỗi, <c>tiền tố.thân.dấu</c> — dán một lần là đủ, <em>không</em> parse được thành giấy phép.</summary>
    public static string TaoYeuCau(string maMay, string tenMay, string phienBan, string? maKhoaHienTai, DateTime nay) =>
        A("RYC1", new[] { $"ver=1", "gio=yeucau", "may=" + maMay.ToUpperInvariant(),
                          "tenmay=" + Sach(tenMay), "phienban=" + Sach(phienBan), "khoa=" + (maKhoaHienTai ?? ""), "ngay=" + GiayPhep.Ngay(nay) });

    /// <summary>
    /// The machine code is upper-cased here because DungDang, which Doc applies, accepts only the
    /// upper-case letters of MaMay.BangChu.
    /// </summary>
    public static string TaoGo(string maMay, string maKhoa, DateTime nay) =>
        A("RGO1", new[] { "ver=1", "gio=go", "may=" + maMay.ToUpperInvariant(), "khoa=" + maKhoa, "ngay=" + GiayPhep.Ngay(nay) });

    /// <summary>null nếu sai cấu trúc hoặc sai dấu.</summary>
    public static MaGuiDi? Doc(string ma)
    {
        string s = GiayPhep.BoKhoangTrang(ma);
        LoaiMaGui loai;
        if (s.StartsWith("RYC1.", StringComparison.Ordinal)) loai = LoaiMaGui.YeuCau;
        else if (s.StartsWith("RGO1.", StringComparison.Ordinal)) loai = LoaiMaGui.Go;
        else return null;
        var truot = s.Split('.');
        // Exactly three dot-separated parts are required: prefix, body and tag.
        if (truot.Length != 3) return null;
        var chuoi = Base64Url.Giai(truot[1]);
        var tag = Base64Url.Giai(truot[2]);
        if (chuoi == null || tag == null || tag.Length != 8) return null;
        string nd = Encoding.UTF8.GetString(chuoi);
        // The tag is recomputed over the decoded text and compared in fixed time. A wrong tag
        // rejects the code before any field is parsed.
        if (!CryptographicOperations.FixedTimeEquals(tag, ChuKy(nd))) return null;

        var truong = GiayPhep.TachTruong(nd);
        var dung = loai == LoaiMaGui.YeuCau ? TruongYeuCau : TruongGo;
        // Matching both count and names rejects codes with extra or missing fields: 7 for a
        // request, 5 for a reset.
        if (truong == null || truong.Count != dung.Length || !System.Linq.Enumerable.All(dung, truong.ContainsKey)) return null;
        if (truong["ver"] != "1") return null;
        if (truong["gio"] != (loai == LoaiMaGui.YeuCau ? "yeucau" : "go")) return null;
        var m = new MaGuiDi { Loai = loai, MaMay = truong["may"], MaKhoa = truong["khoa"] };
        if (!BeltaNix.Licence.MaMay.DungDang(m.MaMay)) return null;
        // A reset must name a valid lock code. A request may leave it empty, meaning no current
        // licence, but a non-empty value must still be valid.
        if (loai == LoaiMaGui.Go ? !GiayPhep.LaMaKhoa(m.MaKhoa) : m.MaKhoa.Length > 0 && !GiayPhep.LaMaKhoa(m.MaKhoa)) return null;
        var ngay = GiayPhep.DocNgay(truong["ngay"]);
        if (ngay == null) return null;
        m.Ngay = ngay.Value;
        if (loai == LoaiMaGui.YeuCau)
        {
            m.TenMay = truong["tenmay"];
            m.PhienBan = truong["phienban"];
            // These two values come from outside, so control characters are refused again even
            // though Sach strips them on creation.
            if (GiayPhep.CoKyTuDieuKhien(m.TenMay) || GiayPhep.CoKyTuDieuKhien(m.PhienBan)) return null;
        }
        return m;
    }

    /// <summary>Câu báo khi gỡ lại chưa đủ <see cref="SoNgayGiuaHaiLanGo"/> ngày sau lần gỡ trước.</summary>
    public static string CauHanMuc => "This machine's license was renewed recently — the next reset is allowed in " + SoNgayGiuaHaiLanGo + " days.";

    /// <summary>
    /// A null previous reset always passes. Otherwise only dates compare: a reset on day D allows
    /// the next one from D+91, at any hour.
    /// </summary>
    public static bool TrongHanMuc(DateTime? lanGoTruoc, DateTime ngayGo) =>
        lanGoTruoc == null || ngayGo.Date >= NgayGoKeTiep(lanGoTruoc.Value);

    public static DateTime NgayGoKeTiep(DateTime lanGoTruoc) => lanGoTruoc.Date.AddDays(SoNgayGiuaHaiLanGo);

    public const int SoNgayGiuaHaiLanGo = 91; // xấp xỉ 90 ngày, tròn theo chu kỳ tuần

    private static readonly string[] TruongYeuCau = { "ver", "gio", "may", "tenmay", "phienban", "khoa", "ngay" };
    private static readonly string[] TruongGo = { "ver", "gio", "may", "khoa", "ngay" };

    private static string A(string tienTo, string[] dong)
    {
        // The tag covers this exact joined text, which Doc rebuilds from the decoded bytes before
        // splitting it.
        string nd = string.Join("\n", dong);
        return tienTo + "." + Base64Url.Ma(Encoding.UTF8.GetBytes(nd)) + "." + Base64Url.Ma(ChuKy(nd));
    }

    /// <summary>8 byte đầu của dấu <see cref="BiMat.Dau"/>.</summary>
    private static byte[] ChuKy(string b) => BiMat.Dau(Mien, b).AsSpan(0, 8).ToArray();

    /// <summary>Bỏ ký tự điều khiển, giữ tối đa 64 ký tự, cắt khoảng trắng hai đầu.</summary>
    private static string Sach(string? b)
    {
        var sb = new StringBuilder();
        // Stripping control characters keeps a newline in a name from adding a field line. The
        // 64-character cap applies before Trim, so the result can be shorter.
        foreach (var c in b ?? "")
            if (!char.IsControl(c) && sb.Length < 64) sb.Append(c);
        return sb.ToString().Trim();
    }

    public LoaiMaGui Loai { get; private set; }
    public string MaMay { get; private set; } = "";
    public string TenMay { get; private set; } = "";
    public string PhienBan { get; private set; } = "";
    public string MaKhoa { get; private set; } = "";
    public DateTime Ngay { get; private set; }

    /// <summary>
    /// Display list of the decoded fields. An empty lock code in a request is shown as "(none)".
    /// </summary>
    public IReadOnlyList<(string ten, string gia)> CacTruong =>
        Loai == LoaiMaGui.YeuCau
            ? new[] { ("may", MaMay), ("tenmay", TenMay), ("phienban", PhienBan),
                      ("khoa", MaKhoa.Length > 0 ? MaKhoa : "(none)"), ("ngay", GiayPhep.Ngay(Ngay)) }
            : new[] { ("may", MaMay), ("khoa", MaKhoa), ("ngay", GiayPhep.Ngay(Ngay)) };
}
