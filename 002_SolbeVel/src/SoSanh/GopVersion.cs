namespace SolbeVel.SoSanh;

/// <summary>
/// Một ô mà các bản đổi khác nhau khi gộp kiểu <see cref="KieuGop.MoiThayDoi"/>.
/// </summary>
internal sealed class XungDotGop
{
    public int    DiaChi;
    public byte   Goc;
    /// <summary>Giá trị của từng bản đang gộp ở ô này, theo thứ tự danh sách đưa vào.</summary>
    public byte[] CacBan = Array.Empty<byte>();
    public byte   DaChon;             // giá trị đã lấy cho ô này

    public override string ToString()
        => DiaChi.ToString(ada.alq.a()) + ada.alq.t() + Goc.ToString(ada.alq.U()) + ada.alq.H()
           + string.Join(ada.alq.u(), Array.ConvertAll(CacBan, b => b.ToString(ada.alq.U())))
           + ada.alq.V() + DaChon.ToString(ada.alq.U());

}

internal sealed class KetQuaGop
{
    public byte[]     Anh = Array.Empty<byte>();
    public List<XungDotGop> XungDot = new();
    public int        SoByteDoi;

    public override string ToString()
        => $"{SoByteDoi}{ada.alq.v()}" + (XungDot.Count > 0 ? $"{ada.alq.J()}{XungDot.Count}{ada.alq.W()}" : ada.alq.F());
}

/// <summary>
/// == Gộp version — hợp nhiều phiên bản của cùng một ảnh gốc vào một ảnh ==
/// <para>
/// Ba kiểu gộp cho ba cách hiểu khác nhau về "phần thay đổi".
/// </para>
/// </summary>
internal static class GopVersion
{
    /// <param name="chiOGiongNhau">
    ///   <see cref="KieuGop.BanDauTruBanKhac"/>: chỉ bỏ thay đổi của bản đầu ở ô mà một bản khác
    ///   đổi y hệt. <see cref="KieuGop.ChiThayDoiChung"/>: chỉ lấy ô mà mọi bản đổi giống nhau.
    /// </param>
    public static KetQuaGop Gop(byte[] moc, IReadOnlyList<byte[]> cacBan, KieuGop kieu,
                                bool chiOGiongNhau = false)
    {
        var kq = new KetQuaGop();
        if (moc == null || cacBan == null || cacBan.Count == 0) return kq;

        int n = moc.Length;
        // A single null version aborts the whole merge with an empty result; the merge length is
        // the shortest image.
        foreach (var b in cacBan) { if (b == null) return kq; if (b.Length < n) n = b.Length; }
        if (n <= 0) return kq;

        var anh = new byte[n];
        Buffer.BlockCopy(moc, 0, anh, 0, n);

        for (int i = 0; i < n; i++)
        {
            byte goc = moc[i];
            switch (kieu)
            {
                // Bản sau bao giờ cũng thắng bản trước — tích lũy mọi chỉnh sửa.
                case KieuGop.MoiThayDoi:
                    byte chon = goc; bool xungDot = false; int soLanKhac = 0;
                    for (int v = 0; v < cacBan.Count; v++)
                    {
                        byte x = cacBan[v][i];
                        if (x == goc) continue;
                        soLanKhac++;
                        // A conflict is raised only when a later differing value disagrees with
                        // the value chosen so far; two versions making the same edit are not a
                        // conflict.
                        if (soLanKhac > 1 && x != chon) xungDot = true;   // hai bản trước khác nhau, bản nay lại khác nữa
                        // The last version that differs from the base wins.
                        chon = x;
                    }
                    anh[i] = chon;
                    if (xungDot)
                    {
                        var cac = new byte[cacBan.Count];
                        for (int v = 0; v < cacBan.Count; v++) cac[v] = cacBan[v][i];
                        kq.XungDot.Add(new XungDotGop { DiaChi = i, Goc = goc, CacBan = cac, DaChon = chon });
                    }
                    break;

                // Lấy thay đổi của bản đầu, trừ những ô mà các bản khác cũng đổi.
                case KieuGop.BanDauTruBanKhac:
                    byte dich = cacBan[0][i];
                    if (dich != goc)
                    {
                        bool coaiHoanToan = false;
                        for (int v = 1; v < cacBan.Count && !coaiHoanToan; v++)
                        {
                            byte b = cacBan[v][i];
                            if (b == goc) continue;
                            // Bản GIỐNG gốc chẳng nói gì; chỉ bản KHÁC gốc ở chính ô này mới quyết.
                            if (!chiOGiongNhau || b == dich) coaiHoanToan = true;
                        }
                        if (!coaiHoanToan) anh[i] = dich;
                    }
                    break;

                // Chỉ lấy ô mà mọi bản đều khác gốc (và, nếu chiOGiongNhau, đều giống nhau).
                case KieuGop.ChiThayDoiChung:
                    byte chung = cacBan[0][i];
                    if (chung != goc)
                    {
                        bool tatCaKhacGoc = true, tatCaGiongNhau = true;
                        for (int v = 1; v < cacBan.Count; v++)
                        {
                            byte b = cacBan[v][i];
                            // One version left at the base value is enough to keep the base byte.
                            if (b == goc) { tatCaKhacGoc = false; break; }
                            if (b != chung) tatCaGiongNhau = false;
                        }
                        if (tatCaKhacGoc && (!chiOGiongNhau || tatCaGiongNhau))
                            anh[i] = chung;
                    }
                    break;
            }
            // Counts bytes that end up differing from the base in every mode, conflicts included.
            if (anh[i] != goc) kq.SoByteDoi++;
        }

        kq.Anh = anh;
        return kq;
    }

    public static string CauXungDot(int soO)
        => soO > 0
            ? $"{soO}{ada.alq.w()}"
            : ada.alq.F();
}
