/*
 * Plain field container grouping a byte array, a list of SyncBlockOls and callbacks that test each
 * block.
 */
namespace SolbeVel.Map;

internal sealed class DuLieuChecksums {
    internal string HoChecksum;
    internal byte[] Anh = Array.Empty<byte>();
    internal bool TuSua;
    internal long GocDiaChi;
    internal List<SyncBlockOls> KhoiDongBo = new();
    internal Func<SyncBlockOls, bool> DaDongBo;
    /// <summary>
    /// Defaults to returning false for every block unless reassigned.
    /// </summary>
    internal Func<SyncBlockOls, bool> LaKhoiSongSong = _ => false;
    internal string? LyDoKhongSuaKhoi;
    internal Func<string>? TimKiem;
    internal Action? MoPlugin;
}
