/*
 * Builds a fixed-size dialog where the user picks an export format from a fixed list of rows, sets
 * the options that go with it, and has them validated into a settings object. The constructor
 * stacks every section as one row of a single-column table, and the context object decides which
 * controls are shown and enabled. Each control that affects readiness is wired to CapNhat, which
 * recomputes enabled states, the Min/Max labels and the note text from the selected row and the
 * context. OK runs KiemTra through ThuXacNhan; only a null result stores the settings in ThietLap
 * and closes the dialog with OK. When Remember is ticked, the Offset and Start/End entries carry
 * over to later dialogs through a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using SolbeVel.DinhDang;

namespace SolbeVel.Map
{
    /// <summary>The "File format" dialog: the formats the program can export, the extra files written next to the exported
    /// one (.ini of "Project properties", map definitions as .csv and .json), the offset and address area and, with a
    /// current element, whether all elements or only that one are exported. Formats and options that are not available
    /// yet are disabled with a tool tip naming why.</summary>
    internal sealed class HopXuatFile : MiroviaForm
    {
        // no checksum calculation is available for this image, so the exported file is written as-is.
        internal const string CAU_CHECKSUM = "No supported checksum calculation is available for this image; "
            + "export does not recalculate its checksum. Verify the checksum yourself before flashing.";

        // the import-like rebuild covers the whole project, so it cannot be combined with exporting one element.
        internal const string CAU_CHI_KHUON = "Format like during Import rebuilds the whole project in the layout of the "
            + "imported file — choose All elements, or untick Format like during Import.";
        // binary export of several elements: written one after the other, without address gaps.
        internal const string CAU_CANH_BAO_NOI_TIEP = "Warning: This will export all element contents one after the other. "
            + "Address gaps are ignored.";

#pragma warning disable CA1859
        // the format rows: a kind, a name, the suffix and, where it cannot be written yet, why not.
        internal static readonly IReadOnlyList<DongXuat> DanhSachDong = new DongXuat[]
        {
            new() { Loai = LoaiFile.Nhi, Ten = "Binary file" },
            new() { Loai = LoaiFile.Nhi, Ten = "2 binary files (Low/High)" },
            new() { Loai = LoaiFile.OLS, Ten = "OLS file, current project version", Duoi = "*.ols", LyDoChua = "Not available yet: exporting a single version as its own .ols file." },
            new() { Loai = LoaiFile.OLSNhieu, Ten = "OLS file, all project versions", Duoi = "*.ols", LyDoChua = "Use Project ▸ Save (Ctrl+S): writes the whole project to a new .ols file — same result." },
            new() { Loai = LoaiFile.OLSX, Ten = "encrypted OLS file, current project version", Duoi = "*.olsx", LyDoChua = "Not available yet: an encrypted format; MIROVIA Tune does not create it." },
            new() { Loai = LoaiFile.OLSXNhieu, Ten = "encrypted OLS file, all project versions", Duoi = "*.olsx", LyDoChua = "Not available yet: an encrypted format; MIROVIA Tune does not create it." },
            new() { Loai = LoaiFile.Intel, Ten = "Intel-Hex", Duoi = "*.hex" },
            new() { Loai = LoaiFile.Motorola, Ten = "Motorola-Hex", Duoi = "*.s19" },
            new() { Loai = LoaiFile.EcuX, Ten = "EcuX", Duoi = "*.EcuX", LyDoChua = "Plugin required — EcuX is the format of external converters." },
            new() { Loai = LoaiFile.EcuXNhieu, Ten = "EcuX, all project versions", Duoi = "*.EcuX", LyDoChua = "Plugin required — EcuX is the format of external converters." },
        };
#pragma warning restore CA1859

        /// <summary>
        /// Builds a new list of the row names on every read, in the same order as DanhSachDong.
        /// </summary>
        internal static IReadOnlyList<string> TenDong { get => [.. DanhSachDong.Select(d => d.Ten)]; }

        /// <summary>
        /// Export context; after the constructor it is never null, because a null argument is
        /// replaced with a freshly constructed context.
        /// </summary>
        private readonly BoiCanhXuat _bc;

        internal readonly ListView DanhSach;
        internal readonly CheckBox ChkXoaChecksum, ChkVaPatch, ChkZip, Chk7z, ChkGiuKhuon, ChkIni, ChkCsvMaps, ChkJsonMaps, ChkTu, ChkDen, ChkNho, ChkGiauSoGiayPhep, ChkKey, ChkSpi, ChkHigh, ChkLow;
        /// <summary>
        /// Null when the context reports no swap lines; KiemTra then records no swapping.
        /// </summary>
        internal readonly CheckBox? ChkHoanDuong;
        internal readonly TextBox OOffset, OTu, ODen;
        internal readonly Label OMin, OMax, OTrangThai, OGhiChu;
        internal readonly Button NutTuVungChon, NutOk, NutHuy;
        internal readonly IReadOnlyList<CheckBox> QuyenProject;
        /// <summary>
        /// Both exist only when the context names a current element; otherwise ChiElement reads
        /// false.
        /// </summary>
        internal readonly RadioButton? RdTatCa, RdChiElement;
        /// <summary>
        /// Set by a list selection or by ChonTheoTen, and read by CapNhat and KiemTra.
        /// </summary>
        private DongXuat? _chon;
        /// <summary>
        /// Only a KiemTra call that passes every check assigns this, so ThietLap stays null after
        /// Cancel or an invalid OK.
        /// </summary>
        private ThietLapXuat? _ketQua;
        // the last accepted "Remember" values: Offset text, Start/End ticks+texts.
        private static (bool Co, string Offset, bool Tu, string TextTu, bool Den, string TextDen) _nho;

        internal DongXuat? Chon { get => _chon; }
        internal string? TenChon { get => _chon?.Ten; }
        internal ThietLapXuat? ThietLap { get => _ketQua; }

        internal HopXuatFile(BoiCanhXuat bc)
        {
            _bc = bc ?? new BoiCanhXuat();
            Text = "File format";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Body; BackColor = Ui.Surface;
            // The dialog is made taller when a current element exists, to leave room for the
            // element box added near the end.
            ClientSize = new Size(Ui.Dp(this, 594), Ui.Dp(this, _bc.TenElementChon != null ? 942 : 840));

            var bang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Dp(this, 10)) };
            bang.RowCount = 1;
            // Adds one control as a new row: cao -1 sizes the row to its content, 0 gives it the
            // remaining height (percent 100), and a positive value is a fixed height. The control
            // goes into row RowCount - 1, then RowCount grows. For example, the first call puts
            // the control in row 0 and raises RowCount from 1 to 2, so one empty trailing row
            // always remains.
            void bv(Control c, int cao = -1)
            {
                bang.RowStyles.Add(cao < 0
                    ? new RowStyle(SizeType.AutoSize)
                    : cao == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, cao));
                bang.Controls.Add(c, 0, bang.RowCount - 1);
                bang.RowCount++;
            }

            bv(Ui.Text("What file format do you want to process?"));
            DanhSach = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Dock = DockStyle.Fill,
                ShowItemToolTips = true,
            };
            // Fixed widths for the first two columns; OnLoad later widens the suffix column into
            // whatever width is left.
            DanhSach.Columns.Add("Name", Ui.Dp(this, 282));
            DanhSach.Columns.Add("Applies to...", Ui.Dp(this, 138));
            DanhSach.Columns.Add("Suffix", Ui.Dp(this, 112));
            foreach (DongXuat d in DanhSachDong)
            {
                // The three cells are name, applies-to text and suffix; rows without a suffix
                // simply get an empty third cell.
                DanhSach.Items.Add(new ListViewItem(new[] { d.Ten, ApDung(d), d.Duoi })
                {
                    // The row object rides in Tag, so the selection handler and ChonTheoTen get it
                    // back without mapping indexes. Rows that cannot be written are greyed, and
                    // their reason is shown as the tool tip.
                    Tag = d,
                    ForeColor = d.GhiDuoc ? SystemColors.WindowText : SystemColors.GrayText,
                    ToolTipText = d.LyDoChua ?? "",
                });
            }
            // Only the list gets the percent row, so it absorbs all height the other rows leave
            // over.
            bv(DanhSach, 0);

            // The checksum options are always disabled here; their tool tip gives the reason.
            ChkXoaChecksum = Ui.Check("Temporarily delete checksums+syncblocks before export"); ChkXoaChecksum.Enabled = false;
            ChkXoaChecksum.Margin = new Padding(0, Ui.Dp(this, 8), 0, 0);
            ChkVaPatch = Ui.Check("...and patches"); ChkVaPatch.Enabled = false;
            string lyDoSum = "Checksum plugin required — not available in MIROVIA Tune yet.";
            // This one ToolTip instance serves every tool tip in the dialog.
            var ttSum = new ToolTip();
            ttSum.SetToolTip(ChkXoaChecksum, lyDoSum); ttSum.SetToolTip(ChkVaPatch, lyDoSum);
            bv(HangNgang(ChkXoaChecksum, ChkVaPatch));
            ChkZip = Ui.Check("Compress as ZIP-File");
            // 7z is always disabled; CapNhat also keeps it off.
            Chk7z = Ui.Check("...as 7z"); Chk7z.Enabled = false;
            ttSum.SetToolTip(Chk7z, "Not available yet: 7z compression; MIROVIA Tune only compresses as ZIP.");
            bv(HangNgang(ChkZip, Chk7z));
            // Whether this box can be used is decided in CapNhat, from the selected row and the
            // original file name in the context.
            ChkGiuKhuon = Ui.Check("Format like during Import");
            ttSum.SetToolTip(ChkGiuKhuon, "Rebuilds the file in the layout of the imported one (bytes per line, "
                + "address records) — upper-case hex, blank lines and unknown records dropped. Only available when "
                + "the original file has the same format.");
            bv(ChkGiuKhuon);
            ChkIni = Ui.Check(".ini (Project properties)");
            // Enabled only when the context gives no reason against it; that reason, if any,
            // replaces the descriptive tool tip.
            ChkIni.Enabled = _bc.LyDoKhongIni == null;
            ttSum.SetToolTip(ChkIni, _bc.LyDoKhongIni
                ?? "Also writes <exported name>.ini next to the exported file: the Project properties plus the comment of the exported version.");
            ChkCsvMaps = Ui.Check(".csv (Maps)");
            // The .csv and .json map options share one reason from the context, so they are
            // enabled or disabled together.
            ChkCsvMaps.Enabled = _bc.LyDoKhongMaps == null;
            ttSum.SetToolTip(ChkCsvMaps, _bc.LyDoKhongMaps
                ?? "Also writes <exported name>.csv next to the exported file: the definition of every map of the project, one line per map (name, folder, type, data organisation, size, factors, addresses, both axes).");
            ChkJsonMaps = Ui.Check(".json (Maps)");
            ChkJsonMaps.Enabled = _bc.LyDoKhongMaps == null;
            ttSum.SetToolTip(ChkJsonMaps, _bc.LyDoKhongMaps
                ?? "Also writes <exported name>.json next to the exported file: the same map definitions as .csv (Maps), as JSON.");
            bv(HangNgang(Ui.Text("Also export:"), ChkIni, ChkCsvMaps, ChkJsonMaps));

            // the box "Code data && swap lines" — shown only when the project has swap lines.
            if (_bc.CoHoanDuong)
            {
                var boxCode = new GroupBox { Text = "Code data && swap lines:", Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 8)) };
                var oCode = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
                oCode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                oCode.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                // All four encoding boxes are created and then disabled by the loop below.
                ChkKey = Ui.Check("KEY encoded (for copy prot. modules)"); ChkSpi = Ui.Check("SPI encoded (for Serial Programming)");
                ChkHigh = Ui.Check("High", true); ChkLow = Ui.Check("Low", true);
                foreach (CheckBox chk in new[] { ChkKey, ChkSpi, ChkHigh, ChkLow })
                {
                    chk.Enabled = false;
                    ttSum.SetToolTip(chk, "Not available yet: copy-protection encoding / serial programming.");
                }
                // Starts ticked, and it is the only control in this box the user can change;
                // KiemTra copies its state into HoanDuong.
                ChkHoanDuong = Ui.Check("Swap lines according to the current eprom-properties.", true);
                ttSum.SetToolTip(ChkHoanDuong, "Swap / invert the data lines according to Hardware ▸ Swap lines… before writing (16-bit words, box Dn : m = CPU bit n → eprom bit m).");
                oCode.Controls.Add(ChkKey, 0, 0); oCode.Controls.Add(HangNgang(ChkHigh, ChkLow), 1, 0);
                oCode.Controls.Add(ChkSpi, 0, 1);
                oCode.Controls.Add(ChkHoanDuong, 0, 2); oCode.SetColumnSpan(ChkHoanDuong, 2);
                boxCode.Controls.Add(oCode);
                // The box has a fixed height of 104 dp.
                bv(boxCode, Ui.Dp(this, 104));
            }

            var dt = new GroupBox { Text = "Offset && address area", Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 8)) };
            var luoiDt = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3 };
            luoiDt.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            luoiDt.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Dp(this, 130)));
            luoiDt.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            luoiDt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            OOffset = Ui.Input(true, true); OOffset.Dock = DockStyle.Fill;
            ChkTu = Ui.Check("Start address:"); OTu = Ui.Input(true, true); OTu.Dock = DockStyle.Fill;
            OMin = Ui.Text("(Min: 0)");
            ChkDen = Ui.Check("End address:"); ODen = Ui.Input(true, true); ODen.Dock = DockStyle.Fill;
            // Last raw index of the image, clamped so an empty image shows 0. Example: CoAnh
            // 0x10000 gives FFFF.
            long topMax = Math.Max(0, _bc.CoAnh - 1);
            OMax = Ui.Text("(Max: " + topMax.ToString("X") + ")");
            NutTuVungChon = Ui.Btn("From hexdump selection");
            // Enabled only when the hexdump has a selection; CapNhat later also requires a
            // writable row and not element-only.
            NutTuVungChon.Enabled = _bc.VungChonHex != null;
            ChkNho = Ui.Check("Remember");
            NutTuVungChon.Anchor = ChkNho.Anchor = AnchorStyles.Right;
            var hgOffset = Ui.Text("Offset:");
            hgOffset.Anchor = AnchorStyles.Left;
            ChkTu.Anchor = ChkDen.Anchor = AnchorStyles.Left;
            OMin.Anchor = OMax.Anchor = AnchorStyles.Left;
            luoiDt.Controls.Add(hgOffset, 0, 0); luoiDt.Controls.Add(OOffset, 1, 0); luoiDt.Controls.Add(ChkNho, 3, 0);
            luoiDt.Controls.Add(ChkTu, 0, 1); luoiDt.Controls.Add(OTu, 1, 1); luoiDt.Controls.Add(OMin, 2, 1);
            luoiDt.Controls.Add(ChkDen, 0, 2); luoiDt.Controls.Add(ODen, 1, 2); luoiDt.Controls.Add(OMax, 2, 2);
            // The selection button spans the Start and End rows in the last column.
            luoiDt.Controls.Add(NutTuVungChon, 3, 1); luoiDt.SetRowSpan(NutTuVungChon, 2);
            dt.Controls.Add(luoiDt);
            bv(dt, Ui.Dp(this, 140));

            var hqs = new GroupBox { Text = "Project rights", Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 8)) };
            // 3 columns x 6 rows: the second column's rows below the third column's entries span both columns.
            var luoiQuyen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 6 };
            // Three equal columns and six equal rows, matching the six entries of the longest
            // list.
            for (int c = 0; c < 3; c++) luoiQuyen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            for (int r2 = 0; r2 < 6; r2++) luoiQuyen.RowStyles.Add(new RowStyle(SizeType.Percent, 16.666666F));
            string[] cot = { "Export binary", "Export OLS", "Export BDM2GO", "Export map pack", "Clipboard", "Export other" };
            string[] cot2 = { "Burn eprom", "Write Bdm", "Transfer map contents", "Transfer map structure",
                              "Access hexdump", "Access map contents and maps" };
            string[] cot3 = { "Access map list (name, id)" };
            var quyen = new List<CheckBox>();
            void bvLuoi(string[] ds, int cot)
            {
                for (int i = 0; i < ds.Length; i++)
                {
                    var chk = Ui.Check(ds[i], true);
                    chk.Enabled = false; chk.Margin = new Padding(0);
                    quyen.Add(chk);
                    luoiQuyen.Controls.Add(chk, cot, i);
                    // The third column has one entry, in row 0. So rows 1–5 of the second column
                    // span into the empty third column, while its row 0 stays one column wide.
                    if (cot == 1 && i >= cot3.Length) luoiQuyen.SetColumnSpan(chk, 2);
                }
            }
            // Fills QuyenProject in order: 6 from the first column, 6 from the second, then 1 from
            // the third, 13 in all, each ticked and disabled.
            bvLuoi(cot, 0); bvLuoi(cot2, 1); bvLuoi(cot3, 2);
            QuyenProject = quyen;
            ChkGiauSoGiayPhep = Ui.Check("Hide owner license account number");
            ChkGiauSoGiayPhep.Enabled = false;
            hqs.Controls.Add(luoiQuyen);
            var hangQuyen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            hangQuyen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hangQuyen.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            ChkGiauSoGiayPhep.Anchor = AnchorStyles.Right;
            hangQuyen.Controls.Add(ChkGiauSoGiayPhep, 0, 0); hangQuyen.Controls.Add(hqs, 0, 1);
            // Puts the license-number box above the rights box, in one fixed-height row.
            bv(hangQuyen, Ui.Dp(this, 204));

            // which elements: all of the project's elements or only the current one (its addresses).
            if (_bc.TenElementChon != null)
            {
                var hse = new GroupBox { Text = "Which elements should be exported?", Dock = DockStyle.Fill, Padding = new Padding(Ui.Dp(this, 8)) };
                var oe = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                // All elements starts selected, so ChiElement is false until the user picks the
                // current element.
                RdTatCa = Ui.Radio("All elements", true);
                RdChiElement = Ui.Radio("Only the current element (" + _bc.TenElementChon + ")", false);
                RdChiElement.Margin = RdTatCa.Margin = new Padding(0, 2, 0, 2);
                oe.Controls.Add(RdTatCa); oe.Controls.Add(RdChiElement);
                hse.Controls.Add(oe);
                bv(hse, Ui.Dp(this, 92));
            }

            OTrangThai = Ui.Text("Checksum status: " + _bc.TrangThaiChecksum);
            // The tool tip depends on the status text being exactly "No CS"; any other status gets
            // the plugin description.
            ttSum.SetToolTip(OTrangThai, _bc.TrangThaiChecksum == "No CS" ? CAU_CHECKSUM
                : "Checked by the MIROVIA checksum plugin of this ECU family (Edit ▸ Checksums…, F2). The exported file is the image as it is now.");
            bv(OTrangThai);
            OGhiChu = new Label { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(2, 2, 2, 0) };
            bv(OGhiChu, Ui.Dp(this, 34));

            NutOk = Ui.Btn("OK", Ui.Look.Primary);
            NutHuy = Ui.Btn("Cancel");
            // Cancel closes the dialog through its DialogResult without running KiemTra, so
            // ThietLap keeps its previous value.
            NutHuy.DialogResult = DialogResult.Cancel;
            bv(new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true, WrapContents = false, Controls = { NutOk, NutHuy } });
            Controls.Add(bang);
            CancelButton = NutHuy;
            AcceptButton = NutOk;

            // OK has no DialogResult of its own: the form result is set only after ThuXacNhan
            // succeeds, so an invalid setting leaves the dialog open. Pressing Enter goes through
            // the same click via AcceptButton.
            NutOk.Click += (s, e) => { if (ThuXacNhan()) { DialogResult = DialogResult.OK; Close(); } };
            NutTuVungChon.Click += (s, e) => LayVungChonHex();
            // While the selection changes, the list briefly has no selected item; that case is
            // ignored, so _chon keeps the last row.
            DanhSach.SelectedIndexChanged += (s, e) => { if (DanhSach.SelectedItems.Count == 0) return; _chon = DanhSach.SelectedItems[0].Tag as DongXuat; CapNhat(); };
            ChkGiuKhuon.CheckedChanged += (s, e) => CapNhat();
            ChkTu.CheckedChanged += (s, e) => CapNhat();
            ChkDen.CheckedChanged += (s, e) => CapNhat();
            ChkZip.CheckedChanged += (s, e) => CapNhat();
            // Registered only when the radio buttons exist; switching between the two radios also
            // raises this event on the element radio.
            if (RdChiElement != null) RdChiElement.CheckedChanged += (s, e) => CapNhat();

            // Restoring the ticks fires CapNhat while _chon is still null, which shows "Select a
            // format."; the ChonTheoTen call below recomputes everything.
            if (_nho.Co)
            {
                ChkNho.Checked = true;
                OOffset.Text = _nho.Offset; ChkTu.Checked = _nho.Tu; OTu.Text = _nho.TextTu;
                ChkDen.Checked = _nho.Den; ODen.Text = _nho.TextDen;
            }
            // Preselects the row whose name equals the original file's format name, falling back
            // to "Binary file" when there is none or it is not in the list.
            ChonTheoTen(_bc.TenGoc != null && DanhSachDong.Any(d => d.Ten == _bc.TenGoc) ? _bc.TenGoc : "Binary file");
            // CapNhat, run by ChonTheoTen, has already decided whether the box is enabled; ticking
            // it fires CapNhat once more.
            if (ChkGiuKhuon.Enabled) ChkGiuKhuon.Checked = true;   // default the import-like rebuild.
        }

        // with a current element, the binary and text rows apply to all elements or the active one.
        private string ApDung(DongXuat d) => _bc.TenElementChon != null && (d.Loai == LoaiFile.Nhi || d.LaVanBan)
            ? "All / Active element" : d.ApDung;

        /// <summary>
        /// True only when the element radios exist and the current-element one is chosen.
        /// </summary>
        internal bool ChiElement { get => RdChiElement != null && RdChiElement.Checked; }

        // the range the Start / End refer to and the export reads: the current element's span (its addresses) or the whole exported version.
        private (long Tren, long Duoi) MinMax() => ChiElement
            ? (_bc.MinElement, _bc.MaxElement)
            : (0, Math.Max(0, _bc.CoAnh - 1));

        // "why not" for the row or null = ready, in one place for OK's readiness and the note's text.
        private string? LyDoKhongGhi(DongXuat? d, bool khuon) => d == null || !d.GhiDuoc ? null
            : ChiElement && _bc.LyDoKhongElement != null ? _bc.LyDoKhongElement
            : ChiElement && khuon ? CAU_CHI_KHUON
            : d.LaVanBan && !khuon ? (!ChiElement ? _bc.LyDoKhongDiaChi : _bc.LyDoKhongDiaChiElement)
            : null;

        // the left-aligned row: every control sits its own width + a gap, starting at the left.
        private static FlowLayoutPanel HangNgang(params Control[] cs)
        {
            // GrowAndShrink with no wrapping keeps the row exactly as wide as its controls.
            var hg = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
            // Each control gets a 24-pixel gap to its right and 2 pixels above and below.
            foreach (Control c in cs) { c.Margin = new Padding(0, 2, 24, 2); c.Anchor = AnchorStyles.Left; hg.Controls.Add(c); }
            return hg;
        }

        // a tall, one-column dialog: widen to the monitor's usable area.
        protected override bool CoGianVuaMan { get => true; }

        // grow the suffix column into the free width once the list has its size.
        protected override void OnLoad(EventArgs e)
        {
            // The base load runs first so the list has its final size before the width is
            // measured.
            base.OnLoad(e);
            // Free width after the first two columns. Example: a client width of 600 minus 282 and
            // 138 leaves 180 for the suffix column; when nothing is left, the column keeps its
            // width.
            int rong = DanhSach.ClientSize.Width - DanhSach.Columns[0].Width - DanhSach.Columns[1].Width;
            if (rong > 0) DanhSach.Columns[2].Width = rong;
        }

        /// <summary>
        /// Recomputes every dependent control from _chon, the context and the current ticks. It
        /// runs on each relevant change, so it must not change any of its own inputs.
        /// </summary>
        private void CapNhat()
        {
            DongXuat? d = _chon;
            bool co = d != null && d.GhiDuoc;
            // The import-like layout applies only to a writable text row whose name equals the
            // original file's format name.
            ChkGiuKhuon.Enabled = d != null && d.GhiDuoc && d.LaVanBan && _bc.TenGoc != null && d.Ten == _bc.TenGoc;
            // An enabled-but-unticked box, or a ticked-but-disabled one, both count as no rebuild.
            bool khuon = ChkGiuKhuon.Enabled && ChkGiuKhuon.Checked;
            bool elt = ChiElement;
            string? lyDoKhong = LyDoKhongGhi(d, khuon);
            // OK is enabled only for a writable row with no blocking reason; KiemTra repeats the
            // same check, so Enter cannot get round it.
            NutOk.Enabled = co && lyDoKhong == null;
            // Offset applies only to text formats; the null-forgiving operator is sound because co
            // already implies d is not null.
            OOffset.Enabled = co && d!.LaVanBan;
            ChkTu.Enabled = ChkDen.Enabled = co;
            // Each address box is editable only when its tick is both enabled and set.
            OTu.Enabled = ChkTu.Enabled && ChkTu.Checked;
            ODen.Enabled = ChkDen.Enabled && ChkDen.Checked;
            (long dMin, long dMax) = MinMax();
            OMin.Text = "(Min: " + dMin.ToString("X") + ")";
            OMax.Text = "(Max: " + dMax.ToString("X") + ")";
            // The hexdump selection is in raw indexes, so it is not offered for element-only
            // export.
            NutTuVungChon.Enabled = co && _bc.VungChonHex != null && !elt;
            Chk7z.Enabled = false;
            // The two-file row cannot be zipped; KiemTra then records Zip as false, because it
            // ANDs Enabled with Checked.
            ChkZip.Enabled = !(d?.HaiFile ?? false);
            // The note turns orange when the selected row cannot be written or is blocked.
            OGhiChu.ForeColor = d != null && (!d.GhiDuoc || lyDoKhong != null) ? Color.FromArgb(176, 64, 0) : SystemColors.ControlText;
            string huong = elt ? "Start / End are addresses of the element, both inclusive." : "Start / End are raw indexes, both inclusive.";
            // Order of precedence: no row, an unwritable row's reason, a blocking reason, then the
            // rebuild, two-file, text, element-binary, warned-binary and plain-binary texts. The
            // warning text is used only for the row named "Binary file" when the context asks for
            // it.
            OGhiChu.Text = d == null ? "Select a format."
                : !d.GhiDuoc ? (d.LyDoChua ?? "")
                : lyDoKhong
                ?? (khuon
                    ? "Rebuilds the file in the original layout (" + d.Ten + "); Offset: original address + Offset. Start / End must cover the whole project (otherwise an error). Bytes modified in gaps of the file are asked about first."
                    : d.HaiFile
                        ? "Two files: Low = bytes 0, 2, 4… of the range, High = bytes 1, 3, 5… (an odd range drops the last byte) — asks for two file names."
                          + (elt ? " Only the current element; " + huong : "")
                        : (d.LaVanBan
                                ? (elt && _bc.NhieuElement ? "Only the current element, at its own addresses; an Offset is added to them. "
                                     : _bc.NhieuElement ? "All elements one after the other: the first exported byte is at address 0, or at Offset. "
                                     : "Offset empty or 0: the addresses of the project; otherwise the first exported byte is at Offset. ") + huong
                             : elt ? "Only the current element, byte by byte. " + huong
                             : d.Ten == "Binary file" && _bc.CanhBaoNoiTiep ? CAU_CANH_BAO_NOI_TIEP
                             : "The raw image byte by byte; Start / End (hex, raw index) cut out a range.")
                );
        }

        /// <summary>
        /// Checks the settings. Returns the first failing message, or null once the settings are accepted into <see cref="_ketQua"/>.
        /// </summary>
        internal string? KiemTra()
        {
            DongXuat? d = _chon;
            // An unwritable row returns its own reason, which can be null for a row without one.
            if (d == null || !d.GhiDuoc) return d != null ? d.LyDoChua : "Select a format.";
            bool khuon = ChkGiuKhuon.Enabled && ChkGiuKhuon.Checked;
            string? lyDoKhong = LyDoKhongGhi(d, khuon);
            if (lyDoKhong != null) return lyDoKhong;
            // The offset stays 0 when its box is disabled or empty.
            uint offset = 0;
            long? tu = null, den = null;
            // Parsed as unsigned hex without a prefix, so "1000" gives 0x1000 (4096), while
            // "0x1000" or a negative value is rejected.
            if (OOffset.Enabled && OOffset.Text.Trim().Length > 0 && !uint.TryParse(OOffset.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out offset))
                return "Offset must be a hex number (e.g. 1000).";
            (long dMin, long dMax) = MinMax();
            string tMin = dMin.ToString("X", CultureInfo.InvariantCulture), tMax = dMax.ToString("X", CultureInfo.InvariantCulture);
            if (ChkTu.Checked)
            {
                // Both bounds are inclusive. Example: with Min 0 and Max FFFF, "FFFF" passes and
                // "10000" fails; an empty box fails while it is ticked.
                if (!long.TryParse(OTu.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long t) || t < dMin || t > dMax)
                    return "Start address must be a hex number in " + tMin + " … " + tMax + " (Min: " + tMin + ").";
                tu = t;
            }
            if (ChkDen.Checked)
            {
                if (!long.TryParse(ODen.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long n) || n < dMin || n > dMax)
                    return "End address must be a hex number in " + tMin + " … " + tMax + " (Max: " + tMax + ").";
                den = n;
            }
            // Equal Start and End pass, which selects a single byte.
            if (tu != null && den != null && tu > den) return "Start address is greater than End address.";
            // Every option is stored as Enabled && Checked, so a ticked box that is currently
            // disabled records false.
            _ketQua = new()
            {
                Dong = d,
                GiuKhuonGoc = khuon,
                Zip = ChkZip.Enabled && ChkZip.Checked,
                Offset = offset,
                Tu = tu,
                Den = den,
                ChiElement = ChiElement,
                HoanDuong = ChkHoanDuong != null && ChkHoanDuong.Checked,
                Ini = ChkIni.Enabled && ChkIni.Checked,
                CsvMaps = ChkCsvMaps.Enabled && ChkCsvMaps.Checked,
                JsonMaps = ChkJsonMaps.Enabled && ChkJsonMaps.Checked,
            };
            return null;
        }

        /// <summary>
        /// Runs KiemTra and, on success, updates the remembered values; the caller sets
        /// DialogResult only when this returns true.
        /// </summary>
        private bool ThuXacNhan()
        {
            // an invalid setting keeps the dialog open with its message inline; only a valid one is committed.
            string? loi = KiemTra();
            if (loi != null)
            {
                // A darker red than CapNhat's orange marks a failed OK rather than a blocked row.
                OGhiChu.ForeColor = Color.FromArgb(176, 0, 0);
                OGhiChu.Text = loi;
                return false;
            }
            // The raw text is remembered, not the parsed values, and only after all checks pass;
            // with Remember unticked, default clears it, so the next dialog starts empty.
            _nho = ChkNho.Checked ? (true, OOffset.Text, ChkTu.Checked, OTu.Text, ChkDen.Checked, ODen.Text) : default;
            return true;
        }

        /// <summary>
        /// Selects the row whose name matches exactly; without a match no row stays selected and
        /// _chon keeps its previous value.
        /// </summary>
        internal void ChonTheoTen(string ten)
        {
            foreach (ListViewItem i in DanhSach.Items)
            {
                // Every item is visited, so a previously selected row is deselected too.
                bool laTen = ((DongXuat)i.Tag!).Ten == ten;
                i.Selected = laTen;
                if (laTen) { i.Focused = true; i.EnsureVisible(); _chon = (DongXuat)i.Tag!; }
            }
            // Runs even when nothing matched, so the controls always reflect _chon.
            CapNhat();
        }

        /// <summary>
        /// Fills Start / End from the hexdump selection and ticks them.
        /// </summary>
        internal void LayVungChonHex()
        {
            // Does nothing when the hexdump has no selection.
            if (_bc.VungChonHex == null) return;
            (long Tu, long Den) = _bc.VungChonHex.Value;
            // Ticking fires CapNhat through the tick handlers; the values are checked against
            // Min/Max only when OK runs KiemTra.
            ChkTu.Checked = ChkDen.Checked = true;
            OTu.Text = Tu.ToString("X", CultureInfo.InvariantCulture);
            ODen.Text = Den.ToString("X", CultureInfo.InvariantCulture);
            // A final refresh after the texts are filled, since setting text does not trigger
            // CapNhat.
            CapNhat();
        }
    }
}
