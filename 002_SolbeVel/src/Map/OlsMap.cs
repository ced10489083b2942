namespace SolbeVel.Map;


using static ada.alq;

/// <summary>
/// Một trục (hàng hoặc cột) của bảng, đọc từ một vùng độc lập trong ảnh.
/// </summary>
public sealed class OlsAxis
{
    public uint Addr;
    public int Count;
    public string Name = " ";
    public string Unit = " ";
    /// <summary>Biến vào của trục (axis id), như bản ghi .ols ghi.</summary>
    public string BienVao = "";

    public int Elem = 2;       // cỡ phần tử trên trục, byte
    public bool Be, Float, Signed;
    public double Factor = 1.0;
    public double Offset;
    public double[] Values = [];

    public bool Nhung;
    /// <summary>0 = bình thường; 2, 3 = cộng dồn.</summary>
    public uint DataSrc;
    public uint DataOrg;
    /// <summary>Số byte bỏ qua giữa hai phần tử trên thiết bị.</summary>
    public int BoQua;
    public bool Guong;

    public int Precision = -1; // số chữ số thập phân hiển thị

    public bool CongDon => DataSrc is 2 or 3;

    /// <summary>Bước giữa hai phần tử liên tiếp trên thiết bị.</summary>
    public int Buoc => Elem + BoQua;
    /// <summary>Độ dài vùng trục tính từ <see cref="Addr"/>, có kể phần bỏ qua giữa phần tử. 0 khi trục chưa có kích thước/cỡ phần tử.</summary>
    public long DoDaiByte => Count > 0 && Elem > 0 ? (long)(Count - 1) * Buoc + Elem : 0;

    /// <summary>Signedness and byte order of the stored points, as the axis search reads them.</summary>
    public bool Sign => Signed;
    public bool BigEndian => Be;
    /// <summary>The points lie back to back, with no skipped bytes between them.</summary>
    public bool Hang => BoQua == 0;
    /// <summary>Bytes of one point (HSo) and from one point to the next (VSo).</summary>
    public int HSo => Elem;
    public int VSo => Buoc;

    /// <summary>Byte step at which a point of <paramref name="elem"/> bytes can start: its width, at least 1.</summary>
    public static int HethuocV(int elem, bool sign) => Math.Max(1, elem);

    /// <summary>Raw integer of <paramref name="elem"/> bytes at <paramref name="off"/>; -1 when the
    /// <paramref name="cap"/> bytes from there do not lie inside the image.</summary>
    public static long DocV(byte[] anh, long off, int elem, bool sign, bool bigEndian, int cap) =>
        elem is < 1 or > 8 || off < 0 || off + Math.Max(elem, cap) > anh.Length ? -1 : Raw.Get(anh, (int)off, elem, bigEndian, sign);

    /// <summary>Raw value that point <paramref name="k"/> stores (its value back through factor and
    /// offset); -1 for a missing point or a zero factor.</summary>
    public long DocV(int k) =>
        k < 0 || k >= Values.Length || Factor == 0 || !double.IsFinite(Values[k]) ? -1
        : (long)Math.Round((Values[k] - Offset) / Factor);

    /// <summary>
    /// Copy whose Values array is its own, so edits to the copy's Values leave this axis untouched;
    /// a null Values stays null.
    /// </summary>
    internal OlsAxis SaoDocLap()
    {
        var a = (OlsAxis)MemberwiseClone();
        a.Values = Values == null ? null! : (double[])Values.Clone();
        return a;
    }

    /// <summary>Trục phải đơn điệu tăng.</summary>
    public bool Monotonic()
    {
        // A dip smaller than 1e-9 below the previous value is accepted as equal, so rounding noise
        // does not break monotonicity.
        for (var i = 1; i < Values.Length; i++)
        {
            if (Values[i] < Values[i - 1] - 1e-9)
                return false;
        }
        // An axis with zero or one value never counts as monotonic, even though the loop found no
        // dip.
        return Values.Length > 1;
    }
}

/// <summary>
/// Một bảng (map): kích thước, địa chỉ, trục độc lập và định dạng phần tử.
/// </summary>
public sealed class OlsMap
{
    public string Name = " ", Desc = " ", Unit = " ";
    public uint Addr;
    public uint EndAddr;
    public int Rows = 1, Cols = 1;     // Rows = hàng, Cols = cột
    public int Elem = 2;
    public bool Be, Signed, Float;
    public double Factor = 1.0, Offset;
    public OlsAxis? X, Y;
    public int RecordAt;
    public int Precision;
    public bool Delta, PhanTram, BoHeSo;
    public double? ValueRangeMin, ValueRangeMax;
    public int? Leading;
    public byte SoMarker;
    public bool An;
    public int NhomSongSong;
    public bool CoXoayLuu;
    public double? ZoomXLuu, ZoomYLuu;
    public bool? NoiDiemLuu, LuoiLuu, NhanTrucLuu, NhanZLuu, Luoi3dLuu;
    public double? ZoomZLuu, SanZLuu, PhoiCanhLuu;
    public bool ChuaMo3dLuu, ChuToiUuLucMo;
    public uint Type;
    public bool ColumnDir;
    public bool Bit;     // một cờ mỗi bit
    public string? KhongDocDuoc;
    public OlsAxis? SoThuTuCot, SoThuTuHang;
    public bool GuongCot, GuongHang;
    public bool NghichDao;
    public string IdName = " ", Comment = " ";

    public bool Marker
    {
        get => SoMarker != 0;
        // Setting true keeps an existing nonzero marker number and only turns 0 into 1; setting
        // false always clears it.
        set => SoMarker = value ? (SoMarker != 0 ? SoMarker : (byte)1) : (byte)0;
    }

    public int ViewMode = 1;
    public uint RightSide = 2;
    public uint DataOrg;

    public string[] NhanCot = [];
    public string[] NhanHang = [];
    public string TenTrucNhanCot = F(), TenTrucNhanHang = F();
    public string DonViTrucNhanCot = F(), DonViTrucNhanHang = F();
    public double XoayLuu = 300;
    public int ThuMuc = -1;
    /// <summary>Whether the bar display shows the value range (both range bounds set).</summary>
    public bool Showrange;

    public int Gen;

    public bool CotCoNhan => NhanCot != null && NhanCot.Any(s => !string.IsNullOrEmpty(s));
    public bool HangCoNhan => NhanHang != null && NhanHang.Any(s => !string.IsNullOrEmpty(s));

    /// <summary>
    /// Adds 90 to the stored rotation and wraps into [0, 360), also for negatives: XoayLuu 300
    /// gives 30, XoayLuu -100 gives 350.
    /// </summary>
    public double Rot3d => ((XoayLuu + 90) % 360 + 360) % 360;

    /// <summary>
    /// Mirroring is applied before the row/column-major mapping. With Rows 2, Cols 3, row-major,
    /// GuongCot: Cell(0,0) = 2; column-major instead gives 4.
    /// </summary>
    public int Cell(int r, int c) { if (GuongCot) c = Cols - 1 - c; if (GuongHang) r = Rows - 1 - r; return ColumnDir ? c * Rows + r : r * Cols + c; }
    /// <summary>Byte offset of cell (r, c) from Addr (the byte holding it in a bit map).</summary>
    public long Abs(int r, int c) => Bit ? Cell(r, c) / 8 : (long)Cell(r, c) * Elem;
    /// <summary>Tọa độ (hàng, cột) của phần tử thứ <paramref name="k"/> trong ô nhớ, sau đủ mọi phép đảo.</summary>
    public (long r, long c) ToaDo(long k)
    {
        // Rows or Cols of 0 are treated as 1 so the division and modulo below never divide by
        // zero.
        var rows = Math.Max(1, Rows);
        var cols = Math.Max(1, Cols);
        var r = ColumnDir ? k % rows : k / cols;
        var c = ColumnDir ? k / rows : k % cols;
        if (GuongCot) c = cols - 1 - c;
        if (GuongHang) r = rows - 1 - r;
        return (r, c);
    }

    /// <summary>
    /// Shallow copy: axes and label arrays stay shared with this map.
    /// </summary>
    internal OlsMap SaoNong() => (OlsMap)MemberwiseClone();

    /// <summary>
    /// Unlike SaoNong, axes and label arrays are copied, so changes to the copy do not reach this
    /// map.
    /// </summary>
    internal OlsMap SaoChoViecNen()
    {
        var m = SaoNong();
        m.X = X?.SaoDocLap();
        m.Y = Y?.SaoDocLap();
        m.SoThuTuCot = SoThuTuCot?.SaoDocLap();
        m.SoThuTuHang = SoThuTuHang?.SaoDocLap();
        m.NhanCot = NhanCot == null ? null! : (string[])NhanCot.Clone();
        m.NhanHang = NhanHang == null ? null! : (string[])NhanHang.Clone();
        return m;
    }

    public int Count => Rows * Cols;
    /// <summary>
    /// Bit maps pack eight cells per byte and round up: 10 cells take 2 bytes.
    /// </summary>
    public int ByteLen => Bit ? (Rows * Cols + 7) / 8 : Rows * Cols * Elem;
    public bool Is2D => Rows > 1 && Cols > 1;
    public string Shape => Rows <= 1 || Cols <= 1
        ? (Rows * Cols).ToString() + nf()
        : Rows.ToString() + aa() + Cols.ToString();

    /// <summary>
    /// A bit cell past the end of the image reads as 0 instead of throwing.
    /// </summary>
    public double RawAt(byte[] img, int index) =>
        KhongDocDuoc != null ? double.NaN
        : Bit ? (Addr + (index / 8) < img.Length ? (img[Addr + index / 8] >> (index % 8)) & 1 : 0)
        : Raw.Num(img, (int)Addr + index * Elem, Elem, Be, Signed, Float);

    /// <summary>Giá trị vật lý từ giá trị thô.</summary>
    public double VatLy(double tho) => !NghichDao ? tho * Factor + Offset : tho != 0 ? Factor / tho + Offset : Offset;

    /// <summary>Giá trị thô mà giá trị vật lý <paramref name="v"/> phải mã hóa; phép ngược của <see cref="VatLy"/>.</summary>
    public double ThoTuGiaTri(double v) { var x = v / Factor - Offset / Factor; return NghichDao ? x != 0 ? 1 / x : 0 : x; }

    public double[,] Read(byte[] img)
    {
        var r = new double[Rows, Cols];
        for (var i = 0; i < Rows; i++)
            for (var j = 0; j < Cols; j++)
                r[i, j] = VatLy(RawAt(img, Cell(i, j)));
        return r;
    }

    /// <summary>Ghi vào ảnh, trả số phần tử thực sự đổi. Ném <see cref="ArgumentException"/> khi <paramref name="vals"/> khác
    /// kích thước hoặc chứa NaN/±∞; khi đó chưa ô nào bị ghi.</summary>
    public int Write(byte[] img, double[,] vals)
    {
        // Bounds and readability are checked before any cell is written.
        HanChe(img);
        if (vals == null || vals.GetLength(0) != Rows || vals.GetLength(1) != Cols)
            throw new ArgumentException("chiều vals " + Name + " phải " + Rows + "×" + Cols + jh(), nameof(vals));
        var doi = new List<(int idx, double v)>();
        for (var i = 0; i < Rows; i++)
            for (var j = 0; j < Cols; j++)
            {
                var idx = Cell(i, j);
                var v = vals[i, j];
                // Cells whose value equals the current physical value are skipped and not
                // validated.
                if (v.Equals(VatLy(RawAt(img, idx)))) continue;
                // Every changed value is validated before the first write, so one bad value leaves
                // the image untouched.
                Kiem(v);
                doi.Add((idx, v));
            }
        var changed = 0;
        foreach (var (idx, v) in doi)
            changed += WriteIdx(img, idx, v) ? 1 : 0;
        return changed;
    }

    /// <summary>Đổi riêng một ô.</summary>
    public bool WriteCell(byte[] img, int r, int c, double v)
    {
        HanChe(img);
        if (r < 0 || r >= Rows || c < 0 || c >= Cols)
            throw new ArgumentOutOfRangeException(JS(), JQ() + r + "," + c + " trong " + Rows + "×" + Cols + CS());
        Kiem(v);
        // Cell applies mirroring, so r and c are logical coordinates.
        return WriteIdx(img, Cell(r, c), v);
    }


    private void HanChe(byte[] a)
    {
        if (KhongDocDuoc != null) throw new InvalidOperationException(Rw() + Name + " không đọc/ghi được: " + KhongDocDuoc);
        // Addr + ByteLen is computed as unsigned, so a map extending past the image is rejected
        // before any byte is touched.
        if (Addr + ByteLen > a.Length)
            throw new InvalidOperationException(JI() + Name + " nằm ngoài ảnh (Addr 0x" + Addr.ToString("X") + " + " + ByteLen + " > " + a.Length + ")");
    }

    /// <summary>Giá trị ghi xuống ô phải hợp lệ: NaN và ±∞ bị từ chối, Factor = 0 cũng vậy.</summary>
    private void Kiem(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException("giá trị không hợp lệ " + v + " cho " + Name + JD());
        if (Factor == 0) throw new InvalidOperationException(JI() + Name + " có Factor = 0, thiết bị dựng ra 0 với mọi ô");
    }

    /// <summary>Làm tròn giá trị thô về số nguyên khi nó đủ gần số nguyên đó; nếu không thì cắt phần lẻ.</summary>
    internal static double VeTho(double raw)
    {
        var r = Math.Round(raw);
        // ulp is the distance to the next double above r, so the tolerance grows for large values.
        var ulp = Math.Abs(Math.BitIncrement(r) - r);
        // Values within max(1e-9, 4 ulp) of an integer snap to it, for example 2.9999999999
        // becomes 3. Anything further out is truncated toward zero, so 2.7 becomes 2 and -2.7
        // becomes -2.
        return Math.Abs(raw - r) <= Math.Max(1e-9, 4 * ulp) ? r : Math.Truncate(raw);
    }

    /// <summary>Mã hóa một ô nằm trong vùng chính của bảng; trả true khi ảnh thực sự đổi.</summary>
    private bool WriteIdx(byte[] img, int idx, double v)
    {
        var tho = ThoTuGiaTri(v);
        if (Bit)
        {
            var p = Addr + (idx / 8);
            // Any raw value of 1 or more sets the bit; everything below 1 clears it.
            var b = VeTho(tho) >= 1 ? 1 : 0;
            if (((img[p] >> (idx % 8)) & 1) == b) return false;
            // XOR flips the bit, which here always yields b because the bit differed.
            img[p] ^= (byte)(1 << (idx % 8));
            return true;
        }
        var off = (int)Addr + idx * Elem;
        // The old bytes are kept so the method reports true only when the encoding really changed
        // the image.
        var before = new byte[Elem];
        Array.Copy(img, off, before, 0, Elem);
        if (Float)
            Raw.SetFloat(img, off, Elem, Be, tho);
        else
        {
            var h = VeTho(tho);
            // Values beyond about ±9.2e18 saturate before the cast, since casting a double outside
            // the long range does not give a usable value.
            var n = h >= 9.2e18 ? long.MaxValue : h <= -9.2e18 ? long.MinValue : (long)h;
            // The integer is clamped to what Elem bytes can hold, so it never wraps: 300 in an
            // unsigned 1-byte cell is stored as 255.
            Raw.Set(img, off, Elem, Be, Raw.Clamp(n, Elem, Signed));
        }
        for (var i = 0; i < Elem; i++)
            if (img[off + i] != before[i])
                return true;
        return false;
    }
}
