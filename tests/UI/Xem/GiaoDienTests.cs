using System.Drawing;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>Job 117: the look buttons of the MIROVIA frame, as the program's start turns it on.</summary>
[Collection("CuaSoThu")]
public class GiaoDienTests
{
    [Fact]
    public void NutGiaoDien_DoiVaLuu()
    {
        MiroviaTheme.Start();   // what Program.Main does before the window is built
        try
        {
            using var w = new CuaSoThu();
            Assert.False(MiroviaTheme.Dark);                  // the saved look (light) was applied
            w.Doc<NutKiHieu>("_miroviaLight").PerformClick();
            Assert.True(MiroviaTheme.Dark);
            Assert.Equal(2, CauHinh.HienTai.GiaoDien);
            using (var anh = new Bitmap(300, 80))              // the logo draws in the dark look too
            using (var g = Graphics.FromImage(anh))
                MiroviaBrand.Draw(g, new Rectangle(0, 0, 300, 75), true);
            w.Doc<NutKiHieu>("_miroviaCoDien").PerformClick();
            Assert.False(MiroviaTheme.Enabled);
            Assert.Equal(0, CauHinh.HienTai.GiaoDien);
            w.Doc<NutKiHieu>("_miroviaBackground").PerformClick();
            Assert.True(MiroviaTheme.BitmapBackgroundCoDien);
            Assert.True(CauHinh.HienTai.NenLuoiCoDien);
        }
        finally
        {
            MiroviaTheme.Enabled = MiroviaTheme.Khung = MiroviaTheme.Dark = MiroviaTheme.BitmapBackground = MiroviaTheme.BitmapBackgroundCoDien = false;
        }
    }
}
