using System;
using System.Linq;
using System.Windows.Forms;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

// ============================================================================
//  A project's Eprom data line swap and inversion settings.
// ============================================================================
internal sealed class HoanDuongDuAn
{
    public bool Bat;
    public int[] Duong = HoanDuongEprom.Null;
    public bool[] Dao = new bool[16];
    public string CheDoEprom = "-";
    public bool DiaChiNguyen = true;

    // True when the line table is the one that swaps nothing.
    public bool BangLaNull => Duong.SequenceEqual(HoanDuongEprom.Null);

    // True when switched on and the table swaps lines, any line is inverted,
    // or the original addresses are not kept.
    public bool CoBienDoi => Bat && (!BangLaNull || Dao.Any(x => x) || !DiaChiNguyen);

    /// <summary>
    /// The arrays are cloned, so changing the copy's lines or inversions leaves this one untouched.
    /// </summary>
    public HoanDuongDuAn BanSao() => new()
    {
        Bat = Bat, Duong = (int[])Duong.Clone(), Dao = (bool[])Dao.Clone(),
        CheDoEprom = CheDoEprom, DiaChiNguyen = DiaChiNguyen
    };

    // The settings of the project that this feature reads - a missing Eprom
    // block counts as nothing switched on.
    internal static HoanDuongDuAn TuDuAn(OlsProject pr)
    {
        // Both a null project and a project without an Eprom block give the defaults: off, the
        // null table and nothing inverted.
        var epr = pr?.Eprom;
        if (epr is null) return new HoanDuongDuAn();
        // CheDoEprom is not read from the project and keeps "-".
        return new HoanDuongDuAn
        {
            Bat = epr.HoanDuongBat,
            Duong = (int[])epr.DuongDuLieu.Clone(),
            Dao = (bool[])epr.DaoDuLieu.Clone(),
            DiaChiNguyen = epr.DiaChiNguyen
        };
    }
}
