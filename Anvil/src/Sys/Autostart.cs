namespace Anvil.Sys;

using Microsoft.Win32;

/// <summary>The sign-in entry: a value under the user's Run key that starts Anvil with --tray.</summary>
public static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue("Anvil", "\"" + Environment.ProcessPath + "\" --tray");
        else key.DeleteValue("Anvil", throwOnMissingValue: false);
    }
}
