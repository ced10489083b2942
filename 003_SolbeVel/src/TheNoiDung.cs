namespace SolbeVel;

/// <summary>
/// Thẻ nội dung: the name of the project the editor is working on, for whatever shows it
/// (a tab or a caption outside the editor form). The editor reports every switch of project.
/// </summary>
internal static class TheNoiDung
{
    /// <summary>File name of the working project, "" before the first one.</summary>
    internal static string DuAn { get; private set; } = "";

    /// <summary>Raised with the new name when the working project changes.</summary>
    internal static event Action<string>? Doi;

    internal static void DuAnDoi(string ten)
    {
        ten ??= "";
        // Reopening the same project leaves listeners alone.
        if (ten == DuAn) return;
        DuAn = ten;
        Doi?.Invoke(ten);
    }
}
