/*
 * A modal WinForms dialog that shows one version of an OlsProject and lets the user edit its name
 * and folder, output, torque, CVN, state, price and description. The constructor splits the stored
 * name at its last backslash into folder and name, splits the stored output string into PS and kW
 * boxes that convert each other as the user types, and disables the fields the given format
 * version lacks. DungThongTin compares each enabled field with the version's current values and
 * returns a ThongTinVersion holding only the differences. BamOk hands that object to the save
 * callback and sets DialogResult.OK only when neither the input check nor the callback reports an
 * error. A null callback makes the dialog read-only, and ThayDoi and ChoTest expose the same
 * changes as "Key=Value" lines.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SolbeVel;

namespace SolbeVel.Map
{
    // -------------------------------------------------------------------------------------
    // Version properties: Name + Folder, BDM/Bsl details, Output PS/KW, Max Torque, CVN,
    // Signature, 8-Bit Sum, State + Price + Description + Credits, Linked files + Preview.
    // Changes are handed to the save callback as a ThongTinVersion.
    // -------------------------------------------------------------------------------------
    internal sealed class HopThuocTinhVersion : MiroviaForm
    {
        /// <summary>
        /// PS per kW: typing in Kw multiplies by this factor and typing in Ps multiplies by its
        /// inverse. For example, 100 kW gives 135.96 PS, shown as "136", and 236 PS gives 173.58
        /// kW, shown as "173.6".
        /// </summary>
        internal const double PS_MOI_KW = 1.35962162;
        // "<PS> PS / <KW> kW"
        private static readonly Regex MauCongSuat = new Regex(@"^\s*([0-9]+(?:[.,][0-9]+)?)\s*PS\s*/\s*([0-9]+(?:[.,][0-9]+)?)\s*kW\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Holds only the last path segment of the version name; the part before it goes to ThuMuc.
        /// </summary>
        internal readonly ComboBox Ten;
        internal readonly ComboBox ThuMuc;
        internal readonly ComboBox TrangThai;
        internal readonly TextBox Ps;
        internal readonly TextBox Kw;
        internal readonly TextBox MoMen;
        internal readonly TextBox Cvn;
        internal readonly TextBox Gia;
        internal readonly TextBox MoTa;
        internal readonly Label Tong8Version;
        internal readonly Label Tong8Goc;
        internal readonly Label ChuKy;
        internal readonly Button Ok;
        internal readonly Button Huy;
        // Replaces the MessageBox for error reports when set.
        internal Action<string> BaoThay;
        /// <summary>
        /// The version being edited, taken from pr.Versions[k]. Every comparison in DungThongTin is
        /// made against its fields.
        /// </summary>
        private readonly OlsVersion _v;
        private readonly Func<ThongTinVersion, string> _luu;   // null = read-only
        private readonly ToolTip _tip;
        /// <summary>
        /// The raw stored output string. If the user never touches PS or kW, this string is left as
        /// it is, even when the pattern could not split it.
        /// </summary>
        private readonly string _congSuatGoc;
        /// <summary>
        /// _dangDien stops re-entry, because writing the other box raises its TextChanged.
        /// _congSuatDaSua only becomes true on a user edit, because the handlers are attached after
        /// the boxes are first filled.
        /// </summary>
        private bool _dangDien, _congSuatDaSua;
        /// <summary>
        /// Becomes true only after the callback has accepted a non-empty set of changes.
        /// </summary>
        internal bool DaLuu { get; private set; }
        internal string LoiCuoi { get; private set; }
        /// <summary>
        /// Turns null into "" and every line ending into CRLF, so "a\nb" and "a\r\nb" both become
        /// "a\r\nb". Without this, the multiline box would differ from the stored text only in its
        /// line endings.
        /// </summary>
        private static string CRLF(string s) { return (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        /// <summary>
        /// Sums the whole image; a null image is passed with length 0. The result is shown as hex
        /// padded to at least four digits, followed by the decimal value, e.g. 4660 gives "1234
        /// (4660)".
        /// </summary>
        private static string Tong8(byte[] anh) { uint t = OlsBanGhiVersion.Tong8(anh, 0, anh != null ? anh.Length : 0); return t.ToString("X4", CultureInfo.InvariantCulture) + " (" + t.ToString(CultureInfo.InvariantCulture) + ")"; }
        /// <summary>
        /// Accepts a comma or a dot as the decimal separator and rejects negative values, so "12,5"
        /// gives 12.5 and "-3" fails.
        /// </summary>
        private static bool So(string s, out double v) { return double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0; }
        // PS <-> KW with live two-way conversion, rounded to one decimal.
        private void DoiCongSuat(TextBox go, TextBox kia, double heSo)
        {
            if (_dangDien) return;
            _congSuatDaSua = true;
            _dangDien = true;
            try
            {
                double v;
                // A valid number in the edited box overwrites the other box, and a blank one
                // clears it. Any other text leaves the other box as it was.
                if (So(go.Text, out v)) kia.Text = Math.Round(v * heSo, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
                else if (string.IsNullOrWhiteSpace(go.Text)) kia.Text = "";
            }
            finally { _dangDien = false; }
        }

        /// <summary>
        /// k indexes pr.Versions, and phienBan is the file format version that decides which fields
        /// are enabled. lyDoChiXem becomes the tooltip of the disabled OK button in read-only mode.
        /// </summary>
        internal HopThuocTinhVersion(OlsProject pr, int k, uint phienBan, Func<ThongTinVersion, string> luu, string lyDoChiXem = null)
        {
            // These local helpers pass every layout coordinate and size through Ui.Dp.
            Point D(int x, int y) { return new Point(Ui.Dp(this, x), Ui.Dp(this, y)); }
            Size C(int w, int h) { return new Size(Ui.Dp(this, w), Ui.Dp(this, h)); }
            Label Nhan(string chu, int x, int y) { return new Label { Text = chu, AutoSize = true, Location = D(x, y) }; }
            TextBox O(int x, int y, int w) { return new TextBox { Location = D(x, y), Width = Ui.Dp(this, w) }; }

            _tip = new ToolTip { AutoPopDelay = 20000 };
            _v = pr.Versions[k]; _luu = luu;
            Text = "Version properties";
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Body; BackColor = SystemColors.Control;
            ClientSize = new Size(Ui.Dp(this, 588), Ui.Dp(this, 614));
            // ---- Name + Folder: the folder is the tree path ("a\b", empty = root). ----
            string ten = _v.Name ?? "";
            // For example, "Stage1\\Eco" gives the folder "Stage1" and the name "Eco". A name
            // without a backslash goes into the root, with an empty folder.
            int gach = ten.LastIndexOf('\\');
            Ten = new ComboBox { Location = D(85, 10), Width = Ui.Dp(this, 481), DropDownStyle = ComboBoxStyle.DropDown, Text = gach >= 0 ? ten.Substring(gach + 1) : ten };
            ThuMuc = new ComboBox { Location = D(85, 40), Width = Ui.Dp(this, 481), DropDownStyle = ComboBoxStyle.DropDown };
            // The folder suggestions are the names of all other versions, with duplicates removed.
            ThuMuc.Items.AddRange(pr.Versions.Where(x => x != _v).Select(x => (object)(x.Name ?? "")).Distinct().ToArray());
            ThuMuc.Text = gach >= 0 ? ten.Substring(0, gach) : "";
            _tip.SetToolTip(ThuMuc, "Folder of the version in the tree (empty = root). Any version can be used as a folder.");
            // ---- BDM/Bsl details: label only ----
            Label bdm = new Label { Text = "Bdm/Bsl-Details", AutoSize = true, Location = D(21, 73), ForeColor = SystemColors.GrayText };
            _tip.SetToolTip(bdm, "BDM/BSL details of the version — not read by MIROVIA Tune.");
            // ---- Output (PS / kW), Max Torque, CVN, Signature, 8-Bit sums ----
            Ps = O(115, 93, 48);
            Kw = O(190, 93, 48);
            MoMen = O(115, 120, 123);
            Cvn = O(115, 149, 150);
            _congSuatGoc = _v.CongSuat ?? "";
            // The boxes are filled only on a full "<PS> PS / <KW> kW" match. Otherwise they stay
            // empty, and the tooltip shows the unsplittable original.
            Match mcs = MauCongSuat.Match(_congSuatGoc);
            if (mcs.Success) { Ps.Text = mcs.Groups[1].Value; Kw.Text = mcs.Groups[2].Value; }
            else if (_congSuatGoc.Length > 0) _tip.SetToolTip(Ps, "Output is stored as \"" + _congSuatGoc + "\" — cannot be split into PS / kW; retyping replaces this string.");
            MoMen.Text = _v.MoMen ?? "";
            Cvn.Text = _v.Cvn ?? "";
            // These handlers are wired after the initial fill, so loading the dialog does not
            // count as an edit.
            Kw.TextChanged += (s, e) => DoiCongSuat(Kw, Ps, PS_MOI_KW);
            Ps.TextChanged += (s, e) => DoiCongSuat(Ps, Kw, 1.0 / PS_MOI_KW);
            // ---- Linked files bar: buttons are shown disabled ----
            Button NutFile(string chu, int x)
            {
                Button n = new Button { Text = chu, Location = D(x, 544), Size = C(114, 24), Enabled = false };
                _tip.SetToolTip(n, "Linked files of the version — not read / written yet.");
                return n;
            }
            ChuKy = new Label { Text = "", AutoSize = true, Location = D(422, 99) };
            Tong8Version = new Label { Text = Tong8(_v.Image), AutoSize = true, Location = D(422, 126) };
            // Always uses the image of the first version in the project, whatever k is.
            Tong8Goc = new Label { Text = Tong8(pr.Versions[0].Image), AutoSize = true, Location = D(422, 153) };
            // ---- State / Price / Description / Credits (v855 fields) ----
            TrangThai = new ComboBox { Location = D(115, 183), Width = Ui.Dp(this, 451), DropDownStyle = ComboBoxStyle.DropDownList };
            TrangThai.Items.AddRange(HopChonVersion.TenTrangThai.Cast<object>().ToArray());
            // A stored state outside the list of names falls back to index 0.
            TrangThai.SelectedIndex = _v.TrangThai < (uint)HopChonVersion.TenTrangThai.Length ? (int)_v.TrangThai : 0;
            Gia = O(115, 217, 163); Gia.PlaceholderText = "empty = not purchasable";
            // A negative stored price is shown as an empty box.
            Gia.Text = _v.Gia >= 0 ? _v.Gia.ToString(CultureInfo.InvariantCulture) : "";
            string soDu = pr.ThuocTinh != null ? pr.ThuocTinh.ResellerCredits ?? "" : "";
            Label lblSoDu = Nhan("Credits (for Reseller" + (soDu.Length > 0 ? "; Project: " + soDu + " credits" : "") + ")", 282, 221);
            MoTa = new TextBox { Location = D(21, 274), Size = C(546, 152), Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
            MoTa.Text = CRLF(_v.ChuThich);
            Button[] nutFile = { NutFile("Add...", 21), NutFile("Delete", 139), NutFile("View", 258), NutFile("Save as...", 377) };
            CheckBox chkXem = new CheckBox { Text = "Preview", AutoSize = true, Location = D(493, 445), Enabled = false };
            ListView danhSachFile = new ListView { Location = D(21, 466), Size = C(546, 76), View = View.LargeIcon };
            _tip.SetToolTip(danhSachFile, "Linked files of the version — not read / written yet.");
            Ok = new Button { Text = "OK", Location = D(21, 579), Size = C(101, 26) };
            Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = D(129, 579), Size = C(90, 26) };
            Ok.Click += (s, e) => BamOk();
            AcceptButton = Ok; CancelButton = Huy;
            Controls.AddRange(new Control[] {
                Nhan("Name:", 21, 14), Ten, Nhan("Folder:", 21, 44), ThuMuc,
                bdm,
                Nhan("Output:", 21, 99), Ps, Nhan("PS", 166, 97), Kw, Nhan("KW", 240, 97),
                Nhan("Max. Torque:", 21, 126), MoMen, Nhan("Nm", 242, 124),
                Nhan("CVN:", 21, 154), Cvn,
                Nhan("Signature:", 293, 99), ChuKy,
                Nhan("8 Bit sum version:", 293, 126), Tong8Version,
                Nhan("8 Bit sum original:", 293, 153), Tong8Goc,
                Nhan("State:", 21, 188), TrangThai, Nhan("Price:", 21, 221), Gia, lblSoDu,
                Nhan("Description:", 21, 256), MoTa, Nhan("Linked files:", 21, 447),
                chkXem, danhSachFile, nutFile[0], nutFile[1], nutFile[2], nutFile[3], Ok, Huy});
            danhSachFile.BringToFront();
            // Formats older than 503 disable output, torque and CVN. DungThongTin skips disabled
            // fields, so these are never reported as changed.
            if (phienBan < 503) foreach (Control c in new Control[] { Ps, Kw, MoMen, Cvn })
                {
                    c.Enabled = false;
                    _tip.SetToolTip(c, "Format v" + phienBan + " has no CVN / Output / Torque fields (since v503).");
                }
            // Only format 855 keeps State and Price enabled.
            if (phienBan != 855) foreach (Control c in new Control[] { TrangThai, Gia })
                {
                    c.Enabled = false;
                    _tip.SetToolTip(c, "Format v" + phienBan + " has no State / Price fields (v855 only).");
                }
            // The loop covers only the form's direct child controls. TextBoxes become read-only
            // and ComboBoxes are disabled. BamOk also returns early when the callback is null.
            if (luu == null)   // mode read-only
            {
                foreach (Control c in Controls)
                {
                    if (c is TextBox tb) tb.ReadOnly = true;
                    else if (c is ComboBox cb) cb.Enabled = false;
                }
                Ok.Enabled = false;
                _tip.SetToolTip(Ok, lyDoChiXem ?? "Read-only.");
            }
            // The ToolTip is not in Controls, so it is disposed together with the form here.
            Disposed += (s, e) => _tip.Dispose();
            ActiveControl = Ten;
        }
        // Collects the changed fields; null when nothing changed or on an input error (loi set).
        internal ThongTinVersion DungThongTin(out string loi)
        {
            loi = null;
            ThongTinVersion tt = new ThongTinVersion();
            bool doi = false;
            // Surrounding spaces and trailing backslashes are stripped from the folder, so "
            // a\\b\\ " plus the name "x" gives "a\\b\\x". The name itself is used without
            // trimming.
            string td = (ThuMuc.Text ?? "").Trim().TrimEnd('\\');
            string tenMoi = (td.Length > 0 ? td + "\\" : "") + Ten.Text;
            if (tenMoi != (_v.Name ?? "")) { tt.Ten = tenMoi; doi = true; }
            // Both sides are normalised to CRLF, so a change in line endings alone is not counted
            // as a change.
            if (MoTa.Text != CRLF(_v.ChuThich)) { tt.MoTa = MoTa.Text; doi = true; }
            if (Cvn.Enabled) { if (Cvn.Text != (_v.Cvn ?? "")) { tt.Cvn = Cvn.Text; doi = true; } }
            if (MoMen.Enabled) { if (MoMen.Text != (_v.MoMen ?? "")) { tt.MoMen = MoMen.Text; doi = true; } }
            // The output string is rebuilt only after a user edit; otherwise the stored string is
            // kept as it was.
            if (Ps.Enabled && _congSuatDaSua)
            {
                string ps = Ps.Text.Trim().Replace(',', '.');
                string kw = Kw.Text.Trim().Replace(',', '.');
                string congSuat;
                if (ps.Length == 0 && kw.Length == 0) congSuat = "";
                else
                {
                    double so;
                    // Both boxes must hold non-negative numbers, so "300" with an empty kW box is
                    // an error. The text is stored with commas turned into dots, e.g. "300PS /
                    // 220.6kW", which the pattern still matches when the dialog is reopened.
                    if (!So(ps, out so) || !So(kw, out so)) { loi = "Output: enter a number in PS or KW (e.g. 236 KW)."; return null; }
                    congSuat = ps + "PS / " + kw + "kW";
                }
                if (congSuat != _congSuatGoc) { tt.CongSuat = congSuat; doi = true; }
            }
            // The selected index is the state code itself.
            if (TrangThai.Enabled && TrangThai.SelectedIndex >= 0 && TrangThai.SelectedIndex != (int)_v.TrangThai)
            { tt.TrangThai = (uint)TrangThai.SelectedIndex; doi = true; }
            if (Gia.Enabled)
            {
                // Price = whole credits; empty = not for sale
                int gia = -1;
                // NumberStyles.None rejects signs, decimal points and group separators, so "-1"
                // and "2.5" both give the error. An empty box keeps -1, which means not for sale.
                if (Gia.Text.Trim().Length > 0 && (!int.TryParse(Gia.Text.Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out gia) || gia < 0))
                { loi = "Price: whole number of credits ≥ 0 (empty = not for sale)."; return null; }
                if (gia != _v.Gia) { tt.Gia = gia; doi = true; }
            }
            // A null result with loi also null means nothing changed.
            return doi ? tt : null;
        }
        /// <summary>
        /// Returns the changes as lines, or an empty array when nothing changed or the input has an
        /// error; loi tells the two apart.
        /// </summary>
        internal string[] ThayDoi(out string loi)
        {
            return Chu(DungThongTin(out loi));
        }
        internal static HopThuocTinhVersion ChoTest(OlsProject pr, int k, uint phienBan, Func<string[], string> luu)
        {
            // Wraps a string-array callback so that it receives the same "Key=Value" lines as
            // ThayDoi; a null callback gives a read-only dialog.
            return new HopThuocTinhVersion(pr, k, phienBan, luu == null ? null : (Func<ThongTinVersion, string>)(tt => luu(Chu(tt))));
        }

        // ---- Changes as "Key=Value" lines ----
        private static string[] Chu(ThongTinVersion tt)
        {
            // Only the fields that are set appear, always in this fixed order.
            if (tt == null) return new string[0];
            var dong = new System.Collections.Generic.List<string>();
            if (tt.Ten != null) dong.Add("Name=" + tt.Ten);
            if (tt.CongSuat != null) dong.Add("Output=" + tt.CongSuat);
            if (tt.MoMen != null) dong.Add("Max. Torque=" + tt.MoMen);
            if (tt.Cvn != null) dong.Add("CVN=" + tt.Cvn);
            if (tt.TrangThai.HasValue) dong.Add("State=" + tt.TrangThai.Value.ToString(CultureInfo.InvariantCulture));
            if (tt.Gia.HasValue) dong.Add("Price=" + tt.Gia.Value.ToString(CultureInfo.InvariantCulture));
            if (tt.MoTa != null) dong.Add("Description=" + tt.MoTa);
            return dong.ToArray();
        }

        // ---- OK: collect the changes, then save them ----
        internal string BamOk()
        {
            // Cleared on every click, so LoiCuoi only ever reflects the latest attempt.
            LoiCuoi = null;
            if (_luu == null) return null;   // read-only
            string loi;
            ThongTinVersion tt = DungThongTin(out loi);
            // The callback runs only when there are changes and no input error. A non-null return
            // from it is treated as an error message.
            if (loi == null && tt != null) loi = _luu(tt);
            if (loi != null)
            {
                LoiCuoi = loi;
                if (BaoThay != null) BaoThay(loi);
                else MessageBox.Show(this, loi, "Version properties", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return loi;
            }
            // With no changes, the dialog still closes with OK, but DaLuu stays false.
            if (tt != null) DaLuu = true;
            // Setting DialogResult closes a modal dialog; on any error the method returns earlier,
            // so the dialog stays open.
            DialogResult = DialogResult.OK;
            return null;
        }
    }
}
