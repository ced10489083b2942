/*
 * Builds the compare panel's "connect" column and handles nudging the offset between the two
 * compared images. The controls go into a scrollable panel that holds a single-column table:
 * connect toggle, offset, search modes, tolerance, results, copy, differences, reference version
 * and swap. Many of these controls are kept in fields that other members of the form read.
 * NudgeDelta and NhichOffset decide which project and which side a nudge applies to. When connect
 * is on, they step the shared offset through BuocNhichOffset, ThuNhichOffset and SetDelta. When
 * connect is off, NhichOffsetDocLap scrolls one pane and derives the offset from both panes' start
 * positions. The tolerance text is parsed by DocDungSai and committed into the combo's Tag by
 * ApDungDungSai; Tol reads it back from there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Creates the whole column and stores its controls in form fields. _cmpDelta and _cmpNav are
    /// not created here; they are placed into rows as they are.
    /// </summary>
    private Control BuildConnect()
    {
        // AutoScroll lets the panel scroll. The table inside is docked Top and sizes itself with
        // GrowAndShrink, so its height follows its rows.
        _cmpConnect = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.ChromeBg, Margin = new Padding(0), Padding = new Padding(1, 0, 1, 0) };
        var tl = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Ui.ChromeBg, Margin = new Padding(0), Padding = new Padding(0) };
        tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var chuHang = new Font("Segoe UI", 8f);
        var demNut = new Padding(1, 0, 1, 0);
        var keNut = new Padding(0);
        // Side length of the square shape buttons: the font height, but never below 16 pixels. For
        // example, a font height of 14 gives 16 and a height of 19 gives 19.
        int coHinh = Math.Max(16, chuHang.Height);

        // The table has one column, so rows appear top to bottom in the order Them is called.
        void Them(Control c) => tl.Controls.Add(c);

        // Puts the given items into one flow-layout strip from Strip(), which is one row of the
        // column.
        ToolStrip Hang(params ToolStripItem[] items)
        {
            var s = Strip();
            s.Items.AddRange(items);
            return s;
        }

        ToolStripItem Chu(string t, string tip, EventHandler h)
        {
            var n = TsBtn(t, tip, h);
            n.Margin = keNut;
            return n;
        }

        // The shape goes into Tag, and Checked sets the button's initial pressed state.
        void GanHinh(ToolStripButton n, Luoi hinh, bool dangChon)
        {
            n.Tag = hinh;
            n.Checked = dangChon;
        }

        ToolStripButton NutHinh(Luoi hinh, string tip, EventHandler h)
        {
            var n = new ToolStripButton { AutoSize = false, Size = new Size(coHinh, coHinh), AutoToolTip = false, Padding = demNut, Margin = keNut, ToolTipText = tip };
            GanHinh(n, hinh, false);
            n.Click += h;
            return n;
        }

        // A square label of the same size as NutHinh buttons. It is not clickable and serves as
        // the caption in the middle of a row.
        ToolStripItem NhanHinh(Luoi hinh, string tip) =>
            new ToolStripLabel { AutoSize = false, Size = new Size(coHinh, coHinh), AutoToolTip = false, Padding = demNut, Margin = keNut, ToolTipText = tip, Font = chuHang, Tag = hinh };

        // Creates one search button per kind and direction and registers it in _nutTim at index
        // kind*2, plus 1 for rightwards. For example, kind 2 searching to the right lands at index
        // 5. The tooltip is also kept in TipGoc.
        NutTim NutTimKieu(KieuTim kieu, bool sangPhai)
        {
            var n = new NutTim { AutoSize = false, Size = new Size(coHinh, coHinh), AutoToolTip = false, Padding = demNut, Margin = keNut, ToolTipText = TipTim(kieu, sangPhai), TipGoc = TipTim(kieu, sangPhai), Hang = (int)kieu, SangPhai = sangPhai };
            n.Click += (_, _) => TimQuaThanh(kieu, sangPhai);
            _nutTim[(int)kieu * 2 + (sangPhai ? 1 : 0)] = n;
            return n;
        }

        Them(Section("Connect:"));
        // Starts checked, meaning connect is on. NhichOffset reads Checked directly when it
        // decides between the shared and the independent nudge.
        _cmpSticky = new CheckBox { Text = "", Checked = true, AutoSize = true, UseMnemonic = false, BackColor = Ui.ChromeBg, Margin = new Padding(0), Padding = new Padding(0), AccessibleName = "Connect", AccessibleDescription = TIP_DONG_BO };
        PaneTip.SetToolTip(_cmpSticky, TIP_DONG_BO);
        _cmpSticky.CheckedChanged += (_, _) => { };
        // Hosting the checkbox lets it share one strip with the close button.
        var hostSticky = new ToolStripControlHost(_cmpSticky) { Margin = keNut, AutoToolTip = false, ToolTipText = TIP_DONG_BO };
        Them(Hang(hostSticky, Chu("✕", "Close the compare view; all copied changes are kept", (_, _) => DongSoSanh())));

        Them(Section("Offset:"));
        Them(Hang(_cmpDelta));
        Them(Hang(
            Chu("−", "Offset back: one cell; Shift: five cells; Ctrl+Shift: one row. Connect off: move the working pane; the other pane stays.", (_, _) => NudgeDelta(-1)),
            Chu("0", "Offset = 0 — both windows aligned at the same offset", (_, _) => SetDelta(0)),
            Chu("+", "Offset forward: one cell; Shift: five cells; Ctrl+Shift: one row. Connect off: move the working pane; the other pane stays.", (_, _) => NudgeDelta(1))));
        Them(Hang(Chu("At cursor", "Connection offset from cursor offset — uses the difference in the current cursor positions as connection offset (right cursor − left cursor).", (_, _) => DeltaFromCursor())));
        var hangAuto = Hang(Chu("Auto", "Automatically — finds the area around the left cursor using the connection search options. Connect off: keep the left pane and position the right pane; no match leaves the offset unchanged.", (_, _) => DetectDeltaAuto()));
        // The Auto row is hidden. The same action is reachable through the context menu on the
        // panel and on the offset text box.
        hangAuto.Visible = false;
        Them(hangAuto);

        var offsetMenu = new ContextMenuStrip();
        offsetMenu.Items.Add("Automatically detect offset", null, (_, _) => DetectDeltaAuto());
        _cmpConnect.ContextMenuStrip = offsetMenu;
        _cmpDelta.TextBox.ContextMenuStrip = offsetMenu;
        // The menu is not in any control collection, so it is disposed together with the panel.
        _cmpConnect.Disposed += (_, _) => offsetMenu.Dispose();

        _cmpConf = Note("—");
        _cmpConf.Visible = false;
        Them(_cmpConf);

        // Starts checked. Toggling it reschedules the automatic search through HenTuTim.
        _oTuTim = new CheckBox { Text = "Find:", Checked = true, AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false, Font = new Font("Segoe UI", 8.25f), ForeColor = Ui.ChromeText, BackColor = Ui.ChromeBg, Margin = new Padding(1, 1, 1, 0) };
        PaneTip.SetToolTip(_oTuTim, "(De)activates the automatic search whenever the cursor position changes. This colors the arrows buttons, but it can slow down MIROVIA Tune substantially.");
        _oTuTim.CheckedChanged += (_, _) => HenTuTim();
        Them(_oTuTim);

        // Fourteen slots: seven search kinds times two directions, filled by NutTimKieu.
        _nutTim = new NutTim[14];
        // Each entry gives the shape, the name used in tooltips and the search kind. Slots in
        // _nutTuApTim and _nutTim are indexed by (int)kieu, so the kinds must lie within the array
        // sizes.
        var cheDo = new (Luoi Hinh, string Ten, KieuTim Kieu)[]
        {
            (HinhNoi.GiaTri(false), "cursor area", KieuTim.QuanhConTro),
            (HinhNoi.GiaTri(true), "cursor area within maps", KieuTim.QuanhConTroTrongMap),
            (HinhNoi.Khoi(false), "selection", KieuTim.VungChon),
            (HinhNoi.Khoi(true), "selection within maps", KieuTim.VungChonTrongMap),
            (HinhNoi.Bang('\0'), "map", KieuTim.Map),
            (HinhNoi.Bang('I'), "same map Id", KieuTim.CungId),
            (HinhNoi.Bang('N'), "same map Name", KieuTim.CungTen),
        };
        // nhomTuAp and _nutTuApTim are the same array. The handlers below scan it to enforce
        // single selection.
        var nhomTuAp = _nutTuApTim = new ToolStripButton[cheDo.Length];
        foreach (var (hinh, ten, kieu) in cheDo)
        {
            var auto = NutHinh(hinh, "Find: " + ten + " — automatically apply a unique search result", (_, _) => HenTuTim());
            auto.CheckOnClick = true;
            // Acts like a radio group that can also be empty. Checking one auto-apply button
            // unchecks all the others, while unchecking one changes nothing else, so at most one
            // stays checked. Slots that are still null are skipped.
            auto.CheckedChanged += (_, _) =>
            {
                if (!auto.Checked)
                    return;
                foreach (var khac in nhomTuAp)
                    if (khac != null && khac != auto)
                        khac.Checked = false;
            };
            _nutTuApTim[(int)kieu] = auto;
            NutTim trai = NutTimKieu(kieu, false);
            NutTim phai = NutTimKieu(kieu, true);
            // The same-name row gets a hidden label sized like the auto button. Because Available
            // is false, the label takes no space until it is made available.
            if (kieu == KieuTim.CungTen)
            {
                _choNutTuApTen = new ToolStripLabel { AutoSize = false, Size = auto.Size, Margin = auto.Margin, Padding = auto.Padding, Available = false };
                Them(Hang(trai, auto, _choNutTuApTen, phai));
            }
            else
            {
                Them(Hang(trai, auto, phai));
            }
        }

        Them(Section("+/-:"));
        _cmpTol = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoSize = false, Width = Ui.Dp(this, 58), ToolTipText = "Search tolerance. 0% = exact byte match; above 0% cells are compared, the threshold is a percentage of the block's range (max − min). Enter 0–100%, Enter to apply, Escape to cancel." };
        foreach (int buoc in TolSteps)
            _cmpTol.Items.Add(buoc + "%");
        // Tag holds the committed tolerance, set to 0 here. Tol reads Tag rather than Text, so
        // typed text has no effect until ApDungDungSai commits it. The handlers are attached after
        // this line, so setting SelectedIndex here does not trigger them.
        _cmpTol.SelectedIndex = 0;
        _cmpTol.Tag = 0;
        _cmpTol.ComboBox.MaxLength = 8;
        // Marks Enter and Escape as input keys so the KeyDown handler below receives them.
        _cmpTol.ComboBox.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyData == Keys.Enter || e.KeyData == Keys.Escape)
                e.IsInputKey = true;
        };
        // A new selection, or focus leaving the box, also commits the text.
        _cmpTol.SelectedIndexChanged += (_, _) => ApDungDungSai();
        _cmpTol.Leave += (_, _) => ApDungDungSai();
        _cmpTol.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                ApDungDungSai();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape puts back the committed value from Tag, for example "5%", and discards
                // the typing.
                _cmpTol.Text = Tol() + "%";
                e.SuppressKeyPress = true;
            }
        };
        Them(Hang(_cmpTol));

        Them(Section("Result:"));
        _cmpFindLbl = Note("none");
        Them(_cmpFindLbl);
        Them(Hang(Chu("−", "Previous search result", (_, _) => TuThanhNoi(() => StepHit(-1))), Chu("+", "Next search result", (_, _) => TuThanhNoi(() => StepHit(1)))));
        // Hidden, with Maximum 0 at first. Dragging it picks a search result through
        // ChonKetQuaTheoThanh.
        _thanhKetQua = new TrackBar { Orientation = Orientation.Vertical, TickStyle = TickStyle.Both, Minimum = 0, Maximum = 0, TickFrequency = 200, SmallChange = 1, LargeChange = 1, AutoSize = false, Width = Ui.Dp(this, 32), Height = Ui.Dp(this, 36), Visible = false, BackColor = Ui.ChromeBg, Anchor = AnchorStyles.None, Margin = new Padding(0, 2, 0, 2) };
        _thanhKetQua.Scroll += (_, _) => ChonKetQuaTheoThanh();
        Them(_thanhKetQua);

        var oChep = new CheckBox { Text = "Copy:", Checked = false, AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false, Font = new Font("Segoe UI", 8.25f), ForeColor = Ui.ChromeText, BackColor = Ui.ChromeBg, Margin = new Padding(1, 1, 1, 0) };
        // The tooltip is rebuilt on every mouse enter, so it reflects the current value of
        // _luaChuyenVung. A click asks for the choice instead of simply toggling.
        PaneTip.SetToolTip(oChep, TipTuChep(_luaChuyenVung));
        oChep.MouseEnter += (_, _) => PaneTip.SetToolTip(oChep, TipTuChep(_luaChuyenVung));
        oChep.Click += (_, _) => HoiLuaChonTuChep(oChep);
        _oTuChep = oChep;
        Them(oChep);

        // Collects buttons that copy towards the right side. Here only the selection-copy button
        // is added.
        _nutSangB = new List<ToolStripItem>();
        ToolStripButton chepVungPhai = NutHinh(HinhNoi.MuiTen(true), TIP_CHEP_VUNG_PHAI, (_, _) => ChepVungQuaThanh(true));
        _nutSangB.Add(chepVungPhai);
        Them(Hang(NutHinh(HinhNoi.MuiTen(false), TIP_CHEP_VUNG_TRAI, (_, _) => ChepVungQuaThanh(false)), NhanHinh(HinhNoi.Khoi(false), "Copy: selection"), chepVungPhai));
        _nutChepMapTrai = NutHinh(HinhNoi.MuiTen(false), TIP_CHEP_MAP_TRAI, (_, _) => ChepMapQuaThanh(false));
        _nutChepMapPhai = NutHinh(HinhNoi.MuiTen(true), TIP_CHEP_MAP_PHAI, (_, _) => ChepMapQuaThanh(true));
        Them(Hang(_nutChepMapTrai, NhanHinh(HinhNoi.Bang('\0'), "Copy: map(s)"), _nutChepMapPhai));
        // The Ctrl state is read when the click happens, so holding Ctrl also copies Type and
        // Sign.
        Them(Hang(
            NutHinh(HinhNoi.MuiTen(false), "Copy text infos from the right map to the left map (Ctrl: also Type and Sign)", (_, _) => ChepThongTinQuaThanh(false, (ModifierKeys & Keys.Control) != 0)),
            NhanHinh(HinhNoi.DongChu(), "Copy: texts / units"),
            NutHinh(HinhNoi.MuiTen(true), "Copy text infos from the left map to the right map (Ctrl: also Type and Sign)", (_, _) => ChepThongTinQuaThanh(true, (ModifierKeys & Keys.Control) != 0))));
        Them(Hang(
            NutHinh(HinhNoi.MuiTen(false), "Copy comments / markers at the selection and cursor from right to left (MIROVIA target project)", (_, _) => ChepGhiChuQuaThanh(false)),
            NhanHinh(HinhNoi.Co(), "Copy: markers / comments"),
            NutHinh(HinhNoi.MuiTen(true), "Copy comments / markers at the selection and cursor from left to right (MIROVIA target project)", (_, _) => ChepGhiChuQuaThanh(true))));

        Them(Section("Differen.:"));
        // Each entry gives the direction, whether to go to the end, the label and the mode code
        // 0–3 passed to NhayKhacBiet. Each row has three buttons passing -1 (left window), 0 or 1
        // (right window).
        var buocKhac = new (bool Toi, bool Cuoi, string Ten, int Cach)[]
        {
            (false, true, "First", 0),
            (false, false, "Previous", 1),
            (true, false, "Next", 2),
            (true, true, "Last", 3),
        };
        foreach (var (toi, cuoi, ten, cach) in buocKhac)
        {
            // Only Previous and Next show a hotkey in their tooltip.
            string phim = cach == 1 ? " (Ctrl+↑)" : cach == 2 ? " (Ctrl+↓)" : "";
            Them(Hang(
                NutHinh(HinhNoi.TamGiac(toi, cuoi), ten + " difference — cursor to the left window", (_, _) => TuThanhNoi(() => NhayKhacBiet(cach, -1))),
                NutHinh(HinhNoi.TamGiac(toi, cuoi), ten + " difference" + phim, (_, _) => TuThanhNoi(() => NhayKhacBiet(cach, 0))),
                NutHinh(HinhNoi.TamGiac(toi, cuoi), ten + " difference — cursor to the right window", (_, _) => TuThanhNoi(() => NhayKhacBiet(cach, 1)))));
        }
        Them(Hang(_cmpNav));

        Them(Section("Ref.Ver.:"));
        // This button is sized at 20 dp rather than coHinh. Its click toggles the pause through
        // DaoTamDungMoc.
        _nutTamDung = new ToolStripButton { AutoSize = false, Size = new Size(Ui.Dp(this, 20), Ui.Dp(this, 20)), AutoToolTip = false, Padding = demNut, Margin = keNut, ToolTipText = "Pause — temporarily use each side's own Original; click again to restore the selected references. (Hotkey: Pause)" };
        GanHinh(_nutTamDung, HinhNoi.TamDung(), false);
        _nutTamDung.Click += (_, _) => DaoTamDungMoc();
        Them(Hang(
            NutHinh(HinhNoi.CuaSo(false), "Choose reference version… of the left project", (_, _) => TuThanhNoi(() => ChonMocBen(-1))),
            _nutTamDung,
            NutHinh(HinhNoi.CuaSo(true), "Choose reference version… of the right project", (_, _) => TuThanhNoi(() => ChonMocBen(1)))));

        _nutDoiVai = new ToolStripButton("Swap A ↔ B") { DisplayStyle = ToolStripItemDisplayStyle.Text, ForeColor = Ui.ChromeText, AutoToolTip = false, Padding = new Padding(2, 0, 2, 0), ToolTipText = "Open file B as the edited file and the edited file as the compare file.\r\n\r\nOnly for comparing with an additionally opened file (frame B is read-only, with no undo history of its own). For two open projects use ► under Copy.\r\n\r\nReloading the file clears the undo stack — with unsaved steps it asks first." };
        _nutDoiVai.Click += (_, _) => SwapCompareRoles();
        Them(Hang(_nutDoiVai));

        _cmpConnect.Controls.Add(tl);
        return _cmpConnect;
    }

    private ToolStrip Strip()
    {
        // Flow layout lets the items wrap onto more lines when the column is narrow. The grip is
        // hidden and padding is zero so rows pack tightly.
        return new ToolStrip
        {
            Dock = DockStyle.Top,
            Renderer = NutNoiRenderer.Mau,
            GripStyle = ToolStripGripStyle.Hidden,
            BackColor = Ui.ChromeBg,
            Font = StripFont(),
            AutoSize = true,
            LayoutStyle = ToolStripLayoutStyle.Flow,
            Padding = new Padding(0),
            Margin = new Padding(0),
            ImageScalingSize = new Size(1, 1),
        };
    }

    private ToolStripButton TsBtn(string t, string tip, EventHandler h)
    {
        var b = new ToolStripButton(t) { DisplayStyle = ToolStripItemDisplayStyle.Text, ForeColor = Ui.ChromeText, ToolTipText = tip, AutoToolTip = false, Padding = new Padding(4, 0, 4, 0) };
        b.Click += h;
        return b;
    }

    private Label Section(string t)
    {
        return new Label { Text = t, Dock = DockStyle.Top, AutoSize = true, Font = new Font("Segoe UI", 8.25f), ForeColor = Ui.ChromeText, BackColor = Ui.ChromeBg, UseMnemonic = false, Margin = new Padding(1, 1, 1, 0) };
    }

    private Label Note(string t)
    {
        return new Label { Text = t, Dock = DockStyle.Top, AutoSize = true, Font = Ui.Small, ForeColor = Ui.ChromeMuted, BackColor = Ui.ChromeBg, UseMnemonic = false, MaximumSize = new Size(Ui.Dp(this, 58), 0), Margin = new Padding(1, 0, 1, 0) };
    }

    /// <summary>
    /// Returns the nudge step in bytes, with elem treated as at least 1. Ctrl+Shift gives one row,
    /// but never less than one element. Shift alone gives five elements. Anything else, Ctrl alone
    /// included, gives one element. Example with elem 2 and perRow 32: plain gives 2, Shift gives
    /// 10, Ctrl+Shift gives 32.
    /// </summary>
    internal static long BuocNhichOffset(int elem, int perRow, Keys modifiers)
    {
        long buocPhanTu = Math.Max(1, elem);
        bool shift = (modifiers & Keys.Shift) != 0;
        if (shift && (modifiers & Keys.Control) != 0)
            return Math.Max(buocPhanTu, (long)perRow);
        return buocPhanTu * (shift ? 5 : 1);
    }

    /// <summary>
    /// Returns false and leaves next equal to current in four cases: step is not positive,
    /// direction is not ±1, the sum overflows long, or the two images no longer overlap at the new
    /// offset. Example: current 0, step 4, direction -1 gives -4, which is accepted when Overlap is
    /// positive.
    /// </summary>
    internal static bool ThuNhichOffset(long current, long step, int direction, long lenA, long lenB, out long next)
    {
        next = current;
        if (step <= 0L || (direction != -1 && direction != 1))
            return false;
        long moi;
        try
        {
            moi = checked(current + direction * step);
        }
        catch (OverflowException)
        {
            return false;
        }
        if (MapCompare.Overlap(lenA, lenB, moi) <= 0L)
            return false;
        next = moi;
        return true;
    }

    private void NudgeDelta(int dir)
    {
        NhichOffset(dir, Control.ModifierKeys);
    }

    internal void NhichOffset(int dir, Keys modifiers)
    {
        // With an active project connection, the nudge runs in project A. With only a compare
        // file, it runs in the current project. Otherwise there is nothing to nudge.
        DuAnMo chu = _ketNoi != null && DangNoi(_duAn) ? _ketNoi.A : _cmpB is not null ? _duAn : null;
        if (chu == null)
            return;
        CuaSoCon nguon = _vung?.NguonTruocThanhNoi;
        bool docLap = TrongDuAn(chu, () => _cmpSticky?.Checked == false);
        // Connected and independent with a known source pane: the right side is meant when that
        // pane is B's window. Connected otherwise: the right side is meant when the current
        // project is B. Unconnected: the right side is meant when focus is inside one of the
        // compare views.
        bool right = _ketNoi != null
            ? nguon is not null & docLap ? ReferenceEquals(nguon, _ketNoi.CuaSoB) : ReferenceEquals(_duAn, _ketNoi.B)
            : _hex2.ContainsFocus || _cmp2d.ContainsFocus || _cmp3d.ContainsFocus;
        TrongDuAn(chu, () =>
        {
            // Both images are needed, since the overlap check uses both lengths.
            if (_cmpB is null || _pr?.Image == null)
                return;
            if (_cmpSticky?.Checked == false)
            {
                NhichOffsetDocLap(dir, modifiers, right);
                return;
            }
            long buoc = BuocNhichOffset(_hex.Elem, _hex.PerRow, modifiers);
            if (!ThuNhichOffset(_delta, buoc, dir, _pr.Image.Length, _cmpB.Image.Length, out long moi))
            {
                CompareWarn("Offset unchanged: this step leaves no overlapping bytes or exceeds the address range.");
                return;
            }
            // _cmpShare is reset to -1 on every manual offset change, here and in the independent
            // path.
            _cmpShare = -1d;
            SetDelta(moi);
            CompareWarn(null);
        });
        // After an independent nudge of the right side, the pane that was in use before is
        // activated again.
        if (docLap & right && nguon is not null)
            _vung?.KichHoat(nguon);
        CapNhatTieuDe();
    }

    /// <summary>
    /// Splits target = start + amount into a bias and a row so that bias + row*rowBytes = target.
    /// The bias lies in (-rowBytes, 0], and the row is clamped to [0, oldMaxRow]. Example: start
    /// 100, amount 5, rowBytes 16 gives target 105; 105 % 16 = 9, so the bias is -7 and the row is
    /// 112/16 = 7. A target of -3 gives bias -3 and row 0.
    /// </summary>
    internal static (long, long) ViTriNhichPha(long start, long amount, int rowBytes, long oldMaxRow)
    {
        long dich = checked(start + amount);
        long lech = dich % rowBytes;
        if (lech > 0L)
            lech -= rowBytes;
        long hang = (dich - lech) / rowBytes;
        return (lech, Math.Clamp(hang, 0L, Math.Max(0L, oldMaxRow)));
    }

    /// <summary>
    /// Scrolls only one pane and takes the new offset from the difference of the two panes' starts.
    /// This requires both sides to have the same view mode, PerRow and Elem. Without a connection,
    /// B's views are this form's compare views. With a connection, B's own views are read in B's
    /// context.
    /// </summary>
    private void NhichOffsetDocLap(int dir, Keys modifiers, bool right)
    {
        if (dir != -1 && dir != 1)
            return;
        KetNoiDuAn ketNoi = _ketNoi;
        HexView hexA = _hex, hexB = ketNoi == null ? _hex2 : TrongDuAn(ketNoi.B, () => _hex);
        int mode = _hexMode;
        if (ketNoi != null && TrongDuAn(ketNoi.B, () => _hexMode) != mode || hexA.PerRow != hexB.PerRow || hexA.Elem != hexB.Elem)
        {
            CompareWarn("Offset unchanged: independent adjustment requires matching view modes and row widths.");
            return;
        }
        HexDo2d do2A = _hex2d;
        HexDo2d do2B = ketNoi == null ? _cmp2d : TrongDuAn(ketNoi.B, () => _hex2d);
        HexDo3d do3A = _hex3d;
        HexDo3d do3B = ketNoi == null ? _cmp3d : TrongDuAn(ketNoi.B, () => _hex3d);
        HexView hex = right ? hexB : hexA;
        long buoc = dir * BuocNhichOffset(hex.Elem, hex.PerRow, modifiers);
        // The current start offset of each side depends on the mode: the first byte of the top hex
        // row, the 2D DauOff, or the 3D Dau.
        long dauA = mode switch { 0 => hexA.DauHangTren, 1 => do2A.DauOff, _ => do3A.Dau };
        long dauB = mode switch { 0 => hexB.DauHangTren, 1 => do2B.DauOff, _ => do3B.Dau };
        long dau = right ? dauB : dauA;
        long bias = 0L, top = 0L, moi;
        if (mode == 0)
        {
            (bias, top) = ViTriNhichPha(dau, buoc, hex.PerRow, hex.MaxTopRow);
            // Caps the top row so the view does not scroll past the data. Example: data length
            // 1000, bias -7, PerRow 16 gives (1000+7+15)/16 = 63 rows; with 20 visible rows the
            // top row is at most 43.
            top = Math.Min(top, Math.Max(0L, (hex.Data.Length - bias + hex.PerRow - 1L) / hex.PerRow - hex.VisibleRows));
            moi = bias + top * hex.PerRow;
        }
        else if (mode == 1)
        {
            moi = (right ? do2B : do2A).KepDauNhich(dau + buoc);
        }
        else
        {
            HexDo3d do3 = right ? do3B : do3A;
            // Uses the current bias of dau, split the same way as in ViTriNhichPha, to compute the
            // row limit. The 3D view counts SoHangHex-1 as its visible rows.
            long lech = dau % hex.PerRow;
            if (lech > 0L)
                lech -= hex.PerRow;
            long maxTop = Math.Max(0L, (hex.Data.Length - lech + hex.PerRow - 1L) / hex.PerRow - (do3.SoHangHex - 1));
            (bias, top) = ViTriNhichPha(dau, buoc, hex.PerRow, maxTop);
            top = Math.Min(top, Math.Max(0L, (hex.Data.Length - bias + hex.PerRow - 1L) / hex.PerRow - (do3.SoHangHex - 1)));
            moi = bias + top * hex.PerRow;
        }
        // In both cases the offset is B's start minus A's start. Example: dauA 0x100 and a new
        // right start of 0x180 give 0x80.
        long offset = right ? moi - dauA : dauB - moi;
        // Overlap is checked before scrolling, so a rejected step leaves both views untouched.
        if (MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, offset) <= 0L)
        {
            CompareWarn("Offset unchanged: this step leaves no overlapping bytes.");
            return;
        }
        // The pending counter and the forced sync flag apply only while the view scrolls. The
        // finally block restores both even if a step throws.
        _lenhNoiDangDoi++;
        bool syncCu = _cmpSync;
        _cmpSync = true;
        try
        {
            if (mode == 0)
            {
                // MinRows is cleared before RowBias and TopRow are set.
                hex.MinRows = 0L;
                hex.RowBias = bias;
                hex.TopRow = top;
            }
            else if (mode == 1)
            {
                (right ? do2B : do2A).CuonToi(moi);
            }
            else
            {
                (right ? do3B : do3A).VaoTu(moi);
            }
            // The start is read again after scrolling because the view may have clamped the
            // request, so the offset follows the real position.
            long dauMoi = mode switch
            {
                0 => hex.DauHangTren,
                1 => (right ? do2B : do2A).DauOff,
                _ => (right ? do3B : do3A).Dau,
            };
            offset = right ? dauMoi - dauA : dauB - dauMoi;
            _cmpShare = -1d;
            DatOffset(offset, true);
            CompareWarn(null);
        }
        finally
        {
            _cmpSync = syncCu;
            _lenhNoiDangDoi--;
        }
    }

    /// <summary>
    /// Returns the committed tolerance, or 0 when the combo does not exist or its Tag is not an
    /// int.
    /// </summary>
    private int Tol() => _cmpTol?.Tag is int tol ? tol : 0;

    /// <summary>
    /// Trims the text, drops one trailing "%" and trims again. NumberStyles.None rejects signs,
    /// inner spaces and separators. Examples: " 25 % " gives 25; "-5", "101" and "" give false.
    /// </summary>
    internal static bool DocDungSai(string text, out int value)
    {
        string s = (text ?? "").Trim();
        if (s.EndsWith("%", StringComparison.Ordinal))
            s = s.Substring(0, s.Length - 1).Trim();
        return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 100;
    }

    /// <summary>
    /// Invalid text restores the previous value, shows a warning and returns false. Valid text goes
    /// into Tag and is normalized, so "7" becomes "7%". The automatic search is rescheduled only
    /// when the value actually changes.
    /// </summary>
    internal bool ApDungDungSai()
    {
        if (_cmpTol == null)
            return false;
        int cu = Tol();
        if (!DocDungSai(_cmpTol.Text, out int moi))
        {
            _cmpTol.Text = cu + "%";
            CompareWarn("Search tolerance: enter a whole percentage from 0 to 100. The previous value is unchanged.");
            return false;
        }
        _cmpTol.Tag = moi;
        _cmpTol.Text = moi + "%";
        if (moi != cu)
            HenTuTim();
        return true;
    }

    private static string TipTim(KieuTim k, bool sangPhai)
    {
        // The button's direction is the target side, and the source is the opposite side.
        string dich = sangPhai ? "right" : "left";
        string nguon = sangPhai ? "left" : "right";
        return k switch
        {
            KieuTim.QuanhConTro => "Searches in the " + dich + " project for a place that matches the cursor position in the " + nguon + " project.",
            KieuTim.QuanhConTroTrongMap => "Searches in the " + dich + " project for a place that matches the cursor position in the " + nguon + " project and is in a registered map.",
            KieuTim.VungChon => "Searches in the " + dich + " project for a place that matches the selection (max. 500 cells) in the " + nguon + " project.",
            KieuTim.VungChonTrongMap => "Searches in the " + dich + " project for a place that matches the selection in the " + nguon + " project and is in a registered map.",
            KieuTim.Map => "Searches in the " + dich + " project for a place that matches the map in the " + nguon + " project.",
            KieuTim.CungId => "Searches in the " + dich + " project for a registered map with the same id as the map in the " + nguon + " project.",
            _ => "Searches in the " + dich + " project for a registered map with the same name as the map in the " + nguon + " project.",
        };
    }
}
