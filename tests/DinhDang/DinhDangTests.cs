using System.Text;
using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DinhDang;

public class DinhDangTests
{
    /// <summary>Một bản ghi Intel HEX với checksum tính độc lập.</summary>
    static string Hex(int loai, int diaChi, params byte[] duLieu)
    {
        var b = new List<byte> { (byte)duLieu.Length, (byte)(diaChi >> 8), (byte)diaChi, (byte)loai };
        b.AddRange(duLieu);
        int tong = b.Sum(x => x);
        return ":" + string.Concat(b.Select(x => x.ToString("X2"))) + ((-tong) & 0xFF).ToString("X2");
    }

    /// <summary>Một bản ghi S-record với checksum tính độc lập.</summary>
    static string S(int loai, uint diaChi, int coDiaChi, params byte[] duLieu)
    {
        var b = new List<byte> { (byte)(coDiaChi + duLieu.Length + 1) };
        for (int i = coDiaChi - 1; i >= 0; i--) b.Add((byte)(diaChi >> (8 * i)));
        b.AddRange(duLieu);
        return "S" + loai + string.Concat(b.Select(x => x.ToString("X2"))) + ((~b.Sum(x => x)) & 0xFF).ToString("X2");
    }

    static string Tep(ThuMucTam d, string ten, string noiDung)
    {
        File.WriteAllText(d[ten], noiDung, Encoding.ASCII);
        return d[ten];
    }

    static readonly string HexMau = string.Join("\r\n",
        "rac dau",
        Hex(4, 0, 0x00, 0x01),
        Hex(0, 0x0000, 1, 2, 3, 4),
        Hex(0, 0x0010, 5, 6).Replace("05", "05").ToLowerInvariant(),
        Hex(2, 0, 0x20, 0x00),
        Hex(0, 0x0000, 9, 9),
        Hex(1, 0)) + "\r\n";

    // Intel HEX đọc thành ảnh: bản ghi 00/01/02/04, dòng rác đầu, địa chỉ mở rộng, byte trống là FF.
    [Fact]
    public void IntelHex_DocThanhAnh()
    {
        using var d = new ThuMucTam();
        var vb = DocVanBan.Thu(Tep(d, "a.hex", HexMau))!;
        Assert.Equal(0x10000u, vb.DiaChiNen);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, vb.Anh.Take(4));
        Assert.Equal(new byte[] { 5, 6 }, vb.Anh.Skip(0x10).Take(2));
        Assert.Equal(0xFF, vb.Anh[0x12]);
        // 02 with 0x2000 gives base 0x20000, i.e. image offset 0x10000.
        Assert.Equal(new byte[] { 9, 9 }, vb.Anh.Skip(0x10000).Take(2));
        Assert.Equal((1, 0, 0), (vb.SoDongRacDau, vb.SoDongHong, vb.SoDongSaiChecksum));
        Assert.True(vb.CoPhu(0x11) && !vb.CoPhu(0x12));

        // Overlapping records make one region, so the shared block still finds a size.
        var chong = IntelHex.Doc(Encoding.ASCII.GetBytes(Hex(0, 0, 1, 2, 3, 4) + "\r\n" + Hex(0, 2, 3, 4, 5, 6) + "\r\n" + Hex(1, 0) + "\r\n"), CachGhepVung.MotKhoi);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, chong.Anh.Take(6));
    }

    // S-record đọc thành ảnh: tiêu đề S0, S1/S2/S3, S5, S7; cần ít nhất 6 bản ghi.
    [Fact]
    public void SRec_DocThanhAnh()
    {
        using var d = new ThuMucTam();
        var dong = new[]
        {
            S(0, 0, 2, Encoding.ASCII.GetBytes("ECU")), S(1, 0x1000, 2, 1, 2), S(2, 0x1002, 3, 3, 4),
            S(3, 0x1004, 4, 5, 6), S(5, 3, 2), S(7, 0, 4),
        };
        var vb = DocVanBan.Thu(Tep(d, "a.s19", string.Join("\n", dong) + "\n"))!;
        Assert.Equal("ECU", vb.TieuDe);
        Assert.Equal(0x1000u, vb.DiaChiNen);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, vb.Anh.Take(6));
        Assert.Null(DocVanBan.Thu(Tep(d, "b.s19", string.Join("\n", dong.Take(5)))));
    }

    // Sửa ảnh rồi ghi lại: chỉ bản ghi có byte đổi được viết lại, giữ chữ thường và tính lại checksum.
    [Fact]
    public void Ghi_ChiSuaBanGhiDoi()
    {
        using var d = new ThuMucTam();
        var vb = DocVanBan.Thu(Tep(d, "a.hex", HexMau))!;
        var moi = (byte[])vb.Anh.Clone();
        moi[0x11] = 0xAB;
        var kq = DocVanBan.Ghi(vb, moi);
        Assert.Equal(1, kq.SoDongDaSua);
        var dong = Encoding.ASCII.GetString(kq.NoiDung).Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal(Hex(0, 0x0010, 5, 0xAB).ToLowerInvariant(), dong[3]);
        Assert.Equal(HexMau.Split(new[] { "\r\n" }, StringSplitOptions.None).Where((_, i) => i != 3), dong.Where((_, i) => i != 3));
        // A byte that no record covers cannot be written back.
        moi[0x12] = 0;
        Assert.Equal((1, 0x12L), (DocVanBan.Ghi(vb, moi).SoByteNgoaiVungPhu, DocVanBan.Ghi(vb, moi).ByteNgoaiDauTien));
    }

    // Xuất theo khuôn gốc với offset: bản ghi mở rộng theo khối địa chỉ mới, dòng rác giữ nguyên.
    [Fact]
    public void XuatGiongNhap_DoiOffset()
    {
        using var d = new ThuMucTam();
        var vb = DocVanBan.Thu(Tep(d, "a.hex", HexMau))!;
        var kq = DocVanBan.XuatGiongNhap(vb, vb.Anh, 0x10000);
        var chu = Encoding.ASCII.GetString(kq.NoiDung);
        Assert.StartsWith("rac dau" + ada.alq.CT(), chu);
        Assert.Contains(Hex(4, 0, 0x00, 0x02) + "\r\n" + Hex(0, 0x0000, 1, 2, 3, 4) + "\r\n", chu);
        Assert.EndsWith(Hex(1, 0) + "\r\n", chu);
        Assert.Throws<LoiDinhDang>(() => DocVanBan.XuatGiongNhap(vb, vb.Anh, 0, 1, null));
    }

    // Ghi ảnh mới ra Intel HEX và S-record; các bản ghi (tách theo xuống dòng của bảng chữ) đúng như mong đợi.
    [Fact]
    public void XuatMoi_HexVaSRec()
    {
        var anh = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        var hex = Encoding.ASCII.GetString(IntelHex.XuatChuan(anh, 0x1FFF0)).Split(new[] { ada.alq.CT() }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[]
        {
            Hex(2, 0, 0x10, 0x00), Hex(0, 0xFFF0, anh.Take(16).ToArray()), Hex(2, 0, 0x20, 0x00),
            Hex(0, 0x0000, anh.Skip(16).Take(24).ToArray()), Hex(1, 0),
        }, hex);
        var srec = Encoding.ASCII.GetString(SRec.XuatChuan(anh, 0x800)).Split(new[] { ada.alq.CT() }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { S(3, 0x800, 4, anh.Take(32).ToArray()), S(3, 0x820, 4, anh.Skip(32).ToArray()), S(7, 0, 4) }, srec);
        Assert.Throws<LoiDinhDang>(() => IntelHex.XuatDiaChi(anh, 0, 40, 0xFFFFFFF0));
    }

    // Kế hoạch xuất theo element: khoảng và địa chỉ đầu, lý do khi không dùng được.
    [Fact]
    public void XuatTheoElement_KhoangVaDiaChi()
    {
        var el = new List<Element>
        {
            new() { Use = "Eprom", From = 0, Size = 0x100, DisplayOffset = 0x8000, CpuOffset = 0x8000 },
            new() { Use = "Cal", From = 0x100, Size = 0x100, DisplayOffset = 0x20000, CpuOffset = 0x20000 },
        };
        var kh = XuatTheoElement.Lap(el, "Cal", 0x200, 2, null, 0);
        Assert.True(kh.CanhBaoNoiTiep);
        Assert.Equal((0x110L, 0x10L), kh.Khoang(true, 0x20010, 0x2001F));
        Assert.Equal(0x20010UL, kh.DiaChiDau(true, 0x110, 0));
        Assert.Throws<LoiDinhDang>(() => kh.Khoang(true, 0x1FFFF, 0x20010));
        var mot = XuatTheoElement.MotKhoi(0x200, 0x8000);
        Assert.Equal(0x8010UL, mot.DiaChiDau(false, 0x10, 0));
        Assert.Equal(0x1234UL, mot.DiaChiDau(false, 0x10, 0x1234));
    }

    // Tách ảnh thành hai tệp byte thấp và byte cao.
    [Fact]
    public void HaiNhiPhan_Tach()
    {
        var (thap, cao) = HaiNhiPhan.Tach(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, 1, 6);
        Assert.Equal(new byte[] { 2, 4, 6 }, thap);
        Assert.Equal(new byte[] { 3, 5, 7 }, cao);
        Assert.Throws<LoiDinhDang>(() => HaiNhiPhan.Tach(new byte[4], 0, 4));
    }

    // Danh sách map của dự án ra CSV/JSON (bản ghi thô) và bảng map theo tuỳ chọn.
    [Fact]
    public void DanhSachMap_XuatCsvJson()
    {
        var pr = Ols.Load(DuAn.TaoOls.Mau().Dung(), "p.ols", -1);
        var hang = CsvMaps.Hang(pr, out _)!;
        Assert.Equal(3, hang.Count);
        var tbl = hang[0];
        Assert.Equal(CsvMaps.Cot.Length, tbl.Length);
        Assert.Equal(("Tbl", "Fuel", "Table", "4", "3", "0x40"), (tbl[0], tbl[2], tbl[3], tbl[13], tbl[14], tbl[28]));
        Assert.Equal("load", tbl[29]);
        var csv = Encoding.GetEncoding(28591).GetString(CsvMaps.Xuat(pr, out _));
        Assert.StartsWith(string.Join(";", CsvMaps.Cot) + "\r\n", csv);
        Assert.Contains("\"Stt\": \"Curve\"", Encoding.GetEncoding(28591).GetString(CsvMaps.XuatJson(pr, out _)));
        Assert.Null(CsvMaps.Xuat(new OlsProject(), out var lyDo));
        // An exponent keeps its zeros: only a decimal fraction loses trailing zeros.
        Assert.Equal(("1.5E+20", "2.5"), (CsvMaps.So(1.5e20), CsvMaps.So(2.50)));
        Assert.NotNull(lyDo);

        var bang = DanhSachMapXuat.Xuat(pr, pr.Image, pr.Original, new TuyChonDanhSachMap { Chon = MapXuatDanhSach.CoThayDoi }, true, out var ly2);
        Assert.Null(ly2);
        var json = Encoding.GetEncoding(28591).GetString(bang!);
        Assert.Contains("Tbl", json);
        Assert.DoesNotContain("Curve", json);
    }

    // Nhập sửa đổi danh sách map từ CSV: ghép theo địa chỉ và tên, cột lạ bị báo.
    [Fact]
    public void DanhSachMap_NhapCsv()
    {
        var pr = Ols.Load(DuAn.TaoOls.Mau().Dung(), "p.ols", -1);
        var bang = DanhSachMapNhap.Doc(Encoding.UTF8.GetBytes("Name,Address,Fieldvalues.Factor\r\nTbl,0x40,0.25\r\nNone,0x999,1\r\n"), false);
        Assert.Equal(2, bang.Count);
        Assert.Equal("0.25", bang[0]["fieldvalues.factor"]);
        var ghep = DanhSachMapNhap.Ghep(pr, bang);
        Assert.Same(pr.Maps[0], ghep[0].Item1);
        Assert.Null(ghep[1].Item1);
        Assert.ThrowsAny<Exception>(() => DanhSachMapNhap.Doc(Encoding.UTF8.GetBytes("Name,Address\r\n\"Tbl,0x40\r\n"), false));
    }

    // Thuộc tính dự án ra INI; khoá của bảng chữ ẩn nên chỉ khoá ghi chú phiên bản mang giá trị.
    [Fact]
    public void Ini_XuatThuocTinh()
    {
        var tt = new OlsThuocTinh { VehicleProducer = "Audi" };
        Assert.Equal("Audi", tt.TheoKhoaIni("vehicleproducer"));
        Assert.Null(tt.TheoKhoaIni("Khong"));
        tt.Userdef[1] = "u2";
        Assert.Equal("u2", tt.TheoKhoaIni("Userdef2"));
        var ini = Encoding.GetEncoding(28591).GetString(IniThuocTinh.Xuat(tt, "v1\0rest"));
        Assert.Contains(ada.alq.Fr().PadRight(20) + ada.alq.FS() + "v1" + ada.alq.CT(), ini);
        Assert.DoesNotContain("rest", ini);
    }

    // Nhận ra EPROM đọc hỏng; đổi đường dữ liệu rồi đổi ngược.
    [Fact]
    public void Eprom_KiemVaDoiDuong()
    {
        Assert.Equal(LoiEprom.MoiByteGiongNhau, KiemEprom.Kiem(new byte[64]));
        var tot = Enumerable.Range(0, 256).Select(i => (byte)(i * 7 + (i >> 3))).ToArray();
        Assert.Equal(LoiEprom.Khong, KiemEprom.Kiem(tot));
        Assert.Equal(LoiEprom.DuongDuLieu, KiemEprom.Kiem(tot.Select(b => (byte)(b | 0x10)).ToArray()));
        // Address line 5 stuck: byte i reads byte i with bit 5 cleared.
        var guong = Enumerable.Range(0, 256).Select(i => tot[i & ~32]).ToArray();
        Assert.Equal(LoiEprom.DuongDiaChi, KiemEprom.Kiem(guong));

        var duong = HoanDuongEprom.Swap8BitHiLo;
        Assert.Equal(new byte[] { 0x34, 0x12 }, HoanDuongEprom.Xuat(new byte[] { 0x12, 0x34 }, duong));
        var dao = new bool[16]; dao[3] = true;
        var ra = HoanDuongEprom.Xuat(tot, Enumerable.Reverse(HoanDuongEprom.Null).ToArray(), dao);
        Assert.Equal(tot, HoanDuongEprom.Nhap(ra, Enumerable.Reverse(HoanDuongEprom.Null).ToArray(), dao));
        Assert.Throws<ArgumentException>(() => HoanDuongEprom.Xuat(tot, new int[16]));
    }

    // Danh mục định dạng: loại có bộ đọc, loại chưa có và lý do.
    [Fact]
    public void DanhMucDinhDang()
    {
        Assert.True(DanhSachDinhDang.Cua(LoaiFile.IntelHex).CoBoDoc);
        Assert.False(DanhSachDinhDang.Cua(LoaiFile.EDX).CoBoDoc);
        Assert.NotEmpty(DanhSachDinhDang.Cua(LoaiFile.EDX).CanGi);
        Assert.Equal(Enum.GetValues(typeof(LoaiFile)).Cast<LoaiFile>().Distinct().Count(), DanhSachDinhDang.TatCa.Select(x => x.Loai).Distinct().Count());
    }

    // Lỗi: loại bản ghi lạ, dòng ngắn, bản ghi phủ trùng, ép sai định dạng.
    [Fact]
    public void DocVanBan_Loi()
    {
        using var d = new ThuMucTam();
        var loai3 = Tep(d, "t3.hex", Hex(0, 0, 1) + "\n" + Hex(3, 0, 0, 0, 0, 0) + "\n" + Hex(1, 0) + "\n");
        Assert.Throws<LoiDinhDang>(() => DocVanBan.Thu(loai3));
        var ngan = Tep(d, "short.hex", Hex(0, 0, 1, 2) + "\n:0100\n" + Hex(1, 0) + "\n");
        Assert.Null(DocVanBan.Thu(ngan));
        var trung = DocVanBan.Thu(Tep(d, "dup.hex", Hex(0, 0, 1, 2, 3, 4) + "\n" + Hex(0, 2, 7, 8) + "\n" + Hex(1, 0) + "\n"))!;
        Assert.Equal(2, trung.SoByteChongLan);
        Assert.Equal(new byte[] { 1, 2, 7, 8 }, trung.Anh.Take(4));
        Assert.Throws<LoiDinhDang>(() => DocVanBan.Ep(Tep(d, "x.hex", "hello\n"), CachGhepVung.TheoNen, LoaiFile.IntelHex));
        Assert.Throws<ArgumentOutOfRangeException>(() => DocVanBan.Ep(loai3, CachGhepVung.TheoNen, LoaiFile.Binary));
    }
}
