namespace SolbeVel.DinhDang;

/// <summary>CRC-32 chuẩn (đa thức 0xEDB88320), dùng cho 7-Zip, RAR và gói KP.</summary>
internal static class Crc32
{
    static readonly uint[] Table = BuildTable();

    static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Tinh(byte[] b, int offset, int length)
    {
        // The CRC starts at all ones and the result is inverted, as standard CRC-32 does.
        var crc = uint.MaxValue;
        var end = offset + length;
        for (var i = offset; i < end; i++)
            crc = Table[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }
}
