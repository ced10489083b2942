using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence;

/// <summary>
/// String table: the licence gate's strings. Each accessor reads slot N of bto (N is the number in its name) and
/// calls btp(N) only when that slot is null. The table's text is not in this source: btp fills
/// the slot with a placeholder, the hex SHA-256 of the slot's name, so that the two slots that
/// BiMat reads as hex halves of its secret read as hex; it is not the text.
/// </summary>
internal static class VeNgu2
{
    internal static readonly string?[] bto = new string?[64];

    internal static string btp(int i)
    {
        return bto[i] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("VeNgu2." + i)));
    }

    public static string Tieu0 => bto[0] ?? btp(0);
    public static string Tieu1 => bto[1] ?? btp(1);
    public static string Tieu2 => bto[2] ?? btp(2);
    public static string Tieu3 => bto[3] ?? btp(3);
    public static string Tieu4 => bto[4] ?? btp(4);
    public static string Tieu5 => bto[5] ?? btp(5);
    public static string Tieu6 => bto[6] ?? btp(6);
    public static string Tieu7 => bto[7] ?? btp(7);
    public static string Tieu8 => bto[8] ?? btp(8);
    public static string Tieu9 => bto[9] ?? btp(9);
    public static string Tieu10 => bto[10] ?? btp(10);
    public static string Tieu16 => bto[16] ?? btp(16);
    public static string Tieu17 => bto[17] ?? btp(17);
    public static string Tieu18 => bto[18] ?? btp(18);
    public static string Tieu19 => bto[19] ?? btp(19);
    public static string Tieu21 => bto[21] ?? btp(21);
    public static string Tieu22 => bto[22] ?? btp(22);
    public static string Tieu23 => bto[23] ?? btp(23);
    public static string Tieu24 => bto[24] ?? btp(24);
    public static string Tieu25 => bto[25] ?? btp(25);
    public static string Tieu26 => bto[26] ?? btp(26);
    public static string Tieu27 => bto[27] ?? btp(27);
    public static string Tieu28 => bto[28] ?? btp(28);
    public static string Tieu29 => bto[29] ?? btp(29);
    public static string Tieu30 => bto[30] ?? btp(30);
    public static string Tieu31 => bto[31] ?? btp(31);
    public static string Tieu32 => bto[32] ?? btp(32);
    public static string Tieu33 => bto[33] ?? btp(33);
    public static string Tieu34 => bto[34] ?? btp(34);
    public static string Tieu35 => bto[35] ?? btp(35);
    public static string Tieu36 => bto[36] ?? btp(36);
    public static string Tieu37 => bto[37] ?? btp(37);
    public static string Tieu38 => bto[38] ?? btp(38);
    public static string Tieu39 => bto[39] ?? btp(39);
    public static string Tieu40 => bto[40] ?? btp(40);
    public static string Tieu41 => bto[41] ?? btp(41);
    public static string Tieu42 => bto[42] ?? btp(42);
    public static string Tieu43 => bto[43] ?? btp(43);
    public static string Tieu44 => bto[44] ?? btp(44);
    public static string Tieu45 => bto[45] ?? btp(45);
    public static string Tieu46 => bto[46] ?? btp(46);
    public static string Tieu47 => bto[47] ?? btp(47);
    public static string Tieu48 => bto[48] ?? btp(48);
    public static string Tieu49 => bto[49] ?? btp(49);
    public static string Tieu50 => bto[50] ?? btp(50);
    public static string Tieu51 => bto[51] ?? btp(51);
    public static string Tieu52 => bto[52] ?? btp(52);
    public static string Tieu53 => bto[53] ?? btp(53);
    public static string Tieu54 => bto[54] ?? btp(54);
    public static string Tieu55 => bto[55] ?? btp(55);
    public static string Tieu56 => bto[56] ?? btp(56);
    public static string Tieu57 => bto[57] ?? btp(57);
    public static string Tieu58 => bto[58] ?? btp(58);
    public static string Tieu59 => bto[59] ?? btp(59);
    public static string Tieu60 => bto[60] ?? btp(60);
    public static string Tieu61 => bto[61] ?? btp(61);
    public static string Tieu62 => bto[62] ?? btp(62);
    public static string Tieu63 => bto[63] ?? btp(63);
}
