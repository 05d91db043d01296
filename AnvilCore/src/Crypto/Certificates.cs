namespace Anvil.Core.Crypto;

using Anvil.Core.Encode;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Globalization;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>Read certificates: text in, so you can see what a certificate says and whether it is still valid.</summary>
/// <remarks>
/// <para>A certificate is a small signed document that says who a key belongs to and how long it may be used;
/// servers, e-mail programs and signing tools all rely on them. This decodes one for reading and checks only
/// what it itself says: your system clock against its 'not before' / 'not after' dates. It does not check the
/// signature, because that needs the certificate that signed it (its 'issuer'), which this computer never
/// fetches: see <see cref="SignedByOwnKey"/>. Text in the PEM form most tools print
/// (<c>-----BEGIN CERTIFICATE-----</c> armour, Base64 of the certificate inside) is accepted and several
/// blocks may be pasted one after another; a raw binary DER file, whose usual extension is <c>.cer</c>, is
/// accepted too. Everything here stays on this device: no network, no disk. A private key is never decoded:
/// its bytes are left out of the result and no note about them repeats any of its text, so neither the key
/// nor the label above it is printed. The
/// certificate decoder is <see cref="X509Certificate2"/>. The error contract is fixed: every error explains
/// how to fix it rather than naming a mechanism.</para>
/// </remarks>
public static class Certificates
{
    /// <summary>The note kept when a private key is pasted.</summary>
    public const string PrivateKeyNote = "This is a private key, not shown. It was not read or kept; keep it secret and paste only certificates here.";

    const string Begin = "-----BEGIN ";
    const string End = "-----END ";
    const string Dashes = "-----";

    /// <summary>Read every certificate found in text: PEM blocks, or a certificate's raw Base64 on its own.</summary>
    /// <param name="text">The pasted text. Null or empty is an error.</param>
    /// <param name="now">The moment to judge the validity dates against (your system clock, usually UTC).</param>
    /// <exception cref="InputException">Nothing recognisable is in it.</exception>
    public static CertificateReadResult Read(string? text, DateTimeOffset now)
    {
        text ??= "";
        if (string.IsNullOrWhiteSpace(text)) { throw new InputException("There is no certificate to read. Paste one: it starts with -----BEGIN CERTIFICATE-----."); }
        var certs = new List<CertificateInfo>();
        var notes = new List<string>();
        var privateKey = false;

        var begin = text.IndexOf(Begin, StringComparison.Ordinal);
        // With no BEGIN anywhere, the whole text must be Base64. The loop below then does not run.
        if (begin < 0)
        {
            // No PEM armour: a certificate's raw Base64, pasted on its own.
            byte[] der;
            try { der = Base64Codec.Decode(text); }
            catch (InputException) { throw new InputException("This is not a certificate. A certificate is PEM text (it starts with -----BEGIN CERTIFICATE-----) or Base64."); }
            ReadDer(der, now, certs, notes, ref privateKey);
        }
        while (begin >= 0)
        {
            var labelAt = begin + Begin.Length;
            // The closing dashes of the label must be on the BEGIN line itself. If they first
            // appear after the newline, the line is incomplete.
            var nameEnd = text.IndexOf(Dashes, labelAt, StringComparison.Ordinal);
            var lineEnd = text.IndexOf('\n', labelAt);
            if (nameEnd < 0 || (lineEnd >= 0 && nameEnd > lineEnd))
            {
                throw TextBytes.At(text, begin, "The BEGIN line is not complete: it should read like -----BEGIN CERTIFICATE----- with five dashes on each side.");
            }
            var label = text[labelAt..nameEnd];
            var bodyStart = nameEnd + Dashes.Length;
            // The END line must repeat the label exactly. A different label, or a lone END, leaves
            // the block unmatched.
            var endLine = End + label + Dashes;
            var end = text.IndexOf(endLine, bodyStart, StringComparison.Ordinal);
            if (end < 0)
            {
                var line = InputException.Locate(text, begin).Line;
                // A private-key label is not echoed in the message; only "... PRIVATE KEY" is
                // shown.
                throw new InputException($"The block that begins on line {line} has no matching \"{End}{(label.Contains("PRIVATE KEY") ? "... PRIVATE KEY" : label)}{Dashes}\" line, so it is incomplete.", line, 1);
            }
            // The note is added once, however many key blocks are pasted. The block's body is
            // never decoded.
            if (label.Contains("PRIVATE KEY", StringComparison.Ordinal)) { privateKey = true; if (!notes.Contains(PrivateKeyNote)) { notes.Add(PrivateKeyNote); } }
            else if (label is "CERTIFICATE" or "X509 CERTIFICATE" or "TRUSTED CERTIFICATE")
            {
                byte[] der;
                try { der = Base64Codec.Decode(text[bodyStart..end]); }
                catch (InputException inner) { var line = InputException.Locate(text, begin).Line; throw new InputException($"The certificate that begins on line {line} is damaged: the text between its BEGIN and END lines is not valid Base64.", line, 1, inner); }
                ReadDer(der, now, certs, notes, ref privateKey);
            }
            else { notes.Add("A block labelled \"" + label + "\" was skipped: it is not a certificate."); }
            // Searching resumes after the END line, so text between blocks is ignored.
            begin = text.IndexOf(Begin, end + endLine.Length, StringComparison.Ordinal);
        }
        // A pasted private key alone is a valid result carrying its note, not an error.
        if (certs.Count == 0 && !privateKey)
        {
            throw new InputException(notes.Count > 0 ? "No certificate was found. " + notes[0] : "No certificate was found in the text.");
        }
        return new CertificateReadResult(certs, notes, privateKey);
    }

    /// <summary>Read binary DER from a file (<c>*.cer</c>, <c>.crt</c>, <c>.der</c>, <c>.pem</c>). Empty is an error.</summary>
    public static CertificateReadResult Read(byte[] data, DateTimeOffset now)
    {
        if (data is null) { throw new ArgumentNullException(nameof(data)); }
        if (data.Length == 0) { throw new InputException("There is no certificate to read: the file is empty."); }
        // A DER value always starts with a SEQUENCE tag, 0x30; any other first byte is taken to be
        // PEM text.
        if (data[0] != 0x30)
        {
            // Not DER (a DER object always starts with SEQUENCE, tag 0x30): treat it as PEM text.
            string pem;
            // This decoder throws on invalid UTF-8 instead of substituting characters, so binary
            // data is rejected here.
            try { pem = new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { throw new InputException("This is not a certificate: it is neither binary DER nor PEM text."); }
            return Read(pem, now);
        }
        var certs = new List<CertificateInfo>();
        var notes = new List<string>();
        var privateKey = false;
        ReadDer(data, now, certs, notes, ref privateKey);
        if (certs.Count == 0 && !privateKey) { throw new InputException("No certificate was found in the file."); }
        return new CertificateReadResult(certs, notes, privateKey);
    }

    /// <summary>True when a structured BER value is really a certificate: a SEQUENCE holding a SEQUENCE (the TBSCertificate).</summary>
    internal static bool LooksLikeCertificate(ReadOnlySpan<byte> der)
    {
        try
        {
            // The outer value must be a SEQUENCE whose first element is a SEQUENCE and whose
            // second element is also a SEQUENCE. The shape of the inner values is not checked
            // further here.
            AsnDecoder.ReadSequence(der, AsnEncodingRules.BER, out var contentOffset, out var contentLength, out _);
            var inside = der[contentOffset..(contentOffset + contentLength)];
            if (Asn1Tag.Decode(inside, out _) != Asn1Tag.Sequence) { return false; }
            AsnDecoder.ReadEncodedValue(inside, AsnEncodingRules.BER, out _, out _, out var total);
            // The tag of the element just after the first inner value is decoded. An inner value
            // with nothing after it makes this throw, and that counts as not a certificate.
            return Asn1Tag.Decode(inside[total..], out _) == Asn1Tag.Sequence;
        }
        catch (AsnContentException) { return false; }
    }

    // ---------------- DER ----------------

    /// <summary>Walk the DER value by value: each certificate found is described, keys and bundles are noted.</summary>
    static void ReadDer(byte[] der, DateTimeOffset now, List<CertificateInfo> certs, List<string> notes, ref bool privateKey)
    {
        var at = 0;
        while (at < der.Length)
        {
            var rest = der.AsSpan(at);
            int valueLength;
            Asn1Tag tag;
            try
            {
                // Every top-level value must be a SEQUENCE. Its first inner tag picks the branch
                // below, and an empty SEQUENCE is given the Null tag so that it falls through to
                // the error.
                AsnDecoder.ReadSequence(rest, AsnEncodingRules.BER, out var contentOffset, out var contentLength, out valueLength);
                tag = contentLength == 0 ? Asn1Tag.Null : Asn1Tag.Decode(rest.Slice(contentOffset, contentLength), out _);
            }
            catch (AsnContentException)
            {
                // Trailing bytes are forgiven only after at least one certificate has been read.
                // Garbage at the very start is still an error.
                if (certs.Count > 0 && at > 0) { notes.Add("Extra bytes after the last certificate were ignored."); break; }
                throw new InputException("This is not a certificate: the data does not have the structure of one (it is not valid DER).");
            }
            var value = rest[..valueLength];
            // The certificate test runs first. A private key or PKCS#12 bundle starts with an
            // INTEGER version, and a PKCS#7 ContentInfo starts with an OBJECT IDENTIFIER. Those
            // first tags are all that the later branches go by.
            if (LooksLikeCertificate(value)) { certs.Add(Describe(value.ToArray(), now)); }
            else if (tag == Asn1Tag.Integer)
            {
                privateKey = true;
                if (!notes.Contains("This looks like a private key or a key bundle (PKCS#8, PKCS#1 or PKCS#12), not shown. It was not opened or kept; keep it secret and paste only certificates here.")) { notes.Add("This looks like a private key or a key bundle (PKCS#8, PKCS#1 or PKCS#12), not shown. It was not opened or kept; keep it secret and paste only certificates here."); }
            }
            else if (tag == Asn1Tag.ObjectIdentifier) { notes.Add("This looks like a PKCS#7 bundle (.p7b), which is not supported. Export the certificates as PEM instead."); }
            // A TRUSTED CERTIFICATE carries its trust settings, a SEQUENCE, after the certificate.
            else if (certs.Count > 0 && at > 0) { notes.Add("The trust settings after the certificate were ignored."); }
            else { throw new InputException("This is not a certificate: the data does not have the structure of one."); }
            // The cursor moves by the whole encoded value, so certificates joined back to back in
            // one DER file are each read.
            at += valueLength;
        }
    }

    /// <summary>One certificate's DER into a result: every field that is shown.</summary>
    static CertificateInfo Describe(byte[] der, DateTimeOffset now)
    {
        X509Certificate2 cert;
        try { cert = new X509Certificate2(der); }
        catch (CryptographicException inner) { throw new InputException("The certificate is damaged and cannot be read.", inner: inner); }
        using (cert)
        {
            // NotBefore and NotAfter come back in local time, so they are turned into UTC with a
            // zero offset; the window and the day counts then compare absolute moments, whatever
            // the machine's time zone.
            var notBefore = new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero);
            var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            var (status, statusText, days) = Judge(notBefore, notAfter, now);
            var names = new List<CertificateName>();
            var usages = new List<string>();
            var purposes = new List<string>();
            var ca = false;
            foreach (var extension in cert.Extensions)
            {
                switch (extension)
                {
                    case X509BasicConstraintsExtension basic: ca = basic.CertificateAuthority; break;
                    case X509KeyUsageExtension keyUsage: usages.AddRange(KeyUsageNames(keyUsage.KeyUsages)); break;
                    case X509EnhancedKeyUsageExtension enhanced: foreach (var oid in enhanced.EnhancedKeyUsages) { purposes.Add(PurposeName(oid.Value ?? "")); } break;
                    default:
                        if (extension.Oid?.Value == "2.5.29.17") { ReadNames(extension.RawData, names); }
                        break;
                }
            }
            var (keyName, keyBits, curve) = KeyInfo(cert.PublicKey);
            // Self-issued means the subject and issuer names match byte for byte in their encoded
            // form, not in their display strings.
            var selfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
            bool? selfSignature = selfSigned ? SignedByOwnKey(cert) : null;
            // The name from GetNameInfo is asked for only when the subject has a CN part, so the
            // simple name is empty otherwise. A self-signed certificate is reported as such unless
            // its signature check returned false; an unchecked one (null) still counts. The
            // fingerprints are over the whole DER as given.
            return new CertificateInfo(cert.Subject, cert.Issuer, cert.Subject.Contains("CN=", StringComparison.Ordinal) ? cert.GetNameInfo(X509NameType.SimpleName, false) : "", cert.SerialNumber, notBefore, notAfter, status, statusText, days, names, keyName, keyBits, curve, SignatureName(cert.SignatureAlgorithm.Value ?? ""), Convert.ToHexString(SHA1.HashData(cert.RawData)), Convert.ToHexString(SHA256.HashData(cert.RawData)), usages, purposes, ca, selfSigned && selfSignature != false, selfSignature ?? false, cert.Version);
        }
    }

    // ---------------- Validity ----------------

    /// <summary>How the moment measures up to the validity window.</summary>
    static (CertificateStatus status, string text, int days) Judge(DateTimeOffset notBefore, DateTimeOffset notAfter, DateTimeOffset now)
    {
        // The day count is floored, so it is negative once the certificate has expired. For
        // example, 29.9 days left gives 29, and half a day past expiry gives -1.
        var days = (int)Math.Floor((notAfter - now).TotalDays);
        if (now < notBefore) { return (CertificateStatus.NotYetValid, "not valid yet (starts in " + Days((notBefore - now).TotalDays) + ")", days); }
        if (now > notAfter) { return (CertificateStatus.Expired, "expired " + Days((now - notAfter).TotalDays) + " ago", days); }
        // Anything with 30 or fewer whole days left is expiring soon; 30.9 days floors to 30 and
        // counts as soon.
        return ((days <= 30 ? CertificateStatus.ExpiringSoon : CertificateStatus.Valid), "valid, expires in " + Days((notAfter - now).TotalDays), days);
    }

    static string Days(double days)
    {
        // The day count is floored for display, so 0.7 reads "less than a day" and 1.9 reads "1
        // day".
        var whole = (long)Math.Floor(days);
        return whole == 0 ? "less than a day" : whole == 1 ? "1 day" : whole.ToString(CultureInfo.InvariantCulture) + " days";
    }

    // ---------------- Names ----------------

    /// <summary>The extension's names, by tag: e-mail, host, URL, address and directory name; the rest are counted.</summary>
    static void ReadNames(byte[] raw, List<CertificateName> names)
    {
        try
        {
            // The extension is a SEQUENCE of GeneralNames, each with a context-specific tag.
            // Values with any other tag class are skipped rather than counted.
            var reader = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
            while (reader.HasData)
            {
                var tag = reader.PeekTag();
                if (tag.TagClass != TagClass.ContextSpecific) { reader.ReadEncodedValue(); continue; }
                switch (tag.TagValue)
                {
                    case 1: names.Add(new CertificateName(CertificateNameKind.Email, reader.ReadCharacterString(UniversalTagNumber.IA5String, tag))); break;
                    case 2: names.Add(new CertificateName(CertificateNameKind.Dns, reader.ReadCharacterString(UniversalTagNumber.IA5String, tag))); break;
                    case 6: names.Add(new CertificateName(CertificateNameKind.Uri, reader.ReadCharacterString(UniversalTagNumber.IA5String, tag))); break;
                    case 7:
                        var octets = reader.ReadOctetString(tag);
                        // Only 4-byte (IPv4) and 16-byte (IPv6) values make an address. Any other
                        // length is shown as hex instead of throwing.
                        names.Add(new CertificateName(CertificateNameKind.IpAddress, octets.Length is 4 or 16 ? new IPAddress(octets).ToString() : Convert.ToHexString(octets)));
                        break;
                    case 4:
                        var inner = reader.ReadSequence(tag);
                        // A directory name is explicitly tagged, so the inner SEQUENCE wraps one
                        // encoded Name, and that Name is decoded as a distinguished name.
                        names.Add(new CertificateName(CertificateNameKind.Other, "Directory name: " + new X500DistinguishedName(inner.ReadEncodedValue().Span).Name));
                        break;
                    default:
                        reader.ReadEncodedValue();
                        names.Add(new CertificateName(CertificateNameKind.Other, tag.TagValue switch { 0 => "Other name", 3 => "X.400 address", 5 => "EDI party name", 8 => "Registered ID", _ => "Unknown name" } + " (not shown)"));
                        break;
                }
            }
        }
        catch (AsnContentException) { names.Add(new CertificateName(CertificateNameKind.Other, "The list of names is damaged and could not be read in full.")); }
    }

    // ---------------- Key and signature ----------------

    /// <summary>Algorithm, length and, for elliptic curves, the recognised name of the public key.</summary>
    static (string name, int bits, string? curve) KeyInfo(PublicKey key)
    {
        var algorithm = key.Oid.Value ?? "";
        try
        {
            switch (algorithm)
            {
                case "1.2.840.113549.1.1.1" or "1.2.840.113549.1.1.10":
                    // The RSA key is a SEQUENCE of modulus then exponent, and its size is the
                    // modulus. The PSS OID carries the same key form.
                    var rsa = new AsnReader(key.EncodedKeyValue.RawData, AsnEncodingRules.BER).ReadSequence();
                    return ("RSA", BitLength(rsa.ReadIntegerBytes().Span), null);
                case "1.2.840.10045.2.1":
                    var curve = new AsnReader(key.EncodedParameters.RawData, AsnEncodingRules.BER).ReadObjectIdentifier();
                    // For an unrecognised curve the size is estimated from an uncompressed point:
                    // one prefix byte, then two equal coordinates. For example, 65 bytes gives (65
                    // - 1) / 2 * 8 = 256 bits.
                    var (shown, size) = curve switch { "1.2.840.10045.3.1.7" => ("P-256", 256), "1.3.132.0.34" => ("P-384", 384), "1.3.132.0.35" => ("P-521", 521), "1.3.132.0.10" => ("secp256k1", 256), "1.3.36.3.3.2.8.1.1.7" => ("brainpoolP256r1", 256), "1.3.36.3.3.2.8.1.1.11" => ("brainpoolP384r1", 384), "1.3.36.3.3.2.8.1.1.13" => ("brainpoolP512r1", 512), _ => (curve, (key.EncodedKeyValue.RawData.Length - 1) / 2 * 8) };
                    return ("EC", size, shown);
                case "1.3.101.112": return ("Ed25519", 256, null);
                // This is the Ed448 public key length, 57 bytes, or 456 bits.
                case "1.3.101.113": return ("Ed448", 456, null);
                case "1.2.840.10040.4.1":
                    // The DSA parameters are p, q, g, and the reported size is that of p.
                    var dsa = new AsnReader(key.EncodedParameters.RawData, AsnEncodingRules.BER).ReadSequence();
                    return ("DSA", BitLength(dsa.ReadIntegerBytes().Span), null);
            }
        }
        catch (Exception caught) when (caught is AsnContentException or CryptographicException or InvalidOperationException) { }
        // When the key cannot be parsed, a name is still shown but the size is 0.
        return (algorithm switch { "1.2.840.113549.1.1.1" => "RSA", "1.2.840.10045.2.1" => "EC", "1.2.840.10040.4.1" => "DSA", _ => key.Oid.FriendlyName ?? algorithm }, 0, null);
    }

    /// <summary>Bits in an unsigned big-endian INTEGER: leading 0 octets are not part of the size.</summary>
    static int BitLength(ReadOnlySpan<byte> bigEndian)
    {
        var at = 0;
        while (at < bigEndian.Length && bigEndian[at] == 0) { at++; }
        // Worked example: for bytes 00 80 01, the loop skips one zero byte, and (3 - 1 - 1) * 8 +
        // (32 - 24) = 16 bits. All zeros, or no bytes at all, gives 0.
        return at == bigEndian.Length ? 0 : (bigEndian.Length - at - 1) * 8 + (32 - BitOperations.LeadingZeroCount(bigEndian[at]));
    }

    /// <summary>Name, hash and verification routine-family for a signature-algorithm OID. RSA-PSS has no one hash.</summary>
    static (string name, HashAlgorithmName? hash, string family) Signature(string oid) => oid switch
    {
        "1.2.840.113549.1.1.4" => ("MD5 with RSA", HashAlgorithmName.MD5, "RSA"),
        "1.2.840.113549.1.1.5" => ("SHA-1 with RSA", HashAlgorithmName.SHA1, "RSA"),
        "1.2.840.113549.1.1.11" => ("SHA-256 with RSA", HashAlgorithmName.SHA256, "RSA"),
        "1.2.840.113549.1.1.12" => ("SHA-384 with RSA", HashAlgorithmName.SHA384, "RSA"),
        "1.2.840.113549.1.1.13" => ("SHA-512 with RSA", HashAlgorithmName.SHA512, "RSA"),
        "1.2.840.113549.1.1.10" => ("RSA-PSS", null, "PSS"),
        "1.2.840.10045.4.1" => ("ECDSA with SHA-1", HashAlgorithmName.SHA1, "EC"),
        "1.2.840.10045.4.3.2" => ("ECDSA with SHA-256", HashAlgorithmName.SHA256, "EC"),
        "1.2.840.10045.4.3.3" => ("ECDSA with SHA-384", HashAlgorithmName.SHA384, "EC"),
        "1.2.840.10045.4.3.4" => ("ECDSA with SHA-512", HashAlgorithmName.SHA512, "EC"),
        "1.3.101.112" => ("Ed25519", null, "Ed"),
        "1.3.101.113" => ("Ed448", null, "Ed"),
        "1.2.840.10040.4.3" => ("DSA with SHA-1", null, "DSA"),
        "2.16.840.1.101.3.4.3.2" => ("DSA with SHA-256", null, "DSA"),
        _ => (oid, null, ""),
    };

    static string SignatureName(string oid) => Signature(oid).name;

    /// <summary>Verify the signature on the certificate, hashing the certificate part of the DER under the certificate's own public key.</summary>
    /// <remarks>
    /// <para>Only for a certificate whose subject and issuer names are the same: such a certificate is
    /// signed by its own key, so its key is exactly the one that checks it, and nothing that is not in these
    /// bytes is consulted.</para>
    /// <para>This shows only that the certificate is self-consistent, which anyone can make with any key;
    /// it does not prove a chain of trust. Null when the signature algorithm or key cannot be checked here.</para>
    /// </remarks>
    static bool? SignedByOwnKey(X509Certificate2 cert)
    {
        var (_, hash, family) = Signature(cert.SignatureAlgorithm.Value ?? "");
        // A null hash covers RSA-PSS, Ed25519, Ed448, DSA and unknown OIDs. These are reported as
        // not checkable (null) rather than as failed.
        if (hash is null) { return null; }
        try
        {
            // The certificate is read as a SEQUENCE of three parts: the signed part, the signature
            // algorithm and the signature BIT STRING. The signed part is taken as its encoded
            // bytes exactly as they appear, because the signature covers those bytes and no
            // re-encoding of them.
            var record = new AsnReader(cert.RawData, AsnEncodingRules.BER).ReadSequence();
            var tbs = record.ReadEncodedValue().ToArray();
            record.ReadSequence();
            var signature = record.ReadBitString(out _);
            if (family == "RSA")
            {
                using var rsa = cert.GetRSAPublicKey();
                // The null-conditional call returns null, not false, when the certificate holds no
                // RSA key.
                return rsa?.VerifyData(tbs, signature, hash.Value, RSASignaturePadding.Pkcs1);
            }
            // Any algorithm with a hash that is not in the RSA family is checked as ECDSA. A key
            // of another type gives a null key, and so a null result.
            using var ec = cert.GetECDsaPublicKey();
            return ec?.VerifyData(tbs, signature, hash.Value, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception caught) when (caught is AsnContentException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>The key-usage bits a certificate permits, each as a short label.</summary>
    static IEnumerable<string> KeyUsageNames(X509KeyUsageFlags flags)
    {
        if (flags.HasFlag(X509KeyUsageFlags.DigitalSignature)) { yield return "Digital signature"; }
        if (flags.HasFlag(X509KeyUsageFlags.NonRepudiation)) { yield return "Non-repudiation"; }
        if (flags.HasFlag(X509KeyUsageFlags.KeyEncipherment)) { yield return "Key encipherment"; }
        if (flags.HasFlag(X509KeyUsageFlags.DataEncipherment)) { yield return "Data encipherment"; }
        if (flags.HasFlag(X509KeyUsageFlags.KeyAgreement)) { yield return "Key agreement"; }
        if (flags.HasFlag(X509KeyUsageFlags.KeyCertSign)) { yield return "Certificate signing"; }
        if (flags.HasFlag(X509KeyUsageFlags.CrlSign)) { yield return "CRL signing"; }
        if (flags.HasFlag(X509KeyUsageFlags.EncipherOnly)) { yield return "Encipher only"; }
        if (flags.HasFlag(X509KeyUsageFlags.DecipherOnly)) { yield return "Decipher only"; }
    }

    /// <summary>The well-known purpose OIDs, named; an uncommon one is shown as its number.</summary>
    static string PurposeName(string oid) => oid switch
    {
        "1.3.6.1.5.5.7.3.1" => "TLS server authentication",
        "1.3.6.1.5.5.7.3.2" => "TLS client authentication",
        "1.3.6.1.5.5.7.3.3" => "Code signing",
        "1.3.6.1.5.5.7.3.4" => "Email protection",
        "1.3.6.1.5.5.7.3.8" => "Time stamping",
        "1.3.6.1.5.5.7.3.9" => "OCSP signing",
        "2.5.29.37.0" => "Any purpose",
        "1.3.6.1.4.1.311.10.3.4" => "Encrypting File System",
        "1.3.6.1.4.1.311.20.2.2" => "Smart card logon",
        _ => oid,
    };
}
