using BeltaNix.Licence;
using Microsoft.Win32;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class DemLuotTests
{
    // Một lượt được ghi vào cả hai nơi lưu của máy (tệp sổ đếm và sổ đăng ký), mỗi dòng có mã kiểm;
    // gỡ ghi dấu gỡ của mã vào cả hai nơi.
    [Fact]
    public void TrenMayNay_GhiVaoTepVaSoDangKy()
    {
        using var d = new ThuMucTam();
        var khoaReg = @"Software\" + DiaDiem.TenCongTy();
        try
        {
            var dem = DemLuot.TrenMayNay(d.DuongDan);
            var tt = dem.Dem("ABCDEFGHJK", new DateTime(2026, 3, 10, 15, 0, 0));
            Assert.Equal(1, tt.DaDung);
            Assert.Equal(new DateTime(2026, 3, 10), tt.LanCuoi);

            var tep = File.ReadAllText(d[cl.dh.Bv()]);
            Assert.StartsWith("ABCDEFGHJK" + cl.dh.BW() + "1" + cl.dh.BW(), tep);
            Assert.Matches("[0-9a-f]{16}$", tep);
            using (var k = Registry.CurrentUser.OpenSubKey(khoaReg + @"\" + DiaDiem.TenSan()))
                Assert.Equal(tep, k!.GetValue(cl.dh.Bv()));

            dem.Go("ABCDEFGHJK", new DateTime(2026, 3, 11));
            var sau = File.ReadAllText(d[cl.dh.Bv()]);
            Assert.StartsWith(cl.dh.Bw() + "ABCDEFGHJK" + cl.dh.BW(), sau);
            using (var k = Registry.CurrentUser.OpenSubKey(khoaReg + @"\" + DiaDiem.TenSan()))
                Assert.Equal(sau, k!.GetValue(cl.dh.Bv()));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(khoaReg, false); }
    }
}
