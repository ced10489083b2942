namespace SolbeVel.Map;

/// <summary>Tên công cụ mà AI gọi (khớp với <see cref="CongCuTroLy.Ten"/> trong <see cref="TroLyCongCu.DanhSach"/>).</summary>
internal static class Ds
{
    // The names the tools' own messages point the model to ("list_maps", "select_map").
    public const string ChonMap = "select_map";
    public const string DanhSachMap = "list_maps";
    public const string BanDoMap = "read_map";
    public const string SoSanhMap = "compare_original";
}

/// <summary>Mô tả một công cụ gửi cho AI: tên, mô tả và JSON Schema của tham số.</summary>
public sealed record CongCuTroLy(string Ten, string MoTa, string LuocDoThamSo);

/// <summary>Câu trả lời của một công cụ: <paramref name="Duoc"/> = thành công; <paramref name="Json"/> là đối tượng JSON
/// trả cho AI (khi lỗi là <c>{"code","message"}</c>).</summary>
public sealed record KetQuaCongCu(bool Duoc, string Json);

/// <summary>Phạm vi người dùng chia sẻ với AI: những map công cụ được đọc, và có được liệt kê map của tệp hay không.</summary>
public sealed class PhamViDoc
{
    public PhamViDoc(IEnumerable<OlsMap> mapDuocXem, bool choLietKeMap)
    {
        // A snapshot: the tools compare maps by reference, a later edit of the caller's list must not change the scope.
        MapDuocXem = (mapDuocXem ?? throw new ArgumentNullException(nameof(mapDuocXem))).ToArray();
        ChoLietKeMap = choLietKeMap;
    }

    /// <summary>Map được chia sẻ; công cụ từ chối mọi map khác (so theo tham chiếu).</summary>
    public IReadOnlyList<OlsMap> MapDuocXem { get; }

    /// <summary>Phạm vi là cả tệp đang mở: được dùng công cụ liệt kê map.</summary>
    public bool ChoLietKeMap { get; }
}

/// <summary>Dữ liệu mà các công cụ trợ lý đọc trong một lượt: map của project, ảnh đang mở, Original và các giới hạn kích
/// thước câu trả lời. Chỉ đọc; công cụ không sửa gì ở đây.</summary>
public sealed class NguCanhTroLy
{
    public NguCanhTroLy(IEnumerable<OlsMap> maps, byte[] anh, byte[]? goc, long nen, PhamViDoc phamVi)
    {
        // Map order is kept: TroLyCongCu.Id numbers maps sharing an address by their position in this list.
        Maps = (maps ?? throw new ArgumentNullException(nameof(maps))).ToArray();
        Anh = anh ?? throw new ArgumentNullException(nameof(anh));
        Goc = goc;
        Nen = nen;
        PhamVi = phamVi ?? throw new ArgumentNullException(nameof(phamVi));
    }

    /// <summary>Mọi map của project, theo thứ tự danh sách.</summary>
    public IReadOnlyList<OlsMap> Maps { get; }

    /// <summary>Ảnh (version) đang mở; giá trị ô đọc từ đây.</summary>
    public byte[] Anh { get; }

    /// <summary>Original của project, null khi không có; chỉ dùng khi dài bằng <see cref="Anh"/>.</summary>
    public byte[]? Goc { get; }

    /// <summary>Địa chỉ nền cộng vào <see cref="OlsMap.Addr"/> khi hiện địa chỉ và map_id.</summary>
    public long Nen { get; }

    public PhamViDoc PhamVi { get; }

    /// <summary>Số ô tối đa một lần đọc map trả về (mô tả công cụ hứa tối đa 4000 số).</summary>
    public int TranO { get; init; } = 4000;

    /// <summary>Độ dài tối đa (ký tự) của kết quả đọc map; vượt thì vùng được thu hẹp. Mặc định không giới hạn.</summary>
    public int TranKyTu { get; init; } = int.MaxValue;

    /// <summary>Số map tối đa một trang của công cụ liệt kê.</summary>
    public int TranMapLietKe { get; init; } = 100;

    /// <summary>Số cặp ô khác nhau tối đa làm mẫu khi so với Original (mô tả công cụ: mặc định 32 cặp).</summary>
    public int TranOKhac { get; init; } = 32;
}
