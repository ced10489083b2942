using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BeltaNix.Licence;

/// <summary>
/// Bộ đếm cục bộ số lượt dùng của từng mã khoá, giữ song song trên nhiều nơi lưu.
/// </summary>
public sealed class DemLuot
{
    /// <summary>
    /// Count lines kept per store: the newest line for the counted key plus at most 15 lines for
    /// other keys.
    /// </summary>
    private const int GiuToiDa = 16;

    /// <summary>
    /// Removal marks kept per store, one per key, newest first.
    /// </summary>
    private const int GiuGoToiDa = 64;

    private const string Mien = "rignostune/dem/1";

    private const string DauGo = "go";

    private readonly IONho[] _noi;

    /// <summary>
    /// Tạo bộ đếm trên các nơi lưu đã cho.
    /// </summary>
    internal DemLuot(params IONho[] noi) => _noi = noi;

    /// <summary>
    /// Bộ đếm trên một tệp trong <paramref name="thuMuc"/> và sổ đăng ký của máy này.
    /// </summary>
    public static DemLuot TrenMayNay(string thuMuc) => new(new ONhoFile(Path.Combine(thuMuc, cl.dh.Bv())), new ONhoRegistry());

    /// <summary>
    /// Đọc số lượt đã dùng lớn nhất của mã, ngày ghi gần nhất trên mọi dòng, và ngày gỡ sớm nhất của mã,
    /// gom từ mọi nơi lưu.
    /// </summary>
    internal TrangThaiDem Doc(string maKhoa)
    {
        // Số lượt lớn nhất thấy được trên mọi nơi lưu.
        var daDung = 0;

        System.DateTime? lanCuoi = null;
        System.DateTime? ngayGo = null;
        foreach (var noi in _noi)
        {
            foreach (var banGhi in DocBanGhi(noi.Doc()))
            {
                // The latest date is taken over every key's lines, removal marks included, so it
                // tracks the store as a whole, not this key.
                if (lanCuoi is not { } cuoi || banGhi.Ngay > cuoi) lanCuoi = banGhi.Ngay;
                if (banGhi.Ma != maKhoa) continue;
                if (banGhi.Go)
                {
                    // The earliest removal mark wins, so a later mark never moves a removal date
                    // forward.
                    if (ngayGo is null || banGhi.Ngay < ngayGo) ngayGo = banGhi.Ngay;
                }
                else if (banGhi.N > daDung) daDung = banGhi.N;
            }
        }

        return new TrangThaiDem(daDung, lanCuoi, ngayGo);
    }

    /// <summary>
    /// Cộng một lượt và ghi lại vào mọi nơi lưu. Ngày ghi không lùi về trước lần ghi gần nhất.
    /// </summary>
    internal TrangThaiDem Dem(string maKhoa, System.DateTime nay)
    {
        var truoc = Doc(maKhoa);
        var daDung = truoc.DaDung + 1;

        // The date never goes back: if the latest stored date is after today, that date is reused.
        // For example, with a stored date of the 10th and today the 8th, the 10th is written.
        var ngay = truoc.LanCuoi is { } cuoi && cuoi.Date > nay.Date ? cuoi.Date : nay.Date;
        foreach (var noi in _noi)
        {
            var cu = DocBanGhi(noi.Doc()).ToList();
            // The new line goes first so it is always kept, and other keys fill at most GiuToiDa -
            // 1 places.
            var dong = new List<string> { DongDem(maKhoa, daDung, ngay) };
            dong.AddRange(cu
                .Where(banGhi => !banGhi.Go && banGhi.Ma != maKhoa)
                .Take(GiuToiDa - 1)
                .Select(banGhi => DongDem(banGhi.Ma, banGhi.N, banGhi.Ngay)));
            dong.AddRange(CacDongGo(cu));
            // Each store is rewritten from its own lines, so a line missing in one store is not
            // copied over from another.
            noi.Ghi(string.Join(cl.dh.C(), dong));
        }

        return new TrangThaiDem(daDung, ngay, truoc.NgayGo);
    }

    /// <summary>
    /// Ghi dấu gỡ cho mã khoá vào mọi nơi lưu, nếu nơi đó chưa có.
    /// </summary>
    internal void Go(string maKhoa, System.DateTime nay)
    {
        foreach (var noi in _noi)
        {
            var cu = DocBanGhi(noi.Doc()).ToList();

            var dong = cu
                .Where(banGhi => !banGhi.Go)
                .Take(GiuToiDa)
                .Select(banGhi => DongDem(banGhi.Ma, banGhi.N, banGhi.Ngay))
                .ToList();
            var dau = cu.Where(banGhi => banGhi.Go).ToList();
            // An existing mark is kept with its first date, so a repeated removal changes nothing.
            if (!dau.Exists(banGhi => banGhi.Ma == maKhoa)) dau.Add(new BanGhi(maKhoa, 0, nay.Date, true));
            dong.AddRange(CacDongGo(dau));
            noi.Ghi(string.Join(cl.dh.C(), dong));
        }
    }

    /// <summary>
    /// Kéo mọi dòng đếm có ngày sau <paramref name="tin"/> về ngày <paramref name="tin"/>.
    /// Nơi không có dòng nào như thế thì không ghi lại.
    /// </summary>
    internal void KeoVeNgay(System.DateTime tin)
    {
        var moc = tin.Date;
        foreach (var noi in _noi)
        {
            var cu = DocBanGhi(noi.Doc()).ToList();
            // Stores with no line after the cut-off date are not rewritten at all.
            if (!cu.Exists(banGhi => !banGhi.Go && banGhi.Ngay.Date > moc)) continue;
            var dong = cu
                .Where(banGhi => !banGhi.Go)
                .Select(banGhi => DongDem(banGhi.Ma, banGhi.N, banGhi.Ngay.Date > moc ? moc : banGhi.Ngay))
                .ToList();
            dong.AddRange(CacDongGo(cu));
            noi.Ghi(string.Join(cl.dh.C(), dong));
        }
    }

    /// <summary>
    /// Duplicate marks for one key collapse to the earliest; across keys the newest are kept, up to
    /// GiuGoToiDa.
    /// </summary>
    private static IEnumerable<string> CacDongGo(IEnumerable<BanGhi> cacBanGhi) => cacBanGhi.Where(banGhi => banGhi.Go)
        .GroupBy(banGhi => banGhi.Ma)
        .Select(nhom => nhom.OrderBy(banGhi => banGhi.Ngay).First())
        .OrderByDescending(banGhi => banGhi.Ngay)
        .Take(GiuGoToiDa)
        .Select(banGhi => DongGo(banGhi.Ma, banGhi.Ngay));

    // Dòng đếm: mã, số lượt, ngày và mã kiểm.
    private static string DongDem(string ma, int n, System.DateTime ngay)
    {
        // The count is written with the invariant culture so that the parser below, which uses
        // NumberStyles.None, reads it back.
        var dong = ma + cl.dh.BW() + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + cl.dh.BW() + GiayPhep.Ngay(ngay);
        return dong + cl.dh.BW() + MaKiem(dong);
    }

    // Dòng gỡ: dấu gỡ, mã, ngày và mã kiểm.
    private static string DongGo(string ma, System.DateTime ngay)
    {
        var dong = cl.dh.Bw() + ma + cl.dh.BW() + GiayPhep.Ngay(ngay);
        return dong + cl.dh.BW() + MaKiem(dong);
    }

    /// <summary>
    /// Mã kiểm — <b>không</b> phải khoá: sổ này lưu trên máy người dùng. Đủ chống chỉnh tay.
    /// </summary>
    private static string MaKiem(string noiDung) => Convert.ToHexString(BiMat.Dau(cl.dh.BX(), noiDung), 0, 8).ToLowerInvariant();

    // Một dòng chỉ được nhận khi đủ bốn trường, mã kiểm khớp và ngày đọc được.
    private static IEnumerable<BanGhi> DocBanGhi(string noiDung)
    {
        if (string.IsNullOrEmpty(noiDung)) yield break;
        foreach (var dong in noiDung.Split('\n'))
        {
            // Lines are trimmed, so a "\r" left from CRLF endings does not break the check code.
            var doan = dong.Trim().Split('|');
            if (doan.Length != 4) continue;
            var thu = doan[0] + cl.dh.BW() + doan[1] + cl.dh.BW() + doan[2];
            // The check code covers the first three fields exactly as written, so any edit to a
            // field drops the whole line.
            if (doan[3] != MaKiem(thu)) continue;
            if (GiayPhep.DocNgay(doan[2]) is not { } ngay) continue;
            if (doan[0] == cl.dh.Cs())
            {
                if (!GiayPhep.LaMaKhoa(doan[1])) continue;
                yield return new BanGhi(doan[1], 0, ngay, true);
                continue;
            }

            // NumberStyles.None rejects signs and spaces, so counts are never negative.
            if (!GiayPhep.LaMaKhoa(doan[0]) || !int.TryParse(doan[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var luot)) continue;
            yield return new BanGhi(doan[0], luot, ngay, false);
        }
    }

    // Một dòng đã đọc: dòng đếm, hoặc dòng gỡ khi Go.
    private readonly record struct BanGhi(string Ma, int N, System.DateTime Ngay, bool Go);
}
