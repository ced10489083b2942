/*
 * Expands %Name% placeholders in print text using a project context (NguCanh), and supplies the
 * tables, groups and sample templates behind the insert-placeholder menu. Thay makes two regex
 * passes: it first replaces %HexdumpAsText(start[,end])% with printable text read from the image
 * via SoDiaChi and ChuHexdump, then resolves each remaining %Name% through LayGiaTri. LayGiaTri
 * scans the static tables DANH_SACH and then BI_DANH, exact case first and then ignoring case.
 * Each getter reads the NguCanh fields (INI keys through Ini, checksums through Tong8Bit and
 * Tong8BitElement, times through NgayGioIn), and a name no table knows is left in the text
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Giữ chỗ (placeholder) trong text lúc in.
///
/// Mỗi <c>%Ten%</c> được tra qua hai bảng nối tiếp (<see cref="DANH_SACH"/> rồi
/// <see cref="BI_DANH"/>). Phần phức tạp là <c>%HexdumpAsText(…)%</c>, nên có một bộ phân
/// tích riêng cho nó.
///
/// Dùng <c>CultureInfo.InvariantCulture</c> — số tổng 8-bit in ra <c>%8Bitsum%</c> rồi dùng
/// trong tên file.
/// </summary>
internal static class GiuChoIn
{
    // --- công thức -----------------------------------------------------------

    /// <summary>8-bit tổng qua các element có <c>use</c> cho trước.</summary>
    // Element có thể bắt đầu tại vị trí bất kỳ, không suy từ thứ tự mảng.
    // Mảng element rỗng → Processor lấy tổng cả tệp, còn lại "0000".
    internal static string Tong8BitElement(byte[] a, OlsThuocTinh? tt, string use)
    {
        // A null image gives "" before the element list is looked at.
        if (a == null) return "";
        // With no properties or no elements, only the "Processor" use falls back to the whole-file
        // sum; every other use prints "0000".
        var els = tt?.Elements;
        if (els == null || els.Count == 0)
            return use == "Processor" ? Tong8Bit(a) : "0000";
        // The running total stays unmasked in an int; unchecked wrap-around keeps the low 16 bits
        // correct, so the mask at the end matches Tong8Bit's per-step mask.
        int tong = 0;
        // Elements are matched on use ignoring case, so "processor" and "Processor" select the
        // same ones.
        var quet = new List<DinhDang.Element>();
        foreach (var e in els)
            if (string.Equals(e.Use, use, StringComparison.OrdinalIgnoreCase)) quet.Add(e);
        foreach (var e in quet)
        {
            // Each range is clipped to the image: From = -4, Size = 8 on a 6-byte image sums bytes
            // 0 to 3. Overlapping or repeated elements add their bytes once per element.
            long tu = Math.Max(0, e.From);
            long den = Math.Min(a.Length, e.From + e.Size);
            for (long s = tu; s < den; s++) unchecked { tong += a[s]; }
        }
        // Only the low 16 bits are printed, as four uppercase hex digits.
        return (tong & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture);
    }

    // 8-bit-tổng cả tệp, vô điều kiện.
    internal static string Tong8Bit(byte[]? a)
    {
        if (a == null) return "";
        int s = 0;
        // Masking each step keeps the sum in 0..0xFFFF: bytes FF, FF, 02 give 0x1FE, then 0x200,
        // printed "0200".
        foreach (var v in a) s = (s + v) & 0xFFFF;
        return s.ToString("X4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Thời gian in cho <c>%File.Created%</c>/<c>%File.Changed%</c>:
    /// <c>M-d-yyyy (HH-mm-ss)</c>, LUÔN theo giờ máy chứ không phải UTC.
    /// Trả <c>""</c> khi <paramref name="utc"/> là <c>default</c>.
    /// </summary>
    internal static string NgayGioIn(DateTime utc)
    {
        // An unset time prints empty instead of a year-one date.
        if (utc == default) return "";
        // SpecifyKind treats the value as UTC whatever its Kind was, so the local conversion
        // always applies.
        return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime()
            .ToString("M-d-yyyy (HH-mm-ss)", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The returned getter reads one INI key from the context's properties; missing properties or a
    /// missing key print "".
    /// </summary>
    private static Func<NguCanh, string> Ini(string khoa) => c => c.ThuocTinh?.TheoKhoaIni(khoa) ?? "";

    /// <summary>2 hay 3 thành phần đầu của <see cref="GiayPhepApp.PhienBanApp"/> —
    /// <c>%ProgramVer2%</c>/<c>%ProgramVer3%</c>.</summary>
    internal static string PhienBanIn(int so) =>
        string.Join(".", GiayPhepApp.PhienBanApp.Split('.').Take(so));

    // --- danh sách -----------------------------------------------------------

    internal static readonly (string Ten, string Nhom, Func<NguCanh, string> Lay)[] DANH_SACH = TaoDanhSach();

    /// <summary>Tên thay thế (ECU.*, Benutzerdefiniert.*, Fahrzeug.*, Motor.*,
    /// Steuergerät.*, Weiteres.*, Datei.*) — tra sau <see cref="DANH_SACH"/>.</summary>
    internal static readonly (string Ten, Func<NguCanh, string> Lay)[] BI_DANH = TaoBiDanh();

    private static (string, string, Func<NguCanh, string>)[] TaoDanhSach()
    {
        // Each entry is name, menu label and getter. File.Created uses the properties' TaoLuc when
        // set and otherwise falls back to NgayTao in the current culture's "g" format, so the two
        // sources print differently.
        var ds = new List<(string, string, Func<NguCanh, string>)>
        {
            ("Client.Name", "Name", Ini("ClientName")),
            ("Client.Licenceplate", "Licenceplate", Ini("ClientLicenceplace")),
            ("Client.VIN", "VIN", Ini("VehicleVIN")),

            ("ECU.Use", "Use", Ini("EcuUse")),
            ("ECU.Producer", "Producer", Ini("EcuProducer")),
            ("ECU.Build", "Build", Ini("EcuBuild")),
            ("ECU.ECUProd", "ECUProd", Ini("EcuProdNr")),
            ("ECU.ECUStg", "ECUStg", Ini("EcuStgNr")),
            ("ECU.Software", "Software", Ini("EcuSoftwareVersion")),
            ("ECU.Softwareversion", "...version", Ini("EcuSoftwareVersionVersion")),
            ("ECU.Checksum", "Checksum", c => c.ThuocTinh?.EcuChecksum ?? ""),
            ("ECU.Softwaresize", "Softwaresize", c => c.Anh == null ? ""
                : ((long)c.Anh.Length).ToString("X", CultureInfo.InvariantCulture)),
            ("ECU.Processor", "Processor", c => "not recognized"),
            ("ECU.Checksumstatus", "Checksum state", c => "csnone"),

            ("Engine.Producer", "Producer", Ini("EngineProducer")),
            ("Engine.Name", "Name", Ini("EngineName")),
            ("Engine.Type", "Type", Ini("EngineType")),
            ("Engine.Displacement", "Displacement", Ini("EngineDisplacement")),
            ("Engine.OutputPS", "OutputPS", Ini("OutputPS")),
            ("Engine.OutputKW", "OutputKW", Ini("OutputKW")),
            ("Engine.Transmission", "Transmission", Ini("EngineTransmission")),
            ("Engine.MaxTorque", "Max. Torque", Ini("EngineMaxTorque")),
            ("Engine.EmissionStandard", "Emission standard", Ini("EngineEmissionStandard")),

            ("File.8Bitsum", "8Bitsum", c => Tong8Bit(c.Anh)),
            ("File.8Bitsum.Org", "8Bitsum (Original)", c => Tong8Bit(c.AnhGoc)),
            ("File.8BitsumCpu", "8Bitsum Cpu", c => Tong8BitElement(c.Anh, c.ThuocTinh, "Processor")),
            ("File.8BitsumCpu.Org", "8Bitsum Cpu (Original)", c => Tong8BitElement(c.AnhGoc, c.ThuocTinh, "Processor")),
            ("File.8BitsumEpr", "8Bitsum Epr", c => Tong8BitElement(c.Anh, c.ThuocTinh, "Eprom")),
            ("File.8BitsumEpr.Org", "8Bitsum Epr (Original)", c => Tong8BitElement(c.AnhGoc, c.ThuocTinh, "Eprom")),
            ("File.Created", "Created", c => c.ThuocTinh is { TaoLuc: var t } && t != default
                ? NgayGioIn(t) : c.NgayTao?.ToString("g", CultureInfo.CurrentCulture) ?? ""),
            ("File.CreatedBy", "Created by", c => c.ThuocTinh?.NguoiTao ?? ""),
            ("File.Changed", "Changed", c => c.ThuocTinh is { } t ? NgayGioIn(t.SuaLuc) : ""),
            ("File.ChangedBy", "Changed by", c => c.ThuocTinh?.NguoiDaSua ?? ""),
            ("File.ImportName", "Import file name", _ => ""),
            ("File.ImportSuffix", "Import file suffix", _ => ""),
            ("File.ImportFolder", "Import folder", _ => ""),
            ("File.Eprom", "Eprom", _ => ""),
            ("File.File", "File", c => Path.GetFileName(c.DuongDan ?? "")),
            ("File.Filetitle", "File title", c => Path.GetFileNameWithoutExtension(c.DuongDan ?? "")),
            ("File.NumMaps", "Maps", c => c.SoMap < 0 ? "" : c.SoMap.ToString(CultureInfo.InvariantCulture)),
            ("ECU.Element", "Element", c => c.ThuocTinh?.ElementLamViec ?? ""),
            ("File.ProjectType", "Project type", Ini("ProjectType")),
            ("File.Projectstate", "Project state", c => c.ThuocTinh?.TenInTrangThaiDuAn ?? ""),
            ("File.ReadHardware", "Read hardware", Ini("ReadingHardware")),
            ("File.QuickFixes", "QuickFixes", _ => ""),
            ("File.QuickFixesOn", "QuickFixes (only on)", _ => ""),
        };
        // Yields UserDefined.User1 to UserDefined.User5, read from keys Userdef1 to Userdef5.
        for (int i = 1; i <= 5; i++)
        {
            int n = i;
            ds.Add(($"UserDefined.User{n}", $"User {n}", Ini($"Userdef{n}")));
        }
        // Vehicle.Type reads key VehicleType, and likewise for the other six names.
        foreach (var ten in new[] { "Type", "Producer", "Series", "Build", "Model", "Characteristic", "Modelyear" })
            ds.Add(("Vehicle." + ten, ten, Ini("Vehicle" + ten)));

        ds.Add(("Reseller.Credits", "Credits", Ini("ResellerCredits")));
        ds.Add(("Reseller.ProjectType", "Project type", Ini("ResellerProjectType")));
        // The short labels added next (CHA, FN, PROD, NAME, SW) contain no dot, so NhomCua files
        // them under "Old stuff". NAME joins the title with the version name in parentheses and
        // trims only the outer spaces.
        ds.Add(("Reseller.Details", "Details", _ => ""));

        // Nhãn cũ — phím và chú thích trong bảng in thử.
        foreach (var (ten, chu) in new[]
        {
            ("CHA", "%CHA%   - Chassis"), ("FN", "%FN%      - Filename"),
            ("PROD", "%PROD% - Producer"), ("NAME", "%NAME% - Speaking name"),
            ("SW", "%SW%     - Softwareversion"),
        })
            ds.Add((ten, chu, c => ten switch
            {
                "CHA" => c.ThuocTinh?.TheoKhoaIni("VehicleSeries") ?? "",
                "FN" => Path.GetFileName(c.DuongDan ?? ""),
                "PROD" => c.ThuocTinh?.TheoKhoaIni("VehicleProducer") ?? "",
                "NAME" => c.ThuocTinh is { } t ? (t.TenTieuDe + " (" + c.TenVersion + ")").Trim() : "",
                "SW" => c.ThuocTinh?.TheoKhoaIni("EcuSoftwareVersion") ?? "",
                _ => "",
            }));
        // The map and axis names all print empty here; NhomCua groups them as "Map" by their
        // More.Map and More.Stuetz prefixes.
        foreach (var (ten, chu) in new[]
        {
            ("MapName", "Map name"), ("MapId", "Map id"), ("MapUnit", "Map unit"),
            ("MapSize", "Map size"), ("MapBits", "Map bit width"),
            ("StuetzXName", "X-Axis name"), ("StuetzXId", "X-Axis id"), ("StuetzXUnit", "X-Axis unit"),
            ("StuetzYName", "Y-Axis name"), ("StuetzYId", "Y-Axis id"), ("StuetzYUnit", "Y-Axis unit"),
        })
            ds.Add(("More." + ten, chu, _ => ""));
        // A client of "  ABC " prints "for ABC"; an empty or whitespace-only client prints
        // nothing, without the "for".
        ds.Add(("More.Client", "Client", c => string.IsNullOrWhiteSpace(c.TenClient) ? "" : "for " + c.TenClient.Trim()));
        ds.Add(("More.ClientOnly", "Client (without 'for')", c => (c.TenClient ?? "").Trim()));
        ds.Add(("More.Versionname", "Versionname", c => c.TenVersion ?? ""));
        // Keeps the text after the last backslash: "a\b\v1" gives "v1". With no backslash,
        // LastIndexOf returns -1, the start becomes 0 and the whole name is kept.
        ds.Add(("More.Versionname2", "Version name without path",
            c => (c.TenVersion ?? "")[((c.TenVersion ?? "").LastIndexOf('\\') + 1)..]));
        // Two-digit padding: version 3 prints "03", 12 prints "12", and the unset value -1 prints
        // "".
        ds.Add(("More.Versionnummer", "Versionnummer",
            c => c.VersionSo < 0 ? "" : c.VersionSo.ToString("D2", CultureInfo.InvariantCulture)));
        ds.Add(("More.ProgramVer2", "Program version x.y", _ => PhienBanIn(2)));
        ds.Add(("More.ProgramVer3", "Program version x.y.z", _ => PhienBanIn(3)));
        // ElementName and ElementNameEx return the same working element, while ElementComment is
        // always empty.
        ds.Add(("More.ElementName", "Element name", c => c.ThuocTinh?.ElementLamViec ?? ""));
        ds.Add(("More.ElementNameEx", "Element comment", c => c.ThuocTinh?.ElementLamViec ?? ""));
        ds.Add(("More.ElementComment", "Element name + comment", _ => ""));

        // MAU cannot match parentheses, so Thay never reaches these entries; they serve the menu,
        // and a direct LayGiaTri lookup of them returns "".
        ds.Add(("HexdumpAsText(0x100)", "Hexdump starting at x as text", _ => ""));
        ds.Add(("HexdumpAsText(0x100,0x10F)", "Hexdump range as text", _ => ""));
        return ds.ToArray();
    }

    /// <summary>
    /// Consulted only after DANH_SACH in each LayGiaTri pass, so a name present in both tables
    /// resolves to the DANH_SACH getter.
    /// </summary>
    private static (string, Func<NguCanh, string>)[] TaoBiDanh()
    {
        var ds = new List<(string, Func<NguCanh, string>)>
        {
            ("ECU.ProdNr", Ini("EcuProdNr")),
            ("ECU.StgNr", Ini("EcuStgNr")),
            ("ECU.SoftwareVersion", Ini("EcuSoftwareVersion")),
            ("ECU.SoftwareVersionVersion", Ini("EcuSoftwareVersionVersion")),
        };
        // Only User1 to User4 have Benutzerdefiniert names, while UserDefined goes up to User5.
        for (int i = 1; i <= 4; i++)
        {
            int n = i;
            ds.Add(($"Benutzerdefiniert.Benutzer{n}", Ini($"Userdef{n}")));
        }
        ds.AddRange(new (string, Func<NguCanh, string>)[]
        {
            ("Fahrzeug.Hersteller", Ini("VehicleProducer")),
            ("Fahrzeug.Chassis", Ini("VehicleSeries")),
            ("Fahrzeug.Ausführung", Ini("VehicleModel")),
            ("Fahrzeug.Modelljahr", Ini("VehicleModelyear")),
            ("Motor.Art", Ini("EngineType")),
            ("Motor.Bezeichnung", Ini("EngineName")),
            ("Motor.LeistungKW", c => { var kw = c.ThuocTinh?.TheoKhoaIni("OutputKW"); return kw is { Length: > 0 } ? kw + "kW" : ""; }),
            ("Steuergerät.Hersteller", Ini("EcuProducer")),
            ("Steuergerät.Softwarestand", Ini("EcuSoftwareVersion")),
            ("Steuergerät.StgnrHer", Ini("EcuProdNr")),
            ("Steuergerät.StgnrStg", Ini("EcuStgNr")),
            ("Weiteres.Versionsname", c => c.TenVersion ?? ""),
            ("Weiteres.Versionsnummer", c => c.VersionSo < 0 ? "" : c.VersionSo.ToString("D2", CultureInfo.InvariantCulture)),
            ("Datei.8BitSumme", c => Tong8Bit(c.Anh)),
        });
        // Motor.LeistungKW above adds the unit only to a non-empty value: "110" prints "110kW",
        // and a missing key prints "".
        return ds.ToArray();
    }

    /// <summary>Nhóm của một tên — menu thêm giữ chỗ.</summary>
    internal static string NhomCua(string ten)
    {
        // ECU.Element is forced into "File" even though its prefix is ECU.
        if (ten == "ECU.Element") return "File";
        if (ten.StartsWith("HexdumpAsText(", StringComparison.Ordinal)) return "More";
        if (ten.StartsWith("More.Map", StringComparison.Ordinal) || ten.StartsWith("More.Stuetz", StringComparison.Ordinal))
            return "Map";
        // The group is the text before the first dot: "Engine.Name" gives "Engine", and "CHA" has
        // no dot and gives "Old stuff". Every DANH_SACH name maps to an entry of NHOM_MENU.
        int cham = ten.IndexOf('.');
        if (cham < 0) return "Old stuff";
        string nhom = ten[..cham];
        return nhom is "Benutzerdefiniert" or "UserDefined" ? "User defined" : nhom;
    }

    /// <summary>
    /// Giá trị của một tên — hai bộ từ điển thử theo thứ tự, trước phân biệt hoa thường rồi
    /// không phân biệt. Tên lạ → <c>null</c>.
    /// </summary>
    internal static string? LayGiaTri(string ten, NguCanh c)
    {
        // Four passes in order: exact DANH_SACH, exact BI_DANH, case-insensitive DANH_SACH, then
        // case-insensitive BI_DANH. "file.8bitsum" fails both exact passes and matches
        // File.8Bitsum in the third.
        foreach (var m in DANH_SACH)
            if (string.Equals(m.Ten, ten, StringComparison.Ordinal)) return m.Lay(c) ?? "";
        foreach (var t in BI_DANH)
            if (string.Equals(t.Ten, ten, StringComparison.Ordinal)) return t.Lay(c) ?? "";
        foreach (var m in DANH_SACH)
            if (string.Equals(m.Ten, ten, StringComparison.OrdinalIgnoreCase)) return m.Lay(c) ?? "";
        foreach (var t in BI_DANH)
            if (string.Equals(t.Ten, ten, StringComparison.OrdinalIgnoreCase)) return t.Lay(c) ?? "";
        // A null getter result is turned into "" above, so null here always means an unknown name,
        // which Thay uses to keep the original token.
        return null;
    }

    /// <summary>Kết quả của <c>%HexdumpAsText(…)%</c>: bỏ qua byte đầu không phải chữ/số,
    /// rồi lấy chuỗi ký tự in được (tối đa 4096) đến <paramref name="den"/> hoặc hết ảnh.</summary>
    internal static string ChuHexdump(byte[]? a, long tu, long? den)
    {
        // Only ASCII letters and digits count as the start of the text.
        static bool ChuSo(byte g) => (g >= '0' && g <= '9') || (g >= 'A' && g <= 'Z') || (g >= 'a' && g <= 'z');
        // A start outside the image, including a negative one, yields "".
        if (a == null || tu < 0 || tu >= a.Length) return "";
        // The end is inclusive and clipped to the last byte. An end before the start, or a
        // negative end, makes both loops stop at once and gives "".
        long b = Math.Min(a.Length - 1, den ?? a.Length - 1);
        long c = tu;
        while (c <= b && !ChuSo(a[c])) c++;
        var d = new StringBuilder();
        while (c <= b && a[c] >= 32 && a[c] <= 126 && d.Length < 4096) d.Append((char)a[c++]);
        // Trailing spaces are trimmed; leading ones cannot occur, because copying starts on a
        // letter or digit.
        return d.ToString().TrimEnd(' ');
    }

    /// <summary>
    /// "0x100" and "256" both give 256. Sixteen hex digits with the top bit set parse as a negative
    /// long, which ChuHexdump then turns into "".
    /// </summary>
    private static long SoDiaChi(string s) =>
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : long.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Thử giữ chỗ trên <paramref name="chu"/> với dữ liệu <paramref name="c"/>.</summary>
    internal static string Thay(string? chu, NguCanh c)
    {
        // The hexdump pass runs first because its tokens contain parentheses that MAU cannot
        // match.
        string va = MAU_CHU_HEX.Replace(chu ?? "", m =>
        {
            try
            {
                // A null context gives a null image and so an empty dump.
                byte[]? a = c?.Anh; long tu = SoDiaChi(m.Groups[1].Value);
                long? den = m.Groups[2].Success ? SoDiaChi(m.Groups[2].Value) : null;
                // Numbers too large for a long throw OverflowException, and the catch below leaves
                // that token as written.
                return ChuHexdump(a, tu, den);
            }
            catch (OverflowException) { return m.Value; }
        });
        // Unknown names keep their percent signs: "%Foo%" stays "%Foo%", while "%ECU.Build%"
        // becomes the EcuBuild INI value.
        return MAU.Replace(va, m => LayGiaTri(m.Groups[1].Value, c) ?? m.Value);
    }

    /// <summary>
    /// A name starts with a letter and has at most two dotted parts after it, so
    /// "%File.8BitsumCpu.Org%" matches but "%50%" and "%A.B.C.D%" do not.
    /// </summary>
    private static readonly Regex MAU = new(
        @"%(\p{L}[\p{L}0-9]*(?:\.[\p{L}0-9]+){0,2})%", RegexOptions.CultureInvariant);

    /// <summary>
    /// Start and optional end may each be decimal or 0x hex, with optional spaces around them.
    /// </summary>
    private static readonly Regex MAU_CHU_HEX = new(
        @"%HexdumpAsText\(\s*(0[xX][0-9A-Fa-f]+|\d+)\s*(?:,\s*(0[xX][0-9A-Fa-f]+|\d+)\s*)?\)%",
        RegexOptions.CultureInvariant);

    /// <summary>Dữ liệu cần để mở giữ chỗ.</summary>
    internal sealed class NguCanh
    {
        /// <summary>
        /// Getters read these fields directly; a null ThuocTinh makes the property-based
        /// placeholders print "".
        /// </summary>
        internal OlsThuocTinh? ThuocTinh;
        internal string DuongDan = "";
        internal string TenVersion = "";
        /// <summary>
        /// -1 marks an unknown map count, and the getters print "" for it instead of a number.
        /// </summary>
        internal int SoMap = -1;
        /// <summary>
        /// -1 marks an unknown version number, which prints "" for the Versionnummer names.
        /// </summary>
        internal int VersionSo = -1;
        internal string TenClient = "";
        /// <summary>
        /// Used only as the fallback for File.Created when the properties have no creation time.
        /// </summary>
        internal DateTime? NgayTao;
        internal byte[]? Anh;
        /// <summary>
        /// Source for the ".Org" checksum placeholders; null makes them print "".
        /// </summary>
        internal byte[]? AnhGoc;

        /// <summary>
        /// SoMap counts maps whose Gen is not 1 and stays -1 without a project. TenVersion is set
        /// only for an index inside Versions. AnhGoc is version 0's image when it is non-empty,
        /// otherwise null.
        /// </summary>
        internal static NguCanh TuDuAn(OlsProject? pr, string? duong, byte[] anh, int ver, DateTime? ngayTao = null) => new()
        {
            ThuocTinh = pr?.ThuocTinh,
            DuongDan = duong ?? "",
            NgayTao = ngayTao,
            SoMap = pr?.Maps?.Count(m => m.Gen != 1) ?? -1,
            Anh = anh,
            VersionSo = ver,
            TenClient = (CauHinh.HienTai?.TenInClient ?? "").Trim(),
            TenVersion = pr != null && ver >= 0 && ver < pr.Versions.Count ? pr.Versions[ver].Name ?? "" : "",
            AnhGoc = pr != null && pr.Versions.Count > 0 && pr.Versions[0].Image.Length > 0 ? pr.Versions[0].Image : null,
        };
    }

    // --- Menu Tổ hợp ---------------------------------------------------------

    internal static readonly string[] NHOM_MENU =
        { "Client", "ECU", "Engine", "File", "User defined", "Vehicle", "Reseller", "Old stuff", "Map", "More" };

    /// <summary>
    /// Ready-made templates offered by the menu. They mostly use BI_DANH names, and the backslashes
    /// in the Path entries become folder separators when the result is used as a file path.
    /// </summary>
    internal static readonly (string Nhan, string ChuoiCong)[] TO_HOP =
    {
        ("Name: Standard", "MIROVIA Tune (%NAME% - %SW%)"),
        ("Name: Long",
            "%Fahrzeug.Hersteller%_%Fahrzeug.Chassis%_%Fahrzeug.Ausführung%_%Fahrzeug.Modelljahr%_"
            + "%Motor.Art%_%Motor.Bezeichnung%_%Motor.LeistungKW%_%Steuergerät.Hersteller%_"
            + "%Steuergerät.StgnrStg%_%Steuergerät.StgnrHer%_%Steuergerät.Softwarestand%_"
            + "%Datei.8BitSumme%.%Weiteres.Versionsname%"),
        ("Path+Name: Long",
            "%Fahrzeug.Hersteller%\\%Fahrzeug.Chassis%\\%Fahrzeug.Ausführung%\\%Steuergerät.StgnrStg%"
            + "\\%Steuergerät.Softwarestand%.v%Weiteres.Versionsnummer%"),
        ("Path+Name: Short",
            "%Steuergerät.Hersteller%\\%Steuergerät.Softwarestand%.v%Weiteres.Versionsnummer%"),
    };
}
