namespace Anvil.Core.Time;
/// <summary>
/// One row of the zone list: the ids, the display name, the offset and its text,
/// whether daylight saving applies, and a label.
/// </summary>
public sealed record ZoneRow(string Id, string DisplayName, string IanaId, TimeSpan Offset, string OffsetText, bool IsDaylightSaving, string Label);
