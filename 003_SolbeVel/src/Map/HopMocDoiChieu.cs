/*
 * A modal WinForms dialog for choosing the reference version that other versions are compared
 * against. The version can come from this project, from other projects, or from a project file
 * loaded through a caller-supplied reader. The dialog also sets the comparison mode, tolerance and
 * offset. The constructor settles the starting choice in _chon, builds the controls and calls
 * DungCay. DungCay rebuilds the tree from the source radio, the search text and the sort box, then
 * ChonNutCuaMoc highlights the node whose Tag is _chon. A user's pick flows back through
 * AfterSelect into _chon and the date labels; _dangDung stops programmatic selection changes from
 * doing the same.
 */
using System.Linq;
namespace SolbeVel.Map;

internal sealed class HopMocDoiChieu : SolbeVel.MiroviaForm
{
    internal readonly System.Windows.Forms.TreeView Cay;
    internal readonly System.Windows.Forms.RadioButton DuAnNay, DuAnKhac, LonHon, Bang, NhoHon;
    internal readonly System.Windows.Forms.CheckBox GiongTruoc;
    internal readonly System.Windows.Forms.TextBox Tim, DungSai, Lech;
    internal readonly System.Windows.Forms.Button NutTim, Ok, MacDinh, Huy;
    private readonly System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu> _ds;
    private readonly System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu> _khac;
    /// <summary>
    /// Reads a project file path into versions. When it is null, neither Browse nor Project store
    /// is created and the Tolerance and Offset boxes start disabled.
    /// </summary>
    private readonly System.Func<string, System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu>>? _docTep;
    /// <summary>
    /// Versions from the last loaded file; each load replaces the whole list.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu> _tuTep = System.Array.Empty<SolbeVel.SoSanh.MocDoiChieu>();
    /// <summary>
    /// Keeps the previously chosen file version recognisable as file-sourced after a new load
    /// replaces _tuTep.
    /// </summary>
    private SolbeVel.SoSanh.MocDoiChieu? _mocTuTepGiuLai;
    private readonly System.Windows.Forms.TreeNode _goc;
    /// <summary>
    /// _dangDung is true while the tree is rebuilt or its selection is set from code, so
    /// AfterSelect leaves _chon alone during those changes.
    /// </summary>
    private SolbeVel.SoSanh.MocDoiChieu? _chon; private bool _dangDung;
    private readonly System.Collections.Generic.IReadOnlyList<OlsVersion>? _versions;
    private readonly System.Windows.Forms.Label _taoGt, _suaGt;

    /// <summary>
    /// True when moc is the retained earlier file version or is in the current file list.
    /// </summary>
    internal bool LaMocTuTep(SolbeVel.SoSanh.MocDoiChieu? moc)
        => moc is not null && (moc == _mocTuTepGiuLai || _tuTep.Contains(moc));

    internal SolbeVel.SoSanh.MocDoiChieu? MocChon => _chon;
    /// <summary>
    /// Collects only second-level nodes, the versions; root and group nodes are skipped. Every such
    /// node gets a Tag in Them, so the cast holds.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<string> TenDangHien
        => Cay.Nodes.Cast<System.Windows.Forms.TreeNode>().SelectMany(n => n.Nodes.Cast<System.Windows.Forms.TreeNode>())
            .Select(n => ((SolbeVel.SoSanh.MocDoiChieu)n.Tag!).Ten).ToList();
    internal string? TenMocChon => _chon?.Ten;

    /// <summary>
    /// The highlighted row's name; a root or group node has no version Tag and gives null.
    /// </summary>
    internal string? TenDongDangTo => (Cay.SelectedNode?.Tag as SolbeVel.SoSanh.MocDoiChieu)?.Ten;

    /// <summary>
    /// A null time gives "?". The value is treated as UTC whatever its Kind and converted to the
    /// given zone, or local time by default. Output is the culture's short date plus a 24-hour time
    /// in the invariant culture, so 13:05:09 UTC in a UTC+2 zone ends with "(15:05:09)".
    /// </summary>
    internal static string NgayChuan(System.DateTime? utc, System.TimeZoneInfo? muiGio = null,
        System.Globalization.CultureInfo? vanHoa = null)
    {
        if (utc is null) return "?";
        vanHoa ??= System.Globalization.CultureInfo.CurrentCulture;
        var gio = System.DateTime.SpecifyKind(utc.Value, System.DateTimeKind.Utc);
        var d = System.TimeZoneInfo.ConvertTimeFromUtc(gio, muiGio ?? System.TimeZoneInfo.Local);
        return d.ToString("d", vanHoa) + " (" + d.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
    internal string NgayTao => _taoGt.Text;
    internal string NgaySua => _suaGt.Text;
    private void VeNgay()
    {
        // Each date uses the version's own value first. It falls back to _versions[ChiSo] only for
        // a this-project version that is in _ds with ChiSo in range, and this is done per field.
        var phienBan = _chon is not null && _ds.Contains(_chon) && !_chon.ProjectKhac
            && _versions is not null && _chon.ChiSo >= 0 && _chon.ChiSo < _versions.Count ? _versions[_chon.ChiSo] : null;
        _taoGt.Text = NgayChuan(_chon?.TaoLuc ?? phienBan?.TaoLuc);
        _suaGt.Text = NgayChuan(_chon?.SuaLuc ?? phienBan?.SuaLuc);
    }
    /// <summary>
    /// Bang is the result whenever neither the greater nor the less radio is checked.
    /// </summary>
    internal SolbeVel.SoSanh.KieuSoSanh KieuChon => LonHon.Checked ? SolbeVel.SoSanh.KieuSoSanh.Lon
        : NhoHon.Checked ? SolbeVel.SoSanh.KieuSoSanh.Nho : SolbeVel.SoSanh.KieuSoSanh.Bang;

    internal HopMocDoiChieu(
        System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu> ds,
        SolbeVel.SoSanh.MocDoiChieu? dangChon,
        string tenGoc,
        System.Collections.Generic.IReadOnlyList<OlsVersion>? versions = null,
        SolbeVel.SoSanh.KieuSoSanh kieu = SolbeVel.SoSanh.KieuSoSanh.Bang,
        System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu>? mocKhac = null,
        System.Func<string, System.Collections.Generic.IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu>>? docTep = null,
        long lechMoc = 0, int dungSaiMoc = 0)
    {
        _versions = versions;
        _ds = ds;
        _khac = mocKhac ?? System.Array.Empty<SolbeVel.SoSanh.MocDoiChieu>();
        _docTep = docTep;
        // A this-project starting choice is matched in ds by Anh alone first. If that gives
        // anything but exactly one hit, it is matched by name plus element-wise Anh content. With
        // no single match the passed object is kept, and DungCay then shows it under a fixed-copy
        // node.
        if (dangChon is not null && !dangChon.ProjectKhac)
        {
            var any = ds.Where(m => m.Anh == dangChon.Anh).ToArray();
            if (any.Length != 1) any = ds.Where(m => m.Ten == dangChon.Ten && m.Anh.AsSpan().SequenceEqual(dangChon.Anh)).ToArray();
            _chon = any.Length == 1 ? any[0] : dangChon;
        }
        else _chon = _khac.FirstOrDefault(m => dangChon is not null
            && m.ChiSo == dangChon.ChiSo
            && m.KhoaProject == dangChon.KhoaProject
            && m.Ten == dangChon.Ten
            && m.TenProject == dangChon.TenProject
            && m.DuongDanProject == dangChon.DuongDanProject
            && m.TaoLuc == dangChon.TaoLuc
            && m.SuaLuc == dangChon.SuaLuc
            && m.Anh.AsSpan().SequenceEqual(dangChon.Anh)) ?? dangChon;
        // Fallback order is the original version, then the first entry, then null when ds is
        // empty.
        _chon ??= ds.FirstOrDefault(m => m.LaOriginal) ?? ds.FirstOrDefault();
        Text = "Select the reference version for the project";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = System.Drawing.SystemColors.Control; ClientSize = new(Ui.Dp(this, 374), Ui.Dp(this, 402));
        System.Drawing.Point P(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        System.Drawing.Size S(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        var tip = new System.Windows.Forms.ToolTip();
        // Frees the tooltip and the raster icon that CapNhatNutTim may have left on the search
        // button.
        Disposed += (s, e) => { tip.Dispose(); NutTim?.Image?.Dispose(); };
        var nhom = new System.Windows.Forms.GroupBox { Text = "Reference version:", Location = P(10, 6), Size = S(354, 262) };
        // The dialog opens on other projects when the choice is from another project or the
        // project has no versions.
        var coDuAnKhac = _chon?.ProjectKhac == true || ds.Count == 0;
        DuAnNay = new System.Windows.Forms.RadioButton { Text = "This project", Checked = !coDuAnKhac, Enabled = ds.Count > 0, AutoSize = true, Location = P(10, 18) };
        // Also enabled when only the chosen version is from another project, so its fixed copy can
        // still be shown.
        var cbKhac = new System.Windows.Forms.RadioButton { Text = "All other projects", Checked = coDuAnKhac, AutoSize = true, Enabled = _khac.Count > 0 || _chon?.ProjectKhac == true, Location = P(105, 18) };
        DuAnKhac = cbKhac;
        tip.SetToolTip(DuAnKhac, "Equal-size stored versions in other projects. Use Browse to add a file. Select a version to keep a fixed reference.");
        GiongTruoc = new System.Windows.Forms.CheckBox { Text = "Similar first", AutoSize = true, Location = P(255, 18) };
        tip.SetToolTip(GiongTruoc, "Similar first — versions with the fewest differing bytes are listed first.");
        Cay = new System.Windows.Forms.TreeView { Location = P(10, 42), Size = S(334, 150), HideSelection = false, FullRowSelect = true, ShowRootLines = false, ShowNodeToolTips = true };
        _goc = new System.Windows.Forms.TreeNode(tenGoc);
        Cay.Nodes.Add(_goc);
        // Any node with a version Tag becomes the choice, enables OK and refreshes the dates;
        // group nodes carry no version and are ignored.
        Cay.AfterSelect += (s, e) => { if (!_dangDung && e.Node?.Tag is SolbeVel.SoSanh.MocDoiChieu m) { _chon = m; if (Ok is not null) Ok.Enabled = true; VeNgay(); } };
        var tiengTao = new System.Windows.Forms.Label { Text = "Created:", AutoSize = true, Location = P(10, 200) };
        var tiengSua = new System.Windows.Forms.Label { Text = "Changed:", AutoSize = true, Location = P(10, 222) };
        _taoGt = new System.Windows.Forms.Label { Text = "?", AutoSize = true, Location = P(80, 200) };
        _suaGt = new System.Windows.Forms.Label { Text = "?", AutoSize = true, Location = P(80, 222) };
        var taoGt = _taoGt;
        var suaGt = _suaGt;
        var nhanTim = new System.Windows.Forms.Label { Text = "Search:", AutoSize = true, Location = P(214, 212) };
        Tim = new System.Windows.Forms.TextBox { Location = P(262, 208), Width = Ui.Dp(this, 60) };
        tip.SetToolTip(Tim, "Search — filter by version name.");
        NutTim = new System.Windows.Forms.Button { Location = P(322, 207), Size = S(22, 23), FlatStyle = System.Windows.Forms.FlatStyle.Flat, TabStop = false, ImageAlign = System.Drawing.ContentAlignment.MiddleCenter };
        NutTim.FlatAppearance.BorderSize = 0;
        // Shows a magnifier while the search box is empty and a clear icon otherwise. In the
        // raster branch the new bitmap is assigned before the old one is disposed.
        void CapNhatNutTim()
        {
            if (MiroviaTheme.Khung)
                MiroviaTheme.SetButtonIcon(NutTim,
                    () => Tim.TextLength == 0 ? MapIcons.KinhLup() : MapIcons.Xoa());
            else
            {
                var anhCu = NutTim.Image;
                NutTim.Image = MapIcons.Raster(Tim.TextLength == 0 ? MapIcons.KinhLup() : MapIcons.Xoa(),
                    Ui.Dp(this, 16));
                anhCu?.Dispose();
            }
        }
        CapNhatNutTim();
        // Clears the filter when there is text; an empty box only gets focus.
        NutTim.Click += (s, e) => { if (Tim.TextLength > 0) Tim.Clear(); Tim.Focus(); };
        // Every keystroke rebuilds the tree with the new filter.
        Tim.TextChanged += (s, e) => { CapNhatNutTim(); DungCay(); };
        GiongTruoc.CheckedChanged += (s, e) => DungCay();
        DuAnNay.CheckedChanged += (s, e) => DungCay();
        DuAnKhac.CheckedChanged += (s, e) => DungCay();
        nhom.Controls.AddRange(new System.Windows.Forms.Control[] { DuAnNay, DuAnKhac, GiongTruoc, Cay, tiengTao, tiengSua, taoGt, suaGt, nhanTim, Tim, NutTim });

        var kieuGs = new System.Windows.Forms.GroupBox { Text = "Mode of comparison:", Location = P(10, 276), Size = S(180, 84) };
        LonHon = new System.Windows.Forms.RadioButton { Text = "Version > Reference", AutoSize = true, Location = P(10, 18) };
        Bang = new System.Windows.Forms.RadioButton { Text = "Version = Reference", AutoSize = true, Location = P(10, 39) };
        NhoHon = new System.Windows.Forms.RadioButton { Text = "Version < Reference", AutoSize = true, Location = P(10, 60) };
        (kieu == SolbeVel.SoSanh.KieuSoSanh.Lon ? LonHon : kieu == SolbeVel.SoSanh.KieuSoSanh.Nho ? NhoHon : Bang).Checked = true;
        tip.SetToolTip(LonHon, "The Differences window lists only cells where the current version is greater than the reference.");
        tip.SetToolTip(NhoHon, "The Differences window lists only cells where the current version is less than the reference.");
        tip.SetToolTip(Bang, "Lists every cell that differs from the reference (default).");
        kieuGs.Controls.AddRange(new System.Windows.Forms.Control[] { LonHon, Bang, NhoHon });

        // The tolerance is written as an invariant decimal and the offset through DeltaText. The
        // text is not parsed here; callers read both boxes directly.
        var khac = new System.Windows.Forms.GroupBox { Text = "Other:", Location = P(198, 276), Size = S(166, 84) }; DungSai = new System.Windows.Forms.TextBox { Text = dungSaiMoc.ToString(System.Globalization.CultureInfo.InvariantCulture), Enabled = docTep is not null, Width = Ui.Dp(this, 78), Location = P(78, 20) }; Lech = new System.Windows.Forms.TextBox { Text = MapEditorForm.DeltaText(lechMoc), Enabled = docTep is not null, Width = Ui.Dp(this, 78), Location = P(78, 50) };
        tip.SetToolTip(DungSai, "Decimal threshold. Differences at or below this value are hidden.");
        tip.SetToolTip(Lech, "Signed hexadecimal byte offset. Address i compares with reference address i + Offset.");
        khac.Controls.AddRange(new System.Windows.Forms.Control[] { new System.Windows.Forms.Label { Text = "Tolerance:", AutoSize = true, Location = P(8, 23) }, DungSai, new System.Windows.Forms.Label { Text = "Offset:", AutoSize = true, Location = P(8, 53) }, Lech });
        Ok = new System.Windows.Forms.Button { Text = "OK", DialogResult = System.Windows.Forms.DialogResult.OK, Location = P(10, 368), Size = S(75, 25) };
        MacDinh = new System.Windows.Forms.Button { Text = "Default", Location = P(98, 368), Size = S(75, 25) };
        Huy = new System.Windows.Forms.Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel, Location = P(186, 368), Size = S(75, 25) };
        // Resets to the original version, zero offset and tolerance, and the this-project list.
        // Checking DuAnNay rebuilds the tree only if it was not already checked, so ChonNutCuaMoc
        // is called explicitly to select the node.
        MacDinh.Click += (s, e) =>
        {
            _chon = _ds.FirstOrDefault(m => m.LaOriginal) ?? _chon;
            Lech.Text = "0";
            DungSai.Text = "0";
            DuAnNay.Checked = true;
            ChonNutCuaMoc();
            VeNgay();
        };
        // Default is only usable when an original version exists.
        MacDinh.Enabled = _ds.Any(m => m.LaOriginal);
        AcceptButton = Ok;
        CancelButton = Huy;
        Controls.AddRange(new System.Windows.Forms.Control[] { nhom, kieuGs, khac, Ok, MacDinh, Huy });
        if (_docTep is not null)
        {
            var them = new System.Windows.Forms.Button { Text = "Browse…", Location = P(274, 368), Size = S(90, 25) };
            var kho = new System.Windows.Forms.Button { Text = "Project store…", Location = P(214, 235), Size = S(130, 23) };
            // The file dialog is synchronous. Wrapping its result in a completed task lets it
            // share dungDuAn with the async store picker.
            System.Threading.Tasks.Task<string?> machDuAn()
            {
                using var hopLoc = new System.Windows.Forms.OpenFileDialog();
                hopLoc.Title = "Open reference project";
                hopLoc.Filter = "Project files (*.rignostune;*.ols)|*.rignostune;*.ols";
                hopLoc.RestoreDirectory = true;
                return System.Threading.Tasks.Task.FromResult(hopLoc.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? hopLoc.FileName : null);
            }
            // Both load buttons stay disabled through picking and loading, so a second load cannot
            // start. Any error, including an empty project, is shown as a warning, and the buttons
            // come back unless the form has been disposed.
            async System.Threading.Tasks.Task dungDuAn(System.Func<System.Threading.Tasks.Task<string?>> chon)
            {
                them.Enabled = kho.Enabled = false;
                try
                {
                    var path = await chon();
                    if (!IsDisposed && !string.IsNullOrEmpty(path)) await NapMocTuTep(path);
                }
                catch (System.Exception err)
                {
                    if (!IsDisposed)
                        System.Windows.Forms.MessageBox.Show(this, err.Message, Text,
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                finally
                {
                    if (!IsDisposed) them.Enabled = kho.Enabled = true;
                }
            }
            // Store entries are listed on the thread pool and kept only for the two project
            // extensions, compared case-insensitively. They are then shown in a single-selection
            // HopMoDuAn.
            async System.Threading.Tasks.Task<string?> chonTuKho()
            {
                var kho = await System.Threading.Tasks.Task.Run(() => BeltaNix.App.KhoProject.DanhSach()
                    .Where(m => System.IO.Path.GetExtension(m.Ten).Equals(".ols", System.StringComparison.OrdinalIgnoreCase)
                        || System.IO.Path.GetExtension(m.Ten).Equals(".rignostune", System.StringComparison.OrdinalIgnoreCase))
                    .ToList());
                if (IsDisposed) return null;
                using var hop = new HopMoDuAn(kho, null, BeltaNix.App.KhoProject.Goc, "Default")
                { Text = "Select reference project from store" };
                hop.DsDuAn.MultiSelect = false;
                return hop.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? hop.TepChon : null;
            }
            them.Click += async (a, b) => await dungDuAn(machDuAn);
            kho.Click += async (a, b) => await dungDuAn(chonTuKho);
            Controls.Add(them); nhom.Controls.Add(kho);
        }
        DungCay();
        ActiveControl = Cay;
        VeNgay();
    }
    /// <summary>
    /// The reader runs on the thread pool, and ConfigureAwait(false) may resume off the UI thread,
    /// so state changes go through Invoke. An empty result throws InvalidDataException, which
    /// dungDuAn reports.
    /// </summary>
    internal async System.Threading.Tasks.Task NapMocTuTep(string path)
    {
        var moc = await System.Threading.Tasks.Task.Run(() => _docTep!(path)).ConfigureAwait(false);
        if (!IsHandleCreated || IsDisposed) return;
        if (moc.Count == 0) throw new System.IO.InvalidDataException("The project has no stored versions of the same size.");
        Invoke(() =>
        {
            if (IsDisposed) return;
            // Remembered before _tuTep is replaced, because afterwards a file-sourced _chon would
            // no longer be found in the list.
            _mocTuTepGiuLai = LaMocTuTep(_chon) ? _chon : null;
            _tuTep = moc;
            // Checking DuAnKhac and clearing Tim rebuild the tree only when they change state, so
            // DungCay is called explicitly as well.
            DuAnKhac.Enabled = true; DuAnKhac.Checked = true; Tim.Clear(); DungCay();
        });
    }
    private void DungCay()
    {
        var loc = Tim.Text.Trim();
        // A trimmed, current-culture, case-insensitive substring test on Ten; an empty filter
        // matches everything.
        bool Khop(SolbeVel.SoSanh.MocDoiChieu m) => loc.Length == 0 || m.Ten.IndexOf(loc, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
        void Them(System.Windows.Forms.TreeNode root, System.Collections.Generic.IEnumerable<SolbeVel.SoSanh.MocDoiChieu> values)
        {
            // Ascending ByteLech. OrderBy is stable, so ties keep their source order.
            if (GiongTruoc.Checked) values = values.OrderBy(m => m.ByteLech);
            foreach (var m in values.Where(Khop))
                root.Nodes.Add(new System.Windows.Forms.TreeNode(m.Nhan) { Tag = m, ToolTipText = m.DuongDanProject });
            root.Expand();
        }
        _dangDung = true;
        try
        {
            Cay.BeginUpdate();
            Cay.Nodes.Clear();
            // _goc is detached with the rest and re-added only for this project, so it never
            // appears among the other-project groups.
            _goc.Nodes.Clear();
            if (!DuAnKhac.Checked)
            {
                Cay.Nodes.Add(_goc);
                Them(_goc, _ds);
                // A this-project choice missing from _ds, such as an unmatched constructor
                // argument, is shown under its own node. The filter applies there too, so that
                // node can end up empty.
                if (_chon is not null && !_chon.ProjectKhac && !_ds.Contains(_chon))
                {
                    var giu = new System.Windows.Forms.TreeNode("Current reference (fixed copy)") { Name = "retained:local" };
                    Cay.Nodes.Add(giu);
                    Them(giu, new[] { _chon });
                }
            }
            else
            {
                // Other-project and file versions are merged and grouped by KhoaProject. Each
                // group takes its label and tooltip from its first member.
                foreach (var nhom in _khac.Concat(_tuTep).GroupBy(m => m.KhoaProject))
                {
                    var nut = new System.Windows.Forms.TreeNode(nhom.First().TenProject) { Name = nhom.Key, ToolTipText = nhom.First().DuongDanProject };
                    Cay.Nodes.Add(nut);
                    Them(nut, nhom);
                }
                // An other-project choice found in neither list is shown as a fixed copy so it
                // stays selectable.
                if (_chon?.ProjectKhac == true && !_khac.Contains(_chon) && !_tuTep.Contains(_chon))
                {
                    var giu = new System.Windows.Forms.TreeNode("Current reference (fixed copy) — " + _chon.TenProject)
                    { Name = "retained:" + _chon.KhoaProject };
                    Cay.Nodes.Add(giu);
                    Them(giu, new[] { _chon });
                }
            }
            Cay.EndUpdate();
        }
        finally { _dangDung = false; }
        // Runs after _dangDung is cleared and sets it again itself.
        ChonNutCuaMoc();
    }
    private void ChonNutCuaMoc()
    {
        _dangDung = true;
        try
        {
            // Finds the version node whose Tag is the same object as _chon. When it is filtered
            // out or in the other list, nothing is highlighted but _chon stays as it was.
            Cay.SelectedNode = Cay.Nodes.Cast<System.Windows.Forms.TreeNode>()
                .SelectMany(n => n.Nodes.Cast<System.Windows.Forms.TreeNode>()).FirstOrDefault(n => n.Tag == _chon);
            // OK depends on there being a choice, not on a visible highlighted row.
            if (Ok is not null) Ok.Enabled = _chon is not null;
        }
        finally { _dangDung = false; }
    }
}
