namespace SolbeVel.Tune;

/// <summary>Header-line access for Cummins calibration files.</summary>
static class Xcal
{
    /// <summary>
    /// Reads the header line from a path. Tag then takes that header string, not a path.
    /// </summary>
    internal static string ReadHeaderLine(string path) => DinhDang.CumminsCal.ReadHeader(path);

    internal static string? Tag(string header, string name) => DinhDang.CumminsCal.ReadTag(header, name);
}
