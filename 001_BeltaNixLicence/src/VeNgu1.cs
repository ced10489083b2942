namespace BeltaNix.Licence;

/// <summary>
/// String table: the second lock's strings. Each accessor reads slot N of bto (N is the number in its name) and
/// calls btp(N) only when that slot is null. The table's text is not in this source: btp fills
/// the slot with a placeholder that names the slot, not with the text.
/// </summary>
internal static class VeNgu1
{
    internal static readonly string?[] bto = new string?[7];

    internal static string btp(int i)
    {
        return bto[i] = "[VeNgu1." + i + "]";
    }

    public static string Tieu0 => bto[0] ?? btp(0);
    public static string Tieu1 => bto[1] ?? btp(1);
    public static string Tieu2 => bto[2] ?? btp(2);
    public static string Tieu3 => bto[3] ?? btp(3);
    public static string Tieu4 => bto[4] ?? btp(4);
    public static string Tieu5 => bto[5] ?? btp(5);
    public static string Tieu6 => bto[6] ?? btp(6);
}
