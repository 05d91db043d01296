namespace Anvil.Sys;

using System.IO;

/// <summary>Where Anvil keeps its files: %LocalAppData%\Anvil.</summary>
public static class Paths
{
    /// <summary>Settings, favourites, history and the log.</summary>
    public static string DataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Anvil");

    /// <summary>The switch for a scratch data folder that runs beside the normal copy; off in a release.</summary>
    public static bool Scratch => false;

    /// <summary>The licensing client's files.</summary>
    public static string LicenceDir => Path.Combine(DataDir, "licence");

    /// <summary>The SQLite store.</summary>
    public static string DbFile => Path.Combine(DataDir, "anvil.db");

    /// <summary>The switch that shows a development copy the stopped screen as if the trial had ended; off in a release.</summary>
    public static bool DevExpired => false;

    public static void EnsureDataDir()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LicenceDir);
    }
}
