/*
 * Lets the user define which maps to select: the dialog opens from an earlier LuaChonMapDieuKien,
 * and the result is read back through LuaChon as a new object. Only the "All maps" branch can be
 * used. Comparing with a connected project and the value-range checks are created disabled, with
 * tooltips. The changed/unchanged checkboxes depend on coGoc three times: in the initial state, in
 * CapNhat and in LuaChon. CapNhat runs once at the end of the constructor and again whenever TatCa
 * changes, keeping the scope and change controls, and OK, enabled only while "All maps" is
 * checked.
 */
namespace SolbeVel.Map;

/// <summary>What one pick selects - also how the next pick starts out.</summary>
internal sealed class LuaChonMapDieuKien
{
    /// <summary>
    /// TatCa false reopens the dialog with the disabled compare option checked instead of "All
    /// maps".
    /// </summary>
    public bool TatCa;      // all maps
    public bool ThuMuc;     // in the folder (else in the project)
    public bool CoDoi;      // has values changed (needs an original version)
    /// <summary>
    /// CoDoi and KhongDoi are independent, so both can be true. LuaChon stores both as false when
    /// there is no original version.
    /// </summary>
    public bool KhongDoi;   // otherwise (needs an original version)

    /// <summary>
    /// The fields are all bools, so the memberwise copy can be changed without affecting the
    /// source.
    /// </summary>
    public LuaChonMapDieuKien Sao() => (LuaChonMapDieuKien)MemberwiseClone();
}

/// <summary>Create map selection.</summary>
internal sealed class HopChonMapDieuKien : MiroviaForm
{
    /// <summary>
    /// TatCa and SoNoi share the panel toan, so they exclude each other. TrongDuAn and TrongThuMuc
    /// share the panel pham.
    /// </summary>
    internal readonly RadioButton TatCa = null!, SoNoi = null!, TrongDuAn = null!, TrongThuMuc = null!;
    internal readonly RadioButton TheoTen = null!, TheoId = null!, TheoDiaChi = null!;
    internal readonly RadioButton ThieuBenKia = null!, KhacGiaTri = null!;
    internal readonly CheckBox CoDoi = null!, KhongDoi = null!, VuotDai = null!, KhoaGioiHan = null!;
    internal readonly Button Ok = null!, Huy = null!;

    private const string ChuaVuotDai = "Not available yet: selecting maps whose values exceed the value range.";
    private const string ChuaSoNoi = "Not available yet: comparing with the connected project.";

    /// <summary>Shown only when current project has no original version.</summary>
    private const string KhongGoc =
        "This project has no Original version — changed values cannot be determined.";

    private readonly bool _coGoc;

    /// <summary>
    /// Each read builds a new object. For example, with an original version, "All maps", "in the
    /// folder" and only CoDoi checked, the result is TatCa=true, ThuMuc=true, CoDoi=true,
    /// KhongDoi=false.
    /// </summary>
    internal LuaChonMapDieuKien LuaChon => new()
    {
        TatCa = TatCa.Checked, ThuMuc = TrongThuMuc.Checked,
        CoDoi = _coGoc && CoDoi.Checked, KhongDoi = _coGoc && KhongDoi.Checked,
    };

    internal HopChonMapDieuKien(LuaChonMapDieuKien nho, bool coGoc)
    {
        _coGoc = coGoc;
        Text = "Create map selection";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        TableLayoutPanel tl = new()
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, Dock = DockStyle.Fill, Padding = new Padding(10),
        };
        // thut is the left margin; sub-groups use 24 to indent under their parent option.
        FlowLayoutPanel Nhom(int thut) => new()
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(thut, 0, 0, 0),
        };

        FlowLayoutPanel toan = Nhom(0);
        TatCa = new RadioButton
        {
            Text = "All maps", AutoSize = true,
            Checked = nho.TatCa,
        };
        FlowLayoutPanel toanCon = Nhom(24); //All maps: sub group
        FlowLayoutPanel pham = Nhom(0);
        TrongDuAn = new RadioButton
        {
            Text = "in the project", AutoSize = true,
            Checked = !nho.ThuMuc,
        };
        TrongThuMuc = new RadioButton
        {
            Text = "in the folder", AutoSize = true,
            Checked = nho.ThuMuc,
        };
        pham.Controls.Add(TrongDuAn); pham.Controls.Add(TrongThuMuc);

        CoDoi = new CheckBox
        {
            Text = "that have changed values", AutoSize = true,
            Checked = coGoc && nho.CoDoi,
        };
        KhongDoi = new CheckBox
        {
            Text = "that don't have changed values", AutoSize = true,
            Checked = coGoc && nho.KhongDoi,
        };
        VuotDai = new CheckBox { Text = "where values exceed the value range", AutoSize = true, Enabled = false };
        KhoaGioiHan = new CheckBox
        {
            Text = "and limiting (lock icon) is turned on", AutoSize = true,
            Enabled = false, Margin = new Padding(24, 3, 3, 3),
        };

        toanCon.Controls.Add(pham);
        toanCon.Controls.Add(CoDoi); toanCon.Controls.Add(KhongDoi);
        toanCon.Controls.Add(VuotDai); toanCon.Controls.Add(KhoaGioiHan);
        SoNoi = new RadioButton
        {
            Text = "Compare with connected project by:", AutoSize = true,
            Checked = !nho.TatCa,
            Enabled = false, Margin = new Padding(3, 10, 3, 3),
        };
        FlowLayoutPanel theoCon = Nhom(24);
        FlowLayoutPanel dua = Nhom(0);
        TheoTen = new RadioButton { Text = "Map name", AutoSize = true, Checked = true, Enabled = false };
        TheoId = new RadioButton { Text = "Map id", AutoSize = true, Enabled = false };
        TheoDiaChi = new RadioButton { Text = "Map address", AutoSize = true, Enabled = false };
        dua.Controls.Add(TheoTen); dua.Controls.Add(TheoId); dua.Controls.Add(TheoDiaChi);
        FlowLayoutPanel titlu = Nhom(0);
        ThieuBenKia = new RadioButton
        {
            Text = "missing in the other project", AutoSize = true,
            Checked = true,
            Enabled = false,
        };
        KhacGiaTri = new RadioButton
        {
            Text = "also in the other project, but have different values", AutoSize = true, Enabled = false,
        };
        titlu.Controls.Add(ThieuBenKia); titlu.Controls.Add(KhacGiaTri);

        theoCon.Controls.Add(dua);
        theoCon.Controls.Add(new Label
        {
            Text = "and select maps that are:", AutoSize = true, Enabled = false, Margin = new Padding(3, 6, 3, 0),
        });
        theoCon.Controls.Add(titlu);

        toan.Controls.Add(TatCa); toan.Controls.Add(toanCon);
        toan.Controls.Add(SoNoi); toan.Controls.Add(theoCon);
        // Them adds an auto-size row and places the control in it at index RowStyles.Count - 1, so
        // toan lands in row 0 and nut in row 1.
        Them(toan, ref tl);

        ToolTip tip = new();
        foreach (Control c in new Control[] { VuotDai, KhoaGioiHan })
        {
            tip.SetToolTip(c, ChuaVuotDai);
        }
        foreach (Control c in new Control[] { SoNoi, TheoTen, TheoId, TheoDiaChi, ThieuBenKia, KhacGiaTri })
        {
            tip.SetToolTip(c, ChuaSoNoi);
        }
        // This tooltip explains why CoDoi and KhongDoi stay disabled, since CapNhat only enables
        // them when _coGoc is true.
        if (!coGoc)
        {
            foreach (Control c in new Control[] { CoDoi, KhongDoi })
            {
                tip.SetToolTip(c, KhongGoc);
            }
        }

        FlowLayoutPanel nut = new()
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 12, 0, 0),
        };
        Ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK, MinimumSize = new(75, 0) };
        Huy = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new(75, 0) };
        nut.Controls.Add(Ok); nut.Controls.Add(Huy);
        Them(nut, ref tl);

        Controls.Add(tl);
        AcceptButton = Ok; CancelButton = Huy;
        // Unchecking TatCa also raises CheckedChanged, so this one handler covers both directions.
        TatCa.CheckedChanged += (_, _) => CapNhat();
        // This first call makes the enabled states match the remembered choice before the dialog
        // is shown.
        CapNhat();
    }

    private static void Them(Control c, ref TableLayoutPanel tl)
    {
        tl.RowStyles.Add(new RowStyle());
        tl.Controls.Add(c, 0, tl.RowStyles.Count - 1);
    }

    private void CapNhat()
    {
        foreach (Control c in new Control[] { TrongDuAn, TrongThuMuc })
        {
            c.Enabled = TatCa.Checked;
        }
        CoDoi.Enabled = KhongDoi.Enabled = TatCa.Checked && _coGoc;
        // OK stays enabled only while "All maps" is checked, so the dialog can return OK only for
        // that branch.
        Ok.Enabled = TatCa.Checked;
    }
}
