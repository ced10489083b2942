using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// One question for all projects with unsaved changes, on quitting or closing them together:
/// OK saves the ticked projects and drops the changes of the others, No drops every change,
/// Cancel keeps everything open. With a countdown (Windows shutting down) the dialog gives the
/// automatic answer itself when the time runs out.
/// </summary>
internal sealed class HopLuuKhiThoat : MiroviaForm
{
    /// <summary>A project row: its name, its file, and whether its changes are saved.</summary>
    internal sealed class Dong
    {
        public string DuAn = "", File = "";
        public bool NoiDung;
        public Dong() { }
        public Dong(string duAn, string file, bool noiDung) { DuAn = duAn; File = file; NoiDung = noiDung; }
    }

    internal readonly ListView Ds;
    internal readonly Label DongDem;
    internal readonly Button Luu, KhongLuu, Huy;
    private readonly System.Windows.Forms.Timer? _dongHo;
    private readonly DialogResult _tuDong;
    private int _conLai;

    /// <summary>Per row, in the order given: save this project's changes.</summary>
    internal IReadOnlyList<bool> LuuNoiDung => Ds.Items.Cast<ListViewItem>().Select(i => i.Checked).ToList();
    /// <summary>True when the countdown ran out and the automatic answer closed the dialog.</summary>
    internal bool TuDongDaTraLoi { get; private set; }
    /// <summary>Raised every second of the countdown with the seconds left.</summary>
    internal event Action<int>? DemNguocDoi;

    internal HopLuuKhiThoat(IEnumerable<Dong> dong, int demNguoc, DialogResult tuDong)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Text = "Save changes?"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(520, 300);
        var cau = new Label { Text = "These projects have unsaved changes. Save the ticked ones?", Location = D(12, 12), AutoSize = true };
        Ds = new() { Location = D(12, 36), Size = C(496, 190), View = View.Details, CheckBoxes = true, FullRowSelect = true };
        Ds.Columns.Add("Project", Ui.Dp(this, 300)); Ds.Columns.Add("File", Ui.Dp(this, 180));
        Ds.Items.AddRange((dong ?? []).Select(d => new ListViewItem([ d.DuAn ?? "", d.File ?? "" ]) { Checked = d.NoiDung }).ToArray());
        DongDem = new() { Location = D(12, 234), Size = C(496, 16), ForeColor = Color.Firebrick };
        Luu = new() { Text = "&Save ticked", Location = D(12, 262), Size = C(120, 26), DialogResult = DialogResult.OK };
        KhongLuu = new() { Text = "Close all &without saving", Location = D(140, 262), Size = C(170, 26), DialogResult = DialogResult.No };
        Huy = new() { Text = "&Cancel", Location = D(408, 262), Size = C(100, 26), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ cau, Ds, DongDem, Luu, KhongLuu, Huy ]);
        AcceptButton = Luu; CancelButton = Huy;
        _tuDong = tuDong;
        _conLai = demNguoc;
        // No countdown without an answer to give.
        if (demNguoc <= 0 || tuDong == DialogResult.None) return;
        _dongHo = new() { Interval = 1000 };
        _dongHo.Tick += (_, _) => Dem();
        Shown += (_, _) => { HienDem(); _dongHo.Start(); };
        Disposed += (_, _) => _dongHo.Dispose();
        // Someone is at the screen: the decision stays with them.
        Ds.ItemChecked += (_, _) => { if (_dongHo.Enabled) { _dongHo.Stop(); DongDem.Text = ""; } };
    }

    private void Dem()
    {
        _conLai--;
        DemNguocDoi?.Invoke(_conLai);
        if (_conLai > 0) { HienDem(); return; }
        _dongHo!.Stop();
        TuDongDaTraLoi = true;
        DialogResult = _tuDong;
    }

    private void HienDem() => DongDem.Text = "Answered automatically in " + _conLai + " s: "
        + (_tuDong == DialogResult.OK ? "save ticked" : _tuDong == DialogResult.No ? "close without saving" : "cancel") + ".";
}
