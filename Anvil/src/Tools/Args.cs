using System.IO;
using System.Text;
using System.Windows;
using Anvil.Core;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// One cook's input and option values; the input is text, a `LargeText` or a file path, checked in
/// that order by `Text`.
/// </summary>
public sealed class Args
{
    readonly string? _text;
    readonly LargeText? _large;
    readonly Dictionary<string, object> _opts;
    string? _decoded;

    /// Progress and cancellation for a long cook.
    public Work Work { get; }

    /// The input arrives as text, a file, or a held `LargeText`, all of them decoded only if the tool
    /// wants the text. The options' values come in as `object`s, keyed by id.
    public string? FilePath { get; }
    /// <summary>
    /// Captured once at construction, so every read during one cook sees the same instant.
    /// </summary>
    public DateTimeOffset Now { get; } = DateTimeOffset.Now;

    public Args(string? text, LargeText? large, string? file, Dictionary<string, object> opts, Work work)
    {
        _text = text;
        _large = large;
        FilePath = file;
        _opts = opts;
        Work = work;
    }

    /// The text a tool reads, decoded (and for a file, read in full) at most once, which is why a tool
    /// may name it more than once.
    public string Text
    {
        // Null `_decoded` means not yet read, so an empty result is cached too; with no input at
        // all the text is "".
        get => _decoded ??= _text
            ?? _large?.ToString()
            ?? (FilePath is null ? "" : Encoding.UTF8.GetString(File.ReadAllBytes(FilePath)));
    }

    /// The input classed by size alone: a held `LargeText`, or a file past the large size.
    public bool IsLarge => _large is not null
        || (FilePath is not null && new FileInfo(FilePath).Length > CodeBox.EditorLimit);

    /// Whether the input came through empty, a file on disk counting as not.
    public bool IsEmpty => FilePath is null
        && _large is null && string.IsNullOrEmpty(_text);

    /// The input's bytes, exactly: for a `LargeText` that's its own buffer, and for a file it's the file.
    /// A text-only tool keeps reading `.Text`.
    public byte[] Bytes => FilePath is not null
        ? File.ReadAllBytes(FilePath)
        : _large is not null
          ? _large.Utf8.ToArray()
          : Encoding.UTF8.GetBytes(_text ?? "");

    /// A stream over the input exactly as `Bytes` is. The caller owns disposing it.
    public Stream Open()
    {
        // The wide sharing lets the file stay open while another process writes, renames or
        // deletes it.
        if (FilePath is not null)
            return new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);

        // Wraps the large buffer without copying when it is array-backed; otherwise it falls
        // through to `_text`, which is empty.
        if (_large is not null && System.Runtime.InteropServices.MemoryMarshal.TryGetArray(_large.Utf8, out ArraySegment<byte> segment))
            return new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false);

        // With neither a file nor an array-backed buffer, the stream holds the UTF-8 bytes of
        // `_text`, or nothing.
        return new MemoryStream(Encoding.UTF8.GetBytes(_text ?? ""), writable: false);
    }

    /// The input's size without decoding it: a file's length, a held buffer's bytes, the string's
    /// character count.
    public long Length => FilePath is not null
        ? new FileInfo(FilePath).Length
        : _large?.Bytes ?? _text?.Length ?? 0;

    /// <summary>
    /// Only a boxed `true` counts; a missing id or a value of another type reads as off.
    /// </summary>
    public bool Flag(string id) => _opts.TryGetValue(id, out object? value) && value is true;

    /// <summary>
    /// A missing id or a non-string value gives "", so callers compare without null checks.
    /// </summary>
    public string Choice(string id) => _opts.TryGetValue(id, out object? value) ? value as string ?? "" : "";
    public string Str(string id) => _opts.TryGetValue(id, out object? value) ? value as string ?? "" : "";
    /// <summary>
    /// A missing id or a non-int value, such as a boxed long or double, gives 0 rather than
    /// throwing.
    /// </summary>
    public int Int(string id) => _opts.TryGetValue(id, out object? value) && value is int n ? n : 0;
}

/// What a mode's run produces: the output shown in the shell's result tab and offered as a download.
public sealed class Result
{
    /// The output as text: shown in the result tab, and if no better file type fits, saved as that.
    /// Null when the output is `Binary` bytes (or nothing at all) instead.
    public string? Text;

    /// Output data encoded in UTF-8 bytes.
    public byte[]? Utf8;

    /// How much of `Utf8` is the output.
    public int Utf8Length;

    /// Zero or more sections of details shown in the output.
    public IReadOnlyList<Section>? Sections;

    /// Arbitrary GUI output other than plain text.
    public Func<FrameworkElement>? View;

    /// A second control shown in the output's preview pane.
    public Func<FrameworkElement>? Preview;

    /// Bytes the result saves as. Null when the output is `Text` (or `View`) instead.
    public byte[]? Binary;

    /// What it saves as; `output.bin` when a mode that sets `Binary` names nothing itself.
    public string BinaryName = "output.bin";

    /// Facts about the output, printed in their own pane below it.
    public List<string> Notes = [];

    /// One-line description of the output.
    public string? Info;

    /// The output's syntax for the highlighter.
    public string? Syntax;

    /// The output held as a `LargeText` instead of `Text`.
    public LargeText? Large;

    /// Just a plain text result.
    public static Result Of(string text, string? info = null) => new() { Text = text, Info = info };
    /// <summary>
    /// Sets only `Sections`, so `Text`, `View` and `Binary` stay null.
    /// </summary>
    public static Result Facts(params Section[] sections) => new() { Sections = sections };

    /// A two-column table used as output.
    public static Result Table(string title, IEnumerable<(string Name, string Value)> rows) => new()
    {
        Sections = [new(title, rows.Select(r => new Fact(r.Name, r.Value)).ToList())],
    };

    /// Appends a fact about this output, printed in its own pane below it.
    public Result Note(string note) { Notes.Add(note); return this; }

    /// Appends several facts about this output.
    public Result Note(IEnumerable<string> notes) { Notes.AddRange(notes); return this; }
}
