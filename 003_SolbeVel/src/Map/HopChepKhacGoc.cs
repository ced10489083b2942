/*
 * Shows a modal prompt with a question icon, the caller's text, three copy buttons and Cancel.
 * Each button stores its Chon in KetQua and sets DialogResult, which closes the dialog, so the
 * caller reads KetQua after it returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;
#nullable enable

/// <summary>
/// Hộp chọn kiểu copy khi gốc tọa độ 2 map khác nhau.
/// </summary>
internal sealed class HopChepKhacGoc : MiroviaForm
{
    /// <summary>
    /// Huy is the first member and so the default value, which means KetQua stays Huy if the dialog
    /// is closed from the title bar without any button press.
    /// </summary>
    internal enum Chon { Huy, Chenh, PhanTram, TuyetDoi }
    internal Chon KetQua { get; private set; }

    internal readonly Label Chu;
    internal readonly Button NutChenh, NutPhanTram, NutTuyetDoi, NutHuy;

    internal HopChepKhacGoc(string cau)
    {
        // These local helpers pass every design coordinate and size through Ui.Dp for this form
        // before it is used.
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Button Nut(string chu, int x, int y, int w, int h, Chon c)
        {
            var b = new Button { Text = chu, Location = D(x, y), Size = C(w, h) };
            // Only Huy maps to DialogResult.Cancel and the other three all give OK, so OK alone
            // does not tell which copy mode was picked.
            b.Click += (_, __) => { KetQua = c; DialogResult = c == Chon.Huy ? DialogResult.Cancel : DialogResult.OK; };
            return b;
        }

        Text = "MIROVIA Tune";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new(Ui.Dp(this, 324), Ui.Dp(this, 301));
        var danh = new PictureBox
        {
            Location = D(11, 11), Size = C(32, 32), SizeMode = PictureBoxSizeMode.Zoom,
            Image = SystemIcons.Question.ToBitmap(),
        };
        Chu = new Label { Text = cau, Location = D(53, 11), Size = C(260, 114), AutoEllipsis = true };
        NutChenh = Nut("Copy as &difference", 53, 147, 260, 32, Chon.Chenh);
        NutPhanTram = Nut("Copy as &percentage", 53, 180, 260, 32, Chon.PhanTram);
        NutTuyetDoi = Nut("Copy &absolute [MSG1484]", 53, 213, 260, 32, Chon.TuyetDoi);
        NutHuy = Nut("Cancel", 238, 268, 75, 22, Chon.Huy);
        Controls.AddRange(new Control[] { danh, Chu, NutChenh, NutPhanTram, NutTuyetDoi, NutHuy });
        // Enter clicks NutChenh and Esc clicks NutHuy, so both keys run the same Click handler and
        // set KetQua.
        AcceptButton = NutChenh;
        CancelButton = NutHuy;
    }
}
