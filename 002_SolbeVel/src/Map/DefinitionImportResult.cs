/*
 * Collects a definition import's outcome: the maps produced, rejected entries as text, and a
 * summary string.
 */
using System.Collections.Generic;

namespace SolbeVel.Map
{
    // ---------------- results & diagnostics ----------------

    internal sealed class DefinitionImportResult
    {
        internal readonly List<OlsMap> Maps = new();
        internal readonly List<string> Rejected = new();
        internal string Summary = "";
    }
}
