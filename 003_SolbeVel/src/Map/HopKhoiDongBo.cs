using System.Globalization;

namespace SolbeVel.Map;

/// <summary>Chỉnh thuộc tính một khối đồng bộ: địa chỉ hai đoạn bằng nhau, hay chỉ xem (khối làm từ bản Song song là vậy — sửa tay sẽ làm hỏng cặp). Địa chỉ đổi tuyệt đối đổi gốc theo trong ô.
/// <para>Chế độ chuyển: khi thêm bằng tay thì chọn được, đến lần đồng bộ đầu thì khoá (sửa sẽ phải chép mọi vết đồng bộ đã có). Khối làm từ bản Song song thì không đụng tới — nó tự theo bảng gắn nguồn, ý nghĩa khác.</para></summary>
internal sealed class HopKhoiDongBo : MiroviaForm
{
    /// <summary>Lời giải thích khi hai ô chế độ chuyển bị khoá.</summary>
    internal const string LY_DO_CHENH = "The transfer mode is chosen when a manual sync block is added, and can be changed until its first synchronisation. Changing it afterwards, or on a block made from Parallel maps, is not supported.";

    internal readonly TextBox Dau1, Cuoi1, Dau2, Cuoi2;
    internal readonly CheckBox ChenhLech, PhanTram;
    internal readonly Button NutOK, NutHuy;
    internal Action<string>? BaoThay; // gắn bởi nơi tạo; null thì hiện hộp thoại
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000 };
    private readonly long _goc;    // cộng vào để ra địa chỉ tuyệt đối
    private readonly long _coAnh;  // Image.Count — địa chỉ tính theo gốc phải còn trong ảnh
    private readonly bool _chiXem, _suaCheDo;

    /// <summary>Kết quả: (khởi ảnh 1, khởi ảnh 2, cỡ, cách chuyển) — địa chỉ tương đối theo gốc.</summary>
    internal (uint Dich, uint Nguon, uint SoByte, OlsSyncBlock.CheDoKhoi CheDo)? KetQua { get; private set; }

    internal HopKhoiDongBo(SyncBlockOls? khoi, bool chiXem, long goc, long coAnh, bool suaCheDo = false)
    {
        // A read-only dialog never allows the mode to be edited, even if the caller asks for it.
        _goc = goc; _coAnh = coAnh; _chiXem = chiXem; _suaCheDo = suaCheDo && !chiXem;
        Text = "Sync block properties";
        Font = Ui.Small;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = C(318, 214);
        // The tooltip is not a child control, so it is not disposed with the form and has to be
        // released here.
        Disposed += (_, _) => _tip.Dispose();

        var box = new GroupBox { Text = "Basic information:", Location = D(16, 17), Size = C(286, 72) };
        // The end box shows the last byte of the range, Dich + SoByte - 1, not one past it.
        Dau1 = Hop(112, 11, khoi?.Dich); Cuoi1 = Hop(204, 11, khoi is null ? null : khoi.Dich + khoi.SoByte - 1);
        Dau2 = Hop(112, 39, khoi?.Nguon); Cuoi2 = Hop(204, 39, khoi is null ? null : khoi.Nguon + khoi.SoByte - 1);
        box.Controls.AddRange([Nhan("&Address range 1:", 12, 15), Dau1, Nhan("-", 192, 15), Cuoi1, Nhan("A&ddress range 2:", 12, 43), Dau2, Nhan("-", 192, 43), Cuoi2]);
        if (chiXem) foreach (var o in new[] { Dau1, Cuoi1, Dau2, Cuoi2 }) o.Enabled = false;

        var ghi = new Label { Text = "All checksum, sync block and patch addresses are absolute addresses, as in the Hexdump.", Location = D(16, 97), Size = C(286, 28) };

        OlsSyncBlock.DocCo(khoi, out var cheDoHienTai, out _, out _);
        ChenhLech = new CheckBox { Text = "Transfer changes as difference", Location = D(16, 135), AutoSize = true, Enabled = _suaCheDo, Checked = khoi is not null && cheDoHienTai == OlsSyncBlock.CheDoKhoi.DieuChinh };
        PhanTram = new CheckBox { Text = "Transfer changes in percent", Location = D(16, 154), AutoSize = true, Enabled = _suaCheDo, Checked = khoi is not null && cheDoHienTai == OlsSyncBlock.CheDoKhoi.PhanTram };
        if (!_suaCheDo) { _tip.SetToolTip(ChenhLech, LY_DO_CHENH); _tip.SetToolTip(PhanTram, LY_DO_CHENH); }
        NutOK = new Button { Text = "OK", Location = D(16, 175), Size = C(74, 22) }; NutHuy = new Button { Text = "Cancel", Location = D(98, 175), Size = C(75, 22), DialogResult = DialogResult.Cancel };

        NutOK.Click += (_, _) => { if (XacNhan()) DialogResult = DialogResult.OK; };
        Controls.AddRange([box, ghi, ChenhLech, PhanTram, NutOK, NutHuy]);
        AcceptButton = NutOK; CancelButton = NutHuy;
    }

    /// <summary>
    /// With no block the box shows "0", which is relative; Chu is bypassed, so the base is not
    /// added here.
    /// </summary>
    private TextBox Hop(int x, int y, uint? v) => new() { Location = D(x, y), Size = C(73, 22), Text = v is null ? "0" : Chu(v.Value), ReadOnly = _chiXem };

    private Label Nhan(string s, int x, int y) => new() { Text = s, Location = D(x, y), AutoSize = true };

    /// <summary>Địa chỉ tuyệt đối là địa chỉ trong ảnh + gốc — chữ in tuyệt đối vì muốn đối chiếu thẳng với trình xem Hex.</summary>
    private string Chu(uint diaChi) => (_goc + diaChi).ToString("X", CultureInfo.InvariantCulture);

    /// <summary>Có nhận được không — có thì KetQua có; không thì báo lỗi.</summary>
    internal bool XacNhan()
    {
        // Read-only dialogs skip validation and leave KetQua null, so callers must not expect a
        // result from them.
        if (_chiXem) return true; // chỉ xem thì đóng
        var loi = Doc(out var kq);
        // On failure the result is not set, and the dialog stays open because DialogResult is only
        // set on success.
        if (loi is not null) { if (BaoThay is { } b) b(loi); else MessageBox.Show(this, loi, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        KetQua = kq;
        return true;
    }

    private string? Doc(out (uint, uint, uint, OlsSyncBlock.CheDoKhoi) kq)
    {
        kq = default;
        // Both ticked is rejected before any address is read; neither ticked means changes
        // transfer with no difference.
        if (ChenhLech.Checked && PhanTram.Checked) return "Transferring changes as a difference and in percent at the same time is not supported — tick one option at most.";
        var cheDo = ChenhLech.Checked ? OlsSyncBlock.CheDoKhoi.DieuChinh : PhanTram.Checked ? OlsSyncBlock.CheDoKhoi.PhanTram : OlsSyncBlock.CheDoKhoi.KhongChenhLech;
        var so = new long[4];
        var hop = new[] { Dau1, Cuoi1, Dau2, Cuoi2 };
        for (var i = 0; i < 4; i++)
        {
            var chu = hop[i].Text.Trim();
            // A "0x" prefix is stripped by hand because HexNumber parsing accepts only bare hex
            // digits.
            if (chu.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) chu = chu[2..];
            if (!long.TryParse(chu, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out so[i])) return $"\"{hop[i].Text}\" is not a hexadecimal address.";
            // The base is subtracted right after parsing, so the range check below and the
            // returned result are both in image-relative terms; an address below the base goes
            // negative and is rejected.
            so[i] -= _goc; // nhập tuyệt đối, nội bộ thì tương đối — checksum không ăn vào gốc
            if (so[i] < 0 || so[i] >= _coAnh) return $"Address {hop[i].Text.Trim()} lies outside the image.";
        }
        // Order is checked before size, so the size below is always at least 1.
        if (so[0] > so[1] || so[2] > so[3]) return "The start of an address range must not be after its end.";
        // Ends are inclusive, so the size is end - start + 1; for example 100..1FF gives 0x100 =
        // 256 bytes.
        var co = so[1] - so[0] + 1;
        if (so[3] - so[2] + 1 != co) return $"Both address ranges must have the same size ({co} and {so[3] - so[2] + 1} bytes).";
        // Two inclusive ranges [a,b] and [c,d] overlap exactly when a <= d and c <= b; ranges that
        // only touch, such as 0..F and 10..1F, pass this check.
        if (so[0] <= so[3] && so[2] <= so[1]) return "The two address ranges overlap.";
        // The casts to uint cannot lose data, because every value has already been checked to be
        // non-negative and below the image size.
        kq = ((uint)so[0], (uint)so[2], (uint)co, cheDo);
        return null;
    }

    private Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));

    private Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
}
