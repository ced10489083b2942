namespace SolbeVel.Map;

/// <summary>Hộp <b>Chép map sang map khác trục</b> — cho người dùng <b>xem trước</b> việc viết sẽ
/// đổi những giá trị nào.
///
/// Không tái dựng lược đồ/định dạng số/phát hiện trùng trục ở đây — bên gọi dựng một
/// <see cref="KeHoachChepKhacTruc"/> cho từng chế độ; hộp chỉ vẽ nguyên văn kế hoạch và hỏi
/// chọn chế độ.</summary>
internal sealed class HopChepKhacTruc : MiroviaForm
{
    /// <summary>
    /// Mode codes passed to the plan builder; they must match the numbers documented on the
    /// constructor.
    /// </summary>
    internal const int CHI_DATA = 0, KEM_TRUC = 1, TAI_LAY_MAU = 2;

    internal readonly RadioButton ChiData, KemTruc, TaiLayMau;
    internal readonly ListView BangTruc;
    internal readonly Label TomTat, LyDo, ChuDungChung;
    internal readonly ListBox DungChung;
    internal readonly CheckBox XacNhanDungChung;
    internal readonly Button Ok, Huy;
    /// <summary>
    /// Called once per mode change, and twice more at construction to decide whether resampling is
    /// offered.
    /// </summary>
    private readonly Func<int, KeHoachChepKhacTruc> _lap;

    /// <summary>Kế hoạch hiện đang được vẽ (theo chế độ trong <see cref="ChiData"/>/<see cref="KemTruc"/>)
    /// — ViewModel đọc sau khi bấm Ok để tính từ đúng dữ liệu người dùng đã thấy.</summary>
    internal KeHoachChepKhacTruc KeHoach { get; private set; } = null!;

    /// <param name="chieu">Dòng tóm tắt hướng chép ("9×10 → 16×12") hiện ngay trên xem trước.</param>
    /// <param name="lap">Dựng kế hoạch cho chế độ: 0 chỉ data, 1 data + trục, 2 tải lấy mẫu (xem
    /// <see cref="ChiData"/>/<see cref="KemTruc"/>/<see cref="TaiLayMau"/>).</param>
    internal HopChepKhacTruc(string chieu, Func<int, KeHoachChepKhacTruc> lap)
    {
        _lap = lap;

        Text = "Copy map with axis preview";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        // Cao theo nội dung, không kéo dài theo màn.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var tl = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
        };

        Them(new Label
        {
            Text = chieu, AutoSize = true, MaximumSize = new Size(600, 0),
            Font = new Font(Ui.Body, FontStyle.Bold), Margin = new Padding(3, 0, 3, 6),
        });

        BangTruc = new ListView
        {
            View = View.Details, FullRowSelect = true, GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, Size = new Size(600, 220),
            MultiSelect = false,
        };
        BangTruc.Columns.Add("Axis", 60);
        BangTruc.Columns.Add("Point", 60);
        BangTruc.Columns.Add("Source", 200, HorizontalAlignment.Right);
        BangTruc.Columns.Add("Target", 200, HorizontalAlignment.Right);
        Them(BangTruc);

        TomTat = new Label { AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(3, 6, 3, 6) };
        Them(TomTat);

        var nhom = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0),
        };
        ChiData = new RadioButton { Text = "Data only — the target keeps its own axis values", AutoSize = true, Checked = true };
        KemTruc = new RadioButton { Text = "Data and axis values — the source axis points are written into the target", AutoSize = true };
        // MaximumSize để chữ dài xuống dòng thay vì tràn khỏi hộp.
        TaiLayMau = new RadioButton
        {
            Text = "Resample to the target axes — the source data is interpolated onto the target axis points (axes unchanged)",
            AutoSize = true, MaximumSize = new Size(600, 0),
        };
        nhom.Controls.Add(ChiData);
        nhom.Controls.Add(KemTruc);
        nhom.Controls.Add(TaiLayMau);
        Them(nhom);

        // Tải lấy mẫu chỉ bật khi hai đầu khác trục, hoặc khi chỉ chép data không được mà tải lấy
        // mẫu thì được.
        var keChiData = _lap(CHI_DATA);
        var keTaiLayMau = _lap(TAI_LAY_MAU);
        // Resampling is offered when the axes differ, or as a fallback when a data-only copy is
        // refused but resampling would work.
        TaiLayMau.Enabled = keTaiLayMau.CoTrucKhac || (!keChiData.ChepDuoc && keTaiLayMau.ChepDuoc);
        if (!TaiLayMau.Enabled)
        {
            // The tooltip says why the option is off: either the axes match, or the plan's refusal
            // reasons.
            new ToolTip().SetToolTip(TaiLayMau,
                keTaiLayMau.ChepDuoc
                    ? "The axes are the same on both sides — nothing to resample."
                    : "Resampling is not possible: " + string.Join(" ", keTaiLayMau.LyDoTuChoi));
        }

        ChuDungChung = new Label
        {
            AutoSize = true, MaximumSize = new Size(600, 0),
            Text = "The target axis area is also used by these maps of the connected project — writing the axis changes them too:",
            Margin = new Padding(3, 6, 3, 3),
        };
        Them(ChuDungChung);
        DungChung = new ListBox { Size = new Size(600, 80), IntegralHeight = false };
        Them(DungChung);
        XacNhanDungChung = new CheckBox { Text = "Change the shared axis values anyway", AutoSize = true };
        Them(XacNhanDungChung);

        LyDo = new Label
        {
            AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = Color.Firebrick,
            Margin = new Padding(3, 6, 3, 6),
        };
        Them(LyDo);

        var duoi = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 0),
        };
        Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
        Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 0) };
        duoi.Controls.Add(Huy);
        duoi.Controls.Add(Ok);
        Them(duoi);

        Controls.Add(tl);
        AcceptButton = Ok;
        CancelButton = Huy;

        // CheckedChanged fires on both the radio being cleared and the one being set; rebuilding
        // only on the set one avoids building the plan twice.
        ChiData.CheckedChanged += (_, _) => { if (ChiData.Checked) LapLai(); };
        KemTruc.CheckedChanged += (_, _) => { if (KemTruc.Checked) LapLai(); };
        TaiLayMau.CheckedChanged += (_, _) => { if (TaiLayMau.Checked) LapLai(); };
        XacNhanDungChung.CheckedChanged += (_, _) => CapNhatOk();

        LapLai();

        void Them(Control c)
        {
            tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tl.Controls.Add(c, 0, tl.RowStyles.Count - 1);
        }
    }

    /// <summary>Dựng lại kế hoạch theo chế độ radio đang chọn rồi vẽ lại toàn bộ hộp xem trước —
    /// gọi lại mỗi lần đổi chế độ.</summary>
    internal void LapLai()
    {
        // Resampling takes priority over axis copy; with neither checked the mode falls back to
        // data only.
        KeHoach = _lap(TaiLayMau.Checked ? TAI_LAY_MAU : (KemTruc.Checked ? KEM_TRUC : CHI_DATA));
        var ke = KeHoach;

        BangTruc.BeginUpdate();
        BangTruc.Items.Clear();
        foreach (var truc in new[] { ke.X, ke.Y })
        {
            // An axis outside ROM gets one grey row with its note and no point values.
            if (!truc.TrongRom)
            {
                BangTruc.Items.Add(new ListViewItem(new[] { truc.Ten, "—", truc.GhiChu ?? "", "" })
                { ForeColor = SystemColors.GrayText });
                continue;
            }
            // Source and target can have different lengths; the table uses the longer, and the
            // shorter side's missing points stay blank, e.g. 9 and 16 points give 16 rows.
            var n = Math.Max(truc.Nguon.Length, truc.Dich.Length);
            // Zero-based indexes from DiemKhac; these rows are bold red, while the Point column
            // shows the index plus one.
            var khac = new HashSet<int>(truc.DiemKhac);
            for (var i = 0; i < n; i++)
            {
                var nguon = i < truc.Nguon.Length ? truc.Nguon[i].ToString("G6") : "";
                var dich = i < truc.Dich.Length ? truc.Dich[i].ToString("G6") : "";
                var hang = new ListViewItem(new[] { truc.Ten, (i + 1).ToString(), nguon, dich });
                if (khac.Contains(i))
                {
                    hang.Font = new Font(Ui.Body, FontStyle.Bold);
                    hang.ForeColor = Color.Firebrick;
                }
                BangTruc.Items.Add(hang);
            }
        }
        BangTruc.EndUpdate();

        var tom = new List<string>
        {
            "Cells: " + ke.SoO + (ke.TaiLayMau ? ", changing: " : ", differing: ") + ke.SoOKhac + ".",
        };
        foreach (var truc in new[] { ke.X, ke.Y })
        {
            if (!truc.TrongRom) continue;
            tom.Add("Axis " + truc.Ten + ": " + (!truc.Khac ? "same" : truc.DiemKhac.Length + " point(s) differ") + ".");
        }
        tom.AddRange(ke.GhiChu);
        TomTat.Text = string.Join("  ", tom);

        // Các map khác dùng chung vùng trục sẽ bị ghi theo — chỉ khi chép kèm trục.
        var coDungChung = !ke.KemTruc
            ? new List<(string Nhan, OlsMap Map)>()
            : new[] { ke.X, ke.Y }.Where(t => t.TrongRom && t.Khac)
                .SelectMany(t => t.MapDungChung.Select(x => (Nhan: t.Ten, Map: x))).ToList();
        DungChung.BeginUpdate();
        DungChung.Items.Clear();
        foreach (var (Nhan, Map) in coDungChung)
            DungChung.Items.Add($"axis {Nhan}: \"{Map.Name}\" at 0x{Map.Addr:X}");
        DungChung.EndUpdate();

        var coCanXacNhan = ke.CanXacNhanTrucDungChung;
        DungChung.Visible = ChuDungChung.Visible = XacNhanDungChung.Visible = coCanXacNhan;
        // Clears a confirmation left from an earlier mode, so it cannot carry over into a mode
        // that hides it.
        if (!coCanXacNhan) XacNhanDungChung.Checked = false;

        LyDo.Text = ke.ChepDuoc ? "" : string.Join(Environment.NewLine, ke.LyDoTuChoi);
        LyDo.Visible = !ke.ChepDuoc;
        CapNhatOk();
    }

    private void CapNhatOk()
    {
        var ke = KeHoach;
        // OK needs a copyable plan with at least one write and, when shared axes are affected, the
        // user's explicit confirmation.
        Ok.Enabled = ke != null && ke.ChepDuoc && ke.Ghi.Count > 0
                     && (!ke.CanXacNhanTrucDungChung || XacNhanDungChung.Checked);
    }
}
