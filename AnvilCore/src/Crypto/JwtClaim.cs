namespace Anvil.Core.Crypto;

/// <summary>
/// One claim that means something to a human being: the raw one, what it is called, and when it is if it is a time.
/// </summary>
public sealed record JwtClaim(
    /// <summary>The claim's own name in the token, such as <c>exp</c>.</summary>
    string Name,
    /// <summary>What the claim means: <c>expires</c>, <c>issued at</c> and so on.</summary>
    string Meaning,
    /// <summary>The claim's value exactly as the token carries it.</summary>
    string Value,
    /// <summary>The instant, for the dates; <c>null</c> when the claim is not a date.</summary>
    DateTimeOffset? Time,
    /// <summary>The instant in UTC; <c>null</c> when the claim is not a date.</summary>
    string? UtcText,
    /// <summary>The same instant as it falls on this machine; <c>null</c> when the claim is not a date.</summary>
    string? LocalText);
