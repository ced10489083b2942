using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

// ============================================================================
//  The "Change by edit" box: a data source, an operation and a five box
//  matrix (four corners plus one value for all cells).
//
//  The sums themselves are the static functions at the bottom: M, BonGoc and
//  GiaTri give the value of one cell for the numbers in the boxes.
// ============================================================================
internal sealed class HopDoiTheoSua : MiroviaForm
{
    // Why the "Original Eprom" source cannot be picked.
    internal const string LY_DO_CHUA_DO = "Not available yet — only the three operations from Current data are supported.";

    // Remembered while the program runs, like the other list boxes.
    internal static int NhoPhep;

    // The last accepted matrix, in the order of CacO.
    internal static readonly double[] Nho = new double[5];

    internal readonly RadioButton HienTai, Goc, Cong, PhanTram, TuyetDoi;
    internal readonly TextBox TrenTrai, TrenPhai, TatCa, DuoiTrai, DuoiPhai;
    internal readonly TrackBar[] Truot;   // top left, top right, all, bottom left, bottom right
    internal readonly TrackBar ThuongDo;  // fine .. rough - shown but no effect yet
    internal readonly Button DatLai, Ok, Huy;

    // All five edit boxes, in the order used everywhere: top left, top right,
    // all, bottom left, bottom right
    private TextBox[] CacO => [TrenTrai, TrenPhai, TatCa, DuoiTrai, DuoiPhai];

    internal HopDoiTheoSua()
    {
        var tip = new ToolTip { AutoPopDelay = 20000 };
        // The tooltip is not a child control, so it is disposed together with the form.
        Disposed += (_, _) => tip.Dispose();

        Text = "Change by edit";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        HelpButton = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 350), Ui.Dp(this, 410));

        // ---------------------------------------------------------- data source
        var nhomDs = new GroupBox { Text = "Data source (x):", Location = P(11, 11), Size = S(329, 57) };
        HienTai = new RadioButton { Text = "Current data", Location = P(13, 15), AutoSize = true, Checked = true };
        Goc = new RadioButton
        {
            Text = "Original Eprom (overwriting previous changes)",
            Location = P(13, 34),
            AutoSize = true,
            Enabled = false   // no stored original Eprom to read yet
        };
        tip.SetToolTip(Goc, LY_DO_CHUA_DO);
        nhomDs.Controls.AddRange([HienTai, Goc]);

        // ------------------------------------------------------------ operation
        var nhomPhep = new GroupBox { Text = "Operation f(x):", Location = P(11, 80), Size = S(329, 85) };
        // If NhoPhep is outside 0..2, none of the three is ticked. Phep then reads as addition.
        Cong = new RadioButton { Text = "Addition: f(x)=x+m", Location = P(13, 17), AutoSize = true, Checked = NhoPhep is 0 };
        PhanTram = new RadioButton { Text = "&Percentage: f(x) = x + w%", Location = P(13, 37), AutoSize = true, Checked = NhoPhep is 1 };
        TuyetDoi = new RadioButton { Text = "A&bsolute: f(x) = m", Location = P(13, 59), AutoSize = true, Checked = NhoPhep is 2 };
        nhomPhep.Controls.AddRange([Cong, PhanTram, TuyetDoi]);

        // --------------------------------------------------------------- matrix
        var mt = new GroupBox { Text = "Matrix (m):", Location = P(11, 176), Size = S(329, 189) };
        Label Chu(string chu, int x, int y)
        {
            var la = new Label { Text = chu, Location = P(x, y), AutoSize = true };
            mt.Controls.Add(la);
            return la;
        }
        TextBox O(int x, int y, double v)
        {
            // Invariant culture always writes a '.' decimal point, whatever the Windows locale.
            var o = new TextBox
            {
                Location = P(x, y), Size = S(60, 20),
                Text = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            };
            mt.Controls.Add(o);
            return o;
        }
        TrackBar Tr(int x, int y, int rong)
        {
            var tb = new TrackBar
            {
                Location = P(x, y), Size = S(rong, 18), AutoSize = false,
                TickStyle = TickStyle.None, Minimum = -10, Maximum = 10, Value = 0,
                Enabled = false
            };
            // All sliders are disabled. The boxes are the only input that reaches DocMaTran.
            tip.SetToolTip(tb, "The sliders (and the Scale slider) are not available yet — type the number into the box.");
            mt.Controls.Add(tb);
            return tb;
        }

        Chu("Top left:", 13, 17); Chu("Top right:", 253, 17);
        TrenTrai = O(13, 30, Nho[0]);
        TrenPhai = O(253, 30, Nho[1]);
        Chu("...", 76, 35); Chu("...", 240, 35);
        Chu("All values:", 138, 52);
        TatCa = O(133, 65, Nho[2]);
        Chu("Bottom left:", 13, 91);
        Chu("Bottom right:", 237, 91);
        DuoiTrai = O(13, 104, Nho[3]);
        DuoiPhai = O(253, 104, Nho[4]);
        Chu("...", 76, 110); Chu("...", 240, 110);

        Truot =
        [
            Tr(13, 50, 60), Tr(253, 52, 60), Tr(133, 87, 60),
            Tr(13, 126, 60), Tr(253, 128, 60)
        ];
        Chu("Scale:", 13, 149);
        ThuongDo = Tr(49, 147, 264);
        Chu("fine", 54, 167);
        Chu("rough", 285, 169);

        // --------------------------------------------------------- buttons
        DatLai = new Button { Text = "&Reset", Location = P(264, 366), Size = S(75, 19) };
        DatLai.Click += (_, _) =>
        {
            // Reset uses the same invariant "0.00" text as the starting values.
            foreach (var o in CacO) o.Text = 0d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        };

        Ok = new Button { Text = "&OK", Location = P(11, 374), Size = S(84, 23) };
        Huy = new Button { Text = "&Cancel", Location = P(98, 374), Size = S(84, 23), DialogResult = DialogResult.Cancel };
        // OK closes the box only when all five boxes read as numbers. Otherwise the bad ones are
        // coloured and the box stays open.
        Ok.Click += (_, _) => { if (DocMaTran(out _)) DialogResult = DialogResult.OK; };

        Controls.AddRange([nhomDs, nhomPhep, mt, DatLai, Ok, Huy]);
        AcceptButton = Ok;
        CancelButton = Huy;

        // ----------------------------------------------------------- behaviour
        foreach (var o in CacO)
            o.TextChanged += (_, _) => DocMaTran(out _);         // colour the bad ones as you type

        FormClosed += (_, _) =>
        {
            // Nho and NhoPhep change only on OK with five valid boxes. Cancel or the close box
            // keeps the last accepted matrix and operation.
            if (DialogResult == DialogResult.OK && DocMaTran(out var m))
            {
                Array.Copy(m, Nho, 5);
                NhoPhep = Phep;
            }
        };
    }

    private Point P(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));

    private Size S(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

    // ------------------------------------------------------- reading the screen

    // Which of the three operations is ticked.
    internal int Phep => PhanTram.Checked ? 1 : TuyetDoi.Checked ? 2 : 0;

    internal static string TenPhep(int phep) => phep switch
    {
        1 => "Percentage",
        2 => "Absolute",
        _ => "Addition"
    };

    // Fills m[0..4]. Returns false - and colours the bad boxes - if any of them
    // is not a number.
    internal bool DocMaTran(out double[] m)
    {
        // m is always a new array of five, even when false is returned. On false its contents
        // should not be used.
        m = new double[5];
        var ok = true;
        var cac = CacO;
        for (var i = 0; i < 5; i++)
        {
            var dung = HopDoiTuyetDoi.DocSo(cac[i].Text, out m[i]);
            cac[i].BackColor = MiroviaTheme.InputBackground(dung);
            // The loop does not stop at the first bad box, so every bad box gets coloured, not
            // just the first.
            ok &= dung;
        }
        return ok;
    }

    // ------------------------------------------------- the same sum, per cell

    // The matrix value at one cell.
    internal static double M(double[] mt, int r, int c, int hang, int cot)
    {
        // This is the matrix value alone, without any operation. GiaTri applies the operation.
        return BonGoc(mt, r, c, hang, cot) + mt[2];   // 'all values' added last
    }

    internal static double BonGoc(double[] mt, int r, int c, int hang, int cot)
    {
        // Bilinear blend of the four corners. x and y run from 0 to 1 across the map, so each
        // corner weighs most at its own cell. With 3 rows, row 1 gives x = 0.5. With tl = tr = 0
        // and bl = br = 10, that row gets 5.
        var x = hang > 1 ? (double)r / (hang - 1) : 0d; // 0 top .. 1 bottom
        // A map with one row or one column gets 0 here, so only the top or left corners count
        // along that direction.
        var y = cot > 1 ? (double)c / (cot - 1) : 0d;   // 0 left .. 1 right
        var (tl, tr, bl, br) = (mt[0], mt[1], mt[3], mt[4]);
        return tl * (1 - x) * (1 - y) + tr * (1 - x) * y + bl * x * (1 - y) + br * x * y;
    }

    // One cell's final value under a given operation. phep: 0 add, 1 percentage, 2 absolute.
    internal static double GiaTri(int phep, double x, double[] mt, int r, int c, int hang, int cot)
    {
        var tat = mt[2];
        var bon = BonGoc(mt, r, c, hang, cot);
        return phep switch
        {
            2 => bon + tat,                                              // absolute
            1 => x * ((1 + (bon / 100)) * (1 + tat / 100)),              // percentage
            _ => x + (bon + tat)                                         // addition
        };
    }
}
