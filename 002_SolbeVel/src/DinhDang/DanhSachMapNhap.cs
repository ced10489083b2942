/*
 * Turns a map list in CSV or JSON into rows, where each row maps a column name to its text value
 * and column names match case-insensitively. Ghep pairs each row with at most one map of an
 * OlsProject. It does this by intersecting the maps found through the row's address, CPU-address
 * and ID columns, and a row that matches no map comes back paired with null. The remaining helpers
 * parse single cell values into the project's map model: addresses, numbers, axis points, labels,
 * markers and whole new map records. Bad input is mostly reported as InvalidDataException, naming
 * the row or column.
 */
using System.Globalization;
using System.Text;
using SolbeVel.Map;

namespace SolbeVel.DinhDang;

internal static class DanhSachMapNhap
{
    /// <summary>
    /// Ghep checks these columns in this order. A name ending in "Int" is looked up by CPU address
    /// and the others by raw map address. TaoMapMoi only falls back to the names without "Int".
    /// </summary>
    private static readonly string[] CotDiaChi = new[] { "Address", "AddressInt", "Addr", "AddrInt" };
    /// <summary>
    /// These values are matched against OlsMap.IdName with case-sensitive ordinal comparison,
    /// although the column names themselves match case-insensitively.
    /// </summary>
    private static readonly string[] CotId = new[] { "ID", "XDFID" };
    /// <summary>
    /// This encoding writes no BOM and throws DecoderFallbackException on invalid bytes instead of
    /// substituting characters, which is how Doc tells UTF-8 apart from other input.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>Đọc tệp bảng map, giới hạn 128 MB (tránh DoS bộ nhớ).</summary>
    internal static IReadOnlyList<Dictionary<string, string>> DocTep(string path, bool json) =>
        Doc(TepDuAn.DocTepGioiHan(path, 134217728, "bảng map"), json);

    /// <summary>
    /// The json flag alone picks the parser; the content is never sniffed. Decoding happens first,
    /// so both parsers receive text with any UTF-8 BOM already removed.
    /// </summary>
    internal static IReadOnlyList<Dictionary<string, string>> Doc(byte[] duLieu, bool json)
    {
        string text;
        try
        {
            // When a BOM is present, the remaining bytes must be valid UTF-8. A failure in this
            // branch is the only one that reaches the outer catch.
            if (duLieu.AsSpan().StartsWith(System.Text.Encoding.UTF8.GetPreamble()))
            {
                text = Utf8.GetString(duLieu, 3, duLieu.Length - 3);
            }
            else
            {
                try
                {
                    text = Utf8.GetString(duLieu);
                }
                catch (DecoderFallbackException)
                {
                    // Latin-1 maps every byte to one char, so this fallback cannot throw and any
                    // non-UTF-8 file still decodes.
                    text = System.Text.Encoding.Latin1.GetString(duLieu);
                }
            }
        }
        catch (DecoderFallbackException e)
        {
            throw new InvalidDataException("Không nhận ra bảng map (không phải CSV/JSON UTF-8/ASCII).", e);
        }
        return json ? DocJson(text) : DocCsv(text);
    }

    /// <summary>
    /// Returns one pair per input row, in the same order. A row whose keys match nothing is paired
    /// with null. The call throws when a row has no key column, when its keys disagree, or when two
    /// rows resolve to the same map.
    /// </summary>
    internal static IReadOnlyList<(OlsMap?, Dictionary<string, string>)> Ghep(OlsProject pr, IReadOnlyList<Dictionary<string, string>> bang)
    {
        ILookup<uint, OlsMap> theoDiaChi = pr.Maps.ToLookup(m => m.Addr);
        // The CPU address is derived through DanhSachMapXuat.Cpu with the project's element list,
        // which may be null.
        ILookup<uint, OlsMap> theoCpu = pr.Maps.ToLookup(m => DanhSachMapXuat.Cpu(m.Addr, pr.ThuocTinh?.Elements));
        // Maps with a blank IdName are left out, so a blank ID can never match them.
        ILookup<string, OlsMap> theoId = pr.Maps.Where(m => !string.IsNullOrWhiteSpace(m.IdName))
            .ToLookup(m => m.IdName!, StringComparer.Ordinal);
        var daDung = new HashSet<OlsMap>();
        var ketQua = new List<(OlsMap?, Dictionary<string, string>)>(bang.Count);
        foreach (Dictionary<string, string> dong in bang)
        {
            // Row numbers in messages are 1-based and count data rows only, because ketQua grows
            // by exactly one per row.
            int soDong = ketQua.Count + 1;
            HashSet<OlsMap>? trung = null;
            bool coKhoa = false;
            void Them(IEnumerable<OlsMap> map)
            {
                coKhoa = true;
                if (!map.Any()) return;
                if (trung == null)
                {
                    trung = new HashSet<OlsMap>(map);
                    return;
                }
                trung.IntersectWith(map);
            }
            foreach (string cot in CotDiaChi)
            {
                if (dong.TryGetValue(cot, out string? v) && !string.IsNullOrWhiteSpace(v))
                {
                    if (!DocDiaChi(v.Trim(), out uint dc))
                        throw new InvalidDataException($"Dòng {soDong}: cột \"{cot}\" không phải địa chỉ hợp lệ.");
                    // For example, column "AddrInt" with value "$A04000" searches
                    // theoCpu[0xA04000], while "Addr" with the same value searches theoDiaChi.
                    Them(cot.EndsWith("Int", StringComparison.Ordinal) ? theoCpu[dc] : theoDiaChi[dc]);
                }
            }
            foreach (string cot in CotId)
            {
                if (dong.TryGetValue(cot, out string? id) && !string.IsNullOrWhiteSpace(id))
                    Them(theoId[id]);
            }
            // A row counts as keyed even if its keys matched nothing. Only a row with no non-blank
            // key column fails here.
            if (!coKhoa)
                throw new InvalidDataException($"Dòng {soDong}: không có cột địa chỉ hoặc ID.");
            if (trung != null && trung.Count != 1)
                throw new InvalidDataException($"Dòng {soDong}: khóa không chỉ ra đúng một map trong dự án.");
            // trung is null only when every key found nothing, which yields a null map for the
            // row.
            OlsMap? map = trung?.Single();
            // daDung spans all rows, so each project map is claimed by at most one row.
            if (map != null && !daDung.Add(map))
                throw new InvalidDataException($"Dòng {soDong}: map này đã được ghép với một dòng trước đó.");
            ketQua.Add((map, dong));
        }
        return ketQua;
    }

    /// <summary>
    /// Parses with commas, quoted fields and untrimmed values. The first record is the header.
    /// </summary>
    private static List<Dictionary<string, string>> DocCsv(string text)
    {
        try
        {
            using var p = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(text))
            {
                Delimiters = new[] { "," },
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            string[]? header = p.ReadFields();
            if (header == null) throw new InvalidDataException("Bảng map không có dòng tiêu đề.");
            // Header names must be non-blank and unique ignoring case. Otherwise the
            // case-insensitive row dictionaries below would collide on Add.
            var ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string c in header)
            {
                if (string.IsNullOrWhiteSpace(c) || !ds.Add(c))
                    throw new InvalidDataException("Tiêu đề trùng hoặc trống.");
            }
            var dong = new List<Dictionary<string, string>>();
            while (!p.EndOfData)
            {
                // The line number is captured before ReadFields advances the parser, so the
                // message points at the start of the record.
                long dongSo = p.LineNumber;
                string[] f = p.ReadFields();
                // Every record must have exactly as many fields as the header; short or long rows
                // are not padded or truncated.
                if (f.Length != header.Length)
                    throw new InvalidDataException($"Dòng {dongSo}: có {f.Length} cột, tiêu đề có {header.Length} cột.");
                var o = new Dictionary<string, string>(header.Length, StringComparer.OrdinalIgnoreCase);
                for (int j = 0; j < header.Length; j++) o.Add(header[j], f[j]);
                dong.Add(o);
            }
            return dong;
        }
        catch (Microsoft.VisualBasic.FileIO.MalformedLineException e)
        {
            throw new InvalidDataException($"CSV lỗi ở dòng {e.LineNumber}.", e);
        }
    }

    // Tab thô bên trong chuỗi JSON bị parser nghiêm ngặt từ chối, nên đổi thành "\t" trước khi phân tích.
    private static readonly System.Text.RegularExpressions.Regex ChuoiJson = new(
        """
        "(?:\\.|[^"\\])*"
        """, System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    private static List<Dictionary<string, string>> DocJson(string text)
    {
        // The regex only matches double-quoted string tokens, so tabs used as whitespace between
        // tokens stay as they are. Text without any tab skips the regex entirely.
        if (text.Contains('\t'))
            text = ChuoiJson.Replace(text, m => m.Value.Replace("\t", "\\t"));
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text, new System.Text.Json.JsonDocumentOptions
            {
                AllowTrailingCommas = true
            });
            System.Text.Json.JsonElement root = doc.RootElement;
            // The root must be an object holding an array named "SCALARS", and each element of
            // that array becomes one row.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("SCALARS", out System.Text.Json.JsonElement arr)
                || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new InvalidDataException("Không tìm thấy mảng \"SCALARS\" trong JSON.");
            var dong = new List<Dictionary<string, string>>();
            foreach (System.Text.Json.JsonElement d in arr.EnumerateArray())
            {
                if (d.ValueKind != System.Text.Json.JsonValueKind.Object)
                    throw new InvalidDataException($"Vật tài {dong.Count + 1} không phải đối tượng JSON.");
                var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Text.Json.JsonProperty pr in d.EnumerateObject())
                {
                    // Numbers keep their raw JSON spelling, so 1.50 stays "1.50" and is parsed
                    // later by the column's own reader. Booleans, nulls, arrays and objects are
                    // rejected.
                    string v = pr.Value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.String => pr.Value.GetString()!,
                        System.Text.Json.JsonValueKind.Number => pr.Value.GetRawText(),
                        _ => throw new InvalidDataException(
                            $"Vật tài {dong.Count + 1}: giá trị của \"{pr.Name}\" phải là chuỗi hoặc số (TunerStudio 3.1.00).")
                    };
                    // JsonDocument accepts duplicate property names, so TryAdd on the
                    // case-insensitive dictionary catches duplicates such as "ID" and "id".
                    if (string.IsNullOrWhiteSpace(pr.Name) || !o.TryAdd(pr.Name, v))
                        throw new InvalidDataException($"Vật tài {dong.Count + 1}: tên trường trùng hoặc trống.");
                }
                dong.Add(o);
            }
            return dong;
        }
        catch (System.Text.Json.JsonException je)
        {
            throw new InvalidDataException($"JSON lỗi: {je.Message}", je);
        }
    }

    /// <summary>
    /// Builds an axis whose points come from column cot instead of from the image. It requires
    /// organisation 1..7 and no skip, and sets DataSrc to 4 and Nhung to true.
    /// </summary>
    private static OlsAxis TaoTruc(Dictionary<string, string> o, string cot, TrucOlsGhi truc, int soDiem)
    {
        if (truc.ToChuc is < 1 or > 7 || truc.BoQua != 0)
            throw new InvalidDataException($"Cột \"{cot}\" không bỏ qua trục; OLS chỉ ghi trục từ \"Axis\" hoặc \"Start:Stop:Count\".");
        if (!o.TryGetValue(cot, out string? s))
            throw new InvalidDataException($"Dòng chỉ có nhãn mà thiếu giá trị trục \"{cot}\".");
        // Be is set for organisations 2, 4 and 6, and Float for 6 and 7.
        return new OlsAxis
        {
            Name = truc.Ten,
            Unit = truc.DonVi,
            Factor = truc.HeSo,
            Offset = truc.DoDoi,
            Precision = truc.Precision,
            DataSrc = 4,
            DataOrg = truc.ToChuc,
            Count = soDiem,
            Be = truc.ToChuc is 2 or 4 or 6,
            Float = truc.ToChuc is 6 or 7,
            Signed = truc.CoDau,
            Nhung = true,
            Guong = truc.NguocChieu,
            Values = DocDiemTruc(cot, s, soDiem)
        };
    }

    // "" = để tự đoán thứ tự trục
    internal static bool? DocThuTuTruc(Dictionary<string, string> o, string cot)
    {
        o.TryGetValue(cot, out string? s);
        // Matching ignores case and surrounding spaces, so " inc " returns true. A missing column
        // or a blank value returns null.
        return s?.Trim().ToUpperInvariant() switch
        {
            "INC" => true,
            "DEC" => false,
            null or "" => null,
            _ => throw new InvalidDataException(cot + " chỉ nhận Inc, Dec hoặc để trống.")
        };
    }

    internal static double[] DocDiemTruc(string cot, string s, int soDiem)
    {
        // A null separator array splits on any whitespace and drops empties, so "0  500 1000"
        // gives three points.
        string[] p = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != soDiem)
            throw new InvalidDataException($"Trục có {soDiem} điểm mà cột \"{cot}\" có {p.Length} số.");
        return p.Select(v => DocSoThuc(cot, v)).ToArray();
    }

    // EX $A04000
    internal static bool DocDiaChi(string s, out uint dc)
    {
        // "$" or "0x" selects hexadecimal and no prefix selects plain decimal. For example,
        // "$A04000" gives 0xA04000 and "4096" gives 4096. NumberStyles.None also rejects inner
        // spaces and a "+" sign.
        int pre = s.StartsWith('$') ? 1 : s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        ReadOnlySpan<char> p = s.AsSpan(pre);
        bool am = p.StartsWith("-");
        if (am) p = p[1..];
        bool ok = uint.TryParse(p, pre == 0 ? NumberStyles.None : NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out dc);
        // Negative magnitudes are accepted only up to 0x80000000, the most negative 32-bit int.
        if (!ok || am && dc > 0x80000000)
            return false;
        // The negative value is stored as its 32-bit two's complement, so "-16" gives 0xFFFFFFF0.
        if (am) dc = (uint)-(int)dc;
        return true;
    }

    internal static byte DocMarker(string giaTri)
    {
        // The value is first range-checked to 0..255, so the byte cast cannot wrap.
        // OlsDanhSachMap.CoHopLe then decides which markers are allowed.
        byte m = (byte)DocSoNguyen("Marker", giaTri, 0, 255);
        if (!OlsDanhSachMap.CoHopLe(m)) throw new InvalidDataException("Marker map phải là B0..B6.");
        return m;
    }

    internal static double DocSoThuc(string cot, string giaTri)
    {
        // NumberStyles.Float with the invariant culture accepts a sign, a "." decimal point and an
        // exponent, but not "1,5". NaN and infinities are rejected.
        if (!double.TryParse(giaTri, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
            throw new InvalidDataException($"Cột \"{cot}\" có giá trị không hợp lệ.");
        return v;
    }

    internal static int DocSoNguyen(string cot, string giaTri, int min, int max)
    {
        // Both bounds are inclusive; DocTrucGhi uses min = max = 0 to demand exactly zero.
        if (!int.TryParse(giaTri, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < min || v > max)
            throw new InvalidDataException($"Cột \"{cot}\" có giá trị không hợp lệ.");
        return v;
    }

    internal static string[] DocNhanTruc(string cot, string value, int soDiem)
    {
        string[]? nhan;
        try { nhan = System.Text.Json.JsonSerializer.Deserialize<string[]>(value); }
        catch (System.Text.Json.JsonException e)
        { throw new InvalidDataException(cot + " phải là mảng JSON nhãn trục.", e); }
        // The value must be a JSON string array such as ["lo","","hi"] for three points.
        // Individual labels may be empty, but not all of them, and null entries are rejected.
        if (nhan == null || nhan.Length != soDiem || nhan.Any(x => x == null) || nhan.All(string.IsNullOrEmpty))
            throw new InvalidDataException(cot + " phải có đúng số nhãn trục và không được rỗng hết.");
        return nhan;
    }

    internal static void KiemVung(double? min, double? max)
    {
        // Both bounds must be present and finite, and min may equal max.
        if (!min.HasValue || !max.HasValue || !double.IsFinite(min.Value)
            || !double.IsFinite(max.Value) || min.Value > max.Value)
            throw new InvalidDataException("RawBin min/max không hợp lệ.");
    }

    /// <summary>
    /// Returns 0 for any code not listed here. TaoMapMoi treats 0 as an organisation without a cell
    /// size.
    /// </summary>
    internal static uint KichThuoc(uint ma) => ma switch
    {
        1 or 9 => 1,
        2 or 3 => 2,
        >= 4 and <= 7 => 4,
        _ => 0
    };

    /// <summary>
    /// A new map from a row of the full map list (the columns of <see cref="CsvMaps.Cot"/>), read
    /// as a map record against the image of <paramref name="pr"/>. Null when the row lacks what lays
    /// a map out: type, organisation, size and a raw address.
    /// </summary>
    internal static OlsMap? TaoMapMoi(OlsProject pr, Dictionary<string, string> o)
    {
        // Every reader below goes through G, so blank cells count as absent and values are
        // trimmed. Co therefore matches only the exact lowercase "yes".
        string? G(string cot) => o.TryGetValue(cot, out string? v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        // "Map.DiaChi" takes precedence. Otherwise the first non-blank of Address, Addr is used,
        // because the CPU-address columns cannot place a new map.
        string? dc = G("Map.DiaChi") ?? CotDiaChi.Where(c => !c.EndsWith("Int", StringComparison.Ordinal)).Select(G).FirstOrDefault(v => v != null);
        if (dc == null || G("Map.Kieu") == null || G("Map.ToChuc") == null || G("Map.So_cot") == null || G("Map.So_hang") == null) return null;
        if (!DocDiaChi(dc, out uint diaChi)) throw new InvalidDataException($"\"{dc}\" is not a valid map address.");
        bool Co(string cot) => G(cot) == "yes";
        double So(string cot, double macDinh) => G(cot) is { } v ? DocSoThuc(cot, v) : macDinh;
        int Nguyen(string cot, int macDinh, int min, int max) => G(cot) is { } v ? DocSoNguyen(cot, v, min, max) : macDinh;
        uint Ma(string cot, uint macDinh) => G(cot) is { } v ? CsvMaps.MaCot(cot, v) : macDinh;
        TrucOlsGhi Truc(string p)
        {
            uint toChuc = Ma(p + "ToChuc", 0);
            string? ky = G(p + "ChuKy");
            // ChuKy drops the optional "-" and then two more characters before parsing hex, so
            // "-0x10" gives -16 and "0x10" gives 16. A missing value gives -1.
            bool am = ky?.StartsWith("-", StringComparison.Ordinal) == true;
            return new TrucOlsGhi
            {
                Ten = o.TryGetValue(p + "Name", out string? ten) ? ten : "", BienVao = G(p + "Bien_vao") ?? "", DonVi = G(p + "DonVi") ?? "",
                HeSo = So(p + "HeSo", 1), DoDoi = So(p + "DoDoi", 0), CoSo = (uint)Nguyen(p + "CoSo", 10, 2, 16),
                NguocChieu = Co(p + "NguocChieu"), CoDau = Co(p + "CoDau"), Precision = Nguyen(p + "Precision", 0, -1, 16),
                Nguon = Ma(p + "Nguon", 0), DataHeader = (uint)Nguyen(p + "DataHeader", 0, 0, int.MaxValue),
                DiaChi = G(p + "DiaChi") is { } a ? (DocDiaChi(a, out uint d) ? d : throw new InvalidDataException($"Column \"{p}DiaChi\" is not a valid address.")) : 0,
                ToChuc = toChuc, CoO = KichThuoc(toChuc), BoQua = Nguyen(p + "BoQua", 0, 0, 64),
                ChuKy = ky == null ? -1 : (int)(am ? -1 : 1) * int.Parse(ky.Substring(am ? 3 : 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            };
        }
        uint maToChuc = Ma("Map.ToChuc", 0);
        // Blank fields fall back to the defaults passed here: ViewMode 1, base 10, factor 1 and
        // offset 0. Map precision allows 0..16, while axis precision allows -1..16.
        var r = new BanGhiMapOls
        {
            Ten = G(CsvMaps.Cot[0]) ?? "", Id = G("Id") ?? "", Kieu = Ma("Map.Kieu", 0), ViewMode = Ma("Map.CheDo", 1), BenPhai = Ma("Map.BenPhai", 0),
            ToChuc = maToChuc, CoO = KichThuoc(maToChuc), NghichDao = Co("Map.NghichDao"), CoDau = Co("Map.CoDau"), Delta = Co("Map.Delta"),
            PhanTram = Co("Map.PhanTram"), GiaTriGoc = Co("Map.GiaTriGoc"), Cot = Nguyen("Map.So_cot", 1, 1, 65535), Hang = Nguyen("Map.So_hang", 1, 1, 65535),
            CoSo = (uint)Nguyen("Map.NgoiGoc", 10, 2, 16), ChuThich = G("Map.ChuThich") ?? "", Precision = Nguyen("Map.Precision", 0, 0, 16),
            VungMin = G("Map.VungMin") != null ? So("Map.VungMin", 0) : null, VungMax = G("Map.VungMax") != null ? So("Map.VungMax", 0) : null,
            SoMarker = (byte)Nguyen("Map.So_marker", 0, 0, 255), MoTa = G("Map.MoTa") ?? "", DonVi = G("Map.DonVi") ?? "",
            HeSo = So("Map.HeSo", 1), DoDoi = So("Map.DoDoi", 0), X = Truc("X."), Y = Truc("Y."), O5 = uint.MaxValue,
        };
        // The organisation must resolve to a nonzero cell size through KichThuoc, or the end
        // address below could not be computed.
        if (r.CoO == 0) throw new InvalidDataException($"Column \"Map.ToChuc\": organisation '{G("Map.ToChuc")}' has no cell size.");
        r.DiaChi[0] = diaChi;
        // The end address equals start plus visible columns times rows times cell size, summed in
        // long. For example, 0x1000 with 16 by 8 cells of 2 bytes gives 0x1100.
        r.DiaChi[1] = (uint)(diaChi + (long)Ols.CotHien(r) * Ols.HangHien(r) * r.CoO);
        return Ols.TuBanGhi(r, pr.Image);
    }

    private static TrucOlsGhi DocTrucGhi(string p, int soDiem, Dictionary<string, string> o)
    {
        // Every column is read with o[cot], so a missing column throws KeyNotFoundException
        // instead of using a default.
        uint MaCot(string cot) => CsvMaps.MaCot(cot, o[cot]);
        int SoCot(string cot, int min, int max) => DocSoNguyen(cot, o[cot], min, max);
        double DocSo(string cot) => DocSoThuc(cot, o[cot]);
        uint DiaChi(string cot) =>
            DocDiaChi(o[cot].Trim(), out uint dc) ? dc
                : throw new InvalidDataException($"Cột \"{cot}\" phải là địa chỉ 32 bit.");
        // The two-character sequence backslash-n in text cells becomes a real newline.
        string Chu(string cot) => o[cot].Replace("\\n", "\n", StringComparison.Ordinal);

        uint nguon = MaCot(p + "Source");
        // An axis with more than one point accepts sources up to 5, or 8. A single-point axis
        // skips this check.
        if (soDiem > 1 && nguon is not (<= 5 or 8))
            throw new InvalidDataException("Nguồn trục không hỗ trợ ở cột \"" + p + "Source\".");
        uint toChuc = MaCot(p + "Org");
        // Only the range check matters here: the "U" column must hold exactly 0.
        SoCot(p + "U", 0, 0);
        bool nguocChieu = SoCot(p + "Rvs", 0, 1) != 0;
        string[] nhan = [];
        bool coNhan = o.TryGetValue(p + "Labels", out string? lbl) && !string.IsNullOrWhiteSpace(lbl);
        // Source 8 takes its points from labels and needs at least two points plus a non-empty
        // Labels column. Any other source must leave Labels blank.
        if (nguon == 8)
        {
            if (soDiem < 2 || !coNhan)
                throw new InvalidDataException("Dòng chỉ có nhãn mà thiếu giá trị trục \"" + p + "\": nguồn nhãn cần ít nhất 2 điểm và cột nhãn.");
            nhan = DocNhanTruc(p + "Labels", lbl!, soDiem);
            // With Rvs = 1 the labels are stored reversed, so ["a","b","c"] becomes ["c","b","a"].
            if (nguocChieu) Array.Reverse(nhan);
        }
        else if (coNhan)
        {
            throw new InvalidDataException(p + "Labels chỉ dùng được khi trục lấy nguồn từ nhãn.");
        }
        return new TrucOlsGhi
        {
            Nguon = nguon, ToChuc = toChuc, CoO = KichThuoc(toChuc), Ten = Chu(p + "N"), DonVi = Chu(p + "Ux"),
            BienVao = Chu(p + "XDFID"), HeSo = DocSo(p + "M"), DoDoi = DocSo(p + "C"),
            DiaChi = DiaChi(p + "EA"), DataHeader = (uint)SoCot(p + "Address", 0, int.MaxValue),
            NguocChieu = nguocChieu, Nhan = nhan, CoDau = SoCot(p + "Signed", 0, 1) != 0,
            Precision = SoCot(p + "Place", -1, 16), BoQua = SoCot(p + "Sk", 0, 64)
        };
    }

    /// <summary>
    /// A missing or blank column passes only when not required. Otherwise its whitespace-separated
    /// count must equal soDiem.
    /// </summary>
    private static bool DuDiem(string cot, int soDiem, bool batBuoc, Dictionary<string, string> o) =>
        !o.TryGetValue(cot, out string? v) || string.IsNullOrWhiteSpace(v)
            ? !batBuoc : v.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length == soDiem;
}
