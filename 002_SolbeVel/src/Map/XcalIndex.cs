namespace SolbeVel.Map;

/// <summary>Một phần tử của bảng chỉ mục: itn + địa chỉ, offset và độ dài dữ liệu trong file img.</summary>
public sealed class XcalCell
{
    public int    Slot;       // vị trí (tổng độ dài tích lũy) trong bảng định vị
    public uint   Itn;
    public uint   Addr;       // địa chỉ dữ liệu ghi trong bảng định vị
    public int    Off;        // offset dữ liệu trong file img
    public uint   Len;        // số byte dữ liệu
    public int    Parts;      // độ dài ghi cho itn này trong bảng chỉ mục
    public override string ToString() => $"#{Slot} itn={Itn:X} addr=0x{Addr:X} len={Len}";
}

/// <summary>Kết quả đọc bảng chỉ mục: vị trí các bảng, danh sách cell, map dựng được và ghi chú.</summary>
public sealed class XcalIndexResult
{
    public uint TableAt;
    public uint DataStart;
    public uint LocatorAt;
    public long TotalBytes;
    public long LocatorEntries;

    public XcalCell? ByItn(uint itn) => Cells.FirstOrDefault(c => c.Itn == itn);

    public List<XcalCell> Cells = new();
    public List<OlsMap> Maps = new();
    public List<string> Notes = new();
}

/// <summary>
/// Đọc bảng chỉ mục thô trong file img: số phần tử (UINT32 big-endian) theo sau bởi các cặp (itn, độ dài).
/// Ngay sau bảng là bảng định vị gồm các cặp (addr, độ dài) cho từng itn; addr trừ <c>baseAddr</c> ra offset trong file img.
/// Khi không khớp sẽ trả danh sách rỗng kèm lý do trong <c>Notes</c>.
/// </summary>
public static class XcalIndex
{
    /// <summary>
    /// The result is always returned, even on failure; an empty Cells list with a reason in Notes
    /// signals that nothing usable was found.
    /// </summary>
    public static XcalIndexResult Read(byte[] img, string? headerLine, uint baseAddr)
    {
        var r = new XcalIndexResult();
        var tableAt = FindTable(img, headerLine, baseAddr, r);
        if (tableAt < 0) { r.Notes.Add("Không tìm thấy bảng chỉ mục (headerField1=0)."); return r; }
        r.TableAt = (uint)(tableAt + baseAddr);

        uint n = Be32(img, tableAt);
        // The cap of 200,000 keeps n * 8 small, and the check ensures all n pairs fit in the file
        // before any of them is read.
        if (n == 0 || n > 200_000 || tableAt + 4 + n * 8 > img.Length)
            { r.Notes.Add($"Bảng chỉ mục: số phần tử không hợp lệ ({n}, file {img.Length} byte)."); return r; }
        int data = tableAt + 4 + (int)n * 8;
        r.DataStart = (uint)(data + baseAddr);
        r.Notes.Add($"Bảng chỉ mục @0x{r.TableAt:X}: {n} phần tử, dữ liệu bắt đầu @0x{r.DataStart:X} (OLS.pdf 4.3)");

        // The locator table starts right after the last index pair, so reset and data are the same
        // offset.
        int i = tableAt + 4, reset = data;
        long cum = 0; uint prevA = 0;
        int drop = 0, skip = 0;
        var located = new List<(uint Itn, uint Len, long Cum)>((int)n);
        for (int k = 0; k < (int)n; k++, i += 8)
        {
            uint itn  = Be32(img, i);
            uint addr = Be32(img, i + 4);
            // Entries whose itn does not increase are only counted for the note; they are still
            // kept.
            if (k > 0 && itn <= prevA) drop++;          // itn không tăng dần
            prevA = itn;

            // The second word of an index pair is a count of locator entries. A skipped entry does
            // not advance cum, so later entries take over its locator slots.
            if (addr == 0 || addr > 0x1000) { skip++; continue; }  // độ dài ngoài khoảng (0, 4 KB]
            located.Add((itn, addr, cum));
            cum += addr;
        }
        r.LocatorEntries = cum;
        r.LocatorAt = (uint)(reset + baseAddr);

        r.Notes.Add($"Bảng định vị @0x{r.LocatorAt:X}: tổng mẫu={cum}" +
                    (drop > 0 ? $", wrap-around={drop}" : ", itn tăng dần") +
                    (skip > 0 ? $", bị bỏ qua={skip}" : ""));

        foreach (var (itn, addr, cs) in located)
        {
            // Each locator entry is 8 bytes, found by the running total of earlier counts. With
            // counts 3 and 2, the second itn's locator is at reset + 24.
            int loc = reset + (int)cs * 8;
            if (loc + 8 > img.Length) break;
            uint oa = Be32(img, loc), la = Be32(img, loc + 4);
            // This is computed in long so that an address below baseAddr gives a negative offset
            // rather than a wrapped uint.
            long off = oa - (long)baseAddr;
            // Cells whose length is 0, longer than 256 KB, or outside the file are dropped without
            // a note.
            if (la == 0 || la > 0x40000 || off < 0 || off + la > img.Length) continue;

            // Only the first locator entry of each itn is read; Parts keeps the full count.
            r.Cells.Add(new XcalCell { Slot = (int)cs, Itn = itn, Len = la, Off = (int)off, Addr = oa, Parts = (int)addr });
        }

        r.TotalBytes = r.Cells.Sum(c => (long)c.Len);
        r.Notes.Add($"Slice đơn pha: {r.Cells.Count} ô (của {located.Count} mẫu) tổng {r.TotalBytes} byte.");
        BuildMaps(img, r);
        return r;
    }

    /// <summary>Tìm vị trí bảng chỉ mục: theo <c>buildCode</c> trong header, nếu không được thì dò mẫu trong file img.</summary>
    static int FindTable(byte[] img, string? header, uint baseAddr, XcalIndexResult r)
    {
        var m = AnhXcal.NhaMay.Tag(header, @"buildCode=")?.Trim();
        if (!string.IsNullOrWhiteSpace(m))
        {
            if (m.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) m = m[2..];
            if (uint.TryParse(m, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var a))
            {
                // This is signed arithmetic so that a hint below baseAddr is rejected instead of
                // wrapping.
                long p = (long)a - baseAddr;
                if (p >= 0 && p + 8 <= img.Length)
                {
                    r.Notes.Add($"Bảng chỉ mục từ buildCode=0x{a:X} (addr flash 8-bit) ⇒ offset img 0x{p:X}.");
                    return (int)p;
                }
                r.Notes.Add($"buildCode 0x{a:X} nằm ngoài file img; tạm bỏ qua, dò mẫu.");
            }
        }
        // tìm: một uint32 trong [64, 200000] theo sau bởi các cặp (giá trị tăng dần, len trong (0, 0x40000])
        int best = -1, bestN = 0;
        // The scan uses 4-byte alignment only and needs room for the count plus at least 4.5
        // pairs.
        for (int p = 0; p + 40 <= img.Length; p += 4)
        {
            uint n = Be32(img, p);
            if (n < 64 || n > 200_000 || p + 4 + n * 8 > img.Length) continue;
            int c = 0; uint prev = 0;
            // At most 2000 pairs are checked per candidate, which bounds the cost of the scan over
            // a large image.
            for (int i = p + 4, j = 0; j < 2000 && i + 8 <= img.Length; j++, i += 8)
            {
                uint addr = Be32(img, i + 0), len = Be32(img, i + 4);
                if (len == 0 || len > 0x40000 || addr <= prev) break;
                prev = addr; c = j + 1;
            }
            // The longest run of valid pairs wins; on a tie, the earliest offset is kept.
            if (c > bestN) { bestN = c; best = p; }
        }
        // A run shorter than 64 pairs is treated as no table found.
        if (bestN >= 64) { r.Notes.Add($"Bảng chỉ mục phát hiện {bestN} mục liên tiếp (tự dò)."); return best; }
        return -1;
    }

    /// <summary>
    /// Ghép bảng map từ các cell liền kề (phần tử 2 byte):
    /// (a) 2 trục tăng dần liền kề + dữ liệu có đúng số hàng × số cột phần tử ⇒ bảng 2D.
    /// (b) một trục tăng dần + mảng kế tiếp cùng độ dài ⇒ 1 hàng có trục X.
    /// (c) còn lại: mảng đơn lẻ (1 phần tử là hằng số).
    /// </summary>
    static void BuildMaps(byte[] img, XcalIndexResult r)
    {
        var C = r.Cells;
        int pair = 0, strip = 0, axis = 0;
        for (int i = 0; i < C.Count; i++)
        {
            var c = C[i];
            int ec = (int)(c.Len / 2);
            // (a) hai trục + dữ liệu
            if (i + 2 < C.Count)
            {
                int lenL = (int)(C[i + 0].Len / 2), lenM = (int)(C[i + 1].Len / 2);
                var data = C[i + 2];
                // The data cell must hold exactly lenL × lenM two-byte values. For example, axes
                // of 4 and 3 points need a 24-byte data cell.
                if (lenL >= 2 && lenM >= 2 && lenL <= 256 && lenM <= 256 && (int)data.Len == lenL * lenM * 2 &&
                    Monotonic(img, C[i + 0], 2) && Monotonic(img, C[i + 1], 2))
                {
                    // The second axis cell becomes X (columns) and the first becomes Y.
                    r.Maps.Add(MakeMap(img, data, lenL, lenM, 2, AxisFrom(img, C[i + 1], 2), AxisFrom(img, C[i + 0], 2), "bảng 2D"));
                    // Both axis cells and the data cell are consumed, so the loop resumes after
                    // the data cell.
                    pair++; i += 2; continue;
                }
            }
            // (b) mảng độc lập: tạo trục X từ mảng này cho mảng kế tiếp
            if (i + 1 < C.Count)
            {
                int cols = (int)(c.Len / 2);
                var next = C[i + 1];
                if (cols >= 3 && cols <= 512 && next.Len == c.Len && Monotonic(img, c, 2))
                {
                    // The increasing cell serves as the X axis, and the map reads its values from
                    // the following cell of equal length.
                    r.Maps.Add(MakeMap(img, next, 1, cols, 2, AxisFrom(img, c, 2), null, "bảng 1 hàng"));
                    strip++; i++; continue;
                }
            }
            // (c) Mảng đơn lẻ: 1 trục hoặc dữ liệu một 1D
            if (ec >= 1 && ec <= 65536) { r.Maps.Add(MakeMap(img, c, 1, ec, 2, null, null, ec == 1 ? "hằng số" : "bảng 1 hàng " + ec)); if (ec == 1) axis++; }
        }
        r.Notes.Add($"Map dựng: {r.Maps.Count} bảng ({pair} bảng 2D, {strip} bảng 1 hàng, {axis} trục độc lập).");
    }

    static OlsMap MakeMap(byte[] img, XcalCell c, int rows, int cols, int elem, OlsAxis? x, OlsAxis? y, string desc)
    {
        var map = new OlsMap
        {
            Name = $"0x{c.Addr:X}x{(rows > 1 ? rows + "x" + cols : cols + "c")}", Desc = desc, Unit = "raw",
            Addr = (uint)c.Off, EndAddr = (uint)(c.Off + (long)c.Len),
            Rows = rows, Cols = cols, Elem = elem, Be = true, Factor = 1, Offset = 0, X = x!, Y = y!,
        };
        if (map.X != null) Ols.FillAxis(map.X, img, true);
        if (map.Y != null) Ols.FillAxis(map.Y, img, true);
        return map;
    }

    static OlsAxis AxisFrom(byte[] img, XcalCell c, int elem) => new()
    {
        Name = "", Unit = "", Addr = (uint)c.Off, Count = (int)c.Len / elem, Elem = elem, Be = true, Factor = 1, Offset = 0,
    };

    static bool Monotonic(byte[] img, XcalCell c, int elem)
    {
        int n = (int)c.Len / elem;
        // The 2..512 limits reject short runs and oversized arrays before any values are read.
        if (n < 2 || n > 512) return false;
        // Starting at -1 lets a first value of 0 pass; each later value must be strictly greater,
        // compared as unsigned.
        long prev = -1;
        for (int i = 0; i < n; i++)
        {
            long v = Be16(img, c.Off + i * elem, elem);
            if (v <= prev) return false;   // phải tăng dần (trục)
            prev = v;
        }
        return true;
    }

    /// <summary>Dựng lại danh sách map, mỗi cell một map 1 hàng; tên/mô tả/đơn vị lấy theo itn trong file meta,
    /// độ rộng phần tử lấy từ DataLength (mặc định 2B). Bảng có header độ dài 2B thì bỏ qua header.</summary>
    public static int Name(XcalIndexResult r, EcfgMetaFile meta, byte[] img)
    {
        int named = 0;
        foreach (var map in r.Maps) map.Desc ??= "";
        // Every earlier map is replaced, so this yields exactly one map per cell that has at least
        // one element.
        r.Maps.Clear();
        foreach (var c in r.Cells)
        {
            meta.ById.TryGetValue(c.Itn, out var p);
            // Element width falls back to 2 bytes when there is no metadata or DataLength is
            // outside 1..4.
            int esz = p != null && p.DataLength >= 1 && p.DataLength <= 4 ? p.DataLength : 2;
            int n = (int)(c.Len / esz);
            if (n < 1) continue;
            int hdr = 0;  // bảng có header độ dài 2B: dữ liệu đọc từ sau header
            // A table whose first 2 bytes equal Len − 2 carries a length prefix. For example, Len
            // 10 with prefix 8 gives 4 two-byte values starting at Off + 2.
            if (p != null && p.IsTable && c.Len >= 4 && Be16(img, c.Off, 2) == c.Len - 2) { hdr = 2; n = (int)(c.Len - 2) / esz; }
            int rows = 1, cols = n;
            var map = new OlsMap
            {
                Name    = p != null ? p.Name : $"itn{c.Itn:X}",
                Desc    = p != null ? Clean(p.Desc) : "",
                Unit    = p != null && p.Units != "" ? p.Units : "",
                Addr    = (uint)(c.Off + hdr),
                EndAddr = (uint)(c.Off + (long)c.Len),
                Rows    = rows, Cols = cols, Elem = esz, Be = meta.BigEndian, Signed = p?.Signed ?? false,
                Factor  = p is { Resolution: not 0 } ? p.Resolution : 1, Offset = 0,
            };
            r.Maps.Add(map);
            if (p is not null) named++;
        }
        r.Notes.Add($"Đặt tên: {named} bảng ánh xạ trực tiếp PSID (itn), {r.Cells.Count} cell tổng.");
        return named;
    }

    /// <summary>
    /// The result is at most 160 characters: 159 plus the ellipsis.
    /// </summary>
    static string Clean(string? s) => string.IsNullOrEmpty(s) ? "" : (s.Replace("¨", "·").Replace("€", "·").Trim() switch { { Length: > 160 } t => t[..159] + "…", var t => t });
    static uint Be32(byte[] b, int o) => (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
    /// <summary>
    /// This reads n bytes big-endian and unsigned; for n = 2, the bytes 0x01 0x02 give 258.
    /// </summary>
    static long Be16(byte[] b, int o, int n) { long v = 0; for (int i = 0; i < n; i++) v = v << 8 | b[o + i]; return v; }
}
