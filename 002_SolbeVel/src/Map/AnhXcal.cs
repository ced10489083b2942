using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>The .xcal factory in use.</summary>
internal static class AnhXcal
{
    /// <summary>
    /// Recognises .xcal files and reads header tags (plain text, <see cref="CumminsCal.ReadTag"/>);
    /// opening and fixing a file stay refused by <see cref="XcalChuaCo"/> until a reader exists.
    /// </summary>
    internal static readonly INhaMayXcal NhaMay = new NhaMayCummins();

    sealed class NhaMayCummins : INhaMayXcal
    {
        readonly XcalChuaCo chuaCo = new();
        public bool IsXcal(string file) => chuaCo.IsXcal(file);
        public IAnhXcal Mo(string file) => chuaCo.Mo(file);
        public string Tag(string headerLine, string name) => CumminsCal.ReadTag(headerLine, name);
        public bool Fix(string file) => chuaCo.Fix(file);
    }
}

/// <summary>Recognition of Cummins calibration files.</summary>
internal static class NhanDangXcal
{
    /// <summary>
    /// True for the .xcal extension, or for a file whose header line has FORMAT=XCAL (the HD…/HC…
    /// files carry no extension). A file that cannot be read is not one.
    /// </summary>
    internal static bool La(string file)
    {
        if (string.IsNullOrEmpty(file)) return false;
        if (file.EndsWith(".xcal", StringComparison.OrdinalIgnoreCase)) return true;
        try { return CumminsCal.ReadTag(CumminsCal.ReadHeader(file), "FORMAT") == "XCAL"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
