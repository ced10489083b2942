using BeltaNix.App;
using SolbeVel.Map;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace SolbeVel;
internal static class ClassicButtonFace {
    internal static void Draw(Graphics g, Rectangle bounds, int dpi, bool down,
        bool hot, bool enabled, Color? signal = null) {
        // Below 4 px the two-sided edges would cover the whole face.
        if (bounds.Width < 4 || bounds.Height < 4) {return;}
        bool elevated = hot && enabled;
        // Idle buttons with no signal colour paint nothing, so the normal background shows
        // through.
        if (!elevated && !down && !signal.HasValue) {return;}
        // One device pixel per 96 DPI, at least 1; 144 DPI rounds 1.5 up to 2.
        int border = Math.Max(1, (int)Math.Round(dpi / 96.0));
        using (SolidBrush fill = new(signal ?? (down
            ? Color.FromArgb(222, 222, 222)
            : Color.FromArgb(242, 242, 242)))) {
            g.FillRectangle(fill, bounds);
        }
        // Pressed or signalled buttons without hover get only the fill and no edge.
        if (!elevated) {return;}
        Color topLeft = Color.FromArgb(250, 250, 250);
        Color bottomRight = Color.FromArgb(184, 184, 184);
        // Swapping the edge colours makes a pressed button look sunken instead of raised.
        if (down) {(topLeft, bottomRight) = (bottomRight, topLeft);}
        using SolidBrush first = new(topLeft), second = new(bottomRight);
        g.FillRectangle(first, bounds.Left, bounds.Top, bounds.Width, border);
        g.FillRectangle(first, bounds.Left, bounds.Top, border, bounds.Height);
        g.FillRectangle(second, bounds.Left, bounds.Bottom - border,
            bounds.Width, border);
        g.FillRectangle(second, bounds.Right - border, bounds.Top, border,
            bounds.Height);
    }
}
internal static class MiroviaBrand {
    private static readonly Lazy<Bitmap> Light = new(() => Load("Light"));
    private static readonly Lazy<Bitmap> Dark = new(() => Load("Dark"));
    private static Bitmap Load(string name) {
        using var stream = typeof(MiroviaBrand).Assembly.GetManifestResourceStream(
            "MiroviaBrand." + name) ??
            throw new InvalidOperationException(
                "Missing MIROVIA Tune logo: " + name);
        using Bitmap loaded = new(stream);
        // Copies into a bitmap that does not depend on the stream, since GDI+ needs a
        // stream-backed bitmap's stream kept open.
        return new Bitmap(loaded);
    }
    internal static void Draw(Graphics graphics, Rectangle target,
        bool compact, float opacity = 1f) {
        Bitmap logo = (MiroviaTheme.Dark ? Dark : Light).Value;
        // Saving and restoring the state keeps the changed interpolation mode from reaching later
        // painting on the caller's Graphics.
        GraphicsState previous = graphics.Save();
        try {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using ImageAttributes attributes = new();
            // Matrix33 scales alpha, so opacity 0.5 draws the logo half transparent.
            attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
            if (MiroviaTheme.Dark) {
                // Make the artwork's dark background colour transparent.
                attributes.SetColorKey(Color.FromArgb(14, 20, 26),
                    Color.FromArgb(14, 20, 26));
            }
            if (compact) {
                int iconSize = target.Height;
                // The icon is taken as the left square of the artwork, logo.Height wide.
                graphics.DrawImage(logo,
                    new Rectangle(target.X, target.Y, iconSize, iconSize),
                    0, 0, logo.Height, logo.Height, GraphicsUnit.Pixel,
                    attributes);
                // Crop the wordmark from the artwork and draw it beside the
                // icon. Proportional sizes keep the crop identical at any
                // scale.
                int gap = Math.Max(4, iconSize / 4);
                int textHeight = Math.Max(1, (int)(iconSize * 0.70));
                // Keeps the wordmark's design aspect of 714.97 by 97; a 22 px icon gives
                // textHeight 15 and textWidth 110.
                int textWidth = (int)(textHeight * 714.97 / 97.0);
                Rectangle wordmark = new(
                    target.X + iconSize + gap,
                    target.Y + (iconSize - textHeight) / 2,
                    Math.Max(1, textWidth), textHeight);
                // Source rectangle is the wordmark region of the artwork, scaled from a 1017.29 x
                // 256 design, so any bitmap resolution crops the same area.
                graphics.DrawImage(logo, wordmark,
                    (int)(logo.Width * 302.32 / 1017.29),
                    (int)(logo.Height * 80.0 / 256.0),
                    (int)(logo.Width * 714.97 / 1017.29),
                    (int)(logo.Height * 97.0 / 256.0),
                    GraphicsUnit.Pixel, attributes);
            } else {
                graphics.DrawImage(logo, target, 0, 0, logo.Width,
                    logo.Height, GraphicsUnit.Pixel, attributes);
            }
        } finally {
            graphics.Restore(previous);
        }
    }
}
/// <summary>Tool strip item that paints the compact product logo.</summary>
internal sealed class MiroviaBrandLabel : ToolStripLabel {
    internal MiroviaBrandLabel() {
        Name = "MiroviaTuneLogo";
        AccessibleName = "MIROVIA Tune";
        ToolTipText = "MIROVIA Tune";
        AutoSize = false;
        Alignment = ToolStripItemAlignment.Right;
        Margin = new Padding(8, 0, 8, 0);
    }
    internal void ResizeLogo(Control owner) {
        // The strip that hosts the item takes priority over the caller's control for DPI scaling.
        owner = Owner ?? owner;
        Size = Owner is MiroviaTitleStrip
            ? new Size(Ui.Dp(owner, 150), Ui.Dp(owner, 22))
            : new Size(Ui.Dp(owner, 155), Ui.Dp(owner, 24));
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Owner?.BackColor ?? MiroviaTheme.Surface);
        // Caps the logo height at the DPI-scaled size for the host strip; without an owner it uses
        // 24 unscaled.
        int height = Math.Min(Height,
            Owner is null ? 24 : Ui.Dp(Owner,
                Owner is MiroviaTitleStrip ? 22 : 24));
        MiroviaBrand.Draw(e.Graphics,
            new Rectangle(0, (Height - height) / 2, Width, height), true);
    }
}
/// <summary>Base form: F1 and the title-bar help button open the help for
/// the form's context.</summary>
internal class MiroviaForm : Form {
    protected override void OnHelpRequested(HelpEventArgs e) {
        MiroviaHelp.Show(this, MiroviaHelp.Context(this));
        // Marked handled so the request does not travel on to parent controls.
        e.Handled = true;
    }
    protected override void OnHelpButtonClicked(
        System.ComponentModel.CancelEventArgs e) {
        // Cancelling stops the default help-cursor mode, so clicking the button opens help
        // directly.
        e.Cancel = true;
        MiroviaHelp.Show(this, MiroviaHelp.Context(this));
    }
    protected override void OnLoad(EventArgs e) {
        // Runs before and after base.OnLoad so that buttons added by Load handlers also get icons
        // and theming.
        PreparePresentation();
        base.OnLoad(e);
        // Screen fitting runs after the second pass because adding icons and applying the theme
        // can change control sizes.
        PreparePresentation();
        VuaManHinh.ChuVuaO(this);
        VuaManHinh.KhongCheDuoi(this);
        VuaManHinh.VuaVung(this, VuaManHinh.Vung(this), CoGianVuaMan);
    }
    protected virtual bool CoGianVuaMan => false;
#if !MONO_WINFORMS
    protected override void OnDpiChanged(DpiChangedEventArgs e) {
        base.OnDpiChanged(e);
        VuaManHinh.ChuVuaO(this);
        VuaManHinh.KhongCheDuoi(this);
    }
#endif
    internal void PreparePresentation() {
        bool CoChu(string s) {foreach (char c in s) {if (char.IsLetterOrDigit(c)) {return true;}} return false;}
        void Visit(Control parent) {
            foreach (Control control in parent.Controls) {
                // Only text buttons without an image are given icons, and only when the text
                // contains a letter or digit and does not start with "Button".
                if (control is Button button && button.Image is null &&
                    !MiroviaTheme.IsTextOnlyOk(button) &&
                    !string.IsNullOrWhiteSpace(button.Text) &&
                    !button.Text.StartsWith("Button") &&
                    button.Text.Length > 1 && CoChu(button.Text)) {
                    // Room for the text, 28 DPI-scaled pixels for the icon and spacing, plus the
                    // button's padding.
                    int neededWidth = TextRenderer.MeasureText(button.Text,
                        button.Font).Width + Ui.Dp(button, 28) +
                        button.Padding.Horizontal;
                    // Narrower buttons are left with text only so the label is not clipped.
                    if (button.ClientSize.Width >= neededWidth) {
                        // Removes mnemonic ampersands so the icon lookup receives the visible
                        // title.
                        string title = button.Text.Replace("&", "");
                        MiroviaTheme.SetButtonIcon(button,
                            () => MiroviaIcons.ConfigurationButton(title));
                        if (MiroviaTheme.Enabled) {
                            button.FlatStyle = FlatStyle.Flat;
                        }
                        button.ImageAlign = ContentAlignment.MiddleLeft;
                        button.TextImageRelation = TextImageRelation.ImageBeforeText;
                    }
                }
                // Recurses into every control so that buttons inside panels and group boxes are
                // included.
                Visit(control);
            }
        }
        if (!MiroviaTheme.Khung) {return;}
        Visit(this);
        MiroviaTheme.Apply(this);
    }
}
