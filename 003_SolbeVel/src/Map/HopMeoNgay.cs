/*
 * Shows one tip at a time from a fixed list in a fixed-size dialog, with the << and >> buttons
 * stepping through the list and wrapping around at both ends. The constructor lays the controls
 * out through Ui.Dp, wires both buttons to Hien and then shows the requested tip. Hien is the only
 * code that sets So, and it always normalizes the number first. The two checkboxes start from the
 * constructor arguments. NoiDung gives a tip's text without a form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// "The tip of the day": the Previous / Next buttons cycle the tips, the
/// "Show tips at every start" and "Show tips in progress dialog" checkboxes carry the
/// caller's settings, and OK closes the dialog.</summary>
internal sealed class HopMeoNgay : SolbeVel.MiroviaForm
{
    /// <summary>
    /// Label holding the current tip; its text is set only by Hien.
    /// </summary>
    internal readonly Label Chu;
    /// <summary>
    /// The form itself never reads these after construction, so their Checked state when the dialog
    /// closes is for the caller to read.
    /// </summary>
    internal readonly CheckBox KhiMo, TienTrinh;
    /// <summary>
    /// Truoc and Sau step backwards and forwards through the tips; Ok closes the dialog.
    /// </summary>
    internal readonly Button Truoc, Ok, Sau;
    // The tips, grouped by topic.
    internal static readonly string[] CHU =
    {
        // 1 (General)
        "Press F1 in any window to open the help for it. Ctrl+F1 shows what is new in this version.",
        "Ctrl+mouse wheel zooms in every view: the font size in text mode, the horizontal zoom in 2d and the Z scale in 3d and Slices.",
        "Press T / Shift+T to switch the view mode of the active window: Text, 2d, 3d, Slices.",
        "In the Go to dialog (Ctrl+G, or A in the hexdump) a leading + or - jumps relative to the cursor, for example +100 or -8000 (hex). You can also type a map name or a comment.",
        "Shift+A jumps straight to the address in the clipboard, without opening the Go to dialog.",
        "Press Enter in the hexdump to edit the value at the cursor. A second Enter writes the value into every selected cell, Esc cancels.",
        "Drop a file from Explorer onto the window of an .ols or .rignostune project to import it as a new version. Drop it on the empty program area to create a new project.",
        "The Configuration dialog (F12) has its own Search page: type a word and double-click a result to jump to its page.",
        "Find > Byte sequence / Text (Ctrl+F) understands wildcards: ? matches any value, 1?5 matches one digit, a/b means a or b, >x<y a range.",
        "Connect two windows with Ctrl+2 so they scroll together. Ctrl+Shift+2 connects straight to the last partner, Ctrl+Up / Ctrl+Down jump between differences.",
        // 2 (Checksums / undo / autosave / crash recovery / map list)
        "The CS cell in the status bar shows the checksum result (CS ✔, CS ✖, CS ?). Rest the mouse on it for details, click it to run Edit > Checksums (F2).",
        "Edit > Undo more... lists every step: click one to undo it together with all newer steps, or go back to the Original or to the saved state.",
        "Configuration (F12) > Miscellaneous > Saving: Autosave every N minutes, and what to do with unsaved projects when Windows shuts down.",
        "If MIROVIA Tune stops unexpectedly, the next start offers to open recovered copies of the unsaved projects. The snapshot interval is set in Configuration > Miscellaneous.",
        "In the map list, double-click a map (or press Enter) to open or close its window. Ctrl+Shift+F jumps to the search box above the list.",
        "The search box of the map list understands filters: 8 / 16 / 32 = cell width, 16x32 = size, 0x10E730 = address, \"phrase\", a/b = a or b.",
        // 3 (Versions / transfer / selection / compare / commands)
        "Transfer maps to another project: connect both windows (Ctrl+2), select the maps and press Ctrl+Alt+T.",
        "Selection > Select changes (Shift+Alt+D) selects the changed cells. Repeat it to select only increased, then only decreased values.",
        "View > Choose reference version... compares against another version instead of the Original: changed cells, Differences and Δ / % follow it.",
        "E / V / N / L jump to the first / previous / next / last difference, in the hexdump and in map tables. U opens the Differences pane.",
        "Rest the mouse on the %, Δ, ×1 or Org button of the toolbar to preview that display; click to keep it.",
        "Window > Command line... (Ctrl+Enter) changes the selection by arithmetic (+5, =20, +10%), jumps (:80000) or selects a range (100..1FF).",
        // 4 (Hexdump-Maps)
        "F finds the map at the cursor (Shift+F searches backwards). K turns the hexdump selection into a new map.",
        "F9 (Edit > Again) repeats the last change. # switches the hexdump cell size between 8, 16 and 32 bit.",
        "J jumps to the address that is stored at the cursor - handy for following pointers.",
        // 5 (Import / mail / damaged project / floating windows)
        "Import changes (Ctrl+Alt+I) transfers the changes of another project onto this one. Import Damos & ASAP2 (Ctrl+D) loads map definitions.",
        "Project > Find similar projects (Ctrl+Alt+O) lists the projects in the store that match the open one.",
        "Send project as mail (Ctrl+M) attaches the project to a new e-mail.",
        "Miscellaneous > Rescue project... recovers what it can from a damaged .rignostune or .ols project into a new file.",
        "Press Tab to hide the floating windows (Find, Project comment) and Tab again to bring them back. Docked panes stay.",
    };
    /// <summary>
    /// Pt and Sz pass every component through Ui.Dp with this form, so all the coordinates below
    /// are given in the same unscaled units.
    /// </summary>
    private Point Pt(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    private Size Sz(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
    /// <summary>
    /// so may be any integer, including negative or too large, because Hien normalizes it;
    /// tienTrinh defaults to unchecked.
    /// </summary>
    internal HopMeoNgay(int so, bool khiMo, bool tienTrinh = false)
    {
        Text = "The tip of the day"; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen; Font = Ui.Body;
        BackColor = SystemColors.Control; ClientSize = new(Ui.Dp(this, 318), Ui.Dp(this, 234));
        // UseMnemonic is off so an ampersand in a tip, as in "Import Damos & ASAP2", is shown
        // literally instead of being taken as an access key.
        Chu = new Label { Location = Pt(11, 11), Size = Sz(294, 113), UseMnemonic = false };
        KhiMo = new CheckBox { Text = "Show tips at every start", Location = Pt(11, 157), Size = Sz(294, 16),
            Checked = khiMo };
        // Show the tips of the day in progress dialogs, too.
        TienTrinh = new CheckBox { Text = "Show tips in progress dialog", Location = Pt(11, 176),
            Size = Sz(294, 16), Checked = tienTrinh };
        Truoc = new Button { Text = "&<<", Location = Pt(11, 199), Size = Sz(75, 23) };
        Ok = new Button { Text = "&OK", Location = Pt(92, 199), Size = Sz(135, 23), DialogResult = DialogResult.OK };
        Sau = new Button { Text = "&>>", Location = Pt(230, 199), Size = Sz(75, 23) };
        // So is read when the button is clicked, so each click steps from the tip on screen; from
        // tip 0, << calls Hien(-1) and lands on the last tip.
        Truoc.Click += (_, _) => Hien(So - 1);
        Sau.Click += (_, _) => Hien(So + 1);
        Controls.AddRange(new Control[] { Chu, KhiMo, TienTrinh, Truoc, Ok, Sau });
        // Enter and Esc both click Ok, so the dialog closes with DialogResult.OK either way.
        AcceptButton = CancelButton = Ok;
        // This must run after Chu is created, because Hien writes into it.
        Hien(so);
    }
    /// <summary>
    /// Always lies in 0 to CHU.Length - 1 once Hien has run.
    /// </summary>
    internal int So { get; private set; }
    // Modular arithmetic keeps every number on a tip: >> goes on from the last, too.
    internal static int ChuanSo(int so) => ((so % CHU.Length) + CHU.Length) % CHU.Length;
    /// <summary>
    /// With the 30 tips, ChuanSo(-1) gives -1 % 30 = -1, then (-1 + 30) % 30 = 29. ChuanSo(30)
    /// gives 0, so both ends wrap.
    /// </summary>
    internal void Hien(int so) { So = ChuanSo(so); Chu.Text = CHU[So]; }
    /// <summary>
    /// Returns the text of any tip number, normalized the same way, without touching So or any
    /// form.
    /// </summary>
    internal static string NoiDung(int so) => CHU[ChuanSo(so)];
}
