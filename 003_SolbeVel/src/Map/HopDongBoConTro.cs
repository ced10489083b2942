using System.Drawing;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map;

// ============================================================================
//  "Synchronize cursors".
//
//  The "Sync with map list <=> Hexdump" group is the one in CauHinh.HienTai
//  (off / for open windows / for all maps), and ticking anything in it
//  rewrites that setting and saves it.
// ============================================================================
internal sealed class HopDongBoConTro : MiroviaForm
{
    internal const string LY_DO_CHUA_CO =
        "Not available yet in MIROVIA Tune.";

    internal readonly RadioButton Tat, CuaSoMo, MoiMap;
    internal readonly CheckBox TuCuon, ChinhHex, HeSo, Dau, SoLe;
    internal readonly CheckBox CoO, GiuCuaSo, CoCuaSo, CheDoXem;
    internal readonly Button MacDinh;
    private readonly ToolTip _tip;
    private bool _dangNap;   // so the CheckedChanged events below ignore the first load

    internal HopDongBoConTro()
    {
        _tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (_, _) => _tip.Dispose();

        // Esc closes the box - works wherever the focus is, because the form gets the key first.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };

        Text = "Sync cursors";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview is what lets the form's KeyDown see Esc before the focused control.
        KeyPreview = true;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 356), Ui.Dp(this, 329));

        var nhomDb = new GroupBox { Text = "Sync with map list <=> Hexdump:", Location = P(11, 11), Size = S(333, 190) };
        Controls.Add(nhomDb);
        Tat = Them(nhomDb, new RadioButton(), "Off", 12, 17, 113, 16);
        CuaSoMo = Them(nhomDb, new RadioButton(), "For open windows", 12, 38, 149, 16);
        MoiMap = Them(nhomDb, new RadioButton(), "For all maps", 12, 59, 149, 16);
        Them(nhomDb, new Label { AutoSize = false }, "Adjust map list:", 12, 100, 123, 16);
        TuCuon = Them(nhomDb, new CheckBox(), "Auto-scroll", 12, 119, 119, 16);
        ChinhHex = Them(nhomDb, new CheckBox(), "Adjust hexdump:", 192, 100, 120, 16);
        HeSo = Them(nhomDb, new CheckBox(), "Factor/Offset", 208, 119, 90, 16);
        Dau = Them(nhomDb, new CheckBox(), "Sign", 208, 139, 68, 16);
        SoLe = Them(nhomDb, new CheckBox(), "Precision (Max: 3)", 208, 158, 110, 16);

        // This box and the ones after it sit on the form itself, outside the group.
        CoO = Them(this, new CheckBox(), "Hexdump: Adjust bit width to map at cursor position", 11, 210, 333, 16);
        GiuCuaSo = Them(this, new CheckBox(), "Current map: Keep window synchronized with hexdump", 11, 232, 333, 16);
        CoCuaSo = Them(this, new CheckBox(), "Update window size", 27, 252, 233, 16);
        CheDoXem = Them(this, new CheckBox(), "Update view mode", 27, 271, 212, 16);
        MacDinh = new Button { Text = "Default view (&z)", Location = P(170, 293), Size = S(174, 23) };
        Controls.Add(MacDinh);

        // The second group of the form - window linking - does not exist in the app yet.
        foreach (var o in new Control[] { GiuCuaSo, CoCuaSo, CheDoXem, MacDinh })
        {
            // These are not in the saved settings and never call Ghi.
            o.Enabled = false;                            // nothing happens when they are used
            _tip.SetToolTip(o, LY_DO_CHUA_CO);  // and the form says so, not just disables them
        }

        // --------------------------------------------------------- data <=> form

        _dangNap = true;
        var cf = CauHinh.HienTai;
        (cf.DongBoCay == 0 ? Tat : cf.DongBoCay == 2 ? MoiMap : CuaSoMo).Checked = true;
        TuCuon.Checked = cf.DongBoCuon;
        CoO.Checked = cf.DongBoCoO;
        ChinhHex.Checked = cf.DongBoChinhHex;
        HeSo.Checked = cf.DongBoHeSo;
        Dau.Checked = cf.DongBoDau;
        SoLe.Checked = cf.DongBoSoLe;
        _dangNap = false;
        // Each box is written back the moment it changes.

        foreach (var lua in new[] { Tat, CuaSoMo, MoiMap })
            lua.CheckedChanged += (_, _) => { if (lua.Checked) Ghi(); };
        TuCuon.CheckedChanged += (_, _) => Ghi();
        CoO.CheckedChanged += (_, _) => Ghi();
        foreach (var o in new[] { ChinhHex, HeSo, Dau, SoLe })
            o.CheckedChanged += (_, _) => Ghi();
    }

    // Writes the boxes back to the setting. Does nothing while the boxes are
    // being filled in, so the first load does not rewrite the file.
    private void Ghi()
    {
        if (_dangNap) return;
        // The edit goes into the copy from BanSao, and that copy is what Luu gets.
        var cf = CauHinh.HienTai.BanSao();
        // The same 0/1/2 coding as on load: off, open windows, all maps.
        cf.DongBoCay = Tat.Checked ? 0 : MoiMap.Checked ? 2 : 1;
        cf.DongBoCuon = TuCuon.Checked;
        cf.DongBoCoO = CoO.Checked;
        cf.DongBoChinhHex = ChinhHex.Checked;
        cf.DongBoHeSo = HeSo.Checked;
        cf.DongBoDau = Dau.Checked;
        cf.DongBoSoLe = SoLe.Checked;
        CauHinh.Luu(cf);
    }

    private Point P(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));

    private Size S(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

    // Puts a control with its text into the given parent. Check and radio
    // boxes get a fixed height of 20, centred on the row.
    private T Them<T>(Control cha, T o, string chu, int x, int y, int w, int h) where T : Control
    {
        var hop = o is CheckBox || o is RadioButton;
        o.Text = chu;
        // Centres a 20 high box on the row. y = 17 and h = 16 give 17 + 8 - 10 = 15.
        o.Location = P(x, hop ? y + h / 2 - 10 : y);
        // Labels keep the height they were given.
        o.Size = S(w, hop ? 20 : h);
        cha.Controls.Add(o);
        return o;
    }
}
