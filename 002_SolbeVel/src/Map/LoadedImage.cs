using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>
/// Một tệp đã mở thành ảnh bộ nhớ: nội dung, loại, bản gốc (nếu có), dự án đi kèm, ảnh văn bản
/// HEX/S-record, các element và địa chỉ nền.
/// </summary>
internal sealed class LoadedImage
{
    public string Path = "";

    /// <summary>Loại: "bin", "ols", "rignostune", <see cref="IntelHex.Loai"/>, <see cref="SRec.Loai"/>, "xcal", "cat".</summary>
    public string? Kind;

    public byte[] Image = Array.Empty<byte>();
    public byte[]? Original;
    public OlsProject? Project;

    /// <summary>Hồ sơ dự án riêng khi tệp là dự án của chương trình.</summary>
    public HoSoDuAn? DuAnRieng;

    /// <summary>Ảnh văn bản khi tệp là Intel HEX hoặc S-record.</summary>
    public AnhVanBan? VanBan;

    /// <summary>Ảnh XCAL khi tệp là hiệu chỉnh XCAL.</summary>
    public IAnhXcal? Xcal;

    /// <summary>Tệp Caterpillar (.fls): các dòng văn bản của tệp; null khi ảnh không phải tệp đó.</summary>
    public TepCat? Cat;

    /// <summary>Ảnh ROM của module Caterpillar đang mở (trước khi sửa).</summary>
    public byte[]? CatRom;

    /// <summary>Module Caterpillar đang mở (-1 = không có) và số module của tệp.</summary>
    public int CatModule = -1, CatModuleCount;

    /// <summary>Phần trăm ảnh của module mà bước lưu ghi ngược lại được vào văn bản .fls.</summary>
    public double CatWritablePct;

    /// <summary>Địa chỉ CPU của byte đầu ảnh.</summary>
    public uint BaseAddr;

    public List<string> Notes = new();

    /// <summary>Tiêu đề riêng của nguồn (tiêu đề S0 của S-record), null nếu không có.</summary>
    public string? Title;

    /// <summary>Các element của ảnh: của ảnh văn bản, nếu không thì của thuộc tính dự án.</summary>
    public List<Element> CacElement => VanBan?.CacElement ?? Project?.ThuocTinh?.Elements ?? new List<Element>();

    /// <summary>Ảnh văn bản có nhiều vùng tách rời được đọc theo element: cần hỏi cách ghép.</summary>
    public bool CanHoiCachGhep;

    NhanDangAnh? _nhanDang;
    /// <summary>Những gì tệp tự cho biết (loại, cỡ, băm, số ECU, header); tính ở lần đọc đầu.</summary>
    public NhanDangAnh Identification => _nhanDang ??= NhanDangAnh.Tu(this);

    /// <summary>Tên hiển thị: tên tệp.</summary>
    public string Label => System.IO.Path.GetFileName(Path);

    /// <summary>Kế hoạch xuất theo element cho ảnh này.</summary>
    public XuatTheoElement KeHoachXuat()
    {
        var el = CacElement;
        return el.Count > 1
            ? XuatTheoElement.Lap(el, Project?.ThuocTinh?.ElementLamViec, Image.Length, el.Count, Project?.ThuocTinh?.KhoangElementDau, BaseAddr)
            : XuatTheoElement.MotKhoi(Image.Length, el.Count == 1 ? el[0].DisplayOffset : BaseAddr);
    }
}
