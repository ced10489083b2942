/*
 * Plain data holders: a block range with before and after byte arrays, and an external source with
 * its maps and callbacks.
 */
using System;
using System.Collections.Generic;

namespace SolbeVel.Map;

internal sealed class DoanKhoi
{
    internal int Dau, Duoi;
    internal byte[] Truoc = [], Sau = [];
    internal bool Rong => Truoc.Length == 0 && Sau.Length == 0;
    /// <summary>
    /// Casting to long before adding makes the sum use long arithmetic.
    /// </summary>
    internal long SoByte => Truoc.Length + (long)Sau.Length;
}

internal sealed class NguonNgoai
{
    public string Ten = "";
    public IReadOnlyList<OlsMap> Maps = Array.Empty<OlsMap>();
    public Func<KetQuaTuKiem, string?> DatTuKiem = _ => null;
    public Func<string?> LyDoKhoa = () => null;
}
