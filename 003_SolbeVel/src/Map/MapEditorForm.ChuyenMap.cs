using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>Transfer of whole maps to the connected project, parallel groups from the map list,
/// and the map list exports.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>A transfer run of several maps is going on (<see cref="ChuyenNhieuMap(IReadOnlyList{OlsMap}, LuaChonChuyen)"/>);
    /// Cancel in an axis question stops the rest of the run.</summary>
    private bool _trongLuotChuyen, _huyLuotChuyen;
    /// <summary>The remembered "all" answer of the X / Y axis question in this run: 0 ask, 1 yes, 2 no.</summary>
    private int _trucTatCa, _trucTatCaY;
    internal Func<HopMapSongSong, DialogResult>? HopMapSongSongThay;

    internal const string LAY_TU_NOI = "Get map values from connected project";

    /// <summary>Transfer map… (Ctrl+Alt+T): one map into the connected project, with the options dialog unless Shift is held.</summary>
    internal void MoChuyenMap(OlsMap m)
    {
        var k = _ketNoi;
        if (m == null || k == null || (!ReferenceEquals(k.A, _duAn) && !ReferenceEquals(k.B, _duAn)))
        {
            Bao("Transfer map — only while this project is connected to another project (View ▸ Connect windows).");
            return;
        }
        ChuyenMapQuaThanh(_duAn, new List<OlsMap> { m }, ReferenceEquals(k.A, _duAn) ? "► " : "◄ ", boHop: false);
    }

    /// <summary>
    /// Maps whose frame is not found at the connection offset in the other project are left out
    /// (asking once for all of them); null when nothing is left or the user declines. The note
    /// for the report line goes to <paramref name="vx"/>.
    /// </summary>
    internal IReadOnlyList<OlsMap>? LocLechKhungChuyen(IReadOnlyList<OlsMap> maps, out string vx)
    {
        vx = "";
        var k = _ketNoi;
        if (k == null || maps.Count == 0) return maps;
        var kia = ReferenceEquals(k.A, _duAn) ? k.B : k.A;
        long lech = LechSangKia();
        byte[]? anh = _pr?.Image, anhKia = TrongDuAn(kia, () => _pr?.Image);
        var lechKhung = new List<(OlsMap m, string Ly)>();
        foreach (var m in maps)
            if (KhungLech(m, lech, anh, anhKia, out _) is string ly) lechKhung.Add((m, ly));
        if (lechKhung.Count == 0) return maps;
        var conLai = maps.Where(m => !lechKhung.Any(x => ReferenceEquals(x.m, m))).ToList();
        var ten = string.Join(", ", lechKhung.Take(5).Select(x => "\"" + x.m.Name + "\"")) + (lechKhung.Count > 5 ? ", …" : "");
        if (!HoiLechKhung(CauLechKhung(lechKhung, conLai.Count, lech, "transferred"), conLai.Count > 0, "Transfer selected maps") || conLai.Count == 0)
        {
            vx = "Transfer selected maps: nothing transferred — " + lechKhung.Count + " map(s) out of frame at Offset " + DeltaText(lech) + ": " + ten + ".";
            return null;
        }
        vx = "  ·  " + lechKhung.Count + " map(s) out of frame, not transferred: " + ten;
        return conLai;
    }

    /// <summary>
    /// Transfers map <paramref name="m"/> of the working project into the connected project at
    /// the connection offset: its definition (and folder) when asked, then its axes (asking when
    /// they differ there) and its cells — absolute, as difference or in percent. Returns the
    /// report line, starting with <see cref="TIEN_TO_CHUYEN"/>.
    /// </summary>
    internal string ChuyenMap(OlsMap m, LuaChonChuyen lc)
    {
        var k = _ketNoi;
        if (m == null || k == null || (!ReferenceEquals(k.A, _duAn) && !ReferenceEquals(k.B, _duAn)))
            return TIEN_TO_CHUYEN + "Transfer map — only while two projects are connected (View ▸ Connect windows).";
        // A single transfer is a run of its own: no answer or cancel carries over from before.
        if (!_trongLuotChuyen) { _trucTatCa = _trucTatCaY = 0; _huyLuotChuyen = false; }
        var what = "map \"" + m.Name + "\"";
        if (_huyLuotChuyen) return TIEN_TO_CHUYEN + what + ": cancelled — nothing transferred.";
        var nguon = _duAn;
        var kia = ReferenceEquals(k.A, nguon) ? k.B : k.A;
        long lech = LechSangKia();
        var cau = new List<string>();
        if (lc.CauTruc)
        {
            var thuMuc = lc.CoThuMuc ? _pr.ThuMuc.FirstOrDefault(t => t.ChiSo == m.ThuMuc && t.IdDungSan == 0)?.Ten : null;
            cau.Add(TrongDuAn(kia, () => ThemDinhNghiaChuyenSang(m, lech, thuMuc)));
        }
        if (lc.Kieu is >= 0 and <= 2)
        {
            var ctx = new hz { edg = this, nguon = _pr.Image, lech = lech, noiDung = true, cau = cau, what = what, tenNguon = Path.GetFileName(_pr.Path ?? "") };
            bool tiep = TrongDuAn(kia, () =>
            {
                if (!ctx.CheckAxis(m.X, "X", ref _trucTatCa, out var diemX, out var chepX)) return false;
                if (!ctx.CheckAxis(m.Y, "Y", ref _trucTatCaY, out var diemY, out var chepY)) return false;
                if (chepX) ctx.CopyAxis(m.X, diemX, "X axis");
                if (chepY) ctx.CopyAxis(m.Y, diemY, "Y axis");
                return true;
            });
            if (tiep)
                cau.Add(lc.Kieu != 0 && (m.Float || m.Bit)
                    ? what + ": " + (m.Float ? "floating point" : "bit") + " cells can only be transferred absolute — values not transferred."
                    : lc.Kieu == 0 && lc.ChiKhiMap != 0 && !m.Bit ? ChepMapKhi(m, lech, lc, kia, what)
                    : ChuyenVung(nguon, m.Addr, m.ByteLen, m.Bit ? 1 : m.Elem, m.Be, m.Signed, lc) ?? "");
        }
        return TIEN_TO_CHUYEN + what + ": " + string.Join("  ·  ", cau.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>Absolute transfer of only the cells where the source is above (ChiKhiMap 1) or
    /// below (2) the target; with "Even unchanged" off, only cells changed against the source's Original.</summary>
    private string ChepMapKhi(OlsMap m, long lech, LuaChonChuyen lc, DuAnMo kia, string what)
    {
        byte[] anh = _pr.Image, goc = _pr.Original;
        if (goc != null && m.Addr + (long)m.ByteLen > goc.Length) goc = null;
        var tenNguon = Path.GetFileName(_pr.Path ?? "");
        return TrongDuAn(kia, () =>
        {
            long dich = m.Addr + lech;
            var anhDich = _pr?.Image;
            if (anhDich == null || dich < 0 || dich + m.ByteLen > anhDich.Length)
                return what + ": lies outside the image of the other project at Offset " + DeltaText(lech) + " — nothing transferred.";
            var md = m.SaoNong();
            md.Addr = (uint)dich;
            var khung = new byte[m.ByteLen];
            Buffer.BlockCopy(anhDich, (int)dich, khung, 0, m.ByteLen);
            for (int i = 0; i < m.Count; i++)
            {
                double a = m.RawAt(anh, i), b = md.RawAt(anhDich, i);
                if (!lc.MoiO && goc != null && a == m.RawAt(goc, i)) continue;
                if (lc.ChiKhiMap == 1 ? a <= b : a >= b) continue;
                Buffer.BlockCopy(anh, (int)(m.Addr + (long)i * m.Elem), khung, i * m.Elem, m.Elem);
            }
            return ChepTuAnh(khung, tenNguon, dich, m.ByteLen, -dich, what);
        });
    }

    /// <summary>
    /// Create / add to parallel maps: the Parallel maps dialog for <paramref name="seed"/> with
    /// the selected maps ticked; OK puts the ticked maps into one parallel group, optionally keeps
    /// their data in sync (native projects), hides them and gives them the seed's name, axis
    /// descriptions and axis sources.
    /// </summary>
    internal void MoHopMapSongSong(OlsMap seed, List<OlsMap> maps)
    {
        if (_pr == null || seed == null) return;
        var pr = _pr;
        int nhom = seed.NhomSongSong > 0 ? seed.NhomSongSong
            : maps.FirstOrDefault(x => x.NhomSongSong > 0)?.NhomSongSong ?? pr.Maps.Max(x => x.NhomSongSong) + 1;
        var thanhVien = pr.Maps.Where(x => x.NhomSongSong == nhom && !ReferenceEquals(x, seed)).ToList();
        using var hop = new HopMapSongSong(seed, nhom, thanhVien, maps,
            (phienBan, nguong) => MapSongSongDaCo.TrongNguong(phienBan || pr.Original == null ? pr.Image : pr.Original, seed, pr.Maps, nguong),
            pr.Original != null, dongBoDuoc: LaProjectRieng, lyDoNguong: MapSongSongDaCo.LyDoKhongNguong(seed));
        if ((HopMapSongSongThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || !ReferenceEquals(_pr, pr)) return;
        var ds = hop.DaTich;
        foreach (var x in ds.Append(seed)) x.NhomSongSong = hop.Nhom;
        if (hop.AnKhac.Checked) foreach (var x in ds) _mapAn.Add(x);
        // Keep data in sync: straight copy blocks, so editing one map of the group edits the others.
        int khoi = hop.DongBo.Checked && hop.DongBo.Enabled ? TaoKhoiDongBo(seed, ds) : 0;
        var cau = "Parallel group #" + hop.Nhom + ": " + (ds.Count + 1) + " maps" + (hop.AnKhac.Checked ? ", the others hidden from the list" : "")
            + (khoi > 0 ? ", " + khoi + " sync block(s) added" : "") + ".";
        bool ten = hop.TenMap.Checked, moTa = hop.MoTaTruc.Checked, nguonTruc = hop.NguonTruc.Checked;
        if (ds.Count > 0 && (ten || moTa || nguonTruc))
        {
            static GoiTruc? Goi(OlsAxis? a) => a == null ? null : new GoiTruc
            {
                Ten = a.Name ?? "", DonVi = a.Unit ?? "", HeSo = a.Factor, DoDoi = a.Offset, Precision = a.Precision,
                CoDau = a.Signed, Nguon = a.DataSrc, DiaChi = a.Nhung ? null : a.Addr, ToChuc = a.DataOrg,
            };
            var goi = new GoiThuocTinhMap
            {
                Nguon = seed.Name ?? "", Ten = seed.Name ?? "", MoTa = seed.Desc ?? "", DonVi = seed.Unit ?? "",
                CoTruc = seed.X != null || seed.Y != null, X = Goi(seed.X), Y = Goi(seed.Y),
                Chon = new TuyChonGoi
                {
                    Ten = ten || moTa, MoTaMap = ten, MoTaX = moTa && seed.X != null, MoTaY = moTa && seed.Y != null,
                    ToChuc = nguonTruc, DiaChi = nguonTruc, DuLieuX = nguonTruc && seed.X != null, DuLieuY = nguonTruc && seed.Y != null,
                },
            };
            cau += "  " + DanThuocTinhNhieuMap(goi, ds);
        }
        FillTree();
        Bao(cau);
    }

    /// <summary>Export CSV/JSON map list (Ctrl+Alt+J): every map of the project, or the maps
    /// selected in the map list when several are; the file type follows the chosen name.</summary>
    internal void XuatDanhSachMap()
    {
        if (_pr == null) { Bao("Export CSV/JSON map list — no project is open."); return; }
        var chon = _chonCay.Count >= 2 ? _chonCay.Select(n => n.Tag as OlsMap).Where(m => m != null && _pr.Maps.Contains(m)).ToList() : [];
        var ten = HoiTenLuu("Export CSV/JSON map list", "CSV map list (*.csv)|*.csv|JSON map list (*.json)|*.json",
            Path.GetFileNameWithoutExtension(_pr.Path ?? "maps") + " maps.csv");
        if (ten == null) return;
        var tc = new TuyChonDanhSachMap
        {
            Chon = chon.Count > 0 ? MapXuatDanhSach.DaChon : MapXuatDanhSach.TatCa,
            ViTriDaChon = new HashSet<int>(chon.Select(m => m!.RecordAt)),
        };
        var noiDung = DanhSachMapXuat.Xuat(_pr, _pr.Image, Moc, tc, LaJson(ten), out var lyDo);
        GhiBangMap(ten, noiDung, lyDo, chon.Count > 0 ? chon.Count + " selected maps" : "the map list");
    }

    /// <summary>Export selected maps to CSV/JSON (native projects): a table of their definitions
    /// that "Update map definitions from CSV/JSON" reads back.</summary>
    internal void XuatBangCapNhatMap(List<OlsMap> maps)
    {
        if (_pr == null || maps.Count == 0) return;
        var ten = HoiTenLuu("Export selected maps to CSV/JSON", "CSV (*.csv)|*.csv|JSON (*.json)|*.json",
            Path.GetFileNameWithoutExtension(_pr.Path ?? "maps") + " maps.csv");
        if (ten == null) return;
        GhiBangMap(ten, DanhSachMapXuat.XuatBangCapNhat(_pr, maps, LaJson(ten)), null, maps.Count + " maps");
    }

    private static bool LaJson(string ten) => string.Equals(Path.GetExtension(ten), ".json", StringComparison.OrdinalIgnoreCase);

    private void GhiBangMap(string ten, byte[]? noiDung, string? lyDo, string gi)
    {
        if (noiDung == null) { Bao("Export map list: " + lyDo); return; }
        try { GhiFileAnToan.Ghi(ten, noiDung); }
        catch (Exception loi) when (loi is IOException or UnauthorizedAccessException)
        {
            Bao("Export map list: " + Path.GetFileName(ten) + " could not be written — " + loi.Message);
            return;
        }
        _wb.Log("Export map list: " + gi + " written to " + ten + ".");
        Bao("Exported " + gi + " to " + Path.GetFileName(ten) + ".");
    }
}
