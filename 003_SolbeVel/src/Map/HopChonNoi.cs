using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// View ▸ Connect windows: choose the open project to connect with, how the offset between the two
/// is found, and the comparison reference set on each side. OK finds the offset first; when no
/// matching area is found the dialog stays open. The choices are remembered in the configuration
/// (Shift+Connect reuses them without the dialog).
/// </summary>
internal sealed class HopChonNoi : MiroviaForm
{
    /// <summary>One side of a connection: Khoa is the open project, the rest describes it.</summary>
    internal sealed class MucNoi
    {
        internal readonly object? Khoa;
        internal readonly string Ten, Version;
        internal readonly bool CoVersionTruoc, CoCha;
        /// <param name="thongTin">Title line, open version, whether a previous version and a
        /// parent version exist.</param>
        internal MucNoi(object? khoa, (string Ten, string Version, bool CoVersionTruoc, bool CoCha) thongTin)
        {
            Khoa = khoa;
            (Ten, Version, CoVersionTruoc, CoCha) = thongTin;
            Ten ??= ""; Version ??= "";
        }
    }

    internal readonly ListBox Ds;
    internal readonly RadioButton[] Cach;
    internal readonly TextBox OTruoc, OSau;
    internal readonly ComboBox MocTrai, MocPhai;
    internal readonly Button DongY, Huy;
    private readonly MucNoi _goc;
    private readonly List<MucNoi> _doiTac;
    private readonly Func<MucNoi, int, long?> _tinhOffset;
    private readonly Action _baoKhongThay;
    private static readonly string[] TenMoc = [ "Original", "Previous version", "Parent version" ];

    internal MucNoi? DangChon => Ds.SelectedIndex >= 0 ? _doiTac[Ds.SelectedIndex] : null;
    /// <summary>0 no offset, 1 search the area around the cursor, 2 line up the cursors, 3 line up the top rows.</summary>
    internal int CachChon => Math.Max(0, Array.FindIndex(Cach, r => r.Checked));
    /// <summary>The offset found on OK.</summary>
    internal long? Offset { get; private set; }
    /// <summary>Reference of each side: 0 Original, 1 previous version, 2 parent version.</summary>
    internal int SoTrai => MocChon(MocTrai, _goc);
    internal int SoPhai => DangChon is { } m ? MocChon(MocPhai, m) : 0;

    internal HopChonNoi(MucNoi goc, IEnumerable<MucNoi> doiTac, Func<MucNoi, bool> laGanNhat,
        Func<MucNoi, int, long?> tinhOffset, Action baoKhongThay)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        _goc = goc; _doiTac = doiTac.ToList(); _tinhOffset = tinhOffset; _baoKhongThay = baoKhongThay;
        var cau = CauHinh.HienTai;
        Text = "Connect windows"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(520, 420);
        var trai = new Label { Text = "Left: " + goc.Ten, Location = D(12, 12), Size = C(496, 16), AutoEllipsis = true };
        Ds = new() { Location = D(12, 52), Size = C(496, 110), IntegralHeight = false };
        Ds.Items.AddRange(_doiTac.Select(m => (object)(m.Ten + (laGanNhat(m) ? "   — last connected" : ""))).ToArray());
        var hop = new GroupBox { Text = "Offset", Location = D(12, 172), Size = C(496, 128) };
        string[] tenCach = [ "&None (0)", "Search the &area around the cursor", "Line up the two &cursors", "Line up the &top rows" ];
        Cach = tenCach.Select((t, i) => new RadioButton { Text = t, Location = D(12, 20 + 24 * i), AutoSize = true }).ToArray();
        Cach[cau.NoiCachOffset is >= 0 and <= 3 ? cau.NoiCachOffset : 1].Checked = true;
        OTruoc = new() { Text = cau.NoiByteTruoc.ToString(CultureInfo.InvariantCulture), Location = D(350, 42), Size = C(45, 23) };
        OSau = new() { Text = cau.NoiByteSau.ToString(CultureInfo.InvariantCulture), Location = D(440, 42), Size = C(45, 23) };
        hop.Controls.AddRange([ .. Cach, new Label { Text = "bytes before:", Location = D(270, 46), AutoSize = true }, OTruoc,
            new Label { Text = "after:", Location = D(402, 46), AutoSize = true }, OSau ]);
        MocTrai = new() { Location = D(150, 312), Size = C(200, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        MocPhai = new() { Location = D(150, 342), Size = C(200, 23), DropDownStyle = ComboBoxStyle.DropDownList };
        DongY = new() { Text = "&OK", Location = D(352, 384), Size = C(75, 24) };
        Huy = new() { Text = "&Cancel", Location = D(433, 384), Size = C(75, 24), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ trai, new Label { Text = "Connect with:", Location = D(12, 34), AutoSize = true }, Ds, hop,
            new Label { Text = "Reference left:", Location = D(12, 316), AutoSize = true }, MocTrai,
            new Label { Text = "Reference right:", Location = D(12, 346), AutoSize = true }, MocPhai, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
        NapMoc(MocTrai, goc, cau.NoiSoTrai);
        // The right reference follows each partner; a choice made by the user is kept across partners.
        int soPhai = cau.NoiSoPhai;
        MocPhai.SelectionChangeCommitted += (_, _) => soPhai = SoPhai;
        Ds.SelectedIndexChanged += (_, _) => { if (DangChon is { } m) NapMoc(MocPhai, m, soPhai); CapNhat(); };
        foreach (var r in Cach) r.CheckedChanged += (_, _) => CapNhat();
        Ds.SelectedIndex = _doiTac.FindIndex(m => laGanNhat(m)) is var k and >= 0 ? k : _doiTac.Count > 0 ? 0 : -1;
        DongY.Click += (_, _) => BamOk();
        CapNhat();
    }

    // Only the references the side has are offered; the item text carries the side's version.
    private static void NapMoc(ComboBox o, MucNoi m, int chon)
    {
        o.Items.Clear();
        o.Items.Add(TenMoc[0]);
        if (m.CoVersionTruoc) o.Items.Add(TenMoc[1] + " (before " + m.Version + ")");
        if (m.CoCha) o.Items.Add(TenMoc[2] + " (of " + m.Version + ")");
        o.SelectedIndex = Math.Max(0, Enumerable.Range(0, o.Items.Count).FirstOrDefault(i => MocChon(o, m, i) == chon));
    }

    private static int MocChon(ComboBox o, MucNoi m) => MocChon(o, m, o.SelectedIndex);
    private static int MocChon(ComboBox o, MucNoi m, int i) => i <= 0 ? 0 : i == 1 && m.CoVersionTruoc ? 1 : 2;

    private void CapNhat()
    {
        OTruoc.Enabled = OSau.Enabled = CachChon == 1;
        MocPhai.Enabled = DongY.Enabled = DangChon != null;
    }

    /// <summary>Finds the offset; on success remembers the choices and closes with OK.</summary>
    internal void BamOk()
    {
        if (DangChon is not { } m) return;
        Offset = _tinhOffset(m, CachChon);
        if (Offset == null) { _baoKhongThay(); return; }
        int.TryParse(OTruoc.Text.Trim(), out int truoc);
        int.TryParse(OSau.Text.Trim(), out int sau);
        var cu = CauHinh.HienTai;
        if (cu.NoiCachOffset != CachChon || cu.NoiByteTruoc != truoc || cu.NoiByteSau != sau || cu.NoiSoTrai != SoTrai || cu.NoiSoPhai != SoPhai)
        {
            var moi = cu.BanSao();
            moi.NoiCachOffset = CachChon; moi.NoiByteTruoc = truoc; moi.NoiByteSau = sau;
            moi.NoiSoTrai = SoTrai; moi.NoiSoPhai = SoPhai;
            CauHinh.Luu(moi);
        }
        DialogResult = DialogResult.OK;
    }

    /// <summary>An offset as text: "0", "+0x240000" or "-0x240000" (what the offset box reads back).</summary>
    internal static string ChuOffset(long d)
        => d == 0 ? "0" : (d < 0 ? "-0x" : "+0x") + (d < 0 ? 0UL - (ulong)d : (ulong)d).ToString("X", CultureInfo.InvariantCulture);
}
