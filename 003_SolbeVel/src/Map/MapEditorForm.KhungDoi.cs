
/*
 * Manages up to four extra "twin panes" under the hexdump view and under the map view, each
 * showing 2d, 3d or slices of the same data, stacked in equal rows in the lower half of a split
 * container. Tab clicks go through BamTabHex/BamTabMap for the upper pane and
 * BamTabDoiHex/BamTabDoi for a twin pane: a plain click switches a view, Ctrl+click adds a pane,
 * and the Text tab moves the upper pane's mode into a twin pane. The pane lists _dsDoiHex and
 * _dsDoi and the active pane _doiLam are shared state, and each open, close or activation ends by
 * resyncing the window toolbar through DongBoOThanhView. KhungLech checks whether a map sits at
 * another address in a connected project by comparing its ROM axes and their surrounding bytes,
 * searching nearby with TimTrucQuanh for a better Offset, and CauLechKhung words the resulting
 * warning.
 */
namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// One twin pane (hex side or map side): own host panel and one of its views. <see cref="CheDo"/>:
    /// <b>hex</b> 0=Text, 1=Hex 2d, 2=Hex 3d, 3=Slices; <b>map</b> 1=table, 2=3d, 3=2d, 4=Slices — the tabs of this
    /// twin pane. <see cref="Text"/>/Hai/Ba/Lat are the tab buttons; <see cref="TieuDe"/>
    /// is its title strip (click it ⇒ twin pane active; close button).
    /// </summary>
    private sealed class KhungDoiMot
    {
        /// <summary>
        /// Starts at 0 for a new pane; DatCheDoDoiHex compares this old value with the requested
        /// one to decide whether a hex view must re-enter at a new position.
        /// </summary>
        public int CheDo;
        public TableLayoutPanel Vo = null!;
        public TieuDeKhung TieuDe = null!;
        public Surface3D Mat = null!;   // 3D + slices of the map side
        public DoThi2D DoThi = null!;   // 2D curve of the map side
        // tab buttons: Text hands the upper pane's mode to this twin pane, 2d/3d/Slices switch this twin pane
        public ToolStripButton Text = null!, Hai = null!, Ba = null!, Lat = null!;
        // hex panes only
        public bool LaHex;
        public HexDo2d Hex2d = null!;
        public HexDo3d Hex3d = null!;
    }

    /// <summary>
    /// Builds a hex twin pane as a three-row table of title strip, body and tab strip, with both
    /// hex views hidden in the body until DatCheDoDoiHex shows one. A mouse-down on the title or on
    /// either view makes the pane active.
    /// </summary>
    private KhungDoiMot DungKhungDoiHex()
    {
        var k = new KhungDoiMot { LaHex = true };
        var vo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = DkBack,
            Margin = new Padding(0, 0, 0, Math.Max(1, Ui.Dp(this, 2))), Padding = new Padding(0)
        };
        vo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        vo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Title and tab strip size to their content; the body row takes all remaining height.
        vo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        vo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        k.Vo = vo;
        k.TieuDe = new TieuDeKhung { Dock = DockStyle.Fill, CoMenu = false, Margin = new Padding(0), Font = StripFont() };
        k.TieuDe.BamDong += () => DongKhungDoi(k);
        k.TieuDe.MouseDown += (_, _) => LamViecKhungDoi(k);
        var than = new Panel { Dock = DockStyle.Fill, BackColor = DkBack, Margin = new Padding(0) };
        k.Hex2d = new HexDo2d(_hex) { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
        k.Hex3d = new HexDo3d(_hex) { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
        than.Controls.Add(k.Hex2d);
        than.Controls.Add(k.Hex3d);
        k.Hex2d.ChuotPhai += (vung, pt) => MoMenuChuotPhai(vung, pt, k.Hex2d);
        k.Hex2d.DupNgoaiVungChon += DupNgoaiMap2d;
        k.Hex3d.ChuotPhai += (vung, pt) => MoMenuChuotPhai(vung, pt, k.Hex3d);
        k.Hex3d.DupChuot += DupHex3d;
        k.Hex2d.MouseDown += (_, _) => LamViecKhungDoi(k);
        k.Hex3d.MouseDown += (_, _) => LamViecKhungDoi(k);
        // Zoom or view changes of an inactive pane are ignored, so the toolbar only follows the
        // active pane.
        k.Hex2d.ZoomDoi += () => { if (_doiLam == k) DongBoOThanhView(); };
        k.Hex3d.XemDoi += () => { if (_doiLam == k) DongBoOThanhView(); };
        // Mode 0 is never shown in a twin pane: BamTabDoiHex treats it as a swap with the upper
        // pane's mode.
        k.Text = TabCheDo("Text", "Text — the hexdump text stays in the upper pane: this twin pane takes the upper pane's mode", (_, _) => BamTabDoiHex(k, 0));
        k.Hai = TabCheDo("2d", "2d of the same hexdump in this twin pane (Ctrl+click: one more twin pane)", (_, _) => BamTabDoiHex(k, 1));
        k.Ba = TabCheDo("3d", "3d of the same hexdump in this twin pane (Ctrl+click: one more twin pane)", (_, _) => BamTabDoiHex(k, 2));
        k.Lat = TabCheDo("≡", "Slices of the same hexdump in this twin pane; Ctrl+Shift+←/→: rotate by 90° (Ctrl+click: one more twin pane)", (_, _) => BamTabDoiHex(k, 3));
        vo.Controls.Add(k.TieuDe, 0, 0);
        vo.Controls.Add(than, 0, 1);
        vo.Controls.Add(DaiTab(new ToolStripItem[] { k.Text, k.Hai, k.Ba, k.Lat }), 0, 2);
        return k;
    }

    /// <summary>
    /// Map counterpart of DungKhungDoiHex: one Surface3D serves both 3d (mode 2) and slices (mode
    /// 4), and one DoThi2D serves 2d (mode 3).
    /// </summary>
    private KhungDoiMot DungKhungDoi()
    {
        var k = new KhungDoiMot();
        var vo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = DkBack,
            Margin = new Padding(0, 0, 0, Math.Max(1, Ui.Dp(this, 2))), Padding = new Padding(0)
        };
        vo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        vo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        vo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        vo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        k.Vo = vo;
        k.TieuDe = new TieuDeKhung { Dock = DockStyle.Fill, CoMenu = false, Margin = new Padding(0), Font = StripFont() };
        k.TieuDe.BamDong += () => DongKhungDoi(k);
        k.TieuDe.MouseDown += (_, _) => LamViecKhungDoi(k);
        var than = new Panel { Dock = DockStyle.Fill, BackColor = DkBack, Margin = new Padding(0) };
        k.Mat = new Surface3D { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
        k.DoThi = new DoThi2D { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
        GanSoSanhDoThi(k.DoThi, k.Mat);
        than.Controls.Add(k.Mat);
        than.Controls.Add(k.DoThi);
        k.Mat.MouseDown += (_, _) => LamViecKhungDoi(k);
        k.DoThi.MouseDown += (_, _) => LamViecKhungDoi(k);
        k.Mat.BoVe.XemDoi += () => { if (_doiLam == k) DongBoOThanhView(); };
        k.Mat.BoVe.DupChuot += MoThuocTinhHex;
        k.DoThi.BoVe.ZoomDoi += () => { if (_doiLam == k) DongBoOThanhView(); };
        k.Mat.NguonO.CursorMoved += () =>
        {
            // The cursor is pushed back to the table only while the surface is the shown view and
            // not while it is loading or a slice sync is running, so those programmatic cursor
            // moves are not fed back into the table.
            bool matHien = k.CheDo == 2 || k.CheDo == 4;
            if (matHien && !k.Mat.DangNap && !_dangDongBoLat)
            {
                DatOBangTheo(k.Mat.BoVe);
                // Passing k makes ConTroTheoBangTru skip this pane, whose cursor already sits on
                // the cell.
                ConTroTheoBangTru(k);
            }
        };
        k.DoThi.NguonO.CursorMoved += () =>
        {
            if (k.CheDo == 3 && !k.DoThi.DangDat && !_dangDongBoLat)
            {
                DatOBangTheo2d(k.DoThi);
                ConTroTheoBangTru(k);
            }
        };
        // Map tab numbers follow the map modes (1 table, 2 3d, 3 2d, 4 slices), so the 2d tab
        // sends 3 and the 3d tab sends 2.
        k.Text = TabCheDo("Text", "Text — the number table stays in the upper pane: this twin pane takes the upper pane's mode", (_, _) => BamTabDoi(k, 1));
        k.Hai = TabCheDo("2d", "2d of the same map in this twin pane (Ctrl+click: one more twin pane)", (_, _) => BamTabDoi(k, 3));
        k.Ba = TabCheDo("3d", "3d of the same map in this twin pane (Ctrl+click: one more twin pane)", (_, _) => BamTabDoi(k, 2));
        k.Lat = TabCheDo("≡", "Slices of the same map in this twin pane; Ctrl+Shift+←/→: rotate by 90° (Ctrl+click: one more twin pane)", (_, _) => BamTabDoi(k, 4));
        vo.Controls.Add(k.TieuDe, 0, 0);
        vo.Controls.Add(than, 0, 1);
        vo.Controls.Add(DaiTab(new ToolStripItem[] { k.Text, k.Hai, k.Ba, k.Lat }), 0, 2);
        return k;
    }

    private void XepKhungDoi() => XepKhung(_xepDoi, _tachDoi, _dsDoi);

    /// <summary>Stacks the twin panes top-to-bottom in equal rows; the lower split pane collapses when there are none.</summary>
    private static void XepKhung(TableLayoutPanel xep, SplitContainer tach, List<KhungDoiMot> ds)
    {
        // A null panel means the split layout was never built; nothing is stacked.
        if (xep == null) return;
        xep.SuspendLayout();
        try
        {
            // The stack is rebuilt from scratch each time, so the row order always equals the list
            // order.
            xep.Controls.Clear();
            xep.RowStyles.Clear();
            xep.RowCount = ds.Count;
            for (int i = 0; i < ds.Count; i++)
            {
                // Example: 3 panes get 33.3% of the height each.
                xep.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / ds.Count));
                xep.Controls.Add(ds[i].Vo, 0, i);
            }
        }
        finally
        {
            xep.ResumeLayout(true);
        }
        // With no panes the lower half collapses and the upper pane fills the split.
        tach.Panel2Collapsed = ds.Count == 0;
    }

    /// <summary>Opens the lower pane of the split at 40% of its height.</summary>
    private static void MoPhanDuoi(SplitContainer tach)
    {
        int cao = tach.Height - tach.SplitterWidth;
        // The split is left alone when there is not room for more than twice Panel1MinSize.
        if (cao > 2 * tach.Panel1MinSize)
        {
            // Example: height 500, splitter 4 gives cao 496 and a distance of 198, so the upper
            // pane gets 198 px and the lower pane the rest; a rejected distance leaves the split
            // where it was.
            try { tach.SplitterDistance = Math.Max(tach.Panel1MinSize, (int)(cao * 0.4)); }
            catch (InvalidOperationException) { }
        }
    }

    private void BamTabHex(int cheDo) => BamTabHex(cheDo, (ModifierKeys & Keys.Control) != 0);

    private void BamTabHex(int cheDo, bool ctrl)
    {
        // A plain click changes the upper pane's mode, remembers it with NhoCheDoXem and hands the
        // old mode to MeoSauTabHex.
        if (!ctrl)
        {
            int cu = _hexMode;
            DatCheDoHex(cheDo, true, true);
            NhoCheDoXem();
            MeoSauTabHex(cu);
            return;
        }
        // Ctrl+Text sends the upper pane back to text and moves its previous mode into a new twin
        // pane; example: upper pane in 3d (2) gives upper 0 and a new pane in 2. With the upper
        // pane already in text, nothing happens.
        if (cheDo == 0)
        {
            if (_hexMode == 0) return;
            int cu = _hexMode;
            DatCheDoHex(0, true, false);
            ThemKhungDoiHex(cu);
            return;
        }
        // Ctrl on a 2d, 3d or slices tab adds a pane in that mode and leaves the upper pane as it
        // is.
        ThemKhungDoiHex(cheDo);
    }

    private void BamTabDoiHex(KhungDoiMot k, int cheDo) => BamTabDoiHex(k, cheDo, (ModifierKeys & Keys.Control) != 0);

    private void BamTabDoiHex(KhungDoiMot k, int cheDo, bool ctrl)
    {
        // The Text tab swaps whether or not Ctrl is held: the upper pane goes to text and this
        // pane takes its former mode.
        if (cheDo == 0)
        {
            if (_hexMode == 0) return;
            int cu = _hexMode;
            DatCheDoHex(0, true, false);
            DatCheDoDoiHex(k, cu);
            return;
        }
        // Ctrl adds another pane and leaves k unchanged.
        if (ctrl)
        {
            ThemKhungDoiHex(cheDo);
            return;
        }
        DatCheDoDoiHex(k, cheDo);
    }

    private void ThemKhungDoiHex(int cheDo)
    {
        // No pane is added without the split, a hex document, or at least one byte of data.
        if (_tachDoiHex == null || _hex == null || _hex.Data.Length == 0) return;
        if (_dsDoiHex.Count >= 4)
        {
            Bao("A hexdump window can show at most 4 twin panes — close one first (✕).");
            return;
        }
        // Read before Add so the split opens only for the first pane; later panes keep the
        // splitter where the user left it.
        bool dauTien = _dsDoiHex.Count == 0;
        KhungDoiMot k;
        using (MiroviaTheme.TamCoDien())
            k = DungKhungDoiHex();
        _dsDoiHex.Add(k);
        XepKhung(_xepDoiHex, _tachDoiHex, _dsDoiHex);
        if (dauTien) MoPhanDuoi(_tachDoiHex);
        if (MiroviaTheme.Enabled) MiroviaTheme.Apply(k.Vo);
        DatCheDoDoiHex(k, cheDo);
    }

    private void DatCheDoDoiHex(KhungDoiMot? k, int cheDo)
    {
        if (k == null) return;
        // The start position comes from the upper pane: its 2d start offset when it shows 2d,
        // otherwise the text's top-row offset.
        long dau = _hexMode == 1 ? _hex2d.DauOff : _hex.DauHangTren;
        // Entering 3d from slices keeps the 3d view's own start, since the same Hex3d drew the
        // slices; from any other mode it starts at the upper pane's position.
        if (cheDo == 2 && k.CheDo != 2) k.Hex3d.VaoTu(k.CheDo == 3 ? k.Hex3d.Dau : dau);
        // Slices start at the upper pane's position only when coming from 0 or 2d; coming from 3d,
        // the view only flips CheDoLat and keeps its place.
        if (cheDo == 3 && k.CheDo != 3 && k.CheDo != 2) k.Hex3d.VaoLatTu(dau);
        if (cheDo == 1 && k.CheDo != 1) k.Hex2d.VaoTuText();
        k.CheDo = cheDo;
        k.Hex3d.CheDoLat = cheDo == 3;
        k.Hex2d.Visible = cheDo == 1;
        k.Hex3d.Visible = cheDo == 2 || cheDo == 3;
        SetOn(k.Hai, cheDo == 1);
        SetOn(k.Ba, cheDo == 2);
        SetOn(k.Lat, cheDo == 3);
        // The Text tab never shows as on, because the text stays in the upper pane.
        SetOn(k.Text, false);
        k.TieuDe.Text = _wHex?.TieuDe ?? "Hexdump";
        LamViecKhungDoi(k);
    }

    private void DongMoiKhungDoiHex()
    {
        if (_dsDoiHex.Count == 0) return;
        // The list is copied before clearing so the panes can be disposed after the re-layout has
        // removed them.
        var cu = _dsDoiHex.ToList();
        _dsDoiHex.Clear();
        // Only a hex pane loses the active state here; an active map pane stays active.
        if (_doiLam != null && _doiLam.LaHex) _doiLam = null!;
        XepKhung(_xepDoiHex, _tachDoiHex, _dsDoiHex);
        foreach (var k in cu) k.Vo.Dispose();
        DongBoOThanhView();
    }

    private void BamTabMap(int cheDo) => BamTabMap(cheDo, (ModifierKeys & Keys.Control) != 0);

    /// <summary>
    /// Test hooks pass the Ctrl state in instead of reading ModifierKeys; i indexes _dsDoi
    /// directly.
    /// </summary>
    internal void BamTabMapChoTest(int cheDo, bool ctrl) => BamTabMap(cheDo, ctrl);

    internal void BamTabDoiChoTest(int i, int cheDo, bool ctrl) => BamTabDoi(_dsDoi[i], cheDo, ctrl);

    internal void DongKhungDoiChoTest(int i) => DongKhungDoi(_dsDoi[i]);

    private void BamTabMap(int cheDo, bool ctrl)
    {
        if (!ctrl)
        {
            int cu = _mapMode;
            ShowPage(cheDo);
            NhoCheDoXem();
            MeoSauTabMap(cu);
            return;
        }
        if (cheDo == 1)
        {
            if (_mapMode == 1) return;
            int cu = _mapMode;
            ShowPage(1);
            ThemKhungDoi(cu);
            return;
        }
        ThemKhungDoi(cheDo);
    }

    private void BamTabDoi(KhungDoiMot k, int cheDo) => BamTabDoi(k, cheDo, (ModifierKeys & Keys.Control) != 0);

    private void BamTabDoi(KhungDoiMot k, int cheDo, bool ctrl)
    {
        if (cheDo == 1)
        {
            // Text on a map twin pane: with the table already shown nothing happens, otherwise the
            // upper pane returns to the table and this pane takes its former mode.
            if (_mapMode == 1) return;
            int cu = _mapMode;
            ShowPage(1);
            DatCheDoDoi(k, cu);
            return;
        }
        if (ctrl)
        {
            ThemKhungDoi(cheDo);
            return;
        }
        DatCheDoDoi(k, cheDo);
    }

    private void ThemKhungDoi(int cheDo)
    {
        // A map pane needs both the split and a current map.
        if (_tachDoi == null || _cur == null) return;
        if (_dsDoi.Count >= 4)
        {
            Bao("A map window can show at most 4 twin panes — close one first (✕).");
            return;
        }
        bool dauTien = _dsDoi.Count == 0;
        KhungDoiMot k;
        using (MiroviaTheme.TamCoDien())
            k = DungKhungDoi();
        _dsDoi.Add(k);
        XepKhungDoi();
        if (dauTien) MoPhanDuoi(_tachDoi);
        if (MiroviaTheme.Enabled) MiroviaTheme.Apply(k.Vo);
        DatCheDoDoi(k, cheDo);
    }

    private void DatCheDoDoi(KhungDoiMot? k, int cheDo)
    {
        if (k == null) return;
        // Unlike the hex panes there is no re-entry step; VeKhungDoi refills the chosen view from
        // the current map.
        k.CheDo = cheDo;
        k.Mat.Visible = cheDo == 2 || cheDo == 4;
        k.Mat.BoVe.CheDoLat = cheDo == 4;
        k.DoThi.Visible = cheDo == 3;
        SetOn(k.Hai, cheDo == 3);
        SetOn(k.Ba, cheDo == 2);
        SetOn(k.Lat, cheDo == 4);
        SetOn(k.Text, false);
        VeKhungDoi(k);
        LamViecKhungDoi(k);
    }

    private void DongKhungDoi(KhungDoiMot? k)
    {
        if (k == null) return;
        // A pane sits in at most one list, so the map list is tried first and then the hex list; a
        // pane found in neither is left undisposed.
        if (_dsDoi.Remove(k)) XepKhungDoi();
        else if (_dsDoiHex.Remove(k)) XepKhung(_xepDoiHex, _tachDoiHex, _dsDoiHex);
        else return;
        // The active reference is dropped before disposal so nothing keeps pointing at a disposed
        // pane.
        if (_doiLam == k) _doiLam = null!;
        k.Vo.Dispose();
        DongBoOThanhView();
    }

    private void DongMoiKhungDoi()
    {
        if (_dsDoi.Count == 0) return;
        var cu = _dsDoi.ToList();
        _dsDoi.Clear();
        _doiLam = null!;
        XepKhungDoi();
        foreach (var k in cu) k.Vo.Dispose();
        DongBoOThanhView();
    }

    /// <summary>Makes a twin pane the active one for the window toolbar and marks its title strip.</summary>
    private void LamViecKhungDoi(KhungDoiMot? k)
    {
        // && binds tighter than ||, so this returns for null or for a pane found in neither list,
        // such as a late event from a closed one.
        if (k == null || !_dsDoi.Contains(k) && !_dsDoiHex.Contains(k)) return;
        _doiLam = k;
        // Exactly the chosen pane's title strip is marked; all others are unmarked.
        foreach (var d in _dsDoi.Concat(_dsDoiHex)) d.TieuDe.LamViec = d == k;
        DongBoOThanhView();
    }

    private void ThoiKhungDoiLamViec()
    {
        if (_doiLam == null) return;
        _doiLam = null!;
        foreach (var d in _dsDoi.Concat(_dsDoiHex)) d.TieuDe.LamViec = false;
        DongBoOThanhView();
    }

    private void VeKhungDoi(KhungDoiMot k)
    {
        if (_cur == null || _vals == null || _pr == null) return;
        // The title carries " *" whenever CoDauSao is true.
        k.TieuDe.Text = _cur.Name + (CoDauSao ? " *" : "");
        // A 2d pane gets the map plus the selected table cell; every other mode fills the surface
        // and places its cursor from the table.
        if (k.CheDo == 3)
        {
            k.DoThi.SetMap(_cur, _vals, GocMapDangLam(), CuoiAnhDiaChi, MienMocDoThi);
            k.DoThi.OChon = OBangDangChon();
            return;
        }
        k.Mat.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi);
        DatConTroTheoBang(k.Mat, null);
    }

    private void CapNhatKhungDoi()
    {
        if (_dsDoi.Count == 0) return;
        // When the current map or its values are gone, all map panes close instead of showing
        // stale data.
        if (_cur == null || _vals == null || _pr == null)
        {
            DongMoiKhungDoi();
            return;
        }
        foreach (var k in _dsDoi) VeKhungDoi(k);
    }

    private void XoaKhungDoi() => DongMoiKhungDoi();

    private void KhungDoiTheoBang() => ConTroTheoBangTru(null);

    /// <summary>Moves the cursor of every map twin pane (bar <paramref name="tru"/>) to the table's selected cell.</summary>
    private void ConTroTheoBangTru(KhungDoiMot? tru)
    {
        if (_cur == null) return;
        // When a twin pane started the move and the upper surface is shown, DatConTroLat(null) is
        // called for the upper view as well.
        if (tru != null && MatDangHien) DatConTroLat(null);
        foreach (var k in _dsDoi)
        {
            if (k == tru) continue;
            if (k.CheDo == 3) k.DoThi.OChon = OBangDangChon();
            else DatConTroTheoBang(k.Mat, null);
        }
    }

    /// <summary>
    /// An axis counts as ROM only when it is not Nhung, has a non-zero address and a positive
    /// element size and count.
    /// </summary>
    private static bool LaTrucRom(OlsAxis? t) => t != null && !t.Nhung && t.Addr != 0 && t.Elem > 0 && t.Count > 0;

    /// <summary>Its frame (dims + axis identity) is off: the map sits at another address in this project than in the connected one — the bytes fetched
    /// are some other table's. Says why and which axis matched, or null when the frames agree.</summary>
    internal static string? KhungLech(OlsMap? m, long lech, byte[] anhDay, byte[] anhKia, out long? offsetThat)
    {
        offsetThat = null;
        // Missing input or an empty map is reported as no mismatch (null).
        if (m == null || anhDay == null || anhKia == null || m.ByteLen <= 0) return null;
        // the map's ROM axes only (embedded ones live inside the data): an axis whose points read back the same at both
        // Offsets means the frames agree
        var truc = new List<(string Hg, OlsAxis A)>();
        if (LaTrucRom(m.X)) truc.Add(("X", m.X));
        if (LaTrucRom(m.Y)) truc.Add(("Y", m.Y));
        var mat = new List<(string Hg, OlsAxis A, byte[]? Diem)>();
        foreach (var (hg, a) in truc)
        {
            // Axes whose points cannot be read from this project's image are skipped.
            byte[]? diem = DiemTruc(anhDay, a, a.Addr);
            if (diem == null) continue;
            byte[]? diemKia = DiemTruc(anhKia, a, a.Addr + lech);
            // One axis reading identically at address + lech in the other image is enough to
            // return null.
            if (diemKia != null && diem.AsSpan().SequenceEqual(diemKia)) return null;    // an axis matched: the storage maps agree
            mat.Add((hg, a, diem));
        }
        if (mat.Count == 0) return null;            // no readable ROM axis: nothing to compare
        // the bytes around the table and its axes (not the table or axes themselves), 16 bytes either side, must read the same
        // at the Offset for the frame to be there
        long des = m.Addr, cuoi = m.Addr + m.ByteLen;
        // A byte is "around" when it lies outside the table and outside every ROM axis, readable
        // or not.
        bool LaQuanh(long y) => (y < (long)m.Addr || y >= (long)m.Addr + m.ByteLen)
            && !truc.Any(z => y >= (long)z.A.Addr && y < (long)z.A.Addr + z.A.DoDaiByte);
        // Fraction of the around bytes in [des, cuoi) that equal the other image at +off;
        // out-of-range positions count as mismatches. Example: 40 bytes checked, 30 equal gives
        // 0.75; none checked gives 0. It reads des and cuoi when called, so the widening below
        // must come first.
        double Quanh(long off)
        {
            int xet = 0, dung = 0;
            for (long i = des; i < cuoi; i++)
            {
                if (!LaQuanh(i)) continue;
                xet++; long p = i + off;
                if (p >= 0 && p < anhKia.Length && anhKia[p] == anhDay[i]) dung++;
            }
            return xet > 0 ? (double)dung / xet : 0;
        }
        foreach (var (_, a) in truc)
        {
            des = Math.Min(des, (long)a.Addr);
            cuoi = Math.Max(cuoi, (long)a.Addr + a.DoDaiByte);
        }
        // The window is the table plus all ROM axes, widened by 16 bytes each side and clamped to
        // this image.
        des = Math.Max(0, des - 16); cuoi = Math.Min(anhDay.Length, cuoi + 16);
        // At least half the surroundings matching at lech means the frame is there and only the
        // axis values differ.
        if (Quanh(lech) >= .5) return null;          // the frame really is at +Offset — the map just didn't change around it
        double tot = 0; string? hangTot = null;
        foreach (var (hg, a, diem) in mat)
        {
            // every candidate frame of every axis, not just the closest one: the one whose surroundings read best wins
            foreach (long off in TimTrucQuanh(anhKia, a, diem!, lech, BAN_KINH_KHUNG, 64))
            {
                double p = Quanh(off);
                // Strictly greater, so on a tie the first candidate found keeps the lead.
                if (p > tot) { tot = p; offsetThat = off; hangTot = hg; }
            }
        }
        // The best candidate is only reported as an Offset when at least 75% of its surroundings
        // match.
        if (offsetThat.HasValue && tot < .75) offsetThat = null; // no single frame reads well — nothing trustworthy for the Fix
        return offsetThat is { } o
            ? "its " + hangTot + " axis and the bytes around it are at Offset " + DeltaText(o) + " in the other project"
            : "neither its axes nor the bytes around it match at Offset " + DeltaText(lech) + " — its frame was not found nearby";
    }

    /// <summary>Its axis, wherever it is in those bytes — found by value, beside its frame: each near match ranked
    /// by the bytes around the table it would frame (candidates of close frames must not both pass: a coincidental axis plus the real one would).</summary>
    private static IEnumerable<long> TimTrucQuanh(byte[] anh, OlsAxis t, byte[] can, long lech, long banKinh, int toiDa)
    {
        int n = OlsAxis.HethuocV(t.Elem, t.Sign), cap = Math.Max(t.Hang ? t.HSo : t.VSo, t.HSo);
        // Scans offsets from Addr − banKinh (not below 0) to Addr + banKinh in steps of max(1, n),
        // stopping where the axis would run past the image.
        for (long o = Math.Max(0, t.Addr - banKinh); o + t.DoDaiByte <= anh.Length && o <= t.Addr + banKinh; o += Math.Max(1, n))
        {
            int dem = 0;
            for (int k = 0; k < t.Count; k++)
            {
                long v = OlsAxis.DocV(anh, o + k * (long)t.Elem, t.Elem, t.Sign, t.BigEndian, cap);
                // Only when all Count points match this axis's own values must the framing bytes
                // at o equal can; a match yields the offset relative to the axis address, e.g.
                // found at Addr + 0x20 yields 0x20. Candidates are produced lazily.
                if (v >= 0 && v == t.DocV(k) && ++dem == t.Count)
                    if (DiemTrucKhung(anh, t, o).AsSpan().SequenceEqual(can)) yield return o - (long)t.Addr;
                    else break;
            }
        }
    }

    private bool HoiLechKhung(string cau, bool coTiep, string tieuDe = "Get map values from connected project")
    {
        // A set HoiLechKhungThay replaces the dialog and gets the same question.
        if (HoiLechKhungThay != null) return HoiLechKhungThay(cau, coTiep);
        var kq = MessageBox.Show(this, cau, tieuDe,
            coTiep ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, MessageBoxIcon.Warning,
            coTiep ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
        // Only a Yes on the Yes/No form counts as consent; No is the default button there.
        return coTiep && kq == DialogResult.Yes;
    }

    /// <summary>The off-frame wording shared by the copy and the transfer of a multi-map gesture (they prompt once for several maps).</summary>
    private static string CauLechKhung(IReadOnlyList<(OlsMap m, string Ly)> lech, int conLai, long offsetNoi, string dongTu = "copied")
        => lech.Count + " map(s) are out of frame in the connected project at Offset " + DeltaText(offsetNoi) + ": the map sits at another address there, so its cells would land on something else.\r\n\r\n"
         + string.Join("\r\n", lech.Take(12).Select(x => "  •  \"" + x.m.Name + "\" — " + x.Ly + ".")) + (lech.Count > 12 ? "\r\n  •  … and " + (lech.Count - 12) + " more." : "")
         + "\r\n\r\nThese maps are NOT " + dongTu + ". Connect with the right Offset (View ▸ Connect windows ▸ Address offset) to " + (dongTu == "copied" ? "copy" : "transfer") + " them." + (conLai > 0 ? "\r\n\r\n" + (dongTu == "copied" ? "Copy" : "Transfer") + " the other " + conLai + " map(s), whose frame matches?" : "");

}
