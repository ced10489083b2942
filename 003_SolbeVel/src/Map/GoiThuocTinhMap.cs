/*
 * Declares plain data holders with no logic: a map package, an axis record for each of its two
 * dimensions, and a set of copy options. Callers fill the properties before passing the package
 * on. Strings start empty and the options start as a fresh instance, but the array and axis
 * properties start null.
 */
namespace SolbeVel.Map;

/// <summary>Gói dữ liệu thuộc tính của một map (giá trị, trục, thông tin và tuỳ chọn chép) đưa
/// vào hộp thuộc tính.</summary>
internal sealed class GoiThuocTinhMap
{
    public string Nguon { get; set; } = "";
    public bool CoTruc { get; set; }
    /// <summary>
    /// X and Y are declared non-nullable but start null, so both must be assigned before anything
    /// reads them.
    /// </summary>
    public GoiTruc X { get; set; } = null!;
    public GoiTruc Y { get; set; } = null!;
    /// <summary>
    /// Like the other array properties, this starts null despite its non-nullable type, so assign
    /// it before dereferencing.
    /// </summary>
    public double[] GiaTriO { get; set; } = null!;
    public double[] GiaTriGoc { get; set; } = null!;
    public bool[] GiaTriDoi { get; set; } = null!;
    public int GiaTriCot { get; set; }
    public int GiaTriHang { get; set; }
    public double[] GiaTriX { get; set; } = null!;
    public double[] GiaTriY { get; set; } = null!;
    public int Cot { get; set; }
    public int Hang { get; set; }
    public double DoDoi { get; set; }
    public int Precision { get; set; }
    /// <summary>
    /// Several defaults are not zero (HeSo 1, BenPhai 2, CheDoXem 1, ThuMucChiSo -1), so an
    /// untouched package carries these values.
    /// </summary>
    public double HeSo { get; set; } = 1;
    public uint BenPhai { get; set; } = 2;
    public int CheDoXem { get; set; } = 1;
    public int ThuMucChiSo { get; set; } = -1;
    public string ThuMucTen { get; set; } = "";
    public bool CoDau { get; set; }
    public uint Kieu { get; set; }
    public uint ToChuc { get; set; }
    public uint DiaChi { get; set; }
    public string Ten { get; set; } = "";
    public string MoTa { get; set; } = "";
    public string Id { get; set; } = "";
    public string ChuThich { get; set; } = "";
    public string DonVi { get; set; } = "";
    public string DuAn { get; set; } = "";
    public TuyChonGoi Chon { get; set; } = new();
}

/// <summary>Một trục của map.</summary>
internal sealed class GoiTruc
{
    public string Ten { get; set; } = "";
    public string DonVi { get; set; } = "";
    public double HeSo { get; set; } = 1;
    /// <summary>
    /// An axis Precision defaults to -1, while the package's own Precision defaults to 0.
    /// </summary>
    public int Precision { get; set; } = -1;
    public double DoDoi { get; set; }
    public bool CoDau { get; set; }
    /// <summary>
    /// The nullable fields use null to mean no value was given, which keeps it apart from a real 0.
    /// </summary>
    public uint? DiaChi { get; set; }
    public uint? Nguon { get; set; }
    public uint? ToChuc { get; set; }
}

/// <summary>Tuỳ chọn chép thuộc tính giữa hai map.</summary>
internal sealed class TuyChonGoi
{
    public bool CheDoXem { get; set; }
    public bool Kieu { get; set; }
    public bool Co { get; set; }
    public bool Ten { get; set; }
    public bool Id { get; set; }
    public bool HeSo { get; set; }
    public bool ThuMuc { get; set; }
    public bool ChuThich { get; set; }
    public bool MoTaX { get; set; }
    public bool MoTaY { get; set; }
    public bool MoTaMap { get; set; }
    public bool ToChuc { get; set; }
    public bool DiaChi { get; set; }
    public bool DuLieuX { get; set; }
    public bool DuLieuY { get; set; }
    public bool DuLieuMap { get; set; }
    public bool TuApDung { get; set; }
    /// <summary>
    /// This is the only flag that starts true; every other option starts false, 0 or null.
    /// </summary>
    public bool ChepCaKhongDoi { get; set; } = true;
    public bool DoiXY { get; set; }
    public bool GiaTri { get; set; }
    public int GiaTriKieu { get; set; }
    public uint DoDoiDiaChi { get; set; }
    public double? GiaTriThay { get; set; }
}
