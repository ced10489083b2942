/*
 * Turns a project's decoded map records into a flat table and writes it either as
 * semicolon-separated CSV or as a JSON array of string-valued objects. Both exporters call Hang,
 * which filters the records and builds one row per record through HangMot. Each row lines up
 * position by position with the Cot header list. Coded values become labels through the private
 * lookup tables, MaCot reverses that lookup, and culture-independent helpers format numbers,
 * addresses and line breaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolbeVel.Map;

namespace SolbeVel.DinhDang;

/// <summary>
/// Xuất danh sách Map ra CSV (phân cách ';') và JSON. Mỗi dòng là một <see cref="BanGhiMapOls"/>.
/// </summary>
internal static class CsvMaps {
    /// <summary>
    /// Header names and column order; HangMot must add values in exactly this order and XuatJson
    /// reads row values by these indices, so a new column needs a matching value there.
    /// </summary>
    public static readonly string[] Cot = new[] {
        "Stt", "Id", "Thu_muc_cha",
        "Map.Kieu", "Map.CheDo", "Map.BenPhai", "Map.ToChuc",
        "Map.NghichDao", "Map.CoDau", "Map.Delta", "Map.PhanTram", "Map.GiaTriGoc", "Map.MangSoi",
        "Map.So_cot", "Map.So_hang",
        "Map.NgoiGoc", "Map.ChuThich", "Map.Precision", "Map.OnLine", "Map.CoCauTrucSL", "Map.VungMin", "Map.VungMax",
        "Map.GiaTriDoNguoi", "Map.So_marker", "Map.MoTa", "Map.DonVi", "Map.HeSo", "Map.DoDoi", "Map.DiaChi",
        "X.Name", "X.Bien_vao", "X.DonVi", "X.HeSo", "X.DoDoi", "X.CoSo", "X.NguocChieu", "X.ChanKy", "X.CoDau",
        "X.Precision", "X.Nguon", "X.DataHeader", "X.DiaChi", "X.ToChuc", "X.ChuKy", "X.BoQua",
        "Y.Name", "Y.Bien_vao", "Y.DonVi", "Y.HeSo", "Y.DoDoi", "Y.CoSo", "Y.NguocChieu", "Y.ChanKy", "Y.CoDau",
        "Y.Precision", "Y.Nguon", "Y.DataHeader", "Y.DiaChi", "Y.ToChuc", "Y.ChuKy", "Y.BoQua",
    };

    /// <summary>Xuất CSV (byte); trả null và lý do ở <paramref name="lyDo"/> nếu không có danh sách Map.</summary>
    public static byte[] Xuat(OlsProject pr, out string lyDo) {
        var hang = Hang(pr, out lyDo);
        if (hang is null) {
            return null;
        }

        // Rows end with CRLF; a project with no exportable records yields just the header line.
        var sb = new System.Text.StringBuilder(string.Join(";", Cot)).Append("\r\n");
        foreach (var h in hang) {
            for (var i = 0; i < h.Length; i++) {
                if (i > 0) {
                    sb.Append(';');
                }
                sb.Append(Chu(h[i]));
            }
            sb.Append("\r\n");
        }
        // UTF-8 keeps Vietnamese names and the "Không đổi" labels with their accents in the output.
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Xuất JSON (byte); cùng nội dung dòng với CSV, mọi giá trị ghi dưới dạng chuỗi.</summary>
    public static byte[] XuatJson(OlsProject pr, out string lyDo) {
        var hang = Hang(pr, out lyDo);
        if (hang is null) {
            return null;
        }

        var sb = new System.Text.StringBuilder("[");
        for (var k = 0; k < hang.Count; k++) {
            sb.Append("\r\n  {");
            for (var i = 0; i < Cot.Length; i++) {
                // Each value is written as a JSON string under the column name at the same index,
                // with commas only between items.
                sb.Append('"').Append(Cot[i]).Append("\": \"").Append(ThoatJson(hang[k][i])).Append('"').Append(i + 1 < Cot.Length ? ", " : "");
            }
            sb.Append('}').Append(k + 1 < hang.Count ? "," : "");
        }
        sb.Append("\r\n]");
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Các dòng (mỗi dòng đúng độ dài <see cref="Cot"/>) cho CSV hoặc JSON.</summary>
    internal static List<string[]> Hang(OlsProject pr, out string lyDo) {
        lyDo = null;
        // A missing project or undecoded map list gives null plus a readable reason, with a fixed
        // text when the project supplies none.
        if (pr?.BanGhiMap is null) {
            lyDo = "Không giải mã được danh sách Map của project này: " + (pr?.LyDoDanhSachMap ?? "thiếu MapDataOLS.");
            return null;
        }

        var hang = new List<string[]>();
        foreach (var r in pr.BanGhiMap) {
            // Records with Kieu 1 are left out of the export entirely.
            if (r.Kieu != 1) {
                hang.Add(HangMot(pr, r));
            }
        }
        return hang;
    }

    /// <summary>Một dòng theo thứ tự <see cref="Cot"/>.</summary>
    internal static string[] HangMot(OlsProject pr, BanGhiMapOls r) {
        // Builds 29 map columns followed by 16 columns each for X and Y, 61 in total, matching
        // Cot.
        var c = new List<string>(Cot.Length);
        c.Add(Dong(r.Ten));
        c.Add(Dong(r.Id));
        // The folder index O5 is resolved to a path through the folder tree; no path gives an
        // empty cell.
        c.Add(Dong(ThuMuc(pr.ThuMuc, (int)r.O5)));
        c.Add(A(Kieu, r.Kieu));
        c.Add(A(CheDo, r.ViewMode));
        // Unknown BenPhai codes fall back to the code-0 label instead of a code marker.
        c.Add(BenPhai.TryGetValue(r.BenPhai, out var bp) ? bp : "Không đổi");
        c.Add(A(ToChuc, r.ToChuc));
        c.Add(r.NghichDao ? "yes" : "no");
        c.Add(r.CoDau ? "yes" : "no");
        c.Add(r.Delta ? "yes" : "no");
        c.Add(r.PhanTram ? "yes" : "no");
        c.Add(r.GiaTriGoc ? "yes" : "no");
        // Columns with no source field in the record are written as a constant no.
        c.Add("no");
        c.Add(Ols.CotHien(r).ToString(CultureInfo.InvariantCulture));
        c.Add(Ols.HangHien(r).ToString(CultureInfo.InvariantCulture));
        c.Add(r.CoSo.ToString(CultureInfo.InvariantCulture));
        c.Add(Dong(r.ChuThich));
        c.Add(r.Precision.ToString(CultureInfo.InvariantCulture));
        c.Add("no");
        c.Add("no");
        // A missing range bound is written as 0.
        c.Add(So(r.VungMin ?? 0));
        c.Add(So(r.VungMax ?? 0));
        c.Add("no");
        c.Add(r.SoMarker.ToString(CultureInfo.InvariantCulture));
        c.Add(Dong(r.MoTa));
        c.Add(Dong(r.DonVi));
        c.Add(So(r.HeSo));
        c.Add(So(r.DoDoi));
        // Only the first entry of the record's address list is exported.
        c.Add(DiaChi(r.DiaChi[0]));

        var (tr, dong) = (r.X, r.Y);
        foreach (var t in new[] { tr, dong }) {
            c.Add(Dong(t.Ten));
            c.Add(Dong(t.BienVao));
            c.Add(Dong(t.DonVi));
            c.Add(So(t.HeSo));
            c.Add(So(t.DoDoi));
            // cơ số: 0 được ghi là 10
            c.Add((t.CoSo == 0 ? (uint)10 : t.CoSo).ToString(CultureInfo.InvariantCulture));
            c.Add(t.NguocChieu ? "yes" : "no");
            c.Add("no");
            c.Add(t.CoDau ? "yes" : "no");
            c.Add(t.Precision.ToString(CultureInfo.InvariantCulture));
            c.Add(A(Nguon, t.Nguon));
            c.Add(t.DataHeader.ToString(CultureInfo.InvariantCulture));
            c.Add(DiaChi(t.DiaChi));
            c.Add(A(ToChuc, t.ToChuc));
            // Negative ChuKy is written as a minus sign and the hex of its magnitude, so -16
            // becomes -0x10.
            c.Add(t.ChuKy < 0 ? "-0x" + (-(long)t.ChuKy).ToString("X", CultureInfo.InvariantCulture) : "0x" + t.ChuKy.ToString("X", CultureInfo.InvariantCulture));
            c.Add(t.BoQua.ToString(CultureInfo.InvariantCulture));
        }
        return c.ToArray();
    }

    /// <summary>Đổi tên hiển thị của một cột enum về mã số gốc.</summary>
    internal static uint MaCot(string cot, string giaTri) {
        // Only the part after the last dot picks the table, so Map.ToChuc, X.ToChuc and Y.ToChuc
        // share one table.
        var bang = cot.Substring(cot.LastIndexOf('.') + 1) switch {
            "Kieu" => Kieu,
            "CheDo" => CheDo,
            "BenPhai" => BenPhai,
            "ToChuc" => ToChuc,
            "Nguon" => Nguon,
            _ => throw new ArgumentException("Cột không phải enum", nameof(cot)),
        };
        // Linear reverse lookup; a value matching no label, including a code marker produced by A,
        // throws.
        foreach (var (ma, ten) in bang) {
            if (ten == giaTri) return ma;
        }
        throw new InvalidDataException("Giá trị không hỗ trợ ở cột " + cot + ": '" + giaTri + "'");
    }

    /// <summary>
    /// Unknown codes are written as a marker holding the numeric code, so the value stays visible.
    /// </summary>
    private static string A(Dictionary<uint, string> a, uint b) => a.TryGetValue(b, out var v) ? v : "<code:" + b;

    /// <summary>Tên kiểu tổ chức dữ liệu ứng với mã.</summary>
    internal static string TenToChuc(uint ma) => A(ToChuc, ma);

    /// <summary>Tên nguồn ứng với mã.</summary>
    internal static string TenNguon(uint ma) => A(Nguon, ma);

    /// <summary>
    /// Turns CRLF and lone CR into LF so text cells only contain LF line breaks; null becomes
    /// empty.
    /// </summary>
    internal static string Dong(string s) => (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    internal static string Chu(string s) {
        if ((s ?? "") == string.Empty) {
            s = "";
        }
        // Quotes a cell containing a quote, semicolon or LF and doubles inner quotes, so a"b
        // becomes "a""b"; text from Dong never holds CR.
        return s.IndexOf('"') >= 0 || s.IndexOf(';') >= 0 || s.IndexOf('\n') >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>
    /// Backslashes are escaped first so those added by the later replacements are not doubled
    /// again.
    /// </summary>
    internal static string ThoatJson(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    /// <summary>Số dạng chuỗi theo văn hóa bất biến; NaN và vô cực ghi bằng chữ.</summary>
    internal static string So(double v) {
        if (double.IsNaN(v)) {
            // The NaN sign comes from its bit pattern: a set sign bit makes the Int64 negative and
            // gives -nan.
            return BitConverter.DoubleToInt64Bits(v) >= 0L ? "nan" : "-nan";
        }
        if (double.IsInfinity(v)) {
            return v > 0 ? "inf" : "-inf";
        }
        // Trimming runs only for plain decimals with a point, so exponent forms such as 1E-05 keep
        // their digits.
        var t = v.ToString("R", CultureInfo.InvariantCulture);
        if (t.IndexOf('.') >= 0 && t.IndexOf('E') < 0) {
            t = t.TrimEnd('0').TrimEnd('.');
        }
        return t == "" ? "0" : t;
    }

    /// <summary>
    /// The address is read as signed 32-bit: 0x1000 stays 0x1000, while 0xFFFFFFFE becomes -0x2.
    /// </summary>
    internal static string DiaChi(uint a) => (int)a >= 0
        ? "0x" + a.ToString("X", CultureInfo.InvariantCulture)
        : "-0x" + (-(long)(int)a).ToString("X", CultureInfo.InvariantCulture);

    internal static string ThuMuc(IReadOnlyList<OlsThuMuc> cay, int chiSo) => OlsThuMuc.DuongDan(cay, chiSo) ?? "";

    /// <summary>
    /// Code-to-label tables used for export and, through MaCot, for the reverse direction.
    /// </summary>
    private static readonly Dictionary<uint, string> Kieu = new() {
        [2] = "Bittable",
        [3] = "Scalar",
        [4] = "Curve",
        [5] = "Table",
    };
    private static readonly Dictionary<uint, string> CheDo = new() {
        [1] = "Hex + ASCII",
        [2] = "Hexadecimal",
        [3] = "Simple Table",
        [4] = "Informational",
    };
    private static readonly Dictionary<uint, string> BenPhai = new() {
        [0] = "Không đổi",
        [1] = "Chuyển sang",
        [2] = "Xuất sang",
    };
    private static readonly Dictionary<uint, string> ToChuc = new() {
        [0] = "Column Major Order",
        [1] = "Row Major Order",
        [2] = "Stack Column Major",
        [3] = "Stack Row Major",
        [4] = "Colmajorflip",
        [5] = "Rowmajorflip",
        [6] = "83504036",
        [7] = "83504037",
        [9] = "Ms43",
    };
    private static readonly Dictionary<uint, string> Nguon = new() {
        [0] = "Trên XDF",
        [1] = "CPUTUNER",
        [2] = "Tra ActuatorMap",
        [3] = "Tra CanbusMap",
        [4] = "Tra Custom Copy",
        [5] = "Tra DataTransformMap",
        [6] = "Tra DynamicAbMap",
        [8] = "URL Conversion",
    };
}
