using System;
using System.IO;

namespace BeltaNix.Licence;

/// <summary>
/// Nơi lưu sổ đếm trong một tệp. Không đọc được thì coi như trống; không ghi được thì bỏ qua,
/// vì sổ còn nằm ở nơi lưu khác.
/// </summary>
internal sealed class ONhoFile : IONho
{
    private readonly string _duongDan;

    internal ONhoFile(string duongDan) => _duongDan = duongDan;

    public string? Doc()
    {
        try { return File.Exists(_duongDan) ? File.ReadAllText(_duongDan) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Ghi(string noiDung)
    {
        try
        {
            ThuMucDungChung.DamBao(Path.GetDirectoryName(_duongDan)!);
            GhiQuaTam.Ghi(_duongDan, noiDung);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
