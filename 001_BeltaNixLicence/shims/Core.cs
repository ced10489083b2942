// Stands in for the small members that net48 lacks: File.Move with overwrite,
// OperatingSystem.IsWindows, char.IsAsciiLetterOrDigit and Dictionary.TryAdd.
namespace BeltaNix.Licence;

internal static class CoreNet48
{
    extension(File)
    {
        /// <summary>With <paramref name="ghiDe"/>, an existing target is replaced in one step.</summary>
        public static void Move(string nguon, string dich, bool ghiDe)
        {
            if (ghiDe && File.Exists(dich)) File.Replace(nguon, dich, null);
            else File.Move(nguon, dich);
        }
    }

    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    extension(char)
    {
        public static bool IsAsciiLetterOrDigit(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    }

    public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey khoa, TValue giaTri) where TKey : notnull
    {
        if (d.ContainsKey(khoa)) return false;
        d.Add(khoa, giaTri);
        return true;
    }
}
