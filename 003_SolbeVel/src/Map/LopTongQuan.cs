namespace SolbeVel.Map;

/// <summary>Kind of a 256-byte block in the overview. The byte values stay within 0..7 (the overview
/// counts them in an array of 8); on a tie the lower value wins, so maps come first.</summary>
internal enum LopKhoi : byte
{
    Map8,
    Map16,
    Map32,
    Recognized,
    Possible,
    ProgramCode,
    Empty,
    Unknown,
}

/// <summary>Sorts the blocks of an image for the overview: by the maps that cover them, else by
/// their bytes.</summary>
internal static class LopTongQuan
{
    /// <summary>Bytes per overview entry.</summary>
    internal const int KHOI = 256;

    /// <summary>Candidate maps of an image by the blind map search (the one behind "Potential
    /// maps"); <paramref name="thuMuc"/> is the folder they would go into.</summary>
    internal static List<OlsMap> MapTiemNang(int? thuMuc, byte[]? anh) =>
        anh == null || anh.Length == 0 ? new List<OlsMap>() : MapEditorForm.MapTimNen(anh, thuMuc ?? -1, out _, out _);

    /// <summary>One kind per 256 bytes of <paramref name="anh"/>. The bytes decide first (empty,
    /// code, unknown); then candidates, maps found by the search or a library, and the user's maps
    /// (by cell width) claim the blocks they touch, each over the one before.</summary>
    internal static LopKhoi[] PhanLoai(byte[]? anh, List<OlsMap>? maps, List<OlsMap>? tiem)
    {
        if (anh == null || anh.Length == 0) return Array.Empty<LopKhoi>();
        var lop = new LopKhoi[(anh.Length + KHOI - 1) / KHOI];
        for (int k = 0; k < lop.Length; k++)
            lop[k] = TheoNoiDung(anh, k * KHOI, Math.Min(KHOI, anh.Length - k * KHOI));
        Phu(lop, tiem, _ => LopKhoi.Possible);
        Phu(lop, maps?.Where(m => m.Gen == 1), _ => LopKhoi.Possible);
        Phu(lop, maps?.Where(m => m.Gen >= 2), _ => LopKhoi.Recognized);
        Phu(lop, maps?.Where(m => m.Gen <= 0), m => m.Elem >= 4 ? LopKhoi.Map32 : m.Elem == 2 ? LopKhoi.Map16 : LopKhoi.Map8);
        return lop;
    }

    private static void Phu(LopKhoi[] lop, IEnumerable<OlsMap>? maps, Func<OlsMap, LopKhoi> loai)
    {
        if (maps == null) return;
        foreach (var m in maps)
        {
            if (m.ByteLen <= 0) continue;
            long dau = m.Addr / KHOI, cuoi = Math.Min(lop.Length - 1, ((long)m.Addr + m.ByteLen - 1) / KHOI);
            for (long k = dau; k <= cuoi; k++) lop[k] = loai(m);
        }
    }

    /// <summary>A block of one repeated 00 or FF byte is empty; one that uses many different byte
    /// values (96 or more, as machine code does) is code; anything else is unknown.</summary>
    private static LopKhoi TheoNoiDung(byte[] anh, int dau, int n)
    {
        var co = new bool[256];
        int khac = 0;
        for (int i = dau; i < dau + n; i++)
            if (!co[anh[i]]) { co[anh[i]] = true; khac++; }
        if (khac == 1 && (anh[dau] == 0 || anh[dau] == 0xFF)) return LopKhoi.Empty;
        return khac >= 96 ? LopKhoi.ProgramCode : LopKhoi.Unknown;
    }
}
