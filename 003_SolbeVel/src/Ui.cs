using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolbeVel;

/// <summary>
/// Bộ giao diện chung: phông, màu vai trò, co giãn theo DPI, các hàm dựng control và các
/// renderer dùng chung. Every colour follows <see cref="MiroviaTheme"/>: with the theme on it
/// returns the palette entry, with the classic look a fixed Windows-like colour.
/// </summary>
internal static class Ui
{
    /// <summary>Kiểu nút: Primary is the dialog's main action (MiroviaTheme.Apply spots it by
    /// its Accent/Blue face).</summary>
    internal enum Look { Normal, Primary }

    private static bool Bat => MiroviaTheme.Enabled;
    private static Color Rgb(int rgb) => Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    // ---- colours of the chrome (strips, panels, bars)
    internal static Color ChromeBg => Bat ? MiroviaTheme.ToolbarSurface : Rgb(0xF0F0F0);
    internal static Color ChromeEdge => Bat ? MiroviaTheme.Line : Rgb(0xC8C8C8);
    internal static Color ChromeHover => Bat ? MiroviaTheme.Hover : Rgb(0xE5F1FB);
    internal static Color ChromePressed => Bat ? MiroviaTheme.Selection : Rgb(0xCCE4F7);
    internal static Color ChromeText => Bat ? MiroviaTheme.Ink : Rgb(0x1E1E1E);
    internal static Color ChromeMuted => Bat ? MiroviaTheme.Muted : Rgb(0x6D6D6D);
    internal static Color AccentSteel => Bat ? MiroviaTheme.Accent : Rgb(0x4682B4);
    internal static Color AccentSteelSoft => Bat ? MiroviaTheme.Selection : Rgb(0xC6D6E6);
    internal static Color StatusBg => Bat ? MiroviaTheme.ToolbarSurface : Rgb(0xF0F0F0);

    // ---- colours of dialogs and content
    /// <summary>Classic primary-button face.</summary>
    internal static Color Blue => Rgb(0x0078D7);
    internal static Color Accent => Bat ? MiroviaTheme.Accent : Blue;
    internal static Color Surface => Bat ? MiroviaTheme.Surface : SystemColors.Control;
    internal static Color PanelBg => Bat ? MiroviaTheme.Surface : SystemColors.Control;
    internal static Color Ink => Bat ? MiroviaTheme.Ink : SystemColors.ControlText;
    internal static Color Muted => Bat ? MiroviaTheme.Muted : SystemColors.GrayText;
    internal static Color Danger => Bat ? MiroviaTheme.Increased : Rgb(0xC42B1C);

    // ---- Wo*: the window chrome of the main form (menu, drop-downs, bars) used by ThanhMenu.cs
    internal static Color WoNenMenu => Bat ? MiroviaTheme.MenuSurface : Rgb(0xFFFFFF);
    internal static Color WoNenMenuTha => Bat ? MiroviaTheme.MenuSurface : Rgb(0xF2F2F2);
    internal static Color WoChonMenuTha => Bat ? MiroviaTheme.Hover : Rgb(0xCCE8FF);
    internal static Color WoVienMenuTha => Bat ? MiroviaTheme.Line : Rgb(0xCCCCCC);
    internal static Color WoVachMenuTha => Bat ? MiroviaTheme.Line : Rgb(0xD7D7D7);
    internal static Color WoNenThanh => Bat ? MiroviaTheme.ToolbarSurface : Rgb(0xF5F5F5);
    internal static Color WoNenKhung => Bat ? MiroviaTheme.Surface : Rgb(0xF0F0F0);
    internal static Color WoNenTrangThai => Bat ? MiroviaTheme.ToolbarSurface : Rgb(0xF0F0F0);
    internal static Color WoVachNgan => Bat ? MiroviaTheme.Line : Rgb(0xD0D0D0);
    /// <summary>Checked strip button, and the same button under the mouse.</summary>
    internal static Color WoNutBat => Bat ? MiroviaTheme.Selection : Rgb(0xCCE4F7);
    internal static Color WoNutBatRe => Bat ? MiroviaTheme.Hover : Rgb(0xB8DAF5);
    /// <summary>The steel dots of the strip handle.</summary>
    internal static Color WoTayNam => Bat ? MiroviaTheme.Muted : Rgb(0x6F8496);

    // ---- fonts. Shared instances: never dispose them.
    private static FontFamily Ho(FontFamily duPhong, params string[] ten)
    {
        foreach (var t in ten)
            try { return new FontFamily(t); } catch (ArgumentException) { }
        return duPhong;
    }
    private static readonly FontFamily HoChu = Ho(FontFamily.GenericSansSerif, "Segoe UI", "DejaVu Sans");
    private static readonly FontFamily HoMono = Ho(FontFamily.GenericMonospace, "Consolas", "DejaVu Sans Mono", "Courier New");
    internal static readonly Font Body = new(HoChu, 9f);
    internal static readonly Font Small = new(HoChu, 8f);
    internal static readonly Font Mono = new(HoMono, 9f);

    /// <summary>
    /// A new monospaced font for data tables, sized in whole pixels for the given DPI, so a table
    /// moved to another screen gets a new font (the caller owns and disposes it). 9 pt at 96 DPI
    /// is 12 px, at 144 DPI 18 px.
    /// </summary>
    internal static Font MonoDuLieu(float pt, int dpi)
        => new(HoMono, Math.Max(1f, (float)Math.Round(pt * dpi / 72f)), GraphicsUnit.Pixel);

    // ---- DPI
    /// <summary>
    /// Scales a length given at 96 DPI to the DPI of <paramref name="o"/> (a control, a strip
    /// item, a Graphics; anything else uses the screen's). At 144 DPI Dp(x, 10) is 15.
    /// </summary>
    internal static int Dp(this object? o, int px) => (int)Math.Round(px * DpiCua(o) / 96.0);

    private static float DpiCua(object? o) => o switch
    {
        Control c => DpiControl(c),
        ToolStripItem i when (i.Owner ?? i.GetCurrentParent()) is { } s => DpiControl(s),
        Graphics g => g.DpiX,
        _ => DpiManHinh.Value,
    };

    /// <summary>Mono's Windows Forms has no Control.DeviceDpi; there the screen DPI is used.</summary>
    private static bool _coDeviceDpi = true;
    private static float DpiControl(Control c)
    {
        if (_coDeviceDpi)
            try { return DeviceDpi(c); } catch (MissingMemberException) { _coDeviceDpi = false; }
        return DpiManHinh.Value;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float DeviceDpi(Control c) => c.DeviceDpi;

    private static readonly Lazy<float> DpiManHinh = new(() =>
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX > 0 ? g.DpiX : 96f; }
        catch (Exception e) when (e is ExternalException or ArgumentException or NotSupportedException or DllNotFoundException or EntryPointNotFoundException) { return 96f; }
    });

    // ---- renderers, one shared instance each
    private static ToolStripRenderer? _kieuThanh, _kieuTab, _flat;
    /// <summary>Menu, drop-downs, tool and status bars of the main window.</summary>
    internal static ToolStripRenderer KieuThanh => _kieuThanh ??= new ThanhToolStripRenderer();
    /// <summary>The tab column (mode tabs) of a map window.</summary>
    internal static ToolStripRenderer KieuTab => _kieuTab ??= new DaiTabRenderer();
    /// <summary>Flat bars inside tool windows.</summary>
    internal static ToolStripRenderer Flat => _flat ??= new FlatToolStripRenderer();

    /// <summary>
    /// True for the GDI/GDI+ failures a paint handler may swallow (GDI+ throws a plain
    /// ExternalException, device-context calls a Win32Exception); COM and SEH errors pass on.
    /// </summary>
    internal static bool LoiGdiKhiVe(ExternalException loi)
        => loi.GetType() == typeof(ExternalException) || loi is Win32Exception;

    // ---- control factories
    internal static Button Btn(string text, Look look = Look.Normal, EventHandler? click = null)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, UseMnemonic = false };
        b.MinimumSize = new Size(Dp(b, 75), Dp(b, 23));
        b.Padding = new Padding(Dp(b, 6), 0, Dp(b, 6), 0);
        if (look == Look.Primary)
        {
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Accent;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = Accent;
        }
        if (click is not null) b.Click += click;
        return b;
    }

    internal static CheckBox Check(string text, bool on = false)
        => new() { Text = text, Checked = on, AutoSize = true, UseMnemonic = false };

    internal static RadioButton Radio(string text, bool on)
        => new() { Text = text, Checked = on, AutoSize = true, UseMnemonic = false };

    /// <summary>
    /// A text box. <paramref name="chiHex"/> accepts only hex digits (shown upper case);
    /// <paramref name="mono"/> uses the monospaced font.
    /// </summary>
    internal static TextBox Input(bool chiHex = false, bool mono = false)
    {
        var o = new TextBox();
        if (mono) o.Font = Mono;
        if (chiHex)
        {
            o.CharacterCasing = CharacterCasing.Upper;
            o.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !Uri.IsHexDigit(e.KeyChar);
        }
        return o;
    }

    /// <summary>A one-line label; <paramref name="mau"/> sets the text colour.</summary>
    internal static Label Text(string text, Color? mau = null)
    {
        var l = new Label { Text = text, AutoSize = true, UseMnemonic = false };
        l.Margin = new Padding(Dp(l, 3), Dp(l, 7), Dp(l, 3), Dp(l, 3));
        if (mau is { } m) l.ForeColor = m;
        return l;
    }

    /// <summary>A muted note that wraps to the width of its table row.</summary>
    internal static Label Note(string text)
        => new() { Text = text, AutoSize = true, Dock = DockStyle.Fill, ForeColor = Muted, UseMnemonic = false };

    /// <summary>A drop-down list of fixed choices, the first one selected.</summary>
    internal static ComboBox Pick(params string[] choices)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        c.Items.AddRange(choices);
        if (choices.Length > 0) c.SelectedIndex = 0;
        return c;
    }

    internal static DataGridView Grid(bool chiDoc) => Grid<DataGridView>(chiDoc);

    /// <summary>
    /// A plain table: no new-row line, no row headers, rows and columns not resizable by the
    /// user; read-only when <paramref name="chiDoc"/>.
    /// </summary>
    internal static T Grid<T>(bool chiDoc) where T : DataGridView, new()
        => new()
        {
            ReadOnly = chiDoc,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToResizeColumns = false,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Surface,
        };

    /// <summary>
    /// One-column table whose rows are added with <see cref="Row"/>; <paramref name="lapDay"/>
    /// fills its parent, otherwise it sits at the top and takes its content's height.
    /// </summary>
    internal static TableLayoutPanel Stack(bool lapDay)
    {
        var t = new TableLayoutPanel { ColumnCount = 1, RowCount = 0 };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        if (lapDay) t.Dock = DockStyle.Fill;
        else { t.Dock = DockStyle.Top; t.AutoSize = true; t.AutoSizeMode = AutoSizeMode.GrowAndShrink; }
        return t;
    }

    /// <summary>Appends <paramref name="c"/> as the next row; <paramref name="gian"/> gives it
    /// the remaining height, otherwise the row takes the control's own height.</summary>
    internal static void Row(TableLayoutPanel bang, Control c, bool gian)
    {
        bang.RowStyles.Add(gian ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        bang.RowCount = bang.RowStyles.Count;
        if (gian) c.Dock = DockStyle.Fill;
        bang.Controls.Add(c, 0, bang.RowCount - 1);
    }

    /// <summary>A right-aligned button row that shows the buttons in the order given.</summary>
    internal static FlowLayoutPanel Buttons(params Button[] buttons)
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        // Right-to-left flow puts the first control added at the far right, so add them reversed.
        for (var i = buttons.Length - 1; i >= 0; i--) p.Controls.Add(buttons[i]);
        return p;
    }
}
