using System.Text;
using BeltaNix.App;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Dialogs;

/// <summary>File identification (LoadedImage.Identification) and the settings dialog's OK.</summary>
public class NhanDangTests
{
    static byte[] Anh(string chu, int o)
    {
        var b = new byte[4096];
        for (int i = 0; i < b.Length; i++) b[i] = (byte)(i * 7 + (i >> 8));
        Encoding.ASCII.GetBytes(chu).CopyTo(b, o);
        return b;
    }

    // Numbers written in the image are found with their offsets; saved project fields are marked as such.
    [Fact]
    public void NhanDang_SoTrongAnhVaDuAnDaLuu()
    {
        var anh = new LoadedImage
        {
            Kind = "bin", Image = Anh(" 1037512345 EDC17C46 ", 0x200),
            Project = new OlsProject { ThuocTinh = new OlsThuocTinh { EcuStgNr = "0281099999" } },
        };
        var f = anh.Identification.Fields;

        Assert.Contains(f, x => x.Name == "Bosch software number" && x.Value == "1037512345" && x.Evidence.EndsWith("0x201"));
        Assert.Contains(f, x => x.Name == "ECU" && x.Value == "Bosch EDC17C46");
        Assert.Contains(f, x => x.Name == "Hardware part number" && x.Value == "0281099999" && x.Evidence.StartsWith("Saved project"));
        Assert.Equal("", anh.Identification.Warning);
    }

    // A blank image identifies nothing trustworthy: the warning is set.
    [Fact]
    public void NhanDang_AnhTrongCoCanhBao()
    {
        var anh = new LoadedImage { Kind = "bin", Image = Enumerable.Repeat((byte)0xFF, 1024).ToArray() };
        Assert.NotEqual("", anh.Identification.Warning);
    }

    // Cummins calibration: the header tags of the file.
    [Fact]
    public void NhanDang_HeaderCummins()
    {
        using var d = new ThuMucTam();
        File.WriteAllText(d["HD1"], "FORMAT=XCAL ECM_CODE=CM2350 CAL_VERSION=12.3\r\ndata");
        var f = new LoadedImage { Kind = "xcal", Path = d["HD1"], Image = Anh("", 0) }.Identification.Fields;
        Assert.Contains(f, x => x.Name == "Manufacturer" && x.Value == "Cummins");
        Assert.Contains(f, x => x.Name == "ECM code" && x.Value == "CM2350");
        Assert.Contains(f, x => x.Name == "Calibration version" && x.Value == "12.3");
    }

    // Configuration OK: edits come back as a new settings object; a bad number keeps the dialog open without a result.
    [Fact]
    public void CauHinh_OkTraBanDaSua()
    {
        var goc = new CauHinh();
        using var hop = new HopCauHinh(goc) { BaoThay = _ => { } };
        var so = Tim<TextBox>(hop).First(o => o.Text == "60");      // crash recovery seconds
        so.Text = "5";
        Assert.NotNull(hop.BamOk());
        Assert.Null(hop.KetQua);
        so.Text = "120";
        Tim<CheckBox>(hop).First(c => c.Text == "Autosave every").Checked = true;
        Assert.Null(hop.BamOk());
        Assert.Equal(120, hop.KetQua!.KhoiPhucGiay);
        Assert.True(hop.KetQua.TuLuu);
        Assert.Equal(60, goc.KhoiPhucGiay);
        Assert.False(goc.TuLuu);
    }

    static IEnumerable<T> Tim<T>(Control c) where T : Control
        => c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : []).Concat(Tim<T>(x)));
}
