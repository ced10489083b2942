namespace SolbeVel.Map;

internal sealed class NutTim : ToolStripButton {
    internal int Hang;
    internal bool SangPhai;
    internal Image AnhDen, AnhXam;
    internal string TipGoc;
    internal Color? Nen;  // nền tím báo có tên đã tải (null = mặc định)
    internal bool DaTim;
    internal MapCompare.FindHits KetQua;
    internal string LyDo;
    private ToolStrip _chuDpi;

    internal void RefreshIcon() {
        if (!MiroviaTheme.Khung) return;
        // The old images are disposed only after Image points at the new ones, so the button never
        // paints a disposed bitmap.
        var cu = AnhDen; var cuXam = AnhXam;
        // The icon is never smaller than 16 px, even when Ui.Dp returns less.
        int d = Math.Max(16, Ui.Dp(Owner, 16));
        AnhDen = MapIcons.Raster(HinhNoi.MuiTen(SangPhai), d);
        AnhXam = MapIcons.Raster(HinhNoi.MuiTen(SangPhai), d, true);
        Image = Enabled ? AnhDen : AnhXam;
        cu?.Dispose(); cuXam?.Dispose();
    }

    protected override void OnOwnerChanged(EventArgs e) {
        // Unsubscribes from the previous owner before switching, so a button moved between strips
        // is not refreshed by both.
#if !MONO_WINFORMS
        if (_chuDpi != null) _chuDpi.DpiChangedAfterParent -= DoiDpi;
#endif
        base.OnOwnerChanged(e);
        _chuDpi = Owner;
#if !MONO_WINFORMS
        if (_chuDpi != null) _chuDpi.DpiChangedAfterParent += DoiDpi;
#endif
        RefreshIcon();
    }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        RefreshIcon();
    }

    private void DoiDpi(object sender, EventArgs e) => RefreshIcon();

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Detaches from the owner strip so a strip that outlives the button no longer holds
            // it.
#if !MONO_WINFORMS
            if (_chuDpi != null) _chuDpi.DpiChangedAfterParent -= DoiDpi;
#endif
            AnhDen?.Dispose();
            AnhXam?.Dispose();
        }
        base.Dispose(disposing);
    }

    internal void DatTrangThai(bool xam, Color? nen, string them) {
        Enabled = !xam;
        Image = xam ? AnhXam : AnhDen;
        ToolTipText = TipGoc + them;
        // Redraws only when the colour really changes; Enabled and Image already trigger their own
        // redraw.
        if (Nen != nen) { Nen = nen; Invalidate(); }
    }
}

// Renderer thanh công cụ Map: không viền khung, flat, ảnh icon bitmap vẽ tay.
// Nút có nền tím báo trạng thái cũng sống trên thanh này.
internal sealed class NutNoiRenderer : ToolStripProfessionalRenderer {
    /// <summary>
    /// One shared instance; the constructor is private so every Map toolbar uses this renderer.
    /// </summary>
    internal static readonly NutNoiRenderer Mau = new();

    private NutNoiRenderer() : base(new EngColorTable()) { RoundedEdges = false; }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        // không viền khung
    }

    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e) {
        if (!MiroviaTheme.Khung) { base.OnRenderItemImage(e); return; }
        // Nút tắt thì lấy ảnh xám sẵn; không có thì vẽ ảnh gốc.
        var anh = e.Item.Enabled ? e.Image : (MapIcons.AnhXamCua(e.Item) ?? e.Image);
        if (anh != null) e.Graphics.DrawImage(anh, e.ImageRectangle);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) {
        // Non-button items keep the base look; only ToolStripButton gets the raised face below.
        if (e.Item is not ToolStripButton btn) { base.OnRenderButtonBackground(e); return; }
        if (!MiroviaTheme.Enabled) {
            // A NutTim state colour is passed through so the classic face still shows it.
            ClassicButtonFace.Draw(e.Graphics, new Rectangle(Point.Empty, btn.Size), e.ToolStrip.DeviceDpi,
                btn.Pressed || btn.Checked, btn.Selected, btn.Enabled,
                (btn as NutTim)?.Nen);
            return;
        }

        var g = e.Graphics;
        var r = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
        var nhan = btn.Pressed || btn.Checked;
        // A NutTim state colour takes priority over checked and hover colours, so the state stays
        // visible while the pointer is over the button.
        Color matTren = (btn as NutTim)?.Nen
            ?? (btn.Checked ? Ui.AccentSteelSoft : (btn.Selected && btn.Enabled ? Color.White : Ui.ChromeBg));
        // Fills the full size, while r is one pixel smaller, so the bevel lines sit on the last
        // row and column.
        using (var b = new SolidBrush(matTren)) g.FillRectangle(b, new Rectangle(0, 0, btn.Width, btn.Height));   // không chừa viền: nền kín từ mép
        var sang = Color.White;
        var toi = Color.FromArgb(154, 161, 168);
        // Swapping light and dark turns the raised bevel into a sunken one when pressed or
        // checked.
        if (nhan) (sang, toi) = (toi, sang);
        using var sangP = new Pen(sang);
        using var toiP = new Pen(toi);
        g.DrawLine(sangP, r.Left, r.Top, r.Right - 1, r.Top);
        g.DrawLine(sangP, r.Left, r.Top, r.Left, r.Bottom - 1);
        g.DrawLine(toiP, r.Left, r.Bottom, r.Right, r.Bottom);
        g.DrawLine(toiP, r.Right, r.Top + 1, r.Right, r.Bottom);
    }

}

// ---------------------------------------------------------------------------
// Nút thanh công cụ Map — bitmap vẽ tay.
// ---------------------------------------------------------------------------
internal static class HinhNoi {
    /// <summary>Mũi tên tam giác — nói map nào sang map nào.</summary>
    internal static Luoi MuiTen(bool phai) {
        if (MiroviaTheme.IconMirovia) return MiroviaIcons.Draw("ConnectMuiTen", phai);
        // Cánh lùi đúng một bậc từng cột nên mọi độ dày đều là khối đặc,
        // không có răng cưa: phía mũi dày 1 đến 11.
        var l = new Luoi(8, 11);
        // Column c is 2c+1 high and starts at row 5-c, so heights go 1,3,…,11 centred on row 5;
        // phai mirrors the columns.
        for (int c = 0; c < 6; c++) l.O(phai ? 6 - c : c + 1, 5 - c, 1, 2 * c + 1, 'k');
        return l;
    }

    /// <summary>Tam giác mũi chạy xuống hoặc lên.</summary>
    internal static Luoi TamGiac(bool xuong, bool kep) {
        if (MiroviaTheme.IconMirovia) return MiroviaIcons.Draw("ConnectTamGiac", xuong, kep);
        var l = new Luoi(16, 16);
        void Mot(int y0) {
            // Row d is 2d+1 wide starting at x 7-d, so the 7 rows widen from 1 to 13 px around
            // column 7.
            for (int d = 0; d < 7; d++)   // mỗi hàng lùi 1 đến mũi 1px ở giữa
                l.O(7 - d, xuong ? y0 + 6 - d : y0 + d, 2 * d + 1, 1, 'N');
        }
        // A single triangle starts at row 5 to sit centred; the double form stacks them at rows 0
        // and 8.
        Mot(kep ? 0 : 5);
        if (kep) Mot(8);
        return l;
    }

    private static Luoi Khung(bool khungDo, Action<Luoi> ruot) {
        var l = new Luoi(13, 11);
        ruot(l);
        // The red frame is drawn after the contents so it stays on top of anything that reaches
        // the edge.
        if (khungDo) l.O(0, 0, 13, 1, 'r').O(0, 10, 13, 1, 'r').O(0, 0, 1, 11, 'r').O(12, 0, 1, 11, 'r');
        return l;
    }

    /// <summary>Chữ "11" để trỏ giá trị trên map hiện tại.</summary>
    internal static Luoi GiaTri(bool trongMap) {
        if (!MiroviaTheme.IconMirovia)
            return Khung(trongMap, l => l.Chu(2, 2, "11", MapIcons.Vua, 'N', 1, 0, int.MaxValue));
        return MiroviaIcons.Draw("ConnectGiaTri", trongMap);
    }

    /// <summary>Hai khối xếp chéo.</summary>
    internal static Luoi Khoi(bool trongMap) {
        if (MiroviaTheme.IconMirovia) return MiroviaIcons.Draw("ConnectKhoi", trongMap);
        var l = new Luoi(16, 16);
        l.O(5, 1, 10, 10, 'N').O(7, 3, 6, 6, 'w');
        l.O(1, 5, 10, 10, 'N').O(3, 7, 6, 6, 'w');
        if (trongMap) l.O(0, 0, 16, 1, 'r').O(0, 15, 16, 1, 'r').O(0, 0, 1, 16, 'r').O(15, 0, 1, 16, 'r');
        return l;
    }

    /// <summary>Lưới ô chia lát, có thể kèm chữ vàng 'I' hoặc 'N'.</summary>
    internal static Luoi Bang(char chuVang = '\0') {
        if (MiroviaTheme.IconMirovia) return MiroviaIcons.Draw("ConnectBang", chuVang);
        var l = new Luoi(13, 11);
        for (int d = 0; d < 3; d++)
            for (int r = 0; r < 3; r++) l.O(r * 4 + 1, d * 3 + 1, 3, 2, 'N');
        if (chuVang == 'I')
            l.Diem(6, 2, 'y').O(6, 4, 1, 5, 'y');
        else if (chuVang == 'N')
            l.O(4, 3, 1, 5, 'y').O(8, 3, 1, 5, 'y').Duong(4, 3, 8, 7, 'y');
        return l;
    }

    /// <summary>Ba dòng kẻ ngang.</summary>
    internal static Luoi DongChu() {
        if (!MiroviaTheme.IconMirovia)
            return new Luoi(13, 11).O(1, 2, 11, 2, 'N').O(1, 5, 8, 2, 'N').O(1, 8, 10, 2, 'N');
        return MiroviaIcons.Draw("ConnectDongChu");
    }

    internal static Luoi Co() {
        if (!MiroviaTheme.IconMirovia)
            return new Luoi(11, 11).O(2, 0, 1, 11, 'k').O(3, 0, 6, 5, 'r');
        return MiroviaIcons.Draw("ConnectCo");
    }

    /// <summary>Hình cửa sổ kèm mũi tên nhỏ ở góc trên phải.</summary>
    internal static Luoi CuaSo(bool phai = false) {
        if (MiroviaTheme.IconMirovia) return MiroviaIcons.Draw("ConnectCuaSo");
        var l = new Luoi(16, 16);
        l.O(0, 5, 12, 2, 'N').O(0, 5, 2, 11, 'N').O(0, 14, 12, 2, 'N').O(10, 5, 2, 11, 'N'); // khung
        l.O(2, 8, 8, 6, 'w').O(3, 9, 3, 1, 'r');   // ô dữ liệu
        // mũi tên góc trên phải; phai đổi hướng mũi
        int reX = phai ? 15 : 10;
        l.Duong(10, 1, 15, 1, 'k').Duong(reX, 1, reX, 4, 'k');
        l.Diem(phai ? 14 : 11, 3, 'k').Diem(phai ? 13 : 12, 2, 'k');
        return l;
    }

    /// <summary>Hai vạch cắt — tạm dừng.</summary>
    internal static Luoi TamDung() {
        if (!MiroviaTheme.IconMirovia)
            return new Luoi(9, 11).O(1, 1, 3, 9, 'b').O(5, 1, 3, 9, 'b');
        return MiroviaIcons.Draw("ConnectTamDung");
    }
}
