/*
 * Holds the state of one opened file: its raw bytes, the parsed project, and the maps found in the
 * file. Those maps are kept both as an ordered list and as a reference-identity set for quick
 * membership tests. The write-lock reason uses LyDoKhoaAnh first and falls back to the self-check
 * result.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeVel.Map;

/// <summary>
/// Hồ sơ đang mở: thô + bản đã tách.
/// </summary>
internal sealed class HoSoOls
{
    public string DuongDanMo = "";
    public byte[] Tho = [];
    public OlsProject Du = null!;
    internal byte[]? OriginalTruocSua;
    internal byte[]? VersionMoTruocSua;
    internal int SoVersionLucLuu;
    internal bool ThoCoSuaGhep;
    public int CoAnhLucMo;
    internal readonly List<int> XoaChuaDongBo = new();
    public int SoLanDoiVersion;
    public bool ThoKhacLucLuu;
    public KetQuaTuKiem? TuKiem;
    private List<OlsMap> _mapTrongFile = new();
    private HashSet<OlsMap> _tapMapTrongFile = new();

    public IReadOnlyList<OlsMap> MapTrongFile => _mapTrongFile;

    public bool LaMapTrongFile(OlsMap m) => m != null && _tapMapTrongFile.Contains(m);

    /// <summary>
    /// Rebuilds the list and the set together so they stay in step; the set compares by reference,
    /// so two equal-looking map objects stay distinct.
    /// </summary>
    internal void GhiNhanMapTrongFile(IEnumerable<OlsMap> ds) { _mapTrongFile = ds.ToList(); _tapMapTrongFile = new HashSet<OlsMap>(_mapTrongFile, ReferenceEqualityComparer.Instance); }

    private readonly Dictionary<OlsMap, NguonNgoai> _ngoaiTheoMap = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// If a map is already registered, the later source replaces the earlier one.
    /// </summary>
    internal void GhiNhanNgoai(NguonNgoai n) { foreach (var m in n.Maps) _ngoaiTheoMap[m] = n; }
    internal NguonNgoai? NgoaiCua(OlsMap m) => m != null && _ngoaiTheoMap.TryGetValue(m, out var n) ? n : null;

    public string? LyDoKhoaAnh;
    public string? LyDoKhoaGhi => LyDoKhoaAnh ?? TuKiem?.LyDoKhoaGhi;
}
