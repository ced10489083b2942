/*
 * Holds three project-update flags; SaoChep returns an independent memberwise copy.
 */
namespace SolbeVel.Map;

internal sealed class TuyChonCapNhatDuAn
{
  public bool Checksum, ChecksumChiKhiThieu, ChiMuc;
  internal TuyChonCapNhatDuAn SaoChep() => (TuyChonCapNhatDuAn)MemberwiseClone();
}
