using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// The confirmation box: six buttons — Yes, No, Skip, All yes, All no, Cancel —
/// and a question-mark picture.
/// </summary>
internal sealed class HopMapTrung : MiroviaForm
{
    /// <summary>Answer of the last click.</summary>
    internal TraLoiTrung TraLoi { get; private set; } = TraLoiTrung.Huy;

    /// <summary>
    /// Chu uses AutoEllipsis, so a question longer than the label is cut off with an ellipsis
    /// rather than growing the box.
    /// </summary>
    internal readonly Label  Chu;
    internal readonly Button Co, Khong, BoQua, CoHet, KhongHet, Huy;

    /// <param name="coBoQua">Skip is usable only when the question has a third
    /// answer; otherwise it is shown disabled.</param>
    /// <param name="dongBo">The sync block's confirmation: Cancel is disabled, Yes is
    /// the preset answer and Escape closes the box with a cancel result.</param>
    internal HopMapTrung(string cau, bool dongBo = false, bool coBoQua = false)
    {
        Point  D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size   C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

        Text            = "MIROVIA Tune";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox     = MaximizeBox = false;
        ShowInTaskbar   = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = Ui.Body;
        BackColor       = SystemColors.Control;
        ClientSize      = new Size(Ui.Dp(this, 380), Ui.Dp(this, 172));

        var hinh = new PictureBox
        {
            Location = D(11, 11), Size = C(32, 32), SizeMode = PictureBoxSizeMode.Zoom,
            Image = System.Drawing.SystemIcons.Question.ToBitmap(),
        };
        Chu = new Label { Text = cau, Location = D(59, 11), Size = C(311, 99), AutoEllipsis = true };

        Button Nut(string chu, int x, int y, TraLoiTrung tl)
        {
            var b = new Button { Text = chu, Location = D(x, y), Size = C(75, 23) };
            // Every active button closes the box with OK; the answer itself is read from TraLoi. A
            // caller has to check TraLoi, not DialogResult, to tell Cancel from Yes.
            b.Click += (_, _) => { TraLoi = tl; DialogResult = DialogResult.OK; };
            return b;
        }
        Co      = Nut("&Yes",     59,  111, TraLoiTrung.Co);
        Khong   = Nut("&No",      138, 111, TraLoiTrung.Khong);
        //  Without a third answer Skip is shown, but disabled.
        BoQua   = coBoQua
                  ? Nut("&Skip", 216, 111, TraLoiTrung.BoQua)
                  : new Button { Text = "&Skip", Location = D(216, 111), Size = C(75, 23), Enabled = false };
        // All yes and All no have no access key, unlike the other buttons.
        CoHet   = Nut("All yes",   59,  138, TraLoiTrung.CoHet);
        KhongHet= Nut("All no",    138, 138, TraLoiTrung.KhongHet);
        Huy     = Nut("&Cancel",   294, 138, TraLoiTrung.Huy);

        Controls.AddRange(new Control[] { hinh, Chu, Co, Khong, BoQua, CoHet, KhongHet, Huy });
        // Enter picks Yes in both modes.
        AcceptButton = Co;
        if (dongBo)
        {
            //  Cancel is disabled, Yes is the preset answer, and Escape closes the box
            //  with a cancel result.
            Huy.Enabled = false;
            // With Cancel disabled, Yes is the answer returned unless the user clicks another
            // button. Escape leaves TraLoi as Co but sets the dialog result to Cancel.
            TraLoi      = TraLoiTrung.Co;
            // KeyPreview lets the form see Escape before the focused button does.
            KeyPreview  = true;
            KeyDown    += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; } };
        }
        else
            CancelButton = Huy;
        // ToBitmap creates a new bitmap that the PictureBox does not own, so it is disposed
        // together with the form.
        Disposed += (_, _) => hinh.Image?.Dispose();
    }
}
