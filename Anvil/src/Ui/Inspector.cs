namespace Anvil.Ui;

/// <summary>A labelled value, optionally tinted to show pass or fail.</summary>
public sealed record Fact(string Label, string Value, string? Tone = null);

/// <summary>A titled group of facts with an optional caveat underneath.</summary>
public sealed record Section(string Title, IReadOnlyList<Fact> Rows, string? Note = null);

/// <summary>Reading and writing the Windows clipboard without losing text to other programs.</summary>
public static class Board
{
    public static string Get()
    {
        // The clipboard is often briefly locked by another program; up to four tries 40 ms apart,
        // about 160 ms in all.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(40); }
        }
        // Failure reads as empty text, the same as a clipboard without text.
        return "";
    }

    public static bool Set(string text)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // copy: true leaves the text on the clipboard after Anvil exits.
            try { System.Windows.Clipboard.SetDataObject(text, copy: true); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(40); }
        }
        return false;
    }
}
