using System.Text;
using System.Text.RegularExpressions;

namespace SolbeVel.Map;

/// <summary>
/// Import directory: file name patterns ("a;b", '*' and '?' as wildcards, a pattern without them is
/// a whole name) and the plan of which files become projects and which their versions.
/// </summary>
internal static class NhapThuMuc
{
    /// <summary>Files that are not related to tuning (documents, images, archives, side files of a project).</summary>
    internal const string KHONG_LIEN_QUAN = "*.txt;*.pdf;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.csv;*.json;*.xml;*.ini;*.kp;*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.heic;*.zip;*.rar;*.7z;*.exe;*.dll;*.msi;*.lnk;*.url;*.htm;*.html;*.msg;*.eml;*.mp4;*.avi;*.mov;*.db;*.log";

    internal static List<string> CacMau(string? mau)
        => (mau ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    internal static bool Khop(string ten, string? mau)
        => CacMau(mau).Any(m => Regex.IsMatch(ten ?? "", "^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

    /// <summary>
    /// The plan of an import: every file of the folder that passes the filters becomes a project;
    /// with version detection, the files that belong to an original (same folder, or the same name
    /// with another extension, and the same group) become its versions.
    /// </summary>
    internal static KeHoachNhapThuMuc Lap(TuyChonNhapThuMuc tc)
    {
        var kh = new KeHoachNhapThuMuc();
        var tep = new List<string>();
        foreach (var f in Directory.EnumerateFiles(tc.ThuMuc, "*", tc.ThuMucCon ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string ten = Path.GetFileName(f);
            string? ly = tc.LocDuong && !Khop(ten, tc.MauDuong) ? "does not match the file name pattern"
                : tc.LocAm && Khop(ten, tc.MauAm) ? "matches the exclusion pattern"
                : tc.BoKhongLienQuan && Khop(ten, KHONG_LIEN_QUAN) ? "not related to tuning" : null;
            if (ly != null) kh.BoQua.Add((f, ly)); else tep.Add(f);
        }
        if (!tc.NhanVersion)
        {
            kh.DuAn.AddRange(tep.Select(f => new DuAnNhapThuMuc { Goc = f }));
            return kh;
        }
        var nhom = tc.CoNhom ? tc.Nhom.Split('/').Select(g => g.Trim()).ToList() : new List<string>();
        int NhomCua(string f) => nhom.FindIndex(g => Khop(Path.GetFileName(f), g));
        string Goc(string f) => Path.Combine(Path.GetDirectoryName(f) ?? "", Path.GetFileNameWithoutExtension(f));
        bool CungDuAn(string goc, string f) => NhomCua(goc) == NhomCua(f)
            && string.Equals(Path.GetDirectoryName(goc), Path.GetDirectoryName(f), StringComparison.OrdinalIgnoreCase)
            && (tc.CungThuMuc || tc.KhacDuoi && Path.GetFileName(f).StartsWith(Path.GetFileNameWithoutExtension(goc), StringComparison.OrdinalIgnoreCase));
        var conLai = new List<string>(tep);
        var cacGoc = tep.Where(f => Khop(Path.GetFileName(f), tc.MauGoc)).ToList();
        while (conLai.Count > 0)
        {
            // Originals by pattern first; without one, the oldest file left (when allowed) is the original.
            string? goc = cacGoc.FirstOrDefault(conLai.Contains)
                ?? (tc.CuNhatLaGoc ? conLai.OrderBy(File.GetLastWriteTimeUtc).First() : null);
            if (goc == null) { kh.DuAn.AddRange(conLai.Select(f => new DuAnNhapThuMuc { Goc = f })); break; }
            var da = new DuAnNhapThuMuc { Goc = goc };
            conLai.Remove(goc);
            foreach (var f in conLai.Where(f => !cacGoc.Contains(f) && CungDuAn(goc, f)).ToList())
            {
                // Automatic version name: the extension when only that differs, else the name without extension.
                string ver = string.Equals(Goc(f), Goc(goc), StringComparison.OrdinalIgnoreCase) && Path.GetExtension(f).Length > 1
                    ? Path.GetExtension(f).Substring(1) : Path.GetFileNameWithoutExtension(f);
                da.Versions.Add((f, ver));
                conLai.Remove(f);
            }
            kh.DuAn.Add(da);
        }
        return kh;
    }

    /// <summary>The plan as text for the dialog, at most <paramref name="toiDa"/> lines.</summary>
    internal static string XemTruoc(TuyChonNhapThuMuc tc, int toiDa)
    {
        var kh = Lap(tc);
        var sb = new StringBuilder(kh.DuAn.Count + " project(s) with " + kh.DuAn.Sum(d => d.Versions.Count) + " version(s); "
            + kh.BoQua.Count + " file(s) skipped. The source files are only read.");
        var dong = kh.DuAn.Select(d => Path.GetFileName(d.Goc) + (d.Versions.Count == 0 ? "" : "  + " + string.Join(", ", d.Versions.Select(v => v.Ver + " (" + Path.GetFileName(v.File) + ")"))))
            .Concat(kh.BoQua.Select(b => Path.GetFileName(b.File) + " — skipped: " + b.Ly)).ToList();
        foreach (var d in dong.Take(toiDa)) sb.Append("\r\n").Append(d);
        if (dong.Count > toiDa) sb.Append("\r\n… ").Append(dong.Count - toiDa).Append(" more.");
        return sb.ToString();
    }
}
