namespace SolbeVel.Map;

/// <summary>How a window shows its cells: the values, the change against the reference (Δ, %),
/// the raw numbers (×1), the reference itself (Org) or the project's own Original (OrgOrg).
/// The second names are the ones the Shift keys and the pane setup use.</summary>
internal enum CheDoXem
{
    GiaTri,
    Chenh,
    PhanTram,
    X1,
    Org,
    OrgOrg,
    /// <summary>A pane opened with the map's factor set on: compared through the set.</summary>
    SoSanh,
    Thuc = GiaTri,
    Hai = Chenh,
    DuongNoi = PhanTram,
    Mot = X1,
}
