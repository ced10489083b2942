/*
 * Holds the fixed table of supported file formats and looks one up by its LoaiFile value. Each
 * entry pairs a format with a display name and, for some formats, a list of extensions and a Kind
 * string. The Kind strings of the IntelHex and MotorolaHex entries are the same values that
 * DocVanBan.Ghi and XuatGiongNhap compare against AnhVanBan.Loai to pick a writer.
 */
namespace SolbeVel.DinhDang;

/// Danh sách định dạng file hỗ trợ.
internal static class DanhSachDinhDang
{
    /// <summary>
    /// Entries keep the order written here, so anyone enumerating TatCa sees Auto first. Entries
    /// without Duoi or Kind leave those properties at the DinhDangFile defaults. FLS and Fl2 share
    /// one Kind value, so Kind alone does not pick out a single entry.
    /// </summary>
    public static readonly IReadOnlyList<DinhDangFile> TatCa = new DinhDangFile[]
    {
        new DinhDangFile { Loai = LoaiFile.Auto,      Ten = ada.alq.eK(), Kind = ada.alq.ek() },
        new DinhDangFile { Loai = LoaiFile.Binary,    Ten = ada.alq.eL(),  Duoi = new[] { ada.alq.el() },                                      Kind = ada.alq.Cj() },
        new DinhDangFile { Loai = LoaiFile.Ols,       Ten = ada.alq.eM(),   Duoi = new[] { ada.alq.em(), ada.alq.eN() },                        Kind = ada.alq.en() },
        new DinhDangFile { Loai = LoaiFile.OlsAll,    Ten = ada.alq.eO() },
        new DinhDangFile { Loai = LoaiFile.EcuX,      Ten = ada.alq.eo() },
        new DinhDangFile { Loai = LoaiFile.EcuXAll,   Ten = ada.alq.eP() },
        new DinhDangFile { Loai = LoaiFile.IntelHex,  Ten = ada.alq.ep(),      Duoi = new[] { ada.alq.eQ(), ada.alq.eq(), ada.alq.eR(), ada.alq.er(), ada.alq.eS() }, Kind = ada.alq.CJ() },
        new DinhDangFile { Loai = LoaiFile.MotorolaHex,Ten = ada.alq.es(), Duoi = new[] { ada.alq.eT(), ada.alq.et(), ada.alq.eU(), ada.alq.eu(), ada.alq.eV() },  Kind = ada.alq.ev() },
        new DinhDangFile { Loai = LoaiFile.EDX,       Ten = ada.alq.eW() },
        new DinhDangFile { Loai = LoaiFile.BdmToGo,   Ten = ada.alq.ew() },
        new DinhDangFile { Loai = LoaiFile.BslToGo,   Ten = ada.alq.eX() },
        new DinhDangFile { Loai = LoaiFile.VSpire,    Ten = ada.alq.ex() },
        new DinhDangFile { Loai = LoaiFile.OlsX,      Ten = ada.alq.eY() },
        new DinhDangFile { Loai = LoaiFile.OlsAllX,   Ten = ada.alq.ey() },
        new DinhDangFile { Loai = LoaiFile.VBF,       Ten = ada.alq.eZ(),    Duoi = new[] { ada.alq.ez() } },
        new DinhDangFile { Loai = LoaiFile.FLS,       Ten = ada.alq.FA(),     Duoi = new[] { ada.alq.Fa() }, Kind = ada.alq.FB() },
        new DinhDangFile { Loai = LoaiFile.CMDSlave,  Ten = ada.alq.Fb() },
        new DinhDangFile { Loai = LoaiFile.ODX,       Ten = ada.alq.FC(),     Duoi = new[] { ada.alq.Fc() } },
        new DinhDangFile { Loai = LoaiFile.CFF,       Ten = ada.alq.FD(),     Duoi = new[] { ada.alq.Fd() } },
        new DinhDangFile { Loai = LoaiFile.CRE,       Ten = ada.alq.FE() },
        new DinhDangFile { Loai = LoaiFile.BFlashSlave, Ten = ada.alq.Fe() },
        new DinhDangFile { Loai = LoaiFile.SMRF,      Ten = ada.alq.FF() },
        new DinhDangFile { Loai = LoaiFile.AutotunerSlave, Ten = ada.alq.Ff() },
        new DinhDangFile { Loai = LoaiFile.AutoflasherSlave, Ten = ada.alq.FG() },
        new DinhDangFile { Loai = LoaiFile.MagicmotorsportSlave, Ten = ada.alq.Fg() },
        new DinhDangFile { Loai = LoaiFile.JCBS,      Ten = ada.alq.FH() },
        new DinhDangFile { Loai = LoaiFile.Xcal,      Ten = ada.alq.Fh(),     Duoi = new[] { ada.alq.FI(), ada.alq.Fi() }, Kind = ada.alq.BE() },
        new DinhDangFile { Loai = LoaiFile.Fl2,       Ten = ada.alq.FJ(),     Duoi = new[] { ada.alq.Fj() },       Kind = ada.alq.FB() },
        new DinhDangFile { Loai = LoaiFile.MiroviaTune, Ten = "MIROVIA Tune project", Duoi = new[] { ".rignostune" }, Kind = "rignostune" },
    };

    /// Tìm định dạng theo loại; không có thì ném ArgumentOutOfRangeException.
    public static DinhDangFile Cua(LoaiFile loai)
    {
        // Linear scan over all 29 entries, and the first entry whose Loai matches wins, so a
        // repeated Loai further down would never be returned.
        foreach (DinhDangFile d in TatCa)
        {
            if (d.Loai == loai) return d;
        }
        // Reached only when no entry lists the requested value, such as an integer cast to
        // LoaiFile that the table does not contain.
        throw new ArgumentOutOfRangeException(ada.alq.ej());
    }
}
