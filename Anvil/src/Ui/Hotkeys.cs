using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Anvil.Sys;

namespace Anvil.Ui;

/// <summary>
/// Global hotkeys. Applied once per run from the settings file. Changing a shortcut in
/// the app writes the file and tells you to start Anvil again, so a failed registration
/// reports through Problems instead of needing to be known early.
/// </summary>
public sealed class Hotkeys : IDisposable
{
    /// <summary>Every action you can attach a shortcut to, in the order the settings page shows them.</summary>
    public static readonly (string Id, string Name, string Detail)[] Actions =
    [
        ("paste", "Smart paste", "Brings Anvil to the front and opens the right tool for what is on the clipboard."),
    ];

    /// <summary>Reason each shortcut is not active, by action id. Empty is healthy.</summary>
    public Dictionary<string, string> Problems { get; } = [];

    public event Action<string, long>? Pressed;

    private readonly HwndSource _window;
    public IntPtr Handle => _window.Handle;
    public Hotkeys()
    {
        // A parent of -3 (HWND_MESSAGE) makes this a hidden message-only window that exists just
        // to receive WM_HOTKEY.
        _window = new HwndSource(new HwndSourceParameters("Anvil.Hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(WndProc);
    }

    public bool Holds(string id) => _held.ContainsValue(id);

    /// <summary>Number of actions currently registered with Windows.</summary>
    public int HeldCount => _held.Count;

    private readonly Dictionary<int, string> _held = [];

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // wParam carries the id given to RegisterHotKey; ids not held by this instance are left to
        // other handlers.
        if (msg == Native.WmHotkey && _held.TryGetValue(wParam.ToInt32(), out var id))
        {
            handled = true;
            // The timestamp is taken at the press so a listener can measure delay from there.
            Pressed?.Invoke(id, System.Diagnostics.Stopwatch.GetTimestamp());
        }
        return IntPtr.Zero;
    }

    /// <summary>Identifier Windows passes back, or 0 for an unknown action.</summary>
    public static int IdOf(string action) => Array.FindIndex(Actions, a => a.Id == action) + 1;

    /// <summary>Parses a combination such as "ctrl+shift+V" into modifiers and a virtual key code.</summary>
    public static (uint Modifiers, uint Key)? Parse(string combo)
    {
        uint mods = 0, key = 0;
        foreach (var part in combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "alt": mods |= Native.ModAlt; continue;
                case "ctrl" or "control": mods |= Native.ModControl; continue;
                case "shift": mods |= Native.ModShift; continue;
                case "win" or "windows": mods |= Native.ModWin; continue;
            }
            // Any non-modifier part that is not a known key makes the whole combination invalid; a
            // later key replaces an earlier one.
            if (!Enum.TryParse(part, true, out Key k) || k == Key.None) return null;
            key = (uint)KeyInterop.VirtualKeyFromKey(k);
        }
        // A bare key or bare modifiers is rejected; global shortcuts need both.
        return key != 0 && mods != 0 ? (mods, key) : null;
    }

    /// <summary>Display string such as "Ctrl+Shift+V" for a pressed key, or null for a modifier alone.</summary>
    public static string? Describe(Key key, ModifierKeys mods)
    {
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                 or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
            return null;
        // Shift alone is refused, since it would take over ordinary capital letters.
        if (mods == ModifierKeys.None || mods == ModifierKeys.Shift) return null;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>True when two combinations name the same modifiers and key.</summary>
    public static bool Same(string a, string b)
    {
        var pa = Parse(a); var pb = Parse(b);
        return pa != null && pb != null && pa.Value.Modifiers == pb.Value.Modifiers && pa.Value.Key == pb.Value.Key;
    }

    /// <summary>Whether a combination could be registered right now, released again straight away.</summary>
    public static bool Free(string combo)
    {
        var p = Parse(combo);
        if (p == null) return false;
        // The probe uses a fixed id on no window and unregisters straight away, so it never
        // touches held shortcuts.
        if (!Native.RegisterHotKey(IntPtr.Zero, 0x4A07, p.Value.Modifiers, p.Value.Key)) return false;
        Native.UnregisterHotKey(IntPtr.Zero, 0x4A07);
        return true;
    }

    /// <summary>Registers every configured shortcut, releasing whatever was set before.</summary>
    public void Take(IReadOnlyDictionary<string, string> combos)
    {
        // Release also clears Problems, so the dictionary only describes this call.
        Release();
        var seen = new Dictionary<(uint, uint), string>();
        foreach (var (id, _, _) in Actions)
        {
            if (!combos.TryGetValue(id, out var combo) || combo.Trim().Length == 0) continue;
            var p = Parse(combo);
            if (p == null) { Problems[id] = "“" + combo + "” is not a usable shortcut."; continue; }
            // Two actions with the same combination: the first one listed wins, the later one is
            // reported.
            if (seen.TryGetValue(p.Value, out var other)) { Problems[id] = combo + " is already used for “" + other + "”."; continue; }
            var keyId = IdOf(id);
            // NoRepeat stops a held key from firing Pressed repeatedly.
            if (Native.RegisterHotKey(_window.Handle, keyId, p.Value.Modifiers | Native.ModNoRepeat, p.Value.Key))
            {
                _held[keyId] = id;
                seen[p.Value] = Actions.First(a => a.Id == id).Name;
            }
            else Problems[id] = Marshal.GetLastWin32Error() == 1409 ? combo + " is already taken by another program." : "Windows would not register " + combo + ".";
        }
    }

    public void Release()
    {
        foreach (var id in _held.Keys) Native.UnregisterHotKey(_window.Handle, id);
        _held.Clear();
        Problems.Clear();
    }

    public void Dispose()
    {
        Release();
        _window.Dispose();
    }
}
