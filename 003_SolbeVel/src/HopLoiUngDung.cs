/*
 * Builds an error window that shows the exception's type name and message, then either the path
 * where the log was saved or a note that saving failed. The two buttons close the window with
 * DialogResult.Cancel (Close) or DialogResult.Retry (Report problem…).
 */
namespace SolbeVel;

/// <summary>
/// Hộp báo lỗi ứng dụng: hiện loại và thông điệp lỗi, nơi lưu log (nếu lưu được)
/// và hai nút Close / Report problem….
/// </summary>
internal sealed class HopLoiUngDung : MiroviaForm
{
	internal static Func<HopLoiUngDung, DialogResult>? Thay;

	internal readonly Button BaoCao, Dong;

	internal HopLoiUngDung(Exception ex, string? fileLog)
    {
        Text = "MIROVIA Tune - error";
		ShowInTaskbar = true;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = MaximizeBox = false;
		Font = Ui.Body;
		ClientSize = new Size(600, 300);
		MinimumSize = new Size(400, 240);

		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
		root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// The first row takes all remaining height, so the text box grows with the window while
		// the label and button rows keep their content size.
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

		root.Controls.Add(new TextBox
		{
			ReadOnly = true,
			Multiline = true,
			ScrollBars = ScrollBars.Vertical,
			Dock = DockStyle.Fill,
			Text = $"{ex.GetType().Name}: {ex.Message}"
				 + (fileLog is null
					? "\r\n\r\nThe error log could not be saved. You can still create a problem report."
					: "\r\n\r\nDetails were saved to:\r\n" + fileLog),
		}, 0, 0);

		root.Controls.Add(new Label
		{
			AutoSize = true,
			Dock = DockStyle.Fill,
			Padding = new Padding(0, 8, 0, 8),
			Text = "Report problem opens a preview you can save as a ZIP. Nothing is sent automatically.",
		}, 0, 1);

		// Right-to-left flow puts the first added button (Close) at the far right and Report
		// problem to its left.
		var bam = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
		Dong   = new Button  { Text = "Close",    AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new Size(80, 0) };
		BaoCao = new Button  { Text = "Report problem…", AutoSize = true, DialogResult = DialogResult.Retry, MinimumSize = new Size(140, 0) };
		bam.Controls.Add(Dong);
		bam.Controls.Add(BaoCao);
		root.Controls.Add(bam, 0, 2);

		Controls.Add(root);
		// Enter and Esc both trigger Close, so neither key starts the report path.
		AcceptButton = Dong;
		CancelButton = Dong;
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
    }
}
