using System.Text.Json;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.TroLy;

public class TroLyCongCuTests
{
    // A 64-byte image: map A (2×3 uint8, factor 0.5) at 0x10, B (1×2 int16 BE) at 0x20,
    // C sharing A's address but not shared, D running past the image end.
    static readonly OlsMap A = new()
    {
        Name = "Ignition", Desc = "Spark advance", Unit = "deg", Addr = 0x10, Rows = 2, Cols = 3, Elem = 1, Factor = 0.5,
        X = new OlsAxis { Name = "RPM", Unit = "rpm", Count = 3, Nhung = true, Values = new double[] { 1000, 2000, 3000 } },
    };
    /// <summary>
    /// Big-endian signed: FF FE is -2 and 00 64 is 100.
    /// </summary>
    static readonly OlsMap B = new() { Name = "Boost limit", Desc = "Max boost", Addr = 0x20, Rows = 1, Cols = 2, Elem = 2, Be = true, Signed = true };
    /// <summary>
    /// C shares A's address, so its id gets the suffix "#2".
    /// </summary>
    static readonly OlsMap C = new() { Name = "Ignition (alt)", Desc = "", Addr = 0x10, Rows = 1, Cols = 1, Elem = 1 };
    /// <summary>
    /// D needs 2 bytes at 0x3F in a 64-byte image, so reading it fails.
    /// </summary>
    static readonly OlsMap D = new() { Name = "Tail", Desc = "", Addr = 0x3F, Rows = 1, Cols = 1, Elem = 2 };

    static byte[] Anh()
    {
        var a = new byte[0x40];
        new byte[] { 10, 20, 30, 40, 50, 60 }.CopyTo(a, 0x10);
        new byte[] { 0xFF, 0xFE, 0x00, 0x64 }.CopyTo(a, 0x20);
        return a;
    }

    static NguCanhTroLy Ctx(bool coGoc = true, bool lietKe = true, int tranO = 4000, int tranKyTu = int.MaxValue, int tranMap = 100, int tranKhac = 32)
    {
        var anh = Anh();
        var goc = (byte[])anh.Clone();
        goc[0x11] = 22; goc[0x15] = 50;   // A was 11 and 25 in the Original
        // Map ids are the base 0x80000 plus Addr, so 0x10 gives "0x80010". The scope holds A, B
        // and D, leaving C outside.
        return new NguCanhTroLy(new[] { A, B, C, D }, anh, coGoc ? goc : null, 0x80000, new PhamViDoc(new[] { A, B, D }, lietKe))
        { TranO = tranO, TranKyTu = tranKyTu, TranMapLietKe = tranMap, TranOKhac = tranKhac };
    }

    static JsonElement Goi(NguCanhTroLy? ctx, string ten, string json, bool duoc = true)
    {
        var kq = TroLyCongCu.Chay(ten, json, ctx);
        Assert.True(kq.Duoc == duoc, kq.Json);
        using var d = JsonDocument.Parse(kq.Json);
        // Cloned so the element outlives the disposed document.
        return d.RootElement.Clone();
    }

    static double[] So(JsonElement mang) => mang.EnumerateArray().Select(x => x.GetDouble()).ToArray();

    [Fact]
    public void CongCuTraLoiVeMapCuaProject()
    {
        var ctx = Ctx();
        // The tool loop takes the names from DanhSach; every listed tool must be dispatched.
        var ten = TroLyCongCu.DanhSach.Select(c => c.Ten).ToArray();
        Assert.Equal(new[] { Ds.ChonMap, Ds.BanDoMap, Ds.SoSanhMap, Ds.DanhSachMap }, ten);
        Assert.All(TroLyCongCu.DanhSach, c => JsonDocument.Parse(c.LuocDoThamSo).Dispose());
        Assert.Equal("0x80010 #2", TroLyCongCu.Id(ctx, C));

        var chon = Goi(ctx, ten[0], "");
        Assert.Equal(new[] { "0x80010", "0x80020", "0x8003F" }, chon.GetProperty("maps").EnumerateArray().Select(m => m.GetProperty("map_id").GetString()));
        Assert.True(chon.GetProperty("has_original").GetBoolean());

        // "IGNITION" matches both "Ignition" and "Ignition (alt)". C is listed but marked out of
        // scope.
        var ds = Goi(ctx, Ds.DanhSachMap, """{"location":"IGNITION"}""");
        Assert.Equal(2, ds.GetProperty("total").GetInt32());
        var c = ds.GetProperty("maps")[1];
        Assert.Equal("0x80010 #2", c.GetProperty("map_id").GetString());
        Assert.False(c.GetProperty("in_scope").GetBoolean());

        var doc = Goi(ctx, Ds.BanDoMap, """{"map_id":"0x80010"}""");
        Assert.Equal("8-bit unsigned", doc.GetProperty("dtype").GetString());
        var hang = doc.GetProperty("values").GetProperty("rows");
        // Raw bytes times Factor 0.5: 10 gives 5.
        Assert.Equal(new double[] { 5, 10, 15 }, So(hang[0]));
        Assert.Equal(new double[] { 20, 25, 30 }, So(hang[1]));
        Assert.Equal(new double[] { 1000, 2000, 3000 }, So(doc.GetProperty("x_axis").GetProperty("values")));
        Assert.Equal(JsonValueKind.Null, doc.GetProperty("y_axis").ValueKind);
        Assert.Equal(JsonValueKind.Null, doc.GetProperty("window").ValueKind);
        Assert.Equal(new double[] { -2, 100 }, So(Goi(ctx, Ds.BanDoMap, """{"map_id":"0x80020"}""").GetProperty("values").GetProperty("rows")[0]));

        var ss = Goi(ctx, Ds.SoSanhMap, """{"map_id":"0x80010"}""");
        // The scaled original is 11 and 25 against the current 10 and 30, so the cell diffs are -1
        // and +5.
        Assert.Equal(2, ss.GetProperty("different_cells").GetInt32());
        Assert.Equal(5, ss.GetProperty("max_abs_diff").GetDouble());
        Assert.Equal(5, ss.GetProperty("max_diff").GetDouble());
        var mau = ss.GetProperty("samples")[1];
        Assert.Equal((1, 2, 25.0, 30.0), (mau.GetProperty("row").GetInt32(), mau.GetProperty("col").GetInt32(),
            mau.GetProperty("original").GetDouble(), mau.GetProperty("current").GetDouble()));
    }

    [Theory]
    [InlineData("no_such_tool", "{}", "pham vi khong duoc cap")]
    [InlineData(Ds.BanDoMap, "{not json", "bad arguments")]
    [InlineData(Ds.BanDoMap, "[1]", "bad arguments")]
    [InlineData(Ds.BanDoMap, "{}", "bad arguments")]
    [InlineData(Ds.BanDoMap, """{"map_id":"0x80010","row_from":2}""", "bad arguments")]
    [InlineData(Ds.BanDoMap, """{"map_id":"0x80010 #2"}""", "out of scope")]
    [InlineData(Ds.SoSanhMap, """{"map_id":"0x99999"}""", "out of scope")]
    [InlineData(Ds.BanDoMap, """{"map_id":"0x8003f"}""", "failure")]
    public void LoiThamSo(string ten, string json, string ma)
        => Assert.Equal(ma, Goi(Ctx(), ten, json, duoc: false).GetProperty("code").GetString());

    [Fact]
    public void GioiHanVaPhamVi()
    {
        Assert.Equal("pham vi khong duoc cap", Goi(null, Ds.ChonMap, "{}", duoc: false).GetProperty("code").GetString());
        Assert.Equal("not allowed", Goi(Ctx(lietKe: false), Ds.DanhSachMap, "{}", duoc: false).GetProperty("code").GetString());
        Assert.False(Goi(Ctx(coGoc: false), Ds.SoSanhMap, """{"map_id":"0x80010"}""").GetProperty("has_original").GetBoolean());

        // TranO 4 on a 2×3 map leaves one row of 3; a tiny TranKyTu shrinks the window to one cell.
        var o = Goi(Ctx(tranO: 4), Ds.BanDoMap, """{"map_id":"0x80010"}""");
        Assert.Equal(1, o.GetProperty("values").GetProperty("rows").GetArrayLength());
        // The window shows rows 0 through 0 of 2.
        Assert.Equal("0-0/2", o.GetProperty("window").GetProperty("rows").GetString());
        var k = Goi(Ctx(tranKyTu: 10), Ds.BanDoMap, """{"map_id":"0x80010"}""").GetProperty("values").GetProperty("rows");
        Assert.Equal(new double[] { 5 }, So(Assert.Single(k.EnumerateArray())));

        // Four maps past offset 2 leave 2, within the cap of 3, so the list is not truncated.
        var trang = Goi(Ctx(tranMap: 3), Ds.DanhSachMap, """{"offset":2}""");
        Assert.Equal(2, trang.GetProperty("maps").GetArrayLength());
        Assert.False(trang.GetProperty("items_truncated").GetBoolean());
        Assert.True(Goi(Ctx(tranMap: 1), Ds.DanhSachMap, "").GetProperty("items_truncated").GetBoolean());

        // Two cells differ but only one sample fits, so samples are flagged as truncated.
        var ss = Goi(Ctx(tranKhac: 1), Ds.SoSanhMap, """{"map_id":"0x80010"}""");
        Assert.Equal(1, ss.GetProperty("samples").GetArrayLength());
        Assert.True(ss.GetProperty("samples_truncated").GetBoolean());
    }
}
