namespace SolbeVel.Map;

/// <summary>Một kênh trong nhật ký: dãy số cùng nhịp với trục <see cref="NhatKyObd.ThoiGian"/>.</summary>
internal sealed class KenhObd
{
    public string Ten = "";
    public string MoTa = "";
    public double[] GiaTri = Array.Empty<double>();
}

/// <summary>
/// Nhật ký đăng ký OBD đọc từ file — đủ để vẽ biểu đồ thời gian.
/// </summary>
internal sealed class NhatKyObd
{
    public string DuongDan = "";

    /// <summary>Trục thời gian (giây), không giảm.</summary>
    public double[] ThoiGian = Array.Empty<double>();

    public readonly List<KenhObd> Kenh = new();

    public int SoMau => ThoiGian.Length;

    /// <summary>Giây đầu / cuối của nhật ký.</summary>
    public double Dau => ThoiGian.Length != 0 ? ThoiGian[0] : 0;
    public double Cuoi => ThoiGian.Length != 0 ? ThoiGian[^1] : 0;

    /// <summary>Tên kênh (không phân biệt hoa thường). Tên rỗng → <c>null</c>.</summary>
    internal KenhObd? TheoTen(string ten)
    {
        return string.IsNullOrEmpty(ten)
            ? null
            : Kenh.FirstOrDefault(k => string.Equals(k.Ten, ten, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Chỉ số mẫu cuối cùng có thời gian ≤ t (tìm nhị phân); -1 khi nhật ký rỗng.</summary>
    internal int ChiSoTai(double t)
    {
        // Binary search for the last index whose time is ≤ t. Times equal to or outside the ends
        // clamp to the first or last sample, so an index is always returned when the log is not
        // empty.
        int n = ThoiGian.Length;
        if (n == 0) return -1;
        if (t <= ThoiGian[0]) return 0;
        if (t >= ThoiGian[^1]) return n - 1;
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            // mid rounds upward so that lo = mid always makes progress. With lo = 0 and hi = 1,
            // mid is 1. Rounding down would give mid = 0 and the loop would never end.
            int mid = (lo + hi + 1) >> 1;
            if (ThoiGian[mid] <= t) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>Giá trị kênh tại thời điểm t (giây). <c>null</c> khi kênh không có ở đó.</summary>
    internal double? GiaTri(KenhObd? k, double t)
    {
        int i = ChiSoTai(t);
        // If the channel holds fewer values than the time axis, indexes past its end give null
        // instead of throwing.
        return k != null && i >= 0 && i < k.GiaTri.Length ? k.GiaTri[i] : null;
    }

    /// <summary>Kích thước tối đa của file nhật ký.</summary>
    internal const long TOI_DA_BYTE = 256L << 20;

    /// <summary>Đọc file nhật ký — đọc theo dòng từ đĩa, không giữ cả bản lên RAM.</summary>
    internal static NhatKyObd Doc(string duongDan)
    {
        var info = new FileInfo(duongDan);
        if (!info.Exists) throw new FileNotFoundException("The log file does not exist.", duongDan);
        // The size check runs before any line is read, so a file over 256 MB is refused without
        // opening it.
        if (info.Length > TOI_DA_BYTE)
            throw new InvalidDataException($"The log file is larger than {TOI_DA_BYTE >> 20} MB.");
        if (string.Equals(info.Extension, ".ObdVisualizer", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The .ObdVisualizer format is not readable yet. Open the log as a .csv file.");
        var nk = DocDong(DongCuaFile(duongDan));
        nk.DuongDan = duongDan;
        return nk;
    }

    private static IEnumerable<string> DongCuaFile(string duongDan)
    {
        // FileShare.ReadWrite lets the log be opened while another process still has it open for
        // writing.
        using var fs = new FileStream(duongDan, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true);
        // The lines are yielded lazily. The stream stays open until DocDong disposes the
        // enumerator, which happens when its using block ends or when it throws.
        for (string? s; (s = sr.ReadLine()) != null; ) yield return s;
    }

    /// <summary>Đọc nhật ký từ chuỗi trong bộ nhớ.</summary>
    private static IEnumerable<string> DongCuaChu(string chu)
    {
        using var sr = new StringReader(chu ?? "");
        for (string? s; (s = sr.ReadLine()) != null; ) yield return s;
    }

    internal static NhatKyObd DocChu(string chu) => DocDong(DongCuaChu(chu));

    internal static NhatKyObd DocDong(IEnumerable<string> cacDong)
    {
        using var e = cacDong.GetEnumerator();

        // Tìm dòng tên cột trong 4 dòng đầu — và phải có.
        int dong = -1, dongTen = -1, soDong = 0;
        char ngan = ';';
        string[]? ten = null;
        // Only non-blank lines count toward the 4. Blank lines before the header are skipped and
        // do not use up the limit.
        while (soDong < 4 && e.MoveNext())
        {
            dong++;
            if (e.Current is not { } s0 || s0.Trim().Length == 0) continue;
            soDong++;
            // The separator is chosen from the header line alone, and every later line is split
            // with that same character.
            var (n, tach) = TachTot(e.Current);
            if (Array.Exists(tach, x => string.Equals(x, CotThoiGian, StringComparison.OrdinalIgnoreCase)))
            {
                dongTen = dong; ngan = n; ten = tach; break;
            }
        }
        if (ten == null)
            throw new InvalidDataException(
                "No column named \"Time\" in the first 4 lines. The column names must be within the first 4 lines.");

        int cot = ten.Length;
        while (cot > 0 && ten[cot - 1].Length == 0) cot--;
        ten = ten.Take(cot).ToArray();
        int chiSoThoiGian = Array.FindIndex(ten,
            x => string.Equals(x, CotThoiGian, StringComparison.OrdinalIgnoreCase));
        // Duplicate names are compared without regard to case, which matches TheoTen. Otherwise a
        // second column with the same name could never be looked up.
        var trung = ten.Where(x => x.Length > 0)
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (trung != null)
            throw new InvalidDataException(
                $"The column \"{trung.Key}\" appears twice in line {dongTen + 1}.");

        // Dòng không phải số nằm trước dòng số liệu đầu tiên là mô tả của từng cột.
        var moTa = new List<string>[cot];
        for (int c = 0; c < cot; c++) moTa[c] = new List<string>();
        var cac = new List<double>[cot];
        for (int c = 0; c < cot; c++) cac[c] = new List<double>();
        bool coDuLieu = false;
        // mau is reused for every line. Its values are copied into cac only after the whole line
        // has parsed.
        var mau = new double[cot];

        while (e.MoveNext())
        {
            dong++;
            if (e.Current is not { } s || s.Trim().Length == 0) continue;
            var x = Tach(e.Current, ngan);
            bool ok = x.Length >= cot;
            for (int c = 0; c < cot && ok; c++) ok = DocSo(x[c], ngan, out mau[c]);
            // Non-numeric lines are accepted as descriptions only before the first data line.
            // After data has started, they are errors.
            if (!ok && !coDuLieu)
            {
                for (int c = 0; c < cot && c < x.Length; c++) if (x[c].Length > 0) moTa[c].Add(x[c]);
                continue;
            }
            if (!ok)
            {
                // Ô không phải số sau khi đã có số liệu — từ chối cả file, báo dòng hỏng.
                if (x.Length < cot)
                    throw new InvalidDataException(
                        $"Line {dong + 1} has {x.Length} values, the column names line has {cot}.");
                // Finds the first cell that fails, so the error message names that column.
                int chiSo = 0;
                while (chiSo < cot && DocSo(x[chiSo], ngan, out _)) chiSo++;
                throw new InvalidDataException(
                    $"Line {dong + 1}, column \"{ten[chiSo]}\": \"{x[chiSo]}\" is not a number (all values must be int or float numbers).");
            }
            // Extra cells are allowed only when they are empty, for example when a line ends with
            // a separator.
            if (x.Length > cot && x.Skip(cot).Any(y => y.Length > 0))
                throw new InvalidDataException($"Line {dong + 1} has more values than column names.");
            coDuLieu = true;
            // Thời gian không được lùi — lùi là nhật ký hỏng.
            if (cac[chiSoThoiGian].Count > 0 && mau[chiSoThoiGian] < cac[chiSoThoiGian][^1])
                throw new InvalidDataException(
                    $"Line {dong + 1}: Time goes backwards ({mau[chiSoThoiGian].ToString(System.Globalization.CultureInfo.InvariantCulture)} after {cac[chiSoThoiGian][^1].ToString(System.Globalization.CultureInfo.InvariantCulture)}).");
            for (int c = 0; c < cot; c++) cac[c].Add(mau[c]);
        }
        if (!coDuLieu) throw new InvalidDataException("The log has no lines with values.");

        // Every channel array has the same length as ThoiGian, because each accepted line adds
        // exactly one value to every column.
        var nk = new NhatKyObd { ThoiGian = cac[chiSoThoiGian].ToArray() };
        for (int c = 0; c < cot; c++)
        {
            // Bỏ cột thời gian và cột không có tên.
            if (c == chiSoThoiGian || ten[c].Length == 0) continue;
            nk.Kenh.Add(new KenhObd
            {
                Ten = ten[c], MoTa = string.Join(" · ", moTa[c]), GiaTri = cac[c].ToArray(),
            });
        }
        return nk;
    }

    private const string CotThoiGian = "Time";

    /// <summary>Dấu phân cách cột không cố định giữa các phần mềm — lấy ngăn làm ra nhiều cột nhất.</summary>
    private static (char Ngan, string[] Tach) TachTot(string s)
    {
        char ngan = ';';
        // Semicolon is tried first and only replaced when another separator gives strictly more
        // fields, so semicolon wins a tie.
        string[] tach = Tach(s, ';');
        foreach (char c in new[] { '\t', ',' })
        {
            var x = Tach(s, c);
            if (x.Length > tach.Length) { ngan = c; tach = x; }
        }
        return (ngan, tach);
    }

    private static string[] Tach(string s, char ngan) =>
        s.Split(ngan).Select(x => x.Trim().Trim('"').Trim()).ToArray();

    private static bool DocSo(string s, char ngan, out double v)
    {
        v = 0;
        if (string.IsNullOrEmpty(s)) return false;
        // Khi ngăn cột không phải dấu phẩy, phẩy là dấu thập phân: "6,1224" đọc là 6.1224.
        if (ngan != ',' && s.IndexOf(',') >= 0 && s.IndexOf('.') < 0) s = s.Replace(',', '.');
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    }
}
