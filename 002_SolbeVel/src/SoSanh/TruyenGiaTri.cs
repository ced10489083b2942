using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>
/// == Truyền giá trị của một map từ bản này sang bản khác ==
/// </summary>
internal sealed class KetQuaTruyen
{
    public int    SoODoi;
    public int    SoOBoQua;
    public byte[] AnhDich = Array.Empty<byte>();   // giá trị ĐÃ ÁP LÊN bản sao của bản đích — chưa ghi đĩa

    /// <summary>
    /// Lý do không làm được.
    /// <para>
    /// <c>Truyen</c> <b>không chạm đĩa</b>; ai muốn ghi thì tự lấy <see cref="AnhDich"/>.
    /// </para>
    /// </summary>
    public string? LyDoTuChoi;          // null = tính được giá trị đích, SoODoi cho biết đổi bao nhiêu ô

    public bool LamDuoc => LyDoTuChoi == null;

    public override string ToString()
        => !LamDuoc ? ada.alq.X() + LyDoTuChoi
        : $"{SoODoi}{ada.alq.x()}" + (SoOBoQua > 0 ? $"{ada.alq.J()}{SoOBoQua}{ada.alq.Y()}" : ada.alq.F());

}

internal static class TruyenGiaTri
{
    public static KetQuaTruyen Truyen(OlsMap? mapNguon, byte[]? nguonOriginal, byte[]? nguonBan,
                                 OlsMap? mapDich, byte[]? dichHienTai, KieuTruyen kieu)
    {
        var kq = new KetQuaTruyen();
        if (mapNguon == null || mapDich == null || nguonBan == null || dichHienTai == null
            || (kieu != KieuTruyen.TuyetDoi && nguonOriginal == null))
        { kq.LyDoTuChoi = ada.alq.y(); return kq; }
        if (mapNguon.KhongDocDuoc != null) { kq.LyDoTuChoi = ada.alq.Z() + mapNguon.KhongDocDuoc; return kq; }
        if (mapDich.KhongDocDuoc != null) { kq.LyDoTuChoi = ada.alq.z() + mapDich.KhongDocDuoc; return kq; }

        if (mapNguon.Rows != mapDich.Rows || mapNguon.Cols != mapDich.Cols)
        {
            kq.LyDoTuChoi = $"{ada.alq.aA()}{mapNguon.Rows}{ada.alq.aa()}{mapNguon.Cols}{ada.alq.aB()}{mapDich.Rows}{ada.alq.aa()}{mapDich.Cols}{ada.alq.ab()}";
            return kq;
        }
        // Chênh/tỷ lệ không tính chéo giữa hai độ rộng ô khác nhau.
        if (kieu != KieuTruyen.TuyetDoi && mapNguon.Elem != mapDich.Elem)
        {
            kq.LyDoTuChoi = $"{ada.alq.aC()}{(kieu == KieuTruyen.ChenhLech ? ada.alq.aD() : ada.alq.ac())}{ada.alq.ad()}{ada.alq.aE()}" +
                            $"{mapNguon.Elem * 8}" + ada.alq.ae() + $"{mapDich.Elem * 8}" + ada.alq.aF();
            return kq;
        }

        double[,]? nguonGoc = null;                      // chỉ có nghĩa với chênh/tỷ lệ
        double[,] nguonMoi, dichCu;
        try
        {
            if (kieu != KieuTruyen.TuyetDoi) nguonGoc = mapNguon.Read(nguonOriginal!);
            nguonMoi = mapNguon.Read(nguonBan);
            dichCu = mapDich.Read(dichHienTai);
        }
        catch (Exception ex) { kq.LyDoTuChoi = ada.alq.af() + ex.Message; return kq; }

        var ra = (byte[])dichHienTai.Clone();
        for (int i = 0; i < mapDich.Rows; i++)
            for (int j = 0; j < mapDich.Cols; j++)
            {
                double giaTri;
                switch (kieu)
                {
                    case KieuTruyen.TuyetDoi: giaTri = nguonMoi[i, j]; break;
                    // Delta adds the source's change to the target's current value. Example:
                    // source 10 to 13 and target 20 gives 23.
                    case KieuTruyen.ChenhLech: giaTri = dichCu[i, j] + (nguonMoi[i, j] - nguonGoc![i, j]); break;
                    default:
                        if (nguonGoc![i, j] == 0) { kq.SoOBoQua++; continue; }   // gốc bằng 0 thì không có tỷ lệ — bỏ qua ô
                        // Ratio scales the target by the source's relative change. Example: source
                        // 10 to 12 and target 50 gives 60.
                        giaTri = dichCu[i, j] * (1.0 + (nguonMoi[i, j] - nguonGoc![i, j]) / nguonGoc![i, j]); break;
                }
                if (double.IsNaN(giaTri) || double.IsInfinity(giaTri)) { kq.SoOBoQua++; continue; }
                // Only cells whose write reports a change are counted; a write error stops the
                // transfer and discards the partly written copy.
                try { if (mapDich.WriteCell(ra, i, j, giaTri)) kq.SoODoi++; }
                catch (Exception ex) { kq.LyDoTuChoi = ada.alq.aG() + ex.Message; return kq; }
            }
        kq.AnhDich = ra;
        return kq;
    }

    public static string TenKieuTruyen(KieuTruyen k) => k switch
    {
        KieuTruyen.ChenhLech => ada.alq.aD(),
        KieuTruyen.TuyetDoi => ada.alq.ag(),
        _ => ada.alq.ac()
    };
}
