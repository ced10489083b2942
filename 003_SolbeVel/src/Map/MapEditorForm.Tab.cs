/*
 * Autosaves open projects that have had unsaved changes for longer than the configured minutes. A
 * timer calls TuLuuLuot on each tick. Three per-project stores are shared: _tuLuuTu holds when a
 * project was first seen dirty, _tuLuuDau caches a change signature with its dirty flag, and
 * _tuLuuBoQua holds projects skipped after Cancel. TuTraLoiKhiLuu runs a save with every save-time
 * question answered in advance.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Tự lưu các project đang mở có thay đổi chưa lưu.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>
    /// Drops autosave state for a project after it is saved; the state is kept while the project
    /// still has unsaved changes.
    /// </summary>
    private void QuenTuLuuSauKhiLuu(DuAnMo project)
    {
        if (!_tuLuuTu.ContainsKey(project) && !_tuLuuDau.ContainsKey(project)
            && !_tuLuuBoQua.Contains(project))
            return;
        if (TrongDuAn(project, () => CoDoiChuaLuu)) return;
        _tuLuuTu.Remove(project);
        _tuLuuDau.Remove(project);
        _tuLuuBoQua.Remove(project);
    }

    /// <summary>Giờ hiện tại dùng cho tự lưu; có thể thay qua GioTuLuuThay.</summary>
    private DateTime GioTuLuu => GioTuLuuThay?.Invoke() ?? DateTime.Now;

    /// <summary>Bật/tắt đồng hồ tự lưu theo cấu hình hiện tại.</summary>
    internal void BatTuLuu()
    {
        // Turning autosave off also clears all three stores, so turning it on again starts every
        // count fresh.
        if (!BeltaNix.App.CauHinh.HienTai.TuLuu) { _dongHoTuLuu?.Stop(); _tuLuuTu.Clear(); _tuLuuDau.Clear(); _tuLuuBoQua.Clear(); return; }
        if (_dongHoTuLuu is not null) { _dongHoTuLuu.Start(); return; }
        // Each tick only runs a pass; the minute threshold is checked inside TuLuuLuot.
        _dongHoTuLuu = new System.Windows.Forms.Timer { Interval = NGUONG_MAP };
        _dongHoTuLuu.Tick += (_, _) => TuLuuLuot();
        _dongHoTuLuu.Start();
    }

    internal bool DangCoHopModal()
    {
        // Any open modal form counts; failing that, a disabled root window (GA_ROOT = 2) counts,
        // since a native modal dialog disables its owner.
        if (Application.OpenForms.Cast<Form>().Any(f => !f.IsDisposed && f.Modal)) return true;
        if (!IsHandleCreated || IsDisposed) return false;
        var chu = GetAncestor(Handle, 2u); // GA_ROOT
        return chu != IntPtr.Zero && !IsWindowEnabled(chu);
    }

    internal int TuLuuLuot()
    {
        var ha = BeltaNix.App.CauHinh.HienTai;
        // _dangTuLuu blocks a new pass while one is running, for example while its dialog is open.
        if (!ha.TuLuu || _dangTuLuu || IsDisposed) return 0;
        if (DangCoHopModal()) return 0;

        // Entries for projects that are no longer open are dropped.
        var conMo = new HashSet<DuAnMo>(_cacDuAn);
        foreach (var d in _tuLuuTu.Keys.Where(d => !conMo.Contains(d)).ToList()) _tuLuuTu.Remove(d);
        foreach (var d in _tuLuuDau.Keys.Where(d => !conMo.Contains(d)).ToList()) _tuLuuDau.Remove(d);
        _tuLuuBoQua.RemoveWhere(d => !conMo.Contains(d));
        var gio = GioTuLuu;
        var nguong = TimeSpan.FromMinutes(ha.TuLuuPhut);
        var cho = new List<DuAnMo>();
        foreach (var d in _cacDuAn)
        {
            // The cached dirty flag is reused while the signature is unchanged; otherwise
            // CoDoiChuaLuu is evaluated and cached. A clean project loses its timer and its skip
            // mark.
            if (!TrongDuAn(d, () =>
            {
                var dauNguyen = DauHieuChup();
                if (_tuLuuDau.TryGetValue(d, out var dau) && Equals(dau.Signature, dauNguyen))
                    return dau.OriginalEdited;
                var original = _pr is not null && CoDoiChuaLuu;
                _tuLuuDau[d] = (dauNguyen, original);
                return original;
            }))
            {
                _tuLuuTu.Remove(d);
                _tuLuuBoQua.Remove(d);
            }
            else if (!_tuLuuTu.TryGetValue(d, out var mocCho)) _tuLuuTu[d] = gio;
            else if (_tuLuuBoQua.Contains(d) || gio - mocCho < nguong) continue;
            else if (TrongDuAn(d, () =>
            {
                // Example: with TuLuuPhut 5 and a project first seen dirty at 10:00, a tick at
                // 10:04 passes it by. A tick at 10:05 re-reads its state and queues it if it is
                // still dirty.
                bool ai = _pr is not null && CoDoiChuaLuu;
                _tuLuuDau[d] = (DauHieuChup(), ai); return ai;
            })) cho.Add(d);
            else _tuLuuTu.Remove(d);
        }
        if (cho.Count == 0) return 0;

        _dangTuLuu = true;
        var duTruoc = _duAn; var daLuu = 0;
        try
        {
            if (ha.TuLuuHoi)
                using (var hop = new HopTuLuu(cho.Select(d => TrongDuAn(d, () =>
                {
                    string de = _tt?.DongGanDay ?? Path.GetFileName(CurrentPath ?? "") + " (Original)";
                    return (de, Path.GetFileName(CurrentPath ?? ""));
                })).ToList()))
                {
                    if ((HopTuLuuThay != null ? HopTuLuuThay(hop) : hop.ShowDialog(this)) != DialogResult.OK)
                    { // Cancel ⇒ bỏ qua các project này cho đến khi chúng được lưu
                        // Skipped projects are left alone until QuenTuLuuSauKhiLuu clears them
                        // after a save.
                        foreach (var d in cho) _tuLuuBoQua.Add(d);
                        _wb.Log($"Autosave: skipped {cho.Count} project(s) — they are left alone until they are saved.");
                        return 0;
                    }
                }
            foreach (var d in cho)
            {
                if (_cacDuAn.Contains(d))
                {
                    // Projects closed since they were queued are passed over; a project that
                    // became clean is recorded as clean.
                    KichHoatDuAn(d, true);
                    if (!CoDoiChuaLuu) { _tuLuuTu.Remove(d); _tuLuuDau[d] = (DauHieuChup(), false); continue; }
                    if (DoSave()) { daLuu++; _tuLuuTu.Remove(d); _tuLuuDau.Remove(d); }
                    else { _tuLuuTu[d] = GioTuLuu; _tuLuuDau.Remove(d); _wb.Log("Autosave: the project was not saved. It is offered again after the next interval."); Bao("Autosave: the project was not saved. It is offered again after the next interval."); }
                }
            }
            return daLuu;
        }
        finally
        {
            _dangTuLuu = false;
            // The project that was active before the pass is restored if it is still open.
            if (duTruoc is not null && _cacDuAn.Contains(duTruoc) && !ReferenceEquals(_duAn, duTruoc)) KichHoatDuAn(duTruoc, true);
        }
    }

    /// <summary>Chạy <paramref name="luu"/> với các câu hỏi khi lưu được trả lời sẵn,
    /// không hiện hộp thoại nào; trả về kết quả của nó.</summary>
    internal bool TuTraLoiKhiLuu(Func<bool> luu)
    {
        // The current hooks are saved here and restored in finally, even when luu throws.
        var versionCuTam = HopTenVersionMoiThay; var taoTam = HopTaoVersionMoiThay;
        var saoTam = ChonFileLuuThay; var hoiTam = HoiLoVanBanThay; var moiTam = HoiMatMapNgoaiThay;
        // The version-name dialog is answered OK with an empty name, and creating a new version is
        // answered Yes.
        HopTenVersionMoiThay = h => { h.Ten.Text = ""; return DialogResult.OK; };
        HopTaoVersionMoiThay = _ => DialogResult.Yes; // tạo version mới
        ChonFileLuuThay = () => null;             // không chọn file mới
        HoiLoVanBanThay = _ => false;
        HoiMatMapNgoaiThay = _ => DialogResult.Cancel;
        try { return luu(); }
        finally { HopTenVersionMoiThay = versionCuTam; HopTaoVersionMoiThay = taoTam; ChonFileLuuThay = saoTam; HoiLoVanBanThay = hoiTam; HoiMatMapNgoaiThay = moiTam; }
    }

    private void BaoKhongTuLuuDuoc(string viec)
    {
        string bao = viec + ": " + TenDuAnChuan + " could not be saved without a question (no file of its own yet, or maps that live only in this session) — MIROVIA Tune stays open. Save or close it, then shut down again.";
        _wb.Log("⚠ " + bao);
        Bao(bao);
    }
}
