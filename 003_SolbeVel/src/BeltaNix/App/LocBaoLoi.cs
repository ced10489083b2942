using System.Text.RegularExpressions;

namespace BeltaNix.App
{
    /// <summary>A word that must not leave the computer.</summary>
    internal readonly record struct TuRieng(string Tu, string Nhan);

    /// <summary>
    /// Removes ECU and user identifiers from text before it is sent.
    /// </summary>
    internal static class LocBaoLoi
    {
        /// <summary>Shorter words are not shown. "on", "at" and "no" are ordinary.</summary>
        internal const int TuNganNhat = 3;

        internal static string Loc(string? s, IEnumerable<TuRieng>? tuRieng = null)
        {
            // Null becomes an empty string, so callers always get a non-null result.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try
            {
                // Addresses first: the scheme and host stay, the user part and the path go.
                s = Url.Replace(s, m =>
                {
                    // Group 2 is the host, group 3 whatever follows it. A bare "/" stays; anything
                    // longer becomes "/<…>".
                    var nhom = m.Groups[2].Value;
                    var duoi = m.Groups[3].Value;
                    return m.Groups[1].Value + "://" + (Email.IsMatch(nhom) ? "<email>" : nhom) + (duoi.Length > 1 ? "/<…>" : duoi);
                });
                // After the URL pass, so an address inside a URL is not matched twice.
                s = Email.Replace(s, "<email>");
                // Drive and network paths.
                s = DuongDan.Replace(s, ThayDuongDan);

                // A word that must not appear. Put in by the caller, so it covers things this
                // file does not know about: the user name, the machine, the customer.
                foreach (var (tu, nhan) in SapXep(tuRieng))
                {
                    // The lookarounds stop a word matching inside a longer one, e.g. "ann" inside
                    // "annual". Each word is built at run time with the same time limit.
                    var bt = new Regex(@"(?<![\p{L}\p{N}_])" + Regex.Escape(tu) + @"(?![\p{L}\p{N}_])",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Han);
                    s = bt.Replace(s, nhan);
                }
                // A bare file name is the user's own file name. Checked after a path, so the folder is removed too.
                s = FileTran.Replace(s, m => "<file>." + m.Groups[1].Value);
                // A VIN as such — 17 characters of letters and digits with no separators.
                s = Vin.Replace(s, "<vin>");
                // The machine code is shown with hyphens.
                s = MaMay.Replace(s, "<machine-id>");
                // Order matters: paths before bare file names, and file names before the VIN and
                // machine-id passes.
                return s;
            }
            catch (RegexMatchTimeoutException)
            {
                // The report goes out even when a line cannot be filtered. The whole line is removed
                // instead of guessed at.
                return "<removed: text could not be filtered>";
            }
        }
        /// <summary>
        /// Every pattern has this limit. Overrunning it throws, and the whole text is then
        /// replaced.
        /// </summary>
        private static readonly TimeSpan Han = TimeSpan.FromSeconds(2);

        // The scheme and host stay. Anything after the host is dropped without checking what it was.
        private static readonly Regex Url = new(
            @"\b([A-Za-z][A-Za-z0-9+.\-]*)://(?:[^\s/@""'<>]*@)?([^\s/""'<>?#]*)([^\s""'<>]*)",
            RegexOptions.CultureInvariant, Han);
        // An e-mail address on its own.
        private static readonly Regex Email = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
            RegexOptions.CultureInvariant, Han);

        // A drive path or a network path. Spaces and non-breaking spaces stay part of the path (Windows allows both).
        private static readonly Regex DuongDan = new(
            @"(?<![A-Za-z0-9])(?:[A-Za-z]:[\\/]|\\\\[^\\/\s""'<>|*?:]+[\\/])(?:(?![A-Za-z]:[\\/])[^\r\n\t""'<>|*?:])*",
            RegexOptions.CultureInvariant, Han);
        /// <summary>
        /// Any extension of 1-10 characters before an end, space or punctuation. The last match in
        /// a path part wins.
        /// </summary>
        private static readonly Regex DuoiCuoi = new(@"\.([A-Za-z0-9_]{1,10})(?=$|[\s,;.)\]])",
            RegexOptions.CultureInvariant, Han);

        /// <summary>
        /// Extensions of the data files this program works with. Keep the groups together.
        /// </summary>
        internal static readonly string[] DuoiDuLieu =
        {
            // map and flash data
            "ols", "kp", "bin", "ori", "mod", "hex", "s19", "s28", "s37", "srec", "mot", "a2l", "ecfg", "e2m",
            // tables, logs and containers
            "csv", "txt", "log", "xml", "json", "zip", "rar", "7z", "dam", "damos", "frf", "fls", "xdf", "cpr", "ini", "dat", "pdf",
            // file formats of other tuning programs
            "eif", "nav", "bnn", "bkr", "tmp", "mpk", "ecu", "dtc", "lua", "kess", "ktag"
        };

        /// <summary>
        /// A file name ends at a space, a slash or punctuation. Placed after a <c>.</c>. Any
        /// earlier path part is removed by the path pattern already.
        /// </summary>
        private static readonly Regex FileTran = new(
            @"(?<=^|[\s'""(\[=,;\\/])[^\s\\/:*?""<>|'(\[\]]+\.(" + string.Join("|", DuoiDuLieu) + @")(?![A-Za-z0-9_(])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Han);
        // A VIN has no I, O or Q. With boundaries this does not cut into a longer number.
        private static readonly Regex Vin = new(@"(?<![A-Za-z0-9])(?=[A-HJ-NPR-Z0-9]*[0-9])(?=[A-HJ-NPR-Z0-9]*[A-HJ-NPR-Z])[A-HJ-NPR-Z0-9]{17}(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant, Han);
        // The machine code is grouped 4-4-4-4.
        private static readonly Regex MaMay = new(@"(?<![A-Za-z0-9])[A-Z0-9]{4}(?:-[A-Z0-9]{4}){3}(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant, Han);

        /// <summary>
        /// Words that start an error clause. Text after a path that begins with one of these is
        /// kept as message, not path.
        /// </summary>
        private static readonly string[] TuCauBao = { "not", "is", "isn't", "was", "wasn't", "were", "does", "doesn't", "did", "could", "couldn't", "cannot", "can't", "already", "because", "failed", "denied", "exists", "has", "have", "may", "might", "will", "would", "should", "must", "contains" };

        /// <summary>The longest word goes first, so a shorter user name cannot cut into a longer one.</summary>
        private static IEnumerable<TuRieng> SapXep(IEnumerable<TuRieng>? tuRieng)
            => (tuRieng ?? Enumerable.Empty<TuRieng>())
                .Select(t => new TuRieng((t.Tu ?? "").Trim(), t.Nhan))
                .Where(t => t.Tu.Length >= TuNganNhat && !string.IsNullOrEmpty(t.Nhan))
                .GroupBy(t => t.Tu, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .OrderByDescending(t => t.Tu.Length);

        /// <summary>
        /// A path pattern may swallow the rest of the message, because spaces are allowed. This
        /// keeps the file extension and message words but drops the names.
        /// </summary>
        private static string ThayDuongDan(Match m)
        {
            var s = m.Value;
            // Only the last part of the path is looked at; the folders before it go.
            var cat = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
            var phan = s[(cat + 1)..];

            Match? cuoi = null;
            foreach (Match x in DuoiCuoi.Matches(phan)) cuoi = x;
            if (cuoi != null) return "<file>." + cuoi.Groups[1].Value + phan[(cuoi.Index + cuoi.Length)..];

            // No known extension. Keep the end only if what follows is part of an error message.
            for (var i = 0; i < phan.Length; i++)
            {
                if (phan[i] != ' ' && phan[i] != '\u00A0') continue;
                var j = phan.IndexOfAny(new[] { ' ', '\u00A0' }, i + 1);
                var tu = (j < 0 ? phan[(i + 1)..] : phan[(i + 1)..j]).TrimEnd('.', ',', ';', ':');
                if (Array.Exists(TuCauBao, x => string.Equals(x, tu, StringComparison.OrdinalIgnoreCase)))
                    return "<folder>" + phan[i..];
            }
            return "<folder>";
        }
    }
}
