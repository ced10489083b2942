using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Project properties: tabs Client, Vehicle, ECU, Engine, Project, Reseller, Communication. The
/// fields of <see cref="ImportProjectProperties.Editable"/> can be edited when the dialog allows
/// it; the others are shown read-only. The import wizard embeds it as its last page.
/// </summary>
internal sealed class HopThuocTinhDuAn : MiroviaForm
{
    internal readonly TabControl The;
    internal readonly Label GhiChuDay;
    internal readonly Button Ok, Huy, TimXe;
    private readonly OlsProject _pr;
    private readonly string _duongDan;
    private readonly Func<OlsThuocTinh, string?>? _luu;
    private readonly Dictionary<string, TextBox> _o = new(StringComparer.Ordinal);

    /// <summary>A copy of the project's properties with the edited fields applied.</summary>
    internal OlsThuocTinh EditedProperties
    {
        get
        {
            var tt = ImportProjectProperties.Copy(_pr.ThuocTinh);
            foreach (var (truong, o) in _o) tt.DatTheoKhoaIni(truong, o.Text ?? "");
            return tt;
        }
    }

    /// <param name="luu">Stores the edited properties; returns null or an error. Null: OK only
    /// closes and the caller reads <see cref="EditedProperties"/>.</param>
    /// <param name="choSua">Whether the editable fields can be changed.</param>
    internal HopThuocTinhDuAn(OlsProject pr, string duongDan, Func<OlsThuocTinh, string?>? luu, bool choSua)
    {
        _pr = pr ?? throw new ArgumentNullException(nameof(pr));
        _duongDan = duongDan ?? ""; _luu = luu;
        var tt = pr.ThuocTinh ?? new OlsThuocTinh();
        Text = "Project properties"; Font = Ui.Body; BackColor = SystemColors.Control;
        MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 560), Ui.Dp(this, 440));
        The = new() { Dock = DockStyle.Fill };
        var trang = new Dictionary<string, TableLayoutPanel>(StringComparer.Ordinal);
        foreach (var ten in new[] { "Client", "Vehicle", "ECU", "Engine", "Project", "Reseller", "Communication" })
        {
            var bang = trang[ten] = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 0, AutoScroll = true, Padding = new Padding(8) };
            bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var p = new TabPage(ten);
            p.Controls.Add(bang);
            The.TabPages.Add(p);
        }
        void Dong(string the, string nhan, string giaTri, string? truong)
        {
            var o = new TextBox { Text = giaTri ?? "", Dock = DockStyle.Fill, ReadOnly = truong == null || !choSua };
            var bang = trang[the];
            bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bang.Controls.Add(new Label { Text = nhan, AutoSize = true, Anchor = AnchorStyles.Left }, 0, bang.RowCount);
            bang.Controls.Add(o, 1, bang.RowCount++);
            if (truong != null) _o[truong] = o;
        }
        // "Engine/Output:PS" is shown as "Output (PS):".
        foreach (var (khoa, truong) in ImportProjectProperties.Editable)
        {
            int g = khoa.IndexOf('/'), h = khoa.LastIndexOf(':');
            string nhan = h < khoa.Length - 1 ? khoa.Substring(g + 1, h - g - 1) + " (" + khoa.Substring(h + 1) + "):" : khoa.Substring(g + 1);
            Dong(khoa.Substring(0, g), nhan, tt.TheoKhoaIni(truong) ?? "", truong);
        }
        string Luc(string ai, DateTime luc) => ai + (luc == default ? "" : (ai.Length > 0 ? ", " : "") + luc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        Dong("ECU", "Checksum:", tt.EcuChecksum, null);
        Dong("Project", "File:", Path.GetFileName(_duongDan), null);
        Dong("Project", "Size:", (pr.Image?.Length ?? 0).ToString("N0", CultureInfo.CurrentCulture) + " bytes", null);
        Dong("Project", "Project type:", tt.ProjectType, null);
        Dong("Project", "Comment:", tt.ProjectComment, null);
        Dong("Project", "Created:", Luc(tt.NguoiTao, tt.TaoLuc), null);
        Dong("Project", "Changed:", Luc(tt.NguoiDaSua, tt.SuaLuc), null);
        Dong("Reseller", "Credits:", tt.ResellerCredits, null);
        // An empty last row takes the spare height, so the rows stay packed at the top.
        foreach (var bang in trang.Values) { bang.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); bang.RowCount++; }
        GhiChuDay = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
            Text = !choSua ? "Read-only." : luu != null ? "OK saves the properties into the project." : "" };
        TimXe = new() { Text = "Find &vehicle…", AutoSize = true, Enabled = choSua };
        Ok = new() { Text = "&OK", Size = new Size(Ui.Dp(this, 80), Ui.Dp(this, 26)) };
        Huy = new() { Text = "&Cancel", Size = Ok.Size, DialogResult = DialogResult.Cancel };
        var day = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4, Padding = new Padding(6) };
        day.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        day.Controls.AddRange([ GhiChuDay, TimXe, Ok, Huy ]);
        Controls.AddRange([ The, day ]);
        AcceptButton = Ok; CancelButton = Huy;
        var tip = new ToolTip();
        Disposed += (_, _) => tip.Dispose();
        tip.SetToolTip(TimXe, "Fills the empty vehicle and engine fields from the most similar project in the project store.");
        TimXe.Click += (_, _) => GhiChuDay.Text = DienXe();
        Ok.Click += (_, _) =>
        {
            string? loi = _luu != null && choSua ? _luu(EditedProperties) : null;
            if (loi != null) { MessageBox.Show(this, loi, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            DialogResult = DialogResult.OK;
        };
    }

    /// <summary>Takes the vehicle and engine fields of the most similar store project into the
    /// empty boxes; returns what was done.</summary>
    internal string DienXe()
    {
        List<(KhoProject.MucKho Muc, SoSanh.KetQuaGiong KQ)> ds;
        var cu = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try { ds = KhoProject.XepTrangSimilar(KhoProject.TimTuongTu(_pr.Image, _duongDan)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "Could not read the project store (" + e.Message + ")."; }
        finally { Cursor.Current = cu; }
        static bool LaXe(string k) => k.StartsWith("Vehicle", StringComparison.Ordinal) || k.StartsWith("Engine", StringComparison.Ordinal);
        foreach (var (m, kq) in ds)
        {
            var xe = (m.ThuocTinh ?? []).Where(x => LaXe(x.Key) && !string.IsNullOrWhiteSpace(x.Value)).ToList();
            if (xe.Count == 0) continue;
            int dien = 0;
            foreach (var (k, v) in xe)
                if (_o.TryGetValue(k, out var o) && string.IsNullOrWhiteSpace(o.Text)) { o.Text = v; dien++; }
            return dien + " field(s) taken from " + m.Ten + " (" + (kq.GiongHet ? "identical" : kq.PhanTramDuLieu + " % similar") + ").";
        }
        return "No similar project with vehicle data in the project store.";
    }
}
