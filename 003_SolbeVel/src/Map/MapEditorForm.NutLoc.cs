using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BeltaNix;
using SolbeVel;
using WinForm = System.Windows.Forms.Form;

namespace SolbeVel.Map
{
    // OLS map editor: filter bar of the map tree, change counters on folders and related helpers.
    internal sealed partial class MapEditorForm : WinForm
    {
        // frame of the search box plus a small drop-down arrow drawn pixel by pixel
        private void VeKhungTim(Graphics g)
        {
            int rong = _khungTim.Width, cao = _khungTim.Height;
            using (var vien = new Pen(_oTimCoTieuDiem ? VienOTimTieuDiem : HangNutMapSel.VienOTim))
                g.DrawRectangle(vien, 0, 0, rong - 1, cao - 1);
            // The arrow is drawn in k×k blocks, so at 144 dpi k is round(1.5) = 2 and the whole
            // arrow doubles in size.
            int k = Math.Max(1, (int)Math.Round(DeviceDpi / 96d));     // one arrow pixel per 96 dpi
            int x0 = rong - 1 - 13 * k;
            int y0 = (cao - 4 * k) / 2 + k;
            void Diem(int dx, int dy, Color mau)
            {
                using var co = new SolidBrush(mau);
                g.FillRectangle(co, x0 + dx * k, y0 + dy * k, k, k);
            }
            Diem(0, 0, MuiThaTimDau); Diem(1, 0, MuiThaTim); Diem(5, 0, MuiThaTim); Diem(6, 0, MuiThaTimDau);
            Diem(1, 1, MuiThaTim); Diem(2, 1, MuiThaTim); Diem(4, 1, MuiThaTim); Diem(5, 1, MuiThaTim);
            Diem(2, 2, MuiThaTim); Diem(3, 2, MuiThaTimDinh); Diem(4, 2, MuiThaTim);
            Diem(3, 3, MuiThaTim);
        }

        // search box gains / loses focus: repaint the frame; on leaving (drop-down closed) record the search history
        private void OTimDoiTieuDiem(bool co)
        {
            _oTimCoTieuDiem = co;
            _khungTim?.Invalidate();
            // The history is recorded only when focus moves outside both the box and its open
            // drop-down, so choosing from the list does not record it.
            if (!co && !(_thaTim?.Visible ?? false))
                GhiLichSuTimMapSel();
        }

        private static Color WoKhac => MiroviaTheme.Enabled ? MiroviaTheme.Modified : Color.White;

        private bool NutLocDangBat => _locBit != 0 || _locDoi != 0 || _locCo != 0 || _locDau != 0;

        // does a map pass the active toolbar filters
        private bool QuaNutLoc(OlsMap m)
        {
            if (_locBit > 0 && m.Elem * 8 != _locBit) return false;
            // A value of -1 means "same element width as the hex view"; without a hex view this
            // test is skipped and every width passes.
            if (_locBit < 0 && _hex != null && m.Elem != _hex.Elem) return false;   // same width as the hex view
            // Values 1 to 3 compare the declared class and 4 to 6 compare the shape-based class,
            // so 5 selects maps that are curves by shape.
            if (_locCo is >= 1 and <= 3 && KieuCo(m) != _locCo) return false;
            if (_locCo is >= 4 and <= 6 && KieuCoThuc(m) != _locCo - 3) return false;
            if (_locDau is 1 or 2 && m.Marker != (_locDau == 1)) return false;
            // Value 3 keeps maps with a comment and value 4 keeps maps without one.
            if (_locDau is 3 or 4 && string.IsNullOrEmpty(m.Comment) == (_locDau == 3)) return false;
            // Value 1 keeps changed maps and any other nonzero value keeps unchanged maps.
            if (_locDoi != 0 && IsChanged(m) != (_locDoi == 1)) return false;
            return true;
        }

        // 1 = single value, 2 = curve, 3 = map; by declared type, else by shape
        internal static int KieuCo(OlsMap m) => m.Type switch
        {
            2 => 1,
            3 => 2,
            4 or 5 => 3,
            _ => m.Count <= 1 ? 1 : m.Rows > 1 && m.Cols > 1 ? 3 : 2,
        };

        // same classes, by shape only
        internal static int KieuCoThuc(OlsMap m)
        {
            if (m.Count <= 1) return 1;
            return m.Rows <= 1 || m.Cols <= 1 ? 2 : 3;
        }

        // true when the image differs from the baseline (within the effective range, else over the common length)
        private bool AnhKhacMoc()
        {
            var moc = Moc; var own = _pr?.Image;
            if (moc == null || own == null) return false;
            long off; int n;
            // With an effective range (a, b), only the bytes from a up to b are compared, so a
            // range of 0x100..0x180 checks 128 bytes; n of zero or less counts as unchanged.
            if (MienMocLechHieuLuc is (var a, var b)) { off = a; n = (int)(b - a); }
            else { off = 0; n = Math.Min(moc.Length, own.Length); }
            return n > 0 && !own.AsSpan((int)off, n).SequenceEqual(moc.AsSpan((int)off, n));
        }

        // marks the hex node as changed when the image differs from the baseline; true if the mark moved
        private bool DatHexKhac()
        {
            if (_nodeHex == null) return false;
            // HashSet Add and Remove report whether the set changed, so the result is true only
            // when the mark was set or cleared by this call.
            return AnhKhacMoc() ? _hexKhac.Add(_nodeHex) : _hexKhac.Remove(_nodeHex);
        }

        // folder node shows "Name (changed/total)" for the maps inside it
        private void DatChuThuMuc(TreeNode? n)
        {
            if (n == null || string.IsNullOrEmpty(n.Name))
                return;                                   // leaves + virtual nodes: just their name
            int tong = 0, doi = 0;
            foreach (TreeNode c in ConCuaThuMuc(n))
            {
                if (c.Tag is OlsMap m) { tong++; if (_changed.Contains(m)) doi++; }
                else if (c.Tag as string == "hex") { tong++; if (_hexKhac.Contains(c)) doi++; }  // hex node counts as one entry
            }
            // "scan" and "hexdir" show their count even when empty
            var thuMuc = n.Tag as string == "scan" || n.Tag as string == "hexdir";
            // An empty ordinary folder shows only its name, and the changed count is left out when
            // it is zero, so 3 changed of 12 shows "Name (3/12)" and none changed shows "Name
            // (12)".
            var tren = tong == 0 && !thuMuc ? n.Name : n.Name + " (" + (doi > 0 ? doi + "/" : "") + tong + ")";
            // The text is assigned only when it differs, which avoids needless tree repaints on
            // every recount.
            if (n.Text != tren)
                n.Text = tren;
        }

        // recounts every folder caption in the tree
        private void DemLaiThuMuc()
        {
            void Duyet(IEnumerable<TreeNode> ds)
            {
                foreach (var n in ds)
                {
                    if (n.Tag is OlsMap) continue;                         // map leaf: nothing to sum
                    // Root, hex and placeholder nodes keep their caption, although the recursion
                    // still descends into their children.
                    if (n.Tag is string t && t != "root" && t != "hex" && t != GIU_CHO)
                        DatChuThuMuc(n);                                   // virtual nodes keep their caption
                    Duyet(ConCuaThuMuc(n));
                }
            }
            if (_tree == null) return;
            Duyet(_tree.Nodes.Cast<TreeNode>());
            _tree.Invalidate();                                    // repaint the now-recounted folders
        }

        private bool ThuMucCoKhac(TreeNode n)
        {
            foreach (TreeNode c in ConCuaThuMuc(n))
            {
                if (c.Tag is OlsMap m) { if (_changed.Contains(m)) return true; }
                else if (c.Tag as string == "hex" && _hexKhac.Contains(c)) return true;   // changed hex node
            }
            return false;
        }

        // === filter bar above the map tree ===
        private ToolStrip BuildHangLoc()
        {
            ToolStrip ts = new()
            {
                Dock = DockStyle.Top,
                Renderer = new VeHangLoc(),
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Ui.WoNenKhung,
                Font = new Font("Segoe UI", 9f),
                AutoSize = false,
                Height = Ui.Dp(this, 20),
                Padding = new Padding(Ui.Dp(this, 5), 0, Ui.Dp(this, 11), 0),
                Margin = new Padding(0, Ui.Dp(this, 2), 0, Ui.Dp(this, 3)),
                LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
                CanOverflow = false,                                            // no overflow menu
                ShowItemToolTips = true,
            };
            var bit = Nut("▮▮▮▾", "Filter: by bit width", true, () => MapIcons.LocBit());
            var doi = Nut("Δ▾", "Filter: by changes\r\n\r\nShift: Skip dialog (changes on / off)", true, () => MapIcons.LocDoi());
            var co = Nut("i⌐▾", "Filter: by sizes\r\n\r\nShift: Skip dialog (size: 2d on / off)", true, MapIcons.LocCo);
            var dau = Nut("⚑▾", "Filter: by markers\r\n\r\nShift: Skip dialog (markers on / off)", true, () => MapIcons.LocDau());
            var trung = Nut("KK▾", "Filter: by duplicates", true, () => MapIcons.LocTrung());
            var tat = Nut("Off", "Turn off all searches and filters", true, null, 29);
            tat.Margin = new Padding(Ui.Dp(this, 1), 0, 0, 0);
            _nutLoc = new[] { bit, doi, co, dau, trung };
            for (int i = 0; i < _nutLoc.Length; i++)
            {
                // The index is copied so each button's handler captures its own filter type and
                // not the final loop value. A click opens the filter menu under the button, Shift+click
                // quick-toggles.
                int loai = i;
                var b = _nutLoc[i];
                b.Click += (_, _) => { if ((ModifierKeys & Keys.Shift) != 0) DaoLocNhanh(loai); else MenuLoc(loai).Show(b.Owner, new Point(b.Bounds.Left, b.Bounds.Bottom)); };
            }
            tat.Click += (_, _) => TatHetLoc();
            // Far right, beside "Off": the ▼ command menu
            var opcione = Nut("▼", "Additional commands for this dialog: export the list into a CSV file, search the map list, show / hide columns, show / hide maps by bit width (Help: The dialog Map selection)", true, null, 18);
            opcione.Click += (_, _) => MoMenuTamGiac(opcione.Owner, opcione);
            opcione.Alignment = ToolStripItemAlignment.Right;
            opcione.DisplayStyle = ToolStripItemDisplayStyle.None;    // the renderer draws it
            opcione.Tag = "tam-giac";                                 // the renderer swaps its lines for a triangle
            _nutTamGiac = opcione;
            ts.Items.AddRange(new ToolStripItem[]
            {
                Nut("=?", "Filter: by content (values)\r\n\r\nNot available yet.", false, () => MapIcons.LocNoiDung()),
                bit, doi, co, dau, trung,
                Nut("≡", "Filter: Search individual fields\r\n\r\nNot available yet.", false, () => MapIcons.LocTruong()),
                tat,
                opcione,
            });
            _hangLoc = ts;
            DongBoNutLoc();
            return ts;
        }

        internal ContextMenuStrip MenuLoc(int loai)
        {
            var menu = _menuLoc ??= new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
            // The menu is reused across filter types, so old items are removed and disposed before
            // being rebuilt for the type asked for.
            foreach (ToolStripItem t in menu.Items.Cast<ToolStripItem>().ToList()) { menu.Items.Remove(t); t.Dispose(); }
            int hien = GiaTriLoc(loai);                          // current value gets the check mark
            foreach (var (ten, gt, xoa) in NhomLoc593.Single(x => x.Loai == loai).Muc)
            {
                if (!xoa) { menu.Items.Add(Xam(ten, null, LY_DO_MOT_BIT)); continue; }   // disabled entry, reason as tip
                // The value is copied into a local so each click handler captures the value of its
                // own entry.
                var gt0 = gt;
                var m = new ToolStripMenuItem(ten) { Checked = gt0 == hien };
                m.Click += (_, _) => DatLoc(loai, gt0);
                menu.Items.Add(m);
            }
            return menu;
        }

        private int GiaTriLoc(int loai) => loai switch { 0 => _locBit, 1 => _locDoi, 2 => _locCo, 3 => _locDau, _ => _locTrung };

        internal void DatLoc(int loai, int gt)
        {
            switch (loai) { case 0: _locBit = gt; break; case 1: _locDoi = gt; break; case 2: _locCo = gt; break; case 3: _locDau = gt; break; default: _locTrung = gt; break; }
            DongBoNutLoc();
            FillTree();
        }

        // quick toggle between "all" and the most common choice (changes = changed, size = 2D, marker = marked)
        internal void DaoLocNhanh(int loai)
        {
            switch (loai)
            {
                // Size toggles between all and 3 (map by declared type), and marker toggles
                // between all and 1 (marked).
                case 1: DatLoc(1, _locDoi == 1 ? 0 : 1); break;                 // Δ
                case 2: DatLoc(2, _locCo == 3 ? 0 : 3); break;                  // ▭
                case 3: DatLoc(3, _locDau == 1 ? 0 : 1); break;                 // ⚑
            }
        }

        internal void TatHetLoc()
        {
            // Every filter, including duplicates, is reset before the search text is cleared, and
            // FillTree then runs once after both changes.
            _locBit = _locDoi = _locCo = _locDau = _locTrung = 0;
            DongBoNutLoc();
            if (_filter != null && _filter.Text.Length > 0) _filter.Text = "";
            FillTree();
        }

        private void DongBoNutLoc()
        {
            if (_nutLoc == null) return;
            for (int i = 0; i < _nutLoc.Length; i++)
            {
                var b = _nutLoc[i];
                b.Checked = GiaTriLoc(i) != 0;                   // pressed = the filter is on
                var f = HinhNutLoc(i, GiaTriLoc(i));
                // The old bitmap is disposed before it is replaced so that each resync does not
                // leak a GDI image.
                b.Image?.Dispose();                              // replace the bitmap only: keep the tip and button word
                b.Image = MapIcons.Raster(f(), Ui.Dp(this, 16));
                b.Tag = f;
                if (MiroviaTheme.Khung)
                {
                    // In frame mode the raster just assigned is discarded and GanHinh supplies the
                    // image from the stored figure instead.
                    b.Image.Dispose();
                    MapIcons.GanHinh(b, f);
                }
            }
        }

        // button image that follows the filter value
        internal static Func<Luoi> HinhNutLoc(int loai, int gt) => loai switch
        {
            0 => gt switch { -1 => MapIcons.LocBitHex, 8 => () => MapIcons.LocBitBat(1), 16 => () => MapIcons.LocBitBat(2), 32 => () => MapIcons.LocBitBat(4), _ => MapIcons.LocBit },
            1 => gt switch { 1 => MapIcons.LocDoiCo, 2 => MapIcons.LocDoiKhong, _ => MapIcons.LocDoi },
            2 => gt switch { 1 or 4 => () => MapIcons.LocCoBat(1), 2 or 5 => () => MapIcons.LocCoBat(2), 3 or 6 => () => MapIcons.LocCoBat(3), _ => MapIcons.LocCo },
            3 => gt switch { 1 => MapIcons.LocDauCo, 2 => MapIcons.LocDauKhong, 3 => MapIcons.LocDauGhiChu, 4 => MapIcons.LocDauKhongGhiChu, _ => MapIcons.LocDau },
            _ => gt switch { 1 => MapIcons.LocTrungAn, 2 => MapIcons.LocTrungChi, _ => MapIcons.LocTrung },
        };

        // KK: map nodes with the same address are duplicates
        private void LocTrungCay(TreeNode goc)
        {
            var dong = new List<TreeNode>();
            void Duyet(TreeNodeCollection ds)
            {
                foreach (TreeNode n in ds)
                {
                    if (n.Tag is OlsMap) dong.Add(n);
                    else Duyet(n.Nodes);
                }
            }
            // Maps are collected into a list first because nodes are removed afterwards and a
            // TreeNodeCollection must not change while it is being enumerated.
            Duyet(goc.Nodes);

            // count of maps per address
            var dem = dong.GroupBy(n => ((OlsMap)n.Tag!).Addr).ToDictionary(x => x.Key, x => x.Count());
            var gotovo = new HashSet<uint>();
            foreach (var n in dong)
            {
                var m = (OlsMap)n.Tag!;
                // With _locTrung 1, the first map at each address is kept and later ones are
                // removed; with any other value, maps whose address occurs only once are removed,
                // leaving only duplicates.
                bool tsho = _locTrung == 1 ? !gotovo.Add(m.Addr) : dem[m.Addr] < 2;
                // The node is removed from _node as well so that lookups do not find a map that is
                // no longer in the tree.
                if (tsho) { n.Remove(); _node.Remove(m); }
            }
        }

        internal ToolStrip HangLoc => _hangLoc;

        internal bool DongCayCoThayDoi(TreeNode? n)
        {
            if (n?.Tag is OlsMap m) return _changed.Contains(m);       // a map: changed itself
            if (n?.Tag as string == "hex") return _hexKhac.Contains(n!);  // hex node: changed image
            return n != null && n.Tag as string != "root" && ThuMucCoKhac(n);   // a folder: something within it has changed
        }

        internal static string TipTuChep(LuaChonChuyen lc)
        {
            string sem = lc.Kieu switch
            {
                0 => lc.MoiO ? "Absolute, even unchanged" : "Absolute, only changed",
                1 => "Delta",
                2 => "Percent",
                _ => "Not transferred",
            };
            return TIP_TU_CHEP + sem;
        }

        private void DatThanhNoiNgang(bool ngang)
        {
            var tlp = _cmpConnect?.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
            // Vertical is the state when _kieuThanhDoc is null and horizontal when it holds the
            // saved layout, so a request for the layout already shown returns at once and the
            // saved layout is never overwritten.
            if (tlp == null || ngang == (_kieuThanhDoc != null)) return;
            var muc = tlp.Controls.Cast<Control>().ToArray();
            // Scrolling back to the origin first keeps the panel from being placed at a stale
            // scroll offset once its Dock and Location change.
            tlp.SuspendLayout(); _cmpConnect.AutoScrollPosition = Point.Empty;
            tlp.Dock = ngang ? DockStyle.None : DockStyle.Fill; tlp.Location = Point.Empty;
            // The vertical Dock, Anchor, Size and Margin of each control are captured before they
            // are changed, because the way back to vertical restores them from this dictionary by
            // control.
            if (ngang) _kieuThanhDoc = muc.ToDictionary(c => c, c => (c.Dock, c.Anchor, c.Size, c.Margin));
            // Clearing Controls, RowStyles and ColumnStyles lets the same controls be re-added
            // into a grid with new dimensions; the controls themselves stay referenced through
            // muc.
            tlp.Controls.Clear(); tlp.RowStyles.Clear(); tlp.ColumnStyles.Clear();
            tlp.ColumnCount = ngang ? muc.Length : 1; tlp.RowCount = ngang ? 1 : muc.Length;
            if (!ngang) tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < muc.Length; i++)
            {
                var c = muc[i];
                if (ngang)
                {
                    c.Dock = DockStyle.None; c.Anchor = AnchorStyles.Left; c.Margin = new Padding(2, 2, 2, 2);
                    tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    if (c is TrackBar tb) { tb.Orientation = Orientation.Horizontal; c.Size = new Size(Ui.Dp(this, 90), Ui.Dp(this, 32)); }
                }
                else
                {
                    // The indexer throws if a control was added to the panel while it was
                    // horizontal, since only the controls present when switching to horizontal
                    // were recorded.
                    var o = _kieuThanhDoc![c];
                    if (c is TrackBar tb) tb.Orientation = Orientation.Vertical;
                    c.Dock = o.Dock;
                    c.Anchor = o.Anchor; c.Size = o.Size; c.Margin = o.Margin;
                    tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                }
                tlp.Controls.Add(c, ngang ? i : 0, ngang ? 0 : i);
            }
            // Clearing the saved layout marks the panel as vertical again, so the next switch to
            // horizontal takes a fresh snapshot.
            if (!ngang)
                _kieuThanhDoc = null;
            tlp.ResumeLayout(true);
        }
    }
}
