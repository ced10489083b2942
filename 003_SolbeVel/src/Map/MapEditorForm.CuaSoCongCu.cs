using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolbeVel.Map;

sealed partial class MapEditorForm : Form
{
    static string CauThuTu(bool be)
    {
        return (be ? "Currently: Hi/Lo organisation — big-endian (Motorola)" : "Currently: Lo/Hi organisation — little-endian (Intel)") + ". Click to switch. Not used for 8-bit data.";
    }
    internal void ZoomCuaSo(int huong)
    {
        if (_doiLam != null)
        {
            bool shift = (Control.ModifierKeys & Keys.Shift) != 0;
            // While a pane in the second split half has focus, it takes the zoom. A 2D pane gets
            // the Shift flag and a 3D pane does not.
            if (Hai2dLamViec is { } phaiDoi) 
                phaiDoi.ZoomNac(huong, shift); 
            else 
                Ba3dLamViec?.ZoomNac(huong);
        }
        else if (_page == 0 && _hexMode == 1 && _hex2d != null)
        {
            _hex2d.ZoomNac(huong, (Control.ModifierKeys & Keys.Shift) != 0);
        }
        else if (_page == 0 && (_hexMode == 2 || _hexMode == 3) && _hex3d != null)
        {
            _hex3d.ZoomNac(huong);
        }
        else if (_page == 3 && _g2d != null)
        {
            _g2d.BoVe.ZoomNac(huong, (Control.ModifierKeys & Keys.Shift) != 0);
        }
        else if ((_page == 2 || _page == 4) && _s3d != null)
        {
            _s3d.BoVe.ZoomNac(huong);
        }
        else
        {
            // When no chart view applies, the wheel or key zoom changes the hex font size one step
            // at a time.
            SetHexFont(_hexFontPt + huong);
        }
    }
    internal void Ti11CuaSo()
    { 
        Ti11CuaSo((Control.ModifierKeys & Keys.Shift) != 0); 
    }
    internal void Ti11CuaSo(bool doc)
    {
        if (_doiLam != null) 
            Hai2dLamViec?.Ti11(doc);
        else if (_page == 0 && _hexMode == 1 && _hex2d != null) 
            _hex2d.Ti11(doc);
        else if (_page == 3 && _g2d != null) 
            _g2d.BoVe.Ti11(doc);
    }
    void KichHoat(int page)
    {
        // The second-panel pane is released unless focus is inside it. This way, clicking a page
        // tab while working in a pane keeps that pane.
        if (!(_tachDoi?.Panel2.ContainsFocus ?? false) && !(_tachDoiHex?.Panel2.ContainsFocus ?? false)) ThoiKhungDoiLamViec();
        if (_page == page)
        {
            // Choosing the page that is already active only re-activates its window. The mode and
            // title refresh below is skipped.
            if (_dangTam == 0) _vung?.KichHoat(page == 0 ? _wHex : _wMap);
            return;
        }
        // Page 0 is the hex dump. Any other page is remembered as the last map mode, so returning
        // to the map restores it.
        if (page != 0) _mapMode = page;
        _page = page;
        // In maximized layout only one window is shown, so the layout has to be rebuilt to show
        // the window of the new page.
        if (_vung != null && _vung.KieuXep == VungMdi.Xep.PhongTo) ApXep();
        else if (_dangTam == 0) _vung?.KichHoat(page == 0 ? _wHex : _wMap);
        CapNhatLenhTheoCuaSo(); CapNhatCheDo(); CapNhatTieuDe(); UpdateStatus();
    }
    void DatXep(VungMdi.Xep x)
    {
        if (_vung == null) return;
        _vung.DatXep(x, x == VungMdi.Xep.PhongTo ? (_page == 0 ? _wHex : _wMap) : null);
        ShowPage(_page);
    }

    void ApXep()
    {
        if (_vung == null || _dangTam > 0) return;
        _wHex.Hien = _pr != null;
        bool hienMap = _pr != null && (_page != 0 || _panes.Count > 0);
        // A map window that is being shown again after being floated gets its normal bounds
        // cleared, so it does not reappear at the old floating rectangle.
        if (hienMap && !_wMap.Hien && BenCuaSoMapKhiNoi(_wMap).HasValue) _wMap.KhungThuong = Rectangle.Empty;
        _wMap.Hien = hienMap;
        // Hex is activated when page 0 is selected or when the map window is hidden.
        _vung.KichHoat(_page == 0 || !hienMap ? _wHex : _wMap);
        _vung.XepLai();
    }

    void CapNhatCheDo()
    {
        if (_mText == null || _wMap == null) return;
        SetOn(_mText, _mapMode == 1); SetOn(_m2d, _mapMode == 3); SetOn(_m3d, _mapMode == 2); SetOn(_mLat, _mapMode == 4);
        SetOn(_hText, _hexMode == 0); SetOn(_h2d, _hexMode == 1); SetOn(_h3d, _hexMode == 2); SetOn(_hLat, _hexMode == 3);
        DongBoOThanhView(); DongBoNutXem();
        _tree?.Invalidate();
    }

    void CapNhatTieuDe()
    {
        if (_wHex == null) return;
        string sao = CoDauSao ? " *" : "";
        _wHex.TieuDe = _pr == null ? "Hexdump" : (_tt?.TieuDe ?? System.IO.Path.GetFileName(_pr.Path)) + ", Hexdump" + sao;
        _wMap.TieuDe = _cur == null ? (_pr == null ? "Map" : "Map — no map is open: double-click a map in the Map selection") : ("Map \"" + _cur.Name + "\"" + sao + NhanNhomSongSong(_cur) + "   [" + TenNhom(_cur) + "]   ·   " + ChiTietMap(_cur));
        // While _dangTam is above 0, the window titles are updated but the form title and its
        // event are not.
        if (_dangTam > 0) return;
        string moi = _pr == null ? "MIROVIA Tune" : "MIROVIA Tune - " + (_page == 0 ? _wHex.TieuDe : _wMap.TieuDe);
        moi += BeltaNix.App.BanPhatTrien.Nhan;
        // The event fires only on a real change, which keeps the title strip from redrawing for
        // the same text.
        if (moi == _tieuDeCu) return;
        _tieuDeCu = moi;
        if (_miroviaLogo?.Owner is SolbeVel.MiroviaTitleStrip) ((SolbeVel.MiroviaTitleStrip)_miroviaLogo.Owner).UpdateContext(moi);
        TieuDeDoi?.Invoke(moi);
    }
    #region Dải chức năng phụ

    internal OlsMap MapSongSongKe(OlsMap m, bool toi)
    {
        if (m == null || m.NhomSongSong <= 0 || _pr == null) return null;
        var nhom = _pr.Maps.Where(x => x != null && x.NhomSongSong == m.NhomSongSong).ToList();
        int vi = nhom.IndexOf(m);
        // A map that is alone in its group has no neighbour, so null is returned.
        if (vi < 0 || nhom.Count < 2) return null;
        // The index steps forward or back through the group and wraps at both ends. Stepping back
        // adds Count-1 instead of subtracting 1, so the modulo never sees a negative value. For
        // example, with 3 maps and vi=0, stepping back gives index 2.
        return nhom[(vi + (toi ? 1 : nhom.Count - 1)) % nhom.Count];
    }
    internal string NhanNhomSongSong(OlsMap m)
    {
        if (m == null || m.NhomSongSong <= 0 || _pr == null) return "";
        var nhom = _pr.Maps.Where(x => x != null && x.NhomSongSong == m.NhomSongSong).ToList();
        int vi = nhom.IndexOf(m);
        return vi >= 0 ? " (Parallel-Group #" + m.NhomSongSong + ": " + (vi + 1) + "/" + nhom.Count + ")" : "";
    }
    static string TenNhom(OlsMap m)
    {
        return m.Gen == 0 ? ("My maps") : m.Gen == 1 ? ("Potential maps") : m.Gen == 2 ? ("Differences") : m.Gen == 3 ? ("Named from library") : ("Found by search");
    }
    internal static string CoCotHang(OlsMap m)
    {
        return m.Rows > 1 && m.Cols > 1 ? m.Cols + "×" + m.Rows : m.Rows * m.Cols + " cells";
    }
    string ChiTietMap(OlsMap m)
    {
        string bit = m.Bit ? "1 Bit" : m.Float ? (m.Elem * 8) + " Bit Float" : (m.Elem * 8) + " Bit";
        // The byte order is shown only for multi-byte, non-bit data, because it has no meaning for
        // single bytes.
        string thuTu = m.Elem > 1 && !m.Bit ? (m.Be ? " HiLo" : " LoHi") : "";
        string bien = m.Factor != 1.0 || m.Offset != 0 ? " · ×" + m.Factor.ToString("g6", CultureInfo.InvariantCulture) + (m.Offset != 0 ? (m.Offset > 0 ? " +" : " ") + m.Offset.ToString("g6", CultureInfo.InvariantCulture) : "") : "";
        string dv = m.Unit.Length > 0 ? " · " + m.Unit : "";
        // The displayed address is the image base plus the map offset, in hex padded to at least 5
        // digits.
        return CoCotHang(m) + " · " + bit + thuTu + (m.Signed ? " ±" : "") + bien + dv + " · " + ((_img?.BaseAddr ?? 0) + m.Addr).ToString("X5") + (_active?.Cut ?? null);
    }

    #endregion
    #region Khung công cụ: dải ở đáy cửa sổ + thanh trạng thái

    void BuildDock()
    {
        _dock = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = Ui.Dp(this, TRO_LY_RONG),
            BackColor = Ui.ChromeEdge,
            Padding = new Padding(0, 1, 0, 0),
            Margin = new Padding(0),
            Visible = false,
        };
        _dockSplit = new Splitter { Dock = DockStyle.Bottom, Height = Math.Max(4, Ui.Dp(this, 5)), BackColor = Ui.ChromeEdge, MinSize = Ui.Dp(this, 120), Visible = false };
        // Only a drag on a non-search tool is remembered. The search form sizes itself from its
        // content, so its height must not become the stored default.
        _dockSplit.SplitterMoved += (s, e) => { if (_ccDangHien is { F: var ccf } && !(ccf is MapSearchForm)) _caoDock = _dock.Height; };

        var ban = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.ChromeBg, Margin = new Padding(0), Padding = new Padding(0) };
        ban.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        ban.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ban.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var hang = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Ui.ChromeBg, Margin = new Padding(0) };
        hang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        hang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _dockTabs = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0), BackColor = Ui.ChromeBg };
        var dg = NutPhang("✕", "Close this window");
        dg.Click += (s, e) => DongCongCuDangHien();
        hang.Controls.Add(_dockTabs, 0, 0);
        hang.Controls.Add(dg, 1, 0);

        _dockBody = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PanelBg, Margin = new Padding(0) };
        ban.Controls.Add(hang, 0, 0);
        ban.Controls.Add(_dockBody, 0, 1);
        _dock.Controls.Add(ban);
    }

    Button NutPhang(string chu, string? goiY)
    {
        var d = new Button
        {
            Text = chu,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            Font = StripFont(),
            UseMnemonic = false,
            BackColor = Ui.ChromeBg,
            ForeColor = Ui.ChromeText,
            UseVisualStyleBackColor = false,
            Margin = new Padding(0, 0, 2, 0),
            Padding = new Padding(Ui.Dp(this, 6), 1, Ui.Dp(this, 6), 1),
            TabStop = false,
        };
        d.FlatAppearance.BorderSize = 0;
        d.FlatAppearance.MouseOverBackColor = Ui.ChromeHover;
        if (goiY != null) PaneTip.SetToolTip(d, goiY);
        return d;
    }

    // giu lai=true: dong roi mo lai giu y (tim). #59
    internal void HienCongCu(Form f, string ten, bool giuLai)
    {
        if (f == null || f.IsDisposed) return;
        // A form is matched by reference, so calling this again for an already-docked form only
        // selects its tab.
        var cc = _congCu.FirstOrDefault(x => ReferenceEquals(x.F, f));
        if (cc == null)
        {
            // The form is turned into a borderless child control so it can live inside _dockBody.
            f.TopLevel = false;
            f.FormBorderStyle = FormBorderStyle.None;
            f.MinimumSize = Size.Empty;
            f.Dock = DockStyle.Fill;
            f.AutoScroll = true;
            cc = new CongCu { F = f, Ten = ten, GiuLai = giuLai };
            cc.Nut = NutPhang(ten, null);
            if (MiroviaTheme.Khung) { MiroviaTheme.SetButtonIcon(cc.Nut, () => MapIcons.ChucNang(ten)); cc.Nut.ImageAlign = ContentAlignment.MiddleLeft; cc.Nut.TextImageRelation = TextImageRelation.ImageBeforeText; }
            cc.Nut.Click += (s, e) => ChonCongCu(cc);
            _dockTabs.Controls.Add(cc.Nut);
            _congCu.Add(cc);
            MiroviaTheme.Apply(f);
            f.FormClosed += (s, e) => GoCongCu(cc);
            if (f is MapSearchForm tim) tim.CaoVuaDoi += () => { if (ReferenceEquals(_ccDangHien?.F, tim)) DatCaoDock(_ccDangHien); };
        }
        _dockSplit.Visible = _dock.Visible = true;
        ChonCongCu(cc);
    }
    void DatCaoDock(CongCu cc)
    {
        if (cc == null || _dock.Parent == null) return;
        int cao = _dock.Parent.ClientSize.Height;
        int consumed = _dock.Parent.Controls.Cast<Control>().Where(c => c != _dock && c != _dockSplit && c.Visible && c.Dock == DockStyle.Bottom).Sum(c => c.Height);
        // Space the dock may take: the parent height minus the splitter, the other bottom-docked
        // controls and a reserve of 160 dp for the content above. It never drops below the
        // splitter's MinSize. For example, 900 - 5 - 22 - 160 gives 713.
        int giuTren = Math.Max(_dockSplit.MinSize, cao - _dockSplit.Height - consumed - Ui.Dp(this, 160));
        if (cc.F is MapSearchForm tim)
        {
            // Layout is forced first so that _dockBody.ClientSize reflects the current chrome
            // before the header height is derived from it.
            _dock.PerformLayout();
            // The search form gets the height it asks for. When the body is narrower than the
            // form's wanted width, a horizontal scrollbar will appear, so its height is added.
            int muon = tim.CaoVua + (_dockBody.ClientSize.Width < tim.RongVua ? SystemInformation.HorizontalScrollBarHeight : 0);
            // The dock height minus the body height gives the height of the tab row and border.
            // Adding the wanted body height to it gives the full dock height, capped at giuTren.
            int cao2 = Math.Min(giuTren, _dock.Height - _dockBody.ClientSize.Height + muon);
            if (_dock.Height != cao2) _dock.Height = cao2;
            return;
        }
        // A height the user dragged (_caoDock) wins. Otherwise the dock takes 45% of the parent,
        // but never less than TRO_LY_RONG dp. For example, 45% of 900 is 405.
        int cao1 = _caoDock > 0 ? _caoDock : Math.Max(Ui.Dp(this, TRO_LY_RONG), (int)(cao * 0.45));
        cao1 = Math.Min(giuTren, cao1);
        if (_dock.Height != cao1) _dock.Height = cao1;
    }

    // Doi ten nut mi tren dai cong cu. #20
    internal void DoiTenCongCu(Form f, string ten)
    {
        var cc = _congCu.FirstOrDefault(x => ReferenceEquals(x.F, f));
        if (cc == null || cc.Ten == ten) return;
        cc.Ten = ten; cc.Nut.Text = ten;
    }
    internal bool ThemCuaSoCongCu(Form noi, string ten)
    {
        if (noi == null) return false;
        HienCongCu(noi, ten, false);
        return true;
    }

    void ChonCongCu(CongCu cc)
    {
        if (cc == null || cc.F.IsDisposed) return;
        _ccDangHien = cc;
        _dockBody.SuspendLayout();
        // Only the chosen form stays in the body. The others are removed but not disposed, so
        // their tabs can bring them back.
        foreach (Control c in _dockBody.Controls.Cast<Control>().ToList()) if (!ReferenceEquals(c, cc.F)) _dockBody.Controls.Remove(c);
        if (!_dockBody.Controls.Contains(cc.F)) _dockBody.Controls.Add(cc.F);
        _dockBody.ResumeLayout();
        DatCaoDock(cc);
        cc.F.Show(); cc.F.BringToFront();
        foreach (var k in _congCu) { k.Nut.BackColor = (ReferenceEquals(k, cc) ? WoCapOn : Ui.ChromeBg); k.Nut.ForeColor = (ReferenceEquals(k, cc) ? Color.White : Ui.ChromeText); }
    }
    void GoCongCu(CongCu cc)
    {
        // Remove returning false means the tool was already detached, for example by Hide followed
        // by FormClosed. This makes a second call a no-op.
        if (cc == null || !_congCu.Remove(cc)) return;
        _dockTabs.Controls.Remove(cc.Nut);
        // Disposing the button can throw while the form is already tearing down, and that is
        // ignored here.
        try { PaneTip.SetToolTip(cc.Nut, null); cc.Nut.Dispose(); } catch { }
        _dockBody.Controls.Remove(cc.F);
        if (ReferenceEquals(_ccDangHien, cc)) _ccDangHien = null;
        // After a tool is removed, the last remaining tab is selected. When none remain, the dock
        // and splitter are hidden.
        if (_congCu.Count > 0) ChonCongCu(_congCu[^1]);
        else _dockSplit.Visible = _dock.Visible = false;
    }
    void DongCongCuDangHien()
    {
        var cc = _ccDangHien;
        if (cc == null) return;
        // Tools created with GiuLai are only hidden and detached, not closed, so reopening them
        // keeps their state.
        if (cc.GiuLai) { cc.F.Hide(); GoCongCu(cc); }
        else cc.F.Close();
    }

    Control BuildStatusStrip()
    {
        ToolStripStatusLabel O() => new() { ForeColor = Color.Black, BorderSides = ToolStripStatusLabelBorderSides.None, Padding = new Padding(6, 0, 6, 0), Margin = new Padding(0, 1, 0, 2) };
        _status = new StatusStrip
        {
            Dock = DockStyle.Bottom,
            Renderer = Ui.KieuThanh,
            BackColor = Ui.WoNenTrangThai,
            SizingGrip = false,
            Font = StripFont(),
            Padding = new Padding(4, 0, 6, 0),
            ShowItemToolTips = true,
            AutoSize = false,
        };
        _status.Height = Math.Max(Ui.Dp(this, 19), _status.Font.Height + Ui.Dp(this, 3));
        _stMsg = O();
        _stMsg.Spring = true;
        _stMsg.TextAlign = ContentAlignment.MiddleLeft;
        _stMsg.Text = BeltaNix.App.UiLanguage.Vietnamese ? "Drop a file onto the window, or Project ▸ Open… (Ctrl+O). F1: help." : "Drop a file here, or choose Project ▸ Open… (Ctrl+O). F1: Help.";
        _stB = O();
        _stB.ForeColor = Ui.AccentSteel;
        _stB.Visible = false;
        _stCs = O();
        _stCs.ForeColor = Color.Black;
        _stCs.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        _stCs.TextImageRelation = TextImageRelation.ImageBeforeText;
        // Scaling is off because the image is already rasterized at the font height, so stretching
        // it would blur the icons.
        _stCs.ImageScaling = ToolStripItemImageScaling.None;
        _stCs.Image = MapIcons.RasterNgang(MapIcons.BaTrangThaiCs(), _stCs.Font.Height);
        _status.FontChanged += (_, _) => AtlasIconThanhTaskbar();
#if !MONO_WINFORMS
        _status.DpiChangedAfterParent += (_, _) => AtlasIconThanhTaskbar();
#endif
        // The label owns its rasterized image, so the image is disposed together with the label.
        _stCs.Disposed += (_, _) => _stCs.Image?.Dispose();
        _stCs.Text = "No CS";
        _stCs.ToolTipText = "Checksum status of the open image. Click to view.";
        _stCs.Click += (s, e) => DoChecksum();
        _stKhoa = O();
        _stKhoa.BackColor = WoKhoaBg;
        _stKhoa.ForeColor = WoKhoaFg;
        _stKhoa.Text = "READ-ONLY — editing and saving are locked for this file type: only .ols projects have verified write tests";
        _stKhoa.ToolTipText = "This file is read-only. Editing values and saving are only open for OLS projects (.ols) — this format has no test yet against an independent source (an exported reference file, an OEM stock file with a correct checksum, or a tuner's stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched.";
        _stKhoa.Click += (s, e) => Bao(_stKhoa.ToolTipText);
        _stCursor = O();
        _stCursor.Font = Ui.Mono;
        _stCursor.Text = "Cursor: -";
        _status.Items.AddRange(new ToolStripItem[] { _stMsg, _stB, _stCs, _stKhoa, _stCursor });
        return _status;
    }
    /// <summary>Một dòng phản hồi ngắn trên thanh trạng thái — thay cho hộp thoại khi không cần báo lỗi đỏ.</summary>
    internal void Bao(string s)
    {
        if (_stMsg == null || string.IsNullOrWhiteSpace(s)) return;
        // Line breaks are flattened so that the message fits the single-line label. The tooltip
        // keeps the full original text.
        string muc = s.Replace("\r", " ").Replace("\n", " ").Trim();
        _stMsg.Text = muc; _stMsg.ToolTipText = s;
    }
    internal static string ChuVungChon(IReadOnlyList<(int r, int c)> o, Func<int, int, double> giaTri, int soLe)
    {
        // Fewer than two cells do not count as a selection, so null is returned.
        if (o == null || o.Count < 2) return null;
        var v = o.Select(z => giaTri(z.r, z.c)).ToList();
        int r0 = o.Min(z => z.r), c0 = o.Min(z => z.c), h = o.Max(z => z.r) - r0 + 1, w = o.Max(z => z.c) - c0 + 1;
        // The selection is a full rectangle only when its cell count equals the area of its
        // bounding box. For example, 6 cells spanning 3x2 is a structure, while 5 cells in that
        // box is not.
        string s = o.Count == h * w ? "Selection: Structure " + w + "x" + h + " (=" + o.Count + ")" : "Selection: " + o.Count;
        return s + ", Values: [" + Pn(v.Min()) + ".." + Pn(v.Max()) + "], Ø" + Pn(v.Average()) + ", Sum:" + Pn(v.Sum());
        string Pn(double d)
        {
            // A precision of 0 or less rounds to whole numbers. Otherwise the value is formatted
            // to soLe decimals in invariant culture.
            return soLe <= 0 ? Math.Round(d).ToString("0", CultureInfo.InvariantCulture) : d.ToString("F" + soLe, CultureInfo.InvariantCulture);
        }
    }
    void BaoVungChonBang()
    {
        if (_stMsg == null || _cur == null || _vals == null) return;
        string s = ChuVungChon(OChonHangCot(), (r, c) => _vals[r, c], _cur.Precision);
        if (s != null) { _stMsg.Text = _stMsg.ToolTipText = s; return; }
        // Only a stale selection message is cleared, so other status messages survive.
        if (_stMsg.Text.StartsWith("Selection:", StringComparison.Ordinal)) _stMsg.Text = _stMsg.ToolTipText = "";
    }

    #endregion
}
