namespace BeltaNix.App
{
    /// <summary>
    /// The last commands given in this program since it was opened. Checked by H6.
    /// </summary>
    internal sealed class LichSuLenh
    {
        private readonly int _toiDa;
        private readonly Queue<string> _ds = new();
        private readonly object _khoa = new();

        /// <summary>
        /// A limit below 1 is raised to 1, so the newest command is always kept.
        /// </summary>
        internal LichSuLenh(int toiDa = 50) { _toiDa = Math.Max(1, toiDa); }

        internal void Ghi(DateTime luc, string ten)
        {
            // Menu accelerators: "&&" stays as "&", a single "&" goes.
            var s = (ten ?? "").Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&").Trim();
            if (s.Length == 0) return;
            lock (_khoa)
            {
                // Time of day only. Entries with the same time stay in the order they were added.
                _ds.Enqueue(luc.ToString("HH:mm:ss") + "  " + s);
                while (_ds.Count > _toiDa) _ds.Dequeue();
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate while other threads
        /// record commands.
        /// </summary>
        internal IReadOnlyList<string> DanhSach() { lock (_khoa) return _ds.ToArray(); }
    }
}
