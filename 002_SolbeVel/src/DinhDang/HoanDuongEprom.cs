/*
 * Rearranges the 16 bit lines of each little-endian word in an image by a permutation table,
 * optionally inverting chosen bits. Xuat and Nhap both go through Hai, which applies the table
 * forward or inverted, so Nhap undoes Xuat for the same table and mask.
 */
namespace SolbeVel.DinhDang;

/// Hoán đổi đường dữ liệu EPROM 16 bit theo bảng, có thể đảo từng bit.
internal static class HoanDuongEprom
{
    public const string TenHop = "Swap eprom lines";
    public static int[] Null => new[] { 0, 1, 2, 3, 4, 5, 6, 7,
        8, 9, 10, 11, 12, 13, 14, 15 };
    public static int[] Swap8BitHiLo => new[] { 8, 9, 10, 11, 12, 13, 14, 15,
        0, 1, 2, 3, 4, 5, 6, 7 };

    /// Xuất: bit b của nguồn chuyển đến vị trí duong[b].
    public static byte[] Xuat(byte[] anh, int[] duong, bool[]? dao = null)
        => Hai(anh, duong, dao, thuan: true);

    /// Nhập: bit duong[b] của nguồn chuyển về vị trí b.
    public static byte[] Nhap(byte[] anh, int[] duong, bool[]? dao = null)
        => Hai(anh, duong, dao, thuan: false);

    private static byte[] Hai(byte[] anh, int[] duong, bool[]? dao, bool thuan)
    {
        if (anh == null) throw new ArgumentNullException(ada.alq.Fm());
        if (duong == null || duong.Length != 16)
            throw new ArgumentException(ada.alq.FN(), ada.alq.Fn());
        // Marks each target position as seen, so a table that is not a permutation of 0..15, such
        // as two entries both 3, is rejected.
        var y = new bool[16];
        foreach (int v in duong) {
            if (v < 0 || v > 15 || y[v]) throw new ArgumentException(ada.alq.FO(), ada.alq.Fn());
            y[v] = true;
        }
        if (dao != null && dao.Length != 16)
            throw new ArgumentException(ada.alq.Fo(), ada.alq.FP());
        if (anh.Length % 2 != 0) throw new LoiDinhDang(ada.alq.Fp());
        var kq = new byte[anh.Length];
        for (int i = 0; i < anh.Length; i += 2)
        {
            // The low byte sits at the even index, so bytes 0x34,0x12 give w 0x1234. With
            // Swap8BitHiLo, Xuat turns this into 0x3412, written back as 0x12,0x34.
            int w = anh[i] | (anh[i + 1] << 8);
            int o = 0;
            for (int b = 0; b < 16; b++)
            {
                int chiSo = thuan ? b : duong[b];
                int bit = (w >> chiSo) & 1;
                // dao is indexed by b in both directions, which is what makes the same mask cancel
                // out between Xuat and Nhap.
                if (dao != null && dao[b]) bit ^= 1;
                o |= bit << (thuan ? duong[b] : b);
            }
            kq[i] = (byte)o; kq[i + 1] = (byte)(o >> 8);
        }
        return kq;
    }
}
