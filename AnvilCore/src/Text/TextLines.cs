namespace Anvil.Core.Text;

/// <summary>Splitting text into lines without losing the endings.</summary>
/// <remarks>
/// It is for the tools that work a line at a time and must hand every line back
/// exactly as it arrived, terminator included.
/// </remarks>
internal static class TextLines
{
    /// <summary>
    /// Every line of <paramref name="text"/>, in order, with its starting index,
    /// its length without the terminator, and the terminator's length.
    /// </summary>
    /// <remarks>
    /// A final line with no terminator is a line, so the count is the number of
    /// terminators plus whether there was anything after the last one.
    /// </remarks>
    internal static List<(int Start, int Length, int TerminatorLength)> Split(string text)
    {
        var lines = new List<(int Start, int Length, int TerminatorLength)>();
        int start = 0;

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch != '\n' && ch != '\r')
            {
                continue;
            }

            // "\r\n" is one terminator, not two empty lines.
            int terminator = ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
            lines.Add((start, i - start, terminator));
            // This skips the '\n' of a "\r\n" pair, so the loop's i++ lands just past the
            // terminator.
            i += terminator - 1;
            start = i + 1;
        }

        // Text ending in a terminator adds no empty last line, and empty text gives an empty list.
        if (start < text.Length)
        {
            // A terminator length of 0 marks the unterminated final line.
            lines.Add((start, text.Length - start, 0));
        }

        return lines;
    }

    /// <summary>
    /// The terminator a change from this text should use: whatever is already
    /// in it, because a file that ends its lines one way should not come back
    /// ending them the other. Plain <c>\n</c> for text with none.
    /// </summary>
    internal static string FirstEol(string text)
    {
        int found = text.AsSpan().IndexOfAny('\n', '\r');
        if (found < 0)
        {
            return "\n";
        }
        // Only the first terminator decides, so text with mixed endings follows whichever comes
        // first.
        return text[found] == '\n'
            ? "\n"
            : text.Length > found + 1 && text[found + 1] == '\n' ? "\r\n" : "\r";
    }

    /// <summary>
    /// Whether the text ends with a terminator, which says whether the changed
    /// text should as well: a file is not one line longer for being edited.
    /// </summary>
    internal static bool EndsWithEol(string text) =>
        text.Length > 0 && (text[^1] == '\n' || text[^1] == '\r');
}
