using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BeltaNix.App;
using SolbeVel;
using static SolbeVel.Ui;

namespace SolbeVel.Map;

/// <summary>Nhiều dự án cùng mở trong một Map Editor, như Excel mở nhiều tệp.
/// Mỗi dự án cất các trường phiên làm việc của mình; dự án đang làm việc nằm
/// trực tiếp trong các trường của form.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Làm mới toàn bộ giao diện sau khi đổi dự án làm việc. Công cụ
    /// riêng của dự án cũ được cất lại hoặc đóng; Khác biệt và Tổng quan ở lại.</summary>
    private void SauKhiDoiDuAn()
    {
        TheNoiDung.DuAnDoi(_pr == null ? "(empty project)" : Path.GetFileName(_pr.Path));
        foreach (var b in _congCu.ToList())
        {
            // The Diff and Overview tools stay open across a project switch and are refreshed
            // below.
            if (ReferenceEquals(b.F, _khacBiet) || ReferenceEquals(b.F, _tongQuan)) continue;
            if (b.GiuLai) { b.F.Hide(); GoCongCu(b); }
            else b.F.Close();
        }
        GroupStale();
        FillModules();
        SyncHexBar();
        // _nhanDungLai is raised only while the write lock is updated and is cleared even if that
        // throws.
        _nhanDungLai = true;
        try { CapNhatKhoaGhi(); }
        finally { _nhanDungLai = false; }
        CapNhatCheDo();
        CapNhatTieuDe();
        UpdateStatus();
        if (KhacBietDangMo) NapKhacBiet();
        NapTongQuan();
        _tree?.Invalidate();
        // The tree filter is re-run only when the filter has text and the search is limited to the
        // working project.
        if ((_filter?.Text ?? "").Trim().Length > 0 && CauHinh.HienTai.TimChiDuAnLamViec)
            HenLocLaiCay();
        CapNhatConTroPhu();
    }

    /// <summary>Cất dự án hiện tại, đặt các trường phiên về bản sạch rồi dựng
    /// cửa sổ cho dự án mới.</summary>
    private DuAnMo TaoDuAnMoi()
    {
        // The current project must be stored before the fields are reset; otherwise its session
        // state would be overwritten.
        CatVao(_duAn);
        var moi = new DuAnMo(++_demDuAn);
        foreach (var fi in FiDuAn)
            fi.SetValue(this, MoiNhu(_bienSach[fi.Name]));
        _hex2 = null;
        _duAn = moi;
        _cacDuAn.Add(moi);
        // Windows are built under the classic theme, and the Mirovia theme is applied afterwards
        // only if enabled.
        using (MiroviaTheme.TamCoDien())
        {
            DungCuaSoDuAn(true);
            NoiCuaSoDuAn();
        }
        if (MiroviaTheme.Enabled) MiroviaTheme.Apply(this);
        SauKhiDoiDuAn();
        return moi;
    }

    /// <summary>Bản mới cùng kiểu với giá trị sạch: giá trị và control giữ nguyên,
    /// mảng được chép, tập hợp tạo mới với cùng Comparer.</summary>
    private static object MoiNhu(object v)
    {
        // Strings, delegates (immutable) and value types are returned as is, and arrays get a shallow copy.
        if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
        if (v is Array a) return a.Clone();
        // Components such as controls are shared, not recreated, so all projects keep the same
        // control instance.
        if (v is System.ComponentModel.Component) return v;
        var kieu = v.GetType();
        var cmp = kieu.GetProperty("Comparer", BindingFlags.Instance | BindingFlags.Public);
        // When a collection exposes a non-indexed Comparer and a constructor that takes it, the
        // new collection keeps the same comparison. For example, a case-insensitive dictionary
        // stays case-insensitive.
        if (cmp != null && cmp.GetIndexParameters().Length == 0)
        {
            var ctor = kieu.GetConstructor(new[] { cmp.PropertyType });
            if (ctor != null) return ctor.Invoke(new[] { cmp.GetValue(v) });
        }
        // Otherwise the type's parameterless constructor is used, non-public included. A type
        // without one throws here.
        return Activator.CreateInstance(kieu, true);
    }

    private void NoiCuaSoDuAn()
    {
        _btnUndo.Enabled = false;
        SetHexFont(_hexFontPt);
        _hex.FontSizeChanged += pt => SetHexFont(pt);
        _hex.DanhDauMapHienTai = _danhDauMap;
    }

    private DuAnMo DuAnCuaCuaSo(CuaSoCon w)
    {
        if (w == null) return null;
        if (ReferenceEquals(w, _wMap) || ReferenceEquals(w, _wHex)) return _duAn;
        return _cacDuAn.FirstOrDefault(d => !ReferenceEquals(d, _duAn)
            && (d.Doc("_wMap") == (object)w || d.Doc("_wHex") == (object)w));
    }

    private DuAnMo DuAnCuaControl(Control c)
    {
        for (var x = c; x != null; x = x.Parent)
            if (x is CuaSoCon w) return DuAnCuaCuaSo(w);
        return null;
    }

    private DuAnMo DuAnCuaNut(TreeNode n)
    {
        if (n == null) return null;
        // Walks up through real parents and through the _choCuaNut map, which links detached nodes
        // to their host, until a project root is reached.
        while (n.Parent != null || _choCuaNut.ContainsKey(n))
            n = n.Parent ?? _choCuaNut[n];
        return _gocDuAn.TryGetValue(n, out var d) ? d : null;
    }

    private DuAnMo DuAnCuaDuongDan(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string day;
        try { day = Path.GetFullPath(path); }
        catch (Exception) { return null; }
        // A path that cannot be resolved matches nothing. Paths are compared case-insensitively
        // after being made full.
        return _cacDuAn.FirstOrDefault(d => TrongDuAn(d, () => _pr?.Path) is { Length: > 0 } p
            && string.Equals(Path.GetFullPath(p), day, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Tệp dự án đã mở thì chuyển tới cửa sổ của nó thay vì mở lần hai.</summary>
    private bool ChuyenToiNeuDaMo(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".ols", StringComparison.OrdinalIgnoreCase) && !LaDuoiProjectRieng(path))
            return false;
        var d = DuAnCuaDuongDan(path);
        if (d == null) return false;
        KichHoatDuAn(d, true);
        Bao(Path.GetFileName(path) + " is already open — switched to its window.");
        return true;
    }

    private bool CanDuAnMoi => _pr != null;

    /// <summary>Bỏ dự án làm việc (khi còn dự án khác) và chuyển sang dự án đứng trước nó.</summary>
    private void BoDuAnLamViec()
    {
        if (_cacDuAn.Count <= 1) return;
        var bo = _duAn;
        var wMap = _wMap;
        var wHex = _wHex;
        int viTri = _cacDuAn.IndexOf(bo);
        _cacDuAn.Remove(bo);
        BoChup(bo);
        // The remembered last pairing is forgotten when it involves the project being removed.
        if (_noiLanTruoc is { } cap && cap.Item1 != null && cap.Item2 != null
            && (ReferenceEquals(cap.Item1, bo) || ReferenceEquals(cap.Item2, bo)))
            _noiLanTruoc = null;
        // Switches to the project before the removed one, or to the first project if index 0 was
        // removed. Example: removing index 2 of 4 selects index 1, and removing index 0 selects
        // the new index 0.
        var sau = _cacDuAn[Math.Max(0, Math.Min(viTri, _cacDuAn.Count) - 1)];
        // The next project is loaded into the fields before its windows are removed from the
        // layout, then the old windows are disposed.
        LayRa(sau);
        _duAn = sau;
        _vung.Bo(wMap);
        _vung.Bo(wHex);
        wMap.Dispose();
        wHex.Dispose();
        SauKhiDoiDuAn();
        FillTree();
        KichHoatDuAn(sau, true);
    }

    /// <summary>Khi thoát app, mọi dự án có thay đổi chưa lưu được hỏi gộp trong
    /// một hộp. Cancel giữ app lại.</summary>
    internal bool ChoPhepThoat()
    {
        if (!HoiLuuGop("quitting MIROVIA Tune")) return false;
        GhiGanDayKhiThoat();
        GhiPhienKhiThoat();
        DongKhoiPhuc();
        return true;
    }

    /// <summary>Windows shutdown, restart và logoff: chỉ cho tắt khi không có hộp
    /// modal nào và không dự án nào còn thay đổi chưa lưu hoặc map nạp từ ngoài
    /// chưa vào file.</summary>
    internal bool ChoPhepTatWindows()
    {
        if (DangCoHopModal()) return false;
        // Shutdown is refused outright rather than prompting when any project is dirty or holds
        // maps not yet in a file.
        if (_cacDuAn.Any(d => TrongDuAn(d, () => CoDoiChuaLuu || MapChuaVaoFile.Count > 0))) return false;
        GhiGanDayKhiThoat();
        GhiPhienKhiThoat();
        return true;
    }

    /// <summary>Windows đang tắt: hộp lưu gộp đếm ngược rồi tự trả lời theo
    /// <paramref name="cach"/> (1: bỏ thay đổi, 0: lưu, 2: chờ người dùng, không đếm).</summary>
    internal bool TatTheoWindows(int cach, Action<int> demNguocDoi = null)
    {
        // Mode 2 shows no countdown and leaves the decision to the user, so tuDong stays None.
        var thoiLuongTranh = cach == 2 ? 0 : DEM_TAT_GIAY;
        var tuDong = cach switch { 1 => DialogResult.No, 0 => DialogResult.OK, _ => DialogResult.None };
        if (!HoiLuuGop("Windows is shutting down", thoiLuongTranh, tuDong, demNguocDoi)) return false;
        GhiGanDayKhiThoat();
        GhiPhienKhiThoat();
        return true;
    }

    private bool HoiLuuGop(string viec, int demNguoc = 0,
        DialogResult tuDong = DialogResult.None, Action<int> demNguocDoi = null)
    {
        // Chụp trạng thái từng dự án trước khi bất kỳ hộp nào bơm message; sau mỗi
        // bước kiểm lại rằng không dự án nào đã đổi project bên dưới.
        var boDuAn = _cacDuAn.Select(d => (du: d, pr: d.Doc("_pr"), moi: d == _duAn,
            doi: TrongDuAn(d, () => CoDoiChuaLuu), m: TrongDuAn(d, () => MapChuaVaoFile.Count)))
            .ToArray();
        // Only projects with unsaved changes go into the dialog. Projects with only outside-loaded
        // maps are handled by the loop further down.
        var diXemCon = boDuAn.Where(x => x.doi).Select(x => x.du).ToList();
        bool coCanXoa = diXemCon.Count > 0, daTuTra = false;
        var lua = DialogResult.None;
        if (diXemCon.Count > 0)
        {
            var dong = diXemCon.Select(d => new HopLuuKhiThoat.Dong(d.Doc("_tenFile") as string ?? "",
                Path.GetFileName((d.Doc("_pr") as OlsProject)?.Path ?? ""), d.Doc("_coffIsLocked") is true)).ToList();
            using (var f = new HopLuuKhiThoat(dong, demNguoc, tuDong))
            {
                if (demNguocDoi != null) f.DemNguocDoi += demNguocDoi;
                // HopLuuKhiThoatThay, when set, replaces the modal dialog with a callback that
                // returns the answer.
                var tra = HopLuuKhiThoatThay != null ? HopLuuKhiThoatThay(f) : f.ShowDialog(this);
                lua = tra; daTuTra = f.TuDongDaTraLoi;
                // Cancel, or any project whose _pr changed while the dialog was open, stops the
                // quit.
                if (tra == DialogResult.Cancel || !boDuAn.All(x => x.pr == x.du.Doc("_pr")))
                    return false;
                if (tra == DialogResult.OK)
                {
                    for (int i = 0; i < diXemCon.Count; i++)
                    {
                        // Each project is made the working one before its save, because the save
                        // routines act on the form's fields.
                        KichHoatDuAn(diXemCon[i], noiKernel: true);
                        // LuuNoiDung is indexed like diXemCon, since dong was built from it in the
                        // same order.
                        if (!f.LuuNoiDung[i])
                        {
                            _wb.Log("Unsaved changes discarded (" + viec + "): " + dong[i].DuAn + ".");
                            continue;
                        }
                        // After a countdown answered on its own, a save that would need user input
                        // goes through TuTraLoiKhiLuu. A failure there is reported and blocks the
                        // quit.
                        if (!(daTuTra ? TuTraLoiKhiLuu(LuuDuTruocKhiBo) : LuuDuTruocKhiBo()))
                        { if (daTuTra) BaoKhongTuLuuDuoc(viec); return false; }
                        if (!boDuAn.All(x => x.pr == x.du.Doc("_pr"))) return false;
                    }
                }
                else if (tra == DialogResult.No)
                    _wb.Log("Close ALL WITHOUT saving — the unsaved changes of " + diXemCon.Count + " project(s) are discarded.");
                else
                    return false;
            }
        }
        else if (demNguoc > 0) { daTuTra = true; lua = tuDong; } // đếm ngược mà không có dự án nào cần hỏi lưu

        // The loop works over a copy because KichHoatDuAn switches the working project while it
        // iterates.
        foreach (var du in _cacDuAn.ToList())
        {
            int soThu = TrongDuAn(du, () => MapChuaVaoFile.Count);
            if (soThu == 0) continue;
            coCanXoa = true;
            KichHoatDuAn(du, noiKernel: true);
            // After an automatic answer, outside maps are dropped only on "No". Any other
            // automatic answer cannot ask the user and so blocks the quit.
            if (daTuTra)
            {
                if (lua == DialogResult.No)
                {
                    _wb.Log("Dropped " + soThu + " map definitions loaded from outside ("
                        + viec + ").");
                    continue;
                }
                BaoKhongTuLuuDuoc(viec);
                return false;
            }
            if (!HoiMatMapNgoai(viec) || !boDuAn.All(x => x.pr == x.du.Doc("_pr")))
                return false;
        }
        // The capture is checked again only when some project needed handling. With nothing to
        // ask, the result is true.
        return !coCanXoa || boDuAn.All(x => x.pr == x.du.Doc("_pr"));
    }

    // ---- Nối 2 dự án cùng mở (Connect windows) ----

    internal bool DangNoi(DuAnMo d)
        => _ketNoi is { } kn && (ReferenceEquals(kn.A, d) || ReferenceEquals(kn.B, d));

    /// <summary>Khi hai dự án đang nối và cấu hình giới hạn map bật, cửa sổ map của
    /// một bên được giới hạn trong khung cửa sổ nối của bên đó (nếu đang hiện và
    /// ở trạng thái thường).</summary>
    private Rectangle? BenCuaSoMapKhiNoi(CuaSoCon c)
    {
        var kn = _ketNoi;
        if (kn == null || c == null || !CauHinh.HienTai.NoiGioiHanMap)
            return null;
        var duAn = DuAnCuaCuaSo(c);
        if (!ReferenceEquals(duAn, kn.A) && !ReferenceEquals(duAn, kn.B))
            return null;
        var map = ReferenceEquals(duAn, _duAn) ? _wMap : duAn.Doc("_wMap") as CuaSoCon;
        if (!ReferenceEquals(c, map))
            return null;
        var you = ReferenceEquals(duAn, kn.A) ? kn.CuaSoA : kn.CuaSoB;
        return you is { Hien: true, TrangThai: TrangThaiCuaSo.Thuong } ? you.Bounds : null;
    }

    private void DongBoCheDoNoi(int m, bool tuLenhXem)
    {
        var kn = _ketNoi;
        // _dongBoCheDoNoi guards against re-entry, since setting the other side's mode raises this
        // sync again.
        if (kn == null || _dongBoCheDoNoi || _dangTam > 0 || !DangNoi(_duAn)) return;
        // Unless the call comes from a view command, mode sync follows the sticky checkbox of side
        // A. A missing checkbox counts as sticky.
        if (!tuLenhXem && !TrongDuAn(kn.A, () => _cmpSticky?.Checked ?? true)) return;
        var moi = _duAn; _dongBoCheDoNoi = true;
        try
        {
            // Only the other side is switched, and its kernel link is left alone.
            TrongDuAn(ReferenceEquals(moi, kn.A) ? kn.B : kn.A, () => DatCheDoHex(m, hienTrang: false));
            TrongDuAn(kn.A, () => DatThanhNoiNgang(kn.ThuCong && m == 1));
            _vung?.DatHuongThanhNoi(kn.ThuCong && m == 1, Dp(this, 64));
            if (m == 1) { _vung?.XepTrenDuoi(kn.CuaSoA, kn.CuaSoB); NoiCuon2d(kn); }
            else { _vung?.XepCanhNhau(kn.CuaSoA, kn.CuaSoB, Dp(this, 16)); if (m is 2 or 3) NoiCuon3d(kn); }
            KichHoatDuAn(moi, noiKernel: false);
            _vung?.KichHoat(ReferenceEquals(moi, kn.A) ? kn.CuaSoA : kn.CuaSoB);
        }
        finally { _dongBoCheDoNoi = false; }
    }

    /// <summary>Cuộn/phóng khối ba chiều của bên kia theo bên đang thao tác, lệch
    /// nhau đúng offset so sánh.</summary>
    private void NoiCuon3d(KetNoiDuAn kn)
    {
        if (kn.Ba3dA == null)
        {
            kn.Ba3dA = TrongDuAn(kn.A, () => _hex3d);
            kn.Ba3dB = TrongDuAn(kn.B, () => _hex3d);
            // Handlers are created once and kept on kn so they can be detached later.
            kn.Cuon3dA = () => CanCuon3d(kn, true); kn.Cuon3dB = () => CanCuon3d(kn, false);
            kn.Ba3dA.XemDoi += kn.Cuon3dA; kn.Ba3dA.DauDoi += kn.Cuon3dA;
            kn.Ba3dB.XemDoi += kn.Cuon3dB; kn.Ba3dB.DauDoi += kn.Cuon3dB;
            kn.HexA.CursorMoved += kn.Cuon3dA; kn.HexB.CursorMoved += kn.Cuon3dB;
        }
        CanCuon3d(kn, ReferenceEquals(_duAn, kn.A));
    }

    private void CanCuon3d(KetNoiDuAn kn, bool tuA)
    {
        // _dangCan3d stops the echo when scrolling one side raises the same events on the other. A
        // stale pairing is ignored as well.
        if (_dangCan3d || !ReferenceEquals(_ketNoi, kn) || kn.Ba3dA == null || kn.Ba3dB == null)
            return;
        int modeA = TrongDuAn(kn.A, () => _hexMode), modeB = TrongDuAn(kn.B, () => _hexMode);
        // The 3D views sync only when both sides are in the same 3D mode, 2 or 3.
        if (modeA is not (2 or 3) || modeA != modeB) return;
        var (sticky, delta) = TrongDuAn(kn.A, () => (_cmpSticky?.Checked ?? true, _delta));
        if (!sticky)
        {
            // Đã tách thì hai bên cuộn riêng; nếu chênh lệch đang thấy vẫn cho hai
            // file giao nhau thì lấy nó làm offset so sánh mới.
            if (_lenhNoiDangDoi == 0)
            {
                _dangCan3d = true;
                try
                {
                    TrongDuAn(kn.A, () =>
                    {
                        // Example: A starts at 0x100 and B at 0x180, giving a lech of 0x80. This
                        // becomes the new offset only if the files still overlap at that shift.
                        long lech = kn.Ba3dB.Dau - kn.Ba3dA.Dau;
                        if (lech != _delta && MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, lech) > 0)
                        {
                            _cmpShare = -1;
                            DatOffset(lech, true);
                        }
                    });
                }
                finally { _dangCan3d = false; }
            }
            return;
        }
        _dangCan3d = true;
        try
        {
            TrongDuAn(kn.A, () => CanCachXemKhiCuon(tuA ? kn.HexA : kn.HexB,
                tuA ? kn.HexB : kn.HexA));
            // The offset is negated when B leads, so B is always A plus delta.
            CanGoc3d(tuA ? kn.Ba3dA : kn.Ba3dB, tuA ? kn.Ba3dB : kn.Ba3dA, tuA ? delta : -delta);
        }
        finally { _dangCan3d = false; }
    }

    /// <summary>Cuộn/phóng hex 2D của bên kia đồng bộ: lệch nhau đúng offset so
    /// sánh, zoom theo bên đang thao tác.</summary>
    private void NoiCuon2d(KetNoiDuAn kn)
    {
        if (kn.Hai2dA == null)
        {
            kn.Hai2dA = TrongDuAn(kn.A, () => _hex2d);
            kn.Hai2dB = TrongDuAn(kn.B, () => _hex2d);
            // If either side has no 2D view, the link is abandoned and retried on the next call.
            if (kn.Hai2dA == null || kn.Hai2dB == null) { kn.Hai2dA = kn.Hai2dB = null; return; }
            kn.Cuon2dA = () => CanCuon2d(kn, true); kn.Cuon2dB = () => CanCuon2d(kn, false);
            kn.Hai2dA.DauDoi += kn.Cuon2dA; kn.Hai2dA.ZoomDoi += kn.Cuon2dA;
            kn.Hai2dB.DauDoi += kn.Cuon2dB; kn.Hai2dB.ZoomDoi += kn.Cuon2dB;
        }
        CanCuon2d(kn, ReferenceEquals(_duAn, kn.A));
    }

    private void CanCuon2d(KetNoiDuAn kn, bool tuA)
    {
        if (_dangCan2d || !ReferenceEquals(_ketNoi, kn) || kn.Hai2dA == null || kn.Hai2dB == null)
            return;
        if (TrongDuAn(kn.A, () => _hexMode) != 1 || TrongDuAn(kn.B, () => _hexMode) != 1) return;
        var (sticky, delta) = TrongDuAn(kn.A, () => (_cmpSticky is not { Checked: false }, _delta));
        if (!sticky)
        {
            if (_lenhNoiDangDoi == 0) TrongDuAn(kn.A, () => OffsetTheo2dBoTick(kn));
            return;
        }
        var moi = tuA ? kn.Hai2dA : kn.Hai2dB;
        var cu = tuA ? kn.Hai2dB : kn.Hai2dA;
        _dangCan2d = true;
        try
        {
            TrongDuAn(kn.A, () => CanCachXemKhiCuon(tuA ? kn.HexA : kn.HexB,
                tuA ? kn.HexB : kn.HexA));
            if (cu.ZoomX != moi.ZoomX) cu.ZoomX = moi.ZoomX;
            if (cu.ZoomYThat != moi.ZoomYThat) cu.DatZoomYHienGiuDay(moi.ZoomYThat);
            // Example: with delta 0x40, A at 0x10 moves B to 0x50. B at 0x10 would move A to
            // -0x30, which is clamped to 0.
            cu.CuonToi(Math.Max(0, moi.DauOff + (tuA ? delta : -delta)));
        }
        finally { _dangCan2d = false; }
    }

    /// <summary>Khi đã tách, lấy chênh lệch giữa hai khung 2D làm offset so sánh
    /// mới nếu hai file vẫn giao nhau ở chênh lệch đó.</summary>
    private void OffsetTheo2dBoTick(KetNoiDuAn kn)
    {
        if (_cmpB == null || kn.Hai2dA == null || kn.Hai2dB == null) return;
        long lech = kn.Hai2dB.DauOff - kn.Hai2dA.DauOff;
        if (lech == _delta || MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, lech) <= 0) return; // không giao → để tách
        _cmpShare = -1;
        DatOffset(lech, true);
    }

    /// <summary>Cặp dự án đang nối, nếu có.</summary>
    internal (DuAnMo A, DuAnMo B)? CapDangNoi => _ketNoi is { } kn ? (kn.A, kn.B) : null;

    /// <summary>Các dự án khác đang mở có dữ liệu, trừ dự án làm việc.</summary>
    private System.Collections.Generic.List<DuAnMo> CacDuAnNoiDuoc()
        => _cacDuAn.Where(d => !ReferenceEquals(d, _duAn) && TrongDuAn(d, () => _pr?.Image?.Length > 0)).ToList();

    /// <summary>Bật/tắt nối cửa sổ: đang nối thì ngắt, chưa thì nối (Shift bỏ qua hộp chọn).</summary>
    internal void DoCompareLive()
    {
        if (_ketNoi != null && DangNoi(_duAn))
        { var kn = _ketNoi; TrongDuAn(kn.A, CloseCompare); Bao("Connect windows: disconnected."); return; }
        NoiCuaSo(ModifierKeys.HasFlag(Keys.Shift)); // Shift: nối thẳng với đối tác lần trước
    }

    /// <summary>Nối dự án làm việc với một dự án khác đang mở. Khi bỏ qua hộp và
    /// đối tác lần trước vẫn mở, nối thẳng theo cấu hình đã lưu; nếu không tìm
    /// được vùng theo cấu hình thì báo và dùng cách offset mặc định.</summary>
    internal void NoiCuaSo(bool boQuaHop)
    {
        if (_pr == null || _pr.Image == null || _pr.Image.Length == 0)
        { _wb.Log("No file is open — nothing to compare."); return; }
        var khac = CacDuAnNoiDuoc();
        if (boQuaHop && DoiTacLanTruoc(khac) is { } cu)
        {
            var c = CauHinh.HienTai; // mở thẳng, không qua hộp nối
            long? soOset = OffsetNoi(cu, c.NoiCachOffset, c.NoiByteTruoc, c.NoiByteSau);
            if (!soOset.HasValue)
            {
                BaoKhongThayVung();
                // Falls back to offset method 3 with no bytes before or after.
                soOset = OffsetNoi(cu, 3, 0, 0);
            }
            NoiTheoLuaChon(_duAn, cu, soOset.GetValueOrDefault(), c.NoiSoTrai, c.NoiSoPhai);
            return;
        }
        MoHopNoi(khac);
    }

    /// <summary>Đối tác của lần nối gần nhất, nếu nó vẫn còn trong danh sách nối được.</summary>
    private DuAnMo DoiTacLanTruoc(System.Collections.Generic.List<DuAnMo> khac)
    {
        if (_noiLanTruoc is not { } cap || cap.Item1 == null || cap.Item2 == null) return null;
        var (a, b) = cap;
        // If the working project is in neither slot, b is used.
        var doiTac = ReferenceEquals(_duAn, a) ? b : ReferenceEquals(_duAn, b) ? a : b;
        return khac.Contains(doiTac) ? doiTac : null;
    }

    /// <summary>Dòng mô tả bên nối: xe, version đang mở, phần mềm và tên tệp.</summary>
    private string DongGocNoi()
    {
        string tep = _tt?.TenFile ?? Path.GetFileName(_pr?.Path ?? "");
        string xe = _tt is { Xe.Length: > 0 } ? _tt.Xe : tep;
        string pm = _tt?.PhanMem ?? "";
        return xe + " (" + VersionNoi() + ")" + (pm.Length > 0 ? " (" + pm + ")" : "")
            + (xe != tep && tep.Length > 0 ? ", " + tep : "");
    }

    /// <summary>Tên xe (hoặc tên tệp) kèm phần mềm.</summary>
    private string TenDuAnNoi()
    {
        string tep = _tt?.TenFile ?? Path.GetFileName(_pr?.Path ?? "");
        return (_tt is { Xe.Length: > 0 } ? _tt.Xe : tep) + " (" + _tt?.PhanMem + ")";
    }

    private string VersionNoi() => _tt?.VersionDangMo ?? "Original";

    /// <summary>Có version đứng trước version đang mở.</summary>
    private bool CoVersionTruoc() => _pr is { Versions.Count: > 1 } && ChiSoVersionDangMo() > 0;

    /// <summary>Chỉ số version cha của version đang mở, -1 nếu không xác định được.</summary>
    private int ChiSoVersionCha() => VersionCha(_pr?.Versions.Select(v => v.Name).ToArray(), ChiSoVersionDangMo());

    /// <summary>Tìm version cha theo tên không cần OlsProject, để kiểm unit được:
    /// tên không có <c>\</c> có cha là "Original" (chỉ một, ở đầu), tên có <c>\</c>
    /// có cha là version duy nhất mang đúng phần thư mục.</summary>
    internal static int VersionCha(string[] names, int current)
    {
        // Returns -1 when the index is out of range or is 0; index 0 has no parent. Example: names
        // {"Original","A","A\B"}, current 2 gives 1, current 1 gives 0.
        if (names is null || current <= 0 || current >= names.Length)
            return -1;
        string name = names[current];
        // A blank or duplicated name cannot identify one version, so no parent is reported.
        if (string.IsNullOrWhiteSpace(name) || names.Count(n => n == name) != 1)
            return -1;
        var parts = name.Split('\\');
        // A name with an empty segment, such as "A\\B" or "\A", is rejected rather than matched
        // against a blank folder.
        if (parts.Any(string.IsNullOrWhiteSpace)) return -1;
        // A top-level name's parent is index 0, and only when index 0 is "Original" and that name
        // occurs exactly once.
        if (parts.Length == 1) return names[0] == "Original" && names.Count(n => n == "Original") == 1 ? 0 : -1;
        string thuMuc = string.Join("\\", parts, 0, parts.Length - 1);
        // The parent must be the only other entry whose name equals the folder part; zero or
        // several matches give -1.
        var cha = System.Linq.Enumerable.Range(0, names.Length).Where(i => i != current && names[i] == thuMuc).ToArray();
        return cha.Length == 1 ? cha[0] : -1;
    }

    private int ChiSoVersionDangMo()
        => _pr != null ? _pr.VersionMo < 0 ? _pr.Versions.FindIndex(v => v.Image == _pr.Image) : _pr.VersionMo : -1;
}
