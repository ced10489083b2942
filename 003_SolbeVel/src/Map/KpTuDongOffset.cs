namespace SolbeVel.Map;

/// <summary>
/// Automatic offset of a map pack: the axis values the pack carries are searched for in the image;
/// every place they occur votes for the shift between the pack address and that place. The shift
/// most maps agree on wins. Map cells are not used, because they may differ after tuning.
/// </summary>
internal static class KpTuDongOffset
{
    private const int TOI_DA_CHO = 64;

    internal static KetQuaTuDongOffset Tim(string duongDan, byte[]? anh)
    {
        var kq = new KetQuaTuDongOffset();
        if (anh == null || anh.Length == 0) { kq.LyDo = "There is no image to search in."; return kq; }
        var pack = KpPack.Doc(duongDan, null, out string lyDo);
        if (pack == null) { kq.LyDo = lyDo ?? "The map pack could not be read."; return kq; }
        if (pack.KhoiGiaTri is not { } khoi)
        {
            kq.LyDo = "The map pack carries no values, so its axes cannot be searched for." + (pack.LyDoKhongGiaTri is { } l ? " " + l : "");
            return kq;
        }
        var phieu = new Dictionary<long, (HashSet<OlsMap> Maps, int Truc)>();
        int trucO0 = 0;
        foreach (var (m, d) in pack.GiaTri)
        {
            bool coTruc = false, khopO0 = true;
            foreach (var (vt, dai, dc) in new[] { (d.ViTriX, d.DaiX, d.DiaChiX), (d.ViTriY, d.DaiY, d.DiaChiY) })
            {
                // An axis shorter than two 16-bit points, or all one byte, places nothing reliably.
                if (dai < 4 || vt < 0 || vt + dai > khoi.Length) continue;
                var mau = new ReadOnlySpan<byte>(khoi, vt, dai);
                if (mau.IndexOfAnyExcept(mau[0]) < 0) continue;
                coTruc = true;
                kq.SoTrucDo++;
                bool o0 = dc >= 0 && dc + dai <= anh.Length && anh.AsSpan((int)dc, dai).SequenceEqual(mau);
                if (o0) trucO0++; else khopO0 = false;
                int tu = 0;
                for (int lan = 0; lan < TOI_DA_CHO; lan++)
                {
                    int i = anh.AsSpan(tu).IndexOf(mau);
                    if (i < 0) break;
                    long lech = tu + i - dc;
                    (HashSet<OlsMap> Maps, int Truc) cu = phieu.TryGetValue(lech, out var c) ? c : (new HashSet<OlsMap>(ReferenceEqualityComparer.Instance), 0);
                    cu.Maps.Add(m);
                    phieu[lech] = (cu.Maps, cu.Truc + 1);
                    tu += i + 1;
                }
            }
            if (!coTruc) continue;
            kq.SoMapDo++;
            if (khopO0) kq.SoMapGiongO0++;
        }
        kq.GiongO0 = kq.SoTrucDo == 0 ? null : 100.0 * trucO0 / kq.SoTrucDo;
        kq.UngVien = phieu.Select(p => new UngVienOffset { DoDoi = p.Key, SoMap = p.Value.Maps.Count, Diem = 100.0 * p.Value.Truc / Math.Max(1, kq.SoTrucDo) })
            .OrderByDescending(u => u.SoMap).ThenByDescending(u => u.Diem).ThenBy(u => Math.Abs(u.DoDoi)).Take(10).ToList();
        if (kq.SoTrucDo == 0) { kq.LyDo = "No map of the pack has axis values to search for."; return kq; }
        var tot = kq.UngVien.FirstOrDefault();
        if (tot == null) { kq.LyDo = "None of the " + kq.SoTrucDo + " axes of the pack occurs in this image."; return kq; }
        if (kq.UngVien.Count > 1 && kq.UngVien[1].SoMap == tot.SoMap && kq.UngVien[1].Diem == tot.Diem)
        { kq.LyDo = "Several offsets fit equally well (" + tot.SoMap + " maps each)."; return kq; }
        if (tot.SoMap * 2 < kq.SoMapDo)
        { kq.LyDo = "The best offset places only " + tot.SoMap + " of " + kq.SoMapDo + " maps with axes."; return kq; }
        kq.DoDoi = tot.DoDoi;
        return kq;
    }
}
