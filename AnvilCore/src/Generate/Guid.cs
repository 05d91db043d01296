namespace Anvil.Core.Generate;

using System.Security.Cryptography;

/// <summary>
/// How a UUID is written out.
/// </summary>
public sealed record UuidFormat(bool Hyphens = true, bool UpperCase = false, bool Braces = false)
{
	/// <summary>The usual form: hyphens, lower case, no braces.</summary>
	public static readonly UuidFormat Default = new();
}

/// <summary>
/// Everything which can be worked out from a UUID without asking anything or going anywhere.
/// </summary>
/// <param name="Kind">What sort of identifier this is.</param>
/// <param name="Canonical">The canonical written form.</param>
/// <param name="Version">The version number, if there is one.</param>
/// <param name="Variant">Which family of UUIDs it belongs to.</param>
/// <param name="Timestamp">When it was made, for the sorts which say.</param>
/// <param name="Description">A sentence on the version.</param>
public sealed record UuidInfo(string Kind, string Canonical, int? Version, string Variant,
		DateTimeOffset? Timestamp, string Description);
