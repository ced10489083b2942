namespace SolbeVel;

/// <summary>Fixed sizes of the Mirovia look, in 96-DPI pixels (scaled by the control that uses them).</summary>
internal sealed class ThuocDoMirovia
{
    /// <summary>Height of a pane title bar (<see cref="Map.TieuDeKhung"/>): the classic bar is 22;
    /// the themed one is taller to match the 23 px rows of the themed map list.</summary>
    internal int TieuDeChieuCao { get; } = 28;
}

internal static class MiroviaThemeThuocDo
{
    private static readonly ThuocDoMirovia MacDinh = new();

    extension(MiroviaTheme)
    {
        /// <summary>The sizes of the Mirovia look.</summary>
        internal static ThuocDoMirovia Metrics => MacDinh;
    }
}
