/*
 * Keeps several windows that show versions of one separately saved project in step, and builds
 * snapshots of that project. DongBoMapRieng copies the map list, folder and notes from the active
 * window into every other version window, and DongBoVersionRieng shares the version list and
 * Original bytes the same way. Work on another window runs inside TrongDuAn, where _img and _pr
 * refer to that window. DungBanChepProjectRieng builds a copy of the project with the hex view
 * settings and a deferred fix-up action. Its output is either read back as a snapshot or hashed
 * into a baseline for detecting unsaved changes. The version dialogs check that nothing changed
 * while they were open before anything is applied.
 */
using System.Drawing;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Reflection;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;
#pragma warning disable CA1416
namespace SolbeVel.Map;
internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Nesting depth of DongBoMapRieng; while it is above zero, further calls return at once, so a
    /// sync cannot start inside another sync.
    /// </summary>
    int _dangDongBo;

    void DongBoMapRieng()
    {
        HoSoDuAn? source = _img?.DuAnRieng;
        if (source is null || _dangDongBo > 0) return;
        TepDuAn.GiuNguonMapPhien(source);
        // Only windows that have their own native project take part; if there are none, nothing is
        // linked or copied.
        List<DuAnMo> windows = CuaSoVersionKhac().Where(d => NativeCua(d) is not null).ToList();
        if (windows.Count == 0) return;
        // Maps without a link entry are linked to themselves, so every map has an import key for
        // finding its counterpart. Example: a new map M gets M→M, and a window with no map linked
        // to M later receives a fresh copy linked to M.
        foreach (OlsMap map in _pr.Maps)
            if (!source.MapLienKet.ContainsKey(map)) source.MapLienKet[map] = map;
        // Raised before the loop and lowered in finally, so an exception still releases the guard.
        _dangDongBo++;
        try
        {
            foreach (DuAnMo duOther in windows)
                TrongDuAn(duOther, () =>
                {
                    // Inside TrongDuAn, _img and _pr belong to the other window, so other is that
                    // window's project while source stays this window's.
                    HoSoDuAn other = _img.DuAnRieng!;
                    var before = new HashSet<OlsMap>(other.Du.Maps);
                    // Inverted link table from import key to that window's map; ToDictionary
                    // throws if two maps share one import key.
                    var nativeByImport = other.MapLienKet.ToDictionary(x => x.Value, x => x.Key);
                    var map = new Dictionary<OlsMap, OlsMap>();
                    var dirty = new List<OlsMap>();
                    foreach (OlsMap root in source.Du.Maps)
                    {
                        OlsMap import = source.MapLienKet[root];
                        if (!nativeByImport.TryGetValue(import, out OlsMap? copy))
                        {
                            // No counterpart exists, so a fresh copy is linked to the same import
                            // key and marked dirty.
                            copy = root.SaoChoViecNen();
                            other.MapLienKet[copy] = import;
                            dirty.Add(copy);
                        }
                        else if (!before.Contains(copy) || !DinhNghiaMapGiong(root, copy))
                        {
                            // The counterpart was dropped from that window's list or its
                            // definition differs. The existing map object is kept and receives the
                            // definition of a new copy of root.
                            ChepDinhNghia(root.SaoChoViecNen(), copy);
                            dirty.Add(copy);
                        }
                        map[root] = copy;
                    }
                    // Any map in the other window that no source map leads to is removed.
                    var retained = new HashSet<OlsMap>(map.Values);
                    var removed = other.Du.Maps.Where(m => !retained.Contains(m)).ToList();
                    if (dirty.Count > 0 || removed.Count > 0)
                    {
                        // Open frames are recorded, and the frames of changed and removed maps are
                        // closed before the list is replaced. MoLaiKhung reopens them, mapping
                        // removed maps to null.
                        var xem = ChupKhungMo();
                        foreach (OlsMap old in dirty.Concat(removed)) DongKhungCua(old);
                        // Axes read from the image are refilled from that window's own _pr.Image.
                        // These are axes that are not embedded, have a DataSrc other than 0 or 4,
                        // and have at least one element.
                        foreach (OlsMap copy in dirty)
                            foreach (OlsAxis? axis in new OlsAxis?[] { copy.X, copy.Y })
                                if (axis is not null && !axis.Nhung && axis.DataSrc is not (0 or 4) && axis.Elem > 0)
                                    Ols.FillAxis(axis, _pr.Image, axis.Be);
                        other.Du.Maps.Clear();
                        // Rebuilt in source order, so every window ends up with the same map order
                        // as this one.
                        other.Du.Maps.AddRange(source.Du.Maps.Select(m => map[m]));
                        MoLaiKhung(xem, m => removed.Contains(m) ? null : m);
                    }
                    // The folder is copied every time. Notes are copied only when they differ, and
                    // then they are reloaded, pushed to the hex view, marked unsaved and
                    // repainted.
                    other.Du.ThuMuc = source.Du.ThuMuc;
                    if (!GhiChuGiong(other.Du.GhiChu, source.Du.GhiChu))
                    {
                        other.Du.GhiChu = SaoGhiChu(source.Du.GhiChu);
                        other.Du.LyDoGhiChu = source.Du.LyDoGhiChu;
                        LoadNotes();
                        _hex.GhiChu = _pr.GhiChu;
                        _daSuaTuLanLuu = true;
                        Invalidate(true);
                        _table?.Invalidate();
                    }
                    // Translated through map; entries with no counterpart are dropped.
                    other.MapTuFile = source.MapTuFile.Where(map.ContainsKey).Select(m => map[m]).ToList();
                    other.MapTuChon = source.MapTuChon.Where(map.ContainsKey).Select(m => map[m]).ToList();
                });
            return;
        }
        finally { _dangDongBo--; }
    }

    /// <summary>
    /// Two maps match when every field listed in TRUONG_MAP compares equal under
    /// GiaTriDinhNghiaGiong.
    /// </summary>
    static bool DinhNghiaMapGiong(OlsMap a, OlsMap b) =>
        TRUONG_MAP.All(f => GiaTriDinhNghiaGiong(f.GetValue(a), f.GetValue(b)));
    /// <summary>
    /// Same reference, including two nulls, counts as equal, and a single null or differing runtime
    /// types count as unequal. Axes compare all public fields, but Values only when the first axis
    /// is embedded, because other axes are refilled from each window's image. Arrays compare by
    /// length and then element by element, and anything else uses Equals.
    /// </summary>
    static bool GiaTriDinhNghiaGiong(object? x, object? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null || x.GetType() != y.GetType()) return false;
        if (x is OlsAxis ax && y is OlsAxis ay)
            return typeof(OlsAxis).GetFields().Where(f => f.Name != nameof(OlsAxis.Values) || ax.Nhung)
                .All(f => GiaTriDinhNghiaGiong(f.GetValue(ax), f.GetValue(ay)));
        if (x is Array aa && y is Array ba)
            return aa.Length == ba.Length && aa.Cast<object?>().Zip(ba.Cast<object?>(), GiaTriDinhNghiaGiong).All(eq => eq);
        return x.Equals(y);
    }

    /// <summary>
    /// This window's versions are synced first, then each other window's, with this window's
    /// Original bytes. The tree, title, write lock and status refresh runs once, for this window.
    /// </summary>
    void DongBoVersionRieng()
    {
        TepDuAn.DongBoVersion(_img.DuAnRieng!);
        // Captured before the loop because inside TrongDuAn, _pr is the other window's project.
        byte[]? original = _pr.Original;
        _img.Original = _pr.Original;
        _tt = ThongTinDuAn.Doc(_img.Path, _pr);
        DatLaiMocSauVersionRieng();
        foreach (DuAnMo duOther in CuaSoVersionKhac())
            TrongDuAn(duOther, () =>
            {
                // Windows that no longer have a native project are skipped.
                if (_img?.DuAnRieng is null) return;
                TepDuAn.DongBoVersion(_img.DuAnRieng);
                _pr.Original = original;
                _img.Original = _pr.Original;
                _tt = ThongTinDuAn.Doc(_img.Path, _pr);
                DatLaiMocSauVersionRieng();
            });
        FillTree();
        CapNhatTieuDe();
        CapNhatKhoaGhi();
        UpdateStatus();
    }

    /// <summary>
    /// An anchor on this project's Original is cleared together with its related fields, since the
    /// sync may have replaced Original. Other anchors are only reapplied.
    /// </summary>
    void DatLaiMocSauVersionRieng()
    {
        if (_pr is null) return;
        if (_moc is { ProjectKhac: false, LaOriginal: true })
        {
            _moc = null; _mocSong = null; _lechMoc = 0; _anhMocLech = null; _dungSaiMoc = 0;
        }
        ApDungMoc();
    }

    void MoChonVersionRieng()
    {
        if (_pr.Versions.Count == 0) { Bao("This project has no versions to open."); return; }
        DuAnMo source = _duAn!;
        HoSoDuAn native = _img.DuAnRieng!;
        // Without a group, only this window counts.
        var windows = source.Nhom?.CuaSo?.ToArray() ?? new[] { source };
        // Snapshot of the versions open in the group, plus the undo and redo stacks. ConNguon
        // compares the live state against these to detect changes made while the dialog was open.
        var openVersions = windows.Select(NativeCua).OfType<HoSoDuAn>().Select(d => d.VersionCuaSo).Where(v => v is not null).Cast<OlsVersion>().ToArray();
        UndoItem[] undo = _undo.ToArray(), redo = _redo.ToArray();
        using HopChonVersion dlg = new(null, _pr, _tt?.Xe, false, VersionMoCuaSoKhac(), native)
        {
            ConNguon = () => NativeCua(source) == native
                && _img?.DuAnRieng == native
                && _pr.Versions.Contains(native.VersionCuaSo!)
                && windows.Select(NativeCua).OfType<HoSoDuAn>().Select(d => d.VersionCuaSo).Where(v => v is not null).SequenceEqual(openVersions)
                && _undo.SequenceEqual(undo)
                && _redo.SequenceEqual(redo)
        };
        // HopChonVersionThay, when set, takes the place of the modal ShowDialog.
        DialogResult ketQua = HopChonVersionThay is null ? dlg.ShowDialog(this) : HopChonVersionThay(dlg);
        // Checked whatever the dialog result. On any change, no version sync runs and no window is
        // opened.
        if (dlg.ConNguon() is false)
        {
            Bao("The source project, version or edit history changed. Open the dialog again.");
            return;
        }
        // The source window is made active again before versions are synced or a window is opened.
        KichHoatDuAn(source, true);
        if (dlg.DaDoi) DongBoVersionRieng();
        // A new window opens only on OK with exactly one selection.
        if (ketQua == DialogResult.OK && dlg.CacChon.Count == 1) MoCuaSoVersion(dlg.ChiSoChon);
    }

    void MoThuocTinhVersionRieng()
    {
        if (_pr.VersionMo < 0 || _pr.VersionMo >= _pr.Versions.Count)
        { Bao("Open a version with Open: Version before editing version properties."); return; }
        DuAnMo source = _duAn!;
        // Predicate from ChotMapNguon, checked inside the save callback and again after the dialog
        // closes.
        Func<bool> valid = ChotMapNguon();
        HoSoDuAn native = _img.DuAnRieng!;
        using HopThuocTinhVersion dlg = new(_pr, _pr.VersionMo, 0x357, tt =>
        {
            // The callback returns null on success or an error text for the dialog; an
            // ArgumentException from SuaThongTinVersion becomes its message.
            if (!KiemNguonSua(source, valid, "Properties: Version")) return "The source changed. Open the dialog again.";
            try { TepDuAn.SuaThongTinVersion(native, native.Du.VersionMo, tt); return null; }
            catch (ArgumentException e) { return e.Message; }
        });
        if (HopThuocTinhVersionThay is null) dlg.ShowDialog(this);
        else HopThuocTinhVersionThay(dlg);
        // Only a saved edit whose source is still valid leads to the sync and DoSave.
        if (!dlg.DaLuu || !valid()) return;
        KichHoatDuAn(source, true);
        DongBoVersionRieng();
        DoSave();
    }

    /// <summary>
    /// Without _hs, the result is _pr.Original, or _anhLucMo when that is null; with _hs, it comes
    /// from ChupOriginalDaLuu.
    /// </summary>
    byte[] OriginalChoProjectRieng() => _hs is null ? _pr.Original ?? _anhLucMo : OlsGhi.ChupOriginalDaLuu(_hs);

    /// <summary>
    /// The deferred adjustments are applied to the result read back by DocTho, not to the copy
    /// built from the live project.
    /// </summary>
    HoSoDuAn ChupProjectRieng(KeHoachMapNhom? plan = null)
    {
        var (tho, nhan) = ChupProjectRiengTho(plan);
        HoSoDuAn result = TepDuAn.DocTho(tho);
        nhan(result);
        return result;
    }

    (TepDuAn.BanChupTho, Action<HoSoDuAn>) ChupProjectRiengTho(KeHoachMapNhom? plan = null)
    {
        // The hex view bytes are dropped here; only the baseline hash uses them.
        var (ban, an, nhan) = DungBanChepProjectRieng(plan);
        return (TepDuAn.ChupTho(ban), nhan);
    }

    (HoSoDuAn, byte[], Action<HoSoDuAn>) DungBanChepProjectRieng(KeHoachMapNhom? plan = null)
    {
        // Returns the project copy, the serialized hex view settings and an action that finishes a
        // read-back copy.
        OlsProject pr = _pr;
        MapCuaSoRieng? rieng = plan?.CuaSo[_duAn!];
        // A plan's per-window map list takes precedence; otherwise this is _pr.Maps itself.
        List<OlsMap> maps = rieng?.Maps ?? pr.Maps;
        var root = new HashSet<OlsMap>(maps);
        var savedRoot = new HashSet<OlsMap>(pr.Maps);
        // Most members are shared by reference with _pr, including the Versions list and possibly
        // the Maps list.
        var project = new OlsProject
        {
            Path = pr.Path, Image = pr.Image, Original = OriginalChoProjectRieng(),
            ImageOffset = pr.ImageOffset, VersionMo = pr.VersionMo, Versions = pr.Versions,
            DataOffset = pr.DataOffset, SoMapKhai = pr.SoMapKhai, ThuocTinh = pr.ThuocTinh, LyDoThuocTinh = pr.LyDoThuocTinh, LyDoDanhSachMap = pr.LyDoDanhSachMap, BanGhiMap = pr.BanGhiMap,
            Hexdump = pr.Hexdump,
            ThuMuc = plan?.ThuMuc ?? pr.ThuMuc,
            GhiChu = pr.GhiChu, LyDoGhiChu = pr.LyDoGhiChu,
            Eprom = pr.Eprom,
            LyDoEprom = pr.LyDoEprom,
            Header = pr.Header, Maps = maps, Notes = pr.Notes
        };
        // A project without versions gets a single "Original" version holding the Original bytes,
        // opened at index 0.
        if (project.Versions.Count == 0)
        {
            project.Versions = [new OlsVersion { Name = "Original", Image = project.Original }];
            project.VersionMo = 0;
        }
        // Without properties and without _hs, elements come from CacElement or form one element
        // covering the whole image at BaseAddr. The working element is that element's name when
        // there is only one, else "<All elements>".
        if (project.ThuocTinh is null && _hs is null)
        {
            List<Element> elements = _img.CacElement.Count > 0
                ? _img.CacElement.ToList()
                : [new Element { Use = "#1", From = 0, Size = pr.Image.Length, DisplayOffset = _img.BaseAddr, CpuOffset = _img.BaseAddr }];
            project.ThuocTinh = new OlsThuocTinh
            {
                Elements = elements,
                SoElement = elements.Count,
                ElementLamViec = elements.Count == 1 ? elements[0].Use : "<All elements>",
                KhoangElementDau = (elements[0].From, elements[0].To)
            };
        }
        // The source file and type fall back to _hs. Both map lists keep only maps in this copy,
        // and MapTuChon also takes maps created this session, deduplicated.
        var saved = new HoSoDuAn
        {
            Du = project,
            TepNguon = _img?.DuAnRieng?.TepNguon ?? _hs?.Tho,
            LoaiNguon = _img?.DuAnRieng?.LoaiNguon ?? Path.GetExtension(_img?.Path ?? ""),
            MapTuFile = (rieng?.TuFile ?? _img?.DuAnRieng?.MapTuFile ?? _hs?.MapTrongFile ?? []).Where(root.Contains).ToList(),
            MapTuChon = (rieng?.TuChon ?? _img?.DuAnRieng?.MapTuChon ?? []).Concat(_mapTaoTrongPhien).Where(root.Contains).Distinct().ToList()
        };
        // Maps in _pr.Maps take their hidden flag from _mapAn; maps that come only from a plan
        // keep their own An.
        var an = new bool[maps.Count];
        for (int i = 0; i < maps.Count; i++)
            an[i] = savedRoot.Contains(maps[i]) ? _mapAn.Contains(maps[i]) : maps[i].An;
        int coO = _hex.Elem; bool be = _hex.Be, soThuc = _hex.SoThuc;
        // Example: PerRow 16 and Elem 4 give 4 columns, and Elem 0 divides by 1, giving 16; the
        // result is never below 1.
        int cot = Math.Max(1, _hex.PerRow / Math.Max(1, _hex.Elem)); int coSo = _hex.HexBase ? 16 : 10;
        uint goc = (uint)_hex.Goc, diaChiHien = _img.BaseAddr;
        int precision = _hex.PrecisionHex, leading = _hex.LeadingHex;
        double heSo = _hex.Factor, doDoi = _hex.DoDoi; bool @dynamic = _hex.Dynamic;
        // Codes: Khong 0, Ascii 1, CaHai 3, anything else 2.
        uint benPhai = _hex.RightSide switch { BenPhai.Khong => 0, BenPhai.Ascii => 1, BenPhai.CaHai => 3, _ => 2 };
        double? vungMin = _hex.VungBar?.Min, vungMax = _hex.VungBar?.Max;
        // Cloned so later changes to HoanDuong do not alter the captured values.
        bool hoanDuongBat = HoanDuong.Bat; int[] duongDuLieu = (int[])HoanDuong.Duong.Clone(); bool[] daoDuLieu = (bool[])HoanDuong.Dao.Clone();
        // Serialized with XemJson, so these settings also enter the baseline hash.
        byte[] hexview = JsonSerializer.SerializeToUtf8Bytes(
            new object?[] { an, coO, be, soThuc, cot, coSo, goc, diaChiHien, precision, leading, heSo, doDoi, @dynamic, benPhai, vungMin, vungMax,
                hoanDuongBat, duongDuLieu, daoDuLieu }, XemJson);
        // Flags are applied by index, so result.Du.Maps must hold at least an.Length maps in the
        // same order.
        return (saved, hexview, result =>
        {
            var project = result.Du;
            // Example: with Versions [Original] and an edited image, version 0 gets a clone of
            // Original, a "Modified" version holding the image is appended, and VersionMo becomes
            // 1.
            if (project.VersionMo == 0 && !project.Image.AsSpan().SequenceEqual(project.Original))
            {
                project.Versions[0].Image = (byte[])project.Original.Clone();
                project.Versions.Add(new OlsVersion { Name = "Modified", Image = project.Image });
                project.VersionMo = project.Versions.Count - 1;
            }
            if (project.VersionMo >= 0) project.Versions[project.VersionMo].Image = project.Image;
            for (int i = 0; i < an.Length; i++) project.Maps[i].An = an[i];
            OlsHexdump hd = (project.Hexdump ??= new OlsHexdump());
            hd.CoO = coO; hd.Be = be; hd.Float = soThuc; hd.Cot = cot; hd.CoSo = coSo; hd.Goc = goc;
            hd.DiaChiHien = diaChiHien; hd.Precision = precision; hd.Leading = leading;
            // HeSo and DoDoi are written only when BoHeSo is not true.
            if (hd.BoHeSo != true) { hd.HeSo = heSo; hd.DoDoi = doDoi; }
            hd.Dynamic = @dynamic; hd.BenPhai = benPhai; hd.VungMin = vungMin; hd.VungMax = vungMax;
            project.Eprom ??= new EpromOls { DuongDiaChi = Enumerable.Range(0, DEM_TAT_GIAY).ToArray() };
            project.Eprom.HoanDuongBat = hoanDuongBat;
            project.Eprom.DuongDuLieu = (int[])duongDuLieu.Clone();
            project.Eprom.DaoDuLieu = (bool[])daoDuLieu.Clone();
        });
    }

    /// <summary>
    /// SHA-256 over the project content and the hex view bytes, used as the baseline for
    /// ProjectRiengDaDoi.
    /// </summary>
    byte[] MocProjectRiengHienTai()
    {
        var (saved, an, _) = DungBanChepProjectRieng();
        OlsProject project = saved.Du;
        // Arrays are compared by reference. When the open version holds another array, a copy from
        // ChepNong is placed in a new list, so the shared Versions list of _pr stays unchanged.
        if (project.VersionMo is >= 0 && project.VersionMo < project.Versions.Count && project.Versions[project.VersionMo].Image != project.Image)
        {
            var version = (OlsVersion)ChepNong.Invoke(project.Versions[project.VersionMo], null)!;
            version.Image = project.Image;
            project.Versions = [.. project.Versions];
            project.Versions[project.VersionMo] = version;
        }
        using IncrementalHash mac = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        mac.AppendData(TepDuAn.MocNoiDung(saved));
        mac.AppendData(an);
        return mac.GetHashAndReset();
    }

    /// <summary>
    /// With no baseline or no separate project, this reports no change. IO, invalid-operation and
    /// argument errors while hashing count as changed.
    /// </summary>
    bool ProjectRiengDaDoi()
    {
        if (!LaProjectRieng || _mocProjectRieng is null) return false;
        try { return !_mocProjectRieng.AsSpan().SequenceEqual(MocProjectRiengHienTai()); }
        catch (Exception x) when (x is IOException or InvalidOperationException or ArgumentException) { return true; }
    }

    bool ChuaLuuChoNhan()
    {
        // If edits are already marked or this is not a separate project, CoDoiChuaLuu is used
        // directly.
        if (_daSuaTuLanLuu || !LaProjectRieng) return CoDoiChuaLuu;
        object dau = DauHieuChup();
        // A cached result is reused only when _nhanDungLai is set and the DauHieuChup signature is
        // equal; otherwise it is recomputed and stored.
        if (_nhanDungLai && _nhanChuaLuu is var (cu, ket) && Equals(cu, dau)) return ket;
        bool result = CoDoiChuaLuu;
        _nhanChuaLuu = (dau, result);
        return result;
    }

    void ChuyenNhomSangRieng(IReadOnlyList<DuAnMo> group, HoSoDuAn saved, string path, KeHoachMapNhom plan)
    {
        // Captured once so every window in the group shares one version list and one Original.
        List<OlsVersion> versions = _pr.Versions;
        byte[]? original = _pr.Original;
        foreach (DuAnMo other in group)
            TrongDuAn(other, () =>
            {
                // Read before NhanMapNhom and the version list replacement.
                int mo = _pr.VersionMo;
                MapCuaSoRieng rieng = plan.CuaSo[other];
                NhanMapNhom(rieng, plan.ThuMuc);
                _pr.Versions = versions;
                _pr.Original = original;
                var nativeSaved = new HoSoDuAn
                {
                    Du = _pr, TepNguon = saved.TepNguon, LoaiNguon = saved.LoaiNguon,
                    MapTuFile = rieng.TuFile, MapTuChon = rieng.TuChon, VersionCuaSo = versions[mo],
                    MapLienKet = rieng.LienKet, NguonMapPhien = rieng.Nguon
                };
                TepDuAn.GiuNguonMapPhien(nativeSaved);
                // The window switches to the separately saved form: _hs is cleared and saves go to
                // path.
                _img.Project = _pr; _img.Original = _pr.Original; _img.Kind = "rignostune"; _img.DuAnRieng = nativeSaved; _hs = null; _luuRa = path;
                _mapDaLuuRieng = new HashSet<OlsMap>(_pr.Maps);
                // The baseline is hashed with the image temporarily set to the open version's
                // stored image; finally restores the live image even if hashing throws.
                byte[] tam = _pr.Image; try { _pr.Image = versions[mo].Image; _mocProjectRieng = MocProjectRiengHienTai(); }
                finally { _pr.Image = tam; }
                // The element label is kept from the previous info, then falls back to the
                // properties title, then to an empty string.
                string? baseAddress = _tt?.Element;
                _tt = ThongTinDuAn.Doc(_img.Path, _pr);
                _tt.LaDuAnOls = true;
                _tt.Element = baseAddress ?? _pr.ThuocTinh?.TieuDeElement ?? "";
            });
    }
}
