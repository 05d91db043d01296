namespace Anvil.Sys;

using System.IO;

/// <summary>
/// Where Anvil keeps its files: %LocalAppData%\Anvil, or for a scratch copy that runs beside the normal one, the
/// folder named by the ANVIL_DATA environment variable.
/// </summary>
public static class Paths
{
    static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Anvil");

    static readonly string? Own = Environment.GetEnvironmentVariable("ANVIL_DATA") is { Length: > 0 } d ? Path.GetFullPath(d) : null;

    /// <summary>Settings, favourites, history and the log.</summary>
    public static string DataDir => Own ?? Home;

    /// <summary>True when ANVIL_DATA names a folder of its own.</summary>
    public static bool Scratch => Own != null;

    /// <summary>The licensing client's files. Always under the user's own folder, so a scratch folder never starts a fresh trial.</summary>
    public static string LicenceDir => Path.Combine(Home, "licence");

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
