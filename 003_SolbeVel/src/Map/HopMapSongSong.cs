using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// "Parallel maps: &lt;name&gt;" — the maps that show the same data as the map the
/// editor is working on.
///
/// What works:
///   - the tolerance &#8212; 0 % lists only maps with identical data, with the
///     slider, the spin button and the counter. Moving the slider re-runs the
///     detector.
///   - which maps belong to the group, read from the members, the maps the data of
///     the group names and the list the detector offers.
///
/// The "Transfer changes" options, "Show only new maps" and the folder option are
/// shown but disabled; each of them says why on hover.
/// </summary>
internal sealed class HopMapSongSong : MiroviaForm
{
    internal const string GOI_Y_NGUONG = "0 % lists only maps with identical data. Above 0 %: a map is listed when no more than 3 cells differ by more than the tolerance and the mean difference is small enough. Floating point maps: only identical maps.";
    internal const string LY_DO_DONG_BO = "Keeping the data in sync needs a MIROVIA Tune project (.rignostune) — sync blocks cannot be written into this file format yet.";
    internal const string LY_DO_DONG_BO_CON = "Not available yet: transferring changes as difference / in percent, or the changes already made.";
    internal const string GOI_Y_DONG_BO = "OK creates a sync block for every map added to the group: editing one of them changes the others the same way.";
    internal const string GOI_Y_TEN = "OK gives the maps added to the group the name of this map.";
    internal const string GOI_Y_MO_TA_TRUC = "OK gives the maps added to the group the axis names and units of this map.";
    internal const string GOI_Y_NGUON_TRUC = "OK points the ROM axes of the maps added to the group at the axis data of this map (address and data organization).";
    internal const string LY_DO_MOI = "Not available yet: searching the data for new maps — only maps already in the project are listed.";
    internal const string LY_DO_THU_MUC = "Not available yet: folders in the map list.";
    internal const string GOI_Y_PHIEN_BAN = "Unchecked: maps are compared on the Original data. Checked: on the data of the open version.";
    internal const string GOI_Y_AN = "Hides every map of the group except the current one from the map list (session only).";

    private readonly OlsMap _seed;                               //  map the editor had open
    private readonly IReadOnlyList<OlsMap> _thanhVien;           //  members of the group
    private readonly IReadOnlyList<OlsMap> _batBuoc;             //  maps the data of the group names, ticked by default
    private readonly Func<bool, int, IReadOnlyList<OlsMap>> _tim;//  (search in version, tolerance %) -> maps
    private readonly string? _lyDoNguong;
    private bool _dongBoNguong;

    internal readonly TextBox                                Nguong;
    internal readonly NumericUpDown                          NutNguong;
    internal readonly TrackBar                               ThanhNguong;
    internal readonly Label                                  Dem;
    internal readonly ListView                               DanhSach;
    internal readonly Button                                 TatCa, KhongGi, Ok, Huy;
    internal readonly CheckBox                               DongBo;        //  Keep data in sync
    internal readonly CheckBox                               ChenhLech;     //  Transfer changes as difference
    internal readonly CheckBox                               PhanTram;      //  Transfer changes in percent
    internal readonly CheckBox                               DaSua;         //  Transfer changes already made
    internal readonly CheckBox                               AnKhac;        //  Hide other maps
    internal readonly CheckBox                               ThuMuc;        //  Move the group into one folder
    internal readonly CheckBox                               MoTaTruc;      //  Transfer axis descriptions
    internal readonly CheckBox                               TenMap;        //  Transfer map name
    internal readonly CheckBox                               ChiMoi;        //  Show only new maps
    internal readonly CheckBox                               TimPhienBan;   //  Perform search in version
    internal readonly CheckBox                               NguonTruc;     //  Transfer axis data sources
    private  readonly ToolTip                                _tip;

    /// <summary><see cref="OlsMap.ParallelId"/> of the group this dialog edits.</summary>
    internal int Nhom { get; }

    internal HopMapSongSong(OlsMap seed, int nhom, IReadOnlyList<OlsMap> thanhVien,
                            IReadOnlyList<OlsMap> batBuoc, Func<bool, int, IReadOnlyList<OlsMap>> tim,
                            bool coOriginal, bool dongBoDuoc = false, string? lyDoNguong = null,
                            int nguongMacDinh = 0)
    {
        _seed       = seed;
        Nhom        = nhom;
        _lyDoNguong = lyDoNguong;
        // Null lists become empty, so the Contains and Concat calls below never see null.
        _thanhVien  = thanhVien ?? Array.Empty<OlsMap>();
        _batBuoc    = batBuoc   ?? Array.Empty<OlsMap>();
        _tim        = tim;
        // The number after # is the group number passed in, so two groups for the same map can be
        // told apart in the title.
        Text        = "Parallel maps: " + seed.Name + " [#" + nhom.ToString(CultureInfo.InvariantCulture) + "]";

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox     = MaximizeBox = false;
        ShowInTaskbar   = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = Ui.Body;
        BackColor       = SystemColors.Control;
        ClientSize      = new Size(Ui.Dp(this, 782), Ui.Dp(this, 640));

        _tip = new ToolTip { AutoPopDelay = 20000 };
        // The ToolTip is not in the form's control tree, so it is disposed together with the form.
        Disposed += (_, _) => _tip.Dispose();

        Point  D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size   C(int w, int m) => new(Ui.Dp(this, w), Ui.Dp(this, m));

        var dong1 = new Label { Text = "For a tolerance of", Location = D(11, 14), Size = C(95, 18) };
        Nguong = new TextBox { Text = "0", Location = D(108, 11), Size = C(30, 20), ReadOnly = true, Enabled = false };
        NutNguong = new NumericUpDown
        {
            Location = D(138, 11), Size = C(17, 20),
            Minimum = 0, Maximum = 100, Value = 0,
            Enabled = false,
        };
        Dem = new Label { Location = D(160, 14), Size = C(611, 18) };
        ThanhNguong = new TrackBar
        {
            Location = D(11, 32), Size = C(27, 372), Orientation = Orientation.Vertical,
            Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Enabled = false,
        };
        DanhSach = new ListView
        {
            Location = D(40, 32), Size = C(731, 372), View = View.Details, CheckBoxes = true,
            FullRowSelect = true, HideSelection = false,
        };
        DanhSach.Columns.Add("Address", Ui.Dp(this, 110));
        DanhSach.Columns.Add("Name", Ui.Dp(this, 590));

        TatCa   = new Button { Text = "&All",  Location = D(686, 405), Size = C(40, 17) };
        KhongGi = new Button { Text = "&None", Location = D(731, 405), Size = C(40, 17) };

        var khung     = new GroupBox { Text = "", Location = D(11, 428), Size = C(760, 89) };
        DongBo      = new CheckBox { Text = "Keep data in sync:", Location = D(23, 424), Size = C(130, 18),
                                     Enabled = dongBoDuoc, Checked = dongBoDuoc };
        ChenhLech   = new CheckBox { Text = "Transfer changes as difference",
                                     Location = D(12, 18), Size = C(230, 18), Enabled = false };
        PhanTram    = new CheckBox { Text = "Transfer changes in percent",
                                     Location = D(12, 37), Size = C(230, 18), Enabled = false };
        DaSua       = new CheckBox { Text = "&Transfer changes already made in the map to other maps",
                                     Location = D(12, 56), Size = C(340, 18), Enabled = false };
        AnKhac      = new CheckBox { Text = "Hide all parallel maps (except the current one) from the map list",
                                     Location = D(369, 18), Size = C(385, 18) };
        ThuMuc      = new CheckBox { Text = "Move all parallel maps of this group into one folder:",
                                     Location = D(369, 37), Size = C(385, 18), Enabled = false };
        var tenThuMuc = new TextBox { Text = seed.Name, Location = D(388, 56), Size = C(360, 20), Enabled = false };
        khung.Controls.AddRange(new Control[] { ChenhLech, PhanTram, DaSua, AnKhac, ThuMuc, tenThuMuc });

        var khung2  = new GroupBox { Text = "Options:", Location = D(11, 525), Size = C(760, 70) };
        MoTaTruc    = new CheckBox { Text = "Transfer &axis descriptions",
                                     Location = D(10, 19), Size = C(230, 18), Checked = true };
        TenMap      = new CheckBox { Text = "Transfer &map name",
                                     Location = D(265, 19), Size = C(200, 18), Checked = true };
        ChiMoi      = new CheckBox { Text = "Show only &new maps", Location = D(507, 19), Size = C(240, 18), Enabled = false };
        NguonTruc   = new CheckBox { Text = "Transfer axis data sources",
                                     Location = D(10, 40), Size = C(230, 18), Checked = true };
        TimPhienBan = new CheckBox { Text = "Perform search in &version",
                                     Location = D(507, 40), Size = C(240, 18), Enabled = coOriginal };
        khung2.Controls.AddRange(new Control[] { MoTaTruc, TenMap, ChiMoi, NguonTruc, TimPhienBan });

        Ok  = new Button { Text = "&OK",     Location = D(11, 606), Size = C(75, 23), DialogResult = DialogResult.OK };
        Huy = new Button { Text = "&Cancel", Location = D(93, 606), Size = C(75, 23), DialogResult = DialogResult.Cancel };

        var meo = new Label
        {
            Text = "Tip: You can activate a column in the map list to view and modify the current parallel groups. That column has its own context menu.",
            Location = D(180, 603), Size = C(591, 32)
        };

        Controls.AddRange(new Control[] { dong1, Nguong, NutNguong, Dem, ThanhNguong, DanhSach, TatCa, KhongGi, DongBo,
                                          khung, khung2, Ok, Huy, meo });
        // DongBo lies over the top edge of the frame, so it has to be drawn above the frame to
        // stay clickable.
        DongBo.BringToFront();                  //  it sits on the frame below it
        AcceptButton = Ok;
        CancelButton = Huy;

        // The box was built read-only. It becomes editable here, but stays disabled until
        // BatNguong enables it when the tolerance is not locked.
        Nguong.ReadOnly = false;
        foreach (Control m in new Control[] { ChenhLech, PhanTram, DaSua })
            _tip.SetToolTip(m, LY_DO_DONG_BO_CON);
        _tip.SetToolTip(DongBo, dongBoDuoc ? GOI_Y_DONG_BO : LY_DO_DONG_BO);
        _tip.SetToolTip(TenMap, GOI_Y_TEN);
        _tip.SetToolTip(MoTaTruc, GOI_Y_MO_TA_TRUC);
        _tip.SetToolTip(NguonTruc, GOI_Y_NGUON_TRUC);
        _tip.SetToolTip(ChiMoi, LY_DO_MOI);
        _tip.SetToolTip(ThuMuc, LY_DO_THU_MUC);
        _tip.SetToolTip(tenThuMuc, LY_DO_THU_MUC);
        _tip.SetToolTip(TimPhienBan, coOriginal ? GOI_Y_PHIEN_BAN : "This project has no separate Original data — the open data is compared.");
        _tip.SetToolTip(AnKhac, GOI_Y_AN);

        TatCa.Click   += (_, _) => DatTich(true);
        KhongGi.Click += (_, _) => DatTich(false);
        DanhSach.ItemCheck += (_, e) =>
        {
            //  A member of the group is pinned: unticking it would make OK rebuild the
            //  group without it.
            if (DanhSach.Items[e.Index].Tag is OlsMap m && _thanhVien.Contains(m))
                e.NewValue = CheckState.Checked;
        };
        TimPhienBan.CheckedChanged += (_, _) => NapDanhSach();
        NutNguong.ValueChanged     += (_, _) => DatNguong((int)NutNguong.Value);
        ThanhNguong.ValueChanged   += (_, _) => DatNguong(ThanhNguong.Value);
        Nguong.TextChanged         += (_, _) =>                                     //  feeds the same handler, capped at 100
        {
            // NumberStyles.None accepts only digits, with no sign, spaces or separators, so
            // partial input such as "-" is ignored until it parses. 250 is passed on as 100.
            if (int.TryParse(Nguong.Text, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                DatNguong(Math.Min(100, n));
        };

        // This runs before the first load, so the lock state and the starting value decide the
        // first detector call.
        BatNguong();
        //  The default tolerance applies only when the tolerance is not locked.
        if (_lyDoNguong is null)
            DatNguong(nguongMacDinh, napLai: false);
        NapDanhSach();
    }

    /// <summary>The tolerance in percent; 0 while the tolerance is locked.</summary>
    internal int NguongHienTai => NutNguong.Enabled ? (int)NutNguong.Value : 0;

    //  A locked tolerance is reset to 0 and its controls disabled, each giving the
    //  reason on hover.
    private void BatNguong()
    {
        // A non-null reason locks the tolerance, and that reason replaces the tolerance hint on
        // all three controls.
        string? ly = _lyDoNguong;
        bool co = ly is null;
        // The reset runs without a reload because the constructor loads the list after this.
        if (!co)
            DatNguong(0, napLai: false);
        foreach (Control m in new Control[] { Nguong, NutNguong, ThanhNguong })
        {
            m.Enabled = co;
            _tip.SetToolTip(m, ly ?? GOI_Y_NGUONG);
        }
    }

    //  All three controls raise their own change events; this keeps them in step
    //  and re-runs the detector once.
    private void DatNguong(int t, bool napLai = true)
    {
        // Re-entry guard: setting one control raises its change event, which would call back here;
        // the flag drops those nested calls so the list reloads once, from the outermost call.
        if (_dongBoNguong) return;
        // Clamped to 0..100, the range of the spin button and the slider; assigning
        // NumericUpDown.Value outside Minimum..Maximum throws.
        t = Math.Max(0, Math.Min(100, t));
        _dongBoNguong = true;
        try
        {
            // Each assignment is skipped when the value is already equal, so no change event is
            // raised for it.
            if (NutNguong.Value != t) NutNguong.Value = t;
            if (ThanhNguong.Value != t) ThanhNguong.Value = t;
            string ch = t.ToString(CultureInfo.InvariantCulture);
            if (Nguong.Text != ch) Nguong.Text = ch;
        }
        finally { _dongBoNguong = false; }
        // The list is reloaded after the flag is cleared, so a reload never runs inside the
        // guarded block. DanhSach is null while the constructor has not yet created it.
        if (napLai && DanhSach is not null) NapDanhSach();
    }

    private void DatTich(bool tich)
    {
        // All and None leave members alone; the ItemCheck handler would force them back to ticked
        // anyway.
        foreach (ListViewItem i in DanhSach.Items)
            if (i.Tag is not OlsMap m || !_thanhVien.Contains(m))
                i.Checked = tich;
    }

    /// <summary>
    /// The candidates at the tolerance now in force: the members, the maps the
    /// data of the group names, and whatever the detector offers, each once and
    /// never the map the dialog was opened for.
    /// </summary>
    internal void NapDanhSach()                             //  internal: the test drives the list without showing a dialog
    {
        //  What the user has ticked, so that a rebuild keeps each map's check.
        var ma = DanhSach.Items.Cast<ListViewItem>().Where(i => i.Tag is OlsMap)
                         .ToDictionary(i => (OlsMap)i.Tag!, i => i.Checked);
        // The detector is called with the current tolerance, and with 0 while the tolerance is
        // locked. A missing detector, or a null result, counts as no maps found.
        IReadOnlyList<OlsMap> tim = _tim?.Invoke(TimPhienBan.Checked, NguongHienTai) ?? Array.Empty<OlsMap>();
        var ds = new List<OlsMap>();
        // Order of precedence: members first, then the maps the group data names, then the
        // detector's maps. Nulls, the seed map and repeats are skipped, so a map named by two
        // sources appears once.
        foreach (OlsMap? m in _thanhVien.Concat(_batBuoc).Concat(tim))
            if (m is not null && m != _seed && !ds.Contains(m)) ds.Add(m);

        DanhSach.BeginUpdate();
        DanhSach.Items.Clear();
        foreach (OlsMap m in ds)
        {
            var i = new ListViewItem(m.Addr.ToString("X", CultureInfo.InvariantCulture)) { Tag = m };
            i.SubItems.Add(m.Name);
            // A member is always ticked. Any other map keeps the tick it had before the rebuild; a
            // map new to the list is ticked only if the group data names it.
            i.Checked = _thanhVien.Contains(m) || (ma.TryGetValue(m, out bool tich) ? tich : _batBuoc.Contains(m));
            if (_thanhVien.Contains(m)) i.ForeColor = SystemColors.GrayText;    //  members are locked, not meaninglessly ticked
            DanhSach.Items.Add(i);
        }
        DanhSach.EndUpdate();
        Dem.Text = "% " + ds.Count.ToString(CultureInfo.InvariantCulture)
                 + " parallel (=similar) maps were found (thereof 0 new).";
        // OK is enabled while the list has any map or the group has members, so a group can still
        // be confirmed when the detector finds nothing.
        Ok.Enabled = ds.Count > 0 || _thanhVien.Count > 0;
    }

    /// <summary>
    /// Every map in the list, with one that cannot be deselected counted as
    /// selected — OK never writes a different group from the one on screen.
    /// </summary>
    internal IReadOnlyList<OlsMap> DaTich =>                //  internal: the test checks which parts of a group survive
        DanhSach.Items.Cast<ListViewItem>()
            .Where(i => i.Tag is OlsMap m && (i.Checked || _thanhVien.Contains(m)))
            .Select(i => (OlsMap)i.Tag!).ToList();
}
