using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// "Thay đổi tuyệt đối". Hai ô liên kết hai chiều: sửa ô này thì ô kia chạy theo — giá trị
/// hiển thị⇄số ROM. Lịch sử giá trị được đưa vào danh sách thả xuống của hai ô.
/// </summary>
internal sealed class HopDoiTuyetDoi : MiroviaForm
{
    /// <summary>
    /// Hien holds the shown value and Eprom the raw ROM value; each TextChanged handler rewrites
    /// the other box, so every programmatic write must happen while _dangDien is set.
    /// </summary>
    internal readonly ComboBox Hien, Eprom;
    internal readonly Button Ok, Huy;

    /// <summary>Giá trị hiển thị chọn được; NaN nếu không.</summary>
    internal double GiaTri { get; private set; } = double.NaN;

    private readonly Func<double, long?> _thanhTho;       // giá trị hiển thị → số thô ROM
    private readonly Func<long, double> _thanhHien;       // số thô ROM → giá trị hiển thị
    private readonly Func<double, string> _inHien;        // giá trị → chữ ô trên
    private readonly Func<string, double?> _docHien;      // chữ ô trên → giá trị hiển thị (cả dạng Sci)
    private readonly Func<long, string> _inTho;           // số thô → chữ ô dưới
    private readonly Func<string, long?> _docTho;         // chữ ô dưới → số thô
    private readonly int _soChuHex;                       // số chữ hex tối đa
    private readonly bool _coDau;
    private bool _dangDien;

    internal HopDoiTuyetDoi(double hienTai, Func<double, long?> thanhTho, Func<long, double> thanhHien,
        Func<double, string> inHien, int soByte, bool coDau,
        IEnumerable<double> lichSu, Func<string, double?>? docHien = null,
        Func<long, string>? inTho = null, Func<string, long?>? docTho = null)
    {
        Point P(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

        _thanhTho = thanhTho; _thanhHien = thanhHien; _inHien = inHien;
        // Without a custom parser, the shown text is read by DocSo, which accepts comma or dot and
        // rejects non-finite results.
        _docHien = docHien ?? (t => DocSo(t, out var v) ? v : (double?)null);
        _inTho = inTho; _docTho = docTho;   // null = hex thường
        // Two hex digits per byte; a byte count of zero or less still allows one byte.
        _soChuHex = Math.Max(1, soByte) * 2; _coDau = coDau;

        Text = "Change absolute";
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 204), Ui.Dp(this, 88));

        Hien  = new ComboBox { Location = P(94, 8), Width = Ui.Dp(this, 102), DropDownStyle = ComboBoxStyle.DropDown };
        Eprom = new ComboBox { Location = P(94, 34), Width = Ui.Dp(this, 102), DropDownStyle = ComboBoxStyle.DropDown };
        // History entries without a raw form are left out of the Eprom list only, so the two
        // drop-down lists can differ in length.
        foreach (var gt in lichSu ?? Enumerable.Empty<double>())
        {
            Hien.Items.Add(inHien(gt));
            var tho = thanhTho(gt);
            if (tho != null) Eprom.Items.Add(ChuTho(tho.Value));
        }

        Ok  = new Button { Text = "&OK", Location = P(8, 60), Size = C(92, 23) };
        Huy = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = P(106, 60), Size = C(90, 23) };
        Ok.Click += (s, e) => { if (!double.IsNaN(GiaTri)) DialogResult = DialogResult.OK; };
        AcceptButton = Ok; CancelButton = Huy;

        Controls.AddRange(new Control[]
        {
            new Label { Text = "Shown value:", AutoSize = true, Location = P(8, 12) }, Hien,
            new Label { Text = "Eprom value:", AutoSize = true, Location = P(8, 38) }, Eprom,
            Ok, Huy,
        });

        Hien.TextChanged += (s, e) => TuHien();
        Eprom.TextChanged += (s, e) => TuEprom();

        _dangDien = true;                           // điền giá trị đang chọn mà không kích hoạt liên kết
        Hien.Text = inHien(hienTai);
        // NaN or infinity is never handed to thanhTho; the Eprom box is left empty and OK stays
        // disabled instead.
        var tho0 = double.IsNaN(hienTai) || double.IsInfinity(hienTai) ? null : thanhTho(hienTai);
        Eprom.Text = tho0 != null ? ChuTho(tho0.Value) : "";
        // GiaTri stays NaN whenever the value has no ROM form, and the OK handler refuses to close
        // on NaN.
        GiaTri = tho0 != null ? hienTai : double.NaN;
        Ok.Enabled = tho0 != null;
        _dangDien = false;
        ActiveControl = Hien;
    }

    /// <summary>Số thô ROM → chuỗi hex đúng độ rộng (chỉ dùng khi không có bộ định dạng riêng).</summary>
    internal string Hex(long tho)
    {
        int bits = _soChuHex * 4;
        // The mask keeps only the cell's width so negative values print as two's complement: -1 in
        // 2 bytes prints "FFFF", not sixteen F digits. The shift is skipped at 64 bits because 1UL
        // << 64 would wrap to 1.
        ulong mask = bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1UL;
        return ((ulong)tho & mask).ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    }

    private string ChuTho(long tho) => _inTho != null ? _inTho(tho) : Hex(tho);

    /// <summary>Đọc số thực (dấu phẩy hay chấm, cả dạng mũ); false nếu không đọc được hay không hữu hạn.</summary>
    internal static bool DocSo(string? s, out double v)
        => double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    private void TuHien()
    {
        // Guards against re-entry, since setting Eprom.Text below fires TuEprom.
        if (_dangDien) return;
        _dangDien = true;
        try
        {
            var gt = _docHien(Hien.Text);
            var tho = gt != null ? _thanhTho(gt.Value) : null;
            Eprom.Text = tho != null ? ChuTho(tho.Value) : "";
            GiaTri = tho != null ? gt!.Value : double.NaN;
            Ok.Enabled = tho != null;
        }
        finally { _dangDien = false; }
    }

    private void TuEprom()
    {
        if (_dangDien) return;
        _dangDien = true;
        // A custom raw parser replaces the hex path below entirely, including prefix handling and
        // sign extension.
        if (_docTho != null)
        {
            try
            {
                var tho = _docTho(Eprom.Text);
                double g = tho != null ? _thanhHien(tho.Value) : double.NaN;
                // On bad raw input the shown text is left as typed, but GiaTri becomes NaN so OK
                // is disabled.
                if (tho != null) Hien.Text = _inHien(g);
                GiaTri = g; Ok.Enabled = tho != null;
            }
            finally { _dangDien = false; }
            return;
        }
        try
        {
            // Hex nhập tay (có thể có tiền tố 0x)
            string t = (Eprom.Text ?? "").Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            ulong raw = 0;
            // Input longer than the cell width is rejected rather than truncated, so with 2 bytes
            // "12345" fails while "0x1234" passes after the prefix is stripped.
            bool ok = t.Length > 0 && t.Length <= _soChuHex &&
                ulong.TryParse(t, System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out raw);
            if (ok)
            {
                int bits = _soChuHex * 4;
                long tho = (long)raw;
                // Sign-extends a negative raw value for signed cells: with 1 byte, hex "FF" has
                // bit 7 set, so 255 - 256 gives -1. At 64 bits the cast to long already carries
                // the sign.
                if (_coDau && bits < 64 && (tho & (1L << (bits - 1))) != 0) tho -= 1L << bits;
                double gt = _thanhHien(tho);
                Hien.Text = _inHien(gt);
                GiaTri = gt;
            }
            else GiaTri = double.NaN;
            Ok.Enabled = ok;
        }
        finally { _dangDien = false; }
    }
}
