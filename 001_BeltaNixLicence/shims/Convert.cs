// Stands in for Convert.FromHexString and Convert.ToHexString, which net48 lacks.
namespace BeltaNix.Licence;

internal static class ConvertHex
{
    extension(Convert)
    {
        // Odd lengths are rejected, and digits of either case are accepted: "0aFF" gives { 0x0A,
        // 0xFF }.
        public static byte[] FromHexString(string s)
        {
            if (s.Length % 2 != 0) throw new FormatException("Hex string length must be even.");
            var b = new byte[s.Length / 2];
            for (var i = 0; i < b.Length; i++)
                b[i] = (byte)(So(s[2 * i]) << 4 | So(s[2 * i + 1]));
            return b;
        }

        public static string ToHexString(byte[] b) => Convert.ToHexString(b, 0, b.Length);

        public static string ToHexString(byte[] b, int dau, int dai) => Convert.ToHexString(new ReadOnlySpan<byte>(b, dau, dai));

        public static string ToHexString(ReadOnlySpan<byte> b)
        {
            var c = new char[b.Length * 2];
            for (var i = 0; i < b.Length; i++)
            {
                // Output is uppercase, high nibble first: 0xAB gives "AB".
                c[2 * i] = "0123456789ABCDEF"[b[i] >> 4];
                c[2 * i + 1] = "0123456789ABCDEF"[b[i] & 15];
            }
            return new string(c);
        }
    }

    private static int So(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => throw new FormatException("Not a hex digit: " + c),
    };
}
