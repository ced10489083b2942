using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeVel.Map;

/// <summary>
/// ASAP2 (ASAM MCD-2 MC, .a2l) definition reader. The CHARACTERISTICs of the first MODULE become
/// maps: RECORD_LAYOUT places values and axis points, COMPU_METHOD gives factor and offset,
/// MOD_COMMON the byte order and alignments, MOD_PAR's MEMORY_SEGMENTs the base address that maps
/// A2L addresses onto the image. FUNCTION/GROUP, COMPU_VTAB texts and limits are not read.
/// </summary>
internal static class A2l
{
    /// <summary>
    /// Parsing in the invariant culture keeps "1.5" meaning 1.5 whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// 256 MiB, checked against the file length before the text is read.
    /// </summary>
    const long MaxFile = 256L << 20;
    /// <summary>
    /// 1,048,576 cells per map.
    /// </summary>
    const int MaxCells = 1 << 20;

    /// <summary>Blocks whose contents are kept; all others (IF_DATA, A2ML, FUNCTION …) are only skipped.</summary>
    static readonly HashSet<string> Giu = new(StringComparer.Ordinal)
    {
        "PROJECT", "MODULE", "MOD_COMMON", "MOD_PAR", "MEMORY_SEGMENT", "COMPU_METHOD",
        "RECORD_LAYOUT", "CHARACTERISTIC", "AXIS_PTS", "AXIS_DESCR",
    };

    /// <summary>A2L text: /begin PROJECT or MODULE, or ASAP2_VERSION, within the first 64 K characters.</summary>
    internal static bool Looks(string path)
    {
        try
        {
            // Latin-1 decodes every byte to one character, so no input fails to decode. The true
            // flag still lets a byte-order mark choose another encoding.
            using var r = new StreamReader(path, Encoding.Latin1, true);
            var head = new char[65536];
            // ReadBlock returns fewer than 65536 characters for a short file; only those form s.
            var s = new string(head, 0, r.ReadBlock(head, 0, head.Length));
            return s.Contains("ASAP2_VERSION") || Regex.IsMatch(s, @"/begin\s+(PROJECT|MODULE)\b");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable path counts as not A2L instead of throwing.
            return false;
        }
    }

    // ------------------------------------------------------------------ text → blocks

    readonly struct Tu(string chu, bool ngoac)
    {
        internal readonly string Chu = chu;
        /// <summary>
        /// Quoted tokens never act as keywords such as /begin or /end.
        /// </summary>
        internal readonly bool Ngoac = ngoac;   // quoted string
    }

    sealed class Khoi
    {
        internal string Ten = "";
        internal bool Bo;                        // skipped block: no tokens kept
        internal readonly List<Tu> Doi = new();
        internal readonly List<Khoi> Con = new();
        /// <summary>
        /// i is zero-based; the message reports it one-based.
        /// </summary>
        internal string Arg(int i) => i < Doi.Count ? Doi[i].Chu : throw new InvalidDataException(Ten + ": thiếu tham số " + (i + 1));
        internal IEnumerable<Khoi> Cac(string ten) => Con.Where(k => k.Ten == ten);

        /// <summary>Index of the unquoted keyword at or after <paramref name="tu"/>, or -1.</summary>
        internal int Tim(string kw, int tu)
        {
            for (int i = tu; i < Doi.Count; i++)
                if (!Doi[i].Ngoac && Doi[i].Chu == kw) return i;
            return -1;
        }
        /// <summary>
        /// Null when the keyword is absent or is the last token.
        /// </summary>
        internal string? SauKhoa(string kw, int tu) { int i = Tim(kw, tu); return i >= 0 && i + 1 < Doi.Count ? Doi[i + 1].Chu : null; }
    }

    /// <summary>
    /// Yields tokens lazily; whitespace and comments produce none.
    /// </summary>
    static IEnumerable<Tu> Tach(string s)
    {
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment rejects the whole file.
                if (e < 0) throw new InvalidDataException("A2L: chú thích /* không đóng");
                i = e + 2; continue;
            }
            if (c == '/' && i + 1 < n && s[i + 1] == '/')
            {
                while (i < n && s[i] != '\n') i++;
                continue;
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= n) throw new InvalidDataException("A2L: chuỗi không đóng");
                    // A backslash takes the next character literally: \" gives ".
                    if (s[i] == '\\' && i + 1 < n) { sb.Append(s[++i]); continue; }
                    if (s[i] == '"')
                    {
                        // With nothing read yet a quote closes the string, so "" is an empty
                        // string.
                        if (i + 1 < n && s[i + 1] == '"' && sb.Length > 0) { sb.Append('"'); i++; continue; }   // "" inside a string
                        i++; break;
                    }
                    sb.Append(s[i]);
                }
                yield return new Tu(sb.ToString(), true);
                continue;
            }
            int d = i;
            while (i < n && !char.IsWhiteSpace(s[i]) && s[i] != '"'
                   && !(s[i] == '/' && i + 1 < n && (s[i + 1] == '*' || s[i + 1] == '/') && i > d)) i++;
            yield return new Tu(s.Substring(d, i - d), false);
        }
    }

    static Khoi DocKhoi(string text, List<string> notes)
    {
        // goc is the root holding top-level blocks; the stack top receives tokens.
        var goc = new Khoi();
        var ngan = new Stack<Khoi>();
        ngan.Push(goc);
        using var t = Tach(text).GetEnumerator();
        // The name after /begin or /end must be an unquoted token; end of text also throws.
        string Sau(string kw) => t.MoveNext() && !t.Current.Ngoac ? t.Current.Chu : throw new InvalidDataException("A2L: thiếu tên sau " + kw);
        while (t.MoveNext())
        {
            var tu = t.Current;
            var dinh = ngan.Peek();
            if (!tu.Ngoac && tu.Chu == "/begin")
            {
                var k = new Khoi { Ten = Sau("/begin") };
                // Anything nested in a skipped block is skipped too. Skipped blocks are still
                // pushed so their /end matches.
                k.Bo = dinh.Bo || !Giu.Contains(k.Ten);
                if (!k.Bo) dinh.Con.Add(k);
                ngan.Push(k);
            }
            else if (!tu.Ngoac && tu.Chu == "/end")
            {
                var ten = Sau("/end");
                // /end must name the innermost open block; a stray /end at the root throws.
                if (ngan.Count == 1 || dinh.Ten != ten)
                    throw new InvalidDataException("A2L: /end " + ten + " không khớp /begin " + (ngan.Count == 1 ? "(không có)" : dinh.Ten));
                ngan.Pop();
            }
            else if (!tu.Ngoac && tu.Chu == "/include")
            {
                // The file name after /include is consumed and noted, not read.
                t.MoveNext();
                notes.Add("/include " + t.Current.Chu + " không được đọc.");
            }
            else if (!dinh.Bo) dinh.Doi.Add(tu);
        }
        // Every /begin needs its /end by the end of the text.
        if (ngan.Count != 1) throw new InvalidDataException("A2L: thiếu /end " + ngan.Peek().Ten);
        return goc;
    }

    // ------------------------------------------------------------------ numbers and types

    static double So(string s)
    {
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.Parse(s[2..], NumberStyles.HexNumber, Inv);
        return double.Parse(s, NumberStyles.Float, Inv);
    }

    static ulong MatNa(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? ulong.Parse(s[2..], NumberStyles.HexNumber, Inv) : ulong.Parse(s, Inv);

    static long Nguyen(string s)
    {
        double v = So(s);
        // Rejects fractions and out-of-range values, e.g. "2.5" or "1e30".
        if (v != Math.Floor(v) || v < long.MinValue || v > long.MaxValue) throw new InvalidDataException("A2L: không phải số nguyên: " + s);
        return (long)v;
    }

    readonly struct Kieu(int elem, bool signed, bool flt)
    {
        internal readonly int Elem = elem;
        internal readonly bool Signed = signed, Float = flt;
    }

    static Kieu KieuDuLieu(string t) => t switch
    {
        "UBYTE" => new(1, false, false), "SBYTE" => new(1, true, false),
        "UWORD" => new(2, false, false), "SWORD" => new(2, true, false),
        "ULONG" => new(4, false, false), "SLONG" => new(4, true, false),
        "A_UINT64" => new(8, false, false), "A_INT64" => new(8, true, false),
        "FLOAT32_IEEE" => new(4, false, true), "FLOAT64_IEEE" => new(8, false, true),
        _ => throw new InvalidDataException("kiểu dữ liệu " + t + " không được hỗ trợ"),
    };

    /// <summary>MSB_FIRST is big-endian, MSB_LAST little-endian; the word-swapped orders only for 1- and 2-byte values.</summary>
    static bool ThuTu(string? bo, bool macDinh, int elem) => bo switch
    {
        null => macDinh,
        "MSB_FIRST" or "BIG_ENDIAN" => true,
        "MSB_LAST" or "LITTLE_ENDIAN" => false,
        "MSB_FIRST_MSW_LAST" when elem <= 2 => true,
        "MSB_LAST_MSW_FIRST" when elem <= 2 => false,
        _ => throw new InvalidDataException("BYTE_ORDER " + bo + " không được hỗ trợ"),
    };

    /// <summary>
    /// The MOD_COMMON or RECORD_LAYOUT key that sets this type's alignment, e.g. an 8-byte integer
    /// uses ALIGNMENT_INT64.
    /// </summary>
    static string KhoaCanh(Kieu k) => k.Float ? (k.Elem == 8 ? "ALIGNMENT_FLOAT64_IEEE" : "ALIGNMENT_FLOAT32_IEEE")
        : k.Elem switch { 1 => "ALIGNMENT_BYTE", 2 => "ALIGNMENT_WORD", 4 => "ALIGNMENT_LONG", _ => "ALIGNMENT_INT64" };

    static void DocCanh(Khoi k, int tu, Dictionary<string, int> canh)
    {
        // The i + 1 bound ensures a value follows. Values below 1 become 1, so rounding never
        // divides by zero.
        for (int i = tu; i + 1 < k.Doi.Count; i++)
            if (!k.Doi[i].Ngoac && k.Doi[i].Chu.StartsWith("ALIGNMENT_", StringComparison.Ordinal))
                canh[k.Doi[i].Chu] = (int)Math.Max(1, Nguyen(k.Doi[++i].Chu));
    }

    // ------------------------------------------------------------------ COMPU_METHOD

    sealed class PhepDoi
    {
        internal double HeSo = 1, Doi;
        internal bool NghichDao, KhongTuyenTinh;
        internal string DonVi = "";
        internal int? ChuSo;
    }

    static int? ChuSo(string? format)
    {
        // "%8.3" gives 3 decimals.
        var m = format == null ? null : Regex.Match(format, @"%\d*\.(\d+)");
        // Capped at 8 digits; a format without ".n" gives null.
        return m is { Success: true } ? Math.Min(8, int.Parse(m.Groups[1].Value, Inv)) : null;
    }

    static PhepDoi DocPhepDoi(string ten, Dictionary<string, Khoi> cm)
    {
        var p = new PhepDoi();
        // An unknown or NO_COMPU_METHOD conversion stays identity: factor 1, offset 0.
        if (ten == "NO_COMPU_METHOD" || !cm.TryGetValue(ten, out var k)) return p;
        // Header fields: 0 name, 1 long identifier, 2 type, 3 format, 4 unit; optional keywords
        // start at 5.
        p.ChuSo = ChuSo(k.Arg(3));
        p.DonVi = k.Arg(4);
        switch (k.Arg(2))
        {
            case "IDENTICAL": break;
            case "LINEAR":
            {
                int i = k.Tim("COEFFS_LINEAR", 5);
                if (i < 0) { p.KhongTuyenTinh = true; break; }
                // COEFFS_LINEAR a b: physical = a·raw + b.
                p.HeSo = So(k.Arg(i + 1)); p.Doi = So(k.Arg(i + 2));
                break;
            }
            case "RAT_FUNC":
            {
                int i = k.Tim("COEFFS", 5);
                if (i < 0) { p.KhongTuyenTinh = true; break; }
                var c = Enumerable.Range(1, 6).Select(j => So(k.Arg(i + j))).ToArray();
                double a = c[0], b = c[1], cc = c[2], d = c[3], e = c[4], f = c[5];
                // COEFFS give raw = (a·x² + b·x + c) / (d·x² + e·x + f) for the physical x.
                if (a == 0 && d == 0 && e == 0 && b != 0 && f != 0) { p.HeSo = f / b; p.Doi = -cc / b; }
                else if (a == 0 && b == 0 && d == 0 && e != 0 && cc != 0) { p.HeSo = cc / e; p.Doi = -f / e; p.NghichDao = true; }
                else p.KhongTuyenTinh = true;
                break;
            }
            default: p.KhongTuyenTinh = true; break;   // TAB_INTP, TAB_NOINTP, TAB_VERB, FORM …
        }
        // A non-finite or zero factor or offset falls back to identity marked non-linear, keeping
        // unit and digits.
        if (!double.IsFinite(p.HeSo) || !double.IsFinite(p.Doi) || p.HeSo == 0) p = new PhepDoi { DonVi = p.DonVi, ChuSo = p.ChuSo, KhongTuyenTinh = true };
        return p;
    }

    // ------------------------------------------------------------------ RECORD_LAYOUT

    sealed class BoCuc
    {
        /// <summary>
        /// Vt is the position, Loai the keyword, Kieu the data type, Them the index mode and
        /// addressing.
        /// </summary>
        internal readonly List<(int Vt, string Loai, string Kieu, string Them)> Phan = new();
        internal readonly Dictionary<string, int> Canh = new(StringComparer.Ordinal);
        /// <summary>
        /// Fixed point counts keyed by dimension: 0 is X, 1 is Y.
        /// </summary>
        internal readonly Dictionary<int, int> SoCoDinh = new();
        internal bool TinhCo;
        internal string? Loi;
    }

    static BoCuc DocBoCuc(Khoi k)
    {
        var b = new BoCuc();
        var d = k.Doi;
        // Errors are stored, not thrown, so maps that do not use this layout still load. Dat
        // throws the stored error only when the layout is used.
        try { DocPhan(k, b); }
        catch (Exception e) when (e is InvalidDataException or FormatException or OverflowException) { b.Loi = "RECORD_LAYOUT " + (d.Count > 0 ? d[0].Chu : "") + ": " + e.Message; }
        return b;
    }

    static void DocPhan(Khoi k, BoCuc b)
    {
        var d = k.Doi;
        // Token 0 is the layout name; each keyword consumes its own argument count. A stored error
        // ends the loop.
        for (int i = 1; i < d.Count && b.Loi == null;)
        {
            string kw = d[i].Chu;
            string A(int j) => k.Arg(i + j);
            if (kw == "FNC_VALUES" || kw.StartsWith("AXIS_PTS_", StringComparison.Ordinal))
            { b.Phan.Add(((int)Nguyen(A(1)), kw, A(2), A(3) + " " + A(4))); i += 5; }
            else if (kw.StartsWith("NO_AXIS_PTS_", StringComparison.Ordinal) || kw.StartsWith("SRC_ADDR_", StringComparison.Ordinal)
                     || kw.StartsWith("RIP_ADDR_", StringComparison.Ordinal) || kw == "IDENTIFICATION" || kw == "RESERVED")
            { b.Phan.Add(((int)Nguyen(A(1)), kw, A(2), "")); i += 3; }
            else if (kw.StartsWith("FIX_NO_AXIS_PTS_", StringComparison.Ordinal))
            { b.SoCoDinh[Chieu(kw)] = (int)Nguyen(A(1)); i += 2; }
            else if (kw.StartsWith("ALIGNMENT_", StringComparison.Ordinal))
            { b.Canh[kw] = (int)Math.Max(1, Nguyen(A(1))); i += 2; }
            else if (kw == "STATIC_RECORD_LAYOUT") { b.TinhCo = true; i++; }
            else if (kw == "STATIC_ADDRESS_OFFSETS") i++;
            else b.Loi = "RECORD_LAYOUT " + k.Arg(0) + " dùng " + kw;   // OFFSET_, SHIFT_OP_, DIST_OP_, AXIS_RESCALE_ …
        }
    }

    /// <summary>Dimension of an X/Y element; other dimensions are not supported.</summary>
    static int Chieu(string kw) => kw.EndsWith("_X", StringComparison.Ordinal) ? 0
        : kw.EndsWith("_Y", StringComparison.Ordinal) ? 1 : throw new InvalidDataException(kw + " không được hỗ trợ");

    sealed class ViTri
    {
        /// <summary>
        /// -1 means the element is absent from the layout.
        /// </summary>
        internal long Fnc = -1;
        internal readonly long[] Truc = { -1, -1 };
        internal readonly Kieu[] KieuTruc = new Kieu[2];
        internal Kieu KieuFnc;
        internal int[] So = new int[2], ToiDa = new int[2];
        internal long Cuoi;
        /// <summary>
        /// False when a point count lies outside the image.
        /// </summary>
        internal bool DocDuoc = true;
        internal string CheDo = "";
    }

    /// <summary>
    /// Walks a record from <paramref name="dau"/> in position order. Counts start at
    /// <paramref name="toiDa"/> and are replaced by NO_AXIS_PTS values read through
    /// <paramref name="doc"/> (null when outside the image); a non-static layout packs the next
    /// elements by the actual counts. <paramref name="soFnc"/> is the value count, or -1 for the
    /// product of the counts.
    /// </summary>
    static ViTri Dat(BoCuc bc, long dau, int[] toiDa, int soFnc, Dictionary<string, int> canhModule, Func<long, Kieu, long?> doc)
    {
        if (bc.Loi != null) throw new InvalidDataException(bc.Loi);
        // Copied so FIX_NO_AXIS_PTS overrides do not change the caller's array.
        toiDa = (int[])toiDa.Clone();
        foreach (var (c, n) in bc.SoCoDinh) toiDa[c] = n;
        var v = new ViTri { So = (int[])toiDa.Clone(), ToiDa = toiDa };
        long p = dau;
        bool dauTien = true;
        // Elements are placed in position order, not in the order they are listed.
        foreach (var ph in bc.Phan.OrderBy(x => x.Vt))
        {
            var k = ph.Loai == "RESERVED"
                ? ph.Kieu switch { "BYTE" => new Kieu(1, false, false), "WORD" => new Kieu(2, false, false), "LONG" => new Kieu(4, false, false), _ => throw new InvalidDataException("RESERVED " + ph.Kieu) }
                : KieuDuLieu(ph.Kieu);
            // The first element sits at the record start without alignment.
            if (!dauTien)
            {
                int a = bc.Canh.TryGetValue(KhoaCanh(k), out var x) ? x : canhModule.TryGetValue(KhoaCanh(k), out x) ? x : k.Elem;
                // Rounds up to the alignment: p = 5 with a = 4 gives 8.
                p = (p + a - 1) / a * a;
            }
            dauTien = false;
            // Count 1 covers NO_AXIS_PTS, SRC_ADDR, RESERVED and similar single elements.
            long so = 1;
            if (ph.Loai.StartsWith("NO_AXIS_PTS_", StringComparison.Ordinal))
            {
                int c = Chieu(ph.Loai);
                if (k.Float) throw new InvalidDataException("số điểm trục kiểu thực");
                var gt = doc(p, k);
                if (gt == null) v.DocDuoc = false;
                else if (gt < 1 || gt > toiDa[c]) throw new InvalidDataException("số điểm trục " + gt + " ngoài 1.." + toiDa[c]);
                else v.So[c] = (int)gt;
            }
            else if (ph.Loai.StartsWith("AXIS_PTS_", StringComparison.Ordinal))
            {
                int c = Chieu(ph.Loai);
                if (ph.Them != "INDEX_INCR DIRECT") throw new InvalidDataException("trục " + ph.Them + " không được hỗ trợ");
                v.Truc[c] = p; v.KieuTruc[c] = k;
                // A static layout reserves room for the maximum point count even when fewer points
                // are used.
                so = bc.TinhCo ? toiDa[c] : v.So[c];
            }
            else if (ph.Loai == "FNC_VALUES")
            {
                var t = ph.Them.Split(' ');
                if (t[1] != "DIRECT") throw new InvalidDataException("FNC_VALUES " + t[1] + " không được hỗ trợ");
                v.CheDo = t[0];
                v.Fnc = p; v.KieuFnc = k;
                // The count is taken as a long, so 16 × 16 = 256 values cannot overflow int.
                so = soFnc >= 0 ? soFnc : (long)(bc.TinhCo ? toiDa : v.So)[0] * (bc.TinhCo ? toiDa : v.So)[1];
            }
            // 256 two-byte values advance p by 512.
            p += so * k.Elem;
        }
        v.Cuoi = p;
        return v;
    }

    // ------------------------------------------------------------------ load

    /// <summary>
    /// Reads the A2L and places its maps onto <paramref name="image"/>. A2L addresses become image
    /// offsets by adding <paramref name="offsetTay"/> when given, otherwise by subtracting the
    /// automatic base (<see cref="A2lResult.Base"/>). Maps that do not fit the image are counted in
    /// <see cref="A2lResult.Skipped"/>, as are those whose layout or type is not supported.
    /// </summary>
    internal static A2lResult Load(string path, byte[] image, long? offsetTay = null)
    {
        if (image == null) throw new ArgumentNullException(nameof(image));
        // The size is checked before the whole file is read.
        if (new FileInfo(path).Length > MaxFile) throw new InvalidDataException("A2L quá lớn");
        string text;
        using (var r = new StreamReader(path, Encoding.Latin1, true)) text = r.ReadToEnd();

        var res = new A2lResult();
        var goc = DocKhoi(text, res.Notes);
        var project = goc.Cac("PROJECT").FirstOrDefault();
        // A MODULE may sit under PROJECT or at top level.
        var modules = (project ?? goc).Cac("MODULE").ToList();
        if (modules.Count == 0) throw new InvalidDataException("Không phải A2L: không có /begin MODULE");
        if (modules.Count > 1) res.Notes.Add("A2L có " + modules.Count + " MODULE; chỉ đọc MODULE đầu.");
        var mod = modules[0];
        res.Project = project?.Arg(0) ?? "";
        res.Module = mod.Arg(0);

        var canh = new Dictionary<string, int>(StringComparer.Ordinal);
        var common = mod.Cac("MOD_COMMON").FirstOrDefault();
        string? boModule = common?.SauKhoa("BYTE_ORDER", 1);
        if (boModule == null) res.Notes.Add("MOD_COMMON không có BYTE_ORDER: coi là MSB_LAST (little-endian).");
        // With no BYTE_ORDER the module is little-endian.
        res.Be = boModule is "MSB_FIRST" or "MSB_FIRST_MSW_LAST" or "BIG_ENDIAN";
        // Module-level DEPOSIT DIFFERENCE applies to axes that name no DEPOSIT of their own.
        bool hieuModule = common?.SauKhoa("DEPOSIT", 1) == "DIFFERENCE";
        if (common != null) DocCanh(common, 1, canh);

        var cm = new Dictionary<string, Khoi>(StringComparer.Ordinal);
        // A later block with the same name replaces an earlier one.
        foreach (var k in mod.Cac("COMPU_METHOD")) cm[k.Arg(0)] = k;
        var boCuc = new Dictionary<string, BoCuc>(StringComparer.Ordinal);
        foreach (var k in mod.Cac("RECORD_LAYOUT")) boCuc[k.Arg(0)] = DocBoCuc(k);
        var diemTruc = new Dictionary<string, Khoi>(StringComparer.Ordinal);
        foreach (var k in mod.Cac("AXIS_PTS")) diemTruc[k.Arg(0)] = k;
        var chars = mod.Cac("CHARACTERISTIC").ToList();

        res.Base = TimNen(mod, chars, image.Length, res.Notes);
        // lech added to an A2L address gives the image offset: base 0x80000000 puts address
        // 0x80001234 at 0x1234.
        long lech = offsetTay ?? -(long)res.Base;
        res.OffsetTay = offsetTay;
        res.Nen = -lech;

        long? Doc(long diaChi, Kieu k, bool be)
        {
            long o = diaChi + lech;
            // Null unless the whole element lies inside the image, which marks the record
            // unreadable.
            return o < 0 || o + k.Elem > image.Length ? null : Raw.Get(image, (int)o, k.Elem, be, k.Signed);
        }
        bool TrongAnh(long diaChi, long dai) => diaChi + lech >= 0 && diaChi + lech + dai <= image.Length;

        var lyDo = new Dictionary<string, int>();
        long? thapNhat = null, caoNhat = null;
        int khongTuyenTinh = 0, ngoaiAnh = 0, boLoi = 0;
        foreach (var c in chars)
        {
            string ten = c.Doi.Count > 0 ? c.Doi[0].Chu : "?";
            try
            {
                var m = TaoMap(c, out long dau, out long cuoi);
                // The span is recorded before the fit test, so records outside the image widen the
                // offset range too.
                thapNhat = Math.Min(thapNhat ?? dau, dau);
                caoNhat = Math.Max(caoNhat ?? cuoi, cuoi);
                if (m == null) { res.Skipped++; ngoaiAnh++; continue; }
                res.Maps.Add(m);
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException)
            {
                res.Skipped++;
                var ld = ex.Message;
                lyDo[ld] = lyDo.TryGetValue(ld, out var n) ? n + 1 : 1;
                // Only the first 20 failures are noted one by one; past that, the ten commonest
                // reasons are summed below.
                if (++boLoi <= 20) res.Notes.Add("Bỏ " + ten + ": " + ld);
            }
        }
        if (thapNhat != null)
        {
            // Any manual offset from -lowest start up to image length minus highest end puts every
            // measured record inside. For example, starts 0x1000..0x3000 with a 0x4000-byte image
            // give -0x1000..0x1000.
            res.OffsetNhoNhat = -thapNhat;
            res.OffsetLonNhat = image.Length - caoNhat;
        }
        // Inserted first so the summary precedes every other note.
        res.Notes.Insert(0, "MODULE " + res.Module + ": " + chars.Count + " CHARACTERISTIC, nhập " + res.Maps.Count + ", bỏ " + res.Skipped
                            + "; nền 0x" + res.Nen.ToString("X", Inv) + (offsetTay != null ? " (offset tay)" : "") + ", " + (res.Be ? "big" : "little") + "-endian.");
        if (ngoaiAnh > 0) res.Notes.Add(ngoaiAnh + " map nằm ngoài ảnh với nền này.");
        if (khongTuyenTinh > 0) res.Notes.Add(khongTuyenTinh + " map giữ giá trị thô: COMPU_METHOD không tuyến tính.");
        if (boLoi > 20)
            foreach (var (ld, n) in lyDo.OrderByDescending(x => x.Value).Take(10)) res.Notes.Add(n + " × " + ld);
        if (image.Length > 0) res.TuKiem = TuKiemDinhNghia.Kiem(image, res.Maps);
        return res;

        // One CHARACTERISTIC → a map on the image (null when it lies outside), with its record span in A2L addresses.
        OlsMap? TaoMap(Khoi c, out long dau, out long cuoi)
        {
            // Header fields: 0 name, 1 long identifier, 2 type, 3 address, 4 layout, 5 max diff, 6
            // conversion, 7–8 limits; optional keywords start at 9.
            string ten = c.Arg(0), loai = c.Arg(2);
            dau = Nguyen(c.Arg(3));
            cuoi = dau;
            // Map addresses are uint, so records must start within 32 bits.
            if (dau < 0 || dau > uint.MaxValue) throw new InvalidDataException("địa chỉ ngoài 32 bit");
            if (!boCuc.TryGetValue(c.Arg(4), out var bc)) throw new InvalidDataException("không có RECORD_LAYOUT " + c.Arg(4));
            var doi = DocPhepDoi(c.Arg(6), cm);

            var truc = c.Cac("AXIS_DESCR").ToList();
            int soTruc = loai switch { "VALUE" or "VAL_BLK" or "ASCII" => 0, "CURVE" => 1, "MAP" => 2, _ => throw new InvalidDataException("loại " + loai + " không được hỗ trợ") };
            if (truc.Count != soTruc) throw new InvalidDataException(loai + " cần " + soTruc + " AXIS_DESCR");
            int soFnc = -1, cot = 1, hang = 1;
            if (soTruc == 0)
            {
                if (loai != "VALUE")
                {
                    // Up to three unquoted integers. The first is columns and the rest multiply
                    // into rows: MATRIX_DIM 4 3 2 gives 4 columns, 6 rows. Zero counts as 1.
                    var dim = c.Tim("MATRIX_DIM", 9) is var iDim and >= 0
                        ? c.Doi.Skip(iDim + 1).TakeWhile(x => !x.Ngoac && Regex.IsMatch(x.Chu, @"^\d+$")).Take(3).Select(x => (int)Nguyen(x.Chu)).ToArray()
                        : new[] { (int)Nguyen(c.SauKhoa("NUMBER", 9) ?? throw new InvalidDataException(loai + " thiếu NUMBER/MATRIX_DIM")) };
                    if (dim.Length == 0) throw new InvalidDataException("MATRIX_DIM trống");
                    cot = Math.Max(1, dim[0]);
                    hang = dim.Skip(1).Aggregate(1, (a, x) => a * Math.Max(1, x));
                }
                // checked throws OverflowException, which skips this map only.
                soFnc = checked(cot * hang);
                if (soFnc > MaxCells) throw new InvalidDataException("quá nhiều ô");
            }

            var toiDa = new[] { 1, 1 };
            var trucRieng = new OlsAxis?[2];
            var trucNgoai = new (Khoi Khoi, ViTri ViTri, bool Be)?[2];
            for (int t = 0; t < truc.Count; t++)
            {
                var a = truc[t];
                string kieuTruc = a.Arg(0);
                // AXIS_DESCR fields: 0 attribute, 1 input quantity, 2 conversion, 3 max points;
                // optional keywords start at 6. An axis's own DEPOSIT overrides the module's.
                if (a.SauKhoa("DEPOSIT", 6) == "DIFFERENCE" || a.Tim("DEPOSIT", 6) < 0 && hieuModule) throw new InvalidDataException("trục DEPOSIT DIFFERENCE không được hỗ trợ");
                toiDa[t] = (int)Nguyen(a.Arg(3));
                if (toiDa[t] < 1 || toiDa[t] > 65536) throw new InvalidDataException("MaxAxisPoints " + toiDa[t]);
                if (kieuTruc == "FIX_AXIS")
                {
                    trucRieng[t] = TrucCoDinh(a, DocPhepDoi(a.Arg(2), cm));
                    // A fixed axis's count comes from its own points, replacing MaxAxisPoints.
                    toiDa[t] = trucRieng[t]!.Count;
                }
                else if (kieuTruc == "COM_AXIS")
                {
                    var tenRef = a.SauKhoa("AXIS_PTS_REF", 6) ?? throw new InvalidDataException("COM_AXIS thiếu AXIS_PTS_REF");
                    if (!diemTruc.TryGetValue(tenRef, out var ap)) throw new InvalidDataException("không có AXIS_PTS " + tenRef);
                    if (ap.SauKhoa("DEPOSIT", 10) == "DIFFERENCE" || ap.Tim("DEPOSIT", 10) < 0 && hieuModule) throw new InvalidDataException("trục DEPOSIT DIFFERENCE không được hỗ trợ");
                    if (!boCuc.TryGetValue(ap.Arg(4), out var bca)) throw new InvalidDataException("không có RECORD_LAYOUT " + ap.Arg(4));
                    // AXIS_PTS fields: 2 address, 4 layout, 7 max points; optional keywords start
                    // at 10.
                    long dauA = Nguyen(ap.Arg(2));
                    // Size 2 lets the word-swapped orders pass while counts are read. The order
                    // for the values is settled below with the real element size.
                    bool beA = ThuTu(ap.SauKhoa("BYTE_ORDER", 10), res.Be, 2);
                    // An AXIS_PTS record holds no function values, hence 0.
                    var vt = Dat(bca, dauA, new[] { (int)Nguyen(ap.Arg(7)), 1 }, 0, canh, (p, k) => Doc(p, k, beA));
                    if (vt.Truc[0] < 0) throw new InvalidDataException("AXIS_PTS " + tenRef + " không có AXIS_PTS_X");
                    // An unreadable shared axis treats the whole map as outside the image.
                    if (!vt.DocDuoc) return null;
                    trucNgoai[t] = (ap, vt, ThuTu(ap.SauKhoa("BYTE_ORDER", 10), res.Be, vt.KieuTruc[0].Elem));
                    toiDa[t] = vt.So[0];
                }
                else if (kieuTruc != "STD_AXIS") throw new InvalidDataException("trục " + kieuTruc + " không được hỗ trợ");
            }

            // Size 2 here too, for reading the point counts.
            bool beMap = ThuTu(c.SauKhoa("BYTE_ORDER", 9), res.Be, 2);
            var v = Dat(bc, dau, toiDa, soFnc, canh, (p, k) => Doc(p, k, beMap));
            cuoi = v.Cuoi;
            if (v.Fnc < 0) throw new InvalidDataException("RECORD_LAYOUT " + c.Arg(4) + " không có FNC_VALUES");
            // Axis counts read from the record replace the columns and rows for CURVE and MAP.
            if (soTruc > 0) { cot = v.So[0]; hang = soTruc == 2 ? v.So[1] : 1; }
            // The cell limit is checked again once the real counts are known.
            if ((long)cot * hang > MaxCells) throw new InvalidDataException("quá nhiều ô");
            // A static layout keeps room for the most points, so a 2-D table with fewer points has gaps
            // between its rows (ROW_DIR) or columns (COLUMN_DIR).
            if (bc.TinhCo && soTruc == 2 && (v.CheDo == "COLUMN_DIR" ? v.So[1] != v.ToiDa[1] && v.So[0] > 1 : v.So[0] != v.ToiDa[0] && v.So[1] > 1))
                throw new InvalidDataException("STATIC_RECORD_LAYOUT với ít điểm hơn tối đa");
            if (v.CheDo.StartsWith("ALTERNATE", StringComparison.Ordinal)) throw new InvalidDataException("FNC_VALUES " + v.CheDo + " không được hỗ trợ");
            if (!v.DocDuoc) return null;

            var k = v.KieuFnc;
            bool be = ThuTu(c.SauKhoa("BYTE_ORDER", 9), res.Be, k.Elem);
            // Only a mask over the whole value is a plain value; other masks select bits.
            if (c.SauKhoa("BIT_MASK", 9) is { } mask && MatNa(mask) != (k.Elem >= 8 ? ulong.MaxValue : (1UL << 8 * k.Elem) - 1))
                throw new InvalidDataException("BIT_MASK không được hỗ trợ");
            // Computed as a long so large maps cannot overflow int.
            long dai = (long)cot * hang * k.Elem;
            if (!TrongAnh(v.Fnc, dai)) return null;
            if (doi.KhongTuyenTinh) khongTuyenTinh++;
            string moTa = c.Arg(1);
            var m = new OlsMap
            {
                Name = moTa.Length > 0 ? moTa : ten, IdName = ten, Desc = moTa, Comment = "",
                Addr = (uint)(v.Fnc + lech), EndAddr = (uint)(v.Fnc + lech + dai),
                Rows = hang, Cols = cot, Elem = k.Elem, Be = be, Signed = k.Signed, Float = k.Float,
                Factor = doi.HeSo, Offset = doi.Doi, NghichDao = doi.NghichDao,
                Unit = c.SauKhoa("PHYS_UNIT", 9) ?? doi.DonVi,
                Precision = ChuSo(c.SauKhoa("FORMAT", 9)) ?? doi.ChuSo ?? 2,
                ColumnDir = v.CheDo == "COLUMN_DIR" && hang > 1 && cot > 1,
                ViewMode = loai == "ASCII" ? 2 : 1,
            };
            for (int t = 0; t < truc.Count; t++)
            {
                var a = truc[t];
                OlsAxis? ax = trucRieng[t];
                if (ax == null)
                {
                    long diaChi; Kieu kt; bool beT; int so = t == 0 ? cot : hang;
                    // A shared axis takes its address, type and byte order from its own AXIS_PTS
                    // record.
                    if (trucNgoai[t] is { } ng) { diaChi = ng.ViTri.Truc[0]; kt = ng.ViTri.KieuTruc[0]; beT = ng.Be; }
                    else
                    {
                        if (v.Truc[t] < 0) throw new InvalidDataException("RECORD_LAYOUT " + c.Arg(4) + " không có AXIS_PTS_" + (t == 0 ? "X" : "Y"));
                        diaChi = v.Truc[t]; kt = v.KieuTruc[t]; beT = ThuTu(a.SauKhoa("BYTE_ORDER", 6), beMap, kt.Elem);
                    }
                    if (!TrongAnh(diaChi, (long)so * kt.Elem)) return null;
                    var pd = DocPhepDoi(a.Arg(2), cm);
                    ax = new OlsAxis
                    {
                        Addr = (uint)(diaChi + lech), Count = so, Elem = kt.Elem, Be = beT, Signed = kt.Signed, Float = kt.Float,
                        Factor = pd.NghichDao ? 1 : pd.HeSo, Offset = pd.NghichDao ? 0 : pd.Doi,   // an axis has no inverse form
                        Unit = a.SauKhoa("PHYS_UNIT", 6) ?? pd.DonVi, DataSrc = 1,
                        Precision = ChuSo(a.SauKhoa("FORMAT", 6)) ?? pd.ChuSo ?? -1,
                        Name = trucNgoai[t] is { } n2 && n2.Khoi.Arg(1).Length > 0 ? n2.Khoi.Arg(1) : a.Arg(1) == "NO_INPUT_QUANTITY" ? "" : a.Arg(1),
                    };
                    Ols.FillAxis(ax, image, beT);
                }
                if (t == 0) m.X = ax; else m.Y = ax;
            }
            return m;
        }
    }

    /// <summary>
    /// A FIX_AXIS embedded in the map: raw points from FIX_AXIS_PAR (offset + i·2^shift), _DIST
    /// (offset + i·dist) or _LIST, kept as physical values like every axis' Values.
    /// </summary>
    static OlsAxis TrucCoDinh(Khoi a, PhepDoi pd)
    {
        double[] v;
        int i;
        if ((i = a.Tim("FIX_AXIS_PAR", 6)) >= 0)
        {
            // Fields are offset, shift and count: 0 4 5 gives 0, 16, 32, 48, 64.
            double o = So(a.Arg(i + 1)); int sh = (int)Nguyen(a.Arg(i + 2)); int n = (int)Nguyen(a.Arg(i + 3));
            // The count is held to 0..65536; zero points are rejected below.
            v = Enumerable.Range(0, Math.Max(0, Math.Min(n, 65536))).Select(j => o + j * Math.Pow(2, sh)).ToArray();
        }
        else if ((i = a.Tim("FIX_AXIS_PAR_DIST", 6)) >= 0)
        {
            double o = So(a.Arg(i + 1)), d = So(a.Arg(i + 2)); int n = (int)Nguyen(a.Arg(i + 3));
            v = Enumerable.Range(0, Math.Max(0, Math.Min(n, 65536))).Select(j => o + j * d).ToArray();
        }
        else if ((i = a.Tim("FIX_AXIS_PAR_LIST", 6)) >= 0)
            v = a.Doi.Skip(i + 1).TakeWhile(x => !x.Ngoac && double.TryParse(x.Chu, NumberStyles.Float, Inv, out _)).Select(x => So(x.Chu)).ToArray();
        else throw new InvalidDataException("FIX_AXIS thiếu FIX_AXIS_PAR");
        if (v.Length < 1) throw new InvalidDataException("FIX_AXIS không có điểm");
        // The inverse form is not applied to axes; they keep factor 1 and offset 0.
        double heSo = pd.NghichDao ? 1 : pd.HeSo, doi = pd.NghichDao ? 0 : pd.Doi;
        return new OlsAxis
        {
            Count = v.Length, Values = v.Select(x => x * heSo + doi).ToArray(), Nhung = true, DataSrc = 4, Factor = heSo, Offset = doi,
            Unit = a.SauKhoa("PHYS_UNIT", 6) ?? pd.DonVi, Name = a.Arg(1) == "NO_INPUT_QUANTITY" ? "" : a.Arg(1),
            Precision = ChuSo(a.SauKhoa("FORMAT", 6)) ?? pd.ChuSo ?? -1,
        };
    }

    /// <summary>
    /// The A2L address that falls on image offset 0: the start of the non-RAM MEMORY_SEGMENT that
    /// holds the most CHARACTERISTIC addresses; without one, the lowest such address rounded down to
    /// the power of two that covers the image.
    /// </summary>
    static uint TimNen(Khoi mod, List<Khoi> chars, int coAnh, List<string> notes)
    {
        var diaChi = new List<long>();
        foreach (var c in chars)
        {
            // Addresses that do not parse are left out of the base search.
            try { diaChi.Add(Nguyen(c.Arg(3))); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidDataException) { }   // rejected later
        }
        if (diaChi.Count == 0) return 0;
        var doan = mod.Cac("MOD_PAR").SelectMany(p => p.Cac("MEMORY_SEGMENT"))
            .Where(s => s.Doi.Count >= 7 && s.Arg(3) is not ("RAM" or "REGISTER"))
            .Select(s => (Ten: s.Arg(0), Dau: Nguyen(s.Arg(5)), Dai: Nguyen(s.Arg(6))))
            .Select(s => (s.Ten, s.Dau, Trong: diaChi.Count(a => a >= s.Dau && a < s.Dau + s.Dai)))
            .Where(s => s.Trong > 0 && s.Dau >= 0 && s.Dau <= uint.MaxValue)
            .OrderByDescending(s => s.Trong).ThenBy(s => s.Dau).FirstOrDefault();
        // The default tuple has a null name, so null means no segment held a CHARACTERISTIC.
        if (doan.Ten != null)
        {
            notes.Add("Nền theo MEMORY_SEGMENT " + doan.Ten + ": 0x" + doan.Dau.ToString("X", Inv) + " (" + doan.Trong + " CHARACTERISTIC).");
            return (uint)doan.Dau;
        }
        long buoc = 1;
        while (buoc < coAnh) buoc <<= 1;
        long nen = diaChi.Min() / buoc * buoc;
        notes.Add("Không có MEMORY_SEGMENT phù hợp: nền đoán 0x" + nen.ToString("X", Inv) + ".");
        return (uint)nen;
    }
}
