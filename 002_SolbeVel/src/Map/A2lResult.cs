/*
 * Holds the outcome of an A2L import: the parsed maps, notes, skipped count, base address and
 * offset candidates, plus a self-check result. LyDoKhoaGhi turns that self-check into the message
 * that blocks saving the .cal.
 */
namespace SolbeVel.Map;

/// <summary>Result of importing an A2L.</summary>
public sealed class A2lResult
{
    public string Module = "";

    public string Project = "";

    public System.Collections.Generic.List<OlsMap> Maps = new System.Collections.Generic.List<OlsMap>();

    public System.Collections.Generic.List<string> Notes = new System.Collections.Generic.List<string>();

    public uint Base;

    public long Nen;

    public long? OffsetTay;

    public long? OffsetNhoNhat;

    public long? OffsetLonNhat;

    public long OffsetTuDong
    {
        get
        {
            // Computed in long so the negated uint cannot wrap, e.g. Base 0x80000000 gives
            // -2147483648.
            return 0L - Base;
        }
    }

    public bool Be;

    public int Skipped;

    public KetQuaTuKiem TuKiem;

    /// <summary>Why the .cal cannot be saved, or null if it can.</summary>
    public string LyDoKhoaGhi
    {
        get
        {
            // With no self-check this returns an empty string, which is not the null that means
            // saving is allowed.
            if (TuKiem == null)
            {
                return "";
            }

            // An explicit reason from the self-check takes priority; otherwise only the three
            // verdicts below give a message, and any other verdict returns null.
            if (TuKiem.LyDoKhoaGhi != null)
            {
                return TuKiem.LyDoKhoaGhi;
            }

            switch (TuKiem.Nen)
            {
                case KetLuanKiem.ChuaKiemDuoc:
                    return "No match: " + TuKiem.NenTong.ToString() + " out of " + 8.ToString() + " ROM bytes match the A2L base.";

                case KetLuanKiem.Lech:
                case KetLuanKiem.KhongRo:
                    return "Suspicious base: " + TuKiem.NenTiLe.ToString("F2") + " of the matching keys are in the wrong direction (" + TuKiem.NenTang.ToString() + " out of " + TuKiem.NenTong.ToString() + ").";
            }

            return null;
        }
    }
}
