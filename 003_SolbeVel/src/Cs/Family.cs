namespace SolbeVel.Cs;

/// <summary>Họ ECU theo cách tính checksum.</summary>
internal enum Family
{
    /// <summary>Chưa kiểm.</summary>
    None,
    /// <summary>Đã kiểm mà không nhận ra họ nào.</summary>
    Unknown,
    Edc17,
    Sid,
    Paccar,
    Detroit,
    Cat,
}
