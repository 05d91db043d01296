// Stand-in for the document model of ICSharpCode.AvalonEdit, the WPF text editor, which no package registry
// here serves for WPF. Only the members Anvil calls: the text, its length, its lines counted from the text
// (\r\n, \n and \r each end a line), and clearing the undo history.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of the text.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A range given by its start and length.</summary>
public sealed class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset => StartOffset + Length;
    int ISegment.Offset => StartOffset;
}

/// <summary>One line: where it starts, and its length without the line break.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int number, int offset, int length)
    {
        LineNumber = number;
        Offset = offset;
        Length = length;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
}

/// <summary>The editor's undo history, which the editor itself keeps.</summary>
public sealed class UndoStack
{
    internal event Action? Cleared;

    public void ClearAll() => Cleared?.Invoke();
}

/// <summary>The text an editor shows.</summary>
public sealed class TextDocument
{
    string _text = "";

    /// <summary>Offset of each line's first character; made when first asked for after a change.</summary>
    List<int>? _starts;

    public event EventHandler? TextChanged;

    public UndoStack UndoStack { get; } = new();

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _starts = null;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int TextLength => _text.Length;

    public int LineCount => Starts.Count;

    List<int> Starts
    {
        get
        {
            if (_starts != null) return _starts;
            var starts = new List<int> { 0 };
            for (int i = 0; i < _text.Length; i++)
            {
                char c = _text[i];
                if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n') i++;
                if (c is '\r' or '\n') starts.Add(i + 1);
            }
            return _starts = starts;
        }
    }

    /// <summary>Line number from 1 to LineCount.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount) throw new ArgumentOutOfRangeException(nameof(number), number, "Lines are numbered 1 to LineCount.");
        int start = Starts[number - 1];
        int end = number < Starts.Count ? Starts[number] : _text.Length;
        // The break at the end of the line is not part of it.
        if (end > start && _text[end - 1] == '\n') end--;
        if (end > start && _text[end - 1] == '\r') end--;
        return new DocumentLine(number, start, end - start);
    }

    /// <summary>The line that holds an offset.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        int at = Starts.BinarySearch(Math.Clamp(offset, 0, _text.Length));
        return GetLineByNumber(at >= 0 ? at + 1 : ~at);
    }
}
