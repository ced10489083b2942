// Stands in for members that net48 lacks: Encoding.Latin1, Array.Fill and
// ReadOnlySpan<T>.IndexOfAnyExcept.
using System.Text;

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
        public static void Fill<T>(T[] mang, T giaTri)
        {
            for (var i = 0; i < mang.Length; i++) mang[i] = giaTri;
        }
    }

    public static int IndexOfAnyExcept<T>(this ReadOnlySpan<T> s, T giaTri) where T : IEquatable<T>
    {
        for (var i = 0; i < s.Length; i++)
            if (!s[i].Equals(giaTri)) return i;
        return -1;
    }
}
