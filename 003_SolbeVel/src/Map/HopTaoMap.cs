using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Create Map: a rectangular area (columns x rows) starting at a given address.
/// Lists the cell shapes whose size divides the selected cell count evenly, plus fixed presets; the last line is chosen by default.
/// </summary>
internal sealed class HopTaoMap : MiroviaForm
{
    /// <summary>
    /// Text on controls that exist but can't work yet.
    /// They show greyed instead of hidden, so the dialog keeps its shape.
    /// </summary>
    internal const string CHUA_CO = "Not available yet in MIROVIA Tune.";
    internal const string CHUA_CO_HO_TRO = "Support map selection is not available yet in MIROVIA Tune — choose another line.";

    internal readonly ListView DanhSach;
    internal readonly TextBox DiaChi;
    internal readonly NumericUpDown Cot, Hang, So;
    internal readonly Button ChepVaoDong, DongY, Huy;
    internal readonly CheckBox KhongHienNua, ChonSauMap;
    /// <summary>Line n of the list → (label, columns, rows); columns 0 = the support-map line, which sets nothing.</summary>
    internal readonly IReadOnlyList<(string nhan, int cot, int hang)> Dong;
    private readonly uint _nen; private readonly long _coAnh; private readonly int _coO;
    private readonly ToolTip _tip;

    /// <summary>Fires with the error message when pressing OK fails; without it a message box is shown.</summary>
    internal Action<string>? BaoThay;

    /// <summary>Start address of the new area, as read from the address box.</summary>
    internal long ViTri { get; private set; }
    /// <summary>Number of columns that the axis keeps.</summary>
    internal int SoCot => (int)Cot.Value;
    internal int SoHang => (int)Hang.Value;

    /// <summary>The list lines: the support line, the 1d shape, every shape whose columns divide the cell count, then the presets.</summary>
    internal static List<(string nhan, int cot, int hang)> CacDong(int soO)
    {
        var d = new List<(string nhan, int cot, int hang)>
        {
            ("Support map selection", 0, 0),
            ("1d: " + soO + "x1", soO, 1),
        };
        var stt = 0;
        // Starts at 2 and stops before soO, so 1xN and Nx1 are left to the 1d line; a prime count
        // adds no Matching lines, and 0 or 1 cells add none either.
        for (var i = 2; i < soO; i++)
        {
            if (soO % i != 0) continue;
            // Row count is the quotient, so columns x rows always equals the selected cell count;
            // e.g. 12 cells give 2x6, 3x4, 4x3, 6x2.
            d.Add(("Matching " + (++stt) + ": " + i + "x" + (soO / i), i, soO / i));
        }
        d.Add(("User 1: " + 10 + "x" + 10, 10, 10));
        d.Add(("User 2: " + 16 + "x" + 16, 16, 16));
        d.Add(("User 3: " + 20 + "x" + 20, 20, 20));
        return d;
    }

    internal HopTaoMap(int soO, long dau, uint nen, long coAnh, int coO)
    {
        Point D(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int l) => new Size(Ui.Dp(this, w), Ui.Dp(this, l));
        Button Xam(string chu, int x, int y, int w, int m, string lyDo)
        {
            var n = new Button { Text = chu, Location = D(x, y), Size = C(w, m), Enabled = false };
            _tip.SetToolTip(n, lyDo);
            return n;
        }

        _tip     = new ToolTip { AutoPopDelay = 15000 };
        _nen     = nen;
        _coAnh   = coAnh;
        // Cell size is clamped to at least 1 so a zero or negative size can't make every map fit.
        _coO     = Math.Max(1, coO);
        Text      = "Create map";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font      = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 465), Ui.Dp(this, 432));

        Dong = CacDong(soO);
        DanhSach = new ListView { Location = D(11, 11), Size = C(443, 231), View = View.Details,
                                  HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        DanhSach.Columns.Add("", Ui.Dp(this, 420));
        foreach (var d in Dong)
            DanhSach.Items.Add(new ListViewItem(d.nhan));
        // The first line is not a selection — grey it, and give the reason on the one that carries it.
        DanhSach.Items[0].ForeColor   = SystemColors.GrayText;
        DanhSach.Items[0].ToolTipText = CHUA_CO_HO_TRO;
        DanhSach.ShowItemToolTips = true;

        var lbl0 = new Label { Text = "Start address:", Location = D(11, 255), AutoSize = true };
        // The box shows the absolute address, base plus offset, in hex; DocDiaChi is given the
        // same base when reading it back.
        DiaChi = new TextBox { Location = D(114, 252), Size = C(60, 20), Text = (nen + dau).ToString("X", CultureInfo.InvariantCulture) };
        var tru = Xam("▴▾", 174, 252, 17, 20, CHUA_CO);
        var toi = Xam("◂▸", 191, 252, 26, 20, CHUA_CO);

        var lbl1 = new Label { Text = "Column x rows:", Location = D(11, 283), AutoSize = true };
        Cot  = new NumericUpDown { Location = D(114, 281), Size = C(62, 20), Minimum = 1, Maximum = 65535 };
        var lbl3 = new Label { Text = "x", Location = D(182, 283), AutoSize = true };
        Hang = new NumericUpDown { Location = D(195, 281), Size = C(59, 20), Minimum = 1, Maximum = 65535 };
        ChepVaoDong = Xam("Copy to selected line", 257, 280, 197, 23, CHUA_CO);

        var lbl4 = new Label { Text = "Number:", Location = D(11, 309), AutoSize = true };
        So = new NumericUpDown { Location = D(114, 309), Size = C(62, 20), Minimum = 1, Maximum = 1, Value = 1, Enabled = false };
        _tip.SetToolTip(So, CHUA_CO);

        KhongHienNua = new CheckBox { Text = "Don't show this dialog again (F12 > Edit)", Location = D(11, 343), AutoSize = true, Enabled = false };
        _tip.SetToolTip(KhongHienNua, CHUA_CO);
        ChonSauMap = new CheckBox { Text = "After creating a map, select the area after it\n(Prevents the previous column number from being restored)", Location = D(11, 362), AutoSize = true, Enabled = false };
        _tip.SetToolTip(ChonSauMap, CHUA_CO);

        DongY = new Button { Text = "&OK", Location = D(11, 398), Size = C(75, 23) };
        Huy   = new Button { Text = "&Cancel", Location = D(90, 398), Size = C(75, 23), DialogResult = DialogResult.Cancel };

        // The dialog closes only when BamOk returns no error; otherwise it stays open with the
        // message already shown.
        DongY.Click += (_, _) => { if (BamOk() == null) DialogResult = DialogResult.OK; };

        Controls.AddRange(new Control[] { DanhSach, lbl0, DiaChi, tru, toi,
                                          lbl1, Cot, lbl3, Hang, ChepVaoDong,
                                          lbl4, So, KhongHienNua, ChonSauMap,
                                          DongY, Huy});
        AcceptButton = DongY; CancelButton = Huy;

        DanhSach.SelectedIndexChanged += (_, _) => TheoDong();
        // The last line is selected by default.
        DanhSach.Items[Dong.Count - 1].Selected = true; DanhSach.Items[Dong.Count - 1].Focused = true;
        TheoDong();
    }

    /// <summary>The currently selected line, -1 if none.</summary>
    internal int DongDangChon
    {
        // Returns the first selected item; MultiSelect is off, so at most one is selected.
        get { for (var i = 0; i < DanhSach.Items.Count; i++) if (DanhSach.Items[i].Selected) return i; return -1; }
    }

    internal void ChonDong(int i)
    {
        // Clears every line first, since selecting one item alone would not drop an earlier
        // selection here.
        foreach (ListViewItem li in DanhSach.Items) li.Selected = false;
        DanhSach.Items[i].Selected = true; DanhSach.Items[i].Focused = true;
        TheoDong();
    }

    /// <summary>Apply the selected line to the column count and row count.</summary>
    private void TheoDong()
    {
        var i = DongDangChon;
        // SelectedIndexChanged also fires while the old item is being deselected, when nothing is
        // selected yet.
        if (i < 0) return;
        var d = Dong[i];
        // The support line carries 0 columns, so it leaves the current column and row values
        // untouched instead of setting them below the NumericUpDown minimum of 1.
        if (d.cot > 0) { Cot.Value = Math.Min(d.cot, Cot.Maximum); Hang.Value = Math.Min(d.hang, Hang.Maximum); }
        // OK is enabled on every line except the support line, which has nothing to create.
        DongY.Enabled = i != 0;
        _tip.SetToolTip(DongY, i == 0 ? CHUA_CO_HO_TRO : null);
    }

    /// <summary>Checks the start address and that the map fits in the image; returns the error message if invalid, otherwise null.</summary>
    internal string? BamOk()
    {
        // Checked again here because BamOk can be called directly, not only through the button.
        if (DongDangChon == 0)
            return Loi(CHUA_CO_HO_TRO);
        var diaChi = (uint)0;
        if (!HopThuocTinhMap.DocDiaChi(DiaChi.Text, _nen, out diaChi))
            return Loi("Start address \"" + DiaChi.Text + "\" is not a hex address inside the project.");
        // The cast applies to SoCot before the multiplications, so the whole product is computed
        // in 64 bits.
        var coAnh  = (long)SoCot * SoHang * _coO;        // The total byte count of the whole map = number of cells * size of 1 cell.
        // Compared as long with the cell-count product widened first, so large column, row and
        // cell-size values can't overflow; e.g. 16 x 16 cells of 2 bytes at 0x100 need 0x100 + 512
        // ≤ image size.
        if (diaChi + coAnh > _coAnh)
            return Loi("A " + SoCot + " x " + SoHang + " map at " + DiaChi.Text.Trim() + " reaches beyond the end of the image.");
        // ViTri is only set after all checks pass, so a failed OK leaves the previous value.
        ViTri = diaChi;
        return null;
    }

    private string Loi(string cau)
    {
        // When BaoThay is set, no message box is shown; the message still comes back to the
        // caller.
        if (BaoThay != null) BaoThay(cau);
        else MessageBox.Show(this, cau, "Create map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return cau;
    }
}
