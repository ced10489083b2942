using System.Text;
using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DinhNghia;

public class DinhNghiaTests
{
    /// <summary>
    /// Big-endian writers; Be32 takes a long offset.
    /// </summary>
    static void Be16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
    static void Be32(byte[] b, long o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> (24 - 8 * i)); }

    // XDF — bảng 3D với trục có địa chỉ và trục nhãn, hằng số little-endian có dấu, CPU base; bảng hỏng bị loại.
    [Fact]
    public void Xdf_NhapBangVaLoaiBangHong()
    {
        using var tam = new ThuMucTam();
        File.WriteAllText(tam["d.xdf"], """
            <XDF>
              <header><baseoffset offset="0"/><defaults datasize="16" endianness="0" signscheme="0"/></header>
              <XDFTABLE><title>Fuel</title>
                <XDFAXIS id="x"><indexcount>3</indexcount><EMBEDDEDDATA mmedaddress="0x8010" mmedelementsizebits="16"/>
                  <MATH equation="X/4"><VAR id="X"/></MATH></XDFAXIS>
                <XDFAXIS id="y"><indexcount>2</indexcount><LABEL index="1" value="hi"/><LABEL index="0" value="lo"/></XDFAXIS>
                <XDFAXIS id="z"><EMBEDDEDDATA mmedaddress="0x8020" mmedelementsizebits="8" mmedrowcount="2" mmedcolcount="3"/>
                  <MATH equation="(X+10)*2"><VAR id="X"/></MATH><units>ms</units><decimalpl>1</decimalpl></XDFAXIS>
              </XDFTABLE>
              <XDFCONSTANT title="Limit"><EMBEDDEDDATA mmedaddress="0x8030" mmedelementsizebits="16" mmedtypeflags="0x3"/></XDFCONSTANT>
              <XDFTABLE><title>Outside</title>
                <XDFAXIS id="z"><EMBEDDEDDATA mmedaddress="0x9000" mmedelementsizebits="8" mmedrowcount="1" mmedcolcount="4"/></XDFAXIS>
              </XDFTABLE>
              <XDFCONSTANT title="Formula"><EMBEDDEDDATA mmedaddress="0x8030" mmedelementsizebits="8"/>
                <MATH equation="X*Y"><VAR id="X"/><VAR id="Y"/></MATH></XDFCONSTANT>
            </XDF>
            """);
        // The base is 0x8000, so XDF address 0x8010 is image offset 0x10.
        var anh = new byte[0x100];
        Be16(anh, 0x10, 400); Be16(anh, 0x12, 800); Be16(anh, 0x14, 1200);
        anh[0x30] = 0xFE; anh[0x31] = 0xFF;                    // -2 little-endian
        Assert.True(DefinitionImport.LooksXdf(tam["d.xdf"]));

        // Outside (0x9000) lies beyond the 0x100-byte image, and Formula uses two variables; the
        // test expects both rejected, in file order.
        var kq = DefinitionImport.Xdf(tam["d.xdf"], anh, 0x8000);
        Assert.Equal(new[] { "Fuel", "Limit" }, kq.Maps.Select(m => m.Name).ToArray());
        Assert.Equal(2, kq.Rejected.Count);
        Assert.StartsWith("Outside: ", kq.Rejected[0]);
        Assert.StartsWith("Formula: ", kq.Rejected[1]);

        var fuel = kq.Maps[0];
        // 0x8020 − 0x8000 = 0x20, and 2 × 3 one-byte cells end at 0x26. (X+10)*2 = 2X + 20 gives
        // factor 2 and offset 20.
        Assert.Equal((0x20u, 0x26u, 2, 3, 1, 2.0, 20.0, "ms", 1), (fuel.Addr, fuel.EndAddr, fuel.Rows, fuel.Cols, fuel.Elem, fuel.Factor, fuel.Offset, fuel.Unit, fuel.Precision));
        // X/4 gives factor 0.25, so 400 reads as 100.
        Assert.Equal((0x10u, 0.25, true), (fuel.X!.Addr, fuel.X.Factor, fuel.X.Be));
        Assert.Equal(new[] { 100.0, 200, 300 }, fuel.X.Values);
        Assert.Null(fuel.Y);
        // Labels are ordered by index, not by their order in the file.
        Assert.Equal(new[] { "lo", "hi" }, fuel.NhanHang);

        var lim = kq.Maps[1];
        // The constant is expected signed and little-endian, so bytes FE FF read as −2.
        Assert.Equal((false, true, -2.0), (lim.Be, lim.Signed, lim.Read(anh)[0, 0]));
    }

    /// <summary>Ảnh hiệu chuẩn Cummins từ 0x80000000: bảng phân đoạn ở 0x40 (1 nhóm, 2 phân đoạn).</summary>
    static CumminsCal.Anh HieuChuan(string header)
    {
        // The image starts at 0x80000000, so segment 1 at 0x80000100 is offset 0x100 with length
        // 0x40.
        var b = new byte[0x300];
        Be32(b, 0x40, 1);                                      // số nhóm
        Be32(b, 0x44, 1); Be32(b, 0x48, 2);                    // id đầu 1, 2 phân đoạn
        Be32(b, 0x4C, 0x80000100); Be32(b, 0x50, 0x40);        // phân đoạn 1
        Be32(b, 0x54, 0x80000200); Be32(b, 0x58, 0x10);        // phân đoạn 2
        // P_SPEED is 4 bytes into segment 1: 0x100 + 4 = 0x104.
        Be16(b, 0x104, 1234);
        return new CumminsCal.Anh(header, 0x80000000, b, Encoding.ASCII.GetBytes(header));
    }

    // E2M — tham số theo phân đoạn của file hiệu chuẩn đang mở; tham số sai bị loại, danh tính khác thì từ chối.
    [Fact]
    public void E2m_NhapThamSo()
    {
        using var tam = new ThuMucTam();
        const string header = "FORMAT=XCAL ECM_CODE=CM2350 PRODUCT_ID=\"X15 EPA\" CAL_VERSION=12.3 DATA_LAYOUT=1";
        var anh = HieuChuan(header);
        var mo = new LoadedImage { Image = anh.Image, BaseAddr = anh.ImgMin, Xcal = anh };
        string Dong(string ten, string trong, string doan, int co, string kieu = "U", string heSo = "0.5")
            => string.Join(",", new[] { ten, "rpm", "0", trong, doan, "0", "0", co.ToString(), "0", kieu, heSo, "10" }.Concat(Enumerable.Repeat("0", 5)));
        void Viet(string ecm) => File.WriteAllText(tam["p.e2m"], string.Join("\r\n",
            "[HEADER]", "ECM=" + ecm, "PRODUCT=X15 EPA", "VERSION=12.3", "LAYOUT=1", "[DATA]",
            "$SEGMENTS,0,80000040" + string.Concat(Enumerable.Repeat(",0", 14)),
            Dong("P_SPEED", "4", "1", 2) + ";governor speed",
            Dong("P_NOSEG", "0", "3", 2),
            Dong("P_PAST", "F", "2", 2),
            Dong("P_ZERO", "0", "1", 1, "U", "0")));

        Viet("CM2350");
        var kq = DefinitionImport.E2m(tam["p.e2m"], mo);
        var m = Assert.Single(kq.Maps);
        Assert.Equal(("P_SPEED", 0x104u, 2, true, 0.5, 10.0, "governor speed"), (m.IdName, m.Addr, m.Elem, m.Be, m.Factor, m.Offset, m.Desc));
        // 1234 × 0.5 + 10 = 627.
        Assert.Equal(1234 * 0.5 + 10, m.Read(anh.Image)[0, 0]);
        // Segment 3 does not exist, 2 bytes at offset 0xF overrun segment 2's 0x10 bytes, and
        // P_ZERO has factor 0.
        Assert.Equal(new[] { "P_NOSEG", "P_PAST", "P_ZERO" }, kq.Rejected.Select(r => r.Split(':')[0]).ToArray());

        // A different ECM code rejects the whole file, and the message names ECM.
        Viet("CM2250");
        Assert.Contains("ECM", Assert.Throws<InvalidDataException>(() => DefinitionImport.E2m(tam["p.e2m"], mo)).Message);
        // Without an open calibration (Xcal) there are no segments, so the import throws.
        Assert.Throws<InvalidDataException>(() => DefinitionImport.E2m(tam["p.e2m"], new LoadedImage { Image = anh.Image }));
    }

    // .ecfg + bảng chỉ mục XCAL: bảng tìm qua buildCode trong header, cell đặt tên theo itn; .xcal vẫn không mở được.
    [Fact]
    public void Xcal_BangChiMucVaEcfg()
    {
        using var tam = new ThuMucTam();
        File.WriteAllText(tam["m.ecfg"], """
            <?xml version="1.0"?>
            <cedcProject xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
              <productId>X15</productId><module>CM2350</module><byteOrder>MOTOROLA</byteOrder>
              <operation name="Idle_Speed"><address>4096</address><description>Idle target</description><units>rpm</units>
                <resolutionFactor>0.25</resolutionFactor><dataLength>2</dataLength><valueType xsi:type="rasTScalarValueType"/></operation>
              <operation name="Fuel_Table"><address>4097</address><dataLength>2</dataLength><signed>Yes</signed></operation>
              <operation name="No_Address"><dataLength>2</dataLength></operation>
            </cedcProject>
            """);
        Assert.True(EcfgMeta.Looks(tam["m.ecfg"]));
        var meta = EcfgMeta.Load(tam["m.ecfg"]);
        Assert.Equal(new uint[] { 4096, 4097 }, meta.ById.Keys.OrderBy(k => k).ToArray());

        // Bảng ở 0x40: 2 itn, mỗi itn một mục định vị; dữ liệu ở 0x100 và 0x110.
        var img = new byte[0x200];
        // The entry count comes first; each entry is an itn and a locator count, and the locators
        // (address, length) follow after all entries.
        Be32(img, 0x40, 2);
        Be32(img, 0x44, 0x1000); Be32(img, 0x48, 1);
        Be32(img, 0x4C, 0x1001); Be32(img, 0x50, 1);
        Be32(img, 0x54, 0x80000100); Be32(img, 0x58, 2);
        Be32(img, 0x5C, 0x80000110); Be32(img, 0x60, 8);
        // 3000 × 0.25 = 750, read big-endian as the MOTOROLA byte order says.
        Be16(img, 0x100, 3000);
        const string header = "FORMAT=XCAL ECM_CODE=CM2350 buildCode=0x80000040";
        var r = XcalIndex.Read(img, header, 0x80000000);
        Assert.Equal(0x80000040u, r.TableAt);
        Assert.Equal(new[] { (0x1000u, 0x100, 2u), (0x1001u, 0x110, 8u) }, r.Cells.Select(c => (c.Itn, c.Off, c.Len)).ToArray());

        Assert.Equal(2, XcalIndex.Name(r, meta, img));
        Assert.Equal(("Idle_Speed", 0x100u, 1, 0.25, true), (r.Maps[0].Name, r.Maps[0].Addr, r.Maps[0].Cols, r.Maps[0].Factor, r.Maps[0].Be));
        Assert.Equal(750, r.Maps[0].Read(img)[0, 0]);
        // 8 bytes of 2-byte cells give 4 columns.
        Assert.Equal(("Fuel_Table", 4, true), (r.Maps[1].Name, r.Maps[1].Cols, r.Maps[1].Signed));

        // Không có buildCode và không có bảng: kết quả rỗng kèm lý do.
        var rong = XcalIndex.Read(new byte[0x200], "FORMAT=XCAL", 0x80000000);
        Assert.Empty(rong.Cells);
        Assert.Contains(rong.Notes, n => n.StartsWith("Không tìm thấy bảng chỉ mục"));

        // Nhận dạng theo header (tệp HD… không có đuôi) và theo đuôi; mở thì bị từ chối.
        File.WriteAllText(tam["HD12345"], header + "\r\nS00600004844521B\r\n");
        File.WriteAllText(tam["other.bin"], "FORMAT=XCALX");
        Assert.True(AnhXcal.NhaMay.IsXcal(tam["HD12345"]));
        // This file does not exist; the extension alone is enough.
        Assert.True(NhanDangXcal.La(tam["x.xcal"]));
        // A longer token does not count as the XCAL format.
        Assert.False(NhanDangXcal.La(tam["other.bin"]));
        Assert.Equal(header, CumminsCal.ReadHeader(tam["HD12345"]));
        Assert.Equal("CM2350", CumminsCal.ReadTag(header, "ecm_code"));
        Assert.Throws<NotSupportedException>(() => AnhXcal.NhaMay.Mo(tam["HD12345"]));
    }

    // Gói .vdmp cũ — lưu rồi đọc lại; map vượt ảnh bị bỏ, trục đọc lại từ ảnh.
    [Fact]
    public void MapPack_LuuVaDoc()
    {
        using var tam = new ThuMucTam();
        var anh = new byte[0x100];
        Be16(anh, 0x40, 10); Be16(anh, 0x42, 20);
        var maps = new List<OlsMap>
        {
            new() { Name = "A", Addr = 0x10, Rows = 2, Cols = 2, Elem = 2, Be = true, Factor = 0.5, Gen = 1,
                    X = new OlsAxis { Name = "n", Addr = 0x40, Count = 2, Elem = 2, Be = true } },
            new() { Name = "B", Addr = 0xF0, Rows = 1, Cols = 16, Elem = 2 },
        };
        MapPack.Save(tam["p.vdmp"], new OlsProject { Image = anh }, 0x80000000, maps);
        Assert.True(MapPack.Looks(tam["p.vdmp"]));
        Assert.Contains("\"app\": \"MIROVIA Tune\"", File.ReadAllText(tam["p.vdmp"]));

        var (doc, canh) = MapPack.Load(tam["p.vdmp"], anh);
        var a = Assert.Single(doc);
        Assert.Equal(("A", 0x10u, 0x18u, 0.5, 1), (a.Name, a.Addr, a.EndAddr, a.Factor, a.Gen));
        // The axis values come back from the image (10 and 20 at 0x40), not from the file.
        Assert.Equal(new[] { 10.0, 20 }, a.X!.Values);
        Assert.Contains(canh, w => w.Contains("Bỏ 1 map"));

        // Plain JSON without the vdmp marker is not a pack; with the marker, an empty maps list
        // loads as empty.
        File.WriteAllText(tam["j.json"], "{\"maps\": []}");
        Assert.False(MapPack.Looks(tam["j.json"]));
        File.WriteAllText(tam["r.vdmp"], "{\"vdmp\": 1, \"maps\": []}");
        Assert.Empty(MapPack.Load(tam["r.vdmp"], anh).Maps);
    }

    // Mô tả map Siemens 16 bit: một bản ghi đúng thành map; trục phẳng hay bản ghi trỏ ra ngoài thì không.
    [Fact]
    public void Siemens_TimMoTa()
    {
        var b = new byte[0x100];
        void Le16(int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        void Le32(int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> 8 * i); }
        void Truc(int o, params int[] v) { Le16(o, v.Length); for (int i = 0; i < v.Length; i++) Le16(o + 2 + 2 * i, v[i]); }
        // Each record is three little-endian pointers: X axis, Y axis, data. Each axis is a 16-bit
        // count followed by its points.
        Le32(0x00, 0xA0000040); Le32(0x04, 0xA0000060); Le32(0x08, 0xA0000080);   // map 3 × 2
        Le32(0x10, 0xA0000040); Le32(0x14, 0xA00000A0); Le32(0x18, 0xA00000C0);   // trục Y phẳng
        Le32(0x20, 0xA0000040); Le32(0x24, 0xA0000060); Le32(0x28, 0xA0001000);   // dữ liệu ngoài ảnh
        Truc(0x40, 10, 20, 30);
        Truc(0x60, 5, 7);
        // Both points are equal, so this axis counts as flat and the second record is not a map.
        Truc(0xA0, 5, 5);
        for (int i = 0; i < 6; i++) Le16(0x80 + 2 * i, 100 + i);

        var m = Assert.Single(MapMoTaSiemens.Tim(b));
        Assert.Equal((0x80u, 0x8Cu, 2, 3, false), (m.Addr, m.EndAddr, m.Rows, m.Cols, m.Be));
        // The axis addresses skip the count word.
        Assert.Equal((0x42u, 0x62u), (m.X!.Addr, m.Y!.Addr));
        Assert.Equal(new[] { 10.0, 20, 30 }, m.X.Values);
        // Row 1, column 2 is cell 5 in row order: 100 + 5.
        Assert.Equal(105, m.Read(b)[1, 2]);
        Assert.Equal(0, MapMoTaSiemens.SoDiemTruc(b, 0xA0));
        Assert.Empty(MapMoTaSiemens.Tim(new byte[8]));
    }
}
