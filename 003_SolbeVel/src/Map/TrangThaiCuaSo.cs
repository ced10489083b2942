namespace SolbeVel.Map;

/// <summary>State of a child window in the MDI zone: normal, minimised to its tab, or maximised.</summary>
internal enum TrangThaiCuaSo
{
    Thuong,
    ThuNho,
    PhongTo,
}
