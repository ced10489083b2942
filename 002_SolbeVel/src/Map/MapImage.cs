using System.IO.Compression;
using SolbeVel.DinhDang;
using SolbeVel.Services;

namespace SolbeVel.Map;

/// <summary>
/// Mở một tệp bất kỳ thành <see cref="LoadedImage"/>: dự án .ols, Intel HEX, S-record, lưu trữ
/// (RAR, 7-Zip, ZIP: mục tệp đầu tiên) hoặc nhị phân thô.
/// </summary>
internal static class MapImage
{
    /// <summary>
    /// Mở <paramref name="path"/>. <paramref name="ep"/> ép một loại; <see cref="LoaiFile.Auto"/>
    /// tự nhận dạng. Loại không có bộ đọc ném <see cref="NotSupportedException"/>; tệp sai định
    /// dạng ném <see cref="LoiDinhDang"/> hoặc <see cref="InvalidDataException"/>.
    /// </summary>
    public static LoadedImage Open(string path, int catModule = -1, CachGhepVung cach = CachGhepVung.TheoNen, LoaiFile ep = LoaiFile.Auto)
    {
        switch (ep)
        {
            case LoaiFile.Auto when string.Equals(Path.GetExtension(path), ".rignostune", StringComparison.OrdinalIgnoreCase):
            case LoaiFile.MiroviaTune:
                var da = TepDuAn.Mo(path);
                return new LoadedImage { Path = path, Kind = "rignostune", Image = da.Du.Image, Original = da.Du.Original, Project = da.Du, DuAnRieng = da };
            case LoaiFile.Auto:
                if (Ols.Looks(path)) return MoOls(path, File.ReadAllBytes(path));
                var vb = DocVanBan.Thu(path, cach);
                if (vb != null) return TuVanBan(path, vb, cach);
                return TuNoiDung(path, File.ReadAllBytes(path), cach);
            case LoaiFile.Binary:
                return new LoadedImage { Path = path, Kind = "bin", Image = File.ReadAllBytes(path) };
            case LoaiFile.Ols:
                return MoOls(path, File.ReadAllBytes(path));
            case LoaiFile.IntelHex:
            case LoaiFile.MotorolaHex:
                return TuVanBan(path, DocVanBan.Ep(path, cach, ep), cach);
            default:
                var dd = DanhSachDinhDang.Cua(ep);
                throw new NotSupportedException(dd.Ten + ": " + dd.CanGi);
        }
    }

    /// <summary>
    /// The lines a save would write for <paramref name="img"/>: its .fls lines. The edited image is
    /// not put into them, because no .fls writer exists yet (saving is locked while H9 cannot be
    /// recalculated).
    /// </summary>
    internal static IReadOnlyList<string> CatDongSeLuu(LoadedImage img, byte[] image) => img.Cat?.Lines ?? new List<string>();

    /// <summary>Image size of each module of a Caterpillar .fls file; .fls files cannot be read yet.</summary>
    internal static IReadOnlyList<long> CatModuleSizes(string path)
    {
        var dd = DanhSachDinhDang.Cua(LoaiFile.FLS);
        throw new NotSupportedException(dd.Ten + ": " + dd.CanGi);
    }

    private static LoadedImage MoOls(string path, byte[] d)
    {
        var pr = Ols.Load(d, path, -1);
        Ols.DecideEndian(pr);
        var img = new LoadedImage { Path = path, Kind = "ols", Image = pr.Image, Original = pr.Original, Project = pr };
        img.Notes.AddRange(pr.Notes);
        return img;
    }

    private static LoadedImage TuVanBan(string path, AnhVanBan vb, CachGhepVung cach)
    {
        var img = new LoadedImage
        {
            Path = path, Kind = vb.Loai == ada.alq.ev() ? SRec.Loai : IntelHex.Loai, Image = vb.Anh, VanBan = vb,
            BaseAddr = vb.DiaChiNen, Title = vb.TieuDe.Length > 0 ? vb.TieuDe : null,
            CanHoiCachGhep = vb.Vung.Length > 1 && cach == CachGhepVung.TungElement,
        };
        img.Notes.AddRange(vb.GhiChu);
        return img;
    }

    /// <summary>Nội dung không phải .ols hay văn bản HEX: lưu trữ thì mở mục tệp đầu tiên, còn lại là nhị phân.</summary>
    private static LoadedImage TuNoiDung(string path, byte[] d, CachGhepVung cach)
    {
        var muc = MucDauLuuTru(path, d);
        if (muc == null) return new LoadedImage { Path = path, Kind = "bin", Image = d };
        var (ten, noiDung) = muc.Value;
        LoadedImage img;
        if (noiDung.Length >= 16 && KpPack.DauHopLe(noiDung) && OlsBanGhiVersion.BietPhienBan(BitConverter.ToUInt32(noiDung, 16)))
            img = MoOls(path, noiDung);
        else if (IntelHex.Nhan(noiDung) && IntelHex.DungKhuonChuan(noiDung) && IntelHex.LoiLoaiBanGhi(noiDung) == null)
            img = TuVanBan(path, IntelHex.Doc(noiDung, cach), cach);
        else if (SRec.Nhan(noiDung) && SRec.DemDongBanGhi(noiDung) >= SRec.SoDongToiThieuChuan)
            img = TuVanBan(path, SRec.Doc(noiDung, cach), cach);
        else
            img = new LoadedImage { Path = path, Kind = "bin", Image = noiDung };
        img.Notes.Insert(0, "Opened " + ten + " from the archive.");
        return img;
    }

    /// <summary>Tên và nội dung mục tệp đầu tiên khi <paramref name="d"/> là RAR, 7-Zip hoặc ZIP (gói .fl2: mục kịch bản mà <see cref="Fl2Package"/> chọn); null nếu không phải lưu trữ.</summary>
    private static (string Ten, byte[] NoiDung)? MucDauLuuTru(string path, byte[] d)
    {
        if (d.Length >= 7 && d[0] == (byte)'R' && d[1] == (byte)'a' && d[2] == (byte)'r' && d[3] == (byte)'!')
        {
            var m = DocRar.LietKe(d).FirstOrDefault(x => !x.LaThuMuc) ?? throw new LoiDinhDang("The RAR archive holds no file.");
            return (m.Ten, DocRar.Giai(d, m));
        }
        if (SevenZip.Looks(path))
        {
            if (string.Equals(Path.GetExtension(path), ".fl2", StringComparison.OrdinalIgnoreCase))
            {
                var goi = Fl2Package.Open(path);
                if (!goi.Usable) throw new LoiDinhDang("The scenario package cannot be opened: " + goi.Why + ".");
                return (goi.InnerName!, File.ReadAllBytes(goi.Inner!));
            }
            var e = SevenZip.List(path).FirstOrDefault(x => !x.IsDir) ?? throw new LoiDinhDang("The 7-Zip archive holds no file.");
            return (e.Name, SevenZip.Extract(path, e.Name));
        }
        if (d.Length >= 4 && d[0] == 0x50 && d[1] == 0x4B && d[2] == 3 && d[3] == 4)
        {
            using var zip = new ZipArchive(new MemoryStream(d), ZipArchiveMode.Read);
            var e = zip.Entries.FirstOrDefault(x => x.Name.Length > 0) ?? throw new LoiDinhDang("The ZIP archive holds no file.");
            using var s = e.Open();
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return (e.FullName, ms.ToArray());
        }
        return null;
    }
}
