// Stands in for members that net48 lacks and the core library uses: Latin-1, span and string
// overloads, the static hash helpers, Math.Clamp/BitIncrement, float bit casts, Dictionary.TryAdd
// and GetValueOrDefault, KeyValuePair deconstruction, File.Move with overwrite, and a few more.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeVel;

internal static class Net48
{
    extension(Encoding)
    {
        /// <summary>ISO-8859-1: one byte per character.</summary>
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(Array)
    {
        /// <summary>The largest element count of a byte array (as .NET Core reports it).</summary>
        public static int MaxLength => 0x7FFFFFC7;

        public static void Fill<T>(T[] mang, T giaTri)
        {
            for (var i = 0; i < mang.Length; i++) mang[i] = giaTri;
        }
    }

    extension(char)
    {
        // ASCII only: 'é' and other non-ASCII letters give false.
        public static bool IsAsciiLetterOrDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(BitConverter)
    {
        // Both directions go through a byte array in the machine's byte order, so the bits
        // round-trip unchanged.
        public static float Int32BitsToSingle(int v) => BitConverter.ToSingle(BitConverter.GetBytes(v), 0);
        public static int SingleToInt32Bits(float v) => BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
    }

    extension(Math)
    {
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static long Clamp(long v, long lo, long hi) => v < lo ? lo : v > hi ? hi : v;
        // NaN fails both comparisons and is returned unchanged.
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>The next double above <paramref name="x"/>.</summary>
        public static double BitIncrement(double x)
        {
            if (double.IsNaN(x) || double.IsPositiveInfinity(x)) return x;
            // Both +0 and -0 step to the smallest positive subnormal.
            if (x == 0) return double.Epsilon;
            var bits = BitConverter.DoubleToInt64Bits(x);
            // For positive x a larger bit pattern is a larger value. For negative x a smaller
            // pattern moves toward zero, so -∞ becomes -double.MaxValue.
            return BitConverter.Int64BitsToDouble(x > 0 ? bits + 1 : bits - 1);
        }
    }

    extension(RandomNumberGenerator)
    {
        public static void Fill(Span<byte> dich)
        {
            var b = new byte[dich.Length];
            // GetBytes needs an array, so the bytes are drawn into one and then copied into the
            // span.
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            b.CopyTo(dich);
        }
    }

    extension(Convert)
    {
        // BitConverter writes "AB-CD"; removing the dashes gives "ABCD".
        public static string ToHexString(byte[] b, int dau, int dai) => BitConverter.ToString(b, dau, dai).Replace("-", "");
        public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
    }

    extension(Environment)
    {
        public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
        /// <summary>Milliseconds of a monotonic clock that does not wrap after 24.9 days.</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(RegexOptions)
    {
        /// <summary>net48 has only the backtracking engine; the patterns match the same text with it.</summary>
        public static RegexOptions NonBacktracking => RegexOptions.None;
    }

    extension(File)
    {
        /// <summary>With <paramref name="overwrite"/>, an existing target is replaced in one step.</summary>
        public static void Move(string nguon, string dich, bool overwrite)
        {
            // File.Replace needs an existing target, so without one File.Move is used even when
            // overwrite is set.
            if (overwrite && File.Exists(dich)) File.Replace(nguon, dich, null);
            else File.Move(nguon, dich);
        }
    }

    extension(int)
    {
        public static bool TryParse(ReadOnlySpan<char> s, NumberStyles kieu, IFormatProvider? vung, out int kq)
            => int.TryParse(s.ToString(), kieu, vung, out kq);
    }

    extension(decimal)
    {
        public static bool TryParse(ReadOnlySpan<char> s, NumberStyles kieu, IFormatProvider? vung, out decimal kq)
            => decimal.TryParse(s.ToString(), kieu, vung, out kq);
    }

    extension(uint)
    {
        public static bool TryParse(ReadOnlySpan<char> s, NumberStyles kieu, IFormatProvider? vung, out uint kq)
            => uint.TryParse(s.ToString(), kieu, vung, out kq);
    }

    extension(Path)
    {
        /// <summary>A drive or UNC root on Windows, a leading separator elsewhere.</summary>
        public static bool IsPathFullyQualified(string p)
            => Path.DirectorySeparatorChar == '/' ? p.StartsWith("/", StringComparison.Ordinal)
                : p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/')
                  || p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal);
    }

    public static int IndexOfAnyExcept<T>(this ReadOnlySpan<T> s, T giaTri) where T : IEquatable<T>
    {
        // Returns the first index that differs from giaTri, or -1 when the span is empty or every
        // element equals it.
        for (var i = 0; i < s.Length; i++)
            if (!s[i].Equals(giaTri)) return i;
        return -1;
    }

    public static void Write(this Stream s, byte[] b) => s.Write(b, 0, b.Length);

    /// <summary>Fills <paramref name="b"/> from the stream; a stream that ends first throws.</summary>
    public static void ReadExactly(this Stream s, byte[] b)
    {
        // A Read of 0 means end of stream. Short reads are continued, and an empty array returns
        // at once.
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = s.Read(b, n, b.Length - n)) <= 0) throw new EndOfStreamException();
    }

    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;

    public static string[] Split(this string s, char c, StringSplitOptions tuy) => s.Split(new[] { c }, tuy);

    public static string Replace(this string s, string cu, string moi, StringComparison so)
    {
        // An empty old value would never move i forward.
        if (cu.Length == 0) throw new ArgumentException("The old value must not be empty.", nameof(cu));
        var sb = new StringBuilder();
        int i = 0, j;
        // The search resumes after each replacement, so replaced text is not rescanned: "aaa" with
        // "aa" → "a" gives "aa".
        while ((j = s.IndexOf(cu, i, so)) >= 0) { sb.Append(s, i, j - i).Append(moi); i = j + cu.Length; }
        return sb.Append(s, i, s.Length - i).ToString();
    }

    public static IEnumerable<(TA First, TB Second)> Zip<TA, TB>(this IEnumerable<TA> a, IEnumerable<TB> b)
        => a.Zip(b, (x, y) => (x, y));

    public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey khoa, TValue giaTri) where TKey : notnull
    {
        // Two separate lookups; a key already present leaves its value untouched.
        if (d.ContainsKey(khoa)) return false;
        d.Add(khoa, giaTri);
        return true;
    }

    /// <summary>
    /// A missing key gives default(TValue): null for references, 0 for numbers.
    /// </summary>
    public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey khoa) where TKey : notnull
        => d.TryGetValue(khoa, out var v) ? v : default;

    public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey khoa, out TValue giaTri) where TKey : notnull
        => d.TryGetValue(khoa, out giaTri!) && d.Remove(khoa);

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> kv, out TKey khoa, out TValue giaTri)
    {
        khoa = kv.Key;
        giaTri = kv.Value;
    }
}

/// <summary>SHA1.HashData, SHA256.HashData and MD5.HashData, one class each (same signatures).</summary>
internal static class Sha1Net48
{
    extension(SHA1)
    {
        public static byte[] HashData(byte[] b) { using var h = SHA1.Create(); return h.ComputeHash(b); }
    }
}

internal static class Sha256Net48
{
    extension(SHA256)
    {
        public static byte[] HashData(byte[] b) { using var h = SHA256.Create(); return h.ComputeHash(b); }
        public static byte[] HashData(Stream s) { using var h = SHA256.Create(); return h.ComputeHash(s); }
    }
}

internal static class Md5Net48
{
    extension(MD5)
    {
        // The span is copied to an array for ComputeHash.
        public static byte[] HashData(ReadOnlySpan<byte> b) { using var h = MD5.Create(); return h.ComputeHash(b.ToArray()); }
    }
}
