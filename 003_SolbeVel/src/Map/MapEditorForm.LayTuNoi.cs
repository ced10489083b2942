/*
 * Copies map values and map definitions from the connected project into the current one, shifting
 * each address by the pair's offset. Writes made during a batch are gathered as one merged byte
 * range per project and reported once when the outermost batch ends. Tree refreshes requested
 * inside a batch are put off until that point. The same part builds the map list's triangle menu
 * and folder context menu, and works out the anchor tolerance and range that the anchor offset
 * allows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map {
    internal sealed partial class MapEditorForm : Form
    {
        /// <summary>
        /// Làm `lam` trong một lô; `_loGhi` đếm lô lồng nhau. Khi lô ngoài cùng xong thì các dải
        /// đã ghi của từng dự án được báo một lần, và cây map dựng lại nếu có hẹn.
        /// </summary>
        private T LamTheoLo<T>(Func<T> lam)
        {
            // The counter lets batches nest, and only the call that brings it back to zero does
            // the reporting.
            _loGhi++;
            try
            {
                return lam();
            }
            finally
            {
                // The finally block means a batch that throws still lowers the counter and reports
                // what was already written.
                if (--_loGhi == 0)
                {
                    // The pending ranges are copied and then cleared, so the next batch starts
                    // empty.
                    List<KeyValuePair<DuAnMo, (long, long)>> cacDai = _loDai.ToList();
                    _loDai.Clear();
                    foreach (KeyValuePair<DuAnMo, (long, long)> p in cacDai)
                    {
                        // A project that was closed during the batch is skipped, because its range
                        // can no longer be reported.
                        if (_cacDuAn.Contains(p.Key))
                        {
                            TrongDuAn(p.Key, () =>
                            {
                                // The stored pair is a start and an exclusive end, so the length
                                // is end minus start; for example (0x100, 0x140) reports 0x40
                                // bytes at 0x100.
                                AfterImageEdit((uint)p.Value.Item1, (int)(p.Value.Item2 - p.Value.Item1));
                            });
                        }
                    }
                    // Any definitions added during the batch only set this flag, so the tree is
                    // filled once here instead of once per map.
                    if (_loCay)
                    {
                        _loCay = false;
                        FillTree();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when no batch is open, so the write is not recorded here. Otherwise it
        /// widens the current project's pending range to cover the write. Adding uint and int gives
        /// a long, so the end cannot wrap.
        /// </summary>
        private bool GhiNhanDaiTrongLo(uint addr, int len)
        {
            if (_loGhi == 0)
            {
                return false;
            }
            long dau = addr;
            long cuoi = addr + len;
            // The stored range is the span of every write, gaps included: (0x100, 0x120) plus 8
            // bytes at 0x200 becomes (0x100, 0x208).
            _loDai[_duAn] = _loDai.TryGetValue(_duAn, out (long, long) cu)
                ? (Math.Min(cu.Item1, dau), Math.Max(cu.Item2, cuoi))
                : (dau, cuoi);
            return true;
        }

        /// <summary>
        /// Builds a summary from the transfer sentences. Five or fewer are joined as they are; more
        /// are counted by the phrases they contain.
        /// </summary>
        private static string CauLo(IReadOnlyList<string> cau)
        {
            if (cau.Count <= 5)
            {
                return string.Join("  ‖  ", cau);
            }
            int daChep = cau.Count(c => c.Contains("bytes copied", StringComparison.Ordinal));
            int giongNhau = cau.Count(c => c.Contains("already identical", StringComparison.Ordinal));
            // A sentence counts as an added definition only when it contains both phrases, and the
            // filter below leaves out exactly the sentences counted here.
            int themDinhNghia = cau.Count(c => c.Contains("map definition", StringComparison.Ordinal) && c.Contains(" added at ", StringComparison.Ordinal));
            List<string> conLai = cau.Where(c => !c.Contains("bytes copied", StringComparison.Ordinal)
                && !c.Contains("already identical", StringComparison.Ordinal)
                && (!c.Contains("map definition", StringComparison.Ordinal) || !c.Contains(" added at ", StringComparison.Ordinal))).ToList();
            // With 8 sentences (5 copied, 2 identical, 1 other) this gives "5 copied · 2 already
            // identical · 1 not transferred: …". At most three leftover sentences are quoted,
            // followed by an ellipsis.
            return daChep + " copied · " + giongNhau + " already identical"
                + (themDinhNghia > 0 ? " · " + themDinhNghia + " map definitions added" : "")
                + (conLai.Count > 0 ? " · " + conLai.Count + " not transferred: " + string.Join("  ‖  ", conLai.Take(3)) + (conLai.Count > 3 ? "  ‖  …" : "") : "")
                + ". Ctrl+Z undoes map by map.";
        }

        /// <summary>
        /// Map ▸ Get map values from connected project: chuyển từng map trong dự án kia của cặp kết nối,
        /// trượt theo Offset của cặp. Map lệch khung thì hỏi trước và không chép; trục khác bên kia thì báo.
        /// </summary>
        internal void LayGiaTriTuNoi(IReadOnlyList<OlsMap> maps)
        {
            // The connection is read into a local once, so every check below uses the same pair.
            KetNoiDuAn ketNoi = _ketNoi;
            if (maps == null || maps.Count == 0)
            {
                return;
            }
            // Runs only when the current project is one side of the pair; the other side is the
            // source.
            if (ketNoi == null || ketNoi.A != _duAn && ketNoi.B != _duAn)
            {
                Bao("Get map values from connected project — only while this project is connected to another project (View ▸ Connect windows).");
                return;
            }
            DuAnMo kia = ketNoi.A == _duAn ? ketNoi.B : ketNoi.A;
            long lech = LechSangKia();
            // The current project's image is read before the context switches. Inside TrongDuAn,
            // _pr refers to the other project, as the next line relies on.
            byte[] anhDay = _pr?.Image;
            string tenKia = TrongDuAn<string>(kia, TenDuAnRo);
            byte[] anhKia = TrongDuAn<byte[]>(kia, () => _pr?.Image);
            List<(OlsMap, string)> lechKhung = new List<(OlsMap, string)>();
            // The frame check can take time, so a wait cursor is shown, and the finally block
            // restores the previous cursor.
            Cursor conTro = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                foreach (OlsMap h in maps)
                {
                    // A non-null reason marks a map whose shifted frame does not fit; such a map
                    // is set aside rather than copied.
                    string lyDo = KhungLech(h, lech, anhDay, anhKia, out _);
                    if (lyDo != null)
                    {
                        lechKhung.Add((h, lyDo));
                    }
                }
            }
            finally
            {
                Cursor.Current = conTro;
            }
            if (lechKhung.Count > 0)
            {
                // Out-of-frame maps are removed first, so the question can say how many maps would
                // still be copied.
                maps = maps.Where(m => !lechKhung.Any(x => x.Item1 == m)).ToList();
                // The user is asked before anything is copied. If the user declines, or no map is
                // left, the only result is a message that names up to five of the maps.
                if (!HoiLechKhung(CauLechKhung(lechKhung, maps.Count, lech, "copied"), maps.Count > 0, LAY_TU_NOI) || maps.Count == 0)
                {
                    Bao("Get map values from connected project (" + tenKia + "): nothing copied — " + lechKhung.Count + " map(s) out of frame at Offset " + DeltaText(lech) + ": "
                        + string.Join(", ", lechKhung.Take(5).Select(x => "\"" + x.Item1.Name + "\"")) + (lechKhung.Count > 5 ? ", …" : "") + ".");
                    return;
                }
            }
            // The list of skipped maps is appended to the final message when some maps were
            // copied.
            string cauLech = lechKhung.Count == 0 ? "" : "  ·  " + lechKhung.Count + " map(s) out of frame, not copied: "
                + string.Join(", ", lechKhung.Take(5).Select(x => "\"" + x.Item1.Name + "\"")) + (lechKhung.Count > 5 ? ", …" : "");
            LuaChonChuyen lc = new LuaChonChuyen { Kieu = 0, MoiO = true, CauTruc = false, CoThuMuc = false };
            // The flag stays set for the whole transfer, and the finally block clears it even when
            // a transfer throws.
            _khongHoiTrucX = true;
            try
            {
                // All maps go through one batch with the other project current, so its writes are
                // merged and reported once. The ToList forces the lazy Select to run inside that
                // context and batch. Each definition is shifted by the offset, and its axes are
                // read again from the other project's image.
                List<string> cau = LamTheoLo(() => TrongDuAn(kia, () => maps.Select(m =>
                {
                    string a = ChuyenMap(SaoDinhNghia(m, lech, _pr?.Image), lc);
                    // The fixed prefix is stripped so that CauLo gets bare sentences.
                    if (a.StartsWith(TIEN_TO_CHUYEN, StringComparison.Ordinal))
                    {
                        a = a.Substring(TIEN_TO_CHUYEN.Length);
                    }
                    // Each axis of the source map is compared byte by byte with the bytes at the
                    // shifted address in the other project. Any axis that differs is named in the
                    // sentence.
                    string trucKhac = string.Join(", ", new (string, OlsAxis)[] { ("X", m.X), ("Y", m.Y) }
                        .Where(t => TrucKhacBenKia(t.Item2, lech, anhDay, _pr?.Image))
                        .Select(t => t.Item1));
                    if (trucKhac.Length != 0)
                    {
                        return a + "  ·  axis " + trucKhac + " differs in the other project — not copied";
                    }
                    return a;
                }).ToList()));
                Bao("Get map values from connected project (" + tenKia + "): " + CauLo(cau) + cauLech);
            }
            finally
            {
                _khongHoiTrucX = false;
            }
        }

        /// <summary>
        /// Returns true only when both axis ranges lie inside their images and at least one byte
        /// differs. Embedded or empty axes, a missing image, or a range that does not fit all count
        /// as no difference.
        /// </summary>
        private static bool TrucKhacBenKia(OlsAxis a, long lech, byte[] anhDay, byte[] anhKia)
        {
            if (a == null || a.Nhung || a.Elem <= 0 || a.Count <= 0 || anhDay == null || anhKia == null)
            {
                return false;
            }
            long dau = a.Addr;
            long doDai = a.DoDaiByte;
            // With an axis at 0x1000 of 32 bytes and offset 0x200, bytes 0x1000–0x101F here are
            // compared with 0x1200–0x121F in the other image.
            long dauKia = dau + lech;
            // The bounds are checked before the loop, so indexing can never run past either array.
            if (dau < 0L || dauKia < 0L || dau + doDai > anhDay.Length || dauKia + doDai > anhKia.Length)
            {
                return false;
            }
            for (long i = 0L; i < doDai; i++)
            {
                if (anhDay[dau + i] != anhKia[dauKia + i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Thêm định nghĩa của <paramref name="m"/> (trượt <paramref name="lech"/>) vào dự án này; đích đã có
        /// map cùng địa chỉ và cùng cỡ thì giữ định nghĩa đó.
        /// </summary>
        private string ThemDinhNghiaChuyenSang(OlsMap m, long lech, string tenThuMuc = null)
        {
            // An existing map counts as the same only if both the shifted address and the byte
            // length match; a map at the same address with a different size does not stop the add.
            long dich = m.Addr + lech;
            OlsMap daCo = _pr.Maps.FirstOrDefault(x => x.Addr == dich && x.ByteLen == m.ByteLen);
            if (daCo != null)
            {
                return "target project already has map \"" + daCo.Name + "\" at " + Disp(dich) + " — its definition is kept.";
            }
            OlsMap moi = SaoDinhNghia(m, lech, _pr.Image);
            string noiDat = "My maps";
            if (tenThuMuc != null)
            {
                // Folders are matched by name, but only among those with IdDungSan equal to 0.
                OlsThuMuc thuMuc = _pr.ThuMuc.FirstOrDefault(x => x.IdDungSan == 0 && x.Ten == tenThuMuc);
                if (thuMuc == null)
                {
                    // A new folder's index is one above the highest index in use, for example 5
                    // when the indices are 1 and 4, or 1 when there are no folders.
                    thuMuc = new OlsThuMuc
                    {
                        ChiSo = _pr.ThuMuc.Count == 0 ? 1 : _pr.ThuMuc.Max(x => x.ChiSo) + 1,
                        Ten = tenThuMuc
                    };
                    _pr.ThuMuc.Add(thuMuc);
                }
                moi.ThuMuc = thuMuc.ChiSo;
                noiDat = "folder \"" + tenThuMuc + "\"";
            }
            _pr.Maps.Add(moi);
            // The new definition is also recorded in the session list and, when a separate project
            // exists, in its selection list.
            _mapTaoTrongPhien.Add(moi);
            if (_img?.DuAnRieng != null)
            {
                _img.DuAnRieng.MapTuChon.Add(moi);
            }
            // Inside a batch the tree refresh is only flagged, and LamTheoLo performs it once at
            // the end.
            if (_loGhi > 0)
            {
                _loCay = true;
            }
            else
            {
                FillTree();
            }
            return "map definition \"" + moi.Name + "\" added at " + Disp(dich) + " (" + noiDat + ") — " + CauMapChuaLuu(1);
        }

        /// <summary>
        /// Bản chép của <paramref name="m"/> trượt <paramref name="lech"/>: địa chỉ map và trục con trượt theo,
        /// trục đọc lại số từ <paramref name="anh"/>.
        /// </summary>
        internal static OlsMap SaoDinhNghia(OlsMap m, long lech, byte[] anh)
        {
            // Reflection copies every public instance field by value. Arrays and axis objects
            // would therefore be shared, so they are cloned or rebuilt below.
            OlsMap ban = new OlsMap();
            foreach (FieldInfo f in typeof(OlsMap).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                f.SetValue(ban, f.GetValue(m));
            }
            ban.Addr = (uint)(m.Addr + lech);
            // An end address of zero stays zero instead of being shifted.
            if (m.EndAddr != 0u)
            {
                ban.EndAddr = (uint)(m.EndAddr + lech);
            }
            // The folder index and record position are reset, so the copy starts outside any
            // folder and without a stored record position.
            ban.ThuMuc = -1;
            ban.RecordAt = 0;
            ban.NhanCot = (string[])m.NhanCot?.Clone();
            ban.NhanHang = (string[])m.NhanHang?.Clone();
            ban.X = SaoTruc(m.X, lech, anh);
            ban.Y = SaoTruc(m.Y, lech, anh);
            return ban;
        }

        /// <summary>
        /// Returns a copy of the axis with its own Values array, empty when the source had none. A
        /// non-embedded axis with elements is moved by the offset and refilled from the image when
        /// its shifted range fits.
        /// </summary>
        private static OlsAxis SaoTruc(OlsAxis a, long lech, byte[] anh)
        {
            if (a == null)
            {
                return null;
            }
            OlsAxis ban = new OlsAxis();
            foreach (FieldInfo f in typeof(OlsAxis).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                f.SetValue(ban, f.GetValue(a));
            }
            ban.Values = (double[])a.Values?.Clone() ?? Array.Empty<double>();
            if (!a.Nhung && a.Elem > 0 && a.Count > 0)
            {
                ban.Addr = (uint)(a.Addr + lech);
                // When the shifted range does not fit the image, the copy keeps the source's
                // cloned values rather than reading out of range.
                if (anh != null && ban.Addr + ban.DoDaiByte <= anh.Length)
                {
                    Ols.FillAxis(ban, anh, ban.Be);
                }
            }
            return ban;
        }

        /// <summary>
        /// These read-only accessors expose the current project, its CSV map export, the offset,
        /// the current map, the open panes, the page and the hiding state.
        /// </summary>
        internal OlsProject DuAnChoTest => _pr;

        internal byte[] CsvMapsChoTest => _pr != null ? SolbeVel.DinhDang.CsvMaps.Xuat(_pr, out _) : null;

        internal long LechSangKiaChoTest => LechSangKia();

        internal OlsMap MapDangLam => _cur;

        internal int SoKhungMap => _panes.Count;

        internal IReadOnlyList<OlsMap> MapKhungMo => _panes.Select(p => p.Map).ToList();

        internal int TrangLamViec => _page;

        internal bool HidingActive => _anHoatDong;

        /// <summary>
        /// Returns false for a node that does not hold a map. A map node from another project is
        /// handled with that project made current first.
        /// </summary>
        internal bool DongCayNhat(TreeNode n)
        {
            if (!(n?.Tag is OlsMap m))
            {
                return false;
            }
            DuAnMo duAn = DuAnCuaNut(n);
            if (duAn != null && duAn != _duAn)
            {
                return TrongDuAn(duAn, () => MapHienNhat(m));
            }
            return MapHienNhat(m);
        }

        internal ContextMenuStrip DungMenuTamGiac()
        {
            // Each toggle captures the state at build time, and a click stores its opposite; the
            // menu is rebuilt on every opening, so the captured state stays current.
            ToolStripMenuItem BatTat(string ten, bool dang, Action<bool> dat)
            {
                ToolStripMenuItem muc = new ToolStripMenuItem(ten) { Checked = dang };
                muc.Click += (s, e) => dat(!dang);
                return muc;
            }

            // The strip is created once and reused, but its items are removed and disposed on each
            // opening, so the entries reflect the current settings.
            if (_menuTamGiac == null)
            {
                _menuTamGiac = new ContextMenuStrip { Renderer = SolbeVel.Ui.KieuThanh, ShowItemToolTips = true };
            }
            foreach (ToolStripItem cu in _menuTamGiac.Items.Cast<ToolStripItem>().ToList())
            {
                _menuTamGiac.Items.Remove(cu);
                cu.Dispose();
            }
            CauHinh ch = CauHinh.HienTai;
            bool coChuTim = (_filter?.Text ?? "").Trim().Length > 0;
            ToolStripMenuItem xuatCsv = MapIcons.GanHinh<ToolStripMenuItem>(Lenh("Export CSV map list...", XuatDanhSachMap, Keys.None, "Ctrl+Alt+J", "Opens the Export maps dialog (map list as CSV / JSON, columns to choose) — Project ▸ Export && Import ▸ Export CSV/JSON map list…"), MapIcons.XuatFile);
            ToolStripMenuItem hoSoTruc = MapIcons.GanHinh<ToolStripMenuItem>(asr("Axis description profiles...", "Not available yet.", false, "Shift+Alt+P"), MapIcons.HoSoTruc);
            ToolStripMenuItem tatLoc = Lenh("Turn searchfilter off", TatHetLoc, Keys.None, null, "Turns the search line and all filters off (like Off). Available while the search line contains a text.");
            // Turning the filter off is enabled only while the search text, after trimming, is not
            // empty.
            tatLoc.Enabled = coChuTim;
            _menuTamGiac.Items.AddRange(new ToolStripItem[]
            {
                BatTat("Search field applies to current project only", ch.TimChiDuAnLamViec, v => { ch.TimChiDuAnLamViec = v; HenLocLaiCay(); }),
                asr("Allow edit directly in map list", LY_DO_SUA_TRUC_TIEP, false, null),
                asr("Allow folder drag+drop", LY_DO_KEO_THU_MUC, false, null),
                new ToolStripSeparator(),
                xuatCsv,
                hoSoTruc,
                asr("Disallow auto-scroll", LY_DO_TU_CUON, true, null),
                new ToolStripSeparator(),
                Lenh("Search...", MoTimDanhSachMap, Keys.None, null, "The search dialog on its map list page — searches the names of the maps."),
                tatLoc,
                new ToolStripSeparator(),
                MenuConTamGiac("Options",
                    asr("Hide my own folders", "Not available yet.", false, null),
                    BatTat("Hide empty folders while searching", ch.AnThuMucRongKhiTim, v => { ch.AnThuMucRongKhiTim = v; HenLocLaiCay(); }),
                    asr("Searched folder: Show contents", "Not available yet.", false, null),
                    asr("Start with closed folders", "Not available yet.", false, null),
                    asr("Search: Show maps in closed folders", "Not available yet.", false, null),
                    BatTat("Icon (*) for maps with factor/offset", ch.DauHeSoCay, v => { ch.DauHeSoCay = v; DoiCotCay(); }),
                    asr("Show value instead of 1x1", "Not available yet.", false, null)),
                new ToolStripSeparator(),
                MenuConTamGiac("Projects",
                    asr("Expand all projects", LY_DO_MO_RONG, false, null),
                    MucChonMot("Expand projects by mouse click on expand-icon"),
                    asr("Expand only the current project", LY_DO_MO_RONG, false, null)),
                MenuConTamGiac("Columns",
                    BatTat("Address", !ch.AnCotDiaChi, v => { ch.AnCotDiaChi = !v; DoiCotCay(); }),
                    BatTat("Name", !ch.AnCotTen, v => { ch.AnCotTen = !v; DoiCotCay(); }),
                    asr("Id", LY_DO_COT_KHONG_CO, false, null),
                    BatTat("Size", !ch.AnCotCo, v => { ch.AnCotCo = !v; DoiCotCay(); }),
                    BatTat("Parallel group", ch.HienCotNhom, v => { ch.HienCotNhom = v; DoiCotCay(); }),
                    asr("Value", LY_DO_COT_KHONG_CO, false, null)),
                MenuConTamGiac("Filter", MucMenuLoc593().ToArray()),
                MenuConTamGiac("Map language", new[] { "Dutch", "English", "Finnish", "French", "German", "Italian", "Norwegian", "Polish", "Portuguese", "Russian", "Spanish", "Swedish" }
                    .Select(n =>
                    {
                        // Only English is a working entry and it is always checked; every other
                        // language is added as a greyed item with a reason.
                        if (n != "English")
                        {
                            return asr(n, LY_DO_NGON_NGU, false, null);
                        }
                        return new ToolStripMenuItem(n) { Checked = true, ToolTipText = "Map names as stored in the file." };
                    })
                    .Cast<ToolStripItem>()
                    .ToArray()),
                new ToolStripSeparator(),
                Lenh("Help about the map list", GiaiThichDanhSachMap, Keys.None, null, null)
            });
            // The UI language is applied after every item has been added, including the submenu
            // items.
            UiLanguage.ApplyItems(_menuTamGiac.Items);
            return _menuTamGiac;
        }

        /// <summary>
        /// The submenu gets the same renderer and tooltip display as the main strip, and its Name
        /// is set to its text.
        /// </summary>
        private static ToolStripMenuItem MenuConTamGiac(string ten, params ToolStripItem[] con)
        {
            ToolStripMenuItem muc = new ToolStripMenuItem(ten) { Name = ten };
            muc.DropDown = new ToolStripDropDownMenu { Renderer = SolbeVel.Ui.KieuThanh, ShowItemToolTips = true };
            muc.DropDownItems.AddRange(con);
            return muc;
        }

        /// <summary>
        /// A fixed, always-checked entry with no click action.
        /// </summary>
        private static ToolStripMenuItem MucChonMot(string ten)
        {
            return new ToolStripMenuItem(ten) { Checked = true, ToolTipText = "Click the fold icon of a project line to fold / expand the project." };
        }

        /// <summary>
        /// Builds the filter entries group by group, putting a separator between groups but not
        /// before the first. The entry whose value equals the group's current value is checked, and
        /// entries marked as not allowed are greyed.
        /// </summary>
        private List<ToolStripItem> MucMenuLoc593()
        {
            List<ToolStripItem> muc = new List<ToolStripItem>();
            foreach ((int, (string, int, bool)[]) nhom in NhomLoc593)
            {
                if (muc.Count > 0)
                {
                    muc.Add(new ToolStripSeparator());
                }
                int dangChon = GiaTriLoc(nhom.Item1);
                foreach ((string ten, int giaTri, bool duoc) in nhom.Item2)
                {
                    if (!duoc)
                    {
                        muc.Add(Xam(ten, null, LY_DO_MOT_BIT));
                    }
                    else
                    {
                        ToolStripMenuItem l = new ToolStripMenuItem(ten) { Checked = giaTri == dangChon };
                        int loai = nhom.Item1;
                        int g = giaTri;
                        // The group kind and value are copied into locals, so each click sets the
                        // filter for its own entry.
                        l.Click += (s, e) => DatLoc(loai, g);
                        muc.Add(l);
                    }
                }
            }
            return muc;
        }

        private void MoMenuTamGiac(ToolStrip ts, ToolStripItem nut)
        {
            // The menu opens just below the toolbar button, at its bottom-left corner.
            DungMenuTamGiac().Show(ts, new Point(nut.Bounds.Left, nut.Bounds.Bottom));
        }

        internal void MoTimDanhSachMap()
        {
            // The search dialog is opened first; its map list tab is chosen only if the dialog
            // still exists afterwards.
            DoSearch();
            if (_search != null && !_search.IsDisposed)
            {
                _search.ChonTheDanhSachMap();
            }
        }

        private void GiaiThichDanhSachMap()
        {
            // When a replacement handler is set, it receives the help text instead of a message
            // box being shown.
            if (GiaiThichDanhSachMapThay != null)
            {
                GiaiThichDanhSachMapThay(CAU_DANH_SACH_MAP);
                return;
            }
            MessageBox.Show(this, CAU_DANH_SACH_MAP, "Help about the map list", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Several requests made before the posted call runs lead to a single FillTree. BeginInvoke
        /// needs a window handle, so before the handle exists the tree is filled at once.
        /// </summary>
        private void HenLocLaiCay()
        {
            if (_henLocLai)
            {
                return;
            }
            if (!IsHandleCreated)
            {
                FillTree();
                return;
            }
            _henLocLai = true;
            BeginInvoke(new Action(() =>
            {
                _henLocLai = false;
                FillTree();
            }));
        }

        /// <summary>
        /// Column settings take effect by repainting the header and the tree, without rebuilding
        /// any nodes.
        /// </summary>
        private void DoiCotCay()
        {
            _treeHead?.Invalidate();
            _tree?.Invalidate();
        }

        private void DungMenuThuMucMap(ContextMenuStrip menu, TreeNode node)
        {
            ToolStripItemCollection items = menu.Items;
            items.Add(Lenh("Close all map windows", DongMoiCuaSoMap, Keys.None, null, null));
            items.Add(Xam("Print", null, "Printing is not available yet."));
            items.Add(new ToolStripSeparator());
            ToolStripMenuItem an = Xam("Hiding active", null, "Select map rows to change their visibility.");
            an.Checked = _anHoatDong;
            items.Add(an);
            items.Add(new ToolStripSeparator());
            items.Add(Xam("Copy", null, CHUA_CLIPBOARD));
            // The copied name is the node's Name, or its Text when Name is empty.
            string name = string.IsNullOrEmpty(node.Name) ? node.Text : node.Name;
            items.Add(Lenh("Copy name", () =>
            {
                DatClipboard(new DataObject(DataFormats.UnicodeText, name), "Folder name copied.");
            }, Keys.None, null, null));
            items.Add(Xam("Search for name", null, "Searching by folder name is not available yet."));
            items.Add(Xam("Paste map…", "Ctrl+V", CHUA_CLIPBOARD));
            items.Add(new ToolStripSeparator());
            items.Add(Xam("New folder…", null, CHUA_THU_MUC));
            items.Add(Lenh("Open all folders", MoHetThuMuc, Keys.None, null, null));
            items.Add(Lenh("Close all folders", DongHetThuMuc, Keys.None, null, null));
            items.Add(new ToolStripSeparator());
            items.Add(Xam("Duplicate", null, "Select map rows to duplicate maps."));
            // The group delete appears only on the scan node, and it deletes every map in the
            // current project whose Gen is 1.
            if (node.Tag as string == "scan")
            {
                items.Add(Lenh("Delete this whole group", () =>
                {
                    OlsProject pr = _pr;
                    DeleteMaps(pr?.Maps.Where(x => x.Gen == 1).ToArray());
                }, Keys.None, null, null));
            }
            else
            {
                items.Add(Xam("Delete", null, CHUA_THU_MUC));
            }
            items.Add(Lenh("Select…", () => MoHopChonMap(node), Keys.None, null, "Create map selection: selects the maps of the project or of this folder, optionally only those with / without changed values."));
            items.Add(Xam("Set flags…", "Ctrl+Q", "Folder flags are not available yet."));
            items.Add(new ToolStripSeparator());
            items.Add(Xam("Properties…", null, CHUA_THU_MUC));
        }

        /// <summary>
        /// The anchor tolerance applies only while anchoring is not paused and no connection anchor
        /// is set; in every other case it is zero.
        /// </summary>
        private int DungSaiMocHieuLuc => !MocTamDung && _mocNoi == null ? _dungSaiMoc : 0;

        /// <summary>
        /// A paused anchor gives no range. A connection anchor supplies its own range. Otherwise
        /// the range is computed from the offset anchor image, and without that image there is no
        /// range.
        /// </summary>
        private (long, long)? MienMocLechHieuLuc
        {
            get
            {
                if (MocTamDung)
                {
                    return null;
                }
                MocKetNoi noi = _mocNoi;
                if (noi != null)
                {
                    return noi.Mien;
                }
                if (_anhMocLech == null)
                {
                    return null;
                }
                // The range is the part of the offset image that overlaps the anchor image. With
                // an offset of 16, an offset image of 100 bytes and an anchor image of 80 bytes,
                // it is (0, 64); with an offset of -16 it is (16, 96).
                return (Math.Max(0L, -_lechMoc), Math.Min((long)_anhMocLech.Length, _moc.Anh.Length - _lechMoc));
            }
        }

        /// <summary>
        /// Returns true when there is no range. Otherwise the block must start inside the range and
        /// fit before its end.
        /// </summary>
        private bool DuMoc(long at, long count)
        {
            (long, long)? mien = MienMocLechHieuLuc;
            if (mien.HasValue)
            {
                (long dau, long cuoi) = mien.GetValueOrDefault();
                // Writing the check as count <= end - at keeps at + count from overflowing. With a
                // range of (0, 64) and at 60, a count of 4 passes and a count of 5 fails.
                return at >= dau && count <= cuoi - at;
            }
            return true;
        }
    }
}
