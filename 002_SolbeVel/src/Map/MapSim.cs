namespace SolbeVel.Map;

/// <summary>Kết quả tìm kiếm giả lập — một bảng khớp quét value.</summary>
internal sealed class SimHit
{
    public long Addr;
    public int Rows = 1, Cols = 1, Elem = 2;
    public OlsMap Map; // map đã phục hồi trùng giá trị (nếu có)
    public bool Be, Signed, Float;
    public string Why = "";
    public double R;
    public double Kc;
    public bool Axis;
    public bool Sure;

    /// <summary>
    /// Byte span of the hit; e.g. 8×16 of 2-byte cells is 256 bytes.
    /// </summary>
    public int ByteLen => Rows * Cols * Elem;
    /// <summary>
    /// Only a hit with more than one row and column shows as a grid; otherwise it shows the cell
    /// count.
    /// </summary>
    public string Shape => (Rows > 1 && Cols > 1) ? $"{Rows}×{Cols}" : (Rows * Cols) + " mục";
}

/// <summary>Kết quả phân tích chuỗi địa chỉ (bước, danh sách địa chỉ, hệ số).</summary>
internal sealed class ParResult
{
    public bool Ok;
    public int Step;
    public readonly List<long> Addrs = new();
    public readonly List<double> Rs = new();
    public readonly List<long> OtherAxis = new();
    public string Why = "";
    public double AvgR;
    public bool Weak;
    public bool Manual;
    /// <summary>
    /// Always equal to the number of collected addresses.
    /// </summary>
    public int Count => Addrs.Count;
}
