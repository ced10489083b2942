namespace SolbeVel.DinhDang;

/// <summary>
/// Một element của ảnh: khoảng [From, To] trong ảnh, địa chỉ hiển thị và địa chỉ CPU của byte đầu.
/// CpuOffset bằng uint.MaxValue là không ánh xạ.
/// </summary>
public sealed class Element
{
    public bool Hardware = true;
    public long From;
    public long Size;
    public uint DisplayOffset;
    public uint CpuOffset;
    public string? Use;
    public bool Valid = true;

    /// <summary>Mã công dụng của element trong file dự án (0 nếu không có).</summary>
    public int MaUse;

    /// <summary>Byte cuối của element (tính cả nó).</summary>
    public long To => From + Size - 1;
}
