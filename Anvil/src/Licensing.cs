namespace Anvil;

using Mint.Client;

public static class Licensing
{
    public const string LiveServer = "https://ralsatia.com";
    public const string Product = "anvil";
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;
    const bool Dev = false;
    public const string ServerUrl = "https://ralsatia.com";
    public static readonly System.DateOnly ReleasedOn = new(2026, 10, 12);
    public static string StoreUrl => ServerUrl + "/p/anvil";
    public static string ManageUrl => ServerUrl + "/licence";

    public static string Version {
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// The wall clock, the one every check here reads.
    static System.DateTimeOffset Clock() {
        return System.DateTimeOffset.UtcNow;
    }

    // Where the clock-back mark lives: a DWord of 1 once the trial has run out, a QWord of the newest Unix time any
    // run has seen.
    static string MarkKey => @"Software\Mint\anvil";

    static MintClient _client;

    public static MintClient Client => _client ??= new MintClient(new MintOptions {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Anvil.Sys.Paths.LicenceDir,
        TrialRegistryKey = null,
    });

    static LicenceStatus _status = new(LicenceState.Trial, "");

    /// Read again only this often, so every repaint of the window does not reread the file.
    static long _statusAt;

    public static LicenceStatus Status {
        get
        {
            // The status is cached for 60 seconds; after that the next read reloads it from disk.
            if (System.Environment.TickCount64 - _statusAt >= 60_000)
            {
                Reload();
            }
            return _status;
        }
    }

    /// True while Anvil may run: a current licence, or the trial.
    public static bool Full => Status.CanRun && !Anvil.Sys.Paths.DevExpired;

    public static void Reload()
    {
        // The time is stamped before the load, so a failed load is not retried on every read for
        // the next minute.
        _statusAt = System.Environment.TickCount64;
        try
        {
            Anvil.Sys.Paths.EnsureDataDir();
            // Every status, read from disk or set from the server, passes through Guard before it
            // is stored.
            _status = Guard(Client.GetStatus());
        }
        catch (System.Exception ex)
        {
            // On failure the previous status stays; before any load succeeds that is the Trial
            // default.
            Anvil.Sys.Log.Write("Licence: " + ex.Message);
        }
    }

    public static event System.Action Changed;

    /// Set by a background check that found a newer Anvil.
    public static UpdateInfo PendingUpdate { get; set; }

    public static void Set(LicenceStatus status)
    {
        _status = Guard(status);
        _statusAt = System.Environment.TickCount64;
        Changed?.Invoke();
    }

    /// The clock cannot be wound back to start a fresh trial. Two checks behind it, which are why changing a date
    /// stops Anvil rather than quietly restoring it: a mark forever once the trial has ended, and the newest Unix time
    /// any run has seen. Moving the clock back up to a day is tolerated; going back further is read as a reset.
    static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkKey)!;
            long now = Clock().ToUnixTimeSeconds();
            // A missing or non-QWord Seen reads as 0, so a first run can never count as a clock
            // set back.
            long seen = key.GetValue("Seen") is long v ? v : 0;
            bool gone = key.GetValue("TrialEnded") != null;
            // The mark is made from any Expired status, so it also stays after a later licence,
            // for that licence's removal.
            if (s.State == LicenceState.Expired && !gone)
            {
                key.SetValue("TrialEnded", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            // Seen only moves forward; a clock set back leaves the newer value for the check
            // below.
            if (now > seen)
            {
                key.SetValue("Seen", now, Microsoft.Win32.RegistryValueKind.QWord);
            }
            // Only a trial is checked; a licence or another state is passed on as is, after the
            // marks are written.
            if (s.State != LicenceState.Trial)
            {
                return s;
            }
            if (gone)
            {
                return new LicenceStatus(LicenceState.Expired, $"The trial has ended.")
                {LicenceFileRejected = s.LicenceFileRejected};
            }
            // 86,400 seconds is one day: a clock up to a day behind the newest seen time is
            // accepted as drift.
            if (seen - now > 86_400)
            {
                return new LicenceStatus(LicenceState.Expired, $"The PC's clock is set earlier than the last time Anvil ran, so the trial cannot continue. Correct the clock, or enter a licence key.")
                {LicenceFileRejected = s.LicenceFileRejected};
            }
        }
        catch (System.Exception ex)
        {
            Anvil.Sys.Log.Write("Licence marks: " + ex.Message);
        }
        return s;
    }
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.Expired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.NeedsCheck => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}
