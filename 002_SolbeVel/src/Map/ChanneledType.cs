namespace SolbeVel.Map;

/// <summary>
/// Script kinds of the non-integer areas, as eTimNhom/eThay and eKieuDuLieu read them: one flag per
/// bit, and 4-byte floats big- or little-endian. Integer kinds come from TaoScript.TenDataOrg.
/// </summary>
public static class ChanneledType
{
    public const string ThapLuc = "her_8_bit", ThapPhanBe = "eBit_LoHi", ThapPhanLe = "ebit_eo_VMAX";
}
