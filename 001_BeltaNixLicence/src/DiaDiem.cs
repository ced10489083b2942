namespace BeltaNix.Licence;

/// <summary>
/// String table of the licence folder's names, the server ticket's texts and the online
/// messages. Each accessor reads its slot of bto and calls btp only when that slot is null; the
/// slots follow the accessors in name order. The table's text is not in this source: btp fills
/// a slot with a placeholder that names the slot (a valid file or folder name), and the two
/// accessors that yield a character take a private-use character per slot; neither is the text.
/// </summary>
internal static class DiaDiem
{
    internal static readonly string?[] bto = new string?[38];

    internal static string btp(int i)
    {
        return bto[i] = "[DiaDiem." + i + "]";
    }

    internal static char btc(int i)
    {
        return (bto[i] ??= ((char)(0xE000 + i)).ToString())[0];
    }

    public static string CauChuaCoMaMay() => bto[0] ?? btp(0);
    public static string CauConNgayCuoi() => bto[1] ?? btp(1);
    public static string CauConNgayDau() => bto[2] ?? btp(2);
    public static string CauDaGo() => bto[3] ?? btp(3);
    public static string CauDaLamMoi() => bto[4] ?? btp(4);
    public static string CauDaTraGheCuoi() => bto[5] ?? btp(5);
    public static string CauDaTraGheDau() => bto[6] ?? btp(6);
    public static string CauDangKyDau() => bto[7] ?? btp(7);
    public static string CauGheGiua() => bto[8] ?? btp(8);
    public static string CauGiaHanDau() => bto[9] ?? btp(9);
    public static string CauGoMatMang() => bto[10] ?? btp(10);
    public static string CauKhongCoMaMay() => bto[11] ?? btp(11);
    public static string CauKhongCoVeGo() => bto[12] ?? btp(12);
    public static string CauKhongCoVeLamMoi() => bto[13] ?? btp(13);
    public static string CauKichHoatLoiCuoi() => bto[14] ?? btp(14);
    public static string CauKichHoatLoiDau() => bto[15] ?? btp(15);
    public static string CauLamMoiLoiCuoi() => bto[16] ?? btp(16);
    public static string CauLamMoiLoiDau() => bto[17] ?? btp(17);
    public static string CauLoiGhi() => bto[18] ?? btp(18);
    public static string CauLoiGhiCuoi() => bto[19] ?? btp(19);
    public static string CauLoiGhiGiua() => bto[20] ?? btp(20);
    public static string CauLoiGhiSauKichHoat() => bto[21] ?? btp(21);
    public static string DangMaPhien() => bto[22] ?? btp(22);
    public static string DauMayChu() => bto[23] ?? btp(23);
    public static string DauMayChuDoi1() => bto[24] ?? btp(24);
    public static string DauXuongDong() => bto[25] ?? btp(25);
    public static string DongDauMayChu() => bto[26] ?? btp(26);
    public static string KetQuaDaTraGhe() => bto[27] ?? btp(27);
    public static char KieuXuongDong() => btc(28);
    public static char KieuXuongDongKhac() => btc(29);
    public static string MaHetGhe() => bto[30] ?? btp(30);
    public static string MaKhongCoMaMay() => bto[31] ?? btp(31);
    public static string MaVeHong() => bto[32] ?? btp(32);
    public static string TenCongTy() => bto[33] ?? btp(33);
    public static string TenKho() => bto[34] ?? btp(34);
    public static string TenSan() => bto[35] ?? btp(35);
    public static string TenTep() => bto[36] ?? btp(36);
    public static string TenTepMayChu() => bto[37] ?? btp(37);
}
