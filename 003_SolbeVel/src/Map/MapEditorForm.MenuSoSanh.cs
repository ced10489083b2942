using System.Runtime.CompilerServices;

namespace SolbeVel.Map;

/// <summary>Menu Compare, hộp Connect windows, chuyển một map sang dự án nối, và trạng thái khoá của
/// lệnh ghi trong menu.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>The own tooltip of each write command, before a lock reason was added to it.</summary>
    private readonly ConditionalWeakTable<ToolStripItem, string> _tipLenhGhi = new();

    /// <summary>The Compare menu (between View and Selection): connect / disconnect, differences,
    /// synchronised scrolling and the transfers to the connected project.</summary>
    private ToolStripItem BuildCompareMenu()
    {
        var menu = new ToolStripMenuItem("&Compare");
        ToolStripMenuItem Muc(string chu, Action lam, string? phim, string goiY)
        {
            var m = new ToolStripMenuItem(chu) { ShortcutKeyDisplayString = phim, ToolTipText = goiY };
            m.Click += (_, _) => lam();
            menu.DropDownItems.Add(m);
            return m;
        }
        bool HaiBen() => _ketNoi != null && DangNoi(_duAn);
        bool NhinB() => HaiBen() || _cmpB != null;
        // The direction of a copy follows the working project: A copies to the right, B to the left.
        bool SangPhai() => _ketNoi is { } kn && ReferenceEquals(kn.A, _duAn);
        var noi = Muc("Connect windows…", DoCompareLive, "Ctrl+2", "Connects this project with another open project: both hexdumps scroll together at an offset and the differences are highlighted.");
        var file = Muc("Connect files / windows…", MoFileSoSanh, null, "Opens a file as file B beside this project (read-only) and compares the two at an offset.");
        var ngat = Muc("Disconnect", DongSoSanh, null, "Ends the connection or closes file B; everything copied stays.");
        menu.DropDownItems.Add(new ToolStripSeparator());
        var dongBo = Muc("Synchronize scrolling", () => DaoDinhCuonNoi(), "Shift+2", "Both windows scroll together at the offset; off, each window scrolls on its own.");
        var ds = Muc("Differences list", () => MoKhacBiet(), "Ctrl+U", "The list of the differences from the reference.");
        var buoc = new[]
        {
            Muc("First difference", () => TuThanhNoi(() => NhayKhacBiet(0, 0)), null, "Both windows go to the first difference."),
            Muc("Previous difference", () => TuThanhNoi(() => NhayKhacBiet(1, 0)), "Ctrl+↑", "Both windows go to the previous difference."),
            Muc("Next difference", () => TuThanhNoi(() => NhayKhacBiet(2, 0)), "Ctrl+↓", "Both windows go to the next difference."),
            Muc("Last difference", () => TuThanhNoi(() => NhayKhacBiet(3, 0)), null, "Both windows go to the last difference."),
        };
        menu.DropDownItems.Add(new ToolStripSeparator());
        var giaTri = Muc("Transfer selected values", TransferValuesTuPhim, "Ctrl+Alt+W", "Transfers the selection of this hexdump into the connected project (with the options of the transfer dialog).");
        var tatCa = Muc("Copy all differences from file B", () => CopyDiffsFromB(true), null, "Copies every differing area of file B into the edited file at the offset, after asking; one Ctrl+Z undoes it.");
        var chu = Muc("Copy map text infos to connected project", () => ChepThongTinQuaThanh(SangPhai(), (ModifierKeys & Keys.Control) != 0), null,
            "Copies name, id, unit, factor, offset and precision of the map under the cursor onto the map under the other cursor (Ctrl: also Type and Sign).");
        var ghiChu = Muc("Copy comments / markers to connected project", () => ChepGhiChuQuaThanh(SangPhai()), null,
            "Copies the comments and markers at the selection or cursor into the connected project, shifted by the offset (MIROVIA target project).");
        menu.DropDownOpening += (_, _) =>
        {
            noi.Checked = HaiBen();
            ngat.Enabled = dongBo.Enabled = NhinB();
            dongBo.Checked = NhinB() && TrongDuAn(_ketNoi != null && HaiBen() ? _ketNoi.A : _duAn, () => _cmpSticky?.Checked ?? true);
            foreach (var b in buoc) b.Enabled = NhinB();
            ds.Enabled = _pr?.Image != null;
            giaTri.Enabled = chu.Enabled = ghiChu.Enabled = HaiBen();
            tatCa.Enabled = _cmpB != null && !HaiBen();
            file.Enabled = _pr?.Image is { Length: > 0 } && !HaiBen();
        };
        return menu;
    }

    /// <summary>Compare ▸ Connect files / windows…: picks a file and opens it as file B.</summary>
    private void MoFileSoSanh()
    {
        if (_pr?.Image is not { Length: > 0 }) { Bao("Open a project first — file B is compared with it."); return; }
        using var hop = new OpenFileDialog { Title = "Compare with file B", Filter = BoLocFile.AnhRom(), RestoreDirectory = true };
        if (hop.ShowDialog(this) == DialogResult.OK) OpenCompare(hop.FileName);
    }

    /// <summary>A write command is enabled only when it has an action and the file kind allows its
    /// write; the lock reason is added to its tooltip.</summary>
    private void DatTrangThaiGhi(ToolStripMenuItem m)
    {
        if (m?.Tag is not LenhGhiTag tag) return;
        if (!_tipLenhGhi.TryGetValue(m, out var goc)) _tipLenhGhi.Add(m, goc = m.ToolTipText ?? "");
        string? lyDo = tag.CoViec ? LyDoGhi(tag.Viec) : null;
        m.Enabled = tag.CoViec && lyDo == null;
        m.ToolTipText = lyDo == null ? goc : (goc.Length > 0 ? goc + "\r\n\r\n" : "") + lyDo;
    }
}
