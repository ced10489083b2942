// The small form of a tip: "A small tip...", four pages of their own text,
// OK and "don't display this tip again".
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Shows one of four fixed help texts, chosen by number, under a fixed title with an OK button and
/// an opt-out checkbox. Everything is set up in the constructor. The form has no further behaviour,
/// so the caller reads KhongHienLai after the dialog closes.
/// </summary>
internal sealed class HopMeoNho : SolbeVel.MiroviaForm
{
    /// <summary>
    /// Tip numbers accepted by ChuMeo; the wizard text refers to "A small tip 3", which is MEO_2D.
    /// </summary>
    internal const int MEO_3D = 1, MEO_CHECKSUM = 2, MEO_2D = 3, MEO_WIZARD = 4;
    /// <summary>
    /// The triple line break sets the opening sentence apart from the "How it works" and "Keyboard
    /// &amp; Co." sections; the ampersand shows because the label has UseMnemonic off.
    /// </summary>
    internal const string CHU_3D = "You can turn the 3d view and change the angle of view with the mouse.\n\n\n"
        + "How it works:\nHold the left mouse button anywhere in the 3d view and drag: dragging sideways turns the view, dragging up or down changes the angle of view. A click without dragging moves the cursor to the nearest cell.\n\n"
        + "Keyboard & Co.:\nCtrl+Shift+Left / Right turns the view, Ctrl+Shift+Up / Down changes the angle of view, Alt+Shift+mouse wheel turns the view.";
    internal const string CHU_2D = "In 2d you can change a selection (without gaps) afterwards.\n\n\n"
        + "How it works:\nMove the mouse cursor over the beginning or the end of the selection, then press and hold the left mouse button and drag to move the beginning or the end. Over a row marker inside the selection you change the number of columns; elsewhere inside the selection you move the row markers.\n\n"
        + "Keyboard & Co.:\nHold the Shift key to work cell by cell.\nA double-click rounds the beginning or the end to the number of columns.";
    internal const string CHU_CHECKSUM = "Checksums are recognized and corrected best when the project contains the unmodified original.\n\n\n"
        + "How it works:\n1. Open the unmodified original file (Project > Open, or drop it on the window). It becomes the Original of the project.\n2. Import the modified file as a version (Project > Export & Import > Import file..., Ctrl+I), or change the data yourself.\n3. Press F2 (Edit > Checksums...).\n\n"
        + "Without the unmodified original:\nBosch MED17/EDC17 checksums are checked but not corrected, and older TEMIC Truck2 files may not be checked at all (the status bar shows CS ?).";
    internal const string CHU_WIZARD = "View > Support map selection corrects your selection a bit if you are selecting a map.\n\n\n"
        + "How it works:\nSelect a block without gaps, for example in the Consecutive selection mode. It is better to select too few values than too many. Then run View > Support map selection: it recognizes the number of columns and the start of the rows (from a map that the selection touches, otherwise from the data), sets the hexdump to them and extends the selection so that it begins and ends at a line break.\n\n"
        + "Best used together with:\n2d mode and changing the selection there (A small tip 3).";
    internal readonly Label TieuDe, Chu;
    internal readonly CheckBox KhongHienLai;
    internal readonly Button Ok;
    /// <summary>
    /// The number as passed in, kept even when it matches no tip.
    /// </summary>
    internal readonly int So;
    /// <summary>
    /// Maps a tip number to its text; any number other than 1 to 4 gives null.
    /// </summary>
    internal static string? ChuMeo(int so) => so switch
    {
        MEO_3D => CHU_3D, MEO_CHECKSUM => CHU_CHECKSUM, MEO_2D => CHU_2D, MEO_WIZARD => CHU_WIZARD, _ => null
    };
    internal HopMeoNho(int so)
    {
        So = so;
        Text = "MIROVIA Tune"; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen; Font = Ui.Body;
        BackColor = SystemColors.Control; ClientSize = new(Ui.Dp(this, 480), Ui.Dp(this, 341));
        // Local helpers doing the same as Pt and Sz in HopMeoNgay: each component goes through
        // Ui.Dp with this form.
        Point A(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size B(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        TieuDe = new Label { Text = "A small tip...", Location = A(11, 11), Size = B(458, 16) };
        // An unknown number such as 0 or 5 leaves the body blank instead of failing, and the
        // dialog still opens.
        Chu = new Label { Text = ChuMeo(so) ?? "", Location = A(11, 41), Size = B(458, 241), UseMnemonic = false };
        // Starts unchecked; the leading & makes Alt+D toggle it.
        KhongHienLai = new CheckBox { Text = "&Don't display this tip again", Location = A(11, 286),
            Size = B(458, 18) };
        Ok = new Button { Text = "OK", Location = A(11, 307), Size = B(75, 23), DialogResult = DialogResult.OK };
        Controls.AddRange(new Control[] { TieuDe, Chu, KhongHienLai, Ok });
        // Enter and Esc both click Ok and close the dialog with DialogResult.OK.
        AcceptButton = CancelButton = Ok;
    }
}
