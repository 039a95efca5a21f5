namespace BelteVio.Helpers;

/// <summary>
/// Where the app keeps its files: %APPDATA%\beltevioWindows_full\.env and the data folder beside it.
/// </summary>
public static class AppPaths
{
    public static string BaseDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "beltevioWindows_full");

    public static string EnvFile => Path.Combine(BaseDir, ".env");

    /// <summary>Created when missing, so callers can write into it at once.</summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(BaseDir, "data");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string LogFile => Path.Combine(DataDir, "log.txt");
}
