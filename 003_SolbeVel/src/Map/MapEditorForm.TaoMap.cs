/*
 * Copies byte ranges between open projects, copies a range to the clipboard, and finds a source
 * range's bytes inside a target image. It also turns a hexdump selection or a dialog into a new
 * map for the session, edits that map's properties, and cycles a "select changes" command. Range
 * commands read their inputs through DocVungChep and do their reads or writes inside TrongDuAn for
 * the project involved. Every new map goes into _pr.Maps and into _mapTaoTrongPhien, which
 * LaMapTaoTrongPhien checks. ChonThayDoi keeps its cycle state in the _chonDoi* fields between
 * calls.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using BeltaNix.App;
using Button = System.Windows.Forms.Button;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>Maps created in this session (New Map / Selection -> Map).</summary>
    internal bool LaMapTaoTrongPhien(OlsMap m) => m != null && _mapTaoTrongPhien.Contains(m);

    #region Chép vùng nhớ → TimDichChepVung

    /// <summary>
    /// Copies bytes from the source project's image into the target project's image at the target
    /// address, then refreshes the copy box and reports OK. If DocVungChep fails, it shows a
    /// message only for the two causes it can name; otherwise it returns silently.
    /// </summary>
    internal void ChepVungSangDich()
    {
        if (_pr == null || _pr.Image.Length == 0) { Bao("Copy memory ranges — no file is open."); return; }
        // The first out value supplies the bytes through AnhCua and the second is the project
        // written to, as in TimDichChepVung. tu and den bound the source range inclusively, and
        // tuDich is the write offset.
        if (!DocVungChep(out var dich, out var dichDuAn, out var tu, out var den, out var tuDich))
        {
            // Reports when either box still holds a project that is no longer in _cacDuAn.
            if (HopChepVungNho is { } h && new[] { h.NguonDuAn, h.DichDuAn }.Any(ds =>
                ds.SelectedItem is DuAnTrongHop d && !_cacDuAn.Contains(d.DuAn)))
                Bao("Copy memory ranges — a selected project has been closed. Select an open source and target project.");
            // This message appears only when DuAnChepVung resolves a project for both sides.
            if (DuAnChepVung(true) != null && DuAnChepVung(false) != null)
                Bao("Copy memory ranges — the addresses cannot be read.");
            return;
        }
        // The source bytes are taken before switching into the target project, so the lambda below
        // reads from them while writing into the target.
        byte[] nguon = AnhCua(dich);
        if (!TrongDuAn(dichDuAn, () =>
        {
            if (_hex.ShowOrig) { Bao("Copy memory ranges — the Original is shown; switch off the Original view before editing."); return false; }
            string loi = LyDoGhi(ViecGhi.SuaTho);
            if (loi != null) { Bao("READ-ONLY — " + loi); return false; }
            var trong = _pr.Image;
            // The end is inclusive, and the count is clamped to what both images can hold.
            // Example: tu=0x100, den=0x1FF gives n=256; with a 0x180-byte source it drops to 0x80.
            long n = den - tu + 1;
            if (tu >= 0 && tuDich >= 0) n = Math.Min(n, Math.Min(nguon.Length - tu, trong.Length - tuDich));
            // Negative offsets or a count that clamps to nothing end the lambda with true without
            // writing anything. The int limit guards the casts below.
            if (tu < 0 || tuDich < 0 || n <= 0 || n > int.MaxValue) return true;
            var data = new byte[n];
            Buffer.BlockCopy(nguon, (int)tu, data, 0, (int)n);
            // The snapshot is taken before GhiTho changes the bytes at tuDich.
            SnapshotRaw((uint)tuDich, (int)n);
            if (!GhiTho(tuDich, data)) return false;
            // Half-open overlap test between [tuDich, tuDich+n) and the open map's [Addr,
            // Addr+ByteLen). Only an overlapping write reloads the map's values.
            if (_cur != null && tuDich < (long)_cur.Addr + _cur.ByteLen && tuDich + n > _cur.Addr)
            {
                UseVals(_cur.Read(_pr.Image));
                // Cells are redrawn only when the 2D view is not marked stale.
                if (!_stale2d) RefreshCells();
            }
            AfterImageEdit((uint)tuDich, (int)n);
            _wb.Log($"Copy memory ranges: {n} bytes → {ChuDiaChiVung(tuDich, dichDuAn)}.");
            return true;
        })) return;
        CapNhatChepVung();
        BaoChepVung("OK!");
    }

    /// <summary>
    /// Puts the source range on the clipboard as text. When GoiVungByte returns a packed form, it
    /// adds that under DINH_DANG_HEX as well.
    /// </summary>
    internal void ChepVungVaoClipboard()
    {
        if (_pr == null || _hex == null) return;
        if (!DocVungChep(out var nguon, out _, out var tu, out var den, out _))
            return;
        // Both forms are produced inside the source project so that they read its image, not the
        // current one.
        var (van, phu) = TrongDuAn(nguon, () => (_hex.ChuVungByte(tu, den), _hex.GoiVungByte(tu, den)));
        if (string.IsNullOrEmpty(van)) { Bao("Copy memory ranges — the source range is empty."); return; }
        var d = new DataObject();
        d.SetText(van);
        if (phu != null) d.SetData(DINH_DANG_HEX, ClipboardRieng.Goi(phu));
        DatClipboard(d, $"Copied {ChuDiaChiVung(tu, nguon)} … {ChuDiaChiVung(den, nguon)} as text.");
        BaoChepVung("OK!");
    }

    /// <summary>
    /// Searches the target image for the exact source bytes and puts the first match's address into
    /// the target-address field.
    /// </summary>
    internal void TimDichChepVung()
    {
        if (HopChepVungNho is not { } h || _pr == null) return;
        if (!DocVungChep(out var nguon, out var dich, out var tu, out var den, out _)) return;
        byte[] nguonBytes = AnhCua(nguon);
        // den is inclusive, so it must lie below the source length. Example: a 0x200-byte source
        // allows den up to 0x1FF.
        if (tu < 0 || den < tu || den >= nguonBytes.Length) { Bao("Automatically — the source range cannot be read."); return; }
        // TimMau returns -1 for a null target, an empty or oversized count, or no match.
        long chay = TimMau(AnhCua(dich), nguonBytes, tu, den - tu + 1);
        if (chay < 0) { Bao("Automatically — the source bytes were not found in the target."); return; }
        h.DichTu.Text = ChuDiaChiVung(chay, dich);
    }
    #endregion

    //Tìm mẫu
    private static long TimMau(byte[] trong, byte[] nguon, long tu, long n)
        => trong == null || n <= 0 || n > int.MaxValue ? -1
            : trong.AsSpan().IndexOf(nguon.AsSpan((int)tu, (int)n));

    /// <summary>
    /// Shows whatever ChonThanhMap returns; a null result (dialog cancelled) is passed on as is.
    /// </summary>
    private void DoSelectionToMap()
        => Bao(ChonThanhMap());
    #region Seed / axis / map values / apply thuothph
    /// <summary>
    /// Classifies the hexdump selection and either creates a map or returns an explanation. A null
    /// return means the size dialog was cancelled.
    /// </summary>
    internal string ChonThanhMap()
    {
        if (_pr == null || _pr.Image.Length == 0 || _hex == null) return "No file is open.";
        var (kieu, dau, cot, hang, coO) = PhanLoaiVungK(_hex.DoanChon, _hex.CursorOffset, _hex.RowBias, _hex.PerRow, _hex.Elem);
        switch (kieu)
        {
            // A rectangle spread over several partial rows cannot be stored as a consecutive map,
            // so it is rejected with guidance.
            case KieuVungK.ChuNhatHep:
                return $"Selection -> Map: the rectangle ({cot} x {hang}) is narrower than the hexdump row — such a map needs skip bytes per line, which MIROVIA Tune does not support yet. Set the number of hexdump columns to the map width (M / W), start the map at the left edge (Ctrl+← / Ctrl+→) and select whole rows.";
            case KieuVungK.KhongLienMach:
                return "Selection -> Map needs a consecutive, rectangular selection.";
            // A single span that starts or ends mid-row has no clear shape, so a dialog asks for
            // position and size. The project and source state are captured first, and KiemNguonSua
            // rejects the result if either changed while the dialog was open. HopTaoMapThay, when
            // set, replaces the modal dialog.
            case KieuVungK.Thang:
                var duAnK = _duAn;
                var conNguonK = ChotNguonSua();
                using (var hop = new HopTaoMap(coO, dau, _img?.BaseAddr ?? 0, _pr.Image.Length, _hex.Elem))
                    return (HopTaoMapThay != null
                        ? HopTaoMapThay(hop) : hop.ShowDialog(this)) != DialogResult.OK ? null
                        : !KiemNguonSua(duAnK, conNguonK, LENH_K) ? "Selection -> Map: source changed; no map created."
                            : TaoMapK(hop.ViTri, hop.SoCot, hop.SoHang, false);
            // Covers MotO, MotHang and TronHang. Only a single cell is created with motGiaTri
            // true.
            default:
                return TaoMapK(dau, cot, hang, kieu == KieuVungK.MotO);
        }
    }

    /// <summary>
    /// Hang gives the row index and DauHang tests for a row start, both measured from the row bias
    /// goc. Example: goc=0, moiHang=16, coO=1 and a span (0,47) gives coc=48, rows 0 and 2, with 0
    /// and 48 both row starts, so the result is TronHang 16 x 3. A span (4,40) gives Thang.
    /// </summary>
    internal static (KieuVungK Kieu, long Dau, int Cot, int Hang, int Elem) PhanLoaiVungK(
        IReadOnlyList<(long Dau, long Cuoi)> doan, long conTro, long goc, int moiHang, int coO)
    {
        long Hang(long o) => ChiaXuong(o - goc, moiHang);
        bool DauHang(long o) => DuDuong(o - goc, moiHang) == 0;
        // Clamps coO to at least 1 and moiHang to at least coO, so a row holds at least one
        // element and the divisions below never divide by zero.
        coO = Math.Max(1, coO); moiHang = Math.Max(coO, moiHang);
        // With no selection, the element under the cursor becomes a 1 x 1 map.
        if (doan == null || doan.Count == 0) return (KieuVungK.MotO, conTro, 1, 1, 1);
        if (doan.Count == 1)
        {
            var (d, daum) = doan[0];
            // coc counts elements from the span start to its end at the element size. Example with
            // coO=1: (16,31) gives 16.
            int coc = (int)((daum - d) / coO + 1);
            if (coc == 1) return (KieuVungK.MotO, d, 1, 1, 1);
            if (Hang(d) == Hang(daum)) return (KieuVungK.MotHang, d, coc, 1, coc);
            // A span starting at a row start and ending just before the next row start covers
            // whole rows. bh is cells per row and coc/bh the row count.
            if (DauHang(d) && DauHang(daum + coO))
            { int bh = moiHang / coO; return (KieuVungK.TronHang, d, bh, coc / bh, coc); }
            return (KieuVungK.Thang, d, 0, 0, coc);
        }
        // Multiple spans qualify only if all have the same width and each starts exactly one row
        // after the previous. Such a shape is always reported as ChuNhatHep.
        long rongByte = doan[0].Cuoi - doan[0].Dau;
        for (int i = 1; i < doan.Count; i++)
            if (doan[i].Cuoi - doan[i].Dau != rongByte || doan[i].Dau - doan[i - 1].Dau != moiHang)
                return (KieuVungK.KhongLienMach, doan[0].Dau, 0, 0, 0);
        int soCot = (int)(rongByte / coO + 1);
        return (KieuVungK.ChuNhatHep, doan[0].Dau, soCot, doan.Count, soCot * doan.Count);
    }
    /// <summary>
    /// Floor division and a non-negative remainder, so offsets before goc still land on the correct
    /// row. Example: ChiaXuong(-1,16) = -1 and DuDuong(-1,16) = 15.
    /// </summary>
    private static long ChiaXuong(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);
    private static long DuDuong(long a, long b) => (a % b + b) % b;

    /// <summary>
    /// Checks size and bounds, builds the map, and sets its value range. For a single cell it may
    /// apply copied properties. It then registers the map in the project, the session set and
    /// DuAnRieng.MapTuChon when present.
    /// </summary>
    private string TaoMapK(long dau, int cot, int hang, bool motGiaTri)
    {
        int coO = Math.Max(1, _hex.Elem);
        // Byte count is computed in long; 16 x 16 two-byte cells need 512 bytes.
        long can = (long)cot * hang * coO;
        if (cot < 1 || hang < 1) return "Selection -> Map: the map needs at least 1 x 1 cells.";
        if (dau < 0 || dau + can > _pr!.Image.Length) return $"Selection -> Map: a {cot} x {hang} map at {Disp(dau)} reaches beyond the end of the image.";
        var m = MapMoiK(dau, cot, hang, coO, _hex.Be, _hex.Signed);
        // A single value gets the full unsigned span of its width, e.g. 0..65536 for two bytes.
        // Other maps use the minimum and maximum of their current raw values.
        if (!motGiaTri) { var (loX, hiX) = VungGiaTriK(m, _pr.Image); m.ValueRangeMin = loX; m.ValueRangeMax = hiX; }
        else { m.ValueRangeMin = 0; m.ValueRangeMax = Math.Pow(2, 8 * coO); }
        string ghi = null;
        // Clipboard properties apply only to a one-cell map, and only when the copied set was
        // marked TuApDung.
        var goi = motGiaTri ? GoiTrenClipboard() : null;
        if (goi is { Chon.TuApDung: false }) goi = null;
        if (goi != null)
        {
            goi.Chon.DiaChi = false; // dia chi luon tu vung chon
            var noBo = BoThuMucKhacDuAn(goi) + BoChuaHoTro(goi, m, long.MaxValue);
            var tt = ThuocTinhTuGoi(goi, m, long.MaxValue, false);
            // SuaThuocTinhMapPhien returns null on success or an error text, which is then shown
            // instead of the applied note.
            var l = tt == null ? null : SuaThuocTinhMapPhien(m, tt);
            ghi = (l == null ? $" Applied the copied properties of '{goi.Nguon}'." : $" The copied properties of '{goi.Nguon}' were not applied: {l}") + noBo;
        }
        _pr.Maps.Add(m);
        _mapTaoTrongPhien.Add(m);
        if (_img?.DuAnRieng != null) _img.DuAnRieng.MapTuChon.Add(m);
        FillTree(); SelectTreeNode(m);
        string ketQuaK = "Created map \"" + m.Name + "\" " + m.Cols + " x " + m.Rows + " at " + Disp(m.Addr) + "." + ghi + " " + CauMapChuaLuu(MapChuaVaoFile.Count);
        _wb.Log(ketQuaK);
        // The hex properties dialog opens only for a single value without copied properties, and
        // only when the new map became current away from page 0.
        if (motGiaTri && goi == null && ReferenceEquals(_cur, m) && _page != 0) MoThuocTinhHex();
        return ketQuaK;
    }
    /// <summary>
    /// Type 2 is one cell, 3 a single row or column, and 4 otherwise. DataOrg is 1 for bytes, 2/3
    /// for big/little-endian 16-bit and 4/5 for wider elements. EndAddr is the first byte after the
    /// map. Example: 16 x 16 bytes at 0 give EndAddr 256, Type 4, DataOrg 1.
    /// </summary>
    internal static OlsMap MapMoiK(long dau, int cot, int hang, int coO, bool be, bool coDau)
        => new() { Name = "Map", Desc = "-", Unit = "-", Addr = (uint)dau, EndAddr = (uint)(dau + (long)cot * hang * coO),
            Cols = cot, Rows = hang, Elem = coO,
            Be = be && coO > 1, Signed = coDau, Factor = 1, Offset = 0, Precision = -1, ViewMode = 1,
            Type = (uint)(cot * hang == 1 ? 2 : (cot == 1 || hang == 1) ? 3 : 4), RightSide = 2,
            DataOrg = (uint)(coO switch { 2 => be ? 2 : 3, 1 => 1, _ => be ? 4 : 5 }), Gen = 0 };

    /// <summary>
    /// NaN cells are skipped. If no cell is readable, both bounds are null. A flat map is widened
    /// to include zero: all 5 gives (0,5), and all -3 gives (-3,0).
    /// </summary>
    internal static (double? Loi, double? Hoi) VungGiaTriK(OlsMap m, byte[] anh)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < m.Count; i++) { double v = m.RawAt(anh, i); if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); } }
        if (lo > hi) return (null, null);
        return lo == hi ? (Math.Min(0, lo), Math.Max(0, hi)) : (lo, hi);
    }

    /// <summary>
    /// Validates everything before changing the map and returns null on success or a message. Axis
    /// rules throw InvalidDataException, which is caught and returned as text. Both axes are
    /// computed before either is assigned, so a rejected axis leaves the map unchanged.
    /// </summary>
    private string SuaThuocTinhMapPhien(OlsMap m, ThuocTinhMap tt)
    {
        // Returns the axis unchanged, null when the side is only labelled, or an independent copy
        // with the changes applied.
        OlsAxis DoiTruc(OlsAxis axis, ThuocTinhTruc x, bool coNhan)
        {
            if (TrucRong(x)) return axis;
            if (coNhan && axis == null && x.HeSo == null && x.DoDoi == null && x.CoDau == null && x.Precision == null
                && x.DiaChi == null && x.ToChuc == null && x.Nguon == null && x.NguocChieu == null && x.CoSo == null) return null;
            bool axisRam = x.DiaChi != null || x.ToChuc != null || x.Nguon != null;
            // Direction and number-base changes are never allowed, and storage changes are not
            // allowed on labelled sides or where no axis exists.
            if (axis == null || x.NguocChieu != null || x.CoSo != null || (axisRam && coNhan))
                throw new InvalidDataException("The axis storage properties cannot be changed on this map.");
            bool laThuTu = !axis.Nhung && axis.DataSrc == 0 && axis.Elem == 0;
            if (axisRam) return DungLaiTruc(axis, x, laThuTu);
            bool scale = x.HeSo != null || x.DoDoi != null || x.CoDau != null;
            // Scaling needs a ROM axis that is not embedded, uses DataSrc 1, 2, 3 or 5, has an
            // element size and fits inside the image. DataSrc 2 cannot be signed.
            if (scale && !laThuTu && (axis.Nhung || axis.DataSrc is not (1 or 2 or 3 or 5) || axis.Elem < 1
                || axis.DataSrc == 2 && (x.CoDau ?? axis.Signed) || (long)axis.Addr + axis.DoDaiByte > _pr!.Image.Length))
                throw new InvalidDataException("Scaling and signedness require a readable ROM axis.");
            if (laThuTu && x.CoDau == true)
                throw new InvalidDataException("Signedness cannot be applied to an ordinal axis.");
            if (x.HeSo is { } hs && (!double.IsFinite(hs) || hs == 0) || x.DoDoi is { } dd && !double.IsFinite(dd)
                || x.Precision is { } p && (p is < -1 or > 8)) throw new InvalidDataException("Invalid axis factor, offset or precision.");
            // Works on a copy, so a later throw leaves the original axis intact.
            var moi = axis.SaoDocLap();
            moi.Name = x.Ten ?? axis.Name; moi.Unit = x.DonVi ?? axis.Unit;
            moi.Factor = x.HeSo ?? axis.Factor; moi.Offset = x.DoDoi ?? axis.Offset;
            moi.Signed = x.CoDau ?? axis.Signed; moi.Precision = x.Precision ?? axis.Precision;
            if (scale)
            {
                // Values are recomputed from the new scaling: ordinal axes are renumbered, and ROM
                // axes are read again from the image.
                if (laThuTu) Ols.FillOrdinalAxis(moi); else Ols.FillAxis(moi, _pr!.Image, moi.Be);
                if (moi.Values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("The axis would contain non-finite values.");
            }
            return moi;
        }
        bool LaThuTu(OlsAxis a) => a != null && !a.Nhung && a.DataSrc == 0 && a.Elem == 0;
        uint tochuc = tt.ToChuc ?? m.DataOrg;
        // Maps the organization code to element size: 1 and 9 give 1 byte, 2 and 3 give 2 bytes, 4
        // to 7 give 4 bytes, and anything else is rejected.
        int coO = tochuc switch { 1 or 9 => 1, 2 or 3 => 2, 4 or 5 or 6 or 7 => 4, _ => 0 };
        if (coO == 0) return $"Data organization code {tochuc} is not supported.";
        int cot = tt.Cot ?? m.Cols, hang = tt.Hang ?? m.Rows;
        if (cot < 1 || hang < 1) return "Column x rows must be at least 1 x 1.";
        long dau = tt.DiaChi ?? m.Addr;
        // Code 9 stores one bit per cell, so 10 x 10 needs (100+7)/8 = 13 bytes.
        long can = tochuc == 9 ? ((long)cot * hang + 7) / 8 : (long)cot * hang * coO;
        if (dau + can > _pr!.Image.Length) return $"A {cot} x {hang} map at {Disp(dau)} reaches beyond the end of the image.";
        if (tt.HeSo == 0) return "Factor 0 is not allowed — the raw value could not be derived.";
        if (tt.CoSo != null) return "Number format is not kept for a map made in this session yet.";
        try
        {
            var xk = m.X ?? m.SoThuTuCot ?? TrucThuTuNgam(m, true); var yk = m.Y ?? m.SoThuTuHang ?? TrucThuTuNgam(m, false);
            var xm = DoiTruc(xk, tt.X, m.CotCoNhan); var ym = DoiTruc(yk, tt.Y, m.HangCoNhan);
            // An axis is written back only when it changed or the map already held one on that
            // side, so an implicit ordinal axis is not stored. Ordinal axes go into SoThuTu*, and
            // others into X/Y.
            if (xm != null && !ReferenceEquals(xm, xk) || m.X != null || m.SoThuTuCot != null)
            { if (LaThuTu(xm)) { m.X = null; m.SoThuTuCot = xm; } else { m.X = xm; m.SoThuTuCot = null; } }
            if (ym != null && !ReferenceEquals(ym, yk) || m.Y != null || m.SoThuTuHang != null)
            { if (LaThuTu(ym)) { m.Y = null; m.SoThuTuHang = ym; } else { m.Y = ym; m.SoThuTuHang = null; } }
            if (m.CotCoNhan) { m.TenTrucNhanCot = tt.X?.Ten ?? m.TenTrucNhanCot; m.DonViTrucNhanCot = tt.X?.DonVi ?? m.DonViTrucNhanCot; }
            if (m.HangCoNhan) { m.TenTrucNhanHang = tt.Y?.Ten ?? m.TenTrucNhanHang; m.DonViTrucNhanHang = tt.Y?.DonVi ?? m.DonViTrucNhanHang; }
        }
        catch (InvalidDataException loi) { return loi.Message; }
        if (tt.Ten != null) m.Name = tt.Ten; if (tt.MoTa != null) m.Desc = tt.MoTa; if (tt.DonVi != null) m.Unit = tt.DonVi;
        if (tt.Id != null) m.IdName = tt.Id; if (tt.ChuThich != null) m.Comment = tt.ChuThich;
        if (tt.HeSo != null) m.Factor = tt.HeSo.Value; if (tt.DoDoi != null) m.Offset = tt.DoDoi.Value;
        if (tt.Precision != null) m.Precision = tt.Precision.Value; if (tt.CoDau != null) m.Signed = tt.CoDau.Value;
        if (tt.Delta != null) m.Delta = tt.Delta.Value; if (tt.BenPhai != null) m.RightSide = tt.BenPhai.Value;
        if (tt.CheDoXem != null) m.ViewMode = tt.CheDoXem.Value;
        if (tt.ThuMuc != null) m.ThuMuc = tt.ThuMuc.Value;
        if (tt.Marker is { } mk) m.SoMarker = mk;
        // Leading is kept only within 1..32; any other given value clears it.
        if (tt.Leading != null) m.Leading = tt.Leading is >= 1 and <= 32 ? tt.Leading : null;
        // The flags follow the organization code: 9 is bit, 6/7 float, and 2, 4 and 6 big-endian.
        m.DataOrg = tochuc; m.Elem = coO; m.Bit = tochuc == 9; m.Float = tochuc is 6 or 7; m.Be = tochuc is 2 or 4 or 6;
        bool doiKich = cot != m.Cols || hang != m.Rows; uint kieuCu = m.Type;
        m.Cols = cot; m.Rows = hang;
        if (tt.Kieu != null) m.Type = tt.Kieu.Value;
        else if (doiKich || kieuCu == 0) m.Type = (uint)(cot * hang == 1 ? 2 : (cot == 1 || hang == 1) ? 3 : kieuCu == 5 ? 5 : 4);
        m.Addr = (uint)dau; m.EndAddr = (uint)(dau + can);
        return null;
    }
    #endregion

    /// <summary>
    /// Builds a 16 x 16 byte map at address 0 and lets the properties dialog edit it through
    /// SuaThuocTinhMapPhien inside the original project. The map is added only after OK and a
    /// second source check.
    /// </summary>
    internal void ChenMapMoi()
    {
        if (_pr == null || _pr.Image.Length == 0) { Bao("Insert new Map — no file is open."); return; }
        if (_pr.Image.Length < UndoSoft) { Bao("Insert new Map — the image is smaller than the default 16 x 16 map (256 bytes)."); return; }
        var duAnTao = _duAn;
        var conNguonTao = ChotMapNguon(Array.Empty<OlsMap>());
        var m = MapMoiK(0, 16, 16, 1, false, false);
        m.ValueRangeMin = 0; m.ValueRangeMax = TRO_LY_HEP_NHAT;
        DialogResult kq;
        using (var hop = new HopThuocTinhMap(m, NenDiaChiMap, null, null,
            (ThuocTinhMap tt) => !conNguonTao() ? "The source project or its edit history changed. No map created. Start again."
                : TrongDuAn(duAnTao, () => SuaThuocTinhMapPhien(m, tt)),
            null, LaProjectRieng ? CAU_SUA_MAP_RIENG
                : "OK changes this map for the current session — MIROVIA Tune cannot write map definitions to the project file yet. Disabled fields: MIROVIA Tune does not support them yet.",
            null, true, null))
            kq = HopMapMoiThay != null ? HopMapMoiThay(hop) : hop.ShowDialog(this);
        if (kq != DialogResult.OK) return;
        // If the source changed after the dialog, m has been edited but is discarded.
        if (!KiemNguonSua(duAnTao, conNguonTao, "Insert new Map")) return;
        _pr.Maps.Add(m);
        _mapTaoTrongPhien.Add(m);
        if (_img?.DuAnRieng != null) _img.DuAnRieng.MapTuChon.Add(m);
        FillTree(); SelectMap(m, true);
        string ketQua = "Inserted map \"" + m.Name + "\" " + m.Cols + " x " + m.Rows + " at " + Disp(m.Addr) + ". " + CauMapChuaLuu(MapChuaVaoFile.Count);
        _wb.Log(ketQua);
        Bao(ketQua);
    }

    /// <summary>
    /// Closes any open pane for the map, rebuilds the tree and selects the map.
    /// </summary>
    private void SauSuaMapPhien(OlsMap m)
    {
        var pane = PaneFor(m);
        if (pane != null) ClosePane(pane, true);
        FillTree(); SelectTreeNode(m);
        Bao(LaProjectRieng
            ? $"Properties of {m.Name} changed — Save keeps the map definition in the project."
            : $"Properties of {m.Name} changed — the map definition lives in this session only (MIROVIA Tune cannot write map definitions to the project file yet).");
    }

    /// <summary>
    /// Repeating the command on the same window, mode and unchanged selection cycles lan 0→1→2→0,
    /// which becomes direction 0, 1 and -1. Any change restarts at 0.
    /// </summary>
    internal string ChonThayDoi(bool them)
    {
        if (_pr == null) return "Select changes — no project is open.";
        object cuaSo, ky;
        if (_page == 0)
        {
            if (_hex == null) return "Select changes — no project is open.";
            if (!_hex.HasOriginal) return "Select changes — this file has no Original version; cannot tell which cells changed.";
            cuaSo = _hex; ky = _hex.ChuKyVungChon;
        }
        else
        {
            if (_cur == null || _table == null) return "Select changes — no map is open.";
            if (GiaTriMocMap() == null) return "Select changes — this file has no Original version; cannot tell which cells changed.";
            cuaSo = _cur; ky = KyChonBang();
        }
        bool lapLai = _chonDoiLan >= 0 && _chonDoiCuaSo == cuaSo && _chonDoiThem == them && Equals(_chonDoiKy, ky);
        int lan = lapLai ? (_chonDoiLan + 1) % 3 : 0;
        // In add mode, the selection from before the first press is kept as the base. Each step of
        // the cycle then adds to it, not to the previous step's result.
        if (!lapLai) _chonDoiGoc = them ? (_page != 0 ? (object)OChonBang() : _hex.DoanChon) : null;
        int huong = lan switch { 1 => 1, 0 => 0, _ => -1 };
        bool chiPhanThay = CauHinh.HienTai.ChonThayDoiChiPhanThay;
        int soO;
        if (_page == 0)
        {
            soO = _hex.ChonOThayDoi(huong, _chonDoiGoc as List<(long, long)>, chiPhanThay);
            ky = _hex.ChuKyVungChon;
        }
        else
        {
            soO = ChonThayDoiBang(huong, _chonDoiGoc as HashSet<(int, int)>, chiPhanThay);
            ky = KyChonBang();
        }
        _chonDoiLan = lan; _chonDoiCuaSo = cuaSo; _chonDoiThem = them; _chonDoiKy = ky;
        return "Select changes: " + soO + " " + TEN_LOAI_DOI[lan] + " cells selected" + (them ? " (added to the selection)" : "")
            + ". Repeat for " + (lan switch { 1 => "only decreased", 0 => "only increased", _ => "all changed" }) + " cells.";
    }
}
