namespace SolbeVel.Map;

/// <summary>
/// Field names are shown here without any code that reads or writes them.
/// </summary>
public sealed class SyncBlockOls
{
    public uint Dich, Nguon, SoByte;
    public byte[] Con = System.Array.Empty<byte>();
    /// <summary>Keys of area I and area II, which pair a block with its copy after a reread.</summary>
    public uint H1 => Dich;
    public uint H2 => Nguon;
}
