/*
 * A modal dialog that lists the script files of one extension in a base folder or one of its
 * direct sub-folders, marks each as applyable or not through the caller's callback, and hands the
 * chosen path back in DuongDanChon with DialogResult.OK. The constructor builds the controls,
 * wires the events, then fills the folder combo and the file list. Every selection change goes
 * through CapNhatNut, which reads the selected script and fills the mode combo that CheDoChon
 * reads back. Deleting, adding and changing the folder all end by rebuilding the list. The
 * optional delegates, when set, replace the confirmation prompt, the Notepad launch and the folder
 * dialog.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;

using SolbeVel;

namespace SolbeVel.Map;

/// <summary>The "Scripts" window: lists the scripts in a folder, with the date they were changed, their name, whether the current project can apply them, and the buttons below.</summary>
internal sealed class HopKichBan : MiroviaForm
{
    /// <summary>Extension of the script files this dialog lists.</summary>
    internal const string DuoiScript = ".Winolsskript";
    /// <summary>
    /// Item 0 stands for the base folder itself; every other item is "\name" of a sub-folder, which
    /// ThuMucHienTai trims and combines with _thuMuc.
    /// </summary>
    internal readonly ComboBox ThuMucCon;
    /// <summary>
    /// The labels here match _cheDoO index for index, so the selected index picks the mode key.
    /// </summary>
    internal readonly ComboBox CheDoThay;
    internal readonly System.Windows.Forms.ListView DanhSach;
    internal readonly Button ThucHien, Sua, Xoa, Them, MoFile, ChonThuMuc, Dong;
    internal readonly CheckBox TuKiem, ChiApDung;
    internal readonly Label SoScript;
    private readonly MapEditorForm _chu;
    /// <summary>
    /// Called once per listed file while checking runs; null means applyable, and any text is the
    /// reason shown in the row's tooltip.
    /// </summary>
    private readonly Func<string, string?> _lyDoKhongApDung;
    /// <summary>
    /// The base folder; DoiThuMuc replaces it, and so does ThemMoi when the new script is saved
    /// elsewhere.
    /// </summary>
    private string _thuMuc;
    private readonly System.Windows.Forms.ToolTip _tip = new();
    /// <summary>Deletes permanently instead of using the Recycle Bin.</summary>
    internal bool XoaVinhVien;
    /// <summary>When set, these replace the modal prompts and dialogs.</summary>
    internal Func<string, bool>? XacNhanXoaThay;
    /// <summary>
    /// When set, it receives the selected path instead of Notepad being started.
    /// </summary>
    internal Action<string>? MoSoanThaoThay;
    /// <summary>
    /// When set, it replaces the folder dialog; a null or blank result leaves the folder unchanged.
    /// </summary>
    internal Func<string?>? ChonThuMucThay;

    /// <summary>The file to run, once it has been chosen.</summary>
    internal string? DuongDanChon { get; private set; }
    /// <summary>The folder shown, which may be a sub-folder of the configured script folder.</summary>
    internal string ThuMucHienTai => ThuMucCon.SelectedIndex > 0 && ThuMucCon.SelectedItem is string ten ? Path.Combine(_thuMuc, ten.TrimStart('\\')) : _thuMuc;

    /// <param name="cheDoMap">True when the current data file is a Map — the title shows the mode.</param>
    /// <param name="lyDoKhongApDung">null = applyable; else the reason.</param>
    internal HopKichBan(MapEditorForm chu, string thuMuc, bool cheDoMap, Func<string, string?> lyDoKhongApDung)
    {
        _chu = chu;
        _thuMuc = thuMuc;
        _lyDoKhongApDung = lyDoKhongApDung;
        Text = "Scripts (Mode: " + (cheDoMap ? "Map" : "Hexdump") + ")";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        // Sizes and positions go through Ui.Dp, as P and S do for every control, so the layout
        // scales with the display's DPI.
        ClientSize = new Size(Ui.Dp(this, 500), Ui.Dp(this, 318));

        Add(new Label { Text = "The following scripts are currently available in:", Location = P(12, 14), AutoSize = true });
        ThuMucCon = Add(new ComboBox { Location = P(268, 10), Size = S(150, 21), DropDownStyle = ComboBoxStyle.DropDownList });
        ChonThuMuc = Add(new Button { Text = "Folder...", Location = P(424, 9), Size = S(64, 23) });

        // With MultiSelect off, SelectedItems[0] is the only selection that Chon and NapDanhSach
        // read.
        DanhSach = Add(new System.Windows.Forms.ListView { Location = P(12, 40), Size = S(476, 140), View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true });
        DanhSach.Columns.Add("Date", Ui.Dp(this, 130));
        DanhSach.Columns.Add("Applyable?", Ui.Dp(this, 80));
        DanhSach.Columns.Add("Name", Ui.Dp(this, 240));

        ThucHien = Add(new Button { Text = "&Execute", Location = P(12, 186), Size = S(75, 23) });
        Sua = Add(new Button { Text = "E&dit...", Location = P(93, 186), Size = S(75, 23) });
        Xoa = Add(new Button { Text = "&Delete", Location = P(174, 186), Size = S(75, 23) });
        MoFile = Add(new Button { Text = "&Open...", Location = P(336, 186), Size = S(75, 23) });
        Them = Add(new Button { Text = "&Add...", Location = P(417, 186), Size = S(71, 23) });

        TuKiem = Add(new CheckBox { Text = "Check all scripts automatically", Location = P(12, 216), Size = S(300, 20), Checked = true });
        ChiApDung = Add(new CheckBox { Text = "Show only scripts that can be applied to the current project", Location = P(12, 238), Size = S(400, 20), Checked = true });
        CheDoThay = Add(new ComboBox { Location = P(12, 262), Size = S(400, 21), DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false });
        _tip.SetToolTip(CheDoThay, "How a script that changes ROM bytes applies its changes — only the script's modes; the first mode of its replace_mode is preselected.");
        SoScript = Add(new Label { Location = P(420, 240), Size = S(68, 18), TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = System.Drawing.SystemColors.GrayText });
        Dong = Add(new Button { Text = "&Close", Location = P(12, 290), Size = S(75, 23), DialogResult = DialogResult.Cancel });
        // Enter triggers Execute, which does nothing while no row is selected; Esc and Close
        // return Cancel.
        CancelButton = Dong; AcceptButton = ThucHien;

        _tip.SetToolTip(MoFile, "Run a script that is not in the script folder.");
        _tip.SetToolTip(Them, "Create a new script from the changes of the current project.");

        ThucHien.Click += (_, _) => ThucHienChon();
        DanhSach.ItemActivate += (_, _) => ThucHienChon();
        DanhSach.SelectedIndexChanged += (_, _) => CapNhatNut();
        Sua.Click += (_, _) => SuaChon();
        Xoa.Click += (_, _) => XoaChon();
        Them.Click += (_, _) => ThemMoi();
        MoFile.Click += (_, _) => MoFileNgoai();
        ChonThuMuc.Click += (_, _) => DoiThuMuc();
        // Each of these three handlers rebuilds the whole list, so toggling a box runs the checks
        // again.
        TuKiem.CheckedChanged += (_, _) => NapDanhSach();
        ChiApDung.CheckedChanged += (_, _) => NapDanhSach();
        ThuMucCon.SelectedIndexChanged += (_, _) => NapDanhSach();
        // The folder combo is filled first because ThuMucHienTai reads its selection.
        NapThuMucCon();
        NapDanhSach();
    }
    private System.Drawing.Point P(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    private System.Drawing.Size S(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
    private T Add<T>(T c) where T : System.Windows.Forms.Control { Controls.Add(c); return c; }

    /// <summary>The folder combo: the script folder (selectable as "\") and its sub-folders.</summary>
    private void NapThuMucCon()
    {
        // Keeps the selected entry's text so a refill can select a sub-folder with the same name
        // again.
        string? da = ThuMucCon.SelectedItem as string;
        ThuMucCon.Items.Clear();
        // The root entry reads "Default (scripts)" only when no folder is configured and _thuMuc
        // matches the editor's default folder, ignoring case.
        bool macDinh = string.IsNullOrWhiteSpace(CauHinh.HienTai.ThuMucScript) && string.Equals(_thuMuc, MapEditorForm.ThuMucScript, StringComparison.OrdinalIgnoreCase);
        ThuMucCon.Items.Add(macDinh ? "Default (scripts)" : "\\");
        try
        {
            if (Directory.Exists(_thuMuc))
            {
                // Only direct sub-folders are listed, sorted by ordinal comparison that ignores
                // case.
                foreach (string d in Directory.EnumerateDirectories(_thuMuc).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    ThuMucCon.Items.Add("\\" + Path.GetFileName(d));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // IndexOf gives -1 when the old entry is gone, and Math.Max turns that into 0, the root;
        // with no earlier selection, the root is also picked.
        ThuMucCon.SelectedIndex = Math.Max(0, da is null ? 0 : ThuMucCon.Items.IndexOf(da));
        _tip.SetToolTip(ThuMucCon, _thuMuc);
    }

    /// <summary>Up to this, the check list runs on its own; after it, the rest keeps the "not checked" note (a huge script folder still opens).</summary>
    internal static TimeSpan TranKiemCaDanhSach = TimeSpan.FromSeconds(8);

    /// <summary>Rebuilds the list from the current folder, sorted by name; the selection stays if that script is still there.</summary>
    internal void NapDanhSach()
    {
        string? luc = DanhSach.SelectedItems.Count > 0 ? DanhSach.SelectedItems[0].Tag as string : null;
        // The selection survives a rebuild; without a selected row, DuongDanChon is used, which
        // ThemMoi sets so the new file ends up selected.
        string? giu = luc ?? DuongDanChon;
        DanhSach.BeginUpdate();
        DanhSach.Items.Clear();
        // Counts every matching file, hidden ones too, so the counter can show shown against
        // total.
        int n = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            string thuMuc = ThuMucHienTai;
            if (Directory.Exists(thuMuc))
            {
                // Files are matched by their suffix, ignoring case, and sorted by file name.
                foreach (string tep in Directory.EnumerateFiles(thuMuc).Where(p => p.EndsWith(DuoiScript, StringComparison.OrdinalIgnoreCase)).OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                {
                    n++;
                    // Three cases: checking off gives "?", inside the time budget the callback's
                    // answer is used, and past it the "Not checked" note is used; with the 8 s
                    // default the "0.#" format prints "8", and 2.5 s would print "2.5".
                    string? why = TuKiem.Checked
                        ? (sw.Elapsed <= TranKiemCaDanhSach ? _lyDoKhongApDung(tep) : "Not checked: the list stopped checking after " + TranKiemCaDanhSach.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s.")
                        : "?";
                    bool xongView = why == null;
                    // Tells a row that was skipped by the time budget apart from one that failed
                    // its check.
                    bool hoanV2 = why?.StartsWith("Not checked: ", StringComparison.Ordinal) == true;
                    // A row is hidden only when checking and the filter are both on and the
                    // callback gave a reason; skipped rows stay visible, and with checking off
                    // every file is shown.
                    if (TuKiem.Checked && ChiApDung.Checked && !xongView && !hoanV2)
                    {
                        continue;
                    }
                    DateTime ngay;
                    // A date that cannot be read becomes MinValue, which leaves the Date cell
                    // empty.
                    try { ngay = File.GetLastWriteTime(tep); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ngay = DateTime.MinValue; }
                    var it = new System.Windows.Forms.ListViewItem(new[]
                    {
                        ngay == DateTime.MinValue ? "" : ngay.ToString("g", CultureInfo.CurrentCulture),
                        !TuKiem.Checked || hoanV2 ? "?" : xongView ? "Yes" : "No",
                        Path.GetFileName(tep),
                    })
                    {
                        // The full path is kept in Tag; Chon and the restore of the selection both
                        // read it.
                        Tag = tep,
                        ToolTipText = xongView ? tep : tep + "\r\n" + why,
                    };
                    DanhSach.Items.Add(it);
                    // Exact, case-sensitive comparison against the kept path.
                    if (tep == giu)
                    {
                        it.Selected = true;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        DanhSach.EndUpdate();
        // With 12 matching files and 9 shown, the label reads "9 / 12"; when all are shown it
        // reads just "12".
        SoScript.Text = DanhSach.Items.Count == n ? n.ToString(CultureInfo.InvariantCulture) : DanhSach.Items.Count + " / " + n;
        // Updates the buttons and the mode combo for whatever selection survived.
        CapNhatNut();
    }

    /// <summary>The selected file's path (the last column is its name).</summary>
    private string? Chon => DanhSach.SelectedItems.Count > 0 ? DanhSach.SelectedItems[0].Tag as string : null;

    /// <summary>The mode picked in this window, or null when there is no mode to pick.</summary>
    internal string? CheDoChon => CheDoThay.Enabled && CheDoThay.SelectedIndex >= 0 && CheDoThay.SelectedIndex < _cheDoO.Count ? _cheDoO[CheDoThay.SelectedIndex] : null;
    /// <summary>
    /// Mode keys in EXECUTE_MODES order, one for each label in CheDoThay.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _cheDoO = new();
    /// <summary>
    /// The path whose modes are loaded, so that CapNhatNut skips reading the file again while the
    /// selection stays on the same script.
    /// </summary>
    private string? _cheDoCua;

    private void CapNhatNut()
    {
        bool co = Chon != null;
        Sua.Enabled = Xoa.Enabled = ThucHien.Enabled = co;
        string? da = Chon;
        if (da == _cheDoCua)
        {
            return;
        }
        _cheDoCua = da;
        // Cleared and disabled first, so an early return or a caught read error leaves no mode to
        // pick and CheDoChon returns null.
        CheDoThay.Items.Clear();
        _cheDoO.Clear();
        CheDoThay.Enabled = false;
        if (da == null)
        {
            return;
        }
        try
        {
            string text = WorkScript.ReadText(da);
            // A script with no replace part offers no mode.
            if (!WorkScript.HasReplace(text))
            {
                return;
            }
            System.Collections.Generic.IReadOnlyList<string> modes = WorkScript.ReplaceModes(text);
            // Walking EXECUTE_MODES instead of the script's list keeps the combo in that fixed
            // order and drops modes it does not know; each label comes from EXECUTE_LABELS at the
            // same index.
            for (int i = 0; i < WorkScript.EXECUTE_MODES.Length; i++)
            {
                if (modes.Contains(WorkScript.EXECUTE_MODES[i]))
                {
                    _cheDoO.Add(WorkScript.EXECUTE_MODES[i]);
                    CheDoThay.Items.Add(WorkScript.EXECUTE_LABELS[i]);
                }
            }
            if (_cheDoO.Count == 0)
            {
                return;
            }
            CheDoThay.Enabled = true;
            // Preselects the script's first listed mode; if that mode is not offered, IndexOf
            // gives -1 and the first entry is picked.
            CheDoThay.SelectedIndex = Math.Max(0, _cheDoO.IndexOf(modes[0]));
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Selected row → file, back to the caller to run.</summary>
    internal void ThucHienChon()
    {
        if (Chon == null)
        {
            return;
        }
        // The path is stored before Close so the caller can read it once ShowDialog returns OK.
        DuongDanChon = Chon;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void MoFileNgoai()
    {
        // Picks a file outside the list through the editor's own picker; a cancelled pick keeps
        // this dialog open.
        string? duong = _chu.ChonFileScript();
        if (string.IsNullOrEmpty(duong))
        {
            return;
        }
        DuongDanChon = duong;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void SuaChon()
    {
        if (Chon == null)
        {
            return;
        }
        try
        {
            if (MoSoanThaoThay != null)
            {
                MoSoanThaoThay(Chon!);
            }
            else
            {
                // Process.Start may return null; Dispose only releases the handle, and the editor
                // keeps running.
                Process.Start(ChayHeThong.Lenh(ChayHeThong.Notepad, "\"" + Chon + "\""))?.Dispose();
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failed start is reported and the dialog stays open.
            MessageBox.Show(this, "The text editor could not be started: " + e.Message, Text);
        }
    }

    /// <summary>Recycle Bin, the way a file is normally deleted — permanently only when XoaVinhVien is set.</summary>
    internal void XoaChon()
    {
        string? tep = Chon;
        if (tep == null)
        {
            return;
        }
        // Deletion goes ahead only when the delegate returns true, or, without one, when the user
        // answers Yes.
        if (!(XacNhanXoaThay != null ? XacNhanXoaThay(tep) : MessageBox.Show(this, "Delete the script\r\n" + tep + "\r\n\r\nThe file is moved to the Recycle Bin.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes))
        {
            return;
        }
        try
        {
            if (XoaVinhVien)
            {
                File.Delete(tep);
            }
            else
            {
                // With OnlyErrorDialogs the shell may show its own error, and cancelling it raises
                // OperationCanceledException, which is caught below.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(tep, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            MessageBox.Show(this, "The script could not be deleted: " + e.Message, Text);
        }
        // The list is rebuilt after success and after failure alike.
        NapDanhSach();
    }

    /// <summary>Creates a new script through the editor (see TaoScriptMoi). If it was saved in another folder, that folder becomes the list's folder; the new file is selected.</summary>
    internal void ThemMoi()
    {
        // The current folder is passed as a starting point; a null or empty result means nothing
        // was saved.
        string? duong = _chu.TaoScriptMoi(ThuMucHienTai);
        if (string.IsNullOrEmpty(duong))
        {
            return;
        }
        string? thuMucMoi = Path.GetDirectoryName(duong);
        if (!string.Equals(thuMucMoi, ThuMucHienTai, StringComparison.OrdinalIgnoreCase))
        {
            _thuMuc = thuMucMoi!;
            // Set before NapThuMucCon because changing the combo's selection can rebuild the list,
            // and that rebuild should already select the new file.
            DuongDanChon = duong;
            NapThuMucCon();
        }
        DuongDanChon = duong;
        NapDanhSach();
        // Cleared after the rebuild so the new file is not reported as the chosen script when the
        // dialog is cancelled.
        DuongDanChon = null;
    }

    private void DoiThuMuc()
    {
        // The delegate takes precedence; only without it does the folder dialog open, starting at
        // the base folder if that folder exists.
        string? folder = ChonThuMucThay != null ? ChonThuMucThay() : null;
        if (ChonThuMucThay == null)
        {
            using FolderBrowserDialog f = new() { Description = "Script folder", SelectedPath = Directory.Exists(_thuMuc) ? _thuMuc : "", ShowNewFolderButton = true };
            folder = f.ShowDialog(this) == DialogResult.OK ? f.SelectedPath : null;
        }
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }
        _thuMuc = folder;
        // The choice is saved through the editor before the combo and the list are refilled for
        // the new base.
        MapEditorForm.LuuThuMucScript(folder);
        NapThuMucCon();
        NapDanhSach();
    }
}
