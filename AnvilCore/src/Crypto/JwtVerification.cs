namespace Anvil.Core.Crypto;

/// <param name="Verdict">The outcome of the verification.</param>
/// <param name="Algorithm">The signing algorithm that was checked.</param>
/// <param name="Message">A short human-readable explanation of the verdict.</param>
public sealed record JwtVerification(JwtVerdict Verdict, string Algorithm, string Message)
{
    /// <summary>Whether the signature is valid.</summary>
    public bool IsVerified => Verdict == JwtVerdict.Verified;
}
