/*
 * Runs a line-based script against a binary image. The script validates its commands and finds
 * groups of bit, integer or float patterns near given addresses. From those positions it either
 * builds map definitions or, in a replace mode, writes new values into a copy of the image.
 * Prepare is the entry point: earlier passes check unsupported commands and eDat conditions, then
 * a single main pass walks the lines. That pass keeps block state (open block, open eDieuChinh
 * section, resolved, deferred and missing groups) in locals shared by its nested functions.
 * Searches always read the original image, while replacements and map axis reads use the working
 * copy. Cancellation reaches the scan loops through a thread-static token polled by PollTick.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolbeVel.Map;

public static partial class WorkScript
{
    /// <summary>
    /// Caps the list returned by UnsupportedCommands: with 25 distinct entries the first 20 are
    /// kept and one more line summarises the other 5.
    /// </summary>
    private const int MAX_ITEMS = 20;
    /// <summary>
    /// Per-group and per-block limits on candidate offsets. A first search that would pass them is
    /// deferred or rejected in Prepare.
    /// </summary>
    private const int MaxCandidateOffsetsPerGroup = 64 * 1024, MaxCandidateOffsetsPerBlock = 256 * 1024;
    /// <summary>
    /// Sixteen-fold limits used instead whenever the script has a non-zero percentage tolerance:
    /// 1,048,576 per group and 4,194,304 per block.
    /// </summary>
    private const int MaxCandidateOffsetsPerGroupTolerance = MaxCandidateOffsetsPerGroup * 16, MaxCandidateOffsetsPerBlockTolerance = MaxCandidateOffsetsPerBlock * 16;
    private const string BIT = "eBitLoHi";
    private const int LO_LUOI = 65536;
    /// <summary>
    /// Cancellation token for the current thread. It is set by the cancellable Prepare overload and
    /// read by PollTick; the default token never signals, so runs through the other overloads
    /// cannot be cancelled.
    /// </summary>
    [ThreadStatic] private static CancellationToken t_huy;

    /// <summary>
    /// Commands that are known but reported as pending. HasReplace, UnsupportedWithReplace and
    /// Prepare's replace mode recognise their entries by the "eThay" prefix.
    /// </summary>
    private static readonly Dictionary<string, string> NOT_YET = new(StringComparer.Ordinal) { ["eThay"] = "Chờ bước sau." };
    /// <summary>
    /// First tokens accepted as commands; any other first token is listed as unsupported.
    /// </summary>
    private static readonly HashSet<string> SUPPORTED = new(StringComparer.Ordinal) { "eKiemTraPhienBanScript", "eYeuCauTepBinhLuan", "eYeuCauTepMap", "eTiepTucKhiThieuNhom", "eTuTruoc", "eBatTruoc", "eTuSau", "eBatSau", "eTimNhom", "eTimLuoi", "eTimLuoiTen", "eKichThuocBang", "eDat", "eThongBao", "eSoDong", "eDieuChinh", "eCachSou", "eCanhLe" };
    /// <summary>
    /// Property names allowed after an "eTruc_X." or "eTruc_Y." prefix in the keys checked by
    /// TaoBanDo.
    /// </summary>
    private static readonly HashSet<string> AXIS_PROPERTIES = new(StringComparer.Ordinal) { "eName", "eIdName", "eDonVi", "eHeSo", "eDoDoi", "eDoDocButDem", "eCoHuong", "eKichThuocPhanTu", "eAddr", "eKieuDuLieu", "eLike", "eLaXuoiNguoc", "eNghichDao", "eCoDau", "ePrecision", "ePhanTuKhong", "eBoQuaSauODau" };
    public static readonly string[] EXECUTE_MODES = ["ethaythenguyen", "ethaythetiemtien", "ethaythenhanban"];
    public static readonly string[] EXECUTE_LABELS = ["🔄<u>T</u>hay thế nguyên", "➕T<u>h</u>ay thế tiếp nối", "🔁<u>N</u>hân bản thay thế"];

    /// <summary>
    /// Lists unsupported or pending commands, one entry per distinct text with its count and first
    /// line, ordered by first appearance. Lines that fail to tokenize are skipped here and fail
    /// later, in Prepare's main pass.
    /// </summary>
    public static IReadOnlyList<string> UnsupportedCommands(string? text)
    {
        // A null text reports nothing.
        if (text == null) return [];
        var found = new Dictionary<string, (int Count, int FirstLine)>(StringComparer.Ordinal);
        // Counts repeats but keeps the line where the entry was first seen.
        void Add(string key, int at) => found[key] = found.TryGetValue(key, out var f) ? (f.Count + 1, f.FirstLine) : (1, at);
        var lines = 0;
        // A leading byte order mark is removed so the first command is recognised. Every scan in
        // this class splits the text the same way, so line numbers agree across passes.
        foreach (var line in text.TrimStart('\uFEFF').Split('\n'))
        {
            lines++;
            List<string> t;
            try { t = Tokens(line); } catch (InvalidDataException) { continue; }
            if (t.Count == 0) continue;
            if (NOT_YET.TryGetValue(t[0], out var missing)) Add(t[0] + " — " + missing, lines);
            else if (!SUPPORTED.Contains(t[0])) Add("'" + (t[0].Length > 40 ? t[0][..40] + "…" : t[0]) + "'", lines);
            else if (t[0] == "eTimNhom" && t.Count == 7)
            {
                // For a full eTimNhom line, the type token must be an integer type, her_8_bit or a
                // float type, and the tolerance must parse as a percentage.
                if (Count(t[2]) == 0 && t[2] != "her_8_bit" && !Bit(t[2])) Add("eDieuKien kiểu '" + t[2] + "'", lines);
                if (DoLech(t[5]) == null) Add("eLechChoPhep 'sai quá phạm vi kho lịch'", lines);
            }
        }
        // Entry format is "key: dòng N" when the entry is seen once, otherwise the count followed
        // by "×" and the first line number.
        var list = found.OrderBy(kv => kv.Value.FirstLine).Select(kv => kv.Key + ": " + (kv.Value.Count != 1 ? kv.Value.Count.ToString("0", CultureInfo.InvariantCulture) + "× — dòng " + kv.Value.FirstLine : "dòng " + kv.Value.FirstLine)).ToList();
        if (list.Count > MAX_ITEMS) list = list.Take(MAX_ITEMS).Append("… và " + (list.Count - MAX_ITEMS) + " mục khác").ToList();
        return list;
    }
    /// <summary>
    /// True only when a pending eThay entry was reported.
    /// </summary>
    public static bool HasReplace(string? text) => UnsupportedCommands(text).Any(u => u.StartsWith("eThay", StringComparison.Ordinal));
    /// <summary>
    /// Same list without the pending eThay entries, matching what Prepare accepts once a replace
    /// mode is chosen.
    /// </summary>
    public static IReadOnlyList<string> UnsupportedWithReplace(string? text) => UnsupportedCommands(text).Where(u => !u.StartsWith("eThay", StringComparison.Ordinal)).ToList();
    /// <summary>
    /// Returns the modes allowed by the first eTiepTucKhiThieuNhom line that has arguments.
    /// "etatca" yields all three; otherwise only the known mode names listed, without repeats. With
    /// no such line, all three modes are returned.
    /// </summary>
    public static IReadOnlyList<string> ReplaceModes(string? text)
    {
        foreach (var line in (text ?? "").TrimStart('\uFEFF').Split('\n'))
        {
            List<string> t;
            try { t = Tokens(line); } catch (InvalidDataException) { continue; }
            if (t.Count <= 1 || t[0] != "eTiepTucKhiThieuNhom") continue;
            if (t.Skip(1).Contains("etatca")) return new[] { "ethaythenguyen", "ethaythenhanban", "ethaythetiemtien" };
            return t.Skip(1).Where(x => x is "ethaythenguyen" or "ethaythenhanban" or "ethaythetiemtien").Distinct().ToList();
        }
        return ["ethaythenguyen", "ethaythenhanban", "ethaythetiemtien"];
    }
    public static string DescribeUnsupported(IReadOnlyList<string> items) => "Script còn dùng " + string.Join("; ", items.Select(x => "• " + x));
    /// <summary>
    /// Parses a tolerance such as "12.7%" to its whole part, 12. Text without a trailing '%', with
    /// a sign, unparsable, or outside 0..100 after truncation gives null; "100.9%" truncates to 100
    /// and passes.
    /// </summary>
    private static decimal? DoLech(string text) => text.EndsWith('%') && decimal.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var p) && Math.Truncate(p) is var w && w >= 0 && w <= 100 ? w : null;
    /// <summary>
    /// Allowed deviation as a count rounded up: expected 200 at 2.5% gives 5, and expected 1000 at
    /// 0.15% gives 1.5, rounded up to 2.
    /// </summary>
    internal static long DoLechChoPhep(uint expected, decimal percent) => (long)Math.Ceiling(percent * expected / 100);
    /// <summary>
    /// Byte width of the integer types, or 0 for anything else; UnsupportedCommands uses the 0 to
    /// spot types that are not integers.
    /// </summary>
    private static int Count(string kieu) => kieu switch { "uint8" => 1, "uint16" or "int16" => 2, "uint32" or "int32" => 4, _ => 0 };
    /// <summary>
    /// Bit-pattern search. tokens[6] holds space-separated bits, with "x" for don't-care; bit i is
    /// tested in byte i/8 at bit position i%8, counting from the least significant bit. With
    /// candidates, only those offsets are rechecked; otherwise every position in range of start is
    /// scanned. Results are offsets relative to start.
    /// </summary>
    private static List<long>? TimViTriLeLech(List<string> tokens, byte[] image, long start, IReadOnlyList<long>? candidates, bool first, bool allowNull = false)
    {
        // The tolerance is not used for bits, but it must still parse.
        if (DoLech(tokens[5]) == null) throw new InvalidDataException("eLechChoPhep = sai pham vi kho lich");
        var range = Num(tokens[4]);
        // Both start and range must fit in uint32.
        if (start < 0 || start > uint.MaxValue || range < 0 || range > uint.MaxValue) throw new InvalidDataException("Dia chi map phai nam trong pham vi uint32");
        // A null separator array splits on any whitespace.
        var values = tokens[6].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0) throw new InvalidDataException("eKiemSoTung phải có ít nhất 1 giá trị");
        var bits = new List<(int Index, int Pattern)>();
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == "x") continue;
            // D accepts forms such as "1", "0x1" or "1.0"; any value other than 0 or 1 is
            // rejected.
            var bit = D(values[i]);
            if (bit is not (0 or 1)) throw new InvalidDataException("Bit cua eKiemSoTung phai la 0 hoac 1");
            bits.Add((i, (int)bit));
        }
        // Last start position at which the pattern bytes still fit: a 10-bit pattern spans (10 +
        // 7) / 8 = 2 bytes, so last is length - 2.
        var last = (long)image.Length - ((values.Length + 7) / 8);
        var result = new List<long>();
        // Rechecking existing candidates has no count limit and keeps their order.
        if (candidates != null)
        {
            foreach (var item in candidates)
            {
                var nguonXuLy = start + item;
                if (nguonXuLy >= 0 && nguonXuLy <= last && BlockMatches(nguonXuLy))
                    result.Add(item);
            }
            return result;
        }
        // The window is [start - range, start + range] clipped to [0, last]; start 0x10 with range
        // 0x40 scans 0 through 0x50.
        for (long pos = Math.Max(0L, start - range), end = Math.Min(last, start + range); pos <= end; pos++)
        {
            // Cancellation is checked once per 65536 positions.
            if ((pos & 0xFFFF) == 0)
                PollTick();
            if (!BlockMatches(pos))
                continue;
            // Reaching the limit with another match pending returns null when the caller allows
            // it, so Prepare can defer the group; otherwise it is an error.
            if (result.Count >= MaxCandidateOffsetsPerGroup)
            {
                if (allowNull) return null;
                throw new InvalidDataException("Nhom '" + tokens[1] + "' tim thay hon " + MaxCandidateOffsetsPerGroup + " vi tri. Hay thu hep eBlockAround_X hoac chon mau ro hon.");
            }
            result.Add(pos - start);
            // With first set, only the lowest matching position is kept.
            if (first)
                break;
        }
        return result;

        // True when every non-"x" bit equals its pattern bit; an all-"x" pattern matches every
        // position.
        bool BlockMatches(long position)
        {
            foreach (var (index, pattern) in bits)
                if (((image[position + index / 8] >> index % 8) & 1) != pattern) return false;
            return true;
        }
    }
    /// <summary>
    /// The two float types. The searches and CongViec read eBit_LoHi big-endian and ebit_eo_VMAX
    /// little-endian.
    /// </summary>
    private static bool Bit(string kieu) => kieu is "ebit_eo_VMAX" or "eBit_LoHi";
    /// <summary>
    /// Float search: each value in tokens[6] is a 32-bit float at a 4-byte step, and "x" slots are
    /// skipped. A slot matches when the float is finite and within Eps of the expected number.
    /// Formatted with as many decimals as the script wrote, it must also differ from that number by
    /// at most the tolerance. Candidate and scan modes work as in TimViTriLeLech.
    /// </summary>
    private static List<long>? TimViTriSoThuc(List<string> tokens, byte[] image, long start, IReadOnlyList<long>? candidates, bool dungSaiMoi, bool first, bool allowNull = false)
    {
        var percent = DoLech(tokens[5]) ?? throw new InvalidDataException("eLechChoPhep không phải phần trăm 0..100");
        // A non-zero percentage needs dungSaiMoi, which Prepare clears when the script declares a
        // version below 5.9.
        if (percent > 0 && !dungSaiMoi) throw new InvalidDataException("Dung sai cần eKiemTraPhienBanScript 5.9 trở lên");
        var range = Num(tokens[4]);
        if (start < 0 || start > uint.MaxValue || range < 0 || range > uint.MaxValue) throw new InvalidDataException("Dia chi map phai nam trong pham vi uint32");
        var values = tokens[6].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0) throw new InvalidDataException("eKiemSoTung phải có ít nhất 1 giá trị");
        var be = tokens[2] == "eBit_LoHi";
        var cells = new List<(int Offset, decimal Expected, string Format, decimal Tolerance, double Eps)>();
        for (int i = 0; i < values.Length; i++)
        {
            var v = values[i]; if (v == "x") continue;
            if (!decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)) throw new InvalidDataException("eKiemSoTung không phải số: '" + v + "'");
            // Decimals are counted from the text, so "12.50" is compared at two places.
            var dot = v.IndexOf('.'); var bNum = dot < 0 ? 0 : v.Length - dot - 1; if (bNum > 15) throw new InvalidDataException("Số thực '" + v + "' quá 15 chữ số thập phân");
            // The tolerance is the percentage of the expected value, rounded up to the written
            // precision. "12.5" at 10% gives 1.25, rounded up in steps of 0.1 to 1.3. Eps adds one
            // unit of that precision, here 1.4, and serves as a double prefilter.
            var bDV = 1m; for (int j = 0; j < bNum; j++) bDV /= 10; var tol = percent > 0 ? Math.Ceiling(percent * Math.Abs(d) / bDV / 100) * bDV : 0;
            // With a zero percentage the tolerance is 0, so the float must round to exactly the
            // written text: for "12.5", 12.54 formats as "12.5" and matches, while 12.56 formats
            // as "12.6" and does not.
            cells.Add((i * 4, d, "F" + bNum, tol, (double)tol + Math.Pow(10, -bNum)));
        }
        // Last position at which all values.Length floats fit, counting the skipped "x" slots.
        var last = (long)image.Length - values.Length * 4L; var result = new List<long>();
        if (candidates != null)
        {
            foreach (var item in candidates)
            {
                var cand = start + item;
                if (cand >= 0 && cand <= last && NumericMatches(cand))
                    result.Add(item);
            }
            return result;
        }
        // Tolerant searches get the sixteen-fold limit.
        var maxCandidates = percent > 0 ? MaxCandidateOffsetsPerGroupTolerance : MaxCandidateOffsetsPerGroup;
        // The first non-"x" cell gives a quick range test before the full check; with no cells at
        // all, every position matches.
        var hasCells = cells.Count > 0; var firstOffset = hasCells ? cells[0].Offset : 0;
        var lo = hasCells ? (double)cells[0].Expected - cells[0].Eps : 0; var hi = hasCells ? (double)cells[0].Expected + cells[0].Eps : 0;
        for (long pos = Math.Max(0L, start - range), end = Math.Min(last, start + range); pos <= end; pos++)
        {
            if ((pos & 0xFFFF) == 0)
                PollTick();
            if (hasCells)
            {
                // pos never exceeds last, so the 4 bytes read here lie inside the image.
                var head = image.AsSpan((int)pos + firstOffset, 4);
                double firstValue = BitConverter.Int32BitsToSingle(be ? BinaryPrimitives.ReadInt32BigEndian(head) : BinaryPrimitives.ReadInt32LittleEndian(head));
                // The negated comparisons also reject a NaN first value.
                if (!(firstValue >= lo) || !(firstValue <= hi))
                    continue;
            }
            if (!NumericMatches(pos))
                continue;
            if (result.Count >= maxCandidates)
            {
                if (allowNull) return null;
                throw new InvalidDataException("Nhom '" + tokens[1] + "' tim thay hon " + maxCandidates + " vi tri. Hay thu hep eBlockAround_X hoac chon mau ro hon.");
            }
            result.Add(pos - start);
            if (first)
                break;
        }
        return result;

        // Each cell must pass both the double window and the formatted decimal check. The text
        // round trip makes rounding follow the script's written precision.
        bool NumericMatches(long position)
        {
            foreach (var (offset, expected, format, tolerance, eps) in cells)
            {
                var raw = image.AsSpan((int)position + offset, 4);
                double bVal = BitConverter.Int32BitsToSingle(be ? BinaryPrimitives.ReadInt32BigEndian(raw) : BinaryPrimitives.ReadInt32LittleEndian(raw));
                if (!double.IsFinite(bVal) || Math.Abs(bVal - (double)expected) > eps) return false;
                if (Math.Abs(decimal.Parse(bVal.ToString(format, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) - expected) > tolerance) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Writes float values for a replace command at each offset, relative to the address in
    /// tokens[3]. ethaythenguyen writes the value, ethaythetiemtien adds it to the stored float,
    /// and ethaythenhanban scales the stored float by a percentage. "x" leaves a slot untouched.
    /// </summary>
    private static void CongViec(List<string> tokens, byte[] image, IEnumerable<long> offsets, string mode)
    {
        var be = tokens[2] == "eBit_LoHi";
        var start = Num(tokens[3]);
        var values = tokens[6].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0) throw new InvalidDataException("eKiemSoTung không được trống");
        var parsed = new double?[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == "x") continue;
            // All values are parsed before any write, so a bad number leaves the image unchanged.
            if (!double.TryParse(values[i], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) throw new InvalidDataException("Giá trị thay không phải số: '" + values[i] + "'");
            parsed[i] = v;
        }
        foreach (var off in offsets)
        {
            var pos = start + off;
            // Bounds are checked for each offset before its floats are written.
            if (pos < 0 || pos + values.Length * 4L > image.Length) throw new InvalidDataException("Địa chỉ nằm ngoài file");
            for (int i = 0; i < values.Length; i++)
            {
                if (parsed[i] is not double s) continue;
                var raw = image.AsSpan(checked((int)(pos + i * 4L)), 4);
                double u = BitConverter.Int32BitsToSingle(be ? BinaryPrimitives.ReadInt32BigEndian(raw) : BinaryPrimitives.ReadInt32LittleEndian(raw));
                // Percentage mode: a stored 20 with value 10 becomes 20 × 110 / 100 = 22, and
                // value -50 halves it.
                var z = (float)(mode == "ethaythenguyen" ? s : mode == "ethaythetiemtien" ? u + s : u * (100d + s) / 100d);
                // Results outside the float range are rejected instead of being written as
                // infinity.
                if (!float.IsFinite(z)) throw new InvalidDataException("Giá trị sau khi thay vượt phạm vi float");
                var bits = BitConverter.SingleToInt32Bits(z);
                if (be) BinaryPrimitives.WriteInt32BigEndian(raw, bits); else BinaryPrimitives.WriteInt32LittleEndian(raw, bits);
            }
        }
    }
    /// <summary>
    /// Maps (line of the opening eTuTruoc/eTuSau, group name) to how many offsets later commands
    /// need from that group. The need is 1 by default, 2 for eSoDong, and int.MaxValue for a full
    /// eThay using etatca. ResolveNamedGroup reads this to decide how far to enumerate a deferred
    /// group.
    /// </summary>
    private static Dictionary<(int, string), int> ThreadsByIdentity(string text)
    {
        var result = new Dictionary<(int, string), int>();
        var lineNo = 0;
        var blockStart = 0;
        foreach (var line in text.TrimStart('\uFEFF').Split('\n'))
        {
            lineNo++;
            List<string> t;
            try { t = Tokens(line); } catch (InvalidDataException) { continue; }
            if (t.Count == 0) continue;
            // The block key is the opener's line number, the same value Prepare keeps in khoiDau,
            // since both count lines from 1 over the same split.
            if (t[0] is "eTuTruoc" or "eTuSau") blockStart = lineNo;
            else if (t.Count >= 2)
            {
                // Any line with a second token is counted under that token, keeping the largest
                // need seen.
                var need = t[0] == "eThay" ? (t.Count == 7 && t[4].Equals("etatca", StringComparison.OrdinalIgnoreCase) ? int.MaxValue : 1) : t[0] == "eSoDong" ? 2 : 1;
                var key = (blockStart, t[1]);
                result[key] = Math.Max(need, result.TryGetValue(key, out var old) ? old : 1);
            }
        }
        return result;
    }
    /// <summary>
    /// Returns the line numbers of eTimNhom lines whose group name appears on no other line of the
    /// same block. Prepare passes membership in this set as the first argument of TimViTri.
    /// </summary>
    private static HashSet<int> BlockReplaceTokens(string text)
    {
        var ra = new HashSet<int>();
        var dongSearch = new Dictionary<string, int>(StringComparer.Ordinal);
        var soDong = new Dictionary<string, int>(StringComparer.Ordinal);
        // Closes a block: a search line qualifies only if its name was seen on exactly one line,
        // the search line itself.
        void DongKhoi()
        {
            foreach (var kv in dongSearch) if (soDong[kv.Key] == 1) ra.Add(kv.Value);
            dongSearch.Clear(); soDong.Clear();
        }
        var lineNo = 0;
        foreach (var line in text.TrimStart('\uFEFF').Split('\n'))
        {
            lineNo++;
            List<string> t;
            try { t = Tokens(line); } catch (InvalidDataException) { continue; }
            if (t.Count == 0) continue;
            // Both openers and closers end the current block, so counts never carry over between
            // blocks.
            if (t[0] is "eTuTruoc" or "eTuSau" or "eBatTruoc" or "eBatSau") DongKhoi();
            else if (t.Count >= 2)
            {
                soDong[t[1]] = soDong.TryGetValue(t[1], out var n) ? n + 1 : 1;
                // TryAdd keeps the first eTimNhom line for a name; later searches of the same name
                // also push its count above 1.
                if (t[0] == "eTimNhom" && t.Count == 7) dongSearch.TryAdd(t[1], lineNo);
            }
        }
        // Flushes the final block even when it was never closed.
        DongKhoi();
        return ra;
    }
    /// <summary>
    /// Checks one eDat line. The named property, or a %name% placeholder, is compared with the
    /// expected text case-insensitively, or matched against a regular expression when the expected
    /// text starts with "re:". A mismatch throws, stopping Prepare before any search.
    /// </summary>
    private static void KiemTraDieuKien(List<string> tokens, OlsThuocTinh? properties, int imageLength, Func<string, string>? placeholder)
    {
        if (tokens.Count != 3) throw new InvalidDataException("eDat cần 2 tham số: thuộc tính và giá trị");
        string? actual;
        switch (tokens[1].ToLowerInvariant())
        {
            case "nhasanxuat": actual = properties?.VehicleProducer; break;
            case "dongxe": actual = properties?.VehicleSeries; break;
            case "kieuxe": actual = properties?.VehicleModel; break;
            case "phienbanecu": actual = properties?.EcuSoftwareVersion; break;
            // Image length in plain decimal digits, so "kichthuocmap 524288" matches only a
            // 524288-byte image.
            case "kichthuocmap": actual = imageLength.ToString("D", CultureInfo.InvariantCulture); break;
            default:
                var name = tokens[1];
                // "%abc%" asks the placeholder callback for "abc". Names of two characters or
                // fewer, a null callback or a null answer are unsupported.
                actual = name.Length > 2 && name[0] == '%' && name[^1] == '%' ? placeholder?.Invoke(name.Substring(1, name.Length - 2)) : null;
                if (actual == null) throw new InvalidDataException("Thuộc tính điều kiện không hỗ trợ: '" + tokens[1] + "'");
                break;
        }
        var expected = tokens[2];
        bool ok;
        try
        {
            // A missing named property compares as the empty string. The regex has a 100 ms
            // timeout; bad patterns and timeouts become InvalidDataException.
            ok = expected.StartsWith("re:", StringComparison.OrdinalIgnoreCase)
                ? Regex.IsMatch(actual ?? "", expected.Substring(3), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
                : string.Equals(actual ?? "", expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException ex) { throw new InvalidDataException("Biểu thức điều kiện không hợp lệ", ex); }
        catch (RegexMatchTimeoutException ex) { throw new InvalidDataException("Biểu thức điều kiện chạy quá lâu", ex); }
        if (!ok) throw new InvalidDataException("Điều kiện '" + tokens[1] + "' không khớp với map này");
    }
    /// <summary>
    /// Finds exactly one map under key; Take(2) is enough to tell none, one and duplicates apart.
    /// allowMissing turns only the none case into null, and duplicates still throw.
    /// </summary>
    internal static OlsMap? ProjectMapLookup(ILookup<string, OlsMap> lookup, string key, bool allowMissing = false)
    {
        var found = lookup[key].Take(2).ToArray();
        if (found.Length == 0 & allowMissing) return null;
        return found.Length != 1 ? throw new InvalidDataException(found.Length == 0 ? "Bản đồ '" + key + "' không thấy trong project này" : "Bản đồ '" + key + "' bị trùng tên/IDName") : found[0];
    }
    /// <summary>
    /// Throws when the token installed by the cancellable Prepare is cancelled; the scan loops and
    /// the main pass call this periodically.
    /// </summary>
    private static void PollTick() { if (t_huy.IsCancellationRequested) throw new OperationCanceledException(t_huy); }
    /// <summary>
    /// Installs the token for this thread for the duration of the run, and restores the previous
    /// token afterwards even when the run throws.
    /// </summary>
    internal static ScriptPlan Prepare(string text, byte[] image, IReadOnlyList<OlsMap> projectMaps, OlsThuocTinh? properties, Func<string, string>? placeholder, string? replaceMode, CancellationToken huy)
    {
        var truoc = t_huy; t_huy = huy;
        try { return Prepare(text, image, projectMaps, properties, placeholder, replaceMode); }
        finally { t_huy = truoc; }
    }
    /// <summary>
    /// Preview with no project maps, so map lookups in eTimLuoi, eTimLuoiTen and eKichThuocBang
    /// find nothing.
    /// </summary>
    public static ScriptPlan Prepare(string text, byte[] image) => Prepare(text, image, Array.Empty<OlsMap>());
    /// <summary>
    /// Replace run with no project maps, properties or placeholders.
    /// </summary>
    public static ScriptPlan Prepare(string text, byte[] image, string replaceMode) => Prepare(text, image, Array.Empty<OlsMap>(), null, null, replaceMode);
    /// <summary>
    /// Runs the script. A preview (replaceMode null) collects map definitions. A replace mode also
    /// applies the eThay lines of that mode to a copy of the image, and returns the copy with the
    /// count of changed bytes. Errors become InvalidDataException prefixed with the line number and
    /// the eThongBao messages seen so far. The exception is a group failure in a replace run, which
    /// ends the run early and is reported through Stopped.
    /// </summary>
    internal static ScriptPlan Prepare(string text, byte[] image, IReadOnlyList<OlsMap> projectMaps, OlsThuocTinh? properties = null, Func<string, string>? placeholder = null, string? replaceMode = null)
    {
        if (image == null || image.Length == 0) throw new InvalidDataException("Không có map gốc để quét.");
        // Null text or text longer than 2,097,152 characters is rejected.
        if (text == null || text.Length > 2 * 1024 * 1024) throw new InvalidDataException("Script quá lớn hoặc rỗng");
        if (replaceMode is not ("ethaythenguyen" or "ethaythetiemtien" or "ethaythenhanban" or null)) throw new InvalidDataException("Nhánh thực thi phải là eThayTheNhanBan/Tiếp/Nguyên");
        var unsupported = UnsupportedCommands(text);
        // In a replace run, pending eThay entries are acceptable.
        if (replaceMode != null) unsupported = unsupported.Where(u => !u.StartsWith("eThay", StringComparison.Ordinal)).ToList();
        if (unsupported.Count > 0) throw new InvalidDataException(DescribeUnsupported(unsupported));
        var bLineNo = 0;
        // First pass: every eDat condition is checked, with its line number, before any search or
        // write.
        foreach (var bLine in text.TrimStart('\uFEFF').Split('\n'))
        {
            ++bLineNo;
            try
            {
                List<string> bTk = Tokens(bLine);
                if (bTk.Count > 0 && bTk[0] == "eDat") KiemTraDieuKien(bTk, properties, image.Length, placeholder);
            }
            catch (InvalidDataException bEx) { throw new InvalidDataException("Dòng " + bLineNo + ": " + bEx.Message, bEx); }
        }
        // A preview writes nothing and reads the image directly. A replace run modifies a clone,
        // which leaves the caller's array as it is and allows the byte diff at the end.
        var working = replaceMode == null ? image : (byte[])image.Clone();
        var bRepl = 0;
        // Tolerances are allowed by default; only an eKiemTraPhienBanScript below 5.9 turns them
        // off.
        var dungSaiMoi = true;
        // Any eTimNhom with a non-zero tolerance raises every candidate limit sixteen-fold for the
        // whole script.
        var coDungSaiScript = text.TrimStart('\uFEFF').Split('\n').Any(dong =>
        {
            try { var t = Tokens(dong); return t.Count == 7 && t[0] == "eTimNhom" && DoLech(t[5]) is > 0; }
            catch (InvalidDataException) { return false; }
        });
        var replaceTokens = BlockReplaceTokens(text);
        // out0 collects finished maps. pends holds the open block's maps together with the group
        // that placed them, so maps whose group later fails in an eBoQua block can be dropped when
        // the block closes.
        var out0 = new List<ScriptMap>();
        var pends = new List<(string MapKey, ScriptMap Map)>();
        string? pDieuChinh = null;
        // Resolved groups of the current block: name mapped to candidate offsets and the address
        // of the group's first search.
        var groups = new Dictionary<string, (List<long> Offsets, long StartPos)>(StringComparer.Ordinal);
        // Lookups for eTimLuoi by IdName and for eTimLuoiTen by Name. Blank names are left out,
        // and duplicate names make ProjectMapLookup throw.
        var projectIdName = projectMaps.Where(m => !string.IsNullOrWhiteSpace(m.IdName)).ToLookup(m => m.IdName, StringComparer.Ordinal);
        var projectName = projectMaps.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToLookup(m => m.Name, StringComparer.Ordinal);
        // Demands a single offset; anything else stops the script with ScriptStopException.
        long DoLechDuyNhat(string name, List<long> offsets)
        {
            if (offsets.Count != 1) throw new ScriptStopException("Nhom '" + name + "' khong duy nhat.");
            return offsets[0];
        }
        // Picks the offset closest to the searched address, preferring the positive one on a tie:
        // [-3, 3, 5] gives 3.
        long DoLechGanNhat(List<long> offsets)
        {
            var best = offsets[0];
            for (int bPos = 1; bPos < offsets.Count; bPos++)
            {
                var o = offsets[bPos];
                var magnitude = Math.Abs(o); var currentMagnitude = Math.Abs(best);
                if (magnitude < currentMagnitude || (magnitude == currentMagnitude && o > best)) best = o;
            }
            return best;
        }
        // Groups that failed inside an eBoQua block; later lines naming them are skipped.
        var missingGroups = new HashSet<string>(StringComparer.Ordinal);
        // Set by "eTuSau eBoQua": a failing group is recorded as missing instead of stopping the
        // script.
        var boQuaNhomThieu = false;
        // True while an eDieuChinh section belongs to a missing group, so its eCanhLe builds no
        // map.
        var pGroupSilent = false;
        // Groups that failed silently over the whole run, reported as SkippedSearchGroups.
        var soNhomThieu = 0;
        // Running total of offsets held by the open block's groups, checked by
        // CommitGroupCandidates.
        var candidateOffsetsTotal = 0;
        var pDoLechNhom = 0L;
        // Deferred groups: searches that found too many positions are kept as their lines and
        // window, and are narrowed later through LeftoverCandidates.
        var groupMayNoiLoi = new Dictionary<string, NhomLuoi>(StringComparer.Ordinal);
        var canNhom = ThreadsByIdentity(text);
        // Line of the open block's opener; together with a group name it keys canNhom.
        var khoiDau = 0;
        var loiNhan = new List<string>();
        // Key/value pairs of the open eDieuChinh section, or null outside such a section.
        Dictionary<string, string>? cmd = null;
        // Opening command of the current block, or empty outside blocks.
        var pUngVien = "";
        var hexdump = false;
        var map = false;
        (int, int)? required = null;
        int lineNumber = 0;
        // Set when a replace run stops early; it suppresses the end-of-script checks.
        string? notice = null;
        // Filters candidate offsets through every search line of a deferred group in turn, each
        // against its own address, and stops once none are left.
        List<long> GroupLeftoverOffsets(NhomLuoi g, List<long> ung)
        {
            foreach (var (t, bPos) in g.Dong)
            {
                if (ung.Count == 0) break;
                ung = TimViTri(t, image, bPos, ung, dungSaiMoi, false, false)!;
            }
            return ung;
        }
        // Enumerates a deferred group's offsets by growing distance (0, 1, -1, 2, -2 and so on)
        // within [Tu, Den]. They are filtered in batches of 65536 through GroupLeftoverOffsets. It
        // stops after the first batch that brings the survivors to toiDa, so the nearest offsets
        // come first. More survivors than the per-group limit is an error unless toiDa was reached
        // first.
        List<long> LeftoverCandidates(NhomLuoi g, int toiDa)
        {
            List<long> result = new();
            var block = new List<long>(MaxCandidateOffsetsPerGroup);
            var maxOffset = Math.Max(-g.Tu, g.Den);
            var maxThreads = coDungSaiScript ? MaxCandidateOffsetsPerGroupTolerance : MaxCandidateOffsetsPerGroup;
            for (long o = 0; o <= maxOffset; o++)
            {
                // Cancellation is checked every 4096 distances, since each step may add two
                // offsets.
                if ((o & 0xFFF) == 0)
                    PollTick();
                if (o <= g.Den)
                    block.Add(o);
                if (o > 0 && -o >= g.Tu)
                    block.Add(-o);
                // A batch is filtered when it is full or at the last distance, so a small window
                // gives a single batch.
                if (block.Count >= MaxCandidateOffsetsPerGroup || o >= maxOffset)
                {
                    result.AddRange(GroupLeftoverOffsets(g, block));
                    block = new(MaxCandidateOffsetsPerGroup);
                    if (result.Count >= toiDa) break;
                    if (result.Count > maxThreads) throw new InvalidDataException("Nhom '" + g.Dong[0].T[1] + "' tim thay hon " + maxThreads + " vi tri. Hay thu hep eBlockAround_X hoac chon mau ro hon.");
                }
            }
            return result;
        }
        // Turns a deferred group into a resolved one, enumerating only as many offsets as later
        // lines of the block need (from canNhom). A need of one keeps every offset at the smallest
        // distance, possibly both +d and -d; a need of two keeps the two nearest. Only larger
        // needs go through CommitGroupCandidates and its block limit.
        void ResolveNamedGroup(string ten)
        {
            if (!groupMayNoiLoi.Remove(ten, out var g)) return;
            var want = canNhom.TryGetValue((khoiDau, ten), out var n) ? n : 1;
            var pick = LeftoverCandidates(g, want);
            if (pick.Count == 0) { GroupFail(ten, "Nhóm không còn vị trí: '" + ten + "'"); return; }
            // Survivors [5, -2, 2] with a need of 1 keep [-2, 2]; with a need of 2, [5, -2, 2, 9]
            // keeps -2 and 2.
            if (want == 1) { var gan = pick.Min(o => Math.Abs(o)); pick = pick.FindAll(o => Math.Abs(o) == gan); }
            else if (want == 2 && pick.Count > 2) pick = pick.OrderBy(o => Math.Abs(o)).Take(2).ToList();
            if (want <= 2)
            {
                groups[ten] = (pick, g.Start);
                candidateOffsetsTotal += pick.Count;
                return;
            }
            CommitGroupCandidates(ten, pick, default, g.Start);
        }
        // Outside an eBoQua block, any group failure stops the script. Inside one, the group's
        // offsets leave the block total, and the name is counted as missing once per block.
        void GroupFail(string name, string error)
        {
            groupMayNoiLoi.Remove(name);
            if (!boQuaNhomThieu) throw new ScriptStopException(error);
            if (groups.Remove(name, out var old)) candidateOffsetsTotal -= old.Offsets.Count;
            if (missingGroups.Add(name)) ++soNhomThieu;
        }
        // Stores a group's offsets, replacing any earlier entry's share of the running block
        // total, and enforces the block limit on the new total. An existing entry keeps its
        // original start position.
        void CommitGroupCandidates(string name, List<long> offsets, (List<long> Offsets, long StartPos) previous, long start)
        {
            candidateOffsetsTotal += offsets.Count - (previous.Offsets?.Count ?? 0);
            if (candidateOffsetsTotal > (coDungSaiScript ? MaxCandidateOffsetsPerBlockTolerance : MaxCandidateOffsetsPerBlock)) throw new InvalidDataException("Block search exceeds the candidate limit");
            groups[name] = (offsets, previous.Offsets == null ? start : previous.StartPos);
        }
        // Appends every eThongBao message seen so far, each quoted, to an error text.
        string RememberPreviewStop(string loi) => loiNhan.Count == 0 ? loi : loi + "\nThông báo đã in trước lỗi:\n" + string.Join("\n", loiNhan.Select(x => "\"" + x + "\""));
        // Main pass, one line at a time, with cancellation checked on each line.
        foreach (var lineText in text.TrimStart('\uFEFF').Split('\n'))
        {
            ++lineNumber; PollTick();
            try
            {
                List<string> tokens = Tokens(lineText);
                if (tokens.Count == 0) continue;
                string command = tokens[0];
                // Requires an exact token count, the command included.
                void Arity(int dm) { if (tokens.Count != dm) throw new InvalidDataException("Sai số tham số cho lệnh '" + command + "'"); }
                if (command == "eKiemTraPhienBanScript")
                {
                    Arity(2);
                    if (pUngVien != "" || !Version.TryParse(tokens[1], out var v0)) throw new InvalidDataException("eKiemTraPhienBanScript phải đặt trước khối đầu tiên và dùng dạng 0.0.0.0");
                    // "5.9" or above allows tolerances; "5.8.3" turns them off, which makes later
                    // non-zero percentages an error.
                    dungSaiMoi = v0 >= new Version(5, 9);
                }
                else if (command == "eYeuCauTepBinhLuan")
                {
                    Arity(1);
                    // Refused inside a block or once either requirement line has been seen, so the
                    // two requirement commands exclude each other.
                    if (pUngVien != "" | hexdump | map) throw new InvalidDataException("Lệnh 'eYeuCauTepBinhLuan' phải đặt trước khối đầu tiên và chỉ một lần");
                    hexdump = true;
                }
                else if (command == "eYeuCauTepMap")
                {
                    // Same placement rule as the other requirement line. It takes either no size,
                    // or a column and a row count that are both at least 1.
                    if (pUngVien != "" | hexdump | map || tokens.Count is not (1 or 3)) throw new InvalidDataException("eYeuCauTepMap cần 0 hoặc 2 tham số và phải đặt trước khối đầu tiên");
                    map = true;
                    if (tokens.Count == 3)
                    {
                        var soCot = checked((int)Num(tokens[1])); var soHang = checked((int)Num(tokens[2]));
                        if (soCot < 1 || soHang < 1) throw new InvalidDataException("eDatMatChieuNgang, eDatMatChieuDung must be positive");
                        required = (soCot, soHang);
                    }
                }
                else if (command == "eTiepTucKhiThieuNhom")
                {
                    if (pUngVien != "") throw new InvalidDataException("eTiepTucKhiThieuNhom phải đặt ngoài khối");
                    var modes = tokens.Skip(1).ToList();
                    // Accepts one to three distinct modes, or "etatca" alone.
                    if (modes.Count is < 1 or > 3 || modes.Distinct().Count() != modes.Count || modes.Any(x => x is not ("ethaythenhanban" or "ethaythenguyen" or "ethaythetiemtien" or "etatca")) || (modes.Contains("etatca") && modes.Count > 1))
                        throw new InvalidDataException("eTiepTucKhiThieuNhom chỉ nhận etatca hoặc chuỗi ethaythenguyen/ethaythenhanban/ethaythetiemtien không lặp");
                    // A replace run refuses a script whose line here does not list its mode.
                    if (replaceMode != null && !modes.Contains("etatca") && !modes.Contains(replaceMode))
                        throw new InvalidDataException("Nhánh '" + replaceMode + "' không có trong eTiepTucKhiThieuNhom '" + string.Join(" ", modes) + "'");
                }
                else if (command == "eThay")
                {
                    Arity(7);
                    // eThay lines belong directly inside an eTuSau block.
                    if (pUngVien != "eTuSau" || cmd != null) throw new InvalidDataException("eThay phải nằm trong khối eTuSau, ngoài eDieuChinh...eCanhLe");
                    // Lines for a group that failed in an eBoQua block are skipped.
                    if (missingGroups.Contains(tokens[1])) continue;
                    if (!groups.TryGetValue(tokens[1], out var verified) && !groupMayNoiLoi.ContainsKey(tokens[1])) throw new InvalidDataException("eThay tham chiếu nhóm chưa eTimNhom");
                    var dir = tokens[4].ToLowerInvariant(); var mode = tokens[5].ToLowerInvariant();
                    if (dir is not ("elancan" or "etatca")) throw new InvalidDataException("eThay hướng phải etatca hoặc elancan");
                    if (mode is not ("ethaythenguyen" or "ethaythetiemtien" or "ethaythenhanban")) throw new InvalidDataException("eThay kiểu phải ethaythenguyen/ethaythenhanban/ethaythetiemtien, không phải '" + tokens[5] + "'");
                    // Lines of other modes, and every line in a preview, are only validated.
                    if (mode != replaceMode) continue;
                    // All deferred groups are resolved before this write; a group that fails
                    // during resolution is skipped by the next check.
                    foreach (var item in groupMayNoiLoi.Keys.ToList()) ResolveNamedGroup(item);
                    if (!groups.TryGetValue(tokens[1], out verified)) continue;
                    // Bit writes: tokens[6] gives 0, 1 or x per bit, and bit i lands in byte pos +
                    // i/8 at bit i%8. For example, bit 10 sets or clears bit 2 of byte pos + 1.
                    if (tokens[2] == "her_8_bit")
                    {
                        long start = Num(tokens[3]);
                        var bytes = tokens[6].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (bytes.Length == 0) throw new InvalidDataException("eKiemSoTung không được trống");
                        // elancan writes only at the nearest offset; etatca writes at every offset
                        // of the group.
                        IEnumerable<long> lechTungBit = dir == "elancan" ? new[] { DoLechGanNhat(verified.Offsets) } : verified.Offsets;
                        foreach (var off in lechTungBit)
                        {
                            long pos = start + off;
                            if (pos < 0 || pos + (bytes.Length + 7) / 8 > working.Length) throw new InvalidDataException("Địa chỉ nằm ngoài file");
                            for (int bPos = 0; bPos < bytes.Length; bPos++)
                            {
                                if (bytes[bPos] == "x") continue;
                                if (bytes[bPos] is not ("0" or "1")) throw new InvalidDataException("her_8_bit chỉ nhận 0, 1 hoặc x");
                                var idx = checked((int)(pos + bPos / 8));
                                if (bytes[bPos] == "1") working[idx] |= (byte)(1 << (bPos % 8)); else working[idx] &= (byte)~(1 << (bPos % 8));
                            }
                        }
                        // bRepl counts executed eThay lines, not bytes.
                        bRepl++;
                        continue;
                    }
                    if (Bit(tokens[2])) { IEnumerable<long> offBit = dir == "elancan" ? new[] { DoLechGanNhat(verified.Offsets) } : verified.Offsets; CongViec(tokens, working, offBit, mode); bRepl++; continue; }
                    // Width and signedness of the integer type; any other type token is rejected.
                    var kieu = tokens[2] switch { "uint8" => (size: 1, doiDau: false), "uint16" => (size: 2, doiDau: false), "int16" => (size: 2, doiDau: true), "uint32" => (size: 4, doiDau: false), "int32" => (size: 4, doiDau: true), _ => throw new InvalidDataException("Kiểu '" + tokens[2] + "' không hợp lệ (uint8|uint16|int16|uint32|int32)") };
                    long gan = Num(tokens[3]);
                    var gf = tokens[6].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (gf.Length == 0) throw new InvalidDataException("eKiemSoTung không được trống");
                    // Unsigned maximum: 255 for uint8, 65535 for uint16 and 4294967295 for uint32.
                    long max = kieu.size == 4 ? uint.MaxValue : (1L << (8 * kieu.size)) - 1;
                    IEnumerable<long> lechTungO = dir == "elancan" ? new[] { DoLechGanNhat(verified.Offsets) } : verified.Offsets;
                    foreach (var off in lechTungO)
                    {
                        long pos = gan + off;
                        if (pos < 0 || pos + (long)gf.Length * kieu.size > working.Length) throw new InvalidDataException("Địa chỉ nằm ngoài file");
                        for (int bPos = 0; bPos < gf.Length; bPos++)
                        {
                            if (gf[bPos] == "x") continue;
                            if (!decimal.TryParse(gf[bPos], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var val)) throw new InvalidDataException("Giá trị không phải số: '" + gf[bPos] + "'");
                            // Fractions are allowed only as the percentage of ethaythenhanban.
                            if (mode != "ethaythenhanban" && val != decimal.Truncate(val)) throw new InvalidDataException("Giá trị '" + gf[bPos] + "' phải là số nguyên");
                            int viTriO = checked((int)(pos + (long)bPos * kieu.size));
                            var val2 = Raw.Get(working, viTriO, kieu.size, kieu.doiDau, false);
                            // ethaythetiemtien adds to the current cell. ethaythenhanban scales it
                            // by a percentage and rounds down: 200 with -12.5 gives 175, and 7
                            // with 50 gives floor(10.5) = 10.
                            long nv = mode == "ethaythenguyen" ? (long)val : mode == "ethaythetiemtien" ? val2 + (long)val : (long)Math.Floor(val2 * (100 + val) / 100);
                            // Every result is clamped to the range of its width and signedness.
                            nv = kieu.doiDau ? Math.Clamp(nv, -(1L << (8 * kieu.size - 1)), (1L << (8 * kieu.size - 1)) - 1) : Math.Clamp(nv, 0, max);
                            Raw.Set(working, viTriO, kieu.size, kieu.doiDau, nv);
                        }
                    }
                    bRepl++;
                }
                else if (command == "eTuTruoc" || command == "eTuSau")
                {
                    // "eTuSau eBoQua" is the only two-token opener, and it turns on silent group
                    // failure for this block.
                    boQuaNhomThieu = command == "eTuSau" && tokens.Count == 2 && tokens[1] == "eBoQua";
                    if (!boQuaNhomThieu) Arity(1);
                    if (pUngVien != "" || cmd != null) throw new InvalidDataException("Khối eTuTruoc/eTuSau phải nằm ngoài khối khác");
                    // Opening a block drops resolved and deferred groups; khoiDau keys canNhom for
                    // this block.
                    pUngVien = command; groups.Clear(); groupMayNoiLoi.Clear(); khoiDau = lineNumber;
                }
                else if (command == "eBatTruoc" || command == "eBatSau")
                {
                    Arity(1);
                    // eBatTruoc must close eTuTruoc and eBatSau must close eTuSau, and neither may
                    // appear inside an eDieuChinh section.
                    if (pUngVien != command.Replace("eBat", "eTu") || cmd != null) throw new InvalidDataException("Đóng khối không khớp");
                    // Maps built in this block are kept unless the group that placed them went
                    // missing after they were built.
                    out0.AddRange(pends.Where(x => !missingGroups.Contains(x.MapKey)).Select(x => x.Map));
                    // The running total, the missing set and the eBoQua flag are reset at close,
                    // not at open.
                    pends.Clear(); pUngVien = ""; groups.Clear(); groupMayNoiLoi.Clear(); candidateOffsetsTotal = 0; missingGroups.Clear(); boQuaNhomThieu = false;
                }
                else if (command == "eThongBao") { Arity(2); if (cmd != null) throw new InvalidDataException("eThongBao phải ngoài eDieuChinh...eCanhLe"); loiNhan.Add(tokens[1]); }
                else if (command == "eDat") { if (cmd != null) throw new InvalidDataException("eDat phải ngoài eDieuChinh...eCanhLe"); }
                else if (command == "eTimNhom")
                {
                    // eTimNhom takes a name, type, address, range, tolerance percentage and value
                    // pattern.
                    Arity(7);
                    if (pUngVien == "" || cmd != null) throw new InvalidDataException("Lệnh tìm phải trong khối eTuTruoc/eTuSau, ngoài eDieuChinh...eCanhLe");
                    var viTri = Num(tokens[3]);
                    // A deferred group takes the new line as one more filter, and fails only when
                    // no offset in its window passes all its lines.
                    if (groupMayNoiLoi.TryGetValue(tokens[1], out var expr))
                    {
                        expr.Dong.Add((tokens, viTri));
                        if (LeftoverCandidates(expr, 1).Count == 0) GroupFail(tokens[1], "Nhóm không còn vị trí: '" + tokens[1] + "'");
                        continue;
                    }
                    groups.TryGetValue(tokens[1], out var oldGroup);
                    // A group searched before passes its offsets for rechecking, and a missing
                    // group passes an empty list. A new group passes null, which is also the only
                    // case that sets allowNull.
                    IReadOnlyList<long>? ungVienCu = !missingGroups.Contains(tokens[1]) ? oldGroup.Offsets : Array.Empty<long>();
                    var candidateBlocks = TimViTri(tokens, image, viTri, ungVienCu, dungSaiMoi, replaceTokens.Contains(lineNumber), ungVienCu == null);
                    // A first search that would push the block total past its limit is deferred as
                    // well.
                    if (candidateBlocks != null && ungVienCu == null && candidateOffsetsTotal + candidateBlocks.Count > (coDungSaiScript ? MaxCandidateOffsetsPerBlockTolerance : MaxCandidateOffsetsPerBlock))
                        candidateBlocks = null;
                    if (candidateBlocks == null)
                    {
                        long doLech = Num(tokens[4]);
                        // Window of offsets relative to viTri, clipped to the image: viTri 0x100
                        // with range 0x1000 in a 0x10000-byte image gives Tu = -0x100 and Den =
                        // 0x1000.
                        var ex = new NhomLuoi { Start = viTri, Tu = -Math.Min(doLech, viTri), Den = Math.Min(doLech, working.Length - 1L - viTri) };
                        ex.Dong.Add((tokens, viTri));
                        groupMayNoiLoi[tokens[1]] = ex;
                        continue;
                    }
                    // With no match left the group fails; in an eBoQua block it becomes missing.
                    if (candidateBlocks.Count == 0) { GroupFail(tokens[1], "Nhóm không còn vị trí: '" + tokens[1] + "'"); continue; }
                    if (missingGroups.Contains(tokens[1])) continue;
                    CommitGroupCandidates(tokens[1], candidateBlocks, oldGroup, viTri);
                }
                else if (command == "eTimLuoi" || command == "eTimLuoiTen")
                {
                    // eTimLuoi/eTimLuoiTen take a name, an address kind, a distance and a map key.
                    Arity(5);
                    if (pUngVien == "" || cmd != null) throw new InvalidDataException("Lệnh tìm phải trong khối eTuTruoc/eTuSau, ngoài eDieuChinh...eCanhLe");
                    if (tokens[2] is not ("eTatCaNhao" or "eChiPhiaTruoc" or "eChiPhiaSau")) throw new InvalidDataException("Nếu eTimLuoi_X_Y: Y phải là eTatCaNhao|eChiPhiaTruoc|eChiPhiaSau");
                    long khoang = Num(tokens[3]);
                    if (khoang < 0 || khoang > uint.MaxValue) throw new InvalidDataException("Khoảng eCachX, eCachY phải nằm trong uint32");
                    // Inside an eBoQua block an unknown map makes the group missing instead of
                    // raising an error.
                    var search = ProjectMapLookup(command == "eTimLuoi" ? projectIdName : projectName, tokens[4], boQuaNhomThieu);
                    if (search == null) { GroupFail(tokens[1], "Bản đồ '" + tokens[4] + "' không thấy trong project này"); continue; }
                    OlsAxis? x; OlsAxis? y;
                    // Type 5 maps have their axes swapped, matching the swap TaoBanDo makes for
                    // that type.
                    if (search.Type != 5) { x = search.X; y = search.Y; }
                    else { x = search.Y; y = search.X; }
                    // eTatCaNhao takes the map address. eChiPhiaTruoc and eChiPhiaSau take the X
                    // or Y axis address, and only when that axis has Nhung false and a positive
                    // Elem.
                    long? rawFrom = tokens[2] == "eTatCaNhao" ? (long)search.Addr : tokens[2] == "eChiPhiaTruoc" && x is { Nhung: false, Elem: > 0 } ? (long)x.Addr : tokens[2] == "eChiPhiaSau" && y is { Nhung: false, Elem: > 0 } ? (long)y.Addr : null;
                    if (rawFrom == null) { GroupFail(tokens[1], "Bản đồ '" + tokens[4] + "' không có địa chỉ hợp lệ cho '" + tokens[2] + "'"); continue; }
                    if (rawFrom.Value >= image.Length) throw new InvalidDataException("Khoảng eCachX, eCachY phải nằm trong uint32");
                    // The group's offset is the chosen address minus the distance: 0x5000 - 0x20
                    // gives 0x4FE0.
                    var candidate = rawFrom.Value - khoang;
                    // A deferred group must accept this offset on all its lines, and a resolved
                    // group must already contain it. Otherwise the offset becomes the group's only
                    // one.
                    if (groupMayNoiLoi.TryGetValue(tokens[1], out var expression))
                    {
                        groupMayNoiLoi.Remove(tokens[1]);
                        if (GroupLeftoverOffsets(expression, new List<long> { candidate }).Count == 0) GroupFail(tokens[1], "eTimLuoi đổi vị trí ngoài tập nhóm: '" + tokens[1] + "'");
                        else if (!missingGroups.Contains(tokens[1])) CommitGroupCandidates(tokens[1], new List<long> { candidate }, (new List<long>(), expression.Start), khoang);
                    }
                    else if (groups.TryGetValue(tokens[1], out var ready) && !ready.Offsets.Contains(candidate)) GroupFail(tokens[1], "eTimLuoi đổi vị trí ngoài tập nhóm: '" + tokens[1] + "'");
                    else if (!missingGroups.Contains(tokens[1]))
                        CommitGroupCandidates(tokens[1], new List<long> { candidate }, ready, khoang);
                }
                else if (command == "eKichThuocBang")
                {
                    // eKichThuocBang takes columns, rows and a map IdName; a missing or duplicate
                    // map always throws here.
                    Arity(4);
                    if (pUngVien != "eTuTruoc") throw new InvalidDataException("eKichThuocBang phải nằm trong khối eTuTruoc");
                    var bang = ProjectMapLookup(projectIdName, tokens[3])!;
                    // Type 5 maps are compared with rows and columns swapped.
                    var (cot, hang) = bang.Type != 5 ? (bang.Cols, bang.Rows) : (bang.Rows, bang.Cols);
                    var soCot = Num(tokens[1]); var soHang = Num(tokens[2]);
                    if (soCot < 1 || soHang < 1) throw new InvalidDataException("eDatMatChieuNgang, eDatMatChieuDung must be positive");
                    if (cot != soCot || hang != soHang) throw new InvalidDataException("Bản đồ '" + tokens[3] + "' có kích thước khác eKichThuocBang");
                }
                else if (command == "eSoDong")
                {
                    Arity(2);
                    // canNhom gives this group a need of at least 2, so a second candidate
                    // survives resolution and DoLechDuyNhat can detect the ambiguity.
                    ResolveNamedGroup(tokens[1]);
                    if (pUngVien == "" || cmd != null || !groups.ContainsKey(tokens[1]) && !missingGroups.Contains(tokens[1])) throw new InvalidDataException("eSoDong phải trong khối, ngoài eDieuChinh...eCanhLe, và khớp nhóm");
                    // Missing groups pass without a check.
                    if (!groups.TryGetValue(tokens[1], out var adjustGroup)) continue;
                    DoLechDuyNhat(tokens[1], adjustGroup.Offsets);
                }
                else if (command == "eDieuChinh")
                {
                    Arity(2);
                    ResolveNamedGroup(tokens[1]);
                    pGroupSilent = missingGroups.Contains(tokens[1]);
                    if (pUngVien != "eTuSau" || cmd != null || !groups.TryGetValue(tokens[1], out var adjGrp) && !pGroupSilent) throw new InvalidDataException("eDieuChinh phải trong eTuSau ngoài eDieuChinh...eCanhLe; nhóm phải tìm được");
                    // The section's maps are placed relative to the group's nearest offset; a
                    // missing group uses 0 and builds nothing.
                    pDieuChinh = tokens[1]; pDoLechNhom = pGroupSilent ? 0 : DoLechGanNhat(adjGrp.Offsets); cmd = new(StringComparer.Ordinal);
                }
                else if (command == "eCachSou")
                {
                    Arity(3);
                    // Each key may be set once per section.
                    if (cmd == null || !cmd.TryAdd(tokens[1], tokens[2])) throw new InvalidDataException("eCachSou phải trong eDieuChinh...eCanhLe và không lặp khóa");
                }
                else if (command == "eCanhLe")
                {
                    Arity(1);
                    if (cmd == null) throw new InvalidDataException("eCanhLe phải sau eDieuChinh");
                    if (!pGroupSilent)
                    {
                        // TaoBanDo reads the working image, so axis values read from the file
                        // include earlier replacements of this run.
                        pends.Add((pDieuChinh!, TaoBanDo(cmd, working, pDoLechNhom)));
                    }
                    cmd = null;
                    // Kept and pending maps together may not exceed 10,000.
                    if (out0.Count + pends.Count > 10000) throw new InvalidDataException("Quá 10.000 bản đồ");
                }
                else throw new InvalidDataException("Lệnh không hỗ trợ '" + command + "'");
            }
            catch (ScriptStopException preview) when (replaceMode != null && pUngVien == "eTuSau" && cmd == null)
            {
                // A group failure in a replace run, inside an eTuSau block and outside a section,
                // ends the run early. The writes made so far are kept, and the message goes to
                // Stopped.
                notice = RememberPreviewStop("Dòng " + lineNumber + ": " + preview.Message);
                break;
            }
            catch (Exception ex) when (ex is InvalidDataException or ScriptStopException or FormatException or OverflowException) { throw new InvalidDataException(RememberPreviewStop("Dòng " + lineNumber + ": " + ex.Message), ex); }
        }
        // A block or section left open is an error unless the run stopped early.
        if (notice == null && (pUngVien != "" || cmd != null)) throw new InvalidDataException(RememberPreviewStop("Thiếu lệnh đóng khối"));
        // A run must produce something: a map, a silently skipped group or an executed replace.
        if (notice == null && out0.Count == 0 && soNhomThieu == 0 && bRepl == 0) throw new InvalidDataException(RememberPreviewStop(replaceMode == null ? "Script không tạo map" : "Chưa có dòng '" + replaceMode + "' để thay"));
        // Counts bytes that differ from the original image; the count stays 0 in preview.
        var diff = 0; if (replaceMode != null) for (int bPos = 0; bPos < working.Length; bPos++) if (working[bPos] != image[bPos]) diff++;
        return new ScriptPlan { Maps = out0, SkippedSearchGroups = soNhomThieu, RequiresHexdump = hexdump, RequiresMap = map, RequiredMapSize = required, Result = replaceMode == null ? null : working, ChangedBytes = diff, ReplaceCommands = bRepl, Messages = loiNhan, Stopped = notice };
    }
    /// <summary>
    /// Splits a line into tokens on whitespace; "//" outside quotes ends the line, and "ab//c"
    /// yields "ab". Quoted tokens may hold spaces, and \" for a quote; other backslashes stay as
    /// written. eThongBao "a \"b\"" // x gives the tokens eThongBao and a "b".
    /// </summary>
    private static List<string> Tokens(string line)
    {
        var text = line;
        bool MatchAt(int at) => at + 1 < text.Length && text[at] == '/' && text[at + 1] == '/';
        var list = new List<string>(); int i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            if (MatchAt(i)) break;
            if (text[i] == '"')
            {
                var sb = new StringBuilder(); i++;
                while (i < text.Length && text[i] != '"') { if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i += 2; } else sb.Append(text[i++]); }
                if (i == text.Length) throw new InvalidDataException("Thiếu dấu đóng ngoặc kép");
                // A closing quote must be followed by whitespace, "//" or the end of the line.
                i++; list.Add(sb.ToString()); if (i < text.Length && !char.IsWhiteSpace(text[i]) && !MatchAt(i)) throw new InvalidDataException("Token quoted phải cách token sau bằng khoảng trắng");
            }
            else { var st = i; while (i < text.Length && !char.IsWhiteSpace(text[i]) && !MatchAt(i)) i++; list.Add(text.Substring(st, i - st)); }
        }
        return list;
    }
    /// <summary>
    /// Integer from text: "7", "0x1F" and "3.0" give 7, 31 and 3, while "2.5" is rejected.
    /// </summary>
    private static long D(string value)
    {
        if (value.IndexOf('.') >= 0)
        {
            if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)) throw new InvalidDataException("Số không hợp lệ: '" + value + "'");
            if (d != decimal.Truncate(d)) throw new InvalidDataException("Số '" + value + "' phải là số nguyên");
            return (long)d;
        }
        return Num(value);
    }

    /// <summary>
    /// Hexadecimal after a 0x or 0X prefix, otherwise decimal in the invariant culture. Bad text
    /// throws FormatException or OverflowException, which Prepare wraps with the line number.
    /// </summary>
    private static long Num(string value) => value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.Parse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : long.Parse(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Data organisation code for each type token; 6 and 7 are the two float types and 9 is the bit
    /// type.
    /// </summary>
    private static uint Type(string kieu) => kieu switch { "uint8" => 1, "int16" => 2, "uint16" => 3, "int32" => 4, "uint32" => 5, "eBit_LoHi" => 6, "ebit_eo_VMAX" => 7, "her_8_bit" => 9, _ => throw new InvalidDataException("eKieuDuLieu nhận uint8/uint16/uint32/int16/int32/eBit_LoHi/ebit_eo_VMAX/her_8_bit") };
    /// <summary>
    /// Element size in bytes from that code: 1 for uint8, 2 for the 16-bit codes, and 4 for every
    /// code above 3.
    /// </summary>
    private static uint Element(uint Code) => Code == 1 ? 1u : Code > 3 ? 4u : 2u;
    /// <summary>
    /// Builds one map definition from an eDieuChinh section's keys, with its addresses shifted by
    /// the group offset. Unknown keys, non-default compatibility keys and out-of-range sizes or
    /// addresses are rejected. An axis comes from labels if present, else from values read from the
    /// image, else from a computed index axis.
    /// </summary>
    private static ScriptMap TaoBanDo(Dictionary<string, string> p, byte[] image, long mapOffset)
    {
        var allowed = new HashSet<string>(new[] { "eName", "eIdName", "eKieu", "eThuMuc", "eArray_X", "eNhanCot", "eKieuDuLieu", "eCoDau", "eNghichDao", "eDelta", "ePhanTram", "eBoHeSo", "eLoBao", "eThemHien", "eThemBenPhai", "eLike", "ePrecision", "eComment", "eBoQuaSauODau", "eEndian", "eDesc", "eUnit", "eFactor", "eOffset", "eSo", "eDiaChi" });
        foreach (var key in p.Keys)
            if (!allowed.Contains(key) && (!key.StartsWith("eTruc_X.", StringComparison.Ordinal) && !key.StartsWith("eTruc_Y.", StringComparison.Ordinal) || !AXIS_PROPERTIES.Contains(key[8..]) && !int.TryParse(key.AsSpan(8), NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                throw new InvalidDataException("Không hỗ trợ khóa '" + key + "'");
        // These keys may be given only with their default values.
        if (I("eBoQuaSauODau", "0") != 0 || I("eEndian", "0") != 0 || I("eLike", "10") != 10 || Bool01("eLoBao") || N("eSo", "0") != 0)
            throw new InvalidDataException("Tương thích bắt buộc: eBoQuaSauODau=0; eEndian=0; eLike=10; eLoBao=0; eSo=0");
        var type = Type(Need("eKieuDuLieu"));
        // Elem is 1 for bit maps, although Element would give 4 for code 9. Be is set for int16,
        // int32 and eBit_LoHi, and Float for the two float types.
        var m = new OlsMap
        {
            Name = Need("eName"), IdName = Need("eIdName", ""), Desc = Need("eDesc", ""),
            Unit = Need("eUnit", ""), Comment = Need("eComment", ""), Addr = Addr("eDiaChi"),
            Cols = I("eThemHien", "1"), Rows = I("eThemBenPhai", "1"),
            Elem = (int)(type == 9 ? 1 : Element(type)), DataOrg = type, Be = type is 2 or 4 or 6, Float = type is 6 or 7,
            Bit = type == 9,
            Type = Need("eKieu") switch { "vector" => 2u, "array" => 3u, "value" => 4u, "map" => 5u, _ => throw new InvalidDataException("Need eKieu vector|array|value|map") },
            ViewMode = Need("eArray_X", "array") switch { "array" => 1, "text" => 2, "wide_text" => 3, _ => throw new InvalidDataException("Need eArray_X array|text|wide_text") },
            RightSide = Need("eNhanCot", "0") switch { "0" => 0u, "1" => 1u, "array" => 2u, "text" => 3u, _ => throw new InvalidDataException("eNhanCot nhận 0|1|array|text") },
            Signed = Bool01("eCoDau"), NghichDao = Bool01("eNghichDao"), Delta = Bool01("eDelta"), PhanTram = Bool01("ePhanTram"), BoHeSo = Bool01("eBoHeSo"),
            Factor = N("eFactor", "1"), Offset = N("eOffset", "0"), Precision = I("ePrecision", "0")
        };
        // Bytes covered: bit maps need ceil(cells / 8), others cells × element size. A 16 × 8
        // uint16 map covers 256 bytes.
        long rawCells = m.Bit ? ((long)m.Cols * m.Rows + 7) / 8 : (long)m.Cols * m.Rows * m.Elem;
        // The whole map must lie inside the image, that is Addr ≤ image.Length - rawCells.
        if (m.Name.Length == 0 || m.Cols < 1 || m.Rows < 1 || m.Cols > 10000 || m.Rows > 10000 || rawCells > 16 * 1024 * 1024 || (long)m.Addr > image.Length - rawCells || m.Factor == 0 || m.Precision is < -1 or > 8)
            throw new InvalidDataException("Thông số map không hợp lệ");
        if (m.NghichDao && (m.Float || m.Bit || m.Offset != 0)) throw new InvalidDataException("eNghichDao chỉ áp dụng key value/array/text không tự tách bit");
        // EndAddr is one past the last byte of the map.
        m.EndAddr = checked((uint)(m.Addr + rawCells));
        var prefix = "eTruc_X."; var other = "eTruc_Y.";
        // Type 5 swaps the column and row counts and the axis prefix that describes each, and sets
        // ColumnDir.
        if (m.Type == 5) { (m.Cols, m.Rows) = (m.Rows, m.Cols); (prefix, other) = (other, prefix); m.ColumnDir = true; }
        m.NhanCot = Labels(prefix, m.Cols); m.NhanHang = Labels(other, m.Rows);
        // Without labels an axis may be read from the file; without either, a computed index axis
        // may be used.
        if (m.NhanCot.Length == 0) m.X = FileAxis(prefix, m.Cols);
        else { m.TenTrucNhanCot = Need(prefix + "eName", ""); m.DonViTrucNhanCot = Need(prefix + "eDonVi", ""); }
        if (m.NhanHang.Length == 0) m.Y = FileAxis(other, m.Rows);
        else { m.TenTrucNhanHang = Need(other + "eName", ""); m.DonViTrucNhanHang = Need(other + "eDonVi", ""); }
        if (m.NhanCot.Length == 0 && m.X == null) m.SoThuTuCot = Axis(prefix, m.Cols);
        if (m.NhanHang.Length == 0 && m.Y == null) m.SoThuTuHang = Axis(other, m.Rows);
        // Mirroring comes from the axis, or for labelled axes from eLaXuoiNguoc.
        m.GuongCot = (m.X ?? m.SoThuTuCot)?.Guong == true || (m.NhanCot.Length != 0 && Bool01(prefix + "eLaXuoiNguoc"));
        m.GuongHang = (m.Y ?? m.SoThuTuHang)?.Guong == true || (m.NhanHang.Length != 0 && Bool01(other + "eLaXuoiNguoc"));
        return new ScriptMap { Map = m, Folder = Need("eThuMuc", "Changed_Maps") };

        // Returns the key's value, or the fallback; with no fallback the key is required.
        string Need(string key, string? fallback = null) => p.TryGetValue(key, out var v) ? v : fallback ?? throw new InvalidDataException("Chưa được đặt: '" + key + "'");
        // Adds the group offset to a uint32 address; a sum above the uint32 range throws
        // OverflowException.
        uint Addr(string key) { var v = Num(Need(key)); if (v is < 0 or > uint.MaxValue) throw new InvalidDataException("Phải là địa chỉ uint32: '" + key + "'"); return checked((uint)(v + mapOffset)); }
        int I(string key, string fallback) => checked((int)Num(Need(key, fallback)));
        // Accepts a comma as decimal point, so "0,5" reads as 0.5; non-finite values are rejected.
        double N(string key, string fallback) => double.TryParse(Need(key, fallback).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : throw new InvalidDataException("Không phải số: '" + key + "'");
        // Accepts only "0" or "1", defaulting to false.
        bool Bool01(string key) => Need(key, "0") switch { "0" => false, "1" => true, _ => throw new InvalidDataException("Chỉ nhận 0/1: '" + key + "'") };
        // Labels apply when the axis type is "nhan". Each numbered key fills its slot, and each
        // slot from 0 to count-1 may be filled once; numbered keys without that type are rejected.
        string[] Labels(string labelPrefix, int count)
        {
            var array = Need(labelPrefix + "eKieuDuLieu", "") == "nhan";
            var list = array ? new string[count] : Array.Empty<string>();
            foreach (var (key, value) in p)
                if (key.StartsWith(labelPrefix, StringComparison.Ordinal) && int.TryParse(key.AsSpan(labelPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var i))
                {
                    if (!array || i >= count || list[i] != null) throw new InvalidDataException("Nhãn trùng hoặc vượt số ô: '" + key + "'");
                    list[i] = value;
                }
            if (!array) return list;
            var huong = Need(labelPrefix + "eCoHuong", "1");
            // Labelled axes need at least two slots, all filled, an eCoHuong of 1, -1 or nhan, and
            // at least one non-empty label.
            if (count < 2 || huong is not ("1" or "-1" or "nhan") || list.Any(s => s == null) || list.All(string.IsNullOrEmpty)) throw new InvalidDataException("Nhãn '" + labelPrefix.TrimEnd('.') + "' cần eCoHuong hợp lệ và có nhãn");
            if (Bool01(labelPrefix + "eLaXuoiNguoc")) Array.Reverse(list);
            return list;
        }
        // Computed axis, built only when count ≥ 2 and eCoHuong is 1. It returns null when every
        // setting has its default, so no axis is attached.
        OlsAxis? Axis(string axisPrefix, int count)
        {
            if (count < 2 || Need(axisPrefix + "eCoHuong", "1") != "1") return null;
            var axis = new TrucOlsGhi { Ten = Need(axisPrefix + "eName", ""), DonVi = Need(axisPrefix + "eDonVi", ""), HeSo = N(axisPrefix + "eHeSo", "1"), DoDoi = N(axisPrefix + "eDoDoi", "0"), NguocChieu = Bool01(axisPrefix + "eLaXuoiNguoc"), Precision = I(axisPrefix + "ePrecision", "-1") };
            if (axis.HeSo == 0 || axis.Precision is < -1 or > 8) throw new InvalidDataException("Trục có hệ số hoặc số lẻ ngoài phạm vi: '" + axisPrefix.TrimEnd('.') + "'");
            if (axis.Ten.Length == 0 && axis.DonVi.Length == 0 && axis.HeSo == 1 && axis.DoDoi == 0 && !axis.NguocChieu && axis.Precision == -1) return null;
            var r = Ols.TrucSoThuTu(axis, count); if (r.Values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Trục có giá trị không tính được: '" + axisPrefix.TrimEnd('.') + "'");
            return r;
        }
        // Reads an axis from the image when eCoHuong is 2 to 5, mapped to source codes 1, 2, 3 and
        // 5; "1" means no file axis.
        OlsAxis? FileAxis(string axisPrefix, int count)
        {
            var nguon = Need(axisPrefix + "eCoHuong", "1");
            if (nguon == "1") return null; var Code = nguon is "2" ? 1u : nguon is "3" ? 2u : nguon is "4" ? 3u : nguon is "5" ? 5u : throw new InvalidDataException("eCoHuong của '" + axisPrefix + "' chỉ nhận 1..5");
            var ny = Num(Need(axisPrefix + "ePhanTuKhong", "-1"));
            var size = I(axisPrefix + "eKichThuocPhanTu", "0");
            // ePhanTuKhong may only be -1 or 4294967295, and the other keys checked here must keep
            // their defaults.
            if (count < 2 || size < 0 || size > 1024 || I(axisPrefix + "eLike", "10") != 10 || Bool01(axisPrefix + "eNghichDao") || N(axisPrefix + "eDoDocButDem", "0") != 0 || ny is not (-1 or uint.MaxValue)) throw new InvalidDataException("Trục nguồn có giá trị không hợp lệ: '" + axisPrefix.TrimEnd('.') + "'");
            var kieu = Type(Need(axisPrefix + "eKieuDuLieu"));
            var raw = new TrucOlsGhi { Nguon = Code, DiaChi = Addr(axisPrefix + "eAddr"), ToChuc = kieu, CoO = Element(kieu), Ten = Need(axisPrefix + "eName", ""), DonVi = Need(axisPrefix + "eDonVi", ""), HeSo = N(axisPrefix + "eHeSo", "1"), DoDoi = N(axisPrefix + "eDoDoi", "0"), CoDau = Bool01(axisPrefix + "eCoDau"), NguocChieu = Bool01(axisPrefix + "eLaXuoiNguoc"), Precision = I(axisPrefix + "ePrecision", "0"), BoQua = I(axisPrefix + "eBoQuaSauODau", "0") };
            if (raw.HeSo == 0 || raw.Precision is < -1 or > 8) throw new InvalidDataException("Trục có hệ số hoặc số lẻ ngoài phạm vi: '" + axisPrefix.TrimEnd('.') + "'");
            var r = Ols.TrucTuBanGhi(raw, count, image, 0); if (r == null || r.Values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Đọc trục từ map gốc bị tràn dữ liệu: '" + axisPrefix.TrimEnd('.') + "'");
            return r;
        }
    }

    /// <summary>
    /// Reads a script file of at most 2 MiB and decodes it. A UTF-16 byte order mark selects little
    /// or big endian and is dropped. Otherwise the bytes are decoded as strict UTF-8, falling back
    /// to code page 1252 when they are not valid UTF-8. A UTF-8 byte order mark stays in the text
    /// as U+FEFF, which the parsers above trim.
    /// </summary>
    public static string ReadText(string path)
    {
        var data = TepDuAn.DocTepGioiHan(path, 2 * 1024 * 1024, "script");
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return new UnicodeEncoding(false, true, true).GetString(data, 2, data.Length - 2);
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return new UnicodeEncoding(true, true, true).GetString(data, 2, data.Length - 2);
        try { return new UTF8Encoding(false, true).GetString(data); }
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252).GetString(data); }
    }

    /// <summary>
    /// Deferred group state. Start is the first search's address, Tu and Den bound the offsets
    /// relative to it, and Dong lists every eTimNhom line of the group with its own address.
    /// </summary>
    private sealed class NhomLuoi
    {
        public long Start, Tu, Den;
        public readonly List<(List<string> T, long StartPos)> Dong = new();
    }
}
