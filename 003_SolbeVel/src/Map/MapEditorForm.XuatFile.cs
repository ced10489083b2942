using System.IO.Compression;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>Writing an export (Export file, Send project as mail).</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>
    /// Writes the export <paramref name="tl"/> of project <paramref name="nguon"/>: the file
    /// <paramref name="tenA"/> (the Low half with <paramref name="tenB"/> the High half), then the
    /// chosen .ini / .csv / .json beside it, or everything in one ZIP. <paramref name="hoi"/>
    /// confirms a warning (elements joined without gaps, modified bytes the original layout cannot
    /// hold); <paramref name="hoiGhiDe"/> asks before an extra file replaces an existing one (null:
    /// replace). With <paramref name="bao"/> the result is reported. Returns the error, or null when
    /// written or declined. The open files are never overwritten.
    /// </summary>
    private string? GhiXuat(ThietLapXuat tl, string tenA, string? tenB, Func<string, bool> hoi, Func<string, bool>? hoiGhiDe, bool bao, DuAnMo? nguon)
    {
        const string TEN = "Export file";
        var (anh, ke, vb, pr) = TrongDuAn(nguon, () =>
        {
            byte[]? a = _img?.Image ?? _pr?.Image;
            return (a, KeHoachXuat(a), _img?.VanBan, _pr);
        });
        if (anh == null || anh.Length == 0) return TEN + " — no project is open.";
        foreach (var ten in new[] { tenA, tenB })
            if (ten != null && LaFileDangMo(ten)) return TEN + " — " + CAU_FILE_DANG_MO;
        var tep = new List<(string Ten, byte[] NoiDung)>();
        try
        {
            if (tl.HoanDuong && HoanDuong.CoBienDoi)
            {
                if (!HoanDuong.DiaChiNguyen) return TEN + " — " + OlsEprom.CauDiaChi;
                anh = HoanDuongEprom.Xuat(anh, HoanDuong.Duong, HoanDuong.Dao);
            }
            var (dau, dai) = ke.Khoang(tl.ChiElement, tl.Tu, tl.Den);
            if (tl.Dong.HaiFile)
            {
                var (thap, cao) = HaiNhiPhan.Tach(anh, dau, dau + dai - 1);
                tep.Add((tenA, thap));
                tep.Add((tenB ?? throw new LoiDinhDang(HaiNhiPhan.CauTrungTen), cao));
            }
            else if (tl.Dong.LaVanBan)
            {
                byte[] noi;
                if (tl.GiuKhuonGoc && vb != null)
                {
                    var kq = DocVanBan.XuatGiongNhap(vb, anh, tl.Offset, tl.Tu, tl.Den);
                    if (kq.SoByteNgoaiVungPhu > 0 && !hoi(kq.SoByteNgoaiVungPhu + " modified byte(s), the first at " + kq.ByteNgoaiDauTien.ToString("X")
                        + ", lie outside the records of the original file; the original layout cannot hold them. Export anyway without them?"))
                        return null;
                    noi = kq.NoiDung;
                }
                else
                {
                    ulong diaChi = ke.DiaChiDau(tl.ChiElement, dau, tl.Offset);
                    noi = tl.Dong.Loai == LoaiFile.IntelHex ? IntelHex.XuatDiaChi(anh, dau, dai, diaChi) : SRec.XuatDiaChi(anh, dau, dai, diaChi);
                }
                tep.Add((tenA, noi));
            }
            else
            {
                if (!tl.ChiElement && ke.CanhBaoNoiTiep && !hoi(XuatTheoElement.CAU_CANH_BAO)) return null;
                tep.Add((tenA, anh.AsSpan((int)dau, (int)dai).ToArray()));
            }
            // The extra files take the name of the exported file.
            string chuThich = pr != null && pr.VersionMo >= 0 && pr.VersionMo < pr.Versions.Count ? pr.Versions[pr.VersionMo].ChuThich : "";
            if (tl.Ini && pr?.ThuocTinh != null) tep.Add((Path.ChangeExtension(tenA, ".ini"), IniThuocTinh.Xuat(pr.ThuocTinh, chuThich)));
            if (tl.CsvMaps && pr != null && CsvMaps.Xuat(pr, out _) is { } csv) tep.Add((Path.ChangeExtension(tenA, ".csv"), csv));
            if (tl.JsonMaps && pr != null && CsvMaps.XuatJson(pr, out _) is { } json) tep.Add((Path.ChangeExtension(tenA, ".json"), json));
            if (tl.Zip)
            {
                // Inside the ZIP the main file keeps the name without ".zip"; the extra files take
                // its name with their own suffix.
                string chinh = Path.GetFileNameWithoutExtension(tenA);
                if (!chinh.EndsWith(tl.Dong.DuoiFile, StringComparison.OrdinalIgnoreCase)) chinh += tl.Dong.DuoiFile;
                using var ra = new MemoryStream();
                using (var zip = new ZipArchive(ra, ZipArchiveMode.Create, true))
                    foreach (var (ten, noi) in tep)
                    {
                        using var s = zip.CreateEntry(ReferenceEquals(ten, tenA) ? chinh : Path.ChangeExtension(chinh, Path.GetExtension(ten))).Open();
                        s.Write(noi, 0, noi.Length);
                    }
                tep = [(tenA, ra.ToArray())];
            }
            var daGhi = new List<string>();
            foreach (var (ten, noi) in tep)
            {
                // The main file was confirmed in the save dialog; an extra file that exists is asked about.
                bool phu = !ReferenceEquals(ten, tenA) && !ReferenceEquals(ten, tenB);
                if (phu && File.Exists(ten) && hoiGhiDe != null && !hoiGhiDe(Path.GetFileName(ten) + " already exists. Replace it?")) continue;
                GhiFileAnToan.Ghi(ten, noi);
                daGhi.Add(Path.GetFileName(ten));
            }
            if (bao)
            {
                _wb.Log(TEN + ": " + string.Join(" · ", daGhi) + " (" + tl.Dong.Ten + (tl.HoanDuong && HoanDuong.CoBienDoi ? ", lines swapped" : "") + ").");
                Bao(TEN + ": " + string.Join(", ", daGhi) + " written.");
            }
            return null;
        }
        catch (LoiDinhDang e) { return TEN + " — " + e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        { return TEN + " — nothing more was written: " + e.Message; }
    }
}
