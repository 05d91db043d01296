namespace Anvil.Core.Crypto;

/// <param name="HeaderJson">The header as JSON.</param>
/// <param name="PayloadJson">The payload as JSON.</param>
/// <param name="Algorithm">The header <c>alg</c> value.</param>
/// <param name="Type">The header <c>typ</c> value.</param>
/// <param name="KeyId">The header <c>kid</c> value.</param>
/// <param name="Claims">The payload claims.</param>
/// <param name="Status">The time-validity status.</param>
/// <param name="StatusText">A short human-readable explanation of the status.</param>
/// <param name="ExpiresAt">The <c>exp</c> claim, when present.</param>
/// <param name="NotBefore">The <c>nbf</c> claim, when present.</param>
/// <param name="IssuedAt">The <c>iat</c> claim, when present.</param>
/// <param name="SignatureLength">The signature length.</param>
/// <param name="IsUnsigned">Whether the token carries no signature.</param>
/// <param name="Warnings">Non-fatal notes about the token.</param>
public sealed record JwtToken(
    string HeaderJson,
    string PayloadJson,
    string Algorithm,
    string Type,
    string KeyId,
    IReadOnlyList<JwtClaim> Claims,
    JwtTimeStatus Status,
    string StatusText,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? NotBefore,
    DateTimeOffset? IssuedAt,
    int SignatureLength,
    bool IsUnsigned,
    IReadOnlyList<string> Warnings);
