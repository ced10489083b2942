namespace BeltaNix.App;

/// <summary>
/// Keeps dialogs usable on small or scaled screens: captions fit their controls, the lowest
/// controls are not cut off, and the window stays inside the usable area of its screen.
/// </summary>
internal static class VuaManHinh
{
    /// <summary>The usable area (taskbar excluded) of the screen the form is on.</summary>
    internal static Rectangle Vung(Form f) => Screen.FromControl(f).WorkingArea;

    /// <summary>
    /// Moves a normal top-level form into <paramref name="vung"/>. A form that may be resized
    /// (<paramref name="coGian"/>) is also shrunk to it and scrolls what no longer fits.
    /// </summary>
    internal static void VuaVung(Form f, Rectangle vung, bool coGian)
    {
        if (f == null || f.IsDisposed || !f.TopLevel || f.WindowState != FormWindowState.Normal || vung.Width <= 0 || vung.Height <= 0) return;
        var r = f.Bounds;
        if (coGian && (r.Width > vung.Width || r.Height > vung.Height))
        {
            r.Size = new Size(Math.Min(r.Width, vung.Width), Math.Min(r.Height, vung.Height));
            f.AutoScroll = true;
        }
        // Left and top win when the form is larger than the area, so the title bar stays reachable.
        r.X = Math.Max(vung.Left, Math.Min(r.X, vung.Right - r.Width));
        r.Y = Math.Max(vung.Top, Math.Min(r.Y, vung.Bottom - r.Height));
        if (r != f.Bounds) f.Bounds = r;
    }

    /// <summary>
    /// Grows the client area of a fixed-layout form down to its lowest control (after DPI scaling
    /// a bottom row of buttons can fall outside), keeping the top margin (at most one line) below it.
    /// </summary>
    internal static void KhongCheDuoi(Form f)
    {
        if (f == null || f.IsDisposed || f.AutoScroll || f.WindowState != FormWindowState.Normal) return;
        var cac = f.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None && (c.Visible || !f.Visible)).ToList();
        if (cac.Count == 0) return;
        int day = cac.Max(c => c.Bottom) + Math.Max(0, Math.Min(f.Font.Height, cac.Min(c => c.Top)));
        if (day > f.ClientSize.Height) f.ClientSize = new Size(f.ClientSize.Width, day);
    }

    /// <summary>
    /// Single-line labels, buttons and check boxes whose caption is wider than the control are
    /// widened into free space; what still does not fit ends in an ellipsis.
    /// </summary>
    internal static void ChuVuaO(Form f)
    {
        if (f == null || f.IsDisposed) return;
        foreach (var c in TatCa(f))
        {
            if (c is not (Label or ButtonBase) || c.AutoSize || c.Dock != DockStyle.None || c.Parent == null
                || string.IsNullOrEmpty(c.Text) || c.Text.IndexOf('\n') >= 0 || c.Height >= 2 * c.Font.Height) continue;
            int thieu = c.GetPreferredSize(Size.Empty).Width - c.Width;
            if (thieu <= 0) continue;
            bool sangTrai = (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right;
            int them = Math.Min(thieu, ChoTrong(c, sangTrai));
            if (them > 0) c.SetBounds(sangTrai ? c.Left - them : c.Left, c.Top, c.Width + them, c.Height);
            if (them < thieu)
            {
                if (c is Label l) l.AutoEllipsis = true;
                else ((ButtonBase)c).AutoEllipsis = true;
            }
        }
    }

    /// <summary>Free width beside <paramref name="c"/> up to the nearest sibling on its row or the parent's edge.</summary>
    static int ChoTrong(Control c, bool sangTrai)
    {
        var cha = c.Parent!;
        int bien = sangTrai ? c.Left - cha.DisplayRectangle.Left : cha.DisplayRectangle.Right - c.Right;
        foreach (Control k in cha.Controls)
        {
            if (k == c || !(k.Visible || !cha.Visible) || k.Bottom <= c.Top || k.Top >= c.Bottom) continue;
            if (sangTrai && k.Right <= c.Left) bien = Math.Min(bien, c.Left - k.Right);
            else if (!sangTrai && k.Left >= c.Right) bien = Math.Min(bien, k.Left - c.Right);
        }
        return Math.Max(0, bien);
    }

    static IEnumerable<Control> TatCa(Control cha)
    {
        foreach (Control c in cha.Controls)
        {
            yield return c;
            foreach (var con in TatCa(c)) yield return con;
        }
    }
}
