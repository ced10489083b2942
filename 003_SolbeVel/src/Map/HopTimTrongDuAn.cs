/*
 * Modal WinForms dialog that gathers options for a decimal, hexadecimal or ASCII search across a
 * list of projects, runs the search and lets the user pick one hit. The constructor builds the
 * layout from an optional option set, and the TuyChon property reads the controls back into a new
 * option object. Tim checks those options, runs TimTrongDuAn.Chay behind a progress dialog or
 * directly, stores the result in KetQua and fills the list. MoDong puts the selected row in Chon
 * and sets DialogResult to OK, which closes the modal dialog so the caller can read Chon.
 */
namespace SolbeVel.Map;

using System.Drawing;
using System.Windows.Forms;
using static BeltaNix.App.KhoProject;
using SolbeVel;

internal sealed class HopTimTrongDuAn : MiroviaForm
{
    /// <summary>
    /// These nine radio buttons form three groups (search type, version scope, map scope). Each
    /// group sits in its own container, so WinForms keeps one choice checked per group.
    /// </summary>
    internal readonly RadioButton TheThapPhan, TheThapLuc, TheChu;
    internal readonly RadioButton VOriginal, VTatCa, VTheoMau;
    internal readonly RadioButton NHexdump, NTatCaMap, NTheoMau;
    internal readonly TextBox OTim, MauVersion, MauMap;
    internal readonly CheckBox PhanBietHoa, ChiMapDoi;
    internal readonly ListView DsKetQua;
    internal readonly Label DongTomTat;
    internal readonly Button NutTim, NutMo, NutHuy;

    // Testin pikatoiminnot.
    internal Action<string>? BaoThay;
    /// <summary>
    /// When true, Tim runs the search on the calling thread without the progress dialog, even while
    /// the form is shown.
    /// </summary>
    internal bool ChayDongBo;
    /// <summary>
    /// Projects to search. Never null, because the constructor replaces a null argument with an
    /// empty array.
    /// </summary>
    readonly IReadOnlyList<MucKho> _duAn;

    /// <summary>
    /// Builds a new option object on every read. In each group, if neither of the two explicitly
    /// tested buttons is checked, the first option (decimal, Original or Hexdump) is used as the
    /// fallback.
    /// </summary>
    internal TuyChonTimTrongDuAn TuyChon => new()
    {
        Kieu = TheThapLuc.Checked ? KieuTimDuAn.ThapLuc
             : TheChu.Checked ? KieuTimDuAn.Chu : KieuTimDuAn.ThapPhan,
        Chu = OTim.Text,
        PhanBietHoa = PhanBietHoa.Checked,
        Version = VTatCa.Checked ? PhamViVersionTim.TatCa
                : VTheoMau.Checked ? PhamViVersionTim.TheoMau : PhamViVersionTim.Original,
        MauVersion = MauVersion.Text,
        Noi = NTatCaMap.Checked ? NoiTimDuAn.TatCaMap
            : NTheoMau.Checked ? NoiTimDuAn.TheoMau : NoiTimDuAn.Hexdump,
        MauMap = MauMap.Text,
        ChiMapDoi = ChiMapDoi.Checked,
    };

    /// <summary>
    /// Null until Tim has completed a search. Each later search replaces it.
    /// </summary>
    internal KetQuaTimTrongDuAn? KetQua { get; private set; }

    /// <summary>Avattava kohde.</summary>
    internal DongTimDuAn? Chon { get; private set; }

    /// <summary>
    /// A null tc falls back to default options, and a null duAn falls back to an empty list. In
    /// that case Tim later reports that no project is selected.
    /// </summary>
    internal HopTimTrongDuAn(TuyChonTimTrongDuAn? tc, IReadOnlyList<MucKho>? duAn)
    {
        // Section caption, with a little space above it and less below.
        Label Nhan(string s) => new()
        {
            Text = s,
            AutoSize = true,
            Margin = new Padding(0, Ui.Dp(this, 8), 0, Ui.Dp(this, 2)),
        };
        // Lippupainike: merkitty erottuu värillisenä, tavallinen tummempana reunana.
        RadioButton The(string s, bool v)
        {
            // Pushbutton-style radio button used for the search-type group.
            RadioButton r = new()
            {
                Text = s,
                Checked = v,
                AutoSize = true,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, Ui.Dp(this, 2), 0),
            };
            r.FlatAppearance.CheckedBackColor = Color.FromArgb(0xCC, 0xE4, 0xF7);
            r.FlatAppearance.BorderColor = SystemColors.ControlDark;
            // Keeps the border colour in step with the checked state. The line that follows
            // handles a button created already checked, because setting Checked in the initializer
            // runs before this handler is attached.
            r.CheckedChanged += (_, _) => r.FlatAppearance.BorderColor =
                r.Checked ? Color.FromArgb(0x00, 0x78, 0xD7) : SystemColors.ControlDark;
            if (v) r.FlatAppearance.BorderColor = Color.FromArgb(0x00, 0x78, 0xD7);
            return r;
        }

        // Ordinary radio button for the version and map scope groups.
        RadioButton Chon1(string s, bool v) => new()
        {
            Text = s,
            Checked = v,
            AutoSize = true,
            Margin = new Padding(0, Ui.Dp(this, 2), Ui.Dp(this, 8), Ui.Dp(this, 2)),
        };

        // Two-column grid: the first column sizes to its content and the second takes the
        // remaining width. The "These …" radio and its pattern box share a row this way, while the
        // other rows span both columns.
        TableLayoutPanel Hai()
        {
            TableLayoutPanel t = new()
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        tc ??= new TuyChonTimTrongDuAn();
        _duAn = duAn ?? Array.Empty<MucKho>();
        Text = "Search in projects";
        Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 520), Ui.Dp(this, 600));
        MinimumSize = new Size(Ui.Dp(this, 460), Ui.Dp(this, 520));

        TableLayoutPanel sisalto = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(Ui.Dp(this, 12)),
        };
        sisalto.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        FlowLayoutPanel kentta = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        kentta.Controls.Add(new Label
        {
            Text = "Search for:",
            AutoSize = true,
            Margin = new Padding(0, Ui.Dp(this, 4), Ui.Dp(this, 24), 0),
        });
        TheThapPhan = The("Decimal", tc.Kieu == KieuTimDuAn.ThapPhan);
        TheThapLuc = The("Hexadecimal", tc.Kieu == KieuTimDuAn.ThapLuc);
        TheChu = The("ASCII", tc.Kieu == KieuTimDuAn.Chu);
        kentta.Controls.AddRange(new Control[] { TheThapPhan, TheThapLuc, TheChu });
        sisalto.Controls.Add(kentta);

        OTim = new TextBox
        {
            Text = tc.Chu ?? "",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, Ui.Dp(this, 4), 0, 0),
        };
        sisalto.Controls.Add(OTim);
        PhanBietHoa = new CheckBox { Text = "&Match case", Checked = tc.PhanBietHoa, AutoSize = true };
        sisalto.Controls.Add(PhanBietHoa);

        sisalto.Controls.Add(Nhan("Search in:"));
        var versio = Hai();
        VOriginal = Chon1("&Original", tc.Version == PhamViVersionTim.Original);
        VTatCa = Chon1("&All versions", tc.Version == PhamViVersionTim.TatCa);
        VTheoMau = Chon1("&These versions:", tc.Version == PhamViVersionTim.TheoMau);
        MauVersion = new TextBox
        {
            Text = tc.MauVersion ?? "",
            Dock = DockStyle.Fill,
            PlaceholderText = "CompleteVersionName;*NamePart*",
        };
        versio.Controls.Add(VOriginal);
        versio.SetColumnSpan(VOriginal, 2);
        versio.Controls.Add(VTatCa);
        versio.SetColumnSpan(VTatCa, 2);
        versio.Controls.Add(VTheoMau);
        versio.Controls.Add(MauVersion);
        sisalto.Controls.Add(versio);

        sisalto.Controls.Add(Nhan("and there in:"));
        var map = Hai();
        NHexdump = Chon1("&Hexdump (always BYTE)", tc.Noi == NoiTimDuAn.Hexdump);
        NTatCaMap = Chon1("All ma&ps", tc.Noi == NoiTimDuAn.TatCaMap);
        NTheoMau = Chon1("Th&ese maps:", tc.Noi == NoiTimDuAn.TheoMau);
        MauMap = new TextBox
        {
            Text = tc.MauMap ?? "",
            Dock = DockStyle.Fill,
            PlaceholderText = "CompleteMapName;*NamePart*",
        };
        // Ruutu sisennetään radiopainikkeiden tekstin kohdalle.
        ChiMapDoi = new()
        {
            Text = "Only in &changed maps",
            Checked = tc.ChiMapDoi,
            AutoSize = true,
            Margin = new Padding(Ui.Dp(this, 18), Ui.Dp(this, 2), 0, 0),
        };
        map.Controls.Add(NHexdump);
        map.SetColumnSpan(NHexdump, 2);
        map.Controls.Add(NTatCaMap);
        map.SetColumnSpan(NTatCaMap, 2);
        map.Controls.Add(NTheoMau);
        map.Controls.Add(MauMap);
        map.Controls.Add(ChiMapDoi);
        map.SetColumnSpan(ChiMapDoi, 2);
        sisalto.Controls.Add(map);

        sisalto.Controls.Add(Nhan("Found projects:"));
        DsKetQua = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            // Myös menettäessä fokuksen säilyy näkyvissä mitä valittiin.
            HideSelection = false,
            Margin = new Padding(0),
        };
        // Column widths are passed through Ui.Dp, so they scale with the display.
        DsKetQua.Columns.Add("Project", Ui.Dp(this, 190));
        DsKetQua.Columns.Add("Version", Ui.Dp(this, 100));
        DsKetQua.Columns.Add("Map", Ui.Dp(this, 120));
        DsKetQua.Columns.Add("Address", Ui.Dp(this, 90));
        // Open is enabled only when exactly one row is selected. With MultiSelect off, the count
        // is 0 or 1.
        DsKetQua.SelectedIndexChanged += (_, _) => NutMo.Enabled = DsKetQua.SelectedIndices.Count == 1;
        // ItemActivate, for example a double-click or Enter on a row, opens the row the same way
        // the Open button does.
        DsKetQua.ItemActivate += (_, _) => MoDong();
        sisalto.Controls.Add(DsKetQua);

        // Until the first search, this line shows how many projects will be read. After a search,
        // Tim replaces it with the result summary.
        DongTomTat = new()
        {
            Text = _duAn.Count + " selected project(s). The projects are read for the search, " +
                   "which can take a while.",
            AutoSize = true,
            MaximumSize = new Size(Ui.Dp(this, 600), 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, Ui.Dp(this, 4), 0, 0),
        };
        sisalto.Controls.Add(DongTomTat);

        TableLayoutPanel napit = new()
        {
            AutoSize = true,
            ColumnCount = 4,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, Ui.Dp(this, 8), 0, 0),
        };
        // Column 2 is an empty spacer that takes all free width. Search and Open stay on the left,
        // and Cancel in column 3 is pushed to the right edge.
        for (int i = 0; i < 4; i++)
        {
            napit.ColumnStyles.Add(i == 2
                ? new ColumnStyle(SizeType.Percent, 100)
                : new ColumnStyle(SizeType.AutoSize));
        }
        Size nappiKoko = new(Ui.Dp(this, 80), 0);
        NutTim = new Button { Text = "Search", AutoSize = true, MinimumSize = nappiKoko };
        NutTim.Click += (_, _) => Tim();
        NutMo = new Button { Text = "&Open", AutoSize = true, MinimumSize = nappiKoko, Enabled = false };
        NutMo.Click += (_, _) => MoDong();
        NutHuy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
            AutoSize = true, MinimumSize = nappiKoko };
        napit.Controls.Add(NutTim, 0, 0);
        napit.Controls.Add(NutMo, 1, 0);
        napit.Controls.Add(NutHuy, 3, 0);
        sisalto.Controls.Add(napit);

        // Tulosluettelo vie loput korkeudesta.
        for (int i = 0; i < sisalto.Controls.Count; i++)
        {
            // This runs after every control has been added. In this single-column panel each
            // control takes the next row, so index i is also the row index. Only the result list
            // gets the percentage row, so it grows with the window.
            sisalto.RowStyles.Add(ReferenceEquals(sisalto.Controls[i], DsKetQua)
                ? new RowStyle(SizeType.Percent, 100)
                : new RowStyle(SizeType.AutoSize));
        }
        Controls.Add(sisalto);
        AcceptButton = NutTim;
        CancelButton = NutHuy;

        foreach (RadioButton rb in new[] { TheThapPhan, TheThapLuc, TheChu,
            VOriginal, VTatCa, VTheoMau, NHexdump, NTatCaMap, NTheoMau })
        {
            rb.CheckedChanged += (_, _) => CapNhatXam();
        }
        // Called once here so the enabled states match the preset options before any
        // CheckedChanged event fires.
        CapNhatXam();
    }

    void CapNhatXam()
    {
        // Case sensitivity only applies to ASCII text, and a pattern box is only usable when its
        // "These …" option is chosen. Changed-maps filtering does not apply to the hexdump target.
        PhanBietHoa.Enabled = TheChu.Checked;
        MauVersion.Enabled = VTheoMau.Checked;
        MauMap.Enabled = NTheoMau.Checked;
        ChiMapDoi.Enabled = !NHexdump.Checked;
    }

    internal void Tim()
    {
        TuyChonTimTrongDuAn tc = TuyChon;
        // A non-null string from LyDoChuaTim is the reason the search cannot run. It is shown to
        // the user and nothing is searched.
        if (TimTrongDuAn.LyDoChuaTim(tc) is string asti)
        {
            Bao(asti);
            return;
        }
        if (_duAn.Count == 0)
        {
            Bao("No project is selected.");
            return;
        }

        KetQuaTimTrongDuAn? kq = null;
        // On a visible form, the search runs inside a modal progress dialog. Its callback turns
        // progress into text, for example "3/12   name".
        if (Visible && !ChayDongBo)
        {
            HopDocBanCuu? cho = null;
            cho = new HopDocBanCuu(
                () => kq = TimTrongDuAn.Chay(tc, _duAn,
                    (a, coko, ten) => cho!.DatTrangThai($"{a}/{coko}   {ten}")),
                null,
                "Searching " + _duAn.Count + " project(s)…",
                "Search in projects");
            using (cho)
            {
                cho.ShowDialog(this);
                // An exception captured by the progress dialog is rethrown here with
                // ExceptionDispatchInfo, which keeps its original stack trace.
                if (cho.Loi != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cho.Loi).Throw();
            }
        }
        else
        {
            // Hidden form or synchronous mode: the search runs directly with no progress callback.
            kq = TimTrongDuAn.Chay(tc, _duAn, null);
        }
        KetQua = kq;

        // BeginUpdate and EndUpdate suppress repainting while the list is cleared and refilled.
        // Each item keeps its DongTimDuAn in Tag for MoDong.
        DsKetQua.BeginUpdate();
        DsKetQua.Items.Clear();
        foreach (DongTimDuAn rivi in kq.Dong)
        {
            DsKetQua.Items.Add(new ListViewItem(
                new[] { rivi.ChuDuAn, rivi.TenVersion, rivi.Map, rivi.ChuDiaChi }) { Tag = rivi });
        }
        DsKetQua.EndUpdate();
        // Refilling clears the selection, so Open is disabled again until a row is picked.
        NutMo.Enabled = false;
        // Appends a truncation note when kq.Cat is set, and lists each unread project as "name
        // (error)", joined with commas.
        DongTomTat.Text = kq.TomTat
            + (kq.Cat ? " Only the first 5000 results are listed." : "")
            + (kq.Loi.Count > 0
                ? " Not read: " + string.Join(", ", kq.Loi.Select(l => l.Ten + " (" + l.Loi + ")"))
                : "");
    }

    internal void MoDong()
    {
        // Does nothing unless exactly one row is selected and its Tag holds a DongTimDuAn.
        if (DsKetQua.SelectedItems.Count != 1
            || DsKetQua.SelectedItems[0].Tag is not DongTimDuAn rivi)
        {
            return;
        }
        Chon = rivi;
        DialogResult = DialogResult.OK;
    }

    // Kun BaoThay on asetettu (testissä), ilmoitus ohjataan sille MessageBoxin sijaan.
    void Bao(string s)
    {
        // When BaoThay is set, the message goes only to it and no message box is shown.
        if (BaoThay != null) { BaoThay(s); return; }
        MessageBox.Show(this, s, "Search in projects", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
