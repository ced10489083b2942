namespace BeltaNix.App;

/// <summary>
/// The kinds of write that <see cref="KhoaGhi.LyDo"/> allows or refuses. SuaMap must stay 0:
/// MapEditorForm.LyDoGhi lets value 0 through for a project of its own (TepDuAn decides there).
/// </summary>
internal enum ViecGhi
{
    /// <summary>Edit values through a map.</summary>
    SuaMap = 0,
    /// <summary>Edit raw bytes (hexdump, paste, scripts).</summary>
    SuaTho,
    /// <summary>Save the project.</summary>
    Luu,
    /// <summary>Correct a checksum.</summary>
    SuaChecksum,
    /// <summary>Export or send a copy; the open file is not written.</summary>
    XuatAnh,
    /// <summary>Any other write (project properties, notes, …).</summary>
    Khac,
}
