using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DuAn;

public class TinhToanTests
{
    // Nội suy ô chọn từ các ô hai bên, theo vị trí hoặc theo trục; trộn phần trăm; ngoại suy ở mép; trục trùng bị từ chối.
    [Fact]
    public void NoiSuy_KhoiChon()
    {
        var v = new double[,] { { 0, 10, 20, 30 }, { 0, 99, 99, 90 }, { 0, 50, 80, 60 } };
        var tc = new TuyChonNoiSuy { Phia = PhiaNoiSuy.TraiPhai };
        var kq = NoiSuy.Tinh(v, 1, 1, 1, 2, tc, null, null);
        Assert.Equal(TrangThaiNoiSuy.Duoc, kq.TrangThai);
        Assert.Equal(new double[] { 30, 60 }, new[] { kq.GiaTri![0, 0], kq.GiaTri[0, 1] });

        // With axis values 0, 1, 2, 6 the cells sit at 1/6 and 2/6 of the way to 90.
        var theoTruc = NoiSuy.Tinh(v, 1, 1, 1, 2, new TuyChonNoiSuy { Phia = PhiaNoiSuy.TraiPhai, DungTruc = true }, new double[] { 0, 1, 2, 6 }, null);
        Assert.Equal(new double[] { 15, 30 }, new[] { Math.Round(theoTruc.GiaTri![0, 0], 9), Math.Round(theoTruc.GiaTri[0, 1], 9) });

        var nua = NoiSuy.Tinh(v, 1, 1, 1, 2, new TuyChonNoiSuy { Phia = PhiaNoiSuy.TraiPhai, PhanTram = 50 }, null, null);
        Assert.Equal((99 + 30) / 2.0, nua.GiaTri![0, 0], 9);

        var mep = NoiSuy.Tinh(v, 1, 1, 2, 3, tc, null, null);
        Assert.Equal(TrangThaiNoiSuy.NgoaiSuy, mep.TrangThai);
        Assert.Equal(NoiSuy.CAU_NGOAI_SUY, mep.Cau);
        Assert.Equal(TrangThaiNoiSuy.KhongDuoc, NoiSuy.Tinh(v, 1, 1, 2, 3, new TuyChonNoiSuy { Phia = PhiaNoiSuy.TraiPhai, ChoNgoaiSuy = false }, null, null).TrangThai);

        var trung = NoiSuy.Tinh(v, 1, 1, 1, 2, new TuyChonNoiSuy { Phia = PhiaNoiSuy.TraiPhai, DungTruc = true }, new double[] { 0, 1, 1, 0 }, null);
        Assert.Equal(TrangThaiNoiSuy.KhongDuoc, trung.TrangThai);
        Assert.Throws<ArgumentOutOfRangeException>(() => NoiSuy.Tinh(v, 0, 3, 0, 0, new TuyChonNoiSuy(), null, null));
    }

    // Chọn hàng dễ bỏ nhất, bỏ nó và ngoại suy hàng mới ở mép.
    [Fact]
    public void BoHangCot_BoVaNgoaiSuy()
    {
        var hien = new double[,] { { 0, 0 }, { 10, 20 }, { 25, 50 }, { 30, 60 } };
        var ds = BoHangCot.ThongKe(hien, new double[] { 0, 1, 2, 3 }, hang: true);
        Assert.Null(ds[0].SaiSoTB);
        Assert.Equal(1, BoHangCot.TuChon(ds));

        var tho = new long[,] { { 0, 0 }, { 10, 20 }, { 25, 50 }, { 30, 60 } };
        var (moi, truc) = BoHangCot.Bo(tho, new long[] { 0, 1, 2, 3 }, true, 2, true, 4, 0, 100);
        Assert.Equal(new long[] { 0, 1, 3, 4 }, truc);
        Assert.Equal(new long[] { 30, 60 }, new[] { moi[2, 0], moi[2, 1] });
        // Row 3 from rows 1 and 2 at axis 4: 30 + (30-10)*(4-3)/(3-1) = 40; 60 + 40/2 = 80.
        Assert.Equal(new long[] { 40, 80 }, new[] { moi[3, 0], moi[3, 1] });
        Assert.Throws<InvalidOperationException>(() => BoHangCot.Bo(new long[2, 2], new long[2], true, 0, true, 0, 0, 1));
    }

    // Đọc điểm đo CSV, lấy điểm gần mỗi nút lưới, vị trí lẻ trên trục.
    [Fact]
    public void DiemDo_DocVaLoc()
    {
        var ds = DiemDoCsv.Doc("1000;20;5,5\r\n1010;21;6\n3000;80;9e1x\n", false);
        Assert.Equal(new DiemDo(3000, 80, 90), ds[2]);
        Assert.Equal(new DiemDo(20, 1000, 5.5), DiemDoCsv.Doc("1000;20;5,5", true)[0]);
        // A fourth point next to the (1000, 20) node is nearest to no node, so it is dropped.
        var diem = ds.Take(3).Append(new DiemDo(1001, 20.1, 7)).ToList();
        Assert.Equal(ds.Take(3), DiemDoCsv.LocGanNhat(diem, new double[] { 1000, 3000 }, new double[] { 20, 80 }));
        Assert.Equal(1.5, DiemDoCsv.ChiSoLe(new double[] { 10, 20, 40 }, 30));
        Assert.Null(DiemDoCsv.ChiSoLe(new double[] { 10, 20 }, 25));
    }
}
