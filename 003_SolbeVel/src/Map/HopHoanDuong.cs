using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>
/// "Swap eprom lines": for adapters with crossed wiring, CPU data bit n goes to eprom bit m
/// (16-bit words) and may be inverted. The table must be a permutation; it is applied on Export.
/// </summary>
internal sealed class HopHoanDuong : MiroviaForm
{
    internal readonly CheckBox Bat;
    internal readonly ComboBox[] Duong = new ComboBox[16];
    internal readonly CheckBox[] Dao = new CheckBox[16];
    internal readonly Button KhongDoi, DoiByte, DongY, Huy;
    private readonly Label _loi;
    private readonly HoanDuongDuAn _goc;

    /// <summary>The settings as accepted with OK.</summary>
    internal HoanDuongDuAn KetQua { get; private set; }

    internal HopHoanDuong(HoanDuongDuAn hienTai)
    {
        // A null setting starts from defaults. KetQua begins as a copy, so Cancel yields the
        // settings unchanged.
        _goc = hienTai ?? new HoanDuongDuAn();
        KetQua = _goc.BanSao();
        Text = HoanDuongEprom.TenHop;
        Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        var bang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoSize = true, Padding = new Padding(Ui.Dp(this, 10)) };
        Bat = Ui.Check("Swap / invert the data lines on Export", _goc.Bat);
        bang.Controls.Add(Bat, 0, 0); bang.SetColumnSpan(Bat, 4);
        var ghiChu = Ui.Text("Dn : m — CPU bit n goes to eprom bit m (16-bit words). Kept for this session.");
        bang.Controls.Add(ghiChu, 0, 1); bang.SetColumnSpan(ghiChu, 4);
        for (int n = 0; n < 16; n++)
        {
            // Two columns of eight lines: D0–D7 left, D8–D15 right.
            int hang = 2 + n % 8, cot = n / 8 * 2;
            var o = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Dp(this, 52) };
            o.Items.AddRange(Enumerable.Range(0, 16).Select(i => (object)i.ToString()).ToArray());
            // Each Duong entry must be 0–15, and both arrays need 16 entries.
            o.SelectedIndex = _goc.Duong[n];
            Duong[n] = o;
            Dao[n] = Ui.Check("inv.", _goc.Dao[n]);
            var hangO = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            hangO.Controls.Add(new Label { Text = "D" + n + " :", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, Ui.Dp(this, 5), 0, 0) });
            hangO.Controls.Add(o);
            hangO.Controls.Add(Dao[n]);
            bang.Controls.Add(hangO, cot, hang); bang.SetColumnSpan(hangO, 2);
        }
        KhongDoi = Ui.Btn("No swap", click: (_, _) => Dat(HoanDuongEprom.Null));
        DoiByte = Ui.Btn("Swap bytes (Hi/Lo)", click: (_, _) => Dat(HoanDuongEprom.Swap8BitHiLo));
        _loi = Ui.Text("", Color.FromArgb(176, 0, 0));
        // The dialog closes only when the table is accepted; otherwise the error label stays and
        // it stays open.
        DongY = Ui.Btn("OK", Ui.Look.Primary, (_, _) => { if (Nhan()) { DialogResult = DialogResult.OK; Close(); } });
        Huy = Ui.Btn("Cancel");
        Huy.DialogResult = DialogResult.Cancel;
        var duoi = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        duoi.Controls.AddRange(new Control[] { KhongDoi, DoiByte, DongY, Huy });
        bang.Controls.Add(_loi, 0, 10); bang.SetColumnSpan(_loi, 4);
        bang.Controls.Add(duoi, 0, 11); bang.SetColumnSpan(duoi, 4);
        Controls.Add(bang);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AcceptButton = DongY; CancelButton = Huy;
    }

    /// <summary>Fills the table with a preset; nothing is inverted.</summary>
    private void Dat(int[] duong)
    {
        // A preset needs 16 entries in 0–15.
        for (int n = 0; n < 16; n++) { Duong[n].SelectedIndex = duong[n]; Dao[n].Checked = false; }
    }

    /// <summary>Takes the table when each eprom bit is used exactly once.</summary>
    internal bool Nhan()
    {
        // An empty selection counts as bit 0.
        var duong = Duong.Select(o => Math.Max(0, o.SelectedIndex)).ToArray();
        // Sixteen values in 0–15 with no repeat use every bit exactly once. Two lines set to 1
        // give "Eprom bit 1 is used more than once".
        var trung = duong.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (trung.Count > 0) { _loi.Text = "Eprom bit " + string.Join(", ", trung) + " is used more than once — every bit 0–15 once."; return false; }
        // Built from a copy of the original so its other fields are kept and the original stays
        // unchanged.
        var kq = _goc.BanSao();
        kq.Bat = Bat.Checked;
        kq.Duong = duong;
        kq.Dao = Dao.Select(c => c.Checked).ToArray();
        KetQua = kq;
        return true;
    }
}
