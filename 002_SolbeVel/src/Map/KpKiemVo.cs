/*
 * Validates a .kp byte image and returns a KetQua holding either the reason it could not be
 * checked or a list of categorized errors. Kiem checks the fixed header and version, then finds
 * the embedded single-entry zip by its local-header signature. It then scans backwards from the
 * zip for a record table that ends exactly where the zip begins; that scan yields the pointer
 * block giving the body offset and size. The zip walk, the body checks and the record scan all
 * append into the same KetQua, and the zip walk also stores the record count declared inside the
 * compressed data. Most private helpers share the name A and differ only by parameter list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SolbeVel.Map;

/// <summary>Kiểm vỏ + phần TỰ SUY VỮNG đầy đủ cấu trúc .kp — ngôn ngữ chung: cáu trúc → kiểm → lỗi.</summary>
public static class KpKiemVo
{
    public const uint PhienBanV292 = 292u;
    public const uint PhienBanV859 = 859u;
    public const int LechTroKhoi = 92;
    public const int LechCoZip = 4;

    /// <summary>
    /// Fixed sizes of the zip local file header, central directory header and
    /// end-of-central-directory record.
    /// </summary>
    private const int TCdl = 30, TCdl10 = 46, TKet = 22;

    public sealed class Loi
    {
        /// <summary>
        /// Error category key, which CoLoi matches exactly.
        /// </summary>
        public string O { get; init; } = "";
        public string MoTa { get; init; } = "";
        public override string ToString() => O + ada.alq.fm() + MoTa;
    }

    public sealed class KetQua
    {
        public uint PhienBan { get; internal set; }
        public uint? SoBanGhiKhai { get; internal set; }
        /// <summary>
        /// Stays -1 when no zip signature was found.
        /// </summary>
        public int DauZip { get; internal set; } = -1;
        public int ViTriTroKhoi { get; internal set; } = -1;
        public uint? CoKhoiGiaTri { get; internal set; }
        public string? LyDoKhongKiem { get; internal set; }
        public List<Loi> Loi { get; } = new();
        /// <summary>
        /// True only when the image was actually checked and produced no error; a set LyDoKhongKiem
        /// counts as not passing even with an empty error list.
        /// </summary>
        public bool Dat => LyDoKhongKiem is null && Loi.Count == 0;
        public bool CoLoi(string o) => Loi.Exists(l => l.O == o);
    }

    /// <summary>
    /// Any other version stops checking with a reason rather than an error.
    /// </summary>
    public static readonly uint[] PhienBanDaDo = { 292, 373, 503, 597, 750, 804, 834, 859 };
    /// <summary>
    /// Dau is the four-byte marker expected at the body offset; DauZip is the zip local-file-header
    /// signature.
    /// </summary>
    private static readonly byte[] Dau = { 0x33, 0x88, 0x72, 0x98 }, DauZip = { 0x50, 0x4B, 0x03, 0x04 };

    /// <param name="soBanGhiCan">Số bản ghi tự suy vững (nếu có) — để ĐỐI CHIẾU với SoBanGhiKhai trong khối zip</param>
    public static KetQua Kiem(byte[] kp, uint? soBanGhiCan = null)
    {
        var kq = new KetQua();
        // Inputs that are null or shorter than 218 bytes are not checked at all, so Dat is false
        // but Loi stays empty.
        if (kp == null || kp.Length < 218) { kq.LyDoKhongKiem = ada.alq.wW(); return kq; }
        const int Tdl = 24, Tdl10 = 28;
        if (A(kp, 0) != 0x0B || Encoding.ASCII.GetString(kp, 4, 11) != ada.alq.IN() || kp[15] != 0) { kq.LyDoKhongKiem = ada.alq.ww(); return kq; }
        kq.PhienBan = A(kp, 16);
        if (Array.IndexOf(PhienBanDaDo, kq.PhienBan) < 0) { kq.LyDoKhongKiem = ada.alq.wX() + string.Join(ada.alq.wx(), PhienBanDaDo) + ada.alq.wY() + kq.PhienBan; return kq; }
        int kpDai = kp.Length;
        // The uint at offset 20 must equal the whole file length.
        if (A(kp, 20) != kpDai) kq.Loi.Add(new Loi { O = ada.alq.wy(), MoTa = ada.alq.wZ() + A(kp, 20).ToString(ada.alq.ch()) + ada.alq.wz() + kpDai.ToString(ada.alq.ch()) + ada.alq.gc() });

        // IndexOf on the slice returns an index relative to offset 24, so Tdl is added back; a
        // match at slice index 100 gives d = 124.
        int d = kp.AsSpan(Tdl).IndexOf(DauZip);                      // dò theo chữ ký, không cố định
        if (d < 0) { kq.Loi.Add(new Loi { O = ada.alq.XA(), MoTa = ada.alq.Xa() }); return kq; }
        d += Tdl;
        kq.DauZip = d;
        // The checks that follow read backwards from d (d-13, d-5, d-4) and the record scan needs
        // space, so a zip starting before offset 116 is rejected.
        if (d < Tdl10 + 88) { kq.Loi.Add(new Loi { O = ada.alq.XA(), MoTa = ada.alq.XB() + d + ada.alq.Xb() }); return kq; }
        bool v8 = kq.PhienBan == 859;
        int ldia = d - (v8 ? 13 : 9);
        // Version 859 only needs the byte at d-5 to be 1; the other versions also need a fixed
        // uint at d-9.
        bool dvf = kp[d - 5] == 0x01 && (v8 || A(kp, ldia) == 294138743u);
        if (!dvf) kq.Loi.Add(new Loi { O = ada.alq.XC(), MoTa = v8 ? ada.alq.XD() : ada.alq.Xc() });

        var mocDs = new List<int>();
        if (v8 && dvf) mocDs.Add(ldia);
        // No backward scan runs unless the marker test passed; -1 then means no pointer block.
        int coV = !dvf ? -1 : v8 ? A(kp, ldia, mocDs) : A(kp, ldia, kq.PhienBan);
        if (dvf && coV < 0) kq.Loi.Add(new Loi { O = ada.alq.Xd(), MoTa = v8 ? ada.alq.Xe() : ada.alq.XE() });

        int vtKt;
        if (coV >= 0)
        {
            kq.ViTriTroKhoi = coV;
            uint z = A(kp, coV), tba = A(kp, coV + 4);
            kq.CoKhoiGiaTri = tba;
            bool v292 = kq.PhienBan == 292;
            // vD is the expected body size: for 292 the size field must be 0 and the body is just
            // the four marker bytes at the file end.
            long vD = v292 ? 0 : tba;
            bool coThan = z <= kpDai - 4u && kp.AsSpan((int)z, 4).SequenceEqual(Dau);
            if (v292 && tba != 0) kq.Loi.Add(new Loi { O = ada.alq.XF(), MoTa = ada.alq.Xf() + (coV + 4) + ada.alq.XG() + tba.ToString(ada.alq.ch()) + ada.alq.Xg() });
            if (coThan)
            {
                // The body marker plus its declared size must reach exactly the end of the file;
                // for z = 1000 and tba = 500 the length must be 1504.
                if (!v292 && (long)(z + 4ul + tba) != kpDai)
                    kq.Loi.Add(new Loi { O = ada.alq.XF(), MoTa = ada.alq.Xf() + (coV + 4) + ada.alq.XG() + tba.ToString(ada.alq.ch()) + ada.alq.XH() + z.ToString(ada.alq.ch()) + ada.alq.uo() + (kpDai - z - 4).ToString(ada.alq.ch()) + ada.alq.gc() });
                else if (v292 && z != kpDai - 4)
                    kq.Loi.Add(new Loi { O = ada.alq.Xh(), MoTa = ada.alq.XI() + coV + ada.alq.XG() + z.ToString(ada.alq.ch()) + ada.alq.Xi() + (kpDai - 4).ToString(ada.alq.ch()) });
                else if (v8) A(kp, (int)z + 4, A(kp, coV + 16), (o, m) => kq.Loi.Add(new Loi { O = o, MoTa = m }));
            }
            else
            {
                // When the marker is not at z, the code looks where the body would sit given the
                // size; for length 1504 and tba 500 that is 1000. A hit there means the pointer is
                // wrong; a miss means the body is missing.
                long vtThan = kpDai - 4 - vD;
                if (vtThan >= 0 && kp.AsSpan((int)vtThan, 4).SequenceEqual(Dau))
                    kq.Loi.Add(new Loi { O = ada.alq.Xh(), MoTa = ada.alq.XI() + coV + ada.alq.XG() + z.ToString(ada.alq.ch()) + ada.alq.XJ() + vtThan.ToString(ada.alq.ch()) });
                else kq.Loi.Add(new Loi { O = ada.alq.Xj(), MoTa = ada.alq.XK() + z.ToString(ada.alq.ch()) + ada.alq.Xk() });
            }
        }

        // The zip is checked even when no pointer block was found, so its errors and the declared
        // record count are always collected.
        vtKt = A(kp, d, kq, (o, m) => kq.Loi.Add(new Loi { O = o, MoTa = m }));
        if (vtKt > 0)
        {
            long suyNgay = vtKt - d;
            // The uint just before the zip must equal the zip's byte length, from its local header
            // through the end of the end-of-central-directory record.
            if (A(kp, d - 4) != (uint)suyNgay) kq.Loi.Add(new Loi { O = ada.alq.XL(), MoTa = ada.alq.Xl() + (d - 4) + ada.alq.XG() + A(kp, d - 4).ToString(ada.alq.ch()) + ada.alq.XM() + suyNgay.ToString(ada.alq.ch()) + ada.alq.gc() });
            // The zip must end no later than the body offset stored in the pointer block.
            if (kq.ViTriTroKhoi >= 0 && vtKt > A(kp, kq.ViTriTroKhoi)) kq.Loi.Add(new Loi { O = ada.alq.Xm(), MoTa = ada.alq.XN() + vtKt.ToString(ada.alq.ch()) + ada.alq.Xn() + A(kp, kq.ViTriTroKhoi).ToString(ada.alq.ch()) });
            if (v8)
            {
                // For 859, 24 bytes must follow the zip; the uint at vtKt+8 must be 0 before
                // vtKt+12 is accepted as a marker.
                if (vtKt + 24 > kpDai) kq.Loi.Add(new Loi { O = ada.alq.XO(), MoTa = ada.alq.Xo() });
                else
                {
                    mocDs.Add(vtKt);
                    uint toa = A(kp, vtKt + 8);
                    if (toa != 0) kq.Loi.Add(new Loi { O = ada.alq.XO(), MoTa = ada.alq.XP() + toa + ada.alq.Xp() });
                    else mocDs.Add(vtKt + 12);
                }
            }
        }

        if (mocDs.Count > 1)
        {
            int k0 = mocDs[0];
            // Every collected marker position must carry the same two bytes at +2 and +3 as the
            // first one, which is ldia for 859.
            var khac = mocDs.FindAll(p => kp[p + 2] != kp[k0 + 2] || kp[p + 3] != kp[k0 + 3]);
            if (khac.Count > 0) kq.Loi.Add(new Loi { O = ada.alq.XQ(), MoTa = ada.alq.Xq() + string.Join(ada.alq.J(), khac) + ada.alq.XR() + kp[k0 + 2].ToString(ada.alq.U()) + ada.alq.ad() + kp[k0 + 3].ToString(ada.alq.U()) + ada.alq.Xr() + k0 });
        }
        // The comparison runs only when the caller supplied a count and the zip declared one.
        if (soBanGhiCan != null && kq.SoBanGhiKhai != null && kq.SoBanGhiKhai != soBanGhiCan) kq.Loi.Add(new Loi { O = ada.alq.XS(), MoTa = ada.alq.Xs() + kq.SoBanGhiKhai + ada.alq.XT() + soBanGhiCan });

        return kq;
    }

    // Kiểm khối zip một mục: đầu cục bộ, nội dung nén, thư mục trung tâm, phần kết; trả vị trí sau khối hoặc -1.
    private static int A(byte[] b, int kh, KetQua kq, Action<string, string> Loi)
    {
        int dQ = b.Length;
        // The local header fields are read as in the zip format: flags at +6, method at +8, CRC at
        // +14, compressed size at +18, uncompressed size at +22, name and extra lengths at +26 and
        // +28.
        if (kh + TCdl > dQ) { Loi(ada.alq.XA(), ada.alq.Xt()); return -1; }
        int pid = a(b, kh + 6), cid = a(b, kh + 8);
        uint crc = A(b, kh + 14), sz = A(b, kh + 18), gs = A(b, kh + 22);
        int dTen = a(b, kh + 26), dEx = a(b, kh + 28);
        if (kh + TCdl + dTen + dEx > dQ) { Loi(ada.alq.XA(), ada.alq.XU()); return -1; }
        string ten = Encoding.ASCII.GetString(b, kh + TCdl, dTen);
        // Flag bit 3 (data descriptor) is reported on its own; any flag outside bits 1 and 2 is
        // reported with its value.
        if ((pid & 8) != 0) Loi(ada.alq.Xu(), ada.alq.XV());
        else if ((pid & ~6) != 0) Loi(ada.alq.Xu(), ada.alq.Xv() + pid.ToString(ada.alq.Ld()) + ada.alq.XW());
        if (cid != 8) Loi(ada.alq.Xw(), ada.alq.wq() + cid + ada.alq.XX());
        if (ten != ada.alq.Xx()) Loi(ada.alq.XY(), ada.alq.Xy() + ten + ada.alq.XZ());
        if (dEx != 0) Loi(ada.alq.Xz(), ada.alq.xA() + dEx + ada.alq.xa());
        long off = kh + TCdl + dTen + dEx;
        // Example: kh = 200, name length 10, no extra, sz = 100 gives data at 240 and the central
        // directory at 340.
        if (off + sz > dQ) { Loi(ada.alq.xB(), ada.alq.xb() + sz.ToString(ada.alq.ch()) + ada.alq.xC()); return -1; }
        byte[]? raw = null;
        if (cid == 8)
        {
            // Only InvalidDataException is recorded; raw then stays null, so the size, CRC and
            // record-count checks are skipped.
            try { using var ms = new MemoryStream(b, (int)off, (int)sz, false); using var def = new DeflateStream(ms, CompressionMode.Decompress); using var ou = new MemoryStream(); def.CopyTo(ou); raw = ou.ToArray(); }
            catch (InvalidDataException e) { Loi(ada.alq.xc(), ada.alq.xD() + e.Message); }
        }
        if (raw != null)
        {
            if (raw.Length != gs) Loi(ada.alq.xd(), ada.alq.xE() + raw.Length.ToString(ada.alq.ch()) + ada.alq.xe() + gs.ToString(ada.alq.ch()));
            var crcTinh = SolbeVel.DinhDang.Crc32.Tinh(raw, 0, raw.Length);
            if (crcTinh != crc) Loi(ada.alq.xF(), ada.alq.xf() + crcTinh.ToString(ada.alq.BO()) + ada.alq.xG() + crc.ToString(ada.alq.BO()));
            // The payload must start with a zero byte; the uint after it is the declared record
            // count.
            if (raw.Length >= 5 && raw[0] == 0x00) kq.SoBanGhiKhai = A(raw, 1);
            else Loi(ada.alq.xg(), ada.alq.xH());
        }
        long cuoi = off + sz;
        if (cuoi + TCdl10 > dQ || A(b, (int)cuoi) != 0x02014B50u) { Loi(ada.alq.xh(), ada.alq.xI()); return -1; }
        int ten10 = a(b, (int)cuoi + 28), exT = a(b, (int)cuoi + 30), com = a(b, (int)cuoi + 32);
        // The central directory entry must repeat the local header's flags, method, CRC and both
        // sizes.
        if (a(b, (int)cuoi + 8) != pid || a(b, (int)cuoi + 10) != cid || A(b, (int)cuoi + 16) != crc || A(b, (int)cuoi + 20) != sz || A(b, (int)cuoi + 24) != gs) Loi(ada.alq.xh(), ada.alq.xi());
        if (cuoi + TCdl10 + ten10 <= dQ && Encoding.ASCII.GetString(b, (int)cuoi + TCdl10, ten10) != ten) Loi(ada.alq.xh(), ada.alq.xJ() + Encoding.ASCII.GetString(b, (int)cuoi + TCdl10, ten10) + ada.alq.xj() + ten + ada.alq.PN());
        // The local header offset must be 0, so offsets are relative to the zip start at kh.
        if (A(b, (int)cuoi + 42) != 0) Loi(ada.alq.xh(), ada.alq.xK() + A(b, (int)cuoi + 42) + ada.alq.xk());
        long ct = cuoi + TCdl10 + ten10 + exT + com;
        if (ct + TKet > dQ || A(b, (int)ct) != 0x06054B50u) { Loi(ada.alq.xL(), ada.alq.xl()); return -1; }
        // The end record must describe a single-disk archive with exactly one entry.
        if (a(b, (int)ct + 4) != 0 || a(b, (int)ct + 6) != 0 || a(b, (int)ct + 8) != 1 || a(b, (int)ct + 10) != 1) Loi(ada.alq.xL(), ada.alq.xM());
        // Continuing the example with a 10-byte name: ct = 396, the directory size must be 56 and
        // its offset 140. The method returns 418 when the comment is empty.
        if (A(b, (int)ct + 12) != (uint)(ct - cuoi)) Loi(ada.alq.xL(), ada.alq.xm() + A(b, (int)ct + 12) + ada.alq.xN() + (ct - cuoi) + ada.alq.gc());
        if (A(b, (int)ct + 16) != (uint)(cuoi - kh)) Loi(ada.alq.xL(), ada.alq.xn() + A(b, (int)ct + 16) + ada.alq.xO() + (cuoi - kh) + ada.alq.xo());
        int donRieng = a(b, (int)ct + 20);
        if (ct + TKet + donRieng > dQ) { Loi(ada.alq.xL(), ada.alq.xP()); return -1; }
        return (int)ct + TKet + donRieng;
    }

    /// <summary>Dò ngược từ dNgayDat tìm dãy bản ghi kết thúc đúng ở dNgayDat; trả vị trí khối trỏ hoặc -1.</summary>
    private static int A(byte[] b, int dNgayDat, uint phienBan)
    {
        // Scans downward from dNgayDat for a fixed marker, with the count n at p+4 and n-1 stored
        // at p-12.
        for (int p = dNgayDat - 8; p >= 36; p--)
        {
            if (A(b, p) != 0x42007899u) continue;
            uint n = A(b, p + 4);
            if (n == 0 || n > 4096 || A(b, p - 12) != n - 1) continue;
            int q = p + 8; bool loi = false;
            for (uint i = 0; i < n && !loi; i++)
            {
                // Versions up to 397 follow each non-empty field with a zero byte.
                bool cay = phienBan <= 397;
                // Each record has two fields and 16 fixed bytes whose first uint must be a fixed
                // value; later versions append more fields and a version-dependent tail.
                loi = !A(b, ref q, dNgayDat, cay) || !A(b, ref q, dNgayDat, cay) || (q += 16) > dNgayDat;
                if (!loi && A(b, q - 16) != 0x93BC9201u) loi = true;
                if (!loi && phienBan >= 397) loi = !A(b, ref q, dNgayDat, cay) || (q += 4) > dNgayDat;
                if (!loi && phienBan >= 478)
                {
                    loi = true;
                    if (A(b, ref q, dNgayDat, cay) && A(b, ref q, dNgayDat, cay) && A(b, ref q, dNgayDat, cay)
                        && ++q <= dNgayDat && A(b, ref q, dNgayDat, cay) && A(b, ref q, dNgayDat, cay)
                        && (q += A(phienBan)) <= dNgayDat) loi = false;
                }
            }
            // A candidate is accepted only when the last record ends exactly at dNgayDat; the
            // pointer block starts 8 bytes before the marker.
            if (!loi && q == dNgayDat) return p - 8;
        }
        return -1;
    }

    /// <summary>859: dò ngược từ dNgayDat tìm dãy bản ghi kết thúc đúng ở dNgayDat, ghi các mốc vào mocDs; trả vị trí khối trỏ hoặc -1.</summary>
    private static int A(byte[] b, int dNgayDat, List<int> mocDs)
    {
        // The 859 layout has no marker: the count is at p+16, n-1 is at p-4, and records start at
        // p+20.
        for (int p = dNgayDat - 20; p >= 28; p--)
        {
            uint n = A(b, p + 16);
            if (n == 0 || n > 4096 || A(b, p - 4) != n - 1) continue;
            int q = p + 20; bool loi = false;
            var moc = new List<int>();
            for (uint i = 0; i < n && !loi; i++)
            {
                loi = !A(b, ref q, dNgayDat, false) || !A(b, ref q, dNgayDat, false);
                // Each record's position after its first two fields is collected for the marker
                // comparison in Kiem.
                if (!loi) { moc.Add(q); loi = (q += 20) > dNgayDat; }
                if (!loi) loi = !A(b, ref q, dNgayDat, false) || (q += 4) > dNgayDat;
                if (!loi)
                {
                    loi = true;
                    if (A(b, ref q, dNgayDat, false) && A(b, ref q, dNgayDat, false) && A(b, ref q, dNgayDat, false)
                        && ++q <= dNgayDat && A(b, ref q, dNgayDat, false) && A(b, ref q, dNgayDat, false)
                        && (q += 53) <= dNgayDat) loi = false;
                }
            }
            if (!loi && q == dNgayDat)
            {
                // On success the markers are p+8 and then each record's position; the returned p
                // is where the body offset and size are read.
                mocDs.Add(p + 8);
                mocDs.AddRange(moc);
                return p;
            }
        }
        return -1;
    }

    /// <summary>859: kiểm số span khai trong thân và tổng kiểm 16 bit của phần sau thân.</summary>
    private static void A(byte[] b, int dNgayDat, uint n, Action<string, string> Loi)
    {
        const int dDau = 24;
        // The walk starts at offset 24 of the array: 26 items, where items 16 and 17 are fixed
        // 4-byte values and the rest are length-prefixed fields bounded by dNgayDat.
        int q = dDau; uint sum2 = 0;
        for (int i = 0; i < 26; i++)
        {
            if (i == 16 || i == 17) { q += 4; continue; }
            if (!A(b, ref q, dNgayDat, false)) { Loi(ada.alq.xp(), ada.alq.xQ()); return; }
        }
        if (q + 4 > dNgayDat) { Loi(ada.alq.xp(), ada.alq.xq()); return; }
        var soSpan = A(b, q);
        if (soSpan != n) { Loi(ada.alq.xR(), ada.alq.xr() + soSpan + ada.alq.xS() + n); return; }
        // The span count is followed by n four-byte entries, then the stored checksum.
        int vtEof = q + 4 + (int)n * 4;
        if (vtEof + 4 > dNgayDat) { Loi(ada.alq.xp(), ada.alq.xs()); return; }
        for (int i = dNgayDat; i < b.Length; i++)
            sum2 += b[i];
        // The checksum is the low 16 bits of the sum of every byte from dNgayDat to the end;
        // trailing bytes 0xFF and 0x02 give 0x101.
        if (A(b, vtEof) != (sum2 & 0xFFFF)) Loi(ada.alq.xT(), ada.alq.xt() + vtEof + ada.alq.XG() + A(b, vtEof).ToString(ada.alq.Ld()) + ada.alq.xU() + (sum2 & 0xFFFF).ToString(ada.alq.Ld()));
    }

    /// <summary>Số byte cố định cuối mỗi bản ghi theo phiên bản.</summary>
    private static int A(uint phienB)
    {
        // Versions 292, 373 and 859 map to 0 here; the 859 scan uses its own fixed 53.
        return phienB is 503 ? 36 : phienB is 597 ? 45 : phienB is 750 or 804 or 834 ? 53 : 0;
    }

    /// <summary>Bước qua một trường có độ dài 4 byte đứng trước; false = vượt giới hạn qH.</summary>
    private static bool A(byte[] b, ref int q, int qH, bool dVHo)
    {
        if (q + 4 > qH) return false;
        var nd = A(b, q); q += 4;
        // Lengths of 0xFFFFFFF0 or more are treated as carrying no data, and only the length
        // prefix is skipped.
        if (nd >= 0xFFFFFFF0u) return true;
        if (nd > qH - q) return false;
        q += (int)nd;
        // Example: q = 100, length 5 → q = 109; with dVHo, byte 109 must be 0 and q becomes 110.
        if (dVHo && nd > 0)
        { if (q >= qH || b[q] != 0) return false; q++; }
        return true;
    }

    /// <summary>
    /// Both readers use BitConverter, so they follow the machine's byte order.
    /// </summary>
    private static uint A(byte[] b, int kh) => BitConverter.ToUInt32(b, kh);
    private static int a(byte[] b, int kh) => BitConverter.ToUInt16(b, kh);
}
