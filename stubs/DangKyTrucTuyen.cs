// Stand-in for the connection to the MIROVIA licence server, which cannot be had here.
// It has only the members that its callers use and reaches no network: every call comes back
// refused, never with a seat, key or ticket. It is compiled into the licence library, whose
// result setters are internal.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaNix.Licence;

public sealed class DangKyTrucTuyen : IDisposable
{
    /// <summary>Mã lỗi của mọi câu trả lời: không có máy chủ cấp phép.</summary>
    public const string MaKhongCoMayChu = "khong-co-may-chu";

    public const string CauKhongCoMayChu = "No licence server is attached to this build; the request was refused.";

    public Task<KetQuaTrucTuyen<GheTrucTuyen>> XemGheAsync(string taiKhoan, string matKhau, string maMay,
        string? ma2fa, CancellationToken ct) => TuChoi<GheTrucTuyen>(ct);

    public Task<KetQuaTrucTuyen<KhoaTrucTuyen>> DangKyAsync(string taiKhoan, string matKhau, string maMay,
        string tenMay, string phienBanApp, string maPhien, string? ma2fa, CancellationToken ct,
        string? phienDangNhap) => TuChoi<KhoaTrucTuyen>(ct);

    public Task<KetQuaTrucTuyen<KhoaTrucTuyen>> LamMoiAsync(string maCongKhai, string biMat, string maMay,
        string phienBanApp, CancellationToken ct) => TuChoi<KhoaTrucTuyen>(ct);

    public Task<KetQuaTrucTuyen<GoTrucTuyen>> GoAsync(string maCongKhai, string biMat, string maMay,
        string maPhien, CancellationToken ct) => TuChoi<GoTrucTuyen>(ct);

    private static Task<KetQuaTrucTuyen<T>> TuChoi<T>(CancellationToken ct) where T : class
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new KetQuaTrucTuyen<T> { Duoc = false, Ma = MaKhongCoMayChu, Loi = CauKhongCoMayChu });
    }

    public void Dispose() { }
}
