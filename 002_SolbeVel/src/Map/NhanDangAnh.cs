using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>One identification item: what was found, and where it came from.</summary>
internal sealed record TruongNhanDang(string Name, string Value, string Evidence);

/// <summary>
/// What an opened file tells about itself: kind, size and hashes, ECU numbers written as text in
/// the image, the Cummins calibration header, the Caterpillar flash-file mark and the fields of a
/// saved project. Only what is found is listed; nothing is guessed. <see cref="Warning"/> is set
/// when the image itself is not to be trusted (empty, or an EPROM read error).
/// </summary>
internal sealed class NhanDangAnh
{
    /// <summary>Evidence of every field taken from a saved project starts with this.</summary>
    internal const string TU_DU_AN = "Saved project";
    /// <summary>At most this many different values of one kind are listed from the image text.</summary>
    const int TOI_DA_MOI_LOAI = 3;

    public IReadOnlyList<TruongNhanDang> Fields { get; }
    public string Warning { get; }

    NhanDangAnh(List<TruongNhanDang> fields, string warning) { Fields = fields; Warning = warning; }

    // ECU numbers and type names as they are written in the image. Bosch: software 1037/1039…,
    // hardware 0261/0281… (10 digits each); Siemens/Continental: SIDnnn.
    static readonly (string Name, Regex Mau, string Dau)[] MauAnh =
    [
        ("ECU", new(@"(?<![A-Za-z0-9])(?:EDC1[5-7][A-Z]{0,3}[0-9]{0,3}|MEDC?17(?:\.[0-9]{1,2}){0,2}|ME7(?:\.[0-9]{1,2}){1,2}|M[DG]1[A-Z]{1,2}[0-9]{1,3})(?![A-Za-z0-9])", RegexOptions.CultureInvariant), "Bosch "),
        ("ECU", new(@"(?<![A-Za-z0-9])SID ?[0-9]{3}[A-Z]?(?![A-Za-z0-9])", RegexOptions.CultureInvariant), "Siemens "),
        ("Bosch software number", new(@"(?<![0-9])103[79][0-9]{6}(?![0-9])", RegexOptions.CultureInvariant), ""),
        ("Hardware part number", new(@"(?<![0-9])02[68]1[0-9]{6}(?![0-9])", RegexOptions.CultureInvariant), ""),
    ];

    // Header tags of a Cummins calibration and the names they are listed under.
    static readonly (string Tag, string Name)[] TheXcal =
    [
        ("ECM_CODE", "ECM code"), ("PRODUCT_ID", "Product ID"), ("CAL_VERSION", "Calibration version"),
        ("DATA_LAYOUT", "Data layout"), ("buildCode", "Build code"),
    ];

    // Project properties and the names they are listed under.
    static readonly (string Key, string Name)[] TheDuAn =
    [
        (nameof(OlsThuocTinh.VehicleProducer), "Manufacturer"), (nameof(OlsThuocTinh.VehicleSeries), "Series"),
        (nameof(OlsThuocTinh.VehicleModel), "Model"), (nameof(OlsThuocTinh.EngineName), "Engine"),
        (nameof(OlsThuocTinh.EcuProducer), "ECU producer"), (nameof(OlsThuocTinh.EcuBuild), "ECU"),
        (nameof(OlsThuocTinh.EcuStgNr), "Hardware part number"), (nameof(OlsThuocTinh.EcuProdNr), "ECU production number"),
        (nameof(OlsThuocTinh.EcuSoftwareVersion), "Software part number"),
        (nameof(OlsThuocTinh.EcuSoftwareVersionVersion), "Calibration version"), (nameof(OlsThuocTinh.ProjectComment), "Description"),
    ];

    internal static NhanDangAnh Tu(LoadedImage anh)
    {
        var ds = new List<TruongNhanDang>();
        void Them(string ten, string? giaTri, string nguon) { if (!string.IsNullOrWhiteSpace(giaTri)) ds.Add(new(ten, giaTri!.Trim(), nguon)); }
        byte[] b = anh.Image ?? [];

        Them("Kind", anh.Kind, "Reader that opened the file");
        Them("Size", b.Length + " bytes (0x" + b.Length.ToString("X") + ")", "Length of the image");
        if (anh.BaseAddr != 0) Them("Base address", "0x" + anh.BaseAddr.ToString("X"), "CPU address of the first byte");
        Them("Title", anh.Title, "S-record header (S0)");
        Them("CRC-32", Crc32.Tinh(b, 0, b.Length).ToString("X8"), "Whole image");
        byte[] bam = SHA256.HashData(b);
        Them("SHA-256", Convert.ToHexString(bam, 0, bam.Length), "Whole image");

        // Text in the image. Latin-1 keeps one character per byte, so a match index is its offset.
        string chu = Encoding.Latin1.GetString(b);
        foreach (var (ten, mau, dau) in MauAnh)
        {
            var thay = new HashSet<string>(StringComparer.Ordinal);
            for (Match m = mau.Match(chu); m.Success && thay.Count < TOI_DA_MOI_LOAI; m = m.NextMatch())
                if (thay.Add(m.Value)) Them(ten, dau + m.Value, "Text at image offset 0x" + m.Index.ToString("X"));
        }

        // Cummins calibration: its header line, from the opened calibration or from the file. A
        // file read as plain bytes is sniffed too (HD…/HC… calibrations carry no extension).
        bool tho = anh.Kind is null or "bin";
        string? header = (anh.Xcal as CumminsCal.Anh)?.Header;
        if (header == null && (anh.Kind == "xcal" || tho && NhanDangXcal.La(anh.Path)))
            try { header = CumminsCal.ReadHeader(anh.Path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        if (!string.IsNullOrEmpty(header))
        {
            Them("Manufacturer", "Cummins", "Cummins calibration header (FORMAT=" + (CumminsCal.ReadTag(header, "FORMAT") ?? "?") + ")");
            foreach (var (the, ten) in TheXcal) Them(ten, CumminsCal.ReadTag(header, the), "Cummins header tag " + the);
        }

        if (anh.Kind == "cat" || tho && !string.IsNullOrEmpty(anh.Path) && CatFls.Looks(anh.Path))
            Them("Manufacturer", "Caterpillar", "Caterpillar flash file (text with an H9 record)");

        // Fields the user saved in a project: listed, but marked so they are never taken as found.
        var tt = anh.Project?.ThuocTinh ?? anh.DuAnRieng?.Du?.ThuocTinh;
        if (tt != null)
        {
            string nguon = TU_DU_AN + (anh.Kind is "ols" or "rignostune" ? " (." + anh.Kind + " header)" : " properties");
            foreach (var (khoa, ten) in TheDuAn) Them(ten, tt.TheoKhoaIni(khoa), nguon);
        }

        string canhBao = b.Length == 0 ? "The file holds no data." : KiemEprom.CauChuan(KiemEprom.Kiem(b));
        return new NhanDangAnh(ds, canhBao ?? "");
    }
}
