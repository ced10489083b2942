/*
 * Shows the differences against a reference file in a virtual ListView, with a filter bar (start
 * address, maximum rows, options menu), quick-edit buttons, and context menus for columns and
 * rows. The host fills the table through DatHang. When LocDoi fires, it reads the filters back
 * through DocTuDiaChi, DocSoToiDa, PhamViChon and LocMap, and it reacts to ChonHang, BamSua and
 * HoiTroLyTaiDiaChi. Selection is synchronised both ways: BangChonDoi raises ChonHang, TheoConTro
 * ignores calls made while that event is running, and _dongBo keeps selection changes made by code
 * from being reported back. Rows are formatted only on demand, from the stored list and the base
 * address, element size, number base and decimals set by the last DatHang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using SolbeVel.SoSanh;

namespace SolbeVel.Map
{
    /// <summary>Menu <c>Window ▸ Differences…</c> — hiện kết quả so sánh với tệp tham chiếu, kèm các nút sửa nhanh và menu tùy chọn.</summary>
    internal sealed class CuaSoKhacBiet : MiroviaForm
    {
        /// <summary>
        /// Both boxes raise LocDoi on Enter and on losing focus; their text is normalised only when
        /// the host reads it through DocTuDiaChi and DocSoToiDa.
        /// </summary>
        internal readonly TextBox TuDiaChi, SoToiDa;
        internal readonly Button TuyChon;
        internal readonly ContextMenuStrip MenuTuyChon;
        internal readonly ToolStripMenuItem MucHexMap, MucDangThay, MucVungChon, MucMapCuaToi, MucMapTiemNang, MucNgoaiMap;
        internal readonly ListView Bang;
        internal readonly Label GhiChu;
        internal readonly Button[] NutSua;

        /// <summary>
        /// Display settings from the last DatHang: _nen is added to each row's offset when the
        /// address is shown, and a non-null _leSoThuc switches values to floating-point output with
        /// that many decimals.
        /// </summary>
        private uint _nen;
        private int? _leSoThuc;
        /// <summary>
        /// _dongBo is true while code changes the selection, so BangChonDoi does not raise
        /// ChonHang; _dangPhat is true while ChonHang is running, so TheoConTro does not re-select
        /// from its own echo.
        /// </summary>
        private bool _dongBo, _dangPhat;

        /// <summary>Tên bản đồ chứa một địa chỉ; <c>null</c> khi địa chỉ không nằm trong bản đồ nào.</summary>
        internal Func<int, string> TenMapTaiDiaChi;

        /// <summary>
        /// Created on first use and reused; its items are rebuilt on every open. _dangDatLai stops
        /// the filter items from raising LocDoi while "Reset this menu" runs.
        /// </summary>
        private ContextMenuStrip _menuHang;
        private bool _dangDatLai;

        internal readonly ContextMenuStrip MenuCot;
        private readonly ToolStripMenuItem _mucCotMenu;
        /// <summary>
        /// Two twin items per column: row 0 in the header menu, row 1 in the "Columns" submenu of
        /// the options menu.
        /// </summary>
        private readonly ToolStripMenuItem[,] _mucCot;
        private readonly ToolTip _tip;
        private string _lyDoKhoa;

        /// <summary>Lựa chọn trong bảng đổi: địa chỉ đầu và cuối đang chọn.</summary>
        internal event Action<int, int> ChonHang;

        /// <summary>Bấm một nút sửa nhanh — kèm danh sách mọi địa chỉ đang chọn.</summary>
        internal event Action<LenhSuaNhanh, IReadOnlyList<int>> BamSua;

        /// <summary>Phạm vi hoặc bộ lọc vừa đổi.</summary>
        internal event Action LocDoi;

        /// <summary>Hỏi trợ lý về bản đồ tại một địa chỉ.</summary>
        internal event Action<int> HoiTroLyTaiDiaChi;

        /// <summary>Thực đơn chuột phải của một dòng bảng.</summary>
        internal ContextMenuStrip DungMenuHang(int chiSo)
        {
            // An out-of-range row index yields null, and the caller then shows no menu.
            if (chiSo < 0 || chiSo >= _ds.Count) return null;
            int dc = _ds[chiSo].DiaChi;
            string ten = TenMapTaiDiaChi?.Invoke(dc);
            if (_menuHang == null)
            {
                _menuHang = new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
            }

            // The old items are disposed before clearing, because every open creates new items
            // whose handlers capture that row's address.
            foreach (var x in _menuHang.Items.Cast<ToolStripItem>().ToList()) x.Dispose();
            _menuHang.Items.Clear();
            var hoi = new ToolStripMenuItem("Ask the assistant about this map")
            {
                Enabled = ten != null,
                ToolTipText = ten != null
                    ? $"Opens the AI assistant pane with map \"{ten}\" in \"Will send\". Nothing is sent until you press Send."
                    : "This address is not inside a map."
            };
            // dc is captured at build time, so the click reports the address of the row that was
            // right-clicked.
            hoi.Click += (_, _) => { BeltaNix.App.BaoLoi.LenhGanDay.Ghi(DateTime.Now, "Ask the assistant about this map"); HoiTroLyTaiDiaChi?.Invoke(dc); };
            _menuHang.Items.Add(hoi);
            BeltaNix.App.UiLanguage.ApplyItems(_menuHang.Items);
            return _menuHang;
        }

        /// <summary>Phạm vi đang chọn.</summary>
        internal PhamVi PhamViChon { get; private set; }

        /// <summary>
        /// Replaced as a whole by DatHang; the virtual list size always follows its count.
        /// </summary>
        private List<DongKhacBiet> _ds = new List<DongKhacBiet>();

        /// <summary>Số byte mỗi phần tử: 1, 2 hoặc 4.</summary>
        private int _coO = 1;

        private CoSo _coSo = CoSo.Hex;

        /// <summary>
        /// Remembers a column's width when it is hidden, so showing it again restores that width.
        /// </summary>
        private readonly Dictionary<int, int> _rongCu = new Dictionary<int, int>();

        internal CuaSoKhacBiet()
        {
            TextBox O(string chu, int rong)
            {
                var o = new TextBox { Text = chu, Width = Ui.Dp(this, rong), Margin = new Padding(2, 2, 8, 2) };
                // Enter is marked handled and its key press suppressed, so the key does not reach
                // the text box; LocDoi fires instead.
                o.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; LocDoi?.Invoke(); } };
                o.Leave += (_, _) => LocDoi?.Invoke();
                return o;
            }
            Label Nhan(string chu) => new Label { Text = chu, AutoSize = true, Margin = new Padding(4, 6, 0, 2), ForeColor = Ui.ChromeText };
            ToolStripMenuItem PV(string chu, PhamVi pv)
            {
                // Only HexdumpMap starts checked, which matches PhamViChon's default (the first
                // enum member).
                var m = new ToolStripMenuItem(chu) { Checked = pv == PhamVi.HexdumpMap };
                m.Click += (_, _) => DatPhamVi(pv);
                return m;
            }

            // These options are shown checked but can never be toggled; the tooltip gives the
            // reason.
            ToolStripMenuItem Xam(string chu, string vi) => new ToolStripMenuItem(chu) { Checked = true, Enabled = false, ToolTipText = vi };
            ToolStripMenuItem Loc(string chu)
            {
                var m = new ToolStripMenuItem(chu) { Checked = true, CheckOnClick = true };
                // Every toggle re-runs the filter, unless the reset item is changing the checks.
                m.CheckedChanged += (_, _) => { if (!_dangDatLai) LocDoi?.Invoke(); };
                return m;
            }
            Text = KhacBiet.TieuDeKhung(0);
            BackColor = Ui.ChromeBg;
            Font = new System.Drawing.Font("Segoe UI", 9f);

            var tip = new ToolTip();
            _tip = tip;
            TuDiaChi = O("0", 70);
            // 20000 is the same fallback DocSoToiDa uses for invalid input.
            SoToiDa = O(20000.ToString(CultureInfo.InvariantCulture), 70);

            TuyChon = new Button
            {
                Size = new Size(Ui.Dp(this, 24), Ui.Dp(this, 23)), FlatStyle = FlatStyle.Flat, TabStop = false,
                Margin = new Padding(2),
                Image = MapIcons.Raster(MapIcons.BanhRang(), Ui.Dp(this, 16), false)
            };
            TuyChon.FlatAppearance.BorderSize = 0;
            if (MiroviaTheme.Khung) MiroviaTheme.SetButtonIcon(TuyChon, MapIcons.BanhRang);
            tip.SetToolTip(TuyChon, "Options — scope and areas to list.");
            MenuTuyChon = new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
            MucHexMap = PV("In hexdump/map", PhamVi.HexdumpMap);
            MucDangThay = PV("In visible area", PhamVi.VungDangThay);
            MucVungChon = PV("In selection", PhamVi.VungChon);
            MucHexMap.ToolTipText = "The whole hexdump, or the whole map when a map window is active.";
            MucDangThay.ToolTipText = "Only the part of the hexdump visible on screen (map window: the whole map).";
            MucVungChon.ToolTipText = "Only the selected range (hexdump) or the selected cells (map window).";
            MucMapCuaToi = Loc("Search in my maps");
            MucMapTiemNang = Loc("Search in potential maps");
            MucNgoaiMap = Loc("Search outside of all maps");
            var mucLayLai = new ToolStripMenuItem("Reset this menu");
            mucLayLai.Click += (_, _) =>
            {
                // The flag stops the three Checked changes from raising LocDoi three times; the
                // DatPhamVi call afterwards raises it once.
                _dangDatLai = true;
                try
                {
                    foreach (var m in new[] { MucMapCuaToi, MucMapTiemNang, MucNgoaiMap }) m.Checked = true;
                }
                finally
                {
                    _dangDatLai = false;
                }

                DatPhamVi(PhamVi.HexdumpMap);
            };
            _mucCotMenu = new ToolStripMenuItem("Columns");
            const string chuaCo = "Not available yet in MIROVIA Tune — requires knowing which areas are program code and which are empty (Overview).";
            MenuTuyChon.Items.AddRange(new ToolStripItem[]
            {
                MucHexMap, MucDangThay, MucVungChon,
                new ToolStripSeparator(),
                Xam("Search in program code", chuaCo),
                Xam("Search in empty areas", chuaCo),
                Xam("Search in non-empty/program code", chuaCo),
                new ToolStripSeparator(),
                MucMapCuaToi, MucMapTiemNang, MucNgoaiMap,
                new ToolStripSeparator(),
                mucLayLai,
                new ToolStripSeparator(),
                _mucCotMenu,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Help") { Enabled = false, ToolTipText = "No separate help yet — see Window ▸ Differences…." }
            });
            // Opens the options menu directly under the gear button.
            TuyChon.Click += (_, _) => MenuTuyChon.Show(TuyChon, new Point(0, TuyChon.Height));

            var thanhTrai = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(2), BackColor = Ui.ChromeBg,
                Controls = { Nhan("From addr.:"), TuDiaChi, Nhan("Max. number:"), SoToiDa, TuyChon }
            };
            GhiChu = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = Ui.Dp(this, 20), Visible = false,
                ForeColor = Ui.ChromeText, Padding = new Padding(6, 3, 0, 0)
            };
            Bang = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true, HideSelection = false,
                MultiSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.White, Font = Ui.Mono
            };
            // One width per entry in Cot, in the same order; all are scaled with Ui.Dp.
            var rong = new[] { 50, 70, 76, 64, 64, 76 };
            // Only the "No." column is left-aligned; the address and numeric columns are
            // right-aligned.
            for (int i = 0; i < Cot.Length; i++) Bang.Columns.Add(Cot[i], Ui.Dp(this, rong[i]), i < 1 ? HorizontalAlignment.Left : HorizontalAlignment.Right);

            // menu cột: chuột phải vào thanh tiêu đề cột; chuột phải vào một dòng mở menu của dòng đó.
            MenuCot = new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
            _mucCot = new ToolStripMenuItem[2, Cot.Length]; // [0]: menu cột, [1]: menu con "Columns" trong tùy chọn
            for (int i = 0; i < Cot.Length; i++)
            {
                int k = i;
                for (int bang = 0; bang < 2; bang++)
                {
                    var m = new ToolStripMenuItem(Cot[i]) { Checked = true, CheckOnClick = true };
                    // DatCot also updates the twin item; it writes only when the state differs, so
                    // the two handlers do not call each other endlessly.
                    m.CheckedChanged += (_, _) => DatCot(k, m.Checked);
                    _mucCot[bang, i] = m;
                    (bang == 0 ? MenuCot.Items : _mucCotMenu.DropDownItems).Add(m);
                }
            }

            MenuCot.Opening += (_, e) =>
            {
                var diem = Bang.PointToClient(Cursor.Position);
                // dauThan is the top of the first visible row, or the full client height when the
                // list is empty, so any click above it counts as the header.
                int dauThan = Bang.VirtualListSize > 0 ? Bang.GetItemRect(Bang.TopItem?.Index ?? 0).Top : Bang.ClientSize.Height;
                if (diem.Y < dauThan) return; // ở thanh tiêu đề cột — giữ menu cột
                // A click in the body cancels the column menu and opens the clicked row's menu
                // instead; a click on empty body space shows no menu.
                e.Cancel = true;              // ở thân bảng — thay bằng menu của dòng
                var hang = Bang.GetItemAt(Math.Max(0, diem.X), diem.Y);
                if (hang == null) return;
                var menu = DungMenuHang(hang.Index);
                // BeginInvoke delays Show until the cancelled Opening has finished.
                if (menu != null) Bang.BeginInvoke(new Action(() => menu.Show(Bang, diem)));
            };
            Bang.ContextMenuStrip = MenuCot;
            Bang.RetrieveVirtualItem += (_, e) =>
            {
                // Virtual mode may ask for an index that is no longer in _ds; a blank row of
                // Cot.Length cells is returned instead of throwing.
                if (e.ItemIndex < 0 || e.ItemIndex >= _ds.Count)
                {
                    e.Item = new ListViewItem(new string[Cot.Length]);
                    return;
                }

                var v = new ListViewItem(Dong(e.ItemIndex));
                // The colour follows the sign of the change: MauGiam when negative, MauTang when
                // positive, default when zero.
                double c = _ds[e.ItemIndex].Chenh;
                if (c < 0) v.ForeColor = MauGiam;
                else if (c > 0) v.ForeColor = MauTang;
                e.Item = v;
            };
            Bang.SelectedIndexChanged += (_, _) => BangChonDoi();
            // In virtual mode, shift-range selections raise only
            // VirtualItemsSelectionRangeChanged, so both events are handled.
            Bang.VirtualItemsSelectionRangeChanged += (_, _) => BangChonDoi();

            var thanhSua = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(2), BackColor = Ui.ChromeBg
            };
            // One button per HangNut entry, disabled until rows are selected; a click sends its
            // command with the sorted distinct addresses.
            NutSua = HangNut.Select(h =>
            {
                var n = new Button { Text = h.Chu, AutoSize = true, Margin = new Padding(2), Enabled = false };
                n.Click += (_, _) => BamSua?.Invoke(h.Lenh, DiaChiDangChon());
                return n;
            }).ToArray();
            thanhSua.Controls.AddRange(NutSua);

            // The Fill control is added first so it is docked last and takes only the space the
            // bars leave; thanhTrai is added after GhiChu so the toolbar sits above the note.
            Controls.Add(Bang);
            Controls.Add(GhiChu);
            Controls.Add(thanhTrai);
            Controls.Add(thanhSua);
            Disposed += (_, _) => { tip.Dispose(); TuyChon.Image?.Dispose(); };
        }

        /// <summary>
        /// Three flags for the "my maps", "potential maps" and "outside of all maps" filters, read
        /// by the host after LocDoi.
        /// </summary>
        internal (bool Cua, bool Tiem, bool Ngoai) LocMap =>
            (MucMapCuaToi.Checked, MucMapTiemNang.Checked, MucNgoaiMap.Checked);

        /// <summary>
        /// Keeps the three scope items exclusive like radio buttons, then re-runs the filter once.
        /// </summary>
        private void DatPhamVi(PhamVi pv)
        {
            PhamViChon = pv;
            MucHexMap.Checked = pv == PhamVi.HexdumpMap;
            MucDangThay.Checked = pv == PhamVi.VungDangThay;
            MucVungChon.Checked = pv == PhamVi.VungChon;
            LocDoi?.Invoke();
        }

        /// <summary>Nội dung các cột của một dòng.</summary>
        internal string[] Dong(int i) => Dong(_ds[i], _nen, _coSo, _leSoThuc, _coO);

        internal static string[] Dong(DongKhacBiet d, uint nen, CoSo coSo, int? leSoThuc, int coO)
        {
            // Example: with nen 0x80000, DiaChi 0x10 and Bit 3, the address shows as "80010.3",
            // and the Original and Version columns show 0 or 1 instead of going through So.
            bool b = d.Bit >= 0; // dòng theo bit: giá trị chỉ là 0/1
            return new[]
            {
                d.So.ToString(CultureInfo.InvariantCulture),
                (nen + d.DiaChi).ToString("X", CultureInfo.InvariantCulture) + (b ? "." + d.Bit.ToString(CultureInfo.InvariantCulture) : ""),
                b ? ((int)d.Goc).ToString(CultureInfo.InvariantCulture) : So(d.Goc, coSo, leSoThuc, coO),
                b ? ((int)d.BanXem).ToString(CultureInfo.InvariantCulture) : So(d.BanXem, coSo, leSoThuc, coO),
                leSoThuc is int ldo ? HexView.InSoThuc(d.Chenh, ldo) : d.Chenh.ToString("0.###", CultureInfo.InvariantCulture),
                d.ChenhPhanTram.ToString("0.00", CultureInfo.InvariantCulture) + "%"
            };
        }

        /// <summary>Một giá trị theo cơ số đang chọn; số nguyên được cắt theo <c>coO</c> byte.</summary>
        private static string So(double v, CoSo coSo, int? leSoThuc, int coO)
        {
            // In floating-point mode, decimal output uses the set decimals, and hex or binary
            // output uses HexView's float rendering with trailing spaces trimmed.
            if (leSoThuc is int ldo)
            {
                return coSo == CoSo.ThapPhan
                    ? HexView.InSoThuc(v, ldo)
                    : HexView.ChuOSoThucCoSo(v, coSo == CoSo.NhiPhan).TrimEnd();
            }
            long i = (long)v;
            // The mask keeps coO bytes: for coO 2 it is 0xFFFF, so a value of -1 shows as "FFFF"
            // in hex and as sixteen ones in binary. Decimal output is not masked and keeps its
            // sign.
            long mat = coO >= 8 ? -1L : (1L << (coO * 8)) - 1L;
            string s;
            switch (coSo)
            {
                case CoSo.Hex: s = (i & mat).ToString("X", CultureInfo.InvariantCulture); break;
                case CoSo.NhiPhan: s = Convert.ToString(i & mat, 2).PadLeft(coO * 8, '0'); break;
                default: s = i.ToString(CultureInfo.InvariantCulture); break;
            }
            return s;
        }

        internal IReadOnlyList<DongKhacBiet> Hang => _ds;
        internal int CoO => _coO;

        /// <summary>Hiện/ẩn cột.</summary>
        private void DatCot(int k, bool hien)
        {
            var cot = Bang.Columns[k];
            // Hiding sets the width to 0 after saving a width above 0; showing restores the saved
            // width, or 60 dp if none was saved.
            if (!hien) { if (cot.Width > 0) _rongCu[k] = cot.Width; cot.Width = 0; }
            else if (cot.Width == 0) cot.Width = _rongCu.TryGetValue(k, out int r) && r > 0 ? r : Ui.Dp(this, 60);
            // Both twin items are kept in step, so hiding from the header menu also unchecks the
            // item in the options submenu.
            for (int bang = 0; bang < 2; bang++) if (_mucCot[bang, k].Checked != hien) _mucCot[bang, k].Checked = hien;
        }

        /// <summary>Đọc địa chỉ bắt đầu (hex) và trả về độ lệch so với địa chỉ nền.</summary>
        internal int DocTuDiaChi()
        {
            string t = TuDiaChi.Text.Trim();
            // The text is read as hex, with or without "0x"; invalid or negative input counts as
            // 0.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            if (!long.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long diaChi) || diaChi < 0) diaChi = 0;
            // The value is turned into an offset from _nen and clamped at 0. Example: "0x80010"
            // with base 0x80000 gives 0x10, and the box is rewritten as "80010"; an address below
            // the base becomes the base itself.
            diaChi -= _nen;
            if (diaChi < 0) diaChi = 0;
            TuDiaChi.Text = (_nen + diaChi).ToString("X", CultureInfo.InvariantCulture);
            // Offsets above int.MaxValue are capped there.
            return (int)Math.Min(diaChi, int.MaxValue);
        }

        /// <summary>Đọc số dòng tối đa; giá trị sai thì về 20000.</summary>
        internal int DocSoToiDa()
        {
            // Unparsable or negative input falls back to 20000; 0 is accepted as it is. The
            // normalised value is written back into the box.
            if (!int.TryParse(SoToiDa.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int soToiDa) || soToiDa < 0) soToiDa = 20000;
            SoToiDa.Text = soToiDa.ToString(CultureInfo.InvariantCulture);
            return soToiDa;
        }

        /// <summary>Đặt nội dung bảng.</summary>
        internal void DatHang(List<DongKhacBiet> ds, uint nen, string ghiChu, int coO, CoSo coSo, int? leSoThuc)
        {
            // _dongBo stops clearing the selection from raising ChonHang. The list size is set to
            // 0 before the list is swapped, so no row is formatted from a mix of old and new
            // state.
            _dongBo = true;
            try
            {
                Bang.SelectedIndices.Clear();
                Bang.VirtualListSize = 0;
                _ds = ds ?? new List<DongKhacBiet>();
                _nen = nen;
                // Any element size other than 1, 2 or 4 becomes 1.
                _coO = coO == 1 || coO == 2 || coO == 4 ? coO : 1;
                _coSo = coSo;
                _leSoThuc = leSoThuc;
                Bang.VirtualListSize = _ds.Count;
            }
            finally { _dongBo = false; }
            Bang.Invalidate();
            GhiChu.Text = ghiChu ?? "";
            // A null note hides the label; an empty string keeps it visible but blank.
            GhiChu.Visible = ghiChu != null;
            Text = KhacBiet.TieuDeKhung(_ds.Count);
        }

        /// <summary>Bật/tắt các nút sửa; <c>lyDo</c> khác <c>null</c> thì khóa mọi nút và hiện lý do.</summary>
        internal void DatKhoaSua(string lyDo)
        {
            bool cd = Bang.SelectedIndices.Count > 0;
            foreach (var n in NutSua)
            {
                // A non-null lyDo locks every button; otherwise LyDoKhoaTinh locks every button
                // except "Original". A button is enabled only when it has no lock reason and at
                // least one row is selected. Its tooltip shows the reason, the hint, or a prompt
                // to select rows.
                string l = lyDo ?? (n.Text == "Original" ? null : LyDoKhoaTinh);
                n.Enabled = l == null && cd;
                _tip.SetToolTip(n, l ?? (cd ? GoiY(n.Text) : "Select one or more rows first."));
            }
        }

        /// <summary>Lý do khóa các nút số học (trừ <c>Original</c>); <c>null</c> = không khóa.</summary>
        internal string LyDoKhoaTinh { get; set; }

        private static string GoiY(string nut)
        {
            // These cases match button captions from HangNut, so changing a caption there changes
            // which hint is shown and which button LyDoKhoaTinh spares.
            switch (nut)
            {
                case "Original":
                    return "Reset the selected elements to the reference value.";
                case "+ 100":
                case "- 100":
                    return nut + " (decimal) to the value of each selected element. Overflow is clamped to the type's limits (0…255, 0…65535, signed…).";
                default:
                    return nut + " to the value of each selected element. Overflow is clamped to the type's limits (0…255, 0…65535, signed…).";
            }
        }

        /// <summary>Lý do khóa mọi nút sửa; <c>null</c> = không khóa.</summary>
        internal string LyDoKhoa { get => _lyDoKhoa; set { _lyDoKhoa = value; DatKhoaSua(value); } }

        private void BangChonDoi()
        {
            // The buttons are refreshed even for selections made by code; only the ChonHang event
            // is skipped for them.
            DatKhoaSua(_lyDoKhoa);
            if (_dongBo) return;
            var ds = DiaChiDangChon();
            if (ds.Count == 0) return;
            _dangPhat = true;
            // Because the addresses are sorted and distinct, the first and last entries are the
            // lowest and highest selected addresses.
            try { ChonHang?.Invoke(ds[0], ds[ds.Count - 1]); }
            finally { _dangPhat = false; }
        }

        /// <summary>Chọn dòng ứng với vị trí con trỏ bên ngoài.</summary>
        internal void TheoConTro(long diaChi)
        {
            if (_dangPhat) return; // đang phát ChonHang từ chính bảng này
            // The cursor address is shifted back by coO-1 bytes and clamped to 0…int.MaxValue;
            // e.g. with 4-byte elements, a cursor at 0x13 is looked up as 0x10.
            int hang = KhacBiet.HangTheoDiaChi(_ds, (int)Math.Min(Math.Max(0, diaChi - (_coO - 1)), int.MaxValue));
            if (hang < 0) return;
            // A selection that already consists of exactly this row is left as it is, which avoids
            // redundant scrolling.
            if (Bang.SelectedIndices.Count == 1 && Bang.SelectedIndices[0] == hang) return;
            _dongBo = true;
            try
            {
                // Selecting by code is wrapped in _dongBo, so this move is not sent back to the
                // caller as a ChonHang.
                Bang.SelectedIndices.Clear();
                Bang.SelectedIndices.Add(hang);
                Bang.FocusedItem = Bang.Items[hang];
                Bang.EnsureVisible(hang);
            }
            finally { _dongBo = false; }
        }

        /// <summary>Các địa chỉ đang chọn, không trùng, theo thứ tự tăng.</summary>
        internal IReadOnlyList<int> DiaChiDangChon() =>
            Bang.SelectedIndices.Cast<int>().Where(i => i >= 0 && i < _ds.Count).Select(i => _ds[i].DiaChi).Distinct().OrderBy(a => a).ToList();

        /// <summary>
        /// The button order here sets their order on the bar.
        /// </summary>
        internal static readonly (string Chu, LenhSuaNhanh Lenh)[] HangNut =
        {
            ("+ 1", LenhSuaNhanh.Cong1),
            ("- 1", LenhSuaNhanh.Tru1),
            ("Original", LenhSuaNhanh.Goc),
            ("+ 100", LenhSuaNhanh.Cong100),
            ("- 100", LenhSuaNhanh.Tru100)
        };

        /// <summary>
        /// The order must match the cells returned by Dong and the width array in the constructor.
        /// </summary>
        internal static readonly string[] Cot = { "No.", "Address", "Original", "Version", "Change", "Change %" };

        internal static readonly Color MauGiam = Color.FromArgb(43, 43, 203);
        internal static readonly Color MauTang = Color.FromArgb(255, 43, 43);

        /// <summary>Cơ số hiển thị giá trị.</summary>
        internal enum CoSo { ThapPhan, Hex, NhiPhan }

        /// <summary>
        /// The first member is the default value of PhamViChon.
        /// </summary>
        internal enum PhamVi { HexdumpMap, VungDangThay, VungChon }
    }
}
