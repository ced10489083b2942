using System.Drawing;
using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>The look buttons of the MIROVIA frame, as the program's start turns it on.</summary>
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

    /// <summary>In the dark look the title strip, menu bar, tool bar and status bar are dark
    /// with light text, and the selected map-list row shows the theme's selection colour while the
    /// list is not focused.</summary>
    [Fact]
    public void GiaoDienToi_ThanhVaDongChonDoiMau()
    {
        MiroviaTheme.Start();
        try
        {
            using var k = new KhungXem();
            k.Mo();
            k.Bam("Next map");
            k.Doc<NutKiHieu>("_miroviaLight").PerformClick();
            Assert.True(MiroviaTheme.Dark);
            static Bitmap Ve(Control c) { var b = new Bitmap(c.Width, c.Height); c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); return b; }
            foreach (var dai in new[] { k.Doc<ToolStripItem>("_miroviaLogo").Owner, k.F.MainMenuStrip!, k.Doc<ToolStrip>("_thanh"), k.Doc<ToolStrip>("_status") })
            {
                using var anh = Ve(dai);
                var sang = (from x in Enumerable.Range(0, anh.Width) from y in Enumerable.Range(0, anh.Height) select anh.GetPixel(x, y).GetBrightness()).ToList();
                Assert.True(sang.Count(v => v < .25f) > sang.Count / 2, dai.GetType().Name + " is not dark");
                Assert.Contains(sang, v => v > .6f);   // its text
            }
            var cay = k.Doc<TreeView>("_tree");
            Assert.False(cay.Focused);
            using var anhCay = Ve(cay);
            var o = cay.SelectedNode.Bounds;
            Assert.Equal(MiroviaTheme.Selection.ToArgb(), anhCay.GetPixel(o.Left + 1, o.Top + 1).ToArgb());
            k.Doc<NutKiHieu>("_miroviaLight").PerformClick();   // the light look saved again, as the other tests start
        }
        finally
        {
            MiroviaTheme.Enabled = MiroviaTheme.Khung = MiroviaTheme.Dark = MiroviaTheme.BitmapBackground = MiroviaTheme.BitmapBackgroundCoDien = false;
        }
    }
}
