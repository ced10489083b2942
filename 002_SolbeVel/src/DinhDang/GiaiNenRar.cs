/*
 * Decodes the compressed data of one RAR entry, in either the 2.9–4.x layout or the RAR 5 layout,
 * into a byte array. Bung copies the packed bytes into a zero-padded input buffer, sizes the
 * output from the header, and hands control to GiaiR4 or GiaiR5. Both decoders share the bit
 * reader, the Huffman tables built by TaoBang, and a power-of-two sliding window where bytes are
 * decoded at _unpPtr. GhiBo3 or GhiBo5 later copy the span from _wrPtr into the output, running
 * pending filters over their ranges. With solid set, the window, recent distances and tables carry
 * over from the previous call, so a solid archive's entries must reach one instance in archive
 * order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SolbeVel.Services;

namespace SolbeVel.DinhDang;

internal sealed class GiaiNenRar
{
    /// <summary>
    /// Appended by NenLoi to each decode error message in both formats.
    /// </summary>
    const string CAU_PPMD = "uses a PPMd block of RAR 2.9–4.x (common for text files) — MIROVIA Tune cannot read this block yet. "
                     + "Extract it with WinRAR / 7-Zip and open the file inside.";

    /// <summary>
    /// Headroom GiaiR5 keeps before its flush boundary, equal to the longest RAR 5 match: 2 + 3584
    /// + 511 from length slot 43, plus 3 for a long distance, is 4100 = 0x1004.
    /// </summary>
    const int MAX_INC_LZ_MATCH = 0x1000 + 4;

    // ---------- Huffman table ----------
    sealed class BangMa
    {
        /// <summary>
        /// Canonical Huffman table filled by TaoBang. Max is the symbol count, and Len[i] is the
        /// left-justified 16-bit limit below which a code has length i. Pos[i] is the index in Num
        /// of the first symbol of length i, and Num holds the symbols ordered by code length and
        /// then by value.
        /// </summary>
        public int Max;
        public readonly uint[] Len = new uint[16];
        public readonly uint[] Pos = new uint[16];
        public ushort[] Num = Array.Empty<ushort>();
    }

    // ---------- LZ state ----------
    readonly byte[] _cs;
    /// <summary>
    /// The window length is a power of two, so positions wrap with _mask. _unpPtr is where the next
    /// decoded byte goes, and _wrPtr is the first window byte not yet copied to the output.
    /// </summary>
    readonly int _mask;
    int _unpPtr, _wrPtr;

    /// <summary>
    /// Input plus 64 zero bytes, so peeks past the real end (_vaoHet) read zeros instead of
    /// failing. _inAddr and _inBit are the byte and bit read position.
    /// </summary>
    byte[] _vao = Array.Empty<byte>();
    int _vaoHet;
    int _inAddr, _inBit;
    /// <summary>
    /// _raDai bytes of _ra are valid output. _daGhi counts every byte passed to Ghi, including ones
    /// dropped past the declared size, and is the offset the address-based filters use.
    /// </summary>
    byte[] _ra = Array.Empty<byte>();
    long _raDai, _daGhi;
    long _dich;                // -1 = unknown
    string _ten = "";
    long _tongGiai;          // LZ output count, for the size guard

    /// <summary>
    /// Length of the previous match, reused by the repeat-last-match symbol; while it is 0 that
    /// symbol does nothing.
    /// </summary>
    uint _lastLength;
    /// <summary>
    /// The four most recent distances, newest first.
    /// </summary>
    readonly long[] _oldDist = new long[4];
    /// <summary>
    /// _LD codes literals and lengths, _DD distance slots, _LDD the low four distance bits and _RD
    /// the lengths for reused distances; the 20-symbol _BD codes the code lengths of the other
    /// four.
    /// </summary>
    readonly BangMa _LD = new(), _DD = new(), _LDD = new(), _RD = new(), _BD = new();
    /// <summary>
    /// Base and extra-bit count for each of the 28 length slots. New matches add 3 to the base and
    /// reused distances add 2, so slot 27 reaches 224 + 3 + 31.
    /// </summary>
    static readonly uint[] LDecode = { 0,1,2,3,4,5,6,7, 8,10,12,14,16,20,24,28, 32,40,48,56, 64,80,96,112, 128,160,192,224 };
    static readonly byte[] LBits =   { 0,0,0,0,0,0,0,0, 1,1,1,1,2, 2, 2, 2,  3, 3, 3, 3,  4, 4, 4, 4,  5, 5, 5, 5 };
    /// <summary>
    /// Short-distance symbols 263–270 always copy two bytes. For example, symbol 266 gives 16 + 1
    /// plus 4 raw bits, covering distances 17–32.
    /// </summary>
    static readonly uint[] SDDecode = { 0,4,8,16,32,64,128,192 };
    static readonly byte[] SDBits =   { 2,2,3, 4, 5, 6, 6,  6 };

    // RAR 3 tables
    static readonly uint[] DDecode3 = new uint[60];
    static readonly byte[] DBits3 = new byte[60];
    /// <summary>
    /// Code lengths of the last 2.9–4.x table (0x194 = 299+60+17+28 = 404). A following table may
    /// send only changes to them, taken modulo 16.
    /// </summary>
    readonly byte[] _bangCu3 = new byte[0x194];
    bool _daDocBang3;
    /// <summary>
    /// The last low-4-bit distance value, and how many more matches may reuse it without reading
    /// _LDD.
    /// </summary>
    uint _prevLowDist;
    int _lowDistRep;
    /// <summary>
    /// For each filter slot, this list holds its recognised type and _daiCu3 the last length it
    /// sent, reused when a filter omits its length.
    /// </summary>
    readonly List<int> _loc3 = new();      // slot → filter type
    readonly List<uint> _daiCu3 = new();
    int _locCuoi;                        // last used slot
    /// <summary>
    /// A filter waiting for its range to be decoded. It holds the type, the window start and
    /// length, seven register values (R[4] is the length, R[0] and R[1] carry parameters), and
    /// whether its start belongs to the window's next lap.
    /// </summary>
    sealed class LocCho3 { public int Loai; public uint BatDau, Dai; public readonly uint[] R = new uint[7]; public bool CuaSoSau; }
    /// <summary>
    /// Filters in arrival order. GhiBo3 sets run entries to null, and ThemLoc3 removes them.
    /// </summary>
    readonly List<LocCho3> _cho3 = new();
    const int E8 = 1, E8E9 = 2, ITANIUM = 3, DELTA = 4, RGB = 5, AUDIO = 6;

    // RAR 5 tables
    bool _daDocBang5;
    /// <summary>
    /// The current RAR 5 block: where its data starts in _vao, its byte size, and how many bits of
    /// its last byte are valid. _khoiCuoi marks the final block and _khoiCoBang a block that
    /// carries tables.
    /// </summary>
    int _khoiBatDau, _khoiCo, _khoiBitCo;
    bool _khoiCuoi, _khoiCoBang;
    readonly List<Loc5> _loc5 = new();
    /// <summary>
    /// Window position near which GiaiR5 flushes, recomputed by GhiBo5.
    /// </summary>
    int _bienGhi;
    /// <summary>
    /// _unpPtr as of the previous loop pass. A drop below it means the pointer wrapped, which sets
    /// _vongDau so that ChepKhop5 may reach back across the window end.
    /// </summary>
    int _truoc;
    bool _vongDau;              // cửa sổ đã quay vòng
    sealed class Loc5 { public int Loai, Kenh, BatDau; public uint Dai; public bool CuaSoSau; }
    const int LOC_XONG = -1;

    /// <summary>
    /// Per-template mask used by LocItanium; bit k set means slot k of the bundle is examined.
    /// </summary>
    static readonly byte[] MatItanium = { 4,4,6,6,0,0,7,7,4,4,0,0,4,4,0,0 };

    /// <summary>
    /// Builds the 60 distance slots: dem[b] slots take b extra bits, and each base is the previous
    /// base plus 2 to the previous slot's bit count. The first bases are 0,1,2,3 (no extra bits),
    /// then 4 and 6 (one bit each), then 8 and 12.
    /// </summary>
    static GiaiNenRar()
    {
        int[] dem = { 4, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 14, 0, 12 };
        int vt = 0;
        uint dau = 0;
        for (int bit = 0; bit < dem.Length; bit++)
            for (int k = 0; k < dem[bit]; k++, vt++)
            {
                DDecode3[vt] = dau;
                DBits3[vt] = (byte)bit;
                dau += 1u << bit;
            }
    }

    /// <summary>
    /// The window is the next power of two of max(2^18, min(dictionary, total output)), so small
    /// entries get 256 KiB rather than the full dictionary. For example, a 4 MiB dictionary with
    /// 3,000,000 output bytes gives a window of 4,194,304; anything above 2^30 is refused.
    /// </summary>
    public GiaiNenRar(long tuDien, long tongRa)
    {
        long n = Math.Max(1L << 18, Math.Min(tuDien, Math.Max(tongRa, 1)));
        long p = 1; while (p < n) p <<= 1;
        if (p > 1L << 30) throw new LoiDinhDang("RAR compressed stream declares dictionary 2^" + (p >> 20) + " MB — per format, 2^30 at most. File unread.");
        _cs = new byte[p]; _mask = (int)(p - 1);
    }

    /// <summary>
    /// Decodes entry m from nen and returns exactly the decoded bytes; when solid is set it
    /// continues from the state the previous call left.
    /// </summary>
    public byte[] Bung(byte[] nen, MucRar m, bool solid)
    {
        _ten = m.Ten;
        _vao = new byte[nen.Length + 64];
        Buffer.BlockCopy(nen, 0, _vao, 0, nen.Length);
        _vaoHet = nen.Length; _inAddr = _inBit = 0;
        _dich = m.CoGiaiNen;
        if (_dich > 0x3FFFFFFF) throw new LoiDinhDang("RAR block " + m.Ten + " declares unpacked size 2^" + (_dich >> 20) + " MB — MIROVIA Tune limit.");
        // A known size allocates exactly that. An unknown size starts at four times the packed
        // length, at least 65,536 (10,000 packed bytes start at 65,536), and Ghi grows it.
        _ra = new byte[_dich >= 0 ? _dich : Math.Min(Math.Max(nen.Length * 4L, 65536), 0x3FFFFFFF)];
        _raDai = _daGhi = _tongGiai = 0;
        // PhienBan 1 makes DocBang5 read 80 distance codes instead of 64.
        if (m.Rar5) GiaiR5(solid, m.PhienBan == 1);
        else GiaiR4(solid);
        // Ghi never writes past _dich, so only a short result can fail here.
        if (_dich >= 0 && _raDai != _dich) throw new LoiDinhDang("RAR block " + _ten + " — decoded size " + _raDai + " differs from header " + _dich + ".");
        if (_raDai == _ra.Length) return _ra;
        byte[] kq = new byte[_raDai]; Buffer.BlockCopy(_ra, 0, kq, 0, (int)_raDai); return kq;
    }

    LoiDinhDang NenLoi(string lyDo) => new("RAR block " + _ten + " — " + lyDo + " (" + CAU_PPMD + ")");

    // ---------- Bit reader ----------
    uint Doc16()
    {
        // Peeks 16 bits without consuming them: three bytes are joined and shifted so that the bit
        // at _inBit becomes bit 15. For example, bytes AB CD EF with _inBit 4 give 0xBCDE.
        int a = _inAddr;
        return (((uint)_vao[a] << 16 | (uint)_vao[a + 1] << 8 | _vao[a + 2]) >> (8 - _inBit)) & 0xffff;
    }
    /// <summary>
    /// A 32-bit peek in which the fifth byte supplies the bits shifted in by _inBit; with _inBit 0
    /// that byte contributes nothing.
    /// </summary>
    uint Doc32()
    {
        int a = _inAddr;
        return ((uint)_vao[a] << 24 | (uint)_vao[a + 1] << 16 | (uint)_vao[a + 2] << 8 | _vao[a + 3]) << _inBit
             | (uint)_vao[a + 4] >> (8 - _inBit);
    }
    /// <summary>
    /// Needed by RAR 5 distances with more than 36 extra bits.
    /// </summary>
    ulong Doc64()
    {
        int a = _inAddr; ulong v = 0;
        for (int i = 0; i < 8; i++) v = v << 8 | _vao[a + i];
        v <<= _inBit; v |= (ulong)_vao[a + 8] >> (8 - _inBit); return v;
    }
    /// <summary>
    /// For example, _inBit 6 plus 5 bits gives 11, so _inAddr advances 1 and _inBit becomes 3.
    /// </summary>
    void BoBit(int b) { b += _inBit; _inAddr += b >> 3; _inBit = b & 7; }
    /// <summary>
    /// Tolerates up to 16 bytes of overrun, which the padding covers.
    /// </summary>
    void KiemTraVao() { if (_inAddr > _vaoHet + 16) throw NenLoi("dữ liệu nén đã hết/hỏng"); }

    /// <summary>
    /// Builds a canonical table from numSym lengths at bits[off], where length 0 means unused.
    /// Trace for lengths {1,2,2}: cnt[1]=1 and cnt[2]=2, so Len[1]=1&lt;&lt;15=0x8000 and
    /// Len[2]=4&lt;&lt;14=0x10000. Pos[1]=0 and Pos[2]=1, and Num becomes {0,1,2}.
    /// </summary>
    static void TaoBang(byte[] bits, int off, BangMa t, int numSym)
    {
        t.Max = numSym;
        var cnt = new uint[16];
        for (int i = 0; i < numSym; i++) cnt[bits[off + i] & 15]++;
        cnt[0] = 0;
        if (t.Num.Length < numSym) t.Num = new ushort[numSym]; else Array.Clear(t.Num, 0, numSym);
        t.Pos[0] = 0; t.Len[0] = 0;
        uint cur = 0;
        for (int i = 1; i < 16; i++)
        {
            cur += cnt[i];
            t.Len[i] = cur << (16 - i);
            cur *= 2;
            t.Pos[i] = t.Pos[i - 1] + cnt[i - 1];
        }
        // Per-length insertion cursors, so symbols of equal length keep ascending order.
        var next = (uint[])t.Pos.Clone();
        for (int i = 0; i < numSym; i++)
        {
            int l = bits[off + i] & 15;
            if (l != 0) t.Num[next[l]++] = (ushort)i;
        }
    }

    /// <summary>
    /// The code length k is the first limit Len[k] above the peeked bits; it consumes k bits and
    /// then offsets into Num. With the {1,2,2} table, 0xC000 is not below 0x8000 but is below
    /// 0x10000, so k=2, idx=(0xC000-0x8000)&gt;&gt;14=1 and pos=2, giving symbol 2.
    /// </summary>
    int GiaiMa(BangMa b)
    {
        if (b.Max == 0) throw NenLoi("code table not loaded");
        uint bits = Doc16() & 0xfffe;
        int k = 15;
        for (int i = 1; i < 15; i++) if (bits < b.Len[i]) { k = i; break; }
        BoBit(k);
        uint idx = (bits - b.Len[k - 1]) >> (16 - k);
        uint pos = b.Pos[k] + idx;
        // An index past the symbol count falls back to entry 0 instead of reading beyond Num.
        if (pos >= (uint)b.Max) pos = 0;
        return b.Num[pos];
    }

    // RAR3 code-table loader
    void DocBangBD()
    {
        // Reads 20 four-bit lengths. The value 15 is an escape: a following 0 means a real 15, and
        // any other c writes c+2 zeros (15 then 3 gives five zeros). The i-- cancels the loop's
        // own increment.
        var bits = new byte[20];
        for (int i = 0; i < 20; i++)
        {
            int l = (int)(Doc16() >> 12); BoBit(4);
            if (l == 15)
            {
                int c = (int)(Doc16() >> 12); BoBit(4);
                if (c == 0) bits[i] = 15;
                else { c += 2; while (c-- > 0 && i < 20) bits[i++] = 0; i--; }
            }
            else bits[i] = (byte)l;
        }
        TaoBang(bits, 0, _BD, 20);
    }

    /// <summary>
    /// Symbols 0–15 are lengths, added modulo 16 to ctban[i] when an old table is given; an old 14
    /// plus symbol 5 gives 3. Symbols 16/17 repeat the previous length and 18/19 write zeros, for
    /// 3–10 times from 3 bits or 11–138 times from 7 bits. Runs are cut at numSym.
    /// </summary>
    byte[] DocDoDai(int numSym, byte[]? ctban)
    {
        var t = new byte[numSym];
        int i = 0;
        while (i < numSym)
        {
            KiemTraVao();
            int sym = GiaiMa(_BD);
            if (sym < 16)
            {
                t[i] = (byte)(ctban == null ? sym : (sym + ctban[i]) & 15);
                i++;
                continue;
            }

            int runOf; // số lần lặp thực tế.
            if (sym == 16 || sym == 18)
            {
                runOf = (int)(Doc16() >> 13) + 3;
                BoBit(3);
            }
            else
            {
                runOf = (int)(Doc16() >> 9) + 11;
                BoBit(7);
            }
            if (sym < 18)
            {
                if (i == 0) throw NenLoi("bảng mã lặp không có giá trị trước");
                byte prev = t[i - 1];
                while (runOf-- > 0 && i < numSym) t[i++] = prev;
            }
            else
            {
                while (runOf-- > 0 && i < numSym) t[i++] = 0;
            }
        }
        if (_inAddr > _vaoHet) throw NenLoi("bảng mã cắt giữa chừng");
        return t;
    }

    // ---------- Output ----------
    void Ghi(byte[] s, int off, int len)
    {
        // With a known target, only bytes up to _dich are kept. Otherwise the buffer doubles,
        // capped at 0x3FFFFFFF. _daGhi grows by len either way.
        if (len <= 0) return;
        if (_dich >= 0)
        {
            long con = _dich - _raDai;
            if (con > 0)
            {
                int n = (int)Math.Min(len, con);
                Buffer.BlockCopy(s, off, _ra, (int)_raDai, n);
                _raDai += n;
            }
        }
        else
        {
            if (_raDai + len > _ra.Length)
            {
                long ny = Math.Max(_ra.Length * 2L, _raDai + len); if (ny > 0x3FFFFFFF) throw NenLoi("quá lớn");
                Array.Resize(ref _ra, (int)ny);
            }
            Buffer.BlockCopy(s, off, _ra, (int)_raDai, len);
            _raDai += len;
        }
        _daGhi += len;
    }

    // write window range [src, dst) to the output, handling wrap-around
    void GhiCuaSo(int src, int dst)
    {
        // A range with dst < src wraps: bytes from src to the window end are written, then bytes
        // from 0 to dst. Equal positions write nothing.
        if (dst < src) { Ghi(_cs, src, (_cs.Length - src)); Ghi(_cs, 0, dst); return; }
        if (dst > src) Ghi(_cs, src, dst - src);
    }

    // Copy bytes from window into a fresh array (needed for filters)
    byte[] LayCuaSo(int acc, int len)
    {
        // For example, with window 8, acc 6 and len 4, end is 2, so 2 bytes are copied from 6 and
        // 2 from 0. An end of 0 means the range stops exactly at the window end, so one copy
        // suffices.
        var s = new byte[len];
        int end = (acc + len) & _mask;
        if (acc < end || end == 0) Buffer.BlockCopy(_cs, acc, s, 0, len);
        else
        {
            int tail = _cs.Length - acc;
            Buffer.BlockCopy(_cs, acc, s, 0, tail);
            Buffer.BlockCopy(_cs, 0, s, tail, end);
        }
        return s;
    }

    /// <summary>
    /// With an unknown size, decoding stops at 0x3FFFFFFF bytes; with a known size it may run 2^22
    /// bytes past the declared size.
    /// </summary>
    bool QuaGioiHan() => _dich < 0 ? _tongGiai > 0x3FFFFFFF : _tongGiai > _dich + (1L << 22);

    void DayKhoangCach(long dist)
    {
        _oldDist[3] = _oldDist[2]; _oldDist[2] = _oldDist[1];
        _oldDist[1] = _oldDist[0]; _oldDist[0] = dist;
    }

    // =================================================================
    //  RAR 2.9–4.x  (Huffman + 4-back distance + optional global filters)
    // =================================================================

    void GiaiR4(bool solid)
    {
        // Non-solid entries start from empty history and tables. Solid ones keep both and reread
        // tables only when the previous entry cleared _daDocBang3.
        if (!solid)
        {
            Array.Clear(_oldDist, 0, 4);
            _lastLength = 0;
            _unpPtr = _wrPtr = 0;
            Array.Clear(_bangCu3, 0, _bangCu3.Length);
            _daDocBang3 = false;
            _loc3.Clear(); _daiCu3.Clear(); _locCuoi = 0;
        }
        _cho3.Clear();
        if (!solid || !_daDocBang3) DocBang3();

        while (true)
        {
            _unpPtr &= _mask;
            if (_inAddr > _vaoHet) break;
            // Flushes once fewer than 260 bytes separate _unpPtr from _wrPtr ahead, which is the
            // longest match here: 224+3+31 from slot 27, plus 2 for a distance of at least 262144.
            // A match therefore cannot overwrite unwritten bytes.
            if (((_wrPtr - _unpPtr) & _mask) < 260 && _wrPtr != _unpPtr)
            {
                GhiBo3();
                // The output is full; the trailing data is not flushed.
                if (_dich >= 0 && _daGhi > _dich) return;
            }
            if (QuaGioiHan()) break;
            int sym = GiaiMa(_LD);
            // Symbols 0–255 are literals, 256 ends a block, 257 defines a filter and 258 repeats
            // the last match. Symbols 259–262 reuse a recent distance, 263–270 are short matches
            // and 271 and above are new matches.
            if (sym < 256)
            {
                _cs[_unpPtr++] = (byte)sym; _tongGiai++;
            }
            else if (sym >= 271)
            {
                sym -= 271;
                uint len = LDecode[sym] + 3;
                int bb = LBits[sym];
                if (bb > 0) { len += Doc16() >> (16 - bb); BoBit(bb); }
                int d = GiaiMa(_DD);
                uint dist = DDecode3[d] + 1;
                bb = DBits3[d];
                if (bb > 0)
                {
                    // Slots above 9 read the bits above the low four raw and take the low four
                    // from _LDD. There, value 16 reuses _prevLowDist for this match and the next
                    // 15. Lower slots read all their bits raw.
                    if (d > 9)
                    {
                        if (bb > 4) { dist += (Doc16() >> (20 - bb)) << 4; BoBit(bb - 4); }
                        if (_lowDistRep > 0) { _lowDistRep--; dist += _prevLowDist; }
                        else
                        {
                            int x = GiaiMa(_LDD);
                            if (x == 16) { _lowDistRep = 15; dist += _prevLowDist; }
                            else { dist += (uint)x; _prevLowDist = (uint)x; }
                        }
                    }
                    else { dist += Doc16() >> (16 - bb); BoBit(bb); }
                }
                // For example, distance 300,000 with a decoded length of 5 copies 7 bytes.
                if (dist >= 8192) { len++; if (dist >= 262144) len++; }
                DayKhoangCach(dist);
                _lastLength = len;
                ChepKhop3(len, dist);
            }
            else if (sym == 256)
            {
                // True when a new table followed and the entry goes on; false when the entry's
                // data ends.
                if (DocCuoiKhoi3()) continue;
                break;
            }
            else if (sym == 257) DocLoc3();
            else if (sym == 258)
            {
                if (_lastLength != 0) ChepKhop3(_lastLength, (uint)_oldDist[0]);
            }
            else if (sym < 263)
            {
                // Moves the chosen distance to the front and shifts the newer ones back; symbol
                // 261 takes _oldDist[2].
                int d = sym - 259;
                long dist = _oldDist[d];
                for (int i = d; i > 0; i--) _oldDist[i] = _oldDist[i - 1];
                _oldDist[0] = dist;
                int l = GiaiMa(_RD);
                uint len = LDecode[l] + 2;
                int bb = LBits[l];
                if (bb > 0) { len += Doc16() >> (16 - bb); BoBit(bb); }
                _lastLength = len;
                ChepKhop3(len, (uint)dist);
            }
            else
            {
                int d = sym - 263;
                uint dist = SDDecode[d] + 1; int bb = SDBits[d];
                if (bb > 0) { dist += Doc16() >> (16 - bb); BoBit(bb); }
                DayKhoangCach(dist);
                _lastLength = 2;
                ChepKhop3(2, dist);
            }
        }
        GhiBo3();
    }

    /// <summary>
    /// Copies byte by byte, so an overlapping match repeats recent output: distance 1 with length 5
    /// writes the previous byte five times.
    /// </summary>
    void ChepKhop3(uint len, uint dist)
    {
        int s = (_unpPtr - (int)dist) & _mask;
        for (uint i = 0; i < len; i++) { _cs[_unpPtr] = _cs[s]; s = (s + 1) & _mask; _unpPtr = (_unpPtr + 1) & _mask; }
        _tongGiai += len;
    }

    /// <summary>
    /// A set top bit means a new table follows. Otherwise the entry ends, and bit 0x4000 tells
    /// whether the next solid entry must read a fresh table; it is stored inverted in _daDocBang3.
    /// </summary>
    bool DocCuoiKhoi3()
    {
        uint c = Doc16();
        bool moi;
        bool huyBang = false;
        if ((c & 0x8000) != 0) { moi = true; BoBit(1); }
        else
        {
            huyBang = true;
            moi = (c & 0x4000) != 0;
            BoBit(2);
        }
        _daDocBang3 = !moi;
        if (huyBang) return false;
        DocBang3();
        return true;
    }

    void DocBang3()
    {
        // (8 - _inBit) & 7 is the number of bits to the next byte boundary, and 0 when already
        // aligned.
        BoBit(8 - _inBit & 7);
        KiemTraVao();
        uint flags = Doc16();
        if ((flags & 0x8000) != 0) throw new LoiDinhDang("RAR " + _ten + " — VMless filter blocks (still UnRAR 3.60-era methods) are outside MIROVIA Tune scope.");
        _prevLowDist = 0; _lowDistRep = 0;
        // Without bit 0x4000 the old lengths are zeroed, so the new ones are read as absolute
        // values rather than changes.
        if ((flags & 0x4000) == 0) Array.Clear(_bangCu3, 0, _bangCu3.Length);
        BoBit(2);
        DocBangBD();
        byte[] b = DocDoDai(0x194, _bangCu3);
        _daDocBang3 = true;
        TaoBang(b, 0, _LD, 299);
        TaoBang(b, 299, _DD, 60);
        TaoBang(b, 299 + 60, _LDD, 17);
        TaoBang(b, 299 + 60 + 17, _RD, 28);
        Buffer.BlockCopy(b, 0, _bangCu3, 0, 0x194);
    }

    /// <summary>
    /// The length is the flag byte's low three bits plus 1. Low bits 6 mean the next byte plus 7,
    /// and low bits 7 mean the next 16 bits. The bytes that follow are parsed by ThemLoc3.
    /// </summary>
    void DocLoc3()
    {
        uint c = Doc16() >> 8;
        BoBit(8);
        int n = (int)(c & 7) + 1;
        if (n == 7) { n = (int)(Doc16() >> 8) + 7; BoBit(8); }
        else if (n == 8) { n = (int)Doc16(); BoBit(16); }
        if (n == 0) throw NenLoi("bộ nhớ filter bằng 0");
        var s = new byte[n];
        for (int i = 0; i < n; i++) { KiemTraVao(); s[i] = (byte)(Doc16() >> 8); BoBit(8); }
        ThemLoc3(c, s);
    }

    /// <summary>
    /// The top two peeked bits choose the format. 00 gives 4 bits, and 10 gives 16 bits. 11 gives
    /// 32 bits from two 16-bit reads. 01 gives 8 bits; but if the next four bits are zero, it gives
    /// the 8 bits after them ORed with 0xFFFFFF00.
    /// </summary>
    static uint DocSo(BitDoc v)
    {
        uint n = v.Lay();
        switch (n & 0xC000)
        {
            case 0x0000: v.Bo(6); return (n >> 10) & 15;
            case 0x4000:
                if ((n & 0x3c00) == 0)
                {
                    n = 0xffffff00u | ((n >> 2) & 0xff); v.Bo(14);
                }
                else
                {
                    n = (n >> 6) & 0xff; v.Bo(10);
                }
                return n;
            case 0x8000: v.Bo(2); n = v.Lay(); v.Bo(16); return n;
            default: v.Bo(2); n = v.Lay() << 16; v.Bo(16); n |= v.Lay(); v.Bo(16); return n;
        }
    }

    /// <summary>
    /// Flag 0x80 names a slot: 0 drops all slots and pending filters, and n selects slot n-1.
    /// Without it, the last slot is reused. A slot equal to the slot count is new and must carry
    /// bytecode. Flag 0x40 adds 258 to the start, 0x20 sends a length that is remembered for the
    /// slot, and 0x10 sends a 7-bit mask of registers.
    /// </summary>
    void ThemLoc3(uint c, byte[] s)
    {
        var v = new BitDoc(s);
        int slot;
        if ((c & 0x80) != 0)
        {
            slot = (int)DocSo(v);
            if (slot == 0) { _loc3.Clear(); _daiCu3.Clear(); _locCuoi = 0; _cho3.Clear(); }
            else slot--;
        }
        else slot = _locCuoi;
        if (slot < 0 || slot > _loc3.Count || slot > _daiCu3.Count || slot > 8192) throw NenLoi("filter slot out of range");
        _locCuoi = slot;
        bool moi = slot == _loc3.Count;
        if (moi) { _loc3.Add(-1); _daiCu3.Add(0); }
        _cho3.RemoveAll(x => x == null);
        if (_cho3.Count > 8192) throw NenLoi("too many pending filters");

        var t = new LocCho3();
        _cho3.Add(t);

        uint dau = DocSo(v);
        if ((c & 0x40) != 0) dau += 258;
        t.BatDau = dau + (uint)_unpPtr & (uint)_mask;
        if ((c & 0x20) != 0) { t.Dai = DocSo(v); _daiCu3[slot] = t.Dai; }
        else t.Dai = slot < _daiCu3.Count ? _daiCu3[slot] : 0;
        // Set when the start lies at or beyond _wrPtr ahead of _unpPtr, so it is reached only in
        // the window's next lap; GhiBo3 skips such a filter once.
        t.CuaSoSau = _wrPtr != _unpPtr && ((uint)(_wrPtr - _unpPtr) & _mask) <= dau;
        t.R[4] = t.Dai;

        if ((c & 0x10) != 0)
        {
            uint la = v.Lay() >> 9;
            v.Bo(7);
            for (int i = 0; i < 7; i++)
                if (((int)la & (1 << i)) != 0) t.R[i] = DocSo(v);
        }
        if (moi)
        {
            uint n = DocSo(v);
            // Bytecode must be 1–65535 bytes long and fit in the remaining data.
            if (n >= 65536 || n == 0 || v.Addr + n > s.Length) throw NenLoi("RAR — filter bytecode unreadable (bits).");
            var code = new byte[n];
            for (int i = 0; i < n; i++) { code[i] = (byte)(v.Lay() >> 8); v.Bo(8); }
            _loc3[slot] = NhanLoc(code);
        }
        t.Loai = _loc3[slot];
    }

    /// <summary>
    /// Bytecode is recognised only when its first byte equals the XOR of the rest and its length
    /// and CRC32 match one of the six listed pairs; anything else throws.
    /// </summary>
    int NhanLoc(byte[] c)
    {
        byte xorSum = 0;
        for (int i = 1; i < c.Length; i++) xorSum ^= c[i];
        uint crc = Crc32.Tinh(c, 0, c.Length);
        if (xorSum == c[0])
            switch (c.Length)
            {
                case 53: if (crc == 0xad576887) return E8; break;
                case 57: if (crc == 0x3cd7e57e) return E8E9; break;
                case 120: if (crc == 0x3769893f) return ITANIUM; break;
                case 29: if (crc == 0x0e06077d) return DELTA; break;
                case 149: if (crc == 0x1c2c5dc8) return RGB; break;
                case 216: if (crc == 0xbc85e701) return AUDIO; break;
            }
        throw new LoiDinhDang("RAR " + _ten + " — Custom RAR filter (length " + c.Length + ", CRC " + crc.ToString("x8") + "). Pending MIROVIA developer extension.");
    }

    /// <summary>
    /// Writes the window from _wrPtr to _unpPtr, running filters in order. Run (null) filters are
    /// skipped, a next-lap filter is skipped once, and a filter starting outside the unwritten span
    /// waits. Raw bytes up to a filter's start are written first. Filtered bytes go only to the
    /// output, while the window keeps the unfiltered bytes for later matches.
    /// </summary>
    void GhiBo3()
    {
        int wp = _wrPtr, df = (_unpPtr - wp) & _mask, n = _cho3.Count;
        for (int i = 0; i < n; i++)
        {
            var t = _cho3[i];
            if (t == null) continue;
            if (t.CuaSoSau) { t.CuaSoSau = false; continue; }
            int s = (int)t.BatDau;
            uint fl = t.Dai;
            if (((s - wp) & _mask) >= df) continue;
            if (wp != s) { GhiCuaSo(wp, s); wp = s; df = (_unpPtr - wp) & _mask; }
            if (fl > (uint)df)
            {
                // The filter's range is not fully decoded: writing stops at its start, and the
                // next-lap flags are cleared so the next call treats the remaining filters as
                // current.
                for (int j = i; j < n; j++) if (_cho3[j] != null) _cho3[j].CuaSoSau = false;
                _wrPtr = wp;
                return;
            }
            int fe = (int)((s + (long)fl) & _mask);
            if (fl > (1 << 18)) throw NenLoi("filter window too large");
            var out3 = ChayLoc3(t, LayCuaSo(s, (int)fl));
            _cho3[i] = null!;
            // Later filters with the same start whose length equals the current output are applied
            // to it in a chain.
            while (i + 1 < n)
            {
                var u = _cho3[i + 1];
                if (u == null || (int)u.BatDau != s || u.Dai != (uint)out3.Length || u.CuaSoSau) break;
                out3 = ChayLoc3(u, out3); i++; _cho3[i] = null!;
            }
            Ghi(out3, 0, out3.Length); wp = fe; df = (_unpPtr - wp) & _mask;
        }
        GhiCuaSo(wp, _unpPtr);
        _wrPtr = _unpPtr;
    }

    byte[] ChayLoc3(LocCho3 t, byte[] d)
    {
        // R[4] masked to 18 bits must equal the data length. adr is the output offset of the
        // range; E8, E8E9 and Itanium change d in place.
        int n = ((int)t.R[4]) & 0x3ffff;
        if (n != d.Length) throw NenLoi("filter returned " + n + " instead of " + d.Length + " bytes");
        uint adr = (uint)_daGhi;
        switch (t.Loai)
        {
            case E8:
            case E8E9: LocE8(d, n, adr, t.Loai == E8E9, false); break;
            case ITANIUM: LocItanium(d, n, adr); break;
            case DELTA:
            {
                uint du = t.R[0];
                if (du == 0 || du > 1024) throw NenLoi("RAR — DeltaDist outside 1..1024: " + du);
                return LocDelta(d, n, (int)du);
            }
            case RGB:
            {
                // An R[0] below 3 wraps to a huge width and fails the check. R[1] (0–2) is where
                // LocRgb's final pass starts.
                uint w = t.R[0] - 3, pt = t.R[1];
                if (n < 3 || w > (uint)n || pt > 2) throw NenLoi("RGB filter sai tham số");
                return LocRgb(d, n, (int)w, (int)pt);
            }
            case AUDIO:
            {
                uint ch = t.R[0];
                if (ch == 0 || ch > 128) throw NenLoi("RAR — Audio channels outside 1..128: " + ch);
                return LocAudio(d, n, (int)ch);
            }
            default: throw NenLoi("RAR — Unknown standard filter type");
        }
        return d;
    }

    // =================================================================
    //  RAR 5
    // =================================================================

    void GiaiR5(bool solid, bool unp30)
    {
        // Non-solid entries reset history, with each distance set to -1.
        int i;
        if (!solid)
        {
            for (i = 0; i < 4; i++) _oldDist[i] = -1;
            _lastLength = 0;
            _unpPtr = _wrPtr = 0;
            _truoc = 0;
            _vongDau = false;
            _bienGhi = 0;
            _daDocBang5 = false;
        }
        _loc5.Clear();
        DocDauKhoi5();
        DocBang5(unp30);
        if (!_daDocBang5) throw NenLoi("RAR5 block has no compression data");

        while (true)
        {
            _unpPtr &= _mask;
            _vongDau |= _truoc > _unpPtr;
            _truoc = _unpPtr;
            // Once reading reaches the block's last byte and its valid bits, the next header and
            // tables are read, or the loop ends after the final block.
            if (_inAddr >= _khoiBatDau + _khoiCo - 1)
            {
                bool xong = false;
                while (_inAddr > _khoiBatDau + _khoiCo - 1
                    || (_inAddr == _khoiBatDau + _khoiCo - 1 && _inBit >= _khoiBitCo))
                {
                    if (_khoiCuoi) { xong = true; break; }
                    DocDauKhoi5(); DocBang5(unp30);
                }
                if (xong) break;
                KiemTraVao();
            }
            // Flushes when _unpPtr comes within MAX_INC_LZ_MATCH bytes of _bienGhi.
            if (((_bienGhi - _unpPtr) & _mask) < MAX_INC_LZ_MATCH && _bienGhi != _unpPtr)
            {
                GhiBo5();
                if (_dich >= 0 && _daGhi > _dich) return;
            }
            // Unlike GiaiR4, passing the limit here is an error.
            if (QuaGioiHan()) throw NenLoi("RAR5 — decompression exceeds limit");
            int sym = GiaiMa(_LD);
            // Symbols 0–255 are literals, 256 defines a filter and 257 repeats the last match.
            // Symbols 258–261 reuse a recent distance, and 262 and above are new matches.
            if (sym < 256)
            {
                _cs[_unpPtr++] = (byte)sym; _tongGiai++;
            }
            else if (sym >= 262)
            {
                uint len = DoDai5(sym - 262);
                long dist = 1;
                int c = GiaiMa(_DD), dbits;
                // Slots below 4 give distances 1–4. Otherwise dbits = c/2-1 extra bits go on a
                // base of (2|c&1)<<dbits. For example, c=10 gives dbits 4 and base 32, so the
                // distance is 33 plus an _LDD symbol. With 4 or more extra bits, the low four come
                // from _LDD and the rest are read raw.
                if (c < 4) { dbits = 0; dist += c; }
                else { dbits = c / 2 - 1; dist += (long)(2 | (c & 1)) << dbits; }
                if (dbits > 0)
                {
                    if (dbits >= 4)
                    {
                        if (dbits > 4)
                        {
                            // dbits-4 raw bits exceed the 32 available from Doc32 only when dbits
                            // is above 36.
                            dist += dbits > 36 ? (long)(Doc64() >> (68 - dbits)) << 4 : (long)(Doc32() >> (36 - dbits)) << 4;
                            BoBit(dbits - 4);
                        }
                        dist += GiaiMa(_LDD);
                    }
                    else
                    {
                        dist += Doc32() >> (32 - dbits);
                        BoBit(dbits);
                    }
                }
                // For example, distance 0x3000 with length 10 copies 12 bytes.
                if (dist > 0x100) { len++; if (dist > 0x2000) { len++; if (dist > 0x40000) len++; } }
                DayKhoangCach(dist);
                _lastLength = len;
                ChepKhop5(len, dist);
            }
            else if (sym == 256) DocLoc5();
            else if (sym == 257) { if (_lastLength != 0) ChepKhop5(_lastLength, _oldDist[0]); }
            else
            {
                int d = sym - 258;
                long dist = _oldDist[d];
                for (i = d; i > 0; i--) _oldDist[i] = _oldDist[i - 1];
                _oldDist[0] = dist;
                uint len = DoDai5(GiaiMa(_RD));
                _lastLength = len;
                ChepKhop5(len, dist);
            }
        }
        GhiBo5();
    }

    /// <summary>
    /// Slots below 8 give lengths 2–9. Otherwise numBits = slot/4-1 extra bits go on
    /// (4|slot&amp;3)&lt;&lt;numBits. For example, slot 12 gives base 16 and lengths 18–21.
    /// </summary>
    uint DoDai5(int slot)
    {
        int numBits;
        uint len = 2;
        if (slot < 8) { numBits = 0; len += (uint)slot; }
        else { numBits = slot / 4 - 1; len += (uint)(4 | (slot & 3)) << numBits; }
        if (numBits > 0) { len += Doc16() >> (16 - numBits); BoBit(numBits); }
        return len;
    }

    /// <summary>
    /// A distance that reaches before position 0 wraps to the window end. That is used only after
    /// the window has wrapped and when the distance fits in the window; otherwise len zero bytes
    /// are written. Negative distances, the -1 entries in _oldDist, also take this path.
    /// </summary>
    void ChepKhop5(uint len, long dist)
    {
        long pt = _unpPtr - dist;
        if (dist < 0 || dist > _unpPtr)
        {
            pt += _cs.Length;
            if (dist > _cs.Length || !_vongDau)
            {
                for (uint i = 0; i < len; i++) { _cs[_unpPtr] = 0; _unpPtr = (_unpPtr + 1) & _mask; }
                _tongGiai += len;
                return;
            }
        }
        int src = (int)pt & _mask;
        for (uint i = 0; i < len; i++) { _cs[_unpPtr] = _cs[src]; src = (src + 1) & _mask; _unpPtr = (_unpPtr + 1) & _mask; }
        _tongGiai += len;
    }

    /// <summary>
    /// At a byte boundary it reads a flag byte, a check byte, then 1–3 size bytes in little-endian
    /// order (flag bits 3–4 plus one; 4 throws). Flag bits 0–2 plus one give the valid bits of the
    /// block's last byte. The check must equal 0x5A XOR flags XOR each size byte, and the block
    /// must fit in the input.
    /// </summary>
    void DocDauKhoi5()
    {
        BoBit(8 - _inBit & 7);
        KiemTraVao();
        int b = (int)Doc16() >> 8;
        BoBit(8);
        int n = ((b >> 3) & 3) + 1;
        if (n == 4) throw NenLoi("RAR5 block using a method outside the documented scope");
        _khoiBitCo = (b & 7) + 1;
        int kiemTra = (int)Doc16() >> 8; BoBit(8);
        int dai = 0;
        for (int i = 0; i < n; i++) { dai += ((int)Doc16() >> 8) << (i * 8); BoBit(8); }
        if (((0x5A ^ b ^ dai ^ (dai >> 8) ^ (dai >> 16)) & 0xff) != kiemTra) throw NenLoi("RAR5 block header checksum error — data may be corrupt");
        _khoiBatDau = _inAddr;
        _khoiCo = dai;
        _khoiCuoi = (b & 64) != 0;
        _khoiCoBang = (b & 128) != 0;
        if ((long)_khoiBatDau + _khoiCo > _vaoHet) throw NenLoi("RAR5 — block extends beyond current inspection region");
    }

    /// <summary>
    /// Without the table flag the previous tables stay. The lengths are absolute: 306+64+16+44 =
    /// 430 of them, or 446 with 80 distance codes.
    /// </summary>
    void DocBang5(bool unp30)
    {
        if (!_khoiCoBang) return;
        DocBangBD();
        int nhip = unp30 ? 80 : 64;
        byte[] s = DocDoDai(306 + nhip + 16 + 44, null);
        _daDocBang5 = true;
        TaoBang(s, 0, _LD, 306);
        TaoBang(s, 306, _DD, nhip);
        TaoBang(s, 306 + nhip, _LDD, 16);
        TaoBang(s, 306 + nhip + 16, _RD, 44);
    }

    /// <summary>
    /// Two bits give the byte count minus 1, then 1–4 bytes follow in little-endian order; 01 then
    /// 0x34 0x12 gives 0x1234.
    /// </summary>
    uint DocSo5()
    {
        int b = (int)Doc16() >> 14;
        BoBit(2);
        uint n = 0;
        for (int i = 0; i <= b; i++) { n += (Doc16() >> 8) << (i * 8); BoBit(8); }
        return n;
    }

    /// <summary>
    /// The start is an offset from _unpPtr, and a length above 4 MiB becomes 0. Type 0 adds a 5-bit
    /// channel count plus one (1–32). At 8192 pending filters the window is flushed, and the list
    /// is emptied if it is still full.
    /// </summary>
    void DocLoc5()
    {
        KiemTraVao();
        uint xuoi = DocSo5();
        uint dai = DocSo5();
        if (dai > 0x400000) dai = 0;
        int loaiBang = (int)Doc16() >> 13;
        BoBit(3);
        int lapKenh = 0;
        if (loaiBang == 0) { lapKenh = ((int)Doc16() >> 11) + 1; BoBit(5); }
        if (loaiBang > 3) throw NenLoi("RAR5 filter bytecode loại #" + loaiBang + " (ngoài 4 filter chuẩn hoặc E8E9)");
        if (_loc5.Count >= 8192) { GhiBo5(); if (_loc5.Count >= 8192) _loc5.Clear(); }
        _loc5.Add(new Loc5
        {
            Loai = loaiBang, Kenh = lapKenh, Dai = dai,
            CuaSoSau = _wrPtr != _unpPtr && ((uint)(_wrPtr - _unpPtr) & _mask) <= xuoi,
            BatDau = (int)((xuoi + _unpPtr) & _mask)
        });
    }

    /// <summary>
    /// Works like GhiBo3. A next-lap filter stays skipped until its start falls inside the
    /// unwritten span, and zero-length filters write nothing. An incomplete range stops writing at
    /// its start, and filters already run are removed.
    /// </summary>
    void GhiBo5()
    {
        int wp = _wrPtr, df = (_unpPtr - wp) & _mask;
        int cu = df;
        bool batDau = false;
        for (int i = 0; i < _loc5.Count; i++)
        {
            var t = _loc5[i];
            if (t.Loai == LOC_XONG) continue;
            if (t.CuaSoSau)
            {
                if (((t.BatDau - _wrPtr) & _mask) <= df) t.CuaSoSau = false;
                continue;
            }
            int s = t.BatDau;
            if (((s - wp) & _mask) >= cu) continue;
            if (wp != s) { GhiCuaSo(wp, s); wp = s; cu = (_unpPtr - wp) & _mask; }
            if (t.Dai > (uint)cu) { _wrPtr = wp; for (int j = i; j < _loc5.Count; j++) if (_loc5[j].Loai != LOC_XONG) _loc5[j].CuaSoSau = false; batDau = true; break; }
            if (t.Dai > 0)
            {
                int fl = (int)t.Dai, fe = (s + fl) & _mask;
                var runKq = ChayLoc5(LayCuaSo(s, fl), t);
                t.Loai = LOC_XONG;
                Ghi(runKq, 0, fl);
                wp = fe; cu = (_unpPtr - wp) & _mask;
            }
        }
        _loc5.RemoveAll(x => x.Loai == LOC_XONG);
        if (!batDau) { GhiCuaSo(wp, _unpPtr); _wrPtr = _unpPtr; }
        // The next flush boundary is 4 MiB ahead, or the whole window if that is smaller. If that
        // lands on _unpPtr itself, or _wrPtr lies closer ahead, the boundary becomes _wrPtr. A
        // 2^18 window lands on _unpPtr, so _bienGhi = _wrPtr.
        _bienGhi = (_unpPtr + Math.Min(_cs.Length, 1 << 22)) & _mask;
        if (_bienGhi == _unpPtr || (_wrPtr != _unpPtr && ((_wrPtr - _unpPtr) & _mask) < ((_bienGhi - _unpPtr) & _mask))) _bienGhi = _wrPtr;
    }

    byte[] ChayLoc5(byte[] d, Loc5 t)
    {
        uint adr = (uint)_daGhi;
        switch (t.Loai)
        {
            case 0: return LocDelta(d, d.Length, t.Kenh);
            case 1: LocE8(d, d.Length, adr, false, true); return d;
            case 2: LocE8(d, d.Length, adr, true, true); return d;
            // For each aligned 4-byte word whose fourth byte is 0xEB, the low 24 bits are reduced
            // by the word's output offset divided by 4. With adr 0 and i 8, 0x000010 becomes
            // 0x00000E.
            default:
                for (int i = 0; i + 3 < d.Length; i += 4)
                    if (d[i + 3] == 0xeb)
                    {
                        uint dl = d[i] + d[i + 1] * 256u + d[i + 2] * 65536u;
                        dl -= (uint)(adr + i) / 4;
                        d[i] = (byte)dl; d[i + 1] = (byte)(dl >> 8); d[i + 2] = (byte)(dl >> 16);
                    }
                return d;
        }
    }

    /// <summary>
    /// After each 0xE8 byte (and 0xE9 when e9 is set), the 32-bit operand is rewritten using pt,
    /// the offset after the opcode plus adr. A negative value whose sum with pt is non-negative
    /// gets 2^24 added, and a value in [0, 2^24) gets pt subtracted. For example, an opcode at 10
    /// with adr 0 gives pt 11, so 0x100 becomes 0xF5.
    /// </summary>
    static void LocE8(byte[] s, int n, uint adr, bool e9, bool bitan)
    {
        byte b1 = e9 ? (byte)0xe9 : (byte)0xe8;
        for (int p = 0; p + 4 < n; )
        {
            byte c = s[p++];
            if (c != 0xe8 && c != b1) continue;
            uint pt = (uint)p + adr;
            if (bitan) pt %= 0x1000000;
            uint gt = s[p] | (uint)s[p + 1] << 8 | (uint)s[p + 2] << 16 | (uint)s[p + 3] << 24;
            uint ht = gt;
            bool doi = false;
            if ((gt & 0x80000000) != 0) { if ((gt + pt & 0x80000000) == 0) { ht = gt + 0x1000000; doi = true; } }
            else if ((gt - 0x1000000 & 0x80000000) != 0) { ht = gt - pt; doi = true; }
            if (doi)
            {
                s[p] = (byte)ht; s[p + 1] = (byte)(ht >> 8);
                s[p + 2] = (byte)(ht >> 16); s[p + 3] = (byte)(ht >> 24);
            }
            p += 4;
        }
    }

    /// <summary>
    /// Walks 16-byte bundles, with adr&gt;&gt;4 as the bundle number. The template (low 5 bits)
    /// minus 0x10 indexes MatItanium. In each selected 41-bit slot from bit 5 whose 4-bit field at
    /// bit 37 is 5, the 20-bit field at bit 13 loses the bundle number modulo 2^20. Stopping 21
    /// bytes early keeps the 4-byte accesses in bounds.
    /// </summary>
    static void LocItanium(byte[] m, int n, uint adr)
    {
        if (n < 21) return;
        adr >>= 4;
        for (int i = 0; i < n - 21; )
        {
            int c = (m[i] & 31) - 0x10;
            if (c >= 0)
            {
                byte b = MatItanium[c];
                if (b != 0)
                    for (int k = 0; k <= 2; k++)
                    {
                        if ((b & (1 << k)) == 0) continue;
                        int off = k * 41 + 5;
                        if (LayBit(m, i, off + 37, 4) != 5) continue;
                        uint gt = LayBit(m, i, off + 13, 20);
                        DatBit(m, i, (gt - adr) & 0xfffff, off + 13, 20);
                    }
            }
            i += 16; adr++;
        }
    }

    /// <summary>
    /// A 32-bit little-endian load from byte off + bitPos/8, shifted by bitPos &amp; 7 and masked
    /// to bits.
    /// </summary>
    static uint LayBit(byte[] t, int off, int bitPos, int bits)
    {
        int b = off + (bitPos / 8);
        int du = bitPos & 7;
        uint v = (uint)t[b] | (uint)t[b + 1] << 8 | (uint)t[b + 2] << 16 | (uint)t[b + 3] << 24;
        return (v >> du) & (0xffffffffu >> (32 - bits));
    }

    /// <summary>
    /// Changes only the target bits across four bytes; each step moves mask and value down one byte
    /// and fills the mask's top byte with ones.
    /// </summary>
    static void DatBit(byte[] t, int off, uint value, int bitPos, int bits)
    {
        int b = off + (bitPos / 8);
        int du = bitPos & 7;
        uint mask = ~((0xffffffffu >> (32 - bits)) << du);
        value <<= du;
        for (int i = 0; i < 4; i++)
        {
            t[b + i] = (byte)((t[b + i] & mask) | value);
            mask = (mask >> 8) | 0xff000000u;
            value >>= 8;
        }
    }

    /// <summary>
    /// Each channel's input is contiguous, and the output interleaves the channels. Each byte is
    /// its channel's previous output minus the input byte. With 2 channels and 4 bytes, s[0] and
    /// s[1] fill positions 0 and 2, and s[2] and s[3] fill 1 and 3.
    /// </summary>
    static byte[] LocDelta(byte[] s, int n, int kenh)
    {
        var kq = new byte[n];
        int i = 0;
        for (int k = 0; k < kenh; k++)
        {
            byte cu = 0;
            for (int j = k; j < n; j += kenh) kq[j] = cu = (byte)(cu - s[i++]);
        }
        return kq;
    }

    /// <summary>
    /// Pixels are 3 bytes and rows are rong bytes wide, with each channel read contiguously. Once a
    /// row plus a pixel precedes j, the prediction is whichever of left, above and above-left is
    /// nearest left+above-above-left; before that it is left. The output is the prediction minus
    /// the input. Then, from off, each triple's middle byte is added to its two neighbours.
    /// </summary>
    static byte[] LocRgb(byte[] s, int n, int rong, int off)
    {
        var m = new byte[n];
        int i = 0;
        for (int k = 0; k < 3; k++)
        {
            int d = 0;
            for (int j = k; j < n; j += 3)
            {
                int an;
                if (j >= rong + 3)
                {
                    int s1 = m[j - rong], s2 = m[j - rong - 3];
                    an = d + s1 - s2;
                    int x = Math.Abs(an - d), y = Math.Abs(an - s1), z = Math.Abs(an - s2);
                    an = x <= y && x <= z ? d : y <= z ? s1 : s2;
                }
                else an = d;
                m[j] = (byte)(an - s[i++]);
                d = m[j];
            }
        }
        for (int j = off; j < n - 2; j += 3)
        {
            byte c = m[j + 1];
            m[j] += c;
            m[j + 2] += c;
        }
        return m;
    }

    /// <summary>
    /// Per channel, the prediction is (8·previous byte + w3·d1 + w4·d2 + w5·d3) &gt;&gt; 3, and the
    /// output is the prediction minus the input. Seven sums gather the error of the scaled input
    /// against ± each difference. At the first sample and every 32nd, the smallest sum moves one
    /// weight by one (kept within −17..16), and the sums reset.
    /// </summary>
    static byte[] LocAudio(byte[] s, int n, int kenh)
    {
        var d = new byte[n];
        int i = 0;
        for (int j = 0; j < kenh; j++)
        {
            uint c = 0;
            int delta = 0, d1 = 0, d2 = 0, d3, assign3 = 0, assign4 = 0, assign5 = 0;
            var du = new uint[7];
            for (int k = j, dem = 0; k < n; k += kenh, dem++)
            {
                d3 = d2;
                d2 = delta - d1;
                d1 = delta;
                uint du3 = 8u * c + (uint)(assign3 * d1) + (uint)(assign4 * d2) + (uint)(assign5 * d3);
                du3 = (du3 >> 3) & 0xff;
                uint nguon = s[i++];
                du3 -= nguon;
                d[k] = (byte)du3;

                delta = (sbyte)(byte)(du3 - c);
                c = (byte)du3;
                int bc = (sbyte)(byte)nguon;
                bc <<= 3;

                du[0] += (uint)Math.Abs(bc);
                du[1] += (uint)Math.Abs(bc - d1);
                du[2] += (uint)Math.Abs(bc + d1);
                du[3] += (uint)Math.Abs(bc - d2);
                du[4] += (uint)Math.Abs(bc + d2);
                du[5] += (uint)Math.Abs(bc - d3);
                du[6] += (uint)Math.Abs(bc + d3);

                if ((dem & 31) == 0)
                {
                    uint min = du[0];
                    int tt = 0;
                    du[0] = 0;
                    for (int j2 = 1; j2 < 7; j2++)
                    {
                        if (du[j2] < min) { min = du[j2]; tt = j2; }
                        du[j2] = 0;
                    }
                    switch (tt)
                    {
                        case 1: if (assign3 >= -16) assign3--; break;
                        case 2: if (assign3 < 16) assign3++; break;
                        case 3: if (assign4 >= -16) assign4--; break;
                        case 4: if (assign4 < 16) assign4++; break;
                        case 5: if (assign5 >= -16) assign5--; break;
                        case 6: if (assign5 < 16) assign5++; break;
                    }
                }
            }
        }
        return d;
    }

    /// <summary>
    /// Reads bits from a filter record padded with 8 zero bytes. Lay returns 0 when the three bytes
    /// at Addr do not all fit in the buffer. ThemLoc3 uses Addr to check the bytecode length.
    /// </summary>
    sealed class BitDoc
    {
        readonly byte[] _b;
        int _addr, _bit;
        public BitDoc(byte[] nguon)

        {
            _b = new byte[nguon.Length + 8];
            Buffer.BlockCopy(nguon, 0, _b, 0, nguon.Length);

        }
        public int Addr => _addr;

        public uint Lay()
        {
            if (_addr + 2 >= _b.Length) return 0;
            return (((uint)_b[_addr] << 16 | (uint)_b[_addr + 1] << 8 | _b[_addr + 2]) >> (8 - _bit)) & 0xffff;
        }
        public void Bo(int n)
        {
            n += _bit; _addr += n >> 3; _bit = n & 7;
        }
    }
}
