using System.Drawing.Drawing2D;

namespace SolbeVel;

/// <summary>
/// Dải tiêu đề của cửa sổ chính ở giao diện Mirovia. The themed main form has no native frame
/// (FormBorderStyle.None), so this strip takes the place of the caption band: it shows the
/// context (the window title; ThanhToolStripRenderer draws its labels muted), moves the window
/// when dragged, maximises or restores it on a double-click, and carries the minimise, maximise
/// and close buttons. The form adds the logo (MiroviaBrandLabel) like any other item.
/// </summary>
internal sealed class MiroviaTitleStrip : ToolStrip
{
    private readonly ToolStripLabel _ngCanh = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly NutCuaSo[] _nut;
    /// <summary>Cursor offset from the form's corner while the window is being dragged.</summary>
    private Point? _keo;

    internal MiroviaTitleStrip()
    {
        Dock = DockStyle.Top;
        GripStyle = ToolStripGripStyle.Hidden;
        CanOverflow = false;
        AutoSize = false;
        TabStop = false;
        ShowItemToolTips = true;
        Renderer = Ui.KieuThanh;
        // Right-aligned items are placed from the right edge in the order they are added.
        _nut = [new(NutCuaSo.Loai.Dong), new(NutCuaSo.Loai.PhongTo), new(NutCuaSo.Loai.ThuNho)];
        Items.Add(_ngCanh);
        Items.AddRange(_nut);
        ResizeHeader();
    }

    /// <summary>Shows the window's context (its title) in the strip.</summary>
    internal void UpdateContext(string context)
    {
        _ngCanh.Text = context;
        _ngCanh.ToolTipText = context;
    }

    /// <summary>
    /// Sets the strip height for the current font and DPI: at least 30 dp, the font height plus
    /// 10 dp, and room for the tallest item (the logo). The caption buttons take the full height.
    /// </summary>
    internal void ResizeHeader()
    {
        var cao = Math.Max(Ui.Dp(this, 30), Font.Height + Ui.Dp(this, 10));
        foreach (ToolStripItem i in Items)
            if (i is not NutCuaSo && i != _ngCanh) cao = Math.Max(cao, i.Height + i.Margin.Vertical + Ui.Dp(this, 6));
        foreach (var n in _nut)
        {
            n.Margin = Padding.Empty;
            n.Size = new Size(Ui.Dp(this, 46), cao - Padding.Vertical);
        }
        _ngCanh.Height = Font.Height + Ui.Dp(this, 4);
        Height = cao;
        PerformLayout();
        Invalidate();
    }

    /// <summary>The context label takes the width the other items leave, so a long title never
    /// pushes the caption buttons out of the strip.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        var khac = 0;
        foreach (ToolStripItem i in Items)
            if (i != _ngCanh && i.Available) khac += i.Width + i.Margin.Horizontal;
        var rong = Math.Max(0, DisplayRectangle.Width - khac - _ngCanh.Margin.Horizontal - 1);
        if (_ngCanh.Width != rong) _ngCanh.Width = rong;
        base.OnLayout(e);
    }

    /// <summary>The maximise glyph follows the window state, which changes the strip's width.</summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Invalidate(true);
    }

    /// <summary>Empty strip and labels (title, logo) are the drag area; buttons are not.</summary>
    private bool LaNen(Point p) => GetItemAt(p) is null or ToolStripLabel;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A maximised window is not dragged; it is restored by a double-click first.
        if (e.Button == MouseButtons.Left && FindForm() is { WindowState: FormWindowState.Normal } f && LaNen(e.Location))
            _keo = new Point(Cursor.Position.X - f.Left, Cursor.Position.Y - f.Top);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_keo is { } k && e.Button == MouseButtons.Left && FindForm() is { } f)
            f.Location = new Point(Cursor.Position.X - k.X, Cursor.Position.Y - k.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _keo = null;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        _keo = null;
        if (e.Button == MouseButtons.Left && LaNen(e.Location) && FindForm() is { } f) DaoPhongTo(f);
    }

    private static void DaoPhongTo(Form f)
        => f.WindowState = f.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    /// <summary>Caption button that draws its own glyph in the item's text colour. Close turns
    /// red under the mouse, as the native caption does.</summary>
    private sealed class NutCuaSo : ToolStripButton
    {
        internal enum Loai { ThuNho, PhongTo, Dong }
        private readonly Loai _loai;

        internal NutCuaSo(Loai loai)
        {
            _loai = loai;
            DisplayStyle = ToolStripItemDisplayStyle.None;
            Alignment = ToolStripItemAlignment.Right;
            AutoSize = false;
            AutoToolTip = false;
            ToolTipText = AccessibleName = loai switch { Loai.ThuNho => "Minimize", Loai.PhongTo => "Maximize / Restore", _ => "Close" };
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Owner?.FindForm() is not { } f) return;
            if (_loai == Loai.ThuNho) f.WindowState = FormWindowState.Minimized;
            else if (_loai == Loai.PhongTo) DaoPhongTo(f);
            else f.Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var mau = Enabled ? ForeColor : Ui.Muted;
            if (_loai == Loai.Dong && Selected && Enabled)
            {
                using var do_ = new SolidBrush(Color.FromArgb(196, 43, 28));
                g.FillRectangle(do_, new Rectangle(Point.Empty, Size));
                mau = Color.White;
            }
            else base.OnPaint(e);
            // The glyph is a 10 dp square in the middle of the button, drawn with a 1 dp pen.
            int s = Ui.Dp(this, 10), x = (Width - s) / 2, y = (Height - s) / 2, d = Math.Max(2, Ui.Dp(this, 2));
            using var but = new Pen(mau, Math.Max(1, Ui.Dp(this, 1)));
            switch (_loai)
            {
                case Loai.ThuNho:
                    g.DrawLine(but, x, y + s / 2, x + s, y + s / 2);
                    break;
                case Loai.PhongTo when Owner?.FindForm()?.WindowState == FormWindowState.Maximized:
                    // Restore: a window with a second one behind it.
                    g.DrawRectangle(but, x, y + d, s - d, s - d);
                    g.DrawLines(but, [new Point(x + d, y + d), new Point(x + d, y), new Point(x + s, y), new Point(x + s, y + s - d), new Point(x + s - d, y + s - d)]);
                    break;
                case Loai.PhongTo:
                    g.DrawRectangle(but, x, y, s, s);
                    break;
                default:
                    var cu = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawLine(but, x, y, x + s, y + s);
                    g.DrawLine(but, x + s, y, x, y + s);
                    g.SmoothingMode = cu;
                    break;
            }
        }
    }
}
