using System.Globalization;
using System.Linq;

namespace SolbeVel.Map;

/// <summary>Cửa sổ **Các bản đồ song song / tương tự** — nêu rõ bản đồ có **bao nhiêu bản sao, lệch nhau bao nhiêu**.
/// *Song song* = các bản sao cách nhau một bước d cố định. *Tương tự* = nội dung giống nhau nhưng không theo
/// một bước cố định. *Quét* = tìm trên cả ảnh ROM những chỗ giống bản đồ này mà chưa có định nghĩa.</summary>
internal sealed class MapGroupForm : MiroviaForm
{
    internal enum Mode { Parallel, Similar, Scan }

    private readonly MapEditorForm? _ed;
    private Mode _mode;
    private OlsMap? _seed;
    private Label _head = null!, _sum = null!;
    private DataGridView _grid = null!;
    private TextBox _step = null!;          // bước d (hex, có 0x)
    private Label _stepLbl = null!;
    private CheckBox _weak = null!;        // chấp nhận cả bằng chứng yếu (chỉ cùng hình, không trục)
    private Button _btnRedo = null!, _btnScan = null!, _btnAccept = null!;
    /// <summary>
    /// Set while the code itself rewrites controls, so the weak-evidence checkbox and grid
    /// selection handlers do not start a new detection or jump while a fill is in progress.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Compared by reference with the editor's current image; a new or reopened file yields a
    /// different array, which marks every stored address as stale.
    /// </summary>
    private byte[]? _forImg;               // ảnh ROM mà kết quả thuộc về
    private readonly List<SimHit> _hits = new();
    /// <summary>Cửa sổ mẫu "Parallel maps" với kết quả mẫu, để xem trước.</summary>
    internal static Form MakeDemo()
    {
        var f = new MapGroupForm(null);
        f.Fill(Mode.Parallel, null, new List<SimHit>(),
            "Found 13 copies, step 0x200 (512 bytes) · mean r 0.941", 0x200);
        return f;
    }

    public MapGroupForm(MapEditorForm? ed)
    {
        _ed = ed;
        Text = "Parallel maps / similar maps";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Ui.PanelBg;
        Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.Sizable;
        Build();
        MinimumSize = new Size(Ui.Dp(this, 640), Ui.Dp(this, 420));
        Size = new Size(Ui.Dp(this, 780), Ui.Dp(this, 520));
        // Closing by the user only hides the form so the editor can refill and reshow the same
        // instance; other close reasons such as owner or app shutdown pass through and really
        // close it.
        FormClosing += (_, e) => { if (e.CloseReason != CloseReason.UserClosing) return; e.Cancel = true; Hide(); };
    }

    private void Build()
    {
        var root = Ui.Stack(true);
        root.Padding = new Padding(Ui.Dp(this, 12));

        _head = Ui.Text("—");
        _head.AutoSize = false; _head.Dock = DockStyle.Top; _head.Height = Ui.Dp(this, 34);
        _head.AutoEllipsis = true;          // quá dài thì …, rê chuột xem đủ
        Ui.Row(root, _head, false);

        // Dòng thông số: bước d (tìm được thì điền sẵn; đoán sai thì gõ lại) + nút thử lại + lọc bằng chứng yếu.
        var opts = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 4, 0, 4) };
        _stepLbl = Ui.Text("Step d (hex):", Ui.Muted);
        opts.Controls.Add(_stepLbl);
        _step = Ui.Input(false, true);
        _step.Width = Ui.Dp(this, 76); _step.Margin = new Padding(0, 4, 8, 4);
        _step.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Redo(); } };
        opts.Controls.Add(_step);
        _btnRedo = Ui.Btn("Detect again", Ui.Look.Normal, (_, _) => Redo());
        opts.Controls.Add(_btnRedo);
        _weak = Ui.Check("accept weak evidence too (same shape only, no axis)", false);
        _weak.Margin = new Padding(12, 6, 0, 4);
        // Rerunning on each toggle gives immediate feedback; during Fill the change comes from
        // code and must not trigger a scan.
        _weak.CheckedChanged += (_, _) => { if (!_filling) Redo(); };
        opts.Controls.Add(_weak);
        _btnScan = Ui.Btn("Scan whole image", Ui.Look.Normal, (_, _) => { if (_ed != null && _seed != null) _ed.RunSimilarScan(_seed); });
        opts.Controls.Add(_btnScan);
        Ui.Row(root, opts, false);
        var tip = new ToolTip();
        tip.SetToolTip(_step, "If you know the step, type it here (e.g. 200 or 180) — the app then skips step guessing and only chains the copies. Leave empty to let the app detect it.");
        tip.SetToolTip(_weak, "Without a qualifying X axis the evidence is shape + content only. On the reference file, shape alone gave 12,698 wrong merges — the worst of 20 measures tested. Therefore off by default.");
        tip.SetToolTip(_btnScan, "Scans the whole image for places whose content resembles this map and that have no definition yet. Requires areas ≥ 256 bytes and r ≥ 0.99 — 32-byte areas gave 719 \"hits\" of which 716 were not maps.");

        _sum = Ui.Note("Not detected yet.");
        Ui.Row(root, _sum, false);

        _grid = Ui.Grid(true);
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Address", FillWeight = 20 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Shape", FillWeight = 16 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "r", FillWeight = 12 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Why / existing name", FillWeight = 52 });
        _grid.SelectionChanged += (_, _) =>
        {
            if (_filling || _grid.CurrentRow == null || _ed == null) return;
            // A result from the previous file would point at unrelated bytes in the new one.
            if (!SameFile()) return;   // kết quả của file cũ thì không nhảy tới địa chỉ trên file mới
            int r = _grid.CurrentRow.Index;
            if (r >= 0 && r < _hits.Count) _ed.GroupGoto(_hits[r].Addr, _hits[r].ByteLen);
        };
        Ui.Row(root, _grid, true);

        _btnAccept = Ui.Btn("Accept whole group into map list", Ui.Look.Primary, (_, _) => Accept());
        var close = Ui.Btn("Close", Ui.Look.Normal, (_, _) => Close());
        Ui.Row(root, Ui.Buttons(_btnAccept, close), false);

        Controls.Add(root);
    }

    private bool SameFile() => _ed != null && _forImg != null && ReferenceEquals(_forImg, _ed.GroupImage);

    /// <summary>Mở file khác / mở lại → xoá kết quả cũ (địa chỉ của ROM cũ vô nghĩa trên ROM mới), tắt các nút
    /// và ẩn cửa sổ.</summary>
    internal void MarkStale()
    {
        _filling = true;
        try
        {
            // Clearing the seed makes Redo and Accept return early until a fresh Fill.
            _forImg = null; _seed = null;
            _hits.Clear(); _grid.Rows.Clear();
            _sum.Text = "This result belongs to the file just closed — addresses of the old ROM mean nothing on the new ROM. Select a map and press Ctrl+Alt+P / Shift+Alt+K again.";
            _head.Text = "(another file was opened)";
            _btnAccept.Enabled = false; _btnAccept.Text = "No new maps to accept";
            _btnRedo.Enabled = _btnScan.Enabled = false;
        }
        finally { _filling = false; }
        Hide();
    }

    internal void Fill(Mode mode, OlsMap? seed, List<SimHit> hits, string note, int step)
    {
        _filling = true;
        try
        {
            _mode = mode; _seed = seed;
            _forImg = _ed?.GroupImage;
            _btnRedo.Enabled = _btnScan.Enabled = true;
            // Accept refills with _hits itself, so clearing first would empty the very list being
            // copied from.
            var copy = ReferenceEquals(hits, _hits) ? new List<SimHit>(_hits) : hits;   // chép trước khi Clear kẻo mất nếu hits chính là _hits
            _hits.Clear();
            if (copy != null) _hits.AddRange(copy);

            string name = seed == null ? "(no map selected)" : seed.Name + "   ·   " + seed.Shape + "   ·   " + (_ed?.SearchAddrText(seed.Addr) ?? ("0x" + seed.Addr.ToString("X6")));
            Text = mode == Mode.Parallel ? "Parallel maps" : "Similar maps";
            _head.Text = name + (mode == Mode.Scan ? "   ·   whole-image scan" : "");
            _sum.Text = note ?? "";
            bool isPar = mode == Mode.Parallel;
            _step.Visible = _btnRedo.Visible = _stepLbl.Visible = isPar;
            _btnScan.Visible = !isPar;
            _weak.Visible = mode == Mode.Similar;
            // A step of 0 or less leaves the box as typed, so a refill after Accept keeps the
            // user's value.
            if (isPar && step > 0) _step.Text = step.ToString("X");

            _grid.Rows.Clear();
            foreach (var h in _hits)
            {
                string why = h.Map == null ? h.Why : "◂ " + h.Map.Name + "   ·   " + h.Why;
                int i = _grid.Rows.Add(_ed?.SearchAddrText(h.Addr) ?? ("0x" + h.Addr.ToString("X6")),
                    h.Shape + " " + (h.Signed ? "i" : "u") + (h.Elem * 8) + (h.Elem == 1 ? "" : (h.Be ? " BE" : " LE")),
                    h.R.ToString("0.000", CultureInfo.InvariantCulture), why);
                // Ô Why cắt theo cột thì hết chữ — gắn tooltip để rê chuột vẫn đọc đủ câu.
                foreach (DataGridViewCell cell in _grid.Rows[i].Cells) cell.ToolTipText = why;
            }

            // The seed's own address also comes back as a hit; it is excluded so the count matches
            // what Accept would add.
            int unnamed = _hits.Count(h => h.Map == null && (seed == null || h.Addr != seed.Addr));  // tự trừ dòng kết quả tại seed
            _btnAccept.Enabled = unnamed > 0 && _ed != null && seed != null;
            _btnAccept.Text = unnamed > 0 ? "Accept " + unnamed + " new maps into the list" : "No new maps to accept";
        }
        finally { _filling = false; }
    }

    private void Redo()
    {
        if (_ed == null || _seed == null) return;
        // A retry on a stale result must not run the old seed against the new file's image.
        if (!SameFile()) { MarkStale(); return; }   // bấm Thử lại trên kết quả của file cũ không được quét file mới
        if (_mode == Mode.Parallel)
        {
            string s = (_step.Text ?? "").Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            long step = 0;
            // Empty input keeps step at 0, which is passed on unchanged; only non-empty text that
            // is not hex is rejected.
            if (s.Length > 0 && !long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out step))
            { _sum.Text = "Step could not be read (type a hex number, e.g. 200)."; return; }
            // Hex parsing can produce a negative long for values with the top bit set (e.g.
            // FFFFFFFFFFFFFFFF gives -1), and anything above int.MaxValue cannot be cast; both are
            // refused here.
            if (step < 0 || step > int.MaxValue) { _sum.Text = "Step 0x" + step.ToString("X") + " is too large — no ROM image is that long."; return; }
            _ed.RunParallel(_seed, (int)step);
        }
        else if (_mode == Mode.Scan)
            _ed.RunSimilarScan(_seed);
        else
            _ed.RunSimilar(_seed, _weak.Checked);
    }

    private void Accept()
    {
        if (_ed == null || _seed == null) return;
        if (!SameFile()) { MarkStale(); return; }   // địa chỉ của file cũ không được đưa vào My maps của file mới
        // The same filter as the count in Fill, so the confirmation number and the button label
        // agree.
        var picks = _hits.Where(h => h.Map == null && h.Addr != _seed.Addr).Select(h => h.Addr).ToList();
        if (picks.Count == 0) return;
        if (MessageBox.Show(this, "Add " + picks.Count + " maps to My maps?\r\n\r\nThey are ordinary maps like the ones you define yourself. The ROM image is not touched.",
                "Accept whole group", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The image this result was computed for is passed along, so the adding step can check it
        // against the file in the editor.
        int n = _ed.GroupAccept(_seed, picks, _forImg);
        _sum.Text = "Added " + n + " maps to My maps.";
        _ed.GroupLog("Group accepted from " + (_mode == Mode.Parallel ? "parallel maps" : "similar maps") + ": " + n + " new maps.");
        // Refills from _hits with step 0 to update the button count and keep the typed step.
        Fill(_mode, _seed, _hits, _sum.Text, 0);
    }
}
