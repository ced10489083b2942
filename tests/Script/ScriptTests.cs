using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Script;

public class ScriptTests
{
    /// <summary>256 bytes, all different, so every short run occurs once.</summary>
    static byte[] Anh() => Enumerable.Range(0, 256).Select(i => (byte)(i * 37 + 11)).ToArray();

    // The changes of a map and a data area become a script that replays them in a project
    // whose data sits 0x10 bytes later.
    [Fact]
    public void TaoScript_ghi_thay_doi_thanh_script_chay_lai_o_du_an_khac()
    {
        byte[] goc = Anh(), ban = (byte[])goc.Clone();
        var map = new OlsMap { Name = "Lambda", IdName = "LAM1", Addr = 0x40, Cols = 3, Rows = 1, Elem = 2, Type = 3 };
        // Cell 1 of the map becomes 0x1234 = 4660 and byte 0x81 becomes 0xAB = 171. Only cells
        // marked in Doi are written, and the others appear as "x".
        ban[0x42] = 0x34; ban[0x43] = 0x12; ban[0x81] = 0xAB;
        var vung = new List<VungScript>
        {
            new() { DiaChi = 0x40, SoO = 3, CoO = 2, Map = map, Doi = [false, true, false] },
            new() { DiaChi = 0x80, SoO = 4, Doi = [false, true, false, false] },
        };
        var tc = new TuyChonTaoScript { CheDo = 2, ChoDoiCheDo = false, DoLechToiDa = 0x100, KiemSoftwaresize = true };

        var text = TaoScript.Tao(vung, tc, goc, ban, null);
        // The search values are the original bytes read little-endian. 0x100 comes from
        // DoLechToiDa.
        Assert.Equal(string.Join("\r\n",
            "eKiemTraPhienBanScript 5.9.0.0",
            "eDat kichthuocmap 256",
            "eTiepTucKhiThieuNhom ethaythenguyen",
            "eTuSau",
            $"eTimNhom n1 uint16 0x40 0x100 0% \"{U16(goc, 0x40)} {U16(goc, 0x42)} {U16(goc, 0x44)}\"",
            $"eTimNhom n2 uint8 0x80 0x100 0% \"{goc[0x80]} {goc[0x81]} {goc[0x82]} {goc[0x83]}\"",
            "eSoDong n1",
            "eSoDong n2",
            "eThay n1 uint16 0x40 elancan ethaythenguyen \"x 4660 x\"",
            "eThay n2 uint8 0x80 elancan ethaythenguyen \"x 171 x x\"",
            "eBatSau", ""), text);

        var dich = new byte[256];
        // The target holds the original shifted 0x10 later, so 0x42 maps to 0x52, 0x81 to 0x91 and
        // the map moves from 0x40 to 0x50.
        Array.Copy(goc, 0, dich, 0x10, 0xF0);
        var mongDoi = (byte[])dich.Clone();
        mongDoi[0x52] = 0x34; mongDoi[0x53] = 0x12; mongDoi[0x91] = 0xAB;
        // With ChuyenCauTrucMap the script also carries the map definition, which comes back moved
        // to 0x50 and little-endian.
        tc.ChuyenCauTrucMap = true;
        var plan = WorkScript.Prepare(TaoScript.Tao(vung, tc, goc, ban, null), dich, "ethaythenguyen");
        Assert.Equal(mongDoi, plan.Result);
        Assert.Equal(2, plan.ReplaceCommands);
        var m = Assert.Single(plan.Maps).Map;
        Assert.Equal(("Lambda", "LAM1", 0x50u, 3, 1, 2, false), (m.Name, m.IdName, m.Addr, m.Cols, m.Rows, m.Elem, m.Be));
    }

    // Float cells are searched by their printed value and replayed exactly in every offered
    // mode; a mode that cannot give a new value back exactly is not offered, or refused if chosen.
    [Fact]
    public void TaoScript_so_thuc_thay_dung_tung_bit()
    {
        static (byte[] Goc, byte[] Ban) Cap(float[] cu, float[] moi)
        {
            byte[] goc = Anh(), ban = (byte[])goc.Clone();
            for (int i = 0; i < cu.Length; i++) { BitConverter.GetBytes(cu[i]).CopyTo(goc, 0x40 + 4 * i); BitConverter.GetBytes(moi[i]).CopyTo(ban, 0x40 + 4 * i); }
            return (goc, ban);
        }
        var v = new VungScript { DiaChi = 0x40, SoO = 3, CoO = 4, Float = true, Doi = [true, true, true] };
        var (goc, ban) = Cap([0.1f, 123.4567f, 3.3333333f], [0.2f, 123.4568f, 1.1111111f]);
        var text = TaoScript.Tao([v], new TuyChonTaoScript { CheDo = 0, DoLechToiDa = 0x100 }, goc, ban, null);
        Assert.Contains("eTimNhom n1 ebit_eo_VMAX 0x40 0x100 0% \"0.1 123.4567 3.333333\"", text);
        var dich = new byte[256]; Array.Copy(goc, 0, dich, 0x10, 0xF0);
        var mongDoi = (byte[])dich.Clone(); Array.Copy(ban, 0x40, mongDoi, 0x50, 12);
        // All three replace modes reproduce these new floats bit for bit, so all three are offered
        // and each gives the same bytes.
        Assert.Equal(["ethaythenhanban", "ethaythetiemtien", "ethaythenguyen"], WorkScript.ReplaceModes(text));
        foreach (var cheDo in WorkScript.ReplaceModes(text))
            Assert.Equal(mongDoi, WorkScript.Prepare(text, dich, cheDo).Result);

        (goc, ban) = Cap([1677721.5f, 1f, 1f], [0.000015f, 1f, 1f]);
        Assert.Equal(["ethaythenguyen"], WorkScript.ReplaceModes(TaoScript.Tao([v], new TuyChonTaoScript { CheDo = 2 }, goc, ban, null)));
        Assert.Throws<InvalidDataException>(() => TaoScript.Tao([v], new TuyChonTaoScript { CheDo = 1 }, goc, ban, null));
    }

    // Areas the original cannot tell apart grow until they are unique, not into maps, and
    // overlapping ones merge; hopeless areas are counted.
    [Fact]
    public void NoiRongVaGop_noi_den_khi_duy_nhat_va_gop()
    {
        var goc = new byte[256];
        // Every other byte is zero, so a one-byte area at 0x50 matches everywhere until it reaches
        // a distinct byte at 0x4C or 0x58.
        goc[0x4C] = 0x11; goc[0x58] = 0x22;
        var a = new VungScript { DiaChi = 0x50, SoO = 1, Doi = [true] };
        var b = new VungScript { DiaChi = 0x52, SoO = 1, Doi = [true] };
        Assert.Equal(1, TaoScript.SoGiaTriGoc(a, goc));
        int bo = 0;

        var (v, g) = Assert.Single(TaoScript.NoiRongVaGop([a], goc, 0x100, ref bo, null));
        Assert.Same(a, g);
        // The area grows 4 bytes each way, from 0x4C to 0x54, giving 9 cells with the changed one
        // at index 4.
        Assert.Equal((0x4Cu, 9, 4), (v.DiaChi, v.SoO, Array.IndexOf(v.Doi, true)));
        // The input area is left unchanged. The result is a new area, and g points back to its
        // source.
        Assert.Equal((0x50u, 1), (a.DiaChi, a.SoO));

        // The map covers 0x48..0x4D, so growth may not go below 0x4E and reaches up to 0x58
        // instead. That gives 11 cells, with a and b merged at indices 2 and 4.
        var rao = new OlsMap { Addr = 0x48, Cols = 3, Elem = 2 };
        (v, g) = Assert.Single(TaoScript.NoiRongVaGop([a, b], goc, 0x100, ref bo, [rao]));
        Assert.Same(a, g);
        Assert.Equal((0x4Eu, 11), (v.DiaChi, v.SoO));
        Assert.Equal([2, 4], Enumerable.Range(0, v.SoO).Where(i => v.Doi[i]));
        Assert.Equal(0, bo);

        // The repeating 1,2 pattern is never unique within 0x10, so the area is dropped and bo
        // counts it.
        var lap = Enumerable.Range(0, 4096).Select(i => (byte)(i % 2 + 1)).ToArray();
        Assert.Empty(TaoScript.NoiRongVaGop([new VungScript { DiaChi = 0x800, SoO = 1, Doi = [true] }], lap, 0x10, ref bo, null));
        Assert.Equal(1, bo);
    }

    // One block finds a big-endian int16 row, a big-endian float row and a bit row by
    // their values, changes them by percent at the found places and keeps the messages.
    [Fact]
    public void WorkScript_tim_khoi_va_thay_tren_anh()
    {
        var anh = new byte[0x200];
        new byte[] { 1, 2, 3, 4, 5, 6 }.CopyTo(anh, 0x120);
        new byte[] { 0x3F, 0xC0, 0, 0, 0x40, 0x10, 0, 0 }.CopyTo(anh, 0x180);
        anh[0x1C0] = 0xA5;
        var script = """
            eKiemTraPhienBanScript 5.9.0.0
            eThongBao "Bắt đầu"
            eTuSau
            eTimNhom a int16 0x100 0x40 0% "258 772 1286" // 0x0102 0x0304 0x0506
            eTimNhom b eBit_LoHi 0x170 0x20 0% "1.5 2.25"
            eTimNhom c her_8_bit 0x1C0 4 0% "1 0 1 0 0 1 0 1"
            eSoDong a
            eThay a int16 0x102 elancan ethaythenhanban "50"
            eThay b eBit_LoHi 0x174 elancan ethaythenhanban "100"
            eThay c her_8_bit 0x1C0 elancan ethaythenhanban "x x x x x x 1"
            eBatSau
            eThongBao "Xong"
            """;

        var plan = WorkScript.Prepare(script, anh, "ethaythenhanban");
        var mongDoi = (byte[])anh.Clone();
        // eThay addresses are read against the eTimNhom base. Group a was found at 0x120 instead
        // of 0x100, so 0x102 lands on 0x122, and 1158 is 04 86 big-endian.
        mongDoi[0x122] = 0x04; mongDoi[0x123] = 0x86;   // 772 × 1.5 = 1158
        // Group b was found at 0x180 instead of 0x170, so its second float sits at 0x184.
        mongDoi[0x185] = 0x90;                          // 2.25 × 2 = 4.5f = 40 90 00 00
        // Bit rows are listed from bit 0 up, so the seventh entry is 0x40 and A5 becomes E5.
        mongDoi[0x1C0] = 0xE5;
        Assert.Equal(mongDoi, plan.Result);
        // The four changed bytes are 0x122, 0x123, 0x185 and 0x1C0.
        Assert.Equal((4, 3, (string?)null), (plan.ChangedBytes, plan.ReplaceCommands, plan.Stopped));
        Assert.Equal(["Bắt đầu", "Xong"], plan.Messages);
        // Prepare works on a copy, so the input image keeps its old byte.
        Assert.Equal(0xA5, anh[0x1C0]);
    }

    // An integer row matches within ceil(percent × value / 100): 250 at 5% accepts 237..263.
    [Theory]
    [InlineData(263, true)]
    [InlineData(264, false)]
    [InlineData(236, false)]
    public void DungSai_so_nguyen_lam_tron_len(int giaTri, bool thay)
    {
        var anh = new byte[0x40];
        anh[0x10] = (byte)giaTri; anh[0x11] = (byte)(giaTri >> 8);
        var plan = WorkScript.Prepare("eTuSau\neTimNhom g uint16 0x10 0 5% \"250\"\neThay g uint8 0x12 elancan ethaythenguyen \"7\"\neBatSau", anh, "ethaythenguyen");
        Assert.Equal(thay ? 7 : 0, plan.Result![0x12]);
        // A failed search sets Stopped and leaves the image unchanged.
        Assert.Equal(thay, plan.Stopped == null);
    }

    [Fact]
    public void Quy_tac_dung_sai_va_gioi_han_ung_vien()
    {
        // A non-zero tolerance needs script version 5.9.
        var loi = Assert.Throws<InvalidDataException>(() => WorkScript.Prepare("eKiemTraPhienBanScript 5.8.0.0\neTuSau\neTimNhom g int32 0 0 1% \"5\"\neThay g int32 0 elancan ethaythenguyen \"1\"\neBatSau", new byte[8], "ethaythenguyen"));
        // Script lines are counted from 1.
        Assert.Contains("Dòng 3", loi.Message);
        // A row that matches at every one of 69,632 places passes the cap when all places are needed.
        loi = Assert.Throws<InvalidDataException>(() => WorkScript.Prepare("eTuSau\neTimNhom g uint8 0 0x20000 0% \"0\"\neThay g uint8 0 etatca ethaythenguyen \"1\"\neBatSau", new byte[0x11000], "ethaythenguyen"));
        Assert.Contains("65536", loi.Message);
        // Needing one place, the same row stops at the nearest.
        Assert.Equal(1, WorkScript.Prepare("eTuSau\neTimNhom g uint8 0 0x20000 0% \"0\"\neThay g uint8 0 elancan ethaythenguyen \"1\"\neBatSau", new byte[0x11000], "ethaythenguyen").ChangedBytes);
        // A signed group takes negative values: -5 in int16 is FF FB.
        Assert.Equal(new byte[] { 0xFF, 0xFB, 0 }, WorkScript.Prepare("eTuSau\neTimNhom g int16 0 0 0% \"0\"\neThay g int16 0 elancan ethaythenguyen \"-5\"\neBatSau", new byte[3], "ethaythenguyen").Result);
    }

    [Theory]
    [InlineData("eTuSau\neTimNhom g uint8 0 0 0% \"1 2\neBatSau", "Dòng 2: Thiếu dấu đóng ngoặc kép")]
    [InlineData("eTuSau\neTimNhom g uint8 0 0 0%\neBatSau", "Dòng 2: Sai số tham số")]
    [InlineData("eTuSau\neTimNhom g uint8 0 0 0% \"300\"\neBatSau", "Dòng 2: Giá trị '300' ngoài phạm vi uint8")]
    [InlineData("eTuSau\neThay g uint8 0 elancan ethaythenguyen \"1\"\neBatSau", "Dòng 2: eThay tham chiếu nhóm chưa eTimNhom")]
    [InlineData("eTuSau\neTimNhom g uint8 0 0 0% \"0\"\neThay g uint8 0 elancan ethaythenguyen \"1\"", "Thiếu lệnh đóng khối")]
    public void Cu_phap_sai_bao_dong(string script, string dauLoi)
    {
        var loi = Assert.Throws<InvalidDataException>(() => WorkScript.Prepare(script, new byte[4], "ethaythenguyen"));
        Assert.StartsWith(dauLoi, loi.Message);
    }

    [Fact]
    public void Lenh_la_bi_liet_ke_va_tu_choi()
    {
        var script = "eFoo 1\neTuSau\neTimNhom g float64 0 0 0% \"1\"\neFoo\neBatSau";
        // Unknown commands are reported once, with their count and first line. Unsupported types
        // are reported at their own line.
        Assert.Equal(["'eFoo': 2× — dòng 1", "eDieuKien kiểu 'float64': dòng 3"], WorkScript.UnsupportedCommands(script));
        var loi = Assert.Throws<InvalidDataException>(() => WorkScript.Prepare(script, new byte[4], "ethaythenguyen"));
        Assert.Contains("'eFoo'", loi.Message);
    }

    /// <summary>
    /// Little-endian 16-bit read.
    /// </summary>
    static int U16(byte[] b, int p) => b[p] | b[p + 1] << 8;
}
