namespace SolbeVel.Map;
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class KhungThanhNoi : Panel {
    internal event EventHandler? YeuCauKichHoat;
    internal KhungThanhNoi() {
        // The back colour shows through the padding, which acts as a one-dp border around the
        // child.
        BackColor = Ui.ChromeEdge;
        // The padding is at least 1 px so the border does not vanish at low DPI.
        Padding = new Padding(Math.Max(1, Ui.Dp(this, 1)));
        ResizeRedraw = true;
        Margin = Padding.Empty;
        ControlAdded += (s, e) => Moc(e.Control);
    }

#if !MONO_WINFORMS
    protected override void OnDpiChangedAfterParent(EventArgs e) {
        base.OnDpiChangedAfterParent(e);
        // Viền phóng theo DPI.
        Padding = new Padding(Math.Max(1, Ui.Dp(this, 1)));
        Invalidate();
    }
#endif

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (MiroviaTheme.Enabled) {
            // With the theme on, only the flat border from the back colour is drawn.
            return;
        }
        // Without the theme, a light top-left and dark bottom-right edge are painted over the
        // padding to give a bevel.
        int vien = Math.Max(1, Ui.Dp(this, 1));
        using var sang = new SolidBrush(Color.FromArgb(250, 250, 250));
        using var toi = new SolidBrush(Color.FromArgb(160, 160, 160));
        e.Graphics.FillRectangle(sang, 0, 0, Width, vien);
        e.Graphics.FillRectangle(sang, 0, 0, vien, Height);
        e.Graphics.FillRectangle(toi, 0, Height - vien, Width, vien);
        e.Graphics.FillRectangle(toi, Width - vien, 0, vien, Height);
    }

    /// <summary>
    /// Hooks mouse-down and focus entry on every descendant, including ones added later, so that
    /// any interaction reports activation.
    /// </summary>
    private void Moc(Control c) {
        c.MouseDown += (s, e) => YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
        c.Enter += (s, e) => YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
        c.ControlAdded += (s, e) => Moc(e.Control);
        foreach (Control con in c.Controls) {
            Moc(con);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
    }

    private const int WM_PARENTNOTIFY = 0x0210;

    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_PARENTNOTIFY) {
            int sk = (int)(m.WParam & 0xFFFF);
            // These are the same child button-down messages as in CuaSoCon, so that clicks on
            // child windows report activation.
            if (sk is 0x201 or 0x204 or 0x207 or 0x20B or 0x246) {
                YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
            }
        }
        base.WndProc(ref m);
    }
}
