/*
 * Drives the wizard's pages and selections: navigation decides which panel is visible, the finder
 * runs the comparison when the automatic mode leaves the source page, and the remaining members
 * fill the result tables and report what the user marked. The automatic mode walks page indices 0
 * to 3, but index 3 is used only when addresses are identified by the first method and changes
 * outside maps are not skipped; the manual mode walks 0 to 2 through its own panels. Marks live in
 * two reference-keyed sets, not in the list views. _dangVe is raised whenever code sets list
 * selections, so the selection events leave those sets alone. The owner reads the marked maps,
 * ranges and chosen modes through the properties at the end.
 */
using System.Globalization;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

internal sealed partial class HopNhapThayDoi
{
    // ----- layout helpers, scaled with the screen's DPI -----
    private Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    private Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

    private Label Chu(Control cha, string chu, int x, int y, int rong, int cao)
    {
        // UseMnemonic off shows an ampersand in the text as is, not as an access key; with
        // AutoSize off the label keeps its fixed box and wraps longer text inside it.
        var c = new Label { Text = chu, Location = D(x, y), Size = C(rong, cao), AutoSize = false, UseMnemonic = false };
        cha.Controls.Add(c); return c;
    }

    private Button NutDuoi(string chu, int x)
    {
        // All footer buttons share one row at design y 489, below the 476-unit page area; only x
        // differs.
        var b = new Button { Text = chu, Location = D(x, 489), Size = C(75, 23) };
        Controls.Add(b); return b;
    }

    /// <summary>
    /// The data-range page (index 3) exists only with the first address method and with outside
    /// changes not skipped; otherwise the map page at index 2 is the last one.
    /// </summary>
    private bool CoTrang3 => CachNhan.SelectedIndex == 0 && !BoNgoaiMap.Checked;

    // ======================================================================================
    // Navigation: four pages in the automatic mode, three in the manual one
    // ======================================================================================

    private void DenTrang(int k)
    {
        TrangHien = k;
        bool bt = BangTay.Checked;
        // An automatic-mode panel is shown only at its own index, and in manual mode only the
        // welcome panel at index 0 is; the manual panels stand for indices 1 and 2.
        for (int x = 0; x < Trang.Length; x++) Trang[x].Visible = x == k && (!bt || k == 0);
        for (int x = 0; x < TrangTay.Length; x++) TrangTay[x].Visible = bt && k == x + 1;
        // The title counts steps after the welcome page, e.g. "(2/3)" on the automatic map page;
        // the automatic total stays 3 even when the range page will be skipped.
        Text = k == 0 ? "Import changes" : $"Import changes ({k}{(bt ? "/2)" : "/3)")}";
        // Last page: index 2 in manual mode; in automatic mode index 3, or index 2 when the range
        // page is skipped. There Finish takes Next's place and becomes the button that Enter
        // presses.
        bool cuoi = bt ? k == 2 : k == 3 || (k == 2 && !CoTrang3); LaTrangCuoi = cuoi;
        Tiep.Visible = !cuoi; KetThuc.Visible = cuoi; AcceptButton = cuoi ? KetThuc : Tiep;
        // Entering a page pushes the remembered pick or marks back into that page's list
        // selection.
        if (k == 1) ApChonNguon();
        if (!bt && k == 2) ApChonMap();
        if (!bt && k == 3) ApChonVung();
        DongBoNut();
    }

    /// <summary>Which buttons may act.</summary>
    private void DongBoNut()
    {
        MoNguon.Enabled = MoNguonGiong.Enabled = !_dangMoNguon;
        Lui.Enabled = !_dangMoNguon && TrangHien > 0;
        // && binds tighter than ||, so the source range check applies only on index 1; there Next
        // needs a valid pick.
        Tiep.Enabled = !_dangMoNguon && (TrangHien != 1 || _nguonChon >= 0 && _nguonChon < _nguon.Count);
        KetThuc.Enabled = !_dangMoNguon;
        TatCaVung.Enabled = DanhSachVung.Items.Count > 0;
    }

    internal void BamLui()
    {
        if (_dangMoNguon) return;
        if (TrangHien == 3) DenTrang(2);
        else if (TrangHien > 0) DenTrang(TrangHien - 1);
    }

    internal void BamTiep()
    {
        if (_dangMoNguon) return;
        switch (TrangHien)
        {
            case 0: DenTrang(1); break;
            case 1:
                // Manual mode takes the picked source without any comparison and goes straight to
                // its last page.
                if (BangTay.Checked) { if (_nguonChon >= 0 && _nguonChon < _nguon.Count) { NguonChon = _nguon[_nguonChon]; DenTrang(2); } break; }
                // The automatic mode moves on only when the comparison ran, which needs a valid
                // pick.
                if (Tim()) DenTrang(2);
                break;
            // On the map page Next moves on only when the range page applies, and otherwise does
            // nothing.
            case 2: if (CoTrang3) DenTrang(3); break;
        }
    }

    internal void BamKetThuc()
    {
        if (_dangMoNguon) return;
        // Manual mode closes with OK only from its last page, with the source that was taken on
        // the source page.
        if (BangTay.Checked) { if (TrangHien == 2 && NguonChon != null) DialogResult = DialogResult.OK; return; }
        // The automatic mode needs both a comparison result and a source, then closes only from
        // whichever page is its last.
        if (KetQua == null || NguonChon == null) return;
        if (TrangHien == 3 || (TrangHien == 2 && !CoTrang3)) DialogResult = DialogResult.OK;
    }

    // ======================================================================================
    // The file chooser: pick an open project as the source, or open one from outside
    // ======================================================================================

    internal void ChonNguon(int i)
    {
        // Indices outside the list are ignored and the current pick stays.
        if (i < 0 || i >= _nguon.Count) return;
        _nguonChon = i; ApChonNguon(); DongBoNut();
    }

    /// <summary>Opens another project through the callback and adopts the refreshed source list, keeping the
    /// pick where it is still there.</summary>
    internal void MoNguonTrongHop(bool tuongTu)
    {
        // Refused while an open is pending or when the owner gave no callback; the busy flag
        // disables navigation and both open links until the list comes back.
        if (_dangMoNguon || MoThemNguon == null) return;
        // The current pick is held by reference so it can be found again in the new list.
        var chon = _nguonChon >= 0 && _nguonChon < _nguon.Count ? _nguon[_nguonChon] : null;
        _dangMoNguon = true; DongBoNut();
        // If the callback throws at once, the busy flag is cleared and the buttons re-enabled
        // before the exception goes on to the caller.
        try
        {
            MoThemNguon(tuongTu, ds =>
            {
                // A dialog already closed and disposed before the answer is left untouched.
                if (IsDisposed) return;
                _nguon = ds ?? [];
                // A comparison and chosen source belong to the old list, so both are dropped along
                // with the pick.
                _nguonChon = -1; NguonChon = null; KetQua = null;
                _dangVe = true;
                try
                {
                    DanhSachNguon.Items.Clear(); NguonTay.Items.Clear();
                    for (int i = 0; i < _nguon.Count; i++)
                    {
                        var n = _nguon[i];
                        DanhSachNguon.Items.Add(new ListViewItem(new[] { n.Ten ?? "", "" }) { Tag = n });
                        NguonTay.Items.Add(new ListViewItem(n.Ten ?? "") { Tag = n });
                        // The pick is restored where the same object, or an entry for the same
                        // project, reappears: an old pick at index 0 that now comes third gives
                        // _nguonChon = 2. When several entries match, the last one wins.
                        if (ReferenceEquals(n, chon) || chon?.DuAn != null && ReferenceEquals(n.DuAn, chon.DuAn)) _nguonChon = i;
                    }
                }
                finally { _dangVe = false; _dangMoNguon = false; }
                ApChonNguon(); DongBoNut();
            });
        }
        catch { _dangMoNguon = false; DongBoNut(); throw; }
    }

    private void ApChonNguon()
    {
        _dangVe = true;
        try
        {
            // Both source lists are filled from _nguon in the same order, so one index selects the
            // same source in each; -1 clears both.
            for (int i = 0; i < DanhSachNguon.Items.Count; i++) { DanhSachNguon.Items[i].Selected = i == _nguonChon; NguonTay.Items[i].Selected = i == _nguonChon; }
        }
        finally { _dangVe = false; }
    }

    // ======================================================================================
    // Page 2 → 3: the finder (runs the comparison and fills both tables)
    // ======================================================================================

    private bool Tim()
    {
        if (_nguonChon < 0 || _nguonChon >= _nguon.Count) return false;
        var nguon = _nguon[_nguonChon];
        // A wait cursor covers the comparison and is restored even if the comparison throws.
        var cur = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
        try
        {
            // When nguon.Goc is null, nguon.Ban is passed in both places. The address drop-down's
            // index is cast straight to the enum, so its items must keep the enum's order; the
            // search text becomes a name and folder filter over the source maps.
            KetQua = SoSanh.NhapThayDoi.Do(nguon.Goc ?? nguon.Ban, nguon.Ban, nguon.Maps,
                _dichGoc, _mapDich,
                (CachNhanDiaChi)CachNhan.SelectedIndex, ChiMapDoi.Checked, BoNgoaiMap.Checked,
                SoSanh.NhapThayDoi.LocTheoChu(TimMap.Text, nguon.ThuMuc));
        }
        finally { Cursor.Current = cur; }
        // The source is committed only once a comparison has finished.
        NguonChon = nguon;
        bool gan = CachNhan.SelectedIndex == 0;
        // Importing map definitions is offered only with the first address method; every new
        // comparison turns it back on there, and any other method forces it off and disables it.
        NhapMap.Enabled = gan; if (!gan) NhapMap.Checked = false; else NhapMap.Checked = true;
        _mapChon.Clear();
        // Every importable map starts marked; no data range does.
        foreach (var x in KetQua.NhapDuoc) _mapChon.Add(x);
        _vungChon.Clear();
        VeDanhSachMap(); VeDanhSachVung();
        return true;
    }

    private void VeDanhSachMap()
    {
        DemMap.Text = $"{KetQua.TuSo} of {KetQua.MauSo} map(s) can be imported.";
        _dangVe = true; DanhSachMap.BeginUpdate();
        try
        {
            DanhSachMap.Items.Clear();
            var thu = NguonChon?.ThuMuc ?? [];
            // One row per importable map: source address and offset in hex, name, a size text, and
            // the folder path relative to the source's folders. Offset is read with !, so each
            // listed map must carry one; ChuOffset turns -416 into "-1A0".
            DanhSachMap.Items.AddRange([.. KetQua.NhapDuoc.Select(x => new ListViewItem(
                [x.Nguon.Addr.ToString("X", CultureInfo.InvariantCulture), ChuOffset(x.Offset!.Value),
                    x.Nguon.Name ?? "", HopNhapDamos.CoBoNho(x.Nguon), OlsThuMuc.DuongDan(thu, x.Nguon.ThuMuc) ?? ""]) { Tag = x })]);
        }
        finally { DanhSachMap.EndUpdate(); _dangVe = false; }
    }

    private void ApChonMap()
    {
        _dangVe = true; DanhSachMap.BeginUpdate();
        // Selections follow the marks; _dangVe keeps the selection events from rewriting the set
        // while they change.
        try { foreach (ListViewItem it in DanhSachMap.Items) it.Selected = _mapChon.Contains((SoSanh.MapNhap)it.Tag!); }
        finally { DanhSachMap.EndUpdate(); _dangVe = false; }
    }

    private void DatChonMap(bool chon)
    {
        _mapChon.Clear();
        // All marks every importable map; None, or a missing result, leaves the set empty.
        if (chon && KetQua != null) foreach (var x in KetQua.NhapDuoc) _mapChon.Add(x);
        ApChonMap();
    }
    /// <summary>Marks or clears one found map from outside the listing.</summary>
    internal void ChonMap(SoSanh.MapNhap x, bool chon)
    {
        // Null, as from an index past the list, and maps that cannot be imported are ignored.
        if (x == null || !x.NhapDuoc) return;
        if (chon) _mapChon.Add(x); else _mapChon.Remove(x);
        ApChonMap();
    }

    /// <summary>A signed offset: uppercase hex, a leading minus, no prefix.</summary>
    internal static string ChuOffset(long o) => (o < 0 ? "-" : "") + Math.Abs(o).ToString("X", CultureInfo.InvariantCulture);

    // ======================================================================================
    // Page 4: the data ranges found outside any map
    // ======================================================================================

    private void VeDanhSachVung()
    {
        // The count compares importable ranges with all ranges, but only the importable ones are
        // listed below.
        DemVung.Text = $"{KetQua.Vung.Count(v => v.NhapDuoc)} of {KetQua.Vung.Count} data area(s) can be imported";
        _dangVe = true; DanhSachVung.BeginUpdate();
        try
        {
            DanhSachVung.Items.Clear();
            DanhSachVung.Items.AddRange([.. KetQua.Vung.Where(v => v.NhapDuoc).Select(v => new ListViewItem(
                [v.Tu.ToString("X", CultureInfo.InvariantCulture), v.Den.ToString("X", CultureInfo.InvariantCulture),
                    ChuOffset(v.Offset!.Value)]) { Tag = v })]);
        }
        finally { DanhSachVung.EndUpdate(); _dangVe = false; }
    }

    private void ApChonVung()
    {
        _dangVe = true; DanhSachVung.BeginUpdate();
        try { foreach (ListViewItem it in DanhSachVung.Items) it.Selected = _vungChon.Contains((VungNgoaiMap)it.Tag!); }
        finally { DanhSachVung.EndUpdate(); _dangVe = false; }
        // Updates the buttons, since whether All is enabled depends on how many ranges are listed.
        DongBoNut();
    }

    internal void DatChonVung(Func<VungNgoaiMap, bool> dk)
    {
        _vungChon.Clear();
        // The predicate chooses among importable ranges only; "All with offset 0" passes v =>
        // v.Offset == 0, so a range with a null offset stays unmarked.
        if (KetQua != null) foreach (var v in KetQua.Vung.Where(v => v.NhapDuoc && dk(v))) _vungChon.Add(v);
        ApChonVung();
    }

    // ======================================================================================
    // What the owner transfers
    // ======================================================================================

    internal IEnumerable<SoSanh.MapNhap> MapDaChon =>
        KetQua == null ? [] : KetQua.NhapDuoc.Where(x => _mapChon.Contains(x));

    /// <summary>The data ranges marked on page 4 — empty while that page is skipped.</summary>
    internal IEnumerable<SoSanh.VungNgoaiMap> VungDaChon =>
        KetQua != null && CoTrang3 ? KetQua.Vung.Where(v => v.NhapDuoc && _vungChon.Contains(v)) : [];

    /// <summary>How the contents are transferred (page 3's drop-down).</summary>
    internal SoSanh.CheDoNhap CheDoChon => (SoSanh.CheDoNhap)Math.Max(0, CheDo.SelectedIndex);
    /// <summary>How page 2 identifies the addresses in the target project.</summary>
    internal SoSanh.CachNhanDiaChi CachChon => (SoSanh.CachNhanDiaChi)Math.Max(0, CachNhan.SelectedIndex);

    /// <summary>
    /// Casts the index to the transfer mode without a range check.
    /// </summary>
    internal static void DatCheDoNho(int i) => CheDoNho = (SoSanh.CheDoNhap)i;

    internal IReadOnlyList<string> TenCheDo => SoSanh.NhapThayDoi.TEN_CHE_DO;
    internal IReadOnlyList<string> TenCachNhan => SoSanh.NhapThayDoi.TEN_CACH_NHAN;

    /// <summary>
    /// Each count runs the filter over the result again.
    /// </summary>
    internal int SoMapDaChon => MapDaChon.Count();
    /// <summary>The chosen maps' source addresses.</summary>
    internal IReadOnlyList<uint> DiaChiMapDaChon => [.. MapDaChon.Select(x => x.Nguon.Addr)];
    /// <summary>Every importable map's offset in bytes, positive or negative.</summary>
    internal IReadOnlyList<long> OffsetNhapDuoc => KetQua != null ? [.. KetQua.NhapDuoc.Select(x => x.Offset!.Value)] : [];
    internal int SoVungDaChon => VungDaChon.Count();
    /// <summary>The data ranges in total — zero when the two projects agree everywhere outside a map.</summary>
    internal int SoVung => KetQua?.Vung.Count ?? 0;

    /// <summary>Marks or clears the importable map at display index <paramref name="i"/>.</summary>
    internal void ChonMapThu(int i, bool chon) => ChonMap(KetQua?.NhapDuoc.ElementAtOrDefault(i), chon);
}
