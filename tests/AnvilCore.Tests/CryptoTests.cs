/*
 * Exercises the Anvil.Core.Crypto helpers: JWT decoding and signature checks, reading certificates
 * from PEM text, hashing with several algorithms, HMAC, and digest comparison. Token builds each
 * test token locally, so a test controls both the algorithm and the signature bytes. Every
 * time-dependent call receives the fixed Noon instant instead of the clock, which keeps texts such
 * as expiry counts the same on every run. Several tests share Hs256 as their signed reference
 * token.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Anvil.Core.Crypto;

namespace Anvil.Core.Tests;

public class CryptoTests
{
    /// <summary>
    /// A fixed "now" that is passed to every decoder and used as the certificate's start, so
    /// relative status texts are computed from a known point.
    /// </summary>
    static readonly DateTimeOffset Noon = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Produces the unpadded base64url form that JWT segments use: standard Base64 with '=' trimmed
    /// and '+' and '/' mapped to '-' and '_'.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string Token(string alg, string payload, Func<byte[], byte[]> sign)
    {
        // The double-dollar raw string keeps single braces as literal JSON, while {{alg}}
        // interpolates the algorithm name.
        var input = B64Url(Encoding.UTF8.GetBytes($$"""{"alg":"{{alg}}","typ":"JWT"}""")) + "." + B64Url(Encoding.UTF8.GetBytes(payload));
        // The signature covers the exact encoded "header.payload" text, so sign receives those
        // ASCII bytes. When sign returns no bytes, the token ends in a bare dot.
        return input + "." + B64Url(sign(Encoding.ASCII.GetBytes(input)));
    }

    // Issued at noon, expires an hour later.
    static readonly string Hs256 = Token("HS256", """{"sub":"ann","iat":1767268800,"exp":1767272400}""", d => HMACSHA256.HashData("s3cret"u8, d));

    [Fact]
    public void JwtDecodeShowsClaimsAndTimeStatus()
    {
        var jwt = Jwt.Decode(Hs256, Noon, TimeZoneInfo.Utc);

        // A 32-byte signature is the HMAC-SHA256 output size. At Noon, with exp one hour later,
        // the status reads "valid for 1 h".
        Assert.Equal(("HS256", "JWT", JwtTimeStatus.Valid, "valid for 1 h", 32), (jwt.Algorithm, jwt.Type, jwt.Status, jwt.StatusText, jwt.SignatureLength));
        Assert.Equal(["sub", "iat", "exp"], jwt.Claims.Select(c => c.Name));
        // Claims keep payload order, so index 2 is exp, rendered in the UTC zone passed to Decode.
        Assert.Equal("2026-01-01 13:00:00 UTC", jwt.Claims[2].UtcText);
        Assert.Contains("\"sub\": \"ann\"", jwt.PayloadJson);
    }

    [Fact]
    public void JwtExpiredAndUnsignedTokens()
    {
        // Two hours after issue is one hour past exp.
        var late = Jwt.Decode(Hs256, Noon.AddHours(2), TimeZoneInfo.Utc);
        Assert.Equal((JwtTimeStatus.Expired, "expired 1 h ago"), (late.Status, late.StatusText));

        var none = Token("none", """{"sub":"x"}""", _ => []);
        var jwt = Jwt.Decode(none, Noon, TimeZoneInfo.Utc);
        Assert.True(jwt.IsUnsigned);
        Assert.Contains(jwt.Warnings, w => w.Contains("not signed"));
        // A secret-based check of an unsigned token yields NotSigned rather than a mismatch.
        Assert.Equal(JwtVerdict.NotSigned, Jwt.VerifyWithSecret(none, "x", KeyFormat.Text).Verdict);
    }

    [Fact]
    public void JwtVerifyWithSecret()
    {
        Assert.True(Jwt.VerifyWithSecret(Hs256, "s3cret", KeyFormat.Text).IsVerified);
        // The same key bytes given as Base64 must verify too, so KeyFormat changes only how the
        // secret text is parsed.
        Assert.True(Jwt.VerifyWithSecret(Hs256, Convert.ToBase64String("s3cret"u8), KeyFormat.Base64).IsVerified);
        Assert.Equal(JwtVerdict.SignatureMismatch, Jwt.VerifyWithSecret(Hs256, "wrong", KeyFormat.Text).Verdict);
    }

    [Fact]
    public void JwtVerifyWithKey()
    {
        using var rsa = RSA.Create(2048);
        using var other = RSA.Create(2048);
        // RS256 pairs SHA-256 with PKCS#1 v1.5 padding.
        var rs = Token("RS256", """{"sub":"bo"}""", d => rsa.SignData(d, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.True(Jwt.VerifyWithKey(rs, rsa.ExportSubjectPublicKeyInfoPem()).IsVerified);
        Assert.Equal(JwtVerdict.SignatureMismatch, Jwt.VerifyWithKey(rs, other.ExportSubjectPublicKeyInfoPem()).Verdict);
        // An HS token checked with a public key is the key-confusion attack: refused, not verified.
        Assert.Equal(JwtVerdict.WrongKeyKind, Jwt.VerifyWithKey(Hs256, rsa.ExportSubjectPublicKeyInfoPem()).Verdict);
        // A private-key PEM is rejected with an exception rather than given a verdict.
        Assert.Throws<InputException>(() => Jwt.VerifyWithKey(rs, rsa.ExportPkcs8PrivateKeyPem()));
    }

    [Fact]
    public void CertificateReadFromPem()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=anvil.test, O=Anvil", ec, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("anvil.test");
        names.AddIpAddress(System.Net.IPAddress.Parse("10.0.0.1"));
        request.CertificateExtensions.Add(names.Build());
        // Valid from Noon to Noon plus 90 days. Reading at day 30 leaves 60 days, and reading at
        // day 100 is 10 days past expiry.
        using var cert = request.CreateSelfSigned(Noon, Noon.AddDays(90));

        // The certificate and the key share one text, so the reader must pick out each PEM block
        // by its label.
        var read = Certificates.Read(cert.ExportCertificatePem() + "\n" + ec.ExportPkcs8PrivateKeyPem(), Noon.AddDays(30));

        var c = Assert.Single(read.Certificates);
        Assert.Equal(("anvil.test", CertificateStatus.Valid, "valid, expires in 60 days"), (c.CommonName, c.Status, c.StatusText));
        Assert.Equal(("EC", 256, "P-256", "ECDSA with SHA-256"), (c.KeyType, c.KeySize, c.Curve, c.SignatureAlgorithm));
        // The expected names follow the order they were added: DNS, then IP address.
        Assert.Equal([new(CertificateNameKind.Dns, "anvil.test"), new CertificateName(CertificateNameKind.IpAddress, "10.0.0.1")], c.Names);
        Assert.True(c.IsSelfSigned && c.SelfSignatureChecked);
        // GetCertHashString returns uppercase hex without separators, so the fingerprint must use
        // that form.
        Assert.Equal(cert.GetCertHashString(HashAlgorithmName.SHA256), c.Sha256Fingerprint);
        Assert.True(read.PrivateKeyFound);
        Assert.Equal("expired 10 days ago", Certificates.Read(cert.ExportCertificatePem(), Noon.AddDays(100)).Certificates[0].StatusText);
        // A trusted certificate's trust settings (here "server authentication") follow the certificate.
        byte[] trust = [0x30, 0x0C, 0x30, 0x0A, 0x06, 0x08, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x07, 0x03, 0x01];
        // Extra bytes follow the DER certificate under the TRUSTED CERTIFICATE label, and the
        // reader must still find exactly one certificate.
        Assert.Equal("anvil.test", Assert.Single(Certificates.Read(new string(PemEncoding.Write("TRUSTED CERTIFICATE", [.. cert.RawData, .. trust])), Noon).Certificates).CommonName);
    }

    [Fact]
    public void HashComputesEveryKindInOnePass()
    {
        // One read of the stream yields digests for every kind, and the count check below fixes
        // that number at six.
        var all = Hashes.ComputeMany(new MemoryStream("abc"u8.ToArray()), work: Work.None);

        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Convert.ToHexStringLower(all[HashKind.Md5]));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Convert.ToHexStringLower(all[HashKind.Sha256]));
        // ToHexString gives uppercase, so the expected CRC-32 text is uppercase.
        Assert.Equal("352441C2", Convert.ToHexString(all[HashKind.Crc32]));
        Assert.Equal(6, all.Count);
    }

    [Fact]
    public void HmacWithTextOrHexKey()
    {
        var message = "what do ya want for nothing?"u8.ToArray();

        var mac = Hashes.Hmac(HashKind.Sha256, Hashes.ParseKey("Jefe", KeyFormat.Text), new MemoryStream(message), Work.None);
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", Convert.ToHexStringLower(mac));
        // A spaced hex key with the same bytes must give the identical MAC.
        Assert.Equal(mac, Hashes.Hmac(HashKind.Sha256, Hashes.ParseKey("4a 65 66 65", KeyFormat.Hex), new MemoryStream(message), Work.None));
        // CRC-32 is not accepted as an HMAC hash.
        Assert.Throws<InputException>(() => Hashes.Hmac(HashKind.Crc32, [1], new MemoryStream(message), Work.None));
    }

    [Fact]
    public void CompareAcceptsOtherCaseLabelsAndBase64()
    {
        var sha = SHA256.HashData("abc"u8);

        // A label prefix, a colon, a space and uppercase hex are all tolerated.
        Assert.True(Hashes.Compare(sha, "SHA256: BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD").Matches);
        var b64 = Hashes.Compare(sha, Convert.ToBase64String(sha));
        Assert.Equal((true, "Base64"), (b64.Matches, b64.Form));
        // 32 hex digits are too short for SHA-256, so the result is a mismatch that suggests MD5
        // from the length.
        var md5 = Hashes.Compare(sha, "900150983cd24fb0d6963f7d28e17f72");
        Assert.False(md5.Matches);
        Assert.Equal([HashKind.Md5], md5.SuggestedAlgorithms);
        // Text that parses as neither hex nor Base64 throws.
        Assert.Throws<InputException>(() => Hashes.Compare(sha, "not a hash!"));
    }
}
