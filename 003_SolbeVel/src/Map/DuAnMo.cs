namespace SolbeVel.Map;

/// <summary>Một dự án đã mở — mỗi dự án có cửa sổ, bảng map, biến riêng.</summary>
internal sealed class DuAnMo
{
    /// <summary>Số thứ tự tạo ra của dự án.</summary>
    internal readonly int So;

    /// <summary>
    /// Tập cửa sổ phiên bản (xem <see cref="NhomCuaSoVersion"/>) của riêng dự án này — mỗi dự án một
    /// tập, không dùng chung toàn cục.
    /// </summary>
    internal NhomCuaSoVersion Nhom;

    /// <summary>Trạng thái View của riêng dự án này.</summary>
    internal bool TriView;

    /// <summary>Khung bảng map của dự án ở chế độ View.</summary>
    internal MapEditorForm.MapPane KhungMapTriView;

    /// <summary>Biến dự án đang mở, tra theo tên.</summary>
    internal readonly Dictionary<string, object> Bien =
        new(StringComparer.Ordinal);

    internal DuAnMo(int so) => So = so;

    /// <summary>Đọc một biến — <c>null</c> khi dự án không có tên đó.</summary>
    internal object? Doc(string ten) =>
        Bien.TryGetValue(ten, out var v) ? v : null;
}
