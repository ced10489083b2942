/*
 * Turns two outside definition formats into OlsMap entries collected in a DefinitionImportResult,
 * checking each address range against the loaded image before the entry is accepted. The XDF path
 * loads XML with DTDs off and folds the header base offset and the caller's cpuBase into one
 * delta. It then decodes each table or constant for element width, byte order, sign, strides, axes
 * and an affine MATH formula, which the nested Affine parser evaluates. The E2M path needs an
 * already open Cummins calibration whose header tags match the file; it reads the segment table
 * out of the calibration bytes and maps each parameter's segment and offset to an image offset. A
 * fault in the file as a whole throws, while a fault in one entry is caught and listed in Rejected
 * under that entry's name.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using SolbeVel.DinhDang;

namespace SolbeVel.Map
{
    /// <summary>
    /// Import map definitions from third-party formats: TunerPro-style XDF and E2M parameter lists.
    /// </summary>
    static class DefinitionImport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------ detection

        /// <summary>TunerPro definition: namespaced XML.</summary>
        internal static bool LooksXdf(string path)
        {
            // An IOException from opening or reading yields false instead of propagating.
            try
            {
                using (var r = new StreamReader(path))
                {
                    // Only the header can declare it.
                    var head = new char[4096];
                    // Read returns how many chars it actually filled, and only that many are
                    // searched. A file shorter than 4096 chars is therefore handled, and a marker
                    // that starts past the first 4096 chars is not found.
                    return new string(head, 0, r.Read(head, 0, head.Length)).Contains("<XDF",
                        System.StringComparison.Ordinal);
                }
            }
            catch (IOException) { return false; }
        }

        // ------------------------------------------------------------------ XDF

        static long Num(string? s)
        {
            // Null becomes empty, which long.Parse rejects with FormatException. A 0x or 0X prefix
            // selects hex, so "0x1F" and "31" both give 31.
            s = (s ?? "").Trim();
            return s.StartsWith("0X", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(s[2..], NumberStyles.HexNumber, Inv)
                : long.Parse(s, Inv);
        }

        /// <summary>
        /// A missing element or attribute yields def. A present value outside int range throws
        /// OverflowException from the checked cast, and the per-entry catch in Xdf turns that into
        /// a rejection.
        /// </summary>
        static int Int(XElement? e, string name, int def)
            => e?.Attribute(name) is { } a ? checked((int)Num(a.Value)) : def;

        /// <summary>
        /// A null argument reaches double.Parse and throws ArgumentNullException; the invariant
        /// culture keeps '.' as the decimal point.
        /// </summary>
        static double Dbl(string? s) => double.Parse(s!, NumberStyles.Float, Inv);

        /// <summary>
        /// Accepts only a non-empty range lying wholly inside the image: for a 0x10000-byte image,
        /// a=0xFFF0 with len=0x10 passes (end 0x10000), but len=0x11 throws. The uint check keeps
        /// the later (uint) casts of the address lossless.
        /// </summary>
        static void Bounds(long a, long len, int image)
        {
            if (a < 0 || len < 1 || a > uint.MaxValue || len > image || a + len > image)
                throw new InvalidDataException("Địa chỉ vượt ngoài ảnh");
        }

        /// <summary>
        /// <c>cpuBase</c> is subtracted from every XDF address (after the header's base offset) to
        /// reach the offset inside the image.
        /// </summary>
        internal static DefinitionImportResult Xdf(string path, byte[] image, long cpuBase)
        {
            // The 32 MiB size check and the matching MaxCharactersInDocument bound the input
            // before and during parsing; DTDs are prohibited and no resolver is set, so no
            // external content is fetched.
            var fi = new FileInfo(path);
            if (fi.Length > 32L << 20) throw new InvalidDataException("XDF quá lớn");
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L << 20,
            };
            using var rdr = XmlReader.Create(path, settings);
            var doc = XElement.Load(rdr);
            if (doc.Name.LocalName != "XDF") throw new InvalidDataException("Không phải file XDF");

            var header = doc.Element("header");
            var defaults = header?.Element("defaults");
            var baseOff = header?.Element("baseoffset");
            // The offset comes from baseoffset/@offset, else from the text of a header offset
            // element, else 0; a nonzero subtract attribute negates it.
            long offset = baseOff?.Attribute("offset") is { } o ? Num(o.Value)
                        : header?.Element("offset") is { } v ? Num(v.Value) : 0;
            if (Int(baseOff, "subtract", 0) != 0) offset = -offset;
            // delta turns every XDF address into an image offset in one addition: with offset 0
            // and cpuBase 0x80000000, an mmedaddress of 0x80001000 becomes 0x1000. An overflow
            // here throws outside the per-entry catch and so aborts the whole import.
            long delta = checked(offset - cpuBase);

            var res = new DefinitionImportResult();
            // Every root child whose name starts with XDF is visited; kinds other than XDFTABLE
            // and XDFCONSTANT end up in Rejected as unknown types.
            foreach (var m in doc.Elements().Where(e => e.Name.LocalName.StartsWith("XDF", StringComparison.Ordinal)
                                                        && e.Name.LocalName != "header"))
            {
                string name = m.Element("title")?.Value ?? m.Attribute("title")?.Value ?? "(không có tên)";
                try
                {
                    // The cap counts accepted maps only, so once 100000 are in, each later entry
                    // is rejected rather than the loop stopping.
                    if (res.Maps.Count >= 100000) throw new InvalidDataException("Quá 100000 bảng");
                    bool is3d = m.Name.LocalName == "XDFTABLE";
                    if (!is3d && m.Name.LocalName != "XDFCONSTANT") throw new InvalidDataException("Loại bảng không rõ: " + m.Name.LocalName);

                    // A table's data, scaling and units live on its z axis, while a constant
                    // carries them directly. SingleOrDefault throws InvalidOperationException when
                    // more than one z axis exists, and the catch below rejects the entry.
                    var axesOwner = is3d ? m.Elements("XDFAXIS").SingleOrDefault(a => a.Attribute("id")?.Value == "z") : m;
                    if (axesOwner == null) throw new InvalidDataException("Thiếu trục z");
                    var emb = axesOwner.Element("EMBEDDEDDATA");
                    var kind = elemBytes(emb, defaults);
                    // An explicit mmedcolcount or mmedrowcount wins. Otherwise the x or y axis
                    // indexcount is used, or 1 when that axis or count is absent; a constant is
                    // 1×1.
                    int cols = is3d ? Int(emb, "mmedcolcount", AxisCount(m, "x")) : 1;
                    int rows = is3d ? Int(emb, "mmedrowcount", AxisCount(m, "y")) : 1;
                    // Capping cells at 100000 keeps rows*cols*elem at most 400000, so the int
                    // products used for EndAddr cannot overflow.
                    if (cols < 1 || rows < 1 || (long)cols * rows > 100000) throw new InvalidDataException("Kích thước bảng không hợp lệ");
                    // A missing mmedaddress reaches Num as null and fails with FormatException,
                    // rejecting the entry.
                    long addr = checked(Num(emb?.Attribute("mmedaddress")?.Value) + delta);
                    // Strides are checked against cols because one row of the data holds cols
                    // elements.
                    CheckStride(emb, kind.elem, cols);
                    Bounds(addr, (long)rows * cols * kind.elem, image.Length);

                    var factor = ParseMath(axesOwner.Element("MATH"));

                    // EndAddr is exclusive: a 4×8 table of 2-byte cells at 0x1000 ends at 0x1040.
                    // Precision comes from decimalpl clamped to 0..8, defaulting to 2.
                    var om = new OlsMap
                    {
                        Name = name, IdName = m.Attribute("title")?.Value ?? name,
                        Desc = m.Element("description")?.Value ?? "",
                        Addr = (uint)addr, EndAddr = (uint)(addr + rows * cols * kind.elem),
                        Rows = rows, Cols = cols, Elem = kind.elem, Be = kind.be, Signed = kind.signed,
                        Factor = factor.Factor, Offset = factor.Offset,
                        Unit = axesOwner.Element("units")?.Value ?? "",
                        Precision = axesOwner.Element("decimalpl") is { } dp ? Math.Clamp((int)Num(dp.Value), 0, 8) : 2,
                    };
                    // Axes are read only for tables, and each must have as many entries as its
                    // matching dimension. A label-only axis leaves X or Y null and its labels go
                    // to NhanCot or NhanHang.
                    if (is3d)
                    {
                        om.X = Axis(m, "x", cols, delta, image, defaults, out var cc);
                        om.Y = Axis(m, "y", rows, delta, image, defaults, out var rc);
                        om.NhanCot = cc; om.NhanHang = rc;
                    }
                    res.Maps.Add(om);
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException or InvalidOperationException or ArgumentNullException)
                {
                    // Only the listed exception types are caught; any other exception escapes and
                    // ends the whole import.
                    res.Rejected.Add(name + ": " + ex.Message);
                }
            }
            res.Summary = "Đã nhập " + res.Maps.Count + " bảng, loại " + res.Rejected.Count
                        + ". CPU_BASE = 0x" + cpuBase.ToString("X", Inv) + ".";
            return res;
        }

        /// <summary>
        /// Returns the indexcount of the axis with the given id, or 1 when that axis or its
        /// indexcount is absent. Duplicate ids make SingleOrDefault throw
        /// InvalidOperationException.
        /// </summary>
        static int AxisCount(XElement table, string id)
        {
            var count = table.Elements("XDFAXIS").SingleOrDefault(a => a.Attribute("id")?.Value == id)?.Element("indexcount");
            return count == null ? 1 : checked((int)Num(count.Value));
        }

        static (int elem, bool be, bool signed) elemBytes(XElement? emb, XElement? header)
        {
            // The second parameter receives the defaults element from Xdf, which supplies the
            // fallback datasize, flags, endianness and signscheme.
            if (emb == null) throw new InvalidDataException("Thiếu EMBEDDEDDATA");
            // Width comes from the element's own mmedelementsizebits, else the defaults datasize,
            // else 8 bits; only 8, 16 and 32 are accepted, becoming 1, 2 or 4 bytes.
            int bits = Int(emb, "mmedelementsizebits", Int(header, "datasize", 8));
            int flags = Int(emb, "mmedtypeflags", 0);
            switch (bits)
            {
                case 8: case 16: case 32: break;
                default: throw new InvalidDataException("Chiều rộng phần tử không được hỗ trợ");
            }
            // Reject swap/compression/address flags instead of reading the wrong bytes.
            if ((flags & ~0x3) != 0 || Int(header, "flags", 0) != 0)
                throw new InvalidDataException("Cờ phần tử/header làm thay đổi cách đọc dữ liệu");
            // When the element has its own mmedtypeflags, bit 1 clear means big-endian and bit 0
            // set means signed. Otherwise endianness 0 on the defaults means big-endian, and a
            // nonzero signscheme means signed. For example, mmedelementsizebits=16 with
            // mmedtypeflags=0x1 gives (2, true, true).
            bool isFloat = emb.Attribute("mmedtypeflags") != null;
            bool be = isFloat ? (flags & 0x2) == 0 : Int(header, "endianness", 0) == 0;
            bool signed = isFloat ? (flags & 0x1) != 0 : Int(header, "signscheme", 0) != 0;
            return (bits / 8, be, signed);
        }

        /// <summary>Declared strides must match a tightly packed table of the element width.</summary>
        static void CheckStride(XElement? emb, int elem, int count)
        {
            // A stride of 0 means undeclared and passes. For 16 columns of 2-byte cells,
            // rowstridebits must be 0 or 256 and elementstridebits 0 or 16. Because && binds
            // tighter than ||, each stride is tested on its own.
            int elementStride = Int(emb, "elementstridebits", 0);
            int rowStride = Int(emb, "rowstridebits", 0);
            if (elementStride != 0 && elementStride != elem * 8 || rowStride != 0 && rowStride != count * elem * 8)
                throw new InvalidDataException("Chiều rộng phần tử không nhất quán");
        }

        static OlsAxis? Axis(XElement table, string id, int expectedCount, long delta, byte[] image,
                             XElement? header, out string[] categoryLabels)
        {
            // The out labels start empty so every return path leaves them set.
            categoryLabels = Array.Empty<string>();
            var ax = table.Elements("XDFAXIS").SingleOrDefault(e => e.Attribute("id")?.Value == id);
            // An absent axis is not an error; that dimension simply has no axis object.
            if (ax == null) return null;
            int count = AxisCount(table, id);
            if (count != expectedCount) throw new InvalidDataException("Số phần tử trục khác kích thước bảng");
            var emb = ax.Element("EMBEDDEDDATA");
            var scale = ParseMath(ax.Element("MATH"));
            var addrAttr = emb?.Attribute("mmedaddress");
            // With an address, axis values are read from the image under the same width,
            // byte-order, stride and bounds rules as the table data.
            if (addrAttr != null)
            {
                var kind = elemBytes(emb, header);
                CheckStride(emb!, kind.elem, count);
                long addr = checked(Num(addrAttr.Value) + delta);
                Bounds(addr, (long)count * kind.elem, image.Length);
                var axis = new OlsAxis
                {
                    Addr = (uint)addr, Count = count, Elem = kind.elem, Be = kind.be, Signed = kind.signed,
                    Factor = scale.Factor, Offset = scale.Offset, Unit = ax.Element("units")?.Value ?? "", DataSrc = 1,
                };
                Ols.FillAxis(axis, image, axis.Be);
                return axis;
            }
            // Without an address, LABEL children form a category axis. Each index must lie in
            // 0..count-1 and occur once, so with count 3 the indexes 0, 2, 2 are refused as a
            // duplicate.
            var labels = ax.Elements("LABEL").ToList();
            if (labels.Count > 0) // category axis: LABEL index=N value=S
            {
                categoryLabels = new string[count];
                foreach (var l in labels)
                {
                    int ix = Int(l, "index", -1);
                    // A label without a value attribute gets an empty string, which still counts
                    // as filled in the coverage check below.
                    if (ix < 0 || ix >= count || categoryLabels[ix] != null) throw new InvalidDataException("Nhãn trục lỗi");
                    categoryLabels[ix] = (string?)l.Attribute("value") ?? "";
                }
                // A sparse category list is refused rather than filled with empty labels.
                if (categoryLabels.Any(s => s == null)) throw new InvalidDataException("Nhãn trục chỉ phủ một phần");
                return null;
            }
            // An axis with neither an address nor labels is accepted only when it has a single
            // entry.
            if (count > 1) throw new InvalidDataException("Trục không có địa chỉ hoặc nhãn");
            return null;
        }

        /// <summary>Affine equation of a MATH element; only the plain X variable is accepted.</summary>
        static (double Factor, double Offset) ParseMath(XElement? math)
        {
            // No MATH element means raw values: factor 1, offset 0.
            if (math == null) return (1, 0);
            // Every VAR must have id X, no child elements and, if it is typed, the type address;
            // any other variable rejects the formula.
            if (math.Elements("VAR").Any(v => v.Attribute("id")?.Value != "X" || v.HasElements
                                              || v.Attribute("type") is { } t && t.Value != "address"))
                throw new InvalidDataException("Công thức tham chiếu biến không xác định");
            // A missing equation attribute defaults to X, giving (1, 0).
            return new Affine((string?)math.Attribute("equation") ?? "X").Parse();
        }

        // ------------------------------------------------------------------ E2M

        /// <summary>
        /// E2M parameter list for an open Cummins calibration. Each record names a segment and an
        /// offset inside it; the segment table itself is read from the calibration.
        /// </summary>
        internal static DefinitionImportResult E2m(string path, LoadedImage calibration)
        {
            // The loaded image must be a Cummins calibration whose FORMAT tag reads XCAL, because
            // segment addresses are resolved from its bytes.
            var cal = calibration?.Xcal as CumminsCal.Anh;
            if (cal == null || CumminsCal.ReadTag(cal.Header, "FORMAT") != "XCAL")
                throw new InvalidDataException("Cần mở file hiệu chuẩn Cummins trước khi nhập E2M");
            if (new FileInfo(path).Length > 32L << 20) throw new InvalidDataException("E2M quá lớn");

            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = new List<string>();
            bool inData = false;
            // Latin-1 maps each byte to one char, so no input is refused as invalid text.
            foreach (string line in File.ReadLines(path, System.Text.Encoding.Latin1))
            {
                // Any line starting with [ opens a section, and only [DATA] collects lines.
                // Outside it, and before the first section, key=value lines become tags; keys
                // ignore case and later duplicates overwrite earlier ones.
                if (line.StartsWith("[", StringComparison.Ordinal)) inData = line.Trim() == "[DATA]";
                else if (inData)
                {
                    if (lines.Count >= 100000) throw new InvalidDataException("Quá 100000 dòng");
                    lines.Add(line);
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 skips lines with no '=' and lines that start with one.
                    if (eq > 0) tags[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
            // All four identity tags must be present and equal, as exact strings, to the
            // calibration header's tags; otherwise the file is refused outright.
            foreach (var (key, tag) in new[] { ("ECM", "ECM_CODE"), ("PRODUCT", "PRODUCT_ID"), ("VERSION", "CAL_VERSION"), ("LAYOUT", "DATA_LAYOUT") })
            {
                if (!tags.TryGetValue(key, out var value) || value != CumminsCal.ReadTag(cal.Header, tag))
                    throw new InvalidDataException("Trường " + key + " không khớp với file hiệu chuẩn");
            }
            // LAYOUT is known to be present after the loop above, so this indexer cannot throw.
            if (tags["LAYOUT"] != "1") throw new InvalidDataException("Bố cục E2M không được hỗ trợ");

            // Text after the first ';' becomes the comment, and the rest is split on commas
            // without trimming, so "A,B ;note" yields the fields A and "B ".
            var records = lines.Select(line =>
            {
                int sc = line.IndexOf(';');
                return (Fields: (sc < 0 ? line : line[..sc]).Split(','), Comment: sc < 0 ? "" : line[(sc + 1)..]);
            }).ToList();
            // When no $SEGMENTS record has at least 17 fields, FirstOrDefault returns a default
            // tuple whose Fields is null, which is tested below.
            var table = records.FirstOrDefault(r => r.Fields.Length >= 17 && r.Fields[0] == "$SEGMENTS");

            // Reads four calibration bytes as a big-endian word, so bytes 00 00 01 02 give 0x102.
            // A negative ReadByte result marks an address outside the calibration data.
            uint Read32(uint address)
            {
                uint word = 0;
                for (int i = 0; i < 4; i++)
                {
                    int value = cal.ReadByte(checked(address + (uint)i));
                    if (value < 0) throw new InvalidDataException("Đọc ngoài dữ liệu hiệu chuẩn");
                    word = word << 8 | (byte)value;
                }
                return word;
            }

            if (table.Fields == null) throw new InvalidDataException("Thiếu bảng phân đoạn");
            uint tableAddr = uint.Parse(table.Fields[2], NumberStyles.HexNumber, Inv);
            // The table holds a 32-bit count at tableAddr, then count 8-byte descriptors (first
            // segment number, entry count), then the 8-byte (start, length) entries. The entries
            // are consumed in order across all descriptors.
            uint segCount = Read32(tableAddr);
            if (segCount < 1 || segCount > 20000) throw new InvalidDataException("Số phân đoạn không hợp lệ");
            // entries is the first byte after the descriptor block; with 2 segments and tableAddr
            // 0x100 it is 0x114.
            uint entries = checked(tableAddr + 4 + segCount * 8);
            uint used = 0;
            var segments = new Dictionary<uint, (uint Start, uint Length)>();
            for (uint s = 0; s < segCount; s++)
            {
                uint first = Read32(checked(tableAddr + 4 + s * 8));
                uint n = Read32(checked(tableAddr + 8 + s * 8));
                if (n < 1 || n > 5000 || used + n > 200000) throw new InvalidDataException("Kích thước phân đoạn không hợp lệ");
                // used keeps counting across descriptors. With descriptors (first 1, n 3) and
                // (first 10, n 1), entries 0-2 become segments 1, 2 and 3, and entry 3 becomes
                // segment 10.
                for (uint k = 0; k < n; k++, used++)
                {
                    uint start = Read32(checked(entries + used * 8));
                    uint length = Read32(checked(entries + used * 8 + 4));
                    // A zero length or a segment number defined twice aborts the whole import, as
                    // does every segment-table fault, since these checks sit outside the
                    // per-record try.
                    if (length == 0 || !segments.TryAdd(checked(first + k), (start, length)))
                        throw new InvalidDataException("Phân đoạn lỗi hoặc trùng");
                }
            }

            var res = new DefinitionImportResult();
            foreach (var (f, comment) in records)
            {
                // Short records and the segment-table record itself are skipped silently, not
                // rejected.
                if (f.Length < 17 || f[0] == "$SEGMENTS") continue;
                try
                {
                    // Field 4 is the segment number and field 3 the offset inside it, both in hex.
                    // Segment 0 is refused even if the table defined it.
                    uint segment = uint.Parse(f[4], NumberStyles.HexNumber, Inv);
                    uint within = uint.Parse(f[3], NumberStyles.HexNumber, Inv);
                    if (segment == 0 || !segments.TryGetValue(segment, out var span))
                        throw new InvalidDataException("Phân đoạn không tồn tại");
                    int size = int.Parse(f[7], Inv);
                    int dims = int.Parse(f[8], Inv);
                    if (size != 1 && size != 2 && size != 4) throw new InvalidDataException("Kích thước tham số không hợp lệ");
                    // The check is written as size > length - within so it cannot wrap. For
                    // example, with length 0x20, within 0x1E and size 4, the test 4 > 2 rejects
                    // the parameter.
                    if (within > span.Length || size > span.Length - within)
                        throw new InvalidDataException("Tham số vượt ngoài phân đoạn");
                    uint abs = checked(span.Start + within);
                    // The absolute address is made relative to BaseAddr and must then fall inside
                    // the loaded image as well as inside its segment.
                    long addr = (long)abs - (long)calibration.BaseAddr;
                    Bounds(addr, size, calibration.Image.Length);
                    // Each byte is also probed through ReadByte, so the parameter is refused if
                    // any of its bytes lies outside the calibration data.
                    for (uint ix = 0; ix < size; ix++)
                    {
                        if (cal.ReadByte(checked(abs + ix)) < 0) throw new InvalidDataException("Tham số nằm ngoài dữ liệu hiệu chuẩn");
                    }
                    // Fields 10 and 11 are the factor and offset, and field 9 is S for signed or U
                    // for unsigned. A factor of 0 would map every raw value to the same result, so
                    // it is refused like a non-finite number.
                    double factor = Dbl(f[10]);
                    double shift = Dbl(f[11]);
                    if (!double.IsFinite(factor) || factor == 0 || !double.IsFinite(shift) || f[9] != "S" && f[9] != "U")
                        throw new InvalidDataException("Hệ số hoặc kiểu dữ liệu không hợp lệ");
                    // For dims > 0 only the first element is imported, and the name and
                    // description say so. Values are taken as big-endian, a unit of "-" becomes
                    // empty, and precision is fixed at 3.
                    res.Maps.Add(new OlsMap
                    {
                        Name = f[0] + (dims > 0 ? " [0]" : ""), IdName = f[0],
                        Desc = comment + (dims > 0 ? " (chỉ phần tử đầu tiên)" : ""),
                        Addr = (uint)addr, EndAddr = (uint)(addr + size), Elem = size, Rows = 1, Cols = 1,
                        Be = true, Signed = f[9] == "S", Factor = factor, Offset = shift,
                        Unit = f[1] == "-" ? "" : f[1], Precision = 3,
                    });
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException)
                {
                    // f[0] exists here because the record has at least 17 fields.
                    res.Rejected.Add(f[0] + ": " + ex.Message);
                }
            }
            res.Summary = "Đã nhập " + res.Maps.Count + " tham số, loại " + res.Rejected.Count + ".";
            return res;
        }

        /// <summary>
        /// Precedence-correct evaluator for X, numeric literals, parentheses and + - * /.
        /// </summary>
        sealed class Affine
        {
            /// <summary>
            /// Each sub-expression is kept as a pair (slope, offset) meaning slope*X + offset, so
            /// the formula reduces to a single factor and offset. at is the shared read position
            /// that every rule advances.
            /// </summary>
            readonly string text;
            int at;
            /// <summary>
            /// The 512-char limit also bounds recursion depth, since each nesting level consumes at
            /// least one char.
            /// </summary>
            internal Affine(string text) { if (text.Length > 512) throw new InvalidDataException("Công thức quá dài"); this.text = text; }
            void S() { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }
            bool Eat(char c) { S(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }

            internal (double Factor, double Offset) Parse()
            {
                var r = Sum();
                S();
                // Leftover text is refused; for "X 2", parsing stops after X, so at falls short of
                // the end.
                if (at != text.Length || !double.IsFinite(r.slope) || !double.IsFinite(r.offset) || r.slope == 0)
                    throw new InvalidDataException("Công thức không đúng dạng y = slope*x + offset");
                return r;                                            // slope==0 is a constant axis: unusable
            }
            (double slope, double offset) Sum()
            {
                // + and - are left-associative and combine the pairs term by term, so X-40+2 gives
                // (1, -38).
                var l = Product();
                while (true)
                {
                    if (Eat('+')) { var r = Product(); l = (l.slope + r.slope, l.offset + r.offset); }
                    else if (Eat('-')) { var r = Product(); l = (l.slope - r.slope, l.offset - r.offset); }
                    else return l;
                }
            }
            (double slope, double offset) Product()
            {
                var l = Atom();
                while (true)
                {
                    if (Eat('*'))
                    {
                        var r = Atom();
                        // (a+bX)(c+dX) = ac + (ad+bc)X + bdX²: the quadratic term would be dropped. Refuse
                        // formulas that aren't affine.
                        if (l.slope != 0 && r.slope != 0) throw new InvalidDataException("Công thức có bậc hai");
                        // With one side constant this is plain scaling, so 0.5*(X-40) gives (0.5,
                        // -20).
                        l = (l.slope * r.offset + r.slope * l.offset, l.offset * r.offset);
                    }
                    else if (Eat('/'))
                    {
                        var r = Atom();
                        // Division is allowed only by a nonzero constant: X/4+1 gives (0.25, 1),
                        // while 1/X and X/0 are refused.
                        if (r.slope != 0 || r.offset == 0) throw new InvalidDataException("Chia cho biến hoặc 0");
                        l = (l.slope / r.offset, l.offset / r.offset);
                    }
                    else return l;
                }
            }
            (double slope, double offset) Atom()
            {
                // Unary signs recurse, so --X gives (1, 0). A parenthesised group is parsed as a
                // full sum and must be closed.
                if (Eat('+')) return Atom();
                if (Eat('-')) { var a = Atom(); return (-a.slope, -a.offset); }
                if (Eat('(')) { var r = Sum(); if (!Eat(')')) throw new InvalidDataException("Thiếu )"); return r; }
                S();
                // X is accepted in either case.
                if (at < text.Length && (text[at] is 'X' or 'x')) { at++; return (1, 0); }
                int s = at;
                while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.')) at++;
                // A literal is a run of digits and dots with an optional e/E exponent, and its
                // text is handed to Dbl. A run such as 1.2.3 therefore passes this scanner but
                // fails in Dbl with FormatException.
                if (at < text.Length && (text[at] is 'e' or 'E'))
                {
                    at++;
                    if (at < text.Length && (text[at] is '+' or '-')) at++;
                    while (at < text.Length && char.IsDigit(text[at])) at++;
                }
                // An empty run means an operand was required but missing, as in "X*" or "()".
                if (s == at) throw new InvalidDataException("Thiếu số hạng");
                return (0, Dbl(text[s..at]));
            }
        }
    }

    /// <summary>
    /// Plain holder of optional strings and a flag, whose only logic is Usable.
    /// </summary>
    public sealed class Fl2Info
    {
        public string? Package;
        public string? Inner, InnerName;
        public bool InnerIsCat;
        public string? Why;
        public string? Seal;
        public string? Extra;

        /// <summary>
        /// Usable needs both a non-null Inner and InnerIsCat set.
        /// </summary>
        public bool Usable => Inner != null && InnerIsCat;
    }
}
