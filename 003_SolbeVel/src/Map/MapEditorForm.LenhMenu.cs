using System.Globalization;
using System.Text;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>The handlers of the Edit, View, Selection, Find and Window menus. Most forward to the
/// working methods of the form, through the menu's closure object where it has them.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>The closure object with only this form set: enough for the commands that do not
    /// refresh menu items.</summary>
    private mj Mj => new() { epn = this };

    /// <summary>Time and cell of the last "Cursor position as origin", for the double press.</summary>
    private (long Luc, long O) _gocLanTruoc = (long.MinValue, -1);

    // ---- Edit ----

    /// <summary>Value + 1 / − 1 on the selected cells of the active window.</summary>
    private void CongMotGia() => BuocGia(+1);
    private void TruMotGia() => BuocGia(-1);

    private void BuocGia(int huong)
    {
        if (_page == 0) BumpHex(huong);
        else if (_cur != null) GridBump(huong);
        else Bao("Value " + (huong > 0 ? "+ 1" : "- 1") + " — no map is open.");
    }

    /// <summary>Change relative (%) in the active window, as the % key.</summary>
    private void DoiTuongDoi() => DoChangeRelative(null);

    /// <summary>Again: runs the last value edit (change absolute / relative, in-place edit, smooth,
    /// interpolate) once more.</summary>
    private void DoAgain()
    {
        if (_lanCuoi == null) { Bao("Again — no edit to repeat yet."); return; }
        try
        {
            _lanCuoi();
            _wb.Log("Again: " + _tenLanCuoi);
        }
        // The write lock or the licence refused the edit; the reason has been shown.
        catch (KhoaGhiException) { }
    }

    /// <summary>Inplace Edit: the editor on the hexdump cursor cell, or on the current table cell.</summary>
    private void DoSuaTaiCho()
    {
        if (_page == 0) { MoSuaTaiChoHex(); return; }
        if (_table?.CurrentCell == null || _cur == null) { Bao("Inplace Edit — no map cell is selected."); return; }
        if (_table.ReadOnly) { Bao("Inplace Edit — " + (LyDoSuaMap(_cur) ?? "the table is read-only in this view mode.")); return; }
        _table.Focus();
        _table.BeginEdit(true);
    }

    /// <summary>Delete map: the map at the hexdump cursor, after the usual question.</summary>
    private void XoaMapTaiConTro()
    {
        OlsMap? m = MapTaiConTro;
        if (m == null) { Bao("Delete map — " + CAN_MAP); return; }
        DeleteMaps(new[] { m });
    }

    /// <summary>Close all map windows of every open project; the hexdump windows stay.</summary>
    private void DongMoiCuaSoMap()
    {
        int dong = 0;
        foreach (var d in _cacDuAn.ToList())
            TrongDuAn(d, () =>
            {
                if (_pr == null || _panes.Count == 0) return;
                dong += _panes.Count;
                if (ReferenceEquals(d, _duAn) && _dangTam == 0) CloseMap();
                else { CloseAllPanes(); ClearWorkingMap(); }
            });
        Bao(dong == 0 ? "Close all map windows — no map window is open." : "Closed " + dong + " map window(s); the hexdump windows stay open.");
    }

    /// <summary>Makes the hexdump window of the working project the active window.</summary>
    private void KichHoatCuaSoHex()
    {
        if (_pr == null) { Bao("Activate Hexdump window — no project is open."); return; }
        ShowPage(0);
        _vung?.KichHoat(_wHex);
        _hex?.Focus();
    }

    /// <summary>Copy map: the open map in a map window, else the map at the hexdump cursor.</summary>
    private void ChepMapHienTai() => Bao(ChepMapCua(_page != 0 && _cur != null ? _cur : MapTaiConTro));

    /// <summary>Copy map from the hexdump menu: the map at the cursor.</summary>
    private string ChepMapChuan() => ChepMapCua(MapTaiConTro);

    /// <summary>
    /// Puts the map on the clipboard as a standard map block: its record as stored in the .ols file,
    /// then its folder, its cell bytes and the bytes of its axes in the image — what Paste map reads.
    /// </summary>
    private string ChepMapCua(OlsMap? m)
    {
        if (m == null) return "Copy map — " + CAN_MAP;
        var bg = BanGhiCua(m);
        if (bg == null) return "Copy map — \"" + m.Name + "\" is not defined in the .ols file; only maps read from the file carry a map record to copy.";
        uint phien = BitConverter.ToUInt32(_hs!.Tho, 16);
        if (OlsDanhSachMap.DocMotBanGhi(_hs.Tho, bg.ViTri, phien, out var lyDo, out int cuoi) == null || cuoi <= bg.ViTri)
            return "Copy map — the record of \"" + m.Name + "\" cannot be read: " + lyDo;
        var img = _pr!.Image;
        byte[] Doan(long tu, long dai) => tu >= 0 && dai > 0 && tu + dai <= img.Length ? img.AsSpan((int)tu, (int)dai).ToArray() : [];
        byte[] Truc(TrucOlsGhi? t, OlsAxis? a) => KhoiMapChuan.TrucTrongAnh(t!) && a != null ? Doan(t!.DiaChi, a.DoDaiByte) : [];
        using var ra = new MemoryStream();
        var w = new BinaryWriter(ra);
        w.Write(0u);
        // The twelve bytes before the record are not read back; they stay zero.
        w.Write(new byte[12]);
        w.Write(_hs.Tho, bg.ViTri, cuoi - bg.ViTri);
        foreach (var chuoi in new[] { Encoding.Latin1.GetBytes(DuongDanThuMuc(m)), Doan(m.Addr, m.ByteLen), Truc(bg.X, m.X), Truc(bg.Y, m.Y) })
        { w.Write((uint)chuoi.Length); w.Write(chuoi); }
        w.Flush();
        byte[] khoi = ra.ToArray();
        BitConverter.GetBytes((uint)(khoi.Length - 4)).CopyTo(khoi, 0);
        // A layout the paste cannot read back is not offered.
        if (KhoiMapChuan.Doc(khoi) == null) return "Copy map — the record layout of this .ols version (" + phien + ") cannot be pasted.";
        var d = new DataObject();
        d.SetText(m.Name);
        d.SetData(KhoiMapChuan.TEN, new MemoryStream(khoi));
        DatClipboard(d, "Copied map \"" + m.Name + "\" — paste it in a hexdump with Paste (Ctrl+V).");
        return "Copied map \"" + m.Name + "\" (definition, values and axis points).";
    }

    /// <summary>The record of a map read from the open .ols file, or null.</summary>
    private BanGhiMapOls? BanGhiCua(OlsMap m)
        => _hs != null && _hs.LaMapTrongFile(m) ? _pr?.BanGhiMap?.FirstOrDefault(b => b.ViTri == m.RecordAt) : null;

    /// <summary>Copy axes: the X and / or Y axis of the current map as a map information block
    /// (name and unit only with <paramref name="chiChu"/>, else the full axis description).</summary>
    private void ChepTruc(bool x, bool y, bool chiChu)
    {
        string ten = "Copy " + (x && y ? "both axes" : x ? "X axis" : "Y axis") + (chiChu ? " (Text only)" : "");
        OlsMap? m = _page != 0 && _cur != null ? _cur : MapTaiConTro;
        if (m == null) { Bao(ten + " — " + CAN_MAP); return; }
        var bg = BanGhiCua(m);
        if (bg == null) { Bao(ten + " — \"" + m.Name + "\" is not defined in the .ols file; only maps read from the file carry an axis record."); return; }
        var ngCanh = new qn { f = _hs!.Tho, v = BitConverter.ToUInt32(_hs.Tho, 16), chiChu = chiChu };
        string? ly = null;
        byte[]? Mot(bool co, OlsAxis? a, TrucOlsGhi? t, string tenTruc)
        {
            if (!co || ly != null) return null;
            if (a == null || t == null) { ly = "the map has no " + tenTruc + " axis"; return null; }
            var b = TrucRaClipboard(a, t, out var loi, ref ngCanh);
            if (b == null) ly = tenTruc + " axis: " + loi;
            return b;
        }
        byte[]? bx = Mot(x, m.X, bg.X, "X"), by = Mot(y, m.Y, bg.Y, "Y");
        byte[]? khoi = ly == null ? KhoiTrucChuan.Ghi(bx, by, !chiChu) : null;
        if (khoi == null) { Bao(ten + " — " + (ly ?? "the axis block could not be built") + ". Nothing copied."); return; }
        var d = new DataObject();
        d.SetText(string.Join("\t", new[] { x ? m.X : null, y ? m.Y : null }.Where(a => a != null).Select(a => a!.Name + " [" + a.Unit + "]")));
        d.SetData(KhoiTrucChuan.TEN, new MemoryStream(khoi));
        DatClipboard(d, ten + ": \"" + m.Name + "\" copied.");
    }

    /// <summary>Remove row / column: the dialog lists the rows or columns with the error a linear
    /// rebuild would make; the chosen one is removed, the others move up, and the freed edge line
    /// is extrapolated at the new axis value. Values and axis are written as undoable edits.</summary>
    private void DoBoHangCot()
    {
        const string TEN = "Remove row / column";
        if (_page == 0 || _cur == null || _vals == null || _pr == null) { Bao(TEN + " — open a map window first."); return; }
        var m = _cur;
        if (m.Float || m.Bit || m.Elem is not (1 or 2 or 4)) { Bao(TEN + " — not available for float and bit maps."); return; }
        if (LyDoSuaMap(m) is { } khoa) { Bao(TEN + " — " + khoa); return; }
        double[,] hien = (double[,])_vals.Clone();
        double[] Truc(bool hang)
        {
            var a = hang ? m.Y : m.X;
            int n = hang ? m.Rows : m.Cols;
            return a?.Values is { } v && v.Length == n ? v : Enumerable.Range(0, n).Select(i => (double)i).ToArray();
        }
        var duAn = _duAn; var chot = ChotNguonSua();
        using var hop = new HopBoHangCot(hang => BoHangCot.ThongKe(hien, Truc(hang), hang));
        if ((HopBoHangCotThay != null ? HopBoHangCotThay(hop) : hop.ShowDialog(this)) != DialogResult.OK) return;
        if (!KiemNguonSua(duAn, chot, TEN)) return;
        var (boHang, chiSo, lenTrai, trucMoi) = hop.KetQua;
        var truc = boHang ? m.Y : m.X;
        if (truc == null || truc.DataSrc != 1 || truc.Nhung || truc.Float || truc.Elem is not (1 or 2 or 4) || truc.Factor == 0
            || (long)truc.Addr + truc.DoDaiByte > _pr.Image.Length)
        { Bao(TEN + " — the " + (boHang ? "Y" : "X") + " axis is not stored in the image as integers, so the new axis value cannot be written."); return; }
        var img = _pr.Image;
        var tho = new long[m.Rows, m.Cols];
        for (int r = 0; r < m.Rows; r++)
            for (int c = 0; c < m.Cols; c++) tho[r, c] = (long)m.RawAt(img, m.Cell(r, c));
        var trucTho = Enumerable.Range(0, truc.Count).Select(i => DocSoTho(img, truc.Addr + (long)i * truc.Buoc, truc.Elem, truc.Be, truc.Signed)).ToArray();
        var (min, max) = GioiHanTho(m.Elem, m.Signed);
        try
        {
            var (tho2, truc2) = BoHangCot.Bo(tho, trucTho, boHang, chiSo, lenTrai,
                (long)Math.Round((trucMoi - truc.Offset) / truc.Factor), min, max);
            var (tMin, tMax) = GioiHanTho(truc.Elem, truc.Signed);
            var trucByte = new byte[truc.DoDaiByte];
            Buffer.BlockCopy(img, (int)truc.Addr, trucByte, 0, trucByte.Length);
            for (int i = 0; i < truc2.Length; i++) GhiSoTho(trucByte, i * truc.Buoc, truc.Elem, truc.Be, Math.Max(tMin, Math.Min(tMax, truc2[i])));
            SnapshotRaw(truc.Addr, trucByte.Length);
            if (!GhiTho(truc.Addr, trucByte)) return;
            AfterImageEdit(truc.Addr, trucByte.Length);
            for (int i = 0; i < truc2.Length; i++) truc.Values[i] = truc.Factor * truc2[i] + truc.Offset;
            Snapshot();
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++) _vals[r, c] = m.VatLy(tho2[r, c]);
            Commit();
        }
        catch (InvalidOperationException ex) when (ex is not KhoaGhiException) { Bao(TEN + " — " + ex.Message); return; }
        catch (KhoaGhiException) { return; }
        _wb.Log(m.Name + ": " + TEN + " — " + (boHang ? "row " : "column ") + (chiSo + 1) + " removed, new edge axis value " + BoHangCot.ChuTruc(trucMoi) + ".");
        Bao(TEN + ": " + (boHang ? "row " : "column ") + (chiSo + 1) + " of \"" + m.Name + "\" removed (Ctrl+Z undoes it).");
    }

    private static (long Min, long Max) GioiHanTho(int elem, bool coDau)
        => coDau ? (-(1L << (elem * 8 - 1)), (1L << (elem * 8 - 1)) - 1) : (0, (1L << (elem * 8)) - 1);

    private static long DocSoTho(byte[] b, long p, int elem, bool be, bool coDau)
    {
        ulong u = 0;
        for (int k = 0; k < elem; k++) u |= (ulong)b[p + (be ? elem - 1 - k : k)] << (8 * k);
        int bit = elem * 8;
        return coDau && (u >> (bit - 1) & 1) != 0 ? (long)u - (1L << bit) : (long)u;
    }

    private static void GhiSoTho(byte[] b, long p, int elem, bool be, long v)
    {
        for (int k = 0; k < elem; k++) b[p + (be ? elem - 1 - k : k)] = (byte)(v >> (8 * k));
    }

    // ---- View ----

    /// <summary>Percent && Co.: the menu keys of the number modes of the active window.</summary>
    private void DatCheDoSo(string khoa)
    {
        CheDoXem? cd = khoa switch
        {
            "Percent" => CheDoXem.PhanTram,
            "Delta" => CheDoXem.Chenh,
            "Org1" => CheDoXem.X1,
            "Org0" => CheDoXem.Org,
            "OrgOrg1" => CheDoXem.OrgOrg,
            _ => null,
        };
        if (cd is not { } c) return;
        if (LyDoKhongCheDo(c) is { } lyDo) { Bao(lyDo); return; }
        BamCheDo(c);
    }

    /// <summary>View toggles: "Marker" marks the map at the cursor (every project), "StatusLine"
    /// shows or hides the status bar.</summary>
    private void DaoCheDoXem(string khoa)
    {
        switch (khoa)
        {
            case "Marker": DatDanhDauMap(!_danhDauMap); break;
            case "StatusLine": if (_status != null) _status.Visible = !_status.Visible; break;
        }
    }

    /// <summary>Moves the row start of the hexdump by <paramref name="huong"/> cells.</summary>
    private void DichGocHex(int huong)
    {
        if (_hex == null || _pr == null) return;
        _hex.Goc = _hex.Goc + (long)huong * _hex.Elem;
        SyncHexBar();
        Bao("Row start: " + _hex.StartAddress + ".");
    }

    /// <summary>Cursor position as origin; pressed twice quickly on a cell holding n, skips n cells
    /// after it and selects the next n.</summary>
    private void DatGocTheoOKong()
    {
        if (_hex == null || _pr == null) return;
        long o = _hex.CursorOffset, bay = Environment.TickCount;
        bool lanHai = _gocLanTruoc.O == o && bay - _gocLanTruoc.Luc <= SystemInformation.DoubleClickTime;
        _gocLanTruoc = lanHai ? (long.MinValue, -1) : (bay, o);
        if (!lanHai)
        {
            _hex.Goc = o;
            SyncHexBar();
            Bao("Row start: " + _hex.StartAddress + " (the cursor cell).");
            return;
        }
        long n = (long)_hex.NumAt(o, false);
        long tu = o + (1 + n) * _hex.Elem, den = tu + n * _hex.Elem - 1;
        if (n <= 0 || den >= _pr.Image.Length) { Bao("Cursor position as origin — the cell holds " + n + "; no " + n + " cells to select after it."); return; }
        _hex.Chon(tu, den);
        Bao("Skipped " + n + " cells, selected the next " + n + ".");
    }

    /// <summary>More / fewer hexdump columns.</summary>
    private void ColHexEx() => DoiCotHex(+1);
    private void ColHexVe() => DoiCotHex(-1);

    /// <summary>Differences ▸ first / previous / next / last in the active window.</summary>
    private void ToiSaiKhacDT_Dau() => Mj.OnJumpOtherSame();
    private void ToiSaiKhacDT_TruocConTro() => Mj.OnJumpOtherPrevious();
    private void ToiSaiKhacDT_SauConTro() => Mj.OnJumpOtherNext();
    private void ToiSaiKhacDT_Cuoi() => Mj.OnJumpOtherSecond();

    private void PhongToCuaSo() => Mj.OnZoomIn();
    private void ThuNhoCuaSo() => Mj.OnZoomOut();
    private void DoTimMap() => Mj.OnDetectMap();
    private void HoTroChonBlock() => Mj.OnSelectionHelp();

    // ---- Selection ----

    private void ChonOCon() => Mj.OnSelectCursor();
    private void ChonHangCon() => Mj.OnSelectRow();
    private void ChonCotCon() => Mj.OnSelectColumn();
    private void ChonManHinh() => Mj.OnSelectScreen();
    private void DaoManHinh() => Mj.OnInvertScreen();
    private void SelectionTuClipboard() => Mj.OnSelectFromClipboard();
    private void ChonKhong() => Mj.OnSelectNothing();
    private void ChonBoLanTruoc() => Mj.OnReportSelection();
    private void ChonDauTaiConTro() => Mj.OnSetSelectionStart();
    private void ChonCuoiTaiConTro() => Mj.OnSetSelectionEnd();

    // ---- Find ----

    private void TiepTuc() => Mj.OnFindNext();
    private void TimLui() => Mj.OnFindPrevious();
    private void ChuyenConTroMapTruoc() => Mj.OnPreviousMap();
    private void ChuyenConTroMapSau() => Mj.OnNextMap();
    private void ChuyenDenChuThichTruoc() => Mj.OnPreviousNote();
    private void ChuyenDenChuThichSau() => Mj.OnNextNote();
    private void TimMarker(bool truoc) { if (truoc) Mj.OnPreviousMarker(); else Mj.OnNextMarker(); }

    // ---- Window ----

    private void DaoCheDoTab() => Mj.OnToggleTabs();
    /// <summary>Split the tab group: below (<paramref name="doc"/> false) or to the right.</summary>
    private void TachCuaSo(bool doc) { if (doc) Mj.OnSplitVertical(); else Mj.OnSplitHorizontal(); }
    private void PhongToHet() => Mj.OnMaximize();
    private void XepChong() => Mj.OnCascade();
    private void XepNgang() => Mj.OnTileHorizontal();
    private void XepDoc() => Mj.OnTileVertical();
    private void AnHienCuaSoLeo() => Mj.OnToggleFloating();
    private void ChieuBaOT() => Mj.OnOpenTriView();
    private void ChuyenTroLy() => Mj.OnToggleAssistant();
}
