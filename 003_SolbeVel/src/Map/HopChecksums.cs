/*
 * Shows a checksum and sync-block dialog with two panels at the same spot, a compact
 * status-and-tasks view and an extended list view, and shows one at a time. The constructor builds
 * both panels, wires every event and ends with DatCheDo, which picks the panel, sizes the form and
 * calls CapNhat to fill texts, icons and the list. Add, properties and delete each edit the copied
 * KhoiDongBo list, set DaDoiKhoi and call CapNhat again. The data object _d supplies the checksum
 * name, image bytes, address base and optional search and plug-in callbacks, and a non-null
 * LyDoKhongSuaKhoi blocks sync-block edits. When set, HopKhoiThay and HoiThay are used instead of
 * the sub-dialog's ShowDialog and the message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map
{
    /// <summary>Dialog Checksum/Sync blocks.</summary>
    internal sealed class HopChecksums : MiroviaForm
    {
        /// <summary>
        /// Every control field is assigned once in the constructor, and only the controls of the
        /// visible panel are on screen at a time.
        /// </summary>
        internal readonly GroupBox KhungViec;
        internal readonly Label NhanChecksum;
        internal readonly Label NhanPatch;
        internal readonly Label NhanDongBo;
        internal readonly Label DongChecksum;
        internal readonly Label DongPatch;
        internal readonly Label DongDongBo;
        internal readonly LinkLabel LienKetTim;
        internal readonly LinkLabel LienKetXoaGiu;
        internal readonly LinkLabel LienKetXoaGoc;
        internal readonly LinkLabel LienKetMoRong;
        internal readonly Label ViecKhac;
        internal readonly ListView DanhSach;
        internal readonly LinkLabel LienKetGon;
        internal readonly Button NutTim;
        internal readonly Button NutThem;
        internal readonly Button NutThuocTinh;
        internal readonly Button NutXoa;
        internal readonly Button NutPlugin;
        internal readonly Button NutOnline;
        internal readonly Label DongSai;
        internal readonly ContextMenuStrip MenuThem;
        internal readonly ToolStripMenuItem MucThemKhoi;
        internal readonly ToolStripMenuItem MucThemChecksum;
        internal readonly ToolStripMenuItem MucThemPatch;
        internal readonly Button NutOK;
        internal readonly Button NutHuy;
        /// <summary>
        /// When set, MoHopKhoi calls this with the prepared sub-dialog instead of calling
        /// ShowDialog on it, and uses its result.
        /// </summary>
        internal Func<HopKhoiDongBo, DialogResult> HopKhoiThay;
        /// <summary>
        /// When set, Bao sends its messages here instead of to a message box, and MoHopKhoi also
        /// hooks it into the sub-dialog's BaoThay; this file passes only OK buttons.
        /// </summary>
        internal Func<string, MessageBoxButtons, DialogResult> HoiThay;
        /// <summary>
        /// Shown as the first line of both panels.
        /// </summary>
        internal const string CAU_XUAT = "Checksums are checked again at export: a wrong checksum can be corrected there.";
        /// <summary>
        /// Tooltip reason for both delete links and the disabled "Manual checksum..." menu item.
        /// </summary>
        internal const string LY_DO_KHOI_CHECKSUM = "Not available: MIROVIA Tune does not store checksum blocks in the project — the checksum plug-in recognises them from the data every time.";
        internal const string LY_DO_ONLINE = "Not available: MIROVIA Tune has no online checksum service.";
        internal const string LY_DO_VIEC_KHAC = "Not available yet: the other tasks of this dialog are not supported in this version.";
        internal const string LY_DO_PATCH = "Not available: MIROVIA Tune does not insert patches.";
        /// <summary>
        /// Never null after the constructor: a null argument is replaced by a new DuLieuChecksums.
        /// </summary>
        private readonly DuLieuChecksums _d;
        /// <summary>
        /// The two panels share the origin; DatCheDo makes exactly one of them visible.
        /// </summary>
        private readonly Panel _gon;
        private readonly Panel _moRong;
        private readonly KhungTrangThaiChecksums _trangThai;
        private readonly ToolTip _tip;
        /// <summary>
        /// Exposes the custom status box as a plain GroupBox, the type the constructor adds to the
        /// panel.
        /// </summary>
        internal GroupBox KhungTrangThai => _trangThai;
        /// <summary>Sync blocks at the time the dialog was opened; change them in place.</summary>
        internal List<SyncBlockOls> KhoiDongBo { get; }
        /// <summary>
        /// Set to true by a successful add, a property change or a delete; nothing in this class
        /// sets it back to false.
        /// </summary>
        internal bool DaDoiKhoi { get; private set; }
        /// <summary>Whether the extended view is shown.</summary>
        internal bool MoRong { get; private set; }
        /// <summary>Status text of the checksum search.</summary>
        internal string TrangThaiChecksum { get; private set; }
        /// <summary>Status group box that draws its own frame, caption and icons.</summary>
        private sealed class KhungTrangThaiChecksums : GroupBox
        {
            /// <summary>
            /// Read only by OnPaint; CapNhatBieuTuong sets them and asks for a repaint.
            /// </summary>
            private bool _coChecksum;
            private bool _coDongBo;

            /// <summary>Brighten the checksum icons when checksum blocks exist and the sync icons when sync blocks exist.</summary>
            internal void CapNhatBieuTuong(bool coChecksum, bool coDongBo)
            {
                _coChecksum = coChecksum;
                _coDongBo = coDongBo;
                Invalidate();
            }

            /// <summary>
            /// Paints the whole box itself and never calls base.OnPaint: frame, caption gap,
            /// caption text and three icons in a column on the left.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Theme colours are used only when the theme is on and high contrast is off;
                // otherwise system colours are used.
                bool tt = MiroviaTheme.Enabled && !SystemInformation.HighContrast;
                Color chu = tt ? ForeColor : SystemColors.ControlText;
                Color mo = tt ? MiroviaTheme.Muted : SystemColors.GrayText;
                Color vien = tt ? MiroviaTheme.Line : SystemColors.ControlDark;
                // The caption row is at least 13 dp high, taller if the font is.
                int captionH = Math.Max(Font.Height, Dp(13));
                int icon = Dp(10);
                // For example, a caption 16 high with a 10 high icon gives iconTop 3.
                int iconTop = (captionH - icon) / 2;          // vertically centered in the caption row
                int tx = Dp(25);
                TextFormatFlags fmt = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
                // Caption width is the measured text width, clipped to the room between tx and 8
                // dp before the right edge and never negative; EndEllipsis shortens text that is
                // cut.
                int rong = Math.Min(Math.Max(0, Width - tx - Dp(8)),
                    TextRenderer.MeasureText(g, Text, Font, Size.Empty, fmt).Width);
                int topY = captionH / 2;                      // the frame's top line runs through the caption's middle
                using (Pen bv = new Pen(vien))
                using (SolidBrush cua = new SolidBrush(BackColor))
                {
                    g.DrawRectangle(bv, 0, topY, Width - 1, Height - topY - 1);
                    // Draws after the frame, so it erases the top line behind the caption from 6
                    // dp to 3 dp past the text end (x 6 plus width tx+rong-3 ends at tx+rong+3);
                    // the text is drawn after this fill.
                    g.FillRectangle(cua, Dp(6), 0, tx + rong - Dp(3), captionH);
                    using (Pen border = new Pen(_coChecksum ? chu : mo))              // checksum blocks found: brighter
                    {
                        // Checksum icon: an outlined square that gets a filled inner square only
                        // when checksum data exists.
                        g.DrawRectangle(border, Dp(10), iconTop, icon, icon);
                        if (_coChecksum) using (SolidBrush cham = new SolidBrush(chu)) g.FillRectangle(cham, Dp(13), iconTop + Dp(3), Dp(4), Dp(4));
                    }   // end using (border)
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, 0, rong, captionH), chu, fmt);
                    using (Pen tren = new Pen(_coChecksum ? chu : mo, Dp(1)))      // top arrow; dark gray when the data has no checksum blocks (disabled presentation)
                    using (Pen rong1 = new Pen(mo, Dp(1)))
                    using (Pen duoi = new Pen(_coDongBo ? chu : mo, Dp(1)))
                    {
                        // The icons sit at y 17–27, 34–44 and 50–61 dp, in line with the three
                        // label rows at y 16, 33 and 50 in the constructor.
                        g.DrawLines(tren, new[] { P(20, 17), P(10, 17), P(15, 22), P(10, 27), P(20, 27) });
                        // The middle icon, on the patch row, is always drawn in the muted colour.
                        g.DrawRectangle(rong1, Dp(10), Dp(34), Dp(10), Dp(10));
                        g.DrawLine(rong1, P(12, 39), P(18, 39));
                        g.DrawLine(rong1, P(15, 36), P(15, 42));
                        // Two opposite arrows for sync blocks, bright only when at least one block
                        // exists.
                        g.DrawLines(duoi, new[] { P(10, 53), P(20, 53), P(17, 50) });
                        g.DrawLines(duoi, new[] { P(20, 58), P(10, 58), P(13, 61) });
                    }   // end using (tren/rong1/duoi)
                }   // end using (bv/cua)
            }
            /// <summary>
            /// Both helpers scale design units through Ui.Dp for this control.
            /// </summary>
            private Point P(int x, int y) => new Point(Dp(x), Dp(y));
            private int Dp(int n) => Ui.Dp(this, n);
        }

        private DialogResult MoHopKhoi(HopKhoiDongBo h)
        {
            // Sub-dialog messages go through HoiThay, with OK as the only button, whenever it is
            // set.
            if (HoiThay != null) h.BaoThay = s => HoiThay(s, MessageBoxButtons.OK);
            return HopKhoiThay != null ? HopKhoiThay(h) : h.ShowDialog(this);
        }

        /// <summary>
        /// moRong picks the view shown first; the form can switch views later through the two
        /// links.
        /// </summary>
        internal HopChecksums(DuLieuChecksums d, bool moRong)
        {
            _tip = new ToolTip { AutoPopDelay = 20000 };
            _d = d ?? new DuLieuChecksums();
            // Copies the list, so adds and deletes do not change _d.KhoiDongBo; the SyncBlockOls
            // items are the same references, and a null source gives an empty list.
            KhoiDongBo = new List<SyncBlockOls>(_d.KhoiDongBo ?? new List<SyncBlockOls>());
            // Starting status; a search that returns a non-empty text replaces it.
            TrangThaiChecksum = _d.HoChecksum == null ? "No checksums available"
                : _d.HoChecksum + " recognised — click search to check it";
            Text = "Checksums"; Font = Ui.Small;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The ToolTip is not a child control, so it is disposed explicitly with the form.
            Disposed += (s, e) => _tip.Dispose();

            // 510×295 dp is the client size DatCheDo sets for this view.
            _gon = new Panel { Location = Point.Empty, Size = C(510, 295) };
            _gon.Controls.Add(TaoNhan(CAU_XUAT, 16, 17));
            _trangThai = new KhungTrangThaiChecksums { Location = D(16, 47), Size = C(478, 75) };
            NhanChecksum = TaoNhan("Checksum blocks", 28, 16); DongChecksum = TaoNhan("", 148, 16);
            // The Patches label is created disabled and explains why in its tooltip.
            NhanPatch = TaoNhan("Patches:", 28, 33, false); DongPatch = TaoNhan("No patches available", 148, 33);
            _tip.SetToolTip(NhanPatch, LY_DO_PATCH);
            NhanDongBo = TaoNhan("Sync blocks:", 28, 50); DongDongBo = TaoNhan("", 148, 50);
            // The label rows at y 16, 33 and 50 line up with the icons OnPaint draws.
            _trangThai.Controls.AddRange(new Control[] { NhanChecksum, DongChecksum, NhanPatch, DongPatch, NhanDongBo, DongDongBo });
            KhungViec = new GroupBox { Text = "Tasks", Location = D(16, 144), Size = C(478, 100) };
            // Passing a reason creates both delete links disabled, with the reason as tooltip.
            LienKetTim = TaoLienKet("search", 80, 19); LienKetXoaGiu = TaoLienKet("Delete all checksum blocks and keep current values", 80, 36, LY_DO_KHOI_CHECKSUM);
            LienKetXoaGoc = TaoLienKet("Delete all checksum blocks and restore original values", 80, 53, LY_DO_KHOI_CHECKSUM);
            ViecKhac = TaoNhan("Other tasks...", 10, 73, false);
            _tip.SetToolTip(ViecKhac, LY_DO_VIEC_KHAC);
            LienKetMoRong = TaoLienKet("Extended view", 80, 73);
            KhungViec.Controls.AddRange(new Control[] { TaoNhan("Checksums:", 10, 19), LienKetTim, LienKetXoaGiu, LienKetXoaGoc, ViecKhac, LienKetMoRong });
            _gon.Controls.AddRange(new Control[] { KhungTrangThai, KhungViec });

            _moRong = new Panel { Location = Point.Empty, Size = C(510, 393) };
            _moRong.Controls.Add(TaoNhan(CAU_XUAT, 16, 17));
            _moRong.Controls.Add(TaoNhan("The following checksums exist:", 16, 34));
            LienKetGon = TaoLienKet("Simplified view", 414, 33);
            // Tag keeps the block.
            DanhSach = new ListView { Location = D(16, 48), Size = C(489, 258), View = View.Details, FullRowSelect = true,
                HideSelection = false, MultiSelect = false, GridLines = false };
            // Each tuple holds header, width in dp and right alignment; only the From and To
            // address columns are right-aligned.
            foreach (var gt in new[] { ("#", 30, false), ("Algorithm", 196, false), ("From", 50, true), ("To", 50, true),
                ("Manually", 55, false), ("AutoCorrect", 70, false) })
                DanhSach.Columns.Add(gt.Item1, Ui.Dp(this, gt.Item2), gt.Item3 ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            NutTim = TaoNut("&Search", 16, 307, 91); NutThem = TaoNut("&Add....", 110, 307, 91);
            NutThuocTinh = TaoNut("&Properties...", 204, 307, 91); NutXoa = TaoNut("&Delete", 298, 307, 91);
            DongSai = TaoNhan("", 11, 337);
            NutPlugin = TaoNut("&Installed plugins...", 307, 332, 187);
            // Passing a reason creates the online button disabled, with that tooltip.
            NutOnline = TaoNut("Search checksum o&nline...", 307, 355, 187, 22, LY_DO_ONLINE);
            _moRong.Controls.AddRange(new Control[] { LienKetGon, DanhSach, NutTim, NutThem, NutThuocTinh, NutXoa, DongSai, NutPlugin, NutOnline });

            MenuThem = new ContextMenuStrip();
            // Enabled only when _d gives no reason that forbids editing; the tooltip then shows
            // that reason.
            MucThemKhoi = new ToolStripMenuItem("Sync block...") { ToolTipText = _d.LyDoKhongSuaKhoi ?? "", Enabled = _d.LyDoKhongSuaKhoi == null };
            MucThemChecksum = new ToolStripMenuItem("Manual checksum...") { Enabled = false, ToolTipText = LY_DO_KHOI_CHECKSUM };
            MucThemPatch = new ToolStripMenuItem("Manual Tag-Patchblock...") { Enabled = false, ToolTipText = LY_DO_PATCH };
            // Only the sync-block item can ever be enabled; the other two are created disabled.
            MenuThem.Items.AddRange(new ToolStripItem[] { MucThemChecksum, MucThemKhoi, MucThemPatch });
            // The context menu is not in Controls, so it is disposed with the form.
            Disposed += (s, e) => MenuThem.Dispose();

            NutOK = new Button { Text = "&OK", DialogResult = DialogResult.OK };
            NutHuy = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _gon, _moRong, NutOK, NutHuy });
            NutOK.BringToFront(); NutHuy.BringToFront();      // OK/Cancel belong to the host, above both panels
            AcceptButton = NutOK; CancelButton = NutHuy;

            // The compact link and the extended button start the same search.
            LienKetTim.LinkClicked += (s, e) => TimKiem(); NutTim.Click += (s, e) => TimKiem();
            LienKetMoRong.LinkClicked += (s, e) => DatCheDo(true);
            LienKetGon.LinkClicked += (s, e) => DatCheDo(false);
            // Opens the add menu just below the button's lower-left corner.
            NutThem.Click += (s, e) => MenuThem.Show(NutThem, new Point(0, NutThem.Height));
            MucThemKhoi.Click += (s, e) => ThemKhoi();
            NutThuocTinh.Click += (s, e) => ThuocTinhKhoiChon();
            NutXoa.Click += (s, e) => XoaKhoiChon();
            NutPlugin.Click += (s, e) => _d.MoPlugin?.Invoke();
            // The plug-in button and both search triggers are enabled only when _d supplies their
            // callbacks.
            NutPlugin.Enabled = _d.MoPlugin != null;
            LienKetTim.Enabled = NutTim.Enabled = _d.TimKiem != null;
            DanhSach.SelectedIndexChanged += (s, e) => CapNhatNut();
            DanhSach.DoubleClick += (s, e) => ThuocTinhKhoiChon();
            // Must run last: DatCheDo calls CapNhat, which reads every control made above.
            DatCheDo(moRong);
        }

        /// <summary>Switch between the simplified and the extended view.</summary>
        internal void DatCheDo(bool moRong)
        {
            MoRong = moRong;
            _gon.Visible = !moRong; _moRong.Visible = moRong;
            // Both the client size and the OK/Cancel positions follow the visible panel.
            ClientSize = moRong ? C(510, 393) : C(510, 295);
            if (moRong)     // the button row sits below the sync-block list
            {
                NutOK.Location = D(16, 355); NutOK.Size = C(91, 22);
                NutHuy.Location = D(110, 355); NutHuy.Size = C(84, 22);
            }
            else
            {
                NutOK.Location = D(16, 258); NutOK.Size = C(80, 21);
                NutHuy.Location = D(99, 258); NutHuy.Size = C(91, 21);
            }
            // A view switch also rebuilds the content, so the newly shown panel is current.
            CapNhat();
        }

        /// <summary>Run the checksum search, then refresh.</summary>
        internal void TimKiem()
        {
            // Does nothing without a search callback.
            if (_d.TimKiem == null) return;
            string trangThai = _d.TimKiem();
            // A null or empty result keeps the previous status text.
            if (!string.IsNullOrEmpty(trangThai)) TrangThaiChecksum = trangThai;
            CapNhat();
        }

        /// <summary>
        /// Rebuilds the status box and the list from _d and KhoiDongBo; each edit method calls it
        /// afterwards.
        /// </summary>
        internal void CapNhat()
        {
            KhungTrangThai.Text = _d.HoChecksum ?? "No checksums available";
            NhanChecksum.Enabled = _d.HoChecksum != null;
            DongChecksum.Text = TrangThaiChecksum;
            NhanDongBo.Enabled = KhoiDongBo.Count > 0;
            DongDongBo.Text = OlsSyncBlock.TrangThai(KhoiDongBo, _d.Anh, _d.DaDongBo);
            _trangThai.CapNhatBieuTuong(_d.HoChecksum != null, KhoiDongBo.Count > 0);

            // The selected row's Tag is remembered so the selection can be restored after the list
            // is cleared.
            int cu = DanhSach.SelectedIndices.Count == 1 ? DanhSach.SelectedIndices[0] : -1;
            object khoiCu = cu >= 0 ? DanhSach.Items[cu].Tag : null;
            DanhSach.BeginUpdate();
            DanhSach.Items.Clear();
            if (_d.HoChecksum != null)
                DanhSach.Items.Add(new ListViewItem(new[] { "1", _d.HoChecksum, "", "", "No", _d.TuSua ? "Yes" : "No" }) { Tag = "checksum" });
            for (int i = 0; i < KhoiDongBo.Count; i++)
            {
                SyncBlockOls s = KhoiDongBo[i];
                // Block index 0 gets number 2001 and name A; index 26 gets 2027 and name #27.
                string soThuTu = (2001 + i).ToString(CultureInfo.InvariantCulture), ten = "Sync-Block " + TenKhoi(i);
                string bang = _d.LaKhoiSongSong(s) ? "Parallel map" : "Manual";
                // Each block gives two rows with the same Tag, one per area; the end address is
                // start plus SoByte minus 1 in long, e.g. Dich 0x1000 with 0x200 bytes gives
                // 0x11FF before the base is added.
                DanhSach.Items.Add(new ListViewItem(new[] { soThuTu, ten + " (Area I)", ChuDiaChi(s.Dich), ChuDiaChi((long)s.Dich + s.SoByte - 1), bang, "Yes" }) { Tag = s });
                DanhSach.Items.Add(new ListViewItem(new[] { soThuTu, ten + " (Area II)", ChuDiaChi(s.Nguon), ChuDiaChi((long)s.Nguon + s.SoByte - 1), bang, "Yes" }) { Tag = s });
            }   // end for (int i)
            DanhSach.EndUpdate();
            // Both area rows share a Tag, so the first one, Area I, is selected again.
            if (khoiCu != null)
                foreach (ListViewItem dong in DanhSach.Items)
                    if (dong.Tag == khoiCu) { dong.Selected = true; break; }
            // Counts blocks that KhoiSai marks wrong; the text stays empty when there are none.
            int sai = KhoiDongBo.Count(KhoiSai);
            DongSai.Text = sai > 0 ? sai + " sync block(s) not correct. " : "";
            CapNhatNut();
        }

        /// <summary>
        /// Enables Properties for any selected block, but Delete only when editing is allowed.
        /// </summary>
        private void CapNhatNut()
        {
            SyncBlockOls s = KhoiChon;
            NutThuocTinh.Enabled = s != null;
            NutXoa.Enabled = s != null && _d.LyDoKhongSuaKhoi == null;
            _tip.SetToolTip(NutXoa, s != null && _d.LyDoKhongSuaKhoi != null ? _d.LyDoKhongSuaKhoi : "");   // clears the reason otherwise
        }

        /// <summary>
        /// Null when zero or several rows are selected or the checksum row is selected, since only
        /// sync rows carry a SyncBlockOls Tag.
        /// </summary>
        internal SyncBlockOls KhoiChon
        {
            get
            {
                if (DanhSach.SelectedItems.Count != 1) return null;
                return DanhSach.SelectedItems[0].Tag as SyncBlockOls;
            }
        }

        /// <summary>Wrong: the two areas don't match and the flags don't mark the block as following the maps.</summary>
        private bool KhoiSai(SyncBlockOls s)
        {
            // Matching areas make a block correct; a null result from Trung counts as not
            // matching, so the flags decide.
            if (OlsSyncBlock.Trung(s, _d.Anh).GetValueOrDefault()) return false;
            bool coCo = OlsSyncBlock.DocCo(s, out var cheDo, out bool coCheDo, out bool coSoByte);
            // A block is wrong unless its flags can be read and give the TheoXoa or TheoGhi mode.
            return !(coCo && (cheDo == OlsSyncBlock.CheDoKhoi.TheoXoa || cheDo == OlsSyncBlock.CheDoKhoi.TheoGhi));
        }

        /// <summary>Select a row from code.</summary>
        internal void ChonDong(int i)
        {
            // Reading Handle creates the native list view first if it does not exist yet.
            IntPtr h = DanhSach.Handle;
            DanhSach.SelectedIndices.Clear();
            // An index out of range just leaves nothing selected.
            if (i >= 0 && i < DanhSach.Items.Count) DanhSach.Items[i].Selected = true;
            CapNhatNut();
        }

        /// <summary>Add a new sync block.</summary>
        internal void ThemKhoi()
        {
            // When editing is forbidden, the reason is shown and no dialog opens.
            if (_d.LyDoKhongSuaKhoi != null) { Bao(_d.LyDoKhongSuaKhoi); return; }
            using (HopKhoiDongBo h = new HopKhoiDongBo(null, false, _d.GocDiaChi, _d.Anh.Length, true))
            {
                if (MoHopKhoi(h) != DialogResult.OK || h.KetQua == null) return;
                var kq = h.KetQua.Value;
                // Duplicates are matched on target, source and length only; the mode is not
                // compared.
                if (KhoiDongBo.Any(s => s.Dich == kq.Dich && s.Nguon == kq.Nguon && s.SoByte == kq.SoByte))
                { Bao("This sync block already exists."); return; }
                KhoiDongBo.Add(OlsSyncBlock.TaoTay(kq.Dich, kq.Nguon, kq.SoByte, kq.CheDo));
                DaDoiKhoi = true; CapNhat();
            }
        }

        /// <summary>Properties: a locked block is shown read-only; otherwise the changed block replaces it.</summary>
        internal void ThuocTinhKhoiChon()
        {
            SyncBlockOls s = KhoiChon;
            if (s == null) return;
            bool coCo = OlsSyncBlock.DocCo(s, out var cheDo, out bool coCheDo, out bool coSoByte);
            // A block whose flags cannot be read stays locked unless it is a plain copy.
            bool khoa = _d.LaKhoiSongSong(s) || _d.LyDoKhongSuaKhoi != null || (!(coCo && coCheDo) && !OlsSyncBlock.ChepThang(s));
            // The last argument is true only when the flags, the mode and the byte count can all
            // be read.
            using (HopKhoiDongBo h = new HopKhoiDongBo(s, khoa, _d.GocDiaChi, _d.Anh.Length, coCo && coCheDo && coSoByte))
            {
                // A locked dialog never writes back, even after OK.
                if (MoHopKhoi(h) != DialogResult.OK || khoa || h.KetQua == null) return;
                var kq = h.KetQua.Value;
                bool doiCheDo = coCheDo && coSoByte && kq.CheDo != cheDo;
                // An unchanged block returns early, so DaDoiKhoi is not set.
                if (kq.Dich == s.Dich && kq.Nguon == s.Nguon && kq.SoByte == s.SoByte && !doiCheDo) return;
                // Readable mode and length rebuild the block with the new mode; an unreadable mode
                // gives a plain copy block; otherwise the new addresses are kept with a clone of
                // the old Con bytes.
                KhoiDongBo[KhoiDongBo.IndexOf(s)] = coCheDo && coSoByte ? OlsSyncBlock.TaoTay(kq.Dich, kq.Nguon, kq.SoByte, kq.CheDo)
                    : !coCheDo ? OlsSyncBlock.TaoChepThang(kq.Dich, kq.Nguon, kq.SoByte)
                    : new SyncBlockOls { Dich = kq.Dich, Nguon = kq.Nguon, SoByte = kq.SoByte, Con = (byte[])s.Con.Clone() };
                DaDoiKhoi = true; CapNhat();
            }
        }

        /// <summary>Delete the selected block.</summary>
        internal void XoaKhoiChon()
        {
            SyncBlockOls s = KhoiChon; if (s == null) return;
            // The delete button is already disabled in this case, but a call from code still gets
            // the message.
            if (_d.LyDoKhongSuaKhoi != null) { Bao(_d.LyDoKhongSuaKhoi); return; }
            KhoiDongBo.Remove(s); DaDoiKhoi = true; CapNhat();
        }

        /// <summary>
        /// Messages go to HoiThay when it is set, otherwise to an information box owned by this
        /// form.
        /// </summary>
        private void Bao(string s)
        {
            if (HoiThay != null) HoiThay(s, MessageBoxButtons.OK);
            else MessageBox.Show(this, s, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// 0 gives A and 25 gives Z; from 26 on the name is # plus the one-based number, e.g. #27.
        /// </summary>
        internal static string TenKhoi(int i) => i < 26 ? ((char)('A' + i)).ToString() : "#" + (i + 1);

        /// <summary>Address = base + offset in uppercase hex, with a comma every four digits.</summary>
        internal string ChuDiaChi(long diaChi)
        {
            // Inserting from the right keeps earlier positions valid: 0x801234 becomes "80,1234"
            // and 0x12345678 becomes "1234,5678".
            string s = (_d.GocDiaChi + diaChi).ToString("X", CultureInfo.InvariantCulture);
            for (int i = s.Length - 4; i > 0; i -= 4) s = s.Insert(i, ",");
            return s;
        }

        private Point D(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        private Size C(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));
        /// <summary>
        /// sang set to false creates the label disabled, which shows it greyed.
        /// </summary>
        private Label TaoNhan(string s, int x, int y, bool sang = true)
            => new Label { Text = s, Location = D(x, y), AutoSize = true, Enabled = sang, UseMnemonic = false };
        private LinkLabel TaoLienKet(string s, int x, int y, string lyDo = null)
        {
            bool cao = SystemInformation.HighContrast;
            bool tinhChinh = MiroviaTheme.Enabled && !cao;
            // High contrast uses the HotTrack colour, the dark theme uses the accent colour, and
            // every other case uses green.
            Color lk = cao ? SystemColors.HotTrack
                : tinhChinh && MiroviaTheme.Dark ? MiroviaTheme.Accent : Color.Green;
            // A link that gets a reason is created disabled; high contrast always underlines
            // links.
            var nut = new LinkLabel { Text = s, Location = D(x, y), AutoSize = true, Enabled = lyDo == null, UseMnemonic = false,
                LinkColor = lk, ActiveLinkColor = lk, DisabledLinkColor = tinhChinh ? MiroviaTheme.Muted : SystemColors.GrayText,
                LinkBehavior = cao ? LinkBehavior.AlwaysUnderline : LinkBehavior.HoverUnderline };
            // Reason tooltip, not an alert.
            if (lyDo != null) _tip.SetToolTip(nut, lyDo);
            return nut;
        }
        private Button TaoNut(string s, int x, int y, int w, int h = 22, string lyDo = null)
        {
            var b = new Button { Text = s, Location = D(x, y), Size = C(w, h) };
            // A button that gets a reason is created disabled with that tooltip; without one it
            // stays enabled.
            if (lyDo != null) { b.Enabled = false; _tip.SetToolTip(b, lyDo); }    // same reason tooltip as the links above
            return b;
        }
    }
}
