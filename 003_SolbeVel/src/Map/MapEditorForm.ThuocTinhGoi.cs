using System.Globalization;
using System.Text.Json;

namespace SolbeVel.Map;

// Copy map properties (Ctrl+Alt+C): the package put on the clipboard, and what a paste makes
// of it on a target map.
internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// When set, this is called in place of ShowDialog, so a copy can run without a modal dialog.
    /// Its result alone decides whether the copy goes ahead.
    /// </summary>
    internal Func<HopChepThuocTinh, DialogResult>? HopChepThuocTinhThay;

    /// <summary>Copy map properties…: asks which properties, then puts the package of the open
    /// map (or the map at the hexdump cursor) on the clipboard.</summary>
    private void DoChepThuocTinhMap()
    {
        // Page 0 is the hexdump, so the source there is the map under its cursor, which may be
        // null. Any other page uses the open map.
        var m = _page != 0 ? _cur : _hex?.MapTaiConTro;
        // The package carries cell values read from the image, so without an image there is
        // nothing to copy.
        if (m == null || _pr?.Image == null) { Bao("Copy map properties — open a map or put the hexdump cursor into a map."); return; }
        using var hop = new HopChepThuocTinh();
        if ((HopChepThuocTinhThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK) return;
        // This runs only after OK, so a cancelled dialog records nothing.
        hop.GhiNho();
        var goi = GoiTuMap(m, hop.TuyChon);
        var d = new DataObject();
        // Plain-text form for other programs, tab-separated, e.g. "Boost\tbar\tfactor 0.01\toffset
        // 0\t16 x 12". The invariant culture keeps the decimal point whatever the locale.
        d.SetText(m.Name + "\t" + m.Unit + "\tfactor " + m.Factor.ToString("G", CultureInfo.InvariantCulture)
            + "\toffset " + m.Offset.ToString("G", CultureInfo.InvariantCulture) + "\t" + m.Cols + " x " + m.Rows);
        // Only this private format carries the full JSON package; a paste into a map window reads
        // it rather than the text.
        d.SetData(DINH_DANG_THUOC_TINH, ClipboardRieng.Goi(JsonSerializer.Serialize(goi)));
        DatClipboard(d, "Copied the properties of \"" + m.Name + "\" — Paste (Ctrl+V) in another map window applies them.");
    }

    /// <summary>The properties package of a map with the chosen options.</summary>
    private GoiThuocTinhMap GoiTuMap(OlsMap m, TuyChonChepThuocTinh tc)
    {
        var anh = _pr!.Image;
        // Values are read only when the map is readable and lies wholly inside the image. The long
        // cast keeps Addr + ByteLen from wrapping in uint, e.g. Addr 0xFFFFFFF0 plus 32 bytes.
        bool docDuoc = m.KhongDocDuoc == null && (long)m.Addr + m.ByteLen <= anh.Length;
        var moc = Moc;
        double[,]? gt = docDuoc ? m.Read(anh) : null;
        // The reference values must pass the same bounds check against Moc; without a reference
        // GiaTriGoc stays null.
        double[,]? goc = docDuoc && moc != null && (long)m.Addr + m.ByteLen <= moc.Length ? m.Read(moc) : null;
        // A double[,] enumerates row by row, so a 2 x 3 map flattens as [0,0], [0,1], [0,2],
        // [1,0], … and index i of o matches index i of og.
        double[]? Phang(double[,]? a) => a?.Cast<double>().ToArray();
        var o = Phang(gt);
        var og = Phang(goc);
        return new GoiThuocTinhMap
        {
            Nguon = m.Name, Ten = m.Name, MoTa = m.Desc, Id = m.IdName, ChuThich = m.Comment, DonVi = m.Unit,
            HeSo = m.Factor, DoDoi = m.Offset, Precision = m.Precision, BenPhai = m.RightSide, CheDoXem = m.ViewMode,
            CoDau = m.Signed, Kieu = m.Type, ToChuc = m.DataOrg, DiaChi = m.Addr, Cot = m.Cols, Hang = m.Rows,
            ThuMucChiSo = m.ThuMuc, ThuMucTen = _pr.ThuMuc.FirstOrDefault(t => t.ChiSo == m.ThuMuc)?.Ten ?? "",
            DuAn = _pr.Path ?? "",
            CoTruc = m.X != null || m.Y != null,
            X = (m.X ?? m.SoThuTuCot) is { } x ? GoiCua(x) : null!,
            Y = (m.Y ?? m.SoThuTuHang) is { } y ? GoiCua(y) : null!,
            GiaTriO = o!, GiaTriGoc = og!, GiaTriCot = m.Cols, GiaTriHang = m.Rows,
            // Without a reference every cell counts as changed.
            GiaTriDoi = o?.Select((v, i) => og == null || !v.Equals(og[i])).ToArray()!,
            GiaTriX = (m.X ?? m.SoThuTuCot)?.Values!, GiaTriY = (m.Y ?? m.SoThuTuHang)?.Values!,
            Chon = new TuyChonGoi
            {
                CheDoXem = tc.CheDoXem, Kieu = tc.Kieu, Co = tc.Co, Ten = tc.Ten, Id = tc.Id, HeSo = tc.HeSo,
                ThuMuc = tc.ThuMuc, ChuThich = tc.ChuThich, MoTaX = tc.MoTaX, MoTaY = tc.MoTaY, MoTaMap = tc.MoTaMap,
                ToChuc = tc.ToChuc, DiaChi = tc.DiaChi, DuLieuX = tc.DuLieuX, DuLieuY = tc.DuLieuY, DuLieuMap = tc.DuLieuMap,
                TuApDung = tc.TuApDung, ChepCaKhongDoi = tc.ChepCaKhongDoi, DoiXY = tc.DoiXY, GiaTri = tc.GiaTri,
                GiaTriKieu = tc.GiaTriKieu, DoDoiDiaChi = tc.DoDoiDiaChi,
                GiaTriThay = HopChepThuocTinh.GiaTriThay(tc.ThayThapPhan, tc.ThayHex),
            },
        };
    }

    /// <summary>An axis as it goes into the properties package.</summary>
    internal static GoiTruc GoiCua(OlsAxis a) => new()
    {
        Ten = a.Name ?? "", DonVi = a.Unit ?? "", HeSo = a.Factor, DoDoi = a.Offset, Precision = a.Precision,
        CoDau = a.Signed, Nguon = a.DataSrc, DiaChi = a.DataSrc == 1 && !a.Nhung ? a.Addr : null,
        ToChuc = a.DataSrc <= 1 ? a.DataOrg : null,
    };

    /// <summary>The ordinal axis 0..n−1 a map without an axis shows.</summary>
    private static OlsAxis TrucThuTuNgam(OlsMap m, bool laX)
    {
        var a = new OlsAxis { Count = laX ? m.Cols : m.Rows, DataSrc = 0, Elem = 0, Guong = laX ? m.GuongCot : m.GuongHang };
        // FillOrdinalAxis works from Count, so Count is set before it runs.
        Ols.FillOrdinalAxis(a);
        return a;
    }

    /// <summary>A folder of another project is matched by name; without a match the folder is
    /// left out. Returns the note for the message.</summary>
    private string BoThuMucKhacDuAn(GoiThuocTinhMap q)
    {
        // Nothing to do when folders are not chosen, when the package has no folder (negative
        // index), or when the package comes from this same project (paths compared ignoring case).
        if (!q.Chon.ThuMuc || q.ThuMucChiSo < 0 || string.Equals(q.DuAn, _pr?.Path ?? "", StringComparison.OrdinalIgnoreCase)) return "";
        // Folder indices only mean something inside their own project, so a foreign index is
        // replaced by the index of the first folder here with the same name, ignoring case.
        var cung = _pr?.ThuMuc.FirstOrDefault(t => string.Equals(t.Ten, q.ThuMucTen, StringComparison.OrdinalIgnoreCase));
        if (cung != null) { q.ThuMucChiSo = cung.ChiSo; return ""; }
        // This changes the package's options in place, so every later step sees the folder as not
        // chosen.
        q.Chon.ThuMuc = false;
        return " Folder not pasted: \"" + q.ThuMucTen + "\" is a folder of another project.";
    }

    /// <summary>Leaves out the copied properties the target cannot take (address, size or data
    /// organization that do not fit); returns the note for the message.</summary>
    private static string BoChuaHoTro(GoiThuocTinhMap q, OlsMap p, long dai)
    {
        var c = q.Chon;
        string ghi = "";
        // Only organization codes 1–7 and 9 are accepted; any other code drops the option and adds
        // a note.
        if (c.ToChuc && q.ToChuc is not (>= 1 and <= 7 or 9))
        { c.ToChuc = false; ghi += " Data organization not pasted: code " + q.ToChuc + " is not supported."; }
        // Bytes per cell: codes 1 and 9 take 1, codes 2 and 3 take 2, and 4–7 take 4. Without the
        // option, the target's own element size is used, at least 1.
        int coO = c.ToChuc ? (q.ToChuc switch { 1 or 9 => 1, 2 or 3 => 2, _ => 4 }) : Math.Max(1, p.Elem);
        // Code 9 packs one cell per bit.
        bool bit = c.ToChuc ? q.ToChuc == 9 : p.Bit;
        (int cot, int hang) = c.Co ? (c.DoiXY ? (q.Hang, q.Cot) : (q.Cot, q.Hang)) : (p.Cols, p.Rows);
        // A size with no rows or no columns falls back to the target's own size.
        if (cot < 1 || hang < 1) { c.Co = false; (cot, hang) = (p.Cols, p.Rows); ghi += " Size not pasted: it has no cells."; }
        // Bit maps round up to whole bytes, e.g. 3 x 3 = 9 bits needs 2 bytes. Otherwise 4 x 2
        // cells of 2 bytes need 16.
        long can = bit ? ((long)cot * hang + 7) / 8 : (long)cot * hang * coO;
        long dau = c.DiaChi ? (long)q.DiaChi + c.DoDoiDiaChi : p.Addr;
        // The address is checked before the size. A rejected address falls back to the target's
        // address, and the size is then checked from there. Example: image 0x1000, start 0xFF8, 16
        // bytes ends at 0x1008 and is rejected.
        if (c.DiaChi && dau + can > dai) { c.DiaChi = false; dau = p.Addr; ghi += " Address not pasted: the map would reach beyond the end of the image."; }
        // A size that still overruns from the kept start is dropped as well.
        if (c.Co && dau + can > dai) { c.Co = false; ghi += " Size not pasted: the map would reach beyond the end of the image."; }
        return ghi;
    }

    /// <summary>The properties a paste changes on map <paramref name="p"/>; null when it already
    /// has them. A file record takes only folders of its project.</summary>
    private ThuocTinhMap? ThuocTinhTuGoi(GoiThuocTinhMap q, OlsMap p, long dai, bool trongPhien)
    {
        var c = q.Chon;
        var tt = new ThuocTinhMap();
        // Each field is set only when it is chosen and differs from the target, so an unchanged
        // map yields an empty record and a null result.
        if (c.CheDoXem && q.CheDoXem != p.ViewMode) tt.CheDoXem = q.CheDoXem;
        // Type and sign travel together under one option.
        if (c.Kieu) { if (q.Kieu != p.Type) tt.Kieu = q.Kieu; if (q.CoDau != p.Signed) tt.CoDau = q.CoDau; }
        if (c.MoTaMap)
        {
            // With DoiXY, columns and rows swap, e.g. a copied 16 x 8 pastes as 8 x 16.
            var (cot, hang) = c.DoiXY ? (q.Hang, q.Cot) : (q.Cot, q.Hang);
            if (c.Co && cot != p.Cols) tt.Cot = cot;
            if (c.Co && hang != p.Rows) tt.Hang = hang;
            if (c.Ten && q.Ten != p.Name) tt.Ten = q.Ten;
            if (c.Ten && q.MoTa != p.Desc) tt.MoTa = q.MoTa;
            if (c.Ten && q.DonVi != p.Unit) tt.DonVi = q.DonVi;
            if (c.HeSo && q.HeSo != p.Factor) tt.HeSo = q.HeSo;
            if (c.HeSo && q.DoDoi != p.Offset) tt.DoDoi = q.DoDoi;
            if (c.HeSo && q.Precision != p.Precision) tt.Precision = q.Precision;
            if (c.HeSo && q.BenPhai != p.RightSide) tt.BenPhai = q.BenPhai;
        }
        if (c.Id && q.Id != p.IdName) tt.Id = q.Id;
        if (c.ChuThich && q.ChuThich != p.Comment) tt.ChuThich = q.ChuThich;
        // Within the session any index passes. Otherwise only "no folder" (negative) or an index
        // that exists in this project is taken.
        if (c.ThuMuc && q.ThuMucChiSo != p.ThuMuc
            && (trongPhien || q.ThuMucChiSo < 0 || _pr!.ThuMuc.Any(t => t.ChiSo == q.ThuMucChiSo))) tt.ThuMuc = q.ThuMucChiSo;
        if (c.ToChuc && q.ToChuc != p.DataOrg) tt.ToChuc = q.ToChuc;
        // The start is computed in long, so adding the offset cannot wrap before it is compared
        // with the image length.
        long dau = (long)q.DiaChi + c.DoDoiDiaChi;
        if (c.DiaChi && dau != p.Addr && dau < dai) tt.DiaChi = (uint)dau;
        // The axes swap together with the size, so X still describes the columns.
        var (gx, gy) = c.DoiXY ? (q.Y, q.X) : (q.X, q.Y);
        // A target without an axis is compared against the ordinal axis it shows, not against
        // nothing.
        if (c.MoTaX) tt.X = TrucTuGoi(gx, p.X ?? p.SoThuTuCot, c);
        if (c.MoTaY) tt.Y = TrucTuGoi(gy, p.Y ?? p.SoThuTuHang, c);
        return TrongRong(tt) ? null : tt;
    }

    /// <summary>
    /// Returns null when the package has no axis or nothing differs. With no target axis, factor,
    /// offset and precision are always set, and name and unit are compared with "".
    /// </summary>
    private static ThuocTinhTruc? TrucTuGoi(GoiTruc? g, OlsAxis? a, TuyChonGoi c)
    {
        if (g == null) return null;
        var t = new ThuocTinhTruc();
        if (c.Ten && g.Ten != (a?.Name ?? "")) t.Ten = g.Ten;
        if (c.Ten && g.DonVi != (a?.Unit ?? "")) t.DonVi = g.DonVi;
        if (c.HeSo && (a == null || g.HeSo != a.Factor)) t.HeSo = g.HeSo;
        if (c.HeSo && (a == null || g.DoDoi != a.Offset)) t.DoDoi = g.DoDoi;
        if (c.HeSo && (a == null || g.Precision != a.Precision)) t.Precision = g.Precision;
        // Source and address are set only when the package has them; GoiCua leaves the address
        // null unless the source is 1 and the axis is not embedded.
        if (c.DiaChi && g.Nguon is uint n && (a == null || n != a.DataSrc)) t.Nguon = n;
        // The stored address is shifted by the paste offset before comparing, e.g. 0x4000 + 0x100
        // matches a target axis at 0x4100.
        if (c.DiaChi && g.DiaChi is uint d && (a == null || d + c.DoDoiDiaChi != a.Addr)) t.DiaChi = d + c.DoDoiDiaChi;
        if (c.ToChuc && g.ToChuc is uint tc && (a == null || tc != a.DataOrg)) t.ToChuc = tc;
        return TrucRong(t) ? null : t;
    }
}
