namespace BeltaNix.Licence;

/// <summary>Kết quả một lần gọi máy chủ cấp phép.</summary>
public sealed class KetQuaOnline
{
    /// <summary>Đã cấp — GiayPhep có giá trị.</summary>
    public bool Duoc { get; internal set; }

    /// <summary>
    /// Set when the server reports no licence is needed. GiayPhep is then not the value the caller
    /// should rely on.
    /// </summary>
    public bool KhongCan { get; internal set; }

    /// <summary>Không truyền tới được máy chủ.</summary>
    public bool MatMang { get; internal set; }

    /// <summary>
    /// Set when every seat is in use, so the request was refused rather than lost.
    /// </summary>
    public bool HetGhe { get; internal set; }

    /// <summary>Mã lỗi máy.</summary>
    public string Ma { get; internal set; } = "";

    /// <summary>Câu chữ cho người dùng.</summary>
    public string Cau { get; internal set; } = "";

    /// <summary>
    /// Only set when the server points the user to an account page; null otherwise.
    /// </summary>
    public string? TrangTaiKhoan { get; internal set; }

    /// <summary>
    /// Has a value only when Duoc is true.
    /// </summary>
    public KetQuaGiayPhep? GiayPhep { get; internal set; }
}
