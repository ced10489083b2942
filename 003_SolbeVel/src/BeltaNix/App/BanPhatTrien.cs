/*
 * Provides an exact, case-sensitive match of two non-blank strings and a label that depends on
 * DangMo.
 */
namespace BeltaNix.App
{
    internal static class BanPhatTrien
    {
        /// <summary>
        /// Null or whitespace on either side gives false; "ab" against "AB" also gives false.
        /// </summary>
        internal static bool DungMay(string? daGan, string hienTai)
            => !string.IsNullOrWhiteSpace(daGan) && !string.IsNullOrWhiteSpace(hienTai)
               && string.Equals(daGan, hienTai, StringComparison.Ordinal);

        internal static bool DangMo => false;

        /// <summary>
        /// With DangMo fixed at false, this is always the empty string.
        /// </summary>
        internal static string Nhan => !DangMo ? "" : " [OWNER DEVELOPMENT]";
    }
}
