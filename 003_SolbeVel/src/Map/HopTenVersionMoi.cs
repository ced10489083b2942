using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Name and description of the new version that Save As creates in a native project. The name is
/// the full tree path ("folder\name"); it must differ from every existing version.
/// </summary>
internal sealed class HopTenVersionMoi : MiroviaForm
{
    internal readonly TextBox Ten, MoTa;
    internal readonly Button Ok, Huy;
    private readonly string[] _daCo;

    /// <summary>The trimmed name; null while it is empty.</summary>
    internal string? TenDayDu => (Ten.Text ?? "").Trim() is { Length: > 0 } t ? t : null;

    internal HopTenVersionMoi(IEnumerable<OlsVersion> versions, string? xe)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        _daCo = (versions ?? []).Select(v => v.Name ?? "").ToArray();
        Text = "New version"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(460, 330);
        var duAn = new Label { Text = "Project: " + (string.IsNullOrWhiteSpace(xe) ? "—" : xe), Location = D(12, 12),
            Size = C(436, 16), AutoEllipsis = true };
        Ten = new() { Location = D(100, 38), Size = C(348, 23) };
        var dsCo = new ListBox { Location = D(100, 68), Size = C(348, 82), IntegralHeight = false, TabStop = false };
        dsCo.Items.AddRange(_daCo.Cast<object>().ToArray());
        MoTa = new() { Location = D(100, 160), Size = C(348, 122), Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        Ok = new() { Text = "&OK", Location = D(292, 294), Size = C(75, 24) };
        Huy = new() { Text = "&Cancel", Location = D(373, 294), Size = C(75, 24), DialogResult = DialogResult.Cancel };
        var tip = new ToolTip();
        Disposed += (_, _) => tip.Dispose();
        tip.SetToolTip(Ten, "Full name of the version; a \\ puts it into a folder, e.g. Stage 1\\v2.");
        Controls.AddRange([ duAn, new Label { Text = "Name:", Location = D(12, 42), AutoSize = true }, Ten,
            new Label { Text = "Existing:", Location = D(12, 70), AutoSize = true }, dsCo,
            new Label { Text = "Description:", Location = D(12, 162), AutoSize = true }, MoTa, Ok, Huy ]);
        AcceptButton = Ok; CancelButton = Huy;
        Ok.Click += (_, _) =>
        {
            if (BamOk() is { } loi) MessageBox.Show(this, loi, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        ActiveControl = Ten;
    }

    /// <summary>Checks the name; null and DialogResult OK when it can be used, else the reason.</summary>
    internal string? BamOk()
    {
        string? ten = TenDayDu;
        // The same rule as the project file: no leading, trailing or doubled folder separator.
        if (ten == null || ten[0] == '\\' || ten[^1] == '\\' || ten.Contains("\\\\"))
            return ten == null ? "Enter a name for the new version." : "The name misuses the folder separator \\.";
        if (_daCo.Any(n => string.Equals(n.Trim(), ten, StringComparison.OrdinalIgnoreCase)))
            return "A version named \"" + ten + "\" already exists. Choose another name.";
        DialogResult = DialogResult.OK;
        return null;
    }
}
