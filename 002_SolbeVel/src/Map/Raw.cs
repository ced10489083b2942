/*
 * Reads and writes integers and floats of elem bytes at offset p, in big- or little-endian order.
 * A read outside the array returns 0, and a write outside it does nothing. Clamp bounds a value to
 * the range elem bytes can hold, because Set keeps only the low elem bytes.
 */
namespace SolbeVel.Map;

/// <summary>Đọc/ghi số nguyên và số thực thô trong ảnh.</summary>
internal static class Raw
{
    public static long Get(byte[] d, int p, int elem, bool be, bool signed)
    {
        if (p < 0 || p + elem > d.Length) return 0;
        long v = 0;
        // Bytes are folded in from most to least significant, so little-endian reads backwards:
        // bytes 34 12 with elem 2 give 0x1234.
        if (be)
            for (var i = 0; i < elem; i++) v = v << 8 | d[p + i];
        else
            for (var i = elem - 1; i >= 0; i--) v = v << 8 | d[p + i];
        if (signed)
        {
            // Sign extension: with elem 2 and 0xFFFE, dau is 0x8000, so v becomes 0xFFFE - 0x10000
            // = -2.
            var dau = 1L << (elem * 8 - 1);
            if ((v & dau) != 0) v -= dau << 1;
        }
        return v;
    }

    public static void Set(byte[] d, int p, int elem, bool be, long v)
    {
        if (p < 0 || p + elem > d.Length) return;
        for (var i = 0; i < elem; i++)
        {
            var shift = be ? (elem - 1 - i) * 8 : i * 8;
            d[p + i] = (byte)((v >> shift) & 0xFF);
        }
    }

    public static double Num(byte[] d, int p, int elem, bool be, bool signed, bool flt = false)
    {
        if (!flt) return Get(d, p, elem, be, signed);
        if (p < 0 || p + elem > d.Length) return 0;
        var a = new byte[elem];
        Array.Copy(d, p, a, 0, elem);
        // BitConverter uses the machine's byte order, so the bytes are reversed when the requested
        // order differs.
        if (be == BitConverter.IsLittleEndian) Array.Reverse(a);
        return elem != 8 ? BitConverter.ToSingle(a, 0) : BitConverter.ToDouble(a, 0);
    }

    public static void SetFloat(byte[] d, int p, int elem, bool be, double v)
    {
        if (p < 0 || p + elem > d.Length) return;
        var a = elem == 8 ? BitConverter.GetBytes(v) : BitConverter.GetBytes((float)v);
        if (be == BitConverter.IsLittleEndian) Array.Reverse(a);
        Array.Copy(a, 0, d, p, elem);
    }

    public static long Clamp(long v, int elem, bool signed)
    {
        var lo = signed ? -(1L << (elem * 8 - 1)) : 0;
        // An unsigned 8-byte value is capped at long.MaxValue. Signed elem 1 gives -128..127.
        var hi = signed ? (1L << (elem * 8 - 1)) - 1 : elem >= 8 ? long.MaxValue : (1L << (elem * 8)) - 1;
        return v < lo ? lo : v > hi ? hi : v;
    }
}
