namespace SolbeVel.SoSanh;

/// <summary>Một vùng byte lệch liên tiếp: bắt đầu \u2192 kết thúc (exclusive).</summary>
sealed class VungLech
{
    /// <summary>
    /// Dau is inclusive and Cuoi exclusive, so Cuoi-1 is the last differing byte; SoByteLech can be
    /// less than Dai because up to khe equal bytes may sit inside a region.
    /// </summary>
    public int  Dau, Cuoi, SoByteLech;    // [Dau, Cuoi)
    public int  Dai => Cuoi - Dau;

    public override string ToString() => $"0x{Dau:X}–0x{Cuoi-1:X}  ({Dai} byte, {SoByteLech} lệch)";
}

/// <summary>Kết quả so sánh 2 ảnh calib. 
/// Lưu ý: <see cref="CoAnh"/> là độ dài phần CHUNG (= ngắn nhất).</summary>
sealed class KetQuaSoSanh
{
    public int                TongByteLech;
    /// <summary>
    /// Percentage is taken over the common length only; bytes past the shorter image are never
    /// counted, so a pure length difference gives 0% with LechCoAnh set.
    /// </summary>
    public double             PhanTram  => CoAnh == 0 ? 0 : TongByteLech * 100.0 / CoAnh;
    public List<VungLech>     Vung      = new();
    public int                CoAnh;
    public bool               LechCoAnh;       // 2 file khác độ dài
    public bool               ChamTran;        // vượt giới hạn số vùng, dừng quét sớm

    public override string ToString() => $"{TongByteLech} byte lệch ({PhanTram:F1}%), {Vung.Count} vùng"
        + (ChamTran ? "; dừng quét sớm" : "")
        + (LechCoAnh ? "; 2 file khác độ dài" : "");
}

/// <summary>
/// So sánh byte-với-byte hai ảnh calib. Gom vùng: hai byte lệch cách nhau không quá
/// <c>khe</c> byte giống nhau thì tính chung một vùng. Mặc định khe = 1.
/// </summary>
static class SoSanh
{
    /// <summary>Giới hạn số vùng ghi vào một <see cref="KetQuaSoSanh"/>; vượt quá thì dừng và đặt <c>ChamTran</c>.</summary>
    public const int TRAN_VUNG = 2000;

    /// <summary>
    /// A byte differs only when its absolute difference exceeds nguongChenh, so 0 means any change
    /// counts and 255 means nothing ever counts. Negative khe or nguongChenh are clamped to 0.
    /// </summary>
    public static KetQuaSoSanh So(byte[] goc, byte[] moi, int khe = 1, int nguongChenh = 0, int tranVung = TRAN_VUNG)
    {
        var kq = new KetQuaSoSanh();
        if (goc == null || moi == null) return kq;
        khe           = Math.Max(0, khe);
        nguongChenh   = Math.Max(0, nguongChenh);

        int n = Math.Min(goc.Length, moi.Length);
        kq.CoAnh      = n;
        kq.LechCoAnh  = goc.Length != moi.Length;

        VungLech cur = null;
        int boldaNoi = 0;            // số byte GIỐNG NHAU đang nối giữa 2 vùng lệch

        for (int i = 0; i < n; i++)
        {
            // Subtracting the smaller byte from the larger keeps the difference in 0..255 without
            // relying on signed wrap.
            bool lech = (goc[i] > moi[i] ? goc[i] - moi[i] : moi[i] - goc[i]) > nguongChenh;
            if (lech)
            {
                kq.TongByteLech++;
                if (cur == null)
                {
                    // The limit is checked only when a new region would start, so a run already
                    // open keeps growing; TongByteLech already includes the byte that triggered
                    // the stop, and later bytes are not counted.
                    if (kq.Vung.Count >= tranVung) { kq.ChamTran = true; break; }
                    cur = new VungLech { Dau = i };
                    kq.Vung.Add(cur);
                }
                cur.Cuoi = i + 1;
                cur.SoByteLech++;
                boldaNoi = 0;
            }
            else if (cur != null)
            {
                boldaNoi++;
                // With khe = 1, pattern X.X (one equal byte) stays one region, X..X (two equal
                // bytes) splits into two; the equal bytes never extend Cuoi unless another
                // difference follows.
                if (boldaNoi > khe) cur = null;           // quá khoảng trống \u2192 vùng mới
            }
        }
        return kq;
    }

    /// <summary>So sánh có DỊCH ALIGN THEO ĐỊA CHỈ. <c>doiChieu</c> dương thì bỏ <c>doiChieu</c> byte đầu của ảnh mới,
    /// âm thì bỏ ở đầu ảnh gốc; rồi <see cref="So"/> trên phần chung. Toạ độ vùng lệch được
    /// trả về theo ảnh gốc.</summary>
    public static KetQuaSoSanh SoLechDiaChi(byte[] goc, byte[] moi, int doiChieu, int khe = 1, int nguongChenh = 0, int tranVung = TRAN_VUNG)
    {
        if (goc == null || moi == null) return new KetQuaSoSanh();
        if (doiChieu == 0) return So(goc, moi, khe, nguongChenh, tranVung);

        // Example: doiChieu = -4 compares goc[4..] with moi[0..], so region offsets are shifted
        // back by 4 to read as original-image addresses.
        int boD = doiChieu > 0 ? 0  : -doiChieu;     // bỏ phần đầu của ảnh gốc
        int boM = doiChieu > 0 ? doiChieu : 0;       // bỏ phần đầu của ảnh mới
        int chung = Math.Min(goc.Length - boD, moi.Length - boM);
        // No overlap after the shift: result is empty with CoAnh = 0 but flagged as a length
        // mismatch.
        if (chung <= 0) return new KetQuaSoSanh { LechCoAnh = true };

        var g = new byte[chung];
        var m = new byte[chung];
        Buffer.BlockCopy(goc, boD, g, 0, chung);
        Buffer.BlockCopy(moi, boM, m, 0, chung);

        var kq = So(g, m, khe, nguongChenh, tranVung);
        // Shift must be applied after So, because So works on the trimmed copies starting at 0.
        foreach (var vung in kq.Vung) { vung.Dau += boD; vung.Cuoi += boD; }
        kq.LechCoAnh = goc.Length != moi.Length;        // cờ “khác độ dài” tính trên toàn bộ hai ảnh.
        return kq;
    }
}

/// <summary>Một vùng lệch kèm các map chứa trong nó (có thể là 0).</summary>
sealed class VungCoTen
{
    public VungLech             Vung;
    public List<SolbeVel.Map.OlsMap> Map  = new();
    public bool                 NgoaiMap      => Map.Count == 0;
    public bool                 TranNhieuMap  => Map.Count > 1;        // giao 2+ map \u2014 người dùng nên kiểm
    public override string ToString() => $"{Vung}  ({(NgoaiMap ? "(ngoài map)" : Map.Count==1 ? Ten(Map[0]) : Map.Count+" map: "+string.Join(", ",Map.Take(3).Select(Ten))+(Map.Count>3?"\u2026":""))}";
    static string Ten(SolbeVel.Map.OlsMap m) => string.IsNullOrWhiteSpace(m.Name) ? $"@0x{m.Addr:X}" : m.Name;
}

/// <summary>Gắn vùng lệch vào map theo giao cắt [Addr, Addr+ByteLen).</summary>
static class VungTheoMap
{
    public static List<VungCoTen> GanTen(KetQuaSoSanh kq, IReadOnlyList<SolbeVel.Map.OlsMap> maps)
    {
        var ketQua = new List<VungCoTen>();
        if (kq == null) return ketQua;
        var ds = (maps ?? Array.Empty<SolbeVel.Map.OlsMap>()).Where(m => m != null && m.ByteLen > 0)
                                         .OrderBy(m => m.Addr).ToList();
        foreach (var v in kq.Vung)
        {
            var vc = new VungCoTen { Vung = v };
            foreach (var m in ds)
            {
                // End computed in long so Addr + ByteLen cannot overflow int.
                long dau = m.Addr, cuoi = (long)m.Addr + m.ByteLen;
                // Maps are sorted by Addr, so once a map starts at or past the region end, all
                // later ones do too.
                if (dau >= v.Cuoi) break;                     // ds đã sắp theo địa chỉ \u2192 dừng sớm
                // Half-open overlap test: map [Addr, Addr+ByteLen) intersects region [Dau, Cuoi)
                // when it starts before Cuoi and ends after Dau.
                if (cuoi > v.Dau) vc.Map.Add(m);              // giao
            }
            ketQua.Add(vc);
        }
        return ketQua;
    }

    public static string TomTat(KetQuaSoSanh kq, IReadOnlyList<SolbeVel.Map.OlsMap> maps)
    {
        if (kq == null) return "";
        var gan = GanTen(kq, maps);
        int ngoai = gan.Count(x => x.NgoaiMap), nhieu = gan.Count(x => x.TranNhieuMap);
        var s = $"{kq.TongByteLech} byte lệch ({kq.PhanTram:F1}%), {kq.Vung.Count} vùng";
        if (nhieu > 0) s += $" · {nhieu} vùng giao 2+ map (cần kiểm)";
        if (ngoai > 0) s += $" · {ngoai} vùng ngoài map";
        if (kq.ChamTran) s += "; dừng quét sớm";
        return s;
    }
}
