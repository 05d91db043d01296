namespace Anvil.Core;

using System;

/// <summary>A user-input problem with an optional location (1-based). Thrown by every parser and validator so the
/// shell can show "Line 14, column 3" and point at the bad character instead of a stack trace.</summary>
public sealed class InputException : Exception
{
    /// <summary>1-based line of the offending input, or 0 when unknown.</summary>
    public int Line { get; }

    /// <summary>1-based column of the offending input, or 0 when unknown.</summary>
    public int Column { get; }

    public InputException(string message, int line = 0, int column = 0, Exception inner = null) : base(message, inner)
    {
        // Zero means unknown position; Display then falls back to the bare message or the line
        // alone.
        Line = line;
        Column = column;
    }

    /// <summary>The message with "Line L, column C: " prefixed when a position is known.</summary>
    public string Display => Line > 0
        ? Column > 0 ? $"Line {Line}, column {Column}: {Message}" : $"Line {Line}: {Message}"
        : Message;

    /// <summary>Convert a char offset into a 1-based (line, column) pair for an input span.</summary>
    public static (int Line, int Column) Locate(ReadOnlySpan<char> text, int offset)
    {
        var line = 1;
        var column = 1;
        // Offsets past the end clamp to the text length, so the result is the position just after
        // the last character; a negative offset leaves (1, 1).
        offset = Math.Min(offset, text.Length);
        for (var i = 0; i < offset; i++)
        {
            if (text[i] == '\n')
            {
                line++;
                column = 1;
            }
            else if (text[i] != '\r')
            {
                column++;
            }
        }

        return (line, column);
    }
}
