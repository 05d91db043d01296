using System.Collections;
using System.Text;

namespace Anvil.Ui;

/// <summary>
/// Text over <see cref="CodeBox.EditorLimit"/>, held as its UTF-8 bytes with where each line
/// starts, so a line is decoded only when it is shown.
/// </summary>
public sealed class LargeText
{
    private readonly byte[] _buffer;
    private readonly int _length;
    /// <summary>The byte offset of each line's start; the first is 0.</summary>
    private readonly List<int> _starts = [0];

    /// <summary>The first <paramref name="length"/> bytes of the buffer, taken without a copy.</summary>
    public LargeText(byte[] utf8, int length)
    {
        _buffer = utf8;
        _length = length;
        // A line ends at \n, \r\n or a lone \r, as in the editor.
        for (int i = 0; i < length; i++)
        {
            if (utf8[i] == '\r' && i + 1 < length && utf8[i + 1] == '\n') i++;
            if (utf8[i] is (byte)'\n' or (byte)'\r') _starts.Add(i + 1);
        }
    }

    public static LargeText From(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return new LargeText(bytes, bytes.Length);
    }

    public ReadOnlyMemory<byte> Utf8 => _buffer.AsMemory(0, _length);

    public long Bytes => _length;

    /// <summary>Counted as the editor counts them: text ending in a line break has an empty last line.</summary>
    public int Lines => _starts.Count;

    /// <summary>Line <paramref name="index"/> from 0, without its line break.</summary>
    public string Line(int index)
    {
        int start = _starts[index], end = index + 1 < _starts.Count ? _starts[index + 1] : _length;
        while (end > start && _buffer[end - 1] is (byte)'\n' or (byte)'\r') end--;
        return Encoding.UTF8.GetString(_buffer, start, end - start);
    }

    public override string ToString() => Encoding.UTF8.GetString(_buffer, 0, _length);
}

/// <summary>
/// A large text's lines as list items, made as the list asks for them, so only the rows in view
/// are ever decoded.
/// </summary>
public sealed class RowList : IList
{
    /// <summary>
    /// A line longer than this shows only its start: one row of minified text can run to
    /// megabytes, which a list row cannot lay out.
    /// </summary>
    private const int Shown = 5000;
    private readonly LargeText _text;

    public RowList(LargeText text) => _text = text;

    public int Count => _text.Lines;

    public object? this[int index]
    {
        get
        {
            var line = _text.Line(index);
            return new Row(index + 1, line.Length > Shown ? line[..Shown] + " …" : line);
        }
        set => throw new NotSupportedException();
    }

    /// <summary>A row knows its own number, so lookup needs no search through the list.</summary>
    public int IndexOf(object? value) => value is Row row ? row.Number - 1 : -1;
    public bool Contains(object? value) => value is Row;
    public bool IsFixedSize => true;
    public bool IsReadOnly => true;
    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public IEnumerator GetEnumerator() { for (var i = 0; i < Count; i++) yield return this[i]; }
    public void CopyTo(Array array, int index) { }
    public int Add(object? value) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    public void Insert(int index, object? value) => throw new NotSupportedException();
    public void Remove(object? value) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>One line of the view, numbered from 1.</summary>
    public sealed record Row(int Number, string Text);
}
