using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Edit ▸ Undo more: go back to the Original (LuaChon 0), to the state saved in the project file
/// (1), or undo the chosen step together with all newer ones (2, SoBuoc steps). The steps are
/// listed newest first; the tabs Values and Definitions show one kind only.
/// </summary>
internal sealed class HopHoanTacNhieu : MiroviaForm
{
    internal readonly RadioButton VeGoc, VeDaLuu, HoanTac;
    internal readonly TabControl The;
    internal readonly ListView[] Ds;
    internal readonly Label DongDem;
    internal readonly Button DongY, Huy;
    private readonly List<bool> _laDinhNghia;
    private bool _dangChon;

    internal int LuaChon => VeGoc.Checked ? 0 : VeDaLuu.Checked ? 1 : 2;

    /// <summary>Steps to undo from the newest, 0 when none is chosen. Negative when the chosen
    /// step of a one-kind tab has newer steps of the other kind, which this tab cannot undo.</summary>
    internal int SoBuoc
    {
        get
        {
            var ds = Ds[The.SelectedIndex];
            int i = ds.Items.Cast<ListViewItem>().Where(m => m.Selected).Select(m => (int)m.Tag! + 1).DefaultIfEmpty().Max();
            if (i == 0) return 0;
            // Tab 1 holds value steps, tab 2 definition steps.
            bool khac = The.SelectedIndex > 0 && _laDinhNghia.Take(i).Any(d => d != (The.SelectedIndex == 2));
            return khac ? -i : i;
        }
    }

    internal HopHoanTacNhieu(List<string> nhan, string? loiGoc, string? loiDaLuu, List<bool> laDinhNghia)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        _laDinhNghia = laDinhNghia ?? [];
        Text = "Undo more"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(470, 420);
        var tip = new ToolTip();
        Disposed += (_, _) => tip.Dispose();
        VeGoc = new() { Text = "Reset all values to their &original value", Location = D(12, 12), AutoSize = true, Enabled = loiGoc == null };
        VeDaLuu = new() { Text = "Reset all values to the value &saved in the project file", Location = D(12, 36), AutoSize = true, Enabled = loiDaLuu == null };
        HoanTac = new() { Text = "&Undo the chosen step and all newer steps:", Location = D(12, 60), AutoSize = true };
        if (loiGoc != null) tip.SetToolTip(VeGoc, loiGoc);
        if (loiDaLuu != null) tip.SetToolTip(VeDaLuu, loiDaLuu);
        The = new() { Location = D(12, 84), Size = C(446, 270) };
        Ds = new ListView[3];
        string[] tenThe = [ "All types", "Values", "Definitions" ];
        var buoc = (nhan ?? []).Select((t, k) => (t, k, dn: k < _laDinhNghia.Count && _laDinhNghia[k])).ToList();
        for (int i = 0; i < 3; i++)
        {
            var ds = Ds[i] = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            ds.Columns.Add("#", Ui.Dp(this, 44)); ds.Columns.Add("Step", Ui.Dp(this, 270)); ds.Columns.Add("Type", Ui.Dp(this, 100));
            int loc = i;
            ds.Items.AddRange(buoc.Where(b => loc == 0 || b.dn == (loc == 2)).Select(b =>
                new ListViewItem([ (b.k + 1).ToString(), b.t, b.dn ? "Definition" : "Values" ]) { Tag = b.k }).ToArray());
            ds.SelectedIndexChanged += (_, _) => KeoChon(ds);
            var trang = new TabPage(tenThe[i]);
            trang.Controls.Add(ds);
            The.TabPages.Add(trang);
        }
        DongDem = new() { Location = D(12, 362), Size = C(446, 16), AutoEllipsis = true };
        DongY = new() { Text = "&OK", Location = D(302, 386), Size = C(75, 24), DialogResult = DialogResult.OK };
        Huy = new() { Text = "&Cancel", Location = D(383, 386), Size = C(75, 24), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ VeGoc, VeDaLuu, HoanTac, The, DongDem, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
        HoanTac.Checked = true;
        foreach (var r in new[] { VeGoc, VeDaLuu, HoanTac }) r.CheckedChanged += (_, _) => CapNhat();
        The.SelectedIndexChanged += (_, _) => CapNhat();
        CapNhat();
    }

    // A chosen step is undone with every newer one, so the rows above it are selected as well.
    private void KeoChon(ListView ds)
    {
        if (_dangChon) return;
        _dangChon = true;
        try
        {
            int cuoi = ds.Items.Cast<ListViewItem>().Where(m => m.Selected).Select(m => m.Index).DefaultIfEmpty(-1).Max();
            for (int k = 0; k < ds.Items.Count; k++) ds.Items[k].Selected = k <= cuoi;
            if (cuoi >= 0) HoanTac.Checked = true;
        }
        finally { _dangChon = false; }
        CapNhat();
    }

    private void CapNhat()
    {
        int so = SoBuoc;
        DongDem.Text = !HoanTac.Checked ? "" : so == 0 ? "Click the oldest step to undo."
            : so < 0 ? "Newer steps of the other type lie in between — choose the steps on the All types tab."
            : so + (so == 1 ? " step" : " steps") + " will be undone.";
        DongY.Enabled = !HoanTac.Checked || so != 0;
    }
}
