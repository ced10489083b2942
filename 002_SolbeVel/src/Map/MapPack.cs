/*
 * Saves a list of edited maps, with the ECU and software strings, as an indented JSON pack, and
 * rebuilds OlsMap objects from such a pack against a loaded image. Save copies each OlsMap and its
 * optional X/Y axes into the private DTOs. Load deserializes those DTOs, drops entries whose shape
 * is invalid or whose bytes run past the image end, and builds new maps and axes. Looks is a cheap
 * header check that lets a caller tell a pack from a raw image file. Load reports what it detects
 * through a list of warning strings returned with the maps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeVel.Map;

/// <summary>
/// File pack bản đồ editor sinh ra (.json) — nhẹ thay vì nhúng image đầy đủ (2–16MB).
/// Giữ: thông tin ECU + danh sách bản đồ (tên, địa chỉ, kích thước/kiểu, scale, trục).
/// Dùng để khôi phục map vào image tương ứng (theo SW của ECU).
/// </summary>
public static class MapPack
{
    /// <summary>Kiểm tra file có phải pack JSON không (đọc header).</summary>
    public static bool Looks(string path)
    {
        try
        {
            using var sr = new StreamReader(path);
            var head = new char[400];
            int n = sr.Read(head, 0, head.Length);
            var s = new string(head, 0, Math.Max(0, n));
            // Only the first 400 characters are examined. A file counts as a pack if it starts
            // with a JSON object and mentions the vdmp key, which PackDto declares first and
            // always writes; any read error yields false.
            return s.TrimStart().StartsWith("{") && s.Contains("\"vdmp\"");
        }
        catch { return false; }
    }

    /// <summary>Lưu pack: maps đã chỉnh (hoặc ghi đè) + ECU/SW. Trả chuỗi tóm tắt.</summary>
    public static string Save(string path, OlsProject pr, uint baseAddr, IList<OlsMap> maps)
    {
        // A null project gives empty ECU/SW strings and imageSize 0, and Load treats imageSize 0
        // as unknown and skips its size warning.
        var dto = new PackDto
        {
            app = AppInfo.ProductName, ecu = pr?.Ecu ?? "", sw = pr?.Sw ?? "",
            imageSize = pr?.Image.Length ?? 0, baseAddr = baseAddr,
        };
        foreach (var m in maps)
        {
            dto.maps.Add(new MapDto
            {
                name = m.Name, desc = m.Desc, unit = m.Unit, addr = m.Addr,
                rows = m.Rows, cols = m.Cols, elem = m.Elem, be = m.Be, signed = m.Signed,
                @float = m.Float, col = m.ColumnDir, factor = m.Factor, offset = m.Offset,
                x = Ax(m.X), y = Ax(m.Y), gen = m.Gen,
            });
        }
        var opt = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(path, JsonSerializer.Serialize(dto, opt));
        return $"{dto.maps.Count} bản đồ đã lưu.";

        // A missing axis is written as JSON null, which Load's Ax turns back into no axis.
        static AxisDto? Ax(OlsAxis f)
        {
            if (f == null) return null;
            return new AxisDto
            {
                name = f.Name, unit = f.Unit, addr = f.Addr, count = f.Count, elem = f.Elem,
                be = f.Be, @float = f.Float, signed = f.Signed, factor = f.Factor, offset = f.Offset,
            };
        }
    }

    /// <summary>Đọc pack — trả (danh sách map OlsMap đã dựng, cảnh báo kèm thông tin ecu/sw).</summary>
    public static (List<OlsMap> Maps, List<string> Warn) Load(string path, byte[] image)
    {
        var warn = new List<string>();
        var maps = new List<OlsMap>();
        // Trailing commas and comments are accepted, so a hand-edited pack still parses.
        var opt = new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip };
        var dto = JsonSerializer.Deserialize<PackDto>(File.ReadAllText(path), opt);
        // An empty or map-less pack returns at once with only this warning.
        if (dto == null || dto.maps == null || dto.maps.Count == 0)
        { warn.Add("File không hợp lệ hoặc không có bản đồ."); return (maps, warn); }

        if (dto.ecu.Length > 0 || dto.sw.Length > 0)
            warn.Add($"Pack ecu={string.Join("/", new[] { dto.ecu, dto.sw }.Where(s => s.Length > 0))}");
        // A size mismatch only adds a warning; the per-map range check below decides what is kept.
        if (image != null && dto.imageSize > 0 && dto.imageSize != image.Length)
            warn.Add($"Cỡ image khác (pack {dto.imageSize} B, hiện tại {image.Length} B) — bỏ qua map vượt phạm vi.");

        int skipped = 0;
        foreach (var d in dto.maps)
        {
            // Maps with no rows or columns, or with an element size other than 1, 2, 4 or 8 bytes,
            // are counted as skipped.
            if (d.rows < 1 || d.cols < 1 || (d.elem != 1 && d.elem != 2 && d.elem != 4 && d.elem != 8))
                { skipped++; continue; }
            // The end is exclusive and computed in long, so a large rows×cols×elem cannot
            // overflow. For example, addr 0x1000 with 16×16 two-byte cells gives 0x1000+512 =
            // 0x1200, so a 0x1100-byte image drops that map; with a null image no range check is
            // made.
            long endAddr = d.addr + (long)d.rows * d.cols * d.elem;
            if (image != null && endAddr > image.Length) { skipped++; continue; }
            // A stored factor of 0 is replaced by 1, and a gen outside 0..4 becomes 0, so only
            // values 1..4 are counted as guessed below.
            var m = new OlsMap
            {
                Name = d.name ?? "", Desc = d.desc ?? "", Unit = d.unit ?? "",
                Addr = d.addr, EndAddr = (uint)endAddr,
                Rows = d.rows, Cols = d.cols, Elem = d.elem, Be = d.be, Signed = d.signed,
                Float = d.@float, ColumnDir = d.col, Factor = d.factor == 0 ? 1 : d.factor, Offset = d.offset,
                X = Ax(d.x, image), Y = Ax(d.y, image),
                Gen = d.gen is >= 0 and <= 4 ? d.gen : 0,
            };
            maps.Add(m);
        }
        // Every map with a nonzero Gen counts as unverified.
        int unverified = maps.Count(m => m.Gen != 0);
        if (unverified > 0) warn.Add($"{unverified} map do NE GEN đoán — đã đánh dấu ⚠, xác minh từng cái bằng diff trước xuất.");
        if (skipped > 0) warn.Add($"Bỏ {skipped} map không hợp lệ/ngoài phạm vi image.");
        warn.Add($"Pack: {maps.Count} bản đồ — {Path.GetFileName(path)}.");
        return (maps, warn);

        OlsAxis Ax(AxisDto? a, byte[] img)
        {
            // An axis with fewer than one point is dropped, and an element size outside 1, 2, 4, 8
            // falls back to 2.
            if (a == null || a.count < 1) return null;
            var f = new OlsAxis { Name = a.name ?? "", Unit = a.unit ?? "", Addr = a.addr, Count = a.count,
                Elem = a.elem is 1 or 2 or 4 or 8 ? a.elem : 2, Float = a.@float, Signed = a.signed,
                Factor = a.factor == 0 ? 1 : a.factor, Offset = a.offset };
            // Ols.FillAxis gets the image and byte order only when all Count×Elem axis bytes lie
            // inside it; otherwise only Be is taken from the pack.
            if (img != null && f.Addr + (long)f.Count * f.Elem <= img.Length)
                Ols.FillAxis(f, img, a.be);
            else f.Be = a.be;
            return f;
        }
    }


    // DTO JSON
    private sealed class PackDto
    {
        /// <summary>
        /// This key is always serialized with its default of 1, giving Looks the marker it searches
        /// for.
        /// </summary>
        public int vdmp { get; set; } = 1; // phiên bản pack
        public string app { get; set; } = "";
        public string ecu { get; set; } = "";
        public string sw { get; set; } = "";
        public int imageSize { get; set; }
        public uint baseAddr { get; set; }
        public List<MapDto> maps { get; set; } = new();
    }
    private sealed class MapDto
    {
        public string name { get; set; } = "";
        public string desc { get; set; } = "";
        public string unit { get; set; } = "";
        public uint addr { get; set; }
        /// <summary>
        /// These defaults apply when a key is missing from the JSON, so an entry with no shape
        /// fields reads as a single two-byte cell.
        /// </summary>
        public int rows { get; set; } = 1;
        public int cols { get; set; } = 1;
        public int elem { get; set; } = 2;
        public bool be { get; set; }
        public bool signed { get; set; }
        public bool @float { get; set; }
        public bool col { get; set; }
        public double factor { get; set; } = 1;
        public double offset { get; set; }
        public AxisDto? x { get; set; }
        public AxisDto? y { get; set; }
        public int gen { get; set; } // NeNgen
    }
    private sealed class AxisDto
    {
        public string name { get; set; } = "";
        public string unit { get; set; } = "";
        public uint addr { get; set; }
        public int count { get; set; } = 1;
        public int elem { get; set; } = 2;
        public bool be { get; set; }
        public bool @float { get; set; }
        public bool signed { get; set; }
        public double factor { get; set; } = 1;
        public double offset { get; set; }
    }
}
