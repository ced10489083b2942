using System.Windows.Forms;
using Ui = SolbeVel.Ui;
using SolbeVel.DinhDang;
using SolbeVel;

namespace SolbeVel.Map;

/// <summary>
/// Bảng các element của dự án. Các nút Add, Copy, Paste, Delete, Delete all vẫn hiện nhưng bị khóa,
/// vì thao tác ghi chưa được kiểm chứng — file gốc trên đĩa không bị chạm tới.
/// </summary>
internal sealed class BangElement : MiroviaForm
{
    internal readonly System.Windows.Forms.ListView Bang;

    internal static readonly string[] Cot =
    {
        "Type", "From", "To", "Size", "Use", "Display offset", "Valid", "Cpu offset", "To (CPU)", "Comment",
    };

    internal BangElement(IReadOnlyList<Element> ds)
    {
        Text = "Multiple elements in the project";
        BackColor = Ui.Surface;
        Font = Ui.Body;

        Bang = new System.Windows.Forms.ListView
        {
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable,
            Dock = DockStyle.Fill,
        };
        // Widths line up with Cot by index; both arrays must keep the same length and order.
        int[] rong = { 90, 70, 70, 70, 50, 100, 45, 90, 90, 90 };
        for (int c = 0; c < Cot.Length; c++)
        {
            // Text columns (Type, Use, Valid, Comment) are left-aligned; the numeric hex columns
            // are right-aligned.
            Bang.Columns.Add(Cot[c], Ui.Dp(this, rong[c]),
                c is 0 or 4 or 6 or 9 ? HorizontalAlignment.Left : HorizontalAlignment.Right);
        }
        foreach (Element e in ds)
        {
            Bang.Items.Add(new ListViewItem(Dong(e)));
        }

        FlowLayoutPanel nut = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        foreach (string g in new[] { "Add", "Copy", "Paste", "Delete", "Delete all" })
        {
            System.Windows.Forms.Button b = Ui.Btn(g, Ui.Look.Normal);
            b.Enabled = false;                 // vẽ và bố cục y hệt, không phản ứng — xem ghi chú ở đầu lớp.
            // A new ToolTip is created for each button and none is disposed here.
            new ToolTip().SetToolTip(b, "This write operation has no test against an independent source yet, so it is still locked. The original file on disk is not touched.");
            nut.Controls.Add(b);
        }

        Controls.Add(Bang);
        Controls.Add(nut);
    }

    internal static string[] Dong(Element e)
    {
        // A CpuOffset of uint.MaxValue means no mapping and fills both CPU columns; for MaUse -103
        // or -104 only the "Cpu offset" start shows "-".
        return new[]
        {
            e.Hardware ? "Hardware" : "- Virtual",
            HexNhom(e.From), HexNhom(e.To), HexNhom(e.Size), e.Use,
            HexNhom(e.DisplayOffset), e.Valid ? "Yes" : "No",
            e.CpuOffset == uint.MaxValue ? "NOMAPPING" : (e.MaUse == -103 || e.MaUse == -104) ? "-" : HexNhom(e.CpuOffset),
            e.CpuOffset == uint.MaxValue ? "NOMAPPING" : HexNhom(e.CpuOffset + e.Size - 1),
            "",
        };
    }

    /// <summary>Hex hoa, nhóm 4 chữ số tính từ phải sang trái, ngăn bằng dấu phẩy: 0x288FFBB → "288,FFBB", 0xFFFFBF → "FF,FFBF". Nhóm đầu không được đệm.</summary>
    internal static string HexNhom(long v)
    {
        string h = v.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
        System.Text.StringBuilder sb = new();
        for (int i = 0; i < h.Length; i++)
        {
            // A comma goes in wherever the remaining digit count is a multiple of 4, so grouping
            // counts from the right: "288FFBB" has 7 digits and gets a comma before index 3.
            if (i > 0 && (h.Length - i) % 4 == 0)
            {
                sb.Append(',');
            }
            sb.Append(h[i]);
        }
        return sb.ToString();
    }
}
