namespace SolbeVel.Map;

/// <summary>
/// Field names are shown here without any code that reads or writes them.
/// </summary>
public sealed class SyncBlockOls
{
    public uint Dich, Nguon, SoByte;
    public byte[] Con = System.Array.Empty<byte>();
}
