/*
 * Holds one archive entry's name, size, directory flag and checksum fields, and ToString returns
 * the name.
 */
using System.IO.Compression;

namespace SolbeVel.Map
{
    public sealed class SevenZipEntry
    {
        public string Name = string.Empty;
        public long Size;
        public bool IsDir;

        public uint Crc;
        public bool HasCrc;

        public override string ToString() => Name;
    }
}
