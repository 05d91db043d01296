/*
 * Immutable records hold certificate details: a read result groups certificates with notes and a
 * private-key flag, and each certificate carries names, validity, key, fingerprint and usage
 * fields.
 */
namespace Anvil.Core.Crypto;

public sealed record CertificateName(CertificateNameKind Kind, string Value);

/// <summary>
/// Record equality compares the list members by reference, so two instances whose lists have equal
/// contents but are separate objects are unequal.
/// </summary>
public sealed record CertificateInfo(
    string Subject,
    string Issuer,
    string CommonName,
    string SerialNumber,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    CertificateStatus Status,
    string StatusText,
    int DaysRemaining,
    IReadOnlyList<CertificateName> Names,
    string KeyType,
    int KeySize,
    string Curve,
    string SignatureAlgorithm,
    string Sha1Fingerprint,
    string Sha256Fingerprint,
    IReadOnlyList<string> KeyUsages,
    IReadOnlyList<string> ExtendedKeyUsages,
    bool IsCa,
    bool IsSelfSigned,
    bool SelfSignatureChecked,
    int Version);

public sealed record CertificateReadResult(IReadOnlyList<CertificateInfo> Certificates, IReadOnlyList<string> Notes, bool PrivateKeyFound);
