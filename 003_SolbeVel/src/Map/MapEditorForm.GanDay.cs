using BeltaNix.Licence;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using SolbeVel;

namespace SolbeVel.Map;

sealed partial class MapEditorForm : Form
{
    /// <summary>Hỏi giữ/xoá dự án MỚI TẠO nếu không có thay đổi và nó nằm trong kho.
    /// <paramref name="xoa"/> trả đường dẫn cần đưa vào thùng rác nếu người dùng
    /// không muốn giữ. True = được phép đóng.</summary>
    bool HoiGiuDuAnVuaTao(out string xoa)
    {
        xoa = null;
        // Only a project created in this session, still unchanged, and held inside the project
        // store raises the question. Anything else may close at once.
        if (!_vuaTao || _pr == null || !KhongCoThayDoiNao) return true;
        var path = _img?.Path ?? _pr.Path;
        if (!BeltaNix.App.KhoProject.NamTrongKho(path)) return true;
        TraLoiGiuDuAn tl;
        var tat = BeltaNix.App.CauHinh.HienTai.TatHopGiuDuAn;
        // A saved answer skips the dialog, and the log line states which answer was used.
        if (tat is "Giu" or "Xoa")
        {
            tl = tat == "Giu" ? TraLoiGiuDuAn.Giu : TraLoiGiuDuAn.Xoa;
            _wb.Log("Message turned off (Configuration ▸ Messages ▸ turned off) — " + (tl == TraLoiGiuDuAn.Giu ? "Keep it" : "Delete it permanently") + " as answered before.");
        }
        else if (HoiGiuDuAnThay != null) tl = HoiGiuDuAnThay(CAU_GIU_DU_AN);
        else
        {
            var trang = TrangGiuDuAn(out var nutGiu, out var nutXoa);
            var dd = HopGiuDuAnThay != null
                ? HopGiuDuAnThay(trang)
                : TaskDialog.ShowDialog(this, trang, TaskDialogStartupLocation.CenterOwner);
            tl = dd == nutGiu ? TraLoiGiuDuAn.Giu : dd == nutXoa ? TraLoiGiuDuAn.Xoa : TraLoiGiuDuAn.Huy;
            // The "don't show again" choice is stored only for Keep or Delete, never for Cancel.
            // It is saved on a copy of the configuration, so a failed save is reported in the log.
            if (tl != TraLoiGiuDuAn.Huy && trang.Verification?.Checked == true)
            {
                var cfg = BeltaNix.App.CauHinh.HienTai.BanSao();
                cfg.TatHopGiuDuAn = tl == TraLoiGiuDuAn.Giu ? "Giu" : "Xoa";
                var loi = BeltaNix.App.CauHinh.Luu(cfg);
                _wb.Log("The message will not be displayed again (turn it back on at Configuration ▸ Messages ▸ turned off)" + (loi == null ? "." : " — for this session only, the configuration could not be saved: " + loi));
            }
        }
        if (tl == TraLoiGiuDuAn.Huy)
        {
            _wb.Log("Closing " + Path.GetFileName(path) + " cancelled — the project stays open.");
            return false;
        }
        if (tl == TraLoiGiuDuAn.Giu) _wb.Log("Kept the new project " + Path.GetFileName(path) + " in the project store.");
        else xoa = path;
        return true;
    }

    /// <summary>Trang hộp thoại hỏi giữ hay xoá dự án vừa tạo: hai nút lệnh và
    /// Cancel, kèm ô "không hiện lại".</summary>
    internal static TaskDialogPage TrangGiuDuAn(out TaskDialogCommandLinkButton nutGiu, out TaskDialogCommandLinkButton nutXoa)
    {
        nutGiu = new TaskDialogCommandLinkButton(NUT_GIU);
        nutXoa = new TaskDialogCommandLinkButton(NUT_XOA);
        var d = new TaskDialogPage
        {
            Caption = "MIROVIA Tune",
            Text = CAU_GIU_DU_AN,
            Buttons = { nutGiu, nutXoa, TaskDialogButton.Cancel },
            DefaultButton = nutGiu,
            AllowCancel = true,
            Verification = new TaskDialogVerificationCheckBox(O_KHONG_HIEN_LAI, false),
        };
        return d;
    }

    /// <summary>Đưa tệp vào thùng rác của kho dự án; không làm gì nếu tệp còn mở
    /// ở một cửa sổ version khác.</summary>
    void DuaVaoThungRac(string path)
    {
        var du = DuAnCuaDuongDan(path);
        // The file is not deleted while another version window of the same project still has it
        // open.
        if (du != null && du != _duAn) { var msg = Path.GetFileName(path) + " is kept: it is still open in another version window."; _wb.Log(msg); Bao(msg); return; }
        var loi = BeltaNix.App.KhoProject.VaoThungRac(path, out var moi);
        if (loi == null) { _wb.Log("Moved to the trash of the project store: " + Path.GetFileName(path) + " → " + moi); Bao(Path.GetFileName(path) + " moved to Deleted Items of the project store."); }
        else { _wb.Log("Could not move " + Path.GetFileName(path) + " to the trash of the project store: " + loi); Bao("Could not move " + Path.GetFileName(path) + " to the trash of the project store: " + loi); }
    }

    internal void ShowFileIdentification()
        => ShowFileIdentification(false);

    /// <summary>Shows the file identification dialog. When automatic, OLS and
    /// MIROVIA Tune projects are skipped, and so is a form that is not visible yet.</summary>
    internal void ShowFileIdentification(bool automatic)
    {
        if (_img == null || automatic && (_img.Kind == "ols" || _img.Kind == "rignostune")) return;
        // An automatic request on a form that is not shown yet is skipped unless a test hook
        // replaces the dialog.
        if (automatic && HopNhanDangFileThay == null && !Visible) return;
        using var f = new HopNhanDangFile(_img);
        if (HopNhanDangFileThay != null) { HopNhanDangFileThay(f); return; }
        f.ShowDialog(this);
    }

    // ----- Dự án gần đây -----

    /// <summary>Ghi dự án đang mở (và version đang mở) vào danh sách gần đây.</summary>
    /// <param name="luu">false thì chỉ thêm vào danh sách, không lưu cấu hình ngay.</param>
    void GhiGanDay(bool luu = true)
    {
        var path = _luuRa ?? _pr?.Path ?? _img?.Path;
        if (string.IsNullOrEmpty(path) || _tt == null) return;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }
        // The version index is recorded only for a project that has versions and an open index in
        // range. Otherwise it is -1 with an empty name.
        var so = _pr != null && _pr.Versions.Count > 0 && _tt.ChiSoDangMo >= 0 && _tt.ChiSoDangMo < _tt.Versions.Count ? _tt.ChiSoDangMo : -1;
        var cfg = BeltaNix.App.CauHinh.HienTai;
        var dong = _tt.DongGanDayTheoFile(Path.GetFileName(full));
        cfg.ThemGanDay(full, dong, so, so < 0 ? "" : _tt.Versions[so] ?? "");
        if (!luu) return;
        var loi = BeltaNix.App.CauHinh.Luu(cfg);
        if (loi != null) _wb.Log("Recent projects not saved: " + loi);
    }

    /// <summary>Ghi mọi dự án đang mở vào danh sách gần đây (qua <see cref="TrongDuAn"/>)
    /// rồi lưu cấu hình một lần.</summary>
    void GhiGanDayKhiThoat()
    {
        // The list is copied because TrongDuAn switches project context while the loop runs. The
        // configuration is saved once at the end instead of once per window.
        foreach (var window in _cacDuAn.ToList())
            TrongDuAn(window, () => GhiGanDay(false));
        var loi = BeltaNix.App.CauHinh.Luu(BeltaNix.App.CauHinh.HienTai);
        if (loi != null) _wb.Log("Recent projects not saved: " + loi);
    }

    /// <summary>Dựng lại các mục dự án gần đây trong <paramref name="mProject"/>, chèn
    /// ngay trước <paramref name="thoat"/>, kèm một vạch ngăn.</summary>
    internal void DungGanDay(ToolStripMenuItem mProject, ToolStripItem thoat)
    {
        // Old recent entries, found by their tag, are removed and disposed before rebuilding, so
        // repeated rebuilds do not pile up items.
        foreach (var item in mProject.DropDownItems.Cast<ToolStripItem>().Where(x => Equals(x.Tag, TAG_GAN_DAY)).ToList())
        {
            mProject.DropDownItems.Remove(item);
            item.Dispose();
        }
        var sach = BeltaNix.App.CauHinh.HienTai.GanDay;
        if (sach == null || sach.Count == 0) return;
        var at = mProject.DropDownItems.IndexOf(thoat);
        if (at < 0) return;
        for (var i = 0; i < sach.Count; i++)
        {
            var muc = sach[i];
            // Only the first nine items get a mnemonic digit. "&" in the label is doubled so it
            // shows as text instead of marking an access key.
            var o = new ToolStripMenuItem((i < 9 ? "&" : "") + (i + 1) + " " + muc.Chu.Replace("&", "&&")) { Tag = TAG_GAN_DAY, ToolTipText = muc.DuongDan };
            o.Click += (_, _) => MoGanDay(muc);
            mProject.DropDownItems.Insert(at++, o);
        }
        mProject.DropDownItems.Insert(at, new ToolStripSeparator { Tag = TAG_GAN_DAY });
    }

    /// <summary>Mở một mục gần đây: tệp mất thì báo; không có version thì mở thường;
    /// còn lại đọc nền rồi mở đúng version đã ghi.</summary>
    internal void MoGanDay(BeltaNix.App.MucGanDay muc)
    {
        if (muc == null) return;
        var path = muc.DuongDan;
        if (!File.Exists(path)) { BaoMatGanDay(muc); return; }
        var rieng = LaDuoiProjectRieng(path);
        // A saved version applies only to native project files and .ols files. Anything else opens
        // normally.
        if (muc.Version < 0 || !rieng && !string.Equals(Path.GetExtension(path), ".ols", StringComparison.OrdinalIgnoreCase)) { OpenPath(path); return; }
        if (MoVersionGanDayDangMo(muc, rieng)) return;
        if (!BatDauDocNen(path)) return;
        LoadedImage img = null; HoSoOls hs = null; Exception err = null;
        _wb.RunLong("Open " + Path.GetFileName(path), () =>
        {
            try { img = MoAnh(path, -1, DinhDang.CachGhepVung.Hoi, out hs, rieng ? DinhDang.LoaiFile.MiroviaTune : DinhDang.LoaiFile.Ols); }
            catch (Exception e) { err = e; }
        }, () => SauKhiHetMuon(() =>
        {
            XongDocNen(path);
            // The project may have been opened elsewhere during the background read. If so, the
            // matching window is used and this load is dropped.
            if (IsDisposed || MoVersionGanDayDangMo(muc, rieng)) return;
            if (err == null && (rieng || hs?.Du?.Versions.Count > 0))
            {
                var sauRieng = img?.DuAnRieng;
                var duGoc = sauRieng?.Du ?? hs?.Du;
                var chiSo = VersionCuaDong(duGoc, muc);
                if (chiSo < 0) { BaoMatGanDay(muc); return; }
                if (sauRieng == null)
                {
                    if (!MoKhongHoiVersion(path, hs, ref img, chiSo)) return;
                }
                else if (chiSo != sauRieng.Du.VersionMo)
                {
                    var xem = TepDuAn.MoThemVersion(sauRieng, chiSo); img.DuAnRieng = xem; img.Project = xem.Du; img.Image = xem.Du.Image; img.Original = xem.Du.Original;
                }
            }
            FinishLoad(path, img, hs, err, true, null, true);
        }));
    }

    /// <summary>True khi dự án của <paramref name="muc"/> đã mở: chuyển sang đúng
    /// version, hoặc báo mất nếu không tìm thấy version đó.</summary>
    bool MoVersionGanDayDangMo(BeltaNix.App.MucGanDay muc, bool rieng)
    {
        var du = DuAnCuaDuongDan(muc.DuongDan);
        if (du == null) return false;
        var pr = rieng ? NativeCua(du)?.Du : HoSoCua(du)?.Du;
        if (pr == null) return false;
        var j = VersionCuaDong(pr, muc);
        if (j < 0) { BaoMatGanDay(muc); return true; }
        KichHoatDuAn(du, true); MoCuaSoVersion(j); return true;
    }

    /// <summary>Tìm version theo TÊN đã ghi; không có tên thì dùng chỉ số đã ghi.
    /// Chỉ số cũ chỉ được dùng khi nó khớp đúng tên. Trả -1 nếu không tìm thấy.</summary>
    internal static int VersionCuaDong(OlsProject du, BeltaNix.App.MucGanDay muc)
    {
        var vs = du?.Versions;
        if (vs == null || muc == null || muc.Version < 0) return -1;
        var ten = muc.TenVersion ?? "";
        // With no name stored, the stored index is used only when it is in range.
        if (ten.Length == 0) return muc.Version < vs.Count ? muc.Version : -1;
        // The stored index is preferred when its name still matches, and otherwise the name is
        // searched for. This keeps the choice right after versions are reordered.
        if (muc.Version < vs.Count && string.Equals(vs[muc.Version].Name ?? "", ten, StringComparison.Ordinal)) return muc.Version;
        return vs.FindIndex(v => string.Equals(v.Name ?? "", ten, StringComparison.Ordinal));
    }

    /// <summary>Báo file/version gần đây không còn (log và hộp thoại), rồi bỏ mục
    /// khỏi danh sách gần đây và lưu cấu hình.</summary>
    void BaoMatGanDay(BeltaNix.App.MucGanDay muc)
    {
        _wb.Log("The selected file and / or version doesn't exist any more. (" + muc.DuongDan + (muc.TenVersion.Length > 0 ? ", version " + muc.TenVersion : "") + ")");
        if (BaoLoiMoThay != null) BaoLoiMoThay(FILE_KHONG_CON);
        else MessageBox.Show(this, FILE_KHONG_CON, "MIROVIA Tune", MessageBoxButtons.OK, MessageBoxIcon.Information);
        var cfg = BeltaNix.App.CauHinh.HienTai;
        // The configuration is saved only when the entry was really removed.
        if (!cfg.BoGanDay(muc.DuongDan, muc.Version)) return;
        var loi = BeltaNix.App.CauHinh.Luu(cfg);
        if (loi != null) _wb.Log("Recent projects not saved: " + loi);
    }

    string ChuanBiMapNhom(IReadOnlyList<DuAnMo> group, out KeHoachMapNhom plan)
    {
        plan = null;
        var windows = new List<MapCuaSoNguon>();
        foreach (var window in new[] { _duAn }.Concat(group))
        {
            var snap = TrongDuAn(window, () => new MapCuaSoNguon
            {
                CuaSo = window,
                HoSo = _hs,
                Project = _pr,
                Maps = _pr?.Maps.ToList(),
                Tao = new HashSet<OlsMap>(_mapTaoTrongPhien),
                An = new HashSet<OlsMap>(_mapAn),
                Xoa = _undo.Where(u => u.Item4 != null).SelectMany(u => u.Item4.BoKhoiDanhSach).Select(x => x.Item1)
                    .Concat(_duAn?.Nhom != null && _duAn.Nhom.MapDaBiet.TryGetValue(_duAn, out var da) ? da : Enumerable.Empty<OlsMap>()).ToHashSet()
            });
            // Every window must be a readable version of the same non-native source, with an open
            // version in range. Otherwise the whole plan is refused and nothing is written.
            if (snap.HoSo?.Du == null || snap.Project == null
                || NativeCua(window) != null
                || snap.Project.VersionMo < 0 || snap.Project.VersionMo >= snap.Project.Versions.Count)
                return "Another version window is not a readable version of this source project. Nothing was written.";
            // All windows are compared against the first snapshot. The version count and the raw
            // source bytes must match, so map identities mean the same thing in each window.
            if (windows.Count > 0 && (snap.Project.Versions.Count != windows[0].Project.Versions.Count
                || !snap.HoSo.Tho.AsSpan().SequenceEqual(windows[0].HoSo.Tho)))
                return "The version windows have different source containers. Reconcile their project changes before saving. Nothing was written.";
            foreach (var m in snap.Maps)
                if (m == null || (snap.HoSo.LaMapTrongFile(m) && m.RecordAt <= 0) || !snap.TheoId.TryAdd(snap.Id(m), m))
                    return "A version window has duplicate or unreadable map identities. Nothing was written.";
            windows.Add(snap);
        }

        var candidates = new Dictionary<KhoaMapNhom, (OlsMap Map, bool File, bool New, bool Archived)>();
        var folders = new Dictionary<int, OlsThuMuc>();
        foreach (var v in windows)
        {
            foreach (var folder in v.Project.ThuMuc ?? new List<OlsThuMuc>())
            {
                // A folder index that appears in more than one window must match field by field.
                // The first definition is the one kept.
                if (folders.TryGetValue(folder.ChiSo, out var old) && !typeof(OlsThuMuc).GetFields().All(f => Equals(f.GetValue(old), f.GetValue(folder))))
                    return "The version windows have conflicting folder definitions. Nothing was written.";
                folders.TryAdd(folder.ChiSo, folder);
            }
            foreach (var m in v.Maps)
            {
                var id = v.Id(m);
                if (candidates.TryGetValue(id, out var old))
                {
                    if (!DinhNghiaMapGiong(old.Map, m))
                        return "The version windows have conflicting definitions for map '" + m.Name + "'. Nothing was written.";
                    // The definition kept is the first seen. A map counts as new if any window
                    // created it in this session.
                    candidates[id] = (old.Map, old.File, old.New || v.Tao.Contains(m), old.Archived);
                }
                else candidates.Add(id, (m, v.HoSo.LaMapTrongFile(m), v.Tao.Contains(m), v.An.Contains(m)));
            }
        }
        // A map missing from one window is refused when that absence could be a deletion. That
        // covers a session map that window created or deleted, or one the source reports as
        // outside. Other absent maps get a copy added later.
        foreach (var v in windows)
            foreach (var (id, old) in candidates)
                if (!v.TheoId.ContainsKey(id) && (id.Phien == null || v.Tao.Contains(id.Phien) || v.Xoa.Contains(id.Phien) || v.HoSo.NgoaiCua(id.Phien) != null))
                    return "Map '" + old.Map.Name + "' is missing or deleted in another version window. Resolve the deletion before saving. Nothing was written.";

        var addedBefore = windows.SelectMany(v => v.Tao).ToHashSet();
        var planNow = new KeHoachMapNhom { ThuMuc = folders.Values.ToList() };
        foreach (var v in windows)
        {
            var maps = new MapCuaSoRieng();
            foreach (var (id, old) in candidates)
            {
                OlsMap m;
                if (!v.TheoId.TryGetValue(id, out m))
                {
                    // A window that lacks the map receives a background copy carrying the archived
                    // flag. Axes read from the image are refilled from this window's own image.
                    m = old.Map.SaoChoViecNen(); m.An = old.Archived;
                    foreach (var axis in new[] { m.X, m.Y })
                        if (axis != null && !axis.Nhung && axis.DataSrc is not 0 and not 4 && axis.Elem > 0) Ols.FillAxis(axis, v.Project.Image, axis.Be);
                }
                maps.Maps.Add(m);
                maps.LienKet[m] = old.Map;
                if (old.File) { maps.TuFile.Add(m); maps.Nguon[m] = true; }
                if (old.New) { maps.TuChon.Add(m); maps.Nguon[m] = false; }
            }
            // Maps created or deleted in a window stay linked to themselves, so they can be
            // tracked even when absent from the merged list.
            foreach (var m in v.Tao.Concat(v.Xoa).Distinct())
            {
                maps.LienKet.TryAdd(m, m);
                if (addedBefore.Contains(m)) maps.Nguon[m] = false;
            }
            planNow.CuaSo[v.CuaSo] = maps;
        }
        plan = planNow;
        return null;
    }

    void NhanMapNhom(MapCuaSoRieng maps, List<OlsThuMuc> folders)
    {
        var before = new HashSet<OlsMap>(_pr.Maps);
        // Maps that arrive new and archived are recorded as hidden before the list is replaced.
        // Maps already present keep their current state.
        foreach (var m in maps.Maps) if (!before.Contains(m) && m.An) _mapAn.Add(m);
        _pr.Maps.Clear(); _pr.Maps.AddRange(maps.Maps);
        _pr.ThuMuc = folders;
    }

    /// <summary>Màu vàng của ghi chú, theo giao diện đang dùng.</summary>
    static Color VangGhiChu => SolbeVel.MiroviaTheme.Data(Color.FromArgb(255, 255, 0));

    /// <summary>
    /// Floor division for a positive divisor: C# "/" truncates toward zero, so a negative offset is
    /// shifted down first. With b = 4, a = -1 gives (-1-4+1)/4 = -1, where plain -1/4 would give 0.
    /// </summary>
    static long ChiaSan(long a, long b) => (a >= 0 ? a : a - b + 1) / b;

    /// <summary>Chỉ số phần tử (hoặc bit, với map bit) của <paramref name="diaChi"/>
    /// tính từ <see cref="OlsMap.Addr"/> của <paramref name="m"/>.</summary>
    internal static long ChiSoTheoDiaChi(OlsMap m, long diaChi) => m.Bit ? (diaChi - m.Addr) * 8 : (diaChi - m.Addr) / Math.Max(1, m.Elem);

    /// <summary>Đổi chỉ số phẳng thành ô bảng (hàng, cột), kẹp trong bảng, theo
    /// chiều cột và gương hàng/cột.</summary>
    internal static (int, int) OKepTheoChiSo(OlsMap m, long i)
    {
        long rows = Math.Max(1, m.Rows), cols = Math.Max(1, m.Cols);
        // Column direction fills down each column first. With 3 rows and i = 7 that gives row 1,
        // column 2. Row-major order with 4 columns gives row 1, column 3.
        long pr = m.ColumnDir ? i % rows : i / cols, pc = m.ColumnDir ? i / rows : i % cols;
        // Clamping keeps an index past the end, or a negative one, on an edge cell instead of
        // going outside the grid. Mirroring is applied after the clamp.
        int r = (int)Math.Clamp(pr, 0L, rows - 1), c = (int)Math.Clamp(pc, 0L, cols - 1);
        return (m.GuongHang ? (int)rows - 1 - r : r, m.GuongCot ? (int)cols - 1 - c : c);
    }

    /// <summary>Ô bảng chứa dịch thô <paramref name="dich"/>.</summary>
    internal static (int, int) OTheoDich(OlsMap m, long dich) => OKepTheoChiSo(m, ChiSoTheoDiaChi(m, dich));

    /// <summary>Địa chỉ của ô (r,c) trong <paramref name="m"/>.</summary>
    internal static long DiaChiOMap(OlsMap m, int r, int c)
    {
        var o = m.Cell(r, c);
        // For bit maps, Cell gives a bit index, so it is turned into a byte offset. Otherwise it
        // is scaled by the element size, with at least 1 byte.
        return m.Addr + (m.Bit ? o / 8 : o * Math.Max(1, m.Elem));
    }

    /// <summary>Khoảng chỉ số phần tử của <paramref name="m"/> chạm khoảng địa chỉ
    /// [<paramref name="dau"/>,<paramref name="cuoi"/>] — chiều ngược
    /// <see cref="DiaChiOMap"/>; null nếu không chạm.</summary>
    internal static (long, long)? KhoangOGhiChu(OlsMap m, long dau, long cuoi)
    {
        // The product is taken in long so a large Rows times Cols cannot overflow int. Zero or
        // negative sizes return null.
        var nPt = (long)m.Rows * m.Cols;
        if (nPt <= 0 || cuoi < dau) return null;
        // i0 and i1 use floor division, so a note that starts before m.Addr maps to a negative
        // index instead of rounding up to element 0. For bit maps each byte covers eight bits, so
        // the last byte adds 7. With Addr = 100 and Elem = 2, the range [99,103] gives i0 = -1 and
        // i1 = 1, which is then clamped to [0,1].
        long div = Math.Max(1, m.Elem), i0 = m.Bit ? (dau - m.Addr) * 8 : ChiaSan(dau - m.Addr, div), i1 = m.Bit ? (cuoi - m.Addr) * 8 + 7 : ChiaSan(cuoi - m.Addr, div);
        // A range that lies wholly before the first element or wholly past the last one returns
        // null. Otherwise both ends are clamped into [0, nPt-1].
        return i1 < 0 || i0 >= nPt ? null : (Math.Max(0, i0), Math.Min(nPt - 1, i1));
    }

    /// <summary>Ô (r,c) đại diện của ghi chú <c>[i0,i1]</c>: ô trên-trái nhất khi
    /// hiển thị, không phải phần tử đầu tiên trong bộ nhớ.</summary>
    internal static (int r, int c) ONhanGhiChu(OlsMap m, long i0, long i1)
    {
        // With a mirrored row or column, the top-left cell on screen can come from any element in
        // the range, so every element is scanned. The scan is capped at Rows*Cols, and if nothing
        // is scanned it falls back to the clamped cell of i0.
        if (m.GuongCot || m.GuongHang)
        {
            var best = (long.MaxValue, long.MaxValue);
            for (var i = Math.Max(0, i0); i <= i1 && i < (long)m.Rows * m.Cols; i++)
            {
                var rc = m.ToaDo(i);
                if (rc.Item1 < best.Item1 || (rc.Item1 == best.Item1 && rc.Item2 < best.Item2)) best = rc;
            }
            return best.Item1 != long.MaxValue ? ((int)best.Item1, (int)best.Item2) : OKepTheoChiSo(m, i0);
        }
        if (!m.ColumnDir) return OKepTheoChiSo(m, i0);
        var rows = Math.Max(1, m.Rows);
        // For column-direction maps, a note that begins at the top of a column is labelled at row
        // 0 of that column. If the note runs into a later column, the label goes at row 0 of the
        // next column, because that cell is higher on screen than i0's cell.
        if (i0 % rows == 0) return (0, (int)(i0 / rows));
        return i1 / rows > i0 / rows ? (0, (int)(i0 / rows + 1)) : ((int)(i0 % rows), (int)(i0 / rows));
    }

    Color? NenGhiChuBang(DataGridView t, int r, int c)
    {
        var ds = _pr?.GhiChu; if (ds == null || ds.Count == 0 || r < 0 || c < 0) return null;
        OlsMap m = null;
        foreach (var p in _panes) if (p.Grid == t) { m = p.Map; break; }
        if (m == null || r >= m.Rows || c >= m.Cols) return null;
        var d = m.Cell(r, c);
        foreach (var g in ds)
        {
            if (g.LaMarker || !g.CoNen) continue;
            var rr = KhoangOGhiChu(m, g.Dau, g.Cuoi);
            if (rr == null || d < rr.Value.Item1 || d > rr.Value.Item2) continue;
            return SolbeVel.MiroviaTheme.Data(HexView.MauColorRef(g.MauNen));
        }
        return null;
    }
}
