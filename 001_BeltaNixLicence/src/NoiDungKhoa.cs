/*
 * Holds a key's content as public mutable fields with no checks; string fields start from one
 * shared call and the plugin list starts empty.
 */
using System;

namespace BeltaNix.Licence;

/// <summary>
/// Nội dung của khoá.
/// </summary>
internal sealed class NoiDungKhoa
{
    public string MaKhoa = cl.dh.E();

    public DateTime Cap;

    public DateTime Het;

    public int Luot;

    /// <summary>
    /// Nullable, unlike Cap and Het, so this date can stay unset.
    /// </summary>
    public System.DateTime? Goi;

    public string May = cl.dh.E();

    public string TaiKhoan = cl.dh.E();

    public string Khach = cl.dh.E();

    public string Kho = cl.dh.E();

    public string[] Plugin = Array.Empty<string>();
}
