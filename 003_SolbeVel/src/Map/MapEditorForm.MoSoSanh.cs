using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BeltaNix.App;
using SolbeVel.Cs;
using SolbeVel.DinhDang;
using SolbeVel.Map;

namespace SolbeVel.Map {
    sealed partial class MapEditorForm : Form {
        bool SuaChecksumAnhMo(Cs.Router.ImgCs cs) {
            byte[] mo = (byte[])_pr.Image.Clone();              // không đụng ảnh đang mở trước khi chắc chắn
            int bytes;
            string ghi;
            // FixImage works on the copy. The open image is touched only later, run by run,
            // through GhiTho. Only the listed exception types are caught here; any other exception
            // goes to the caller.
            try { bytes = Cs.Router.FixImage(mo, cs.Fam, out ghi, OriginalChoChecksum()); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
                                      or System.ArgumentException or NotSupportedException
                                      or IndexOutOfRangeException) {
                string bao = Cs.Router.Label(cs.Fam) + " — checksum not corrected: " + ex.Message
                             + " The open image is unchanged.";
                _wb.Log("⚠ " + bao);
                HopChecksum(bao, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            foreach (string dong in (ghi ?? "").Replace("\r", "").Split('\n')) if (dong.Length > 0) _wb.Log("   " + dong);
            // A negative count means the engine refused. ghi then carries the reason and is shown
            // to the user as it is.
            if (bytes < 0) {                                    // engine detected no safe layout — nothing changed
                HopChecksum(ghi, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // chỉ những byte engine thực sự đổi mới vào anh mo
            var runs = DiffRuns(_pr.Image, mo, 64);
            // Nothing differs, so no undo entry is made. The cached checksum state is still
            // dropped and the call counts as success, so export goes on.
            if (runs.Count == 0) { _wb.Log("   (the engine changed no bytes — the image was already correct)"); CsForget(); return true; }

            // Covers everything from the first changed byte to the end of the last run, including
            // the unchanged gaps between runs. An empty list has already returned above, so
            // runs[0] and runs[^1] exist here.
            long lo = runs[0].dia, hi = runs[^1].dia + runs[^1].dai;

            // snapshot truoc khi ghi (undo)
            foreach (var (dia, dai) in runs) {
                // Each run is snapshotted before it is written, giving one undo step per run. If
                // GhiTho fails partway, the runs already written stay written and have their
                // snapshots, but CsForget and AfterImageEdit are not reached.
                SnapshotRaw((uint)dia, dai);
                var msg = new byte[dai]; Buffer.BlockCopy(mo, dia, msg, 0, dai); if (!GhiTho(dia, msg)) return false;
            }
            CsForget();                                         // gia tri cu khong con dung
            AfterImageEdit((uint)lo, (int)(hi - lo));
            _wb.Log($"   Fixed on the open image: {runs.Count} byte runs." + (runs.Count > 1 ? $"  (Ctrl+Z {runs.Count} times to undo all)" : "  (Ctrl+Z undoes)"));
            return true;
        }

        bool HoiSuaChecksumKhiXuat() {
            var nguon = ChotNguonGhiAnh();                       // anh dang xem — khac xem/ghi la nguon sai
            Cs.Router.ImgCs cs;
            // If the checksum state cannot be computed, or it is not Bad and fixable in RAM, the
            // prompt is skipped and export is allowed.
            try { cs = CsNow(); } catch { return true; }
            if (cs == null || cs.St != Cs.Router.Status.Bad || !cs.CanFixInRam) return true;

            int nSai = cs.SoSai;
            string noi = "One or more checksums are currently not calculated correctly:\r\n"
                       + $"  {nSai} Checksum blocks\r\n\r\n"
                       + "Yes = Correct them now.\r\n"
                       + "No = Don't correct (export the data as it is).\r\n"
                       + "Cancel = do not export.";
            var traLoi = HopChecksum(noi, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // The dialog is modal, so the source being shown may have changed while it was open.
            // The source is checked again after the dialog, and again after the HaiCongGhi step.
            if (!ConNguonChecksum(nguon)) return false;
            switch (traLoi) {
                case DialogResult.Yes:
                    if (!HaiCongGhi("Fix checksum " + Cs.Router.Label(cs.Fam), GiayPhepApp.PluginChecksum(cs.Fam), ViecGhi.SuaChecksum)) return false;
                    if (!ConNguonChecksum(nguon)) return false;
                    return SuaChecksumAnhMo(cs);
                case DialogResult.No:
                    _wb.Log("Export: checksum left wrong on request — " + cs.Info);
                    return true;
                // Cancel and closing the dialog both land here, and both stop the export.
                default:
                    return false;
            }
        }

        string TrangThaiCsXuat() {
            Cs.Router.ImgCs cs; try { cs = CsNow(); } catch { return "No CS"; }
            if (cs == null) return "No CS";
            if (cs.St == SolbeVel.Cs.Router.Status.Ok) return "All CS ok";
            if (cs.St == SolbeVel.Cs.Router.Status.Bad) return "checksum wrong — correct it with Edit ▸ Checksums… (F2)";
            // Only EDC17 gives an Unknown status its own text; every other Unknown falls through
            // to "No CS".
            if (cs.St == SolbeVel.Cs.Router.Status.Unknown && cs.Fam == SolbeVel.Cs.Family.Edc17)
                return "not fully verified — changed EDC17 ranges are not checked";
            return "No CS";
        }

        // (from, độ dài) của từng đoạn khác nhau, các đoạn cách nhau <= glue byte thì nối lại — đổi nhanh
        // và khỏi spam undo mỗi byte một lần.
        static List<(int dia, int dai)> DiffRuns(byte[] a, byte[] b, int glue) {
            var dung = new List<(int, int)>(); int n = Math.Min(a.Length, b.Length); int i = 0;
            while (i < n) {
                if (a[i] == b[i]) { i++; continue; }
                int dia = i, cuoi = i; i++;
                // Extends the run while the next difference lies within glue bytes of the last
                // differing byte. Equal bytes inside that gap are taken into the run, so with glue
                // 64, differences at 10 and 70 make one run (10, 61).
                while (i < n && i - cuoi <= glue) { if (a[i] != b[i]) cuoi = i; i++; }
                // Scanning restarts just past the last real difference, so a run never ends on an
                // equal byte. Only the common prefix of the two arrays is compared, and a length
                // change is never reported as a run.
                dung.Add((dia, cuoi - dia + 1)); i = cuoi + 1;
            }
            return dung;
        }

        // ============================================================ LIVE COMPARE
        // Two loaded images, two synced views.
        public bool CompareOpen => _cmpB != null;

        Control BuildComparePane(HexView primary, Control? primary2d = null, Control? primary3d = null) {
            _cmpBar   = BuildCompareBar();
            _ribbon   = new DiffRibbon { Dock = DockStyle.Fill, Margin = new Padding(0), Visible = false };
            _ribbon.Jump += CompareJumpTo;

            _cmpGrid = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                Margin = new Padding(0), Padding = new Padding(0), BackColor = DkBack,
            };
            _cmpGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // A hex area
          // Columns 1 and 2 are widened only while a compare is open, and CloseCompare sets them
          // back to 0.
          _cmpGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));      // the ribbon: collapsed (all view modes)
          _cmpGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));      // the connection: collapsed
            _cmpGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            primary.Margin = new Padding(0);
            if (primary2d == null) _cmpGrid.Controls.Add(primary, 0, 0);
            else {
            var area = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = DkBack };
                if (primary3d != null) area.Controls.Add(primary3d);   // 3D first so the 2D chart draws on top
                area.Controls.Add(primary2d);                  // Fill …
                // Docking runs from the last control added back to the first, so the one added
                // last takes its place first.
                area.Controls.Add(primary);                    // … HexView IN FRONT. Docked the other way
            _cmpGrid.Controls.Add(area, 0, 0);            // the 2D view was drawn straight over the hex text.
            }
            _cmpGrid.Controls.Add(_ribbon, 1, 0);
            _cmpGrid.Controls.Add(BuildConnect(), 2, 0);
            _cmpConnect.Visible = false;                      // only visible while comparing

            _hex2 = new HexView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // The starting Dim of 0.55 must be one of DimSteps, because the combo selects the
            // index of 55.
            _hex2.Dim = 0.55;
            _hex2.CursorMoved += UpdateCompareStatus;
            primary.CursorMoved  += HenTuTim;             // the current hit row follows the cursor on BOTH views
            _hex2.CursorMoved    += HenTuTim;
            _cmpSplit = new DpiSplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Ui.ChromeEdge,
                SplitterWidth = Math.Max(4, Ui.Dp(this, 5)), Margin = new Padding(0), Panel2Collapsed = true,
            };
            _cmpSplit.Panel1.Controls.Add(_cmpGrid);
            var panel2 = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            _cmp2d = new HexDo2d(_hex2) { Dock = DockStyle.Fill, Visible = false };
            _cmp3d = new HexDo3d(_hex2) { Dock = DockStyle.Fill, Visible = false };
            panel2.Controls.Add(_cmp3d);              // 3D first so the 2D chart draws on top
            panel2.Controls.Add(_cmp2d);
            panel2.Controls.Add(_hex2);
            _cmpSplit.Panel2.Controls.Add(panel2);        // second pane = image B
            _hex2d.DauDoi += () => CanDoThiNhung(true);
            _hex2d.ZoomDoi += () => CanDoThiNhung(true);
            _cmp2d.DauDoi += () => CanDoThiNhung(false);
            _cmp2d.ZoomDoi += () => CanDoThiNhung(false);
            _hex3d.XemDoi += () => CanDoThiNhung(true);
            _cmp3d.XemDoi += () => CanDoThiNhung(false);
            _hex3d.DauDoi += () => CanDoThiNhung(true);
            _cmp3d.DauDoi += () => CanDoThiNhung(false);
            primary.CursorMoved += () => CanDoThiNhung(true);    // A's hex cursor: A's graph closes onto column + row
            _hex2.CursorMoved += () => CanDoThiNhung(false);     // B's hex cursor: B's graph closes onto column + row

            // Each view pushes its scroll to the other; PushScroll has to stop the echo coming
            // back.
            primary.Scrolled += () => PushScroll(primary, _hex2);
            _hex2.Scrolled   += () => PushScroll(_hex2, primary);

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Margin = new Padding(0), Padding = new Padding(0), BackColor = DkBack,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(_cmpBar,   0, 0);
            root.Controls.Add(_cmpSplit, 0, 1);
            return root;
        }

        ToolStrip BuildCompareBar() {
            var sa = new ToolStrip {
                Dock = DockStyle.Top, Renderer = Ui.Flat, GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Ui.ChromeBg, Font = StripFont(), Padding = new Padding(4, 1, 4, 1),
                LayoutStyle = ToolStripLayoutStyle.Flow, Visible = false,
            };
            _cmpFile = Label("B: —", Ui.ChromeText);
            sa.Items.Add(_cmpFile);
            sa.Items.Add(new ToolStripSeparator());
            _cmpDelta = new ToolStripTextBox {
                AutoSize = false, Width = Ui.Dp(this, 62), Margin = Padding.Empty,
                Font = new Font("Courier New", 7.5f),
                Text = "0",
                ToolTipText = "Address offset: position in file B = position in file A + Δ.\r\n" +
                    "Type signed hex (e.g. 240000 or -240000): valid values apply while typing. Enter/Leave normalizes the address; Escape keeps the applied value. Connect off: keep the left viewport and position the right one within its range.",
            };
            _cmpDelta.KeyDown += (s, e) => {
                // Escape is swallowed without touching the text, so the Δ already applied stays in
                // force.
                if (e.KeyCode == Keys.Escape) { e.Handled = e.SuppressKeyPress = true; return; }
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                ApplyTypedDelta();
            };
            // onlyIfTyping means a plain focus loss with no pending typed input does nothing.
            _cmpDelta.LostFocus += (s, e) => ApDungChuOffset(live: false, onlyIfTyping: true);   // click-away applies too
            _cmpDelta.TextChanged += (s, e) => {
                // Text written by the program sets _cmpSync, and the reposition done in
                // DatOffsetNhapHoacKhong raises _lenhNoiDangDoi. Either one stops this handler, so
                // setting the box does not re-apply Δ in a loop.
                if (_cmpSync || _lenhNoiDangDoi > 0) return;
                ApDungChuOffset(live: true);
            };
            _cmpNav = Label("—", default);

            sa.Items.Add(Label("Dim", default));
            _cmpDim = new ToolStripComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = Ui.Dp(this, 62),
                ToolTipText = "Intensity of the file B frame. The background is black, so 20% almost vanishes. Default 55%.",
            };
            foreach (int p in DimSteps) _cmpDim.Items.Add(p + "%");
            _cmpDim.SelectedIndex = Array.IndexOf(DimSteps, 55);
            _cmpDim.SelectedIndexChanged += (s, e) => { if (_hex2 != null && _cmpDim.SelectedIndex >= 0) _hex2.Dim = DimSteps[_cmpDim.SelectedIndex] / 100.0; };
            sa.Items.Add(_cmpDim);

            sa.Items.Add(new ToolStripSeparator());
            _cmpWarn = Label("", DkWarn);
            sa.Items.Add(_cmpWarn);
            return sa;
        }

        internal void OpenCompare(string path, int? versionDaMo = null) {
            LoadedImage b;
            try {
                int moModule = _img != null && _img.Kind == "cat" ? _img.CatModule : -1;     //  cell of a compare
                HoSoOls? hoSoCuaB;
                b = MoAnh(path, moModule, CachGhepVung.Tu, out hoSoCuaB);   // container ⇒ lock-step pin and project
                // KÊNH BÊN KIA: người dùng TỰ chỉ file (Ctrl+chuột trái) ⇒ quyết luôn, không hỏi nữa.
                if (hoSoCuaB != null && versionDaMo is int vd and >= 0) {
                    // An explicitly chosen version is opened without asking, even when it differs
                    // from the one currently recorded as on.
                    if (vd != hoSoCuaB.Du.VersionMo) OlsGhi.MoVersion(hoSoCuaB, vd);   //  silent = the intended file is often not the on file
                    Ols.DecideEndian(hoSoCuaB.Du);
                    b = new LoadedImage { Path = path, Kind = "ols", Image = hoSoCuaB.Du.Image,
                        Original = hoSoCuaB.Du.Original, Project = hoSoCuaB.Du };
                }
                else if (hoSoCuaB != null && !ChonVersionKhiMo(path, hoSoCuaB, ref b)) return;   //  cancel ⇒ opened nothing, said nothing
            } catch (Exception ex) { _wb.Log("Could not read the second file: " + ex.Message); return; }
            // A file that yields an empty image is rejected before any compare state changes.
            if (b.Image == null || b.Image.Length == 0) { _wb.Log("The second file contains no image."); return; }
            // The hex mode is kept before the compare is rebuilt and restored afterwards, so
            // opening B does not change the layout.
            int modeTruoc = _hexMode;                                       // ghép vs tách
          // An existing connection in which this project is A is closed first, so the new B does
          // not mix with a connected peer.
          if (_ketNoi != null && ReferenceEquals(_ketNoi.A, _duAn)) CloseCompare();
            _cmpB = b;
            _mocNhungTay = false;
            _hex2.SetData(b.Image, null, b.BaseAddr, null);
            _hex2.ColorByValue = false;
            BatSoSanh(path, Path.GetFileName(path), nhung: true);
            DatCheDoHex(modeTruoc, true, false);
            DatDoThiNhung();
        }

        // Hiển thị chế độ so sánh + ghép imge (tự tìm offset), dùng CHUNG khi mở từ đường dẫn và từ thư viện.
        void BatSoSanh(string path, string tenB, bool nhung) {
            var b = _cmpB!;
            SyncPeerView(batBuoc: true);
            uint baseA = _img?.BaseAddr ?? 0;
            string? baoBaseLech = b.BaseAddr != baseA
                ? $"The two files have different base addresses: A 0x{baseA:X6} · B 0x{b.BaseAddr:X6}. Δ counts by offset, not by the address column, so the two columns differing by 0x{Math.Abs((long)b.BaseAddr - baseA):X} is correct — do not adjust Δ to make those two numbers equal."
                : null;
            // The version index is range-checked, because VersionMo can be -1 or stale.
            string tenVersion = b.Project != null && b.Project.VersionMo >= 0 && b.Project.VersionMo < b.Project.Versions.Count
                ? " (" + b.Project.Versions[b.Project.VersionMo].Name + ")" : "";    //  which version file B is ON — without it a size mix-up looks random
            _cmpFile!.Text =
                "B: " + tenB + tenVersion +
                (b.Image.Length != _pr.Image.Length ? "  (" + Fmt(b.Image.Length) + ", different size)" : "") +
                (baoBaseLech != null ? "  (base 0x" + b.BaseAddr.ToString("X6") + ")" : "");
            _cmpFile.ToolTipText = path + "\r\n" + b.Label + (baoBaseLech != null ? "\r\n\r\n⚠ " + baoBaseLech : "");

            _cmpBar!.Visible = nhung;
            _ribbon.Visible = true;
            _cmpGrid.ColumnStyles[1].Width = Ui.Dp(this, 16);                          // the single-column diff ribbon is back (all modes)
            if (nhung) _cmpConnect.Width = Ui.Dp(this, RONG_THANH_NOI);                 // Mono: an AutoScroll panel shown narrower than its scroll bar throws
            _cmpConnect.Visible = nhung;
            _cmpGrid.ColumnStyles[2].Width = nhung ? Ui.Dp(this, RONG_THANH_NOI) : 0;

            if (_nutDoiVai != null) _nutDoiVai.Visible = nhung;
            // While a pair is open, the buttons that would open another B are disabled.
            if (_nutSangB != null) foreach (var nut in _nutSangB) nut.Enabled = !nhung;                // already open two — opening a third would steal A's place
            if (nhung && _nutChepMapTrai != null && _nutChepMapPhai != null) {
                         _nutChepMapTrai.Enabled = true; _nutChepMapTrai.ToolTipText = TIP_CHEP_MAP_TRAI;
                         _nutChepMapPhai.Enabled = false; _nutChepMapPhai.ToolTipText = TIP_CHEP_MAP_PHAI; }

            if (_nutTamDung != null) {
                _nutTamDung.Enabled = !nhung;
                _nutTamDung.Checked = false;                                  // a fresh pair always starts moving
            }

            _hits = null; _hitAt = -1;
            if (_cmpFindLbl != null) _cmpFindLbl.Text = "none";
            DatThanhKetQua(0, -1);
            BoTuTim();

            _cmpSplit.Panel2Collapsed = !nhung;
            // Setting SplitterDistance can throw while the control is still too small; that is
            // ignored and the default split is kept.
            if (nhung) try {
                int conn = Ui.Dp(this, 16) + Ui.Dp(this, RONG_THANH_NOI);
                int avail = _cmpSplit.Width - _cmpSplit.SplitterWidth - conn;
                // The pane A side also holds the ribbon and the connection column, so the splitter
                // sits halfway through the free width plus those columns, with a minimum of 120
                // dp.
                _cmpSplit.SplitterDistance = Math.Max(Ui.Dp(this, 120), avail / 2 + conn);
            } catch { }

            ShowPage(0);                                                  // Comparing: open the workspace tab
            // Every new pair starts at Δ 0. The detected Δ below is only suggested and is never
            // applied.
            SetDelta(0);
            _wb.Log("── Live compare: " + Path.GetFileName(_pr.Path ?? "(editing)") + "  ↔  " + tenB);
            foreach (string note in b.Notes) _wb.Log("   " + note);
            if (baoBaseLech != null) _wb.Log("   ⚠ " + baoBaseLech);
            _wb.Log($"   Overlap at Δ = +0x0: {Fmt(_cmpOverlap)} / {Fmt(_pr.Image.Length)} of A.");

            var guess = MapCompare.Detect(_pr.Image, b.Image);
            // A value of -1 marks "no confident share", and UpdateConnectLabels reads it that way.
            _cmpShare = guess.Ok ? guess.Share : -1d;
            UpdateConnectLabels();               // the spread is now real → the Connect box can say whether it is confident
            if (!guess.Ok)
                CompareWarn($"Δ left at 0 — {guess.Why}" + (baoBaseLech != null ? "   ⚠ " + baoBaseLech : ""));
            else if (guess.Value != 0)
                CompareWarn($"Suggested Δ = {DeltaText(guess.Value)} ({guess.Share:P1} anchors agree) — click Auto to apply. Nothing applied yet." + (baoBaseLech != null ? "   ⚠ " + baoBaseLech : ""));
            else
                CompareWarn(baoBaseLech != null ? "⚠ " + baoBaseLech : null);     //  back to "no warning"
            _wb.Log("   Δ detection: " + (guess.Ok
                ? $"{DeltaText(guess.Value)} · {guess.Share:P1} of {guess.Matched} matching anchors"
                : "inconclusive (" + guess.Why + ")") + "  [" + guess.Ms.ToString("0") + " ms]");
            HenTuTim();                                                  // the two hit views paint NOW, not on the first cursor move
        }

        internal void CloseCompare() {
            BoNoiCuaA();
            _cmpB = null;
            _mocNhungTay = false;            // người sau đó không bị bàn tay người trước dán đè vào anh
            _mapTuApTen = null;
            CapNhatNutTuApTen();
            // The buffer that was lengthened belonged to the file being left — let go now rather than let every
            // other file inherit it.
            if (_mocNoi != null) { _mocNoi = null; ApDungMoc(); }
            DatDoThiNhung();
            // The offset and overlap are reset together with the difference list, so a later
            // compare cannot start from stale values.
            _delta = 0; _cmpOverlap = 0;
            _diffs = new List<(long, int)>(); _diffAt = -1;
            if (_hex != null) _hex.SetPeer(null, 0);
            if (_hex2 != null) {
                _hex2.SetData(Array.Empty<byte>(), null, 0, null);
                // A RowBias or MinRows kept over from the previous B would shift an empty or
                // unrelated view.
                _hex2.RowBias = 0;                                    // a stale window into a foreign base must not carry over
                _hex2.MinRows = 0;
            }
            if (_ribbon != null) { _ribbon.SetRuns(null, 0); _ribbon.Visible = false; }
            if (_cmpGrid != null) { _cmpGrid.ColumnStyles[1].Width = 0; _cmpGrid.ColumnStyles[2].Width = 0; }
            if (_cmpConnect != null) _cmpConnect.Visible = false;
            if (_cmpSplit != null) _cmpSplit.Panel2Collapsed = true;
            if (_cmpBar != null) _cmpBar.Visible = false;
            if (_cmpDelta != null) { _cmpDelta.Text = "0"; _cmpDeltaTyping = false; }
            // The current-hit result list belonged to the
            // comparison and has no meaning standalone — clear it so it never shows a stale "Found 12".
            _hits = null; _hitAt = -1;
            _cmpShare = -1d;
            if (_cmpFindLbl != null) _cmpFindLbl.Text = "none";
            DatThanhKetQua(0, -1);
            BoTuTim();                                            // the Find bar goes with the compare that grouped it
            UpdateConnectLabels();                                // not connected any more — cards show the plain hex Δ again
            UpdateCompareStatus();
        }

        // "0" "+0x240000" "240000" "-0x240000" "-240000" → Δ.
        internal static string DeltaText(long d) => HopChonNoi.ChuOffset(d);

        internal static bool ParseDelta(string s, out long d) {
            d = 0;
            s = (s ?? "").Trim();
            // An empty string parses as Δ = 0 with success. Callers must not read this as "set Δ
            // to 0": the caller then compares against _delta.
            if (s.Length == 0) return true;                       // empty = leave Δ alone while typing
            bool neg = false;
            if (s[0] == '+') s = s[1..];
            else if (s[0] == '-') { neg = true; s = s[1..]; }
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
            // At most 15 hex digits are allowed, so the value fits in a long without an overflow
            // through the sign bit. A bare "+", "-" or "0x" is rejected.
            if (s.Length == 0 || s.Length > 15) return false;
            if (!long.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
            d = neg ? -v : v;
            return true;
        }

        void ApplyTypedDelta() => ApDungChuOffset(live: false);   //  Enter key — applies, never resets

        // `live` = partial input while typing — never update the peer until the address is valid.
        void ApDungChuOffset(bool live, bool onlyIfTyping = false) {
            // The Δ is applied in the context of project A of an active connection when there is
            // one, and otherwise in this form's own project, but only while a compare is open.
            var cand = _ketNoi != null && DangNoi(_duAn) ? _ketNoi.A : _cmpB != null ? _duAn : null;
            if (cand == null) return;
            var owner = _vung?.NguonTruocThanhNoi;
            bool focused = !live && _ketNoi != null && ReferenceEquals(owner, _ketNoi.CuaSoB)
                && TrongDuAn(cand, () => _cmpSticky?.Checked == false);
            bool applied = false;
            // The focus is captured before applying, and the B window is re-activated afterwards
            // only when something was actually applied.
            TrongDuAn(cand, () => { if (!onlyIfTyping || _cmpDeltaTyping) { applied = true; ApDungChuOffsetTrongChu(live); } });
            if (focused && applied) _vung?.KichHoat(owner);
        }

        void TraChuOffset() {            //  reset the box to the true Δ, with live typing suppressed
            bool cu = _cmpSync; _cmpSync = true;
            try { _cmpDelta!.Text = DeltaText(_delta); _cmpDeltaTyping = false; }
            finally { _cmpSync = cu; }
        }

        void ApDungChuOffsetTrongChu(bool live) {
            if (_cmpB == null || _cmpDelta == null) return;
            if (live) _cmpDeltaTyping = true;
            string chu = _cmpDelta.Text;
            // The caret and selection are saved before the text may be rewritten during live
            // typing, so they can be put back afterwards.
            int vitriCu = _cmpDelta.TextBox.SelectionStart, doDai = _cmpDelta.TextBox.SelectionLength;
            if (!ParseDelta(chu, out long d)) {
                // On final input (Enter or leaving the box) an unreadable text is reset to the
                // current Δ. During live typing it is left as typed.
                if (!live) { CompareWarn("Δ could not be read — type a hex address, e.g. 240000 or -240000."); TraChuOffset(); }
                return;
            }
            long overlap = MapCompare.Overlap(_pr.Image.Length, _cmpB!.Image.Length, d);
            if (overlap <= 0) {           // pushes the two files farther apart instead
                CompareWarn($"Δ = {DeltaText(d)} pushes the two files apart — not a single overlapping byte, nothing to compare. Δ stays at {DeltaText(_delta)}.");
                if (!live) TraChuOffset();
                return;
            }
            // This check comes after the overlap check, so a Δ with no overlap is always rejected,
            // even when it equals the current Δ.
            if (d == _delta) { if (!live) TraChuOffset(); return; }  //  already there — nothing to change
            _cmpShare = -1d;             // hand-tuned — the counts Auto reported no longer describe this Δ
            if (!DatOffsetNhapHoacKhong(d)) { if (!live) TraChuOffset(); return; }   //  couldn't even place it — show the truth
            if (live) { bool cu = _cmpSync; _cmpSync = true;
                // The text the user typed is put back together with the selection, because placing
                // the offset may have rewritten the box.
                try { _cmpDelta.Text = chu; _cmpDelta.TextBox.Select(vitriCu, doDai); _cmpDeltaTyping = true; }
                finally { _cmpSync = cu; } }
            // Passing null clears the warning.
            CompareWarn(overlap < 1024 ? $"⚠ Δ = {DeltaText(d)} leaves only {overlap} overlapping bytes — too few to conclude anything." : null);
            if (!live) _wb.Log($"Δ typed = {DeltaText(d)} · overlap {Fmt(overlap)}");
        }

        bool DatOffsetNhapHoacKhong(long d) {
            // With Sticky on, or with no Sticky box at all, Δ is set directly. Below that, B is
            // moved on its own while A's view is kept.
            if (_cmpSticky?.Checked ?? true) { SetDelta(d); return true; }

            var ketNoi = _ketNoi;
            if ((ketNoi != null && TrongDuAn(ketNoi.B, () => _hexMode) != _hexMode) ||
                (_hex.PerRow != _hex2.PerRow || _hex.Elem != _hex2.Elem)) {
                CompareWarn("Offset unchanged: independent adjustment requires matching view modes and row widths.");
                return false;
            }
            var hex2d = ketNoi == null ? _cmp2d! : TrongDuAn(ketNoi.B, () => _hex2d);
            var hex3d = ketNoi == null ? _cmp3d! : TrongDuAn(ketNoi.B, () => _hex3d);
            _lenhNoiDangDoi++;
            bool cu = _cmpSync; _cmpSync = true;     //  a reposition here is not a user edit — don't let it loop back out
            try {
                if (_hexMode == 0) {
                    // Mode 0 is hex, mode 1 is the 2D graph, and anything else is the 3D view. The
                    // hex path leaves B unmoved when HangChoOffset returns null.
                    if (HangChoOffset(_hex.DauHangTren + d, _hex2.PerRow, _cmpB!.Image.Length, _hex2.VisibleRows) is { } c)
                    { _hex2.MinRows = 0; _hex2.RowBias = c.bias; _hex2.TopRow = c.topRow; }
                } else if (_hexMode == 1) {
                    hex2d.CuonToi(_hex2d.DauOff + d);
                } else {
                    // The 3D view keeps one row in reserve as tail space, hence SoHangHex - 1.
                    if (HangChoOffset(_hex3d.Dau + d, _hex2.PerRow, _cmpB!.Image.Length, hex3d.SoHangHex - 1) is { } k)
                        hex3d.VaoTu(k.bias + k.topRow * _hex2.PerRow);
                }
                DatOffset(d, giuKhung: true);
                return true;
            }
            finally { _cmpSync = cu; _lenhNoiDangDoi--; }
        }

        // Row bias that gives `wanted` file B; null when A's same row would scroll B's last row before
        // the row's first byte. Overlap is never sacrificed to preserve the query.
        internal static (long bias, long topRow)? HangChoOffset(long wanted, int rowBytes, long length, int tailRows) {
            // Aligns the row start at or below zero, so the row grid is anchored to the file B
            // offset. Example with rowBytes 16 and wanted 0x25: 0x25 % 16 = 5, so dauHang = 5 - 16
            // = -11. Row edges then fall at -11, 5, 21, 37, …, and 37 = 0x25 is the start of row
            // 3.
            long dauHang = wanted % rowBytes; if (dauHang > 0) dauHang -= rowBytes;   //  the ASSEMBLED row edge
            // Counts the rows that can be scrolled to, leaving tailRows of room at the bottom; it
            // is clamped at zero so a short file gives 0 and not a negative count. Example: length
            // 100, rowBytes 16, dauHang -11, tailRows 2 gives (100 + 11 + 15) / 16 = 7 rows, minus
            // 2, so 5.
            long soHang = Math.Max(0, (length - dauHang + rowBytes - 1) / rowBytes - tailRows);
            // This division is exact because wanted - dauHang is always a multiple of rowBytes. A
            // negative wanted makes % negative, dauHang stays at or below zero, and the row comes
            // out negative, which gives null.
            long rowWanted = (wanted - dauHang) / rowBytes;
            return rowWanted >= 0 && rowWanted <= soHang ? (dauHang, rowWanted) : null;
        }
    }
}
