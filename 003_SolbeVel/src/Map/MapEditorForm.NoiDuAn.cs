/*
 * Links two open projects so their hex views can be compared side by side, and keeps that link in
 * step with later edits. NoiHaiDuAn builds the KetNoiDuAn record in `_ketNoi` and hooks the
 * handlers on both hex views. BoNoiCuaA unhooks them and restores what the record saved. Reference
 * images for each side are built from the other side's bytes shifted by A's `_delta`, and edits
 * are copied into them. Per-project state is read and written only inside TrongDuAn, which runs a
 * callback with that project's fields current. The file ends with a debounced tree refresh for the
 * search box.
 */
using System.Drawing.Drawing2D;
using BeltaNix.App;
using SolbeVel;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>Một cửa sổ con trong Workbench cha.</summary>
internal sealed partial class MapEditorForm : Form {
    /// <summary>
    /// Walks the working order from its last entry backwards and returns the first project whose
    /// hex or map window matches. If no window matches, it falls back to the first project in the
    /// list, or null when the list is empty.
    /// </summary>
    private DuAnMo? CuaSoKhacGanNhat(List<DuAnMo> khac) {
        var thuTu = _vung?.ThuTuLamViec;
        if (thuTu != null) {
            for (int i = thuTu.Count - 1; i >= 0; i--) {
                CuaSoCon w = thuTu[i];
                DuAnMo? d = khac.FirstOrDefault(x => TrongDuAn(x, () => _wHex == w || _wMap == w));
                if (d != null) {
                    return d;
                }
            }
        }
        return khac.FirstOrDefault();
    }

    /// <summary>
    /// The value of cach selects the mode. Mode 0 gives no offset. Mode 2 gives the difference
    /// between the two cursors, and mode 3 the difference between the two top rows, each clamped at
    /// zero. Any other value searches the other project's original for the bytes around the cursor.
    /// The result is null when there is no other project, no hex view, or no match.
    /// </summary>
    private long? OffsetNoi(DuAnMo? b, int cach, int truoc, int sau) {
        if (b == null || _hex == null) {
            return null;
        }
        switch (cach) {
            case 0:
                return 0L;
            case 2:
                return _hex.CursorOffset - TrongDuAn(b, () => _hex?.CursorOffset ?? 0L);
            case 3:
                return Math.Max(0L, _hex.DauHangTren) - TrongDuAn(b, () => Math.Max(0L, _hex?.DauHangTren ?? 0L));
            default:
                long conTro = _hex.CursorOffset;
                byte[]? gocA = _pr?.Original ?? _img?.Original ?? _pr?.Image;
                byte[]? gocB = TrongDuAn(b, () => _pr?.Original ?? _img?.Original ?? _pr?.Image);
                long? lech = OffsetTuDongQuanhConTro(gocA, gocB, conTro, truoc, sau);
                if (!lech.HasValue) {
                    return null;
                }
                // The match position is where A's bytes sit in B, so it is negated to give the
                // offset value.
                return -lech.Value;
        }
    }

    /// <summary>
    /// Searches B for the window of A's bytes around the cursor. A negative before or after counts
    /// as zero, and the window is clipped to A. For example, cursor 100 with before and after of 16
    /// gives the window [84,116). If those bytes are found at 90 in B, the result is 6. The result
    /// is null if the cursor is outside A, the window is empty, or nothing matches.
    /// </summary>
    internal static long? OffsetTuDongQuanhConTro(byte[]? originalA, byte[]? originalB, long cursor, int before, int after) {
        if (originalA == null || originalB == null || cursor < 0L || cursor >= originalA.Length) {
            return null;
        }
        long tu = Math.Max(0L, cursor - Math.Max(0, before));
        long den = Math.Min((long)originalA.Length, cursor + Math.Max(0, after));
        if (den <= tu || den - tu > int.MaxValue) {
            return null;
        }
        long? cho = ChoKhopGanNhat(originalA, tu, (int)(den - tu), originalB);
        if (!cho.HasValue) {
            return null;
        }
        return cho.Value - tu;
    }

    /// <summary>
    /// Finds the start in b of a copy of a[s, s+n) that is closest to s. Position s is tried first,
    /// then positions alternate one step lower and one step higher, so on a tie the lower one wins.
    /// For example, with s=10 and matches at 8 and 12, the result is 8.
    /// </summary>
    internal static long? ChoKhopGanNhat(byte[]? a, long s, int n, byte[]? b) {
        // The bounds check below runs before any call, so every index read here stays inside both
        // arrays.
        bool Khop(long p) {
            for (int h = 0; h < n; h++) {
                if (b![p + h] != a![s + h]) {
                    return false;
                }
            }
            return true;
        }
        if (a == null || b == null || n <= 0 || s < 0L || s > (long)a.Length - n || n > (long)b.Length) {
            return null;
        }
        long cuoi = (long)b.Length - n;
        if (s <= cuoi && Khop(s)) {
            return s;
        }
        // lui starts no higher than the last valid start in b. The loop ends once both directions
        // have left the valid range.
        for (long lui = Math.Min(s - 1L, cuoi), toi = s + 1L; lui >= 0L || toi <= cuoi; lui--, toi++) {
            if (lui >= 0L && Khop(lui)) {
                return lui;
            }
            if (toi <= cuoi && Khop(toi)) {
                return toi;
            }
        }
        return null;
    }

    /// <summary>
    /// When the config has turned this message off, nothing is shown. When BaoKhongThayVungThay is
    /// set, it receives the page instead of the dialog being shown.
    /// </summary>
    private void BaoKhongThayVung() {
        if (CauHinh.HienTai.TatBaoKhongThayVung) {
            return;
        }
        var trang = new TaskDialogPage {
            Caption = "MIROVIA Tune",
            Text = "No area similar to the one around the cursor found in the other project.",
            Buttons = { TaskDialogButton.OK },
            DefaultButton = TaskDialogButton.OK,
            AllowCancel = true,
            Verification = new TaskDialogVerificationCheckBox(O_KHONG_HIEN_LAI, false),
        };
        if (BaoKhongThayVungThay != null) {
            BaoKhongThayVungThay(trang);
        } else {
            TaskDialog.ShowDialog(this, trang, TaskDialogStartupLocation.CenterOwner);
        }
        // Only a ticked checkbox changes the config. A copy of the current config is edited and
        // saved, so the live instance is not modified.
        if (trang.Verification?.Checked != true) {
            return;
        }
        CauHinh moi = CauHinh.HienTai.BanSao();
        moi.TatBaoKhongThayVung = true;
        CauHinh.Luu(moi);
    }

    /// <summary>
    /// The offset and references are applied only if the link now joins exactly a and b, because
    /// NoiHaiDuAn can return early without linking.
    /// </summary>
    private void NoiTheoLuaChon(DuAnMo a, DuAnMo b, long offsetHop, int soTrai, int soPhai) {
        NoiHaiDuAn(a, b);
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || kn.A != a || kn.B != b) {
            return;
        }
        TrongDuAn(a, () => SetDelta(-offsetHop));
        // The non-short-circuit | makes both sides apply their reference, even when the first
        // returns true.
        if (ApMocNoi(a, soTrai) | ApMocNoi(b, soPhai)) {
            FillTree();
        }
    }

    /// <summary>
    /// Value 0 clears the reference. Value 1 picks the version just before the open one, and value
    /// 2 picks the parent version. Any other value, or an index with no matching entry, returns
    /// false and leaves the side unchanged.
    /// </summary>
    private bool ApMocNoi(DuAnMo d, int so) {
        if (so != 0 && so != 1 && so != 2) {
            return false;
        }
        return TrongDuAn(d, () => {
            MocDoiChieu? moc = null;
            if (so == 1 || so == 2) {
                int i = so == 2 ? ChiSoVersionCha() : ChiSoVersionDangMo() - 1;
                moc = i >= 0 ? DanhSachMoc().FirstOrDefault(x => x.ChiSo == i) : null;
                if (moc is null) {
                    return false;
                }
            }
            // The link reference is cleared first so the reference chosen next takes effect.
            _mocNoi = null;
            DatMocDaChon(moc, null, 0L, 0);
            ApDungMoc();
            return true;
        });
    }

    /// <summary>
    /// Ignores null, identical, or unopened projects. Any earlier link is closed in its own A
    /// project first. The hex views are forced to mode 0 on both sides before B's image, view,
    /// window and file name are captured.
    /// </summary>
    internal void NoiHaiDuAn(DuAnMo? a, DuAnMo? b) {
        if (a == null || b == null || a == b || !_cacDuAn.Contains(a) || !_cacDuAn.Contains(b)) {
            return;
        }
        if (_ketNoi != null) {
            TrongDuAn(_ketNoi.A, CloseCompare);
        }
        KichHoatDuAn(a, true);
        if (CompareOpen) {
            CloseCompare();
        }
        LoadedImage? anhB = null;
        HexView? hexB = null;
        CuaSoCon? cuaSoB = null;
        string? tenB = null;
        TrongDuAn(b, () => {
            if (_cmpB != null) {
                CloseCompare();
            }
            if (_hexMode != 0) {
                DatCheDoHex(0, true, false);
            }
            anhB = _img;
            hexB = _hex;
            cuaSoB = _wHex;
            tenB = Path.GetFileName(_pr?.Path ?? "");
        });
        if (anhB?.Image == null || anhB.Image.Length == 0) {
            Bao("The other project has no data — cannot connect.");
            return;
        }
        if (_hexMode != 0) {
            DatCheDoHex(0, true, false);
        }
        // Keeps A's previous `_hex2` and B's view settings so BoNoiCuaA can put them back.
        var kn = new KetNoiDuAn {
            A = a,
            B = b,
            HexA = _hex,
            HexB = hexB!,
            CuaSoA = _wHex,
            CuaSoB = cuaSoB,
            Hex2CuaA = _hex2,
            CachXemB = CachXemHex.Chup(hexB!),
        };
        _ketNoi = kn;
        _hex2 = hexB;
        _cmpB = anhB;
        // Every handler checks that `_ketNoi` is still this record. A handler left over from an
        // older link therefore does nothing.
        kn.CuonB = () => {
            if (_ketNoi == kn) {
                TrongDuAn(kn.A, () => PushScroll(kn.HexB, kn.HexA));
            }
        };
        hexB!.Scrolled += kn.CuonB;
        BatSoSanh(anhB.Path, tenB, false);
        _vung?.GanThanhNoi(_cmpConnect, _wHex, Ui.Dp(this, RONG_THANH_NOI));
        // Places A's and B's windows next to each other with a 16 dp gap.
        _vung?.XepCanhNhau(_wHex, cuaSoB, Ui.Dp(this, 16));
        DatMocNoi(true);
        kn.NutMapTrai = _nutChepMapTrai;
        kn.NutMapPhai = _nutChepMapPhai;
        kn.ConTroDoi = () => {
            if (_ketNoi == kn) {
                CapNhatNutChepMap();
                CapNhatConTroPhu();
            }
        };
        kn.HexA.CursorMoved += kn.ConTroDoi;
        kn.HexB.CursorMoved += kn.ConTroDoi;
        kn.KeoChonA = () => {
            if (_ketNoi == kn) {
                TuChepSauKeoChon(kn.A);
            }
        };
        kn.KeoChonB = () => {
            if (_ketNoi == kn) {
                TuChepSauKeoChon(kn.B);
            }
        };
        kn.HexA.KeoChonXong += kn.KeoChonA;
        kn.HexB.KeoChonXong += kn.KeoChonB;
        CapNhatNutChepMap();
        CapNhatConTroPhu();
        _noiLanTruoc = (a, b);
        string tenA = _tt?.TieuDe ?? Path.GetFileName(_pr?.Path ?? "");
        _wb.Log("── Connect windows: " + tenA + "  ↔  " + tenB + " — each window uses its selected comparison reference.");
    }

    /// <summary>
    /// Uses the link's A when the active project is linked. Otherwise it uses the active project if
    /// it has a compare image, and returns false when neither applies. Without the sticky checkbox,
    /// scrolling is reported as on.
    /// </summary>
    internal bool DaoDinhCuonNoi() {
        DuAnMo? a = _ketNoi != null && DangNoi(_duAn) ? _ketNoi.A : _cmpB != null ? _duAn : null;
        if (a == null) {
            return false;
        }
        bool bat = TrongDuAn(a, () => {
            if (_cmpSticky == null) {
                return true;
            }
            _cmpSticky.Checked = !_cmpSticky.Checked;
            return _cmpSticky.Checked;
        });
        Bao(bat ? "Connect: on — the two windows scroll together (Shift+2)." : "Connect: off — each window scrolls on its own; Shift+2 turns it back on.");
        return true;
    }

    internal bool DaoTamDungTuPhim() {
        if (_ketNoi == null || !DangNoi(_duAn)) {
            return false;
        }
        DaoTamDungMoc();
        return true;
    }

    /// <summary>
    /// Returns a copy of nay in which each index i in the overlap holds kia[i+lech]. For example,
    /// with nay of 100 bytes, kia of 80 and lech 10, indices [0,70) take kia[10,80) and the rest
    /// keep nay's bytes.
    /// </summary>
    private static byte[] AnhMocNoi(byte[] nay, byte[] kia, long lech) {
        byte[] anh = (byte[])nay.Clone();
        long tu = Math.Max(0L, -lech);
        long den = Math.Min((long)nay.Length, kia.Length - lech);
        if (den > tu) {
            Buffer.BlockCopy(kia, (int)(tu + lech), anh, (int)tu, (int)(den - tu));
        }
        return anh;
    }

    /// <summary>
    /// Returns the overlap as a half-open range in this image's coordinates. It starts at max(0,
    /// -lech), or is (0,0) when the overlap length is zero.
    /// </summary>
    private static (long, long) MienGiaoAnh(long co, long coKia, long lech) {
        long giao = MapCompare.Overlap(co, coKia, lech);
        long tu = giao == 0L ? 0L : Math.Max(0L, -lech);
        return (tu, tu + giao);
    }

    /// <summary>
    /// Bytes outside the overlap stay zero here, unlike AnhMocNoi, which keeps this image's bytes.
    /// </summary>
    private static MocKetNoi TaoMocKetNoi(byte[] nay, byte[] kia, long lech) {
        (long, long) mien = MienGiaoAnh(nay.Length, kia.Length, lech);
        byte[] anh = new byte[nay.Length];
        if (mien.Item2 > mien.Item1) {
            Buffer.BlockCopy(kia, (int)(mien.Item1 + lech), anh, (int)mien.Item1, (int)(mien.Item2 - mien.Item1));
        }
        return new MocKetNoi(anh, mien);
    }

    /// <summary>
    /// A's reference holds B shifted by d, and B's holds A shifted by -d. When batDau is false,
    /// only sides that still have a reference are rebuilt, so a cleared side stays cleared.
    /// </summary>
    private void DatMocNoi(bool batDau) {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null) {
            return;
        }
        long d = TrongDuAn(kn.A, () => _delta);
        byte[]? anhA = TrongDuAn(kn.A, () => _pr?.Image);
        byte[]? anhB = TrongDuAn(kn.B, () => _pr?.Image);
        if (anhA == null || anhB == null) {
            return;
        }
        bool doi = false;
        TrongDuAn(kn.A, () => {
            if (batDau || _mocNoi != null) {
                _mocNoi = TaoMocKetNoi(anhA, anhB, d);
                ApDungMoc();
                doi = true;
            }
        });
        TrongDuAn(kn.B, () => {
            if (batDau || _mocNoi != null) {
                _mocNoi = TaoMocKetNoi(anhB, anhA, -d);
                ApDungMoc();
                doi = true;
            }
        });
        if (doi) {
            FillTree();
        }
    }

    private void BoMocNoi(KetNoiDuAn kn) {
        foreach (DuAnMo d in new[] { kn.A, kn.B }) {
            if (_cacDuAn.Contains(d)) {
                TrongDuAn(d, () => {
                    if (_mocNoi != null) {
                        _mocNoi = null;
                        ApDungMoc();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Captures the active window before toggling so that focus can return to it afterwards when it
    /// belongs to the link. Both sides reapply their reference so the paused state takes effect.
    /// </summary>
    private void DaoTamDungMoc() {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null) {
            CompareWarn("Pause is only available while two open projects are connected (Connect windows).");
            return;
        }
        CuaSoCon? dangDung = _vung?.NguonTruocThanhNoi ?? _vung?.DangLamViec;
        kn.TamDung = !kn.TamDung;
        foreach (DuAnMo d in new[] { kn.A, kn.B }) {
            TrongDuAn(d, ApDungMoc);
        }
        string message = kn.TamDung
            ? "Ref.Ver. ‖: each side temporarily uses its own Original. Click ‖ (or press Pause) again to restore the selected references."
            : "Ref.Ver.: the selected reference is active again in each window.";
        TrongDuAn(kn.A, () => {
            if (_nutTamDung != null) {
                _nutTamDung.Checked = kn.TamDung;
            }
            CompareWarn(message);
        });
        if (dangDung == kn.CuaSoA || dangDung == kn.CuaSoB) {
            _vung?.KichHoat(dangDung);
        }
        FillTree();
        Bao(message);
    }

    /// <summary>
    /// Mirrors an edit of [addr, addr+len) in the active project into the other side's reference,
    /// clipped to that reference's range. For example, with d=4 and an edit in A at 100 of length
    /// 2, B's reference range [104,106) receives A's bytes [100,102).
    /// </summary>
    private void CapNhatMocNoiSauSua(long addr, int len) {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || len <= 0 || kn.A != _duAn && kn.B != _duAn) {
            return;
        }
        bool laA = kn.A == _duAn;
        long d = laA ? _delta : TrongDuAn(kn.A, () => _delta);
        // The sign follows how DatMocNoi built the references: +d from A to B and -d from B to A.
        long lech = laA ? d : -d;
        byte[] nguon = _pr!.Image;
        bool doi = false;
        TrongDuAn(laA ? kn.B : kn.A, () => {
            MocKetNoi? moc = _mocNoi;
            if (moc is null) {
                return;
            }
            long tu = Math.Max(moc.Mien.Item1, addr + lech);
            long den = Math.Min(moc.Mien.Item2, addr + len + lech);
            if (den <= tu) {
                return;
            }
            Buffer.BlockCopy(nguon, (int)(tu - lech), moc.Anh, (int)tu, (int)(den - tu));
            doi |= CapNhatHienThiMocTheoVung(tu, den);
        });
        if (doi) {
            DemLaiThuMuc();
        }
    }

    /// <summary>
    /// Runs in the other project's context. It repaints the hex view and re-evaluates changed
    /// status for maps overlapping [tu, den). It then refreshes visible panes and the current map's
    /// graph, and reports whether any changed state moved.
    /// </summary>
    private bool CapNhatHienThiMocTheoVung(long tu, long den) {
        _hex.Invalidate();
        bool doi = false;
        foreach (OlsMap m in _pr!.Maps) {
            // Half-open overlap test: the map's range [Addr, Addr+ByteLen) meets [tu, den).
            if (tu < (long)m.Addr + m.ByteLen && den > (long)m.Addr) {
                doi |= IsChanged(m) ? _changed.Add(m) : _changed.Remove(m);
            }
        }
        doi |= DatHexKhac();
        foreach (MapPane p in _panes.Where(p => p.Filled && !p.Collapsed && p.Map != null
                     && tu < (long)p.Map.Addr + p.Map.ByteLen && den > (long)p.Map.Addr)) {
            RefreshPane(p);
        }
        if (_cur != null && tu < (long)_cur.Addr + _cur.ByteLen && den > (long)_cur.Addr) {
            ApMocDoThiMap();
        }
        return doi;
    }

    /// <summary>
    /// Acts only when the active project is the link's A. The connect bar is hidden and put back
    /// into the compare grid at column 2, row 0.
    /// </summary>
    private void BoNoiCuaA() {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || kn.A != _duAn) {
            return;
        }
        DatThanhNoiNgang(false);
        Control? thanh = _vung?.BoThanhNoi();
        if (thanh != null && _cmpGrid != null && !_cmpGrid.IsDisposed) {
            thanh.Visible = false;
            _cmpGrid.Controls.Add(thanh, 2, 0);
        }
        BoMocNoi(kn);
        // `_ketNoi` is cleared before the events are detached, so any handler fired in between
        // sees a stale link and does nothing.
        _ketNoi = null;
        kn.HexB.Scrolled -= kn.CuonB;
        if (kn.ConTroDoi != null) {
            kn.HexA.CursorMoved -= kn.ConTroDoi;
            kn.HexB.CursorMoved -= kn.ConTroDoi;
        }
        if (kn.KeoChonA != null) {
            kn.HexA.KeoChonXong -= kn.KeoChonA;
            kn.HexB.KeoChonXong -= kn.KeoChonB;
        }
        if (kn.Hai2dA != null) {
            kn.Hai2dA.DauDoi -= kn.Cuon2dA;
            kn.Hai2dA.ZoomDoi -= kn.Cuon2dA;
        }
        if (kn.Hai2dB != null) {
            kn.Hai2dB.DauDoi -= kn.Cuon2dB;
            kn.Hai2dB.ZoomDoi -= kn.Cuon2dB;
        }
        if (kn.Ba3dA != null) {
            kn.Ba3dA.XemDoi -= kn.Cuon3dA;
            kn.Ba3dA.DauDoi -= kn.Cuon3dA;
            kn.Ba3dB.XemDoi -= kn.Cuon3dB;
            kn.Ba3dB.DauDoi -= kn.Cuon3dB;
            kn.HexA.CursorMoved -= kn.Cuon3dA;
            kn.HexB.CursorMoved -= kn.Cuon3dB;
        }
        // -1 hides the mirrored cursor, matching CapNhatConTroPhu.
        kn.HexA.ConTroPhu = -1L;
        kn.HexB.ConTroPhu = -1L;
        kn.HexB.SetPeer(null, 0L);
        kn.CachXemB.TraLai(kn.HexB);
        kn.HexB.Invalidate();
        _hex2 = kn.Hex2CuaA;
        FillTree();
    }

    /// <summary>
    /// Closing the compare in A's context is the path used whenever d is one of the two linked
    /// projects.
    /// </summary>
    private void NgatNoiNeuLienQuan(DuAnMo? d) {
        if (d == null || !DangNoi(d)) {
            return;
        }
        TrongDuAn(_ketNoi!.A, CloseCompare);
    }

    /// <summary>
    /// The mirrored cursor, which is the active side's cursor plus its peer shift, is drawn only in
    /// the inactive side's hex view. It is not updated while `_dangTam` is above zero.
    /// </summary>
    private void CapNhatConTroPhu() {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || _dangTam > 0) {
            return;
        }
        bool bat = CauHinh.HienTai.ConTroPhuNoi;
        kn.HexB.ConTroPhu = bat && _duAn == kn.A ? kn.HexA.CursorOffset + kn.HexA.LechPeer : -1L;
        kn.HexA.ConTroPhu = bat && _duAn == kn.B ? kn.HexB.CursorOffset + kn.HexB.LechPeer : -1L;
    }

    /// <summary>
    /// A Shift-click in the other linked window sets the offset so that the clicked byte lines up
    /// with this side's cursor. For example, with A's cursor at 200 and a click in B at 230, d is
    /// 30. The offset is not set when the clicked view is not in mode 0, the click misses a byte,
    /// or the images would not overlap.
    /// </summary>
    internal bool ShiftBamHexKia(CuaSoCon? w, Point p) {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || _dangTam > 0 || w == null) {
            return false;
        }
        HexView hexNay, hexKia;
        if (_duAn == kn.A && w == kn.CuaSoB) {
            hexNay = kn.HexA;
            hexKia = kn.HexB;
        } else if (_duAn == kn.B && w == kn.CuaSoA) {
            hexNay = kn.HexB;
            hexKia = kn.HexA;
        } else {
            return false;
        }
        if (TrongDuAn(hexKia == kn.HexB ? kn.B : kn.A, () => _hexMode) != 0) {
            return false;
        }
        long o = hexKia.ODiemManHinh(p);
        if (o < 0L) {
            return false;
        }
        long d = hexKia == kn.HexB ? o - hexNay.CursorOffset : hexNay.CursorOffset - o;
        bool daDat = false;
        TrongDuAn(kn.A, () => {
            if (_cmpB == null || MapCompare.Overlap(_pr!.Image.Length, _cmpB.Image.Length, d) <= 0L) {
                return;
            }
            _cmpShare = -1d;
            SetDelta(d);
            CompareWarn("Shift+click: Offset " + DeltaText(d) + " (cursor positions of the two windows).");
            daDat = true;
        });
        if (!daDat) {
            return false;
        }
        hexKia.ConTroSauBam = o;
        CapNhatConTroPhu();
        return true;
    }

    /// <summary>
    /// Diff stepping runs from A, so a request from B first activates A.
    /// </summary>
    private bool NhayKhacBietTuB(int huong) {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || kn.B != _duAn) {
            return false;
        }
        KichHoatDuAn(kn.A, true);
        StepDiff(huong);
        return true;
    }

    /// <summary>
    /// After B changes, A's hex data and diff list are refreshed, because A compares against B's
    /// bytes.
    /// </summary>
    private void SauKhiSuaBenB() {
        KetNoiDuAn? kn = _ketNoi;
        if (kn == null || kn.B != _duAn) {
            return;
        }
        kn.HexA.RefreshData();
        TrongDuAn(kn.A, RefreshDiffs);
    }

    internal long LanDungCayMs {
        get => _lanDungCayMs;
        set => _lanDungCayMs = value;
    }

    internal bool DungCayDangHenChoTest => _henDungCay?.Enabled ?? false;

    /// <summary>
    /// Navigation keys apply any pending rebuild at once. Other keys only stamp the time used by
    /// OTimDoiChu.
    /// </summary>
    internal void OTimGoPhim(Keys phim) {
        if (phim is Keys.Tab or Keys.Enter or Keys.PageUp or Keys.PageDown or Keys.Up or Keys.Down) {
            DungCayDangHen();
            return;
        }
        _phimTimLuc = Environment.TickCount64;
    }

    /// <summary>
    /// Rebuilds at once when the last keystroke is 500 ms or more old, or when the last build took
    /// under 150 ms and the node count is under NGUONG_MAP. Otherwise the timer restarts on each
    /// change. For example, a keystroke 100 ms ago after a 300 ms build is deferred.
    /// </summary>
    private void OTimDoiChu() {
        if (!(Environment.TickCount64 - _phimTimLuc < 500L) || _lanDungCayMs < 150L && _node.Count < NGUONG_MAP) {
            FillTree();
            return;
        }
        if (_henDungCay == null) {
            _henDungCay = new System.Windows.Forms.Timer { Interval = HEN_DUNG_CAY_MS };
            _henDungCay.Tick += (s, e) => {
                _henDungCay.Stop();
                if (!IsDisposed && _tree != null && !_tree.IsDisposed) {
                    FillTree();
                }
            };
        }
        _henDungCay.Stop();
        _henDungCay.Start();
    }

    internal void DungCayDangHen() {
        if ((_henDungCay?.Enabled ?? false) && !IsDisposed) {
            FillTree();
        }
    }

    private void BoHenDungCay() {
        _henDungCay?.Stop();
    }

    /// <summary>
    /// Indexes the session list with the stored active index.
    /// </summary>
    internal string TenPhienDangDung {
        get {
            CauHinh ch = CauHinh.HienTai;
            return ch.Phien[ch.PhienDangDung].Ten;
        }
    }
}
