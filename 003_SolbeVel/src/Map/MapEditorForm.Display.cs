/*
 * Handles the display side of the map editor: a pane maximize toggle, table sizing from the map's
 * element width and precision, number formatting, and custom painting of the cells and the header
 * area. The maximize state lives in _phongTo, together with _thuViPhongTo, the list of panes that
 * the toggle folded, so a second toggle can reopen exactly those. When the grid reports a positive
 * character slot width, VeOBangChuan draws the cell text itself. Otherwise it only recolours the
 * cell and lets the grid paint. VeTrucBangChuan then draws the title, units, staggered column
 * labels, the optional bar column and the double separator lines over the header area.
 * CoBangSauDoiDpi swaps the table font after a DPI change and rescales columns by the old-to-new
 * character width ratio.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm
{
    /// <summary>
    /// A pane counts as maximized only while it is the recorded _phongTo and every other pane is
    /// collapsed, so unfolding another pane by hand makes the next toggle maximize again rather
    /// than restore.
    /// </summary>
    private bool PhongToThat(MapPane p) => _phongTo == p && _panes.All(x => x == p || x.Collapsed);

    private void PhongToPane(MapPane? p)
    {
        // Null panes and panes no longer in _panes are ignored.
        if (p == null || !_panes.Contains(p)) return;
        // Restoring reopens only the panes this toggle folded that still exist; panes the user
        // collapsed before maximizing stay collapsed.
        if (PhongToThat(p))
        {
            // lần nữa — trả lại như cũ
            foreach (var z in _thuViPhongTo.Where(_panes.Contains).ToList()) FoldPane(z, false);
            _thuViPhongTo.Clear();
            _phongTo = null;
        }
        else
        {
            // The target is unfolded first so that folding the others never leaves every pane
            // collapsed.
            if (p.Collapsed) FoldPane(p, false);
            _thuViPhongTo.Clear();
            foreach (var z in _panes.Where(x => x != p && !x.Collapsed).ToList())
            {
                FoldPane(z, true);
                // Only panes that were open are recorded, which is what lets the restore branch
                // reopen exactly them.
                _thuViPhongTo.Add(z);
            }
            _phongTo = p;
        }
        ActivatePane(p); // chỉ lấy con trỏ giờ ăn phím; vai ⛶ là PhongToThat
        // Every title is refreshed because the previously maximized pane's icon changes as well.
        foreach (var z in _panes) PaneTitle(z); // ⛶/◰ theo _phongTo mới
    }

    // ─── Cột thanh bên phải bảng ──
    private bool BangMapLamViec => _page == 1 && _active?.Map != null;
    /// <summary>
    /// Works only on page 1 with a map in the active pane.
    /// </summary>
    private void DaoCotBarMap()
    {
        if (!BangMapLamViec) return;
        _active!.CotBar = !_active.CotBar;
        // The bars are painted by VeTrucBangChuan during the grid's paint, so the grid must be
        // invalidated to show or hide them.
        _active.Grid.Invalidate();
        DongBoNutXem(); // nút ⊞ của cửa giờ ấn/trả
        Bao(_active.CotBar
            ? "Right window: bar column at the right of the table — one bar per cell, height by value between the map's minimum and maximum."
            : "Right window: bar column of this map hidden.");
    }

    /// <summary>
    /// Inverts each RGB channel and forces full opacity, e.g. (10,200,255) becomes (245,55,0).
    /// </summary>
    internal static Color DaoMau(Color c) => Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B);

    /// <summary>
    /// Builds the header title by header kind: 1 gives "Desc/Unit", 2 gives "Desc(X)/Unit",
    /// anything else gives "Desc(X,Y)/Unit". A missing axis object falls back to the label-axis
    /// name when labels exist, and any empty part shows as "-".
    /// </summary>
    internal static string TieuDeTrongMap(OlsMap m)
    {
        static string Hoac(string? s) => string.IsNullOrEmpty(s) ? "-" : s!;
        var tc = m.X?.Name ?? (m.CotCoNhan ? m.TenTrucNhanCot : null);
        var th = m.Y?.Name ?? (m.HangCoNhan ? m.TenTrucNhanHang : null);
        return KieuDauBang(m) switch
        {
            1 => $"{m.Desc}/{Hoac(m.Unit)}",
            2 => $"{m.Desc}({Hoac(tc)})/{Hoac(m.Unit)}",
            _ => $"{m.Desc}({Hoac(tc)},{Hoac(th)})/{Hoac(m.Unit)}",
        };
    }

    /// <summary>
    /// When ds has an entry at i it is used (a null entry becomes empty); otherwise the index is
    /// printed in invariant digits, e.g. ds null, i=3 gives "3".
    /// </summary>
    internal static string NhanDiem(string[]? ds, int i) => ds != null && i < ds.Length ? (ds[i] ?? "") : i.ToString(CultureInfo.InvariantCulture);
    // Gióng phải chữ của trục vào mép phải
    internal static int XNhanChu(int phai, int truong, int rong) => rong > truong ? phai - truong : phai - rong;

    /// <summary>
    /// An axis object, or no labels, uses the axis unit with "-" when empty; a labelled axis uses
    /// its label unit, or an empty string.
    /// </summary>
    internal static (string x, string y) DonViOGoc(OlsMap m)
    {
        var dx = m.X != null || !m.CotCoNhan ? (string.IsNullOrEmpty(m.X?.Unit) ? "-" : m.X!.Unit) : (m.DonViTrucNhanCot ?? "");
        var dy = m.Y != null || !m.HangCoNhan ? (string.IsNullOrEmpty(m.Y?.Unit) ? "-" : m.Y!.Unit) : (m.DonViTrucNhanHang ?? "");
        return (dx, dy);
    }
    /// <summary>
    /// A KieuCo result of 2 becomes 3 unless the map has exactly one row, so only single-row maps
    /// keep the one-axis header.
    /// </summary>
    internal static int KieuDauBang(OlsMap m) { var k = KieuCo(m); return k == 2 && m.Rows != 1 ? 3 : k; }

    /// <summary>
    /// Decimals are clamped to 0..15 and formatted invariantly. A leading minus is dropped when
    /// only zeros and points follow it, e.g. -0.004 with 2 decimals gives "-0.00", and trimming
    /// "0.00" of '0' and '.' leaves nothing, so "0.00" is returned; "-10" keeps its sign because
    /// the '1' survives the trim.
    /// </summary>
    internal static string SoO(double v, int soLe)
    {
        soLe = Math.Max(0, Math.Min(15, soLe));
        var s = v.ToString("F" + soLe, CultureInfo.InvariantCulture);
        return s is ['-', _, ..] && s.AsSpan(1).Trim("0.").IsEmpty ? s[1..] : s;
    }
    internal static string SoTruc(double v, int soLe) => SoO(v, Math.Max(0, soLe));

    /// <summary>
    /// Float maps return 0 (no fixed width). Otherwise the width is (cell character count + 1)
    /// character widths, or the width of "10" when the count is 0, as for bit maps.
    /// </summary>
    private static int RongCotChuan(DataGridView t, OlsMap m)
    {
        if (m.Float) return 0;
        var tatcaXem = SoKyTuOChuan(m);
        return tatcaXem > 0 ? (tatcaXem + 1) * RongKyTuBang(t) : TextRenderer.MeasureText("10", t.DefaultCellStyle.Font ?? Ui.Mono,
            Size.Empty, TextFormatFlags.NoPadding).Width;
    }

    /// <summary>
    /// Uses the cached character width of a BangSoMap and otherwise measures "0" in the table font.
    /// </summary>
    private static int RongKyTuBang(DataGridView t) => t is BangSoMap b ? b.RongKyTu : TextRenderer.MeasureText("0", t.DefaultCellStyle.Font ?? Ui.Mono,
            Size.Empty, TextFormatFlags.NoPadding).Width;
    /// <summary>
    /// A non-zero result switches VeOBangChuan to its self-drawn text path.
    /// </summary>
    private static int KheOChuan(DataGridView t) => t is BangSoMap b && b.SoKyTuO > 0 ? b.RongKyTu : 0;
    /// <summary>
    /// Character count is Leading, or else the widest raw integer of the element type, plus
    /// precision digits and a point. E.g. a signed 2-byte element with precision 2 gives "-32768"
    /// (6) + 3 = 9.
    /// </summary>
    internal static int SoKyTuOChuan(OlsMap m)
    {
        if (m == null || m.Float || m.Bit) return 0;
        var precision = Math.Max(0, Math.Min(15, m.Precision));
        return (m.Leading ?? SoRongNhat(m.Elem, m.Signed, 1, 0, 0).Length) + (precision > 0 ? precision + 1 : 0);
    }
    // -1: trục số thực; 0: không có trục X
    internal static int SoKyTuTrucX(OlsMap m)
    {
        var x = m?.X;
        if (x == null || x.Values == null || x.Values.Length == 0) return 0;
        if (x.Float) return -1;
        var precision = Math.Max(0, Math.Min(15, x.Precision));
        // E.g. an unsigned 1-byte axis with precision 0 gives "255", so 3.
        return SoRongNhat(x.Elem, x.Signed, 1, 0, 0).Length + (precision > 0 ? precision + 1 : 0);
    }
    /// <summary>
    /// Label field in characters: 0 without labels or for a float axis, else at least n+1 and at
    /// least axis width + 1, plus one more for Type 5. E.g. n=9, axis width 3 gives max(10, 4) =
    /// 10.
    /// </summary>
    internal static int TruongNhanX(OlsMap m, int n)
    {
        var tr = SoKyTuTrucX(m);
        return n <= 0 || tr < 0 ? 0 : Math.Max(n + 1, tr + 1 + (m.Type == 5 ? 1 : 0));
    }

    // Chuỗi dài nhất trong miền giá trị của kiểu (xét cả hai đầu)
    private static string SoRongNhat(int elem, bool coDau, double heSo, double bu, int soLe)
    {
        // Element size is clamped to 1..4 bytes (8..32 bits). E.g. 2 bytes unsigned spans
        // 0..65535; signed spans -32768..32767, where the negative end is longer.
        var bits = 8 * Math.Max(1, Math.Min(4, elem));
        double min = coDau ? -Math.Pow(2, bits - 1) : 0;
        double max = coDau ? Math.Pow(2, bits - 1) - 1 : Math.Pow(2, bits) - 1;
        var a = SoO(min * heSo + bu, soLe);
        var b = SoO(max * heSo + bu, soLe);
        // On equal length the maximum's string is returned.
        return a.Length > b.Length ? a : b;
    }

    /// <summary>
    /// Y-axis column width is the widest of the X unit, the Y unit and a sample value, plus a
    /// margin. The sample is the widest scaled Y value with one extra digit, or "00000" when Y has
    /// no integer values.
    /// </summary>
    private static int RongCotTrucY(DataGridView t, OlsMap m)
    {
        var f = t.DefaultCellStyle.Font ?? Ui.Mono;
        var voi0 = m.Y != null && m.Y.Values.Length != 0 && !m.Y.Float && m.Y.Elem > 0
            ? SoRongNhat(m.Y.Elem, m.Y.Signed, m.Y.Factor, m.Y.Offset, Math.Max(0, m.Y.Precision)) + "0"
            : "00000";
        var w = 0;
        foreach (var s in new[] { m.X?.Unit, m.Y?.Unit, voi0 })
            if (!string.IsNullOrEmpty(s))
                w = Math.Max(w, TextRenderer.MeasureText(s, f,
                    Size.Empty, TextFormatFlags.NoPadding).Width);
        return w + t.Dp(14);
    }

    /// <summary>
    /// Row height is the text height of "0" in the table font.
    /// </summary>
    private int CaoDongBang(DataGridView t) => TextRenderer.MeasureText("0", t.DefaultCellStyle.Font ?? Ui.Mono,
            Size.Empty, TextFormatFlags.NoPadding).Height;

    private void DatCoBangChuan(DataGridView t)
    {
        var cao = CaoDongBang(t);
        // Only new rows follow RowTemplate; CoBangSauDoiDpi resets existing rows separately.
        t.RowTemplate.Height = cao;
        // Automatic header sizing is disabled so the grid keeps the fixed four-row header height
        // set next.
        t.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Four text rows: title, two staggered label rows, and the band holding the double line at
        // YVachNgang.
        t.ColumnHeadersHeight = cao * 4;
    }

    // Đổi cỡ chữ bảng theo DPI mới, giữ tỉ lệ rộng cột và dòng đang xem
    private void CoBangSauDoiDpi(DataGridView t)
    {
        var moi = Ui.MonoDuLieu(_hexFontPt, t.DeviceDpi);
        var cu = t.DefaultCellStyle.Font;
        // If the pixel size is unchanged, the new font is disposed and the layout is left
        // untouched.
        if (cu != null && cu.Unit == GraphicsUnit.Pixel && cu.Size == moi.Size)
        {
            moi.Dispose();
            return;
        }
        // The old character width is read before the font swap to form the scale ratio; Max(1, …)
        // avoids dividing by zero.
        var rongCu = Math.Max(1, RongKyTuBang(t));
        var dongDau = t.FirstDisplayedScrollingRowIndex;
        t.SuspendLayout();
        try
        {
            t.DefaultCellStyle.Font = moi;
            t.ColumnHeadersDefaultCellStyle.Font = moi;
            DatCoBangChuan(t);
            // Existing rows do not pick up RowTemplate changes, so each row is reset.
            foreach (DataGridViewRow dong in t.Rows) dong.Height = t.RowTemplate.Height;
            var rongMoi = Math.Max(1, RongKyTuBang(t));
            foreach (DataGridViewColumn cot in t.Columns)
            {
                // Widths scale by the character width ratio, e.g. 80 px at 8 px per character
                // becomes 100 px at 10. Minimum widths scale too, with a floor of 2, and no width
                // drops below its minimum.
                var w = (int)Math.Round((double)cot.Width * rongMoi / rongCu);
                cot.MinimumWidth = Math.Max(2, (int)Math.Round((double)cot.MinimumWidth * rongMoi / rongCu));
                cot.Width = Math.Max(cot.MinimumWidth, w);
            }
            if (t.Columns.Count > 0)
                t.Columns[0].DefaultCellStyle.Padding = new Padding(0, 0, Ui.Dp(t, 10), 0);
            // The saved scroll row is restored only while it is still in range and visible.
            if (dongDau >= 0 && dongDau < t.RowCount && t.Rows[dongDau].Visible)
                t.FirstDisplayedScrollingRowIndex = dongDau;
        }
        finally
        {
            t.ResumeLayout(true);
        }
        t.Invalidate();
    }

    /// <summary>
    /// Gap is 3 px at 96 dpi, scaled up and never below 3, e.g. 144 dpi gives 4.5, rounded away
    /// from zero to 5.
    /// </summary>
    internal static int CachVachDoc(int dpi) => (int)Math.Round(3 * Math.Max(96, dpi) / 96.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The double line sits three text rows down plus a scaled offset, below the title and both
    /// label rows.
    /// </summary>
    private int YVachNgang(DataGridView t) => CaoDongBang(t) * 3 + Ui.Dp(t, 6);

    // ─── Cột thanh: mỗi ô một thanh, chiều cao theo giá trị ───
    private int VeCotBar(Graphics g, DataGridView t, MapPane khung, int cuoiBang)
    {
        // Draws one bar per value cell to the right of the table and returns the bar column's
        // right edge, which extends the horizontal lines. Without values or rows it returns
        // cuoiBang unchanged.
        var m = khung.Map; var vals = khung.Vals;
        if (vals == null || t.Rows.Count == 0) return cuoiBang;
        var cols = Math.Min(vals.GetLength(1), t.Columns.Count - 1); // cột 0 là trục
        var rows = Math.Min(vals.GetLength(0), t.Rows.Count);
        var x0 = cuoiBang + Ui.Dp(t, 15);
        int buocBar = Ui.Dp(t, 7), rong = Ui.Dp(t, 6);
        double lo = khung.Lo, hi = khung.Hi;
        // Reference values are read only when the map's byte span fits inside Moc; otherwise every
        // bar is plain.
        var moc = Moc != null && (long)m.Addr + m.ByteLen <= Moc.Length ? m.Read(Moc) : null;
        var trongKhu = MienMocLechHieuLuc;
        using var bar = new SolidBrush(WoMapChu);
        using var tang = new SolidBrush(DkTang);
        using var giam = new SolidBrush(DkGiam);
        var dau = Math.Max(0, t.FirstDisplayedScrollingRowIndex);
        // Only displayed rows, plus one partly visible row, are drawn.
        var cuoi = Math.Min(rows, dau + t.DisplayedRowCount(true) + 1);
        for (int r = dau; r < cuoi; r++)
        {
            var rc = t.GetRowDisplayRectangle(r, false);
            if (rc.IsEmpty) continue;
            var chieuCao = Math.Max(1, rc.Height - 2);
            for (int v = 0; v < cols; v++)
            {
                var gia = vals[r, v];
                var h = CaoThanhBar(gia, lo, hi, m.ValueRangeMin, m.ValueRangeMax, chieuCao);
                if (h <= 0) continue;
                SolidBrush but;
                // The plain colour is used unless a reference exists, the cell is inside the
                // active range (when one is set), and ToTheoMode accepts the difference. Otherwise
                // lower values get the decrease colour and others the increase colour.
                if (moc == null || (trongKhu.HasValue && !OMapDuMoc(m, (r, v), trongKhu.Value))
                    || !ToTheoMode(m, r, v, Moc!, gia - moc[r, v])) but = bar;
                else but = gia < moc[r, v] ? giam : tang;
                g.FillRectangle(but, x0 + v * buocBar, rc.Bottom - 2 - h, rong, h);
            }
        }
        return x0 + cols * buocBar;
    }

    /// <summary>
    /// Scales v to a bar height. The map's declared range wins when both bounds exist and increase;
    /// otherwise the pane's lo/hi is used. E.g. v=75 in 50..100 with caoMax 20 gives t=0.5, so 10;
    /// values outside the range clamp to 0 or caoMax.
    /// </summary>
    internal static int CaoThanhBar(double v, double nhoNhat, double lonNhat,
                                  double? vungMin, double? vungMax, int caoMax)
    {
        var lo = nhoNhat; var hi = lonNhat;
        if (vungMin is double a && vungMax is double b && b > a) { lo = a; hi = b; }
        // The negated test also rejects NaN bounds.
        if (!(hi > lo)) return 0;
        var t = (v - lo) / (hi - lo);
        if (double.IsNaN(t)) return 0;
        return (int)Math.Floor(Math.Clamp(t, 0, 1) * caoMax);
    }

    private void VeOBangChuan(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        var t = (DataGridView)sender!;
        // Header labels are drawn later by VeTrucBangChuan, so header cells only get background
        // here.
        if (e.RowIndex < 0) // hàng tiêu đề: chỉ tô nền
        { using var chet = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.MapAxisCanvas : DkBack); e.Graphics!.FillRectangle(chet, e.CellBounds); e.Handled = true; return; }
        // Text is drawn by hand only when the grid has a positive slot width; otherwise the
        // fallback at the end lets the grid paint.
        var kheO = e.ColumnIndex >= 0 ? KheOChuan(t) : 0;
        if (kheO > 0)
        {
            var st = e.CellStyle!; var r = e.CellBounds;
            var txt = Convert.ToString(e.FormattedValue, CultureInfo.InvariantCulture) ?? "";
            // The note background index is shifted by one because column 0 is the axis.
            using (var nen = new SolidBrush(e.ColumnIndex > 0 ? NenGhiChuBang(t, e.RowIndex, e.ColumnIndex - 1) ?? st.BackColor : st.BackColor))
                e.Graphics!.FillRectangle(nen, r);
            if (e.ColumnIndex == 0) // cột trục Y
            {
                // Left-aligned axis text skips the map lookup; right-aligned text is coloured per
                // row through MauNhanTruc.
                var gióCanh = st.Alignment == DataGridViewContentAlignment.MiddleLeft;
                var ctd = gióCanh ? null : _panes.FirstOrDefault(z => z.Grid == t)?.Map;
                var chuTien = ctd == null ? st.ForeColor : MauNhanTruc(ChieuTrucMoc(ctd, false), e.RowIndex, st.ForeColor);
                // The text box stops two slots short of the right edge to clear the vertical
                // double line.
                TextRenderer.DrawText(e.Graphics!, txt, st.Font!, new Rectangle(r.X, r.Y, Math.Max(0, r.Width - 2 * kheO), r.Height),
                    chuTien, gióCanh
                        ? TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                        : TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                e.Handled = true; return;
            }
            var chon = (e.State & DataGridViewElementStates.Selected) != 0;
            var hienThoatLua = t.CurrentCellAddress.X == e.ColumnIndex && t.CurrentCellAddress.Y == e.RowIndex;
            if (chon)
                using (var nen = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Selection : st.SelectionBackColor))
                {
                    // In the classic theme the current cell's selection fill skips its first slot.
                    int tu = MiroviaTheme.Enabled ? 0 : (hienThoatLua ? Math.Min(kheO, r.Width) : 0);
                    e.Graphics!.FillRectangle(nen, r.X + tu, r.Y, r.Width - tu, r.Height);
                }
            var chuChon = MiroviaTheme.Enabled && chon
                ? MiroviaTheme.SelectedInk
                : (chon ? st.SelectionForeColor : st.ForeColor);
            // Overflow drawing applies only when TranPhai is set and the text has more characters
            // than the slot count; the saved clip is put back afterwards.
            if (t is BangSoMap bsm && bsm.TranPhai && txt.Length > bsm.SoKyTuO)
            {
                // Chữ dài hơn ô: vẽ tràn sang phải, bỏ cắt tạm thời
                var clipThuong = e.Graphics!.Clip;
                e.Graphics.ResetClip();
                TextRenderer.DrawText(e.Graphics, txt, st.Font!,
                    new Rectangle(r.X + kheO, r.Y, txt.Length * kheO + kheO, r.Height),
                    chuChon, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                e.Graphics.Clip = clipThuong;
            }
            else
                TextRenderer.DrawText(e.Graphics!, txt, st.Font!, r,
                    chuChon, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            // Dấu “ô đã đổi” ở góc ô
            if (MiroviaTheme.Enabled && e.ColumnIndex > 0 && t.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag is true)
                using (var dấu = new SolidBrush(MiroviaTheme.ModifiedMarker(chon)))
                {
                    // The marker's offset and size are capped by the slot width, so narrow slots
                    // still get at least a 1 px marker.
                    var badge = Math.Min(t.Dp(2), Math.Max(1, (kheO - 1) / 3));
                    var size = Math.Min(t.Dp(4), Math.Max(1, kheO - badge - 1));
                    var left = r.Left + badge;
                    var top = r.Top + t.Dp(2);
                    e.Graphics.FillRectangle(dấu, left, top, size, size);
                    using var edge = new Pen(MiroviaTheme.ModifiedMarkerEdge);
                    e.Graphics.DrawRectangle(edge, left, top, size - 1, size - 1);
                }
            if (MiroviaTheme.Enabled)
            {
                using var vien = new Pen(MiroviaTheme.Line);
                e.Graphics.DrawLine(vien, r.Right - 1, r.Top, r.Right - 1, r.Bottom);
                // Viền vùng chọn: chỉ vẽ ở các cạnh giáp ô không được chọn
                if (chon)
                    using (var vienChon = new Pen(MiroviaTheme.Dark ? Color.FromArgb(84, 217, 183) : MiroviaTheme.Accent))
                    {
                        if (!KieuThanhChon(e.RowIndex, e.ColumnIndex - 1)) e.Graphics.DrawLine(vienChon, r.Left, r.Top, r.Left, r.Bottom - 1);
                        if (!KieuThanhChon(e.RowIndex, e.ColumnIndex + 1)) e.Graphics.DrawLine(vienChon, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
                        if (!KieuThanhChon(e.RowIndex - 1, e.ColumnIndex)) e.Graphics.DrawLine(vienChon, r.Left, r.Top, r.Right - 1, r.Top);
                        if (!KieuThanhChon(e.RowIndex + 1, e.ColumnIndex)) e.Graphics.DrawLine(vienChon, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
                    }
            }
            e.Handled = true; return;
        }
        // Row-header cells keep default painting.
        if (e.ColumnIndex < 0) return;
        // Fallback path: unselected value cells take the note background, then the grid paints
        // everything except the focus rectangle.
        if (e.ColumnIndex > 0 && (e.State & DataGridViewElementStates.Selected) == 0)
        {
            var ndNen = NenGhiChuBang(t, e.RowIndex, e.ColumnIndex - 1);
            if (ndNen != null) e.CellStyle!.BackColor = ndNen.Value;
        }
        e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Focus);
        e.Handled = true;
    }

    // Vẽ tiêu đề, nhãn và đơn vị trục cùng các vạch phân cách của bảng
    private void VeTrucBangChuan(object? sender, PaintEventArgs e)
    {
        var t = (DataGridView)sender!;
        // Grids without a pane holding a map draw nothing extra.
        var host = _panes.FirstOrDefault(x => x.Grid == t);
        var m = host?.Map;
        if (m == null || t.Columns.Count == 0) return;
        var g = e.Graphics!;
        var f = t.DefaultCellStyle.Font ?? Ui.Mono;
        int dong1 = CaoDongBang(t);
        var rong = RongKyTuBang(t);
        int y0 = 0, y1 = dong1, y2 = dong1 * 2; // dòng tiêu đề / dòng 1 / dòng 2
        // With the theme on, the title row is cleared first so the title is not drawn over stale
        // pixels.
        if (MiroviaTheme.Enabled)
            using (var chong = new SolidBrush(MiroviaTheme.MapCanvas))
                g.FillRectangle(chong, 0, 0, t.Width, dong1);
        var yVach = YVachNgang(t);

        var rcTruc = t.GetColumnDisplayRectangle(0, false);
        var phaiCotCuoi = rcTruc.Right;
        // Scans from the last column to find the right edge of the rightmost displayed one, capped
        // at the client width; if none is displayed, the axis column edge is used.
        for (int thuTu = t.Columns.Count - 1; thuTu >= 1; thuTu--)
        {
            var rc = t.GetColumnDisplayRectangle(thuTu, false);
            if (rc.Width > 0) { phaiCotCuoi = Math.Min(t.ClientSize.Width, rc.Right); break; }
        }
        var tieuDe = TieuDeTrongMap(m);
        var rw = TextRenderer.MeasureText(g, tieuDe, CayChu, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        // The title is centred between the axis column and the last column, shifted one character
        // right, and never starts left of 0.
        var xTenmap = Math.Max(0, (rcTruc.Right + phaiCotCuoi) / 2 + rong - rw / 2);
        TextRenderer.DrawText(g, tieuDe, CayChu, new Point(xTenmap, y0), WoMapTieuDe,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        // Units are right-aligned against this x, which lies just left of the vertical double
        // line.
        var xMepPhai = rcTruc.Right - CachVachDoc(t.DeviceDpi) - 2;
        var (donVi, donViGốc) = DonViOGoc(m);
        var kieu = KieuDauBang(m);
        if (kieu >= 2) // đơn vị trục X, canh phải sát vạch dọc
        {
            var w = TextRenderer.MeasureText(g, donVi, f, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            TextRenderer.DrawText(g, donVi, f, new Point(xMepPhai - t.Dp(9) - w, y1), WoMapChu, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        if (kieu == 3) // đơn vị trục Y ở mép trái
            TextRenderer.DrawText(g, donViGốc, f, new Point(0, y2), WoMapChu, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        var gioiCu = g.Clip;
        // Labels are clipped to the area right of the axis column, so scrolled columns never draw
        // over it; the clip is restored afterwards.
        g.SetClip(new Rectangle(xMepPhai + 3, 0, Math.Max(0, t.ClientSize.Width - xMepPhai - 3), t.ColumnHeadersHeight));
        var banSo = t as BangSoMap;
        var soO = banSo?.SoKyTuO ?? 0;
        var truongMa = soO > 0 ? TruongNhanX(m, soO) : 0;
        var cotCoNhan = m.CotCoNhan;
        var mauTrucTren = cotCoNhan ? null : ChieuTrucMoc(m, true);
        int phaiBang = rcTruc.Right;
        for (int c = 1; c < t.Columns.Count; c++)
        {
            var rc = t.GetColumnDisplayRectangle(c, false);
            if (rc.Width == 0 || !t.Columns[c].Visible) continue;
            phaiBang = Math.Max(phaiBang, rc.Right);
            var yChu = (c - 1) % 2 == 0 ? y1 : y2; // nhãn so le hai dòng
            var nhan = t.Columns[c].HeaderText;
            // Three cases: labelled columns are placed by XNhanChu within the slot field; numeric
            // labels with slots are right-aligned to the field end; otherwise a label is centred
            // over a band three columns wide.
            if (truongMa > 0 && cotCoNhan)
            {
                var rwN = TextRenderer.MeasureText(g, nhan, f, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                // XNhanChu example: right edge 100 with a 40 px field gives x=70 for 30 px text,
                // and x=60 for 50 px text, which then starts at the field start and spills right.
                TextRenderer.DrawText(g, nhan, f, new Point(XNhanChu(rc.X + truongMa * rong, soO * rong, rwN), yChu), WoMapChu, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            else if (truongMa > 0)
                TextRenderer.DrawText(g, nhan, f, new Rectangle(0, yChu, Math.Max(1, rc.X + truongMa * rong), dong1),
                    MauNhanTruc(mauTrucTren, c - 1, WoMapChu), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right);
            else
                TextRenderer.DrawText(g, t.Columns[c].HeaderText, f, new Rectangle(rc.X - rc.Width, yChu, rc.Width * 3, dong1),
                    MauNhanTruc(mauTrucTren, c - 1, WoMapChu), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
        }
        g.Clip = gioiCu;
        // Vertical lines end at the bottom of the last displayed row, or at the header bottom when
        // there are no rows.
        var dayBang = t.ColumnHeadersHeight;
        if (t.Rows.Count > 0)
        {
            var cuoiHien = t.Rows.GetLastRow(DataGridViewElementStates.Displayed);
            var rcDay = cuoiHien >= 0 ? t.GetRowDisplayRectangle(cuoiHien, false) : Rectangle.Empty;
            dayBang = rcDay.IsEmpty ? dayBang : rcDay.Bottom;
        }
        phaiBang = Math.Min(phaiBang, t.ClientSize.Width);
        // The bar column starts after the last displayed column and may push the horizontal lines
        // further right, still within the client width.
        if (host!.CotBar) phaiBang = Math.Min(t.ClientSize.Width, Math.Max(phaiBang, VeCotBar(g, t, host, phaiCotCuoi)));
        // Vạch đôi ngang dưới nhãn và vạch đôi dọc sau cột trục
        using var bút = new Pen(WoMapVach);
        g.DrawLine(bút, 0, yVach, phaiBang, yVach);
        g.DrawLine(bút, 0, yVach + 2, phaiBang, yVach + 2);
        g.DrawLine(bút, xMepPhai, 0, xMepPhai, dayBang);
        g.DrawLine(bút, xMepPhai + 2, 0, xMepPhai + 2, dayBang);

        // Notes and the cursor mark are drawn after the lines so they stay on top.
        VeVienGhiChuBang(g, t, m, rcTruc.Right);
        VeDauConTroBang(g, t, xMepPhai, yVach);
        VeNhanGhiChuBang(g, t, m);
    }
}
