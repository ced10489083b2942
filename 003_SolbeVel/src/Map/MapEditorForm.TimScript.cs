namespace SolbeVel.Map;

/// <summary>Tìm, script, trợ lý và các công cụ một cửa sổ: trạng thái và móc kiểm tra của chúng.</summary>
internal sealed partial class MapEditorForm
{
    private MapSearchForm? _search;
    private CuaSoTongQuan? _tongQuan;
    private HopTinhCongSuat? _hopCongSuat;
    private KhungTaoVungChon? _khungTaoVung;
    /// <summary>Kiểu vùng chọn của lần Create selection trước.</summary>
    private KieuChon _taoVungKieu;

    /// <summary>Đang ghi lại byte đồng bộ: AfterImageEdit không lan chúng qua khối lần nữa.</summary>
    private bool _khongLanTruyen;

    /// <summary>Optimize value range: map và lúc bấm lần trước (bấm hai lần liền = cả miền), lần trước ở hexdump, và chặn tự tối ưu khi vừa đặt.</summary>
    private OlsMap? _toiUuVungMap;
    private DateTime _toiUuVungLuc;
    private bool _toiUuVungHexTruoc;
    private bool _giuVungKhiMo;

    /// <summary>Test hooks: script messages and dialog, duplicate search answers and the power calculator window.</summary>
    internal Action<string>? BaoScriptThay;
    internal Action<string>? LoiNhanScriptThay;
    internal Func<HopScript, DialogResult>? HopScriptThay;
    internal Action<string>? BaoTimTrungThay;
    internal Func<string, TraLoiTrung>? HoiMapTrungThay;
    internal Action<HopTinhCongSuat>? HienHopCongSuatThay;
    internal Func<HopTimTrung, DialogResult>? HopTimTrungThay;
    internal Func<HopThamSoTim, DialogResult>? HopThamSoTimThay;

    /// <summary>Map của dự án làm việc (trợ lý chỉ ghi vào map còn trong danh sách này).</summary>
    private IReadOnlyList<OlsMap>? DanhSachMap => _pr?.Maps;

    private static bool IndexInRange(long i, int n) => i >= 0 && i < n;

    /// <summary>Hai map script cùng chỗ và cùng hình dạng: địa chỉ, tên, cỡ, kiểu ô.</summary>
    private static bool MapScriptGiong(OlsMap a, OlsMap b)
        => a.Addr == b.Addr && a.Name == b.Name && a.Rows == b.Rows && a.Cols == b.Cols
           && a.Elem == b.Elem && a.Float == b.Float && a.Bit == b.Bit && a.Be == b.Be;

    /// <summary>Dự án và map mà lượt trợ lý này làm việc: dự án làm việc và map đang mở của nó.</summary>
    private (DuAnMo DuAn, OlsMap? Map) MapCuaLuot() => (_duAn!, _cur);

    /// <summary>
    /// Dữ liệu cho công cụ trợ lý: map và ảnh của dự án làm việc. Đang mở một map thì chỉ chia sẻ
    /// map đó; không thì chia sẻ cả tệp (được liệt kê map). Null khi chưa có dữ liệu.
    /// </summary>
    private NguCanhTroLy? NguCanhTroLyHienTai()
    {
        if (_pr == null || _pr.Image.Length == 0) return null;
        var (_, map) = MapCuaLuot();
        var phamVi = map != null && _pr.Maps.Contains(map) ? new PhamViDoc([map], false) : new PhamViDoc(_pr.Maps, true);
        return new NguCanhTroLy(_pr.Maps, _pr.Image, _pr.Original, _img?.BaseAddr ?? 0, phamVi);
    }
}

/// <summary>Khoá nhận map của script: địa chỉ, tên và Id.</summary>
internal static class MapScriptCohort
{
    internal static (uint Addr, string Ten, string ThuMuc) KhoaMap(OlsMap m) => MapEditorForm.KhoaCuaMap(m);
}
