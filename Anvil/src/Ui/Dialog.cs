/*
 * Builds the settings page, the privacy and about page, the first-run welcome window and the small
 * dialog window they use. SettingsPage copies App.S into its controls in Shown, with _loading
 * raised so the change handlers that this filling fires do not write back. Each change the user
 * makes updates App.S and saves at once. Hotkey and history actions then call Shown again to
 * redraw. WelcomeDialog reuses PrivacyPage's Promise and Verify text. Dialog stacks parts above a
 * right-aligned button row, and Confirm and Ask turn it into a modal yes-or-no question.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Anvil.Sys;
using Anvil.Tools;
using Mint;

namespace Anvil.Ui;

/// <summary>Settings. Every change is written to disk the moment it is made; nothing waits for the program to close, so a power cut or a crash cannot lose it.</summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Only _historyList gets an initializer here; _theme is assigned in the constructor from
    /// Kit.Pills.
    /// </summary>
    readonly StackPanel _theme, _historyList = new StackPanel();
    /// <summary>
    /// All four text blocks start empty; Shown fills the first three, and _wipeNote is written only
    /// after a wipe.
    /// </summary>
    readonly TextBlock _fontText = Kit.T("", 13), _hotText = Kit.T("", 12.5, Kit.Dim, wrap: true), _historyText = Kit.T("", 12.5, Kit.Dim, wrap: true), _wipeNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly CheckBox _wrap = Kit.Check("Wrap long lines (Alt+Z)"),
        _lines = Kit.Check("Show line numbers"),
        _tray = Kit.Check("Keep Anvil in the notification area when its window is closed, so the shortcut still works"),
        _auto = Kit.Check("Start Anvil when I sign in to Windows (in the notification area)");
    readonly TextBox _hot = new() { Width = 200, IsReadOnly = true, TextAlignment = TextAlignment.Left };
    /// <summary>
    /// True while Shown pushes stored values into the controls, so that the Checked, Unchecked and
    /// pill callbacks this causes neither save nor touch the startup entry.
    /// </summary>
    bool _loading;

    public override string Title => "Settings";

    public SettingsPage()
    {
        // Pill values map 0 to "system", 1 to "light" and 2 to "dark"; the reverse mapping in
        // Shown must stay in step with this one.
        _theme = Kit.Pills(new (string, int)[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) }, 0, v =>
        {
            if (_loading) return;
            App.S.Theme = v == 2 ? "dark" : v == 1 ? "light" : "system";
            App.SaveSettings(applyNow: true);          // theme, size and the two lists redraw at once
        });
        foreach (var c in new[] { _wrap, _lines, _tray, _auto })
        {
            // Both events are needed because a toggle raises only one of them; all four boxes
            // share Changed, which rereads every box.
            c.Checked += (_, _) => Changed();
            c.Unchecked += (_, _) => Changed();
        }
        // Marking every key handled keeps the read-only box from acting on keys, so it only
        // records combinations.
        _hot.PreviewKeyDown += (_, e) =>
        {
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+Z
            // arrives as System with SystemKey Z.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Backspace or Delete empties the shortcut; when Describe returns null the key press
            // changes nothing.
            if (key is Key.Back or Key.Delete) SetHotkey("");
            else if (Hotkeys.Describe(key, Keyboard.Modifiers) is { } c) SetHotkey(c);
        };
        var useDefault = Kit.Btn("Use Ctrl+Alt+A", () => SetHotkey("Ctrl+Alt+A"), primary: true);
        // Shown runs afterwards so the count and the per-tool links reflect the emptied history.
        var clearHistory = Kit.Btn("Clear all history", () => { App.Data.ClearAllHistory(); Log.Write("History cleared from Settings."); Shown(); }, primary: true);
        var wipe = Kit.Btn("Clear everything", () =>
        {
            // Confirm returns false on Cancel or Escape, and nothing is cleared then.
            if (!Dialog.Confirm(Window.GetWindow(this), "Clear everything?",
                    "Every open tab is closed with whatever is in it, all saved history is deleted and the list of recently used tools is emptied. Favourites and settings are kept.",
                    "Clear everything", dangerous: true)) return;
            App.ClearEverything();
            Shown();
            // Shown never resets _wipeNote, so this message stays after the refresh above.
            Kit.Say(_wipeNote, "Done. Every tab was closed and all history was deleted.");
        });

        // Two headerless columns weighted 1 to 2; the colour callback picks Kit.Fg when its second
        // argument is 0 and Kit.Dim otherwise.
        var keys = new Table(("", 1, false), ("", 2, false));
        keys.SetRows([
            ["Ctrl+K", "Search for a tool by name or keyword; Enter opens it, Ctrl+Enter in a new tab"],
            ["Ctrl+T  /  Ctrl+W", "New tab  /  close the tab"], ["Ctrl+Tab, Ctrl+1 … 9", "Move between tabs"],
            ["Alt+Left  /  Alt+Right", "Step back and forward along a tab's trail of tools"],
            ["Ctrl+Shift+V", "Smart paste: recognise the clipboard and open the right tool"],
            ["Ctrl+O  /  Ctrl+S", "Load the input from a file  /  save the result to a file"],
            ["Ctrl+Shift+C", "Copy the result"], ["Ctrl+Shift+X", "Swap direction, where the tool is two-way"],
            ["Ctrl+L", "Clear the tool"], ["Ctrl+Enter", "Run again (generators make a fresh batch)"],
            ["Ctrl+D", "Add the tool to favourites, or remove it"],
            ["Ctrl +  /  Ctrl -  /  Ctrl 0", "Larger, smaller and normal text"], ["Alt+Z", "Word wrap on or off"],
        ], (_, c) => c == 0 ? Kit.Fg : Kit.Dim);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", Kit.Stack(12, _theme,
                Kit.Line2("Editor text size", Kit.Btn("A-", () => App.Zoom(-1), primary: true), _fontText, Kit.Btn("A+", () => App.Zoom(1), primary: true)),
                _wrap, _lines)),
            Kit.Titled("Smart paste shortcut", Kit.Stack(10,
                Kit.T("Press this anywhere in Windows: Anvil comes to the front, looks at what is on the clipboard and opens the right tool with it loaded.", 13, Kit.Dim, wrap: true),
                Kit.Line2(_hot, useDefault), _hotText, _tray, _auto)),
            Kit.Titled("History of inputs", Kit.Stack(10, Kit.T(
                    "Off unless you turn it on for a tool, with the clock button beside the tool's name. It then keeps that tool's last 30 " +
                    "inputs (each up to 64 KB), encrypted with Windows DPAPI so only your Windows account on this PC can read them. Tools that handle secrets (JWT, hashes with a key, passwords, certificates) never keep history, whatever is set here.",
                    13, Kit.Dim, wrap: true), _historyText, _historyList, clearHistory)),
            Kit.Titled("Clear everything", Kit.Stack(10, Kit.T(
                "Wipes all tabs and all history in one go. Nothing you paste is ever written to a log, a temporary file or a settings file in the first place.", 13, Kit.Dim, wrap: true), Kit.Line2(wipe), _wipeNote)),
            Kit.Titled("Keyboard", keys));
    }

    void Changed()
    {
        // Skips saving while Shown is loading values into the boxes.
        if (_loading) return;
        var s = App.S;
        s.Wrap = _wrap.IsChecked == true;
        s.LineNumbers = _lines.IsChecked == true;
        s.Tray = _tray.IsChecked == true;
        // The startup entry is rewritten only when the autostart box actually differs from the
        // stored value, so toggling wrap leaves it alone.
        if (s.Autostart != (_auto.IsChecked == true))
        {
            s.Autostart = _auto.IsChecked == true;                 // the startup Run entry is part of the setting
            Autostart.Set(s.Autostart);
        }
        App.SaveSettings(applyNow: true);
        // Runs after every change because the tray box may have changed.
        App.ApplyTray();
    }

    /// <summary>
    /// Saves without applying, re-registers the shortcut, then calls Shown so the box and its
    /// status read the new registration result.
    /// </summary>
    void SetHotkey(string combo) { App.S.Hotkey = combo; App.SaveSettings(applyNow: false); App.TakeHotkeys(); Shown(); }

    public override void Shown()
    {
        _loading = true;
        var s = App.S;
        // Any theme string other than "light" or "dark" shows as Follow Windows.
        Kit.SetPill(_theme, s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0);
        // Format "0.#" drops a zero fraction: 13 shows "13 pt", 12.5 shows "12.5 pt".
        _fontText.Text = $"{s.FontSize:0.#} pt";
        _wrap.IsChecked = s.Wrap;
        _lines.IsChecked = s.LineNumbers;
        _tray.IsChecked = s.Tray;
        _auto.IsChecked = s.Autostart;
        _hot.Text = s.Hotkey.Length > 0 ? s.Hotkey : "None";
        // Takes the first refusal message from any entry in Problems, or an empty string when none
        // is reported.
        var refused = App.Keys.Problems.Values.FirstOrDefault() ?? "";
        // Checked in order: no shortcut, then a refusal, then the development copy, then the
        // normal held message.
        _hotText.Text = s.Hotkey.Length == 0 ? "No shortcut is set. Click the box and press the keys you want."
            : refused.Length > 0 ? refused + " Click the box and press another combination."
            : App.DevHotkeys ? "Held (this development copy uses a test shortcut of its own)."
            : "Held. Click the box and press other keys to change it; Backspace removes it.";
        // Kit.Watch marks a refused shortcut; otherwise the usual dim colour.
        _hotText.Foreground = refused.Length > 0 ? Kit.Watch : Kit.Dim;

        // OfType<ITool> drops entries for which Toolbox.Get gives null, so ids with no matching
        // tool are neither counted nor listed.
        var kept = App.Data.HistoryTools().Select(Toolbox.Get).OfType<ITool>().ToList();
        // Only the first value of the pair is used here.
        var (total, _) = App.Data.HistoryCounts();
        _historyText.Text = kept.Count == 0 ? "History is off for every tool. Nothing is being remembered."
            : $"On for: {string.Join(", ", kept.Select(t => t.Name))}.  {total:N0} {(total == 1 ? "input" : "inputs")} remembered.";
        // The links are rebuilt each time because the set of tools with history changes.
        _historyList.Children.Clear();
        foreach (var t in kept)
        {
            // Each link captures its own tool; clicking turns that tool's history off and calls
            // Shown, which removes the link.
            var link = Kit.Link("Turn off and clear for " + t.Name, () => { App.Data.SetHistory(t.Id, false); Shown(); }, 12.5);
            link.Margin = new(0, 0, 0, 4);
            _historyList.Children.Add(link);
        }
        _loading = false;
    }
}

/// <summary>Stated once, in plain words, and repeated where it matters. Honest statements of a limit read better than hiding it.</summary>
public sealed class PrivacyPage : PageBase
{
    /// <summary>What to try with the network cable pulled or flight mode on. Shown on this page and in the first-run dialog, so the claims are checkable, not just asserted.</summary>
    public const string Verify = "You can check this yourself: unplug the network cable or switch on flight mode, and every tool keeps working exactly as before. With the network on, a monitor such as Windows Resource Monitor (Network tab) or your firewall's log shows Anvil contacting only bratavioapps.com, and only for the licence and update checks.";

    /// <summary>The promise. The first three lines are shown again in the first-run dialog.</summary>
    public static readonly string[] Promise =
    [
        "No tool ever makes a network request. Formatting, decoding, hashing, comparing, generating: all of it happens in this program, on this PC.",
        "The only times Anvil uses the network are to check its licence and to look for an update, both with the Bratavio store (bratavioapps.com). Neither carries anything you typed or pasted.",
        "No analytics, no crash upload, no remote fonts or scripts. Previews are drawn by Anvil itself, not by a browser. The Markdown preview does not fetch remote pictures unless you click to allow it for that one document.",
        "History of inputs is off. If you turn it on for a tool it is encrypted with Windows DPAPI, limited in size and clearable. Tools that handle secrets never keep history.",
        "Nothing you paste is written to a log, a temporary file or a settings file. The log holds only outcomes such as \"opened tool json\".",
    ];

    /// <summary>
    /// Joined with ToolLibraries.All in the constructor, so both lists need the same Who, Licence
    /// and Used fields.
    /// </summary>
    public static readonly (string Who, string Licence, string Used)[] Libraries =
    [
        (".NET 8 and WPF", "MIT", "the runtime and the window"),
        ("AvalonEdit", "MIT", "the text editor box"),
        ("Microsoft.Data.Sqlite, SQLitePCLRaw", "MIT, Apache-2.0", "settings and history store"),
        ("SQLite", "public domain", "the database engine"),
        ("BouncyCastle.Cryptography", "MIT", "licence and update signatures"),
    ];

    public override string Title => "Privacy and about";

    public PrivacyPage()
    {
        // Each promise becomes a row with its tick docked left and the text filling the rest of
        // the width.
        var list = new StackPanel();
        foreach (var line in Promise)
        {
            var row = new DockPanel { Margin = new(0, 0, 0, 9) };
            var tick = Bits.Glyph("\uE73E", 13, Kit.Good);                 // Segoe MDL2 "check mark"
            tick.VerticalAlignment = VerticalAlignment.Top;
            // The tick sits 3 units down from the row top and 11 units left of the text.
            tick.Margin = new(0, 3, 11, 0);
            DockPanel.SetDock(tick, Dock.Left);
            row.Children.Add(tick);
            row.Children.Add(Kit.T(line, 13.5, wrap: true));
            list.Children.Add(row);
        }

        var libs = new Table(("Library", 2, false), ("Licence", 1.2, false), ("Used for", 2.4, false));
        // Each row becomes a string array in header order: library, licence, use.
        libs.SetRows(Libraries.Concat(ToolLibraries.All).Select(l => new[] { l.Who, l.Licence, l.Used }).ToList(), (_, c) => c == 0 ? Kit.Fg : Kit.Dim);

        Content = Kit.Stack(14,
            Kit.Titled("What Anvil does with what you paste: nothing, anywhere but here", list),
            Kit.Titled("How to verify it", Kit.T(Verify, 13.5, wrap: true)),
            Kit.Titled("About", Kit.Stack(6,
                Kit.T($"Anvil {Licensing.Version}, an offline developer toolbox with {Toolbox.All.Count} tools.", 13.5),
                Kit.T("Published by Bratavioapps. Settings, favourites and any history you switch on are kept in " + Paths.DataDir + ".", 12.5, Kit.Dim, wrap: true))),
            Kit.Titled("Open-source libraries inside Anvil", libs));
    }
}

/// <summary>The one window shown the first time a person opens Anvil.</summary>
public sealed class WelcomeDialog : Dialog
{
    public WelcomeDialog() : base("Welcome to Anvil", 600)
    {
        Add(Kit.T("The small tools developers keep opening websites for, in one window that never sends anything anywhere.", 14, wrap: true), 12d);
        // Shows the first three promises, matching the note on Promise.
        foreach (var line in PrivacyPage.Promise.Take(3)) Add(Kit.T("•  " + line, 13, Kit.Dim, wrap: true), 9);
        Add(Kit.T(PrivacyPage.Verify, 13, Kit.Dim, wrap: true), 12d);
        var hotkey = App.S.Hotkey;
        // With no shortcut set, the sentence starts "Smart paste: " and names no keys.
        Add(Kit.T($"{(hotkey.Length > 0 ? "Press " + hotkey + " anywhere in Windows for smart paste: " : "Smart paste: ")}" +
            "Anvil looks at the clipboard, recognises what is on it and opens the right tool. Ctrl+K finds a tool by name.", 13, wrap: true), 12d);
        // Close is passed directly and DialogResult is never set, so Ask on this dialog returns
        // false.
        var ok = AddButton("Start using Anvil", Close, primary: false);
        // Focus is set once the window has loaded, so the first key press goes to this button.
        Loaded += (_, _) => ok.Focus();
    }
}

/// <summary>A small window in Anvil's own look over the main one: a column of parts, then its buttons on the right.</summary>
public class Dialog : Window
{
    /// <summary>
    /// No bottom margin here; the button row's top margin supplies the space.
    /// </summary>
    private readonly StackPanel _body = new() { Margin = new Thickness(26, 22, 26, 0) };
    private readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(26, 6, 26, 22),
    };

    public Dialog(string title, double width)
    {
        Title = title;
        Width = width;
        // Width is fixed by the caller and height grows to fit the parts.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Kit.Bg;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        var root = new DockPanel();
        // The button row is docked and added before the body, because a DockPanel's last child
        // fills the space left over.
        DockPanel.SetDock(_buttons, Dock.Bottom);
        root.Children.Add(_buttons);
        root.Children.Add(_body);
        Content = root;
        // The title is also added as the first part of the body, in large bold text.
        Add(Kit.T(title, 18, bold: true), 12);
        // Escape closes any dialog without saying yes.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        // Styles the window's title bar to match the theme.
        Bits.ThemedTitleBar(this);
    }

    /// <summary>Adds a part under the last, with this much space after it.</summary>
    protected void Add(UIElement part, double space)
    {
        // Replaces any margin the part already had; parts that are not FrameworkElements get no
        // spacing.
        if (part is FrameworkElement element) element.Margin = new Thickness(0, 0, 0, space);
        _body.Children.Add(part);
    }

    /// <summary>Adds a button to the right-hand row, after those already there.</summary>
    protected Button AddButton(string text, Action click, bool primary)
    {
        var button = Kit.Btn(text, click, primary);
        // An 8-unit left margin separates each button from the one before it.
        button.Margin = new Thickness(8, 0, 0, 0);
        _buttons.Children.Add(button);
        return button;
    }

    /// <summary>Shows the dialog over the owner and waits for it; true when it was closed by saying yes.</summary>
    public bool Ask(Window? owner)
    {
        // Centres on the owner only while it is visible; otherwise the dialog is centred on the
        // screen with no owner.
        if (owner is { IsVisible: true }) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog gives a nullable bool, so both null and false count as no.
        return ShowDialog() == true;
    }

    /// <summary>Asks before something that cannot be undone; Escape or Cancel says no.</summary>
    public static bool Confirm(Window? owner, string title, string text, string button, bool dangerous)
    {
        // Fixed width of 460; the height follows the text.
        var dialog = new Dialog(title, 460);
        dialog.Add(Kit.T(text, 13.5, wrap: true), 14);
        dialog.AddButton("Cancel", dialog.Close, primary: false);
        // Setting DialogResult to true on a modal window closes it and makes Ask return true.
        var yes = dialog.AddButton(button, () => dialog.DialogResult = true, primary: true);
        // A dangerous action paints the yes button's fill and border with Kit.Bad.
        if (dangerous) yes.Background = yes.BorderBrush = Kit.Bad;
        return dialog.Ask(owner);
    }
}
