// Stands in for System.Security.Cryptography.CryptographicOperations, which net48 lacks.
using System.Runtime.CompilerServices;

namespace System.Security.Cryptography;

internal static class CryptographicOperations
{
    /// <summary>Compares in time that depends on the length only, not on where the bytes differ.</summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        if (a.Length != b.Length) return false;
        var khac = 0;
        for (var i = 0; i < a.Length; i++) khac |= a[i] ^ b[i];
        return khac == 0;
    }
}
