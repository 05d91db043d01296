namespace Anvil.Sys;

using System.Globalization;
using System.IO;

/// <summary>
/// anvil.log in the data folder. It holds outcomes only, such as "opened tool json": never a value that was pasted
/// or typed, which is why Problem keeps an exception's type and stack but not its message.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    static string LogFile => Path.Combine(Paths.DataDir, "anvil.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(LogFile, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // A log that cannot be written is no reason to stop.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>An exception caught at where; the message is left out, since it may quote the input.</summary>
    public static void Problem(string where, Exception ex) => Write(where + ": " + ex.GetType().FullName + Environment.NewLine + ex.StackTrace);
}
