using System.Text;

namespace BeltaNix.App;

/// <summary>
/// The help window, one for the whole program. A topic's page lists the commands that
/// <see cref="HelpContext"/> files under it; the topic list on the left leads to the others.
/// </summary>
internal static class MiroviaHelp
{
    static HelpWindow? _cuaSo;

    /// <summary>The help window while it exists (shown or hidden), else null.</summary>
    internal static Form? Window => _cuaSo is { IsDisposed: false } ? _cuaSo : null;

    /// <summary>The topic of a dialog, by its class name; null when it has none (the contents page).</summary>
    internal static string? Context(Form f) =>
        f != null && HelpContext.Dialogs.TryGetValue(f.GetType().Name, out var chuDe) ? chuDe : null;

    /// <summary>Shows <paramref name="chuDe"/> (null: the contents) in the help window, owned by <paramref name="owner"/>.</summary>
    internal static void Show(Form? owner, string? chuDe)
    {
        var w = _cuaSo is { IsDisposed: false } ? _cuaSo : _cuaSo = new HelpWindow();
        if (owner != null && owner != w && !owner.IsDisposed && w.Owner != owner) w.Owner = owner;
        w.Hien(chuDe);
        if (!w.Visible) w.Show();
        w.Activate();
    }

    /// <summary>Every topic named in the help tables.</summary>
    internal static List<string> CacChuDe() =>
        HelpContext.Commands.Values.Concat(HelpContext.Dialogs.Values)
            .Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();

    /// <summary>The page text of a topic; null gives the contents.</summary>
    internal static string Trang(string? chuDe)
    {
        var sb = new StringBuilder();
        if (string.IsNullOrEmpty(chuDe))
        {
            sb.Append("MIROVIA Tune help — contents\r\n\r\nChoose a topic on the left. In any menu, F1 opens the topic of the highlighted command; in a dialog, F1 opens the dialog's topic.\r\n");
            return sb.ToString();
        }
        var lenh = HelpContext.Commands.Where(kv => kv.Value == chuDe).Select(kv => kv.Key)
            .OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase).ToList();
        sb.Append("Topic: ").Append(chuDe).Append("\r\n\r\n");
        if (lenh.Count == 0) sb.Append("No menu command is filed under this topic.\r\n");
        else
        {
            sb.Append("Commands:\r\n");
            foreach (var k in lenh) sb.Append("  • ").Append(k).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Named as in <see cref="HelpContext.Dialogs"/>, so F1 here opens the "help" topic.</summary>
    sealed class HelpWindow : SolbeVel.MiroviaForm
    {
        readonly ListBox _ds = new() { Dock = DockStyle.Left, Width = 180, IntegralHeight = false };
        readonly TextBox _chu = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        bool _dangDat;

        internal HelpWindow()
        {
            Text = "MIROVIA Tune help";
            ShowInTaskbar = false;
            ClientSize = new Size(640, 420);
            Controls.Add(_chu);
            Controls.Add(_ds);
            _ds.Items.AddRange(CacChuDe().ToArray<object>());
            _ds.SelectedIndexChanged += (_, _) => { if (!_dangDat && _ds.SelectedItem is string t) _chu.Text = Trang(t); };
        }

        internal void Hien(string? chuDe)
        {
            _dangDat = true;
            try
            {
                // A topic asked for by a window but absent from the tables still gets its entry.
                if (!string.IsNullOrEmpty(chuDe) && !_ds.Items.Contains(chuDe)) _ds.Items.Add(chuDe);
                _ds.SelectedItem = string.IsNullOrEmpty(chuDe) ? null : chuDe;
                _chu.Text = Trang(chuDe);
            }
            finally { _dangDat = false; }
        }
    }
}
