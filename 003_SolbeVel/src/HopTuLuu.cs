/*
 * Builds an autosave prompt: a label and two buttons above a two-column list of unsaved projects
 * and their files. Save all closes the form with DialogResult.OK and Skip with Cancel, also bound
 * to Enter and Escape, so the caller reads the choice from the dialog result.
 */
namespace SolbeVel;

/// <summary>Hỏi trước khi AUTOSAVE: liệt kê các dự án có thay đổi chưa lưu. Nút <b>Save all</b> / <b>Skip</b>.</summary>
internal sealed class HopTuLuu : MiroviaForm {
	/// <summary>Bảng gồm cột Tên dự án + Tệp.</summary>
	internal readonly ListView DsDuAn = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
	/// <summary>Nút lưu tất cả.</summary>
	internal readonly Button NutLuuHet = new() { Text = "&Save all", DialogResult = DialogResult.OK, Height = 26 };
	internal readonly Button NutBoQua = new() { Text = "S&kip", DialogResult = DialogResult.Cancel, Height = 26 };

	/// <summary>
	/// Each tuple in dong becomes one row, TenDuAn under Project and Ten under File; an empty list
	/// gives an empty table.
	/// </summary>
	internal HopTuLuu(IReadOnlyList<(string TenDuAn, string Ten)> dong) {
		Text = "Autosave";
		Font = Ui.Body;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
		ClientSize = new Size(560, 230);
		MinimumSize = new Size(420, 200);
		// The label column takes the remaining width and the button columns size to their content;
		// the list in row 1 spans all three columns.
		var bang = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(12, 10, 12, 10) };
		bang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		bang.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		bang.Controls.Add(new Label { Text = "There are unsaved changes in these project(s):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 6) }, 0, 0);
		bang.Controls.Add(NutLuuHet, 1, 0);
		bang.Controls.Add(NutBoQua, 2, 0);
		DsDuAn.Columns.Add("Project", Ui.Dp(this, 300));
		DsDuAn.Columns.Add("File",    Ui.Dp(this, 180));
		foreach (var (tenDuAn, ten) in dong) {
			DsDuAn.Items.Add(new ListViewItem([tenDuAn, ten]));
		}
		bang.Controls.Add(DsDuAn, 0, 1); bang.SetColumnSpan(DsDuAn, 3);
		Controls.Add(bang);
		AcceptButton = NutLuuHet;
		CancelButton = NutBoQua;
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		// The width is the larger of a DPI-scaled minimum and the measured caption plus 40 scaled
		// pixels, so long captions are not clipped.
		NutLuuHet.Width = Math.Max(Ui.Dp(this, 120), TextRenderer.MeasureText(NutLuuHet.Text, Font).Width + Ui.Dp(this, 40));
		NutBoQua.Width  = Math.Max(Ui.Dp(this, 90),  TextRenderer.MeasureText(NutBoQua.Text, Font).Width + Ui.Dp(this, 40));
	}
}
