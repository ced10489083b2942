using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Chi tiết gợi ý của một map: địa chỉ = nền skeleton + offset của bản ghi; tên/mã;
    /// kích thước và số bit (bit → 1, còn lại số byte ×8; float); đơn vị X / Y => giá trị
    /// (bỏ ô trống); mô tả, ghi chú; báo có hệ số/cộng nếu có.
    /// </summary>
    internal static string ChiTietDongMap(OlsMap m, uint nen)
    {
        if (m == null) return "";
        var (dai, rong) = CoBanGhi(m);
        var sb = new StringBuilder();
        // The sum is done in long so base plus offset cannot wrap around uint; printed as at least
        // six hex digits.
        sb.Append("Address:\r\n    ").Append(((long)nen + m.Addr).ToString("X6"));
        sb.Append("\r\nName:\r\n    ").Append(m.Name ?? "");
        sb.Append("\r\nId:\r\n    ").Append(m.IdName ?? "");
        // Bit maps report 1 bit; other maps report the element size times 8, e.g. Elem 2 gives "16
        // Bit".
        sb.Append("\r\n\r\nSize:\r\n    ").Append(dai).Append('x').Append(rong).Append(" (").Append(m.Bit ? 1 : m.Elem * 8)
            .Append(m.Float ? " Bit float)" : " Bit)");
        // Null or blank axis units are dropped, so one axis yields "X => unit" and no axes yields
        // just the map unit without the arrow.
        var unit = new[] { m.X?.Unit, m.Y?.Unit }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (unit.Length > 0 || !string.IsNullOrWhiteSpace(m.Unit))
            sb.Append("\r\n").Append(string.Join(" / ", unit)).Append(unit.Length > 0 ? " => " : "").Append(m.Unit ?? "");
        if (!string.IsNullOrWhiteSpace(m.Desc)) sb.Append("\r\n\r\n").Append(m.Desc);
        if (!string.IsNullOrWhiteSpace(m.Comment)) sb.Append("\r\n\r\n").Append(m.Comment);
        // Shown whenever factor is not 1 or offset is not 0, meaning displayed values differ from
        // the raw ones.
        if (m.Factor != 1 || m.Offset != 0) sb.Append("\r\n\r\nHas factor/offset");
        return sb.ToString();
    }

    /// <summary>
    /// Gợi ý nội dung ô Map Dir/Name — ToolTip vẽ tay (owner-draw) hai phần: tiêu đề đậm
    /// và thân. Tiêu đề = tên map/thư mục; thân = ChiTietDongMap hoặc ToolTipText của nút.
    /// Chờ 0,5 giây rồi hiện; ẩn khi rời ô, bấm chuột, cuộn, gõ phím hoặc mất focus.
    /// </summary>
    private void DungGoiYDongMap()
    {
        // Built-in node tooltips are turned off so they do not appear alongside the owner-drawn
        // one.
        _tree.ShowNodeToolTips = false;
        _goiYDongMap = new ToolTip
        {
            OwnerDraw = true, ShowAlways = true, InitialDelay = 500,
            ReshowDelay = BONG_NHIEU_MAP, AutoPopDelay = 20000,
            UseAnimation = false, UseFading = false,
        };
        _choGoiYDongMap = new System.Windows.Forms.Timer { Interval = 500 };
        _choGoiYDongMap.Tick += (_, _) =>
        {
            _choGoiYDongMap.Stop();
            if (_dongGoiYMap == null || !_tree.Visible) return;
            var pc = _tree.PointToClient(Cursor.Position);
            // The timer fires 0.5 s after the hover started; the cursor may have moved to another
            // row since, so the tooltip only shows if the row under it is still the one the text
            // was built for.
            if (!ReferenceEquals(DongMapTai(pc), _dongGoiYMap)) return;
            // Shown 12 dp right of the cursor and one row lower so it does not cover the hovered
            // row; the 20000 ms duration matches AutoPopDelay.
            _goiYDongMap.Show(_noiDungGoiYMap, _tree, pc.X + Ui.Dp(_tree, 12), pc.Y + _tree.ItemHeight, 20000);
        };
        _goiYDongMap.Popup += (_, e) =>
        {
            var pad = Ui.Dp(_tree, 8);
            using var fb = new Font(_tree.Font, FontStyle.Bold);
            var rongTitle = TextRenderer.MeasureText(_tieuDeGoiYMap, fb).Width;
            var rongNoi = _noiDungGoiYMap.Split('\n').Max(line => TextRenderer.MeasureText(line.TrimEnd('\r'), _tree.Font).Width);
            // Width is the wider of title and longest body line plus padding, clamped to 180–340
            // dp, but never wider than the screen's working area minus padding (at least 80).
            // Example: text 400 px wide at 96 dpi clamps to 340.
            var rong = Math.Min(Math.Clamp(Math.Max(rongTitle, rongNoi) + 2 * pad, Ui.Dp(_tree, 180), Ui.Dp(_tree, 340)), Math.Max(80, Screen.FromControl(_tree).WorkingArea.Width - 2 * pad));
            // Height wraps the body at the final inner width, then adds one title line and four
            // paddings: top, under the title, above the body and bottom.
            var cao = TextRenderer.MeasureText(_noiDungGoiYMap, _tree.Font, new Size(rong - 2 * pad, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height + _tree.Font.Height + 4 * pad;
            // Height is capped to the working area so a long note cannot push the tooltip off
            // screen; the Draw handler ellipsizes whatever no longer fits.
            e.ToolTipSize = new Size(rong, Math.Min(cao, Math.Max(40, Screen.FromControl(_tree).WorkingArea.Height - 2 * pad)));
        };
        _goiYDongMap.Draw += (_, e) =>
        {
            var pad = Ui.Dp(_tree, 8);
            // Title band is one font line plus padding; the separator and the body are placed
            // below it, so Popup's height sum must keep the same layout.
            var dongTieuDe = _tree.Font.Height + pad;
            e.Graphics.Clear(SystemColors.Info);
            ControlPaint.DrawBorder(e.Graphics, e.Bounds, SystemColors.WindowFrame, ButtonBorderStyle.Solid);
            using var fBold = new Font(_tree.Font, FontStyle.Bold);
            // The title is forced to a single line with an ellipsis; only the body wraps.
            TextRenderer.DrawText(e.Graphics, _tieuDeGoiYMap, fBold, new Rectangle(pad, pad, Math.Max(1, e.Bounds.Width - 2 * pad), dongTieuDe),
                SystemColors.InfoText, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            e.Graphics.DrawLine(SystemPens.ControlDark, pad, pad + dongTieuDe, e.Bounds.Width - pad, pad + dongTieuDe);
            TextRenderer.DrawText(e.Graphics, _noiDungGoiYMap, _tree.Font, new Rectangle(pad, 2 * pad + dongTieuDe, Math.Max(1, e.Bounds.Width - 2 * pad), Math.Max(1, e.Bounds.Height - 3 * pad - dongTieuDe)), SystemColors.InfoText, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        };
        _tree.MouseMove += (_, e) => DatGoiYDongMap(DongMapTai(e.Location));
        _tree.MouseLeave += (_, _) => AnGoiYDongMap();
        _tree.MouseDown += (_, _) => AnGoiYDongMap();
        _tree.MouseWheel += (_, _) => AnGoiYDongMap();
        _tree.KeyDown += (_, _) => AnGoiYDongMap();
        _tree.Leave += (_, _) => AnGoiYDongMap();
        _tree.Disposed += (_, _) => { _choGoiYDongMap?.Dispose(); _goiYDongMap?.Dispose(); _goiYDongMap = null; };
    }

    /// <summary>
    /// Nút của cây tại điểm (tọa độ ô cây) — quét các nút thấy được từ nút trên cùng xuống.
    /// </summary>
    internal TreeNode DongMapTai(Point point)
    {
        var bounds = _tree.ClientRectangle;
        // Points outside the client area return null so rows scrolled out of view are never
        // matched.
        if (!bounds.Contains(point)) return null;
        for (var node = _tree.TopNode; node != null; node = node.NextVisibleNode)
        {
            var nb = node.Bounds;
            // Visible nodes are walked top to bottom, so the first node whose top lies below the
            // point ends the search: the point is in a gap or below the last row.
            if (nb.Top > point.Y) break;
            if (point.Y < nb.Bottom) return node;
        }
        return null;
    }

    /// <summary>Đảm bảo gợi ý hiện ĐÚNG ô con trỏ đang chạm: ô mới → kích hoạt lại bộ đếm 0,5 giây.</summary>
    internal void DatGoiYDongMap(TreeNode node)
    {
        // Repeated MouseMove events over the same row must not restart the 0.5 s timer, otherwise
        // the tooltip would never appear while the mouse moves.
        if (ReferenceEquals(node, _dongGoiYMap)) return;
        AnGoiYDongMap();
        if (node == null || _goiYDongMap == null) return;
        if (node.Tag is OlsMap m)
        {
            _dongGoiYMap = node;
            _tieuDeGoiYMap = m.Name ?? "";
            var duAn = DuAnCuaNut(node);
            // Maps of a project other than the working one are formatted inside that project's
            // context so NenDiaChiMap gives that project's base address.
            _noiDungGoiYMap = duAn != null && !ReferenceEquals(duAn, _duAn)
                ? TrongDuAn(duAn, () => ChiTietDongMap(m, NenDiaChiMap))
                : ChiTietDongMap(m, NenDiaChiMap);
        }
        else if (!string.IsNullOrEmpty(node.ToolTipText))
        {
            _dongGoiYMap = node;
            _tieuDeGoiYMap = node.Text;
            _noiDungGoiYMap = node.ToolTipText;
        }
        else return;
        _choGoiYDongMap.Start();
    }

    private void AnGoiYDongMap()
    {
        _dongGoiYMap = null;
        _tieuDeGoiYMap = _noiDungGoiYMap = "";
        _goiYDongMap?.Hide(_tree);
        _choGoiYDongMap?.Stop();
    }
    /// <summary>Nút vừa bị bỏ chọn bằng Ctrl ở lần bấm trước.</summary>
    internal bool DongFocusDaBoChon(TreeNode n) => n != null && ReferenceEquals(n, _dongBoChon);

    /// <summary>Đảo màu vùng bằng PatBlt DSTINVERT — đảo lần nữa ra y nguyên bản.</summary>
    private static void DaoMauDong(Graphics g, Rectangle r)
    {
        var hdc = g.GetHdc();
        try { PatBlt(hdc, r.X, r.Y, r.Width, r.Height, DSTINVERT); }
        finally { g.ReleaseHdc(hdc); }
    }

    // ── Chọn nhiều nút trên cây ──

    /// <summary>Có vùng chọn (≥2 nút).</summary>
    private bool ChonNhieuDangCo => _chonCay.Count >= 2;

    /// <summary>Nút nằm TRONG vùng chọn nhiều nút hiện tại.</summary>
    private bool DongTrongVungChon(TreeNode n) => ChonNhieuDangCo && _chonCay.Contains(n);
    /// <summary>Nút thuộc vùng chọn nhiều nút (dùng khi vẽ cây).</summary>
    internal bool DongCayChonNhieu(TreeNode n) => DongTrongVungChon(n);

    /// <summary>
    /// Chạm nút: Ctrl thêm/bỏ một nút, Shift chọn dải trên cây trong cùng dự án.
    /// Nút đã nằm trong vùng chọn: vùng giữ nguyên, trừ khi là lần bấm thật; còn lại chọn mình nó.
    /// </summary>
    internal void BamChonCay(TreeNode node, MouseButtons nut, Keys phim = Keys.None, bool bamThat = false)
    {
        if (node == null || _loading) return;
        _dongBoChon = null;
        var ctrl = nut == MouseButtons.Left && (phim & Keys.Control) != 0;
        var shift = nut == MouseButtons.Left && (phim & Keys.Shift) != 0;
        // Vùng chọn chỉ nằm trong một dự án: chạm sang dự án khác thì bỏ vùng cũ.
        if (_chonCay.Count > 0 && !ReferenceEquals(DuAnCuaNut(node), DuAnCuaNut(_chonCay.First())))
        {
            _chonCay.Clear(); _mocChonCay = null;
        }
        if (ctrl)
        {
            // Remove returning false means the node was not selected, so it is added; otherwise it
            // has just been deselected and is remembered for drawing.
            if (!_chonCay.Remove(node)) _chonCay.Add(node);
            else _dongBoChon = node; // nhớ nút vừa bị bỏ chọn
            _mocChonCay = node; // mốc cho Shift là nút bấm cuối
        }
        else if (shift)
        {
            // The Shift anchor falls back to the tree's selected node, then to the clicked node
            // itself, giving a one-node range.
            var goc = _mocChonCay ?? _tree.SelectedNode ?? node;
            // An anchor in another project is replaced by the clicked node so the range stays
            // within one project.
            if (!ReferenceEquals(DuAnCuaNut(goc), DuAnCuaNut(node))) goc = node;
            _chonCay.Clear();
            foreach (var x in DaiTrenCay(goc, node)) _chonCay.Add(x);
        }
        else if (!_chonCay.Contains(node))
        {
            _chonCay.Clear();
            _chonCay.Add(node);
            _mocChonCay = node;
        }
        else if (nut == MouseButtons.Left & bamThat)
        {
            _chonCay.Clear();
            _chonCay.Add(node);
            _mocChonCay = node;
        }
        else if (nut == MouseButtons.Left)
        {
            _mocChonCay = node; // vùng chọn giữ nguyên, chỉ đổi mốc Shift
        }
        _tree.Invalidate();
        CapNhatNutChepMap();
    }

    /// <summary>Ctrl+A: chọn các map của thư mục đang đứng (nút thư mục hoặc map con), mở sẵn
    /// cả thư mục con; đứng ở gốc, ở map lẻ dưới gốc hoặc chưa chọn gì thì không chọn map nào.
    /// </summary>
    internal void ChonHetMapCay()
    {
        _chonCay.Clear();
        _dongBoChon = null;
        var dong = _tree.SelectedNode;
        // Folder choice: a group row selects itself; a map selects its parent unless the parent is
        // the root; the root, or no selection, selects nothing.
        var thuMuc = dong == null || dong.Tag as string == "root"
            ? null
            : LaDongNhom(dong)
                ? dong
                : dong.Parent != null && dong.Parent.Tag as string != "root"
                    ? dong.Parent
                    : null; // map lẻ dưới gốc: không chọn gì
        if (thuMuc != null)
        {
            var map = DuAnCuaNut(thuMuc);
            // Mở cả thư mục con TRƯỚC khi chọn — không thì bỏ sót các map đang ẩn trong đó.
            TrongMotLanVe(() => MoCaThuMuc(thuMuc));
            // Because every subfolder was expanded above, walking visible nodes until the first
            // non-descendant covers the whole subtree.
            for (var x = thuMuc.NextVisibleNode; x != null && LaConChau(x, thuMuc); x = x.NextVisibleNode)
                if (x.Tag is OlsMap && ReferenceEquals(DuAnCuaNut(x), map)) _chonCay.Add(x);
        }
        // The first selected map becomes the Shift anchor; with nothing selected the anchor is
        // null.
        _mocChonCay = _chonCay.FirstOrDefault();
        _tree.Invalidate();
        CapNhatNutChepMap();
        var noi = thuMuc == null ? "" : " in folder '" + thuMuc.Text + "'";
        Bao(_chonCay.Count == 0
            ? thuMuc == null
                ? "Ctrl+A: select a map or a group folder first; maps in other groups are not selected."
                : "Ctrl+A: no maps" + noi + "."
            : _chonCay.Count + " map(s) selected" + noi + " — right-click ▸ Transfer selected maps… to transfer them all while connected.");
    }

    private void MoCaThuMuc(TreeNode n)
    {
        // Folder contents are loaded before recursion; the ToList copy keeps the enumeration
        // stable while children are loaded and expanded.
        NapThuMuc(n);
        foreach (var x in n.Nodes.Cast<TreeNode>().Where(LaDongNhom).ToList())
            MoCaThuMuc(x);
        if (n.Nodes.Count > 0 && !n.IsExpanded) n.Expand();
    }

    private static bool LaConChau(TreeNode n, TreeNode cha)
    {
        for (var p = n.Parent; p != null; p = p.Parent) if (ReferenceEquals(p, cha)) return true;
        return false;
    }

    /// <summary>Ctrl+C: định dạng clipboard của map chưa được hỗ trợ — báo cách chuyển map thay thế.</summary>
    internal void BaoChuaCoCopyMapCay() =>
        Bao("Copy map (Ctrl+C): the map clipboard format cannot be read or written yet — use right-click ▸ Transfer selected maps… to transfer the selected maps to the connected project.");

    /// <summary>Đoạn trên cây giữa hai nút, nội bộ một dự án: gốc → ngọn.</summary>
    private IEnumerable<TreeNode> DaiTrenCay(TreeNode a, TreeNode b)
    {
        if (ReferenceEquals(a, b)) { yield return a; yield break; }
        var duAn = DuAnCuaNut(a);
        // The end node is searched downward first, then upward; each direction stops at the first
        // node of another project.
        foreach (var tien in new Func<TreeNode, TreeNode>[] { n => n.NextVisibleNode, n => n.PrevVisibleNode })
        {
            var ds = new List<TreeNode> { a };
            for (var x = tien(a); x != null; x = tien(x))
            {
                if (!ReferenceEquals(DuAnCuaNut(x), duAn)) break;
                ds.Add(x);
                // The list is yielded in walk order, so an upward search returns a, then nodes up
                // to b.
                if (ReferenceEquals(x, b)) { foreach (var v in ds) yield return v; yield break; }
            }
        }
        // Reached only when b is not found in the same project in either direction; the range is
        // then a alone.
        yield return a; // b nằm sang dự án khác: chỉ nút gốc
    }

    /// <summary>Vùng chọn gửi cho menu: có mặt trong vùng chọn → cả vùng (thứ tự cây), ngoài vùng → null.</summary>
    private List<TreeNode> VungChonChoMenu(TreeNode node)
    {
        if (!DongTrongVungChon(node)) return null;
        var vung = new List<TreeNode>();
        // Scanning visible nodes from the first root yields the selection in tree order, not click
        // order; collapsed selected nodes are left out.
        for (var x = _tree.Nodes.Count > 0 ? _tree.Nodes[0] : null; x != null; x = x.NextVisibleNode)
            if (_chonCay.Contains(x)) vung.Add(x);
        return vung;
    }

    /// <summary>Menu ngữ cảnh khi chạm phải vào vùng chọn nhiều nút.</summary>
    private void DungMenuVungChon(ContextMenuStrip menu, List<TreeNode> vung)
    {
        var maps = vung.Select(n => n.Tag as OlsMap).Where(x => x != null).ToList();
        var coThuMuc = vung.Any(n => n.Tag is not OlsMap);
        var items = menu.Items;
        items.Add(Lenh("Open", () => { foreach (var m in maps) SelectMap(m, true); },
            help: "Opens a window for every selected map (" + maps.Count + " maps)."));
        if (!coThuMuc) items.Add(Xam("Open all connected", null, "Not available yet: opening the maps connected to the selection."));
        if (coThuMuc) items.Add(Xam("Close", null, "Not available yet: Close for a selection that includes folders."));
        items.Add(Lenh("Close all map windows", DongMoiCuaSoMap,
            help: "Closes all currently open windows showing maps (for all projects). Data is not changed."));
        items.Add(Xam("Print", null, "Not available yet: printing the selected maps. Project ▸ Print… (Ctrl+P) prints the active window."));
        items.Add(new ToolStripSeparator());
        if (!coThuMuc)
        {
            // Creating parallel maps is disabled if any map is outside the open project, or no
            // project is open.
            items.Add(maps.Any(m => _pr == null || !_pr.Maps.Contains(m))
                ? Xam("Create / add to parallel maps…", null, lyDo: "Only for maps of the open project.")
                : Lenh("Create / add to parallel maps…", () => MoHopMapSongSong(maps[0], maps), help: "Opens the Parallel maps dialog with the selected maps: OK puts them into one parallel maps group."));
            items.Add(new ToolStripSeparator());
            items.Add(Lenh("Hide", () => DatAnMapNhieu(maps), help:
                "Hides all " + maps.Count + " selected maps from the list (session only — not saved to the .ols file)."));
        }
        var hien = Lenh("Hiding active", DaoHidingActive, help:
            "Checked: hidden maps are not shown. Unchecked: hidden maps are shown again in a faded color.");
        hien.Checked = _anHoatDong; items.Add(hien);
        items.Add(new ToolStripSeparator());
        items.Add(Xam("Copy", null, CHUA_CLIPBOARD));
        items.Add(Xam("Paste map…", "Ctrl+V", CHUA_CLIPBOARD));
        // Transfer entries appear only when a connection exists and the working project is one of
        // its two ends.
        if (!coThuMuc && _ketNoi != null && (ReferenceEquals(_ketNoi.A, _duAn) || ReferenceEquals(_ketNoi.B, _duAn)))
        {
            items.Add(Lenh("Transfer selected maps…", () => MoChuyenMapNhieu(maps), help:
                "Copies the map into the connected window. (Hold shift to skip the dialog) — one dialog for all "
                + maps.Count + " selected maps."));
            items.Add(maps.Any(m => _pr == null || !_pr.Maps.Contains(m))
                ? Xam(LAY_TU_NOI, null, lyDo: "The selected maps belong to another project — make that project the working one first.")
                : Lenh(LAY_TU_NOI, () => LayGiaTriTuNoi(maps), help:
                "Copies the cells of this map from the connected project (at the connection offset) into this project as they are — every cell. Uses this project's map definition, so the other project does not need the map. Axes are not copied. Ctrl+Z here undoes it. (" + maps.Count + " selected maps)"));
        }
        items.Add(new ToolStripSeparator());
        items.Add(Xam("New folder…", null, CHUA_THU_MUC));
        if (!coThuMuc) items.Add(Xam("Move into…", null, CHUA_THU_MUC));
        items.Add(Lenh("Open all folders", MoHetThuMuc));
        items.Add(Lenh("Close all folders", DongHetThuMuc));
        items.Add(new ToolStripSeparator());
        items.Add(Xam("Duplicate", null, "Not available yet: duplicating a map definition."));
        if (coThuMuc)
            items.Add(Xam("Delete", null, "The selection includes folder rows — select maps only to delete them."));
        else if (maps.Any(m => _pr == null || !_pr.Maps.Contains(m)))
            items.Add(Xam("Delete", null, "The selected maps belong to another project — make that project the working one first."));
        else
            items.Add(Lenh("Delete", () => DeleteMaps(maps), help: "Deletes the " + maps.Count + " selected maps (asks first)."));

        if (coThuMuc)
            items.Add(Xam("Edit multiple maps…", null, "The selection includes folder rows — a mixed selection is not supported yet; select maps only and open again."));
        else
            items.Add(Lenh("Edit multiple maps…", () => MoSuaNhieuMap(maps), help: "Edits all selected maps in one dialog (phase 1: value operations)."));
        items.Add(Xam("Set flags…", "Ctrl+Q", "Not available yet: map flags cannot be written to the .ols file yet."));
        if (_img?.DuAnRieng != null)
            items.Add(Lenh("Export selected maps to CSV/JSON…", () => XuatBangCapNhatMap(maps), help: "Exports an editable table of the selected maps."));
        else
            items.Add(Lenh("Export Csv/Json map list…", XuatDanhSachMap, Keys.None, "Ctrl+Alt+J",
                "Exports map information into a CSV or JSON file — choose 'Selected maps' for the " + maps.Count + " selected maps."));
        items.Add(Xam("Export map pack…", "Shift+Alt+E", "Not available yet: newer .kp files use an encrypted block that MIROVIA Tune cannot create."));
        items.Add(new ToolStripSeparator());
        items.Add(Xam("Properties…", null, "Not available when several rows are selected."));
    }

    /// <summary>Hide: ẩn cả vùng chọn khỏi danh sách, dựng lại cây một lần. Chỉ trong phiên, không ghi xuống .ols.</summary>
    internal void DatAnMapNhieu(IReadOnlyList<OlsMap> maps)
    {
        var n = 0;
        foreach (var m in maps)
            if (m != null && _mapAn.Add(m)) n++;
        if (n > 0) FillTree();
        Bao(n + " map(s) hidden from the list (session only — not saved to the .ols file).");
    }

    /// <summary>
    /// Chuyển các map đã chọn sang dự án đang kết nối: một map → hộp chuyển map thường;
    /// nhiều map → một hộp thoại chung (Shift bỏ qua hộp thoại), rồi chuyển trong dự án đang làm.
    /// </summary>
    private void MoChuyenMapNhieu(IReadOnlyList<OlsMap> maps)
    {
        if (maps.Count == 0) return;
        // One map goes through the single-map transfer dialog instead of the shared one.
        if (maps.Count == 1) { MoChuyenMap(maps[0]); return; }
        var duAn = _duAn;
        // Transfer state is captured before the dialog and checked by KiemCapChuyen after it, so a
        // change made while the dialog was open aborts the transfer.
        var thietCap = ChotCapChuyen(duAn);
        var lc = _luaChuyen.Sao();
        string thih;
        if ((ModifierKeys & Keys.Shift) == 0)
        {
            var kia = TenDuAnKia();
            using var form = new HopChuyenMap(maps.Count + " maps → " + kia
                + ",  Offset " + DeltaText(LechSangKia()), lc,
                false, DongChieuChuyen(), _pr?.Original != null);
            // HopChuyenMapThay, when set, replaces showing the dialog; anything but OK cancels
            // without transferring.
            if ((HopChuyenMapThay != null ? HopChuyenMapThay(form) : form.ShowDialog(this)) != DialogResult.OK) return;
            lc = form.LuaChon;
        }
        if (!KiemCapChuyen(thietCap, "Transfer selected maps")) return;
        var vx = "";
        thih = TrongDuAn(duAn, () =>
        {
            _luaChuyen = lc;
            // Maps failing the frame check are filtered out and the reason goes to vx; a null
            // result means nothing is transferred, and vx alone is reported.
            var dat = LocLechKhungChuyen(maps, out vx);
            return dat == null ? null
                : (dat.Count == 1 ? ChuyenMap(dat[0], lc) : ChuyenNhieuMap(dat, lc)) + vx;
        });
        Bao(thih ?? vx);
    }

    /// <summary>
    /// Chuyển nhiều map trong một lượt với cùng lựa chọn chuyển: đặt lại trạng thái lượt,
    /// chuyển từng map theo lô và trả về câu tổng kết có số map ở đầu.
    /// </summary>
    internal string ChuyenNhieuMap(IReadOnlyList<OlsMap> maps, LuaChonChuyen lc)
    {
        // Per-run counters and the cancel flag are reset so a previous run cannot carry over; the
        // finally always clears the in-run flag, even on an exception.
        _trucTatCa = 0; _trucTatCaY = 0; _huyLuotChuyen = false;
        _trongLuotChuyen = true;
        try
        {
            var n = maps.Count;
            return n + " maps — " + CauLo(LamTheoLo(() =>
                maps.Select(m => ChuyenMap(m, lc)).ToList()));
        }
        finally { _trongLuotChuyen = false; }
    }

    /// <summary>
    /// Chuyển nhiều map với lựa chọn rút gọn: từng ô riêng, có/không chuyển nội dung (không thì
    /// kiểu 3), có/không chuyển cấu trúc, không kèm thư mục.
    /// </summary>
    internal string ChuyenNhieuMap(IReadOnlyList<OlsMap> maps, bool noiDung, bool cauTruc, int kieu)
        => ChuyenNhieuMap(maps, new LuaChonChuyen { Kieu = noiDung ? kieu : 3, MoiO = true, CauTruc = cauTruc, CoThuMuc = false });

    /// <summary>Bản sao từng ghi chú của danh sách; null → danh sách rỗng.</summary>
    internal static List<GhiChuOls> SaoGhiChu(IEnumerable<GhiChuOls> notes) =>
        notes?.Select(n => new GhiChuOls { Dau = n.Dau, Cuoi = n.Cuoi, Chu = n.Chu, MauKhung = n.MauKhung, MauNen = n.MauNen, CoDau = n.CoDau, CoNen = n.CoNen, LaMarker = n.LaMarker }).ToList()
        ?? new List<GhiChuOls>();
}
