/*
 * Copy and paste for the map editor. Copying turns the selected cells into plain text plus a
 * tab-separated private block and, where possible, a standard binary cell block, all put on one
 * clipboard data object. Pasting reads the private block first, then the standard block, places
 * the values on the selection with ODichDan, and writes them between Snapshot and Commit. Shared
 * state is the open map _cur, the project _pr, the value grid _vals, the table _table and _page,
 * where 0 means the hexdump. The clipboard accessors can be replaced through the DatClipboardThay
 * and LayClipboardThay hooks.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeltaNix.App;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>Lưới so sánh (Δ / % / Org / Org gốc) của map đang mở; null khi thiếu dữ liệu.</summary>
    private double[,] LuoiTheoCheDo(CheDoXem cheDo)
    {
        if (_cur is null || _pr is null) return null;
        // OrgOrg compares against the project's Original bytes; every other mode compares against
        // Moc.
        byte[] goc = cheDo == CheDoXem.OrgOrg ? _pr.Original : Moc;
        if (goc == null) return null;
        return cheDo switch
        {
            CheDoXem.Chenh => HienChenh.Chenh(_cur, goc, _pr.Image, true),
            CheDoXem.PhanTram => HienChenh.PhanTram(_cur, goc, _pr.Image, true, 999),
            CheDoXem.Org or CheDoXem.OrgOrg => (long)_cur.Addr + _cur.ByteLen > goc.Length ? null : _cur.Read(goc),
            _ => null,
        };
    }

    internal string ChuMangC(List<(int, int)> o)
    {
        // Gives two hex digits per byte, and a bit map counts as one byte. For example, Elem 2
        // gives 4 digits and a mask of 0xFFFF.
        int so = (_cur.Bit ? 1 : _cur.Elem) * 2;
        // Eight-byte cells take the full mask because C# would reduce a shift of 64 to 0, which
        // would produce a mask of 0.
        ulong mat = so >= 16 ? ulong.MaxValue : (1UL << so * 4) - 1;
        return string.Join(",", o.Select(x =>
            "0x" + ((ulong)CatPhanLe(_vals[x.Item1, x.Item2]) & mat).ToString("X" + so, CultureInfo.InvariantCulture)));
    }

    internal string ChuKyTu(List<(int, int)> o)
    {
        StringBuilder sb = new(o.Count);
        foreach ((int r, int c) in o)
        {
            // Only the low byte is used. Zero bytes are skipped, values below 32 become a space,
            // and the rest keep their low 7 bits.
            long b = CatPhanLe(_vals[r, c]) & 0xFF;
            if (b == 0) continue;
            sb.Append(b >= 32 ? (char)(b & 0x7F) : ' ');
        }
        return sb.ToString();
    }

    internal string ChuChuoiC(List<(int, int)> o)
    {
        // Returns null for bit, float or wider-than-2-byte maps before any cell is read, which
        // lets ChepChuoiC probe with an empty list.
        if (_cur.Bit || _cur.Float || _cur.Elem is not (1 or 2)) return null;
        int so = _cur.Elem * 2;
        long mat = (1L << so * 4) - 1;
        // The capacity covers the two quotes plus "\x" and the digits for each cell.
        StringBuilder sb = new StringBuilder(2 + o.Count * (so + 2)).Append('"');
        foreach ((int r, int c) in o)
            sb.Append("\\x").Append((CatPhanLe(_vals[r, c]) & mat).ToString("X" + so, CultureInfo.InvariantCulture));
        return sb.Append('"').ToString();
    }

    /// <summary>Khối riêng: dòng "#" (hàng đầu, cột đầu, cỡ ô thô) rồi từng ô: hàng, cột, giá trị [, thô].</summary>
    private string GoiRieng(List<(int, int)> o)
    {
        // Offsets are relative to the top-left corner of the selection's bounding box.
        int r0 = o.Min(x => x.Item1);
        int c0 = o.Min(x => x.Item2);
        // The raw column is written only for readable integer maps of 1, 2 or 4 bytes that lie
        // fully inside the image; otherwise the header records 0 as the cell size.
        bool coTho = !_cur.Bit && !_cur.Float && _cur.KhongDocDuoc == null && (_cur.Elem is 1 or 2 or 4)
            && (long)_cur.Addr + _cur.ByteLen <= _pr.Image.Length;
        StringBuilder sb = new();
        sb.Append("#\t").Append(r0).Append('\t').Append(c0).Append('\t').Append(coTho ? _cur.Elem : 0).Append('\n');
        foreach ((int i, int j) in o)
        {
            // The "R" format round-trips the double, so pasting back keeps full precision.
            sb.Append(i - r0).Append('\t').Append(j - c0).Append('\t').Append(_vals[i, j].ToString("R", CultureInfo.InvariantCulture));
            if (coTho)
                sb.Append('\t').Append(Raw.Get(_pr.Image, (int)((long)_cur.Addr + (long)_cur.Cell(i, j) * _cur.Elem), _cur.Elem, _cur.Be, false));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    internal byte[] GoiChuan(List<(int, int)> o)
    {
        OlsMap m = _cur;
        // No standard block is made for bit maps, unreadable maps or an empty selection.
        if (m is null || _pr?.Image == null || o.Count == 0 || m.Bit || m.KhongDocDuoc != null) return null;
        uint toChuc = KhoiOChuan.ToChucCua(m);
        CheDoXem cheDo = CheDoCua(KhungLamViec);
        // A zero organisation code from KhoiOChuan, or any view mode other than value or ×1, also
        // yields no standard block.
        if (toChuc == 0 || cheDo is not (CheDoXem.GiaTri or CheDoXem.X1)) return null;

        int r0 = o.Min(x => x.Item1);
        int c0 = o.Min(x => x.Item2);
        List<(int, int, byte[], double, long)> cac = new(o.Count);
        foreach ((int i, int j) in o)
        {
            long diaChi = m.Addr + (long)m.Cell(i, j) * m.Elem;
            // One cell outside the image rejects the whole block rather than writing a partial
            // one.
            if (diaChi < 0 || diaChi + m.Elem > _pr.Image.Length) return null;
            byte[] tho = new byte[m.Elem];
            Array.Copy(_pr.Image, diaChi, tho, 0L, m.Elem);
            // In ×1 mode the raw value is exported; otherwise the displayed value is exported.
            double v = cheDo == CheDoXem.X1 ? m.RawAt(_pr.Image, m.Cell(i, j)) : _vals[i, j];
            // The entry stores column before row, both relative to the corner, and the absolute
            // address includes the hexdump's DisplayBase.
            cac.Add((j - c0, i - r0, tho, v, _hex.DisplayBase + diaChi));
        }
        bool mot = o.Count == 1;
        // A single cell is written with 0×0 dimensions. Otherwise the bounding box is used: rows
        // 2..4 and columns 5..6 give width 2 and height 3.
        return KhoiOChuan.Ghi(mot ? 0 : o.Max(x => x.Item2) - c0 + 1, mot ? 0 : o.Max(x => x.Item1) - r0 + 1, m.Elem, toChuc, cac);
    }

    private void DatClipboard(IDataObject d, string bao)
    {
        try
        {
            if (DatClipboardThay != null) DatClipboardThay(d);
            else Clipboard.SetDataObject(d, true);
            Bao(bao);
        }
        catch (ExternalException ex)
        {
            Bao("Could not copy to the clipboard: " + ex.Message);
        }
    }

    internal void ChepTheoCuaSo()
    {
        // The hexdump, or no open map, falls back to the hex copy.
        if (_page == 0 || _cur is null)
        {
            ChepHex();
            return;
        }
        List<(int, int)> o = OChonHangCot();
        if (o.Count == 0)
        {
            Bao("Copy — no cells selected.");
            return;
        }
        CheDoXem cheDo = CheDoCua(KhungLamViec);
        // In Δ, % or Org mode with an active reference range, copying is refused if any selected
        // cell is not fully covered by the reference.
        if ((cheDo is CheDoXem.Chenh or CheDoXem.PhanTram or CheDoXem.Org)
            && MienMocLechHieuLuc is { } mien
            && o.Any(cell => !OMapDuMoc(_cur, cell, mien)))
        {
            Bao("Copy — the selection contains cells without a complete reference.");
            return;
        }
        // One data object carries the text, the private block and, when GoiChuan succeeds, the
        // standard block, so each paste target can pick its format.
        DataObject d = new();
        d.SetText(ChuChepChuan(o));
        d.SetData(DINH_DANG_RIENG, ClipboardRieng.Goi(GoiRieng(o)));
        byte[] chuan = GoiChuan(o);
        if (chuan != null) d.SetData("WinOLS Clipboard Format", new MemoryStream(chuan));
        DatClipboard(d, $"Copied {o.Count} cells of \"{_cur.Name}\" (one line; pasting back into MIROVIA Tune keeps full precision).");
    }

    private void ChepChu(string lenh, Func<List<(int, int)>, string> lam)
    {
        if (_page == 0 || _cur is null)
        {
            Bao(lenh + " — select cells in the map window.");
            return;
        }
        List<(int, int)> o = OChonHangCot();
        // An empty selection copies nothing and shows no message.
        if (o.Count == 0) return;
        DataObject d = new();
        d.SetText(lam(o));
        DatClipboard(d, $"{lenh}: {o.Count} cells.");
    }

    internal void ChepMangC() => ChepChu("Copy as C array", ChuMangC);

    internal void ChepKyTu() => ChepChu("Copy as text", ChuKyTu);

    internal void ChepChuoiC()
    {
        // The empty-list probe rejects by map type alone, so the message can name the type before
        // ChepChu runs.
        if (_page != 0 && _cur is not null && ChuChuoiC([]) == null)
        {
            string kieu = _cur.Bit ? "a bit map" : _cur.Float ? "a floating-point map" : (_cur.Elem * 8) + "-bit";
            Bao("Copy as C string — available for 8-bit and 16-bit maps; \"" + _cur.Name + "\" is " + kieu + ". Nothing copied.");
            return;
        }
        ChepChu("Copy as C string", ChuChuoiC);
    }

    internal void ChepDiaChiTheoCuaSo()
    {
        // The hexdump, no current cell, or the row-header column (index 0) fall back to the hex
        // address copy.
        if (_page == 0 || _cur is null || _table?.CurrentCell is null || _table.CurrentCell.ColumnIndex < 1)
        {
            ChepDiaChi();
            return;
        }
        int hang = _table.CurrentCell.RowIndex;
        int cot = _table.CurrentCell.ColumnIndex - 1;
        // Table column 0 is not a data cell, hence the -1 above. Bit maps add no per-cell offset,
        // so each cell shows the map's base address.
        long diaChi = (long)((ulong)_hex.DisplayBase + _cur.Addr) + (long)_cur.Cell(hang, cot) * (_cur.Bit ? 0 : _cur.Elem);
        // Eight digits are used when the highest displayed address exceeds 0xFFFFFF, otherwise
        // six.
        int so = (long)_hex.DisplayBase + _pr.Image.Length > 0xFFFFFF ? 8 : 6;
        string chu = diaChi.ToString("X" + so, CultureInfo.InvariantCulture);
        DataObject d = new();
        d.SetText(chu);
        DatClipboard(d, "Copied address " + chu + ".");
    }

    internal void MenuDan() => DoPasteText();

    private IDataObject LayClipboard()
    {
        try
        {
            return LayClipboardThay != null ? LayClipboardThay() : Clipboard.GetDataObject();
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>Clipboard có khối dán được vào cửa sổ hiện tại (map hoặc hexdump) hay không.</summary>
    internal bool CoOChep()
    {
        IDataObject d = LayClipboard();
        if (d is null) return false;
        // Formats are tested in order: the window's private format (hex or map) or an attribute
        // package, then a KhoiTrucChuan block, a standard map block (hexdump only), and finally a
        // standard cell block checked against the current window.
        if (ClipboardRieng.CoDinhDang(d, _page == 0 ? DINH_DANG_HEX : DINH_DANG_RIENG) || ClipboardRieng.CoDinhDang(d, DINH_DANG_THUOC_TINH))
            return true;
        if (KhoiTrucChuan.Doc(KhoiTrucChuan.LayByte(d)) != null) return true;
        if (_page == 0 && KhoiMapChuan.Doc(KhoiMapChuan.LayByte(d)) != null) return true;
        KhoiOChuan k = KhoiOChuan.Doc(KhoiOChuan.LayByte(d));
        if (k == null) return false;
        return _page != 0 ? k.DanDuocVaoMap : k.DanDuocVaoHex;
    }

    private ToolStripMenuItem LenhDan(string title) =>
        XamKhiKhongCoO(LenhGhi(title, DoPasteText, ViecGhi.SuaMap, Keys.None, "Ctrl+V", () => _page == 0 ? ViecGhi.SuaTho : ViecGhi.SuaMap));

    private ToolStripMenuItem XamKhiKhongCoO(ToolStripMenuItem it)
    {
        // Only an enabled item is greyed, and it gets the reason as its tooltip.
        if (it.Enabled && !CoOChep())
        {
            it.Enabled = false;
            it.ToolTipText = LY_DO_DAN_XAM;
        }
        return it;
    }

    private List<(int, int, double)> DocKhoi(IDataObject d) => DocKhoi(d, out _);

    private List<(int, int, double)> DocKhoi(IDataObject d, out uint cheDoKhoi)
    {
        // Mode 0 means absolute values. The private block always yields 0; a standard block passes
        // its own mode, where 1 adds and 2 applies percentages in DoPasteText.
        cheDoKhoi = 0;
        KhoiChep chep = DocKhoiChep(d);
        if (chep != null)
            return chep.O.Select(x => (x.Item1, x.Item2, x.Item3)).ToList();
        KhoiOChuan k = _cur is null ? null : KhoiOChuan.Doc(KhoiOChuan.LayByte(d));
        if (k == null || !k.DanDuocVaoMap) return null;
        uint cd = cheDoKhoi = k.CheDo;
        // Standard entries hold the column first, so they are swapped to (row, column). In mode 0
        // each value is rebuilt from its raw bytes.
        return k.O.Select(x => (x.Item2, x.Item1, cd != 0 ? x.Item4 : GiaTriDanChuan(_cur, x.Item3, k.ToChuc, x.Item4))).ToList();
    }

    /// <summary>Giá trị hiển thị tính lại từ byte thô của khối chuẩn; giữ nguyên v khi không đọc được.</summary>
    internal static double GiaTriDanChuan(OlsMap m, byte[] tho, uint toChuc, double v)
    {
        // Organisation codes 6 and 7 mark float data, and this must match the map's Float flag, or
        // the stored value v is kept.
        bool laThuc = toChuc is 6 or 7;
        if (m.Bit || m.KhongDocDuoc != null || tho == null || tho.Length != m.Elem || laThuc != m.Float) return v;
        if (KhoiOChuan.ThoKhongDau(tho, toChuc) is not long so) return v;
        long dau = 1L << m.Elem * 8 - 1;
        // Sign extension: for Elem 2, dau is 0x8000, so raw 0xFFFE becomes 0xFFFE - 0x10000 = -2.
        long giaTri = !m.Float && m.Signed && (so & dau) != 0 ? so - (dau << 1) : so;
        return ThanhHien(m, giaTri);
    }

    internal static KhoiChep DocKhoiChep(IDataObject d)
    {
        string chu = ClipboardRieng.DocChu(d, DINH_DANG_RIENG);
        if (chu == null) return null;
        KhoiChep k = new();
        // Empty lines are dropped. The "#" line fills the origin and raw cell size, and any
        // malformed line makes the whole block null.
        foreach (string dong in chu.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = dong.Split('\t');
            if (f[0] == "#")
            {
                if (f.Length != 4 || !int.TryParse(f[1], out k.Hang0) || !int.TryParse(f[2], out k.Cot0) || !int.TryParse(f[3], out k.CoO))
                    return null;
                continue;
            }
            long? tho = null;
            // The raw value is an optional fourth field, parsed before the field count is checked.
            if (f.Length == 4)
            {
                if (!long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)) return null;
                tho = t;
            }
            if (f.Length is not (3 or 4)
                || !int.TryParse(f[0], out int hang) || !int.TryParse(f[1], out int cot) || hang < 0 || cot < 0
                || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
                return null;
            k.O.Add((hang, cot, v, tho));
        }
        // A block without cell lines counts as absent.
        return k.O.Count != 0 ? k : null;
    }

    private static bool LaChuNhat(List<(int, int)> o, out int r0, out int c0, out int hang, out int cot)
    {
        r0 = o.Min(x => x.Item1);
        c0 = o.Min(x => x.Item2);
        hang = o.Max(x => x.Item1) - r0 + 1;
        cot = o.Max(x => x.Item2) - c0 + 1;
        // The cells form a rectangle when their count equals the bounding-box area, which holds
        // only if there are no duplicate cells.
        return o.Count == hang * cot;
    }

    /// <summary>Nội suy song tuyến ô (i, j) của lưới ht × wt từ lưới g.</summary>
    internal static double NoiSuyKhoi(double[,] g, int i, int j, int ht, int wt)
    {
        int h = g.GetLength(0), w = g.GetLength(1);
        // Target indices are mapped onto source coordinates. For a 3-row source and ht 5, i = 1
        // gives y = 0.5.
        double y = ht > 1 ? (double)i * (h - 1) / (ht - 1) : 0;
        double x = wt > 1 ? (double)j * (w - 1) / (wt - 1) : 0;
        // Clamping to h - 2 keeps y1 in range: the last target row gets y0 = h - 2 with ty = 1,
        // and a one-row source uses row 0 twice.
        int y0 = Math.Min((int)Math.Floor(y), Math.Max(0, h - 2));
        int x0 = Math.Min((int)Math.Floor(x), Math.Max(0, w - 2));
        int y1 = Math.Min(y0 + 1, h - 1);
        int x1 = Math.Min(x0 + 1, w - 1);
        double ty = y - y0, tx = x - x0;
        return g[y0, x0] * (1 - ty) * (1 - tx) + g[y0, x1] * (1 - ty) * tx + g[y1, x0] * ty * (1 - tx) + g[y1, x1] * ty * tx;
    }

    private void DoPasteText()
    {
        GoiThuocTinhMap thuocTinh = GoiTrenClipboard();
        if (thuocTinh != null)
        {
            // An attribute package pasted on a hexdump selection applies to every map in that
            // selection; otherwise it needs a ready, open map.
            if (_page == 0 && _hex?.VungChon.HasValue == true)
            {
                Bao(DanThuocTinhNhieuMap(thuocTinh, MapTrongVungChon()));
                return;
            }
            if (!Ready()) return;
            Bao(DanThuocTinhMap(thuocTinh, null, false));
            return;
        }
        if (_page == 0)
        {
            KhoiMapChuan map = KhoiMapTrenClipboard();
            if (map != null)
            {
                Bao(DanMapChuan(map));
                return;
            }
            DanHex();
            return;
        }
        if (!Ready()) return;
        string khoa = LyDoKhoaNghichDao("Paste", false, false);
        if (khoa != null)
        {
            Bao(khoa);
            return;
        }
        CheDoXem cheDo = CheDoCua(KhungLamViec);
        // The clipboard is read before the mode check, but a mode error is reported first.
        List<(int, int, double)> khoi = DocKhoi(LayClipboard(), out uint cheDoKhoi);
        if (cheDo is not (CheDoXem.GiaTri or CheDoXem.Chenh or CheDoXem.PhanTram or CheDoXem.X1 or CheDoXem.Org))
        {
            Bao("Paste — the window is in " + cheDo + " mode: the table is read-only here. Return to value, Δ, %, ×1 or Org mode to paste.");
            return;
        }
        if (khoi == null)
        {
            Bao("Paste — " + LY_DO_DAN_XAM);
            return;
        }
        List<(int, int, double)> dich = ODichDan(khoi, cheDoKhoi);
        if (dich.Count == 0) return;

        // Snapshot runs before any cell changes and Commit after all of them, so the whole paste
        // is recorded together.
        Snapshot();
        foreach ((int r, int c, double v) in dich)
        {
            // In mode 2, v = 10 on a current value of 50 gives 50 × 1.1 = 55.
            _vals[r, c] = cheDoKhoi switch
            {
                1 => _vals[r, c] + v,
                2 => _vals[r, c] * (1 + v / 100),
                _ => v,
            };
        }
        Commit();
        string loai = cheDoKhoi switch
        {
            1 => " differences (added to the current values).",
            2 => " percentages (applied to the current values).",
            _ => " cells.",
        };
        _wb.Log(_cur.Name + ": pasted " + dich.Count + loai);
    }

    /// <summary>Chọn các ô mà Paste sẽ ghi, không đổi giá trị nào.</summary>
    internal string ChonTuClipboard()
    {
        if (_pr is null) return "Selection from clipboard — no project is open.";
        if (_page == 0) return ChonTuClipboardHex();
        if (_cur is null || _table is null) return "Selection from clipboard — works in a map window or the hexdump.";
        List<(int, int, double)> khoi = DocKhoi(LayClipboard());
        if (khoi == null) return "Selection from clipboard — " + LY_DO_DAN_XAM;
        List<(int, int, double)> dich = ODichDan(khoi);
        _table.ClearSelection();
        foreach ((int r, int c, _) in dich)
        {
            // Table column c + 1 holds map column c, and cells beyond the table are skipped.
            if (r < _table.Rows.Count && c + 1 < _table.Columns.Count)
                _table.Rows[r].Cells[c + 1].Selected = true;
        }
        _table.Invalidate();
        return $"Selection from clipboard: {dich.Count} cells selected — the cells Paste would write; no value changed.";
    }

    /// <summary>Đặt khối lên vùng chọn: một ô thì lấp cả vùng, khối khác cỡ vùng chữ nhật thì co giãn, còn lại dán từ góc trên trái.</summary>
    private List<(int, int, double)> ODichDan(List<(int, int, double)> khoi, uint cheDoKhoi = 0)
    {
        OlsMap m = _cur;
        List<(int, int)> chon = OChonHangCot();
        // The paste target falls back from the selection to the current data cell, and then to (0,
        // 0).
        if (chon.Count == 0 && _table?.CurrentCell != null && _table.CurrentCell.ColumnIndex >= 1)
            chon.Add((_table.CurrentCell.RowIndex, _table.CurrentCell.ColumnIndex - 1));
        if (chon.Count == 0) chon.Add((0, 0));

        List<(int, int, double)> kq = [];
        // Block height and width come from the largest offsets and are held as long so that hs *
        // ws cannot overflow.
        long hs = khoi.Max(x => x.Item1) + 1L;
        long ws = khoi.Max(x => x.Item2) + 1L;
        // A single value pasted on a multi-cell selection fills every selected cell.
        if (khoi.Count == 1 && chon.Count > 1)
        {
            foreach ((int r, int c) in chon) kq.Add((r, c, khoi[0].Item3));
            return kq;
        }
        // Rescaling needs a full rectangular block and a rectangular selection of a different
        // size; for example, a 2×2 block on a 4×4 selection is interpolated.
        if (chon.Count > 1 && khoi.Count == hs * ws && LaChuNhat(chon, out int vr, out int vc, out int ht, out int wt) && (ht != hs || wt != ws))
        {
            kq.AddRange(CoGianKhoi(m, khoi, cheDoKhoi, (int)hs, (int)ws, vr, vc, ht, wt));
            return kq;
        }
        int r0 = chon.Min(x => x.Item1);
        int c0 = chon.Min(x => x.Item2);
        foreach ((int r, int c, double v) in khoi)
        {
            long hang = (long)r0 + r;
            long cot = (long)c0 + c;
            // Cells falling outside the map's rows or columns are dropped.
            if (hang >= 0 && hang < m.Rows && cot >= 0 && cot < m.Cols)
                kq.Add(((int)hang, (int)cot, v));
        }
        return kq;
    }

    internal static List<(int, int, double)> CoGianKhoi(OlsMap m, List<(int, int, double)> khoi, uint cheDoKhoi, int hs, int ws, int vr, int vc, int ht, int wt)
    {
        // Absolute values on integer maps with a non-zero factor are interpolated in raw units; a
        // value ThanhThoCat cannot convert becomes 0.
        bool theoTho = cheDoKhoi == 0 && !m.Float && !m.Bit && m.Factor != 0;
        double[,] luoi = new double[hs, ws];
        foreach ((int r, int c, double v) in khoi)
            luoi[r, c] = theoTho ? ThanhThoCat(m, v, true).GetValueOrDefault() : v;

        List<(int, int, double)> kq = new(ht * wt);
        for (int i = 0; i < ht; i++)
        {
            for (int j = 0; j < wt; j++)
            {
                double nd = NoiSuyKhoi(luoi, i, j, ht, wt);
                // The interpolated raw value is truncated toward zero before being converted back
                // for display.
                kq.Add((vr + i, vc + j, theoTho ? CatVeBoi(m, ThanhHien(m, (long)Math.Truncate(nd)), true) : nd));
            }
        }
        return kq;
    }

    internal string NoiDungGoiYMapList => _noiDungGoiYMap;
}
