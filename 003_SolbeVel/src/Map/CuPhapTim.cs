using System.Text.RegularExpressions;

namespace SolbeVel.Map
{
    /// <summary>
    /// Search and replace syntax for the WPF binary-search dialog.
    /// The legacy WinForms map editor still has its own original copies,
    /// so this class must not be used to turn that screen into a mirror.
    /// </summary>
    internal static class CuPhapTim
    {
        // ===== THE ONE PARSER — decimal =====
        // Syntax (file format unchanged): 150 — 150/170/300 — 150/? — ??
        // (whole value unknown) — 1?0/2?0 — >150 — <300 — 150<200.
        // A number alone = exact; each alternative is one value of the locator and
        // must match its own. 0xFF reads hex; a bare 0/neg/… are just numbers.
        // > / < make a range: >x more than x, <y less than y, a<b either way.
        private static readonly Regex SO_SANH =
            new("^([<>])([^<>]+)(?:([<>])([^<>]+))?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Whitespace always separates values; extra separators in them are added, and empty pieces
        /// are dropped, so "1  2" gives two tokens and a null or blank line gives none.
        /// </summary>
        private static string[] Tach(string? s, params char[] them) =>
            (s ?? "").Split([' ', '\t', '\r', '\n', ..them], StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Returns one condition per whitespace-separated value, or null with loi set on the first
        /// bad token or when no token is given; on failure no partial list is returned.
        /// </summary>
        internal static List<DieuKienTim>? DocThapPhan(string? s, out string? loi)
        {
            loi = null;
            var dk = new List<DieuKienTim>();
            foreach (var t in Tach(s))
            {
                var d = DocMotThapPhan(t);
                if (d == null) { loi = $"\"{t}\" is not a value — use a number, 0x…, ?, digits with ?, a/b or >x / <y."; return null; }
                dk.Add(d);
            }
            if (dk.Count == 0) { loi = "Enter a value."; return null; }
            return dk;
        }

        private static DieuKienTim? DocMotThapPhan(string t)
        {
            var dk = new DieuKienTim();
            // A lone ? or ?? is one cell that is not tested but still counts toward the locator's
            // length.
            if (t == "?" || t == "??") { dk.BatKy = true; return dk; }   // whole value unknown
            // A leading < or > makes the whole token a comparison; alternatives with / are not
            // combined with it.
            if (t[0] is '<' or '>') return DocSoSanh(t, DocSoThapPhan);
            var bo = t.Split('/');
            foreach (var d in bo)
            {
                // An empty alternative, as in "150/" or "/170", rejects the whole token.
                if (d.Length == 0) return null;
                if (DocSoThapPhan(d, out var so)) { dk.So.Add(so); continue; }            // the number (0, 0x... or decimal)
                // Each ? stands for exactly one decimal digit, so "1?0" matches 100, 110 … 190 but
                // not 1000; a leading '-' is kept literally in the pattern.
                if (d.Contains('?') && Regex.IsMatch(d, @"^-?[0-9?]+$"))                  // digits with ?: 1?0 matches 100..190
                    dk.ChuSo.Add(new Regex("^" + Regex.Escape(d).Replace(@"\?", "[0-9]") + "$", RegexOptions.CultureInvariant));
                else return null;
            }
            // Exact numbers and digit patterns gathered from one token are alternatives of a
            // single condition.
            return dk;
        }

        // One whole number: 0x… = HEX, a bare 0 / -5 / 0b… are decimal.
        private static bool DocSoThapPhan(string p, out long x)
        {
            // NumberStyles.None rejects signs, spaces and separators, so the only sign accepted is
            // the single leading '-' stripped here; "--5" fails.
            x = 0;
            bool am = p.StartsWith("-", StringComparison.Ordinal);
            string a = am ? p[1..] : p;
            bool ok = a.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? a.Length > 2 && long.TryParse(a[2..], System.Globalization.NumberStyles.AllowHexSpecifier,
                                                System.Globalization.CultureInfo.InvariantCulture, out x)
                : a.Length > 0 && long.TryParse(a, System.Globalization.NumberStyles.None,
                                                System.Globalization.CultureInfo.InvariantCulture, out x);
            // Negating after the parse means "-0x10" reads as -16.
            if (am) x = -x;
            return ok;
        }

        /// <summary>
        /// Accepts &gt;a, &lt;b, &gt;a&lt;b and &lt;b&gt;a; a second bound of the same kind
        /// ("&lt;1&lt;2") makes the token invalid.
        /// </summary>
        private static DieuKienTim? DocSoSanh(string t, DocSo doc)
        {
            var m = SO_SANH.Match(t);
            if (!m.Success) return null;
            var dk = new DieuKienTim();
            // Groups 1 and 3 hold the operators, and 2 and 4 hold the numbers that follow them.
            for (int i = 1; i <= 3; i += 2)
                if (m.Groups[i].Success)
                {
                    if (!doc(m.Groups[i + 1].Value, out long so)) return null;
                    if (m.Groups[i].Value == ">") { if (dk.LonHon.HasValue) return null; dk.LonHon = so; }
                    else { if (dk.NhoHon.HasValue) return null; dk.NhoHon = so; }
                }
            return dk;
        }

        // One value of a table locator — a populated '#' cell, which may be
        // several bytes: 11 / 11?22 / 1?? / cB25 / C?B?/?FFF / 11/22. '?' is a
        // free nibble. ?? alone, or a cell whose '?'s run to its whole length,
        // is one value that is not tested.
        private delegate bool DocSo(string p, out long x);

        // e.g. "201a-c / c?e0-10 / ?"; elem is how many bytes each value is.
        internal static List<DieuKienTim>? DocThapLuc(string s, int elem, out string? loi)
        {
            loi = null;
            // Cell width is clamped to 1..4 bytes, so a hex cell holds at most 8 digits.
            elem = Math.Max(1, Math.Min(4, elem));
            int nd = elem * 2;
            var dk = new List<DieuKienTim>();
            // '-' and ',' separate values here as whitespace does, so "201a-c" is two values.
            foreach (var g in Tach(s, '-', ','))   // isolated '-' level / ',' range
            {
                var t = g;
                if (t == "?" || t == "??") { dk.Add(new DieuKienTim { BatKy = true }); continue; }
                if (t[0] is '<' or '>')            // comparison: [>a[<b | <b[>a | >a | <b
                {
                    // Comparison bounds are read as hex within the cell width, so ">ff" on 1-byte
                    // cells is 255 and ">100" is refused.
                    var cs = DocSoSanh(t, (string p, out long x) => DocSoHex(p, nd, out x));
                    if (cs == null) { loi = $"\"{t}\" is not a valid comparison (e.g. >10<20)."; return null; }
                    dk.Add(cs);
                    continue;
                }
                if (t.Contains('/'))               // a value that varies per region
                {
                    var d = new DieuKienTim();
                    foreach (var ph in t.Split('/'))
                        if (!ThemSoHex(d, BoOx(ph), nd))
                        { loi = $"\"{t}\" — each alternative must be one cell of at most {nd} hex digits (e.g. 11/22)."; return null; }
                    // All alternatives of a/b go into one condition, so "11/22" takes one cell,
                    // not two.
                    dk.Add(d);                      // one value ---> one condition
                    continue;
                }
                t = BoOx(t);                        // every other '?' is a nibble inside it (1??? etc.)
                if (t.Length == 0) { loi = $"\"{g}\" has no hex digits."; return null; }
                // A locator value is normally its cell exactly; one that runs past
                // it (201a9 in cells of 201a 9900, or ...481a<101d3) is a single
                // value across cells rather than two per-cell values.
                for (int at = 0; at < t.Length;)
                {
                    var d = new DieuKienTim();
                    // The last piece may be shorter than a cell; it is then read as a small value,
                    // so "9" means 09.
                    string phan = t.Substring(at, Math.Min(nd, t.Length - at));
                    if (!ThemSoHex(d, phan, nd)) { loi = $"\"{g}\" is not a hex value."; return null; }
                    dk.Add(d);
                    at += nd;
                }
            }
            if (dk.Count == 0) { loi = "Enter a hex value."; return null; }
            return dk;
        }

        private static string BoOx(string p) => p.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? p[2..] : p;

        // One alternative: hex with '?'s as nibbles — F? keeps the high
        // nibble, BE? keeps the first two bytes — or ?? for a whole value.
        private static bool ThemSoHex(DieuKienTim dk, string p, int nd)
        {
            // Anything longer than one cell is refused here, which is why the caller splits long
            // values first.
            if (p.Length == 0 || p.Length > nd) return false;
            if (p == "??" || p == "?") { dk.BatKy = true; return true; }
            if (p.IndexOf('?') < 0)
            {
                if (!DocSoHex(p, nd, out var so)) return false;
                dk.So.Add(so);
                return true;
            }
            // keep starts with every nibble of the cell set; each ? clears its nibble. With nd =
            // 4, "F?" gives keep 0xFF0F and val 0x00F0.
            long keep = nd >= 16 ? -1L : (1L << (4 * nd)) - 1, val = 0;
            for (int i = 0; i < p.Length; i++)
            {
                // Nibbles are counted from the right end of the pattern, so a short pattern lines
                // up with the low digits of the cell.
                int bit = 4 * (p.Length - 1 - i);
                if (p[i] == '?') keep &= ~(0xFL << bit);
                else
                {
                    if (!Uri.IsHexDigit(p[i])) return false;
                    val |= (long)Convert.ToInt32(p[i].ToString(), 16) << bit;
                }
            }
            dk.NuaByte.Add((keep, val));
            return true;
        }

        // An EXACT value: a comparison of only two digits is still an exact 88.
        // A two-digit pattern must remain a capped exact value, not a range.
        private static bool DocSoHex(string p, int nd, out long x)
        {
            p = BoOx(p);
            x = 0;
            // The length check stops a wider value from being read into a narrower cell, and
            // All(IsHexDigit) rejects the sign that AllowHexSpecifier would not accept anyway.
            return p.Length > 0 && p.Length <= nd && p.All(Uri.IsHexDigit) &&
                   long.TryParse(p, System.Globalization.NumberStyles.AllowHexSpecifier,
                                 System.Globalization.CultureInfo.InvariantCulture, out x);
        }

        // ===== REPLACE — fixed length, nothing shifts =====
        // A search for ?? is a count question: it changes how MANY matches there
        // are, not any byte that is written.  "123?? -> 12300 12301" is
        // well-formed and changes nothing — in a ROM all those addresses are
        // already there.

        internal static byte[]? ThayThapPhan(string? s, byte[] cu, int elem, bool be, bool coDau, out string? loi)
        {
            loi = null;
            var gT = Tach(s);
            // The replace line must give exactly one value per searched cell, so the matched span
            // keeps its byte length.
            int n = cu.Length / Math.Max(1, elem);
            if (gT.Length != n)
            { loi = $"the replace line has {gT.Length} values, the search line {n} — they must match (a ROM cannot shift)."; return null; }
            // The result is a copy; cu is never changed.
            var b = (byte[])cu.Clone();
            for (int i = 0; i < n; i++)
            {
                string phan = gT[i];
                if (phan == "?" || phan == "??") continue;   // wildcard: keep the old value
                // Of an alternative a/b only a is written; digit patterns and comparisons are
                // refused here.
                if (!DocSoThapPhan(phan.Split('/')[0], out long so)) { loi = $"\"{phan}\" — the replace line takes values, a/b and ? only."; return null; }
                // The value is clamped to the cell's range instead of wrapping around.
                GhiOKep(b, (long)i * elem, elem, be, coDau, so);
            }
            return b;
        }

        // ----------------------- text (WPF only) ------------------------
        // The same lengths rule applies to hex, decimal and text: anything
        // that would move a byte is refused, and writing past the search span
        // is refused.

        /// <summary>
        /// Replace a matched table field. A '?' is a don't-care cell: it keeps
        /// that search cell's current value. Every literal must be hexadecimal
        /// and must keep the span length, otherwise nothing can shift.
        /// </summary>
        internal static byte[]? ThayThapLuc(string? s, byte[] cu, int elem, bool be, out string? loi)
        {
            loi = null;
            // Same 1..4 byte clamp and cell split as the search, so a replace line lines up cell
            // for cell with the search line that made cu.
            elem = Math.Max(1, Math.Min(4, elem));
            int nd = elem * 2;

            // Wildcards preserve the matched span length. Of an alternative a/b
            // only a is written.  Reject only a span-length mismatch.
            var gia = new List<long?>();
            foreach (var g in Tach(s, '-', ','))
            {
                if (g == "?" || g == "??") { gia.Add(null); continue; }
                var parts = g.Split('/');
                var t = BoOx(parts[0]);
                if (t.Length == 0) { loi = $"\"{g}\" is not a hex value."; return null; }
                // Values wider than a cell are read whole, as the search does.
                for (int at = 0; at < t.Length;)
                {
                    string phan = t.Substring(at, Math.Min(nd, t.Length - at));
                    if (phan == "??" || phan == "?") { gia.Add(null); at += nd; continue; }
                    // A ? inside a cell-sized piece fails this parse; only a whole ? or ?? piece
                    // is kept as a wildcard.
                    if (!phan.All(Uri.IsHexDigit) || !long.TryParse(phan, System.Globalization.NumberStyles.AllowHexSpecifier,
                                  System.Globalization.CultureInfo.InvariantCulture, out long x))
                    { loi = $"\"{g}\" — the replace line takes hex values, a/b and ? only."; return null; }
                    gia.Add(x);
                    at += nd;
                }
            }
            // Any trailing bytes of cu beyond whole cells are never written.
            int n = cu.Length / elem;
            if (gia.Count != n)
            { loi = $"the replace line has {gia.Count} values, the search line {n} — they must match (a ROM cannot shift)."; return null; }
            var b = (byte[])cu.Clone();
            for (int i = 0; i < n; i++)
                if (gia[i] is long x) GhiOKep(b, (long)i * elem, elem, be, false, x);
            return b;
        }

        /// <summary>A fixed-size text area is observed and replaced in Latin-1, so
        /// prefer no new bytes or newline controls that could move another row or
        /// leak into a neighbouring udt/asd area.</summary>
        internal static byte[]? ThayChu(string? s, byte[] cu, out string? loi)
        {
            loi = null;
            // Latin-1 maps each char to one byte, so text length equals byte length; chars above
            // U+00FF become '?', which then keeps the old byte.
            var b = System.Text.Encoding.Latin1.GetBytes(s ?? "");
            if (b.Length != cu.Length)
            { loi = $"the replace text has {b.Length} characters, the search text {cu.Length} — they must match (a ROM cannot shift)."; return null; }
            // '?' keeps the old character, as in the hex dialog.
            var n = (byte[])cu.Clone();
            // A literal '?' can never be written, because it always means keep the old character.
            for (int i = 0; i < b.Length; i++) if (b[i] != (byte)'?') n[i] = b[i];
            return n;
        }

        // ===== WRITE — one value, clamped to the cell, in place =====
        // A search bound is capacity, never a target.
        internal static bool GhiOKep(byte[] d, long p, int elem, bool be, bool coDau, long x)
        {
            // Returns true when x had to be clamped, so the caller can report that the written
            // value differs from the one asked for.
            var (lo, hi) = GioiHan(elem, coDau);
            long xep = Math.Max(lo, Math.Min(hi, x));
            GhiTho(d, p, elem, be, xep);
            return xep != x;
        }

        private static (long, long) GioiHan(int elem, bool coDau)
        {
            int bit = elem * 8;
            long lo = coDau ? -(1L << (bit - 1)) : 0;
            // An unsigned width of 8 bytes or more is capped at long.MaxValue, because 1L << 64
            // would wrap.
            long hi = coDau ? (1L << (bit - 1)) - 1 : bit >= 63 ? long.MaxValue : (1L << bit) - 1;
            return (lo, hi);
        }

        private static void GhiTho(byte[] d, long p, int elem, bool be, long x)
        {
            // Little-endian writes the low byte first; big-endian reverses the position, so 0x1234
            // in 2 bytes is 12 34.
            ulong u = (ulong)x;
            for (int i = 0; i < elem; i++)
                d[p + (be ? elem - 1 - i : i)] = (byte)(u >> 8 * i);
        }

        // ======================== THE SEARCH ===============================

        /// <summary>Plain-number search — one byte each, or wider and maybe signed.</summary>
        /// <param name="buoc">the step between tested offsets, in BYTES. Defaults
        /// to the current width; the WinForms search only tested aligned offsets.</param>
        /// <param name="phanTram">the percentage is of the CURRENT value at the
        /// offset, not of the base — a 10% change between two values whose own base
        /// is elsewhere needs both ends computed.</param>
        /// <param name="nhanViTri">which offsets may be committed in the list —
        /// from a layer bar. null counts them all.</param>
        internal static List<(long vt, int dai, string tt)> TimThapPhan(byte[] buf, long lo, long hi,
            IReadOnlyList<DieuKienTim> mau, double xuong, double len, int elem,
            bool be, bool coDau, bool donDieu, int max, int? buoc = null, bool phanTram = false,
            Func<long, bool>? locGiaTri = null, Func<long, bool>? nhanViTri = null, bool nguoc = false)
        {
            var ket = new List<(long, int, string)>();
            if (buf == null || mau == null || mau.Count == 0 || elem <= 0) return ket;
            // Stepping defaults to the cell width; a step of 1 also tests unaligned offsets.
            int n = mau.Count, b = Math.Max(1, buoc ?? elem);
            long cua = n * elem;
            var gt = new long[n];
            // The first offset is lo rounded up to a multiple of the step: with lo 5 and step 4 it
            // is 8.
            long i0 = (Math.Max(0, lo) + b - 1) / b * b;
            // This is the last start that leaves room for every cell before hi or the end of the
            // buffer; if it is negative the loop never runs.
            long giamSau = Math.Min(hi, buf.Length) - cua;
            // Que tháp thì lùi từ cữ cuối — Núm tháp thì đi tới; cả hai khung y nguyên.
            for (long i = nguoc ? (giamSau / b) * b : i0; nguoc ? i >= i0 && i <= giamSau : i <= giamSau; i += nguoc ? -b : b)
            {
                if (nhanViTri != null && !nhanViTri(i)) continue;
                bool khop = true;
                for (int j = 0; j < n && khop; j++)
                    // The comparison closes the remaining false match: bytes 200007
                    // are those of a stored 7 on Basic cell 00, not a small value.
                    khop = (mau[j].Khop(gt[j] = DocO(buf, i + j * elem, elem, be, coDau), xuong, len, phanTram))
                           && (locGiaTri == null || locGiaTri(gt[j]));
                if (!khop) continue;
                if (donDieu && !DonDieu(gt)) continue;
                // The preview text shows at most the first 8 values.
                ket.Add((i, n * elem, string.Join(" ", gt.Take(8).Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
                if (ket.Count >= max) break;
            }
            return ket;
        }

        // ----------------------- table values ---------------------------

        /// <summary>Hex value(s) at cell-size steps, "#"/"?" as wildcards — any
        /// count of cells: the value(s) above, or replicated down/along a
        /// table. "?" occupies a cell; the text search scans all 256 bytes.</summary>
        /// <param name="elem">bytes per cell — the OBt Kích cỡ button; a hex value
        /// spans 2*elem digits, so a 16-bit cell holding 00ec still hexdumps as ec.</param>
        internal static List<(long vt, int dai, string tt)> TimThapLuc(byte[] buf, long lo, long hi, IReadOnlyList<DieuKienTim> mau, bool donDieu, int max,
            int elem = 1, bool be = true,
            double xuong = 0, double len = 0, int? buoc = null, bool phanTram = false,
            Func<long, bool>? nhanViTri = null, bool nguoc = false)
        {
            var ket = new List<(long, int, string)>();
            if (buf == null || mau == null || mau.Count == 0) return ket;
            elem = Math.Max(1, Math.Min(4, elem));
            int n = mau.Count, b = Math.Max(1, buoc ?? elem);
            long cua = n * elem;
            var gt = new long[n];
            // The hex view wraps at a multiple of elem, so these offsets are
            // the rows and do not change run to run — nor does the preview.
            string dang = "X" + (elem * 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The offset arithmetic matches TimThapPhan, so both searches visit the same positions
            // for the same step.
            long i0 = (Math.Max(0, lo) + b - 1) / b * b;
            long giamSau = Math.Min(hi, buf.Length) - cua;
            for (long i = nguoc ? (giamSau / b) * b : i0; nguoc ? i >= i0 && i <= giamSau : i <= giamSau; i += nguoc ? -b : b)
            {
                if (nhanViTri != null && !nhanViTri(i)) continue;
                bool khop = true;
                for (int j = 0; j < n && khop; j++)
                    khop = mau[j].Khop(gt[j] = DocO(buf, i + j * elem, elem, be, false), xuong, len, phanTram);
                if (!khop) continue;
                if (donDieu && !DonDieu(gt)) continue;
                ket.Add((i, n * elem, string.Join(" ", gt.Take(8).Select(v => v.ToString(dang, System.Globalization.CultureInfo.InvariantCulture)))));
                if (ket.Count >= max) break;
            }
            return ket;
        }


        /// <summary>A table is ordered as it was drawn (+10% gives a rising one); a
        /// data run can stop following a list and start another, which either
        /// direction fails.</summary>
        internal static bool DonDieu(IReadOnlyList<long> gt)
        {
            bool tang = true, giam = true;
            for (int j = 1; j < gt.Count; j++)
            { if (gt[j] <= gt[j - 1]) tang = false; if (gt[j] >= gt[j - 1]) giam = false; }
            return tang || giam;
        }

        internal static long DocO(byte[] d, long p, int elem, bool be, bool coDau)
        {
            ulong u = 0;
            // Bytes are gathered high byte first: big-endian reads them in order, little-endian
            // reads them from the end.
            for (int i = 0; i < elem; i++) u = (u << 8) | d[p + (be ? i : elem - 1 - i)];
            if (!coDau || elem >= 8) return (long)u;
            int bit = elem * 8;
            // Sign extension uses the top bit of the cell: 0xFF in 1 byte becomes -1.
            return (u & (1UL << (bit - 1))) == 0 ? (long)u : (long)u - (1L << bit);
        }

        /// <summary>kieu: 0 none, 1/2 odd ended (5/10), 3/4 even ended (50/100).</summary>
        internal static Func<long, bool>? LocTanCung(int kieu)
        {
            // Any kieu outside 1..4 means no filter, and null is returned instead of a filter that
            // passes everything.
            int m = kieu switch { 1 => 5, 2 => 10, 3 => 50, 4 => 100, _ => 0 };
            if (m == 0) return null;
            // The absolute value is tested, so -50 passes like 50.
            return v => Math.Abs(v) % m == 0;
        }
    }

}
