using System.Runtime.CompilerServices;

namespace SolbeVel;

/// <summary>
/// Members of newer .NET that .NET Framework 4.8 lacks and the program calls (the core library's
/// shims, which this assembly also sees, cover the rest). Each does the real work.
/// </summary>
internal static class Net48App
{
    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
    }

    extension(BitConverter)
    {
        public static bool TryWriteBytes(Span<byte> dich, uint v)
        {
            if (dich.Length < 4) return false;
            BitConverter.GetBytes(v).CopyTo(dich);
            return true;
        }
    }

    extension(System.Security.Cryptography.CryptographicOperations)
    {
        public static void ZeroMemory(Span<byte> b) => b.Clear();
    }

    extension(IntPtr)
    {
        public static IntPtr Zero => IntPtr.Zero;
        public static IntPtr operator &(IntPtr a, int b) => new IntPtr(a.ToInt64() & b);
    }

    extension<TKey, TValue>(ConditionalWeakTable<TKey, TValue> bang) where TKey : class where TValue : class
    {
        public void AddOrUpdate(TKey khoa, TValue giaTri)
        {
            bang.Remove(khoa);
            bang.Add(khoa, giaTri);
        }
    }

    extension(HttpContent noiDung)
    {
        public Task<string> ReadAsStringAsync(CancellationToken huy)
        {
            huy.ThrowIfCancellationRequested();
            return noiDung.ReadAsStringAsync();
        }
    }
}
