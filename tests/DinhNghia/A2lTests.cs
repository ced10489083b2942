using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DinhNghia;

public class A2lTests
{
    const string Mau = """
        ASAP2_VERSION 1 61
        /* /end MODULE in a comment does not close anything */
        /begin PROJECT P1 "Test project"
          /begin MODULE ECU1 "Engine"
            /begin A2ML block "IF_DATA" struct { uint; }; /end A2ML
            /begin MOD_COMMON "" BYTE_ORDER MSB_FIRST ALIGNMENT_WORD 2 /end MOD_COMMON
            /begin MOD_PAR ""
              /begin MEMORY_SEGMENT Ram "" DATA RAM INTERN 0xD0000000 0x1000 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
              /begin MEMORY_SEGMENT Cal "" DATA FLASH INTERN 0x80010000 0x10000 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
            /end MOD_PAR
            /begin COMPU_METHOD CM_RPM "" RAT_FUNC "%6.1" "rpm" COEFFS 0 4 0 0 0 1 /end COMPU_METHOD
            /begin COMPU_METHOD CM_T "" LINEAR "%5.2" "degC" COEFFS_LINEAR 0.75 -48 /end COMPU_METHOD
            /begin RECORD_LAYOUT RL_VAL FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_CUR NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT FNC_VALUES 3 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_MAP FNC_VALUES 1 SWORD COLUMN_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_AX NO_AXIS_PTS_X 1 UWORD AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT /end RECORD_LAYOUT
            /begin CHARACTERISTIC K_VAL "Idle speed" VALUE 0x80010000 RL_VAL 0 CM_RPM 0 8000 /end CHARACTERISTIC
            /begin CHARACTERISTIC K_CUR "Temp curve" CURVE 0x80010010 RL_CUR 0 CM_T 0 100
              /begin AXIS_DESCR STD_AXIS N CM_RPM 4 0 8000 /end AXIS_DESCR
            /end CHARACTERISTIC
            /begin CHARACTERISTIC K_MAP "Map \"q\"" MAP 0x80010100 RL_MAP 0 NO_COMPU_METHOD -100 100
              /begin AXIS_DESCR COM_AXIS N CM_RPM 3 0 8000 AXIS_PTS_REF AX_N /end AXIS_DESCR
              /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 10 FIX_AXIS_PAR_DIST 0 5 2 /end AXIS_DESCR
              /begin IF_DATA XCP /begin SEGMENT 1 2 /end SEGMENT /end IF_DATA
            /end CHARACTERISTIC
            /begin AXIS_PTS AX_N "Speed axis" 0x80010200 N RL_AX 0 CM_RPM 3 0 8000 /end AXIS_PTS
            /begin CHARACTERISTIC K_CUBE "" CUBOID 0x80010300 RL_VAL 0 NO_COMPU_METHOD 0 1 /end CHARACTERISTIC
            /begin CHARACTERISTIC K_OUT "" VALUE 0x80030000 RL_VAL 0 NO_COMPU_METHOD 0 1 /end CHARACTERISTIC
          /end MODULE
        /end PROJECT
        """;

    /// <summary>Ảnh 4 KiB ứng với địa chỉ 0x80010000: giá trị của K_VAL, K_CUR, K_MAP và trục AX_N.</summary>
    static byte[] Anh()
    {
        var b = new byte[0x1000];
        // Big-endian writes, matching BYTE_ORDER MSB_FIRST in the sample.
        void W16(int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        W16(0x00, 3200);                                           // K_VAL: 3200 × 0.25 = 800 rpm
        b[0x10] = 3;                                               // K_CUR: 3 điểm (tối đa 4)
        // The count byte sits at 0x10 and word alignment moves the axis to 0x12. The values follow
        // the three actual points: 0x12 + 3 × 2 = 0x18, which is cur.Addr below.
        W16(0x12, 4000); W16(0x14, 8000); W16(0x16, 12000);        // trục sau căn WORD
        b[0x18] = 64; b[0x19] = 80; b[0x1A] = 96;                  // giá trị UBYTE
        // Column order, so memory holds (0,0), (1,0), (0,1), …. −1 is written as 0xFFFF and read
        // back signed (SWORD).
        int[] o = { -1, 2, 3, 4, 5, 6 };                           // K_MAP: theo cột, 2 hàng × 3 cột
        for (int i = 0; i < o.Length; i++) W16(0x100 + 2 * i, o[i] & 0xFFFF);
        // The count is at 0x200, so the points start at 0x202; 400 × 0.25 = 100 rpm.
        W16(0x200, 3); W16(0x202, 400); W16(0x204, 800); W16(0x206, 1200);   // AX_N
        return b;
    }

    // Đọc A2L, đặt map lên ảnh theo MEMORY_SEGMENT, bố cục bản ghi, phép đổi và thứ tự byte.
    [Fact]
    public void Load_DatMapLenAnh()
    {
        using var tam = new ThuMucTam();
        File.WriteAllText(tam["t.a2l"], Mau);
        Assert.True(A2l.Looks(tam["t.a2l"]));
        var anh = Anh();
        var kq = A2l.Load(tam["t.a2l"], anh);

        // Base is the start of the Cal segment. The automatic offset moves it to image offset 0.
        Assert.Equal(("P1", "ECU1", 0x80010000u, -0x80010000L, true), (kq.Project, kq.Module, kq.Base, kq.OffsetTuDong, kq.Be));
        Assert.Equal(2, kq.Skipped);                               // CUBOID và map ngoài ảnh
        Assert.Equal(new[] { "K_VAL", "K_CUR", "K_MAP" }, kq.Maps.Select(m => m.IdName).ToArray());

        var val = kq.Maps[0];
        // Elem 2 comes from UWORD; factor 0.25 from the RAT_FUNC coefficients, and precision 1
        // from "%6.1".
        Assert.Equal(("Idle speed", 0u, 2, 0.25, "rpm", 1), (val.Name, val.Addr, val.Elem, val.Factor, val.Unit, val.Precision));
        Assert.Equal(800, val.Read(anh)[0, 0]);

        var cur = kq.Maps[1];
        // The LINEAR method gives 0.75 × raw − 48, so byte 64 reads as 0 degC.
        Assert.Equal((0x18u, 3, 1, 1, 0.75, -48.0), (cur.Addr, cur.Cols, cur.Rows, cur.Elem, cur.Factor, cur.Offset));
        Assert.Equal((0x12u, 3, 0.25), (cur.X!.Addr, cur.X.Count, cur.X.Factor));
        Assert.Equal(new[] { 1000.0, 2000, 3000 }, cur.X.Values);      // 0.25 rpm mỗi bước
        Assert.Null(cur.Y);

        var map = kq.Maps[2];
        Assert.Equal(("Map \"q\"", 0x100u, 3, 2, true, true), (map.Name, map.Addr, map.Cols, map.Rows, map.ColumnDir, map.Signed));
        // 0x100 + 6 cells × 2 bytes = 0x10C.
        Assert.Equal(0x10Cu, map.EndAddr);
        var o = map.Read(anh);
        Assert.Equal((-1.0, 2.0, 3.0), (o[0, 0], o[1, 0], o[0, 1]));
        Assert.Equal(("Speed axis", 0x202u, 3), (map.X!.Name, map.X.Addr, map.X.Count));
        Assert.Equal(new[] { 100.0, 200, 300 }, map.X.Values);
        // The fixed axis is embedded; the values 0 and 5 come from FIX_AXIS_PAR_DIST 0 5 2.
        Assert.True(map.Y!.Nhung);
        Assert.Equal(new[] { 0.0, 5 }, map.Y.Values);

        Assert.Equal(-0x80010000L, kq.OffsetNhoNhat);
        // The largest offset still lets K_OUT (0x80030000, 2 bytes) end exactly at the image end:
        // 0x1000 − 0x80030002.
        Assert.Equal(0x1000 - 0x80030002L, kq.OffsetLonNhat);

        // Offset tay dời mọi map: K_VAL tới 0x100, K_MAP ra ngoài ảnh thì bị bỏ.
        var tay = A2l.Load(tam["t.a2l"], anh, 0x100 - 0x80010000L);
        // Nen is the A2L address that lands on image 0: 0x80010000 − 0x100.
        Assert.Equal((0x100u, 0x80010000 - 0x100L, (long?)(0x100 - 0x80010000L)), (tay.Maps[0].Addr, tay.Nen, tay.OffsetTay));
        Assert.DoesNotContain(tay.Maps, m => m.IdName == "K_MAP");
    }

    // Đường lỗi: tệp không phải A2L, /begin-/end lệch, chuỗi không đóng, thiếu /end, thiếu MODULE.
    [Fact]
    public void Load_TuChoiTepHong()
    {
        using var tam = new ThuMucTam();
        void Viet(string chu) => File.WriteAllText(tam["x.a2l"], chu);
        Viet("<XDF></XDF>");
        Assert.False(A2l.Looks(tam["x.a2l"]));
        Assert.Throws<InvalidDataException>(() => A2l.Load(tam["x.a2l"], new byte[16]));
        // The nesting is crossed; the error names the /end PROJECT that came too early.
        Viet("/begin PROJECT P \"\" /begin MODULE M \"\" /end PROJECT /end MODULE");
        Assert.Contains("/end PROJECT", Assert.Throws<InvalidDataException>(() => A2l.Load(tam["x.a2l"], new byte[16])).Message);
        // An unclosed string swallows the rest of the file, including both /end lines.
        Viet("/begin PROJECT P \"\" /begin MODULE M \"never closed /end MODULE /end PROJECT");
        Assert.Throws<InvalidDataException>(() => A2l.Load(tam["x.a2l"], new byte[16]));
        Viet("/begin PROJECT P \"\" /begin MODULE M \"\"");
        Assert.Contains("/end MODULE", Assert.Throws<InvalidDataException>(() => A2l.Load(tam["x.a2l"], new byte[16])).Message);
        Viet("/begin PROJECT P \"\" /end PROJECT");
        Assert.Contains("MODULE", Assert.Throws<InvalidDataException>(() => A2l.Load(tam["x.a2l"], new byte[16])).Message);
    }
}
