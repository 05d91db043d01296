// Stand-in for Mint.Client, the licensing client of Anvil's maker, which no package registry serves.
// It answers as a licence server that cannot be reached would leave it: the trial runs TrialDays from the
// first run it records under DataDirectory and is then Expired; every key entered is refused; refresh and
// the update check find no server and throw MintUnreachableException. Nothing here ever answers Licensed.
namespace Mint.Client;

using System.Globalization;
using System.IO;

/// <summary>Where a licence stands.</summary>
public enum LicenceState { None, Trial, Licensed, Expired, Revoked, NeedsCheck, VersionNotCovered }

/// <summary>A licence state with the sentence that explains it.</summary>
public sealed record LicenceStatus(LicenceState State, string Message)
{
    /// <summary>Whole days of the trial still to run; 0 outside a trial.</summary>
    public int TrialDaysLeft { get; init; }

    /// <summary>A licence file was found but did not pass its checks.</summary>
    public bool LicenceFileRejected { get; init; }

    /// <summary>True while the program may run: a current licence, or the trial.</summary>
    public bool CanRun => State is LicenceState.Licensed or LicenceState.Trial;
}

/// <summary>A newer release of the program.</summary>
public sealed record UpdateInfo(string Version);

/// <summary>What a refresh from the server found.</summary>
public sealed record LicenceCheck(LicenceStatus Status);

/// <summary>What an update check found; Update is null when the program is current.</summary>
public sealed record UpdateCheck(UpdateInfo? Update);

/// <summary>What the client is for and where it keeps its files.</summary>
public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public System.DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
    public string? TrialRegistryKey { get; set; }
}

/// <summary>The licence server could not be reached.</summary>
public sealed class MintUnreachableException : System.Exception
{
    public MintUnreachableException(string message) : base(message) { }
}

/// <summary>The licensing client: the status on this PC, a refresh from the server, keys and updates.</summary>
public sealed class MintClient
{
    readonly MintOptions _options;

    public MintClient(MintOptions options) => _options = options;

    /// <summary>The file holding the time of the first run, as Unix seconds.</summary>
    string TrialFile => Path.Combine(_options.DataDirectory, _options.Product + ".trial");

    /// <summary>The trial from the first run recorded here, or Expired once TrialDays have passed.</summary>
    public LicenceStatus GetStatus()
    {
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long first;
        try
        {
            if (!File.Exists(TrialFile))
            {
                Directory.CreateDirectory(_options.DataDirectory);
                File.WriteAllText(TrialFile, now.ToString(CultureInfo.InvariantCulture));
            }
            first = long.Parse(File.ReadAllText(TrialFile).Trim(), CultureInfo.InvariantCulture);
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.FormatException or System.OverflowException)
        {
            // A trial record that cannot be read or made gives no trial.
            return new LicenceStatus(LicenceState.Expired, "The trial record could not be read.");
        }
        // A first run recorded more than a day after now was not made by this client: no trial.
        if (first - now > 86_400) return new LicenceStatus(LicenceState.Expired, "The trial record is not valid.");
        // Only whole days passed are used, so the first day of the trial shows TrialDays left.
        long used = System.Math.Max(0, now - first) / 86_400;
        int left = (int)System.Math.Max(0, _options.TrialDays - used);
        return left == 0
            ? new LicenceStatus(LicenceState.Expired, $"The {_options.TrialDays}-day trial has ended.")
            : new LicenceStatus(LicenceState.Trial, left == 1 ? "1 day of the trial left." : $"{left} days of the trial left.") { TrialDaysLeft = left };
    }

    /// <summary>Asks the server for this PC's licence; no server answers.</summary>
    public System.Threading.Tasks.Task<LicenceCheck> RefreshAsync(bool force, System.Threading.CancellationToken cancel) =>
        System.Threading.Tasks.Task.FromException<LicenceCheck>(new MintUnreachableException("The licence server could not be reached."));

    /// <summary>Asks the server for a newer release; no server answers.</summary>
    public System.Threading.Tasks.Task<UpdateCheck> CheckForUpdateAsync(System.Threading.CancellationToken cancel) =>
        System.Threading.Tasks.Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    /// <summary>Offers a licence key; every key is refused, and the status stays as it was.</summary>
    public System.Threading.Tasks.Task<LicenceCheck> ActivateAsync(string key, System.Threading.CancellationToken cancel) =>
        System.Threading.Tasks.Task.FromResult(new LicenceCheck(GetStatus() with { Message = "This licence key was not accepted." }));
}
