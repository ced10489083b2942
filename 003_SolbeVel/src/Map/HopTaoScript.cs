/*
 * A modal WinForms dialog that collects the options for exporting changes as a script. The caller
 * passes the original bytes, the changed maps, the changed data areas and optional alternative
 * lists, and the dialog fills two ListViews from them. Checkbox events re-run NapMap, NapVung and
 * CapNhat so that the list contents and enabled states stay consistent. Pressing OK runs XacNhan,
 * which validates the inputs, builds a TuyChonTaoScript and collects the ticked entries into
 * VungChon. Only on success does it set DialogResult to OK and close, after which the caller reads
 * KetQua and VungChon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Create scripts: the overview of the changes to export and the configurable safety checks.</summary>
internal sealed class HopTaoScript : MiroviaForm
{
    internal readonly CheckBox ChiMapHienTai, CoMap, CoVung, NoiRong, KhopTronMap, KhopTronVung, Producer, Chassis, Model, Softwareversion, Softwaresize,
        ChuyenCauTruc, ChoDoiCheDo;
    /// <summary>
    /// Each item's Tag is the VungScript shown; in the area list, SubItems[0].Tag additionally
    /// holds the source area it was derived from, which NapVung uses to restore ticks.
    /// </summary>
    internal readonly ListView DanhSachMap, DanhSachVung;
    internal readonly Button MapTatCa, MapKhong, ChepChonThanhMap, VungTatCa, VungKhong, Ok, Huy;
    internal readonly ComboBox CheDo, MapTheo;
    internal readonly CheckBox MapTheoKhoa, CungDoLech, TatCaMap;
    internal readonly TextBox DoLech, DungSai;
    internal readonly Label GhiChuVung; // how many data areas were dropped

    /// <summary>
    /// Original bytes: NapVung counts distinct byte values in them and passes them on when growing
    /// areas, and their length appears in the Softwaresize tooltip.
    /// </summary>
    private readonly byte[] _goc;
    /// <summary>
    /// Not readonly because toggling TiemNang swaps all three lists between the two tuples below.
    /// </summary>
    private IReadOnlyList<VungScript> _maps, _vung, _tatCaMap;
    // lists with and without the potential maps found by the background map search
    private readonly (IReadOnlyList<VungScript> maps, IReadOnlyList<VungScript> vung, IReadOnlyList<VungScript> tatCaMap) _coTiemNang, _khongTiemNang;
    internal readonly CheckBox TiemNang;
    private readonly IReadOnlyList<OlsMap> _moiMap;
    /// <summary>
    /// Maps selected in the sidebar, with nulls removed; a HashSet so ChepTuThanhMap can test each
    /// list item by membership.
    /// </summary>
    private readonly HashSet<OlsMap> _chonThanhMap;
    private readonly OlsMap _mapHienTai;
    private readonly ToolTip _tip = new();

    /// <summary>
    /// Set only when DocVe succeeds; stays null if the dialog is cancelled or validation fails.
    /// </summary>
    internal TuyChonTaoScript KetQua { get; private set; }
    internal List<VungScript> VungChon { get; private set; }

    internal HopTaoScript(byte[] goc, IReadOnlyList<VungScript> maps, IReadOnlyList<VungScript> vung, OlsThuocTinh tt, OlsMap mapHienTai,
        IReadOnlyList<VungScript> tatCaMap = null, IReadOnlyList<OlsMap> moiMap = null, IEnumerable<OlsMap> chonThanhMap = null,
        (IReadOnlyList<VungScript> maps, IReadOnlyList<VungScript> vung, IReadOnlyList<VungScript> tatCaMap)? khongTiemNang = null)
    {
        _chonThanhMap = new HashSet<OlsMap>((chonThanhMap ?? Enumerable.Empty<OlsMap>()).Where(m => m != null));
        _goc = goc; _maps = maps ?? Array.Empty<VungScript>(); _vung = vung ?? Array.Empty<VungScript>(); _mapHienTai = mapHienTai; _tatCaMap = tatCaMap ?? Array.Empty<VungScript>();
        // Snapshot of the lists as passed. With no alternative tuple, _khongTiemNang is the same
        // tuple, so a swap would change nothing; TiemNang is disabled in that case anyway.
        _coTiemNang = (_maps, _vung, _tatCaMap);
        _khongTiemNang = khongTiemNang is { } kn
            ? (kn.maps ?? Array.Empty<VungScript>(), kn.vung ?? Array.Empty<VungScript>(), kn.tatCaMap ?? Array.Empty<VungScript>())
            : _coTiemNang;
        _moiMap = moiMap;
        Text = "Create scripts";
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; Font = Ui.Body; ClientSize = new Size(Ui.Dp(this, 700), Ui.Dp(this, 638));

        // Local helpers pass every layout number below through Ui.Dp before building Points and
        // Sizes.
        Point ViTri(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size KichThuoc(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));
        // With w == 0 the label sizes itself; otherwise it gets a fixed width w and a height of
        // 30.
        Label Nhan(Control cha, string s, int x, int y, int w = 0) => Them(cha, new Label { Text = s, Location = ViTri(x, y), AutoSize = w == 0, Size = w == 0 ? Size.Empty : KichThuoc(w, 30) });
        Them(this, new Label { Text = "This function allows you to export all changes that you made into a script file. This gives you a completely automatic possibility to apply the changes later on to other projects.", Location = ViTri(16, 9), Size = KichThuoc(590, 32) });
        Nhan(this, "Which changes would you like to export?", 16, 49);

        // Enabled only when a current map exists and is among the changed maps; the tooltip below
        // says which of the two conditions failed.
        ChiMapHienTai = Them(this, new CheckBox
        {
            Text = "Only the current map (The script can only be applied if a map of the same size is active.)", Location = ViTri(16, 72), Size = KichThuoc(570, 20),
            Enabled = mapHienTai != null && _maps.Any(v => v.Map == mapHienTai)
        });
        if (!ChiMapHienTai.Enabled) _tip.SetToolTip(ChiMapHienTai, mapHienTai == null ? "Available when a map window is active." : "The current map has no changes.");
        TatCaMap = Them(this, new CheckBox { Text = "All maps:", Location = ViTri(28, 100), Size = KichThuoc(80, 20), Enabled = _tatCaMap.Count > 0 });
        // Checked and enabled only when at least one changed map exists.
        CoMap = Them(this, new CheckBox { Text = "Changed maps:", Location = ViTri(112, 100), Size = KichThuoc(130, 20), Checked = _maps.Count > 0, Enabled = _maps.Count > 0 });
        DanhSachMap = Them(this, new ListView
        {
            Location = ViTri(28, 122), Size = KichThuoc(275, 126), View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false,
            ShowItemToolTips = true
        });
        DanhSachMap.Columns.Add("Address", Ui.Dp(this, 66)); DanhSachMap.Columns.Add("Name", Ui.Dp(this, 140)); DanhSachMap.Columns.Add("Size", Ui.Dp(this, 60));
        // NapMap adds every item unticked, so maps must be ticked before the map list can enable
        // OK.
        NapMap(_maps);

        // Starts checked, matching the _coTiemNang lists the dialog was built with; it is enabled
        // only when an alternative tuple was passed.
        TiemNang = Them(this, new CheckBox
        {
            Text = "Also use changed, potential maps", Location = ViTri(28, 250), Size = KichThuoc(275, 20), Checked = true,
            Enabled = khongTiemNang.HasValue
        });
        _tip.SetToolTip(TiemNang, khongTiemNang.HasValue
            ? "Checked: changed maps found by the background map search (Potential maps) are listed too. Unchecked: their changes count as data areas."
            : "This project has no potential maps.");
        MapTatCa = Them(this, new Button { Text = "All", Location = ViTri(28, 274), Size = KichThuoc(32, 20) });
        MapKhong = Them(this, new Button { Text = "None", Location = ViTri(64, 274), Size = KichThuoc(44, 20) });
        ChepChonThanhMap = Them(this, new Button { Text = "Copy selection from map sidebar", Location = ViTri(112, 274), Size = KichThuoc(191, 20) });
        _tip.SetToolTip(ChepChonThanhMap, _chonThanhMap.Count > 0
            ? $"Ticks the maps selected in the map list on the left ({_chonThanhMap.Count}) and unticks all others."
            : "Select maps in the map list on the left first (Ctrl / Shift + click for several).");

        // CoVungDoi reads _vung, which at this point holds the lists passed by the caller.
        CoVung = Them(this, new CheckBox { Text = "Data areas with changes:", Location = ViTri(328, 100), Size = KichThuoc(200, 20), Checked = CoVungDoi, Enabled = CoVungDoi });
        DanhSachVung = Them(this, new ListView
        {
            Location = ViTri(328, 122), Size = KichThuoc(275, 112), View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false,
            ShowItemToolTips = true
        });
        DanhSachVung.Columns.Add("From", Ui.Dp(this, 90)); DanhSachVung.Columns.Add("To", Ui.Dp(this, 90)); DanhSachVung.Columns.Add("Cells", Ui.Dp(this, 70));
        VungTatCa = Them(this, new Button { Text = "All", Location = ViTri(328, 274), Size = KichThuoc(44, 20) });
        VungKhong = Them(this, new Button { Text = "None", Location = ViTri(376, 274), Size = KichThuoc(44, 20) });
        NoiRong = Them(this, new CheckBox { Text = "make larger", Location = ViTri(328, 236), Size = KichThuoc(275, 36), AutoSize = false, CheckAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft });
        _tip.SetToolTip(NoiRong, "Data areas without at least 2 different byte values in the Original are not listed for security reasons. Make larger extends such areas until they can be identified safely.");
        GhiChuVung = Them(this, new Label { Location = ViTri(28, 296), Size = KichThuoc(575, 16), ForeColor = SystemColors.GrayText });

        var sich = Them(this, new GroupBox { Text = "For security reasons this script can only be applied if:", Location = ViTri(16, 314), Size = KichThuoc(676, 152) });
        Nhan(sich, "...all bytes that were changed match in their original the other project's original version.", 13, 20);
        KhopTronMap = Them(sich, new CheckBox { Text = "...all maps match completely (in their unmodified parts, too) in the original data.", Location = ViTri(13, 62), Size = KichThuoc(540, 20), Checked = true });
        KhopTronVung = Them(sich, new CheckBox { Text = "...all data areas match completely (in their unmodified parts, too) in the original data.", Location = ViTri(13, 83), Size = KichThuoc(540, 20), Checked = true });
        MapTheoKhoa = Them(sich, new CheckBox { Text = "...for maps: If the map already exists under the same", Location = ViTri(13, 40), Size = KichThuoc(312, 20) });
        MapTheo = Them(sich, new ComboBox { Location = ViTri(327, 39), Size = KichThuoc(60, 21), DropDownStyle = ComboBoxStyle.DropDownList });
        MapTheo.Items.AddRange(new object[] { "Id", "Name" });
        MapTheo.SelectedIndex = 0;
        Nhan(sich, "in the target project. (Instead of byte comparison)", 392, 42);
        Nhan(sich, "...and the following project properties match:", 13, 106);
        Producer = Them(sich, new CheckBox { Text = "Producer", Location = ViTri(13, 125), Size = KichThuoc(78, 20) });
        Chassis = Them(sich, new CheckBox { Text = "Chassis", Location = ViTri(97, 125), Size = KichThuoc(70, 20) });
        Model = Them(sich, new CheckBox { Text = "Model", Location = ViTri(173, 125), Size = KichThuoc(62, 20) });
        Softwareversion = Them(sich, new CheckBox { Text = "Softwareversion", Location = ViTri(241, 125), Size = KichThuoc(118, 20) });
        Softwaresize = Them(sich, new CheckBox { Text = "Softwaresize", Location = ViTri(365, 125), Size = KichThuoc(110, 20) });
        // Each of these four properties is offered only if the project has a non-empty value for
        // it. Softwaresize is not in this loop, so it is always enabled.
        foreach (var (cb, wert) in new[] { (Producer, tt?.VehicleProducer), (Chassis, tt?.VehicleSeries), (Model, tt?.VehicleModel), (Softwareversion, tt?.EcuSoftwareVersion) })
        {
            cb.Enabled = !string.IsNullOrEmpty(wert);
            _tip.SetToolTip(cb, cb.Enabled ? wert : "This project has no value for this property.");
        }
        // Shows the original's length in hex, e.g. 1048576 bytes gives "100000 (hex)".
        _tip.SetToolTip(Softwaresize, goc.Length.ToString("X", CultureInfo.InvariantCulture) + " (hex)");

        // new control for transferring the map structure
        ChuyenCauTruc = Them(this, new CheckBox { Text = "Also transfer map structure", Location = ViTri(16, 474), Size = KichThuoc(220, 20) });
        CheDo = Them(this, new ComboBox { Location = ViTri(16, 498), Size = KichThuoc(190, 21), DropDownStyle = ComboBoxStyle.DropDownList });
        // let the user decide between relative, differential and absolute
        CheDo.Items.AddRange((object[])TaoScript.TEN_CHE_DO);
        CheDo.SelectedIndex = 0;
        ChoDoiCheDo = Them(this, new CheckBox { Text = "User may overrule percentual / difference / absolute decision on execution", Location = ViTri(16, 523), Size = KichThuoc(590, 20), Checked = true });
        Nhan(this, "Maps and data areas may at most be moved by an offset of", 16, 554);
        // The default text is "2000000"; NapVung falls back to the same value whenever this text
        // does not parse.
        DoLech = Them(this, new TextBox { Location = ViTri(356, 550), Size = KichThuoc(68, 21), Text = 0x2000000L.ToString("X", CultureInfo.InvariantCulture), TextAlign = HorizontalAlignment.Right });
        Nhan(this, "Bytes (hex).", 430, 554);
        CungDoLech = Them(this, new CheckBox { Text = "all must use the same offset", Location = ViTri(500, 552), Size = KichThuoc(170, 20) });
        Nhan(this, "The values in the maps and data areas may at most differ by", 16, 582);
        DungSai = Them(this, new TextBox { Location = ViTri(356, 578), Size = KichThuoc(44, 21), Text = "0", TextAlign = HorizontalAlignment.Right });
        Nhan(this, "% from values in order to 'match'.", 406, 582);

        Ok = Them(this, new Button { Text = "&OK", Location = ViTri(16, 608), Size = KichThuoc(75, 23) });
        // Only Cancel carries a DialogResult. OK does not, so the dialog closes through OK only
        // when XacNhan succeeds.
        Huy = Them(this, new Button { Text = "&Cancel", Location = ViTri(97, 608), Size = KichThuoc(75, 23), DialogResult = DialogResult.Cancel });
        AcceptButton = Ok; CancelButton = Huy;

        MapTatCa.Click += (s, e) => DatTich(DanhSachMap, true);
        MapKhong.Click += (s, e) => DatTich(DanhSachMap, false);
        ChepChonThanhMap.Click += (s, e) => ChepTuThanhMap();
        VungTatCa.Click += (s, e) => DatTich(DanhSachVung, true);
        VungKhong.Click += (s, e) => DatTich(DanhSachVung, false);
        NoiRong.CheckedChanged += (s, e) => NapVung();
        // "All maps" and "Changed maps" exclude each other. Ticking one reloads the list from
        // _tatCaMap or _maps, which drops all ticks.
        TatCaMap.CheckedChanged += (s, e) => { if (TatCaMap.Checked) CoMap.Checked = false; NapMap(TatCaMap.Checked ? _tatCaMap : _maps); CapNhat(); };
        // Unticking TatCaMap here fires its own handler, which reloads the list from _maps.
        CoMap.CheckedChanged += (s, e) => { if (CoMap.Checked && TatCaMap.Checked) TatCaMap.Checked = false; };
        foreach (var cb in new[] { ChiMapHienTai, CoMap, CoVung }) cb.CheckedChanged += (s, e) => CapNhat();
        // Swaps all three lists at once and reloads both lists. Map ticks are lost; area ticks
        // survive only for source areas that also appear in the new list.
        TiemNang.CheckedChanged += (s, e) => { (_maps, _vung, _tatCaMap) = TiemNang.Checked ? _coTiemNang : _khongTiemNang; NapMap(TatCaMap.Checked ? _tatCaMap : _maps); NapVung(); };
        DanhSachMap.ItemChecked += (s, e) => CapNhat();
        DanhSachVung.ItemChecked += (s, e) => CapNhat();
        // On a validation message the dialog stays open so the user can correct the input.
        Ok.Click += (s, e) => { var loi = XacNhan(); if (loi == null) Close(); else MessageBox.Show(this, loi, Text); };

        // Initial fill of the area list; CapNhat then sets the enabled states for the starting
        // checkbox values.
        NapVung(); CapNhat();
    }

    /// <summary>
    /// Returns null on success or the message to show; this is the only place that sets
    /// DialogResult to OK.
    /// </summary>
    internal string XacNhan()
    {
        if (!DocVe(out var loi)) return loi;
        DialogResult = DialogResult.OK;
        return null;
    }

    private static void DatTich(ListView l, bool tich) { foreach (ListViewItem i in l.Items) i.Checked = tich; }

    /// <summary>"From map sidebar" - ticks the maps selected in the sidebar and unticks all others.</summary>
    internal void ChepTuThanhMap()
    {
        // Does nothing while the button is disabled, i.e. when the map list is not in use or the
        // sidebar has no selection.
        if (!ChepChonThanhMap.Enabled) return;
        // Each item's tick is replaced by sidebar membership. For example, with sidebar {A, B} and
        // list items A, C, A is ticked and C is unticked.
        foreach (ListViewItem i in DanhSachMap.Items) i.Checked = _chonThanhMap.Contains(((VungScript)i.Tag).Map);
    }

    /// <summary>
    /// True when any area has at least one changed cell; this drives the enabled state of CoVung.
    /// </summary>
    private bool CoVungDoi => _vung.Any(v => v.SoODoi > 0);

    /// <summary>List the data areas; unless made larger, areas whose original holds fewer than two byte values are hidden (security).</summary>
    internal void NapVung()
    {
        // Records ticked items by their source area rather than by the shown entry. Grown entries
        // are rebuilt on every reload, so only the source identity survives toggling NoiRong or
        // the offset.
        var bat = new HashSet<VungScript>(DanhSachVung.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (VungScript)i.SubItems[0].Tag));
        DanhSachVung.BeginUpdate(); DanhSachVung.Items.Clear();
        int bo = 0;
        // The typed maximum offset limits how far areas are grown; invalid text falls back to the
        // default.
        long dl = DocDoLech(out long d) ? d : 0x2000000L;
        // When growing, NoiRongVaGop yields (grown, source) pairs and counts unresolvable areas
        // into bo. Otherwise each area is paired with its own SaoChep(), with the original as the
        // source.
        foreach (var (v, g) in NoiRong.Checked ? TaoScript.NoiRongVaGop(_vung, _goc, dl, ref bo, _moiMap)
            : _vung.Select(g => (g.SaoChep(), g)).ToList())
        {
            if (v.SoODoi == 0) continue;
            // Without growing, an area whose original holds fewer than two distinct byte values is
            // counted and hidden. For example, an area that is the same byte throughout has one
            // value and is skipped.
            if (!NoiRong.Checked && TaoScript.SoGiaTriGoc(v, _goc) < 2) { bo++; continue; }
            var i = new ListViewItem(new[] { v.DiaChi.ToString("X", CultureInfo.InvariantCulture), v.Den.ToString("X", CultureInfo.InvariantCulture), v.SoODoi + " / " + v.SoO })
                { Tag = v, Checked = bat.Contains(g) };
            // When the cell count differs from the source, the tooltip notes the growth, e.g.
            // "made larger from 4 cells" for a 16-cell entry.
            i.ToolTipText = v.DataOrg + " · " + v.SoODoi + " of " + v.SoO + " cells changed" + (v.SoO != g.SoO ? " · made larger from " + g.SoO + " cells" : "");
            i.SubItems[0].Tag = g;
            DanhSachVung.Items.Add(i);
        }
        DanhSachVung.EndUpdate();
        // The checkbox text carries the current count of skipped areas. When growing is on, that
        // count comes from NoiRongVaGop.
        NoiRong.Text = $"Make {bo} not reliably assignable areas larger\n(otherwise they will be skipped)";
        GhiChuVung.Text = bo == 0 ? "" : NoiRong.Checked
            ? bo + " data area(s) cannot be identified safely even when made larger and are not listed."
            : bo + " data area(s) with fewer than 2 different byte values are not listed (see make larger).";
        // The ticked count may have changed, which affects whether OK is enabled.
        CapNhat();
    }

    /// <summary>
    /// Rebuilds the map list from the given list. Every item starts unticked and its Tag is the
    /// VungScript itself, which DocVe and ChepTuThanhMap read back.
    /// </summary>
    private void NapMap(IReadOnlyList<VungScript> ds)
    {
        DanhSachMap.BeginUpdate(); DanhSachMap.Items.Clear();
        foreach (var v in ds)
        {
            var i = DanhSachMap.Items.Add(new ListViewItem(new[] { v.DiaChi.ToString("X", CultureInfo.InvariantCulture), v.Map.Name, v.Map.Cols + " x " + v.Map.Rows })
                { Tag = v, Checked = false });
            i.ToolTipText = v.Map.Name + "\r\n" + v.SoODoi + " of " + v.SoO + " cells changed";
        }
        DanhSachMap.EndUpdate();
    }

    /// <summary>
    /// Recomputes every enabled state from the checkboxes and tick counts. Ticking "only the
    /// current map" disables both list choices and makes OK available at once.
    /// </summary>
    private void CapNhat()
    {
        bool chi = ChiMapHienTai.Checked;
        foreach (var c in new Control[] { CoMap, CoVung })
            c.Enabled = !chi && (c == CoMap ? _maps.Count > 0 : CoVungDoi);
        TatCaMap.Enabled = !chi && _tatCaMap.Count > 0;
        // The map lists count only if their checkbox is both checked and enabled, so a checked but
        // disabled box has no effect.
        bool doiMap = !chi && ((CoMap.Checked && CoMap.Enabled) || (TatCaMap.Checked && TatCaMap.Enabled));
        bool doiVung = !chi && CoVung.Checked && CoVung.Enabled;
        // "All" / "None" and the map list follow the "All maps" / "Changed maps" checkboxes
        MapTatCa.Enabled = MapKhong.Enabled = DanhSachMap.Enabled = doiMap;
        ChepChonThanhMap.Enabled = doiMap && _chonThanhMap.Count > 0;
        VungTatCa.Enabled = VungKhong.Enabled = NoiRong.Enabled = DanhSachVung.Enabled = doiVung;
        KhopTronMap.Enabled = chi || doiMap;
        KhopTronVung.Enabled = doiVung;
        ChuyenCauTruc.Enabled = chi || doiMap;
        // OK needs the current-map mode or a ticked entry in an active list. For example, CoMap
        // checked with two maps ticked enables OK; with no ticks and areas off, it stays disabled.
        Ok.Enabled = chi || (doiMap && DanhSachMap.CheckedItems.Count > 0) || (doiVung && DanhSachVung.CheckedItems.Count > 0);
    }

    /// <summary>Offsets are hexadecimal.</summary>
    private bool DocDoLech(out long doLech)
    {
        // Accepts an optional 0x prefix; the rest is parsed as hex within 0 to int.MaxValue.
        // "0x1000" gives 4096, "80000000" exceeds the limit, and "-1" fails because
        // AllowHexSpecifier accepts no sign.
        string t = DoLech.Text.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        return long.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out doLech) && doLech >= 0 && doLech <= int.MaxValue;
    }

    /// <summary>
    /// Validates in order (offset, tolerance, selection) and stops at the first failure, leaving
    /// KetQua and VungChon unchanged.
    /// </summary>
    private bool DocVe(out string loi)
    {
        loi = null;
        if (!DocDoLech(out long dl)) { loi = "The offset must be a hexadecimal number of bytes (0 … 7FFFFFFF)."; return false; }
        // The tolerance is a decimal whole number: "5" passes, while "5.5" and "101" fail.
        if (!int.TryParse(DungSai.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) || t < 0 || t > 100) { loi = "The tolerance must be 0 … 100 %."; return false; }
        // A property check counts only if its box is enabled and checked, so ticks on disabled
        // boxes are ignored. MapTheo is 0 when the key check is off, else the combo index plus 1.
        var tt = new TuyChonTaoScript
        {
            ChiMapHienTai = ChiMapHienTai.Checked, KhopTronMap = KhopTronMap.Checked, KhopTronVung = KhopTronVung.Checked,
            KiemProducer = Producer.Enabled && Producer.Checked, KiemChassis = Chassis.Enabled && Chassis.Checked, KiemModel = Model.Enabled && Model.Checked,
            KiemSoftwareversion = Softwareversion.Enabled && Softwareversion.Checked, KiemSoftwaresize = Softwaresize.Checked,
            ChuyenCauTrucMap = ChuyenCauTruc.Enabled && ChuyenCauTruc.Checked,
            CheDo = Math.Max(0, CheDo.SelectedIndex),  // Prozentual / Differenz / Absolut
            ChoDoiCheDo = ChoDoiCheDo.Checked,
            DoLechToiDa = dl, DungSai = t, NoiRong = NoiRong.Checked,
            MapTheo = MapTheoKhoa.Checked ? MapTheo.SelectedIndex + 1 : 0,  // 1 = Id, 2 = Name
            CungDoLech = CungDoLech.Checked                                 // one common offset for all
        };
        var l = new List<VungScript>();
        // The current-map mode ignores both lists and stores the map's column and row counts with
        // the options.
        if (tt.ChiMapHienTai)
        {
            var v = _maps.FirstOrDefault(x => x.Map == _mapHienTai);
            if (v == null) { loi = "The current map has no changes."; return false; }
            tt.MapHienTaiCot = _mapHienTai.Cols; tt.MapHienTaiHang = _mapHienTai.Rows;
            l.Add(v.SaoChep());
        }
        else
        {
            // Only enabled lists contribute, so ticks left in a disabled list are not exported.
            if (DanhSachMap.Enabled) l.AddRange(DanhSachMap.CheckedItems.Cast<ListViewItem>().Select(i => ((VungScript)i.Tag).SaoChep()));
            if (DanhSachVung.Enabled) l.AddRange(DanhSachVung.CheckedItems.Cast<ListViewItem>().Select(i => ((VungScript)i.Tag).SaoChep()));
        }
        // Reached also when the active lists have no ticked entries, despite OK normally being
        // disabled then.
        if (l.Count == 0) { loi = "Select at least one changed map or data area."; return false; }
        // The results are assigned only after every check has passed.
        KetQua = tt;
        VungChon = l;
        return true;
    }

    /// <summary>
    /// Adds the control to the parent and returns it with its own type, so the fields above can be
    /// assigned in a single expression.
    /// </summary>
    internal static T Them<T>(Control cha, T c) where T : Control { cha.Controls.Add(c); return c; }
}
