using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolbeVel;
using SolbeVel.DinhDang;
using SolbeVel.Map;

namespace BeltaNix.App;

/// <summary>
/// Kho project của Mirovia: <c>MIROVIA/Tune/Projects/&lt;MÁY&gt;_&lt;SỐ&gt;.&lt;đuôi&gt;</c>.
/// MÁY ở đầu tên là để hai PC khác nhau KHÔNG đụng tên. Chỉ mục <c>mirovia-kho.json</c>
/// giữ MD5, vân tay, thuộc tính, số map, checksum… — mất mục lục thì quét lại được.
/// </summary>
internal static class KhoProject
{
    // Số KẾ TIẾP là số kế tiếp của CHÍNH chiếc máy đó: MÁY nằm ngay trong TÊN nên hai
    // máy không đụng tên, và số của từng máy tự chạy riêng.
    internal const string TEN_CLIENT = "Default";
    /// <summary>
    /// The index file sits in the store folder itself and is not a store file, so scans skip it.
    /// </summary>
    internal const string TEN_CHI_MUC = "mirovia-kho.json";
    /// <summary>
    /// The first number of each machine's sequence, which gives six-digit names from the start.
    /// </summary>
    internal const int SO_DAU = 100_000;
    internal const string TEN_NHAT_KY_CAP_NHAT = "mirovia-update-all-projects.log";
    internal const string THUNG_RAC = "Deleted Items";

    /// <summary>PHIÊN BẢN chữ ký checksum đang dùng. TĂNG mỗi khi THUẬT TOÁN TÍNH
    /// CHECKSUM đổi (cần tính lại project cũ theo cách mới).</summary>
    internal const int BAN_DO_CHECKSUM = 1;

    internal static string GocThay;
    internal static Func<int> SoThungRacThay;

    internal static string Goc
    {
        get
        {
            // When GocThay is set it replaces the store root, and no environment lookup happens.
            if (!String.IsNullOrEmpty(GocThay)) return GocThay;
            var pub = Environment.GetEnvironmentVariable("PUBLIC");
            // When PUBLIC is unset, the parent of Common Documents is used, with a fixed public
            // folder as the last fallback.
            if (String.IsNullOrEmpty(pub)) pub = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)) ?? @"C:\Users\Public";
            return Path.Combine(pub, "MIROVIA", "Tune", "Projects");
        }
    }

    internal static string NhatKyCapNhat => Path.Combine(Goc, TEN_NHAT_KY_CAP_NHAT);

    private static readonly object _khoa = new();

    internal sealed class MucKho
    {
        public string Ten { get; set; } = "";
        /// <summary>Tên file lúc NHẬP (không đường dẫn).</summary>
        public string NguonTen { get; set; } = "";
        public string NguonDuongDan { get; set; } = "";
        public long CoFile { get; set; }
        public long SuaTicks { get; set; }
        public string Md5 { get; set; } = "";
        public long CoDuLieu { get; set; }
        public Dictionary<string, string> ThuocTinh { get; set; }
        public int SoMap { get; set; }
        /// <summary>Ngày tạo file trong kho — mục lục cũ chưa có thì tự điền khi quét.</summary>
        public long TaoTicks { get; set; }
        /// <summary>Ghi lúc vào danh sách — coi là ngày TẠO. Rỗng (mục lục cũ): dùng
        /// TaoTicks.</summary>
        public DateTime? NhapLuc { get; set; }
        /// <summary>Dấu VÂN TAY GIỐNG (<see cref="SolbeVel.SoSanh.VanTayGiong"/>)
        /// — tính lúc nhập, quét, cập nhật. Rỗng (mục lục cũ, file rỗng/hỏng): bỏ
        /// qua trong <see cref="TimGiongHet"/>.</summary>
        public string VanTay { get; set; }
        /// <summary>Checksum project do SolbeVel.Cs nhận ra ("plug-in - nhãn").
        /// Null: chưa tính. Không nhận dạng được = "".</summary>
        public string Checksum { get; set; }
        /// <summary>PHIÊN BẢN chữ ký <see cref="Checksum"/> — 0 = chưa phải
        /// phiên bản hiện hành (<see cref="BAN_DO_CHECKSUM"/>).</summary>
        public int ChecksumBan { get; set; }
        public List<string> TenVersion { get; set; } = new();
        /// <summary>Ghi chú từng version, nhúng trong file. Trống khi chưa quét.</summary>
        public List<string> ChuThichVersion { get; set; } = new();
        /// <summary>Mô tả khi nhập (<c>HopNhapVersion.MoTaChuan</c>). Rỗng ở mục lục cũ.</summary>
        public string MoTaNhap { get; set; } = "";

        internal string DuongDan => Path.Combine(Goc, Ten);

        internal long TaoLuc => NhapLuc?.Ticks ?? TaoTicks;
    }

    private sealed class ChiMuc
    {
        public int PhienBan { get; set; } = 1;
        public int SoDaCap { get; set; }
        public List<MucKho> Muc { get; set; } = new();
    }

    /// <summary>
    /// Indented output keeps the index readable. The same options are used for the change snapshots
    /// in CapNhatTatCa.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    // Cột HIỂN thị của cửa sổ KHO PROJECT: khóa, tên tiếng Anh, tên ngắn.
    internal static readonly (string TenTruong, string Ten, string Vn)[] COT_PROJECT =
    {
        ("VehicleType", "Type (Vehicle)", "Type"), ("VehicleProducer", "Producer (Vehicle)", "Producer"),
        ("VehicleSeries", "Series", "Series"), ("VehicleBuild", "Build (Vehicle)", "Build"),
        ("VehicleModel", "Model", "Model"), ("VehicleCharacteristic", "Characteristic", "Characteristic"),
        ("EngineName", "Motorcode", "Motorcode"), ("EngineType", "Type (Engine)", "Type"),
        ("EcuUse", "Use", "Use"), ("EcuProducer", "Producer (ECU)", "Producer"),
        ("EcuBuild", "Build (ECU)", "Build"), ("EcuProdNr", "ECU-Nr. Prod.", "ECU-Nr. Prod."),
        ("EcuStgNr", "ECU-Nr. ECU", "ECU-Nr. ECU"), ("EcuSoftwareVersion", "Software", "Software"),
        ("EcuSoftwareVersionVersion", "SW-Version", "SW-Version"), ("Checksum", "Checksum", "Checksum"),
        ("ProjectSize", "Project size", "Project size"),
        ("ClientName", "Name", "Name"), ("CustomerNumber", "Customer number", "Customer number"),
        ("Created", "Created", "Created"), ("Changed", "Changed", "Changed"),
        ("Maps", "Maps", "Maps"), ("Versions", "Versions", "Versions"),
        ("ModifiedBy", "Modified by", "Modified by"), ("ProjectType", "Project type (Project)", "Project type"),
    };

    // Khóa ô → thuộc tính của SolbeVel.Map.OlsThuocTinh.
    private static readonly (string Tay, Func<OlsThuocTinh, string> Lay)[] THUOC_TINH_OLS =
    {
        ("VehicleType", t => t.VehicleType), ("VehicleProducer", t => t.VehicleProducer),
        ("VehicleSeries", t => t.VehicleSeries), ("VehicleBuild", t => t.VehicleBuild),
        ("VehicleModel", t => t.VehicleModel), ("VehicleCharacteristic", t => t.VehicleCharacteristic),
        ("EngineName", t => t.EngineName), ("EngineType", t => t.EngineType),
        ("EcuUse", t => t.EcuUse), ("EcuProducer", t => t.EcuProducer),
        ("EcuBuild", t => t.EcuBuild), ("EcuProdNr", t => t.EcuProdNr),
        ("EcuStgNr", t => t.EcuStgNr), ("EcuSoftwareVersion", t => t.EcuSoftwareVersion),
        ("EcuSoftwareVersionVersion", t => t.EcuSoftwareVersionVersion),
        ("ClientName", t => t.ClientName), ("ProjectType", t => t.ProjectType),
    };

    private static void GhiThuocTinh(MucKho m, LoadedImage anh)
    {
        // CHỈ các thuộc tính OLS có giá trị — không có thì ô trống.
        m.ThuocTinh = new(StringComparer.Ordinal);
        var p = anh?.Project?.ThuocTinh;
        if (p != null)
            foreach (var (khoa, lay) in THUOC_TINH_OLS)
            {
                var v = lay(p);
                if (!String.IsNullOrWhiteSpace(v)) m.ThuocTinh[khoa] = v;
            }
        m.SoMap = anh?.Project?.Maps?.Count ?? 0;
        var versions = anh?.Project?.Versions;
        // With no versions, a single "Original" name with an empty note is stored, so names and
        // notes always have the same length.
        m.TenVersion = anh == null ? new List<string>()
            : versions == null || versions.Count == 0 ? new List<string> { "Original" }
            : versions.Select(v => v.Name ?? "").ToList();
        m.ChuThichVersion = anh == null ? new List<string>()
            : versions == null || versions.Count == 0 ? new List<string> { "" }
            : versions.Select(v => v.ChuThich ?? "").ToList();
    }

    /// <summary>Giá trị một ô để HIỆN trong cửa sổ (khóa <see cref="COT_PROJECT"/>):
    /// ngày theo <see cref="NgayChuan"/>, ProjectSize hiện HEX, Maps/Versions số;
    /// rỗng là không hiện.</summary>
    internal static string GiaTriCot(MucKho m, string khoa)
    {
        switch (khoa)
        {
            // Example: 1048576 bytes shows as "100000".
            case "ProjectSize": return m.CoDuLieu > 0 ? m.CoDuLieu.ToString("X", CultureInfo.InvariantCulture) : "";
            // Created prefers the import time. It falls back to the file creation time, and shows
            // nothing when neither is known.
            case "Created": return NgayChuan(m.NhapLuc ?? (m.TaoTicks > 0 ? new DateTime(m.TaoTicks, DateTimeKind.Utc) : (DateTime?)null));
            case "Changed": return NgayChuan(m.SuaTicks > 0 ? new DateTime(m.SuaTicks, DateTimeKind.Utc) : (DateTime?)null);
            case "Maps": return m.SoMap.ToString(CultureInfo.InvariantCulture);
            case "Checksum": return m.Checksum ?? "";
            // Shows the count minus one, then all names. Example: Original, A, B gives "2
            // (Original, A, B)".
            case "Versions": return m.TenVersion is { Count: > 0 } v ? (v.Count - 1).ToString(CultureInfo.InvariantCulture) + " (" + string.Join(", ", v) + ")" : "";
        }
        // Property keys missing from the OLS data show as an empty cell.
        return m.ThuocTinh != null && m.ThuocTinh.TryGetValue(khoa, out var s) ? s : ""; // OLS không có ô → trống
    }

    /// <summary>Ngày ngắn "d" theo ngôn ngữ Windows + giờ "(HH:mm:ss)", giờ máy.
    /// "" khi chưa biết.</summary>
    internal static string NgayChuan(DateTime? utc) => utc is { } u
        ? u.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + " (" + u.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ")"
        : "";

    /// <summary>Tên MÁY dùng trong tên file: chữ hoa, số, - và _ (ký tự khác đổi
    /// thành -); rỗng thì "PC".</summary>
    internal static string TenMay
    {
        get
        {
            var m = (Environment.MachineName ?? "").Trim().ToUpperInvariant();
            // Example: "my pc.local" becomes "MY-PC-LOCAL". The result can always be used inside a
            // file name.
            m = System.Text.RegularExpressions.Regex.Replace(m, @"[^A-Z0-9_-]", "-");
            return m.Length > 0 ? m : "PC";
        }
    }

    /// <summary>File có đuôi của kho (đuôi định dạng đã biết hoặc .rignostune).</summary>
    internal static bool LaFileKho(string path)
    {
        var d = Path.GetExtension(path);
        return _duoi.Contains(d ?? "") || string.Equals(d, ".rignostune", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> _duoi =
        new(DanhSachDinhDang.TatCa.SelectMany(x => x.Duoi).Select(x => x.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

    /// <summary>ĐUÔI lưu VÀO KHO: đuôi gốc nếu là file kho, ngược lại đuôi đầu
    /// của định dạng đang mở (không có → <c>.bin</c>).</summary>
    internal static string DuoiTrongKho(string nguon, LoadedImage anh)
    {
        if (LaFileKho(nguon)) return Path.GetExtension(nguon);
        // Only formats that declare at least one extension are considered, so Duoi[0] below always
        // exists.
        var spec = (anh?.Kind == null) ? null : DanhSachDinhDang.TatCa.FirstOrDefault(d => d.Kind == anh.Kind && d.Duoi is { Length: > 0 });
        return spec?.Duoi[0] ?? ".bin";
    }

    /// <summary>File có đuôi của định dạng OLS không.</summary>
    internal static bool LaProjectOls(string path) =>
        DanhSachDinhDang.Cua(LoaiFile.Ols).Duoi.Contains(Path.GetExtension(path) ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>File CÓ NẰM NGAY TRONG thư mục kho không — cổng kiểm TRƯỚC mọi ghi/xóa
    /// vào kho. So thư mục CHA, không phân biệt chữ hoa/thường.</summary>
    internal static bool NamTrongKho(string path)
    {
        if (String.IsNullOrEmpty(path)) return false;
        try
        {
            // Only the direct parent folder is compared. Files in subfolders such as THUNG_RAC are
            // not inside the store.
            var cha = Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd('\\', '/');
            var kho = Path.GetFullPath(Goc).TrimEnd('\\', '/');
            return String.Equals(cha, kho, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>Tên file lúc nhập của một file kho (theo mục lục); "" nếu không biết.</summary>
    internal static string TenGocNhap(string duongDan)
    {
        if (!NamTrongKho(duongDan)) return "";
        var ten = Path.GetFileName(duongDan);
        lock (_khoa)
            return DocChiMuc().Muc.FirstOrDefault(m => string.Equals(m.Ten, ten, StringComparison.OrdinalIgnoreCase))?.NguonTen ?? "";
    }

    /// <summary>Chữ checksum "plug-in - nhãn" do SolbeVel.Cs nhận ra; "" nếu
    /// không nhận ra. Loại "cat" / .fls / .fl2 thì thử lại với byte của file.</summary>
    internal static string ChuChecksum(byte[] duLieu, string kind, string duongDan)
    {
        var ho = SolbeVel.Cs.Router.NhanDien(duLieu, false);
        var duoi = String.IsNullOrEmpty(duongDan) ? "" : Path.GetExtension(duongDan);
        // Detection on the decoded data is retried with the raw file bytes only for "cat", .fls
        // and .fl2. An unreadable file leaves the result empty.
        if (ho == default && !String.IsNullOrEmpty(duongDan)
            && (kind == "cat" || string.Equals(duoi, ".fls", StringComparison.OrdinalIgnoreCase) || string.Equals(duoi, ".fl2", StringComparison.OrdinalIgnoreCase)))
        {
            try { ho = SolbeVel.Cs.Router.NhanDien(File.ReadAllBytes(duongDan), false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (ho == default) return "";
        var plugin = GiayPhepApp.PluginChecksum(ho);
        // Without a plug-in name only the label is shown, e.g. "label" instead of "plugin -
        // label".
        return (String.IsNullOrEmpty(plugin) ? "" : plugin + " - ") + SolbeVel.Cs.Router.Label(ho);
    }

    private static void GhiChecksum(MucKho m, byte[] duLieu, string kind, string duongDan)
    {
        m.Checksum = ChuChecksum(duLieu, kind, duongDan);
        // Every fresh checksum is stamped with the current version, so checksum-only updates skip
        // it later.
        m.ChecksumBan = BAN_DO_CHECKSUM;
    }

    /// <summary>Đọc mục lục; hỏng/không có thì mục lục rỗng.</summary>
    private static ChiMuc DocChiMuc()
    {
        var path = Path.Combine(Goc, TEN_CHI_MUC);
        // A missing, unreadable or corrupt index gives an empty index. The next DanhSach scan
        // rebuilds the entries from the files.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<ChiMuc>(File.ReadAllText(path), _json) ?? new ChiMuc(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* mục lục hỏng: quét lại */ }
        return new ChiMuc();
    }

    private static void GhiChiMuc(ChiMuc cm)
    {
        Directory.CreateDirectory(Goc);
        var path = Path.Combine(Goc, TEN_CHI_MUC);
        var tam = path + ".tam";
        File.WriteAllText(tam, JsonSerializer.Serialize(cm, _json));
        // Writing to a ".tam" file and then moving it over the index means a crash or full disk
        // mid-write leaves the previous index intact. Readers see either the old index or the new
        // one, never a half-written file.
        File.Move(tam, path, overwrite: true);
    }

    /// <summary>MD5 (chữ thường) của dữ liệu — dùng để so file.</summary>
    internal static string Md5(byte[] d)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        // Null data hashes as empty input, so an empty and a missing array give the same MD5.
        return Convert.ToHexString(md5.ComputeHash(d ?? Array.Empty<byte>())).ToLowerInvariant();
    }

    /// <summary>Dữ liệu SỐ của project mở: <c>Original</c>, không có thì <c>Image</c>.</summary>
    internal static byte[] DuLieuSo(LoadedImage img) => img?.Original ?? img?.Image ?? Array.Empty<byte>();

    /// <summary>Đọc như đường Nhập rồi DuLieuSo(). Ném khi hỏng.</summary>
    internal static byte[] DocDuLieu(string path) => DuLieuSo(MapEditorForm.DocAnhNhapDuAn(path, LoaiFile.PhanMem, CachGhepVung.AngHung));

    /// <summary>Tên theo số kế tiếp của máy này (chưa cấp số).</summary>
    internal static string TenKeTiep(string duoi)
    {
        // The lock keeps the name consistent with the index read. The number is not reserved, so a
        // later import can still pick a different one.
        lock (_khoa) return TenTheoSo(SoKeTiep(DocChiMuc()), duoi);
    }

    /// <summary>
    /// The extension is lower-cased, so names differ only in the number.
    /// </summary>
    private static string TenTheoSo(int so, string duoi) => TenMay + "_" + so.ToString(CultureInfo.InvariantCulture) + (duoi ?? "").ToLowerInvariant();

    /// <summary>Số kế tiếp CỦA CÁI MÁY NÀY: sau số đã cấp trong chỉ mục (ít nhất
    /// <see cref="SO_DAU"/>), bỏ qua số đã có file trên đĩa.</summary>
    private static int SoKeTiep(ChiMuc cm)
    {
        var da = new HashSet<int>();
        // Only this machine's own names count, with 6 to 9 digits followed by a dot or the end of
        // the name. Numbers from other machines never block this machine's sequence.
        var rx = new System.Text.RegularExpressions.Regex(@"^" + System.Text.RegularExpressions.Regex.Escape(TenMay) + @"_(\d{6,9})(\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (Directory.Exists(Goc))
            foreach (var f in Directory.EnumerateFiles(Goc))
            {
                var m = rx.Match(Path.GetFileName(f));
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var so)) da.Add(so);
            }
        // The next number is one past the highest number handed out, and never below SO_DAU.
        // Numbers already used by files on disk are skipped. Example: SoDaCap 100004 with
        // MAY_100005.bin on disk gives 100006. An empty index gives 100000.
        int s = Math.Max(SO_DAU, cm.SoDaCap + 1);
        while (da.Contains(s)) s++;
        return s;
    }

    /// <summary>Nhập project vào kho → đường dẫn TRONG KHO (file nguồn ở yên chỗ cũ).
    /// File đã nằm trong kho thì chỉ ghi mục lục nếu chưa có.</summary>
    internal static string Nhap(string nguon, byte[] duLieu, LoadedImage anh = null, string tenMuon = null)
    {
        var full = Path.GetFullPath(nguon);
        ChiMuc cm;
        string duoi;
        int so;
        lock (_khoa)
        {
        cm = DocChiMuc();
        if (NamTrongKho(full))
        {
            if (!cm.Muc.Any(m => string.Equals(m.Ten, Path.GetFileName(full), StringComparison.OrdinalIgnoreCase)))
            {
                var tong = MucMoi(Path.GetFileName(full), duLieu, null, null);
                if (anh != null) GhiThuocTinh(tong, anh);
                GhiChecksum(tong, duLieu, anh?.Kind, full);
                cm.Muc.Add(tong);
                // If the index cannot be written, the file is still returned. The next DanhSach
                // scan adds the missing entry.
                try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* khong ghi duoc muc luc: de lan sau quet lai */ }
            }
            return full;
        }
        Directory.CreateDirectory(Goc);
        duoi = DuoiTrongKho(full, anh);
        so = SoKeTiep(cm);
        var tenRieng = TenRiengConTrong(tenMuon, duoi);
        // The copy never overwrites. The filter retries only when the target now exists, and only
        // 20 times. After that, or on any other IOException, the exception reaches the caller.
        for (int thu = 0; ; thu++)
        {
            var ten = tenRieng ?? TenTheoSo(so, duoi);
            var path = Path.Combine(Goc, ten);
            try { File.Copy(full, path, overwrite: false); }
            catch (IOException) when (File.Exists(path) && thu < 20)
            {
                // A taken custom name is dropped once and numbering takes over. Later collisions
                // bump the number.
                if (tenRieng != null) { tenRieng = null; continue; } // tên tự đặt đã bị lấy — dùng số
                so++; continue; // số vừa bị lấy — thử số sau
            }
            // Only numbered names advance SoDaCap, so a custom name leaves the sequence alone.
            if (tenRieng == null) cm.SoDaCap = Math.Max(cm.SoDaCap, so);
            // Ngày sửa của file trong kho = lúc nhập.
            var bayGio = DateTime.UtcNow;
            try { File.SetLastWriteTimeUtc(path, bayGio); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* không đặt được ngày: vẫn nhập */ }
            var m = MucMoi(ten, duLieu, Path.GetFileName(full), full);
            m.NhapLuc = bayGio;
            m.MoTaNhap = HopNhapVersion.MoTaChuan(Path.GetFileName(full), File.GetLastWriteTime(full), Environment.UserName, bayGio.ToLocalTime());
            if (anh != null) GhiThuocTinh(m, anh);
            GhiChecksum(m, duLieu, anh?.Kind, path);
            // Removing any entry with the same name before adding keeps one index entry per file
            // name.
            cm.Muc.RemoveAll(x => string.Equals(x.Ten, ten, StringComparison.OrdinalIgnoreCase));
            cm.Muc.Add(m);
            try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* lần sau quét lại */ }
            return path;
        }
        }
    }

    /// <summary>Nhập NỘI DUNG đã dựng sẵn vào kho (ghi qua <c>GhiFileAnToan.GhiMoi</c>)
    /// → đường dẫn trong kho. <paramref name="duoi"/> = đuôi kho (<see cref="DuoiTrongKho"/>).</summary>
    internal static string NhapNoiDung(byte[] noiDung, string duoi, string nguonDuongDan, byte[] duLieu, LoadedImage anh = null, string tenMuon = null)
    {
        if (noiDung == null || noiDung.Length == 0) throw new ArgumentException("Nothing to import.", nameof(noiDung));
        // The source path is used only for history, the description and checksum fallback. The
        // stored content comes from noiDung.
        var lichSu = Path.GetFullPath(nguonDuongDan); // đường dẫn gốc
        ChiMuc cm;
        lock (_khoa)
        {
        cm = DocChiMuc();
        Directory.CreateDirectory(Goc);
        var so = SoKeTiep(cm);
        var tenRieng = TenRiengConTrong(tenMuon, duoi);
        for (int thu = 0; ; thu++)
        {
            var ten = tenRieng ?? TenTheoSo(so, duoi);
            var path = Path.Combine(Goc, ten);
            try { SolbeVel.Map.GhiFileAnToan.GhiMoi(path, noiDung); }
            catch (IOException) when (File.Exists(path) && thu < 20)
            {
                if (tenRieng != null) { tenRieng = null; continue; } // tên tự đặt đã bị lấy — dùng số
                so++; continue;
            }
            if (tenRieng == null) cm.SoDaCap = Math.Max(cm.SoDaCap, so);
            // NGÀY NHẬP = lúc vào danh sách; mô tả ghi ngày sửa của file GỐC.
            var nhap = DateTime.UtcNow;
            // If the source file's date cannot be read, the import time stands in for it in the
            // description.
            DateTime goc; try { goc = File.GetLastWriteTime(lichSu); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { goc = nhap.ToLocalTime(); }
            var m = MucMoi(ten, duLieu, Path.GetFileName(lichSu), lichSu);
            m.NhapLuc = nhap;
            m.MoTaNhap = HopNhapVersion.MoTaChuan(Path.GetFileName(lichSu), goc, Environment.UserName, nhap.ToLocalTime());
            if (anh != null) GhiThuocTinh(m, anh);
            // The checksum fallback reads the source path, not the new store file, because the
            // stored bytes may differ from the source.
            GhiChecksum(m, duLieu, anh?.Kind, lichSu);
            cm.Muc.RemoveAll(x => string.Equals(x.Ten, ten, StringComparison.OrdinalIgnoreCase));
            cm.Muc.Add(m);
            try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* file đã vào kho; mục lục tìm lại được */ }
            return path;
        }
        }
    }

    private static string TenRiengConTrong(string tenMuon, string duoi)
    {
        if (String.IsNullOrWhiteSpace(tenMuon)) return null;
        // The store extension is always appended, so the user's text cannot change the extension.
        var ten = tenMuon.Trim() + (duoi ?? "").ToLowerInvariant();
        // A name with invalid characters or a leading dot is refused, and numbering is used
        // instead.
        if (ten.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || ten.StartsWith(".", StringComparison.Ordinal)) return null;
        // An existing file keeps its name. The caller then falls back to numbering.
        return File.Exists(Path.Combine(Goc, ten)) ? null : ten;
    }

    private static MucKho MucMoi(string ten, byte[] duLieu, string nguonTen, string nguonDuongDan)
    {
        // Size and dates are read from the store copy, so this must run after the file is written.
        // A missing file gives zeros.
        var fi = new FileInfo(Path.Combine(Goc, ten));
        return new MucKho
        {
            Ten = ten, NguonTen = nguonTen ?? "", NguonDuongDan = nguonDuongDan ?? "",
            CoFile = fi.Exists ? fi.Length : 0, SuaTicks = fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0,
            TaoTicks = fi.Exists ? fi.CreationTimeUtc.Ticks : 0,
            Md5 = Md5(duLieu), CoDuLieu = duLieu?.Length ?? 0,
            VanTay = SolbeVel.SoSanh.VanTayGiong.Tinh(duLieu).Ma()
        };
    }

    /// <summary>Toàn bộ mục trong kho (đồng bộ mục lục với thư mục trước), mới nhập
    /// nhất trước.</summary>
    internal static List<MucKho> DanhSach()
    {
        lock (_khoa)
        {
        var cm = DocChiMuc();
        if (!Directory.Exists(Goc)) return new();
        var doi = false;
        // Duplicate names in the index collapse to the first entry for lookup.
        var cu = cm.Muc.GroupBy(m => m.Ten, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var conThay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(Goc))
        {
            var ten = Path.GetFileName(path);
            // Other files, including the index itself and its ".tam" file, are skipped and never
            // enter the index.
            if (!LaFileKho(path)) continue; // file khác trong kho: bỏ qua
            conThay.Add(ten);
            var fi = new FileInfo(path);
            // An entry is reused only if size and write time match and the properties and
            // fingerprint are both present. Entries cleared after a read failure have ThuocTinh
            // null, so they are read again on every scan.
            if (cu.TryGetValue(ten, out var c) && c.CoFile == fi.Length && c.SuaTicks == fi.LastWriteTimeUtc.Ticks
                && c.ThuocTinh != null && c.VanTay != null) continue; // khớp mục lục
            var m = c ?? new MucKho { Ten = ten };
            m.CoFile = fi.Length; m.SuaTicks = fi.LastWriteTimeUtc.Ticks;
            // Older indexes without a creation time get it filled in once, from the file system.
            if (m.TaoTicks == 0) m.TaoTicks = fi.CreationTimeUtc.Ticks;
            try
            {
                var img = MapEditorForm.DocAnhNhapDuAn(path, LoaiFile.PhanMem, CachGhepVung.AngHung);
                var bytes = DuLieuSo(img);
                m.Md5 = Md5(bytes);
                m.CoDuLieu = bytes.Length;
                m.VanTay = SolbeVel.SoSanh.VanTayGiong.Tinh(bytes).Ma();
                GhiThuocTinh(m, img);
                GhiChecksum(m, bytes, img?.Kind, path);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or LoiDinhDang or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                m.Md5 = ""; m.CoDuLieu = 0; m.VanTay = null;
                // GhiThuocTinh(null) resets the version lists to empty. ThuocTinh is then set to
                // null so the skip test above fails next time.
                GhiThuocTinh(m, null); m.ThuocTinh = null; // hỏng/trống: cột trống, thử lại lần sau
                m.Checksum = null; m.ChecksumBan = 0;
            }
            // New entries are added to both the index and the lookup, so a later file with a
            // case-variant name updates the same entry.
            if (c == null) { cm.Muc.Add(m); cu[ten] = m; }
            doi = true;
        }
        // Mục không còn file trên đĩa: bỏ khỏi danh sách.
        if (cm.Muc.RemoveAll(m => !conThay.Contains(m.Ten)) > 0) doi = true;
        if (doi) try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* lần sau quét lại */ }
        // Newest first by import time. Old entries without NhapLuc fall back to the last write
        // time.
        return cm.Muc.OrderByDescending(m => m.NhapLuc ?? new DateTime(m.SuaTicks, DateTimeKind.Utc)).ToList();
        }
    }

    /// <summary>Kết quả <see cref="CapNhatTatCa"/>: <see cref="Doi"/> = mục đã đổi (kèm
    /// lý do), <see cref="DangMo"/> = mục đang mở (bỏ qua), <see cref="Loi"/> = mục
    /// đọc không được.</summary>
    internal sealed class KetQuaCapNhat
    {
        public int Tong, DaXuLy, DaDoi;
        public string LoiGhiChiMuc; // lỗi khi ghi mục lục
        public readonly List<(string Ten, string LyDo)> Doi = new();
        public readonly List<string> DangMo = new();
        public readonly List<(string Ten, string Loi)> Loi = new();
    }

    private static int _dangCapNhat;
    /// <summary>
    /// A counter rather than a flag, so overlapping runs keep it true until the last one ends.
    /// </summary>
    internal static bool DangCapNhat => Volatile.Read(ref _dangCapNhat) > 0;

    /// <param name="chiMuc">Tính lại MD5, vân tay và thuộc tính của mục.</param>
    internal static KetQuaCapNhat CapNhatTatCa(bool checksum, bool checksumChiKhiThieu, bool chiMuc, ISet<string> dangMo, Action<int, int, int, string> tienDo = null, ISet<string> chiTen = null)
    {
        var kq = new KetQuaCapNhat();
        // The increment comes before taking the lock, so DangCapNhat is already true while a run
        // waits for the lock.
        Interlocked.Increment(ref _dangCapNhat);
        try { lock (_khoa) CapNhatTatCaO(kq, checksum, checksumChiKhiThieu, chiMuc, dangMo, tienDo, chiTen); }
        finally { Interlocked.Decrement(ref _dangCapNhat); }
        return kq;
    }

    private static void CapNhatTatCaO(KetQuaCapNhat kq, bool checksum, bool checksumChiKhiThieu, bool chiMuc, ISet<string> dangMo, Action<int, int, int, string> tienDo, ISet<string> chiTen)
    {
        // DanhSach takes _khoa again on the same thread. Monitor locks are re-entrant, so this
        // does not block.
        DanhSach(); // đồng bộ mục lục với thư mục trước
        var cm = DocChiMuc();
        // chiTen: chỉ cập nhật các mục có tên này (null = tất cả).
        var danhSach = cm.Muc.Where(m => chiTen == null || chiTen.Contains(m.Ten)).OrderByDescending(m => m.NhapLuc ?? new DateTime(m.SuaTicks, DateTimeKind.Utc)).ToList();
        kq.Tong = danhSach.Count;
        foreach (var m in danhSach)
        {
            try
            {
            if (dangMo != null && dangMo.Contains(m.Ten)) { kq.DangMo.Add(m.Ten); continue; }
            // Tính lại checksum — hoặc chỉ khi thiếu / lệch phiên bản.
            bool chk = checksum && (!checksumChiKhiThieu || m.Checksum == null || m.ChecksumBan < BAN_DO_CHECKSUM);
            if (!chk && !chiMuc) continue;
            // A JSON snapshot of the whole entry is taken before any change. A later comparison
            // against it decides whether the entry counts as changed.
            var cu = m.Checksum; var cuJson = JsonSerializer.Serialize(m, _json);
            var path = m.DuongDan;
            SolbeVel.Map.LoadedImage img;
            byte[] bytes;
            try
            {
                img = MapEditorForm.DocAnhNhapDuAn(path, LoaiFile.PhanMem, CachGhepVung.AngHung);
                bytes = DuLieuSo(img);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or LoiDinhDang or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
            { kq.Loi.Add((m.Ten, ex.Message)); continue; }
            var doi = false;
            if (chiMuc)
            {
                // Properties, map count and version names and notes are serialised together, so
                // any change among them sets doi.
                var md5 = Md5(bytes); var vt3 = SolbeVel.SoSanh.VanTayGiong.Tinh(bytes).Ma(); var khac = JsonSerializer.Serialize(new { x = m.ThuocTinh, s = m.SoMap, v = m.TenVersion, c = m.ChuThichVersion }, _json);
                doi = md5 != m.Md5 || vt3 != m.VanTay || bytes.Length != m.CoDuLieu;
                m.Md5 = md5; m.CoDuLieu = bytes.Length; m.VanTay = vt3;
                GhiThuocTinh(m, img);
                doi |= JsonSerializer.Serialize(new { x = m.ThuocTinh, s = m.SoMap, v = m.TenVersion, c = m.ChuThichVersion }, _json) != khac;
            }
            if (chk) GhiChecksum(m, bytes, img?.Kind, path);
            // Entries identical after recomputation are neither listed nor counted, and do not
            // cause an index write.
            if (JsonSerializer.Serialize(m, _json) == cuJson) continue;
            var lyDo = new List<string>();
            // After GhiChecksum, Checksum is never null, since ChuChecksum returns "" when nothing
            // matches. Length is therefore safe to read here.
            if (chk && m.Checksum != cu) lyDo.Add("Checksum: " + (m.Checksum.Length == 0 ? "no checksum plug-in recognised the data" : m.Checksum) + (cu == null ? "" : " (was: " + (cu.Length == 0 ? "none" : cu) + ")"));
            if (doi) lyDo.Add("index data for similar-project-search renewed");
            // The entry changed, but neither the checksum text nor the search data differs. Only
            // ChecksumBan moved to the current value.
            if (lyDo.Count == 0) lyDo.Add("checksum detection renewed");
            kq.Doi.Add((m.Ten, string.Join("; ", lyDo)));
            kq.DaDoi++;
            }
            finally { kq.DaXuLy++; tienDo?.Invoke(kq.DaDoi, kq.DaXuLy, kq.Tong, m.Ten); }
        }
        // A failed index write is reported through LoiGhiChiMuc instead of throwing. The per-entry
        // results stay valid.
        if (kq.DaDoi > 0) try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kq.LoiGhiChiMuc = ex.Message; }
    }

    /// <summary>Chuyển một FILE PROJECT của kho vào thư mục <see cref="THUNG_RAC"/> của kho
    /// (tên <c>Deleted&lt;6 số&gt;_&lt;tên&gt;</c>) và bỏ khỏi mục lục. Trả null khi xong
    /// (<paramref name="dich"/> = đường dẫn mới), ngược lại là thông báo lỗi.</summary>
    internal static string VaoThungRac(string duongDan, out string dich)
    {
        dich = null;
        // Both checks must pass, so files in subfolders such as the trash folder, and files that
        // are not store files, are never moved.
        if (!NamTrongKho(duongDan) || !LaFileKho(duongDan)) return "not a project file of the project store — nothing was moved";
        var full = Path.GetFullPath(duongDan);
        lock (_khoa)
        {
        ChiMuc cm;
        try
        {
            if (!File.Exists(full)) return "the file does not exist any more";
            var thung = Path.Combine(Goc, THUNG_RAC);
            Directory.CreateDirectory(thung);
            var rd = new Random();
            string dest; int thu = 0;
            do
            {
                // The first attempt uses SoThungRacThay when set. Later attempts and the default
                // use random numbers from 0 to 999999 until the name is free.
                var so = thu++ == 0 && SoThungRacThay != null ? SoThungRacThay() : rd.Next(0, 1_000_000);
                // D6 pads to six digits. Example: 42 with "PC_100001.bin" gives
                // "Deleted000042_PC_100001.bin".
                dest = Path.Combine(thung, "Deleted" + so.ToString("D6", CultureInfo.InvariantCulture) + "_" + Path.GetFileName(full));
            } while (File.Exists(dest));
            // File chỉ đọc: bỏ cờ ReadOnly trước khi chuyển.
            var thuoc = File.GetAttributes(full);
            // The ReadOnly flag is cleared so the moved file can later be removed from the trash
            // folder.
            if ((thuoc & FileAttributes.ReadOnly) != 0) File.SetAttributes(full, thuoc & ~FileAttributes.ReadOnly);
            File.Move(full, dest);
            dich = dest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
        // The index changes only after the move succeeded. A failed move returns the message and
        // leaves the entry in place.
        cm = DocChiMuc();
        if (cm.Muc.RemoveAll(m => string.Equals(m.Ten, Path.GetFileName(full), StringComparison.OrdinalIgnoreCase)) > 0)
            try { GhiChiMuc(cm); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* lần sau quét lại */ }
        return null;
        }
    }

    /// <summary>Các mục kho GIỐNG HỆT dữ liệu này (bỏ qua <paramref name="boQua"/> nếu
    /// là file kho).</summary>
    internal static List<MucKho> TimGiongHet(byte[] duLieu, string boQua = null)
    {
        return TimTuongTu(duLieu, boQua).Where(x => x.KQ.GiongHet).Select(x => x.Muc).ToList();
    }

    /// <summary>% TỐI THIỂU cho project TƯƠNG TỰ, lưu trong cấu hình (<see cref="CauHinh"/>).</summary>
    internal static int MinTuongTu
    {
        get => CauHinh.HienTai.MinTuongTu;
        set
        {
            var cfg = CauHinh.HienTai;
            // An unchanged value skips saving the configuration.
            if (cfg.MinTuongTu == value) return;
            cfg.MinTuongTu = value;
            CauHinh.Luu(cfg);
        }
    }

    /// <summary>Các mục kho TƯƠNG TỰ (giống hệt hoặc đủ % dữ liệu), mới nhập/tạo
    /// nhất trước.</summary>
    internal static List<(MucKho Muc, SolbeVel.SoSanh.KetQuaGiong KQ)> TimTuongTu(byte[] duLieu, string boQua = null)
    {
        var dl = duLieu ?? Array.Empty<byte>();
        var vt = SolbeVel.SoSanh.VanTayGiong.Tinh(dl);
        // The skip applies only to a file inside the store. Any other path filters nothing.
        var qua = boQua != null && NamTrongKho(boQua) ? Path.GetFileName(boQua) : null;
        var ds = new List<(MucKho Muc, SolbeVel.SoSanh.KetQuaGiong KQ)>();
        foreach (var m in DanhSach())
        {
            // A null qua never equals a stored name, so nothing is skipped.
            if (String.Equals(m.Ten, qua, StringComparison.OrdinalIgnoreCase)) continue;
            var kq = SoVoi(vt, dl, m);
            if (kq.HasValue) ds.Add((m, kq.Value));
        }
        return ds.OrderByDescending(x => x.Muc.TaoLuc).ToList();
    }

    /// <summary>Kết quả so với một mục kho khi GIỐNG HỆT hoặc % dữ liệu ≥
    /// <paramref name="nguong"/>, ngược lại null. Vân tay <paramref name="vt"/> tính
    /// TỪ TRƯỚC (gọi trong vòng lặp).</summary>
    internal static SolbeVel.SoSanh.KetQuaGiong? SoVoi(SolbeVel.SoSanh.VanTayGiong vt, byte[] duLieu, MucKho m, int nguong = 10)
    {
        var vt2 = SolbeVel.SoSanh.VanTayGiong.Doc(m?.VanTay);
        // Entries without a fingerprint, from old indexes or unreadable files, never match.
        if (vt2 == null) return null; // mục lục cũ chưa có vân tay
        // File data is read lazily, only if the comparison needs the full bytes. Read errors yield
        // null instead of throwing.
        byte[] Doc()
        {
            try { return DocDuLieu(m.DuongDan); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or LoiDinhDang or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException) { return null; }
        }
        var kq = SolbeVel.SoSanh.DoGiong.So(vt, duLieu?.LongLength ?? 0, vt2, m.CoDuLieu, () => duLieu, Doc, nguong);
        // A result is kept when identical, or when the data percentage reaches nguong. Example:
        // with the default 10, 9% is dropped and 10% is kept.
        return kq is { GiongHet: true } || kq?.PhanTramDuLieu >= nguong ? kq : null;
    }

    /// <summary>Xếp TƯƠNG TỰ: % project giảm dần (không có = -1), rồi mới nhập/tạo
    /// nhất trước.</summary>
    internal static List<(MucKho Muc, SolbeVel.SoSanh.KetQuaGiong KQ)> XepTrangSimilar(IEnumerable<(MucKho Muc, SolbeVel.SoSanh.KetQuaGiong KQ)> ds)
        => ds.OrderByDescending(x => x.KQ.PhanTramProject ?? -1).ThenByDescending(x => x.Item1.TaoLuc).ToList();
}
