using System.Security.Cryptography;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>Mốc so sánh (reference version): phiên bản chọn thay cho Original, có thể lệch offset,
/// dung sai; hoặc ảnh dự án nối. Áp vào hexdump, bảng map, cây và tổng quan.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>A reference taken from another open project's live image: where it came from.</summary>
    private MocSong? _mocSong;
    /// <summary>Address i here compares with reference address i + _lechMoc.</summary>
    private long _lechMoc;
    /// <summary>The reference shifted by _lechMoc onto this image (null when no shift is needed).</summary>
    private byte[]? _anhMocLech;
    private int _dungSaiMoc;
    private KieuSoSanh _kieuMoc;
    /// <summary>The partner's bytes of a connection (or file B) used as the reference.</summary>
    private MocKetNoi? _mocNoi;
    /// <summary>Set when the peer reference was placed by hand, so a new Δ does not rebuild it.</summary>
    private bool _mocNhungTay;
    /// <summary>Test hook: answers the reference-version dialog.</summary>
    internal Func<HopMocDoiChieu, DialogResult>? HopMocThay;

    /// <summary>Pause (‖): both sides of the connection temporarily use their own Original.</summary>
    private bool MocTamDung => _ketNoi is { TamDung: true } kn && (ReferenceEquals(kn.A, _duAn) || ReferenceEquals(kn.B, _duAn));

    /// <summary>The references of this project: its versions (index = version), or its Original
    /// when it has no versions.</summary>
    private List<MocDoiChieu> DanhSachMoc()
    {
        if (_pr?.Image == null) return [];
        var ds = _pr.Versions.Count > 0
            ? ChonMoc.TuProject(_pr.Versions.Select(v => v.Image).ToArray(), _pr.Versions.Select(v => v.Name).ToArray(), _pr.Image)
            : _pr.Original != null ? ChonMoc.TuProject([_pr.Original], ["Original"], _pr.Image) : [];
        foreach (var m in ds.Where(m => m.ChiSo < _pr.Versions.Count))
        { m.TaoLuc = _pr.Versions[m.ChiSo].TaoLuc; m.SuaLuc = _pr.Versions[m.ChiSo].SuaLuc; }
        return ds;
    }

    /// <summary>Stores the chosen reference; the shifted copy is built when an offset or another
    /// length makes the reference not line up with this image byte for byte.</summary>
    private void DatMocDaChon(MocDoiChieu? moc, MocSong? song, long lechMoc, int dungSai)
    {
        _moc = moc; _mocSong = moc == null ? null : song;
        _lechMoc = moc == null ? 0 : lechMoc;
        _dungSaiMoc = Math.Max(0, dungSai);
        _anhMocLech = moc != null && _pr?.Image != null && (_lechMoc != 0 || moc.Anh.Length != _pr.Image.Length)
            ? AnhMocNoi(_pr.Image, moc.Anh, _lechMoc) : null;
    }

    /// <summary>Shows the current reference everywhere it is measured: hexdump colours, changed maps,
    /// open map windows and graphs, the overview and the status line.</summary>
    internal void ApDungMoc()
    {
        if (_pr?.Image == null || _hex == null) return;
        _hex.KieuMoc = _kieuMoc;
        _hex.DungSaiMoc = DungSaiMocHieuLuc;
        _hex.DatMoc(Moc, MienMocLechHieuLuc ?? (0, long.MaxValue));
        if (CapNhatHienThiMocTheoVung(0, _pr.Image.Length)) DemLaiThuMuc();
        NapMocTongQuan();
        UpdateStatus();
    }

    /// <summary>The open map's graphs take the reference at once; a hidden 3D page when shown next.</summary>
    private void ApMocDoThiMap()
    {
        if (_cur == null || _vals == null) return;
        if (DoThiDangHien) CapNhatDoThi();
        if (MatDangHien) _s3d.DoiMoc(GocMapDangLam(), MienMocDoThi);
        else _stale3d = true;
        CapNhatKhungDoi();
    }

    /// <summary>View ▸ Choose reference version…: a version of this project, of another open project
    /// (or its live image), or of a project file; with compare mode, tolerance and offset.</summary>
    internal void MoChonMoc()
    {
        if (_pr?.Image is not { Length: > 0 } anh) { Bao("Choose reference version — no file is open."); return; }
        var duAn = _duAn;
        var song = new Dictionary<MocDoiChieu, MocSong>();
        var khac = new List<(MocDoiChieu Moc, DuAnMo DuAn, OlsProject Pr, OlsVersion Ver, string Bam)>();
        foreach (var d in _cacDuAn.Where(d => d != duAn && (duAn?.Nhom == null || d.Nhom != duAn.Nhom)).ToList())
            TrongDuAn(d, () =>
            {
                if (_pr?.Image == null) return;
                string ten = Path.GetFileName(_luuRa ?? _img?.Path ?? _pr.Path) + " (" + VersionNoi() + ") #" + d.So;
                if (_pr.Image.Length == anh.Length)
                    song.Add(new MocDoiChieu { Ten = "Live working image", Anh = _pr.Image, ChiSo = -1, ProjectKhac = true,
                        KhoaProject = "open:" + d.So, DuongDanProject = _luuRa ?? _img?.Path ?? _pr.Path, TenProject = ten,
                        ByteLech = SolbeVel.SoSanh.SoSanh.So(_pr.Image, anh).TongByteLech }, new MocSong(d, _pr, _pr.VersionMo));
                var ds = ChonMoc.TuProject(_pr.Versions.Select(v => v.Image).ToArray(), _pr.Versions.Select(v => v.Name).ToArray(), anh);
                foreach (var m in ds.Where(m => m.Anh.Length == anh.Length))
                {
                    var v = _pr.Versions[m.ChiSo];
                    m.ProjectKhac = true; m.KhoaProject = "open:" + d.So; m.TenProject = ten;
                    m.DuongDanProject = _luuRa ?? _img?.Path ?? _pr.Path; m.TaoLuc = v.TaoLuc; m.SuaLuc = v.SuaLuc;
                    khac.Add((m, d, _pr, v, Convert.ToHexString(SHA256.HashData(m.Anh))));
                }
            });
        using var h = new HopMocDoiChieu(DanhSachMoc(), _moc, _tt?.DongGocCay ?? Path.GetFileName(_pr.Path), _pr.Versions, _kieuMoc,
            song.Keys.Concat(khac.Select(x => x.Moc)).ToList(), p => DocMocTuTep(p, anh), _lechMoc, _dungSaiMoc);
        if ((HopMocThay?.Invoke(h) ?? h.ShowDialog(this)) != DialogResult.OK) return;
        if (!int.TryParse(h.DungSai.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int dungSai))
        { Bao("Choose reference version — the tolerance must be a whole number of 0 or more. Nothing changed."); return; }
        if (!ParseDelta(h.Lech.Text, out long lech))
        { Bao("Choose reference version — the offset must be signed hex, e.g. 100 or -0x100. Nothing changed."); return; }
        var moc = h.MocChon;
        if (!ReferenceEquals(_duAn, duAn) || _pr?.Image != anh) { Bao("Choose reference version — the project changed meanwhile. Nothing changed."); return; }
        MocSong? chonSong = null;
        if (moc != null && song.TryGetValue(moc, out var s))
        {
            // The live image is taken as a copy now, while its project still shows the same version.
            byte[]? chup = _cacDuAn.Contains(s.Nguon)
                ? TrongDuAn(s.Nguon, () => _pr == s.DuAn && _pr.VersionMo == s.Version && _pr.Image?.Length == anh.Length ? (byte[])_pr.Image.Clone() : null)
                : null;
            if (chup == null) { Bao("Choose reference version — the other project changed or was closed. Nothing changed."); return; }
            moc = new MocDoiChieu { Ten = moc.Ten, TenProject = moc.TenProject, Anh = chup, ChiSo = -1, ProjectKhac = true,
                KhoaProject = moc.KhoaProject, DuongDanProject = moc.DuongDanProject, ByteLech = moc.ByteLech };
            chonSong = s;
        }
        else if (khac.FirstOrDefault(x => x.Moc == moc) is { Moc: not null } k && !(_cacDuAn.Contains(k.DuAn)
            && TrongDuAn(k.DuAn, () => _pr == k.Pr && k.Moc.ChiSo < _pr.Versions.Count && _pr.Versions[k.Moc.ChiSo] == k.Ver
                && k.Ver.Image?.Length == anh.Length && Convert.ToHexString(SHA256.HashData(k.Ver.Image)) == k.Bam)))
        { Bao("Choose reference version — that version of the other project changed meanwhile. Nothing changed."); return; }
        if (moc != null && MapCompare.Overlap(anh.Length, moc.Anh.Length, lech) <= 0)
        { Bao("Choose reference version — at offset " + DeltaText(lech) + " the reference has no byte in common with this image. Nothing changed."); return; }
        DatMocDaChon(moc, chonSong, lech, dungSai);
        _kieuMoc = h.KieuChon;
        ApDungMoc();
        FillTree();
        Bao(moc == null || moc.LaOriginal && lech == 0 ? "Reference: the Original of this project."
            : "Reference: " + moc + (lech != 0 ? ", offset " + DeltaText(lech) : "") + (dungSai > 0 ? ", tolerance " + dungSai : "") + ".");
    }

    /// <summary>The stored versions of a project file (.ols / .rignostune) with the length of
    /// <paramref name="image"/>, as references of another project.</summary>
    internal static IReadOnlyList<MocDoiChieu> DocMocTuTep(string path, byte[] image)
    {
        if (!DuongDanMocDocDuoc(path)) throw new InvalidDataException("Only .ols and .rignostune projects can serve as reference.");
        var versions = DocProjectMoc(path).Versions;
        var ds = ChonMoc.TuProject(versions.Select(v => v.Image).ToArray(), versions.Select(v => v.Name).ToArray(), image);
        ds.RemoveAll(m => m.Anh.Length != image.Length);
        foreach (var m in ds)
        {
            m.ProjectKhac = true; m.KhoaProject = "file:" + path; m.DuongDanProject = path; m.TenProject = Path.GetFileName(path);
            m.TaoLuc = versions[m.ChiSo].TaoLuc; m.SuaLuc = versions[m.ChiSo].SuaLuc;
        }
        return ds;
    }

    /// <summary>Whether cell (r, c) of <paramref name="map"/> differs from the reference by more than
    /// the tolerance (raw cell values); a cell the reference does not cover counts as differing.</summary>
    internal static bool VuotDungSaiOMap(OlsMap map, int r, int c, byte[] data, byte[]? anhMoc, int dungSaiMoc)
    {
        long p = DiaChiOMap(map, r, c);
        int e = Math.Max(1, map.Elem);
        if (anhMoc == null || p < 0 || p + e > data.Length || p + e > anhMoc.Length) return true;
        return Math.Abs(Raw.Num(data, (int)p, e, map.Be, map.Signed, map.Float) - Raw.Num(anhMoc, (int)p, e, map.Be, map.Signed, map.Float)) > dungSaiMoc;
    }
}
