using SolbeVel.Checksum;
using SolbeVel.Map;

namespace SolbeVel.Cs;

/// <summary>
/// Nhận diện họ ECU của một ảnh và báo trạng thái checksum của nó. Chương trình chưa có thuật
/// toán checksum nào của các họ này: họ nhận ra được báo "chưa tính" (Status.Unknown), không
/// bao giờ "đúng"/"sai" đoán mò, và không sửa byte nào. Giấy phép sửa do nơi gọi kiểm.
/// </summary>
internal static class Router
{
    internal enum Status { Unknown, Ok, Bad }

    /// <summary>Trạng thái checksum của một ảnh.</summary>
    internal sealed class ImgCs
    {
        /// <summary>Recognised family; Unknown when none was recognised.</summary>
        internal Family Fam = Family.Unknown;
        internal Status St = Status.Unknown;
        internal bool Recognized;
        /// <summary>What was found and why the status is what it is ("" = nothing to add).</summary>
        internal string Info = "";
        /// <summary>Checksum records counted, and how many of them are wrong.</summary>
        internal int SoKhoi, SoSai;
        /// <summary>The checksum is written by the file's save step, not on the image in RAM.</summary>
        internal bool NeedsSave;
        internal bool CanFixInRam;
        internal string? LyDoKhongSua;
        /// <summary>Result of a checksum layout probe; there is no probe engine yet, so it stays null.</summary>
        internal ChecksumProbeResult? Probe;
    }

    /// <summary>
    /// Built-in recognisers, in the order they are tried. Markers are the names the program itself
    /// gives these families (EDC17/MED17, Siemens SID…, PACCAR, Detroit) found as text in the data;
    /// Cat is the .fls text with an H9 record (<see cref="CatFls.Looks(byte[])"/>).
    /// </summary>
    static readonly (Family Ho, Func<byte[], string?> Do)[] BoNhan =
    [
        (Family.Cat, d => CatFls.Looks(d) ? ".fls text with an H9 record" : null),
        (Family.Edc17, d => Dau(d, "EDC17", false) ?? Dau(d, "MED17", false)),
        (Family.Sid, d => Dau(d, "SID", true)),
        (Family.Paccar, d => Dau(d, "PACCAR", false)),
        (Family.Detroit, d => Dau(d, "DETROIT", false)),
    ];

    /// <summary>Families with a built-in recogniser.</summary>
    internal static readonly IReadOnlyList<Family> CaiSan = BoNhan.Select(x => x.Ho).ToArray();

    /// <summary>Recognisers switched off for this session after they threw: family → reason.</summary>
    static readonly Dictionary<Family, string> _tat = new();

    internal static string Label(Family ho) => ho switch
    {
        Family.Edc17 => "Bosch EDC17/MED17",
        Family.Sid => "Siemens/Continental SID",
        Family.Paccar => "PACCAR",
        Family.Detroit => "Detroit",
        Family.Cat => "Caterpillar",
        Family.None => "none",
        _ => "unknown",
    };

    /// <summary>Why the family's recogniser is switched off; null when it is on.</summary>
    internal static string? LyDoTat(Family ho)
    {
        lock (_tat) return _tat.TryGetValue(ho, out var ly) ? ly : null;
    }

    /// <summary>Switches every disabled recogniser on again; returns how many were off.</summary>
    internal static int KichHoatLai()
    {
        lock (_tat) { int n = _tat.Count; _tat.Clear(); return n; }
    }

    /// <summary>
    /// Family of an image, None when no recogniser knows it. With <paramref name="tatKhiLoi"/> a
    /// recogniser that throws is switched off until <see cref="KichHoatLai"/>; without it the error
    /// only skips that family (quiet callers such as the project store index).
    /// </summary>
    internal static Family NhanDien(byte[] anh, bool tatKhiLoi) => Nhan(anh, tatKhiLoi).Ho;

    static (Family Ho, string? DauHieu) Nhan(byte[]? anh, bool tatKhiLoi)
    {
        if (anh == null || anh.Length == 0) return (Family.None, null);
        foreach (var (ho, thu) in BoNhan)
        {
            if (LyDoTat(ho) != null) continue;
            try
            {
                if (thu(anh) is { } dau) return (ho, dau);
            }
            catch (Exception ex)
            {
                if (tatKhiLoi) lock (_tat) _tat[ho] = ex.GetType().Name + ": " + ex.Message;
            }
        }
        return (Family.None, null);
    }

    /// <summary>
    /// First occurrence of the marker as a word (no letter before it; after it a digit when
    /// <paramref name="soSau"/>, else no letter when the marker ends in one): "text" at 0x…; null = none.
    /// </summary>
    static string? Dau(byte[] d, string chu, bool soSau)
    {
        var mau = System.Text.Encoding.ASCII.GetBytes(chu);
        static bool Chu(byte b) => b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z';
        for (int p = 0; p + mau.Length <= d.Length;)
        {
            int k = d.AsSpan(p).IndexOf(mau);
            if (k < 0) return null;
            p += k;
            int sau = p + mau.Length;
            bool truoc = p == 0 || !Chu(d[p - 1]);
            bool tiep = soSau ? sau < d.Length && d[sau] is >= (byte)'0' and <= (byte)'9'
                : !Chu(mau[^1]) || sau >= d.Length || !Chu(d[sau]);
            if (truoc && tiep) return $"\"{chu}\" at 0x{p:X6}";
            p++;
        }
        return null;
    }

    static string KhongTinh(Family ho)
        => $"MIROVIA Tune has no checksum algorithm for {Label(ho)} yet — the checksum is neither checked nor corrected.";

    /// <summary>
    /// Checksum state of an image. The kind, XCAL buffer, path, original and source are what a
    /// checksum engine would need; no family has one yet, so only recognition runs.
    /// </summary>
    internal static ImgCs CheckImage(byte[] anh, string kind, byte[]? xcal, string? path, byte[]? goc, LoadedImage? source)
    {
        var (ho, dau) = Nhan(anh, true);
        if (ho == Family.None) return new ImgCs();
        return new ImgCs
        {
            Fam = ho, Recognized = true,
            Info = "recognised by " + dau + "; no checksum algorithm for this family yet",
            LyDoKhongSua = KhongTinh(ho),
        };
    }

    /// <summary>
    /// Checksum state of a Caterpillar .fls from the lines it would save. The H9 checksum lives in
    /// the text; whether the save step can write it is <see cref="CatFls"/>'s answer.
    /// </summary>
    internal static ImgCs CheckCat(IReadOnlyList<string> dong)
    {
        var k = new ImgCs { Fam = Family.Cat, Recognized = true,
            LyDoKhongSua = "The H9 checksum lives in the .fls text, not in the image — only the save step writes it." };
        if (dong == null || dong.Count == 0) { k.Info = "no .fls lines to check."; return k; }
        k.SoKhoi = dong.Count(x => x.TrimStart().StartsWith("H9", StringComparison.Ordinal));
        k.NeedsSave = CatFls.CoTheSuaH9(dong, out var lyDo);
        k.Info = k.NeedsSave ? $"{k.SoKhoi} H9 record(s); written again when the file is saved as .fls."
            : lyDo ?? "the H9 checksum of this file cannot be recalculated.";
        return k;
    }

    /// <summary>
    /// Corrects the family's checksum in anh in place; returns the bytes changed, or −1 with the
    /// reason in ghi when it refuses (the image is then untouched). No family has a correction yet.
    /// </summary>
    internal static int FixImage(byte[] anh, Family ho, out string ghi, byte[]? goc)
    {
        var k = CheckImage(anh, "bin", null, null, goc, null);
        ghi = k.Fam != ho ? $"the image is no longer recognised as {Label(ho)} — nothing changed."
            : (k.LyDoKhongSua ?? KhongTinh(ho)) + " The image is unchanged.";
        return -1;
    }

    /// <summary>The family's correction is verified for this image (layout matched, can fix in RAM).</summary>
    internal static bool SuaDaKiem(Family ho, byte[] anh, byte[]? goc)
        => anh != null && CheckImage(anh, "bin", null, null, goc, null) is { CanFixInRam: true } k && k.Fam == ho;

    /// <summary>What the program does for the family, in English or (vi) Vietnamese.</summary>
    internal static string NangLuc(Family ho, bool vi) => ho == Family.Cat
        ? vi ? "Nhận ra file .fls (văn bản có bản ghi H9). Checksum H9 nằm trong văn bản: chỉ bước lưu .fls ghi lại nó, khi bố cục file cho phép; ảnh trong RAM không được kiểm."
             : "Recognises .fls files (text with an H9 record). The H9 checksum lives in the text: only the .fls save step writes it, where the file layout allows; the image in RAM is not checked."
        : vi ? $"Nhận ra file {Label(ho)} theo tên họ trong dữ liệu. Chưa có thuật toán checksum cho họ này: checksum không được kiểm, không được sửa."
             : $"Recognises {Label(ho)} files by the family name in the data. There is no checksum algorithm for this family yet: the checksum is neither checked nor corrected.";
}
