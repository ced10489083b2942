/*
 * Defines immutable records and one mutable result wrapper. KetQuaTrucTuyen<T> carries a success
 * flag, an optional payload of type T, an HTTP code and error details. GheTrucTuyen nests one
 * MayTrucTuyen plus a list of them. The wrapper's Ma, Loi, TrangTaiKhoan, GoDuocTu and KhoaDen
 * mirror LoiTrucTuyen, which stays internal, so code outside the assembly reads those details only
 * through the wrapper. No methods are defined, so all values come from construction, init
 * accessors or internal setters.
 */
using System.Collections.Generic;

namespace BeltaNix.Licence
{
    /// <summary>
    /// Each positional record here re-declares its properties as init-only and seeds them from the
    /// same-named parameters, so `with` expressions and object initialisers can still replace any
    /// of them.
    /// </summary>
    internal sealed record LoiTrucTuyen(
               string Loi,
               string Ma,
               string KhoaDen,
               string GoDuocTu,
               string TrangTaiKhoan)
    {
        public string Loi { get; init; } = Loi;
        public string Ma { get; init; } = Ma;
        public string KhoaDen { get; init; } = KhoaDen;
        public string GoDuocTu { get; init; } = GoDuocTu;
        public string TrangTaiKhoan { get; init; } = TrangTaiKhoan;
    }

    public sealed record KhoaTrucTuyen(
        string Khoa,
        string Het,
        int Ghe,
        bool GiaHan,
        bool PhatLai,
        string MaCongKhai,
        string BiMat)
    {
        public string Khoa { get; init; } = Khoa;
        public string Het { get; init; } = Het;
        public int Ghe { get; init; } = Ghe;
        public bool GiaHan { get; init; } = GiaHan;
        public bool PhatLai { get; init; } = PhatLai;
        public string MaCongKhai { get; init; } = MaCongKhai;
        public string BiMat { get; init; } = BiMat;
    }

    /// <summary>
    /// Record equality compares CacMay and Plugin by reference, because List and Dictionary do not
    /// override Equals, so two instances holding equal contents in separate collections are
    /// unequal. Tong, DangDung and ConTrong are stored as given and are never checked against each
    /// other or against CacMay.Count. The last two parameters default to null, so callers may omit
    /// them.
    /// </summary>
    public sealed record GheTrucTuyen(
        string App,
        int Tong,
        int DangDung,
        int ConTrong,
        MayTrucTuyen MayNay,
        List<MayTrucTuyen> CacMay,
        string TinhNangMoiDen,
        Dictionary<string, int> Plugin,
        string? PhienDangNhap = null,
        string? DungThuDen = null)
    {
        public string App { get; init; } = App;
        public int Tong { get; init; } = Tong;
        public int DangDung { get; init; } = DangDung;
        public int ConTrong { get; init; } = ConTrong;
        public MayTrucTuyen MayNay { get; init; } = MayNay;
        public List<MayTrucTuyen> CacMay { get; init; } = CacMay;
        public string TinhNangMoiDen { get; init; } = TinhNangMoiDen;
        public Dictionary<string, int> Plugin { get; init; } = Plugin;
        public string? PhienDangNhap { get; init; } = PhienDangNhap;
        public string? DungThuDen { get; init; } = DungThuDen;
    }

    public sealed record GoTrucTuyen(
        string KetQua,
        bool LapLai,
        int Ghe)
    {
        public string KetQua { get; init; } = KetQua;
        public bool LapLai { get; init; } = LapLai;
        public int Ghe { get; init; } = Ghe;
    }

    public sealed record MayTrucTuyen(
        int Ghe,
        string MaMay,
        string TenMay,
        string Het)
    {
        public int Ghe { get; init; } = Ghe;
        public string MaMay { get; init; } = MaMay;
        public string TenMay { get; init; } = TenMay;
        public string Het { get; init; } = Het;
    }

    /// <summary>
    /// The class constraint lets GiaTri be a nullable reference that stays null when no payload is
    /// set. All setters are internal, so only this assembly fills a result and other code can only
    /// read it.
    /// </summary>
    public sealed class KetQuaTrucTuyen<T> where T : class
    {
        private bool duoc;
        public bool Duoc { get => duoc; internal set => duoc = value; }

        private T? giaTri;
        public T? GiaTri { get => giaTri; internal set => giaTri = value; }

        /// <summary>
        /// Starts at zero until assembly code sets it.
        /// </summary>
        private int maHttp;
        public int MaHttp { get => maHttp; internal set => maHttp = value; }

        /// <summary>
        /// Ma and Loi start non-null, unlike the three optional strings below, so readers can use
        /// them without a null check.
        /// </summary>
        private string ma = "";
        public string Ma { get => ma; internal set => ma = value; }

        private string loi = "";
        public string Loi { get => loi; internal set => loi = value; }

        private bool matMang;
        public bool MatMang { get => matMang; internal set => matMang = value; }

        private string? trangTaiKhoan;
        public string? TrangTaiKhoan { get => trangTaiKhoan; internal set => trangTaiKhoan = value; }

        private string? goDuocTu;
        public string? GoDuocTu { get => goDuocTu; internal set => goDuocTu = value; }

        private string? khoaDen;
        public string? KhoaDen { get => khoaDen; internal set => khoaDen = value; }
    }
}
