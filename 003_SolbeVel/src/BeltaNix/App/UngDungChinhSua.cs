/*
 * Decides whether a write operation on the open file is locked, and returns the reason text shown
 * to the user. It also defines the exception message for a locked write and the records describing
 * a snapshot. A snapshot holds its session folder, its project file and its metadata.
 */
using System.Diagnostics.CodeAnalysis;
using BeltaNix;

namespace BeltaNix.App;

static class KhoaGhi
{
    internal const string NHAN = "READ-ONLY";
    internal const string NHAN_SUA = "EDIT .ols";
    internal const string NHAN_SUA_ANH = "EDIT image";
    internal const string LY_DO_MAP_ANH = "Editing through the map table is still locked for image files: their maps are loaded from outside (A2L / map pack / search) and there is no verified write path through maps as for .ols projects. Editing raw bytes in the hexdump and Copy on the Connect bar still work.";
    internal const string CAU_CHECKSUM = "checksum not recalculated";
    internal const string LY_DO_NGAN = "editing and saving are locked for this file type: only .ols projects have verified write tests";
    internal const string LY_DO = "This file is read-only. Editing values and saving are only open for OLS projects (.ols) — this format has no test yet against an independent source (an exported reference file, an OEM stock file with a correct checksum, or a tuner's stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched.";
    internal const string LY_DO_CHECKSUM = "Checksum correction is still locked: the checksum engines of MIROVIA Tune are not verified yet.";
    internal const string LY_DO_KHAC = "This write operation has no test against an independent source yet, so it is still locked. The original file on disk is not touched.";
    internal const string KHONG_GHI_DE_GOC = "The open file is not overwritten — it is the original, read-only. Choose another name.";

    /// <summary>
    /// A null result means the operation is allowed. For example, a raw edit on a file with vanBan
    /// true and ols false returns null, and so does Luu. Map editing on that same file returns the
    /// image-map reason. The ols branches return whatever khoaMap or khoaAnh the caller passes.
    /// Checksum edits follow the SuaTho rules only when csDaKiem is true. XuatAnh is never locked,
    /// and unlisted operations get LY_DO_KHAC.
    /// </summary>
    internal static string LyDo(ViecGhi viec, bool ols, bool vanBan, string khoaMap, string khoaAnh, bool csDaKiem = false) => viec switch
    {
        ViecGhi.SuaMap   => ols ? khoaMap : vanBan ? LY_DO_MAP_ANH : LY_DO,
        ViecGhi.SuaTho   => ols ? khoaAnh : vanBan ? null : LY_DO,
        ViecGhi.Luu      => ols || vanBan ? null : LY_DO,
        ViecGhi.SuaChecksum => csDaKiem ? LyDo(ViecGhi.SuaTho, ols, vanBan, khoaMap, khoaAnh) : LY_DO_CHECKSUM,
        ViecGhi.XuatAnh  => null,
        _                => LY_DO_KHAC,
    };
}

/// <summary>Thao tác ghi file bị khóa.</summary>
sealed class KhoaGhiException : InvalidOperationException
{
    /// <summary>
    /// The message joins the operation and the reason, as in "Save: reason".
    /// </summary>
    internal KhoaGhiException(string viec, string lyDo) : base(viec + ": " + lyDo) { }
}

/// <summary>Thông tin về một bản chụp.</summary>
sealed class ThongTinBanChup
{
    public string Ten { get; set; } = "";
    public string DuongDanGoc { get; set; } = "";
    public int Version { get; set; } = -1;
    public string LuotGhi { get; set; }
    public DateTime ChupLuc { get; set; }
}

/// <summary>Bản chụp: thư mục phiên, file project và thông tin kèm theo.</summary>
sealed class BanChup
{
    /// <summary>
    /// These properties are init-only, so a snapshot's paths and metadata object cannot be replaced
    /// after construction.
    /// </summary>
    internal string ThuMucPhien { get; init; } = "";
    internal string FileProject { get; init; } = "";
    internal ThongTinBanChup TT { get; init; } = new();
}
