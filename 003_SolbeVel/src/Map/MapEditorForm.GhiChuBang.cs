using System.Diagnostics;
using System.Text.Json;
using BeltaNix.App;
using BeltaNix.Licence;
using static BeltaNix.App.EditorLoi2D;
using SolbeVel;

namespace SolbeVel.Map;

/// <summary>
/// The map editor: the map tree and the selected map, shown as a table with the map's
/// notes framed over its cells.
/// </summary>
internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// The left of the visible column letters of <paramref name="c"/> — a label above it
    /// relative the cell, not an absolute screen position: the table scrolls, and a label
    /// saved in absolute terms would desert its column the moment it does.
    /// </summary>
    private static int XMepCot(DataGridView t, long c)
    {
        // Column 0 is the X/T label column, so a first scrolling column below 1 or a table with
        // fewer than two columns has no map column to measure from.
        int d0 = t.FirstDisplayedScrollingColumnIndex;
        if (d0 < 1 || t.Columns.Count < 2)
        {
            // the empty table's header spans the whole width
            return 0;
        }

        // The pixel right edge of the frozen label column, minus the part of the first scrolled
        // column already scrolled out of view, is where the first visible map column starts.
        long pos = t.GetColumnDisplayRectangle(0, false).Right - t.FirstDisplayedScrollingColumnHiddenWidth;
        // Table column c + 1 holds map column c. The two loops walk from the first visible column
        // to it, forward or backward. For example, with d0 = 3 and c = 4, lo = 5, so the Width of
        // column 3 and column 4 is added.
        long lo = c + 1, hi = d0;
        for (long i = hi; i < lo; i++)
        {
            // A column past the end of the table adds no width, so a label for a column that does
            // not exist stays at the last edge.
            pos += i < t.Columns.Count ? t.Columns[(int)i].Width : 0;
        }

        for (long i = lo; i < hi; i++)
        {
            pos -= t.Columns[(int)i].Width;
        }

        // Clamped so that the cast to int cannot overflow when the target lies far off screen; the
        // label is simply drawn out of view.
        return (int)Math.Clamp(pos, -100000, 100000);
    }

    /// <summary>The bottom of row <paramref name="r"/> of the visible rows — relative the row.</summary>
    private static int YMepHang(DataGridView t, long r)
    {
        // Returns -1 when no row is displayed, for example on an empty table, and the label then
        // rests on the header line.
        int d0 = t.FirstDisplayedScrollingRowIndex;
        if (d0 < 0)
        {
            return t.ColumnHeadersHeight;
        }

        // Every row is assumed to share the height of the first visible row, so rows above the
        // view get negative positions instead of an exception from GetRowDisplayRectangle.
        long pos = t.GetRowDisplayRectangle(d0, false).Y + (r - d0) * t.Rows[d0].Height;
        return (int)Math.Clamp(pos, -100000, 100000);
    }

    /// <summary>
    /// The table row/col in which a map's memory bytes lie — the physical row the format
    /// puts them in (GuongHang/GuongCot mirror it again when displaying). Reversed(ers) are
    /// mirrored per their flag.
    /// </summary>
    internal static (long Row, long Col) MepHien(OlsMap m, long p, long l)
    {
        // In column direction the memory offset p counts along rows and l along columns, so the
        // pair is returned swapped as (l, p).
        if (m.ColumnDir)
        {
            if (m.GuongHang)
            {
                // The mirror uses Rows - 1 - p, so a p of 0 maps to the last row.
                p = m.Rows - 1 - p;
            }

            if (m.GuongCot)
            {
                l = m.Cols - 1 - l;
            }

            return (l, p);
        }

        if (m.GuongCot)
        {
            p = m.Cols - 1 - p;
        }

        if (m.GuongHang)
        {
            l = m.Rows - 1 - l;
        }

        return (p, l);
    }

    /// <summary>
    /// Draws a frame around every note's cells so the extent of a multi-cell one is legible
    /// without opening it. Clipped to the cells themselves — the header rows, and the
    /// X/T axis columns, belong to fixed labels, and a rectangle cut by them reads as broken.
    /// </summary>
    private void VeVienGhiChuBang(Graphics g, DataGridView t, OlsMap m, int xDauO)
    {
        // With no project there are no notes, and nothing is drawn.
        var ghiChu = _pr?.GhiChu;
        if (ghiChu == null || ghiChu.Count == 0 || m == null || t.Rows.Count == 0)
        {
            return;
        }

        int rows = m.Rows;
        int cols = m.Cols;
        // n is the length of one run of consecutive addresses: a column in column direction,
        // otherwise a row. The Max(1, …) keeps it non-zero for a map with no rows or columns.
        long n = m.ColumnDir ? Math.Max(1, rows) : Math.Max(1, cols);
        // The caller's clip is saved and restored in finally, so the grid's own painting after
        // this call is not cut to the cell area.
        Region? zonaCu = g.Clip;
        g.SetClip(new Rectangle(xDauO, t.ColumnHeadersHeight,
            Math.Max(0, t.ClientSize.Width - xDauO), Math.Max(0, t.ClientSize.Height - t.ColumnHeadersHeight)));
        try
        {
            foreach (var gc in ghiChu)
            {
                // A note whose address range does not touch this map yields null and is skipped.
                var khoang = KhoangOGhiChu(m, gc.Dau, gc.Cuoi);
                if (khoang == null)
                {
                    continue;
                }

                // A marker is drawn as dashed line segments, one per run, while any other note
                // gets the outline of the whole selected area.
                var doan = gc.LaMarker
                    ? VienGhiChu.TungDong(khoang.Value.Item1, khoang.Value.Item2, n)
                    : VienGhiChu.VungChon(khoang.Value.Item1, khoang.Value.Item2, n);
                if (gc.LaMarker)
                {
                    using var but = new Pen(VangGhiChu) { DashPattern = [3, 3] };
                    foreach (var (hang1, cot1, hang2, cot2) in doan)
                    {
                        var (x1, y1) = als(hang1, cot1, m, t);
                        var (x2, y2) = als(hang2, cot2, m, t);
                        g.DrawLine(but, x1, y1, x2, y2);
                    }

                    continue;
                }

                // The frame colour comes from the note itself only when CoDau is 1; every other
                // value falls back to the note yellow.
                using var khungVe = new SolidBrush(gc.CoDau == 1 ? MiroviaTheme.Data(HexView.MauColorRef(gc.MauKhung)) : VangGhiChu);
                foreach (var (hang1, cot1, hang2, cot2) in doan)
                {
                    var (x1, y1) = als(hang1, cot1, m, t);
                    var (x2, y2) = als(hang2, cot2, m, t);
                    // Each segment is horizontal or vertical, so it is filled as a 1-pixel-wide
                    // rectangle. The + 1 makes both end points included.
                    if (x1 == x2)
                    {
                        g.FillRectangle(khungVe, x1, Math.Min(y1, y2), 1, Math.Abs(y2 - y1) + 1);
                    }
                    else
                    {
                        g.FillRectangle(khungVe, Math.Min(x1, x2), y1, Math.Abs(x2 - x1) + 1, 1);
                    }
                }
            }
        }
        finally
        {
            g.Clip = zonaCu;
        }
    }

    /// <summary>
    /// The current cell's note, for the hover label — the one whose rectangle covers it.
    /// Only its first line is shown, and only one: the column is narrow and a wrapped label
    /// floats under the point it is about.
    /// </summary>
    private (Rectangle Mep, string Chu, Color MauNen, Color MauChu)? NhanGhiChuBang(Graphics g, DataGridView t, OlsMap m)
    {
        var ghiChu = _pr?.GhiChu;
        var cell = t.CurrentCell;
        if (ghiChu == null || ghiChu.Count == 0 || m == null || cell == null || cell.RowIndex < 0)
        {
            return null;
        }

        int hang = cell.RowIndex;
        // Column 0 is the X/T label, so subtracting 1 gives the map column. The Max(0, …) folds
        // the label column itself onto map column 0.
        int cot = Math.Max(0, cell.ColumnIndex - 1);   // column 0 is the X/T label, not a map cell
        if (hang >= m.Rows || cot >= m.Cols)
        {
            return null;
        }

        long addr = m.Cell(hang, cot);
        foreach (var gc in ghiChu)
        {
            // Markers get no hover label; only notes framed as areas do.
            if (gc.LaMarker)
            {
                continue;
            }

            var khoang = KhoangOGhiChu(m, gc.Dau, gc.Cuoi);
            if (khoang == null || addr < khoang.Value.Item1 || addr > khoang.Value.Item2)
            {
                continue;
            }

            var (hangNhan, cotNhan) = ONhanGhiChu(m, khoang.Value.Item1, khoang.Value.Item2);
            // A label anchored on a row scrolled above the view, or outside the table, is dropped,
            // not drawn at a stale position.
            if (hangNhan >= t.Rows.Count || cotNhan + 1 >= t.Columns.Count || hangNhan < t.FirstDisplayedScrollingRowIndex)
            {
                return null;
            }

            // Only the first line of the note is shown. A null text becomes an empty label, not an
            // exception.
            string chu = (gc.Chu ?? "").Split(['\r', '\n'])[0];
            // The + 2 gives the one-pixel inset on each side that the text is drawn with.
            int bong = TextRenderer.MeasureText(g, chu, FontNhanGhiChuBang, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 2;
            int dong = Ui.Dp(t, 16);
            int y = YMepHang(t, hangNhan);
            // the note's own frame colour, so the label wears it too
            Color mauKhung = gc.CoDau == 1 ? MiroviaTheme.Data(HexView.MauColorRef(gc.MauKhung)) : VangGhiChu;
            Color mauNen = gc.CoNen ? MiroviaTheme.Data(HexView.MauColorRef(gc.MauNen)) : Color.Black;
            // The label sits on top of the anchor row: its bottom edge is that row's bottom, and
            // it is dong pixels tall.
            return (new Rectangle(XMepCot(t, cotNhan), y - dong + 1, bong, dong), chu, mauKhung, mauNen);
        }

        return null;
    }

    /// <summary>The hover label — painted over the grid's own text, under the cursor.</summary>
    private void VeNhanGhiChuBang(Graphics g, DataGridView t, OlsMap m)
    {
        if (NhanGhiChuBang(g, t, m) is not (var mep, var chu, var mauNen, var mauChu))
        {
            return;
        }

        using var nen = new SolidBrush(mauNen);
        g.FillRectangle(nen, mep);
        TextRenderer.DrawText(g, chu, FontNhanGhiChuBang, new Point(mep.X + 1, mep.Y + 1),
            mauChu, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// The note label at the current cell of the map table, computed on a throwaway graphics
    /// context, for the snapshots that cannot wait for the next repaint.
    /// </summary>
    internal (Rectangle Mep, string Chu, Color MauNen, Color MauChu)? NhanGhiChuBangChoTest()
    {
        if (_table == null || _cur == null)
        {
            return null;
        }

        // The graphics context from CreateGraphics is disposed at the end of the call; it is used
        // only for measuring.
        using var g = _table.CreateGraphics();
        return NhanGhiChuBang(g, _table, _cur);
    }

    /// <summary>The memory address under the table's own cursor, if any.</summary>
    private long? DiaChiConTroBang()
    {
        // No address is given when the map is unreadable (KhongDocDuoc set) or when the table is
        // not the working map view.
        if (!BangMapLamViec || _table?.CurrentCell == null || _cur == null || _cur.KhongDocDuoc != null)
        {
            return null;
        }

        int hang = _table.CurrentCell.RowIndex, cot = Math.Max(0, _table.CurrentCell.ColumnIndex - 1);
        // A cursor on a row or column beyond the map's size, for example an axis-only row, has no
        // address.
        return hang < 0 || hang >= _cur.Rows || cot >= _cur.Cols ? null : DiaChiOMap(_cur, hang, cot);
    }

    /// <summary>
    /// Moves the table cursor to the cell holding <paramref name="dich"/> and returns what to
    /// add to the report line.
    /// </summary>
    private string DenDichTrongBang(long dich)
    {
        var m = _cur!;
        var t = _table;
        var (hang, cot) = OTheoDich(m, dich);
        // The target cell may lie past the rows or columns the table currently holds, and the
        // cursor is left in place then.
        if (hang < t.Rows.Count && cot + 1 < t.Columns.Count)
        {
            t.ClearSelection();
            t.CurrentCell = t.Rows[hang].Cells[cot + 1];   // past the X/T label column
            t.Focus();
            // Max(1, ByteLen) lets an address equal to Addr count as inside a zero-length map.
            if (dich >= m.Addr && dich < m.Addr + Math.Max(1, m.ByteLen))
            {
                return "";
            }

            // The report shows row and column counted from 1.
            return " (outside this map — cursor to row " + (hang + 1) + ", column " + (cot + 1) + ")";
        }

        return " (beyond the part of the table shown — cursor not moved)";
    }

    #region Mirovia visual identity

    /// <summary>
    /// Sets up the Mirovia chrome of this form: the logo, the appearance buttons on the menu
    /// strip and the status strip's sizing.
    /// </summary>
    private void KhoiTaoGiaoDienMirovia()
    {
        // the logo is a bitmap, and a bitmap does not follow the screen — redone on every DPI change
#if !MONO_WINFORMS
        _menu.DpiChangedAfterParent += (_, _) =>
        {
            _miroviaLogo.ResizeLogo(this);
        };
#endif
        _miroviaLight = new NutKiHieu(MapIcons.BongDen, "Light / dark appearance", (_, _) =>
        {
            DoiGiaoDienMirovia();
            LuuGiaoDien();
        }, false) { Alignment = ToolStripItemAlignment.Right };
        _miroviaCoDien = new NutKiHieu(MapIcons.ManHinhCoDien, "Classic appearance", (_, _) => { DoiGiaoDienCoDien(); LuuGiaoDien(); }, false) { Alignment = ToolStripItemAlignment.Right };
        _miroviaBackground = new NutKiHieu(MapIcons.NenBitmap, "Bitmap / plain workspace", (_, _) =>
        {
            DoiNenMirovia();
            LuuGiaoDien();
        }, false) { Alignment = ToolStripItemAlignment.Right };
        _menu.Items.Add(_miroviaLight);
        _menu.Items.Add(_miroviaCoDien);
        _menu.Items.Add(_miroviaBackground);
        // No native caption in this look: the title strip, with the logo on it, takes its place above the content.
        var tieuDe = new MiroviaTitleStrip(); tieuDe.Items.Add(_miroviaLogo); Controls.Add(tieuDe);
        // the status strip keeps its height in step with its font, DPI and size
        _status.FontChanged += (_, _) => CoTrangThaiMirovia();
#if !MONO_WINFORMS
        _status.DpiChangedAfterParent += (_, _) => CoTrangThaiMirovia();
#endif
        _status.SizeChanged += (_, _) => CoTrangThaiMirovia();
        ApDungGiaoDienDaLuu();   // the saved appearance; it ends by repainting the chrome
    }

    /// <summary>
    /// Keeps the grey bar the right height for its own text once <see cref="MiroviaTheme"/>
    /// has grown the status strip's font: a fixed 19 px at 12 pt clips the descenders.
    /// </summary>
    private void CoTrangThaiMirovia()
    {
        if (!MiroviaTheme.Enabled || _status == null)
        {
            return;
        }

        // The bar takes the larger of 29 dp and the font height plus padding, so the text keeps
        // its descenders whatever the font grows to.
        _status.Height = Math.Max(Ui.Dp(_status, 29), _status.Font.Height + Ui.Dp(_status, 5));
        _stKhoa.AutoSize = false;
        // The lock field gets at least BONG_NHIEU_MAP dp, and otherwise 43% of the strip width.
        _stKhoa.Width = Math.Max(Ui.Dp(_status, BONG_NHIEU_MAP), (int)(_status.Width * 0.43));
        _stKhoa.TextAlign = ContentAlignment.MiddleLeft;
    }

    /// <summary>
    /// This toggles: from the light Mirovia look it goes dark, and from dark or classic it goes
    /// light.
    /// </summary>
    internal void DoiGiaoDienMirovia() => DatGiaoDien(mirovia: true, toi: MiroviaTheme.Enabled && !MiroviaTheme.Dark);

    internal void DoiGiaoDienCoDien() => DatGiaoDien(mirovia: false, toi: false);

    internal void DoiNenMirovia()
    {
        if (MiroviaTheme.Enabled)
        {
            // The modern and the classic look each keep their own bitmap-background flag, and only
            // the active one is flipped.
            MiroviaTheme.BitmapBackground = !MiroviaTheme.BitmapBackground;
        }
        else
        {
            MiroviaTheme.BitmapBackgroundCoDien = !MiroviaTheme.BitmapBackgroundCoDien;
        }

        CapNhatGiaoDienMirovia();
    }

    /// <summary>What the settings saved, applied right away.</summary>
    internal void ApDungGiaoDienDaLuu()
    {
        var cd = CauHinh.HienTai;
        MiroviaTheme.BitmapBackground = !cd.NenTron;
        MiroviaTheme.BitmapBackgroundCoDien = cd.NenLuoiCoDien;
        // GiaoDien is 0 for classic, 1 for light and 2 for dark, the same coding LuuGiaoDien
        // writes.
        if (cd.GiaoDien != 0)
        {
            DatGiaoDien(true, cd.GiaoDien == 2);
        }
        else
        {
            CapNhatGiaoDienMirovia();
        }
    }

    private static void LuuGiaoDien()
    {
        // Changes go on a copy passed to Luu, so the live settings object is not edited in place.
        var cd = CauHinh.HienTai.BanSao();
        cd.GiaoDien = !MiroviaTheme.Enabled ? 0 : MiroviaTheme.Dark ? 2 : 1;
        cd.NenTron = !MiroviaTheme.BitmapBackground;
        cd.NenLuoiCoDien = MiroviaTheme.BitmapBackgroundCoDien;
        CauHinh.Luu(cd);
    }

    private void DatGiaoDien(bool mirovia, bool toi)
    {
        // Without Khung none of the theme state is touched.
        if (!MiroviaTheme.Khung)
        {
            return;
        }

        bool coMiroviaTruoc = MiroviaTheme.Enabled;
        MiroviaTheme.Enabled = mirovia;
        MiroviaTheme.Dark = mirovia && toi;
        // Leaving the Mirovia look has to undo its enlarged status strip by hand, going back to the
        // 19 dp height and the centred, auto-sized lock field.
        if (coMiroviaTruoc && !mirovia)
        {
            MiroviaTheme.KhoiPhuc(this);
            _status.Height = Math.Max(Ui.Dp(_status, 19), _status.Font.Height + Ui.Dp(_status, 3));
            _stKhoa.AutoSize = true;
            _stKhoa.TextAlign = ContentAlignment.MiddleCenter;
        }
        CapNhatGiaoDienMirovia();
    }

    /// <summary>
    /// Repaints Mirovia-owned chrome. Child buttons and bars receive the same palette;
    /// the controls already existing on load also receive the reusable title-bar widget.
    /// </summary>
    internal void CapNhatGiaoDienMirovia()
    {
        if (!MiroviaTheme.Khung)
        {
            return;
        }

        MiroviaTheme.Apply(this);
        if (_stCs != null)
        {
            var ngattr = _stCs.Image;
            _stCs.Image = MapIcons.RasterNgang(MapIcons.BaTrangThaiCs(), Math.Max(Ui.Dp(_status, 16), _stCs.Font.Height));
            // The previous image is disposed only after the new one is assigned, so the status
            // item never holds a disposed bitmap.
            ngattr?.Dispose();
        }
        foreach (var n in new[] { _bZoom, _bTi11, _bUnzoom })
        {
            if (n != null)
            {
                n.Available = MiroviaTheme.IconMirovia;
            }
        }

        // the bitmap logo and the title bar redo their own size
        _miroviaLogo.ResizeLogo(this);
        if (_miroviaLogo.Owner is MiroviaTitleStrip menuStrip)
        {
            menuStrip.ResizeHeader();
        }

        _miroviaCoDien.Checked = !MiroviaTheme.Enabled;
        _miroviaLight.Checked = MiroviaTheme.Enabled;
        bool bitmapBack = MiroviaTheme.Enabled ? MiroviaTheme.BitmapBackground : MiroviaTheme.BitmapBackgroundCoDien;
        _miroviaBackground.Checked = bitmapBack;
        _miroviaBackground.Enabled = true;
        _miroviaLight.ToolTipText = MiroviaTheme.Enabled && !MiroviaTheme.Dark ? "Switch to dark appearance" : "Switch to light appearance";
        _miroviaBackground.ToolTipText = bitmapBack ? "Use plain workspace" : "Use bitmap workspace";
        _tree.ItemHeight = Ui.Dp(this, MiroviaTheme.Enabled ? 23 : 15);
        // every live title bar too
        void DatCaoTieuDe(Control c)
        {
            if (c is TieuDeKhung k)
            {
                k.DatCao();
            }

            foreach (Control x in c.Controls)
            {
                DatCaoTieuDe(x);
            }
        }
        DatCaoTieuDe(this);
        // Frames are redone inside each open project's context, and then once for the current one.
        foreach (var du in _cacDuAn)
        {
            TrongDuAn(du, ToLaiCacKhung);
        }
        ToLaiCacKhung();
        _hangNut?.DoiMauMirovia();
        CapNhatKhoaGhi();
        CoTrangThaiMirovia();
        _vung?.PerformLayout();
        Invalidate(true);
    }
    #endregion

    /// <summary>Sends the current project's export as an e-mail attachment.</summary>
    internal void GuiDuAnQuaMail()
    {
        // reset before doing anything that can bail — the tests read this to clean up, and a
        // run that did not reach the real call must not hand them the previous run's folder
        ThuMucMailCuoi = null;
        // the source project and version are pinned; a change before writing aborts the send
        var du = _duAn;
        // The project and its version are pinned before the format dialog can run. tuVe() reports
        // false once either has changed, and it is checked both before and after the files are
        // written.
        var tuVe = ChotNguonXuat();
        var tl = HoiDinhDangXuat();
        if (tl == null)
        {
            return;
        }

        if (!tuVe())
        {
            Bao(CAU_NGUON_XUAT_DOI);
            return;
        }

        // Names are read inside the pinned project, so a switch of the active project meanwhile
        // does not rename the files.
        var (goc, ten, boPhanNhan) = TrongDuAn(du, () =>
        {
            var dg = _pr?.Path ?? _img?.Path ?? "";
            string goc = Path.GetFileNameWithoutExtension(dg);
            return (goc, XuatFileLoi.TenFile(goc, TenVersionDangMo(), tl.Dong), _img?.Label);
        });
        // the destination folder is temporary, the files leave it as a mail attachment
        string thuMuc = ThuMucTamMoi();
        ThuMucMailCuoi = thuMuc;
        try
        {
            // A two-file format writes fixed " low.bin" and " high.bin" names based on the project
            // name, and ignores the zip choice.
            string fileGoc = tl.Dong.HaiFile ? Path.Combine(thuMuc, goc + " low.bin") : Path.Combine(thuMuc, tl.Zip ? ten + ".zip" : ten);
            string? file2 = tl.Dong.HaiFile ? Path.Combine(thuMuc, goc + " high.bin") : null;
            string? loi = GhiXuat(tl, fileGoc, file2, label => MessageBox.Show(this, label, "Send project as mail — " + boPhanNhan, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes,
                null, false, du);
            if (loi != null) { Bao(loi); return; }
            // The .ini file and the optional CSV and JSON files share the main file's name. Only
            // files that actually exist are attached.
            var cacFile = new[] { fileGoc, file2, Path.ChangeExtension(fileGoc, ".ini"),
                                  tl.CsvMaps ? Path.ChangeExtension(fileGoc, ".csv") : null,
                                  tl.JsonMaps ? Path.ChangeExtension(fileGoc, ".json") : null }
                .Where(x => x != null && File.Exists(x)).ToArray()!;
            // If nothing was written, no mail is sent; the temporary folder is still removed by
            // finally.
            if (cacFile.Length == 0) return;
            if (!tuVe())
            {
                Bao(CAU_NGUON_XUAT_DOI);
                return;
            }
            // a MAPI or Wine failure is reported, never an exception out of the menu handler
            var cd = CauHinh.HienTai;
            string phanThan = cd.MailDau + cd.MailCuoi;
            int ketQua;
            try
            {
                // GuiMailThay, when set, replaces the MAPI call; only a result of 0 counts as
                // accepted in the log.
                ketQua = GuiMailThay != null ? GuiMailThay(cd.MailTieuDe ?? "", phanThan, cacFile) : GuiMapi.Gui(Handle, cd.MailTieuDe ?? "", phanThan, cacFile);
            }
            catch (Exception loi2) when (loi2 is DllNotFoundException or EntryPointNotFoundException)
            {
                // A missing MAPI library or entry point is logged as result -1 instead of
                // escaping.
                ketQua = -1;
            }
            _wb.Log("Send project as mail: " + string.Join(" · ", cacFile.Select(Path.GetFileName))
                + (ketQua == 0 ? " — handed to the e-mail program." : " — the e-mail program did not take it (MAPI " + ketQua + ")."));
        }
        finally
        {
            XoaThuMucTam(thuMuc);
        }
    }

    /// <summary>A fresh temporary folder — a new one per send, so two projects' files never mix.</summary>
    /// <remarks>GUID name, not a timestamp one — two sends inside the same millisecond
    /// is normal when a test sends three projects in a row.</remarks>
    internal static string ThuMucTamMoi()
    {
        for (int i = 0; i < 50; i++)
        {
            // Only 8 hex digits of the GUID are used, so a collision is possible; it is retried up
            // to 50 times before giving up.
            string moi = Path.Combine(Path.GetTempPath(), "tmp_" + Guid.NewGuid().ToString("N")[..8]);
            if (!Directory.Exists(moi) && !File.Exists(moi))
            {
                Directory.CreateDirectory(moi);
                return moi;
            }
        }

        throw new IOException("Could not create a new temporary folder in " + Path.GetTempPath() + ".");
    }

    /// <summary>
    /// Removes the send's temporary folder — a failed delete is logged and must never be
    /// able to crash the handler.
    /// </summary>
    private void XoaThuMucTam(string thuMuc)
    {
        try
        {
            if (Directory.Exists(thuMuc))
            {
                Directory.Delete(thuMuc, recursive: true);
            }
        }
        catch (Exception loi) when (loi is IOException or UnauthorizedAccessException)
        {
            _wb.Log("Send project as mail: the temporary copy " + thuMuc + " could not be deleted — " + loi.Message);
        }
    }

    internal void MoCauHinh()
    {
        using var hop = new HopCauHinh(CauHinh.HienTai);
        if ((HopCauHinhThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || hop.KetQua == null)
        {
            return;
        }

        // These differences are taken before Luu replaces the current settings, otherwise they
        // would always compare equal.
        bool doiNgonNgu = CauHinh.HienTai.NgonNgu != hop.KetQua.NgonNgu;
        bool doiNhipKhoiPhuc = CauHinh.HienTai.KhoiPhucGiay != hop.KetQua.KhoiPhucGiay;
        bool doiFormat3d = CauHinh.HienTai.DiemLon3d != hop.KetQua.DiemLon3d;
        string? loi = CauHinh.Luu(hop.KetQua);
        if (doiNhipKhoiPhuc)
        {
            DoiNhipKhoiPhuc(hop.KetQua.KhoiPhucGiay);
        }

        // The new settings are applied to this session even when saving failed; only the message
        // differs.
        BatTuLuu();
        SuaTheoSoHien = hop.KetQua.SuaTheoSoHien;
        SetHexFont(hop.KetQua.CoChuHex);
        CapNhatConTroPhu();
        VeLaiDoThi(ca3d: doiFormat3d);
        if (loi != null)
        {
            Bao((UiLanguage.Vietnamese ? "Cấu hình đã áp cho phiên này, nhưng không lưu được — " : "Configuration applied for this session, but could not be saved — ") + loi);
            return;
        }

        if (doiNgonNgu)
        {
            Bao(UiLanguage.Vietnamese ? "Đã lưu ngôn ngữ. Mở lại MIROVIA Tune để áp dụng." : "Language saved. Restart MIROVIA Tune to apply.");
        }
    }

    internal void DaoNoiHangMoi()
    {
        var cd2 = CauHinh.HienTai.BanSao();
        cd2.KhongNoiHangMoi2d = !cd2.KhongNoiHangMoi2d;
        CauHinh.Luu(cd2);
        VeLaiDoThi();
        Bao(cd2.KhongNoiHangMoi2d ? "2d: rows are drawn separately (Alt+. joins them)." : "2d: the last dot of a row is joined to the first dot of the next row (Alt+. separates them).");
    }

    private void VeLaiDoThi(bool ca3d = false)
    {
        var cho = new Stack<Control>();
        cho.Push(this);
        while (cho.Count > 0)
        {
            var c = cho.Pop();
            // 3D views in the CheDoLat mode are left alone; a 3D view is redrawn only when the 3D
            // format changed.
            if (c is HexDo2d || (ca3d && c is HexDo3d d && !d.CheDoLat))
            {
                c.Invalidate();
            }

            foreach (Control x in c.Controls)
            {
                cho.Push(x);
            }
        }
    }

    /// <summary>
    /// Shows the condition-controlled map picker, then selects the matching maps under
    /// <paramref name="dong"/>.
    /// </summary>
    private void MoHopChonMap(TreeNode dong)
    {
        if (dong == null || _pr == null)
        {
            return;
        }

        // The last choices are passed back in, so the picker reopens with them.
        using var hop = new HopChonMapDieuKien(_luaChonMap, _pr.Original != null);
        if ((HopChonMapThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK)
        {
            return;
        }

        _luaChonMap = hop.LuaChon;
        ChonMapTheoDieuKien(dong, _luaChonMap);
    }
}
