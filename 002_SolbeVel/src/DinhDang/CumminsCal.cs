using System.Text;
using SolbeVel.Map;

namespace SolbeVel.DinhDang;

/// <summary>
/// Cummins calibration files (.xcal, HD…/HC…). The first line is a header of NAME=VALUE tags
/// (FORMAT, ECM_CODE, PRODUCT_ID, CAL_VERSION, DATA_LAYOUT, buildCode …); <see cref="Anh"/> is the
/// calibration's data image once it has been read.
/// </summary>
internal static class CumminsCal
{
    /// <summary>A header line longer than this is cut here.</summary>
    const int MaxHeader = 64 * 1024;

    /// <summary>The file's first line (up to CR or LF, at most 64 KiB), read as Latin-1.</summary>
    internal static string ReadHeader(string path)
    {
        using var f = File.OpenRead(path);
        var b = new byte[MaxHeader];
        int n = 0, r;
        while (n < b.Length && (r = f.Read(b, n, b.Length - n)) > 0) n += r;
        int end = Array.FindIndex(b, 0, n, x => x == '\r' || x == '\n');
        return Encoding.Latin1.GetString(b, 0, end < 0 ? n : end);
    }

    /// <summary>
    /// Value of tag <paramref name="name"/> (given as "NAME" or "NAME=") in a header line; null when
    /// the header is empty or lacks the tag. A tag starts the line or follows a space, tab, ',' or
    /// ';'; its value runs to the next such separator, or to the closing quote when it is quoted.
    /// Names compare without case; the first occurrence wins.
    /// </summary>
    internal static string? ReadTag(string? header, string name)
    {
        if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(name)) return null;
        var key = name.EndsWith('=') ? name : name + "=";
        for (int i = 0; (i = header!.IndexOf(key, i, StringComparison.OrdinalIgnoreCase)) >= 0; i++)
        {
            if (i > 0 && !Ngan(header[i - 1])) continue;   // "XFORMAT=" is not "FORMAT="
            int s = i + key.Length;
            if (s < header.Length && header[s] == '"')
            {
                int q = header.IndexOf('"', s + 1);
                return q < 0 ? header[(s + 1)..] : header.Substring(s + 1, q - s - 1);
            }
            int e = s;
            while (e < header.Length && !Ngan(header[e])) e++;
            return header.Substring(s, e - s);
        }
        return null;
    }

    static bool Ngan(char c) => c is ' ' or '\t' or ',' or ';';

    /// <summary>
    /// Data image of a Cummins calibration: <see cref="Image"/> holds the bytes from address
    /// <see cref="ImgMin"/> on, <see cref="Buf"/> the file bytes it was read from. Writing the
    /// container back is not available (as <see cref="XcalChuaCo"/> says).
    /// </summary>
    internal sealed class Anh : IAnhXcal
    {
        static readonly XcalChuaCo ChuaCo = new();

        internal Anh(string header, uint imgMin, byte[] image, byte[] buf)
        {
            Header = header ?? "";
            ImgMin = imgMin;
            Image = image ?? throw new ArgumentNullException(nameof(image));
            Buf = buf ?? throw new ArgumentNullException(nameof(buf));
        }

        public string Header { get; }
        public byte[] Buf { get; }
        public byte[] Image { get; }
        public uint ImgMin { get; }

        /// <summary>The byte at a calibration address, or -1 outside the image.</summary>
        public int ReadByte(uint address)
        {
            long o = (long)address - ImgMin;
            return o >= 0 && o < Image.Length ? Image[o] : -1;
        }

        public void WriteByte(uint address, int val)
        {
            if (ReadByte(address) < 0) throw new ArgumentOutOfRangeException(nameof(address), "Địa chỉ 0x" + address.ToString("X") + " nằm ngoài dữ liệu hiệu chuẩn");
            if (val is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(val));
            Image[address - ImgMin] = (byte)val;
        }

        public void FixLineChecksums() => ChuaCo.FixLineChecksums();

        public void Save(string file) => ChuaCo.Save(file);
    }
}
