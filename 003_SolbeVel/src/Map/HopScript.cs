/*
 * Dialog that previews a ScriptPlan before it runs: the file name, the map-definition count, any
 * skipped optional search groups and a list of each planned map with address, size and folder. If
 * execute modes and a recompute delegate are both given, a mode combo appears. Choosing a mode
 * calls TinhLai, which asks the delegate for a new plan and updates the change summary, the
 * early-stop warning and the Run button. KeHoach, CheDoChon and TranhTrung hold the final state
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Hộp Scripts: hiện tên file, số map + bảng xem trước và chế độ chạy trước khi đi vào ROM image.
/// </summary>
internal sealed class HopScript : MiroviaForm
{
    /// <summary>
    /// CheDo stays null when the mode row is not shown; TinhLai and CheDoChon both check for that.
    /// </summary>
    internal readonly ComboBox CheDo;
    internal readonly Label DongThay, DongDung;
    /// <summary>
    /// Checked by default; this class only displays it and never reads it.
    /// </summary>
    internal readonly CheckBox TranhTrung = new() { Text = "Avoid duplicate definitions", Checked = true, AutoSize = true };
    private readonly Button _run;
    private readonly Func<string, ScriptPlan> _tinhLai;

    internal static string ChuDung(string stopped) =>
        stopped == null ? null : "The script stops early — " +
            stopped.Replace("\r", "").Replace("\n", " ") + " Only the changes made before that line are applied; the rest of the script does not run.";
    /// <summary>
    /// Starts as the passed plan, is replaced by each successful TinhLai and becomes null after a
    /// failed one.
    /// </summary>
    internal ScriptPlan KeHoach { get; private set; }
    /// <summary>
    /// Mode keys in the same order as CheDo's items, so one SelectedIndex indexes both.
    /// </summary>
    private readonly List<string> _cheDo = [];
    /// <summary>
    /// Null when there is no combo or nothing is selected yet.
    /// </summary>
    internal string CheDoChon => CheDo is { SelectedIndex: >= 0 } ? _cheDo[CheDo.SelectedIndex] : null;

    internal HopScript(string path, ScriptPlan plan, IReadOnlyList<string> cheDo = null,
        Func<string, ScriptPlan> tinhLai = null, string macDinh = null)
    {
        Text = "Scripts"; Font = Ui.Body; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 900), Ui.Dp(this, 510));
        MinimumSize = SizeFromClientSize(new Size(Ui.Dp(this, 640), Ui.Dp(this, 360)));
        ShowInTaskbar = false; MinimizeBox = false;
        KeHoach = plan; _tinhLai = tinhLai;
        // The mode row needs a non-empty mode list and the delegate; without both the row is
        // hidden and the header says the ROM bytes stay unchanged.
        bool coCheDo = cheDo != null && cheDo.Count > 0 && tinhLai != null;
        // Six rows filled in Controls.Add order: header, mode row, stop warning, map list (the
        // Percent row takes the remaining height), checkbox, buttons.
        var bang = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 12)), ColumnCount = 1, RowCount = 6 };
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bang.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        string boQua = plan.SkippedSearchGroups == 0 ? "" : $"\r\nSkipped {plan.SkippedSearchGroups} optional search group(s) with no match.";
        var tieuDe = new Label
        {
            AutoSize = true, MaximumSize = new Size(Ui.Dp(this, 870), 0),
            Text = Path.GetFileName(path) + "\r\n" + $"{plan.Maps.Count} map definition(s)." +
                (coCheDo ? "" : " ROM bytes will remain unchanged.") + boQua,
            Margin = new Padding(0, 0, 0, Ui.Dp(this, 10))
        };
        var hangCheDo = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Visible = coCheDo,
            Margin = new Padding(0, 0, 0, Ui.Dp(this, 8)) };
        DongThay = new() { AutoSize = true, Margin = new Padding(Ui.Dp(this, 10), Ui.Dp(this, 4), 0, 0) };
        // UseMnemonic is off so an '&' in a script message prints literally instead of
        // underlining.
        DongDung = new() { AutoSize = true, MaximumSize = new Size(Ui.Dp(this, 870), 0), Visible = false, UseMnemonic = false,
            Margin = new Padding(0, 0, 0, Ui.Dp(this, 8)) };
        if (coCheDo)
        {
            CheDo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Dp(this, 220) };
            // The loop walks EXECUTE_MODES, not cheDo, so the combo follows WorkScript's order,
            // and requested modes missing from EXECUTE_MODES are left out; label l is taken as the
            // display text for mode l.
            for (int l = 0; l < WorkScript.EXECUTE_MODES.Length; l++)
            {
                if (!cheDo.Contains(WorkScript.EXECUTE_MODES[l])) continue;
                _cheDo.Add(WorkScript.EXECUTE_MODES[l]);
                CheDo.Items.Add(WorkScript.EXECUTE_LABELS[l]);
            }
            hangCheDo.Controls.Add(new Label { Text = "Mode:", AutoSize = true, Margin = new Padding(0, Ui.Dp(this, 4), Ui.Dp(this, 6), 0) });
            hangCheDo.Controls.Add(CheDo);
            hangCheDo.Controls.Add(DongThay);
        }
        var danhSach = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, ShowItemToolTips = true };
        danhSach.Columns.Add("Map", Ui.Dp(this, 380));
        danhSach.Columns.Add("Address", Ui.Dp(this, 100));
        danhSach.Columns.Add("Size", Ui.Dp(this, 80));
        danhSach.Columns.Add("Folder", Ui.Dp(this, 290));
        foreach (var sm in plan.Maps)
        {
            var m = sm.Map;
            // The address is shown as six hex digits, e.g. 0x1A2B becomes "001A2B".
            danhSach.Items.Add(new ListViewItem([ m.Name, m.Addr.ToString("X6"), m.Cols + " x " + m.Rows, sm.Folder ])
                { ToolTipText = m.Name + "\r\n" + sm.Folder });
        }
        // With RightToLeft flow the first button added (Cancel) sits at the far right and Run to
        // its left.
        var hangNut = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true,
            MinimumSize = new Size(Ui.Dp(this, 80), Ui.Dp(this, 26)) };
        _run = new() { Text = "Run", DialogResult = DialogResult.OK, AutoSize = true,
            MinimumSize = new Size(Ui.Dp(this, 80), Ui.Dp(this, 26)) };
        hangNut.Controls.Add(huy);
        hangNut.Controls.Add(_run);
        bang.Controls.Add(tieuDe);
        bang.Controls.Add(hangCheDo);
        bang.Controls.Add(DongDung);
        bang.Controls.Add(danhSach);
        bang.Controls.Add(TranhTrung);
        bang.Controls.Add(hangNut);
        Controls.Add(bang);
        AcceptButton = _run; CancelButton = huy;
        if (coCheDo)
        {
            // The handler is attached before SelectedIndex is set; the index starts at -1, so the
            // assignment fires TinhLai and the first summary is computed.
            CheDo.SelectedIndexChanged += (_, _) => TinhLai();
            // macDinh wins if it survived the filtering, otherwise cheDo[0]; if that was filtered
            // out, IndexOf gives -1 and Max turns it into 0.
            int chon = _cheDo.IndexOf(macDinh != null && _cheDo.Contains(macDinh) ? macDinh : cheDo[0]);
            CheDo.SelectedIndex = Math.Max(0, chon);
        }
    }

    internal void TinhLai()
    {
        if (CheDo == null) return;
        // Only the three listed exception types are caught here; any other one propagates to the
        // caller.
        try
        {
            KeHoach = _tinhLai(CheDoChon);
            DongThay.Text = $"{KeHoach.ReplaceCommands} replace command(s) — {KeHoach.ChangedBytes} byte(s) of the image will change (one undo step).";
            DongDung.Text = ChuDung(KeHoach.Stopped) ?? "";
            DongDung.Visible = KeHoach.Stopped != null;
            _run.Enabled = true;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // The plan is cleared and Run disabled so a failed mode cannot run an older plan; the
            // line shows the mode key and the exception text.
            KeHoach = null;
            DongThay.Text = CheDoChon + ": " + ex.Message;
            DongDung.Visible = false;
            _run.Enabled = false;
        }
    }
}
