using Buffer = System.Buffer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm
{
    void TimQuaThanh(KieuTim kieu, bool sangPhai)
    {
        if (!ApDungDungSai()) return;
        var kn = _ketNoi;
        // Searching from the connected B project first switches to A, so _pr and _hex refer to A.
        if (kn != null && kn.B == _duAn) KichHoatDuAn(kn.A, bamVaoThanh: true);
        var huong = sangPhai ? "► " : "◄ ";
        if (_cmpB == null || _pr?.Image == null)
        { CompareWarn($"{huong}Find: no second window is connected — nothing to search."); return; }

        var v = LapViecTim(kieu, sangPhai);
        if (v.LyDo != null) { CompareWarn($"{huong}Find: {v.LyDo}"); return; }

        MapCompare.FindHits hits;
        var oldCursor = Cursor; Cursor = Cursors.WaitCursor;
        try { hits = ChayViecTim(v, Tol()); }
        finally { Cursor = oldCursor; }

        // Không có độ dài riêng từng kết quả: gộp kết quả gốc vào danh sách chính.
        if (hits.Ok && hits.AtGoc.Count > 0 && hits.Dai == null)
        {
            // With no per-result lengths, both lists can safely be merged into one sorted,
            // distinct list, so the step arrows and the result bar walk every result.
            hits.At = hits.At.Concat(hits.AtGoc).Distinct().OrderBy(p => p).ToList();
            hits.AtGoc = new List<long>();
        }
        _hits = hits; _hitAt = -1;
        if (!hits.Ok) { _cmpFindLbl.Text = "none (search failed)"; DatThanhKetQua(0, -1); CompareWarn($"{huong}Find: {hits.Why}"); return; }
        if (hits.At.Count == 0)
        { _cmpFindLbl.Text = "none"; DatThanhKetQua(0, -1);
          CompareWarn($"{huong}Find: nothing found in the {(sangPhai ? "right" : "left")} project" + (kieu <= KieuTim.Map && Tol() > 0 ? $" at {Tol()}% tolerance" : "") + " — the Offset is unchanged."); return; }

        // The starting result is the one whose offset is nearest the current Δ. On a tie, the
        // earlier position wins because the comparison is strict.
        var bestIdx = 0; var bestGap = long.MaxValue;
        for (var i = 0; i < hits.At.Count; i++)
        {
            var off = OffsetCuaKetQua(hits, i);
            var gap = Math.Abs(off - _delta);
            if (gap < bestGap) { bestGap = gap; bestIdx = i; }
        }
        ApKetQua(bestIdx);
        _wb.Log($"{huong}Find ({kieu}): {hits.At.Count}{(hits.Capped ? "+" : "")} result(s), Offset {DeltaText(_delta)}  [{hits.Ms:0.0} ms]");
    }

    /// <summary>Lập sẵn việc tìm cho một lệnh Find; tìm theo Id/tên thì ra kết quả ngay.</summary>
    ViecTim LapViecTim(KieuTim kieu, bool sangPhai, (byte[] Nguon, byte[] Dich)? goc = null)
    {
        var v = new ViecTim { SangPhai = sangPhai };
        var nh = sangPhai ? _hex : _hex2;   // hướng Find đi theo chính mũi tên nhấn
        var nk = sangPhai ? _hex2 : _hex;
        var nguon = sangPhai ? _pr.Image : _cmpB.Image;
        var dich = sangPhai ? _cmpB.Image : _pr.Image;
        var huong = sangPhai ? "left" : "right";       // cửa sổ nguồn

        if (kieu is KieuTim.CungId or KieuTim.CungTen or KieuTim.Map)
        {
            var cur = nh.MapTaiConTro;
            if (cur is null) { v.LyDo = $"the cursor of the {huong} window is not inside a registered map."; return v; }

            if (kieu == KieuTim.Map)
            {   // khối map
                v.S = cur.Addr; v.N = cur.ByteLen;
                v.Elem = cur.Bit ? 1 : cur.Elem; v.Be = cur.Be; v.Dau = cur.Signed;
                v.Nguon = nguon; v.Dich = dich;
                return DuLieuTim(v, sangPhai, goc);
            }
            var maId = kieu == KieuTim.CungId;
            var ten = maId ? cur.IdName : cur.Name;
            if (string.IsNullOrEmpty(ten)) { v.LyDo = $"map \"{cur.Name}\" has no {(maId ? "Id" : "name")} to search for."; return v; }
            var h = new MapCompare.FindHits { Ok = true, Len = cur.ByteLen, Dai = new(), Nguon = cur.Addr, SangPhai = sangPhai };
            // Only entries with a zero second field are matched; the same filter is applied when
            // building MapDich.
            foreach (var (m, kh) in nk.MapVe)
                if (kh == 0 && string.Equals(maId ? m.IdName : m.Name, ten, StringComparison.Ordinal))
                { h.At.Add(m.Addr); h.Dai.Add(m.ByteLen); if (h.At.Count >= 200) { h.Capped = true; break; } }
            v.KetQuaSan = h;
            return v;
        }

        if (kieu <= KieuTim.QuanhConTroTrongMap)
        {   // hai mũi tên ngữ cảnh: dựng từ cursor + Noise
            var cur = nh.CursorOffset;
            // The context window runs from NoiByteTruoc before the cursor to NoiByteSau after it,
            // clipped at 0 and at the image end. N is never negative.
            v.S = Math.Max(0, cur - BeltaNix.App.CauHinh.HienTai.NoiByteTruoc);
            v.N = (int)Math.Max(0, Math.Min(nguon.Length, cur + BeltaNix.App.CauHinh.HienTai.NoiByteSau) - v.S);
        }
        else
        {   // vùng chọn; không chọn thì lấy một ô tại cursor
            // A selection is limited to 500 cells to bound the scan.
            long soToi = 500L * nh.Elem;
            if (nh.VungChon is null) { v.S = nh.CursorOffset; v.N = nh.Elem; }
            else if (!nh.VungLienMach(out v.S, out v.N)) { v.LyDo = "searching for a selection needs a consecutive range — set Selection mode to Consecutive and select again."; return v; }
            v.N = (int)Math.Min(v.N, soToi);
        }
        v.Elem = nh.Elem; v.Be = nh.Be; v.Dau = nh.Signed;
        v.Nguon = nguon; v.Dich = dich;
        if (kieu is KieuTim.VungChonTrongMap or KieuTim.QuanhConTroTrongMap)
            v.MapDich = nk.MapVe.Where(x => x.Item2 == 0).Select(x => x.Item1).ToList();
        return DuLieuTim(v, sangPhai, goc);
    }

    /// <summary>Ráp phần Versions/Original cho một lệnh Find — dùng chung cho mũi tên và
    /// nút tự tìm.</summary>
    ViecTim DuLieuTim(ViecTim v, bool sangPhai, (byte[] Nguon, byte[] Dich)? goc)
    {
        {
            var cfg = BeltaNix.App.CauHinh.HienTai;
            v.DungVersion = cfg.NoiTimVersion;
            if (cfg.NoiTimOriginal)
            {
                var (g1, g2) = goc ?? GocHaiBen();
                v.NguonGoc = sangPhai ? g1 : g2;
                v.DichGoc = sangPhai ? g2 : g1;
            }
            // With neither source ticked, a reason is set so ChayTuTim skips the job and the
            // button turns grey.
            if (!v.DungVersion && v.NguonGoc is null)
                v.LyDo = "Search function uses: neither Original nor Version is ticked (View ▸ Connect windows, Select connection window).";
        }
        return v;
    }

    /// <summary>Ảnh gốc hai file cho Search; thiếu bản gốc thì dùng ảnh thường.</summary>
    (byte[] Nguon, byte[] Dich) GocHaiBen()
    {
        // Each side falls back from the original image to the normal image.
        var a = _pr.Original ?? _img?.Original ?? _pr.Image;
        var kn = _ketNoi;
        var b = kn != null && kn.A == _duAn
            ? TrongDuAn(kn.B, () => _pr?.Original ?? _img?.Original ?? _pr?.Image)
            : null;
        return (a, b ?? _cmpB.Original ?? _cmpB.Image);
    }

    /// <summary>Quét lấy kết quả cho một lệnh — chỉ đụng dữ liệu của lệnh mình; chạy ngay
    /// hay nền cũng qua đây.</summary>
    static MapCompare.FindHits ChayViecTim(ViecTim v, int tol)
    {
        // Name and Id jobs already carry their results and skip scanning.
        if (v.KetQuaSan is not null) return v.KetQuaSan;
        // Kết quả phải nằm trọn trong một map của cửa sổ đích.
        Func<long, bool>? chan = null;
        if (v.MapDich is { } md)
        {
            var dai = v.N;
            // A hit counts only if the whole searched length fits inside one target map. The check
            // uses the search length, not each map's own length.
            chan = p => md.Any(tm => p >= tm.Addr && p + dai <= (long)tm.Addr + tm.ByteLen);
        }
        var chinh = v.DungVersion ? MapCompare.FindBlock(v.Nguon, v.S, v.N, v.Dich, tol, v.Elem, v.Be, v.Dau, chan) : null;
        var goc = v.NguonGoc is { } g1 && v.DichGoc is { } g2 ? MapCompare.FindBlock(g1, v.S, v.N, g2, tol, v.Elem, v.Be, v.Dau, chan) : null;
        MapCompare.FindHits h;
        if (chinh is not null && chinh.Ok)
        {   // trùng cả hai: chính thắng, gốc thêm phần lệch
            h = chinh;
            if (goc is not null && goc.Ok)
            {
                var da = new HashSet<long>(chinh.At);
                // Original hits that are already in the main list are dropped, so AtGoc holds only
                // positions seen by the original images alone.
                h.AtGoc = goc.At.Where(p => !da.Contains(p)).ToList();
            }
        }
        else if (goc is not null && goc.Ok)
        {   // chính hỏng thì gốc đứng ra
            // When only the original search works, every hit is moved to AtGoc. At stays empty,
            // which FindWithArrows then merges back if there are no lengths.
            h = goc; h.AtGoc = h.At; h.At = new();
        }
        else
        {   // không bên nào dùng được — giữ lỗi ưu tiên phía chính / thẻ rỗng
            h = chinh ?? goc ?? new MapCompare.FindHits { Ok = false, Why = "Nothing to search with." };
        }
        h.Nguon = v.S; h.SangPhai = v.SangPhai;
        return h;
    }

    /// <summary>Offset của một kết quả, cùng thước với Δ.</summary>
    static long OffsetCuaKetQua(MapCompare.FindHits k, int i) => OffsetCuaViTri(k, k.At[i]);

    static long OffsetCuaViTri(MapCompare.FindHits k, long p)
        => k.SangPhai ? p - k.Nguon : k.Nguon - p;

    /// <summary>Hẹn tự tìm: mỗi đổi cursor/delta đều hẹn lại 120 ms để gộp các lần đổi
    /// liên tiếp.</summary>
    void HenTuTim()
    {
        if (IsDisposed || Disposing) return;
        // Raising the counter makes any background result that is still running fail the lan check
        // in TuTimNen, so it is never applied.
        _tuTimLan++;               // lượt mới — bỏ kết quả của mọi luồng nền cũ
        var da = (_ketNoi != null && DangNoi(_duAn)) ? _ketNoi.A : _cmpB != null ? _duAn : null;
        if (da == null) return;
        _henTuTimChu = da;
        if (_henTuTim is null)
        {
            // A single timer is created and reused. Each call restarts it, so a burst of cursor or
            // Δ changes within 120 ms triggers one search.
            _henTuTim = new System.Windows.Forms.Timer { Interval = 120 };
            _henTuTim.Tick += (_, _) =>
            {
                _henTuTim.Stop();
                // The owner is cleared before the checks, so a tick that bails out cannot run
                // again for the same request.
                var chu = _henTuTimChu; _henTuTimChu = null;
                if (IsDisposed || chu is null || _dangTam > 0 || !_cacDuAn.Contains(chu)) return;
                TrongDuAn(chu, TuTimNen);
            };
            Disposed += (_, _) => _henTuTim.Dispose();
        }
        _henTuTim.Stop(); _henTuTim.Start();
    }

    /// <summary>Lệnh nào cần Find bây giờ? Toggle tắt hoặc thiếu ảnh → xóa sạch.</summary>
    (NutTim Nut, ViecTim Viec)[] LapTuTim()
    {
        CapNhatNutTuApTen();
        if (_nutTim is null) return null;
        if (_oTuTim?.Checked != true || _cmpB?.Image is null || _pr?.Image is null)
        { BoTuTim(); return null; }
        (byte[] Nguon, byte[] Dich)? goc = BeltaNix.App.CauHinh.HienTai.NoiTimOriginal
            ? GocHaiBen() : null;
        return _nutTim.Where(n => n is not null)
            .Select(n => (n, LapViecTim((KieuTim)n.Hang, n.SangPhai, goc))).ToArray();
    }

    static MapCompare.FindHits[] ChayTuTim((NutTim Nut, ViecTim Viec)[] ds, int tol)
        => ds.Select(x => x.Viec.LyDo == null ? ChayViecTim(x.Viec, tol) : null).ToArray();

    /// <summary>Áp kết quả tự tìm vào các nút.</summary>
    void ApTuTim((NutTim Nut, ViecTim Viec)[] ds, MapCompare.FindHits[] kq)
    {
        for (var i = 0; i < ds.Length; i++)
        {
            var nut = ds[i].Nut;
            nut.DaTim = true; nut.KetQua = kq[i];
            nut.LyDo = ds[i].Viec.LyDo ?? (kq[i] is { Ok: false } k ? k.Why : null);
        }
        ToMauTim();
        ApKetQuaDuyNhat();
    }

    /// <summary>Các nút tự áp cùng ra đúng một chỗ với cùng một Offset thì áp Offset đó;
    /// khác Offset, trùng Δ hiện tại hoặc không còn byte chồng nhau thì thôi.</summary>
    void ApKetQuaDuyNhat()
    {
        if (_nutTuApTim is null || _nutTim is null || _oTuTim?.Checked != true || _cmpB is null) return;
        var tra = (MapCompare.FindHits)null; long? off = null;
        OlsMap[] mapTa = null;
        foreach (var n in _nutTim)
        {
            if (n is null || !_nutTuApTim[n.Hang].Checked || !n.DaTim || n.LyDo != null) continue;
            var k = n.KetQua;
            if (k is null || !k.Ok || k.Capped) continue;
            // Take(2) is enough to tell whether exactly one position exists across both lists.
            // Capped results were skipped earlier because more hits might exist.
            var chung = k.At.Concat(k.AtGoc).Distinct().Take(2).ToList();
            if (chung.Count != 1) continue;
            var o = OffsetCuaViTri(k, chung[0]);
            // If two auto-apply buttons disagree on the offset, nothing is applied at all.
            if (off.HasValue && off.Value != o) return;
            off = o;
            if (n.Hang == 6)
            {   // tìm theo tên: ghi nhớ map ở cửa sổ nguồn
                (mapTa ??= new OlsMap[2])[n.SangPhai ? 0 : 1] = (n.SangPhai ? _hex : _hex2)?.MapTaiConTro;
            }
            var tk = k.At.IndexOf(chung[0]);
            var ghim = new MapCompare.FindHits
            {
                Ok = true, At = chung, Nguon = k.Nguon, SangPhai = k.SangPhai, Len = k.Len,
                Dai = k.Dai is not null && tk >= 0 ? [k.Dai[tk]] : null,
            };
            tra = ghim;
        }
        // Nothing is applied when the offset already equals Δ or would leave the two images with
        // no overlap.
        if (tra is null || off == _delta || MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, off.Value) <= 0) return;
        _hits = tra;
        ApKetQua(0);
        if (mapTa is not null) _mapTuApTen = mapTa;
        CapNhatNutTuApTen();
    }

    /// <summary>Ẩn/hiện nút tự áp theo tên tùy map đã ghi nhớ còn đúng chỗ con trỏ.</summary>
    void CapNhatNutTuApTen()
    {
        if (_nutTuApTim is null) return;
        // The remembered name-match maps become stale once the second file closes or the cursor
        // moves off either map. Then the name button shows again.
        if (_mapTuApTen is not null && _cmpB is null
            || _mapTuApTen is not null && (_mapTuApTen[0] is not null && _mapTuApTen[0] != _hex?.MapTaiConTro
                || _mapTuApTen[1] is not null && _mapTuApTen[1] != _hex2?.MapTaiConTro))
            _mapTuApTen = null;
        _nutTuApTim[6].Available = _mapTuApTen is null;
        if (_choNutTuApTen != null) _choNutTuApTen.Available = _mapTuApTen != null;
    }

    /// <summary>Tự tìm ngay trên luồng UI, không hẹn luồng nền.</summary>
    internal void TuTimNgay()
    {
        _tuTimLan++;
        var ds = LapTuTim();
        if (ds is not null) ApTuTim(ds, ChayTuTim(ds, Tol()));
    }

    void TuTimNen()
    {
        var lan = ++_tuTimLan;
        var ds = LapTuTim();
        if (ds is null) return;
        var yeu = _duAn;
        var tol = Tol();
        Task.Run(() =>
        {
            MapCompare.FindHits[] kq;
            try { kq = ChayTuTim(ds, tol); }
            catch (Exception) { return; }
            try
            {
                BeginInvoke(() =>
                {
                    // Results are applied only if this run is still the latest, the form is alive,
                    // nothing has paused it (_dangTam), and the project still exists.
                    if (lan != _tuTimLan || IsDisposed || _dangTam > 0 || !_cacDuAn.Contains(yeu)) return;
                    TrongDuAn(yeu, () => ApTuTim(ds, kq));
                });
            }
            catch (InvalidOperationException) { }   // đóng giữa chừng — chết theo form, yên
        });
    }

    /// <summary>Tô màu nút theo kết quả: Offset hiện tại là kết quả, chỉ gốc thấy, hoặc có
    /// kết quả khác; không tìm được vì lý do nào đó thì xám.</summary>
    void ToMauTim()
    {
        if (_nutTim is null) return;
        foreach (var nut in _nutTim)
        {
            if (nut is null) continue;
            // A reason makes the button grey even if an older result is still stored.
            var khuat = nut.DaTim && nut.LyDo != null;   // xám, mặc kệ có kq cũ
            Color? tim = null; var k = nut.KetQua;
            if (nut.DaTim && !khuat && k is not null)
            {
                var dungSo = k.At.Count > 0 || k.AtGoc.Count > 0;
                if (dungSo)
                {
                    var km = k.At.Any(p => OffsetCuaViTri(k, p) == _delta);
                    var kg = !km && k.AtGoc.Any(p => OffsetCuaViTri(k, p) == _delta);
                    tim = km ? NenOffsetLaKetQua : kg ? NenChiGoc : NenCoKetQua;
                }
            }
            nut.DatTrangThai(khuat,
                tim, khuat ? $"\r\n\r\nGrey: {nut.LyDo}" : null);
        }
    }

    /// <summary>Toggle tắt — xóa kết quả của mọi nút.</summary>
    void BoTuTim()
    {
        _tuTimLan++;
        if (_nutTim != null)
            foreach (var n in _nutTim)
                if (n is not null) { n.DaTim = false; n.KetQua = null; n.LyDo = null; }
        ToMauTim();
    }

    void DatThanhKetQua(int soKetQua, int i)
    {
        if (_thanhKetQua is null) return;
        var toi = Math.Max(0, soKetQua - 1);
        _thanhKetQua.Visible = soKetQua > 1;
        _thanhKetQua.Maximum = toi;
        // The bar is reversed, so result 0 sits at the maximum. A negative i puts the thumb on the
        // first result.
        _thanhKetQua.Value = i < 0 ? toi : toi - Math.Min(i, toi);
    }

    void ChonKetQuaTheoThanh()
    {
        var kn = _ketNoi;
        if (kn != null && kn.B == _duAn) KichHoatDuAn(kn.A, bamVaoThanh: false);
        if (_thanhKetQua is null || _hits is not { Ok: true, At.Count: > 0 }) return;
        // This inverts the reversed scale used by DatThanhKetQua.
        var i = _thanhKetQua.Maximum - _thanhKetQua.Value;
        if (i != _hitAt) ApKetQua(i);
    }

    void ApKetQua(int i)
    {
        var k = _hits;
        if (k is null || i < 0 || i >= k.At.Count || _cmpB is null) return;
        var off = OffsetCuaKetQua(k, i);
        if (MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, off) <= 0)
        {
            CompareWarn($"Result {i + 1}: Offset {DeltaText(off)} leaves no overlapping bytes — not applied.");
            return;
        }
        _hitAt = i; _cmpShare = -1;
        DatThanhKetQua(k.At.Count, i);
        // The counter marks this Δ change as coming from a result jump, for SetDelta.
        _lenhNoiDangDoi++;          // Δ đổi để tới được — SetDelta đừng hạ cờ bật tay
        try
        {
            if (off != _delta) SetDelta(off);
            ShowPage(0);
            var he = k.SangPhai ? _hex2 : _hex;   // hit thuộc cửa sổ vừa tìm
            // Result positions belong to the target window: right for a right search, left for a
            // left one. Per-result lengths take precedence over the block length.
            he.GotoOffset(k.At[i], k.Dai?[i] ?? k.Len);
        }
        finally { _lenhNoiDangDoi--; }
        _cmpFindLbl.Text = $"{i + 1} / {k.At.Count}{(k.Capped ? "+" : "")}";
        CompareWarn($"{(k.SangPhai ? "► " : "◄ ")}Find: result {i + 1} of {k.At.Count}{(k.Capped ? "+" : "")} at 0x{k.At[i]:X6} in the {(k.SangPhai ? "right" : "left")} project — Offset {DeltaText(off)}.");
    }

    void StepHit(int dir)   // mũi tên ◄ ►
    {
        if (_hits is not { Ok: true, At.Count: > 0 })
        { CompareWarn("No search result to step through — click a Find arrow first."); return; }
        // Stepping is clamped to the list ends and does not wrap.
        ApKetQua(Math.Max(0, Math.Min(_hits.At.Count - 1, _hitAt + dir)));
    }

    /// <summary>Copy all differences từ <c>_cmpB</c> vào file đang chỉnh — cả lô là một bước
    /// Ctrl+Z.</summary>
    /// <param name="confirm">True = hỏi YES/NO (nút Copy all); false = làm luôn.</param>
    internal void CopyDiffsFromB(bool confirm)
    {
        if (_cmpB is null || _pr?.Image is null)
        { CompareWarn("No second file is open — nothing copied."); _wb.Log("No second file is open."); return; }
        if (_hex.ShowOrig)
        { CompareWarn("Viewing the Original — turn off Org before copying. Nothing copied."); _wb.Log("Viewing the Original — turn off Org before copying."); return; }
        if (_cmpOverlap <= 0)
        { CompareWarn($"Δ = {DeltaText(_delta)} leaves no overlapping bytes between the two files — nothing to copy."); return; }
        if (_diffs.Count == 0)
        { CompareWarn($"The two files are identical in the {Fmt(_cmpOverlap)} overlap — nothing to copy."); return; }

        var plan = new List<(long HexTai, long OffsetCua, int Len)>();
        long tong = 0, loai = 0;
        var (lo, hi) = MienGiaoAnh(_pr.Image.Length, _cmpB.Image.Length, _delta);
        // chỉ chép trọn ô theo lưới của hex (Elem + RowBias)
        int elemPaste = _hex.Elem;
        // Phase of the cell grid, normalised into 0..Elem-1 even when RowBias is negative.
        // Example: Elem 4, RowBias -1 gives 3.
        long goc = ((_hex.RowBias % elemPaste) + elemPaste) % elemPaste;
        // Raise lo to the next cell boundary and lower hi to the previous one, so only whole cells
        // inside the overlap get copied. Example: Elem 4, phase 3, lo 5 moves up to 7.
        long d = ((lo - goc) % elemPaste + elemPaste) % elemPaste;
        if (d != 0) lo += elemPaste - d;
        hi -= ((hi - goc) % elemPaste + elemPaste) % elemPaste;
        foreach (var (p, len) in _diffs)
        {
            var s = Math.Max(lo, p);                      // địa chỉ HEX apply
            var phai = s + _delta;                        // địa chỉ file kia
            // The length is clipped to the aligned overlap, and any bytes cut off are counted in
            // loai so the message can report them.
            var con = Math.Min(hi, p + len) - s;
            if (con <= 0) { loai += len; continue; }
            if (con < len) loai += len - con;
            plan.Add((s, phai, (int)con)); tong += con;
        }
        if (plan.Count == 0)
        { CompareWarn($"No differing cells have a complete reference at Δ = {DeltaText(_delta)} — nothing copied."); return; }

        // lo2 and hi2 bound every planned area, so a single snapshot, buffer and raw write cover
        // the whole batch. That is why one Ctrl+Z undoes all of it.
        var lo2 = plan[0].HexTai; var hi2 = plan[^1].HexTai + plan[^1].Len;
        foreach (var (h, _, l) in plan) { lo2 = Math.Min(lo2, h); hi2 = Math.Max(hi2, h + l); }
        var ngoai = CatOutsideBytes(plan);
        var msg = $"Copy {plan.Count} differing areas ({Fmt(tong)}) from\r\n"
                + $"{Path.GetFileName(_cmpB.Path)}  at Δ = {DeltaText(_delta)}\r\n"
                + $"into the edited file, from {Disp(lo2)} to {Disp(hi2)}.\r\n\r\n"
                + (loai > 0 ? $"⚠ {loai} bytes belong to cells without a complete reference — not copied.\r\n" : "")
                + (ngoai > 0 ? $"⚠ {ngoai}/{tong} bytes fall outside the writable area of the Caterpillar file — they will be silently skipped on save.\r\n" : "")
                + $"\r\nImage size unchanged. Ctrl+Z undoes the whole batch in one step.\r\n\r\nContinue?";
        if (confirm && MessageBox.Show(this, msg, "Copy all differences",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        var before = _pr.Image.Length;
        SnapshotRaw((uint)lo2, (int)(hi2 - lo2));
        // The buffer starts as a copy of the current image over [lo2, hi2), so the gaps between
        // planned areas are written back unchanged.
        var buf = new byte[hi2 - lo2];
        Buffer.BlockCopy(_pr.Image, (int)lo2, buf, 0, buf.Length);
        foreach (var (h, phai, l) in plan)
            Buffer.BlockCopy(_cmpB.Image, (int)phai, buf, (int)(h - lo2), l);
        if (!GhiTho(lo2, buf)) return;          // không ghi được → dừng
        // GhiTho must leave the image length alone; the undo snapshot and AfterImageEdit both
        // assume the same range.
        if (_pr.Image.Length != before) throw new InvalidOperationException("Batch copy changed the image size — aborted.");
        if (_cur is not null)
        {
            UseVals(_cur.Read(_pr.Image));
            if (!_stale2d) RefreshCells();
        }
        AfterImageEdit((uint)lo2, (int)(hi2 - lo2));
        CompareWarn($"Copied {plan.Count} areas ({Fmt(tong)}). Ctrl+Z undoes the whole batch." + (loai > 0 ? $"  ⚠ {loai} bytes in incomplete cells skipped." : "") + (ngoai > 0 ? $"  ⚠ {ngoai}/{tong} bytes outside the writable area of the Cat file." : ""));
        _wb.Log($"⇦ Copy all differences: {plan.Count} areas · {Fmt(tong)} from {Path.GetFileName(_cmpB.Path)} ({DeltaText(_delta)}).  (Ctrl+Z undoes — one step)");
        if (loai > 0) _wb.Log($"   ⚠ {loai} bytes belong to cells without a complete reference; not copied.");
        if (ngoai > 0) _wb.Log($"   ⚠ {ngoai}/{tong} bytes fall outside the writable area of the Cat file.");
    }

    /// <summary>Số byte của kế hoạch chép nằm ngoài vùng ghi được của file Cat (0 nếu không
    /// phải file Cat).</summary>
    long CatOutsideBytes(List<(long HexTai, long OffsetCua, int Len)> plan)
    {
        var spans = CatSpans();
        if (spans is null) return 0;
        long ngoai = 0;
        foreach (var (h, _, l) in plan)
        {
            long trong = 0;
            foreach (var (dau, dai) in spans)
            {
                var tu = Math.Max(h, dau);
                var den = Math.Min(h + l, dau + dai);
                if (den > tu) trong += den - tu;
            }
            ngoai += l - trong;
        }
        return ngoai;
    }
}
