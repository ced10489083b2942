using System;

namespace SolbeVel.DinhDang;

/// <summary>
/// Nhận ra ảnh EPROM đọc hỏng. Thuần tính toán:
/// 1) Mọi byte giống byte đầu ⇒ MoiByteGiongNhau. 2) Các byte ở vị trí chẵn (hoặc lẻ) không phủ đủ mọi bit
/// (AND khác 00 hoặc OR khác FF) ⇒ DuongDuLieu. 3) Thử từng bit địa chỉ g trong [0..floor(log2(n))-2]:
/// khớp khi ANH(i) = ANH(i xor 2^g) với mọi i ⇒ DuongDiaChi; hết mà chưa khớp ⇒ Khong.
/// </summary>
internal static class KiemEprom
{
    internal const string TieuDeChuan = "Eprom error";

    /// <summary>Kiểm tra theo các luật ở đầu lớp. Trả loại phát hiện, hoặc Khong.</summary>
    internal static LoiEprom Kiem(byte[] anh)
    {
        if (anh == null || anh.Length == 0) return LoiEprom.Khong;
        var spread = (ReadOnlySpan<byte>)anh;
        // A buffer where every byte equals the first means the dump came back empty or constant.
        if (spread.IndexOfAnyExcept(anh[0]) < 0) return LoiEprom.MoiByteGiongNhau;
        for (int bit = 0; bit < 2 && bit < anh.Length; bit++)  // AND/OR của các byte cùng tính chẵn/lẻ
        {
            int luyTheo = 0xFF, luyHoac = 0;
            // Bit 0 handles even positions and bit 1 odd ones. Across them, every data bit must
            // appear both as 0 and as 1, or a data line is taken as stuck.
            for (int i = bit; i < anh.Length; i += 2) { luyTheo &= anh[i]; luyHoac |= anh[i]; }
            if (luyTheo != 0 || luyHoac != 0xFF) return LoiEprom.DuongDuLieu;
        }
        // The highest tested bit is floor(log2 n) - 2, so at least two mirrored halves of size 2^g
        // fit. For n = 0x8000 that gives 15 - 2 = 13.
        int cao = ChiSoCaoNhat(anh.Length) - 2;
        for (int bit = 0; bit <= cao; bit++)
            if (Xen(anh, 1 << bit)) return LoiEprom.DuongDiaChi;
        return LoiEprom.Khong;
    }

    internal static string CauChuan(LoiEprom loi) => loi switch
    {
        LoiEprom.MoiByteGiongNhau => ada.alq.fu(),
        LoiEprom.DuongDuLieu => ada.alq.fV(),
        LoiEprom.DuongDiaChi => ada.alq.fv(),
        _ => ada.alq.F(),
    };

    private static bool Xen(byte[] anh, int dam)
    {
        // So từng đoạn [by, by+dam) với đoạn ngay trước nó [by-dam, by).
        for (int by = dam; by < anh.Length; by += 2 * dam)
        {
            // The last block may be shorter than dam when the length is not a multiple of it; only
            // the overlapping part is compared.
            int len = Math.Min(dam, anh.Length - by);
            if (!((ReadOnlySpan<byte>)anh).Slice(by, len).SequenceEqual(((ReadOnlySpan<byte>)anh).Slice(by - dam, len))) return false;
        }
        return true;
    }

    private static int ChiSoCaoNhat(int n) => System.Numerics.BitOperations.Log2((uint)n);  // ⌊log2 n⌋ với n ≥ 1
}
