using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>One row of the File format list: a kind, its name, its suffix and, where it cannot be
/// written yet, why not.</summary>
internal sealed class DongXuat
{
    internal LoaiFile Loai;
    internal string Ten = "";
    internal string Duoi = "*.bin";
    internal string? LyDoChua;

    internal bool GhiDuoc => LyDoChua == null;

    /// <summary>The Low/High pair: two binary files.</summary>
    internal bool HaiFile => Loai == LoaiFile.Binary && Ten == HaiNhiPhan.Ten;

    /// <summary>Intel-Hex and Motorola-Hex carry addresses.</summary>
    internal bool LaVanBan => Loai is LoaiFile.IntelHex or LoaiFile.MotorolaHex;

    /// <summary>The "Applies to..." column.</summary>
    internal string ApDung => Loai is LoaiFile.OlsAll or LoaiFile.OlsAllX or LoaiFile.EcuXAll ? "All versions" : "Current version";

    /// <summary>The suffix of a written file (".hex"); binary rows write ".bin".</summary>
    internal string DuoiFile => Duoi.StartsWith("*.", StringComparison.Ordinal) && Duoi != "*.*" ? Duoi.Substring(1) : ".bin";

    /// <summary>The save dialog's filter for this row.</summary>
    internal string BoLoc => Ten + " (" + Duoi + ")|" + Duoi + "|All files (*.*)|*.*";
}

/// <summary>What the File format window knows of the open project: the image, its elements, the
/// imported format and the extra files it can offer.</summary>
internal sealed class BoiCanhXuat
{
    internal long CoAnh;
    internal string? TenGoc;
    internal (long Tu, long Den)? VungChonHex;
    internal bool LaOls;
    internal string TrangThaiChecksum = "No CS";
    internal bool CoHoanDuong;
    internal string? LyDoKhongIni, LyDoKhongMaps;
    /// <summary>From the element plan (<see cref="XuatFileLoi.GanElement"/>).</summary>
    internal string? LyDoKhongDiaChi, LyDoKhongDiaChiElement, LyDoKhongElement, TenElementChon;
    internal bool CanhBaoNoiTiep, NhieuElement;
    internal long MinElement, MaxElement;
}

/// <summary>The settings accepted in the File format window.</summary>
internal sealed class ThietLapXuat
{
    internal DongXuat Dong = null!;
    internal bool GiuKhuonGoc, Zip, ChiElement, HoanDuong, Ini, CsvMaps, JsonMaps;
    internal uint Offset;
    /// <summary>Start / End, both inclusive: raw indexes, or element addresses with ChiElement.</summary>
    internal long? Tu, Den;
}

/// <summary>Helpers of the export: names and the element plan.</summary>
internal static class XuatFileLoi
{
    /// <summary>The format row of an imported text image (its Loai), or null.</summary>
    internal static string? TenVanBan(string? loai)
        => loai == null ? null : loai == ada.alq.CJ() ? "Intel-Hex" : loai == ada.alq.ev() ? "Motorola-Hex" : null;

    /// <summary>File name of an export: project name, the version in brackets, the row's suffix.</summary>
    internal static string TenFile(string goc, string? version, DongXuat dong)
    {
        string ten = string.IsNullOrWhiteSpace(version) ? goc : goc + " (" + version!.Trim() + ")";
        ten = new string(ten.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return ten + dong.DuoiFile;
    }

    /// <summary>Copies what the element plan allows into the window's context.</summary>
    internal static void GanElement(BoiCanhXuat boi, XuatTheoElement ke)
    {
        boi.LyDoKhongDiaChi = ke.LyDoKhongDiaChi;
        boi.LyDoKhongDiaChiElement = ke.LyDoKhongDiaChiElement;
        boi.LyDoKhongElement = ke.LyDoKhongElement;
        boi.CanhBaoNoiTiep = ke.CanhBaoNoiTiep;
        boi.NhieuElement = !ke.MotElement;
        boi.TenElementChon = ke.ElementChon?.Use;
        (boi.MinElement, boi.MaxElement) = ke.MinMax(true);
    }
}
