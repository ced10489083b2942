/*
 * Shows a modal dialog for choosing how selected maps or values are transferred to another
 * project, and turns that choice into a LuaChonChuyen options object. The constructor copies an
 * incoming LuaChonChuyen into the controls. It then applies the forced states for value transfers
 * (giaTri) and for a source without an Original, and wires one shared handler that enables or
 * disables dependent controls. The caller reads LuaChon after the dialog closes to get a fresh
 * options object. The mode radio buttons sit in two different containers, so BoCheo adds
 * cross-unchecking to keep only one mode checked. MuiTenApDung only draws the arrow shown between
 * the mode column and the target column.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SolbeVel;

namespace SolbeVel.Map
{
    // Tùy chọn chuyển — bản sao "ngoài lưới": chốt ở OK, Hủy thì vứt (như
    // PhongBuocMoPhong.CauHinh). Kiểu: 0 Tuyệt đối, 1 Chênh lệch, 2 Phần trăm, 3 Không gì.
    // MoiO: Tuyệt đối — chép cả ô chưa đổi so với Original nguồn.
    // LenOriginal: lên gốc = Original đích; lên bản = Phiên bản hiện tại của project đích.
    // CauTruc: copy cấu trúc bản đồ; CoThuMuc: cùng với (copy) thư mục.
    // ChiKhiMap: 0 tất cả / 1 khi nguồn > đích / 2 khi nguồn < đích (chỉ Tuyệt đối).
    internal sealed class LuaChonChuyen
    {
        /// <summary>
        /// The default mode 1 means Difference; the dialog shows any stored value other than 0, 2
        /// and 3 as Difference.
        /// </summary>
        public int Kieu = 1;
        public bool MoiO;
        public bool LenOriginal;
        public bool CauTruc = true;
        public bool CoThuMuc = true;
        public int ChiKhiMap;

        /// <summary>
        /// All six fields are value types, so the shallow copy shares no state with the object it
        /// was made from.
        /// </summary>
        public LuaChonChuyen Sao() => (LuaChonChuyen)MemberwiseClone();
    }

    // Hộp thoại Copy Map kiểu WinOLS:
    // "Transfer changes by:" [ ◎ Chênh lệch ○ Phần trăm ○ Tuyệt đối ] [Even unchanged]
    // "to be applied on:" (○ Target-Original)(○ Target-Version), hàng riêng "All changes are
    // relative to the"; Map/Axis: [■ Only where source > target][■ Only where source < target];
    // ○ Transfer nothing; [■ Transfer map structure][■ with folder].
    // Dòng chiều trên cùng do lời gọi truyền vào; chênh lệch cần Original nguồn.
    // nguonCoOriginal false khi nguồn là image file đã mở sẵn: không có Original nên
    // Chênh lệch và Phần trăm bị tắt. Tắt OK khi chọn Transfer nothing mà không copy cấu trúc.
    internal sealed class HopChuyenMap : MiroviaForm
    {
        internal readonly RadioButton ChenhLech, PhanTram, TuyetDoi, KhongGi;
        internal readonly CheckBox MoiO;
        internal readonly RadioButton LenGoc, LenBan;
        internal readonly CheckBox CauTruc, ThuMucCung;
        internal readonly ComboBox SoVoi;
        /// <summary>
        /// Indexes 0 and 1 are the Map filters (source &gt; target, source &lt; target), and 2 and
        /// 3 are the Axis ones. Only 0 and 1 are ever enabled or read by LuaChon.
        /// </summary>
        internal readonly CheckBox[] ChiKhi = new CheckBox[4];
        internal readonly Button Ok, Huy;
        internal readonly Label ChieuChep;
        internal readonly Label LyDoKhongGoc;
        /// <summary>
        /// This is the MoiO value that was passed in. When the source has no Original its box is
        /// forced on, so LuaChon returns this value instead of the box's state.
        /// </summary>
        private readonly bool _moiOCu;
        private readonly bool _nguonCoOriginal;

        internal string MoTaChoTest { get; }

        /// <summary>
        /// Builds a new object from the control states on every read. Modes map as Absolute 0,
        /// Percentual 2, Transfer nothing 3, and Difference 1 otherwise. For example, Absolute with
        /// the Map '&lt;' box ticked gives Kieu 0 and ChiKhiMap 2. CoThuMuc is false whenever
        /// structure copying is off, whatever the folder box shows.
        /// </summary>
        internal LuaChonChuyen LuaChon => new LuaChonChuyen
        {
            Kieu = TuyetDoi.Checked ? 0 : PhanTram.Checked ? 2 : KhongGi.Checked ? 3 : 1,
            ChiKhiMap = ChiKhi[0].Checked ? 1 : ChiKhi[1].Checked ? 2 : 0,
            MoiO = _nguonCoOriginal ? MoiO.Checked : _moiOCu,
            LenOriginal = LenGoc.Checked,
            CauTruc = CauTruc.Checked,
            CoThuMuc = CauTruc.Checked && ThuMucCung.Checked
        };

        /// <summary>
        /// giaTri marks a transfer of values rather than of maps. When chieu is not null it becomes
        /// a bold first line. A false nguonCoOriginal disables the modes that need the source
        /// Original.
        /// </summary>
        internal HopChuyenMap(string moTa, LuaChonChuyen lc, bool giaTri = false,
            string chieu = null, bool nguonCoOriginal = true)
        {
            MoTaChoTest = moTa;
            _moiOCu = lc.MoiO;
            _nguonCoOriginal = nguonCoOriginal;
            Text = giaTri ? "Transfer values" : "Transfer selected maps";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Body;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var tip = new ToolTip();

            var tl = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Dock = DockStyle.Fill, Padding = new Padding(10) };
            // A width of 560 with height 0 caps the label width so long text wraps, while the
            // height stays free.
            var rong = new Size(560, 0);
            if (chieu != null)
            {
                ChieuChep = new Label { Text = chieu, AutoSize = true, MaximumSize = rong,
                    Font = new Font(Ui.Body, FontStyle.Bold), Margin = new Padding(3, 0, 3, 6) };
                Them(ChieuChep, tl);
            }
            if (!nguonCoOriginal)
            {
                // This label appears only for a source without an Original, placed above the
                // choice group.
                LyDoKhongGoc = new Label
                {
                    Text = "The source has no Original version (an image file opened directly): "
                        + "Difference and Percentual cannot be computed. Absolute copies every cell "
                        + "of the source.",
                    AutoSize = true, MaximumSize = rong, ForeColor = Ui.Muted,
                    Margin = new Padding(3, 0, 3, 6)
                };
                Them(LyDoKhongGoc, tl);
            }
            var grpMuc = new GroupBox { Text = "Transfer changes by:", AutoSize = true,
                Dock = DockStyle.Fill, Padding = new Padding(8) };
            var trong = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Dock = DockStyle.Fill };

            var hangSo = new FlowLayoutPanel { AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 0, 0, 6) };
            // The comparison combo holds a single fixed entry and is not read by LuaChon.
            SoVoi = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Body };
            SoVoi.Items.Add("OWN original.");
            SoVoi.SelectedIndex = 0;
            tip.SetToolTip(SoVoi, "\"Changed relative to what\" always uses the own Original of the "
                + "source / target project; the Choose reference version mark is ignored here. Other "
                + "choices are not available yet.");
            hangSo.Controls.Add(new Label { Text = "All changes are relative to the",
                AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) });
            hangSo.Controls.Add(SoVoi);
            ThemCon(hangSo, trong);

            // Three auto-sized columns: the mode choices, the arrow with its caption, then the
            // target base choices.
            var dongGiua = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3, Dock = DockStyle.Fill };
            dongGiua.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dongGiua.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dongGiua.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var cotKieu = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, WrapContents = false };
            ChenhLech = new RadioButton { Text = "Difference", AutoSize = true };
            PhanTram = new RadioButton { Text = "Percentual", AutoSize = true };
            TuyetDoi = new RadioButton { Text = "Absolute", AutoSize = true };
            MoiO = new CheckBox { Text = "Even unchanged", AutoSize = true,
                Margin = new Padding(20, 0, 0, 0), Checked = lc.MoiO };
            tip.SetToolTip(ChenhLech, "Adds the difference (source version − source Original) of each cell "
                + "to the target base. Needs the Original of the source project.");
            tip.SetToolTip(PhanTram, "Multiplies the target base by (source version ⁄ source Original) "
                + "on the physical value of each cell; cells whose source Original = 0 are skipped.");
            tip.SetToolTip(TuyetDoi, "Writes the source value as is — only cells changed relative to "
                + "the source Original; tick Even unchanged for every cell.");
            tip.SetToolTip(MoiO, "Absolute: also copies source cells unchanged relative to the "
                + "source Original.");
            cotKieu.Controls.AddRange(new Control[] { ChenhLech, PhanTram, TuyetDoi, MoiO });
            var cotMuiTen = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, WrapContents = false, Margin = new Padding(10, 0, 10, 0) };
            var muiTen = new MuiTenApDung { Margin = new Padding(0, 0, 0, 2) };
            cotMuiTen.Controls.Add(muiTen);
            cotMuiTen.Controls.Add(new Label { Text = "to be applied on:", AutoSize = true });
            var cotApDung = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            // Exactly one of the two starts checked, taken from lc.LenOriginal. They share a
            // container, so WinForms keeps them mutually exclusive.
            LenGoc = new RadioButton { Text = "Target-Original", AutoSize = true,
                Checked = lc.LenOriginal };
            LenBan = new RadioButton { Text = "Target-Version", AutoSize = true,
                Checked = !lc.LenOriginal };
            tip.SetToolTip(LenGoc, "The target base is the Original version of the target project — if it "
                + "has no Original, a message is shown and nothing is transferred.");
            tip.SetToolTip(LenBan, "The target base is the version currently shown in the target project "
                + "(default).");
            if (giaTri)
            { // giá trị: luôn lên bản, chọn Original không có nghĩa
                LenBan.Checked = true;
                LenGoc.Enabled = LenBan.Enabled = false;
            }
            cotApDung.Controls.AddRange(new Control[] { LenGoc, LenBan });
            dongGiua.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            dongGiua.Controls.Add(cotKieu, 0, 0);
            dongGiua.Controls.Add(cotMuiTen, 1, 0);
            dongGiua.Controls.Add(cotApDung, 2, 0);
            ThemCon(dongGiua, trong);

            // Map + Axis chung hàng.
            var dongLoc = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            dongLoc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            dongLoc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            var cotMap = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, WrapContents = false };
            var cotTruc = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, WrapContents = false };
            cotMap.Controls.Add(new Label { Text = "Map:", AutoSize = true, ForeColor = Ui.Muted });
            cotTruc.Controls.Add(new Label { Text = "Axis:", AutoSize = true, ForeColor = Ui.Muted });
            // Even i gives a '> target' box and odd i a '< target' box; i 0 and 1 go to the Map
            // column and 2 and 3 to the Axis column. All start disabled until the shared handler
            // runs.
            for (int i = 0; i < 4; i++)
            {
                ChiKhi[i] = new CheckBox
                {
                    Text = "Only where source " + (i % 2 == 0 ? "> target" : "< target"),
                    AutoSize = true, Enabled = false
                };
                tip.SetToolTip(ChiKhi[i], i < 2 && !giaTri
                    ? "Absolute: a cell is copied only where the source value is " + (i == 0 ? "greater" : "smaller") + " than the target value."
                    : "Not available yet: the \"Only where source …\" options for the axes.");
                (i < 2 ? cotMap : cotTruc).Controls.Add(ChiKhi[i]);
            }
            // For value transfers the filters stay unticked whatever lc holds.
            if (!giaTri)
            {
                ChiKhi[0].Checked = lc.ChiKhiMap == 1;
                ChiKhi[1].Checked = lc.ChiKhiMap == 2;
            }
            // The two Map filters exclude each other but may both be off, which LuaChon reads as
            // ChiKhiMap 0.
            ChiKhi[0].CheckedChanged += (s, e) => { if (ChiKhi[0].Checked) ChiKhi[1].Checked = false; };
            ChiKhi[1].CheckedChanged += (s, e) => { if (ChiKhi[1].Checked) ChiKhi[0].Checked = false; };
            dongLoc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            dongLoc.Controls.Add(cotMap, 0, 0);
            dongLoc.Controls.Add(cotTruc, 1, 0);
            ThemCon(dongLoc, trong);

            KhongGi = new RadioButton { Text = "Transfer nothing", AutoSize = true,
                Margin = new Padding(3, 8, 3, 0) };
            tip.SetToolTip(KhongGi, "Does not copy values — use it to copy only the definition "
                + "(Transfer map structure).");
            ThemCon(KhongGi, trong);
            // Transfer nothing lives in a different container from the other three modes, so
            // automatic radio exclusion does not link them. These handlers uncheck across the two
            // groups in both directions.
            BoCheo(KhongGi, ChenhLech, PhanTram, TuyetDoi);
            foreach (var r in new[] { ChenhLech, PhanTram, TuyetDoi })
                BoCheo(r, KhongGi);
            // This runs after BoCheo, so checking the stored mode also clears the other group.
            switch (lc.Kieu)
            {
                case 0: TuyetDoi.Checked = true; break;
                case 2: PhanTram.Checked = true; break;
                case 3: KhongGi.Checked = true; break;
                default: ChenhLech.Checked = true; break;
            }
            if (!nguonCoOriginal) // image file mở sẵn: không có Original
            {
                // A Difference or Percentual mode coming from lc is moved to Absolute, while a
                // stored Absolute or Transfer nothing is kept.
                if (ChenhLech.Checked || PhanTram.Checked) TuyetDoi.Checked = true;
                ChenhLech.Enabled = PhanTram.Enabled = false;
                MoiO.Checked = true; // Tuyệt đối = copy cả file + "Even unchanged"
            }

            // The group joins the outer table before its inner table is added to it; the
            // auto-sized row still grows to fit the content.
            ThemCon(grpMuc, tl);
            grpMuc.Controls.Add(trong);
            CauTruc = new CheckBox { Text = "Transfer map structure",
                AutoSize = true, Checked = lc.CauTruc, Margin = new Padding(3, 8, 3, 0) };
            ThuMucCung = new CheckBox { Text = "with folder", AutoSize = true,
                Checked = lc.CoThuMuc, Margin = new Padding(20, 0, 3, 0) };
            tip.SetToolTip(CauTruc, "Copies the map definition — name, every property and the axes — to "
                + "the other project. If that project already has a map at the same address and size, it is "
                + "kept. The copied definition exists in this session only.");
            tip.SetToolTip(ThuMucCung, "The map goes into a folder with the same name as the source folder "
                + "in the other project (created if missing — session only). A source map directly under My "
                + "maps still goes to My maps.");
            if (giaTri) // chép giá trị vào bản đồ khác không copy định nghĩa
            {
                ThuMucCung.Checked = CauTruc.Checked = false;
                // The folder box is not disabled here, because the shared handler disables it
                // whenever structure copying is off.
                CauTruc.Enabled = false;
            }
            Them(CauTruc, tl);
            Them(ThuMucCung, tl);

            // With right-to-left flow the first control added, Cancel, ends up at the right edge,
            // with OK to its left.
            var hang = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
            // Each button's DialogResult closes a ShowDialog call with that result, so no click
            // handlers are needed.
            Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            hang.Controls.AddRange(new Control[] { Huy, Ok });
            ThemCon(hang, tl);

            // This shared handler recomputes which controls are usable. Even unchanged works only
            // for Absolute with a source Original, and the Map filters only for Absolute on map
            // transfers. The folder box needs structure copying, and OK is disabled when Transfer
            // nothing is chosen without structure copying.
            EventHandler loc = (s, e) =>
            {
                MoiO.Enabled = TuyetDoi.Checked && nguonCoOriginal;
                ChiKhi[0].Enabled = ChiKhi[1].Enabled = TuyetDoi.Checked && !giaTri;
                ThuMucCung.Enabled = CauTruc.Checked;
                Ok.Enabled = !KhongGi.Checked || CauTruc.Checked;
            };
            // The handler is hooked to all four modes because a radio button also raises
            // CheckedChanged when it becomes unchecked.
            foreach (var mk in new[] { ChenhLech, PhanTram, TuyetDoi, KhongGi })
                mk.CheckedChanged += loc;
            CauTruc.CheckedChanged += loc;
            // The handlers are attached only after every initial value is set, so this single call
            // brings the enabled states in line with those values.
            loc(null, null); // đúng trạng thái như lúc mở

            Controls.Add(tl);
            AcceptButton = Ok;
            CancelButton = Huy;
            // The layout is designed at 96 DPI; Dpi scaling enlarges the fixed sizes and margins
            // on higher-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Appends an auto-sized row and puts the control in column 0 of that new last row. The row
        /// index relies on RowStyles having one entry for each row added through these helpers.
        /// </summary>
        static void Them(Control c, TableLayoutPanel tl)
        {
            tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tl.Controls.Add(c, 0, tl.RowStyles.Count - 1);
        }
        /// <summary>
        /// Does the same as Them. The constructor uses it for rows inside nested tables and for the
        /// group and button rows.
        /// </summary>
        static void ThemCon(Control c, TableLayoutPanel tl)
        {
            tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tl.Controls.Add(c, 0, tl.RowStyles.Count - 1);
        }

        /// <summary>
        /// Whenever bat becomes checked, every button in tat is unchecked. Nothing happens when bat
        /// becomes unchecked, so pairs must be wired in both directions.
        /// </summary>
        internal static void BoCheo(RadioButton bat, params RadioButton[] tat)
        {
            bat.CheckedChanged += (s, e) =>
            {
                if (bat.Checked)
                    foreach (var c in tat)
                        c.Checked = false;
            };
        }
    }

    // Mũi tên sang phải trên hộp thoại Copy Map: nó chỉ là minh họa chỗ hai nút
    // "to be applied on" áp dụng, không phải nút. Lớp riêng để vẽ.
    internal sealed class MuiTenApDung : Control
    {
        public MuiTenApDung()
        {
            // SupportsTransparentBackColor must be set before BackColor becomes Transparent, which
            // a control otherwise rejects. Double buffering with user painting avoids flicker on
            // repaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Gives 56 by 56 pixels unless the layout sets another size.
        /// </summary>
        protected override Size DefaultSize => new Size(56, 56);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The circle uses the smaller side minus 2 pixels, centred. At 56 by 56, d is 54 and
            // the circle fills the box from (1,1), with its centre at (28,28).
            int d = Math.Min(Width, Height) - 2;
            var khung = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            using (var nen = new SolidBrush(Color.FromArgb(0x33, 0x33, 0x33)))
            {
                g.FillEllipse(nen, khung);
                float cx = khung.Left + d / 2f, cy = khung.Top + d / 2f;
                float dai = d * 0.16f;  // chiều dày thân
                float day = d * 0.30f;  // chiều dài thân
                float dau = d * 0.26f;  // nửa cạnh đầu
                using (var but = new SolidBrush(Color.White))
                {
                    // The rectangle takes day as its width and dai as its height, centred on cy.
                    // At d 54 the shaft is 16.2 long and about 8.6 thick, ending at cx, where the
                    // triangle's base starts. The triangle's tip lies about 14.0 to the right of
                    // cx.
                    g.FillRectangle(but, cx - day, cy - dai / 2, day, dai);
                    g.FillPolygon(but, new[]
                    {
                        new PointF(cx, cy - dau),
                        new PointF(cx + dau, cy),
                        new PointF(cx, cy + dau)
                    });
                }
            }
        }
    }
}
