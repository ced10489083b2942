/*
 * Decompresses raw LZMA and LZMA2 data into a byte array, and reverses the x86 branch-address
 * filter in place. Each decoder builds one OutWin, which keeps the whole output in memory so that
 * match copies read earlier output directly. It also builds one Core, which owns the range coder,
 * the probability tables and the match-distance history. A Core must get InitProbs and InitState
 * before RcInit and Run. LZMA2 repeats RcInit and Run for each chunk against the same window, and
 * resets the window's dictionary start or the Core's state only when a chunk's control byte asks
 * for it. Checks throughout throw InvalidDataException on corrupt or truncated data, and kMaxOut
 * caps the output size.
 */
using System;
using System.IO;

namespace SolbeVel.Map;
/// <summary>
/// Raw LZMA / LZMA2 decoder, plus the inverse x86 BCJ filter.
/// </summary>
public static class Lzma
{
    // ---------- LZMA fixed constants ----------
    private const int kNumBitModelTotalBits = 11;
    /// <summary>
    /// Probabilities are 11-bit, out of 2048. Each decoded bit moves its probability 1/32 of the
    /// way toward the value just seen.
    /// </summary>
    private const int kNumMoveBits          = 5;
    /// <summary>
    /// 1024 is half of 2048, so every modelled bit starts at even odds.
    /// </summary>
    private const ushort kProbInitValue     = 1024;
    private const uint  kTopValue           = 1u << 24;   // 2^24, range-coder normalisation threshold
    private const int   kNumPosBitsMax      = 4;          // pb can't exceed 4
    /// <summary>
    /// Coder states that summarise the recent mix of literals, matches and rep matches. The state
    /// selects the probability slots for the next decision.
    /// </summary>
    private const int   kNumStates          = 12;
    /// <summary>
    /// Distance-slot trees are chosen by min(len, 3), where len is the zero-based decoded length,
    /// so there are four sets.
    /// </summary>
    private const int   kNumLenToPosStates  = 4;
    private const int   kNumAlignBits       = 4;
    private const int   kEndPosModelIndex   = 14;
    /// <summary>
    /// Distances decoded from slots below 14 get their low bits from _specPos. Slot 14 starts at 2
    /// &lt;&lt; 6 = 128, so 128 is the first distance that uses direct bits plus the align tree.
    /// </summary>
    private const int   kNumFullDistances   = 1 << (kEndPosModelIndex / 2);   // 128
    /// <summary>
    /// Decoded match lengths are offsets from this minimum, so a decoded 0 means a 2-byte match.
    /// </summary>
    private const int   kMatchMinLen        = 2;

    /// <summary>Defensive cap on how much output the decoder will produce, for
    /// streams where the caller doesn't know the size up front. It bounds a hostile
    /// stream; oversized input is rejected, not silently emptied.</summary>
    private const long kMaxOut = 512L * 1024 * 1024;

    /// <summary>Decode pure LZMA with a 5-byte properties header
    /// (1 byte: lc/lp/pb packed; 4 bytes: dictionary size, little-endian).
    /// <paramref name="outSize"/> must be the exact decompressed size if
    /// known, or -1 to decode until the stream's end-marker.</summary>
    public static byte[] Decode(byte[] input, int offset, int length, byte[] props, long outSize)
    {
        // Argument checks run before any state is built, so a bad range fails with an argument
        // exception, not a data error.
        Check(input, offset, length);
        if (props == null || props.Length < 1)
            throw new InvalidDataException(Map.Strings.LzmaBadPropertiesHeader);

        // Decode the LZMA properties byte: pb * 45 + lp * 9 + lc, where pb <= 4,
        // lp <= 4, lc <= 8.
        DecodeProps(props[0], out int lc, out int lp, out int pb);

        // The four size bytes are little-endian. For example, 00 00 10 00 gives 0x00100000 =
        // 1,048,576.
        uint dictSize;
        if (props.Length >= 5)
        {
            dictSize = (uint)(props[1] | (props[2] << 8) | (props[3] << 16) | (props[4] << 24));
            // Sizes below 4096 are raised to 4096. Without the four size bytes the limit is
            // uint.MaxValue, so only the window's Processed count bounds match distances.
            if (dictSize < 4096) dictSize = 4096;
        }
        else dictSize = uint.MaxValue;

        // A zero size returns at once without reading the input. Negative sizes continue and mean
        // "decode until the end marker".
        if (outSize == 0) return Array.Empty<byte>();
        if (outSize > kMaxOut)
            throw new InvalidDataException(Map.Strings.LzmaUnreasonableOutputSizePrefix + outSize + Map.Strings.LzmaUnreasonableOutputSizeSuffix + kMaxOut + Map.Strings.BytesUnit);

        // A known size preallocates the exact buffer, so ToArray can hand that buffer back without
        // copying.
        var outWin = new OutWin(outSize);
        // The new Core's tables are zero-filled, so InitProbs must run before RcInit reads the
        // 5-byte coder header and Run decodes.
        var core   = new Core(lc, lp, pb, dictSize);
        core.InitProbs();
        core.InitState();
        core.RcInit(input, offset, length);
        // Every negative outSize is passed as -1, which Run treats as "no limit, stop at the end
        // marker".
        core.Run(outWin, outSize < 0 ? -1 : outSize);
        return outWin.ToArray();
    }

    /// <summary>Decode an LZMA2-wrapped stream. The properties byte encodes the
    /// dictionary size per the LZMA2 spec: dict = (2 | (prop &amp; 1)) &lt;&lt; (prop/2 + 11).</summary>
    public static byte[] DecodeLzma2(byte[] input, int offset, int length, byte prop, long outSize)
    {
        Check(input, offset, length);
        // Property values 0–40 are valid. 40 means the largest dictionary, taken here as
        // uint.MaxValue.
        if (prop > 40)
            throw new InvalidDataException(Map.Strings.Lzma2BadDictProp + prop + Map.Strings.Lzma2RangeSuffix);
        // For example, prop 0 gives 2 << 11 = 4096, prop 1 gives 3 << 11 = 6144, and prop 18 gives
        // 2 << 20 = 2,097,152.
        uint dictSz = prop == 40 ? uint.MaxValue : (uint)((2 | (prop & 1)) << (prop / 2 + 11));
        if (outSize == 0) return Array.Empty<byte>();
        if (outSize > kMaxOut)
            throw new InvalidDataException(Map.Strings.LzmaUnreasonableOutputSizePrefix + outSize + Map.Strings.LzmaUnreasonableOutputSizeSuffix + kMaxOut + Map.Strings.BytesUnit);
        var outWin = new OutWin(outSize);

        // Created by the first chunk that carries properties. It is kept across chunks, so
        // probabilities and rep distances carry over unless a chunk resets them.
        Core? core = null;
        int ip = offset, iend = offset + length;
        // The first chunk must reset the dictionary. An uncompressed chunk that resets the
        // dictionary also forces the next LZMA chunk to send new properties.
        bool dictResetNeeded = true;
        bool stateResetNeeded = true;

        while (true)
        {
            if (ip >= iend)
            {
                // Running out of input is accepted only when a known total size has already been
                // reached.
                if (outSize >= 0 && outWin.Pos >= outSize) break;
                throw new InvalidDataException(Map.Strings.LzmaUnexpectedEnd);
            }
            byte ctl = input[ip++];
            if (ctl == 0) break;                                    // end-of-stream marker
            // Control 1 is an uncompressed chunk with a dictionary reset, and 2 is one without.
            if (ctl < 3)
            {
                // Uncompressed chunk
                if (ip + 2 > iend) throw new InvalidDataException(Map.Strings.LzmaUncompHeaderShort);
                // The size is big-endian plus one, so bytes 00 FF give 256 and the maximum is
                // 65,536.
                int size = ((input[ip] << 8) | input[ip + 1]) + 1;
                ip += 2;
                if (ip + size > iend) throw new InvalidDataException(Map.Strings.LzmaUncompBodyShortPrefix + size + Map.Strings.LzmaUncompBodyShortSuffix);
                bool reset = ctl == 0x01;
                // Only the very first uncompressed chunk is forced to be of the resetting kind,
                // because dictResetNeeded is cleared below.
                if (!reset && dictResetNeeded)
                    throw new InvalidDataException(Map.Strings.LzmaUncompAfterLzma);
                if (reset) outWin.ResetDict();
                dictResetNeeded = false;
                // WriteRaw only grows the buffer and does not check Limit, so the limit check must
                // come first.
                outWin.CheckLimit(size);
                outWin.WriteRaw(input, ip, size);
                ip += size;
                if (reset) stateResetNeeded = true;
            }
            else
            {
                // LZMA chunk
                if (ctl < 0x80) throw new InvalidDataException(Map.Strings.Lzma2BadCtrlByte + ctl.ToString(Map.Strings.ByteFormat) + Map.Strings.LzmaLcLpTail);
                if (ip + 4 > iend) throw new InvalidDataException(Map.Strings.LzmaChunkHeaderShort);
                // The unpacked size has 21 bits: the low 5 bits of ctl, then two big-endian bytes,
                // plus one. For example, ctl 0x80 with bytes 1F FF gives 0x1FFF + 1 = 8192. The
                // maximum is 2,097,152.
                long unpackSize = (((long)(ctl & 0x1F)) << 16) + (input[ip] << 8) + input[ip + 1] + 1;
                int  packSize   = ((input[ip + 2] << 8) | input[ip + 3]) + 1;
                ip += 4;

                // Bits 5–6 of ctl: 0 resets nothing, 1 resets state, 2 also sends properties, and
                // 3 also resets the dictionary. For example, 0xE0 gives mode 3.
                int mode = (ctl >> 5) & 0x3;
                bool stateReset   = mode > 0;
                bool sendProps    = mode > 1;
                bool dictReset    = mode > 2;

                int lc = 0, lp = 0, pb = 0;
                if (sendProps)
                {
                    if (ip >= iend) throw new InvalidDataException(Map.Strings.LzmaChunkPropsByteMissing);
                    DecodeProps(input[ip++], out lc, out lp, out pb);
                    // The literal table grows with 2^(lc+lp), and this stream format limits lc +
                    // lp to 4.
                    if (lc + lp > 4) throw new InvalidDataException(Map.Strings.LzmaChunkLcLpTooBig + lc + Map.Strings.LzmaLcLpLpJoin + lp + Map.Strings.LzmaLcLpTail);
                    // A Core is rebuilt only when lc/lp/pb change, because the size of _lit
                    // depends on lc + lp. Otherwise the old tables are reused and reinitialised
                    // below.
                    if (core == null || !core.SameProps(lc, lp, pb))
                        core = new Core(lc, lp, pb, dictSz);
                    stateResetNeeded = false;
                }
                else if (stateResetNeeded || core == null)
                {
                    // New properties are required after a dictionary-resetting
                    // uncompressed chunk; continuing with stale probability tables
                    // would produce garbage.
                    throw new InvalidDataException(Map.Strings.LzmaChunkStateMissing);
                }

                // Moving the dictionary start to the current position stops this chunk's matches
                // from reaching earlier output.
                if (dictReset)
                {
                    outWin.ResetDict();
                    dictResetNeeded = false;
                }
                else if (dictResetNeeded)
                    throw new InvalidDataException(Map.Strings.LzmaUncompAfterLzma);

                // New properties always imply a reset, and a freshly built Core would otherwise
                // decode with zeroed probabilities.
                if (stateReset || sendProps)
                {
                    core.InitProbs();
                    core.InitState();
                }

                if (ip + packSize > iend)
                    throw new InvalidDataException(Map.Strings.LzmaChunkBodyShortPrefix + packSize + Map.Strings.LzmaUncompBodyShortSuffix);

                // Each chunk carries its own 5-byte coder header, so the range coder restarts
                // here. Run is bounded at the chunk's end, so it stops exactly after unpackSize
                // bytes.
                outWin.CheckLimit(unpackSize);
                long expectedPos = outWin.Pos + unpackSize;
                core.RcInit(input, ip, packSize);
                core.Run(outWin, expectedPos);
                // Run can also return early on an end marker, and a chunk that produces fewer
                // bytes than its header promised is rejected.
                if (outWin.Pos != expectedPos)
                    throw new InvalidDataException(Map.Strings.LzmaChunkShort + unpackSize + Map.Strings.LzmaChunkShortHave + (unpackSize - (expectedPos - outWin.Pos)) + Map.Strings.LzmaChunkMoreBytes);
                // The input advances by the declared packed size, not by how many bytes the range
                // coder actually consumed.
                ip += packSize;

                // Once a known total size is reached, decoding stops even without a 0 control
                // byte.
                if (outSize >= 0 && outWin.Pos >= outSize) break;
            }
        }
        // With a known size, the output must match it exactly, whichever way the loop ended.
        if (outSize >= 0 && outWin.Pos != outSize)
            throw new InvalidDataException(Map.Strings.LzmaLzma2ShortPrefix + outWin.Pos + Map.Strings.LzmaLzma2ShortMiddle + outSize + Map.Strings.LzmaChunkMoreBytes);
        return outWin.ToArray();
    }

    /// <summary>x86 BCJ filter inverse — undoes the address conversion applied to
    /// x86 <c>E8</c> (CALL rel32) and <c>E9</c> (JMP rel32) operands before compression.
    /// A 3-bit history of recent candidate opcode bytes decides whether a candidate
    /// is skipped as a false positive; an operand is converted only when its high
    /// byte is <c>0x00</c> or <c>0xFF</c>.</summary>
    public static void BcjX86Decode(byte[] data, int offset, int length)
    {
        Check(data, offset, length);
        // Fewer than 5 bytes cannot hold an opcode plus its 4-byte operand, so the data is left
        // unchanged.
        if (length < 5) return;

        uint state = 0;
        int  bufferPos = 0;
        // The scan stops before the last 4 bytes, so data[bufferPos + 4] stays in range. For
        // example, with length 10 the limit is 6, and a candidate at 5 reads its top operand byte
        // at 9.
        int  limit = length - 4;   // last position the 32-bit window can cover

        while (true)
        {
            int bufferPos2 = bufferPos;
            // Masking with 0xFE matches both 0xE8 and 0xE9.
            while (bufferPos < limit && (data[offset + bufferPos] & 0xFE) != 0xE8)
                bufferPos++;

            // Delta is how many non-candidate bytes were skipped since the previous step. It
            // drives how far the history bits shift.
            uint delta = (uint)(bufferPos - bufferPos2);
            bufferPos2 = bufferPos;

            if (bufferPos >= limit) break;

            // Shift state by how far the previous candidate was. 3 bits of
            // history are kept; if more than 2 bytes back, the state
            // becomes 0 (no recent candidate).
            if (delta > 2) state = 0;
            else { state >>= (int)delta; }

            // Only state values 1, 2 and 4 survive the first two tests. The byte checked is at
            // offset (state >> 1) + 1, which is 1, 2 or 3, and the candidate is rejected if that
            // operand byte is 00 or FF.
            if (state != 0 &&
                ((state > 4) || state == 3 || IsZeroOrFf(data[offset + bufferPos + ((int)state >> 1) + 1])))
            {
                // False positive — bump history bit 2 and continue.
                state = (state >> 1) | 0x4;
                bufferPos++;
                continue;
            }

            // The operand's top byte must be 00 or FF for the candidate to be converted.
            if (IsZeroOrFf(data[offset + bufferPos + 4]))
            {
                // Likely a real branch: read the 32-bit absolute target and
                // rewrite it as a relative target, then clear the state.
                uint src = ((uint)data[offset + bufferPos + 4] << 24) |
                           ((uint)data[offset + bufferPos + 3] << 16) |
                           ((uint)data[offset + bufferPos + 2] << 8)  |
                            (uint)data[offset + bufferPos + 1];
                // Positions count from offset, so a call on a slice treats offset as address 0.
                // For example, an E8 at position 16 holding 0x120 gives srcReal 21 and src 0x120 -
                // 21 = 0x10B.
                uint srcReal = (uint)(5 + bufferPos);
                // The position skips the whole 5-byte instruction, so the rewritten operand is
                // never scanned as an opcode.
                bufferPos += 5;
                src -= srcReal;

                if (state != 0)
                {
                    // idx is 0, 8 or 16 for states 1, 2 and 4. If the selected byte of src is 00
                    // or FF, the low idx + 8 bits are inverted and srcReal is subtracted once
                    // more.
                    int idx = (int)(((state & 0x6) << 2));
                    uint plainByte = (uint)(src >> idx);
                    if (IsZeroOrFf((byte)plainByte))
                    {
                        src ^= (0x100u << idx) - 1u;
                        src -= srcReal;
                    }
                    state = 0;
                }

                data[offset + bufferPos2 + 1] = (byte)src;
                data[offset + bufferPos2 + 2] = (byte)(src >> 8);
                data[offset + bufferPos2 + 3] = (byte)(src >> 16);
                // Bit 24 of the result sets the top byte to 0x00 or 0xFF, so the top byte stays in
                // the same two-value set the filter tests for.
                data[offset + bufferPos2 + 4] = (byte)(0 - ((src >> 24) & 1));
            }
            else
            {
                // No end-of-window signature → false positive; just step.
                state = (state >> 1) | 0x4;
                bufferPos++;
            }
        }
    }

    private static bool IsZeroOrFf(byte b) => (b == 0x00 || b == 0xFF);

    // ============ Sliding output window ============

    private sealed class OutWin
    {
        /// <summary>
        /// Buf holds all output from position 0. Pos is both the next write index and the byte
        /// count. Limit is the exact size, or -1 when unknown.
        /// </summary>
        public byte[] Buf;
        public long   Pos;
        public long   Limit;
        // Dictionary start relative to the absolute output position. After a
        // dictionary reset this moves to the current Pos, limiting how far back
        // matches may reach.
        private long _dictStart;

        public OutWin(long outSize)
        {
            Limit = outSize;
            // Pre-allocate to the exact size if known; otherwise grow geometrically.
            if (outSize >= 0) Buf = new byte[outSize];
            else              Buf = new byte[1 << 20];
        }

        /// <summary>
        /// Bytes written since the last dictionary reset. Match distances, the position state and
        /// the literal context all use this count, not Pos.
        /// </summary>
        public long Processed => Pos - _dictStart;

        /// <summary>Mark the start of a new dictionary region.</summary>
        public void ResetDict() { _dictStart = Pos; }

        /// <summary>Verify writing <paramref name="more"/> bytes will not exceed <see cref="Limit"/>,
        /// or the absolute <c>kMaxOut</c> cap. Throws InvalidDataException so callers do not need
        /// to distinguish between "needs more output" and "corrupt".</summary>
        public void CheckLimit(long more)
        {
            // Both the caller's size and the absolute cap are enforced, so a chunk header cannot
            // claim more than either allows.
            if (Limit >= 0 && Pos + more > Limit)
                throw new InvalidDataException(Map.Strings.LzmaWriteExceedsPrefix + Limit + Map.Strings.LzmaWriteExceedsSuffix);
            if (Pos + more > kMaxOut)
                throw new InvalidDataException(Map.Strings.LzmaWriteExceedsAbsPrefix + kMaxOut + Map.Strings.BytesUnit);
        }

        private void EnsureCapacity(long required)
        {
            // With a known size the buffer is already exact, and the limit checks stop writes past
            // it, so growth only happens when the size is unknown.
            if (required <= Buf.Length) return;
            if (required > kMaxOut)
                throw new InvalidDataException(Map.Strings.LzmaWriteExceedsAbsPrefix + kMaxOut + Map.Strings.BytesUnit);
            // Geometric growth, capped at kMaxOut.
            long newSize = Buf.Length;
            while (newSize < required) newSize *= 2;
            // Doubling starts from 1 MiB, so a 3 MiB requirement grows the buffer to 2 MiB and
            // then 4 MiB. The cap still fits, because required never exceeds kMaxOut, and 512 MiB
            // fits in an int.
            if (newSize > kMaxOut) newSize = kMaxOut;
            Array.Resize(ref Buf, (int)newSize);
        }

        public byte GetByte(uint back)
        {
            // back = 1 is the last byte written. Pos - Processed is the dictionary start.
            long at = Pos - back;
            // 'at' must not refer to anything before the current dictionary
            // region; otherwise the match copy would read "stale" bytes that
            // belong to a previous, now-discarded dictionary.
            if (at < Pos - Processed || at < 0)
                throw new InvalidDataException(Map.Strings.LzmaDistTooFarPrefix + back + Map.Strings.LzmaDistTooFarOutSize + Processed + Map.Strings.LzmaDistTooFarTail);
            return Buf[at];
        }
        public void PutByte(byte b)
        {
            // PutByte checks Limit itself, unlike WriteRaw and CopyMatch, which rely on CheckLimit
            // or on Run's own check.
            if (Limit >= 0 && Pos >= Limit)
                throw new InvalidDataException(Map.Strings.LzmaWriteExceedsPrefix + Limit + Map.Strings.LzmaWriteExceedsSuffix);
            EnsureCapacity(Pos + 1);
            Buf[Pos++] = b;
        }

        /// <summary>Copy <paramref name="count"/> raw bytes from <paramref name="src"/>
        /// at <paramref name="off"/> directly to the output. Used for LZMA2 uncompressed chunks.</summary>
        public void WriteRaw(byte[] src, int off, int count)
        {
            EnsureCapacity(Pos + count);
            Array.Copy(src, off, Buf, Pos, count);
            Pos += count;
        }
        public void CopyMatch(uint dist, int len)
        {
            // dist 1 is the previous byte. A distance reaching before the current dictionary start
            // is rejected.
            if (dist == 0 || dist > Processed)
                throw new InvalidDataException(Map.Strings.LzmaDistBadPrefix + dist + Map.Strings.LzmaDistBadOutSize + Processed + Map.Strings.LzmaDistBadTail);
            EnsureCapacity(Pos + len);
            long from = Pos - dist;
            // The copy runs forward one byte at a time, so an overlapping match repeats its
            // source. For example, dist 1 and len 4 after "a" yields "aaaa".
            for (int i = 0; i < len; i++) Buf[Pos + i] = Buf[from + i];
            Pos += len;
        }
        public byte[] ToArray()
        {
            // A buffer that is exactly full is returned as is, without copying.
            if (Buf.Length == Pos) return Buf;
            var r = new byte[Pos];
            Array.Copy(Buf, r, Pos);
            return r;
        }
    }

    // ============ The LZMA core decoder ============

    private sealed class LenDec
    {
        /// <summary>
        /// Choice[0] picks Low (lengths 0–7). Otherwise Choice[1] picks Mid (8–15) or High
        /// (16–271).
        /// </summary>
        public ushort[] Choice = new ushort[2];
        /// <summary>
        /// Low and Mid each hold an 8-slot tree per position state, and 16 position states give 128
        /// slots.
        /// </summary>
        public ushort[] Low  = new ushort[1 << 7];
        public ushort[] Mid  = new ushort[1 << 7];
        public ushort[] High = new ushort[1 << 8];
        public void Init()
        {
            InitB(Choice);
            InitB(Low);
            InitB(Mid);
            InitB(High);
        }

        private static void InitB(ushort[] a)
        {
            for (int i = 0; i < a.Length; i++) a[i] = kProbInitValue;
        }
    }

    private sealed class Core
    {
        // --- properties ---
        private readonly int  _lc, _lp, _pb;
        private readonly uint _dictSize;
        private readonly uint _posMask;
        private readonly uint _litPosMask;

        // --- probability tables ---
        private readonly ushort[] _lit;
        /// <summary>
        /// Indexed as state * 16 + posState, sized for the largest pb.
        /// </summary>
        private readonly ushort[] _isMatch     = new ushort[kNumStates << kNumPosBitsMax];
        private readonly ushort[] _isRep       = new ushort[kNumStates];
        private readonly ushort[] _isRepG0     = new ushort[kNumStates];
        private readonly ushort[] _isRepG1     = new ushort[kNumStates];
        private readonly ushort[] _isRepG2     = new ushort[kNumStates];
        private readonly ushort[] _isRep0Long  = new ushort[kNumStates << kNumPosBitsMax];
        /// <summary>
        /// Four length states, each with a 64-slot tree for 6-bit slot numbers.
        /// </summary>
        private readonly ushort[] _posSlot     = new ushort[kNumLenToPosStates * (1 << 6)];
        /// <summary>
        /// Reverse trees for slots 4–13 share this one array, each starting at its own base index.
        /// </summary>
        private readonly ushort[] _specPos     = new ushort[kNumFullDistances - kEndPosModelIndex + 1];
        private readonly ushort[] _align       = new ushort[1 << kNumAlignBits];
        private readonly LenDec   _len         = new LenDec();
        private readonly LenDec   _repLen      = new LenDec();

        // --- state ---
        private uint   _state, _rep0, _rep1, _rep2, _rep3;
        /// <summary>
        /// Set by RcInit, which must run before any decoding.
        /// </summary>
        private byte[] _in = null!;
        private int    _ip, _iend;
        private uint   _range, _code;

        public Core(int lc, int lp, int pb, uint dictSize)
        {
            _lc = lc; _lp = lp; _pb = pb;
            _dictSize = dictSize;
            // For example, pb = 2 gives mask 3, so four position states.
            _posMask     = (uint)((1 << pb) - 1);
            _litPosMask  = (uint)((1 << lp) - 1);
            // Each literal context holds 0x300 probabilities, and there are 2^(lc+lp) contexts.
            // For example, lc = 3 and lp = 0 gives 8 × 768 = 6144.
            _lit = new ushort[0x300 << (lc + lp)];
        }

        public bool SameProps(int lc, int lp, int pb) => _lc == lc && _lp == lp && _pb == pb;

        public void InitProbs()
        {
            InitB(_lit);
            InitB(_isMatch);
            InitB(_isRep);
            InitB(_isRepG0);
            InitB(_isRepG1);
            InitB(_isRepG2);
            InitB(_isRep0Long);
            InitB(_posSlot);
            InitB(_specPos);
            InitB(_align);
            _len.Init();
            _repLen.Init();
        }

        private static void InitB(ushort[] b)
        {
            for (int i = 0; i < b.Length; i++) b[i] = kProbInitValue;
        }

        public void InitState()
        {
            _state = 0;
            _rep0 = _rep1 = _rep2 = _rep3 = 0;
        }

        public void RcInit(byte[] input, int offset, int length)
        {
            // The coder header takes five bytes: a zero byte, then four bytes that form the
            // initial code.
            if (length < 5)
                throw new InvalidDataException(Map.Strings.LzmaRcInitShortPrefix + length + Map.Strings.LzmaRcInitShortSuffix);
            _in = input; _ip = offset; _iend = offset + length;
            if (input[_ip] != 0)
                throw new InvalidDataException(Map.Strings.LzmaRcLeadingByte + input[_ip].ToString(Map.Strings.ByteFormat) + Map.Strings.LzmaRcLeadingExpected);
            _ip += 1;
            _code = 0; _range = 0xFFFFFFFFu;
            for (int i = 0; i < 4; i++) _code = (_code << 8) | B();
        }

        private byte B()
        {
            if (_ip >= _iend) throw new InvalidDataException(Map.Strings.LzmaRcReadPastEnd);
            return _in[_ip++];
        }

        private void Normalise()
        {
            // When the range drops below 2^24, one input byte is shifted into the code.
            if (_range < kTopValue)
            {
                _range <<= 8;
                _code = (_code << 8) | B();
            }
        }

        private uint Decode(ushort[] probs, int idx)
        {
            uint p = probs[idx];
            // bound splits the range in the ratio p/2048. A code below bound decodes 0 and raises
            // p by (2048 - p)/32. For example, p = 1024 becomes 1056 after a 0 and 992 after a 1.
            uint bound = (_range >> kNumBitModelTotalBits) * p;
            uint bit;
            if (_code < bound)
            {
                p = (ushort)(p + (((1u << kNumBitModelTotalBits) - p) >> kNumMoveBits));
                _range = bound;
                bit = 0;
            }
            else
            {
                p = (ushort)(p - (p >> kNumMoveBits));
                _code -= bound;
                _range -= bound;
                bit = 1;
            }
            probs[idx] = (ushort)p;
            Normalise();
            return bit;
        }

        /// <summary>
        /// Decodes numBits bits at a fixed one-half probability, most significant first.
        /// </summary>
        private uint DecodeDirect(int numBits)
        {
            uint result = 0;
            do
            {
                _range >>= 1;
                _code -= _range;
                // After the subtraction, the top bit of _code is set exactly when it went below
                // zero, which is a 0 bit. t then restores the code, and t + 1 adds 0 to the
                // result. Otherwise t is 0 and 1 is added.
                uint t = 0 - (_code >> 31);     // all-ones if _code < _range (i.e. "negative"), else 0
                _code += _range & t;
                if (_code == _range) throw new InvalidDataException(Map.Strings.LzmaDirectCodeInvalid);
                Normalise();
                result = (result << 1) + t + 1;
            } while (--numBits != 0);
            return result;
        }

        private uint DecodeBitTree(ushort[] probs, int baseIdx, int numBits)
        {
            // m is the tree node index, starting at 1. For example, with 3 bits decoded as 1, 0,
            // 1, m goes 1→3→6→13, and 13 - 8 = 5.
            uint m = 1;
            for (int i = 0; i < numBits; i++)
                m = (m << 1) + Decode(probs, baseIdx + (int)m);
            return m - (1u << numBits);
        }

        // Decode but result is reversed bit order (used for matching-byte and align bits)
        private uint ReverseDecode(ushort[] probs, int baseIdx, int numBits)
        {
            // The node walk is the same as in DecodeBitTree, but the bits are assembled least
            // significant first. For example, bits 1, 1, 0 give 3.
            uint m = 1;
            uint sym = 0;
            for (int i = 0; i < numBits; i++)
            {
                uint b = Decode(probs, baseIdx + (int)m);
                m = (m << 1) + b;
                sym |= b << i;
            }
            return sym;
        }

        private uint DecodeLen(LenDec ld, uint posState)
        {
            // Low and Mid trees are selected by posState * 8. High is shared by all position
            // states.
            if (Decode(ld.Choice, 0) == 0)
                return DecodeBitTree(ld.Low, (int)posState << 3, 3);
            if (Decode(ld.Choice, 1) == 0)
                return 8 + DecodeBitTree(ld.Mid, (int)posState << 3, 3);
            return 16 + DecodeBitTree(ld.High, 0, 8);
        }

        private uint DecodeDistance(uint len)
        {
            // len is the zero-based length here, so real lengths 2, 3, 4 and 5 or more map to
            // states 0–3.
            uint lenState = len;
            if (lenState > (uint)(kNumLenToPosStates - 1)) lenState = (uint)(kNumLenToPosStates - 1);

            uint posSlot = DecodeBitTree(_posSlot, (int)(lenState << 6), 6);
            // Distances 0–3 are the slot number itself. All returned distances are one less than
            // the real distance, which is why callers add 1.
            if (posSlot < 4) return posSlot;

            int numDirectBits = (int)(posSlot >> 1) - 1;
            // For example, slot 9 gives 3 direct bits and a base of (2 | 1) << 3 = 24, so the
            // distance is 24–31.
            uint dist = (2 | (posSlot & 1)) << numDirectBits;

            if (posSlot < kEndPosModelIndex)
                dist += ReverseDecode(_specPos, (int)(dist - posSlot), numDirectBits);
            else
            {
                // Slots 14 and up take their upper bits as raw coder bits and their lowest 4 bits
                // from the align tree. For example, slot 14 uses 2 raw bits and then 4 align bits.
                dist += DecodeDirect(numDirectBits - kNumAlignBits) << kNumAlignBits;
                dist += ReverseDecode(_align, 0, kNumAlignBits);
            }
            return dist;
        }

        /// <summary>Drive the LZMA decoder until the output window hits <paramref name="limit"/>
        /// or the LZMA end-of-stream marker (distance == 0xFFFFFFFF) is encountered.</summary>
        public void Run(OutWin w, long limit)
        {
            while (true)
            {
                if (limit >= 0 && w.Pos >= limit) return;

                // The position state uses Processed, so it restarts from 0 at each dictionary
                // reset.
                uint posState = (uint)(w.Processed & _posMask);
                if (Decode(_isMatch, (int)(_state << kNumPosBitsMax) + (int)posState) == 0)
                {
                    // ---- literal byte ----
                    w.PutByte(DecodeLiteral(w));
                    // After a literal, states 0–3 go to 0, states 4–9 go down by 3, and states
                    // 10–11 go down by 6. For example, 8 becomes 5 and 11 becomes 5.
                    _state = _state < 4 ? 0 : (_state < 10 ? _state - 3 : _state - 6);
                    continue;
                }

                uint len;
                if (Decode(_isRep, (int)_state) != 0)
                {
                    // ---- rep match ----
                    if (w.Processed == 0)
                        throw new InvalidDataException(Map.Strings.LzmaRepExperimentFirst);
                    // For rep0, a 0 on _isRep0Long means a one-byte ShortRep. Otherwise rep0 is
                    // reused with a decoded length and the rep list is left unchanged.
                    if (Decode(_isRepG0, (int)_state) == 0)
                    {
                        if (Decode(_isRep0Long, (int)(_state << kNumPosBitsMax) + (int)posState) == 0)
                        {
                            // ShortRep — emit one byte at distance rep0
                            _state = _state < 7 ? 9u : 11u;
                            w.PutByte(w.GetByte(_rep0 + 1));
                            continue;
                        }
                    }
                    else
                    {
                        // The chosen rep distance moves to the front, and only the entries ahead
                        // of it shift back by one.
                        uint dist;
                        if (Decode(_isRepG1, (int)_state) == 0)
                            dist = _rep1;
                        else
                        {
                            if (Decode(_isRepG2, (int)_state) == 0) dist = _rep2;
                            else { dist = _rep3; _rep3 = _rep2; }
                            _rep2 = _rep1;
                        }
                        _rep1 = _rep0; _rep0 = dist;
                    }
                    len = DecodeLen(_repLen, posState) + kMatchMinLen;
                    // State 8 or 11 records a rep match. This differs from the 7 or 10 used for a
                    // new-distance match.
                    _state = _state < 7 ? 8u : 11u;
                }
                else
                {
                    // ---- normal match ----
                    _rep3 = _rep2; _rep2 = _rep1; _rep1 = _rep0;
                    // The raw zero-based length goes into DecodeDistance before the minimum length
                    // is added below.
                    len  = DecodeLen(_len, posState);
                    _state = _state < 7 ? 7u : 10u;
                    _rep0 = DecodeDistance(len);
                    if (_rep0 == 0xFFFFFFFFu)
                    {
                        // End marker
                        if (_code != 0)
                            throw new InvalidDataException(Map.Strings.LzmaEndMarkerBadCode);
                        if (limit >= 0 && w.Pos != limit)
                            throw new InvalidDataException(Map.Strings.LzmaEndMarkerMidOutput + w.Pos + Map.Strings.LzmaLimitJoin + limit + Map.Strings.LzmaLimitTail);
                        return;
                    }
                    // _rep0 is zero-based, so any value at or above the dictionary size means a
                    // distance beyond it.
                    if (_rep0 >= _dictSize)
                        throw new InvalidDataException(Map.Strings.LzmaDistBadPrefix + (_rep0 + 1) + Map.Strings.LzmaMatchOutsideDictMiddle + _dictSize + Map.Strings.LzmaMatchOutsideDictTail);
                    if (_rep0 >= w.Processed)
                        throw new InvalidDataException(Map.Strings.LzmaDistBadPrefix + (_rep0 + 1) + Map.Strings.LzmaDistBadOutSize + w.Processed + Map.Strings.LzmaDistBadTail);
                    len += kMatchMinLen;
                }

                // The whole match must fit before the limit. Rep distances are range-checked
                // inside CopyMatch.
                if (limit >= 0 && w.Pos + len > limit)
                    throw new InvalidDataException(Map.Strings.LzmaMatchPastEndPrefix + len + Map.Strings.LzmaMatchPastEndMiddle + w.Pos + Map.Strings.LzmaLcLpPbEnd);
                w.CopyMatch(_rep0 + 1, (int)len);
            }
        }

        private byte DecodeLiteral(OutWin w)
        {
            // At the start of a dictionary there is no previous byte, so 0 is used as the context.
            byte prevByte = w.Processed > 0 ? w.GetByte(1) : (byte)0;
            // The context joins the low lp bits of the position with the top lc bits of the
            // previous byte. For example, lc = 3, lp = 0 and a previous byte 0xA5 give context 5.
            uint posState = (uint)(((w.Processed & _litPosMask) << _lc) + ((uint)prevByte >> (8 - _lc)));
            int  subIdx   = 0x300 * (int)posState;
            uint sym      = 1;
            // States 7 and above follow a match, so the byte at distance rep0 steers the first
            // bits.
            if (_state >= 7)
            {
                // Matched mode: consume bytes at the rep distance until they diverge
                uint matchByte = w.GetByte(_rep0 + 1);
                while (true)
                {
                    uint matchBit = (matchByte >> 7) & 1;
                    matchByte <<= 1;
                    // Bits that agree with the match byte use the slots at 0x100 + sym or 0x200 +
                    // sym. After the first disagreement, the loop below falls back to the plain
                    // tree at sym.
                    uint bit = Decode(_lit, subIdx + ((1 + (int)matchBit << 8) + (int)sym));
                    sym = (sym << 1) | bit;
                    if (matchBit != bit) break;
                    if (sym >= 256) break;      // Decoder loop terminates naturally once sym >= 0x100
                }
            }
            while (sym < 256)
                sym = (sym << 1) | Decode(_lit, subIdx + (int)sym);
            // sym now lies in 256–511, and its low 8 bits are the byte.
            return (byte)(sym - 256);
        }
    }

    private static void DecodeProps(byte b, out int lc, out int lp, out int pb)
    {
        // Values from 0 to 224 are accepted, and 224 decodes to lc 8, lp 4, pb 4.
        if (b >= (9 * 5 * 5))
            throw new InvalidDataException(Map.Strings.LzmaPropsByteRange + b + Map.Strings.LzmaPropsByteRange2);
        // For example, 93 gives lc = 93 % 9 = 3, then 10 % 5 = 0 for lp, and 10 / 5 = 2 for pb.
        lc = b % 9;
        b /= 9;
        lp = b % 5;
        pb = b / 5;
        if (lc > 8 || lp > 4 || pb > 4)
            throw new InvalidDataException(Map.Strings.LzmaLcLpPbBad + lc + Map.Strings.LzmaLcLpPbMid1 + lp + Map.Strings.LzmaLcLpPbMid2 + pb + Map.Strings.LzmaLcLpPbEnd);
    }

    private static void Check(byte[] data, int off, int len)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // The sum is computed in long so that a large offset plus length cannot wrap around and
        // pass the check.
        if (off < 0 || len < 0 || (long)off + len > data.Length)
            throw new ArgumentOutOfRangeException(Map.Strings.LzmaCheckArgsParam, Map.Strings.LzmaCheckArgsPrefix + off + Map.Strings.LzmaCheckArgsMiddle + ((long)off + len) + Map.Strings.LzmaCheckArgsMid2 + data.Length + Map.Strings.LzmaCheckArgsSuffix);
    }
}
