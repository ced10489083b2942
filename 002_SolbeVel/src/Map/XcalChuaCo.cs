namespace SolbeVel.Map;

/// <summary>
/// Stand-in for the .xcal format, which cannot be read or written yet: <see cref="IsXcal"/> still
/// classifies the file, but every other <see cref="INhaMayXcal"/> / <see cref="IAnhXcal"/>
/// operation throws <see cref="NotSupportedException"/>.
/// </summary>
internal sealed class XcalChuaCo : INhaMayXcal, IAnhXcal
{
    private const string CHUA = "Not available yet: MIROVIA Tune cannot read or write .xcal files.";

    /// <summary>
    /// Every message puts the operation first and the shared suffix after, so each prefix ends in
    /// ". " to keep the two sentences apart.
    /// </summary>
    private static NotSupportedException A(string a)
    {
        return new NotSupportedException(a + CHUA);
    }

    /// <summary>
    /// Classification still works, so callers can recognise an .xcal file and get a clear refusal
    /// instead of misreading it as another format.
    /// </summary>
    public bool IsXcal(string file) => NhanDangXcal.La(file);

    /// <summary>
    /// Opening never yields an image, so the image members below are reachable only if something
    /// else hands out this instance.
    /// </summary>
    public IAnhXcal Mo(string file)
    {
        throw A("Mở tập tin .xcal. ");
    }

    public string Tag(string headerLine, string name)
    {
        throw A("Đọc siêu dữ liệu từ .xcal. ");
    }

    public bool Fix(string file)
    {
        throw A("Sửa tổng kiểm dòng cho .xcal. ");
    }

    public byte[] Buf => throw A("Không thấy bộ đệm bản đồ từ .xcal. ");

    public byte[] Image => throw A("Không thấy ảnh bản đồ từ .xcal. ");

    public uint ImgMin => throw A("Không thấy offset tối thiểu từ .xcal. ");

    public int ReadByte(uint a)
    {
        throw A("Đọc byte từ .xcal. ");
    }

    public void WriteByte(uint a, int val)
    {
        throw A("Ghi byte vào .xcal. ");
    }

    public void FixLineChecksums()
    {
        throw A("Sửa lại tổng kiểm dòng cho .xcal. ");
    }

    public void Save(string file)
    {
        throw A("Lưu tập tin .xcal. ");
    }
}
