#if MONO_WINFORMS
namespace SolbeVel;

/// <summary>
/// What .NET Framework 4.7+ Windows Forms has and Mono's Windows Forms lacks. Mono draws the whole
/// desktop at one DPI and never changes it while running, so a control's DPI is the screen's.
/// </summary>
internal static class MonoWinForms
{
    private static int _dpi;

    /// <summary>The screen's DPI (read once); what <c>DeviceDpi</c> reads inside a control.</summary>
    internal static int DeviceDpi
    {
        get
        {
            if (_dpi == 0)
            {
                try { using var g = Graphics.FromHwnd(IntPtr.Zero); _dpi = (int)Math.Round(g.DpiX); }
                catch (Exception) { _dpi = 96; }
                if (_dpi <= 0) _dpi = 96;
            }
            return _dpi;
        }
    }

    extension(Control c)
    {
        internal int DeviceDpi => MonoWinForms.DeviceDpi;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> _goiY = new();

    extension(TextBox t)
    {
        /// <summary>
        /// The grey hint shown while the box is empty and has no focus. Mono's text box draws no
        /// cue banner, so the hint is a label laid over the box.
        /// </summary>
        internal string PlaceholderText
        {
            get => _goiY.TryGetValue(t, out var l) ? l.Text : "";
            set
            {
                var l = _goiY.GetValue(t, TaoGoiY);
                l.Text = value ?? "";
                HienGoiY(t, l);
            }
        }
    }

    private static Label TaoGoiY(TextBox t)
    {
        var l = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = t.BackColor, Font = t.Font, Cursor = Cursors.IBeam };
        l.Click += (_, _) => t.Focus();
        t.Controls.Add(l);
        EventHandler doi = (_, _) => HienGoiY(t, l);
        t.TextChanged += doi; t.GotFocus += doi; t.LostFocus += doi; t.BackColorChanged += (_, _) => l.BackColor = t.BackColor;
        return l;
    }

    private static void HienGoiY(TextBox t, Label l) => l.Visible = l.Text.Length > 0 && t.TextLength == 0 && !t.Focused;
}
#endif
