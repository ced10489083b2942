// Stands in for System.Numerics.BitOperations, which net48 lacks.
namespace System.Numerics;

internal static class BitOperations
{
    /// <summary>⌊log2 n⌋; 0 for 0.</summary>
    public static int Log2(uint n)
    {
        var r = 0;
        while ((n >>= 1) != 0) r++;
        return r;
    }
}
