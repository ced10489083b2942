/*
 * Previews an assistant's change plan for one map as a table of changed cells, and searches a list
 * of projects for numbers, hex bytes or text. The dialog takes a first plan and a rebuild function
 * that it calls with the checkbox state. Each redraw compares the plan's before and after grids
 * and enables Apply only when some cell differs. The search first checks its options with
 * LyDoChuaTim. Chay then reads each project, TimMotDuAn chooses the versions and maps, and TimVung
 * scans byte ranges; Them caps the result rows and sets a cut flag that stops all later work.
 */
using System.Globalization;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

internal sealed class HopThaoTacTroLy : MiroviaForm
{
    internal static Func<HopThaoTacTroLy, System.Windows.Forms.DialogResult> Thay;
    internal readonly Label TenMap, CacOp, TomTat, LyDo;
    internal readonly CheckBox TangAm;
    internal readonly ListView Bang;
    internal readonly Button Ap, Huy;
    internal KeHoachThaoTacTroLy? KeHoach { get; private set; }
    internal bool HienTangAm { get; }

    /// <summary>
    /// dau is the initial plan and lap rebuilds a plan for a given checkbox state. Controls go into
    /// a one-column table, one row each. The list row is sized at 100 percent so it takes the
    /// leftover height, while the other rows size to their content.
    /// </summary>
    internal HopThaoTacTroLy(KeHoachThaoTacTroLy dau, Func<bool, KeHoachThaoTacTroLy> lap)
    {
        _lap = lap; KeHoach = dau;
        Text = "Review the assistant's proposal";
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; Font = Ui.Body; ClientSize = new Size(620, 520);
        MinimumSize = new Size(480, 400);
        var tl = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, Padding = new Padding(10) };
        TenMap = new Label { AutoSize = true, MaximumSize = new Size(590, 0), Font = new Font(Ui.Body, FontStyle.Bold), Margin = new Padding(3, 0, 3, 4) };
        Lay(TenMap);
        CacOp = new Label { AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(3, 0, 3, 6) };
        Lay(CacOp);
        TangAm = new CheckBox { Text = "Increase value for negative cells", AutoSize = true, Margin = new Padding(3, 0, 3, 6) };
        Lay(TangAm);
        Bang = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill };
        Bang.Columns.Add("Row", 60, HorizontalAlignment.Right);
        Bang.Columns.Add("Column", 60, HorizontalAlignment.Right);
        Bang.Columns.Add("Before", 140, HorizontalAlignment.Right);
        Bang.Columns.Add("After", 140, HorizontalAlignment.Right);
        Bang.Columns.Add("Change", 140, HorizontalAlignment.Right);
        Lay(Bang, SizeType.Percent, 100);
        TomTat = new Label { AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(3, 6, 3, 0) };
        Lay(TomTat);
        LyDo = new Label { AutoSize = true, MaximumSize = new Size(590, 0), ForeColor = Color.Firebrick, Margin = new Padding(3, 4, 3, 0) };
        Lay(LyDo);
        var hang = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
        Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
        Ap = new Button { Text = "Apply", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 0) };
        // With right-to-left flow, Cancel is added first and sits rightmost, with Apply to its
        // left.
        hang.Controls.Add(Huy); hang.Controls.Add(Ap); Lay(hang);
        Controls.Add(tl); AcceptButton = Ap; CancelButton = Huy;
        // The checkbox is shown only when the initial plan has CoPhanTram; rebuilt plans do not
        // change its visibility.
        HienTangAm = dau.CoPhanTram; TangAm.Visible = HienTangAm;
        // Each toggle replaces the whole plan with a new one from _lap and redraws it.
        TangAm.CheckedChanged += (_, _) => { KeHoach = _lap(TangAm.Checked); Ve(); };
        Ve();

        // Lay adds a row style and places the control in that new row, so rows appear in the order
        // of the calls.
        void Lay(Control c, SizeType kieu = SizeType.AutoSize, float cao = 0f)
        { tl.RowStyles.Add(new RowStyle(kieu, cao)); tl.Controls.Add(c, 0, tl.RowStyles.Count - 1); }
    }

    private readonly Func<bool, KeHoachThaoTacTroLy> _lap;
    /// <summary>
    /// This caps the rows shown in the table, not the number of changed cells counted.
    /// </summary>
    internal const int TOI_DA_HANG = 2000;

    private void Ve()
    {
        var p = KeHoach; var m = p?.Map;
        // When Name is empty the map's Desc is shown instead.
        TenMap.Text = m == null ? "Map: —" : $"Map \"{(m.Name.Length > 0 ? m.Name : m.Desc)}\" ({p.MapId}, {m.Rows} × {m.Cols})";
        CacOp.Text = p == null || p.MoTa.Count == 0 ? "" : string.Join("\r\n", p.MoTa.Select(x => "• " + x));
        Bang.BeginUpdate(); Bang.Items.Clear();
        // d counts every differing cell, including those past the display cap.
        int d = 0;
        // Cells are scanned row by row. Equals is used rather than ==, so two NaN cells count as
        // unchanged.
        if (p != null && p.Duoc)
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                    if (!p.Sau[i, j].Equals(p.Truoc[i, j]))
                    {
                        d++;
                        // Only the first TOI_DA_HANG changes are added to the table, but counting
                        // continues.
                        if (Bang.Items.Count < TOI_DA_HANG)
                            Bang.Items.Add(new ListViewItem(new[] { i.ToString(CultureInfo.InvariantCulture), j.ToString(CultureInfo.InvariantCulture), So(m, p.Truoc[i, j]), So(m, p.Sau[i, j]), So(m, p.Sau[i, j] - p.Truoc[i, j], dau: true) }));
                    }
        Bang.EndUpdate();
        // With no plan or a failed plan, the summary is cleared, the reason is shown, and Apply is
        // disabled before returning.
        if (p == null || !p.Duoc) { TomTat.Text = ""; LyDo.Text = p == null ? "No plan." : $"{p.Loi} Nothing will be written."; Ap.Enabled = false; return; }
        LyDo.Text = "";
        // For example, 2500 changed cells give "2500 cell(s) change — the table shows the first
        // 2000.".
        TomTat.Text = $"{d} cell(s) change" + (d > TOI_DA_HANG ? $" — the table shows the first {TOI_DA_HANG}" : "") + ". Nothing is written until you press Apply; Ctrl+Z undoes it as one step.";
        // Apply stays disabled when the plan is valid but no cell differs.
        Ap.Enabled = d > 0;
    }

    /// <summary>
    /// NaN shows as a dash. Float maps use G7; other maps use fixed decimals with Precision clamped
    /// to 0..8, so 12 gives F8 and -1 gives F0. With dau, only positive values get a plus sign: 0.5
    /// at precision 2 gives "+0.50", while zero stays "0.00".
    /// </summary>
    private static string So(OlsMap m, double v, bool dau = false)
    {
        if (double.IsNaN(v)) return "—";
        var s = m.Float ? v.ToString("G7", CultureInfo.InvariantCulture) : v.ToString("F" + Math.Max(0, Math.Min(8, m.Precision)), CultureInfo.InvariantCulture);
        return dau && v > 0 ? "+" + s : s;
    }
}

internal sealed class TuyChonTimTrongDuAn
{
    public KieuTimDuAn Kieu;
    public bool PhanBietHoa;
    public PhamViVersionTim Version;
    public NoiTimDuAn Noi;
    public string Chu = "", MauVersion = "", MauMap = "";
    public bool ChiMapDoi = true;
    /// <summary>
    /// All fields are value types or strings, so a memberwise copy can be changed without affecting
    /// the original.
    /// </summary>
    internal TuyChonTimTrongDuAn SaoChep() => (TuyChonTimTrongDuAn)MemberwiseClone();
}
internal sealed class DongTimDuAn
{
    public string DuongDan = "", TenKho = "", TenNguon = "", TenVersion = "", Map = "";
    public int Version;
    public long DiaChi;
    public int SoCho;
    public bool CoVersion;
    internal string ChuDuAn => string.IsNullOrEmpty(TenNguon) ? TenKho : $"{TenKho} ({TenNguon})";
    /// <summary>
    /// For example, DiaChi 0x1A2B with SoCho 3 gives "1A2Bh (+2)".
    /// </summary>
    internal string ChuDiaChi => DiaChi.ToString("X", System.Globalization.CultureInfo.InvariantCulture) + "h" + (SoCho > 1 ? $" (+{SoCho - 1})" : "");
}
internal sealed class KetQuaTimTrongDuAn
{
    public readonly System.Collections.Generic.List<DongTimDuAn> Dong = new();
    public readonly System.Collections.Generic.List<(string Ten, string Loi)> Loi = new();
    public int SoDuAn;
    public int SoVersion;
    public bool Cat;
    /// <summary>
    /// Projects with results are counted by distinct path, ignoring case. A "+" after the row count
    /// means the results were cut at the cap.
    /// </summary>
    internal string TomTat => $"Search in projects: {Dong.Count}{(Cat ? "+" : "")} result(s) in {Dong.Select(d => d.DuongDan).Distinct(StringComparer.OrdinalIgnoreCase).Count()} of {SoDuAn} project(s), {SoVersion} version(s) searched" + (Loi.Count > 0 ? $", {Loi.Count} could not be read" : "") + ".";
}

internal static class TimTrongDuAn
{
    internal const int TOI_DA_DONG = 5000;
    internal const int TOI_DA_CHO = 1000;

    /// <summary>
    /// Returns null when the options can run, otherwise a message for the user. Empty text is
    /// allowed except for hexdump searches; it then lists maps without matching values. The value
    /// is parsed here only to catch syntax errors.
    /// </summary>
    internal static string LyDoChuaTim(TuyChonTimTrongDuAn tc)
    {
        if (tc == null) return "Nothing to search.";
        bool rong = string.IsNullOrWhiteSpace(tc.Chu);
        if (tc.Noi == NoiTimDuAn.Hexdump && rong) return "Enter what to search for in the hexdump.";
        if (tc.Version == PhamViVersionTim.TheoMau && NhapThuMuc.CacMau(tc.MauVersion).Count == 0)
            return "Enter the names of the versions to search (\";\" separates names, * and ? are wildcards).";
        if (tc.Noi == NoiTimDuAn.TheoMau && NhapThuMuc.CacMau(tc.MauMap).Count == 0)
            return "Enter the names of the maps to search (\";\" separates names, * and ? are wildcards).";
        if (!rong)
        {
            string loi = null;
            if (tc.Kieu == KieuTimDuAn.ThapPhan) CuPhapTim.DocThapPhan(tc.Chu, out loi);
            else if (tc.Kieu == KieuTimDuAn.ThapLuc) CuPhapTim.DocThapLuc(tc.Chu, 1, out loi);
            if (loi != null) return loi;
        }
        return null;
    }

    /// <summary>
    /// Invalid options throw ArgumentException, and a null project list gives an empty result.
    /// Listed exception types are recorded per project and the loop goes on; progress is reported
    /// in finally, so it runs for failed projects too.
    /// </summary>
    internal static KetQuaTimTrongDuAn Chay(TuyChonTimTrongDuAn tc, System.Collections.Generic.IReadOnlyList<BeltaNix.App.KhoProject.MucKho> duAn, Action<int, int, string> tienDo = null)
    {
        string loi = LyDoChuaTim(tc);
        if (loi != null) throw new ArgumentException(loi);
        var kq = new KetQuaTimTrongDuAn { SoDuAn = duAn?.Count ?? 0 };
        if (duAn == null) return kq;
        int xong = 0;
        foreach (var m in duAn)
        {
            try
            {
                // Once the row cap is hit, no further project is read.
                if (kq.Cat) break;
                TimMotDuAn(tc, m, kq);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or DinhDang.LoiDinhDang
                or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or OutOfMemoryException)
            { kq.Loi.Add((m.Ten, ex.Message)); }
            finally { tienDo?.Invoke(++xong, duAn.Count, m.Ten); }
        }
        return kq;
    }

    private static void TimMotDuAn(TuyChonTimTrongDuAn tc, BeltaNix.App.KhoProject.MucKho m, KetQuaTimTrongDuAn kq)
    {
        var anh = MapEditorForm.DocAnhNhapDuAn(m.DuongDan, DinhDang.LoaiFile.Map, DinhDang.CachGhepVung.ChayLien);
        var p = anh.Project;
        bool coVersion = p?.Versions is { Count: > 0 };
        // A project without versions is searched as one version 0 named "Original", using
        // anh.Original or else anh.Image.
        var vs = coVersion
            ? p.Versions.Select((v, i) => (Tt: i, Ten: v.Name ?? "", Img: v.Image)).ToList()
            : new System.Collections.Generic.List<(int Tt, string Ten, byte[] Img)> { (0, "Original", anh.Original ?? anh.Image) };
        // Version 0's image is the baseline that MapDaDoi.Tim compares against.
        byte[] goc = vs[0].Img;
        var ms = (IReadOnlyList<OlsMap>)p?.Maps ?? Array.Empty<OlsMap>();
        if (tc.Noi == NoiTimDuAn.TheoMau) ms = ms.Where(x => NhapThuMuc.Khop(TenMap(x), tc.MauMap)).ToList();

        // nen is added to every offset in Dong, so reported addresses include the image base.
        long nen = anh.BaseAddr;
        foreach (var v in vs)
        {
            bool khop = tc.Version == PhamViVersionTim.Original ? v.Tt == 0
                      : tc.Version == PhamViVersionTim.TatCa ? true
                      : NhapThuMuc.Khop(v.Ten, tc.MauVersion);
            // SoVersion counts only versions that are actually searched.
            if (!khop || v.Img == null) continue;
            kq.SoVersion++;
            if (tc.Noi == NoiTimDuAn.Hexdump)
            {
                // Hexdump mode scans the whole image as unsigned big-endian bytes and gives one
                // row per version: the first hit plus the hit count.
                var vung = TimVung(tc, v.Img, 0, v.Img.Length, elem: 1, be: true, coDau: false);
                // A false result from Them means the cap was reached, so the rest of this project
                // is abandoned.
                if (vung.Count > 0 && !Them(kq, Dong("", vung[0], vung.Count))) return;
                continue;
            }
            IReadOnlyList<OlsMap> chon = ms;
            // Only maps that differ from version 0 are kept; version 0 itself is skipped because
            // it has nothing to compare against.
            if (tc.ChiMapDoi)
            {
                if (v.Tt == 0) continue; // map đổi là diff với Original; Original không có cái để lệch
                var doi = MapDaDoi.Tim(goc, v.Img, ms);
                var ham = doi.Select(d => d.Map).ToHashSet();
                chon = ms.Where(ham.Contains).ToList();
            }
            foreach (var map in chon)
            {
                // Empty search text lists each chosen map at its address with a hit count of 0.
                if (string.IsNullOrWhiteSpace(tc.Chu)) { if (!Them(kq, Dong(TenMap(map), (long)map.Addr, 0))) return; continue; }
                // Maps that run past the end of the image or have no length are skipped.
                if ((long)map.Addr + map.ByteLen > v.Img.Length || map.ByteLen <= 0) continue;
                // Number and hex searches skip float and bit maps; text searches still include
                // them.
                if (tc.Kieu != KieuTimDuAn.Chu && (map.Float || map.Bit)) continue;
                var vung = TimVung(tc, v.Img, (long)map.Addr, (long)map.Addr + map.ByteLen,
                    elem: tc.Kieu == KieuTimDuAn.Chu ? 1 : map.Elem, be: map.Be, coDau: map.Signed);
                if (vung.Count > 0 && !Them(kq, Dong(TenMap(map), vung[0], vung.Count))) return;
            }

            // The local Dong captures the current version v, so each row names the version it was
            // found in.
            DongTimDuAn Dong(string map, long diaChi, int soCho) => new()
            {
                DuongDan = m.DuongDan, TenKho = m.Ten, TenNguon = m.NguonTen ?? "",
                Version = v.Tt, TenVersion = v.Ten, Map = map,
                DiaChi = nen + diaChi, SoCho = soCho, CoVersion = coVersion,
            };
        }
    }

    private static string TenMap(OlsMap m) => !string.IsNullOrEmpty(m.Name) ? m.Name : (m.IdName ?? "");

    /// <summary>
    /// Returns false and sets Cat when the row limit is already full, without adding d.
    /// </summary>
    private static bool Them(KetQuaTimTrongDuAn kq, DongTimDuAn d)
    {
        if (kq.Dong.Count >= TOI_DA_DONG) { kq.Cat = true; return false; }
        kq.Dong.Add(d);
        return true;
    }

    internal static System.Collections.Generic.List<long> TimVung(TuyChonTimTrongDuAn tc, byte[] anh, long lo, long hi,
        int elem, bool be, bool coDau)
    {
        // For multi-byte elements, only offsets aligned from lo are accepted: with elem 2 and lo
        // 0x100, 0x102 matches but 0x101 does not. Single bytes need no filter.
        Func<long, bool> vi = elem > 1 ? p => (p - lo) % elem == 0 : null;
        System.Collections.Generic.List<(long Off, int Span, string De)> ket;
        switch (tc.Kieu)
        {
            case KieuTimDuAn.ThapPhan:
                // The parse error is ignored here because LyDoChuaTim has already rejected bad
                // input.
                ket = CuPhapTim.TimThapPhan(anh, lo, hi, CuPhapTim.DocThapPhan(tc.Chu, out var lt), 0d, 0d, elem,
                    be, coDau, false, TOI_DA_CHO, 1, false, null, vi);
                break;
            case KieuTimDuAn.ThapLuc:
                ket = CuPhapTim.TimThapLuc(anh, lo, hi, CuPhapTim.DocThapLuc(tc.Chu, elem, out var l2),
                    false, TOI_DA_CHO, elem, be, 0d, 0d, 1, false, vi);
                break;
            default:
                // Any other kind is an ASCII text scan, case-sensitive only when PhanBietHoa is
                // set.
                ket = MapSearchForm.ScanAscii(anh, lo, hi, tc.Chu, tc.PhanBietHoa, TOI_DA_CHO, false, null, 1);
                break;
        }
        // Only the start offsets are returned, at most TOI_DA_CHO of them.
        return ket.Select(x => x.Off).ToList();
    }
}
