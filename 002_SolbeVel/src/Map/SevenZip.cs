using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolbeVel.DinhDang;

namespace SolbeVel.Map
{
    /// <summary>
    /// Minimal managed 7z reader: lists the entries of an archive and extracts them.
    /// Supports folders built from Copy, LZMA, LZMA2, BCJ (x86) and Delta coders chained
    /// one in / one out; any other coder or a multi-stream coder graph is rejected.
    /// </summary>
    public static class SevenZip
    {
        /// <summary>
        /// The six-byte 7z signature; both Looks and LoadArchive compare an archive's first six
        /// bytes against it.
        /// </summary>
        static readonly byte[] Signature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

        /// <summary>
        /// Upper bound on one folder's decoded byte count, guarding a hostile 7z header
        /// against exhausting memory through <c>UnpackSize</c>.
        /// </summary>
        const long kMaxFolderOut = 256L * 1024 * 1024;

        /// <summary>
        /// Upper bound on the (encoded or operand) header byte count. A real header is
        /// a few KB, so this only stops a crafted archive driving an enormous allocation.
        /// </summary>
        const long kMaxHeader = 64L * 1024 * 1024;

        /// <summary>
        /// Upper bound on the entry count a header may declare. A real archive carries
        /// at most tens of thousands of entries; this bounds the per-entry list growth
        /// a crafted header could otherwise pin.
        /// </summary>
        const int kMaxEntries = 1_000_000;

        /// <summary>Property IDs of the 7z container format.</summary>
        const int kEnd = 0x00, kHeader = 0x01, kArchiveProperties = 0x02, kAdditionalStreamsInfo = 0x03,
                  kMainStreamsInfo = 0x04, kFilesInfo = 0x05, kPackInfo = 0x06, kUnPackInfo = 0x07,
                  kSubStreamsInfo = 0x08, kSize = 0x09, kCRC = 0x0A, kFolder = 0x0B, kCodersUnPackSize = 0x0C,
                  kNumUnPackStream = 0x0D, kEmptyStream = 0x0E, kEmptyFile = 0x0F, kAnti = 0x10, kName = 0x11,
                  kEncodedHeader = 0x17, kDummy = 0x19;

        public static bool Looks(string path)
        {
            try
            {
                // Only the six signature bytes are checked, so a truncated or corrupt archive can
                // still pass this test.
                using var fs = File.OpenRead(path);
                var h = new byte[6];
                if (fs.Read(h, 0, 6) != 6) return false;
                for (var i = 0; i < 6; i++)
                    if (h[i] != Signature[i]) return false;
                return true;
            }
            catch
            {
                // Any failure to open or read the file, including a missing one or denied access,
                // is reported as "not a 7z file".
                return false;
            }
        }

        /// <summary>
        /// Cache of one decoded solid folder (a folder holding several entries), so a batch
        /// of extractions from it decodes it once. The key is the archive identity
        /// (<c>full path + size + write-ticks</c>) plus the folder number, so a stale buffer
        /// is never served against a different archive. Folders larger than
        /// <see cref="kMaxCache"/> are not cached.
        /// </summary>
        static readonly object CacheLock = new object();
        static string _cacheKey;
        static byte[] _cacheData;

        const long kMaxCache = 64L * 1024 * 1024;

        /// <summary>Entries in one archive, including empty (directory / anti-file) ones.</summary>
        public static List<SevenZipEntry> List(string path)
        {
            using var fs = OpenFile(path);
            return LoadArchive(fs).Entries;
        }

        /// <summary>The uncompressed bytes of one entry; empty for an entry without data.</summary>
        public static byte[] Extract(string path, string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new FileNotFoundException("7z: requested entry name is empty in " + PathLeaf(path));
            using var fs = OpenFile(path);
            var a = LoadArchive(fs);
            var i = ResolveEntryIndex(a, name, path);
            return ExtractEntry(fs, a, i, CacheKeyFor(path));
        }

        /// <summary>
        /// Extract the first (file, non-directory) entry whose name <paramref name="match"/> accepts,
        /// opening and parsing the archive exactly once. Returns <c>false</c> when no entry matches
        /// (or no predicate is given), leaving the output parameters null.
        /// </summary>
        public static bool TryExtractFirst(string path, System.Func<string, bool> match,
            out string name, out byte[] data)
        {
            name = null;
            data = null;
            if (match == null) return false;
            using var fs = OpenFile(path);
            var a = LoadArchive(fs);
            // The cache key is computed once here, so it is the same for every entry read in this
            // call.
            var ck = CacheKeyFor(path);
            for (var i = 0; i < a.Entries.Count; i++)
            {
                var e = a.Entries[i];
                // Directory entries are skipped, while an empty file entry can still match and
                // extracts as an empty array.
                if (e.IsDir || !match(e.Name)) continue;
                name = e.Name;
                data = ExtractEntry(fs, a, i, ck);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Open one archive once for a <em>batch</em> of lookups, instead of re-opening the
        /// file and re-parsing the 7z header on every <see cref="Extract(string,string)"/> call.
        /// </summary>
        public static Session OpenSession(string path) => Session.Start(path);

        /// <summary>
        /// One archive, opened and parsed a single time, extracted from repeatedly. The cache
        /// key is computed once for the whole batch.
        /// </summary>
        public sealed class Session : System.IDisposable
        {
            readonly FileStream _fs;
            readonly Archive _a;
            // Cache key = full path + size + write-ticks, the same form Extract(path,name) uses.
            readonly string _key;

            Session(FileStream fs, Archive a, string key) { _fs = fs; _a = a; _key = key; }

            internal static Session Start(string path)
            {
                var fs = OpenFile(path);
                try
                {
                    return new Session(fs, LoadArchive(fs), CacheKeyFor(path));
                }
                catch
                {
                    // The stream is disposed only when header parsing fails. On success the
                    // Session owns it and disposes it in Dispose.
                    try { fs.Dispose(); } catch { }
                    throw;
                }
            }

            public IReadOnlyList<SevenZipEntry> Entries => _a.Entries;

            /// <summary>The uncompressed bytes of one entry by index; empty for an entry without data.</summary>
            public byte[] Read(int index) => ExtractEntry(_fs, _a, index, _key);

            /// <summary>
            /// Index of the first file entry whose path <paramref name="match"/> accepts, or -1. The
            /// predicate receives the raw entry path.
            /// </summary>
            public int IndexOf(System.Func<string, bool> match)
            {
                if (match == null) return -1;
                for (var i = 0; i < _a.Entries.Count; i++)
                    if (!_a.Entries[i].IsDir && match(_a.Entries[i].Name)) return i;
                return -1;
            }

            public void Dispose() { try { _fs.Dispose(); } catch { } }
        }

        static int ResolveEntryIndex(Archive a, string name, string path)
        {
            var want = NormPath(name);
            var resolved = -1;
            var matches = 0;
            for (var i = 0; i < a.Entries.Count; i++)
            {
                var e = a.Entries[i];
                if (e.IsDir) continue;

                // An exact path hit is unambiguous and always wins.
                if (string.Equals(e.Name, name, StringComparison.Ordinal)) return i;

                // Otherwise compare with slashes normalised and case ignored, and resolve
                // only a unique hit.
                if (NormPath(e.Name) == want)
                {
                    // Only the first case-insensitive hit is kept. The count decides later whether
                    // the name is ambiguous.
                    if (matches++ == 0) resolved = i;
                }
            }
            if (matches == 1) return resolved;
            if (matches > 1)
                throw new InvalidDataException("7z " + PathLeaf(path) + ": ambiguous entry, " +
                    matches + " archive entries match '" + name + "'");
            throw new FileNotFoundException("7z: no entry '" + name + "' in " + PathLeaf(path));
        }

        /// <summary>Open an archive, turning every open failure into a file-not-found or invalid-data error.</summary>
        static FileStream OpenFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new FileNotFoundException("7z: no archive path given");
            try
            {
                return File.OpenRead(path);
            }
            catch (FileNotFoundException)
            {
                throw new FileNotFoundException("7z: archive not found: " + path, path);
            }
            catch (DirectoryNotFoundException)
            {
                throw new FileNotFoundException("7z: archive folder not found: " + path, path);
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidDataException("7z: access to " + path + " is denied");
            }
            catch (PathTooLongException)
            {
                throw new InvalidDataException("7z: archive path too long: " + path);
            }
            catch (NotSupportedException)
            {
                throw new InvalidDataException("7z: invalid archive path: " + path);
            }
            catch (ArgumentException)
            {
                throw new InvalidDataException("7z: invalid archive path: " + path);
            }
            catch (IOException ex)
            {
                throw new InvalidDataException("7z: cannot open " + path + ": " + ex.Message);
            }
        }

        static string PathLeaf(string p)
        {
            if (string.IsNullOrEmpty(p)) return "(file)";
            try { return Path.GetFileName(p); }
            catch { return p; }
        }

        /// <summary>
        /// Read exactly <paramref name="count"/> bytes from <paramref name="s"/> at absolute
        /// <paramref name="offset"/>, validating both and bounds-checking against the stream
        /// length, so a hostile (or merely corrupt) pack table pointing past EOF surfaces as an
        /// <c>InvalidDataException</c> or <c>EndOfStreamException</c>.
        /// </summary>
        static byte[] Bytes(Stream s, long offset, long count)
        {
            if (offset < 0) throw new InvalidDataException("7z: negative seek offset " + offset + " in a crafted archive");
            if (count < 0) throw new InvalidDataException("7z: negative length " + count + " in a crafted archive");
            if (count > int.MaxValue) throw new NotSupportedException("7z: entry of " + count + " bytes exceeds the 2 GB limit");

            // Pre-validate against the stream length when seekable — a seek past EOF
            // succeeds and only the read comes back empty.
            long len = -1;
            // A stream that cannot report its length skips the pre-check and relies on the read
            // loop to find a short file.
            try { if (s.CanSeek) len = s.Length; } catch { }
            if (len >= 0 && (offset > len || count > len - offset))
                throw new EndOfStreamException("7z: cannot read " + count + " bytes at offset " + offset +
                    " (stream is " + len + " bytes)");

            s.Position = offset;
            var d = new byte[count];
            var n = 0;
            // The cast is safe because count was already limited to int.MaxValue above.
            var total = (int)count;
            while (n < total)
            {
                var r = s.Read(d, n, total - n);
                if (r <= 0) throw new EndOfStreamException("7z: cannot read " + count + " bytes at offset " + offset);
                n += r;
            }
            return d;
        }

        /// <summary>
        /// Parse the container down to a populated <see cref="Archive"/>, resolving the
        /// <c>Encoded_Header</c> indirection so the listing code below sees a single,
        /// uncompressed table.
        /// </summary>
        static Archive LoadArchive(Stream s)
        {
            var h = Bytes(s, 0, 32);
            for (var i = 0; i < 6; i++)
                if (h[i] != Signature[i]) throw new InvalidDataException("7z: missing signature");

            // The start-header CRC covers bytes 12 to 31: the next-header offset, length and CRC
            // fields.
            if (Crc32.Tinh(h, 12, 20) != BitConverter.ToUInt32(h, 8))
                throw new InvalidDataException("7z: corrupt start header");

            var hdrOff = BitConverter.ToInt64(h, 12);
            var hdrLen = BitConverter.ToInt64(h, 20);
            var hdrCrc = BitConverter.ToUInt32(h, 28);
            var a = new Archive();
            // A zero-length next header means an archive with no entries, so there is nothing to
            // read or check.
            if (hdrLen == 0) return a;               // empty archive
            // The offset is checked against long.MaxValue - 32 so that adding 32 to it cannot
            // wrap.
            if (hdrOff < 0 || hdrLen < 0 || hdrOff > long.MaxValue - 32)
                throw new InvalidDataException("7z: crafted next-header offset " + hdrOff +
                    " / length " + hdrLen + " (would overflow the seek position)");
            if (hdrLen > kMaxHeader)
                throw new NotSupportedException("7z: next header is " + hdrLen + " bytes (limit " + kMaxHeader + ")");

            var hdr = Bytes(s, 32 + hdrOff, hdrLen);
            if (Crc32.Tinh(hdr, 0, hdr.Length) != hdrCrc)
                throw new InvalidDataException("7z: corrupt next header");

            var r = new R(hdr);
            var id = r.ReadId();
            // An encoded header is a StreamsInfo describing one folder whose decoded bytes are the
            // real Header. It is decoded here, and its CRC checked, before parsing continues.
            if (id == kEncodedHeader)
            {
                var si = ReadStreamsInfo(r);
                if (si.Folders.Count != 1) throw new InvalidDataException("7z: Encoded_Header expects exactly one folder, got " + si.Folders.Count);
                var fd = si.Folders[0];
                if (fd.MainSize > kMaxHeader) throw new NotSupportedException("7z: Encoded_Header decodes to " + fd.MainSize + " bytes (limit " + kMaxHeader + ")");
                hdr = DecodeFolder(s, si, 0);
                if (fd.HasCrc && Crc32.Tinh(hdr, 0, hdr.Length) != fd.Crc)
                    throw new InvalidDataException("7z: corrupt Encoded_Header");
                r = new R(hdr);
                id = r.ReadId();
            }
            if (id != kHeader) throw new InvalidDataException("7z: expected Header, got " + id.ToString("X"));
            ReadHeader(r, a);
            return a;
        }

        static void ReadHeader(R r, Archive a)
        {
            var id = r.ReadId();
            if (id == kArchiveProperties)
            {
                while (true)
                {
                    if (r.ReadId() == kEnd) break;
                    r.Skip(r.ReadNumber(), "archive properties");
                }
                id = r.ReadId();
            }
            if (id == kAdditionalStreamsInfo)
            {
                ReadStreamsInfo(r);
                id = r.ReadId();
            }
            if (id == kMainStreamsInfo)
            {
                a.Si = ReadStreamsInfo(r);
                id = r.ReadId();
            }
            // This must run after MainStreamsInfo is read and before the file list, because
            // AddEntry looks up each sub-stream's folder and offset in the index it builds.
            a.BuildSubIndex();
            if (id == kFilesInfo)
            {
                ReadFilesInfo(r, a);
                id = r.ReadId();
            }
            else
            {
                // With no FilesInfo, every sub-stream becomes an entry with a generated name, in
                // stream order.
                for (var i = 0; i < a.Si.SubSizes.Count; i++) AddEntry(a, "entry" + i, i);
            }
            if (id != kEnd) throw new InvalidDataException("7z: unexpected header tail " + id.ToString("X"));
        }

        static StreamsInfo ReadStreamsInfo(R r)
        {
            var si = new StreamsInfo();
            var id = r.ReadId();
            if (id == kPackInfo)
            {
                si.PackPos = r.ReadNumber();
                var nPack = r.ReadCount("pack streams");
                si.PackSizes = new long[nPack];
                for (id = r.ReadId(); id != kEnd; id = r.ReadId())
                {
                    if (id == kSize)
                        for (var i = 0; i < nPack; i++) si.PackSizes[i] = r.ReadNumber();
                    else if (id == kCRC)
                        ReadCrcVector(r, nPack, out _, out _);
                    else throw new InvalidDataException("7z: unexpected PackInfo tail " + id.ToString("X"));
                }
                si.PackOffsets = new long[nPack];
                // PackPos is crafted, like the next-header offset — an unguarded sum wraps
                // negative, so overflow is stopped before a cumulative pack offset is stored.
                if (si.PackPos > long.MaxValue - 32)
                    throw new InvalidDataException("7z: pack position " + si.PackPos +
                        " would overflow the seek position (crafted archive)");
                // Pack positions are measured from the end of the 32-byte start header.
                var off = 32 + si.PackPos;
                for (var i = 0; i < nPack; i++)
                {
                    // The check runs before the addition, so the running offset can never wrap
                    // negative.
                    if (off > long.MaxValue - si.PackSizes[i])
                        throw new InvalidDataException("7z: pack stream " + i + " offsets overflow (crafted archive)");
                    si.PackOffsets[i] = off;
                    off += si.PackSizes[i];
                }
                id = r.ReadId();
            }
            if (id == kUnPackInfo)
            {
                if (r.ReadId() != kFolder) throw new InvalidDataException("7z: expected Folder section");
                var nFold = r.ReadCount("folders");
                // A nonzero external byte would select an external data stream — there is none here.
                if (r.ReadByte() != 0) throw new NotSupportedException("7z: externally-stored coder info is unsupported");
                for (var i = 0; i < nFold; i++) si.Folders.Add(ReadFolder(r));
                if (r.ReadId() != kCodersUnPackSize) throw new InvalidDataException("7z: expected CodersUnpackSize section");
                foreach (var f in si.Folders)
                {
                    f.UnpackSizes = new long[f.TotalOut];
                    for (var j = 0; j < f.TotalOut; j++) f.UnpackSizes[j] = r.ReadNumber();
                }
                for (id = r.ReadId(); id != kEnd; id = r.ReadId())
                {
                    if (id == kCRC)
                    {
                        ReadCrcVector(r, nFold, out var def, out var crc);
                        for (var i = 0; i < nFold; i++) { si.Folders[i].HasCrc = def[i]; si.Folders[i].Crc = crc[i]; }
                    }
                    else r.Skip(r.ReadNumber(), "unpack info property");
                }
                var pi = 0;
                // Folders take pack streams in order, so each folder's first pack stream is the
                // running total of the folders before it.
                foreach (var f in si.Folders) { f.FirstPackIndex = pi; pi += f.PackedIndices.Length; }
                // The folder graphs declare their combined pack-stream count themselves;
                // a hostile total must not drive FirstPackIndex+i indexing past
                // the actual PackSizes/PackOffsets arrays.
                if (pi > si.PackSizes.Length)
                    throw new InvalidDataException("7z: folders reference " + pi + " packed streams but only " + si.PackSizes.Length + " exist");
                id = r.ReadId();
            }

            si.NumUnpackStreams = new int[si.Folders.Count];
            for (var i = 0; i < si.Folders.Count; i++) si.NumUnpackStreams[i] = 1;
            if (id == kSubStreamsInfo)
            {
                ReadSubStreamsInfo(r, si);
                id = r.ReadId();
            }
            else
            {
                foreach (var f in si.Folders)
                {
                    si.SubSizes.Add(f.MainSize);
                    si.SubCrcs.Add(f.Crc);
                    si.SubCrcDefined.Add(f.HasCrc);
                }
            }
            if (id != kEnd) throw new InvalidDataException("7z: unexpected StreamsInfo tail " + id.ToString("X"));
            return si;
        }

        static void ReadSubStreamsInfo(R r, StreamsInfo si)
        {
            var nFold = si.Folders.Count;
            var id = r.ReadId();
            if (id == kNumUnPackStream)
            {
                long total = 0;
                for (var i = 0; i < nFold; i++)
                {
                    si.NumUnpackStreams[i] = r.ReadCount("files per folder");
                    total += si.NumUnpackStreams[i];
                    // The stream count is bounded like the file list, so a crafted header
                    // cannot split the folders into an unbounded number of entries.
                    if (total > kMaxEntries)
                        throw new NotSupportedException("7z: more than " + kMaxEntries + " streams per archive");
                }
                id = r.ReadId();
            }
            if (id == kSize)
            {
                for (var i = 0; i < nFold; i++)
                {
                    // A folder without streams contributes no sizes.
                    var n = si.NumUnpackStreams[i];
                    if (n == 0) continue;
                    long folderSize = si.Folders[i].MainSize;
                    long consumed = 0;
                    // Only n-1 sizes are stored in the header, so j starts at 1.
                    for (var j = 1; j < n; j++)
                    {
                        var s = r.ReadNumber();
                        // The implicit last entry is MainSize - consumed; a declared size past
                        // that forces a negative size and corrupts the sub-stream index.
                        if (s > folderSize - consumed)
                            throw new InvalidDataException("7z: folder " + i + " sub-stream size sum " + (consumed + s) + " exceeds folder size " + folderSize);
                        si.SubSizes.Add(s);
                        consumed += s;
                    }
                    // The last stream of a folder has no declared size and takes whatever the
                    // earlier ones left. For example, a 1000-byte folder with declared sizes 300
                    // and 200 gives a third stream of 500.
                    si.SubSizes.Add(folderSize - consumed);
                }
                id = r.ReadId();
            }
            else
            {
                for (var i = 0; i < nFold; i++)
                {
                    var n = si.NumUnpackStreams[i];
                    if (n > 1) throw new InvalidDataException("7z: a folder declares several streams but no SubStreamsInfo sizes");
                    if (n == 1) si.SubSizes.Add(si.Folders[i].MainSize);
                }
            }

            var numDigests = 0;
            for (var i = 0; i < nFold; i++)
            {
                var k = si.NumUnpackStreams[i];
                // A folder holding exactly one stream that already carries a folder CRC takes no
                // digest from this vector. Every other stream needs one, so numDigests counts only
                // those.
                if (k != 1 || !si.Folders[i].HasCrc) numDigests += k;
            }
            var defs = new List<uint>();
            var digests = new List<bool>();

            for (; id != kEnd; id = r.ReadId())
            {
                if (id == kCRC)
                {
                    ReadCrcVector(r, numDigests, out var def, out var crc);
                    var k = 0;
                    for (var i = 0; i < nFold; i++)
                    {
                        var n = si.NumUnpackStreams[i];
                        // This branch reuses the folder CRC and does not advance k, which keeps k
                        // in step with the numDigests entries actually read.
                        if (n == 1 && si.Folders[i].HasCrc)
                        {
                            digests.Add(true);
                            defs.Add(si.Folders[i].Crc);
                        }
                        else
                        {
                            for (var j = 0; j < n; j++)
                            {
                                digests.Add(def[k]);
                                defs.Add(crc[k]);
                                k++;
                            }
                        }
                    }
                }
                else r.Skip(r.ReadNumber(), "sub-streams info property");
            }
            // When no CRC property was present, the digest lists are still filled per stream so
            // that they line up index for index with SubSizes.
            if (digests.Count == 0)
            {
                for (var i = 0; i < nFold; i++)
                    for (var j = 0; j < si.NumUnpackStreams[i]; j++)
                    {
                        var d = si.NumUnpackStreams[i] == 1 && si.Folders[i].HasCrc;
                        digests.Add(d);
                        defs.Add(d ? si.Folders[i].Crc : 0);
                    }
            }
            si.SubCrcDefined = digests;
            si.SubCrcs = defs;
        }

        static void ReadCrcVector(R r, int n, out bool[] defined, out uint[] crc)
        {
            // The count is bounded before any array is allocated from it.
            if (n < 0 || n > kMaxEntries) throw new InvalidDataException("7z: crc count " + n + " is implausible (hostile header)");
            defined = r.ReadBoolVector(n);
            crc = new uint[n];
            for (var i = 0; i < n; i++)
                if (defined[i]) crc[i] = BitConverter.ToUInt32(r.ReadBytes(4), 0);
        }

        static Folder ReadFolder(R r)
        {
            var f = new Folder();
            var nCoders = r.ReadCount("coders");
            // The coder count is kept within 1 to 64, the same range the per-folder stream totals
            // are held to below.
            if (nCoders <= 0 || nCoders > 64) throw new InvalidDataException("7z: implausible coder count " + nCoders);
            for (var i = 0; i < nCoders; i++)
            {
                var b = r.ReadByte();
                var idSize = b & 0xF;
                var complex = (b & 0x10) != 0;
                var hasProps = (b & 0x20) != 0;
                // The 0x80 bit of the attribute byte is rejected here, since this reader does not
                // support it.
                if ((b & 0x80) != 0) throw new NotSupportedException("7z: multi-byte coder attributes are unsupported");
                var c = new Coder { Id = r.ReadBytes(idSize) };
                if (complex)
                {
                    c.NumIn = r.ReadNum32("coder in-streams");
                    c.NumOut = r.ReadNum32("coder out-streams");
                    if (c.NumIn <= 0 || c.NumIn > 64 || c.NumOut <= 0 || c.NumOut > 64)
                        throw new InvalidDataException("7z: coder with " + c.NumIn + " in / " + c.NumOut + " out streams (5.19 limits are 64 / 64)");
                }
                if (hasProps) c.Props = r.ReadBytes(r.ReadNum32("coder properties"));
                f.TotalIn += c.NumIn;
                f.TotalOut += c.NumOut;
                // The running totals are checked after each coder, so the later arrays sized from
                // them stay small.
                if (f.TotalIn > 64 || f.TotalOut > 64)
                    throw new InvalidDataException("7z: folder graph has " + f.TotalIn + " in / " + f.TotalOut + " out streams (5.19 limit is 64 / 64)");
                f.Coders.Add(c);
            }
            // A folder's out-streams form a tree with a single unbound final output, so there are
            // TotalOut-1 bind pairs.
            var nBind = f.TotalOut - 1;
            f.BindIn = new int[nBind];
            f.BindOut = new int[nBind];
            for (var i = 0; i < nBind; i++)
            {
                f.BindIn[i] = r.ReadNum32("folder bind in");
                f.BindOut[i] = r.ReadNum32("folder bind out");
                // An out-of-range bind index would read past the decode state arrays.
                if (f.BindIn[i] >= f.TotalIn || f.BindOut[i] >= f.TotalOut)
                    throw new InvalidDataException("7z: folder bind pair " + f.BindIn[i] + "->" + f.BindOut[i] + " exceeds the folder's " + f.TotalIn + " in / " + f.TotalOut + " out streams");
                // Each in-stream and each out-stream may be bound at most once.
                for (var j = 0; j < i; j++)
                    if (f.BindIn[j] == f.BindIn[i] || f.BindOut[j] == f.BindOut[i])
                        throw new InvalidDataException("7z: duplicate bind-pair index in folder");
            }
            // Every in-stream that no bind pair feeds must come from a pack stream. For example, 2
            // coders with 1 in-stream each and 1 bind pair leave 2-1 = 1 packed stream.
            var nPacked = f.TotalIn - nBind;
            if (nPacked <= 0 || nPacked > f.TotalIn) throw new InvalidDataException("7z: implausible packed stream count " + nPacked);
            // With a single packed stream the header does not list its index, so it is inferred
            // here rather than read.
            if (nPacked == 1)
            {
                // The single packed stream is the first in-stream that no bind pair feeds.
                var packed = -1;
                for (var i = 0; i < f.TotalIn; i++)
                {
                    var bound = false;
                    for (var j = 0; j < nBind; j++) if (f.BindIn[j] == i) { bound = true; break; }
                    if (!bound) { packed = i; break; }
                }
                if (packed < 0) throw new InvalidDataException("7z: folder has no packed stream");
                f.PackedIndices = new[] { packed };
            }
            else
            {
                f.PackedIndices = new int[nPacked];
                for (var i = 0; i < nPacked; i++)
                {
                    f.PackedIndices[i] = r.ReadNum32("packed stream index");
                    if (f.PackedIndices[i] >= f.TotalIn) throw new InvalidDataException("7z: packed stream index " + f.PackedIndices[i] + " >= total in " + f.TotalIn);
                }
            }
            return f;
        }

        static void ReadFilesInfo(R r, Archive a)
        {
            var nF = r.ReadCount("files");
            // List growth tracks the header's declared entry count, so cap it — otherwise a
            // crafted archive can pin allocation churn before the parse even reaches a
            // truncation error.
            if (nF > kMaxEntries)
                throw new NotSupportedException("7z: " + nF + " entries per archive exceeds the " + kMaxEntries + " limit");
            bool[] empty = null, emptyFile = null, anti = null;
            string[] names = null;
            var nEmptyStreams = 0;

            for (; ; )
            {
                var t = r.ReadId();
                if (t == kEnd) break;
                var size = r.ReadNumber();
                // The end of each property is taken from its declared size, and P is set to it
                // after the switch. Unknown property IDs are skipped this way, and so is any part
                // of a known one that is not consumed.
                var after = r.P + size;
                // A crafted property size must not walk the parser past the buffer, so
                // ReadNames' raw r.B[] index cannot fault either.
                if (size < 0 || after > r.B.Length)
                    throw new EndOfStreamException("7z: file property " + size + " bytes runs past the header (" + r.Room + " left)");
                var next = (int)after;
                switch (t)
                {
                    case kEmptyStream:
                        empty = r.ReadBits(nF);
                        // The EmptyFile and Anti bit vectors have one bit per empty stream, so
                        // they depend on this count. This relies on EmptyStream coming before them
                        // in the header.
                        nEmptyStreams = 0;
                        foreach (var b in empty) if (b) nEmptyStreams++;
                        break;
                    case kEmptyFile: emptyFile = r.ReadBits(nEmptyStreams); break;
                    case kAnti: anti = r.ReadBits(nEmptyStreams); break;
                    case kName:
                        if (r.ReadByte() != 0) throw new NotSupportedException("7z: external file names are unsupported");
                        names = ReadNames(r, next, nF);
                        break;
                }
                r.P = next;
            }

            // next2 counts only the entries that have data, which is their index among the
            // sub-streams.
            var next2 = 0;
            var emptyIdx = 0;
            for (var i = 0; i < nF; i++)
            {
                var isEmpty = empty != null && empty[i];
                var name = (names != null && i < names.Length) ? names[i] : "file" + i;
                if (!isEmpty)
                {
                    AddEntry(a, name, next2);
                    next2++;
                }
                else
                {
                    var isFile = emptyFile != null && emptyIdx < emptyFile.Length && emptyFile[emptyIdx];
                    var isAnti = anti != null && emptyIdx < anti.Length && anti[emptyIdx];
                    emptyIdx++;
                    // Anti entries mark deletions, so they are left out of the listing.
                    if (isAnti) continue;
                    a.Entries.Add(new SevenZipEntry { Name = name, Size = 0, IsDir = !isFile });
                    // A folder of -1 tells ExtractEntry to return an empty array without decoding
                    // anything.
                    a.FolderOf.Add(-1);
                    a.OffsetOf.Add(0);
                }
            }
        }

        /// <summary>Map one non-empty file entry to its sub-stream (folder + offset + CRC).</summary>
        static void AddEntry(Archive a, string name, int sub)
        {
            var si = a.Si;
            // Each entry with data needs its own sub-stream. Having more such files than
            // sub-streams means the header is inconsistent.
            if (sub >= si.SubSizes.Count) throw new InvalidDataException("7z: more files than sub-streams");
            var folder = a.SubFolder(sub);
            if (folder < 0) throw new InvalidDataException("7z: file " + sub + " maps to no folder");
            // A negative declared size would yield an impossible copy range later — refuse it here.
            var size = si.SubSizes[sub];
            if (size < 0) throw new InvalidDataException("7z: file " + sub + " has negative unpacked size " + size);
            a.Entries.Add(new SevenZipEntry
            {
                Name = name,
                Size = size,
                IsDir = false,
                HasCrc = sub < si.SubCrcDefined.Count && si.SubCrcDefined[sub],
                Crc = sub < si.SubCrcs.Count ? si.SubCrcs[sub] : 0,
            });
            a.FolderOf.Add(folder);
            a.OffsetOf.Add(a.SubOffset(sub));
        }

        static string[] ReadNames(R r, int end, int expected)
        {
            var names = new string[expected];
            var sb = new System.Text.StringBuilder();
            var idx = 0;
            // Names are null-terminated UTF-16LE strings. A trailing odd byte before the end is
            // ignored.
            while (r.P + 1 < end)
            {
                var c = r.B[r.P] | (r.B[r.P + 1] << 8);
                r.P += 2;
                if (c == 0)
                {
                    if (idx < expected) names[idx] = sb.ToString();
                    idx++;
                    sb.Clear();
                }
                else sb.Append((char)c);
            }
            // A name missing from the list gets the same fallback form ReadFilesInfo uses.
            for (var i = 0; i < expected; i++) if (names[i] == null) names[i] = "file" + i;
            return names;
        }

        /// <summary>
        /// Identity of an archive for the decode cache: its full path, size and write time,
        /// or null when the file cannot be inspected.
        /// </summary>
        static string CacheKeyFor(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // The size and write time are part of the key, so replacing the file at the same
                // path makes the old cache entry miss.
                return fi.FullName + "+" + fi.Length + "+" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return null; }
        }

        static byte[] ExtractEntry(Stream s, Archive a, int index, string cacheKey)
        {
            var folder = a.FolderOf[index];
            var e = a.Entries[index];
            if (folder < 0) return Array.Empty<byte>();
            // Only a folder holding several entries (a solid block) is cached, keyed on the
            // archive identity and the folder number, so a batch of its members decodes it once.
            var si = a.Si;
            // Only a folder that holds more than one stream is cached, because a single-stream
            // folder is read once per extraction anyway.
            var multi = folder < si.NumUnpackStreams.Length && si.NumUnpackStreams[folder] > 1;
            var ck = cacheKey != null && multi
                ? cacheKey + "||folder" + folder
                : null;

            byte[] folderData = null;
            if (ck != null)
                lock (CacheLock)
                    if (_cacheKey == ck) folderData = _cacheData;
            if (folderData == null)
            {
                folderData = DecodeFolder(s, si, folder);
                if (ck != null && folderData.Length <= kMaxCache)
                    lock (CacheLock) { _cacheKey = ck; _cacheData = folderData; }
            }

            var off = a.OffsetOf[index];
            // e.Size and off come straight from the header, so the naive off+e.Size sum
            // can wrap; reject negative or past-end ranges before any copy.
            if (off < 0 || e.Size < 0 || off > folderData.Length || e.Size > folderData.Length - off)
                throw new InvalidDataException("7z: entry '" + e.Name + "' has a crafted " +
                    "offset/length pair past the decoded folder");
            // A cached buffer is shared, so an entry is copied out unless it is the whole
            // of an uncached folder.
            byte[] data;
            // An uncached folder that is exactly one entry is returned without copying. Any other
            // entry is copied out, because a cached buffer must not be handed to callers who could
            // change it.
            if (ck == null && off == 0 && e.Size == folderData.Length)
                data = folderData;
            else
            {
                data = new byte[e.Size];
                Buffer.BlockCopy(folderData, (int)off, data, 0, (int)e.Size);
            }

            // The CRC is checked after the copy, so a cached folder is still checked for every
            // entry read from it.
            if (e.HasCrc && Crc32.Tinh(data, 0, data.Length) != e.Crc)
                throw new InvalidDataException("7z: CRC mismatch on '" + e.Name + "'");
            return data;
        }

        // --- codec graph ---------------------------------------------------

        /// <summary>
        /// Decode one folder by walking its coder graph from the terminal out-stream. The
        /// folder's total decoded size is capped first, so a crafted header cannot claim a
        /// size designed to exhaust memory.
        /// </summary>
        static byte[] DecodeFolder(Stream s, StreamsInfo si, int folder)
        {
            var f = si.Folders[folder];
            // The sum of every out-stream's UnpackSize, not a single entry, must stay
            // within the 256 MB shield.
            long folderOut = 0;
            for (var u = 0; u < f.UnpackSizes.Length; u++)
            {
                var us = f.UnpackSizes[u];
                if (us < 0 || us > kMaxFolderOut || folderOut > kMaxFolderOut - us)
                    throw new NotSupportedException("7z: folder decodes to " + (us < 0 ? us : folderOut + us) + " bytes (limit " + kMaxFolderOut + ")");
                folderOut += us;
            }
            // Per-folder state for the graph walk. Indexed by the folder-wide out-stream
            // number (0..TotalOut-1): a coder's out-streams are contiguous in that space.
            // coderOfOut[] maps an out-stream to its owning coder; firstInOf[] gives a
            // coder's first in-stream.
            var coderOfOut = new int[f.TotalOut];
            var firstInOf = new int[f.Coders.Count];
            int oi = 0, ii = 0;
            for (var c = 0; c < f.Coders.Count; c++)
            {
                firstInOf[c] = ii;
                for (var n = 0; n < f.Coders[c].NumOut; n++) coderOfOut[oi++] = c;
                ii += f.Coders[c].NumIn;
            }
            var cache = new byte[f.TotalOut][];
            // State 3 means an intermediate buffer was released after use. Reaching it again would
            // need a fan-out graph, which is reported rather than decoded twice.
            var state = new int[f.TotalOut]; // 0 = idle, 1 = decoding (loop guard), 2 = done, 3 = consumed and released
            return DecodeOut(f.MainOut);

            // Resolve one out-stream of the folder graph, walking the bind pairs. An input
            // fed by another coder is decoded recursively, an unbound one straight off its
            // pack stream, so any coder order and any chain length works.
            byte[] DecodeOut(int outIndex)
            {
                if (state[outIndex] == 2) return cache[outIndex];
                // A released buffer cannot be served again.
                if (state[outIndex] == 3) throw new InvalidDataException("7z: out-stream " + outIndex + " was already consumed and its buffer is no longer cached");
                if (state[outIndex] == 1) throw new InvalidDataException("7z: folder graph does not terminate");
                // Marking the stream as in progress before recursing catches a bind cycle, which
                // would otherwise recurse without end.
                state[outIndex] = 1;
                var c = coderOfOut[outIndex];
                var coder = f.Coders[c];
                // Multi-input/multi-output coders are not resolvable as a linear chain —
                // reject explicitly rather than mis-decoding.
                if (coder.NumIn != 1 || coder.NumOut != 1)
                    throw new NotSupportedException("7z: coder " + Describe(coder) + " has " + coder.NumIn + " in-streams; multi-stream coder graphs are not supported");
                var firstIn = firstInOf[c];
                var bindOut = BindForInStream(firstIn);
                var input = bindOut >= 0
                    ? DecodeOut(bindOut)
                    : ReadPackedInput(firstIn);
                var outBytes = Decode(coder, input, f.UnpackSizes[outIndex]);
                // An intermediate buffer the coder did not pass through is no longer needed.
                if (bindOut >= 0 && cache[bindOut] != outBytes)
                {
                    cache[bindOut] = null;
                    state[bindOut] = 3;
                }
                cache[outIndex] = outBytes;
                state[outIndex] = 2;
                return outBytes;
            }

            // The out-stream bound to inIndex, or -1 when it is fed by a pack stream.
            int BindForInStream(int inIndex)
            {
                for (var i = 0; i < f.BindIn.Length; i++)
                    if (f.BindIn[i] == inIndex) return f.BindOut[i];
                return -1;
            }

            byte[] ReadPackedInput(int inIndex)
            {
                for (var i = 0; i < f.PackedIndices.Length; i++)
                {
                    if (f.PackedIndices[i] == inIndex)
                    {
                        var pack = f.FirstPackIndex + i;
                        if (pack < 0 || pack >= si.PackSizes.Length)
                            throw new InvalidDataException("7z: folder references pack stream " + pack + " but only " + si.PackSizes.Length + " exist");
                        // Bounds-checked like every other header-declared pack range,
                        // so a crafted pack table cannot seek or read past the file.
                        return Bytes(s, si.PackOffsets[pack], si.PackSizes[pack]);
                    }
                }
                throw new InvalidDataException("7z: folder input " + inIndex + " has no source");
            }
        }

        /// <summary>Decode one coder's input to its declared unpacked size.</summary>
        static byte[] Decode(Coder c, byte[] input, long unpackSize)
        {
            if (unpackSize < 0 || unpackSize > int.MaxValue)
                throw new NotSupportedException("7z: unpacked size " + unpackSize + " exceeds the 2 GB limit");
            switch (c.IdHex)
            {
                case "00":
                    // Copy passes its input through. A longer input is cut to the declared size,
                    // and a shorter one is an error.
                    return input.Length == unpackSize ? input : TrimOrThrow(input, unpackSize, "Copy");
                case "030101":
                    if (c.Props == null || c.Props.Length < 5)
                        throw new InvalidDataException("7z: LZMA coder lacks its properties");
                    return AssertSize(Lzma.Decode(input, 0, input.Length, c.Props, unpackSize), unpackSize, "LZMA");
                case "21":
                    if (c.Props == null || c.Props.Length < 1)
                        throw new InvalidDataException("7z: LZMA2 coder lacks its properties");
                    return AssertSize(Lzma.DecodeLzma2(input, 0, input.Length, c.Props[0], unpackSize), unpackSize, "LZMA2");
                case "03030103":
                // Both IDs name the same x86 BCJ filter. It works in place, so it runs on a fresh
                // copy to keep an upstream cached buffer intact.
                case "04":
                {
                    var b = TrimBuf(input, unpackSize);
                    Lzma.BcjX86Decode(b, 0, b.Length);
                    return b;
                }
                case "03":
                    return DeltaDecode(c, input, unpackSize);
                default:
                    throw new NotSupportedException("7z coder " + Describe(c));
            }
        }

        /// <summary>Validate (equality) or trim (prefix) a coder's decoded output —
        /// throwing if it came up short.</summary>
        static byte[] AssertSize(byte[] b, long unpackSize, string what)
        {
            if (b == null) throw new InvalidDataException(what + ": nothing decoded");
            if (b.Length == unpackSize) return b;
            if (b.Length < unpackSize) throw new InvalidDataException(what + ": decoded " + b.Length + " bytes, expected " + unpackSize);
            // Output longer than expected is cut to the declared size. Only output that is too
            // short is an error.
            var trimmed = new byte[unpackSize]; Buffer.BlockCopy(b, 0, trimmed, 0, (int)unpackSize); return trimmed;
        }

        static byte[] TrimOrThrow(byte[] b, long unpackSize, string what)
        {
            if (b.Length < unpackSize) throw new InvalidDataException(what + ": decoded " + b.Length + " bytes, expected " + unpackSize);
            var trimmed = new byte[unpackSize]; Buffer.BlockCopy(b, 0, trimmed, 0, (int)unpackSize); return trimmed;
        }

        /// <summary>A fresh copy of the first <paramref name="unpackSize"/> bytes, for coders that work in place.</summary>
        static byte[] TrimBuf(byte[] b, long unpackSize)
        {
            if (b.Length < unpackSize) throw new InvalidDataException("7z: coder input is shorter than its unpacked size");
            var t = new byte[unpackSize]; Buffer.BlockCopy(b, 0, t, 0, (int)unpackSize); return t;
        }

        /// <summary>Delta coder: the props byte is the stride minus one.</summary>
        static byte[] DeltaDecode(Coder c, byte[] b, long unpackSize)
        {
            // The stored byte is the stride minus one, so 0 gives a stride of 1 and 255 gives a
            // stride of 256. Missing props mean a stride of 1.
            var d = (c.Props == null || c.Props.Length == 0 ? 0 : c.Props[0]) + 1;
            var input = TrimBuf(b, unpackSize);
            Delta(input, d);
            return input;
        }

        static void Delta(byte[] b, int d)
        {
            var state = new byte[d];
            var p = 0;
            for (var i = 0; i < b.Length; i++)
            {
                // Each byte is a difference from the decoded byte d positions earlier. state holds
                // the last d decoded bytes, starting at zero.
                b[i] = (byte)(b[i] + state[p]);
                state[p] = b[i];
                if (++p == d) p = 0;
            }
        }

        static string Describe(Coder c)
        {
            var id = c.IdHex;
            string name;
            switch (id)
            {
                case "00": name = "Copy"; break;
                case "21": name = "LZMA2"; break;
                case "030101": name = "LZMA"; break;
                case "03030103":
                case "04": name = "BCJ(x86)"; break;
                case "03": name = "Delta"; break;
                case "0303011B": name = "BCJ(ARM Thumb)"; break;
                case "03030205": name = "BCJ(ARM)"; break;
                default: name = "unknown"; break;
            }
            return name + " coder-id:" + id;
        }

        /// <summary>Entry path normalised for lookup: forward slashes, no leading "./", lower case.</summary>
        static string NormPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return string.Empty;
            p = p.Replace('\\', '/');
            while (p.StartsWith("./", StringComparison.Ordinal)) p = p.Substring(2);
            // Lowercasing makes the lookup case-insensitive.
            return p.ToLowerInvariant();
        }

        sealed class Coder
        {
            public byte[] Id = Array.Empty<byte>();
            public byte[] Props;
            public int NumIn = 1;
            public int NumOut = 1;

            public string IdHex
            {
                get
                {
                    var sb = new StringBuilder(Id.Length * 2);
                    // The hex is in upper case, so the IDs in the coder switches must be written
                    // in upper case as well.
                    foreach (var b in Id) sb.Append(b.ToString("X2"));
                    return sb.ToString();
                }
            }
        }

        sealed class Folder
        {
            public List<Coder> Coders = new List<Coder>();
            public int[] BindIn = Array.Empty<int>();
            public int[] BindOut = Array.Empty<int>();
            public int[] PackedIndices = Array.Empty<int>();
            public long[] UnpackSizes = Array.Empty<long>();
            public int TotalIn;
            public int TotalOut;
            public int FirstPackIndex;
            public bool HasCrc;
            public uint Crc;

            /// <summary>The out-stream no bind pair consumes — the folder's final output.</summary>
            public int MainOut
            {
                get
                {
                    // The first out-stream that no bind pair references is the folder's output.
                    for (var i = 0; i < TotalOut; i++)
                    {
                        var bound = false;
                        for (var j = 0; j < BindOut.Length; j++)
                            if (BindOut[j] == i) { bound = true; break; }
                        if (!bound) return i;
                    }
                    throw new InvalidDataException("7z: folder has no unbound out-stream");
                }
            }

            /// <summary>
            /// MainOut is looked up on every access, which is a linear search over the bind pairs.
            /// </summary>
            public long MainSize => UnpackSizes[MainOut];
        }

        sealed class StreamsInfo
        {
            public long PackPos;
            public long[] PackSizes = Array.Empty<long>();
            public long[] PackOffsets = Array.Empty<long>();
            public List<Folder> Folders = new List<Folder>();
            public int[] NumUnpackStreams = Array.Empty<int>();
            public List<long> SubSizes = new List<long>();
            public List<uint> SubCrcs = new List<uint>();
            public List<bool> SubCrcDefined = new List<bool>();
        }

        sealed class Archive
        {
            public StreamsInfo Si = new StreamsInfo();
            public List<SevenZipEntry> Entries = new List<SevenZipEntry>();
            public List<int> FolderOf = new List<int>();
            public List<long> OffsetOf = new List<long>();

            int[] _subFolder;
            long[] _subOffset;

            /// <summary>Map every sub-stream to its folder and its offset inside the decoded folder.</summary>
            public void BuildSubIndex()
            {
                var n = Si.SubSizes.Count;
                _subFolder = new int[n];
                _subOffset = new long[n];
                // -1 marks a sub-stream that no folder covers. AddEntry rejects such a sub-stream.
                for (var i = 0; i < n; i++) _subFolder[i] = -1;
                var sub = 0;
                for (var f = 0; f < Si.Folders.Count && sub < n; f++)
                {
                    long offset = 0;
                    var count = f < Si.NumUnpackStreams.Length ? Si.NumUnpackStreams[f] : 0;
                    for (var j = 0; j < count && sub < n; j++, sub++)
                    {
                        _subFolder[sub] = f;
                        _subOffset[sub] = offset;
                        // Offsets restart at 0 for each folder, so each one is a position inside
                        // that folder's decoded bytes.
                        offset += Si.SubSizes[sub];
                    }
                }
            }

            public int SubFolder(int sub) => _subFolder[sub];

            public long SubOffset(int sub) => _subOffset[sub];
        }

        /// <summary>Bounds-checked reader over a 7z header buffer.</summary>
        sealed class R
        {
            public byte[] B;
            public int P;

            public R(byte[] b)
            {
                B = b;
                P = 0;
            }

            public long Room => (long)B.Length - P;

            public byte ReadByte()
            {
                if (P < 0 || P >= B.Length) throw new EndOfStreamException("7z: header ends unexpectedly");
                return B[P++];
            }

            public byte[] ReadBytes(int n)
            {
                if (n < 0 || n > Room)
                    throw new EndOfStreamException("7z: cannot read " + n + " bytes (" + Room + " left)");
                var d = new byte[n];
                Buffer.BlockCopy(B, P, d, 0, n);
                P += n;
                return d;
            }

            public void Skip(long n, string what)
            {
                if (n < 0 || n > Room)
                    throw new EndOfStreamException("7z: cannot skip " + what + " of " + n + " bytes (" + Room + " left)");
                // The cast is safe because n has already been checked against Room, and Room is at
                // most the array length.
                P += (int)n;
            }

            /// <summary>7z variable-length number: the leading one bits of the first byte count the extra bytes.</summary>
            public long ReadNumber()
            {
                var first = ReadByte();
                long value = 0;
                var mask = 0x80;
                for (var i = 0; i < 8; i++)
                {
                    if ((first & mask) == 0)
                    {
                        long high = first & (mask - 1);
                        // The bits of the first byte below the last tested flag bit are the high
                        // part of the number, above the i extra bytes already read. For example,
                        // first byte 0x81 then 0x23 gives i = 1 and high = 1, so the value is
                        // 0x0123 = 291.
                        return NonNegative(value | (high << (8 * i)));
                    }
                    value |= (long)ReadByte() << (8 * i);
                    mask >>= 1;
                }
                // All eight flag bits set means eight full little-endian bytes follow with no bits
                // from the first byte. A top bit set in them makes the long negative, which
                // NonNegative rejects.
                return NonNegative(value);
            }

            static long NonNegative(long v)
            {
                if (v < 0) throw new InvalidDataException("7z: number " + v + " is out of range");
                return v;
            }

            public int ReadNum32(string what)
            {
                var v = ReadNumber();
                // Values above int.MaxValue are refused here, since negative ones were already
                // rejected by ReadNumber.
                if (v > int.MaxValue) throw new InvalidDataException("7z: " + what + " too large: " + v);
                return (int)v;
            }

            public int ReadCount(string what)
            {
                var v = ReadNumber();
                // A count larger than the bytes left cannot be genuine, since each counted item
                // takes at least one byte. This keeps later arrays within the header's size.
                if (v > Room)
                    throw new InvalidDataException("7z: " + what + " count " + v + " exceeds the " + Room + " header bytes left");
                if (v > kMaxEntries)
                    throw new NotSupportedException("7z: " + what + " count " + v + " exceeds the " + kMaxEntries + " limit");
                return (int)v;
            }

            public long ReadId() => ReadNumber();

            public bool[] ReadBits(int n)
            {
                // Bits are packed with the most significant bit first, eight to a byte. For
                // example, 10 bits take 2 bytes.
                var bytes = (n + 7L) / 8;
                if (n < 0 || bytes > Room)
                    throw new EndOfStreamException("7z: cannot read " + n + " bits in " + bytes + " bytes (" + Room + " left)");
                var d = new bool[n];
                byte cur = 0;
                var mask = 0;
                for (var i = 0; i < n; i++)
                {
                    if (mask == 0)
                    {
                        cur = ReadByte();
                        mask = 0x80;
                    }
                    d[i] = (cur & mask) != 0;
                    mask >>= 1;
                }
                return d;
            }

            public bool[] ReadBoolVector(int n)
            {
                // A nonzero "all defined" byte means the bit vector itself is left out.
                if (ReadByte() != 0)
                {
                    if (n < 0) throw new InvalidDataException("7z: bool vector of " + n + " items is implausible");
                    var all = new bool[n];
                    for (var i = 0; i < n; i++) all[i] = true;
                    return all;
                }
                return ReadBits(n);
            }
        }
    }
}
