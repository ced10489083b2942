namespace SolbeVel;

/// <summary>
/// Kiểu vùng chọn giữa hai địa chỉ/ô. The order is the order of KhungTaoVungChon.TEN_KIEU
/// (its combo index is cast straight to this enum).
/// </summary>
internal enum KieuChon
{
    /// <summary>Consecutive: every cell from the first to the last in reading order.</summary>
    LienMach,
    /// <summary>Rectangle between the two cells.</summary>
    ChuNhat,
    /// <summary>Whole columns from the left to the right one.</summary>
    Cot,
    /// <summary>Whole rows from the top to the bottom one.</summary>
    Hang,
}
