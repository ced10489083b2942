using SolbeVel.DinhDang;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    private static Color WoMapChu => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.MapAxis : Color.FromArgb(0, 255, 0);
    private static Color WoMapVach => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Line : Color.FromArgb(0, 255, 0);
    private static Color WoMapTieuDe => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.MapAxis : Color.FromArgb(96, 187, 96);
    private static Color WoMapDau => SolbeVel.MiroviaTheme.Data(Color.FromArgb(255, 0, 255));
    private static Color WoTieuDeOn => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Selection : Color.FromArgb(0, 120, 212);
    private static Color WoTieuDeOff => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Surface : Color.FromArgb(0, 64, 114);
    private static Color WoNutDongRe => SolbeVel.MiroviaTheme.Data(Color.FromArgb(196, 43, 28));
    private static Color DkBack => SolbeVel.MiroviaTheme.Data(Color.Black);
    private static Color DkPanel => SolbeVel.MiroviaTheme.Data(Color.FromArgb(14, 22, 19));
    private static Color DkLine => SolbeVel.MiroviaTheme.Data(Color.FromArgb(20, 32, 25));
    private static Color DkInk => SolbeVel.MiroviaTheme.Data(Color.FromArgb(124, 230, 160));
    private static Color DkMuted => SolbeVel.MiroviaTheme.Data(Color.FromArgb(78, 138, 102));
    private static Color DkCyan => SolbeVel.MiroviaTheme.Data(Color.FromArgb(88, 216, 230));
    private static Color DkMag => SolbeVel.MiroviaTheme.Data(Color.FromArgb(255, 111, 216));
    private static Color DkRed => SolbeVel.MiroviaTheme.Data(Color.FromArgb(255, 80, 80));
    private static Color DkTang => SolbeVel.MiroviaTheme.Data(Color.FromArgb(255, 128, 128));
    private static Color DkGiam => SolbeVel.MiroviaTheme.Data(Color.FromArgb(128, 128, 224));
    private static Color DkSelBg => SolbeVel.MiroviaTheme.Data(Color.FromArgb(30, 70, 120));
    private static Color DkWarn => SolbeVel.MiroviaTheme.Data(Color.FromArgb(232, 179, 74));

    /// <summary>The open project's path, or null.</summary>
    public string? CurrentPath => _pr?.Path;

    /// <summary>Swaps the two compared files' roles: file A becomes the compare file and file B the edited one — reopening
    /// both from disk, so needs file A's path; an unsaved project (or one opened from a package / in memory) has none,
    /// and the editor can't reopen it.</summary>
    private void SwapCompareRoles()
    {
        if (_cmpB == null) { _wb.Log("No second file is open."); return; }
        var a = _pr?.Path ?? _img?.Path; var b = _cmpB.Path;
        if (string.IsNullOrEmpty(a) || !File.Exists(a)) { MessageBox.Show(this, "The edited file has no path on disk (opened from a package / built in memory), so it cannot be reopened as the compare file.\r\n\r\nSave it to a file and try again.",
                "Swap A ↔ B", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (string.IsNullOrEmpty(b) || !File.Exists(b)) { MessageBox.Show(this, "File B is no longer found on disk.", "Swap A ↔ B", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // B's catalogue module and open version are recorded before B is reopened, so the reopened
        // file can be set back to what was being compared.
        var catBModule = _cmpB.Kind == "cat" ? _cmpB.CatModule : -1;
        var versionBhienTai = _cmpB.Project?.VersionMo ?? -1;
        LoadedImage? nap; HoSoOls? kq;
        try
        {
            nap = MoAnh(b, catBModule, CachGhepVung.BanSao, out kq);
            // B was shown in another version — open that version so the swap keeps what was compared.
            if (kq is not null && versionBhienTai >= 0 && versionBhienTai != kq.Du.VersionMo)
            {
                // Switching version replaces the image, so byte order is decided again and a new
                // LoadedImage is built from that version's data.
                OlsGhi.MoVersion(kq, versionBhienTai); Ols.DecideEndian(kq.Du);
                nap = new LoadedImage { Path = b, Kind = "ols", Image = kq.Du.Image, Original = kq.Du.Original, Project = kq.Du };
            }
        }
        catch (Exception ex) { FinishLoad(b, null, null, ex, false); return; }
        // These are the fallback values; the callback below replaces them once the load has
        // finished, so a save of A to another path is compared there.
        string aSoSanh = a; int versionASoSanh = _pr?.VersionMo ?? -1;
        // When FinishLoad does not finish, the method stops and no compare file is opened.
        if (!FinishLoad(b, nap, kq, null, true, () =>
        {
            // compare against where A was saved to, if it was saved elsewhere
            aSoSanh = _luuRa ?? a;
            versionASoSanh = _pr?.VersionMo ?? -1;
        })) return;
        _wb.Log($"↔ Swap: opened {Path.GetFileName(b)} as the edited file, {Path.GetFileName(aSoSanh)} as the compare file.");
        OpenCompare(aSoSanh, versionASoSanh);
    }

    private void UpdateConnectLabels()
    {
        if (_cmpConf == null) return;
        // Without a second file there is no overlap to report.
        if (_cmpB == null) { _cmpConf.Text = "—"; return; }          // no second file — the pane shows nothing else
        var lecVung = $"overlap {Fmt(_cmpOverlap)} / {Fmt(_pr!.Image.Length)}" +
                     (_cmpShare >= 0 ? $"\r\ndetect: {_cmpShare:P1} anchors agree" : "\r\nanchor confidence: not available");
        _cmpConf.Text = $"{Fmt(_cmpOverlap)} overlap";
        PaneTip.SetToolTip(_cmpConf, lecVung);
        _cmpDelta.ToolTipText = "Address offset: position in file B = position in file A + Δ. " +
                               "Valid signed hex applies while typing; Enter normalizes it. Right-click to search around the left cursor.\r\n" + lecVung;
        _cmpConf.AccessibleDescription = lecVung;
    }

    /// <summary>Zeroes the address offset; with sticky off it then re-activates the window that was active before the link.</summary>
    private void DatDeltaKhong()
    {
        // The active file is A of the connection while this form is connected; otherwise it is
        // this project only when a compare file B is open.
        var a = _ketNoi != null && DangNoi(_duAn) ? _ketNoi.A : _cmpB != null ? _duAn : null;
        if (a == null) return;                                       // the active file can't be identified
        var windowTruocThanhNoi = _vung?.NguonTruocThanhNoi;
        // The sticky flag is read on A's side, and the earlier window is restored only when it was
        // the connected B window.
        var zeroVaVungTruoc = _ketNoi != null && ReferenceEquals(windowTruocThanhNoi, _ketNoi.CuaSoB)
            && TrongDuAn(a, () => _cmpSticky?.Checked == false);
        TrongDuAn(a, () =>
        {
            if (_cmpB == null) return;
            // An offset of zero that leaves no overlap, e.g. file B shorter than nothing in
            // common, is refused and the current offset kept.
            if (MapCompare.Overlap(_pr!.Image.Length, _cmpB!.Image.Length, 0) <= 0) { CompareWarn("Offset = 0 leaves no overlapping bytes — unchanged."); return; }
            _cmpShare = -1;                         // the detection confidence no longer applies to the new offset
            if (DatOffsetNhapHoacKhong(0))
            { TraChuOffset(); CompareWarn(null); }
        });
        if (zeroVaVungTruoc) _vung?.KichHoat(windowTruocThanhNoi!);
    }

    /// <summary>Jumps to the previous (1) / next (2) / first (0) / last difference, then focuses side A (ben &lt; 0)
    /// or side B of the connection (ben &gt; 0).</summary>
    private void NhayKhacBiet(int cach, int ben)
    {
        if (_cmpB == null) return;
        if (cach == 1) StepDiff(-1);
        else if (cach == 2) StepDiff(1);
        else if (_cmpOverlap <= 0 || _diffs.Count == 0) StepDiff(1);
        else { _diffAt = cach == 0 ? 0 : _diffs.Count - 1; GotoDiff(_diffAt); }
        if (ben < 0) _hex.Focus();
        else if (ben > 0 && _ketNoi != null && ReferenceEquals(_ketNoi.A, _duAn))
        { var k = _ketNoi; KichHoatDuAn(k.B, raThanhPhu: true); k.HexB.Focus(); }
    }

    /// <summary>Opens the reference-version picker; for the right side the connected project B is activated first.</summary>
    private void ChonMocBen(int ben)
    {
        if (ben > 0)
        {
            if (_ketNoi == null || !ReferenceEquals(_ketNoi.A, _duAn)) { CompareWarn("The right side is an additionally opened file (read-only) — it has no reference version of its own."); return; }
            var k = _ketNoi; KichHoatDuAn(k.B, raThanhPhu: true);
        }
        MoChonMoc();
    }

    /// <summary>Copies the selection of the active window to the other connected project (the windows show the same rows:
    /// B = A + Δ). Without a connection, copying to the left takes the selection from file B.</summary>
    private void ChepVungQuaThanh(bool sangPhai)
    {
        var k = _ketNoi;
        // Working from B switches to A first, so the rest always runs with A as the active project
        // and the offset keeps its A→B sense.
        if (k != null && ReferenceEquals(k.B, _duAn)) KichHoatDuAn(k.A, raThanhPhu: true);
        if (k == null || !ReferenceEquals(k.A, _duAn))
        {
            if (!sangPhai) { CopySelectionFromB(); return; }
            CompareWarn("Copying to the right is only available when two open projects are connected (Connect windows) — an additionally opened file is read-only."); return;
        }
        if (!VungChonCuaSo(out var s, out var n)) return;
        // To the right the source is A at s; to the left the source is B at s + Δ, the same row
        // the user sees.
        MoChuyenVung(sangPhai ? k.A : k.B, sangPhai ? s : s + _delta, n, _hex.Elem, _hex.Be, _hex.Signed, sangPhai ? "► " : "◄ ", boHop: false);
    }

    private bool VungChonCuaSo(out long s, out long n) => VungChonCua(_hex, out s, out n);

    /// <summary>The selected range of a hexdump, or the cell under its cursor when nothing is selected; a non-consecutive
    /// selection is refused.</summary>
    private bool VungChonCua(HexView h, out long s, out long n)
    {
        s = n = 0;
        // A selection made of separate pieces is refused, since a transfer writes one run of
        // bytes.
        if (h.VungChon.HasValue && !h.VungLienMach(out _, out _))
        {
            CompareWarn("Transfer values needs a consecutive range — set Selection mode to Consecutive and select again. Nothing copied.");
            return false;
        }
        var (dau, dai) = h.Selection;
        // With no selection, the transfer covers one element at the cursor.
        if (dau < 0) { dau = h.CursorOffset; dai = h.Elem; }
        s = dau; n = dai;
        return n > 0;
    }

    /// <summary>Transfers the selection of one connected side to the other without asking: the maps it touches go as maps,
    /// otherwise the raw range.</summary>
    internal bool ChepKhongHop(DuAnMo? nguon)
    {
        var k = _ketNoi; if (k == null || nguon == null || (!ReferenceEquals(nguon, k.A) && !ReferenceEquals(nguon, k.B))) return false;
        var vaiA = ReferenceEquals(nguon, k.A); var mui = vaiA ? "► " : "◄ "; var h = vaiA ? k.HexA : k.HexB;
        // A connected side with no selection returns true: the request was handled and nothing was
        // changed.
        if (!h.VungChon.HasValue) return true;                          // no selection: nothing to transfer
        if (!VungChonCua(h, out var s, out var n)) return true;
        // A range that touches any registered map goes as whole maps; only a range touching none
        // goes as raw bytes.
        var mapDinh = h.MapChamDoan(s, s + n);                          // may be more than one map
        if (mapDinh.Count > 0) { ChuyenMapQuaThanh(nguon, mapDinh, mui, boHop: true); return true; }
        MoChuyenVung(nguon, s, n, h.Elem, h.Be, h.Signed, mui, boHop: true, hNguon: h);
        return true;
    }

    private void HoiLuaChonTuChep(CheckBox o)            // checkbox click: opens the options off it — a cancel reverts the checkbox
    {
        if (!o.Checked) return;                           // a plain off-click: nothing to configure
        using var h = new HopChuyenMap("Automatic copying via mouse: each selection made with the mouse is transferred to the other window with these settings.", _luaChuyenVung.Sao(), giaTri: true, chieu: DongChieuChuyen(), nguonCoOriginal: _pr?.Original != null);
        if ((HopChuyenMapThay?.Invoke(h) ?? h.ShowDialog(this)) == DialogResult.OK) _luaChuyenVung = h.LuaChon;
        else o.Checked = false;                           // cancel: the checkbox must not lie about the subscription
        PaneTip.SetToolTip(o, TipTuChep(_luaChuyenVung));
    }

    private void TuChepSauKeoChon(DuAnMo? nguon)
    {
        // The automatic-copy checkbox is read on A's side, where it lives.
        var k = _ketNoi; if (k == null || !TrongDuAn(k.A, () => _oTuChep != null && _oTuChep.Checked)) return;
        ChepKhongHop(nguon);
    }

    /// <summary>Transfer values from the keyboard, from either hexdump: the selection under THIS instance's cursor goes into the connected
    /// instance — with the last settings, or asked (the option box carries the direction too,
    /// so it doesn't matter which one is focused: left→right and right→left are reachable).</summary>
    private void TransferValuesTuPhim()
    {
        var k = _ketNoi;
        if (k == null || (!ReferenceEquals(k.A, _duAn) && !ReferenceEquals(k.B, _duAn)))
        { Bao("Transfer values — only while two projects are connected (View ▸ Connect windows)."); return; }
        if (_page != 0) { Bao("Transfer values works on a selection in the hexdump window."); return; }
        if (!VungChonCuaSo(out var s, out var n)) return;                                // no selection under the cursor — nothing
        MoChuyenVung(_duAn!, s, n, _hex.Elem, _hex.Be, _hex.Signed, ReferenceEquals(k.A, _duAn) ? "► " : "◄ ", boHop: false);
    }

    /// <summary>Captures the connection, both projects' source states and the offset; the returned check tells whether
    /// they are all still the same when the transfer is applied.</summary>
    private Func<bool> ChotCapChuyen(DuAnMo nguon)
    {
        // The check returned here is built before any dialog opens and run just before the apply,
        // so a connection, source state or offset that changed while the user was choosing options
        // stops the transfer.
        var k = _ketNoi;
        if (k == null || (!ReferenceEquals(nguon, k.A) && !ReferenceEquals(nguon, k.B))) return () => false;
        // Each value is read inside TrongDuAn, the project whose state it belongs to; _delta is
        // only held on A's side.
        var lech = TrongDuAn(k.A, () => _delta);                  // read once, on A's side (A holds _delta)
        var conA = TrongDuAn(k.A, () => ChotNguonXuat());          // A's source state
        var conB = TrongDuAn(k.B, () => ChotNguonXuat());          // B's source state
        // A different connection object counts as changed even when it links the same two
        // projects, because ReferenceEquals compares the object itself.
        return () => ReferenceEquals(_ketNoi, k) && conA() && conB()
                && TrongDuAn(k.A, () => _delta == lech);          // offset last
    }

    private bool KiemCapChuyen(Func<bool> conCap, string lenh)
    {
        if (conCap()) return true;
        CompareWarn($"{lenh}: the connected projects or offset changed. Open the transfer dialog again. Nothing transferred.");
        return false;
    }

    private void MoChuyenVung(DuAnMo nguon, long sNguon, long n, int elem, bool be, bool coDau, string mui, bool boHop = false, HexView? hNguon = null)
    {
        var k = _ketNoi; if (k == null || (!ReferenceEquals(nguon, k.A) && !ReferenceEquals(nguon, k.B))) return;
        // The snapshot is taken before the options dialog, so anything that changes while the
        // dialog is open is caught by KiemCapChuyen.
        var conCap = ChotCapChuyen(nguon);
        // The source pane is taken from the source instance, because the element width and float
        // flag checked below belong to that pane, not to this form.
        var h = hNguon ?? TrongDuAn(nguon, () => _hex);          // the source instance's own pane
        var lc = _luaChuyenVung.Sao();
        // Holding Shift, or calling without a dialog, reuses the last options as they are.
        if (!boHop && (ModifierKeys & Keys.Shift) == 0)
        {
            var (tenTrai, lechKia, dongChieu, coOri) = TrongDuAn(nguon, () => (TenDuAnKia(), LechSangKia(), DongChieuChuyen(), _pr?.Original != null));   // the destination's name and the offset towards it, read on the source's side
            using var h2 = new HopChuyenMap($"{n} bytes at {Disp(sNguon)} → {tenTrai},  Offset {DeltaText(lechKia)}", lc, giaTri: true, chieu: dongChieu, nguonCoOriginal: coOri);
            if ((HopChuyenMapThay?.Invoke(h2) ?? h2.ShowDialog(this)) != DialogResult.OK) return;
            lc = h2.LuaChon;
        }
        if (!KiemCapChuyen(conCap, "Transfer values")) return;
        // The options are kept only after the pair check passes, so a cancelled or refused
        // transfer leaves the previous choice in place.
        _luaChuyenVung = lc;                                      // remembered for the next transfer
        // Float cells can only be byte-copied; added difference and percentage use integer reads,
        // so they stop here before anything is written.
        if (h.SoThuc && lc.Kieu is (int)KieuChuyen.SoGiaTang or (int)KieuChuyen.PhanTram)
        { CompareWarn(mui + "Transfer values — editing floating point cells in the hexdump is not available yet. Nothing written."); return; }
        var cau = ChuyenVung(nguon, sNguon, n, elem, be, coDau, lc);
        CompareWarn(cau is null ? null : mui + cau);
        UpdateStatus(); CapNhatTieuDe();                  // the connected pair's edit message & dirty marks follow the apply
    }

    /// <summary>Transfers a value selection of the source project into the other connected project at the offset-shifted
    /// address: a byte copy (every cell, or only the cells changed against the source's Original), the source's change
    /// added to the destination's values, or the destination's values scaled by the source's ratio to its Original.
    /// Returns the outcome text, or the reason when nothing could be transferred.</summary>
    internal string? ChuyenVung(DuAnMo nguon, long sNguon, long n, int elem, bool be, bool coDau, LuaChonChuyen lc)
    {
        var k = _ketNoi; if (k == null || (!ReferenceEquals(nguon, k.A) && !ReferenceEquals(nguon, k.B))) return "Transfer values is only available while two projects are connected (View ▸ Connect windows).";
        if (lc.Kieu < (int)KieuChuyen.ByteMoiO || lc.Kieu > (int)KieuChuyen.PhanTram) return "Transfer values: Transfer nothing — nothing transferred.";
        if (n <= 0) return "Transfer values: nothing selected.";
        // An element width outside 1..4, or one that does not divide the length, falls back to
        // single bytes, e.g. n = 6 with elem = 4 becomes six 1-byte cells.
        if (elem < 1 || elem > 4 || n % elem != 0) elem = 1;
        // The offset lives on A's side, so it is read there once; A→B adds it and B→A subtracts
        // it, e.g. Δ = 0x100 maps A 0x4000 to B 0x4100 and B 0x4100 back to A 0x4000.
        var lech = TrongDuAn(k.A, () => _delta);
        var dich = ReferenceEquals(nguon, k.A) ? k.B : k.A;
        var sDich = ReferenceEquals(nguon, k.A) ? sNguon + lech : sNguon - lech;
        var what = $"selection {n} bytes ({TenKieu(lc.Kieu)})";
        byte[]? anhNguon = null, gocNguon = null; string tenNguon = "";
        TrongDuAn(nguon, () => { anhNguon = _pr?.Image; gocNguon = _pr?.Original; tenNguon = Path.GetFileName(_pr?.Path ?? ""); });
        if (anhNguon == null || sNguon < 0 || sNguon + n > anhNguon.Length) return $"{what}: lies outside the source image — nothing transferred.";
        // A source Original shorter than the selected range is dropped, so only byte copy can
        // still run; the modes that need Original then refuse below.
        if (gocNguon != null && sNguon + n > gocNguon.Length) gocNguon = null;                     // the source's Original ends sooner → treated as absent
        if (lc.Kieu != (int)KieuChuyen.ByteMoiO && gocNguon == null) return $"{what}: {TenKieu(lc.Kieu)} needs the Original version of the source project — it has none. Nothing transferred.";
        string? cau = null;
        TrongDuAn(dich, () =>    // the OTHER project's side: its image at the compare address
        {
            var anhDich = _pr?.Image;
            if (anhDich == null || sDich < 0 || sDich + n > anhDich.Length) { cau = $"{what}: lies outside the image of the other project at Offset {DeltaText(sDich - sNguon)} — nothing transferred."; return; }
            // The frame starts as a copy of the destination bytes, so cells the loop skips or
            // leaves unchanged are written back with their current value.
            var khung = new byte[n];
            Buffer.BlockCopy(anhDich, (int)sDich, khung, 0, (int)n);
            int boQua = 0;
            // The bound x + elem <= n leaves no partial trailing element; with the width check
            // above, n is always a whole number of elements here.
            for (int x = 0; x + elem <= n; x += elem)
            {
                var gia = Raw.Get(anhNguon, (int)(sNguon + x), elem, be, coDau);
                var goc = gocNguon == null ? 0 : Raw.Get(gocNguon, (int)(sNguon + x), elem, be, coDau);
                var hien = Raw.Get(anhDich, (int)(sDich + x), elem, be, coDau);
                switch (lc.Kieu)
                {
                    case (int)KieuChuyen.ByteMoiO:
                        // Without Original, gocNguon is null, so every cell counts as changed and
                        // is copied even when MoiO is off; the note at the end tells the user so.
                        if (!lc.MoiO && gocNguon != null && gia == goc) continue;   // unchanged cell: kept unless every cell is copied
                        Raw.Set(khung, x, elem, be, gia); break;
                    // Added difference: the source's change against its Original is added to the
                    // destination value and clamped to the element range, e.g. source 0x50→0x58
                    // with destination 0x40 gives 0x48.
                    case (int)KieuChuyen.SoGiaTang: Raw.Set(khung, x, elem, be, Raw.Clamp(hien + (gia - goc), elem, coDau)); break;
                    default:
                        // A cell whose Original is zero is counted and left at the destination's
                        // value rather than dividing by zero.
                        if (goc == 0) { boQua++; break; }                           // the source's Original = 0: there is no percentage
                        // Percentage: the destination is scaled by source/Original, e.g. source
                        // 120 over Original 100 with destination 50 gives 60, then clamped to the
                        // element range.
                        Raw.Set(khung, x, elem, be, Raw.Clamp(CatPhanTram((double)hien * gia / goc), elem, coDau)); break;
                }
            }
            // The whole frame goes through one ChepTuAnh call at the destination address, so the
            // transfer lands as a single write of n bytes.
            var nhom = new List<string> { ChepTuAnh(khung, tenNguon, sDich, n, -sDich, what) };
            if (lc.Kieu == (int)KieuChuyen.ByteMoiO && !lc.MoiO && gocNguon == null) nhom.Add("source has no Original — every cell is treated as changed (Even unchanged).");
            if (boQua > 0) nhom.Add($"{boQua} cell(s) skipped (source Original = 0, percentage cannot be computed).");
            cau = "Transfer values: " + string.Join("  ·  ", nhom.Where(x => !string.IsNullOrEmpty(x)));
        });
        return cau;
    }

    /// <summary>Copies the map under the cursor of one connected window into the other project: to the right from A,
    /// to the left from B. Without a connection, copying to the left takes the map from file B.</summary>
    private void ChepMapQuaThanh(bool sangPhai)
    {
        var k = _ketNoi;
        if (k != null && ReferenceEquals(k.B, _duAn)) KichHoatDuAn(k.A, raThanhPhu: true);
        if (k == null || !ReferenceEquals(k.A, _duAn))
        {
            if (!sangPhai) { CopyMapFromB(); return; }
            CompareWarn("Copying to the right is only available when two open projects are connected (Connect windows) — an additionally opened file is read-only."); return;
        }
        var mui = sangPhai ? "► " : "◄ ";
        var nguonTen = sangPhai ? k.A : k.B;        // the project whose map is under the cursor; the destination is the other one
        // The source map is found under the cursor of the window it comes from: the left pane for
        // a copy to the right, the right pane for a copy to the left.
        var mapDinh = MapChepQuaThanh(sangPhai ? k.HexA : k.HexB);
        if (mapDinh.Count == 0) { CompareWarn(mui + "Copy map: the cursor of the " + (sangPhai ? "left" : "right") + " window is not inside a registered map — nothing copied. Several maps: select them in Map selection, right-click ▸ Transfer selected maps…."); return; }
        ChuyenMapQuaThanh(nguonTen, mapDinh, mui, boHop: false);
    }

    /// <summary>Transfers one or several maps from the given connected project to the other, asking for the options
    /// unless Shift is held or boHop is set; the connection is re-checked before the apply.</summary>
    private void ChuyenMapQuaThanh(DuAnMo nguon, List<OlsMap> maps, string mui, bool boHop)
    {
        // _duAn is read before any TrongDuAn switch, so the options are saved on the form that was
        // active when the transfer started.
        var dich  = _duAn;       // the destination form
        var conCap = ChotCapChuyen(nguon);                          // captured before the dialog — re-checked at the apply
        var lc = _luaChuyen.Sao();
        if (!boHop && (ModifierKeys & Keys.Shift) == 0)
        {
            var mucHop = maps.Count == 1 ? $"Map \"{maps[0].Name}\"" : $"{maps.Count} maps";
            var (tenTrai, lechKia, dongChieu, coOri) = TrongDuAn(nguon, () => (TenDuAnKia(), LechSangKia(), DongChieuChuyen(), _pr?.Original != null));   // the destination's name and the offset towards it, read on the source's side
            using var h2 = new HopChuyenMap($"{mucHop} → {tenTrai},  Offset {DeltaText(lechKia)}", lc, giaTri: false, chieu: dongChieu, nguonCoOriginal: coOri);
            if ((HopChuyenMapThay?.Invoke(h2) ?? h2.ShowDialog(this)) != DialogResult.OK) return;
            lc = h2.LuaChon;
        }
        if (!KiemCapChuyen(conCap, "Transfer selected maps")) return;
        TrongDuAn(dich, () => _luaChuyen = lc);   // remembered on the destination
        var ghi = "";   // advisory text from the filtering pass
        // The maps are filtered and transferred on the source's side; when the filter leaves no
        // maps the result is null and only its note is shown.
        var cauNguon = TrongDuAn(nguon, () =>
        { var caMap = LocLechKhungChuyen(maps, out ghi);
          return caMap != null
              ? (caMap.Count == 1 ? ChuyenMap(caMap[0], lc) : ChuyenNhieuMap(caMap, lc)) + ghi
              : null; });
        CompareWarn($"{mui}{cauNguon ?? ghi}");
        UpdateStatus(); CapNhatTieuDe(); // the connected pair's edit message & dirty marks follow the apply
        CapNhatNutChepMap();
    }

    /// <summary>The map a window's cursor is inside, as a list — empty when there is none.</summary>
    private static List<OlsMap> MapChepQuaThanh(HexView h) { var m = h?.MapTaiConTro; return m != null ? new List<OlsMap> { m } : new List<OlsMap>(); }

    // The copy-map buttons are enabled, and their tooltips explain why not, by whether a map is under each cursor.
    private void CapNhatNutChepMap()
    {
        var k = _ketNoi;
        if (k?.NutMapTrai == null || k.NutMapPhai == null) return;
        // The left-pointing button copies from B, so it depends on the right pane's cursor, and
        // the right-pointing button on the left pane's.
        var traiXuat  = k.HexB?.MapTaiConTro != null;
        var phaiXuat = k.HexA?.MapTaiConTro != null;
        k.NutMapTrai.Enabled = traiXuat; k.NutMapPhai.Enabled = phaiXuat;
        k.NutMapTrai.ToolTipText  = TIP_CHEP_MAP_TRAI + (traiXuat  ? "" : $"\r\n\r\nGrey: the cursor of the {"right"} window is not inside a registered map. Several maps: select them in Map selection, right-click ▸ Transfer selected maps….");
        k.NutMapPhai.ToolTipText = TIP_CHEP_MAP_PHAI + (phaiXuat ? "" : $"\r\n\r\nGrey: the cursor of the {"left"} window is not inside a registered map. Several maps: select them in Map selection, right-click ▸ Transfer selected maps….");
    }
}
