namespace SolbeVel.Map;

/// <summary>Hai biểu tượng trên dòng gốc (dự án) của cây map, để biết cú bấm trúng cái nào.</summary>
internal enum BieuTuongGocCay
{
    /// <summary>Gập / mở cây của dự án.</summary>
    Gap,
    /// <summary>Đóng dự án.</summary>
    Dong,
}
