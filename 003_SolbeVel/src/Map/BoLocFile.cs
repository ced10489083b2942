using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>File dialog filters built from the formats that have a reader.</summary>
internal static class BoLocFile
{
    /// <summary>
    /// Open-file filter for ECU images: first every readable extension together, then one entry
    /// per readable format, then all files.
    /// </summary>
    internal static string AnhRom()
    {
        var ds = DanhSachDinhDang.TatCa.Where(d => d.CoBoDoc && d.Duoi.Length > 0).ToList();
        static string Mau(IEnumerable<string> duoi) => string.Join(";", duoi.Select(x => "*" + x).Distinct(StringComparer.OrdinalIgnoreCase));
        var tatCa = Mau(ds.SelectMany(d => d.Duoi));
        return "ECU images and projects (" + tatCa + ")|" + tatCa
            + string.Concat(ds.Select(d => "|" + d.Ten + " (" + Mau(d.Duoi) + ")|" + Mau(d.Duoi)))
            + "|All files (*.*)|*.*";
    }
}
