using System.Reflection;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;

namespace MiroviaTune.Tests.UI.Sua;

/// <summary>
/// The real window with the sample .ols open (versions Original and Stage 1, maps Tbl, Curve,
/// Value) and the clipboard hooks holding what the program copies; what a user sees of an edit.
/// </summary>
sealed class BanSua : IDisposable
{
    public readonly CuaSoThu C = new();
    public IDataObject? Chep;

    public BanSua()
    {
        var duongDan = C.Tam["thu.ols"];
        File.WriteAllBytes(duongDan, MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());
        F.OpenPathSync(duongDan);
        CuaSoThu.Cho();
        F.DatClipboardThay = d => Chep = d;
        F.LayClipboardThay = () => Chep;
    }

    public MapEditorForm F => C.F;
    public OlsProject Pr => C.Doc<OlsProject>("_pr");
    public byte[] Anh => Pr.Image;
    public HexView Hex => C.Doc<HexView>("_hex");
    public DataGridView Bang => C.Doc<DataGridView>("_table");
    public string TrangThai => C.Doc<ToolStripStatusLabel>("_stMsg").Text;
    public OlsMap Map(string ten) => Pr.Maps.First(m => m.Name == ten);

    /// <summary>The licence library's answer for a command on this machine (no licence).</summary>
    public static string LyDo(string lenh) => GiayPhepApp.Hoi(lenh).Cau;

    /// <summary>Opens a map window as the map list does and selects the given cells (row, column).</summary>
    public void MoMap(string ten, params (int r, int c)[] o)
    {
        F.SelectMap(Map(ten), true);
        CuaSoThu.Cho();
        if (o.Length == 0) return;
        Bang.ClearSelection();
        Bang.CurrentCell = Bang.Rows[o[0].r].Cells[o[0].c + 1];
        foreach (var (r, c) in o) Bang.Rows[r].Cells[c + 1].Selected = true;
    }

    /// <summary>The hexdump page with the cells <paramref name="tu"/>..<paramref name="den"/> selected.</summary>
    public void ChonHex(long tu, long den)
    {
        F.CloseMap();
        CuaSoThu.Cho();
        Hex.GotoOffset(tu);
        Hex.Chon(tu, den);
    }

    /// <summary>The main-menu item built with the English text <paramref name="ten"/>.</summary>
    public ToolStripMenuItem Muc(string ten)
        => C.Muc(ten);

    /// <summary>Clicks the main-menu item <paramref name="ten"/>, its menu opened first as a user
    /// does (DropDownOpening refreshes the items).</summary>
    public void Menu(string ten)
    {
        var mi = Muc(ten);
        var goc = mi;
        while (goc.OwnerItem is ToolStripMenuItem cha) goc = cha;
        goc.ShowDropDown();
        goc.HideDropDown();
        mi.PerformClick();
    }

    /// <summary>A key pressed while the window has the focus (its KeyDown handler, KeyPreview on).</summary>
    public void Phim(Keys k) => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(F, new object[] { new KeyEventArgs(k) });

    public void Dispose() => C.Dispose();
}
