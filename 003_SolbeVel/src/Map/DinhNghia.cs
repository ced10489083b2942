namespace SolbeVel.Map;

/// <summary>Snapshot taken before a definition edit: the map-record block of the .ols file, the
/// maps stored in it, and a copy of each session map's definition.</summary>
internal sealed class MocDinhNghia
{
    internal byte[]? Khoi;
    internal List<OlsMap>? TrongFile;
    internal readonly List<(OlsMap Map, OlsMap Truoc)> Phien = [];
}

/// <summary>One undo step of definitions: the changed map-record block, each map's definition
/// before and after, maps taken out of or added to the list, added folders and the project
/// annotations before and after.</summary>
internal sealed class BuocDinhNghia
{
    internal string Nhan = "";
    internal DoanKhoi? Khoi;
    internal readonly List<(OlsMap Map, OlsMap Truoc, OlsMap Sau)> Phien = [];
    internal readonly List<(OlsMap Map, int ViTri)> BoKhoiDanhSach = [];
    internal readonly List<(OlsMap Map, int ViTri)> ThemVaoDanhSach = [];
    internal readonly List<(OlsThuMuc ThuMuc, int ViTri)> ThuMucThem = [];
    internal List<GhiChuOls>? GhiChuTruoc, GhiChuSau;

    /// <summary>Bytes the step holds, counted against the undo budget: the record block, a
    /// nominal size per kept map copy and per annotation.</summary>
    internal long SoByte => (Khoi?.SoByte ?? 0) + 512L * (2 * Phien.Count + BoKhoiDanhSach.Count + ThemVaoDanhSach.Count + ThuMucThem.Count)
        + 64L * ((GhiChuTruoc?.Count ?? 0) + (GhiChuSau?.Count ?? 0));
}
