using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SolbeVel.Map;

/// <summary>Tệp dự án: đọc và ghi dự án riêng của chương trình.</summary>
/// <remarks>
/// A .rignostune file is the ASCII bytes "RIGNOSTUNE", a uint32 format number (1) and then blocks,
/// each a uint32 length, a uint32 <see cref="OlsBanGhiVersion.Crc"/> of its bytes and the bytes
/// (little-endian). Block 0 is the UTF-8 JSON of <see cref="CauTruc"/>: the project with every field
/// of its maps, axes, versions and settings, images replaced by image numbers. Block 1 + n holds
/// image n: each distinct byte array (version images, open image, Original, source file) once.
/// </remarks>
internal static class TepDuAn
{
    static readonly byte[] Dau = Encoding.ASCII.GetBytes("RIGNOSTUNE");
    const uint DinhDang = 1;
    const long ToiDa = 536870912;

    /// <summary>
    /// Đọc cả tệp nhưng từ chối tệp lớn hơn <paramref name="toiDa"/> byte; <paramref name="ten"/>
    /// là tên loại tệp trong thông báo.
    /// </summary>
    internal static byte[] DocTepGioiHan(string path, long toiDa, string ten)
    {
        using var f = File.OpenRead(path);
        if (f.Length > toiDa)
            throw new InvalidDataException("The " + ten + " is " + f.Length + " bytes; at most " + toiDa + " bytes are read.");
        var b = new byte[f.Length];
        int da = 0;
        while (da < b.Length)
        {
            int n = f.Read(b, da, b.Length - da);
            if (n <= 0) throw new EndOfStreamException("The " + ten + " ended while it was read.");
            da += n;
        }
        return b;
    }

    /// <summary>Bản chụp thô: nội dung tệp dự án lúc chụp, không theo các sửa đổi sau đó.</summary>
    internal sealed class BanChupTho(byte[] noiDung)
    {
        internal readonly byte[] NoiDung = noiDung;
    }

    /// <summary>Block 0: the project with image numbers (-1: none) and the map lists as map indexes.</summary>
    sealed class CauTruc
    {
        public OlsProject Du = null!;
        public int Anh = -1, Goc = -1, Nguon = -1, CuaSo = -1;
        public int[] AnhVersion = [], TuFile = [], TuChon = [];
        public string LoaiNguon = "";
        public SortedDictionary<int, int> LienKet = new();
        public SortedDictionary<int, bool> NguonPhien = new();
    }

    static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { ChiTruong } },
    };

    /// <summary>Public and internal fields only; project and version images go to their own blocks.</summary>
    static void ChiTruong(JsonTypeInfo t)
    {
        if (t.Kind != JsonTypeInfoKind.Object) return;
        bool coAnh = t.Type == typeof(OlsProject) || t.Type == typeof(OlsVersion);
        for (int i = t.Properties.Count - 1; i >= 0; i--)
            if (t.Properties[i].AttributeProvider is PropertyInfo || coAnh && t.Properties[i].Name is "Image" or "Original")
                t.Properties.RemoveAt(i);
        foreach (var f in t.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (f.IsAssembly)
            {
                var p = t.CreateJsonPropertyInfo(f.FieldType, f.Name);
                p.Get = f.GetValue; p.Set = f.SetValue;
                t.Properties.Add(p);
            }
    }

    static void Ghi(Stream s, HoSoDuAn h)
    {
        var du = h.Du;
        var anh = new List<byte[]>();
        int So(byte[]? b)
        {
            if (b == null) return -1;
            int i = anh.FindIndex(x => x.AsSpan().SequenceEqual(b));
            if (i < 0) { i = anh.Count; anh.Add(b); }
            return i;
        }
        int[] Cac(List<OlsMap> ds) => ds.Select(m => du.Maps.IndexOf(m)).Where(i => i >= 0).ToArray();
        var c = new CauTruc
        {
            Du = du, Anh = So(du.Image), Goc = So(du.Original), Nguon = So(h.TepNguon), LoaiNguon = h.LoaiNguon,
            AnhVersion = du.Versions.Select(v => So(v.Image)).ToArray(),
            CuaSo = h.VersionCuaSo == null ? -1 : du.Versions.IndexOf(h.VersionCuaSo),
            TuFile = Cac(h.MapTuFile), TuChon = Cac(h.MapTuChon),
        };
        // Links and flags are kept for maps of this project only.
        foreach (var (m, g) in h.MapLienKet)
            if (du.Maps.IndexOf(m) is >= 0 and var a && du.Maps.IndexOf(g) is >= 0 and var b) c.LienKet[a] = b;
        foreach (var (m, v) in h.NguonMapPhien)
            if (du.Maps.IndexOf(m) is >= 0 and var a) c.NguonPhien[a] = v;
        s.Write(Dau);
        s.Write(BitConverter.GetBytes(DinhDang));
        foreach (var b in anh.Prepend(JsonSerializer.SerializeToUtf8Bytes(c, Json)))
        {
            s.Write(BitConverter.GetBytes(b.Length));
            s.Write(BitConverter.GetBytes(OlsBanGhiVersion.Crc(b, 0, b.Length)));
            s.Write(b);
        }
    }

    /// <summary>Nội dung tệp .rignostune của <paramref name="h"/>.</summary>
    internal static byte[] TaoNoiDung(HoSoDuAn h)
    {
        var ms = new MemoryStream();
        Ghi(ms, h);
        return ms.ToArray();
    }

    /// <summary>SHA-256 của nội dung tệp: cùng dự án cho cùng mốc.</summary>
    internal static byte[] MocNoiDung(HoSoDuAn h)
    {
        using var sha = SHA256.Create();
        using (var s = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write)) Ghi(s, h);
        return sha.Hash;
    }

    /// <summary>Ghi dự án ra <paramref name="path"/>: tệp tạm rồi thay tệp cũ một bước.</summary>
    internal static void Luu(string path, HoSoDuAn h)
    {
        var tam = path + ".tam";
        try
        {
            using (var f = File.Create(tam)) Ghi(f, h);
            File.Move(tam, path, true);
        }
        finally { if (File.Exists(tam)) File.Delete(tam); }
    }

    /// <summary>Mở tệp dự án; tệp hỏng ném <see cref="InvalidDataException"/>.</summary>
    internal static HoSoDuAn Mo(string path)
    {
        var h = Dung(CacKhoi(DocTepGioiHan(path, ToiDa, "project file"), ToiDa, out var loi), null, loi)!;
        var du = h.Du;
        du.Path = path;
        // A project saved without an open version opens its last one, as an .ols does.
        if (du.VersionMo < 0 || du.VersionMo >= du.Versions.Count)
        {
            h.DoiKhiMo = du.Versions.Count > 0;
            du.VersionMo = du.Versions.Count - 1;
        }
        return h;
    }

    internal static BanChupTho ChupTho(HoSoDuAn h) => new(TaoNoiDung(h));

    /// <summary>Hồ sơ mới từ bản chụp: mọi map, version và ảnh là bản riêng.</summary>
    internal static HoSoDuAn DocTho(BanChupTho b) => Dung(CacKhoi(b.NoiDung, ToiDa, out var loi), null, loi)!;

    /// <summary>Blocks in order (Tot: CRC matches); <paramref name="loi"/> says why reading stopped early.</summary>
    static List<(byte[] B, bool Tot)> CacKhoi(byte[] d, long toiDa, out string? loi)
    {
        var ds = new List<(byte[], bool)>();
        uint dd = d.Length >= Dau.Length + 4 ? BitConverter.ToUInt32(d, Dau.Length) : 0;
        loi = dd == 0 || !d.AsSpan(0, Dau.Length).SequenceEqual(Dau) ? "The file is not a MIROVIA Tune project."
            : dd != DinhDang ? "The project has format " + dd + "; this MIROVIA Tune reads format " + DinhDang + "." : null;
        for (long p = Dau.Length + 4; loi == null && p < d.Length;)
        {
            long n = p + 8 <= d.Length ? BitConverter.ToUInt32(d, (int)p) : -1;
            if (n < 0 || n > toiDa || p + 8 + n > d.Length) { loi = "The file is cut off in block " + ds.Count + "."; break; }
            ds.Add((d.AsSpan((int)p + 8, (int)n).ToArray(), OlsBanGhiVersion.Crc(d, (int)p + 8, (int)n) == BitConverter.ToUInt32(d, (int)p + 4)));
            p += 8 + n;
        }
        return ds;
    }

    /// <summary>
    /// Builds the project from its blocks. Without <paramref name="cuu"/> any damage throws
    /// <see cref="InvalidDataException"/>; with it, damaged parts are left out and reported there.
    /// </summary>
    static HoSoDuAn? Dung(List<(byte[] B, bool Tot)> k, KetQuaCuuDuAn? cuu, string? loi)
    {
        if (cuu == null && (loi != null || k.Any(x => !x.Tot))) throw new InvalidDataException(loi ?? "The project is damaged: a block does not match its checksum.");
        CauTruc? c = null;
        try { if (k.Count > 0) c = JsonSerializer.Deserialize<CauTruc>(k[0].B, Json); }
        catch (JsonException) { }
        if (c?.Du == null || c.AnhVersion.Length != c.Du.Versions.Count)
        {
            if (cuu == null) throw new InvalidDataException("The project structure cannot be read.");
            cuu.Mat.Add("the project structure (versions, maps, settings)");
            cuu.AnhRoi.AddRange(k.Skip(1).Select(x => x.B));
            return null;
        }
        var roi = new HashSet<int>();
        byte[]? A(int i, string? ten)
        {
            if (i < 0) return null;
            if (i + 1 < k.Count && k[i + 1].Tot) return (byte[])k[i + 1].B.Clone();
            if (cuu == null) throw new InvalidDataException("The project is damaged: block " + (i + 1) + " is missing.");
            // In a rescue a damaged image is kept as a loose image.
            if (ten == null) return null;
            bool co = i + 1 < k.Count;
            if (co && roi.Add(i)) cuu.AnhRoi.Add(k[i + 1].B);
            cuu.Mat.Add(ten + (co ? " (damaged; its bytes are kept as a loose image)" : " (missing)"));
            return null;
        }
        var du = c.Du;
        var vs = du.Versions;
        OlsVersion? mo = du.VersionMo >= 0 && du.VersionMo < vs.Count ? vs[du.VersionMo] : null,
            cs = c.CuaSo >= 0 && c.CuaSo < vs.Count ? vs[c.CuaSo] : null;
        for (int i = 0; i < vs.Count; i++) vs[i].Image = A(c.AnhVersion[i], "version \"" + vs[i].Name + "\"")!;
        if (vs.RemoveAll(v => v.Image == null) > 0) du.VersionMo = mo?.Image != null ? vs.IndexOf(mo) : vs.Count - 1;
        du.Image = A(c.Anh, null) ?? (du.VersionMo >= 0 ? (byte[])vs[du.VersionMo].Image.Clone() : []);
        du.Original = A(c.Goc, null) ?? (c.Goc >= 0 && vs.Count > 0 ? vs[0].Image : null);
        var h = new HoSoDuAn
        {
            Du = du, LoaiNguon = c.LoaiNguon, TepNguon = A(c.Nguon, "the source file"), VersionCuaSo = cs?.Image != null ? cs : null,
            MapTuFile = c.TuFile.Select(i => du.Maps[i]).ToList(), MapTuChon = c.TuChon.Select(i => du.Maps[i]).ToList(),
        };
        foreach (var (a, b) in c.LienKet) h.MapLienKet[du.Maps[a]] = du.Maps[b];
        foreach (var (a, v) in c.NguonPhien) h.NguonMapPhien[du.Maps[a]] = v;
        return h;
    }

    /// <summary>Cứu những gì đọc được từ một tệp .rignostune hỏng.</summary>
    internal static KetQuaCuuDuAn Cuu(byte[] d, long toiDa)
    {
        var kq = new KetQuaCuuDuAn();
        var k = CacKhoi(d, toiDa, out var loi);
        kq.HoSo = Dung(k, kq, loi);
        kq.DinhNghiaDaKiem = kq.HoSo != null && k[0].Tot;
        kq.NguyenVen = loi == null && kq.Mat.Count == 0 && k.All(x => x.Tot);
        int hong = k.Count(x => !x.Tot);
        kq.LyDoHong = loi ?? (hong > 0 ? hong + " block(s) do not match their checksum."
            : kq.NguyenVen ? "none, the project reads completely." : "parts of the project are missing from the file.");
        if (kq.HoSo != null && !kq.DinhNghiaDaKiem) kq.Mat.Add("certainty about the map definitions (their block does not match its checksum; check every map)");
        BaoDaCuu(kq, "data block(s) without their project structure");
        return kq;
    }

    /// <summary>Cứu một dự án .ols hỏng: các version còn đủ ảnh cùng danh sách map, nếu không thì các ảnh rời.</summary>
    internal static KetQuaCuuDuAn CuuOls(byte[] d, string nguon)
    {
        var kq = new KetQuaCuuDuAn();
        OlsProject? pr = null;
        try { pr = Ols.Load(d, nguon, -1); kq.NguyenVen = true; kq.LyDoHong = "none, the .ols project reads completely."; }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException) { kq.LyDoHong = e.Message; }
        var bg = pr == null ? OlsBanGhiVersion.DocChoCuu(d, out _) : null;
        long du = bg == null ? 0 : Math.Min(bg.SoMuc, Math.Max(0, (d.LongLength - bg.KhoiDuLieu) / bg.CoAnh));
        if (du > 0)
        {
            // Missing version images are zero-filled so the reader takes the rest; those versions are dropped.
            var d2 = new byte[bg!.KhoiDuLieu + (long)bg.SoMuc * bg.CoAnh];
            Array.Copy(d, d2, Math.Min(d.LongLength, d2.LongLength));
            try
            {
                pr = Ols.Load(d2, nguon, (int)du - 1);
                pr.Versions.RemoveRange((int)du, bg.SoMuc - (int)du);
                kq.Mat.AddRange(bg.Muc.Skip((int)du).Select(m => "version \"" + m.Ten + "\" (its data is missing)"));
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException) { }
        }
        if (pr != null)
        {
            kq.HoSo = new HoSoDuAn { Du = pr, TepNguon = d, LoaiNguon = Path.GetExtension(nguon), MapTuFile = [.. pr.Maps] };
            kq.DinhNghiaDaKiem = pr.LyDoDanhSachMap.Length == 0;
            if (!kq.DinhNghiaDaKiem) kq.Mat.Add("the map list: " + pr.LyDoDanhSachMap);
        }
        else
        {
            int anh = bg?.CoAnh ?? OlsBanGhiVersion.CoAnhKhiThieuAnh(d) ?? 0;
            long tu = bg?.KhoiDuLieu ?? OlsGhi.ViTriKhoiDuLieu(d) + 4;
            for (long p = tu; anh > 0 && tu >= 4 && p + anh <= d.Length; p += anh) kq.AnhRoi.Add(d.AsSpan((int)p, anh).ToArray());
            kq.Mat.Add("the version table, maps and project properties");
        }
        BaoDaCuu(kq, "version image(s) without their project data");
        return kq;
    }

    static void BaoDaCuu(KetQuaCuuDuAn kq, string roi)
    {
        if (kq.HoSo?.Du is { } du)
        {
            kq.DaCuu.Add(du.Versions.Count + " version(s): " + string.Join(", ", du.Versions.Select(v => v.Name)));
            kq.DaCuu.Add(du.Maps.Count + " map definition(s), folders, notes and project properties");
            if (kq.HoSo.TepNguon != null) kq.DaCuu.Add("the source file (" + kq.HoSo.TepNguon.Length + " bytes)");
        }
        if (kq.AnhRoi.Count > 0) kq.DaCuu.Add(kq.AnhRoi.Count + " " + roi);
    }

    /// <summary>Dự án mới từ một ảnh: một version "Original" mang ảnh đó.</summary>
    internal static HoSoDuAn TaoTuAnh(byte[] anh, string ten, string nguon)
    {
        var luc = DateTime.UtcNow;
        var goc = new OlsVersion { Name = "Original", Image = (byte[])anh.Clone(), TaoLuc = luc, SuaLuc = luc };
        return new HoSoDuAn
        {
            Du = new OlsProject { Path = nguon, Image = (byte[])anh.Clone(), Original = goc.Image, Versions = [goc], VersionMo = 0, Header = [ten] },
            LoaiNguon = Path.GetExtension(nguon),
        };
    }

    /// <summary>Version of this window, and an image of its own so edits reach the version only on Save.</summary>
    internal static void TachAnhCuaSo(HoSoDuAn h)
    {
        var du = h.Du;
        h.VersionCuaSo = du.VersionMo >= 0 && du.VersionMo < du.Versions.Count ? du.Versions[du.VersionMo] : null;
        if (h.VersionCuaSo != null && h.VersionCuaSo.Image == du.Image) h.VersionCuaSo.Image = (byte[])du.Image.Clone();
    }

    /// <summary>After the shared version list changed: this window's version index and the Original.</summary>
    internal static void DongBoVersion(HoSoDuAn h)
    {
        var vs = h.Du.Versions;
        if (h.VersionCuaSo != null) h.Du.VersionMo = vs.IndexOf(h.VersionCuaSo);
        if (vs.Count > 0) h.Du.Original = vs[0].Image;
    }

    /// <summary>Records the source of each listed map for the session: from the file, or chosen (wins).</summary>
    internal static void GiuNguonMapPhien(HoSoDuAn h)
    {
        foreach (var m in h.MapTuFile)
            if (!h.NguonMapPhien.ContainsKey(m)) h.NguonMapPhien[m] = true;
        foreach (var m in h.MapTuChon) h.NguonMapPhien[m] = false;
    }

    /// <summary>
    /// Another window of the same project on version <paramref name="k"/>: own image and own copies of
    /// the maps, each linked to the map it was copied from; versions, Original and other lists shared.
    /// </summary>
    internal static HoSoDuAn MoThemVersion(HoSoDuAn h, int k)
    {
        KiemChiSo(h, k);
        var du = h.Du.CuaSoVersion(k);
        var moi = new HoSoDuAn { Du = du, TepNguon = h.TepNguon, LoaiNguon = h.LoaiNguon, VersionCuaSo = h.Du.Versions[k] };
        var ban = new Dictionary<OlsMap, OlsMap>();
        du.Maps = [];
        foreach (var m in h.Du.Maps)
        {
            var c = m.SaoChoViecNen();
            // Axes read from the image are read again from this version's image.
            foreach (var a in new[] { c.X, c.Y })
                if (a is { Nhung: false, Elem: > 0 } && a.DataSrc is not (0 or 4)) Ols.FillAxis(a, du.Image, a.Be);
            du.Maps.Add(ban[m] = c);
            if (!h.MapLienKet.TryGetValue(m, out var g)) h.MapLienKet[m] = g = m;
            moi.MapLienKet[c] = g;
        }
        moi.MapTuFile = h.MapTuFile.Where(ban.ContainsKey).Select(m => ban[m]).ToList();
        moi.MapTuChon = h.MapTuChon.Where(ban.ContainsKey).Select(m => ban[m]).ToList();
        foreach (var (m, v) in h.NguonMapPhien)
            if (ban.TryGetValue(m, out var c)) moi.NguonMapPhien[c] = v;
        return moi;
    }

    /// <summary>
    /// Why the values of <paramref name="m"/> cannot be edited, or null. Only definitions that came
    /// with the source file are verified; maps added in MIROVIA Tune are locked.
    /// </summary>
    internal static string? LyDoKhongSuaMap(HoSoDuAn h, OlsMap m)
    {
        if (m == null) return null;
        bool tuFile = h.NguonMapPhien.TryGetValue(m, out var n) ? n : h.MapTuFile.Contains(m) && !h.MapTuChon.Contains(m);
        if (!tuFile) return "\"" + m.Name + "\" was added in MIROVIA Tune; its definition is not verified against the source file, so its values are locked (ECU bytes are kept as they are).";
        return m.KhongDocDuoc ?? (m.Addr + (long)m.ByteLen > h.Du.Image.Length ? "\"" + m.Name + "\" lies outside the image." : null);
    }

    /// <summary>Ghi bảng <paramref name="vals"/> của map vào ảnh của cửa sổ; trả số ô đã đổi.</summary>
    internal static int SuaBang(HoSoDuAn h, OlsMap m, double[,] vals, out string? note)
    {
        if (LyDoKhongSuaMap(h, m) is { } ly) throw new InvalidOperationException(ly);
        var anh = h.Du.Image;
        int doi = m.Write(anh, vals), kep = 0;
        // Integer cells whose value lies outside what they can hold were stored at the nearest limit.
        if (!m.Float && !m.Bit)
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++)
                    if (Math.Abs(OlsMap.VeTho(m.ThoTuGiaTri(vals[r, c])) - m.RawAt(anh, m.Cell(r, c))) >= 1) kep++;
        note = kep == 0 ? null : kep + " cell(s) were outside the range the cell can hold and were set to the nearest limit.";
        return doi;
    }

    static void KiemChiSo(HoSoDuAn h, int k)
    {
        if (k < 0 || k >= h.Du.Versions.Count)
            throw new ArgumentOutOfRangeException(nameof(k), "The project has " + h.Du.Versions.Count + " versions; there is no version " + k + ".");
    }

    static void KiemTen(string ten)
    {
        if (string.IsNullOrWhiteSpace(ten) || ten[0] == '\\' || ten[^1] == '\\' || ten.Contains("\\\\"))
            throw new ArgumentException("The version name \"" + ten + "\" is empty or misuses the folder separator \\.");
    }

    /// <summary>Sửa thông tin version <paramref name="k"/>; trường null giữ nguyên.</summary>
    internal static void SuaThongTinVersion(HoSoDuAn h, int k, ThongTinVersion tt)
    {
        if (tt == null) throw new ArgumentNullException(nameof(tt));
        KiemChiSo(h, k);
        if (tt.Ten != null) KiemTen(tt.Ten);
        if (tt.TrangThai >= OlsVersionGhi.SoTrangThai) throw new ArgumentOutOfRangeException(nameof(tt), "The state must be 0 to " + (OlsVersionGhi.SoTrangThai - 1) + ".");
        if (tt.Gia < -1) throw new ArgumentOutOfRangeException(nameof(tt), "The price must be -1 (none) or more.");
        var v = h.Du.Versions[k];
        v.Name = tt.Ten ?? v.Name; v.ChuThich = tt.MoTa ?? v.ChuThich; v.Cvn = tt.Cvn ?? v.Cvn;
        v.CongSuat = tt.CongSuat ?? v.CongSuat; v.MoMen = tt.MoMen ?? v.MoMen;
        v.TrangThai = tt.TrangThai ?? v.TrangThai; v.Gia = tt.Gia ?? v.Gia;
        v.SuaLuc = DateTime.UtcNow;
    }

    /// <summary>Thêm vào cuối bản sao của version <paramref name="k"/> (ảnh và chú thích).</summary>
    internal static void NhanDoiVersion(HoSoDuAn h, int k)
    {
        KiemChiSo(h, k);
        var v = h.Du.Versions[k];
        h.Du.Versions.Add(new OlsVersion { Name = OlsVersionGhi.TenBanSao(v.Name), ChuThich = v.ChuThich, Image = (byte[])v.Image.Clone(), SuaLuc = DateTime.UtcNow, Checksum = OlsVersionGhi.ChecksumMoi });
    }

    /// <summary>Xoá version <paramref name="k"/>; Original và version đang mở ở cửa sổ này không xoá được.</summary>
    internal static void XoaVersion(HoSoDuAn h, int k)
    {
        KiemChiSo(h, k);
        if (k == 0) throw new InvalidOperationException("The Original (first version) cannot be deleted.");
        if (k == h.Du.VersionMo) throw new InvalidOperationException("Version \"" + h.Du.Versions[k].Name + "\" is open in this window.");
        h.Du.Versions.RemoveAt(k);
        if (h.Du.VersionMo > k) h.Du.VersionMo--;
    }

    /// <summary>Đổi chỗ ảnh, thông tin hoặc cả hai của hai version.</summary>
    internal static void DoiChoVersion(HoSoDuAn h, int a, int b, PhanDoiCho phan)
    {
        KiemChiSo(h, a);
        KiemChiSo(h, b);
        if (a == b) throw new ArgumentException("Choose two different versions to swap.");
        bool anh = phan is PhanDoiCho.Hexdump or PhanDoiCho.TatCa, tt = phan is PhanDoiCho.ThongTin or PhanDoiCho.TatCa;
        if (!anh && !tt) throw new ArgumentOutOfRangeException(nameof(phan));
        var vs = h.Du.Versions;
        if (tt) (vs[a], vs[b]) = (vs[b], vs[a]);
        if (tt != anh) (vs[a].Image, vs[b].Image) = (vs[b].Image, vs[a].Image);
        foreach (var v in new[] { vs[a], vs[b] }) { v.SuaLuc = DateTime.UtcNow; v.Checksum = OlsVersionGhi.ChecksumMoi; }
        DongBoVersion(h);
    }

    /// <summary>Thêm <paramref name="anh"/> thành version mới ở cuối; ảnh phải cùng cỡ với các version.</summary>
    internal static void NhapThanhVersionMoi(HoSoDuAn h, byte[] anh, string ten, string moTa)
    {
        KiemTen(ten);
        var vs = h.Du.Versions;
        if (vs.Count > 0 && anh.Length != vs[0].Image.Length)
            throw new ArgumentException("The file holds " + anh.Length + " bytes; the versions of this project hold " + vs[0].Image.Length + " bytes.");
        var luc = DateTime.UtcNow;
        vs.Add(new OlsVersion { Name = ten, ChuThich = moTa ?? "", Image = (byte[])anh.Clone(), TaoLuc = luc, SuaLuc = luc, Checksum = OlsVersionGhi.ChecksumMoi });
    }
}
