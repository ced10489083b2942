using System.Reflection;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>
/// Thuộc tính của dự án: khách hàng, xe, ECU, động cơ, người bán, người dùng tự đặt, và các
/// element của ảnh. Tên trường cũng là khoá INI của chúng (<see cref="TheoKhoaIni"/>).
/// </summary>
public sealed class OlsThuocTinh
{
    public string ClientName = "", ClientLicenceplace = "";
    public string VehicleType = "", VehicleProducer = "", VehicleSeries = "", VehicleBuild = "",
        VehicleModel = "", VehicleCharacteristic = "", VehicleModelyear = "", VehicleVIN = "";
    public string EcuUse = "", EcuProducer = "", EcuBuild = "", EcuProdNr = "", EcuStgNr = "",
        EcuSoftwareVersion = "", EcuSoftwareVersionVersion = "", EcuChecksum = "";
    public string EngineProducer = "", EngineName = "", EngineType = "", EngineDisplacement = "",
        EngineTransmission = "", EngineMaxTorque = "", EngineEmissionStandard = "";
    public string OutputPS = "", OutputKW = "";
    public string ReadingHardware = "", ProjectType = "", ProjectComment = "";
    public string ResellerCredits = "", ResellerProjectType = "";
    public string NguoiTao = "", NguoiDaSua = "", TenInTrangThaiDuAn = "";
    public DateTime TaoLuc, SuaLuc;

    /// <summary>Năm trường người dùng tự đặt (khoá INI Userdef1..Userdef5).</summary>
    public string[] Userdef = new string[5] { "", "", "", "", "" };

    /// <summary>Các element của ảnh; số element đọc được (-1: không đọc được bảng).</summary>
    public List<Element> Elements = new();
    public int SoElement;
    public string ElementLamViec = "";
    public (long Tu, long Den)? KhoangElementDau;

    /// <summary>Element hiển thị ở tiêu đề: element đang làm việc.</summary>
    public string TieuDeElement => ElementLamViec;

    /// <summary>Tên dự án cho tiêu đề: hãng, dòng, đời xe và mã động cơ, bỏ phần trống.</summary>
    public string TenTieuDe => string.Join(" ", new[] { VehicleProducer, VehicleSeries, VehicleModel, EngineName }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    /// <summary>Số phần mềm cho tiêu đề.</summary>
    public string SoTieuDe => EcuSoftwareVersion.Trim();

    private static readonly Dictionary<string, FieldInfo> Truong = typeof(OlsThuocTinh)
        .GetFields(BindingFlags.Public | BindingFlags.Instance)
        .Where(f => f.FieldType == typeof(string))
        .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Giá trị theo khoá INI (tên trường, không phân biệt hoa thường; Userdef1..5); khoá lạ là null.</summary>
    public string? TheoKhoaIni(string khoa)
    {
        if (khoa == null) return null;
        if (Truong.TryGetValue(khoa, out var f)) return (string?)f.GetValue(this);
        if (khoa.StartsWith("Userdef", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(khoa.Substring(7), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int i)
            && i >= 1 && i <= Userdef.Length)
            return Userdef[i - 1];
        return null;
    }

    /// <summary>Đặt giá trị theo khoá INI; false khi khoá lạ.</summary>
    public bool DatTheoKhoaIni(string khoa, string giaTri)
    {
        if (khoa != null && Truong.TryGetValue(khoa, out var f)) { f.SetValue(this, giaTri ?? ""); return true; }
        return false;
    }

    /// <summary>
    /// Các trường lấy từ 26 ô đầu tệp .ols (ô 16 và 17 là số, ô 21 là tóm tắt Version), theo thứ
    /// tự ô: xe (0..6), ECU (7..13), động cơ (14, 15, 18..20; công suất PS và kW ở 16, 17),
    /// khách hàng (22..24), ghi chú dự án (25).
    /// </summary>
    internal static readonly string?[] TheoO =
    {
        nameof(VehicleType), nameof(VehicleProducer), nameof(VehicleSeries), nameof(VehicleBuild),
        nameof(VehicleModel), nameof(VehicleCharacteristic), nameof(VehicleModelyear),
        nameof(EcuUse), nameof(EcuProducer), nameof(EcuBuild), nameof(EcuProdNr), nameof(EcuStgNr),
        nameof(EcuSoftwareVersion), nameof(EcuSoftwareVersionVersion),
        nameof(EngineProducer), nameof(EngineName), nameof(OutputPS), nameof(OutputKW),
        nameof(EngineType), nameof(EngineDisplacement), nameof(EngineTransmission), null,
        nameof(ClientName), nameof(ClientLicenceplace), nameof(VehicleVIN), nameof(ProjectComment),
    };

    /// <summary>Thuộc tính từ các ô đầu tệp (<see cref="OlsProject.Header"/>).</summary>
    internal static OlsThuocTinh TuHeader(IReadOnlyList<string> header)
    {
        var tt = new OlsThuocTinh();
        for (int i = 0; i < TheoO.Length && i < header.Count; i++)
            if (TheoO[i] is { } ten) tt.DatTheoKhoaIni(ten, header[i]);
        return tt;
    }
}
