using System.IO;

namespace SolbeVel.Map;

public static partial class WorkScript
{
    /// <summary>
    /// Searches one eTimNhom row by its kind: her_8_bit rows go to the bit search, the float kinds
    /// (eBit_LoHi, ebit_eo_VMAX) to the float search, and uint8/uint16/int16/uint32/int32 to the
    /// integer search. Offsets are relative to start; null only when allowNull and the cap is passed.
    /// </summary>
    private static List<long>? TimViTri(List<string> tokens, byte[] image, long start, IReadOnlyList<long>? candidates, bool dungSaiMoi, bool first, bool allowNull)
    {
        if (tokens[2] == "her_8_bit") return TimViTriLeLech(tokens, image, start, candidates, first, allowNull);
        if (Bit(tokens[2])) return TimViTriSoThuc(tokens, image, start, candidates, dungSaiMoi, first, allowNull);
        if (Count(tokens[2]) > 0) return TimViTriSoNguyen(tokens, image, start, candidates, dungSaiMoi, first, allowNull);
        throw new InvalidDataException("eTimNhom kiểu không hỗ trợ '" + tokens[2] + "'");
    }

    /// <summary>
    /// Integer rows, read unsigned in the byte order eThay writes: uint16/uint32 little-endian,
    /// int16/int32 big-endian. A cell matches within DoLechChoPhep of its value: 250 at 5% accepts
    /// 237..263. A non-zero tolerance needs script version 5.9, as for float rows.
    /// </summary>
    private static List<long>? TimViTriSoNguyen(List<string> tokens, byte[] image, long start, IReadOnlyList<long>? candidates, bool dungSaiMoi, bool first, bool allowNull)
    {
        var percent = DoLech(tokens[5]) ?? throw new InvalidDataException("eLechChoPhep không phải phần trăm 0..100");
        if (percent > 0 && !dungSaiMoi) throw new InvalidDataException("Dung sai cần eKiemTraPhienBanScript 5.9 trở lên");
        var range = Num(tokens[4]);
        if (start < 0 || start > uint.MaxValue || range < 0 || range > uint.MaxValue) throw new InvalidDataException("Dia chi map phai nam trong pham vi uint32");
        var size = Count(tokens[2]); var be = tokens[2] is "int16" or "int32";
        long max = size == 4 ? uint.MaxValue : (1L << (8 * size)) - 1;
        var values = tokens[6].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0) throw new InvalidDataException("eKiemSoTung phải có ít nhất 1 giá trị");
        var cells = new List<(int Offset, long Lo, long Hi)>();
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == "x") continue;
            var v = D(values[i]);
            if (v < 0 || v > max) throw new InvalidDataException("Giá trị '" + values[i] + "' ngoài phạm vi " + tokens[2]);
            var tol = DoLechChoPhep((uint)v, percent);
            cells.Add((i * size, v - tol, v + tol));
        }
        // The whole row, "x" cells included, must fit: 3 uint16 cells in 100 bytes give last = 94.
        var last = (long)image.Length - (long)values.Length * size; var result = new List<long>();
        if (candidates != null)
        {
            foreach (var item in candidates)
                if (start + item >= 0 && start + item <= last && Khop(start + item)) result.Add(item);
            return result;
        }
        var maxCandidates = percent > 0 ? MaxCandidateOffsetsPerGroupTolerance : MaxCandidateOffsetsPerGroup;
        for (long pos = Math.Max(0L, start - range), end = Math.Min(last, start + range); pos <= end; pos++)
        {
            if ((pos & 0xFFFF) == 0) PollTick();
            if (!Khop(pos)) continue;
            if (result.Count >= maxCandidates)
            {
                if (allowNull) return null;
                throw new InvalidDataException("Nhom '" + tokens[1] + "' tim thay hon " + maxCandidates + " vi tri. Hay thu hep eBlockAround_X hoac chon mau ro hon.");
            }
            result.Add(pos - start);
            if (first) break;
        }
        return result;

        bool Khop(long position)
        {
            foreach (var (offset, lo, hi) in cells)
            {
                var raw = Raw.Get(image, (int)(position + offset), size, be, false);
                if (raw < lo || raw > hi) return false;
            }
            return true;
        }
    }
}
