namespace SolbeVel;

/// <summary>
/// Hộp "Create selection": tạo một vùng chọn kiểu <see cref="KieuChon"/> từ 2 địa chỉ.
/// Nút "from hexdump cursor" đổ địa chỉ con trỏ vào combo; cờ
/// <em>CongConTro</em> coi hai địa chỉ là độ lệch cộng vào con trỏ hexdump.
/// </summary>
internal sealed class KhungTaoVungChon : MiroviaForm
{
	internal readonly ComboBox Tu, Den, Kieu;
	internal readonly Button TuConTro, DenConTro, ApDung, Dong;
	internal readonly CheckBox CongConTro;

	/// <summary>Trả văn bản địa chỉ con trỏ hexdump đang hoạt động — chủ hộp
	/// đổ vào combo.</summary>
	internal Func<string>? LayConTro;
	internal Action? BamApDung, BamDong;

	/// <summary>
	/// SelectedIndex is -1 when nothing is chosen, so it is clamped to the first mode.
	/// </summary>
	internal KieuChon KieuChon => (KieuChon)Math.Max(0, Kieu.SelectedIndex);

	/// <summary>
	/// The order must match the KieuChon values, because the index is cast straight to that enum.
	/// </summary>
	internal static readonly string[] TEN_KIEU = ["Consecutive", "Rectangle", "Columns", "Rows"];

	internal KhungTaoVungChon()
    {
		Point D(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
		Size C(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

        Text = "Create selection";
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		Font = Ui.Body;
		BackColor = SystemColors.Control;

		// tooltip gắn vào checkbox, huỷ cùng hộp
		var tip = new ToolTip { AutoPopDelay = 20000 };
		// The tooltip is not a child control, so it has to be disposed by hand when the form is
		// disposed.
		Disposed += (_, _) => tip.Dispose();

		Control Nhan(string ch, int x, int y) => new Label
		{
			Text = ch,
			AutoSize = true,
			Location = D(x, y),
		};

		const int NUT_W = 117;
		// The button is at least 117 logical px wide, and wider if the caption plus 16 px padding
		// needs it at the current font and DPI.
		int rongFrom = Math.Max(Ui.Dp(this,NUT_W),
			TextRenderer.MeasureText("from hexdump cursor", Font).Width + Ui.Dp(this,16));
		// The total width follows the button width, so Close and the mode combo stay aligned with
		// it.
		int rong = Ui.Dp(this,208) + rongFrom;
		ClientSize = new Size(rong + Ui.Dp(this,15), Ui.Dp(this,168));

		Tu = new ComboBox { Location = D(109, 27), Width = Ui.Dp(this,95), DropDownStyle = ComboBoxStyle.DropDown };
		Den = new ComboBox { Location = D(109, 52), Width = Ui.Dp(this,95), DropDownStyle = ComboBoxStyle.DropDown };
		TuConTro = new Button { Text = "from hexdump cursor", Location = D(208, 26), Size = new Size(rongFrom, Ui.Dp(this,23)) };
		DenConTro = new Button { Text = "from hexdump cursor", Location = D(208, 50), Size = new Size(rongFrom, Ui.Dp(this,23)) };
		// Without a LayConTro provider these buttons do nothing.
		TuConTro.Click += (_, _) => { if (LayConTro != null) Tu.Text = LayConTro(); };
		DenConTro.Click += (_, _) => { if (LayConTro != null) Den.Text = LayConTro(); };

		CongConTro = new CheckBox
		{
			Text = "+ hexdump cursor",
			AutoSize = true,
			Location = D(18, 76),
		};
		tip.SetToolTip(CongConTro, "The two address fields are offsets (hex) added to the hexdump cursor — to create many similar selections.");

		// The mode combo spans from x = 109 to 3 px short of the right edge.
		Kieu = new ComboBox { Location = D(109, 96), Width = rong-Ui.Dp(this,109)-Ui.Dp(this,3), DropDownStyle = ComboBoxStyle.DropDownList };
		Kieu.Items.AddRange(TEN_KIEU);
		Kieu.SelectedIndex = 0;

		ApDung = new Button { Text = "&Apply", Location = D(18, 127), Size = C(75,23) };
		Dong = new Button { Text = "&Close", Location = new Point(rong - Ui.Dp(this,3) - Ui.Dp(this,75), Ui.Dp(this,127)), Size = C(75,23) };
		ApDung.Click += (_, _) => BamApDung?.Invoke();
		Dong.Click += (_, _) => BamDong?.Invoke();

		Controls.AddRange(new Control[]
		{
			Nhan("Create selection by addresses....", 18, 10),
			Nhan("...from...", 18, 30), Tu, TuConTro, Nhan("...to..."   , 18, 55), Den, DenConTro, CongConTro,
			Nhan("...and the mode", 18, 100), Kieu, ApDung, Dong
		});
		// Enter triggers Apply.
		AcceptButton = ApDung;
	}

	/// <summary>Nạp lại hai combo địa chỉ, kiểu chọn và cờ cộng con trỏ.</summary>
	internal void NapLai(IEnumerable<string> tu, IEnumerable<string> den, KieuChon kieu, bool congConTro)
	{
		void Nap(ComboBox o, IEnumerable<string> ds)
		{
			o.BeginUpdate();
			o.Items.Clear();
			// A null list is treated as empty.
			foreach (string s in ds ?? [])
				o.Items.Add(s);
			o.EndUpdate();
			// After reloading, the combo shows the first entry, or empty text when there is none.
			o.Text = o.Items.Count > 0 ? (string)o.Items[0]! : "";
		}
		Nap(Tu, tu);
		Nap(Den, den);
		// kieu must lie within the TEN_KIEU range, or setting the index throws.
		Kieu.SelectedIndex = (int)kieu;
		CongConTro.Checked = congConTro;
	}
}
