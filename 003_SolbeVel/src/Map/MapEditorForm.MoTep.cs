using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>Mở tệp vào dự án làm việc: trạng thái của tệp đang mở, câu hỏi khi mở và đọc nền.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Tệp đang mở và dự án đọc từ nó.</summary>
    private LoadedImage? _img;
    private ThongTinDuAn? _tt;

    /// <summary>Tệp mà Save ghi vào (lần Save trước); null khi chưa lưu lần nào.</summary>
    private string? _luuRa;

    /// <summary>Ảnh (Original nếu có) lúc mở, để biết đã đổi gì từ lúc mở.</summary>
    private byte[]? _anhLucMo;

    /// <summary>Dấu vân tay của dự án riêng như lần lưu cuối; rỗng = coi như đã đổi.</summary>
    private byte[]? _mocProjectRieng;

    /// <summary>Mốc so sánh đang dùng (Original, version khác hoặc dự án khác).</summary>
    private MocDoiChieu? _moc;

    /// <summary>Dự án vừa được tạo bằng nhập vào kho, chưa đổi gì.</summary>
    private bool _vuaTao;

    private bool _catModFilling;

    /// <summary>Dòng tóm tắt dự án (tệp, ảnh, số map): hiện trên thanh trạng thái.</summary>
    private ToolStripStatusLabel _info => _stMsg;

    internal const string FILE_KHONG_CON = "The selected file and / or version doesn't exist any more.";
    internal const string TAG_GAN_DAY = "recent project";
    internal const string CAU_GIU_DU_AN = "This project was just created and nothing was changed. Keep it in the project store?";
    internal const string NUT_GIU = "Keep it";
    internal const string NUT_XOA = "Delete it permanently";

    /// <summary>Test hooks: replace the message of an open error, the merge question and the file identification dialog.</summary>
    internal Action<string>? BaoLoiMoThay;
    internal Func<ChonGhepVung>? HoiCachGhepThay;
    internal Action<HopNhanDangFile>? HopNhanDangFileThay;
    internal Func<string, TraLoiGiuDuAn>? HoiGiuDuAnThay;
    internal Func<TaskDialogPage, TaskDialogButton>? HopGiuDuAnThay;

    /// <summary>Cách ghép các vùng tách rời của ảnh văn bản, như người dùng trả lời.</summary>
    internal enum ChonGhepVung { Huy, AsElements, MotKhoi }

    /// <summary>Đọc một tệp để nhập vào kho: loại ép <paramref name="loai"/>, vùng tách rời ghép theo <paramref name="cach"/>.</summary>
    internal static LoadedImage DocAnhNhapDuAn(string path, LoaiFile loai, CachGhepVung cach)
        => MoAnh(path, -1, cach, out _, loai);

    /// <summary>Tệp mà cứu dự án đọc được: .ols hoặc dự án riêng.</summary>
    private static bool CoTheCuu(string path)
        => File.Exists(path) && (LaDuoiProjectRieng(path) || string.Equals(Path.GetExtension(path), ".ols", StringComparison.OrdinalIgnoreCase));

    /// <summary>Sau khi mở: mẹo checksum cho ảnh không có bản Original.</summary>
    private void BongSauKhiMo()
    {
        if (_pr is { Original: null, Image.Length: > 0 }) MeoKhiVao(2);
    }

    /// <summary>
    /// Dữ liệu của dự án làm việc vừa bị thay: các dự án khác có mốc sống theo nó thì bỏ việc theo
    /// (giữ ảnh mốc đã chụp), và mốc sống của chính nó cũng bỏ.
    /// </summary>
    private void NgatMocSongCuaNguon()
    {
        _mocSong = null;
        var nguon = _duAn;
        foreach (var d in _cacDuAn.Where(d => !ReferenceEquals(d, nguon) && (d.Doc("_mocSong") as MocSong)?.Nguon == nguon).ToList())
            TrongDuAn(d, () => _mocSong = null);
    }

    /// <summary>
    /// Trước khi bỏ dữ liệu của dự án làm việc (<paramref name="viec"/>): có thay đổi chưa lưu thì hỏi
    /// lưu. Yes lưu (lưu không được thì dừng), No bỏ, Cancel dừng.
    /// </summary>
    private bool HoiLuuTruocKhiBo(string viec)
    {
        if (_pr == null || !CoDoiChuaLuu) return true;
        string cau = "Save the changes of " + TenDuAnChuan + " before " + viec + "?";
        var tra = HoiLuuThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "MIROVIA Tune", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (tra == DialogResult.No) { _wb.Log("Unsaved changes discarded (" + viec + "): " + TenDuAnChuan + "."); return true; }
        return tra == DialogResult.Yes && DoSave();
    }

    /// <summary>
    /// <paramref name="path"/> là tệp đang mở trong chương trình. Với <paramref name="choRieng"/>,
    /// tệp dự án riêng (Save ghi chính nó) không tính.
    /// </summary>
    private bool LaNguonDangMo(string? path, bool choRieng)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string day;
        try { day = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        return _cacDuAn.Where(d => !ReferenceEquals(d, _duAn)).Select(d => d.Doc("_img") as LoadedImage).Prepend(_img)
            .Any(img => img != null && !string.IsNullOrEmpty(img.Path) && !(choRieng && img.DuAnRieng != null)
                && string.Equals(Path.GetFullPath(img.Path), day, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Giữ chỗ đọc nền cho <paramref name="path"/>; tệp đang được đọc thì báo và trả false.</summary>
    private bool BatDauDocNen(string path)
    {
        if (_dangDocNen.Add(Path.GetFullPath(path))) return true;
        Bao(Path.GetFileName(path) + " is already being read — wait until it is open.");
        return false;
    }

    private void XongDocNen(string path) => _dangDocNen.Remove(Path.GetFullPath(path));

    /// <summary>
    /// Opens <paramref name="path"/> as <paramref name="loai"/>: read in the background, then (for an
    /// .ols with several versions) version <paramref name="version"/> or the one the user picks when
    /// <paramref name="hoiVersion"/>, shown as a new project when <paramref name="duAnMoi"/>.
    /// <paramref name="truocKhiThay"/> runs once every question is answered; <paramref name="xong"/>
    /// runs at the end whatever happened.
    /// </summary>
    internal void OpenPath(string path, int catModule, LoaiFile loai, bool duAnMoi, Action? truocKhiThay,
        int version = -1, bool hoiVersion = false, Action? xong = null)
    {
        if ((duAnMoi && ChuyenToiNeuDaMo(path)) || !BatDauDocNen(path)) { xong?.Invoke(); return; }
        LoadedImage? img = null; HoSoOls? hs = null; Exception? err = null;
        _wb.RunLong("Open " + Path.GetFileName(path), () =>
        {
            try { img = MoAnh(path, catModule, CachGhepVung.TheoElement, out hs, loai); }
            catch (Exception e) { err = e; }
        }, () => SauKhiHetMuon(() =>
        {
            XongDocNen(path);
            try
            {
                if (IsDisposed) return;
                if (err == null && (version >= 0 || hoiVersion) && !ChonVersionKhiMo(path, hs!, ref img!, version)) return;
                FinishLoad(path, img!, hs!, err!, true, truocKhiThay, duAnMoi);
            }
            finally { xong?.Invoke(); }
        }));
    }
}

/// <summary>Trả lời câu hỏi giữ hay xoá dự án vừa tạo.</summary>
internal enum TraLoiGiuDuAn { Huy, Giu, Xoa }
