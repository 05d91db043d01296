using Anvil;
using Anvil.Sys;
using Anvil.Ui;

namespace Anvil;

/// Anvil runs in the tray: open it from there, or with the hotkey for smart pasting. --paste, --tool and --tray are
/// there for shortcuts and scripts:
///
///   Anvil.exe --paste                    the same as the hotkey, from anywhere in Windows
///   Anvil.exe --tool name                open a tool
///   Anvil.exe --tray                     go straight to the tray, for start-up
///
/// Start Anvil again while it is running and it hands the request to the open one rather than starting a second copy,
/// over a named pipe.
public partial class App : System.Windows.Application
{
    /// Set while capturing screenshots with --shot; a second copy then runs on instead of handing over.
    public static bool Shooting { get; private set; }

    /// One copy per session.
    System.Threading.Mutex _single;

    /// How often the licence, the window and the tray's tooltip refresh.
    readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer {Interval = System.TimeSpan.FromSeconds(30)};
    /// Checks how long the window has been closed; 45 seconds later its memory goes back to the system.
    readonly System.Windows.Threading.DispatcherTimer _idle = new System.Windows.Threading.DispatcherTimer {Interval = System.TimeSpan.FromSeconds(10)};

    /// The last time the window was open; drives _idle above.
    long _busyAt = System.Environment.TickCount64;

    /// Set once the memory has been trimmed, until the window opens again.
    bool _trimmed;

    /// The window, kept between showings.
    MainWindow _window;

    /// The licence server, checked in the background every 6 hours while Anvil stays open.
    long _licenceCheckedAt = System.Environment.TickCount64;

    System.Windows.Forms.NotifyIcon _tray;

    /// Menu items that need changing when the licence becomes Stopped.
    System.Windows.Forms.ToolStripMenuItem _menuPaste, _menuOpen, _menuSettings;

    /// The arguments given to this start-up, kept for the --tray check when the licence stops.
    string[] _args = System.Array.Empty<string>();

    /// --theme, for the screenshot pass: the settings file is never written by it.
    string _themeOverride;

    /// The pipe for this scratch area, worked out once in OnStartup.
    string _pipeName;

    /// Whether the licence let Anvil run at the last check; null before the first.
    bool? _running;

    /// The stopped balloon has been shown since the licence last stopped.
    bool _stoppedSaid;

    public static Anvil.Sys.Db Data { get; private set; }

    public static Anvil.Sys.Settings S { get; private set; } = new Anvil.Sys.Settings();

    public static Anvil.Ui.Hotkeys Keys { get; private set; }

    public static readonly long StartedAt = System.Diagnostics.Stopwatch.GetTimestamp();

    static App Me => (App)Current;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // The base call runs first so the application is fully set up before anything here depends
        // on it.
        base.OnStartup(e);
        _args = e.Args;
        // The hotkey has to keep working with no window open: closing the last window must not end the program.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Problem("UI", ex.Exception);
            ex.Handled = true;
        };

        // A scratch data folder gets a pipe and mutex of its own, so it runs beside the normal copy.
        string name = "Anvil.App" + (Paths.Scratch
            ? "." + System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                  System.Text.Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant())))[..10]
            : "");
        _pipeName = name;
        // --shot is looked up before the mutex, because a screenshot run must go on even when
        // another copy holds it.
        int shot = System.Array.IndexOf(e.Args, "--shot");
        Shooting = shot >= 0;
        // The mutex lives under Local\, so the single-copy rule holds per session; a different
        // user's session starts its own copy.
        _single = new System.Threading.Mutex(true, @"Local\" + name, out bool won);
        if (!won && !Shooting)
        {
            // --paste wins over --tool, and --tool over --tray; with none of them the running copy
            // is simply asked to show itself.
            string ask = System.Linq.Enumerable.Contains(e.Args, "--paste")
                ? "paste"
                : Program.Arg(e.Args, "--tool") is string tool ? "tool:" + tool
                : System.Linq.Enumerable.Contains(e.Args, "--tray")
                    ? ""
                    : "show";
            // A start for the tray asks nothing of the running copy.
            if (ask.Length > 0)
            {
                Send(name, ask);
            }
            // A second copy never loads data or takes the hotkey; it only hands the request over
            // and ends.
            Shutdown();
            return;
        }
        // A screenshot run that lost the mutex does not listen, since the pipe name belongs to the
        // copy that holds it.
        if (won)
        {
            new System.Threading.Thread(() => Listen(name)) {IsBackground = true}.Start();
        }

        // Settings must be loaded before the theme, the hotkey and the tray, which all read S.
        Data = new Db();
        S = Data.LoadSettings();
        Licensing.Reload();
        int th = System.Array.IndexOf(e.Args, "--theme");
        // --theme needs a value after it; given last on the line, it is ignored.
        if (th >= 0 && th + 1 < e.Args.Length)
        {
            _themeOverride = e.Args[th + 1];
        }
        ApplyTheme();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
            Dispatcher.BeginInvoke(ApplyTheme);

        Keys = new Hotkeys();
        Keys.Pressed += (_, _) => Ask("paste");
        _idle.Tick += (_, _) => TrimWhenIdle();
        _idle.Start();

        // A screenshot run stops here: no tray, no licence timer and no welcome, and Screenshots
        // ends the program itself.
        if (Shooting && shot + 1 < e.Args.Length)
        {
            Screenshots(e.Args[shot + 1]);
            return;
        }

        ApplyTray();
        // Changed can be raised from a background task, so the handler is moved onto the UI
        // thread.
        Licensing.Changed += () => Dispatcher.BeginInvoke((System.Action)ApplyLicence);
        ApplyLicence();

        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // The welcome window is a dialog and waits with no time limit, so it runs only once the window is up.
        if (!(System.Linq.Enumerable.Contains(e.Args, "--tray") && S.Tray))
        {
            string ask = System.Linq.Enumerable.Contains(e.Args, "--paste")
                ? "paste"
                : Program.Arg(e.Args, "--tool") is string tool ? "tool:" + tool : "show";
            // Loaded priority lets start-up finish before the window opens and the welcome dialog
            // blocks.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                Ask(ask);
                if (System.Environment.GetEnvironmentVariable("ANVIL_PERF") == "1")
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
                        Anvil.Sys.Log.Write($"Start-up: window ready {System.Diagnostics.Stopwatch.GetElapsedTime(StartedAt).TotalMilliseconds:0} ms after the process began; {System.Environment.WorkingSet / (1024 * 1024)} MB in use."));
                }
                Welcome();
            });
        }

        // One check at launch, then again every 6 hours while it stays.
        _ = LicenceBackground();
    }

    /// The only copy takes later starts over its pipe, which is what makes Anvil.exe --paste work: a second copy
    /// sends it and goes. The pipe carries no port and is open only to the same user.
    void Listen(string name)
    {
        while (true)
        {
            try
            {
                // One instance at a time: each request is read on its own connection, then the
                // pipe is made again for the next.
                using var pipe = new System.IO.Pipes.NamedPipeServerStream(name + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.CurrentUserOnly);
                pipe.WaitForConnection();
                using var read = new System.IO.StreamReader(pipe);
                string ask = read.ReadLine() ?? "";
                // An empty line or one of 80 characters or more is dropped, so a stray client
                // cannot pass a long tool name through.
                if (ask.Length > 0 && ask.Length < 80)
                {
                    // The listener runs on a background thread, so the request is handed to the UI
                    // thread before it touches the window.
                    Dispatcher.BeginInvoke(() => Ask(ask));
                }
            }
            catch (System.Exception)
            {
                // A client that connects and goes before the message arrives is not a reason to stop listening.
                System.Threading.Thread.Sleep(500);
            }
        }
    }

    static void Send(string name, string ask)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", name + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId, System.IO.Pipes.PipeDirection.Out,
                System.IO.Pipes.PipeOptions.CurrentUserOnly);
            // Waits up to 2 seconds for the running copy to open its pipe; after that the request
            // is lost.
            pipe.Connect(2000);
            using var w = new System.IO.StreamWriter(pipe);
            w.WriteLine(ask);
        }
        catch (System.Exception)
        {
            // No copy answered; nothing to be done about it.
        }
    }

    void Ask(string what)
    {
        // The window opens even when not licensed, so the stopped screen shows instead of a hotkey
        // doing nothing.
        ShowMain();
        if (!Licensing.Full)
        {
            return;
        }
        if (what == "paste")
        {
            _window.SmartPaste(Anvil.Ui.Board.Get());
        }
        else if (what.StartsWith("tool:"))
        {
            _window.OpenTool(what[5..]);
        }
    }

    /// Explain the hotkey once. Held until after Loaded, for the reason at the caller.
    void Welcome()
    {
        // Only one welcome: the "welcomed" mark is set before the dialog, so even a crash in it
        // will not ask again.
        if (!Licensing.Full || Shooting || Paths.Scratch || Data.Get("welcomed") != null)
        {
            return;
        }
        Data.Set("welcomed", "1");
        new WelcomeDialog().Ask(_window);
    }

    void ApplyTheme()
    {
        Kit.ApplyTheme(_themeOverride ?? S.Theme);
    }

    /// The switch for a spare development binding in place of the user's paste hotkey; off in a release.
    public static bool DevHotkeys => false;

    /// Take the paste hotkey if Full and the user's binding, else release it. Called at start-up and whenever the
    /// setting changes.
    public static void TakeHotkeys()
    {
        if (!Licensing.Full)
        {
            Keys.Release();
            return;
        }
        // Only the paste binding is held; Keys.Problems lists any binding Windows refused, for
        // instance one another program holds.
        Keys.Take(new System.Collections.Generic.Dictionary<string, string> {["paste"] = DevHotkeys ? "Ctrl+Alt+Shift+F9" : S.Hotkey});
        foreach (var (name, _) in Keys.Problems)
        {
            Log.Write("Shortcut could not be taken.");
        }
        Me._window?.Tick();
    }

    /// Also refreshes what is on screen when the look changed, which is what makes Settings fully live.
    public static void SaveSettings(bool applyNow = false)
    {
        Data.SaveSettings(S);
        if (applyNow)
        {
            Me.ApplyTheme();
            Me._window?.ApplyLook();
        }
    }

    /// Changes the shared text size by a step, or back to 13 with 0, up to 28 and down to 9.
    public static void Zoom(int by)
    {
        // 0 resets to 13; any other step is clamped, so from 27 a step of +3 gives 28.
        S.FontSize = by == 0 ? 13 : System.Math.Clamp(S.FontSize + by, 9, 28);
        SaveSettings(true);
        // The Settings page is rebuilt so its own controls take the new size at once.
        if (Me._window?.Showing == "Settings")
        {
            Me._window.Go("Settings");
        }
    }

    public static bool KeepInTray => S.Tray && Me._tray != null;

    /// Called when the "Keep in the tray" setting changes.
    public static void ApplyTray()
    {
        var app = Me;
        if (S.Tray && app._tray == null)
        {
            app.SetupTray();
            return;
        }
        if (!S.Tray && app._tray != null)
        {
            app._tray.Visible = false;
            app._tray.Dispose();
            app._tray = null;
            // With no tray left, a closed window comes forward so the running copy can still be reached.
            if (app._window is not {IsVisible: true} && !Shooting)
            {
                app.ShowMain();
            }
        }
    }

    /// The "Clear everything" button: every saved history item and every recent entry. Every tab closes first, which
    /// is what returns the memory of opened images; then LOH compaction and a full collection.
    public static void ClearEverything()
    {
        Me._window?.CloseAllTabs(true);
        Data.ClearAllHistory();
        Data.ClearRecent();
        Me._window?.RefreshSide();
        // CompactOnce applies to the next full blocking collection only, which the call below
        // makes.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        System.GC.Collect(System.GC.MaxGeneration, System.GCCollectionMode.Aggressive, true, true);
        // Finalizers run between the two collections, so the objects they free are reclaimed by
        // the second one.
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
        Log.Write("Clear everything: tabs closed, history deleted.");
    }

    /// Run, or stop, what depends on the licence: the hotkey, the tray menu, and the window's lock screen.
    void ApplyLicence()
    {
        bool full = Licensing.Full;
        // Nothing is done unless the licence state changed since the last call; the first call
        // always passes, as _running starts null.
        if (_running == full)
        {
            return;
        }
        _running = full;
        if (full)
        {
            _stoppedSaid = false;
            TakeHotkeys();
            Log.Write("Running: " + Licensing.ShortLabel(Licensing.Status) + ".");
        }
        else
        {
            Keys.Release();
            Log.Write("Stopped: " + Licensing.ShortLabel(Licensing.Status) + ". Shortcut released, tools closed.");
            // Said once, as a balloon, so the hotkey stopping is not a silent failure.
            if (!Shooting && !System.Linq.Enumerable.Contains((System.Collections.Generic.IEnumerable<string>)_args, "--tray"))
            {
                ShowMain();
            }
            if (!_stoppedSaid)
            {
                _stoppedSaid = true;
                // The balloon is shown once per stop; _stoppedSaid is cleared only when the
                // licence runs again.
                _tray?.ShowBalloonTip(15000, "Anvil has stopped",
                    Licensing.Status.State == Mint.Client.LicenceState.Expired
                        ? $"The {Licensing.TrialDays}-day trial has ended. Open Anvil to enter a licence key."
                        : "This PC's licence needs attention. Open Anvil to sort it out.",
                    System.Windows.Forms.ToolTipIcon.Warning);
            }
        }
        if (_menuPaste != null)
        {
            _menuPaste.Enabled = full;
        }
        if (_menuSettings != null)
        {
            _menuSettings.Text = full ? "Settings" : "Enter licence key…";
        }
        _window?.ShowLicence();
        _window?.Tick();
    }

    /// Hands the memory back to the system once the window has stayed closed for 45 seconds.
    void TrimWhenIdle()
    {
        // While the window is open, the idle clock keeps restarting, so 45 seconds are counted
        // only from its closing.
        if (_window is {IsVisible: true})
        {
            _busyAt = System.Environment.TickCount64;
            _trimmed = false;
            return;
        }
        if (_trimmed || System.Environment.TickCount64 - _busyAt < 45_000)
        {
            return;
        }
        // -1 for both sizes asks Windows to trim the working set; it is done once per closing,
        // until the window reopens.
        _trimmed = true;
        System.GC.Collect();
        Native.SetProcessWorkingSetSize(Native.GetCurrentProcess(), new System.IntPtr(-1), new System.IntPtr(-1));
    }

    void Tick()
    {
        ApplyLicence();
        _window?.Tick();
        if (_tray != null)
        {
            string tip = !Licensing.Full
                ? "Anvil  ·  stopped, a licence is needed"
                : S.Hotkey.Length > 0 ? "Anvil  ·  " + S.Hotkey + " for smart paste" : "Anvil";
            if (_tray.Text != tip)
            {
                // The tray's tooltip takes no more than 63 characters.
                _tray.Text = tip.Length > 63 ? tip[..63] : tip;
            }
        }
        // 21,600,000 ms is 6 hours.
        if (System.Environment.TickCount64 - _licenceCheckedAt > 21_600_000)
        {
            _licenceCheckedAt = System.Environment.TickCount64;
            _ = LicenceBackground();
        }
    }

    /// Refreshes the licence from the server, then looks for a newer Anvil and says so in a balloon.
    async System.Threading.Tasks.Task LicenceBackground()
    {
        try
        {
            Licensing.Set((await Licensing.Client.RefreshAsync(false, default)).Status);
            // The update check waits 20 seconds after the licence refresh, so the two requests are
            // spread out at start-up.
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(20));
            var update = (await Licensing.Client.CheckForUpdateAsync(default)).Update;
            if (update != null)
            {
                Licensing.PendingUpdate = update;
                _tray?.ShowBalloonTip(10000, "Anvil " + update.Version + " is available",
                    "Open Anvil and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (Mint.Client.MintUnreachableException)
        {
            // Offline: the next check tries again.
        }
        catch (System.Exception ex)
        {
            Log.Write("Licence check: " + ex.GetType().Name);
        }
    }

    public static void QuitForUpdate()
    {
        Me.Quit();
    }

    void ShowMain()
    {
        // The window is kept and only hidden between showings, so made once.
        _window ??= new MainWindow();
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
        {
            _window.WindowState = System.Windows.WindowState.Normal;
        }
        _window.Activate();
        // Activate alone may not bring the window forward when another program has the focus, as
        // when the hotkey fires.
        Native.ForceForeground(new System.Windows.Interop.WindowInteropHelper(_window).Handle);
        _window.Tick();
    }

    /// The window, made on first use without showing it.
    public static MainWindow Main()
    {
        return Me._window ??= new MainWindow();
    }

    void SetupTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        _menuPaste = new System.Windows.Forms.ToolStripMenuItem("Smart paste", null, (_, _) => Ask("paste"));
        _menuOpen = new System.Windows.Forms.ToolStripMenuItem("Open Anvil", null, (_, _) => ShowMain());
        _menuSettings = new System.Windows.Forms.ToolStripMenuItem("Settings", null, (_, _) =>
        {
            ShowMain();
            if (Licensing.Full)
            {
                _window.Go("Settings");
            }
        });
        menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {_menuPaste, _menuOpen, _menuSettings, new System.Windows.Forms.ToolStripSeparator()});
        menu.Items.Add("Exit", null, (_, _) => Quit());
        menu.Opening += (_, _) =>
        {
            _menuPaste.ShortcutKeyDisplayString = S.Hotkey;
            _menuPaste.Enabled = Licensing.Full;
        };
        _tray = new System.Windows.Forms.NotifyIcon {Text = "Anvil", Visible = true, ContextMenuStrip = menu};
        try
        {
            _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Environment.ProcessPath);
        }
        catch
        {
            _tray.Icon = System.Drawing.SystemIcons.Application;
        }
        _tray.MouseClick += (_, click) =>
        {
            if (click.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowMain();
            }
        };
        _tray.BalloonTipClicked += (_, _) =>
        {
            ShowMain();
            if (Licensing.Full && Licensing.PendingUpdate != null)
            {
                _window.Go("Licence");
            }
        };
        // The licence may already have stopped before the tray existed, when ApplyLicence had no
        // menu to change.
        if (_menuSettings != null && !Licensing.Full)
        {
            _menuSettings.Text = "Enter licence key…";
        }
    }

    public static new void Exit()
    {
        Me.Quit();
    }

    void Quit()
    {
        _timer.Stop();
        _idle.Stop();
        Keys.Dispose();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        if (_window != null)
        {
            // Tabs close and Quitting is set before Close, so the window really closes rather than
            // hiding to the tray.
            _window.CloseAllTabs(false);
            _window.Quitting = true;
            _window.Close();
        }
        try
        {
            // The data store closes last, after the window that may still write to it.
            Data.Dispose();
        }
        catch (System.Exception)
        {
            // Quitting anyway.
        }
        Shutdown();
    }

    /// --shot folder: the home page and every page after it as PNG files, or the stopped page when unlicensed.
    async void Screenshots(string folder)
    {
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            var window = new MainWindow();
            _window = window;
            if (!Licensing.Full)
            {
                // The short waits let the window lay out and render before each capture.
                await System.Threading.Tasks.Task.Delay(600);
                Shot(window, System.IO.Path.Combine(folder, "TrialEnded.png"));
            }
            else
            {
                await System.Threading.Tasks.Task.Delay(500);
                Shot(window, System.IO.Path.Combine(folder, "Home.png"));
                // PageKeys is copied to a list before the loop, because Go may change it.
                foreach (string key in System.Linq.Enumerable.ToList(window.PageKeys))
                {
                    window.Go(key);
                    await System.Threading.Tasks.Task.Delay(400);
                    Shot(window, System.IO.Path.Combine(folder, key + ".png"));
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Write("Screenshots: " + ex.GetType().Name);
        }
        Shutdown();
    }

    /// Renders the window's content at 1264 by 781, twice the pixels, into a PNG file.
    public static void Shot(System.Windows.Window window, string file)
    {
        var content = (System.Windows.FrameworkElement)window.Content;
        // The content is moved into a fixed-size frame so every shot has the same size, whatever
        // the window's size.
        window.Content = null;
        var frame = new System.Windows.Controls.Border
        {
            Child = content,
            Width = 1264,
            Height = 781,
            Background = Kit.Bg,
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(frame, System.Windows.Media.TextFormattingMode.Display);
        frame.Measure(new System.Windows.Size(1264, 781));
        frame.Arrange(new System.Windows.Rect(0, 0, 1264, 781));
        frame.UpdateLayout();
        // 192 DPI is twice the 96 default, so 1264 by 781 becomes 2528 by 1562 pixels.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(2528, 1562, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(frame);
        frame.Child = null;
        // The content is detached from the frame before it goes back, since an element can have
        // only one parent.
        window.Content = content;
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = System.IO.File.Create(file);
        png.Save(stream);
    }
}
