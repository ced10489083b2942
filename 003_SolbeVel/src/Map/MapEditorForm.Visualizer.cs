using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Map window: hexdump window, table window and the map dialogs.
/// </summary>
internal sealed partial class MapEditorForm : Form
{
    /// <summary>Restore last selection: on the hexdump the previous byte selection, on the table window the cells remembered for that view.</summary>
    internal string TraVungChon()
    {
        if (_pr is null) return "Restore last selection — no project is open.";
        if (_page == 0)
        {
            if (_hex is null) return "Restore last selection — no project is open.";
            if (!_hex.TraVungTruoc()) return KHONG_CO_VUNG_NHO;
            return "Restore last selection: " + _hex.CacOChon().Count() + " cells selected again.";
        }
        DataGridView? bang = _table;
        if (bang is null || _cur is null) return "Restore last selection — no map is open.";
        // The table's current state is recorded before the remembered cells are read, so the
        // lookup works on the latest history for this view.
        GhiNhanBang(bang);
        LichSuChonBang lichSu = _lichSuBang.GetValue(bang, _ => new LichSuChonBang());
        if (lichSu.Nho is null || lichSu.Nho.Count == 0) return KHONG_CO_VUNG_NHO;
        var nho = lichSu.Nho;
        // The history is marked as shown before cells are selected again, so the selection changes
        // raised below are not taken as a new selection to remember.
        lichSu.An = false;
        bang.ClearSelection();
        foreach ((int hang, int cot) in nho)
        {
            // Column 0 of the table holds the row labels, so a remembered data column c sits in
            // grid column c + 1. Stored cells that no longer fit the grid, for example after the
            // map shrank, are skipped without an error, yet the reported count still includes
            // them.
            if (hang < bang.Rows.Count && cot + 1 < bang.Columns.Count)
                bang.Rows[hang].Cells[cot + 1].Selected = true;
        }
        bang.Invalidate();
        return "Restore last selection: " + nho.Count + " cells selected again.";
    }

    /// <summary>The open visualizer window, or nothing once it is closed.</summary>
    internal HopVisualizer? Visualizer
    {
        get { return _visualizer is { IsDisposed: false } ? _visualizer : null; }
    }

    /// <summary>Opens the visualizer for the current map and values, or brings the open one to the front.</summary>
    internal void MoVisualizer()
    {
        if (Visualizer is not null)
        { _visualizer!.Activate(); return; }
        HopVisualizer v = new();
        v.LayMap = () => (_cur, _vals);
        v.DaDoiDiem = VeLaiChamVisualizer;
        // Only the window still stored in _visualizer is cleared, so a late close event from an
        // older window cannot erase a newer one. The dots are then repainted so they disappear.
        v.FormClosed += (_, _) => { if (_visualizer == v) _visualizer = null; VeLaiChamVisualizer(); };
        _visualizer = v;
        if (HienVisualizerThay is not null) HienVisualizerThay(v);
        else
        {
            Rectangle vung = Screen.FromControl(this).WorkingArea;
            Point goc = PointToScreen(new Point(ClientSize.Width - v.Width - Ui.Dp(this, 24), ClientSize.Height - v.Height - Ui.Dp(this, 48)));
            // The clamp keeps the window inside the work area. Math.Max keeps the upper bound at
            // or above the lower one when the window is larger than the screen, which Math.Clamp
            // would otherwise reject.
            v.Location = new Point(Math.Clamp(goc.X, vung.Left, Math.Max(vung.Left, vung.Right - v.Width)), Math.Clamp(goc.Y, vung.Top, Math.Max(vung.Top, vung.Bottom - v.Height)));
            v.Show(this);
        }
        v.CapNhat();
        _wb.Log("Visualizer opened — open a recorded log file (.csv) and map its columns to the axes of the current map.");
    }

    /// <summary>Visualizer dot across every map view, just the old one's cells, and the new one's, even when that dot lies elsewhere now.</summary>
    private void VeLaiChamVisualizer()
    {
        if (IsDisposed) return;
        foreach (MapPane pane in _panes)
        {
            DataGridView? table = pane.Grid;
            if (table is null || table.IsDisposed || !table.IsHandleCreated) continue;
            // The old rectangle is invalidated first, so the dot is erased from where it was drawn
            // even when the new point lies outside the view or no longer exists.
            if (_chamVisualizer.TryGetValue(table, out Rectangle old)) table.Invalidate(old);
            Rectangle? now = VungChamVisualizer(table, pane.Map, pane.Vals);
            if (now is { } r) table.Invalidate(r);
        }
        // Views that have been disposed are dropped from the last-drawn rectangles, so the
        // dictionary does not grow as map windows close.
        foreach (DataGridView stale in _chamVisualizer.Keys.Where(t => t.IsDisposed).ToList()) _chamVisualizer.Remove(stale);
    }

    /// <summary>The rectangle around the visualizer dot on this view; nothing while there is no point or it lies outside the view.</summary>
    internal Rectangle? VungChamVisualizer(DataGridView t, OlsMap? m, double[,]? giaTri)
    {
        HopVisualizer? v = Visualizer;
        if (v is null || t is null || m is null || giaTri is null) return null;
        DiemMap? diem = v.DiemTren(m, giaTri);
        if (diem is null) return null;
        Point? tam = TamDiemTrenBang(t, diem.Value.Hang, diem.Value.Cot);
        if (tam is null) return null;
        int d = Ui.Dp(t, 5);
        // The box reaches one pixel past the dot's radius on each side and three pixels wider than
        // the diameter, so the ring and its antialiased edge are fully repainted. With d = 5 the
        // box is 13 by 13 pixels.
        return new Rectangle(tam.Value.X - d - 1, tam.Value.Y - d - 1, 2 * d + 3, 2 * d + 3);
    }

    /// <summary>Where the fractional cell lies on view t — floor plus the fraction within the cell — nothing while off the grid or the cell is not shown.</summary>
    internal static Point? TamDiemTrenBang(DataGridView? t, double hang, double cot)
    {
        if (t is null || !double.IsFinite(hang) || !double.IsFinite(cot)) return null;
        int hangThuc = (int)Math.Floor(hang), cotThuc = (int)Math.Floor(cot);
        // The check uses cotThuc + 1 because grid column 0 is the label column.
        if (hangThuc < 0 || cotThuc < 0 || hangThuc >= t.Rows.Count || cotThuc + 1 >= t.Columns.Count) return null;
        Rectangle o = t.GetCellDisplayRectangle(cotThuc + 1, hangThuc, false);
        // A cell scrolled out of view has an empty display rectangle, and then no dot is drawn.
        if (o.Width <= 0 || o.Height <= 0) return null;
        // The dot starts at the cell centre and moves by the fraction times the cell size. With
        // cot = 2.25 and a 40-pixel cell, it lands 10 pixels right of the centre of data column 2.
        int gx = o.X + o.Width / 2 + (int)Math.Round((cot - cotThuc) * o.Width);
        int gy = o.Y + o.Height / 2 + (int)Math.Round((hang - hangThuc) * o.Height);
        return new Point(gx, gy);
    }

    /// <summary>Visualizer dot on the view, red with a white ring.</summary>
    private void VeChamVisualizer(object? sender, PaintEventArgs e)
    {
        DataGridView t = (DataGridView)sender!;
        MapPane? pane = _panes.FirstOrDefault(x => x.Grid == t);
        Rectangle? o = pane is null ? null : VungChamVisualizer(t, pane.Map, pane.Vals);
        // Once there is nothing to draw, the view's entry is removed, so a later repaint does not
        // invalidate a rectangle that has already gone.
        if (o is null) { _chamVisualizer.Remove(t); return; }
        _chamVisualizer[t] = o.Value;
        Rectangle diem = Rectangle.Inflate(o.Value, -1, -1);
        // The smoothing mode is put back afterwards, so the rest of the view's painting does not
        // become antialiased.
        SmoothingMode ngayXua = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var ChaDo = new SolidBrush(Color.FromArgb(224, 32, 32))) e.Graphics.FillEllipse(ChaDo, diem);
        using (var vien = new Pen(Color.White, Math.Max(1f, Ui.Dp(t, 2)))) e.Graphics.DrawEllipse(vien, Rectangle.Inflate(diem, -1, -1));
        using (var ole = new Pen(Color.FromArgb(64, 0, 0))) e.Graphics.DrawEllipse(ole, diem);
        e.Graphics.SmoothingMode = ngayXua;
    }

    /// <summary>Delete Window: with a map window active it closes and deletes that map, else it only warns that the hexdump window stays open.</summary>
    internal void XoaCuaSo()
    {
        if (_pr is null) return;
        if (_page == 0 || _cur is null)
        {
            Bao("Delete Window — the hexdump window stays open; with a map window active this closes it and deletes its map.");
            return;
        }
        OlsMap map = _cur;
        XoaMapKhongHoi(new[] { map });
        // The log entry is written only when the map is really gone, which can fail if the delete
        // was cancelled or the project closed.
        if (_pr is not null && !_pr.Maps.Contains(map))
            _wb.Log($"Delete Window: \"{map.Name}\" — window closed, map deleted (Undo brings it back).");
    }

    /// <summary>Question of the delete answer box. One map: its name, size and element type. Several maps: "Do you really want to delete " + count + " maps?\n\n" followed by one line per map (hex report address given the hexdump base + " " + name), sorted by address.</summary>
    internal string CauHoiXoaMap(IList<OlsMap> maps)
    {
        if (maps.Count == 1)
        {
            OlsMap m = maps[0];
            // For type 5 rows and columns swap places in the size shown, so the question always
            // reads columns by rows.
            int cs = m.Type == 5u ? m.Rows : m.Cols;
            int hs = m.Type == 5u ? m.Cols : m.Rows;
            string kieu = m.Bit ? "1 Bit" : m.Elem * 8 + " Bit" + (m.Float ? " Float" : "");
            return $"Are you sure that you want to delete this map?\n{m.Name}: {cs}x{hs} ({kieu})";
        }
        var cau = new System.Text.StringBuilder("Do you really want to delete " + maps.Count + " maps?\n\n");
        foreach (OlsMap m in maps.OrderBy(x => x.Addr))
            cau.Append(((long)(_img?.BaseAddr ?? 0u) + m.Addr).ToString("X")).Append(' ').Append(m.Name).Append('\n');
        return cau.ToString();
    }

    /// <summary>Routed through <see cref="HoiXoaMapThay"/> for the test suite and the <c>TatHoiXoaMap</c> general preference; the answer box's own "Do not show this dialog again" checkbox writes it back. Never remembered when declined.</summary>
    private DialogResult HoiXoaMap(IList<OlsMap> maps)
    {
        string cau = CauHoiXoaMap(maps);
        if (HoiXoaMapThay is not null) return HoiXoaMapThay(cau);
        // When the preference turns the question off, every delete goes ahead at once.
        if (CauHinh.HienTai.TatHoiXoaMap) return DialogResult.Yes;
        using HopXoaMap hop = new(cau, maps.Count > 1);
        DialogResult ketQua = HopXoaMapThay is not null ? HopXoaMapThay(hop) : hop.ShowDialog(this);
        // The "do not show again" choice is saved only when the user answers Yes. It is saved on a
        // copy of the settings, so the live settings object is never changed in place.
        if (ketQua == DialogResult.Yes && hop.KhongHienLai.Checked)
        {
            CauHinh cfg = CauHinh.HienTai.BanSao();
            cfg.TatHoiXoaMap = true;
            CauHinh.Luu(cfg);
        }
        return ketQua;
    }

    /// <summary>Maps lying wholly or partly inside the current byte selection, in address order.</summary>
    internal List<OlsMap> MapTrongVungChon()
    {
        var danh = new List<OlsMap>();
        if (_pr is null || _hex is null) return danh;
        List<(long Dau, long Cuoi)> doan = _hex.CacDoanChonByte();
        if (doan.Count == 0) return danh;
        foreach (OlsMap m in _pr.Maps.OrderBy(x => x.Addr))
        {
            // A map with no length still counts as one byte, so it can be hit by a selection. The
            // test is an inclusive overlap between ranges.
            long dau = m.Addr, cuoi = m.Addr + Math.Max(1, m.ByteLen) - 1;
            if (doan.Any(d => dau <= d.Cuoi && cuoi >= d.Dau)) danh.Add(m);
        }
        return danh;
    }

    /// <summary>Delete selected maps: on the hexdump window all maps lying wholly or partly inside the byte selection; on the table window it only reports that it works on the hexdump selection.</summary>
    internal void XoaMapTrongVungChon()
    {
        if (_page != 0) { Bao("Delete selected maps — works on the hexdump selection."); return; }
        List<OlsMap> danh = MapTrongVungChon();
        if (danh.Count == 0)
        {
            Bao(_hex is not null && _hex.VungChon.HasValue
                ? "Delete selected maps — no map lies in the selection."
                : "Delete selected maps — nothing is selected in the hexdump.");
            return;
        }
        DeleteMaps(danh);
    }

    private static ToolStripMenuItem MucChuaCo(string ten, string lyDo)
        => new(ten) { Enabled = false, ToolTipText = lyDo };

    /// <summary>Name of the version open in the editor, or nothing.</summary>
    private string? TenVersionDangMo()
    {
        if (_pr is null || _pr.VersionMo < 0 || _pr.VersionMo >= _pr.Versions.Count) return null;
        return _pr.Versions[_pr.VersionMo].Name;
    }

    /// <summary>Per-element export plan of the open container when the image has its length, else one block over the whole image.</summary>
    private DinhDang.XuatTheoElement KeHoachXuat(byte[]? anh)
        => _img is not null && _img.Image?.Length == anh?.Length
            ? _img.KeHoachXuat()
            : DinhDang.XuatTheoElement.MotKhoi(anh?.Length ?? 0, _img?.BaseAddr ?? 0);

    /// <summary>Export file window: file type, zip, byte split and downsizing, given what the open project offers.</summary>
    private ThietLapXuat? HoiDinhDangXuat()
    {
        byte[]? anh = _img?.Image ?? _pr?.Image;
        if (anh is null || anh.Length == 0) { Bao("No project is open."); return null; }
        BoiCanhXuat boi = new()
        {
            CoAnh = anh.Length,
            TenGoc = XuatFileLoi.TenVanBan(_img?.VanBan?.Loai),
            VungChonHex = _hex?.VungChon,
            LaOls = _hs is not null,
            TrangThaiChecksum = TrangThaiCsXuat(),
            CoHoanDuong = HoanDuong.Bat,
            LyDoKhongIni = _pr?.ThuocTinh is null ? "This project has no readable Project properties" + (string.IsNullOrEmpty(_pr?.LyDoThuocTinh) ? " (only .ols files have them)." : " — " + _pr!.LyDoThuocTinh) : null,
            LyDoKhongMaps = _pr?.BanGhiMap is null ? (_pr is null ? "This project has no map definitions (only .ols files have them)." : "The map list of this project could not be read record by record — " + _pr.LyDoDanhSachMap) : null,
        };
        // plans element by element — LSB/MSB file pairs need these bits
        XuatFileLoi.GanElement(boi, KeHoachXuat(anh));
        // tests answer the export window themselves
        if (HopXuatFileThay is not null) return HopXuatFileThay(boi);
        using HopXuatFile hop = new(boi);
        return hop.ShowDialog(this) == DialogResult.OK ? hop.ThietLap : null;
    }

    private void XuatFile()
    {
        if (!HoiSuaChecksumKhiXuat()) return; // cancelled, nothing written
        DuAnMo? nguonDa = _duAn;
        // The source is snapshotted before any dialog opens, because the user may switch projects
        // or versions while a dialog is modal. Each later nguonOn() check stops the export instead
        // of writing a different image.
        Func<bool> nguonOn = ChotNguonXuat();
        ThietLapXuat? tl = HoiDinhDangXuat();
        if (tl is null) return;
        if (!nguonOn()) { Bao(CAU_NGUON_XUAT_DOI); return; }
        (string goc, string ten, string tieuDe) = TrongDuAn(nguonDa,
            () => { string g = Path.GetFileNameWithoutExtension(_pr?.Path ?? _img?.Path ?? ""); return (g, XuatFileLoi.TenFile(g, TenVersionDangMo(), tl.Dong), _img?.Label)!; });
        string? tenA = null, tenB = null;
        if (tl.Dong.HaiFile)
        {
            // side A is the low stream with its own dialog; the pair may not match, nor may the source change while a dialog is open
            tenA = HoiTenLuu("Export file — Low", "All Low-Byte-Files (*.*)|*.*", goc + " low.bin");
            if (tenA is null) return;
            if (!nguonOn()) { Bao(CAU_NGUON_XUAT_DOI); return; }
            while (true)
            {
                tenB = HoiTenLuu("Export file — High", "All High-Byte-Files (*.*)|*.*", goc + " high.bin");
                if (tenB is null) return;
                if (!nguonOn()) { Bao(CAU_NGUON_XUAT_DOI); return; }
                // The two file names are compared as full paths without regard to case, because
                // the Windows file system ignores case. Otherwise both halves could end up in the
                // same file.
                if (!string.Equals(Path.GetFullPath(tenA), Path.GetFullPath(tenB), StringComparison.OrdinalIgnoreCase)) break;
                Bao("Please enter a filename for the second file that is not equal to the first file.");
            }
        }
        else
        {
            tenA = HoiTenLuu("Export file", tl.Zip ? "ZIP (*.zip)|*.zip|All files (*.*)|*.*" : tl.Dong.BoLoc, tl.Zip ? ten + ".zip" : ten);
            if (tenA is null) return;
            if (!nguonOn()) { Bao(CAU_NGUON_XUAT_DOI); return; }
        }
        Func<string, bool> hoi = cau => MessageBox.Show(this, cau, "Export file — " + tieuDe, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        string? loi = GhiXuat(tl, tenA, tenB, hoi, hoi, true, nguonDa);
        if (loi is not null) Bao(loi);
    }

    /// <summary>Save name of the export, through the save file dialog.</summary>
    private string? HoiTenLuu(string tieuDe, string loc, string ten)
    {
        if (ChonTenXuatThay is not null) return ChonTenXuatThay(tieuDe, loc, ten);
        using SaveFileDialog dlg = new() { Title = tieuDe, Filter = loc, FileName = ten };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>Snapshots the export source — project, image, their bytes and the open version. The returned delegate tells whether the window still shows that same source.</summary>
    private Func<bool> ChotNguonXuat()
    {
        DuAnMo? source = _duAn; OlsProject? project = _pr; LoadedImage? image = _img;
        byte[]? data = _pr?.Image; byte[]? imageData = _img?.Image; int version = _pr?.VersionMo ?? -1;
        // The check compares references, not contents. Any replaced project, image, byte array or
        // open version counts as a changed source.
        return () => !IsDisposed && !Disposing && source is not null && project is not null && _cacDuAn.Contains(source)
            && TrongDuAn(source, () => ReferenceEquals(_pr, project) && ReferenceEquals(_img, image)
                && ReferenceEquals(_pr?.Image, data) && ReferenceEquals(_img?.Image, imageData)
                && _pr!.VersionMo == version);
    }
}
