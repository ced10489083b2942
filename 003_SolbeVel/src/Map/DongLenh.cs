using System.Globalization;

namespace SolbeVel.Map
{
    /// <summary>One command on the command line, already worked out.</summary>
    internal sealed class LenhDong
    {
        public LoaiLenhDong Loai;
        public char Phep;
        public double So;
        public bool PhanTram;
        public long DiaChi, DiaChi2;
        public string? LyDo;
        public string Goc = "";
    }

    /// <summary>
    /// The command line: each command is worked out here and nothing moves
    /// until every one of them has parsed, so a command line is one undo.
    /// The grammar the WinForms editor wrote beside its parser.
    /// </summary>
    internal static class DongLenh
    {
        /// <summary>A command line: commands separated by ';'. A command is a cell
        /// (a map's own units), an address, a range (from..to), a move addressed
        /// straight at the command, an edit (/ * + =) of it, or text for a
        /// window, an axis or a map property. // starts a comment.</summary>
        internal static List<LenhDong> Doc(string dong)
        {
            var ds = new List<LenhDong>();
            // Every ';' splits commands; a ';' inside a comment still splits, so text after it is
            // parsed as a new command.
            foreach (string g in (dong ?? "").Split(';'))
            {
                var t = g;
                int ss = t.IndexOf("//", StringComparison.Ordinal);
                // Everything after // in a command is dropped before trimming.
                if (ss >= 0) t = t.Substring(0, ss);
                t = t.Trim(); if (t.Length == 0) continue;
                ds.Add(MotLenh(t));
            }
            return ds;
        }

        // one command, in the file's own tree
        private static LenhDong MotLenh(string s)
        {
            var d = new LenhDong { Goc = s };
            if (s.StartsWith("lua:", StringComparison.OrdinalIgnoreCase))
                return ChuaCo(d, "LUA commands are not available.");
            if (s[0] == ':')
            {
                string conLai = s.Substring(1).Trim();
                // A leading + or - makes the jump relative to the current position; otherwise the
                // address is absolute.
                bool tuongDoi = conLai.StartsWith("+") || conLai.StartsWith("-");
                if (!Hex(tuongDoi ? conLai.Substring(1).Trim() : conLai, out long v))
                    return Loi(d, "a hex address must follow ':'.");
                d.Loai = tuongDoi ? LoaiLenhDong.NhayTuongDoi : LoaiLenhDong.Nhay;
                d.DiaChi = tuongDoi && conLai[0] == '-' ? -v : v; return d;
            }
            int c = s.IndexOf("..", StringComparison.Ordinal);
            // c > 0 requires a start address, so "..1FF" is not read as a range.
            if (c > 0)
            {
                if (!Hex(s.Substring(0, c), out long x) || !Hex(s.Substring(c + 2), out long y))
                    return Loi(d, "a range is written as hex..hex (for example 100..1FF).");
                d.Loai = LoaiLenhDong.Chon;
                (d.DiaChi, d.DiaChi2) = x <= y ? (x, y) : (y, x); return d;
            }
            if ("+*/=".IndexOf(s[0]) >= 0)
            {
                var vt = s.Substring(1).Trim();
                bool pt = vt.EndsWith("%"); if (pt) vt = vt.Substring(0, vt.Length - 1).Trim();
                // Only + takes a percentage, so "*10%" is refused instead of being read as *10.
                if (pt && s[0] != '+') return Loi(d, "'%' only works after '+' (for example +10%).");
                if (!So(vt, out double so))
                    return Loi(d, "a number of 0 or more (decimal point '.', or 0x… for hex) must follow '" + s[0] + "'.");
                // "/0" is refused here, so Ap never divides by zero from a parsed command.
                if (s[0] == '/' && so == 0) return Loi(d, "division by zero.");
                d.Loai = LoaiLenhDong.Tinh; d.Phep = s[0]; d.So = so; d.PhanTram = pt; return d;
            }
            // A '=' anywhere after the first character marks name=value, which is reported as not
            // available yet.
            if (s.IndexOf('=') > 0)
                return ChuaCo(d, "commands for other windows / axes and map properties (name=value) are not available yet.");
            // Anything else is kept as plain text for the caller.
            d.Loai = LoaiLenhDong.Chu; return d;
        }

        /// <summary>Apply one arithmetic command.</summary>
        internal static double Ap(LenhDong l, double x)
        {
            switch (l.Phep)
            {
                // +10% multiplies by 1.10, so 200 becomes 220.
                case '+': return l.PhanTram ? x * (1 + l.So / 100) : x + l.So;
                case '*': return x * l.So;
                case '/': return x / l.So;
                default: return l.So;   // =
            }
        }

        /// <summary>
        /// Rounds like C#'s (int) cast, not Math.Round (which is banker's) and
        /// not away-from-zero: both read 102.6 as 103.
        /// </summary>
        internal static long Tho(double v)
        {
            if (double.IsNaN(v)) return 0;
            double xu = MapEditorForm.ThoContents(v);
            // Results are capped at ±9e18 so the cast to long stays in range.
            return xu >= 9e18 ? 9000000000000000000L : xu <= -9e18 ? -9000000000000000000L : (long)xu;
        }

        /// <summary>A command number: decimal, hex (0x...) or a fraction.
        /// Any other fraction base could not round-trip through stored axes.</summary>
        internal static bool So(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrEmpty(s)) return false;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                string hex = s.Substring(2);
                if (hex.Length == 0 || !ulong.TryParse(hex,
                        NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong x)) return false;
                v = x; return true;
            }
            int d = 0, n = 0;
            foreach (char k in s)
            { if (k == '.') { if (++d > 1) return false; } else if (k >= '0' && k <= '9') n++; else return false; }
            return n > 0 && double.TryParse(s,
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v) && !double.IsInfinity(v);
        }
        private static bool Hex(string s, out long v)
        {
            s = (s ?? "").Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            // AllowHexSpecifier has no "0x" form, so the prefix is removed first; an empty string
            // is refused.
            return long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v) && s.Length > 0;
        }
        private static LenhDong ChuaCo(LenhDong l, string lyDo) { l.Loai = LoaiLenhDong.ChuaCo; l.LyDo = lyDo; return l; }
        private static LenhDong Loi(LenhDong l, string lyDo) { l.Loai = LoaiLenhDong.Loi; l.LyDo = lyDo; return l; }
    }
}
