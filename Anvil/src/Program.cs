namespace Anvil;

/// <summary>
/// The one entry point. App.xaml is built as a page rather than an application definition, so WPF makes no Main
/// of its own beside App.Main, the window.
/// </summary>
public static class Program
{
    [System.STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        // The switches reach App.OnStartup through StartupEventArgs.Args.
        app.Run();
    }

    /// <summary>The value given after a switch, such as "json" in --tool json; null when the switch is absent or last.</summary>
    public static string? Arg(string[] args, string name)
    {
        int at = System.Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}
