using System.Globalization;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>What the status strip, the toolbar states and the map tables show: the cursor line, the
/// reference image, Δ/%/×1/Org cell texts, changed-cell and axis colours, the cursor marks on the
/// axes, the right window and the column count of the hexdump.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Width (dp) of the connect bar between two linked windows. As a key it is S: Shift+S
    /// switches the view to percent.</summary>
    private const int RONG_THANH_NOI = (int)Keys.S;
    /// <summary>Most cells a map table fills; larger maps show their first rows and columns.</summary>
    private const int MaxCells = 10000;
    /// <summary>How far (bytes, either side) the frame of a map's axis is looked for in the other project.</summary>
    private const long BAN_KINH_KHUNG = 0x8000;

    // Tooltips of the two zoom boxes of the toolbar, by the view they follow.
    private const string GoiYX = "Horizontal zoom of the 2d view — turn the mouse wheel over the box";
    private const string GoiYY = "Vertical zoom of the 2d view — turn the mouse wheel over the box";
    private const string GoiYRot = "Rotation of the 3d view — turn the mouse wheel over the box";
    private const string GoiYRotLat = "Rotation of the slices, in steps of 90° — turn the mouse wheel over the box";
    private const string GoiYZ = "Z zoom of the 3d view — turn the mouse wheel over the box";
    private const string GoiYZLat = "Height of the slices — turn the mouse wheel over the box";
    private const string GoiYCo = "Font size (pt) of the hexdump and the map tables — turn the mouse wheel over the box";

    /// <summary>The reference that colours, Δ / % and Org compare against: the project's own Original
    /// while the references are paused, else the connected project's bytes, a chosen reference
    /// version (at its offset), or the Original; null when the project has none.</summary>
    private byte[]? Moc => MocTamDung ? _pr?.Original : _mocNoi?.Anh ?? _anhMocLech ?? _moc?.Anh ?? _pr?.Original;

    /// <summary>The reference's valid range relative to the current map's first byte, as the 2d and
    /// 3d views take it; null when the reference covers everything.</summary>
    private (long From, long To)? MienMocDoThi =>
        MienMocLechHieuLuc is (long tu, long den) && _cur != null ? (tu - _cur.Addr, den - _cur.Addr) : null;

    /// <summary>The cursor field of the status strip and the checksum chip.</summary>
    internal void UpdateStatus()
    {
        if (_stCursor == null) return;
        _stCursor.Text = ChuConTro();
        if (KhacBietDangMo && _hex != null) _khacBiet!.TheoConTro(_hex.CursorOffset);   // the Differences list follows the cursor
        ShowCsChip();
    }

    /// <summary>"Cursor: address = value": the table's cell on a map page, the hexdump cell (raw and
    /// shown value) and the map under it otherwise.</summary>
    private string ChuConTro()
    {
        if (_pr?.Image is not { Length: > 0 } anh || _hex == null) return "Cursor: -";
        if (_page != 0 && _cur != null && _vals != null && OBangDangChon() is (int r, int c)
            && r < _vals.GetLength(0) && c < _vals.GetLength(1))
            return "Cursor: " + Disp(_cur.Addr + (long)_cur.Cell(r, c) * (_cur.Bit ? 0 : _cur.Elem))
                + "  [" + r + "," + c + "] = " + SoO(_vals[r, c], _cur.Precision) + "  · " + _cur.Name;
        long o = _hex.CursorOffset;
        int coO = Math.Max(1, _hex.Elem);
        if (o < 0 || o + coO > anh.Length) return "Cursor: " + Disp(o);
        var m = _hex.MapTaiConTro;
        return "Cursor: " + Disp(o) + " = 0x" + _hex.ValueAtSize(o, coO, false).ToString("X" + coO * 2, CultureInfo.InvariantCulture)
            + " (" + _hex.GiaTriO(o).ToString("G8", CultureInfo.InvariantCulture) + ")" + (m != null ? "  · " + m.Name : "");
    }

    /// <summary>The Δ, %, ×1, Org and OrgOrg buttons: available ones enabled, the active window's mode checked.</summary>
    private void DongBoNutChenh()
    {
        var cd = CheDoCua(KhungLamViec);
        foreach (var (nut, v) in new (ToolStripItem?, CheDoXem)[]
                 { (_bPct, CheDoXem.PhanTram), (_bDelta, CheDoXem.Chenh), (_bX1, CheDoXem.X1), (_bOrig, CheDoXem.Org), (_bOrgOrg, CheDoXem.OrgOrg) })
        {
            if (nut is not NutKiHieu b) continue;
            b.Enabled = LyDoKhongCheDo(v) == null;
            b.Checked = b.Enabled && cd == v;
            b.VeLai(false);
        }
    }

    /// <summary>The hexdump's right window (bars, ASCII, both, none); kept with the project's hexdump window.</summary>
    private void DatBenPhai(BenPhai bp)
    {
        if (_hex == null) return;
        _hex.RightSide = bp;
        if (_pr?.Hexdump is { CoCuaSo: true } wp) wp.BenPhai = (uint)bp;
        SyncHexBar();
        Bao("Right window: " + bp switch { BenPhai.Bar => "bars", BenPhai.Ascii => "ASCII", BenPhai.CaHai => "bars and ASCII", _ => "off" } + ".");
    }

    /// <summary>M / W: one column more or less in the hexdump (1 to 64), the top row kept.</summary>
    private void DoiCotHex(int huong)
    {
        if (_hex == null || _pr == null) return;
        int coO = Math.Max(1, _hex.Elem);
        int cot = Math.Max(1, Math.Min(64, _hex.PerRow / coO + huong));
        if (cot * coO == _hex.PerRow) return;
        _hex.DoiCoHangGiuHangTren(cot * coO);
        if (_pr.Hexdump is { CoCuaSo: true } wp) wp.Cot = cot;
        SyncHexBar();
        UpdateStatus();
        Bao("Hexdump columns: " + cot + ".");
    }

    /// <summary>Whether a cell differing from the reference by <paramref name="chenh"/> is coloured as
    /// changed: its direction passes the comparison kind (only increases / decreases) and the
    /// difference passes the reference tolerance.</summary>
    private bool ToTheoMode(OlsMap m, int r, int c, byte[]? moc, double chenh) =>
        _hex != null && _hex.LocChieuDoi(chenh > 0 ? 1 : chenh < 0 ? -1 : 0) != 0
        && (_hex.DungSaiMoc == 0 || m.Bit || m.NghichDao || VuotDungSaiOMap(m, r, c, _pr!.Image, moc, _hex.DungSaiMoc));

    /// <summary>Per point of the map's X (or Y) axis: +1 increased, -1 decreased, 0 unchanged against
    /// the reference; null without a reference or an axis stored in the image.</summary>
    private int[]? ChieuTrucMoc(OlsMap m, bool laX) => ChieuTrucMoc(_hex, m, laX);

    internal static int[]? ChieuTrucMoc(HexView? hex, OlsMap m, bool laX)
    {
        var a = laX ? m.X : m.Y;
        var goc = hex?.AnhMocSoSanh;
        if (hex == null || goc == null || !LaTrucRom(a)) return null;
        var anh = hex.Data;
        var kq = new int[a!.Count];
        for (int k = 0; k < a.Count; k++)
        {
            long o = a.Addr + (long)k * a.Buoc;
            if (o + a.Elem > anh.Length || o + a.Elem > goc.Length || hex.NgoaiMienMocLech(o, a.Elem)) break;
            double nay = Raw.Num(anh, (int)o, a.Elem, a.Be, a.Signed, a.Float), cu = Raw.Num(goc, (int)o, a.Elem, a.Be, a.Signed, a.Float);
            kq[k] = nay == cu ? 0 : hex.LocChieuDoi(nay < cu ? -1 : 1);
        }
        return kq;
    }

    /// <summary>Colour of axis label <paramref name="i"/>: the fall / rise colour when that point
    /// changed, else <paramref name="thuong"/>.</summary>
    private static Color MauNhanTruc(int[]? chieu, int i, Color thuong) =>
        chieu != null && i >= 0 && i < chieu.Length && chieu[i] != 0 ? (chieu[i] < 0 ? DkGiam : DkTang) : thuong;

    /// <summary>Whether grid cell (row, column) of the working table is selected; outside the value
    /// cells it is not, so a selection's outline is drawn at its edge.</summary>
    private bool KieuThanhChon(int hang, int cot) =>
        _table != null && hang >= 0 && cot >= 1 && hang < _table.RowCount && cot < _table.ColumnCount && _table[cot, hang].Selected;

    /// <summary>Marks on the axis rules pointing at the current cell's column and row.</summary>
    private void VeDauConTroBang(Graphics g, DataGridView t, int xMepPhai, int yVach)
    {
        var o = t.CurrentCell;
        if (o == null || o.ColumnIndex < 1 || !ReferenceEquals(t, _table)) return;
        int k = Math.Max(2, Ui.Dp(t, 4));
        using var but = new SolidBrush(WoMapChu);
        var cot = t.GetColumnDisplayRectangle(o.ColumnIndex, false);
        if (cot.Width > 0 && cot.Left >= xMepPhai)
        {
            int x = cot.Left + cot.Width / 2;
            g.FillPolygon(but, new[] { new Point(x - k, yVach - k), new Point(x + k, yVach - k), new Point(x, yVach) });
        }
        var hang = t.GetRowDisplayRectangle(o.RowIndex, false);
        if (hang.Height > 0)
        {
            int y = hang.Top + hang.Height / 2;
            g.FillPolygon(but, new[] { new Point(xMepPhai - k, y - k), new Point(xMepPhai - k, y + k), new Point(xMepPhai, y) });
        }
    }

    /// <summary>The cell texts of a pane in its view mode (Δ, %, ×1, Org, OrgOrg); null in the value
    /// modes, where the values themselves are shown, or when the reference is missing.</summary>
    private string[,]? ChuTheoKieu(MapPane p)
    {
        var m = p.Map;
        var anh = _pr?.Image;
        var cd = CheDoCua(p);
        if (m == null || anh == null || cd is CheDoXem.GiaTri or CheDoXem.SoSanh || (long)m.Addr + m.ByteLen > anh.Length) return null;
        byte[]? goc = cd == CheDoXem.OrgOrg ? _pr!.Original : Moc;
        double[,]? luoi = cd switch
        {
            CheDoXem.X1 => null,
            CheDoXem.Chenh => HienChenh.Chenh(m, goc, anh, true),
            CheDoXem.PhanTram => HienChenh.PhanTram(m, goc, anh, true, 999),
            _ => goc != null && (long)m.Addr + m.ByteLen <= goc.Length ? m.Read(goc) : null,
        };
        if (luoi == null && cd != CheDoXem.X1) return null;
        var chu = new string[m.Rows, m.Cols];
        for (int r = 0; r < m.Rows; r++)
            for (int c = 0; c < m.Cols; c++)
                chu[r, c] = cd == CheDoXem.X1 ? SoO(m.RawAt(anh, m.Cell(r, c)), 0)
                    : cd == CheDoXem.PhanTram ? SoO(luoi![r, c], 1) + "%"
                    : SoO(luoi![r, c], m.Precision);
        return chu;
    }

    /// <summary>Typing into a pane's cells is locked while its map cannot be edited.</summary>
    private bool KhoaGoO(MapPane p) => p.Map == null || LyDoSuaMap(p.Map) != null;

    /// <summary>A mouse drag in a map table selects by the map selection mode: the rectangle (the
    /// grid's own), consecutive cells in reading order, whole columns or whole rows.</summary>
    private void GanKieuChon(DataGridView t)
    {
        var neo = (r: -1, c: -1);
        t.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && (ModifierKeys & (Keys.Shift | Keys.Control)) == 0) neo = (e.RowIndex, e.ColumnIndex);
        };
        t.CellMouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || KieuChonMap == KieuChon.ChuNhat || neo.r < 0 || neo.c < 1 || e.RowIndex < 0 || e.ColumnIndex < 1) return;
            int cot = t.ColumnCount - 1;
            int r0 = Math.Min(neo.r, e.RowIndex), r1 = Math.Max(neo.r, e.RowIndex);
            int c0 = Math.Min(neo.c, e.ColumnIndex), c1 = Math.Max(neo.c, e.ColumnIndex);
            long k0 = Math.Min((long)neo.r * cot + neo.c, (long)e.RowIndex * cot + e.ColumnIndex);
            long k1 = Math.Max((long)neo.r * cot + neo.c, (long)e.RowIndex * cot + e.ColumnIndex);
            for (int r = 0; r < t.RowCount; r++)
                for (int c = 1; c < t.ColumnCount; c++)
                {
                    long k = (long)r * cot + c;
                    t[c, r].Selected = KieuChonMap switch
                    {
                        KieuChon.LienMach => k >= k0 && k <= k1,
                        KieuChon.Cot => c >= c0 && c <= c1,
                        _ => r >= r0 && r <= r1,
                    };
                }
        };
    }

    /// <summary>Ctrl+Shift+M in a map table: consecutive ↔ rectangle selection.</summary>
    private void DoiLienMachChuNhat()
    {
        KieuChonMap = KieuChonMap == KieuChon.LienMach ? KieuChon.ChuNhat : KieuChon.LienMach;
        Bao("Map selection: " + (KieuChonMap == KieuChon.LienMach ? "consecutive cells in reading order." : "rectangle."));
    }

    /// <summary>Hooks a map's 2d graph to the project's comparison: its changed-cell colours follow the
    /// comparison kind and tolerance of the hexdump, and Ctrl+Shift+wheel steps through the
    /// differences. The 3d surface draws the reference table SetMap gives it and needs no hook.</summary>
    private void GanSoSanhDoThi(DoThi2D doThi, Surface3D mat)
    {
        var hex = _hex;
        doThi.BoVe.NhayKhacThay = NhayKhacTheoCuaSo;
        doThi.BoVe.LocMauMap = (o, chieu) =>
        {
            if (hex.LocChieuDoi(chieu) == 0) return false;
            if (hex.DungSaiMoc == 0 || _cur is not { } m || m.Bit || m.NghichDao || m.Cols <= 0) return true;
            long k = o / Math.Max(1, m.Elem);
            return VuotDungSaiOMap(m, (int)(k / m.Cols), (int)(k % m.Cols), hex.Data, hex.AnhMocSoSanh, hex.DungSaiMoc);
        };
    }

    /// <summary>The bytes of an axis's points stored at <paramref name="addr"/> (the skipped bytes
    /// between points left out); null when they do not lie inside the image.</summary>
    internal static byte[]? DiemTruc(byte[]? anh, OlsAxis a, long addr)
    {
        if (anh == null || a.Count <= 0 || a.Elem <= 0 || addr < 0 || addr + a.DoDaiByte > anh.Length) return null;
        var kq = new byte[(long)a.Count * a.Elem];
        for (int k = 0; k < a.Count; k++) Array.Copy(anh, addr + (long)k * a.Buoc, kq, (long)k * a.Elem, a.Elem);
        return kq;
    }

    /// <summary>The axis points of a candidate frame; empty when it runs past the image.</summary>
    private static byte[] DiemTrucKhung(byte[] anh, OlsAxis t, long o) => DiemTruc(anh, t, o) ?? Array.Empty<byte>();
}
