namespace Anvil.Core.Format;

/// <summary>Small text helpers shared by the HTML and CSS formatters, which keep a document's own
/// newline style and write one indent unit throughout.</summary>
internal static class WebText
{
    /// <summary><c>\r\n</c> if <paramref name="text"/> has one anywhere, <c>\n</c> otherwise.</summary>
    public static string NewLineOf(string text)
        => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    /// <summary>One indent: a tab, or <paramref name="size"/> spaces (clamped to 0–16).</summary>
    public static string IndentUnit(bool useTabs, int size)
        => useTabs ? "\t" : new(' ', Math.Clamp(size, 0, 16));
}
