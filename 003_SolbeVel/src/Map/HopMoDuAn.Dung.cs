using System.Linq;
using BeltaNix.App;
using MucKho = BeltaNix.App.KhoProject.MucKho;

namespace SolbeVel.Map;

internal sealed partial class HopMoDuAn
{
    /// <summary>
    /// The store list <paramref name="ds"/> of the folder <paramref name="thuMuc"/>; rows that
    /// <paramref name="dangMo"/> reports open are drawn red. With <paramref name="doGiong"/> the
    /// dialog is the similar-projects compare: the two percent columns come first, and a cell that
    /// <paramref name="trungO"/> finds equal to the source is bold.
    /// </summary>
    /// <param name="khach">the client shown on the client button.</param>
    internal HopMoDuAn(IEnumerable<MucKho>? ds, Func<string, bool>? dangMo, string thuMuc, string khach = "Default",
        Func<MucKho, int, SolbeVel.SoSanh.KetQuaGiong?>? doGiong = null, Func<MucKho, string, bool>? trungO = null)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        // A null list gives an empty store, and a null dangMo means nothing is open.
        _tatCa = ds?.ToList() ?? new();
        _hien = new();
        _cacTepChon = new();
        _dangMo = dangMo ?? (_ => false);
        _thuMuc = thuMuc;
        _doGiong = doGiong;
        // With no trungO, no cell is ever bold.
        _trungO = trungO ?? ((_, _) => false);
        // Similarity results are keyed by name without regard to case.
        _giong = new(StringComparer.OrdinalIgnoreCase);
        _oDam = new();
        BayGio = () => DateTime.Now;
        var cau = CauHinh.HienTai;
        _nhoDuAn = cau.MoNhoDuAn;
        LocThayTim = cau.MoLocThayTim;
        // LuuCauHinh stores the compare's widths from the third column on: the percents come first.
        _cot = (CheDoTuongTu ? new[] { (KHOA_PT_PROJECT, "% (Project)"), (KHOA_PT_DU_LIEU, "% (Data area)") } : [])
            .Concat(KhoProject.COT_PROJECT.Select(c => (c.Item1, c.Item2))).ToArray();
        if (CheDoTuongTu)
        {
            // Without a stored sort the compare starts with the highest project percent on top.
            CotSap = cau.TuongTuSapCot < 0 ? 0 : cau.TuongTuSapCot;
            SapGiam = cau.TuongTuSapCot < 0 || cau.TuongTuSapGiam;
        }
        else
        {
            CotSap = cau.MoSapCot;
            SapGiam = cau.MoSapGiam;
            // The remembered project is restored only when remembering is switched on.
            if (_nhoDuAn) DuAnNho = cau.MoDuAnNho;
        }

        Text = CheDoTuongTu ? "Find similar projects" : "Open project";
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(1000, 600); MinimumSize = C(640, 400);
        _tip = new ToolTip();
        _dam = new Font(Font, FontStyle.Bold);
        _kyHieu = new Font("Segoe UI Symbol", Font.Size);
        // Ticks every 500 ms.
        _henDoc = new System.Windows.Forms.Timer { Interval = 500 };
        _henDoc.Tick += KhiHetHenDoc;
        string chuaCo = T("Not available in MIROVIA Tune yet.", "MIROVIA Tune chưa có.");
        Button Xam(string chu, string lyDo)
        {
            var b = Ui.Btn(chu);
            b.Enabled = false;
            _tip.SetToolTip(b, lyDo);
            return b;
        }
        Button NutNho(string chu) => new() { Text = chu, Font = _kyHieu, Size = C(25, 23), UseMnemonic = false };

        // The right-click menu of the list and the client menu.
        MenuDuAn = new ContextMenuStrip();
        MenuMu = new ContextMenuStrip();
        MucTimO = new ToolStripMenuItem();
        MucChepO = new ToolStripMenuItem("Copy cell");
        MucTimTrongDuAn = new ToolStripMenuItem("Search in projects...");
        MucCapNhatDuAn = new ToolStripMenuItem("Update all projects...");
        MucXuatDs = new ToolStripMenuItem("Copy list");
        MucNhapThuMuc = new ToolStripMenuItem("Import directory...");

        // The top bar: client, similarity minimum, the settings and the version bar switch.
        NutMu = Ui.Btn(khach + " ▾", click: MoMenuMu);
        _tip.SetToolTip(NutMu, _thuMuc);
        NutP = NutNho("P");
        NutP.Enabled = false;
        _tip.SetToolTip(NutP, T("Open the project, then use Project ▸ Properties: Project….", "Mở project rồi dùng Project ▸ Properties: Project…."));
        _nhanMin = Ui.Text("Min.");
        ChonMin = Ui.Pick(Enumerable.Range(1, 9).Select(i => i * 10 + "%").ToArray());
        ChonMin.Width = Ui.Dp(this, 60);
        ChonMin.SelectedIndex = HopNhapDuAn.ChiSoMin(KhoProject.MinTuongTu);
        _tip.SetToolTip(ChonMin, T("Minimum similarity (% (Data area)); rows with an equal ECU number stay.", "Độ giống tối thiểu (% (Data area)); dòng trùng số ECU vẫn hiện."));
        _nhanMin.Visible = ChonMin.Visible = CheDoTuongTu;
        ChonMin.SelectedIndexChanged += KhiDoiMin;
        NutThoiGian = Xam("Timeline", chuaCo);
        NutThongKe = Xam("Statistics", chuaCo);
        NutVersions = new CheckBox { Text = "Versions", Appearance = Appearance.Button, AutoSize = true, Checked = true, UseMnemonic = false };
        NutVersions.CheckedChanged += KhiDoiVersions;
        NutCaiDat = Ui.Btn("Options...", click: KhiBamCaiDat);

        // The tabs above the list: all, today, yesterday, purchased, limited and A–Z.
        TheLoc = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, ShowToolTips = true, Margin = new Padding(0) };
        // Tab indexes are 0 All, 1 Today, 2 Yesterday, 3 Purchased, 4 Limited, then 5 + i for
        // letter 'A' + i, so 'C' is tab 7.
        foreach (var ten in new[] { "All", "Today", "Yesterday", "Purchased", "Limited" }
            .Concat(Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString())))
            TheLoc.TabPages.Add(ten);
        // Both tabs share the not-available tooltip.
        TheLoc.TabPages[THE_DA_MUA].ToolTipText = TheLoc.TabPages[THE_GIOI_HAN].ToolTipText = chuaCo;
        // The grey tabs cannot be chosen.
        TheLoc.Selecting += (_, e) => e.Cancel = !TheDung(e.TabPageIndex);
        TheLoc.SelectedIndexChanged += KhiDoiThe;
        TheLoc.DrawItem += VeThe;
        TheLoc.HandleCreated += DatRongTheNho;

        // The list with its two messages inside.
        DsDuAn = new DanhSachKho
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
            OwnerDraw = true, BackColor = NEN_DS, ContextMenuStrip = MenuDuAn, Margin = new Padding(0),
        };
        foreach (var (khoa, nhan) in _cot)
        {
            // Right-aligned columns: the two percents, project size and map count.
            bool phai = khoa is KHOA_PT_PROJECT or KHOA_PT_DU_LIEU or "ProjectSize" or "Maps";
            int rong = khoa is KHOA_PT_PROJECT or KHOA_PT_DU_LIEU ? HopNhapDuAn.RongCotPhanTram(Font, khoa == KHOA_PT_DU_LIEU)
                : Ui.Dp(this, khoa is "ProjectSize" or "Maps" ? 80 : 120);
            DsDuAn.Columns.Add(nhan, rong, phai ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        }
        // The stored widths, as LuuCauHinh writes them.
        int lech = CheDoTuongTu ? 2 : 0;
        var rongNho = cau.MoBeRongCot;
        for (int i = lech; rongNho != null && i < _cot.Length && i - lech < rongNho.Count; i++)
            if (rongNho[i - lech] >= 0) DsDuAn.Columns[i].Width = rongNho[i - lech];
        // The first percent column's width is stored on its own and applied only when positive.
        if (CheDoTuongTu && cau.TuongTuRongPhanTram > 0) DsDuAn.Columns[0].Width = cau.TuongTuRongPhanTram;
        DsDuAn.DrawColumnHeader += VeTieuDe;
        DsDuAn.DrawSubItem += VeO;
        DsDuAn.ColumnClick += KhiBamCot;
        DsDuAn.ColumnWidthChanged += KhiDoiRongCot;
        DsDuAn.SelectedIndexChanged += KhiDoiChon;
        DsDuAn.DoubleClick += KhiBamDoiDong;
        DsDuAn.KeyPress += GoVaoDanhSach;
        DsDuAn.Resize += KhiDoiCo;
        ChuTrong = new NhanNgatTu { Visible = false, BackColor = NEN_DS, ForeColor = Ui.Muted, Padding = new Padding(Ui.Dp(this, 4)) };
        // UseMnemonic is off so an "&" in the text shows as written.
        ChuKhongThay = new Label { Text = CAU_KHONG_THAY, AutoSize = true, Visible = false, Location = D(8, 32), BackColor = NEN_DS, ForeColor = Ui.Muted, UseMnemonic = false };
        _tip.SetToolTip(ChuKhongThay, T("MIROVIA Tune has one client (Default), so all clients are searched already.", "MIROVIA Tune chỉ có một client (Default) nên đã tìm trong mọi client."));
        DsDuAn.Controls.Add(ChuTrong);
        DsDuAn.Controls.Add(ChuKhongThay);

        // The version bar beside the list: the tree and the description of the chosen version.
        ThanhVersion = Ui.Stack(true);
        ThanhVersion.Margin = new Padding(Ui.Dp(this, 4), 0, 0, 0);
        ONhuBang = Ui.Check("Show versions as a table");
        ONhuBang.Enabled = false;
        _tip.SetToolTip(ONhuBang, chuaCo);
        CayVersion = new TreeView { HideSelection = false };
        _tip.SetToolTip(CayVersion, T("Double-click a version to open the project at that version.", "Nhấp đúp một version để mở project ở version đó."));
        CayVersion.AfterSelect += KhiChonVersion;
        CayVersion.NodeMouseDoubleClick += KhiBamVersion;
        MoTaVersion = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        Ui.Row(ThanhVersion, ONhuBang, false);
        Ui.Row(ThanhVersion, CayVersion, true);
        Ui.Row(ThanhVersion, Ui.Text("Description:"), false);
        Ui.Row(ThanhVersion, MoTaVersion, true);
        ThanhVersion.RowStyles[3].Height = 40;
        var giua = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        giua.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        giua.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
        giua.Controls.Add(DsDuAn, 0, 0);
        giua.Controls.Add(ThanhVersion, 1, 0);

        // The search line: "Search:" turns into "All" (clear) while there is text.
        NhanTim = Ui.Text("Search:");
        NutTatCa = Ui.Btn("All", click: KhiXoaTim);
        NutTatCa.Visible = false;
        _tip.SetToolTip(NutTatCa, T("Clears the search and shows all projects of the tab.", "Xóa chữ tìm và hiện mọi project của thẻ."));
        OTim = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = Ui.Dp(this, 320) };
        // A null history gives an empty drop-down.
        OTim.Items.AddRange((cau.MoLichSuTim ?? new()).Cast<object>().ToArray());
        _tip.SetToolTip(OTim, T("All words must be found; -word excludes; a/b or «a or b» accepts either; \"quoted text\" is one word.",
            "Mọi từ phải có; -từ loại ra; a/b hay «a or b» nhận một trong hai; \"chữ trong ngoặc\" là một từ."));
        // Mono's user32 has no text overload of SendMessage: there the grey hint is left out.
        OTim.HandleCreated += (a, e) =>
        {
            try { KhiTaoOTim(a, e); }
            catch (Exception loi) when (loi is EntryPointNotFoundException or DllNotFoundException) { }
        };
        OTim.TextChanged += KhiDoiChuTim;
        NutTamGiac = NutNho("▶");
        _tip.SetToolTip(NutTamGiac, T("Search", "Tìm"));
        NutTamGiac.Click += KhiBamTim;
        OChiCotHien = Ui.Check("Only the columns");
        _tip.SetToolTip(OChiCotHien, T("Searches only the columns, not the file name and the imported file's name.", "Chỉ tìm trong các cột, không tìm tên file và tên file đã nhập."));
        OChiCotHien.CheckedChanged += KhiBamTim;
        OTuCapNhat = Ui.Check("Auto update", true);
        _tip.SetToolTip(OTuCapNhat, T("Reads the list again when a file of the project store changes.", "Đọc lại danh sách khi một file của kho project thay đổi."));
        OTuCapNhat.CheckedChanged += KhiDoiTuCapNhat;
        ChuTrangThai = Ui.Text("", Ui.Muted);
        ChuTrangThai.Visible = false;

        NutOK = Ui.Btn("OK", Ui.Look.Primary, KhiBamOK);
        NutOK.Enabled = false;
        NutHuy = Ui.Btn("Cancel");
        NutHuy.DialogResult = DialogResult.Cancel;
        AcceptButton = NutOK; CancelButton = NutHuy;

        FlowLayoutPanel Dong(params Control[] cac)
        {
            var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            f.Controls.AddRange(cac);
            return f;
        }
        TableLayoutPanel HaiBen(Control trai, Control phai)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.Controls.Add(trai, 0, 0);
            t.Controls.Add(phai, 1, 0);
            return t;
        }
        var goc = Ui.Stack(true);
        goc.Padding = new Padding(Ui.Dp(this, 8));
        Ui.Row(goc, HaiBen(Dong(NutMu, NutP), Dong(_nhanMin, ChonMin, NutThoiGian, NutThongKe, NutVersions, NutCaiDat)), false);
        Ui.Row(goc, TheLoc, false);
        // The tab row holds only the tab strip; the list sits below it, so the row gets a fixed 24
        // dp.
        goc.RowStyles[1] = new RowStyle(SizeType.Absolute, Ui.Dp(this, 24));
        Ui.Row(goc, giua, true);
        Ui.Row(goc, ChuTrangThai, false);
        Ui.Row(goc, HaiBen(Dong(NhanTim, NutTatCa, OTim, NutTamGiac, OChiCotHien, OTuCapNhat), Dong(NutOK, NutHuy)), false);
        Controls.Add(goc);

        // The menus, the version bar and NapLai come after every control exists, because they fill
        // and size the controls built above.
        DungMenuDuAn();
        DungMenuMu();
        FormClosed += KhiDongMenu;
        DatThanhVersion();
        NapLai();
        // The list takes focus first, so typing goes to GoVaoDanhSach.
        ActiveControl = DsDuAn;
        UiLanguage.ApplyDialog(this);
    }

    protected override bool CoGianVuaMan => true;
}
