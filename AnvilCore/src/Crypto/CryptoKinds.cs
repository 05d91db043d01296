namespace Anvil.Core.Crypto;

/// <summary>The hashes on offer, in the order they are offered. Md5 is the first member, so it is the default.</summary>
public enum HashKind { Md5, Sha1, Sha256, Sha384, Sha512, Crc32 }

/// <summary>How a key or secret is written: as text (its UTF-8 bytes), as hexadecimal, or as Base64.</summary>
public enum KeyFormat { Text, Hex, Base64 }

/// <summary>Where a certificate stands in its validity window, at the moment it was read.</summary>
public enum CertificateStatus { Valid, ExpiringSoon, Expired, NotYetValid }

/// <summary>The kinds of name a certificate's subject alternative names hold.</summary>
public enum CertificateNameKind { Dns, Email, Uri, IpAddress, Other }

/// <summary>Where a token stands against its exp and nbf claims.</summary>
public enum JwtTimeStatus { Valid, Expired, NotYetValid, NoExpiry }

/// <summary>The outcome of checking a token's signature.</summary>
public enum JwtVerdict { Verified, SignatureMismatch, NotSigned, AlgorithmNotSupported, WrongKeyKind }
