using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolbeVel;
using SolbeVel.Map;

namespace BeltaNix.App;

/// <summary>
/// Kho khôi phục bền vững. Mỗi phiên chạy = một thư mục `phien-{luc}-{pid}` giữ khóa
/// `dang-chay.lock` suốt vòng đời kho, để lần quét sau biết phiên nào còn sống, phiên nào đã chết.
/// Mỗi ảnh chụp gồm tệp thông tin `{ma}.json` và tệp dữ liệu `.rignostune` trong thư mục phiên.
/// `Ma` chỉ gồm `[A-Za-z0-9-]+` để tên tệp không bao giờ thoát khỏi thư mục phiên.
/// </summary>
internal sealed class KhoKhoiPhuc : IDisposable
{
    internal const string TEN_GOC = "khoi-phuc";
    internal const string DA_KHOI_PHUC = "da-khoi-phuc";
    internal const string KHOA = "dang-chay.lock";
    internal const string TIEN_TO_PHIEN = "phien-";
    /// <summary>Đuôi của ảnh chụp.</summary>
    private const string DUOI = ".rignostune";
    private const string DUOI_TT = ".json";

    private FileStream? _khoa;
    /// <summary>
    /// The session folders this process holds. Their lock file is not opened here again: under
    /// Mono, closing any handle of it drops this process's byte-range lock.
    /// </summary>
    private static readonly HashSet<string> _phienMinh = new(StringComparer.Ordinal);

    internal string ThuMucPhien { get; }

    private KhoKhoiPhuc(string thuMucPhien, FileStream khoa)
    {
        ThuMucPhien = thuMucPhien;
        _khoa = khoa;
    }

    /// <summary>Tạo thư mục phiên mới dưới <paramref name="goc"/>, giữ khóa đọc-ghi suốt vòng đời
    /// kho. Thư mục trùng tên thì thêm hậu-tố.</summary>
    internal static KhoKhoiPhuc MoPhienMoi(string goc, DateTime luc, int pid)
    {
        var tenThu = TIEN_TO_PHIEN + luc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-" + pid.ToString(CultureInfo.InvariantCulture);
        var duong = Path.Combine(goc, tenThu);
        int thu = 2;
        // A clash with an existing folder gets -2, then -3, and so on, so another session's folder
        // is never reused.
        while (Directory.Exists(duong))
        {
            duong = Path.Combine(goc, tenThu + "-" + thu.ToString(CultureInfo.InvariantCulture));
            thu++;
        }
        Directory.CreateDirectory(duong);
        var khoa = new FileStream(
            Path.Combine(duong, KHOA), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // A byte-range lock, unlike FileShare, is seen by other processes under Mono too.
        khoa.Lock(0, 1);
        lock (_phienMinh) _phienMinh.Add(Path.GetFullPath(duong));
        return new KhoKhoiPhuc(duong, khoa);
    }

    /// <summary>
    /// Ghi ảnh chụp + thông tin. Mỗi lần ghi tạo ảnh chụp MỚI có đuôi
    /// <c>.{guid}.rignostune</c> rồi mới ghi thông tin; thông tin giữ <c>LuotGhi</c> trỏ tới ảnh
    /// chụp đó. Ghi thông tin lỗi → xóa ảnh chụp mới. Ghi xong → xóa ảnh chụp cũ.
    /// </summary>
    internal void Ghi(string ma, byte[] project, ThongTinBanChup tt)
    {
        // Writing after Dispose is refused, because a session without its lock would look dead and
        // could be cleaned up.
        if (_khoa is null) throw new ObjectDisposedException(nameof(KhoKhoiPhuc));
        KiemMa(ma);
        var chot = Path.Combine(ThuMucPhien, ma + DUOI_TT);
        // The old snapshot path must be resolved before LuotGhi is replaced below, because it is
        // derived from the info currently on disk.
        var photoCu = DuongBanChup(chot, DocThongTin(chot));
        tt.LuotGhi = Guid.NewGuid().ToString("N");
        var photoMoi = DuongBanChup(chot, tt);
        // The new snapshot is written before the info, so the info on disk always names a snapshot
        // that exists. A crash between the two writes leaves the old info still pointing at the
        // old snapshot.
        GhiFileAnToan.Ghi(photoMoi, project);
        try
        {
            GhiFileAnToan.Ghi(chot, JsonSerializer.SerializeToUtf8Bytes(tt));
        }
        catch
        {
            XoaFile(photoMoi); // info hỏng — photo mới không trỏ đến ai
            throw;
        }
        // The old snapshot is removed only after the info points at the new one. A failure here
        // leaves an orphan file, not a missing snapshot.
        if (photoCu is not null) XoaFile(photoCu);
    }

    /// <summary>Xóa một ảnh chụp của phiên mình.</summary>
    internal void Xoa(string ma)
    {
        KiemMa(ma);
        var chot = Path.Combine(ThuMucPhien, ma + DUOI_TT);
        var photoCu = DuongBanChup(chot, DocThongTin(chot));
        // The snapshot may go only once its info is gone, so a scan never finds info whose
        // snapshot was deleted.
        XoaFile(chot);      // info xoá trước: chỉ xóa ảnh chụp khi info đã mất
        // If the info could not be deleted, it still names this snapshot, so the snapshot is kept.
        if (photoCu is not null && !File.Exists(chot)) XoaFile(photoCu);
    }

    internal bool Co(string ma)
    {
        KiemMa(ma);
        var chot = Path.Combine(ThuMucPhien, ma + DUOI_TT);
        // When the info is missing or invalid the path is null, and File.Exists returns false.
        return File.Exists(DuongBanChup(chot, DocThongTin(chot)));
    }

    /// <summary>
    /// Đóng kho: thả khóa rồi xóa hẳn thư mục phiên mình. Xóa không được thì để lần dọn sau.
    /// </summary>
    internal void DongSach()
    {
        // The lock handle must be released first, or deleting the folder fails on the open lock
        // file.
        Dispose();
        try
        {
            if (Directory.Exists(ThuMucPhien))
                Directory.Delete(ThuMucPhien, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* phiên chết dọn lần sau */ }
    }

    public void Dispose()
    {
        _khoa?.Dispose();
        _khoa = null;
        lock (_phienMinh) _phienMinh.Remove(Path.GetFullPath(ThuMucPhien));
    }

    // ------------------------------------------------------------------ quét / dọn

    /// <summary>
    /// Toàn bộ ảnh chụp còn bỏ lại: trong mọi thư mục phiên đã chết, mọi ảnh chụp có mã hợp lệ
    /// và tệp chụp có mặt. Thư mục của phiên còn sống không bị đụng tới.
    /// </summary>
    internal static List<BanChup> TimBoLai(string goc)
    {
        var danhSach = new List<BanChup>();
        if (!Directory.Exists(goc)) return danhSach;
        // Ordinal ordering keeps the result order stable across runs and cultures.
        foreach (var tm in Directory.GetDirectories(goc, TIEN_TO_PHIEN + "*").OrderBy(x => x, StringComparer.Ordinal))
        {
            if (!DaChet(tm)) continue;
            foreach (var thongTin in Directory.GetFiles(tm, "*" + DUOI_TT).OrderBy(x => x, StringComparer.Ordinal))
            {
                var ma = Path.GetFileNameWithoutExtension(thongTin);
                if (!LaMa(ma)) continue;
                var tt = DocThongTin(thongTin);
                var chup = DuongBanChup(thongTin, tt);
                // Info whose snapshot is missing, or whose LuotGhi is invalid, is skipped rather
                // than reported.
                if (chup is null || !File.Exists(chup)) continue;
                danhSach.Add(new BanChup { ThuMucPhien = tm, FileProject = chup, TT = tt });
            }
        }
        return danhSach;
    }

    /// <summary>
    /// Giờ ghi (UTC) của tệp gốc nếu tệp gốc được ghi muộn hơn lần chụp quá 2 giây; ngược lại,
    /// hoặc khi tệp gốc không có/không truy cập được: null.
    /// </summary>
    internal static DateTime? FileGocMoiHon(BanChup b)
    {
        var f = b?.TT?.DuongDanGoc;
        if (string.IsNullOrEmpty(f)) return null;
        try
        {
            if (!File.Exists(f)) return null;
            var m = File.GetLastWriteTimeUtc(f);
            // There is a 2-second margin. With a snapshot at 10:00:00 UTC, a file written at
            // 10:00:02 returns null and one written at 10:00:03 is returned.
            return m > b!.TT!.ChupLuc.ToUniversalTime().AddSeconds(2) ? m : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Xóa thư mục phiên đã chết mà không còn tệp thông tin nào. Phiên còn sống: giữ
    /// nguyên.</summary>
    internal static void DonPhienRong(string goc)
    {
        if (!Directory.Exists(goc)) return;
        foreach (var tm in Directory.GetDirectories(goc, TIEN_TO_PHIEN + "*"))
        {
            if (!DaChet(tm)) continue;
            if (!Directory.EnumerateFiles(tm, "*" + DUOI_TT).Any()) XoaThuMuc(tm);
        }
    }

    /// <summary>Xóa các thư mục phiên đã cho, chỉ khi phiên đó đã chết.</summary>
    internal static void XoaPhien(IEnumerable<string> thuMucPhien)
    {
        // Windows paths are case-insensitive, so the same folder given twice in different case is
        // handled once.
        foreach (var tm in thuMucPhien.Distinct(StringComparer.OrdinalIgnoreCase))
            if (DaChet(tm)) XoaThuMuc(tm);
    }

    // ------------------------------------------------------------------ tệp

    /// <summary>Chép ảnh chụp về <c>da-khoi-phuc/</c> — chỉ chép, không ghi đè
    /// (trùng tên thì thêm 2, 3...).</summary>
    internal static string ChepRaBanKhoiPhuc(string goc, BanChup b)
    {
        var dich = Path.Combine(goc, DA_KHOI_PHUC);
        Directory.CreateDirectory(dich);
        // The fallback order is the original file's name, then Ten, then "project", so the name is
        // never empty.
        var goc_ = TenAnToan(Path.GetFileNameWithoutExtension(b.TT.DuongDanGoc ?? ""));
        if (goc_.Length == 0) goc_ = TenAnToan(b.TT.Ten);
        if (goc_.Length == 0) goc_ = "project";
        // The name uses the capture time in local time, formatted yyyy-MM-dd HH-mm. Colons are
        // avoided because they are invalid in file names.
        var ngay = b.TT.ChupLuc.ToLocalTime().ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
        var ten = goc_ + " (recovered " + ngay + ")";
        var duong = Path.Combine(dich, ten + DUOI);
        int thu = 2;
        // A clash tries "name 2", then "name 3", and so on. The copy below still refuses to
        // overwrite if a file appears in between.
        while (File.Exists(duong))
        {
            duong = Path.Combine(dich, ten + " " + thu.ToString(CultureInfo.InvariantCulture) + DUOI);
            thu++;
        }
        File.Copy(b.FileProject, duong, overwrite: false);
        return duong;
    }

    private static ThongTinBanChup? DocThongTin(string path)
    {
        try
        {
            // Reads are capped at 1 MiB, so an oversized info file is treated as unreadable.
            return JsonSerializer.Deserialize<ThongTinBanChup>(TepDuAn.DocTepGioiHan(path, 1024L * 1024L, "recovery metadata file"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null; // hỏng: coi như không có thông tin
        }
    }

    /// <summary>Đường ảnh chụp CỦA info: theo <c>LuotGhi</c>.
    /// null = không có info hoặc <c>LuotGhi</c> không phải Guid hợp lệ.</summary>
    private static string? DuongBanChup(string thongTin, ThongTinBanChup? tt)
    {
        if (tt is null) return null;
        // Info written without LuotGhi pairs with a snapshot of the same base name, e.g. abc.json
        // with abc.rignostune.
        if (tt.LuotGhi is null) return Path.ChangeExtension(thongTin, DUOI); // info đời cũ, không GUID
        // Only the 32-hex-digit "N" form is accepted, so LuotGhi cannot inject path parts into the
        // file name.
        if (!Guid.TryParseExact(tt.LuotGhi, "N", out var g)) return null;     // Guid hỏng → từ chối
        // For example, abc.json with LuotGhi 0123…ef gives abc.0123…ef.rignostune.
        return Path.ChangeExtension(thongTin, "." + g.ToString("N") + DUOI);
    }

    private static bool DaChet(string thuMucPhien)
    {
        var khoa = Path.Combine(thuMucPhien, KHOA);
        if (!File.Exists(khoa)) return true; // thiếu lock: không có chứng minh còn sống
        lock (_phienMinh) if (_phienMinh.Contains(Path.GetFullPath(thuMucPhien))) return false;
        try
        {
            // Mở được với share=None và khóa được byte đầu: không tiến trình nào còn giữ khóa → phiên đã chết.
            using var giu = new FileStream(khoa, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            giu.Lock(0, 1);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void XoaFile(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void XoaThuMuc(string d)
    {
        try { Directory.Delete(d, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Ids are 1 to 64 characters, ASCII letters, digits and '-' only, so they contain no
    /// separators or dots.
    /// </summary>
    private static bool LaMa(string ma) => ma.Length is > 0 and <= 64
        && ma.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static void KiemMa(string ma)
    {
        if (!LaMa(ma)) throw new ArgumentException("Invalid recovery snapshot id.", nameof(ma));
    }

    /// <summary>Tên đủ an toàn đưa vào tên tệp: bỏ ký tự cấm, khoảng trắng hai đầu và dấu chấm
    /// cuối, cắt còn tối đa 80 ký tự.</summary>
    private static string TenAnToan(string s)
    {
        var cam = Path.GetInvalidFileNameChars();
        var sach = new string((s ?? "").Where(c => !cam.Contains(c)).ToArray()).Trim().TrimEnd('.');
        // Names are cut to 80 characters after trimming, which bounds the final file name length.
        return sach.Length > 80 ? sach[..80] : sach;
    }
}
