namespace SolbeVel.Map;

/// <summary>Kế hoạch chép một map sang map khác trục cho một chế độ (chỉ data, kèm trục, tải lấy mẫu) —
/// <see cref="HopChepKhacTruc"/> chỉ vẽ nó ra.</summary>
internal sealed class KeHoachChepKhacTruc
{
    /// <summary>One axis of the plan: its points on both sides and where they differ.</summary>
    internal sealed class Truc
    {
        internal string Ten = "";
        /// <summary>False for an axis that is not stored in the image; GhiChu then says why.</summary>
        internal bool TrongRom;
        internal string? GhiChu;
        internal double[] Nguon = [], Dich = [];
        /// <summary>Zero-based indexes of the points that differ.</summary>
        internal int[] DiemKhac = [];
        /// <summary>Maps of the target project that use the same axis bytes.</summary>
        internal List<OlsMap> MapDungChung = [];

        internal bool Khac => DiemKhac.Length > 0 || Nguon.Length != Dich.Length;
    }

    internal Truc X = new() { Ten = "X" }, Y = new() { Ten = "Y" };
    internal int SoO, SoOKhac;
    internal bool KemTruc, TaiLayMau;
    internal List<string> GhiChu = [];
    internal List<string> LyDoTuChoi = [];
    /// <summary>The byte runs the copy writes into the target image.</summary>
    internal List<(long Addr, byte[] Byte)> Ghi = [];

    internal bool ChepDuoc => LyDoTuChoi.Count == 0;
    internal bool CoTrucKhac => X.TrongRom && X.Khac || Y.TrongRom && Y.Khac;
    /// <summary>Writing the axes also changes other maps that share them — the user must confirm.</summary>
    internal bool CanXacNhanTrucDungChung =>
        KemTruc && new[] { X, Y }.Any(t => t.TrongRom && t.Khac && t.MapDungChung.Count > 0);
}
