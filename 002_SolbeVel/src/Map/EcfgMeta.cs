/*
 * Reads a CommonEDC .ecfg project XML file in one forward pass with XmlReader. It builds an
 * EcfgMetaFile holding the project header fields and one EcfgParam per operation element, keyed by
 * that operation's numeric address. Looks does a cheap check of the first 512 characters for the
 * root tag and can be used before Load. During Load, the operation currently being filled is the
 * main parser state. Elements outside an operation set header fields, elements inside one set
 * parameter fields, and the closing operation tag stores the parameter. Numeric text goes through
 * tolerant helpers that return zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace SolbeVel.Map
{
    /// <summary>
    /// One operation from a CommonEDC .ecfg ("Project configuration") XML file:
    /// its 32-bit tune ID, name, description, units, value range and scaling.
    /// </summary>
    public sealed class EcfgParam
    {
        /// <summary>
        /// Comes from the operation's address element; zero means the element was absent or
        /// unparsable, and Load does not store such operations.
        /// </summary>
        public uint Id;
        public string Name = "";
        public string Desc = "";
        public string Units = "";
        public string Status = "";
        /// <summary>
        /// Resolution and ScalarMul keep 1.0 when their element is absent, but present text that
        /// fails to parse sets them to 0.0 through D.
        /// </summary>
        public double Min, Max, Resolution = 1.0, ScalarMul = 1.0;
        /// <summary>
        /// Parsed as doubles and truncated to int, so "2.9" gives 2 and "-1.5" gives -1.
        /// </summary>
        public int DataLength = 1, ElementCount = 1;
        public bool Signed, IsTable;
    }

    public sealed class EcfgMetaFile
    {
        public string Path = "";
        public string Version = "", Module = "", ProductId = "";
        public string ByteOrder = "";
        /// <summary>
        /// Accepts hex with or without a 0x prefix; 0 if the element is missing or invalid.
        /// </summary>
        public uint IndexTableAddress;

        /// <summary>Any byte order other than INTEL is treated as big-endian.</summary>
        public bool BigEndian =>
            !ByteOrder.StartsWith("INTEL", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A later operation with the same Id replaces the earlier one.
        /// </summary>
        public Dictionary<uint, EcfgParam> ById = new();
        public List<string> Notes = new();
    }

    public static class EcfgMeta
    {
        /// <summary>Cheap sniff — looks like an .ecfg CommonEDC project.</summary>
        public static bool Looks(string path)
        {
            try
            {
                // Reads at most 512 characters, so the root tag must appear near the start; any
                // I/O or path error returns false through the catch.
                using var sr = new StreamReader(path);
                var head = new char[512];
                int n = sr.Read(head, 0, head.Length);
                return new string(head, 0, Math.Max(0, n)).Contains("<cedcProject");
            }
            catch { return false; }
        }

        /// <summary>
        /// Stream-parses the .ecfg into one <see cref="EcfgParam"/> per operation.
        /// <paramref name="progress"/> receives the op-found count as it streams.
        /// </summary>
        public static EcfgMetaFile Load(string path, Action<int>? progress = null)
        {
            var m = new EcfgMetaFile { Path = path };

            // Whitespace-only nodes are skipped, so the loop sees elements and end tags directly.
            var settings = new XmlReaderSettings
            {
                IgnoreComments = false,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore,
            };
            using var r = XmlReader.Create(path, settings);

            EcfgParam? cur = null;
            string? leaf = null;        // local name of the element currently being read
            bool advanced = true;       // false when ReadElementContentAsString() already moved to the next node
            // When advanced is false, ReadElementContentAsString has already left the reader on
            // the next node, so the body runs again without Read; calling Read there would skip
            // that sibling.
            while (advanced && r.Read() || !advanced)
            {
                advanced = true;
                if (r.NodeType == XmlNodeType.Element)
                {
                    string name = r.LocalName;
                    if (name == "operation")
                    {
                        // Starting a new operation discards any unfinished one that never reached
                        // its end tag.
                        cur = new EcfgParam { Name = r.GetAttribute("name") ?? "" };
                    }
                    else if (name == "valueType" && cur != null)
                    {
                        // The xsi:type attribute is matched by namespace URI, so any prefix bound
                        // to that namespace works.
                        cur.IsTable = (r.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance")
                                       ?? "") == "rasTTableValueType";
                    }

                    leaf = r.LocalName;
                    // Empty elements such as <units/> have no content to read, so the field keeps
                    // its default.
                    if (cur != null && !r.IsEmptyElement)
                    {
                        switch (leaf)
                        {
                            // Each case consumes the element's text and end tag, hence advanced =
                            // false.
                            case "address": cur.Id = ParseId(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            case "description": cur.Desc = r.ReadElementContentAsString(); leaf = null; advanced = false; break;
                            case "status": cur.Status = r.ReadElementContentAsString(); leaf = null; advanced = false; break;
                            case "units": cur.Units = r.ReadElementContentAsString(); leaf = null; advanced = false; break;
                            case "minimumValue": cur.Min = D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            case "maximumValue": cur.Max = D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            case "resolutionFactor": cur.Resolution = D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            case "scalarMultiplier": cur.ScalarMul = D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            // True for any trimmed text starting with Y or y, e.g. "Yes"; anything
                            // else, including "1", gives false.
                            case "signed": cur.Signed = r.ReadElementContentAsString().Trim()
                                                            .StartsWith("Y", StringComparison.OrdinalIgnoreCase); leaf = null; advanced = false; break;
                            case "dataLength": cur.DataLength = (int)D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                            case "elementCount": cur.ElementCount = (int)D(r.ReadElementContentAsString()); leaf = null; advanced = false; break;
                        }
                    }
                    else if (cur == null && !r.IsEmptyElement)
                    {
                        // Header fields are read only outside an operation, so same-named children
                        // of an operation cannot overwrite them.
                        switch (leaf)
                        {
                            case "commonEdcProjectVersion": m.Version = r.ReadElementContentAsString(); advanced = false; break;
                            case "module": m.Module = r.ReadElementContentAsString(); advanced = false; break;
                            case "productId": m.ProductId = r.ReadElementContentAsString(); advanced = false; break;
                            case "byteOrder": m.ByteOrder = r.ReadElementContentAsString(); advanced = false; break;
                            case "indexTableAddress": m.IndexTableAddress = ParseHex(r.ReadElementContentAsString()); advanced = false; break;
                        }
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "operation")
                {
                    // Progress reports the dictionary size, so a duplicate Id replaces an entry
                    // without raising the count.
                    if (cur != null && cur.Id != 0)
                    {
                        m.ById[cur.Id] = cur;
                        if (progress != null)
                            progress(m.ById.Count);
                    }
                    cur = null;
                }
            }

            // The index address prints as uppercase hex, e.g. 0x1A2B.
            m.Notes.Add($"{m.ProductId} · {m.Version} · {m.Module} · {m.ByteOrder} · {m.ById.Count} ops · index @0x{m.IndexTableAddress:X}");
            return m;
        }

        private static uint ParseId(string s)
            => uint.TryParse((s ?? "").Trim(), out var v) ? v : 0u;

        private static double D(string s)
            => double.TryParse((s ?? "").Trim(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var d) ? d : 0.0;

        private static uint ParseHex(string s)
        {
            s = (s ?? "").Trim();
            // HexNumber does not accept a 0x prefix, so it is stripped first; "0x8000" gives
            // 32768.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(2);
            return uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0u;
        }
    }
}
