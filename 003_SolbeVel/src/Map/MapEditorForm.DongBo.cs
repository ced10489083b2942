/*
 * Keeps several windows that show different versions of one project in step, and manages sync
 * blocks that carry bytes from one image area to another. Opening a version either activates a
 * window in the same group that already shows it, or loads a new window through FinishLoad and
 * rejoins the group afterwards. DongBoCuaSoKhac pushes this profile's changes into every other
 * window through TrongDuAn, and the _dangDongBo counter blocks re-entry while it runs. The
 * sync-block helpers create straight-copy blocks, drop blocks tied to removed maps, reverse the
 * bytes written along with an undo step, and carry difference or percent changes through blocks
 * after undo or redo, raising _khongLanTruyen while they write.
 */
using System.Runtime.InteropServices;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// True only when nothing is flagged unsaved, _luuRa is null and the map count is zero; without
    /// _hs it counts every project map, otherwise only MapChuaVaoFile.
    /// </summary>
    private bool KhongCoThayDoiNao => !CoDoiChuaLuu && _luuRa == null
        && (_hs == null ? _pr?.Maps.Count ?? 0 : MapChuaVaoFile.Count) == 0;

    internal IReadOnlyList<SyncBlockOls>? SyncBlockChoTest => _pr?.SyncBlock;

    internal bool VuaTao => _vuaTao;

    /// <summary>Mở cửa sổ tổng quan của ảnh đang mở (nhấp đúp để nạp lại).</summary>
    internal void MoTongQuan()
    {
        var anh = _pr?.Image;
        // A missing or zero-length image shows a message and opens nothing.
        if (anh == null || anh.Length <= 0)
        {
            Bao("Overview — open a project first.");
            return;
        }
        // Handlers are attached only when the window is created, so calling this again on a live
        // window does not stack duplicate handlers.
        if (_tongQuan == null || _tongQuan.IsDisposed)
        {
            _tongQuan = new CuaSoTongQuan();
            _tongQuan.BieuDo.MouseDoubleClick += (_, _) => NapTongQuan();
            _tongQuan.BanDo.MouseDoubleClick += (_, _) => NapTongQuan();
            _tongQuan.Nhay += off =>
            {
                // Offsets at or past the end of the image are ignored; page 0 is shown before
                // GotoOffset moves the view.
                if (_pr?.Image == null || off >= _pr.Image.Length) return;
                ShowPage(0);
                _hex.GotoOffset(off, 0);
            };
        }
        NapTongQuan();
        HienCongCu(_tongQuan, "Overview", true);
    }

    private void NapTongQuan()
    {
        // Does nothing while _dangTam is above zero or the overview window is gone.
        if (_dangTam > 0 || _tongQuan == null || _tongQuan.IsDisposed) return;
        // Each secondary range becomes a (start, end) pair, so Tu 0x100 with Len 0x20 is passed as
        // (0x100, 0x120).
        _tongQuan.DatDuLieu(_pr?.Image?.Length ?? 0, _hex?.DisplayBase ?? 0u,
            _pr?.Maps ?? Enumerable.Empty<OlsMap>(), _img?.VanBan?.KhoangPhu.Select(k => (k.Tu, k.Tu + k.Len)).ToList());
        NapMocTongQuan();
    }

    private void NapMocTongQuan()
    {
        if (_dangTam > 0 || _tongQuan == null || _tongQuan.IsDisposed) return;
        _tongQuan.DatMoc(_pr?.Image, Moc, MienMocLechHieuLuc);
        _tongQuan.HenLop(_pr?.Image, _pr?.Maps, _hex?.DisplayBase ?? 0u, _pr?.Original ?? _img?.Original);
    }

    /// <summary>
    /// The current project uses the _hs field directly; any other project's profile is read back
    /// with Doc("_hs").
    /// </summary>
    private HoSoOls? HoSoCua(DuAnMo? d)
        => d != _duAn ? d?.Doc("_hs") as HoSoOls : _hs;

    /// <summary>Các cửa sổ khác (còn mở) trong cùng nhóm phiên bản với dự án này.</summary>
    private IEnumerable<DuAnMo> CuaSoVersionKhac()
        => _duAn?.Nhom != null
            ? _duAn.Nhom.CuaSo.Where(d => d != _duAn && _cacDuAn.Contains(d)).ToList()
            : Enumerable.Empty<DuAnMo>();

    /// <summary>
    /// Prefers a native project's VersionMo, then the .ols profile's; windows with neither give -1
    /// and are filtered out before duplicates are removed.
    /// </summary>
    internal IReadOnlyCollection<int> VersionMoCuaSoKhac()
        => CuaSoVersionKhac()
            .Select(d => NativeCua(d)?.Du?.VersionMo ?? HoSoCua(d)?.Du?.VersionMo ?? -1)
            .Where(k => k >= 0)
            .Distinct()
            .ToList();

    private HoSoDuAn? NativeCua(DuAnMo? d)
    {
        var img = d == _duAn ? _img : d?.Doc("_img") as LoadedImage;
        return img?.DuAnRieng;
    }

    private bool MoCuaSoVersionRieng(int k)
    {
        // Callers must have checked that _img and its DuAnRieng are non-null, as MoCuaSoVersion
        // does.
        var rieng = _img!.DuAnRieng!;
        if (k < 0 || k >= rieng.Du.Versions.Count) return false;
        // Asking for the version this window already shows succeeds without doing anything.
        if (k == rieng.Du.VersionMo) return true;
        var daMo = CuaSoVersionKhac().FirstOrDefault(d => NativeCua(d) is { } h && h.Du.VersionMo == k);
        if (daMo != null)
        {
            KichHoatDuAn(daMo, true);
            return true;
        }
        // Evaluated before FinishLoad while the fields still describe the window being left; when
        // true, the new window gets an empty _mocProjectRieng marker and a refreshed title.
        bool chuaLuu = CauTrucRiengChuaLuu();
        var moi = TepDuAn.MoThemVersion(rieng, k);
        var nhom = _duAn.Nhom ?? new NhomCuaSoVersion();
        if (_duAn.Nhom == null)
        {
            nhom.CuaSo.Add(_duAn);
            _duAn.Nhom = nhom;
        }
        string path = _img.Path;
        // _luuRa is saved here and written back after FinishLoad so the new window keeps the same
        // save target.
        string? luuRa = _luuRa;
        var img = new LoadedImage
        {
            Path = path, Kind = "rignostune", Image = moi.Du.Image, Original = moi.Du.Original,
            Project = moi.Du, DuAnRieng = moi
        };
        if (!FinishLoad(path, img, null, null, false, null, true)) return false;
        _luuRa = luuRa;
        // The group is attached again after the load so the window that is now current becomes a
        // member.
        _duAn.Nhom = nhom;
        nhom.CuaSo.Add(_duAn);
        if (chuaLuu)
        {
            _mocProjectRieng = Array.Empty<byte>();
            CapNhatTieuDe();
        }
        return true;
    }

    /// <summary>Project riêng có cấu trúc khác mốc đã lưu (so theo ảnh của phiên bản đang mở).</summary>
    private bool CauTrucRiengChuaLuu()
    {
        // Returns false when this is not a native project, there is no saved marker, or there is
        // no project.
        if (!LaProjectRieng || _mocProjectRieng == null || _pr == null) return false;
        var anh = _pr.Image;
        try
        {
            // The open version's image is swapped in only for the comparison, and the finally
            // block always puts the previous image back.
            if (_pr.VersionMo >= 0 && _pr.VersionMo < _pr.Versions.Count)
                _pr.Image = _pr.Versions[_pr.VersionMo].Image;
            return !((ReadOnlySpan<byte>)_mocProjectRieng).SequenceEqual(MocProjectRiengHienTai());
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // Any of these failures during the comparison is treated as unsaved structure.
            return true;
        }
        finally
        {
            _pr.Image = anh;
        }
    }

    /// <summary>Mở phiên bản k trong một cửa sổ mới của cùng nhóm (hoặc kích hoạt cửa sổ đã mở).</summary>
    internal bool MoCuaSoVersion(int k)
    {
        // Native projects take a separate path.
        if (_img?.DuAnRieng != null) return MoCuaSoVersionRieng(k);
        if (_hs?.Du == null || k < 0 || k >= _hs.Du.Versions.Count) return false;
        if (k == _hs.Du.VersionMo) return true;
        var daMo = CuaSoVersionKhac().FirstOrDefault(d => HoSoCua(d)?.Du?.VersionMo == k);
        if (daMo != null)
        {
            KichHoatDuAn(daMo, true);
            return true;
        }
        HoSoOls hs;
        try
        {
            // If the version cannot be opened, the error is logged, shown to the user, and false
            // is returned.
            hs = OlsGhi.MoThemVersion(_hs, k);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            _wb.Log("⚠ Could not open version: " + ex.Message);
            Bao("Could not open version: " + ex.Message);
            return false;
        }
        var nhom = _duAn.Nhom;
        if (nhom == null)
        {
            nhom = new NhomCuaSoVersion();
            nhom.CuaSo.Add(_duAn);
            _duAn.Nhom = nhom;
        }
        string? luuRa = _luuRa;
        // The outside maps and their sources are collected from the old _hs before FinishLoad
        // replaces it, then registered again on the new profile.
        var mapNgoai = MapChuaVaoFile;
        nhom.GhiNhanMapNgoai(_duAn, mapNgoai);
        var thuMuc = _pr?.ThuMuc;
        var nguonNgoai = mapNgoai.Select(m => _hs.NgoaiCua(m)).Where(n => n != null).Distinct().ToList();
        // Endianness is decided on the new profile before its image is wrapped in a LoadedImage.
        Ols.DecideEndian(hs.Du);
        var img = new LoadedImage
        {
            Path = hs.DuongDanMo, Kind = "ols", Image = hs.Du.Image, Original = hs.Du.Original, Project = hs.Du
        };
        if (!FinishLoad(hs.DuongDanMo, img, hs, null, false, null, true)) return false;
        _luuRa = luuRa;
        foreach (var n in nguonNgoai)
            _hs.GhiNhanNgoai(n!);
        if (mapNgoai.Count > 0) GiuMapNgoaiSauVersion(mapNgoai, thuMuc);
        _duAn.Nhom = nhom;
        nhom.CuaSo.Add(_duAn);
        nhom.GhiNhanMapNgoai(_duAn, mapNgoai);
        CapNhatKhoaGhi();
        _wb.Log($"Version \"{_hs.Du.Versions[k].Name}\" opened in a new window — {nhom.CuaSo.Count} windows of this project.");
        return true;
    }

    /// <summary>Đưa thay đổi của hồ sơ này sang các cửa sổ phiên bản khác trong nhóm.</summary>
    private void DongBoCuaSoKhac()
    {
        // Returns early while a sync is already running, which prevents recursion when the other
        // windows change in turn.
        if (_dangDongBo > 0 || _hs == null) return;
        var cacCuaSo = CuaSoVersionKhac().ToList();
        var nguon = _hs;
        int[] daXoa = nguon.XoaChuaDongBo.ToArray();
        // Pending deletions are cleared even when no other window exists, so they are not applied
        // later.
        nguon.XoaChuaDongBo.Clear();
        if (cacCuaSo.Count == 0) return;
        var duAn = _duAn;
        // The index remapping is computed once from the deleted indices and reused for every
        // window.
        var doi = OlsGhi.DoiChiSoSauXoa(daXoa);
        // nguon and luuRa are captured before the loop because the lambda reads _hs and _luuRa in
        // the window TrongDuAn runs it in.
        string? luuRa = _luuRa;
        _dangDongBo++;
        try
        {
            foreach (var cuaSo in cacCuaSo)
            {
                TrongDuAn(cuaSo, () =>
                {
                    if (_hs == null) return;
                    // The in-file maps are snapshotted before syncing so HienLaiGiuHoanTac can
                    // redisplay them while keeping undo history.
                    var mapTruoc = _hs.MapTrongFile.ToList();
                    try
                    {
                        OlsGhi.DongBoCuaSo(_hs, nguon, doi);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
                    {
                        // A failure in one window is logged and that window is skipped; the
                        // remaining windows are still synced.
                        _wb.Log("⚠ Window of version could not follow the project change: " + ex.Message);
                        return;
                    }
                    if (luuRa != null) _luuRa = luuRa;
                    HienLaiGiuHoanTac(mapTruoc);
                });
            }
        }
        finally { _dangDongBo--; }
        // Afterwards the originating window is activated again, but only if it is still open and
        // no temporary state is active.
        if (_dangTam == 0 && _cacDuAn.Contains(duAn))
        {
            KichHoatDuAn(duAn, true);
            if (_page == 0 && (_wHex?.Hien ?? false))
                HexDangHien?.Focus();
        }
        FillTree();
        CapNhatKhoaGhi();
        CapNhatTieuDe();
        UpdateStatus();
    }

    private void RoiNhomCuaSoVersion()
    {
        var nhom = _duAn?.Nhom;
        if (nhom == null) return;
        nhom.CuaSo.Remove(_duAn!);
        nhom.MapDaBiet.Remove(_duAn!);
        _duAn!.Nhom = null;
        // When only one window is left, its group is cleared too, so a group never holds a single
        // window.
        if (nhom.CuaSo.Count == 1) nhom.CuaSo[0].Nhom = null;
    }

    /// <summary>Hoàn lại các byte đồng bộ kèm theo bước <paramref name="khoaCu"/>; bản ngược lại
    /// gắn vào bước <paramref name="khoaMoi"/>.</summary>
    private void TraKemDongBo(byte[]? khoaCu, byte[]? khoaMoi)
    {
        // Remove consumes the entry, so the same step cannot be reversed twice; a null key, a
        // missing entry or an empty list does nothing.
        if (khoaCu == null || !_kemDongBo.Remove(khoaCu, out var kem) || kem.Count == 0) return;
        var viec = new List<(uint Addr, byte[] Truoc)>();
        _khongLanTruyen = true;
        try
        {
            // — theo thứ tự vừa áp, lần này ngược lại
            for (int i = kem.Count - 1; i >= 0; i--)
            {
                var (viTri, mau) = kem[i];
                // Entries that would run past the end of the image are skipped.
                if (viTri + mau.Length > _pr.Image.Length) continue;
                var hien = new byte[mau.Length];
                Buffer.BlockCopy(_pr.Image, (int)viTri, hien, 0, hien.Length);
                // Inserting at index 0 while walking backwards keeps viec in forward order; writes
                // A then B are restored B then A, and viec ends as [A, B].
                viec.Insert(0, (viTri, hien));          // giữ thứ tự để record lại đúng
                Buffer.BlockCopy(mau, 0, _pr.Image, (int)viTri, mau.Length);
                AfterImageEdit(viTri, mau.Length);
            }
        }
        finally { _khongLanTruyen = false; }
        // Stored under the new step's key so that redoing can reverse this restore in turn.
        if (khoaMoi != null && viec.Count > 0) _kemDongBo[khoaMoi] = viec;
    }

    /// <summary>Dọn việc kèm của các bước không còn để quay về.</summary>
    private void DonKemDongBo()
    {
        if (_kemDongBo.Count == 0) return;
        // Keys are the byte arrays of undo steps, so lookups use reference identity; entries that
        // no undo or redo step still references are removed.
        var song = new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        foreach (var b in _undo) if (b.Truoc != null) song.Add(b.Truoc);
        foreach (var b in _redo) if (b.Truoc != null) song.Add(b.Truoc);
        foreach (var k in _kemDongBo.Keys.Where(k => !song.Contains(k)).ToList())
            _kemDongBo.Remove(k);
    }

    /// <summary>Tạo khối chép thẳng từ map có địa chỉ cao nhất sang từng map cùng độ dài còn lại.</summary>
    internal int TaoKhoiDongBo(OlsMap? seed, IEnumerable<OlsMap> maps)
    {
        // Returns 0 unless this is a native project with a project loaded and the seed map has a
        // positive length.
        if (!LaProjectRieng || _pr == null || seed == null || seed.ByteLen <= 0) return 0;
        var nguon = new[] { seed }
            .Concat(maps.Where(m => m != null && m != seed && m.ByteLen == seed.ByteLen))
            .Distinct().OrderBy(m => m.Addr).ToList();
        if (nguon.Count < 2) return 0;
        // After sorting by address the last map is the highest; maps at 0x200, 0x100 and 0x300
        // give 0x300, which is paired as Dich with 0x100 and 0x200 as Nguon, adding two blocks.
        OlsMap moi = nguon[^1];
        int them = 0;
        foreach (var m in nguon.Take(nguon.Count - 1))
        {
            _pr.SyncBlock ??= new List<SyncBlockOls>();
            // A pair that already exists is skipped, so repeated calls add nothing new.
            if (_pr.SyncBlock.Any(s => s.Dich == moi.Addr && s.Nguon == m.Addr)) continue;
            _pr.SyncBlock.Add(OlsSyncBlock.TaoChepThang(moi.Addr, m.Addr, (uint)seed.ByteLen));
            them++;
        }
        if (them > 0) _daSuaTuLanLuu = true;
        return them;
    }

    private void KhoiTaoDongBoLucMo()
    {
        // Both collections compare by reference, so equal-looking blocks or arrays stay distinct.
        _kemDongBo = new Dictionary<byte[], List<(uint, byte[])>>(ReferenceEqualityComparer.Instance);
        _khoiDaTraLoi = new HashSet<SyncBlockOls>(ReferenceEqualityComparer.Instance);
        if (_pr?.SyncBlock == null) return;
        foreach (var s in _pr.SyncBlock)
        {
            // A block counts as already answered when it is a manually synced block or when Trung
            // returns true; a false or null result leaves it out.
            if (!KhoiTayDaDongBo(s) && OlsSyncBlock.Trung(s, _pr.Image) != true) continue;
            _khoiDaTraLoi.Add(s);
        }
    }

    private static bool KhoiTayDaDongBo(SyncBlockOls s)
    {
        var cheDo = default(OlsSyncBlock.CheDoKhoi);
        bool laAnh = false, coLech = false;
        // True only when DocCo succeeds, the block is an image block, and coLech is false.
        return OlsSyncBlock.DocCo(s, out cheDo, out laAnh, out coLech) && laAnh && !coLech;
    }

    /// <summary>Bỏ các khối gắn với map bị bỏ; chuỗi khối mất đích thì nối lại giữa các nguồn còn lại.</summary>
    internal int GoKhoiKhiBoMap(IReadOnlyCollection<OlsMap> bo)
    {
        var khoi = _pr?.SyncBlock;
        if (khoi == null || khoi.Count == 0 || bo == null || bo.Count == 0) return 0;
        var diaChiBo = new HashSet<uint>(bo.Select(m => m.Addr));
        int truoc = khoi.Count;
        // Blocks whose Dich is removed are grouped by (Dich, SoByte), and the group's surviving
        // sources are chained to the highest of them; sources 0x100 and 0x200 of a removed 0x300
        // become Dich 0x200 fed by Nguon 0x100.
        foreach (var nhom in khoi.Where(s => diaChiBo.Contains(s.Dich)).GroupBy(s => (s.Dich, s.SoByte)).ToList())
        {
            var conLai = nhom.Select(s => s.Nguon).Where(a => !diaChiBo.Contains(a)).Distinct().OrderBy(a => a).ToList();
            khoi.RemoveAll(s => nhom.Contains(s));
            if (conLai.Count < 2) continue;
            uint moi = conLai[^1];
            foreach (var a in conLai.Take(conLai.Count - 1))
            {
                if (!khoi.Any(s => s.Dich == moi && s.Nguon == a))
                    khoi.Add(OlsSyncBlock.TaoChepThang(moi, a, nhom.Key.SoByte));
            }
        }
        // Every remaining block that touches a removed address on either side is dropped; the
        // result is the net drop in count, after any re-linked blocks were added.
        khoi.RemoveAll(s => diaChiBo.Contains(s.Dich) || diaChiBo.Contains(s.Nguon));
        return truoc - khoi.Count;
    }

    internal string TrangThaiDongBo
        => OlsSyncBlock.TrangThai(_pr?.SyncBlock, _pr?.Image, _khoiDaTraLoi.Contains);

    /// <summary>Có khối đồng bộ để áp: project riêng, hoặc hồ sơ .ols không bị khoá ghi.</summary>
    private bool CoDongBo => (LaProjectRieng || (_hs != null && _hs.LyDoKhoaGhi == null))
        && (_pr?.SyncBlock?.Count ?? 0) > 0;

    /// <summary>Sau hoàn tác/làm lại: lan vùng vừa đổi qua các khối chênh lệch/phần trăm.</summary>
    private void LanPhanTramSauHoanTac(uint addr, byte[] truoc)
    {
        // Needs applicable sync blocks and a non-empty previous byte range.
        if (!CoDongBo || truoc is not { Length: > 0 }) return;
        var anh = _pr!.Image;
        var goc = AnhGocDuAn();
        // Requires an original image that is a different array of the same length, and a changed
        // range that lies inside the image.
        if (goc == null || goc == anh || goc.Length != anh.Length || addr + truoc.Length > anh.Length) return;
        _khongLanTruyen = true;
        var cheDo = default(OlsSyncBlock.CheDoKhoi);
        bool laAnh = false, coLech = false;
        try
        {
            foreach (var s in _pr.SyncBlock!)
            {
                // Only image blocks without coLech and in difference or percent mode are
                // transferred.
                if (!OlsSyncBlock.DocCo(s, out cheDo, out laAnh, out coLech) || !laAnh || coLech
                    || cheDo is not (OlsSyncBlock.CheDoKhoi.ChenhLech or OlsSyncBlock.CheDoKhoi.ChenhPhanTram))
                    continue;
                bool phanTram = cheDo == OlsSyncBlock.CheDoKhoi.ChenhPhanTram;
                // A cell size of 0 means this block cannot transfer the range, and it is skipped.
                int size = CoOChuyen(s, addr, addr + truoc.Length, phanTram, out var lyDo,
                    out bool soThuc, out bool be, out bool coDau);
                if (size == 0) continue;
                // The predicate limits the transfer to positions inside addr..addr+len, and each
                // write is logged with its mode.
                foreach (var ghi in OlsSyncBlock.ChuyenWord(s, anh, goc, addr, truoc.Length, phanTram,
                             p => p >= addr && p < addr + truoc.Length, out lyDo, !be, size, soThuc, coDau))
                {
                    Buffer.BlockCopy(ghi.Byte, 0, anh, (int)ghi.ViTri, ghi.Byte.Length);
                    AfterImageEdit(ghi.ViTri, ghi.Byte.Length);
                    _wb.Log($"Sync block: {ghi.Byte.Length} bytes written at {Disp(ghi.ViTri)}"
                        + (size == 1 ? " (8-bit cell copied, after undo)."
                            : phanTram ? " (percent, after undo)." : " (difference, after undo)."));
                }
            }
        }
        finally { _khongLanTruyen = false; }
    }

    /// <summary>Cỡ ô (1/2/4 byte) để chuyển giá trị qua khối <paramref name="s"/> trong vùng tu..den,
    /// kèm kiểu số của ô; 0 và <paramref name="lyDo"/> khi chưa chuyển được.</summary>
    private int CoOChuyen(SyncBlockOls s, long tu, long den, bool phanTram, out string? lyDo,
        out bool soThuc, out bool be, out bool coDau)
    {
        string CheDo() => phanTram ? "percent" : "difference";
        lyDo = null;
        // Starts from the Hexdump's number settings; a floating-point view always uses 4-byte
        // cells.
        soThuc = _hex.SoThuc;
        be = _hex.Be;
        coDau = _hex.Signed;
        int size = soThuc ? 4 : _hex.Elem;
        // If the range overlaps the Nguon area, that side is the source; otherwise the Dich area
        // is.
        bool orTreVe = tu < s.Nguon + s.SoByte && s.Nguon < den;
        long goc = orTreVe ? s.Nguon : s.Dich, dich = orTreVe ? s.Dich : s.Nguon;
        // The overlap is clipped to the source block; with Nguon 0x100, Dich 0x400, SoByte 0x10
        // and a range 0x108..0x120, d0..d1 is 0x108..0x110 and the mirrored range is 0x408..0x410.
        long d0 = Math.Max(tu, goc), d1 = Math.Min(den, goc + s.SoByte);
        OlsMap? sangHon = null;
        // Maps are checked on both the source range and the mirrored range; any bit map found on
        // either side stops the transfer.
        if (d0 < d1 && _pr?.Maps != null)
            foreach (var (a0, a1, tuGoc) in new[] { (d0, d1, true), (d0 - goc + dich, d1 - goc + dich, false) })
                foreach (var m in _pr.Maps)
                {
                    if (m.Addr >= a1 || m.Addr + m.ByteLen <= a0) continue;
                    if (m.Bit)
                    {
                        lyDo = $"{CheDo()} transfer where a bit map covers the cell is not known yet";
                        return 0;
                    }
                    if (m.Float)
                    {
                        // A float map on the source side forces 4-byte unsigned cells in that
                        // map's byte order.
                        if (tuGoc) { soThuc = true; size = 4; be = m.Be; coDau = false; }
                        continue;
                    }
                    // The widest map on the source side is remembered so its byte order and sign
                    // can be used later.
                    if (tuGoc && (sangHon == null || m.Elem > sangHon.Elem)) sangHon = m;
                    if (m.Elem <= size) continue;
                    // A wider map on the other side can raise the cell size only if its byte order
                    // matches the Hexdump's.
                    if (!tuGoc && m.Be != _hex.Be)
                    {
                        lyDo = "the map on the other area that sets the cell size has a different byte order from the Hexdump — not known yet";
                        return 0;
                    }
                    size = m.Elem;
                }
        // For whole-number cells, when the widest source-side map matches the final size, its byte
        // order and signedness replace the Hexdump's.
        if (!soThuc && sangHon != null && sangHon.Elem == size) { be = sangHon.Be; coDau = sangHon.Signed; }
        // Only 1-, 2- and 4-byte cells are supported; any other size returns 0 with a reason.
        if (size is not (1 or 2 or 4))
        {
            lyDo = $"{size}-byte cells are not supported";
            return 0;
        }
        return size;
    }

    private int CoOChuyen(SyncBlockOls s, long tu, long den, bool phanTram, out string? lyDo)
        => CoOChuyen(s, tu, den, phanTram, out lyDo, out _, out _, out _);

    /// <summary>true nếu vùng addr..addr+len chạm một khối chênh lệch/phần trăm chuyển được.</summary>
    private bool ChamKhoiTayChenhPhanTram(uint addr, int len)
    {
        // No sync blocks or an empty length means no block is touched.
        if (!CoDongBo || len <= 0) return false;
        var cheDo = default(OlsSyncBlock.CheDoKhoi);
        bool laAnh = false, coLech = false;
        foreach (var s in _pr!.SyncBlock!)
        {
            if (!OlsSyncBlock.DocCo(s, out cheDo, out laAnh, out coLech)
                    || !laAnh || coLech
                    || cheDo is not (OlsSyncBlock.CheDoKhoi.ChenhLech or OlsSyncBlock.CheDoKhoi.ChenhPhanTram)) continue;
            // The block must have a usable cell size and overlap either its Dich or its Nguon
            // area; the ends are computed as long so adding SoByte cannot wrap in uint arithmetic.
            if (CoOChuyen(s, addr, addr + len, cheDo == OlsSyncBlock.CheDoKhoi.ChenhPhanTram, out _) != 0
                && ((addr < s.Dich + (long)s.SoByte && s.Dich < addr + len)
                    || (addr < s.Nguon + (long)s.SoByte && s.Nguon < addr + len)))
                return true;
        }
        return false;
    }
}
