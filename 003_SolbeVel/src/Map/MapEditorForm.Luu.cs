using System.Globalization;
using BeltaNix.App;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>Lưu dự án làm việc và các câu hỏi quanh việc lưu, đặt tên version.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Giây đếm ngược của hộp lưu khi Windows tắt; cũng là số đường địa chỉ EPROM và số lời nhắn script tối đa.</summary>
    internal const int DEM_TAT_GIAY = 20;

    /// <summary>Câu trả lời "còn thay đổi chưa lưu" đã tính, cùng dấu hiệu trạng thái lúc tính.</summary>
    private (object? Dau, bool KetQua) _nhanChuaLuu;

    /// <summary>Test hooks of the save path and the version dialogs; the *MacDinh ones apply to every editor.</summary>
    internal Func<HopLuuKhiThoat, DialogResult>? HopLuuKhiThoatThay;
    internal Func<HopTenVersionMoi, DialogResult>? HopTenVersionMoiThay;
    internal static Func<HopTenVersionMoi, DialogResult>? HopTenVersionMoiMacDinh;
    internal static Func<string, DialogResult>? HopTaoVersionMoiMacDinh;
    internal Func<HopChonVersion, DialogResult>? HopChonVersionThay;
    internal Action<HopThuocTinhVersion>? HopThuocTinhVersionThay;
    /// <summary>The clock of autosave (test hook).</summary>

    /// <summary>Tên dự án để hỏi và báo: xe (hoặc tệp) và phần mềm.</summary>
    private string TenDuAnChuan => _tt is { } t ? t.TenGocMoc : Path.GetFileName(_luuRa ?? _pr?.Path ?? _img?.Path ?? "");

    /// <summary>
    /// Lưu dự án làm việc: dự án riêng vào tệp .rignostune của nó, .ols thành một tệp .ols MỚI
    /// (ảnh đang sửa vào ô version đang mở, CRC của ô đó đúng lại), tệp ảnh thành tệp mới cùng
    /// định dạng. Tệp đang mở không bao giờ bị ghi đè. Trả true khi đã ghi.
    /// </summary>
    internal bool DoSave()
    {
        if (_pr == null || _img == null) { Bao("Save — no project is open."); return false; }
        if (BeltaNix.App.GiayPhepApp.Hoi("Save") is { Mo: false } q) { Bao(q.Cau); return false; }
        if (LyDoGhi(ViecGhi.Luu) is { } ly) { Bao("Save — " + ly); return false; }
        if (!(LaProjectRieng ? LuuProjectRieng(_luuRa ?? _img.Path) : LuuRaTepMoi())) return false;
        _daSuaTuLanLuu = false;
        _nhanChuaLuu = default;
        if (_duAn != null) QuenTuLuuSauKhiLuu(_duAn);
        if (_duAn != null && !CoDoiChuaLuu) BoChup(_duAn);
        GhiGanDay();
        CapNhatTieuDe();
        CapNhatKhoaGhi();
        UpdateStatus();
        return true;
    }

    /// <summary>Lưu trước khi bỏ dự án: chỉ tính là xong khi sau đó không còn thay đổi chưa lưu.</summary>
    private bool LuuDuTruocKhiBo() => DoSave() && !CoDoiChuaLuu;

    /// <summary>Hỏi có chịu mất các map nạp từ ngoài của dự án làm việc khi <paramref name="viec"/>.</summary>
    private bool HoiMatMapNgoai(string viec)
    {
        string cau = TenDuAnChuan + ": " + CauMapChuaLuu(MapChuaVaoFile.Count) + "\r\n\r\nDrop them and continue " + viec + "?";
        return (HoiMatMapNgoaiThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "MIROVIA Tune", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
            is DialogResult.OK or DialogResult.Yes;
    }

    /// <summary>.ols hoặc tệp ảnh: ghi ra <see cref="_luuRa"/>, lần đầu thì hỏi tên tệp mới.</summary>
    private bool LuuRaTepMoi()
    {
        string? path = _luuRa ?? ChonTepLuu();
        if (string.IsNullOrEmpty(path)) { Bao("Save — no new file chosen; nothing written."); return false; }
        if (LaNguonDangMo(path, false))
        {
            Bao("The open file is not overwritten — it is the original, read-only. Choose another name.");
            return false;
        }
        int ngoai = MapChuaVaoFile.Count;
        if (ngoai > 0)
        {
            string cau = CauMapChuaLuu(ngoai) + "\r\n\r\nSave the data anyway?";
            if ((HoiMatMapNgoaiThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "Save", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
                is not (DialogResult.OK or DialogResult.Yes)) return false;
        }
        byte[] noiDung;
        try
        {
            if (_hs != null)
            {
                noiDung = (byte[])_hs.Tho.Clone();
                OlsGhi.GhiAnh(_hs, noiDung, _hs.Du.Image, _hs.Du.VersionMo);
            }
            else if (_img!.VanBan != null)
            {
                var kq = DocVanBan.Ghi(_img.VanBan, _pr!.Image);
                if (kq.SoByteNgoaiVungPhu > 0)
                {
                    string cau = kq.SoByteNgoaiVungPhu + " changed byte(s), the first at " + Disp(kq.ByteNgoaiDauTien) + ", lie outside the areas that "
                        + Path.GetFileName(_img.Path) + " holds and cannot be saved in this format. Save the other changes?";
                    if (!(HoiLoVanBanThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "Save", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes))
                        return false;
                }
                noiDung = kq.NoiDung;
            }
            else noiDung = (byte[])_pr!.Image.Clone();
            GhiFileAnToan.Ghi(path, noiDung);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException
                                   or NotSupportedException or LoiDinhDang)
        {
            _wb.Log("Could not save " + Path.GetFileName(path) + ": " + ex.Message);
            Bao("Could not save: " + ex.Message);
            return false;
        }
        _luuRa = path;
        if (_hs != null) DaLuuOls(noiDung);
        _wb.Log("Saved " + path + " — the open file " + Path.GetFileName(_img!.Path) + " is unchanged; checksum not recalculated.");
        Bao("Saved " + Path.GetFileName(path) + " — the open file is unchanged; checksum not recalculated.");
        return true;
    }

    /// <summary>Tệp mới để lưu: cùng đuôi với tệp đang mở, cạnh nó.</summary>
    private string? ChonTepLuu()
    {
        if (ChonFileLuuThay != null) return ChonFileLuuThay() as string;
        string duoi = Path.GetExtension(_img!.Path);
        using var dlg = new SaveFileDialog
        {
            Title = "Save as a new file (the open file is kept)",
            FileName = Path.GetFileNameWithoutExtension(_img.Path) + " (modified)" + duoi,
            Filter = (duoi.Length > 0 ? "*" + duoi + "|*" + duoi + "|" : "") + "All files (*.*)|*.*",
            OverwritePrompt = true,
        };
        try { dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(_img.Path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>Vỏ .ols vừa ghi thành mốc đã lưu: ô version đang mở mang ảnh đã lưu, không còn thay đổi chờ.</summary>
    private void DaLuuOls(byte[] tho)
    {
        var hs = _hs!;
        var du = hs.Du;
        hs.Tho = tho;
        var mo = du.Versions[du.VersionMo];
        mo.Image = (byte[])du.Image.Clone();
        if (du.VersionMo == 0) { du.Original = mo.Image; _img!.Original = mo.Image; }
        hs.VersionMoTruocSua = mo.Image;
        hs.OriginalTruocSua = (byte[])du.Versions[0].Image.Clone();
        hs.SoVersionLucLuu = du.Versions.Count;
        hs.ThoCoSuaGhep = hs.ThoKhacLucLuu = false;
        hs.SoLanDoiVersion = 0;
        DongBoCuaSoKhac();
    }

    /// <summary>Tên version bỏ số ở cuối: "Stage 2" → ("Stage ", 2); không có số thì số 0.</summary>
    private static (string Goc, int So) BoSoCuoi(string ten)
    {
        ten ??= "";
        int i = ten.Length;
        while (i > 0 && char.IsDigit(ten[i - 1])) i--;
        return i < ten.Length && int.TryParse(ten.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out int so) ? (ten.Substring(0, i), so) : (ten, 0);
    }

    /// <summary>Tên version mới gợi ý: phần gốc với số kế tiếp mà dự án chưa dùng.</summary>
    private (string Ten, int So) TenVersionGoiY((string Goc, int So) t)
    {
        string goc = t.So == 0 && t.Goc.Length > 0 && char.IsLetterOrDigit(t.Goc[t.Goc.Length - 1]) ? t.Goc + " " : t.Goc;
        var daCo = new HashSet<string>(_pr?.Versions.Select(v => v.Name) ?? [], StringComparer.OrdinalIgnoreCase);
        for (int so = Math.Max(1, t.So + 1); ; so++)
        {
            string ten = goc + so.ToString(CultureInfo.InvariantCulture);
            if (!daCo.Contains(ten)) return (ten, so);
        }
    }

    /// <summary>
    /// Cửa sổ version mới của .ols: giữ các map nạp từ ngoài của cửa sổ cũ (cùng các thư mục phiên
    /// mà chúng nằm trong) rồi dựng lại danh sách map.
    /// </summary>
    private void GiuMapNgoaiSauVersion(IReadOnlyList<OlsMap> mapNgoai, List<OlsThuMuc>? thuMuc)
    {
        if (_pr == null) return;
        foreach (var t in thuMuc ?? [])
            if (!_pr.ThuMuc.Any(x => x.ChiSo == t.ChiSo)) _pr.ThuMuc.Add(t);
        foreach (var m in mapNgoai)
            if (!_pr.Maps.Contains(m)) _pr.Maps.Add(m);
        FillTree();
    }
}
