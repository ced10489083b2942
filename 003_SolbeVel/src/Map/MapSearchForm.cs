using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Modeless Find dialog. One tab per search type:
///  - Decimal / Hexadecimal / ASCII over the hexdump data;
///  - Map list over maps (whose name, description, unit, id, comment or axes contain the value).
///
/// Search side:
///  - search range from/to, max. difference up/down (absolute or percentaged),
///    single value / 1- and 2-dimensional maps, closed folders, strictly monotonic values;
///  - ASCII wildcard "?" (optionally alphanumeric only), case sensitivity;
///  - replace at the current occurrence or everywhere (with confirmation);
///  - history dropdowns, range menu, options menu, result list with columns per tab.
///
/// Content sits in a scrolling client area and follows the display scale (DPI).
/// </summary>
internal sealed class MapSearchForm : SolbeVel.MiroviaForm
{
    internal const string TIEU_DE_TIM = "Searches in the hexdump/map values:";
    internal const string TIEU_DE_MAP = "Searches in the name / id of registered maps:";
    internal const string TIEU_DE_THAY = "Searches and replaces in the hexdump/map values:";
    internal const string KHONG_THAY = "The search text was not found.";

    internal const string CAU_THAY_HET = "Warning! This function can change large parts of the eprom. Depending on the number of changes it may not be possible to undo all of them. Therefore it is recommended to save the current version before continuing. Do you want to continue?";

    // A wildcard like "1?" could otherwise list hundreds
    // of thousands of hits into a ListView — the search stops at this cap.
    internal const int MAX_KET_QUA = 200_000;

    private readonly MapEditorForm _ed;

    internal readonly TabControl The;
    internal readonly TextBox OTim, OThay, Tu, Den, Len, Xuong;
    internal readonly ComboBox PhamVi;
    internal readonly CheckBox ThayCo, TrongGoc, ThoiGianThuc, PhanBietHoa,
        MotGiaTri, MotChieu, HaiChieu, NoiProject, ThuMucDong, DonDieu;
    internal readonly CheckBox KetQuaChon, KetQuaLoc;
    internal readonly CheckBox NutMoRong;
    internal readonly Button NutLichSu, NutLichSuThay, NutThay, NutThayHet,
        NutDai, NutLech, NutOk, NutHuy, NutTruoc, NutSau, NutTuyChon;
    internal readonly Label DongTrangThai, NhanKetQua, ThanhDuoi, NhanDai, NhanLech;
    internal readonly ListView Ds;

    // Search results.
    internal sealed class ChoKhop
    {
        internal long Off; internal int Len; internal OlsMap Map;
        internal string Val = "";      // value shown in list
        internal string ChiTiet = "";  // matched fields, map search only
    }
    private readonly List<ChoKhop> _ds = new();
    private int _at = -1;

    internal event Action KetQuaDoi;                     // results changed

    internal System.Action DongHop;                      // OK/Cancel close (handled by the owner)
    internal System.Func<TaskDialogPage, TaskDialogButton> HopThayHetThay; // replace-all confirmation box; tests swap it out

    /// <summary>The current scale's height: compact or expanded list size.</summary>
    internal int CaoVua => Ui.Dp(this, _moRong ? CAO_MO : CAO_GON);

    /// <summary>Width the content needs, small margin after the tab control.</summary>
    internal int RongVua => The.Right - AutoScrollPosition.X + Ui.Dp(this, 6);
    /// <summary>Expanded state changed.</summary>
    internal event Action CaoVuaDoi;

    internal static Form MakeDemo() => new MapSearchForm(null);

    /// <summary>
    /// Why replacing values is closed. Null when replacing is open.
    /// </summary>
    private string LyDoThay => _ed == null
        ? "This file is read-only. Editing values and saving are only open for OLS projects (.ols) — this format has no test yet against an independent source (an exported reference file, an OEM stock file with a correct checksum, or a tuner's stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched."
        : _ed.LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);

    public MapSearchForm(MapEditorForm ed)
    {
        _ed = ed;
        Text = TIEU_DE_TIM;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Positions are scaled by hand through P/S, so automatic scaling stays off while the
        // controls are built. Otherwise they would be scaled twice.
        AutoScaleMode = AutoScaleMode.None;     // scaled manually below
        AutoScroll = true;                      // whole client area scrolls
        ShowInTaskbar = false;                  // only the owner has a taskbar button
        Font = Ui.Body;
        BackColor = SystemColors.Control;

        var tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (_, _) => tip.Dispose();

        The = new TabControl { Location = P(6, 7), Size = S(585, 240) };
        foreach (string ten in TEN_THE)
            The.TabPages.Add(new TabPage(ten) { BackColor = SystemColors.Control });

        // Options at top right, same height as the tab headers.
        NutTuyChon = H("Options", 563, 7, 26, 21, MapIcons.BanhRang);
        NutTuyChon.FlatStyle = FlatStyle.Flat; NutTuyChon.FlatAppearance.BorderSize = 0;
        tip.SetToolTip(NutTuyChon, "Options: addresses, values end on, ASCII mode, columns of the list…");

        // Search value (with the scope combo in front of it on the map tab).
        PhamVi = new ComboBox { Location = P(15, 37), Size = S(114, 23),
            DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        PhamVi.Items.AddRange(PHAM_VI);
        PhamVi.SelectedIndex = 0;
        OTim = BoNhap(15, 37, 547, 21);
        NutLichSu = N(">", 562, 37, 20, 20);
        tip.SetToolTip(NutLichSu, "Previous search texts.");
        ThayCo = Hop("Replace with:", 15, 67, 89);
        NutThay = N("&Replace", 394, 60, 89, 23); NutThayHet = N("Replace &all", 493, 60, 89, 23);
        OThay = BoNhap(15, 86, 547, 21);
        NutLichSuThay = N(">", 562, 86, 20, 20);

        // Search condition check boxes.
        TrongGoc = Hop("In &original", 15, 111, 96);
        ThoiGianThuc = Hop("Search in &Realtime", 15, 127, 126);
        PhanBietHoa = Hop("&Match case", 15, 143, 104);
        MotGiaTri = Hop("&Single value", 15, 159, 90);
        MotChieu = Hop("1-dimensional", 108, 159, 96);
        HaiChieu = Hop("&2-dimensional", 209, 159, 101);
        NoiProject = Hop("+ Connect project", 312, 159, 113);  // always greyed
        ThuMucDong = Hop("&Also search in closed folders", 15, 176, 194);
        DonDieu = Hop("Strictly monotonic values", 209, 176, 185);
        MotGiaTri.Checked = HaiChieu.Checked = ThuMucDong.Checked = true;
        MotChieu.Checked = true;
        tip.SetToolTip(TrongGoc, "Searches in the Original version instead of the version being edited.");
        tip.SetToolTip(ThoiGianThuc, "Searches while you type.");
        tip.SetToolTip(DonDieu, "Only sequences where each value is greater than the previous one (or each is less) — for axes.");

        // Range and tolerance.
        NhanDai = Nhan("Search range from/to (hex)", 265, 112, 156, ContentAlignment.TopRight);
        Tu = BoNhap(428, 111, 65, 20, "0"); Den = BoNhap(500, 111, 65, 20);
        NutDai = N("▼", 569, 111, 18, 20);
        NhanLech = Nhan("Max. difference u/d (dec)", 286, 132, 135, ContentAlignment.TopRight);
        Len = BoNhap(428, 131, 65, 20, "0"); Xuong = BoNhap(500, 131, 65, 20, "0");
        NutLech = N("▼", 569, 131, 18, 20);
        tip.SetToolTip(NutDai, "Range from Hexdump selection · Reset range · Currently visible range");
        tip.SetToolTip(NutLech, "Absolute · Percentaged");

        DongTrangThai = new Label { Location = P(15, 195), Size = S(567, 16),
            AutoEllipsis = true };
        // OK and Cancel stay left; ◄ ► are graphic buttons next to Cancel (no text).
        NutOk = N("&OK", 14, 218, 75, 23); NutHuy = N("&Cancel", 92, 218, 75, 23);
        NutTruoc = H("Previous occurrence", 168, 218, 24, 23, () => MapIcons.TamGiac(false));
        NutSau = H("Next occurrence", 192, 218, 24, 23, () => MapIcons.TamGiac(true));
        tip.SetToolTip(NutTruoc, "Previous occurrence before the cursor.");
        tip.SetToolTip(NutSau, "Next occurrence after the cursor.");
        // Result area: "Result as" + "Selection"/"View filter", expand button to the right.
        NhanKetQua = Nhan("Result as", 394, 221, 45, ContentAlignment.TopRight);
        KetQuaChon = Hop("S&election", 443, 214, 80, 15);
        KetQuaLoc = Hop("&View filter", 443, 229, 71, 15);
        NutMoRong = new CheckBox { Text = "▼", Appearance = Appearance.Button,
            TextAlign = ContentAlignment.MiddleCenter, Location = P(547, 211),
            Size = S(26, 23) };
        tip.SetToolTip(NutMoRong, "Shows the list of all occurrences (OK becomes Start).");

        Ds = new ListView { Location = P(6, TREN_DS), Size = S(583, CAO_DS),
            View = View.Details, FullRowSelect = true, HideSelection = false,
            MultiSelect = false, Visible = false };
        ThanhDuoi = new Label { Location = P(6, 486),
            Size = S(583, 16), Visible = false, AutoEllipsis = true };

        Controls.Add(The);
        Controls.AddRange(new Control[]
        {
            NutTuyChon, PhamVi, OTim, NutLichSu,
            ThayCo, NutThay, NutThayHet, OThay, NutLichSuThay,
            TrongGoc, ThoiGianThuc, PhanBietHoa, MotGiaTri, MotChieu, HaiChieu,
            NoiProject, ThuMucDong, DonDieu,
            NhanDai, Tu, Den, NutDai, NhanLech, Len, Xuong, NutLech,
            DongTrangThai, NutOk, NutHuy, NutTruoc, NutSau,
            NhanKetQua, KetQuaChon, KetQuaLoc, NutMoRong,
            Ds, ThanhDuoi,
        });
        // Added after the tab control, these controls still have to sit on top of it in z-order.
        // Otherwise the tab pages would hide them.
        foreach (Control c in Controls) if (c != The) c.BringToFront();

        // Lay out content first (the tab width depends on the control widths).
        _daDung = true;
        XepChu();
        // The width is at least TREN_KHUNG, or wider when widened text pushed the tab control out.
        ClientSize = new Size(Math.Max(Ui.Dp(this, TREN_KHUNG), RongVua), Ui.Dp(this, CAO_GON));

        // Range defaults: whole file 0 .. size-1.
        if (_ed != null)
        {
            Tu.Text = _ed.SearchDiaChiDai(0);
            // Den defaults to the last byte (length - 1). With no buffer it falls back to offset
            // 0.
            Den.Text = _ed.SearchDiaChiDai(Math.Max(0, (_ed.SearchBuffer()?.Length ?? 1) - 1));
        }

        // Disabled ThayCo: the tooltip carries the lock reason (see LyDoThay).
        string loi = LyDoThay;
        // The tooltip is set only when replacing is locked. DongBo keeps ThayCo disabled in that
        // case.
        if (loi != null) tip.SetToolTip(ThayCo, "Locked — raw byte editing is not open: " + loi);

        The.SelectedIndexChanged += (_, _) => { BoKetQuaCu(); DoiThe(); };
        ThayCo.CheckedChanged += (_, _) => DongBo();
        foreach (var hop in new[] { TrongGoc, PhanBietHoa, DonDieu, MotGiaTri,
            MotChieu, HaiChieu, ThuMucDong })
            hop.CheckedChanged += DoiDieuKien;
        foreach (var o in new[] { Tu, Den, Len, Xuong })
            o.TextChanged += DoiDieuKien;
        PhamVi.SelectedIndexChanged += DoiDieuKien;
        OTim.TextChanged += (_, _) =>
        {
            BoKetQuaCu(); DongBo();
            // _dangNap blocks realtime search while the box is filled from code (MoLai,
            // TimVungChon).
            if (ThoiGianThuc.Checked && !_dangNap && CoChuTim)
                DongTrangThai.Text = TimMot(1, true, out _);
            KetQuaDoi?.Invoke();
        };
        OThay.TextChanged += (_, _) => DongBo();

        NutOk.Click += (_, _) => BamOk();
        NutHuy.Click += (_, _) => DongHop?.Invoke();
        NutTruoc.Click += (_, _) => BamBuoc(-1);
        NutSau.Click += (_, _) => BamBuoc(1);
        NutMoRong.CheckedChanged += (_, _) => DatMoRong(NutMoRong.Checked);
        NutThay.Click += (_, _) => BamThay();
        NutThayHet.Click += (_, _) => BamThayHet();
        NutLichSu.Click += (_, _) => MenuLichSu(false).Show(NutLichSu, new Point(0, NutLichSu.Height));
        NutLichSuThay.Click += (_, _) => MenuLichSu(true).Show(NutLichSuThay, new Point(0, NutLichSuThay.Height));
        NutDai.Click += (_, _) => MenuDai().Show(NutDai, new Point(0, NutDai.Height));
        NutLech.Click += (_, _) => MenuLech().Show(NutLech, new Point(0, NutLech.Height));
        NutTuyChon.Click += (_, _) => MenuTuyChon().Show(NutTuyChon, new Point(0, NutTuyChon.Height));
        Ds.SelectedIndexChanged += (_, _) =>
        {
            // Selection changes made by DoDanhSach or ChonDong set _dangNap. Without this check
            // they would navigate the editor a second time.
            if (_dangNap || Ds.SelectedIndices.Count == 0) return;
            _at = Ds.SelectedIndices[0];
            // The uint compare also rejects -1 in a single test.
            if ((uint)_at < (uint)_ds.Count) DenCho(_ds[_at]);
        };
        // X or Alt+F4 does not close the dialog; closing is left to the owner.
        FormClosing += (_, e) =>
        {
            // Only a user close is turned into DongHop. Closes by the owner or by Windows shutdown
            // go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                DongHop?.Invoke();
            }
        };

        CancelButton = NutHuy;
        AcceptButton = NutOk;
        The.SelectedIndex = TLI_CHU;
        DoiThe();
        // Dpi scaling is switched on only at the end, with the current DPI as the base. Later DPI
        // changes then scale from what was built.
        AutoScaleDimensions = new SizeF(DeviceDpi, DeviceDpi);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private void DoiDieuKien(object sender, EventArgs e)
    {
        BoKetQuaCu();
        DongBo();
    }

    /// <summary>The current tab index (decimal/hex/ASCII/map list).</summary>
    private int TheMo => Math.Max(0, The.SelectedIndex);
    /// <summary>True, if the current tab has something to search for.</summary>
    internal bool CoChuTim => TheMo != TLI_CHU ? OTim.Text.Trim().Length > 0 : OTim.Text.Length > 0;
    /// <summary>True when a search has run and there is a search text.</summary>
    internal bool CoKetQua => _daTim && CoChuTim;
    /// <summary>True once results list is open.</summary>
    internal bool MoRong => _moRong;
    /// <summary>Current results.</summary>
    internal IReadOnlyList<ChoKhop> KetQua => _ds;
    /// <summary>Tab index.</summary>
    internal int TheDangMo => The.SelectedIndex;

    /// <summary>Opens the dialog on the map list tab.</summary>
    internal void ChonTheDanhSachMap() => The.SelectedIndex = THE_MAP;

    /// <summary>Reset on reopening: tab stays, search value may be filled in but is not searched.</summary>
    internal void MoLai()
    {
        // Everything reset here runs with handlers muted, so clearing and filling the search box
        // starts no search.
        _dangNap = true;
        try
        {
            NutMoRong.Checked = false; DatMoRong(false);
            _ds.Clear(); _at = -1; Ds.Items.Clear(); ThanhDuoi.Text = ""; DongTrangThai.Text = "";
            _choThay = null;
            // Option: put the hexdump selection into the search field.
            string vung = TheMo != TLI_CHU && BeltaNix.App.CauHinh.HienTai.FindMoVoiVungChon
                ? _ed?.SearchGiaTriVungChon() : null;
            // _daTim stays false, so the value is only filled in and CoKetQua stays false until
            // the user searches.
            if (vung != null) { The.SelectedIndex = 0; OTim.Text = vung; _daTim = false; }
        }
        finally { _dangNap = false; }
        DoiThe();
    }

    // Condition change clears stale results, last occurrence and picked row.
    private void BoKetQuaCu()
    {
        // Dropping _choThay here keeps Replace from writing at an occurrence found under other
        // conditions.
        _choThay = null; _daTim = false; _at = -1;
        _ds.Clear(); Ds.Items.Clear();
        ThanhDuoi.Text = "";
        KetQuaDoi?.Invoke();
    }

    /// <summary>
    /// Map tab: search box shifted right and shortened by the scope combo.
    /// </summary>
    private void DoiThe()
    {
        bool ban = TheMo == THE_MAP;
        PhamVi.Visible = ban;
        OTim.Location = new Point(Ui.Dp(this, ban ? 132 : 15), OTim.Top);
        OTim.Width = Ui.Dp(this, ban ? 430 : 547);
        DongBo();
        if (_moRong) DungCot();
    }

    /// <summary>
    /// Title and availability of the controls by tab and state.
    /// </summary>
    private void DongBo()
    {
        int the = TheMo;
        bool ban = the == THE_MAP, ascii = the == TLI_CHU;
        // The replace title shows only while replacing is both ticked and open.
        Text = ban ? TIEU_DE_MAP : ThayCo.Checked && ThayCo.Enabled ? TIEU_DE_THAY : TIEU_DE_TIM;
        TrongGoc.Enabled = !ban;                // maps are not searched in a file version
        PhanBietHoa.Enabled = ascii || ban;
        MotGiaTri.Enabled = HaiChieu.Enabled = MotChieu.Enabled = ThuMucDong.Enabled = ban;
        NoiProject.Enabled = false;
        DonDieu.Enabled = the <= TLI_HEX;       // value tabs only
        // Range from/to and tolerance only in data searches; result switches only in the map list.
        Tu.Enabled = Den.Enabled = Len.Enabled = Xuong.Enabled = NutDai.Enabled =
            NutLech.Enabled = NhanDai.Enabled = NhanLech.Enabled = !ban;
        NhanKetQua.Enabled = KetQuaChon.Enabled = KetQuaLoc.Enabled = ban;
        ThayCo.Enabled = !ban && LyDoThay == null;        // maps search read-only
        OThay.Enabled = NutLichSuThay.Enabled = ThayCo.Enabled && ThayCo.Checked;
        // Replacing is blocked while searching in the Original, because only the edited data can
        // be written.
        bool coThay = OThay.Enabled && !TrongGoc.Checked && OThay.Text.Length > 0;
        NutThayHet.Enabled = coThay && CoChuTim;
        // Replace (one) also needs a current occurrence from DenCho.
        NutThay.Enabled = coThay && _choThay != null;
    }

    /// <summary>Expand/collapse list.</summary>
    private void DatMoRong(bool mo)
    {
        bool doi = mo != _moRong;
        _moRong = mo;
        // Keeps the button in step when this is called from code. The check comparison prevents
        // re-entering through CheckedChanged.
        if (NutMoRong.Checked != mo) NutMoRong.Checked = mo;      // from outside (Start)
        NutOk.Text = mo ? "&Start" : "&OK";
        Ds.Visible = ThanhDuoi.Visible = mo;
        if (mo) DungCot();
        // The scroll is reset before resizing, because layout positions include the scroll offset.
        if (TopLevel) { AutoScrollPosition = Point.Empty; AutoScrollMinSize = Size.Empty;
                        ClientSize = new Size(Math.Max(Ui.Dp(this, TREN_KHUNG), RongVua), CaoVua); }
        XepDanhSach();
        if (TopLevel && Visible)
            BeltaNix.App.VuaManHinh.VuaVung(this, BeltaNix.App.VuaManHinh.Vung(this), false);
        if (doi) CaoVuaDoi?.Invoke();
    }

    /// <summary>
    /// Positions the check box rows and right-aligned labels: each control gets its base
    /// position, widened to its text, and keeps a gap to the previous one in its row.
    /// </summary>
    private void XepChu()
    {
        if (!_daDung) return;
        SuspendLayout();
        try
        {
            // Base positions are unscaled and unscrolled. Adding AutoScrollPosition.X keeps rows
            // aligned when the form is scrolled sideways.
            int cuon = AutoScrollPosition.X;
            int khe = Ui.Dp(this, 4);
            ChinhHang(new[] { ThayCo }, cuon, khe);
            ChinhHang(new[] { TrongGoc }, cuon, khe);
            ChinhHang(new[] { ThoiGianThuc }, cuon, khe);
            ChinhHang(new[] { PhanBietHoa }, cuon, khe);
            ChinhHang(new[] { MotGiaTri, MotChieu, HaiChieu, NoiProject }, cuon, khe);
            ChinhHang(new[] { ThuMucDong, DonDieu }, cuon, khe);
            ChinhHang(new[] { KetQuaChon }, cuon, khe);
            ChinhHang(new[] { KetQuaLoc }, cuon, khe);
            ChinhHangPhai(NhanDai, cuon);
            ChinhHangPhai(NhanLech, cuon);
            ChinhHangPhai(NhanKetQua, cuon);
            // The tab control keeps at least its 585 px width and grows with widened controls.
            int rongNhom = _goc.Keys.Max(c => c.Right);
            The.Width = Math.Max(Ui.Dp(this, 585), rongNhom + Ui.Dp(this, 6) - The.Left);
        }
        finally { ResumeLayout(); }
    }

    /// <summary>
    /// Results list down to the form's bottom edge, label below. Too small view scrolls,
    /// list keeps its minimum height.
    /// </summary>
    private void XepDanhSach()
    {
        if (!_daDung) return;
        int cuon = AutoScrollPosition.Y;
        int tren = Ui.Dp(this, TREN_DS);
        // The list fills the client height minus its top and the bottom label's space. It never
        // shrinks below CAO_DS; a smaller window scrolls instead. The "- cuon" term undoes the
        // negative scroll Y.
        int cao = Math.Max(Ui.Dp(this, CAO_DS), ClientSize.Height - cuon - tren
                                                - Ui.Dp(this, DUOI_DS));
        // The top is shifted by the scroll offset because SetBounds takes visible coordinates.
        Ds.SetBounds(Ds.Left, tren + cuon, Ds.Width, cao);
        ThanhDuoi.SetBounds(ThanhDuoi.Left, Ds.Bottom + Ui.Dp(this, 3),
            ThanhDuoi.Width, ThanhDuoi.Height);
    }

#if !MONO_WINFORMS
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        XepChu();
        BeltaNix.App.VuaManHinh.VuaVung(this, BeltaNix.App.VuaManHinh.Vung(this), false);
    }
#endif
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); XepChu(); }
    protected override void OnClientSizeChanged(EventArgs e)
    { base.OnClientSizeChanged(e); XepDanhSach(); }

    /// <summary>
    /// Columns depend on tab and settings; rebuilt only when the column set changes.
    /// </summary>
    private void DungCot()
    {
        var c = BeltaNix.App.CauHinh.HienTai;
        var cot = new List<(string ten, int dp)> { ("No.", 55), ("Address", 70) };
        if (TheMo == THE_MAP)
        {
            cot.Add(("Name", 162));
            cot.Add(("Size", 80));
            if (c.FindCotChiTiet) cot.Add(("Details", 80));
            if (c.FindCotIdMap) cot.Add(("Id", 80));
            if (c.FindCotMoTa) cot.Add(("Map description", 120));
            if (c.FindCotDonVi) cot.Add(("Map unit", 70));
        }
        else
        {
            cot.Add(("Found data", 200));
            if (c.FindCotTenMap) cot.Add(("Map name", 160));
        }
        // When the column titles are unchanged the list is left alone, so results and selection
        // survive.
        if (Ds.Columns.Cast<ColumnHeader>().Select(k => k.Text).ToArray()
            .SequenceEqual(cot.Select(k => k.ten))) return;
        // Items are cleared before the columns, so no row is left with more sub-items than
        // columns.
        Ds.Items.Clear();                   // empty it first, then swap
        Ds.Columns.Clear();
        foreach (var (ten, dp) in cot) Ds.Columns.Add(ten, Ui.Dp(this, dp));
        // Rows are rebuilt with the new field set. DoDanhSach uses the same option flags, so the
        // field count matches the columns.
        if (_ds.Count > 0) DoDanhSach();    // current results follow the new columns
    }

    /// <summary>Sets range/tolerance boxes directly.</summary>
    internal void DatThamSo(string tu, string den, string len, string xuong)
    {
        Tu.Text = tu ?? ""; Den.Text = den ?? ""; Len.Text = len ?? ""; Xuong.Text = xuong ?? "";
    }

    // ---------------- Actions ----------------
    /// <summary>OK: list open → search all, else find next and close.</summary>
    internal void BamOk() { if (_moRong) BatDau(); else Ok(); }
    /// <summary>◄ or ►: go to previous/next occurrence.</summary>
    internal void BamBuoc(int d) => DongTrangThai.Text = Buoc(d);
    /// <summary>Replace at current position.</summary>
    internal void BamThay() => DongTrangThai.Text = ThayMot();
    /// <summary>Replace all.</summary>
    internal void BamThayHet() => DongTrangThai.Text = ThayHet();

    private void Ok()
    {
        DongTrangThai.Text = TimMot(1, true, out ChoKhop viTri);
        if (viTri != null) DongHop?.Invoke();
    }

    /// <summary>Go to next/previous occurrence. d &gt;0 = down.</summary>
    private string Buoc(int d)
    {
        // With an open list ◄ ► move the cursor through the list rows.
        if (_moRong && _ds.Count > 0)
        {
            // Wraps the row index both ways. The inner "+ _ds.Count" turns C#'s negative remainder
            // positive. Example with 5 rows: at 0 with d = -1, (-1 % 5 + 5) % 5 = 4, so ◄ goes to
            // the last row. At 4 with d = 1 it gives 0. With no row picked yet (-1), ► starts at
            // the first row and ◄ at the last.
            _at = _at < 0 ? (d > 0 ? 0 : _ds.Count - 1)
                          : ((_at + d) % _ds.Count + _ds.Count) % _ds.Count;
            ChonDong(_at);
            return BaoThay(_ds[_at]);
        }
        return TimMot(d, false, out _);
    }

    /// <summary>Search from cursor for next/previous occurrence; text goes to status bar.</summary>
    internal string TimTiep(int d) { var chu = Buoc(d); DongTrangThai.Text = chu; return chu; }

    /// <summary>Searches the given value on the decimal tab; result text goes to status bar.</summary>
    internal string TimVungChon(string giaTri)
    {
        _dangNap = true;
        try { The.SelectedIndex = 0; OTim.Text = giaTri ?? ""; }
        finally { _dangNap = false; }
        DongBo();
        DongTrangThai.Text = TimMot(1, false, out _);
        return DongTrangThai.Text;
    }

    private void BatDau()
    {
        _ds.Clear(); _at = -1; Ds.Items.Clear();
        string loi = TimTatCa(MAX_KET_QUA, out var ds);
        if (loi != null) { DongTrangThai.Text = loi; ThanhDuoi.Text = ""; KetQuaDoi?.Invoke(); return; }
        _ds.AddRange(ds); _daTim = true;
        GhiLichSu(false);
        DungCot();                          // column settings may have changed
        DoDanhSach();
        // Reaching the count means the scan stopped at the cap, so the list may be incomplete.
        ThanhDuoi.Text = "Search finished. " + _ds.Count + " occurrences found." +
            (_ds.Count >= MAX_KET_QUA ? " (Stopped at " + MAX_KET_QUA + ".)" : "");
        DongTrangThai.Text = "";
        if (TheMo == THE_MAP) ApKetQuaMap(_ds.Select(x => x.Map));
        // The first hit is reached at once and becomes the Replace target.
        if (_ds.Count > 0) { _at = 0; ChonDong(0); }
        KetQuaDoi?.Invoke();
    }

    private void DoDanhSach()
    {
        _dangNap = true;
        Ds.BeginUpdate();
        try
        {
            Ds.Items.Clear();
            var c = BeltaNix.App.CauHinh.HienTai;   // detail columns optional
            for (int i = 0; i < _ds.Count; i++)
            {
                var m = _ds[i];
                var truong = new List<string> { (i + 1).ToString(CultureInfo.InvariantCulture), DiaChi(m.Off) };
                // The map fields are written only on the map tab. A value hit with a map attached
                // still shows the value column.
                if (m.Map != null && TheMo == THE_MAP)
                {
                    truong.Add(m.Map.Name);
                    truong.Add(m.Map.Cols + "x" + m.Map.Rows);
                    if (c.FindCotChiTiet) truong.Add(m.ChiTiet);
                    if (c.FindCotIdMap) truong.Add(m.Map.IdName ?? "");
                    if (c.FindCotMoTa) truong.Add(m.Map.Desc ?? "");
                    if (c.FindCotDonVi) truong.Add(m.Map.Unit ?? "");
                }
                else
                {
                    truong.Add(m.Val);
                    if (c.FindCotTenMap) truong.Add(m.Map?.Name ?? "");
                }
                Ds.Items.Add(new ListViewItem(truong.ToArray()));
            }
        }
        finally { Ds.EndUpdate(); _dangNap = false; }
    }

    private void ChonDong(int i)
    {
        // Outside the shown rows (list not built) the editor still goes to the hit, without
        // touching the ListView.
        if (i < 0 || i >= Ds.Items.Count)
        {
            if ((uint)i < (uint)_ds.Count) DenCho(_ds[i]);
            return;
        }
        _dangNap = true;
        try { Ds.SelectedIndices.Clear(); Ds.Items[i].Selected = true; Ds.Items[i].Focused = true; Ds.EnsureVisible(i); }
        finally { _dangNap = false; }
        DenCho(_ds[i]);
    }

    private void DenCho(ChoKhop c)
    {
        if (_ed == null || c == null) return;
        if (TheMo == THE_MAP && c.Map != null) { _ed.SearchDenMap(c.Map); _choThay = null; }
        else { _ed.SearchGoto(c.Off, c.Len); _choThay = c; _choThayNguon = _ed.ChotChoKhop(c.Off, c.Len); }
        DongBo();     // Replace availability follows the current occurrence
    }

    private string BaoThay(ChoKhop c)
        => "Search text found at: " + DiaChi(c.Off)
           + (TheMo == THE_MAP && c.Map != null ? ": " + c.Map.Name : ".");

    /// <summary>Address format of the editor.</summary>
    private string DiaChi(long off) => _ed?.SearchDiaChi(off) ?? off.ToString("X6", CultureInfo.InvariantCulture);
    private string DiaChiDai(long off) => _ed?.SearchDiaChiDai(off) ?? off.ToString("X", CultureInfo.InvariantCulture);

    // ---------------- Search engine ----------------
    /// <summary>Finds the next (huong &gt; 0) or previous occurrence from the cursor,
    /// wrapping around at the range end if confirmed.</summary>
    internal string TimMot(int huong, bool keCa, out ChoKhop kq)
    {
        kq = null;
        if (_ed == null) return "No file is open.";
        // The message names what the tab expects: text on ASCII and map list, a value on decimal
        // and hex.
        if (!CoChuTim) return TheMo == THE_MAP ? "Enter a text to search for." : TheMo == TLI_CHU ? "No text to search for." : "Enter a value.";
        long ct = _ed.SearchConTro;
        if (TheMo == THE_MAP)
        {
            var c = TimMaps().OrderBy(x => x.Off).ToList();
            kq = huong > 0 ? c.FirstOrDefault(x => keCa ? x.Off >= ct : x.Off > ct)
                           : c.LastOrDefault(x => x.Off < ct);
            // Maps wrap to the first map going down, or the last going up, once the user agrees.
            if (kq == null && c.Count > 0 && Vong()) kq = huong > 0 ? c[0] : c[^1];
        }
        else
        {
            var buf = Buf(out string loi0);
            // loi0 says why no buffer is available: no Original, or no data.
            if (buf == null) return loi0;
            var (dau, cuoi) = Dai(buf.Length);
            if (huong > 0)
            {
                // With keCa (OK / realtime) an occurrence starting exactly at the cursor counts. ►
                // starts one byte further so it does not find the same hit again.
                var nong = TimTrong(buf, Math.Max(dau, keCa ? ct : ct + 1), cuoi, 1, out var ds);
                if (nong != null) return nong;
                kq = ds.FirstOrDefault();
                if (kq == null && Vong())
                {
                    // The second pass scans the whole range again, so with nothing found at all it
                    // returns no hit instead of looping.
                    nong = TimTrong(buf, dau, cuoi, 1, out ds);      // wrap-around from range start
                    if (nong != null) return nong;
                    kq = ds.FirstOrDefault();
                }
            }
            else
            {
                // Up: last occurrence before the cursor, wrap-around from range end.
                var nong = TimTrong(buf, dau, Math.Min(cuoi, ct + DoDaiMau(buf) - 1), 1, out var ds, nguoc: true);
                if (nong != null) return nong;
                kq = ds.FirstOrDefault();
                if (kq == null && Vong())
                {
                    nong = TimTrong(buf, dau, cuoi, 1, out ds, nguoc: true);
                    if (nong != null) return nong;
                    kq = ds.FirstOrDefault();
                }
            }
        }
        // A search marks results as present and stores the history even when nothing was found.
        _daTim = true;
        GhiLichSu(false);
        KetQuaDoi?.Invoke();
        if (kq == null) return KHONG_THAY;
        if (TheMo == THE_MAP) ApKetQuaMap(new[] { kq.Map });
        DenCho(kq);
        return BaoThay(kq);
    }

    /// <summary>Confirm wrap-around only if enabled (otherwise always wraps).</summary>
    private bool Vong() => !BeltaNix.App.CauHinh.HienTai.FindHoiKhiVong
        || (HoiVongThay != null ? HoiVongThay() : MessageBox.Show(this,
            "The end of the search range has been reached. Continue from the other end?",
            "Find", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);

    internal System.Func<bool> HoiVongThay;   // test substitution

    private string TimTatCa(int toiDa, out List<ChoKhop> kq)
    {
        kq = new List<ChoKhop>();
        if (_ed == null) return "No file is open.";
        if (!CoChuTim) return TheMo == THE_MAP ? "Enter a text to search for." : TheMo == TLI_CHU ? "No text to search for." : "Enter a value.";
        if (TheMo == THE_MAP) { kq = TimMaps().Take(toiDa).ToList(); return null; }
        var buf = Buf(out string loi);
        if (buf == null) return loi;
        var (dau, cuoi) = Dai(buf.Length);
        return TimTrong(buf, dau, cuoi, toiDa, out kq);
    }

    /// <summary>Original version for "in original" search; else the data being edited.</summary>
    private byte[] Buf(out string loi)
    {
        loi = null;
        // Reads the Original only when the editor has one, so a missing version is reported
        // instead of searched.
        if (TrongGoc.Checked && !_ed.SearchHasOriginal) { loi = "This file has no Original version to search in."; return null; }
        var buf = _ed.SearchBuffer(TrongGoc.Checked);
        if (buf == null || buf.Length == 0) { loi = "No file is open."; return null; }
        return buf;
    }

    /// <summary>Search range: empty box means one side open; both open = whole file.</summary>
    private (long dau, long cuoi) Dai(long dai)
    {
        // An empty or unreadable box falls back to the file start or end, leaving that side of the
        // range open.
        long d = _ed?.SearchOffsetCuaDiaChi(Tu.Text) ?? 0;
        long c = _ed?.SearchOffsetCuaDiaChi(Den.Text) ?? dai - 1;
        d = Math.Max(0, Math.Min(d, dai));
        // Den is inclusive, so the end becomes exclusive with c + 1. Example: Den = FF gives an
        // end of 0x100. Both ends are clamped to the buffer. The end is never below the start, so
        // an inverted range becomes empty instead of negative.
        long c2 = Math.Max(d, Math.Min(c + 1, dai));
        return (d, c2);
    }

    /// <summary>Length of the search pattern in bytes.</summary>
    private long DoDaiMau(byte[] buf)
    {
        int co = _ed.SearchCell.Item1;
        return TheMo switch
        {
            TLI_TXT => Math.Max(1, (CuPhapTim.DocThapPhan(OTim.Text, out _)?.Count ?? 1) * co),
            TLI_HEX => Math.Max(1, (CuPhapTim.DocThapLuc(OTim.Text, co, out _)?.Count ?? 1) * co),
            _ => Math.Max(1, System.Text.Encoding.Latin1.GetByteCount(OTim.Text ?? "")),
        };
    }

    private string TimTrong(byte[] buf, long lo, long hi, int toiDa, out List<ChoKhop> kq, bool nguoc = false)
    {
        kq = new List<ChoKhop>();
        var hdu = BeltaNix.App.CauHinh.HienTai;
        var (co, dvi) = _ed.SearchCell;
        // Address step option: byte/word/dword alignment, automatic otherwise.
        int? buocAdr = hdu.FindDiaChi switch { 1 => 1, 2 => 2, 3 => 4, _ => null };
        Func<long, bool> nhan = null;
        // The cursor's column is read once. Each candidate offset is then kept only if it lies in
        // that same column.
        if (hdu.FindChiCotConTro)           // single column search: scan only the cursor's column
        {
            int cot = _ed.SearchCotCuaO(_ed.SearchConTro);
            nhan = p => _ed.SearchCotCuaO(p) == cot;
        }
        // Both tolerances are non-negative magnitudes; see So. Len is the upper bound, Xuong the
        // lower.
        double lech = So(Len.Text), duoi = So(Xuong.Text);
        List<(long off, int dai, string hien)> ds;
        switch (TheMo)
        {
            case TLI_TXT:
            {
                var dk = CuPhapTim.DocThapPhan(OTim.Text, out string loi);
                if (dk == null) return "Invalid value: " + loi;
                ds = CuPhapTim.TimThapPhan(buf, lo, hi, dk, duoi, lech, co, dvi, _ed.SearchSigned, DonDieu.Checked,
                    toiDa, buocAdr, _phanTram, CuPhapTim.LocTanCung(hdu.FindTanCung), nhan, nguoc);
                break;
            }
            case TLI_HEX:
            {
                var dk = CuPhapTim.DocThapLuc(OTim.Text, co, out string loi);
                if (dk == null) return "Invalid hex value: " + loi;
                ds = CuPhapTim.TimThapLuc(buf, lo, hi, dk, DonDieu.Checked, toiDa, co, dvi, duoi, lech,
                    buocAdr, _phanTram, nhan, nguoc);
                break;
            }
            default:
            {
                // The ASCII scan has no automatic step, so it defaults to every byte.
                ds = ScanAscii(buf, lo, hi, OTim.Text ?? "", PhanBietHoa.Checked, toiDa, hdu.FindAsciiChuSo, nhan, buocAdr ?? 1, nguoc);
                break;
            }
        }
        foreach (var (off, dai, hien) in ds)
            kq.Add(new ChoKhop { Off = off, Len = dai, Val = hien, Map = hdu.FindCotTenMap ? MapTai(off) : null });
        return null;
    }

    /// <summary>Map a hit falls in (map name column).</summary>
    private OlsMap MapTai(long off)
        => _ed?.SearchDanhSachMap.FirstOrDefault(m => off >= m.Addr && off < m.Addr + m.ByteLen);

    /// <summary>
    /// Plain hexdump ASCII search with the ? wildcard, forward or backward,
    /// on address steps of <paramref name="buoc"/>.
    /// </summary>
    internal static List<(long off, int dai, string hien)> ScanAscii(byte[] buf, long lo, long hi, string s,
        bool matchCase, int max, bool chuSo = false, Func<long, bool> nhanViTri = null, int buoc = 1, bool nguoc = false)
    {
        var kq = new List<(long, int, string)>();
        var mau = Encoding.Latin1.GetBytes(s ?? "");
        if (mau.Length == 0 || buf == null) return kq;
        // A step below 1 is raised to 1, so the loop always advances.
        int b = Math.Max(1, buoc);                  // steps count from data start, not range begin
        // Forward: start raised to the next step boundary. Backward: start at the last possible step.
        long p0 = (Math.Max(0, lo) + b - 1) / b * b, pn = Math.Min(hi, buf.Length) - mau.Length;
        // Backward scans start at the last step boundary not past pn (17 / 4 * 4 = 16) and run
        // down to p0. If the pattern is longer than the range, pn < p0 and the loop body never
        // runs.
        for (long p = nguoc ? pn / b * b : p0; p >= p0 && p <= pn; p += nguoc ? -b : b)
        {
            // Offsets the filter rejects are skipped but still stepped over.
            if (nhanViTri != null && !nhanViTri(p)) continue;   // column filter
            bool giongHet = true;
            for (int k = 0; k < mau.Length; k++)
            {
                byte c = buf[p + k], ch = mau[k];
                // "?" in the pattern is always a wildcard, so a literal question mark cannot be
                // searched for.
                if (ch == (byte)'?')
                {    // any character, or alphanumeric only in ASCII mode
                    // In ASCII mode "?" accepts only 0-9, A-Z and a-z. Any other byte fails the
                    // whole position.
                    if (chuSo && !(c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z'))
                    { giongHet = false; break; }
                    continue;
                }
                // Case folding covers A-Z only, so accented Latin-1 letters stay case sensitive.
                if (!matchCase) { c = Thuong(c); ch = Thuong(ch); }
                if (c != ch) { giongHet = false; break; }
            }
            if (giongHet)
            {
                // The hit is shown as Latin-1 text, the same mapping used to build the pattern.
                kq.Add((p, mau.Length, Encoding.Latin1.GetString(buf, (int)p, mau.Length)));
                // Stops at max hits. Going backward the first hit is the one nearest the end,
                // which TimMot relies on.
                if (kq.Count >= max) break;
            }
        }
        return kq;
    }

    private List<ChoKhop> TimMaps()
    {
        var chu = OTim.Text ?? "";
        var kq = new List<ChoKhop>();
        // An all-blank text lists no maps.
        if (_ed == null || chu.Trim().Length == 0) return kq;
        var so = PhanBietHoa.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int pv = Math.Max(0, PhamVi.SelectedIndex);
        // Null or empty fields never match. Ordinal compare, case-insensitive unless Match case is
        // on.
        Func<string, bool> co = x => !string.IsNullOrEmpty(x) && x.IndexOf(chu, so) >= 0;
        foreach (var m in _ed.SearchDanhSachMap)
        {
            // 1x1 maps are single values. 2-dimensional needs more than one row and more than one
            // column. Everything else, such as 1xN or Nx1, is 1-dimensional.
            bool mot = m.Rows * m.Cols == 1;
            if (mot && !MotGiaTri.Checked) continue;
            bool hai = !mot && m.Rows > 1 && m.Cols > 1, mot2 = !mot && !hai;
            if (mot2 && !MotChieu.Checked) continue;
            if (hai && !HaiChieu.Checked) continue;
            // Maps in closed folders are left out unless the option allows them.
            if (!ThuMucDong.Checked && _ed.SearchMapTrongThuMucDong(m)) continue;

            var khop = new List<string>();
            void Thu(int loai, string ten, params string[] truong)
            { if ((pv == THE_MATCH || pv == loai) && truong.Any(co) && !khop.Contains(ten)) khop.Add(ten); }
            // name / description / unit / id / comment / axis description / axis unit / axis id
            Thu(P_TEN, "Map name", m.Name);
            Thu(P_MOTA, "Map description", m.Desc);
            Thu(P_DVI, "Map unit", m.Unit);
            Thu(P_ID, "Map id", m.IdName);
            Thu(P_GHICHU, "Comment", m.Comment);
            Thu(P_TRUC, "Axis description", m.X?.Name, m.Y?.Name, m.TenTrucNhanCot, m.TenTrucNhanHang);
            Thu(P_DVITRUC, "Axis unit", m.X?.Unit, m.Y?.Unit, m.DonViTrucNhanCot, m.DonViTrucNhanHang);
            Thu(P_IDTRUC, "Axis id", m.X?.BienVao, m.Y?.BienVao);

            if (khop.Count > 0)
                kq.Add(new ChoKhop { Off = m.Addr, Map = m, ChiTiet = string.Join("; ", khop) });
        }
        return kq;
    }

    /// <summary>
    /// Sends the result to the map list: select these maps and/or filter the list by the search text.
    /// </summary>
    private void ApKetQuaMap(IEnumerable<OlsMap> maps)
    {
        if (_ed == null) return;
        // Null maps are filtered out, because TimMot passes a one-element array that can hold
        // null.
        if (KetQuaChon.Checked) _ed.SearchChonMaps(maps.Where(x => x != null));
        if (KetQuaLoc.Checked) _ed.SearchFilter(OTim.Text ?? "");
    }

    // ---------------- Replace ----------------
    /// <summary>Replace one occurrence (the one found last).</summary>
    internal string ThayMot()
    {
        if (_ed == null || _choThay == null) return "Find an occurrence first (OK, ◄ or ►).";
        if (TrongGoc.Checked) return "Searching in the Original — it cannot be replaced there.";
        // _choThayNguon was attached when the hit was reached in DenCho. It must still confirm the
        // same source before one byte is written. A null check counts as changed.
        if (_choThayNguon?.Invoke() != true)
        {
            _choThay = null; DongBo();
            return "The search source, version or data changed. Search again. Nothing replaced.";
        }
        var off = _choThay.Off; int len = _choThay.Len;
        var moi = DungThay(off, len, out string loi);
        if (moi == null) return "Invalid replacement: " + loi;
        _ed.SearchReplace(off, moi);
        _choThay = null;
        GhiLichSu(true);
        DongBo();
        return "Replaced at " + DiaChi(off) + ".";
    }

    /// <summary>Replace all: all replacements are built first, then written in address order.</summary>
    internal string ThayHet()
    {
        if (_ed == null) return "No file is open.";
        if (TrongGoc.Checked) return "Searching in the Original — it cannot be replaced there.";
        // The source check is taken before searching and tested only after the warning box. Data
        // or version changes made while the box is open then stop the whole replace, and nothing
        // is written.
        var xacNhan = _ed.ChotNguonGhiAnh();
        string loi = TimTatCa(MAX_KET_QUA, out var ds);
        if (loi != null) return loi;
        // Keep a non-overlapping set, in address order.
        var truoc = new List<(long off, byte[] moi)>();
        long tran = long.MinValue;
        foreach (var c in ds.OrderBy(c => c.Off))
        {
            // tran is the end of the last kept hit. A hit starting inside it is dropped, so
            // overlapping hits are never written twice. Example: hits at 10 (length 4) and 12. The
            // one at 12 is skipped and the next kept hit must start at 14 or later.
            if (c.Off < tran) continue;                            // skip overlapping
            var moi = DungThay(c.Off, c.Len, out loi);
            // Every replacement is built before anything is written. One invalid value therefore
            // aborts with the file unchanged.
            if (moi == null) return "Invalid replacement: " + loi;
            truoc.Add((c.Off, moi));
            tran = c.Off + c.Len;
        }
        // With no hits the warning is skipped and the method reports 0 replacements.
        if (truoc.Count > 0 && !XacNhanThayHet()) return "Replace all cancelled.";
        if (truoc.Count > 0 && !xacNhan())
        {
            _choThay = null; DongBo();
            return "The search source, version or data changed. Search again. Nothing replaced.";
        }
        foreach (var (off, moi) in truoc) _ed.SearchReplace(off, moi);
        _choThay = null;
        GhiLichSu(true);
        // The open list is searched again, because its offsets and values are stale after writing.
        if (_moRong) BatDau();
        DongBo();
        return truoc.Count + " occurrences were replaced.";
    }

    /// <summary>
    /// Warn before replace-all ("don't display again" is stored in the settings).
    /// Yes/No/Cancel, default Yes.
    /// </summary>
    private bool XacNhanThayHet()
    {
        // When the warning is turned off in the settings, no dialog is shown.
        if (BeltaNix.App.CauHinh.HienTai.TatCanhBaoThayHet) return true;
        var hop = new TaskDialogPage
        {
            Caption = "MIROVIA Tune", Text = CAU_THAY_HET,
            Icon = TaskDialogIcon.Warning,
            Buttons = { TaskDialogButton.Yes, TaskDialogButton.No, TaskDialogButton.Cancel },
            DefaultButton = TaskDialogButton.Yes, AllowCancel = true,
            Verification = new TaskDialogVerificationCheckBox("Don't display this message again", false),
        };
        // The dialog is skipped when HopThayHetThay is set, so tests can answer without a window.
        var chon = HopThayHetThay != null ? HopThayHetThay(hop)
            : TaskDialog.ShowDialog(this, hop);
        var yes = chon == TaskDialogButton.Yes;
        // "Don't display again" is stored only when the answer is Yes. Ticking it and cancelling
        // keeps the warning.
        if (yes && (hop.Verification?.Checked ?? false))
        {
            // A copy is changed and saved, not the live settings object.
            var cfg = BeltaNix.App.CauHinh.HienTai.BanSao();
            cfg.TatCanhBaoThayHet = true;
            BeltaNix.App.CauHinh.Luu(cfg);
        }
        return yes;
    }

    /// <summary>
    /// Replacement bytes for the occurrence, built from the replace text by the current tab's format.
    /// </summary>
    private byte[] DungThay(long off, int len, out string loi)
    {
        loi = null;
        var buf = _ed.SearchBuffer();
        // Bounds are checked against the current data. The stored hit may come from an older
        // search of a shorter buffer.
        if (buf == null || off < 0 || off + len > buf.Length) { loi = "the occurrence lies outside the file."; return null; }
        // The original bytes are passed in, so the replacement can be built against what it
        // replaces at the same length and cell layout.
        var goc = new byte[len];
        Array.Copy(buf, off, goc, 0, len);
        var (co, dvi) = _ed.SearchCell;
        return TheMo switch
        {
            TLI_TXT => CuPhapTim.ThayThapPhan(OThay.Text, goc, co, dvi, _ed.SearchSigned, out loi),
            TLI_HEX => CuPhapTim.ThayThapLuc(OThay.Text, goc, co, dvi, out loi),
            _ => CuPhapTim.ThayChu(OThay.Text ?? "", goc, out loi),
        };
    }

    // ---------------- History ----------------
    private void GhiLichSu(bool thay)
    {
        // Blank text is not stored. LichSuTimSau keeps at most 16 entries.
        var chu = (thay ? OThay.Text : OTim.Text)?.Trim();
        if (string.IsNullOrEmpty(chu)) return;
        var c = BeltaNix.App.CauHinh.HienTai;
        if (thay)
            c.FindThayLichSu = BeltaNix.App.CauHinh.LichSuTimSau(c.FindThayLichSu, chu, 16);
        else
            c.FindLichSu = BeltaNix.App.CauHinh.LichSuTimSau(c.FindLichSu, chu, 16);
        BeltaNix.App.CauHinh.Luu(c);
    }

    /// <summary>Previous search (or replace) texts; template files are not available yet.</summary>
    internal ContextMenuStrip MenuLichSu(bool thay)
    {
        var m = new ContextMenuStrip();
        m.Items.Add(new ToolStripMenuItem("<Choose source file for list>")
        { Enabled = false, ToolTipText = "Template files — not available yet." });
        m.Items.Add(new ToolStripSeparator());

        var c = BeltaNix.App.CauHinh.HienTai;
        var butNoi = thay ? OThay : OTim;
        var lichSu = thay ? c.FindThayLichSu : c.FindLichSu;
        foreach (var chu in lichSu ?? new List<string>())
        {
            var it = new ToolStripMenuItem(chu);
            // The copy makes each menu item's closure capture its own text.
            string c2 = chu;
            it.Click += (_, _) => butNoi.Text = c2;
            m.Items.Add(it);
        }
        var xoa = new ToolStripMenuItem("Delete history");
        xoa.Click += (_, _) =>
        {
            var cfg = BeltaNix.App.CauHinh.HienTai;
            if (thay) cfg.FindThayLichSu = new List<string>(); else cfg.FindLichSu = new List<string>();
            BeltaNix.App.CauHinh.Luu(cfg);
        };
        m.Items.Add(xoa);
        // Dispose is deferred to the message loop because Closed fires before the clicked item's
        // Click handler runs. Disposing at once would drop the click.
        m.Closed += (_, _) => BeginInvokeAnToan(m.Dispose);
        return m;
    }

    /// <summary>Range menu: from the hexdump selection, reset, currently visible range.</summary>
    internal ContextMenuStrip MenuDai()
    {
        var m = new ContextMenuStrip();
        (long d, long c)? chon = _ed?.SearchDaiVungChon();
        var tuVung = new ToolStripMenuItem("Range from Hexdump selection")
        { Enabled = chon.HasValue };
        // The range checked when the menu was built is reused, so a later selection change does
        // not affect this click.
        tuVung.Click += (_, _) => { if (chon.HasValue)
        { Tu.Text = DiaChiDai(chon.Value.d); Den.Text = DiaChiDai(chon.Value.c); } };
        var doiTu = new ToolStripMenuItem("Reset range");
        doiTu.Click += (_, _) =>
        {
            // With no buffer, reset falls back to 0..0.
            long dai = _ed?.SearchBuffer()?.Length ?? 1;
            Tu.Text = DiaChiDai(0); Den.Text = DiaChiDai(Math.Max(0, dai - 1));
        };
        var thadi = new ToolStripMenuItem("Currently visible range");
        thadi.Click += (_, _) =>
        {
            if (_ed == null) return;
            var (d, c) = _ed.SearchDaiDangThay();
            Tu.Text = DiaChiDai(d); Den.Text = DiaChiDai(c);
        };
        m.Items.AddRange(new ToolStripItem[] { tuVung, doiTu, thadi });
        m.Closed += (_, _) => BeginInvokeAnToan(m.Dispose);
        return m;
    }

    /// <summary>Upper/lower tolerance unit menu (single selection).</summary>
    internal ContextMenuStrip MenuLech()
    {
        var m = new ContextMenuStrip();
        var tuyet = new ToolStripMenuItem("Absolute") { Checked = !_phanTram };
        var phanTram = new ToolStripMenuItem("Percentaged") { Checked = _phanTram };
        // The results are cleared only on a real change, so clicking the ticked entry keeps the
        // list.
        tuyet.Click += (_, _) => { if (_phanTram) { _phanTram = false; BoKetQuaCu(); DongBo(); } };
        phanTram.Click += (_, _) => { if (!_phanTram) { _phanTram = true; BoKetQuaCu(); DongBo(); } };
        m.Items.AddRange(new ToolStripItem[] { tuyet, phanTram });
        m.Closed += (_, _) => BeginInvokeAnToan(m.Dispose);
        return m;
    }

    internal bool LechPhanTram => _phanTram;

    /// <summary>Options menu. Items not available yet are greyed.</summary>
    internal ContextMenuStrip MenuTuyChon()
    {
        var c = BeltaNix.App.CauHinh.HienTai;
        var m = new ContextMenuStrip();

        // Address step (single selection).
        foreach (var (ten, gia) in new[] { ("Addresses: Automatic", 0), ("Addresses: Byte", 1),
                                           ("Addresses: Word", 2), ("Addresses: DWord", 3) })
        {
            int g = gia;
            m.Items.Add(MucTuyChon(ten, c.FindDiaChi == gia, c => c.FindDiaChi = g));
        }
        m.Items.Add(new ToolStripSeparator());

        m.Items.Add(Xam("Search in program code", true));
        m.Items.Add(Xam("Search in non-program code", true));
        m.Items.Add(new ToolStripSeparator());

        m.Items.Add(Xam("Search in my maps", true));
        m.Items.Add(Xam("... only if they are currently open", false));
        m.Items.Add(Xam("Search in potential maps", true));
        m.Items.Add(Xam("Search outside of all maps", true));
        m.Items.Add(new ToolStripSeparator());

        m.Items.Add(Xam("For maps: Search in modified", true));
        m.Items.Add(Xam("For maps: Search in unmodified", true));
        m.Items.Add(Xam("For maps: Search in axis", true));
        m.Items.Add(Xam("For maps: Search in main area", true));
        m.Items.Add(new ToolStripSeparator());

        m.Items.Add(MucTuyChon("Search only in the column where the cursor is", c.FindChiCotConTro,
            c => c.FindChiCotConTro = !c.FindChiCotConTro));
        m.Items.Add(new ToolStripSeparator());

        // Only values with the chosen ending count.
        foreach (var (ten, gia) in new[] { ("Values end on: Any", 0), ("Values end on: 0/5", 1),
                                           ("Values end on: 0", 2), ("Values end on: 00/50", 3),
                                           ("Values end on: 00", 4) })
        {
            int g = gia;
            m.Items.Add(MucTuyChon(ten, c.FindTanCung == gia, c => c.FindTanCung = g));
        }
        m.Items.Add(new ToolStripSeparator());

        m.Items.Add(MucTuyChon("ASCII-Mode: ? matches alphanumerical characters", c.FindAsciiChuSo,
            c => c.FindAsciiChuSo = !c.FindAsciiChuSo));
        m.Items.Add(Xam("Update search on project change", false));
        m.Items.Add(MucTuyChon("Start the dialog with the current selection", c.FindMoVoiVungChon,
            c => c.FindMoVoiVungChon = !c.FindMoVoiVungChon));
        m.Items.Add(MucTuyChon("Confirm before wrap-around", c.FindHoiKhiVong,
            c => c.FindHoiKhiVong = !c.FindHoiKhiVong));
        m.Items.Add(new ToolStripSeparator());

        // Column sets.
        var cot = new ToolStripMenuItem("Columns");
        cot.DropDownItems.Add(new ToolStripMenuItem("Value search:") { Enabled = false });
        cot.DropDownItems.Add(MucTuyChon("Map name", c.FindCotTenMap, cfg => cfg.FindCotTenMap = !cfg.FindCotTenMap));
        cot.DropDownItems.Add(Xam("Found-at position", c.FindCotViTri));
        cot.DropDownItems.Add(new ToolStripMenuItem("Map search:") { Enabled = false });
        cot.DropDownItems.Add(MucTuyChon("Details", c.FindCotChiTiet, cfg => cfg.FindCotChiTiet = !cfg.FindCotChiTiet));
        cot.DropDownItems.Add(MucTuyChon("Map id", c.FindCotIdMap, cfg => cfg.FindCotIdMap = !cfg.FindCotIdMap));
        cot.DropDownItems.Add(MucTuyChon("Map description", c.FindCotMoTa, cfg => cfg.FindCotMoTa = !cfg.FindCotMoTa));
        cot.DropDownItems.Add(MucTuyChon("Map unit", c.FindCotDonVi, cfg => cfg.FindCotDonVi = !cfg.FindCotDonVi));
        m.Items.Add(cot);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(MucTuyChon("Reset this menu", false, cfg =>
        {
            // Resets to the menu defaults: automatic addresses, any ending, open with selection,
            // no wrap prompt, Details and Id columns.
            cfg.FindDiaChi = 0; cfg.FindTanCung = 0;
            cfg.FindChiCotConTro = cfg.FindAsciiChuSo = false;
            cfg.FindMoVoiVungChon = true; cfg.FindHoiKhiVong = false;
            cfg.FindCotTenMap = cfg.FindCotViTri = false;
            cfg.FindCotChiTiet = cfg.FindCotIdMap = true; cfg.FindCotMoTa = cfg.FindCotDonVi = false;
        }));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(Xam("Help", false));

        m.Closed += (_, _) => BeginInvokeAnToan(m.Dispose);
        return m;
    }

    private void BeginInvokeAnToan(Action a)
    {
        // No window handle (e.g. demo dialog) → run now.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(a); else a();
    }

    /// <summary>Option item: a change of search-relevant options clears the results; columns follow at once.</summary>
    private ToolStripMenuItem MucTuyChon(string chu, bool tich, Action<BeltaNix.App.CauHinh> doi)
    {
        var it = new ToolStripMenuItem(chu) { Checked = tich };
        it.Click += (_, _) =>
        {
            var c = BeltaNix.App.CauHinh.HienTai;
            // Only these four options change what a search finds. Column toggles keep the current
            // results and only rebuild the columns.
            var gia = (c.FindDiaChi, c.FindTanCung, c.FindChiCotConTro, c.FindAsciiChuSo);
            doi(c); BeltaNix.App.CauHinh.Luu(c);
            // Tuple equality compares field by field, so a toggle clicked twice within one menu
            // leaves the results in place.
            if (gia != (c.FindDiaChi, c.FindTanCung, c.FindChiCotConTro, c.FindAsciiChuSo))
            { BoKetQuaCu(); DongBo(); }
            if (_moRong) DungCot();
        };
        return it;
    }

    private ToolStripMenuItem Xam(string chu, bool tich) => new(chu) { Checked = tich, Enabled = false, ToolTipText = "Not available yet." };

    // ---------------- Helpers ----------------
    private static byte Thuong(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b;
    /// <summary>
    /// Unparsable text gives 0, meaning no tolerance. A sign is dropped, so "-5" counts as 5.
    /// </summary>
    private static double So(string s) =>
        double.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? Math.Abs(v) : 0;

    private const int TREN_KHUNG = 597;        // minimum content width
    private const int CAO_GON = 255, CAO_MO = 508;      // compact and expanded height
    /// <summary>
    /// The unscaled list layout: top 278, at least 205 high, 25 left below for the status label.
    /// </summary>
    private const int TREN_DS = 278, CAO_DS = 205, DUOI_DS = 25;           // list top, minimum height, space below
    private bool _moRong, _phanTram, _daTim, _dangNap, _daDung;
    private ChoKhop _choThay;                       // occurrence found last (Replace one)
    private Func<bool> _choThayNguon;               // source check attached to _choThay

    internal static readonly string[] TEN_THE = { "Decimal", "Hexadecimal", "ASCII", "Map list" };
    private const int TLI_TXT = 0, TLI_HEX = 1, TLI_CHU = 2, THE_MAP = 3;
    internal static readonly string[] PHAM_VI = { "Everywhere:", "Map name:", "Map description:", "Map unit:",
        "Map id:", "Comment:", "Axis description:", "Axis unit:", "Axis id:" };
    /// <summary>
    /// These indices match the PHAM_VI entries, Everywhere = 0 through Axis id = 8.
    /// </summary>
    private const int THE_MATCH = 0, P_TEN = 1, P_MOTA = 2, P_DVI = 3, P_ID = 4, P_GHICHU = 5, P_TRUC = 6, P_DVITRUC = 7, P_IDTRUC = 8;          // combo entries above

    // Helpers: apply display scale.
    private Point P(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    private Size S(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
    private CheckBox Hop(string chu, int x, int y, int w, int h = 16)
    { var ch = new CheckBox { Text = chu, Location = P(x, y), Size = S(w, h) }; _goc[ch] = (x, w); return ch; }

    // Each laid-out control's base x and width (unscaled).
    private readonly Dictionary<Control, (int x, int w)> _goc = new();

    private TextBox BoNhap(int x, int y, int w, int h, string chu = "")
        => new() { AutoSize = false, Location = P(x, y), Size = S(w, h), Text = chu };

    /// <summary>Control width: base width, at least the text's preferred size.</summary>
    private void ChinhRong(Control c)
        => c.Width = Math.Max(Ui.Dp(this, _goc[c].w), c.PreferredSize.Width);

    /// <summary>Left-aligned row: each control at its base x, at least a gap after the previous one.</summary>
    private void ChinhHang(Control[] hang, int cuon, int khe)
    {
        int cuoi = int.MinValue;
        foreach (var c in hang)
        {
            ChinhRong(c);
            int goc = Ui.Dp(this, _goc[c].x) + cuon;
            // The first control sits at its base x. Each later one sits at its base x or khe
            // pixels after the previous control's right edge, whichever is further right.
            c.Left = cuoi == int.MinValue ? goc : Math.Max(goc, cuoi + khe);
            cuoi = c.Right;
        }
    }

    /// <summary>Right-aligned control: ends at its base x plus base width.</summary>
    private void ChinhHangPhai(Control c, int cuon)
    {
        ChinhRong(c);
        // The right edge stays at base x + width, so a wider label grows to the left. Example:
        // base 265 + 156 ends at 421 unscaled.
        c.Left = Ui.Dp(this, _goc[c].x + _goc[c].w) + cuon - c.Width;
    }

    private Label Nhan(string chu, int x, int y, int w, ContentAlignment canh)
    {
        var nh = new Label { Text = chu, Location = P(x, y), Size = S(w, 16), TextAlign = canh };
        _goc[nh] = (x, w);
        return nh;
    }

    private Button N(string chu, int x, int y, int w, int cao)
        => new() { Text = chu, Location = P(x, y), Size = S(w, cao), UseMnemonic = true };

    // Graphic button: AccessibleName carries the label for screen readers; the icon is the image.
    private Button H(string ten, int x, int y, int w, int p, Func<Luoi> hinh)
    {
        var nut = N("", x, y, w, p);
        nut.AccessibleName = ten;
        nut.Image = MapIcons.Raster(hinh(), Ui.Dp(this, 16), false);
        // In frame themes the icon is re-registered so it can be drawn again when the theme
        // changes.
        if (SolbeVel.MiroviaTheme.Khung) SolbeVel.MiroviaTheme.SetButtonIcon(nut, hinh);
        return nut;
    }
}
