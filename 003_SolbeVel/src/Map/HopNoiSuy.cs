/*
 * Dialog for choosing interpolation options: an overwrite percentage on a 0–100 slider, one of
 * three calculation methods, one of three source sides, and three checkboxes. The constructor
 * builds the controls, loads them from the static Nho options and hooks every change to CapNhat.
 * CapNhat builds TuyChon from the controls, runs the trial delegate on it, shows the returned
 * message and enables or disables OK. GhiNho copies the current choices back into Nho, and the
 * next dialog starts from those values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

// Hộp thoại cho "Dựng giá trị" (Format ▸ Interpolate): TrackBar 0–100 với nhãn 0%/100%, "All selected cells will be
// overwritten N% with an interpolation:", ba radio cách tính, ba radio nguồn + hộp Nếu cần cả bốn phía, hộp Cho phép
// ngoại suy, hộp Dùng giá trị trục.
internal sealed class HopNoiSuy : MiroviaForm
{
    /// <summary>
    /// DongTiLe carries the percentage sentence; DongBao carries the trial's message and stays
    /// hidden when there is none.
    /// </summary>
    internal readonly Label DongTiLe, DongBao;
    internal readonly TrackBar ThanhTiLe;
    internal readonly RadioButton TuyenTinh, Cubic, BonGoc, TraiPhai, TrenDuoi, BonPhia;
    internal readonly CheckBox NeuCan, NgoaiSuy, DungTruc;
    internal readonly Button DongY, Huy;
    /// <summary>
    /// Trial function supplied by the caller; it may be null, and then CapNhat shows no message and
    /// leaves OK enabled.
    /// </summary>
    private readonly Func<TuyChonNoiSuy, KetQuaNoiSuy> _thu;

    /// <summary>
    /// True when the last trial returned a non-null Cau, i.e. while DongBao is visible.
    /// </summary>
    internal bool CoDongBao { get; private set; }

    internal HopNoiSuy(Func<TuyChonNoiSuy, KetQuaNoiSuy> thu)
    {
        // Layout numbers are written once and each coordinate or size goes through Ui.Dp via these
        // two local helpers.
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        _thu = thu;
        Text = "Interpolate"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(404, 478);
        DongTiLe = new() { Location = D(11, 11), Size = C(383, 13) };
        var anh = new Label { Text = "0%", Location = D(11, 26), AutoSize = true };
        // The range 0–100 is the percentage itself; AutoSize is off so the given height is kept.
        ThanhTiLe = new() { Location = D(47, 24), Size = C(294, 21), Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, AutoSize = false };
        var anhTren = new Label { Text = "100%", Location = D(350, 24), AutoSize = true };
        var hopCach = new GroupBox { Text = "Calculate from:", Location = D(11, 67), Size = C(383, 128) };
        TuyenTinh = new() { Text = "the &adjacent*) cell (linear = more square)", Location = D(12, 26), AutoSize = true };
        Cubic = new() { Text = "the &2 adjacent*) cells (cubic = more round)", Location = D(12, 50), AutoSize = true };
        BonGoc = new() { Text = "the 4 selected corner values", Location = D(12, 73), AutoSize = true };
        var ghi = new Label { Text = "*) adjacent = outside of selection", Location = D(10, 97), AutoSize = true };
        hopCach.Controls.AddRange([ TuyenTinh, Cubic, BonGoc, ghi ]);
        var hopNguon = new GroupBox { Text = "Where are the source values?", Location = D(11, 216), Size = C(383, 106) };
        TraiPhai = new() { Text = "left+right", Location = D(12, 25), AutoSize = true };
        TrenDuoi = new() { Text = "top+bottom", Location = D(12, 47), AutoSize = true };
        BonPhia = new() { Text = "All 4 sides", Location = D(12, 73), AutoSize = true };
        // Placed beside the source radios; CapNhat disables it while BonPhia is checked, but its
        // Checked value is still copied into TuyChon.
        NeuCan = new() { Text = "if necessary: all 4 sides", Location = D(157, 34), AutoSize = true };
        hopNguon.Controls.AddRange([ TraiPhai, TrenDuoi, BonPhia, NeuCan ]);
        NgoaiSuy = new() { Text = "Allow extrapolation\n(if a selection on one side goes to the edge)",
            Location = D(11, 336), Size = C(336, 29) };
        DungTruc = new() { Text = "Use axis values\n(Ignored for cubic)", Location = D(11, 366), Size = C(287, 29) };
        DongBao = new() { Location = D(11, 418), Size = C(383, 13), Visible = false };
        // DialogResult on the buttons makes a click close the dialog with that result.
        DongY = new() { Text = "&OK", Location = D(11, 444), Size = C(75, 23), DialogResult = DialogResult.OK };
        Huy = new() { Text = "&Cancel", Location = D(90, 444), Size = C(75, 23), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ DongTiLe, anh, ThanhTiLe, anhTren, hopCach, hopNguon, NgoaiSuy, DungTruc,
            DongBao, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;

        // Controls are loaded before any handler is attached, so no CapNhat runs during loading;
        // PhanTram is clamped because TrackBar.Value throws outside 0–100 (150 becomes 100). Any
        // Cach besides Cubic or BonGoc selects TuyenTinh, and any Phia besides TraiPhai or
        // TrenDuoi selects BonPhia.
        var g = Nho;
        ThanhTiLe.Value = Math.Max(0, Math.Min(100, g.PhanTram));
        (g.Cach == CachNoiSuy.Cubic ? Cubic : g.Cach == CachNoiSuy.BonGoc ? BonGoc : TuyenTinh).Checked = true;
        (g.Phia == PhiaNoiSuy.TraiPhai ? TraiPhai : g.Phia == PhiaNoiSuy.TrenDuoi ? TrenDuoi : BonPhia).Checked = true;
        NeuCan.Checked = g.NeuCanBonPhia; NgoaiSuy.Checked = g.ChoNgoaiSuy; DungTruc.Checked = g.DungTruc;
        foreach (var cu in new[] { TuyenTinh, Cubic, BonGoc, TraiPhai, TrenDuoi, BonPhia })
            cu.CheckedChanged += (_, _) => CapNhat();
        foreach (var ct in new[] { NeuCan, NgoaiSuy, DungTruc }) ct.CheckedChanged += (_, _) => CapNhat();
        ThanhTiLe.ValueChanged += (_, _) => CapNhat();
        // One explicit run so the label, NeuCan state, message and OK state match the loaded
        // options before the dialog appears.
        CapNhat();
    }

    /// <summary>
    /// Built fresh on every read; if no radio in a group were checked, the fallbacks are TuyenTinh
    /// and BonPhia, the same as when loading.
    /// </summary>
    internal TuyChonNoiSuy TuyChon => new()
    {
        Cach = Cubic.Checked ? CachNoiSuy.Cubic : BonGoc.Checked ? CachNoiSuy.BonGoc : CachNoiSuy.TuyenTinh,
        Phia = TraiPhai.Checked ? PhiaNoiSuy.TraiPhai : TrenDuoi.Checked ? PhiaNoiSuy.TrenDuoi : PhiaNoiSuy.BonPhia,
        NeuCanBonPhia = NeuCan.Checked, ChoNgoaiSuy = NgoaiSuy.Checked, DungTruc = DungTruc.Checked,
        PhanTram = ThanhTiLe.Value
    };

    // Đồng nhãn % và thử phép dựng: chặn OK (kèm câu báo) khi không thể dựng.
    private void CapNhat()
    {
        DongTiLe.Text = "All selected cells will be overwritten " + ThanhTiLe.Value + "% with an interpolation:";
        NeuCan.Enabled = !BonPhia.Checked;
        // A null delegate gives a null result: empty message, DongBao hidden, OK enabled.
        var kq = _thu?.Invoke(TuyChon);
        DongBao.Text = kq?.Cau ?? "";
        DongBao.Visible = CoDongBao = kq?.Cau != null;
        // Only the KhongDuCho state blocks OK; a message with any other state is shown while OK
        // stays usable.
        DongY.Enabled = kq == null || kq.TrangThai != TrangThaiNoiSuy.KhongDuCho;
    }

    /// <summary>Nhớ thiết lập trong phiên (sửa xong mở lại hộp thì còn giữ lựa chọn trước).</summary>
    internal void GhiNho() => Nho = TuyChon;
    /// <summary>
    /// Static, so the options outlive a dialog instance and are shared by every HopNoiSuy in the
    /// process.
    /// </summary>
    internal static TuyChonNoiSuy Nho = new();
}
