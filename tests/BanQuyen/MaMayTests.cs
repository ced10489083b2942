using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class MaMayTests
{
    // Mã máy từ các nguồn cho trước; giá trị mong đợi tính độc lập (SHA-256, Crockford-32).
    [Fact]
    public void MaMay_TuNguon_DungGiaTriVaDang()
    {
        const string bo = "uuid=00112233445566778899AABBCCDDEEFF";
        Assert.Equal("4EYK-6FRH-KN3Q-S3WV", MaMay.TuNguonDoi2("guid-1", bo, "Intel|x86"));
        Assert.Equal("3DXX-3WKV-93A8-FG4E", MaMay.TuNguon("guid-1", bo, "Intel|x86"));
        Assert.Null(MaMay.TuNguonDoi2("  ", bo, "cpu"));
        Assert.True(MaMay.DungDang("4EYK-6FRH-KN3Q-S3WV"));
        Assert.False(MaMay.DungDang("4EYK-6FRH-KN3Q-S3WU"));   // U không có trong bảng chữ
        Assert.False(MaMay.DungDang("4EYK6FRH-KN3Q-S3WV0"));
    }

    static byte[] Bang(params byte[][] cauTruc)
    {
        var than = cauTruc.SelectMany(c => c).ToArray();
        var t = new byte[8 + than.Length];
        BitConverter.GetBytes(than.Length).CopyTo(t, 4);
        than.CopyTo(t, 8);
        return t;
    }

    static byte[] Kieu1(byte uuidByte, bool uuidLap, string? serial)
    {
        var c = new byte[25];
        c[0] = 1; c[1] = 25;
        c[7] = (byte)(serial == null ? 0 : 1);
        for (int i = 0; i < 16; i++) c[8 + i] = uuidLap ? uuidByte : (byte)(uuidByte + i);
        return c.Concat(Chuoi(serial)).ToArray();
    }

    static byte[] Kieu2(string board)
    {
        var c = new byte[8];
        c[0] = 2; c[1] = 8; c[7] = 1;
        return c.Concat(Chuoi(board)).ToArray();
    }

    static byte[] Chuoi(string? s) => s == null
        ? new byte[] { 0, 0 }
        : System.Text.Encoding.ASCII.GetBytes(s).Concat(new byte[] { 0, 0 }).ToArray();

    // Nguồn bo mạch từ SMBIOS, theo thứ tự ưu tiên.
    [Fact]
    public void BoMachTuSmbios_ChonNguonTheoThuTu()
    {
        Assert.Equal("uuid=101112131415161718191A1B1C1D1E1F",
            MaMay.BoMachTuSmbios(Bang(Kieu1(0x10, false, "SN-778899")), "H", "D"));
        // UUID lặp một byte thì bỏ, lấy số sê-ri hệ thống.
        Assert.Equal("serial=SN-778899", MaMay.BoMachTuSmbios(Bang(Kieu1(0xFF, true, "SN-778899")), "H", "D"));
        // Số sê-ri là chữ mẫu của hãng thì lấy số sê-ri bo mạch.
        Assert.Equal("board=MB-4455", MaMay.BoMachTuSmbios(Bang(Kieu1(0, true, "To Be Filled By O.E.M."), Kieu2("MB-4455")), "H", "D"));
        Assert.Equal("bios=Hang|Doi", MaMay.BoMachTuSmbios(null, "Hang", "Doi"));
        // Một cấu trúc khai dài quá bảng thì dừng, giữ lại phần đã đọc.
        var hong = Bang(Kieu2("MB-4455"));
        hong[9] = 200;
        Assert.Equal("bios=Hang|Doi", MaMay.BoMachTuSmbios(hong, "Hang", "Doi"));
    }
}
