namespace SolbeVel.Map;

/// <summary>The product as it names itself in files it writes.</summary>
internal static class AppInfo
{
    internal const string ProductName = "MIROVIA Tune";
}
