namespace Anvil.Core.Data;

/// <summary>
/// The structural report of one JSON input: the kind of the root value, how many values it
/// holds, how deeply it nests, its size in bytes, how many comments, trailing commas and
/// repeated names were met, and the warnings raised while reading it.
/// </summary>
public sealed record JsonReport(
    JsonKind     RootKind,
    long         ValueCount,
    int          Depth,
    long         Bytes,
    int          Comments,
    int          TrailingCommas,
    int          DuplicateKeys,
    IReadOnlyList<JsonWarning> Warnings);

/// <summary>
/// Receives every token the reader yields except comments, in input order, and is told once when
/// the input has been read through.
/// </summary>
internal abstract class JsonSink
{
    public abstract void Token(ref System.Text.Json.Utf8JsonReader r);
    public virtual void Finish() {}
}
