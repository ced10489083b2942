namespace BeltaNix.Licence;

/// <summary>
/// Mã và tên hiển thị của các plugin.
/// </summary>
public static class Plugin
{
    public const string Paccar = "RC810";

    public const string Detroit = "RC824";

    public const string Cat = "RC289";

    public const string Edc17 = "RC807";

    public const string Sid = "RC280";

    /// <remarks>
    /// Trật tự: Paccar, Detroit, Cat, Edc17, Sid.
    /// </remarks>
    public static readonly string[] TatCa =
    {
        cl.dh.BY(), cl.dh.By(), cl.dh.BZ(), cl.dh.Bz(), cl.dh.bA(),
    };

    /// <summary>Tên hiển thị của mã; mã lạ thì trả lại chính nó.</summary>
    public static string Ten(string ma) => ma switch
    {
        _ when ma == cl.dh.BY() => cl.dh.ba(),
        _ when ma == cl.dh.By() => cl.dh.bB(),
        _ when ma == cl.dh.BZ() => cl.dh.bb(),
        _ when ma == cl.dh.Bz() => cl.dh.bC(),
        _ when ma == cl.dh.bA() => cl.dh.bc(),
        _ => ma,
    };
}
