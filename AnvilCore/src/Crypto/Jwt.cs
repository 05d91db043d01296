using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anvil.Core.Encode;

namespace Anvil.Core.Crypto;

/// <summary>Reads a signed token to show what it holds, and checks its signature.</summary>
/// <remarks>
///   <para>
///   Two different jobs. Reading a token does not need any key: the header, the claims
///   and the timestamps travel in the clear, so anyone holding the token can read them,
///   exactly as anyone can read a letter. Checking a token needs the secret or the
///   public key it was signed with, and is the only answer to "was this really written
///   by whom it claims".
///   </para>
///   <para>
///   The reason both exist is that decoding and verifying are mixed up constantly. A
///   token that has been decoded looks identical whether or not its signature was
///   checked, and a person reading it has no way to tell that the payload was changed.
///   So nothing here reports a token as verified unless its signature was actually
///   checked against a key.
///   </para>
///   <para>The algorithms named in a header, and what each of them does:</para>
///   <list type="table">
///     <listheader><term>alg</term><description>Checked with</description></listheader>
///     <item><term>HS256, HS384, HS512</term><description>a shared secret (HMAC)</description></item>
///     <item><term>RS256, RS384, RS512</term><description>the issuer's RSA public key (RSASSA-PKCS1-v1_5)</description></item>
///     <item><term>PS256, PS384, PS512</term><description>the issuer's RSA public key (RSASSA-PSS)</description></item>
///     <item><term>ES256, ES384, ES512</term><description>the issuer's elliptic-curve public key (P-256, P-384, P-521)</description></item>
///     <item><term>none</term><description>nothing: an unsigned token, which is simply untrustworthy</description></item>
///     <item><term>EdDSA, and any other name</term><description>not supported here; this version of .NET has no Ed25519</description></item>
///   </list>
/// </remarks>
public static class Jwt
{
    /// <summary>The same sentence whatever the cause, because saying "you are using the wrong key" and "someone tampered with it" can be a guess, and a guess passed off as a finding sends whoever reads it looking in the wrong place.</summary>
    private const string Mismatch = "The signature does not match. Either the token was changed after it was signed, or this is not the key it was signed with.";

    /// <summary>
    /// This help is appended to every message about an unreadable key, so that each one ends by
    /// saying what can be pasted.
    /// </summary>
    private const string KeyHelp = "Paste a public key as PEM text (it starts with -----BEGIN PUBLIC KEY----- or -----BEGIN CERTIFICATE-----) or as a JWK in JSON.";

    /// <summary>The registered claims and what each of them means; only these are listed among the claims. (RFC 7519, section 4.1.)</summary>
    private static readonly (string Name, string Meaning)[] Registered =
    {
        ("iss", "Issuer: who created the token"),
        ("sub", "Subject: who or what the token is about"),
        ("aud", "Audience: who the token is meant for"),
        ("exp", "Expires: the token must not be accepted from this moment on"),
        ("nbf", "Not before: the token must not be accepted before this moment"),
        ("iat", "Issued at: when the token was created"),
        ("jti", "Token ID: a unique name for this token"),
    };

    private static readonly JsonWriterOptions PrettyOptions = new()
    {
        Indented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    /// <summary>Reads a token and says what it holds, without checking who signed it.</summary>
    /// <remarks>
    ///   <para>
    ///   Refusing to check the signature here is the whole point, not a shortfall. A
    ///   token that has been decoded prints exactly as well whether or not it was
    ///   checked, so a claim that reads as if it were established is often nothing but
    ///   text a stranger typed. Verification is its own step with its own key, and this
    ///   report says nothing at all about who created the token.
    ///   </para>
    ///   <para>Which fields the report carries, and what a person must not read into them:</para>
    ///   <list type="bullet">
    ///     <item><description>
    ///     <term>Header</term>
    ///       Pretty-printed, with <c>alg</c>, <c>typ</c> and <c>kid</c> taken out. <c>alg</c>
    ///       is written on the token itself, so a token under "none" says only what its
    ///       writer chose.
    ///       </description></item>
    ///     <item><description>
    ///     <term>Claims</term>
    ///       The registered claims (iss, sub, aud, exp, nbf, iat, jti), in the order the
    ///       token lists them, each with its meaning; every other claim appears only in
    ///       the pretty-printed payload. Numeric dates are also shown as the date they
    ///       name, in UTC and in the local zone.
    ///       </description></item>
    ///     <item><description>
    ///     <term>exp, nbf, iat</term>
    ///       Compared with the supplied instant, so the report says whether the token has
    ///       expired, is not valid yet, is valid and for how long, or has no expiry.
    ///       </description></item>
    ///     <item><description>
    ///     <term>Signature</term>
    ///       Only its length is reported, because nothing has been checked.
    ///       </description></item>
    ///   </list>
    ///   <para>
    ///   A date claim that is not a number or lies outside the range a date can have, an
    ///   unsigned token, a missing signature and a token that expires before it becomes
    ///   valid are each an entry in the warnings rather than a guess.
    ///   </para>
    /// </remarks>
    public static JwtToken Decode(string token, DateTimeOffset now, TimeZoneInfo? localZone = null)
    {
        Parts parts = Parse(token);
        // A caller that passes a zone gets repeatable output. Without one, the local column
        // depends on the machine the code runs on.
        localZone ??= TimeZoneInfo.Local;

        var warnings = new List<string>();
        var claims = new List<JwtClaim>();
        DateTimeOffset? expires = null, notBefore = null, issuedAt = null;

        foreach (JsonProperty property in parts.Payload.EnumerateObject())
        {
            string? meaning = null;
            // Registered claims are matched by exact, case-sensitive name, and the list order is
            // the payload's own order, not the table's.
            foreach ((string name, string text) in Registered)
            {
                if (name == property.Name)
                    meaning = text;
            }
            if (meaning is null)
                continue;

            // A string is shown without its quotes. The entries of an array such as "aud" are
            // joined with ", ", while non-string entries keep their JSON form.
            string shown = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString() ?? "",
                JsonValueKind.Array => string.Join(", ", property.Value.EnumerateArray().Select(e =>
                    e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())),
                _ => property.Value.GetRawText(),
            };

            DateTimeOffset? asTime = null;
            if (property.Name is "exp" or "nbf" or "iat")
            {
                asTime = ReadTime(property.Value, property.Name, warnings);
                if (property.Name == "exp") expires = asTime;
                else if (property.Name == "nbf") notBefore = asTime;
                else issuedAt = asTime;
            }

            // The UTC text is formatted from the offset the value already carries, which ReadTime
            // always sets to zero. The local text is converted through the given zone, so a
            // daylight-saving offset shows in its "zzz".
            claims.Add(new JwtClaim(property.Name, meaning, shown, asTime,
                asTime is null ? null : asTime.Value.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + " UTC",
                asTime is null ? null : TimeZoneInfo.ConvertTime(asTime.Value, localZone)
                    .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)));
        }

        JwtTimeStatus status;
        string detail;
        // Expiry is tested first, so a token that is both expired and not yet valid reports as
        // expired. The moment now equals exp already counts as expired, because exp means "not
        // accepted from this moment on".
        if (expires is not null && now >= expires.Value)
        {
            status = JwtTimeStatus.Expired;
            detail = "expired " + Span(now - expires.Value) + " ago";
        }
        else if (notBefore is not null && now < notBefore.Value)
        {
            status = JwtTimeStatus.NotYetValid;
            detail = "not valid yet (starts in " + Span(notBefore.Value - now) + ")";
        }
        else if (expires is not null)
        {
            status = JwtTimeStatus.Valid;
            detail = "valid for " + Span(expires.Value - now);
        }
        else
        {
            status = JwtTimeStatus.NoExpiry;
            detail = "no expiry";
        }

        // The comparison ignores case, so "None" and "NONE" count as unsigned too.
        bool unsigned = IsNone(parts.Algorithm);
        if (unsigned)
        {
            warnings.Add("This token is not signed (its algorithm is \"none\"). Anyone can write such a token, so nothing in it can be trusted.");
            // A signature part under "none" is only warned about. It is never checked, because no
            // key applies.
            if (parts.Signature.Length != 0)
                warnings.Add("The token says it is unsigned but still carries a signature part, which is contradictory.");
        }
        else if (parts.Signature.Length == 0)
        {
            warnings.Add($"The token says it is signed with {parts.Algorithm} but its signature part is empty.");
        }

        // This test is only made when both dates were read; a date ignored by ReadTime cannot
        // raise this warning.
        if (expires is not null && notBefore is not null && notBefore > expires)
            warnings.Add("The token expires before it becomes valid (nbf is later than exp), so it can never be accepted.");

        return new JwtToken(
            Pretty(parts.Header),
            Pretty(parts.Payload),
            parts.Algorithm,
            StringOf(parts.Header, "typ"),
            StringOf(parts.Header, "kid"),
            claims,
            status,
            detail,
            expires,
            notBefore,
            issuedAt,
            parts.Signature.Length,
            unsigned,
            warnings);
    }

    private static DateTimeOffset? ReadTime(JsonElement value, string name, List<string> warnings)
    {
        // A numeric claim that does not fit in a double, as well as a string date such as
        // "2024-01-01", is treated as "not a number" and ignored with a warning.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double seconds)
            || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            warnings.Add("The claim \"" + name + "\" should be a number of seconds since 1970, but it is not a number, so it was ignored.");
            return null;
        }
        // These bounds are the Unix seconds of 0001-01-01 00:00:00 and 9999-12-31 23:59:59 UTC,
        // the range a DateTimeOffset can hold, so a value inside them cannot overflow AddTicks
        // below. A millisecond value such as 1700000000000 is far above the maximum and is turned
        // away here.
        const double MinSeconds = -62135596800d;  // .NET's own lower limit for a DateTimeOffset
        const double MaxSeconds = 253402300799d;
        if (seconds < MinSeconds || seconds > MaxSeconds)
        {
            warnings.Add("The claim \"" + name + "\" is outside the range of dates that can be shown, so it was ignored. It may be in milliseconds instead of seconds.");
            return null;
        }
        // Rounded to the millisecond, while an ordinary whole-second time stays whole.
        return DateTimeOffset.UnixEpoch.AddTicks((long)Math.Round(seconds * 1000d) * 10_000L);
    }

    internal static string Span(TimeSpan t)
    {
        if (t < TimeSpan.Zero)
            t = t.Negate();
        // Each unit is truncated, not rounded. For example, 119 s shows as "1 min", 47 h 59 min as
        // "47 h", and 49 h as "2 days". The sign is dropped earlier, so callers supply "ago" or
        // "in" themselves.
        if (t.TotalSeconds < 60) return $"{(long)t.TotalSeconds} s";
        if (t.TotalMinutes < 60) return $"{(long)t.TotalMinutes} min";
        if (t.TotalHours < 48) return $"{(long)t.TotalHours} h";
        return $"{(long)t.TotalDays} days";
    }

    private static string Pretty(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, PrettyOptions))
            element.WriteTo(writer);
        // Line endings are made "\n" so the printed JSON is the same on every platform.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n");
    }

    private static string? StringOf(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool IsNone(string alg) => alg.Equals("none", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // Parsing
    // ------------------------------------------------------------------

    /// <summary>The names of the three parts, as they are used in messages.</summary>
    private static readonly string[] PartNames = { "header (first part)", "payload (second part)", "signature (third part)" };

    /// <summary>
    /// The three parts of a token, read from the token with its whitespace removed. The
    /// bytes covered by the signature are kept as they appear (the two parts are signed
    /// exactly as written, which is base64url text before it is decoded).
    /// </summary>
    private sealed record Parts(JsonElement Header, JsonElement Payload, string Algorithm,
        byte[] SigningInput, byte[] Signature);

    private static Parts Parse(string? text)
    {
        text ??= "";

        // Whitespace and the word "Bearer" in front of the token are removed before
        // anything else, because tokens pasted out of an Authorization header are
        // the commonest input, and reporting the header's own title as a damaged
        // token would be a false accusation about text the person never wrote. The
        // prefix is taken off once and the check is not repeated on what remains.
        var cleaned = new StringBuilder(text.Length);
        // origins[i] is the index in the original text of the i-th kept character, so any position
        // in the cleaned token maps back to where the person typed it.
        var origins = new List<int>(text.Length);
        int start = 0;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
            start++;
        // The prefix is taken off only when whitespace follows it, so a token whose own text
        // begins with the letters "Bearer" is left whole. The start + 6 < text.Length test keeps
        // the index of that whitespace inside the string.
        if (string.Compare(text, start, "Bearer", 0, 6, StringComparison.OrdinalIgnoreCase) == 0
            && start + 6 < text.Length && char.IsWhiteSpace(text[start + 6]))
        {
            start += 6;
        }
        for (int i = start; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                cleaned.Append(text[i]);
                origins.Add(i);
            }
        }
        string token = cleaned.ToString();

        // Input that is null, empty, only whitespace, or only "Bearer " all ends here.
        if (token.Length == 0)
            throw new InputException("There is no token to read. Paste a JWT: three pieces of Base64url text separated by dots.");

        // The dots are located in the cleaned token; a complaint is mapped back to its
        // position in the text as it was given.
        var dots = new List<int> { 0 };
        for (int i = 0; i < token.Length; i++)
        {
            if (token[i] == '.')
                dots.Add(i + 1);
        }

        int pieces = dots.Count;
        // Five parts is the compact form of an encrypted token, so it gets its own message instead
        // of the generic count.
        if (pieces == 5)
            throw new InputException("This token has five parts, which makes it an encrypted token (JWE). Its contents cannot be read without the key it was encrypted for.");
        if (pieces != 3)
        {
            string reason = pieces switch
            {
                1 => "This is not a JWT: a JWT has three parts separated by dots (header.payload.signature), and this text has no dots.",
                2 => "This token has only two parts. A JWT has three (header.payload.signature); the signature part is missing. Even an unsigned token ends with a dot.",
                _ => $"This token has {pieces} parts. A JWT has exactly three, separated by dots (header.payload.signature).",
            };
            throw new InputException(reason);
        }

        var decoded = new byte[3][];
        for (int part = 0; part < 3; part++)
        {
            int from = dots[part];
            // The end of the first two parts is one before the next start, which leaves the dot
            // itself out. The last part runs to the end of the token, so a token ending in a dot
            // yields an empty signature.
            int to = part < 2 ? dots[part + 1] - 1 : token.Length;
            string partText = token[from..to];

            // A part may legitimately be empty only for an unsigned token, whose
            // signature part is empty after its dot, and that is judged later from
            // the header rather than rejected here blind.
            if (partText.Length == 0 && part < 2)
                throw At(text, origins, from, $"The {PartNames[part]} of the token is empty.");

            for (int i = 0; i < partText.Length; i++)
            {
                char c = partText[i];
                // '=' is let through here, and whether the padding is in the right place is left
                // to Base64Codec.Decode. Any failure from it becomes the length-or-padding message
                // below.
                bool ok = char.IsAsciiLetterOrDigit(c) || c is '-' or '=' or '_';
                if (!ok)
                    throw At(text, origins, from + i,
                        $"The {PartNames[part]} is not valid Base64url: the character {(c is > ' ' and < (char)127 ? $"'{c}'" : $"U+{(int)c:X4}")} does not belong. Base64url uses only letters, digits, '-' and '_'.");
            }

            try
            {
                decoded[part] = Base64Codec.Decode(partText);
            }
            catch (InputException)
            {
                throw At(text, origins, from,
                    $"The {PartNames[part]} is not valid Base64url: its length or its '=' padding is wrong. Part of the token may be missing.");
            }
        }

        // dots[0] and dots[1] are the starting indexes of the header and the payload, so a JSON
        // error is reported at the start of the part that held it.
        JsonElement header = Json(decoded[0], PartNames[0], text, origins, dots[0]);
        JsonElement payload = Json(decoded[1], PartNames[1], text, origins, dots[1]);

        // "alg" must be a non-empty string; a numeric or missing alg stops parsing, so Decode and
        // both verifiers refuse such a token alike.
        if (!header.TryGetProperty("alg", out JsonElement alg) || alg.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(alg.GetString()))
        {
            throw At(text, origins, dots[0],
                "The header does not say which algorithm signed the token (it has no \"alg\" text value), so this is not a usable JWT.");
        }

        // The bytes that are signed are the two encoded parts joined by the dot between
        // them, exactly as they were sent: re-encoding the decoded JSON could not
        // reproduce them, because the JSON could be ordered, spaced and escaped
        // differently.
        return new Parts(header, payload, alg.GetString()!,
            Encoding.ASCII.GetBytes(token[..(dots[2] - 1)]), decoded[2]);
    }

    private static JsonElement Json(byte[] utf8, string partName, string token,
        List<int> origins, int cleanedIndex)
    {
        try
        {
            // Checked as strict UTF-8 first, so that bytes that are not text get their
            // own message rather than a JSON error.
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(utf8);
            using var json = JsonDocument.Parse(utf8);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw At(token, origins, cleanedIndex,
                    $"The {partName} decodes to JSON, but not to a JSON object in braces, which a JWT needs.");
            // The element is cloned because the JsonDocument is disposed when this block ends, and
            // an uncloned element would point into released memory.
            return json.RootElement.Clone();
        }
        catch (DecoderFallbackException)
        {
            throw At(token, origins, cleanedIndex,
                $"The {partName} does not decode to text, so it cannot be the JSON a JWT holds.");
        }
        catch (JsonException)
        {
            throw At(token, origins, cleanedIndex,
                $"The {partName} decodes to text that is not valid JSON, so this is not a readable JWT.");
        }
    }

    /// <summary>Reports a position in the token as it was given, not in its whitespace-free copy.</summary>
    private static InputException At(string original, List<int> origins, int cleanedIndex, string message)
    {
        // An index past the last kept character, such as the start of an empty signature part
        // after a trailing dot, is reported at the end of the original text.
        int at = cleanedIndex < origins.Count ? origins[cleanedIndex] : original.Length;
        (int line, int column) = InputException.Locate(original, at);
        return new(message, line, column);
    }

    // ------------------------------------------------------------------
    // Verifying
    // ------------------------------------------------------------------

    /// <summary>
    /// What a name in a header means: the kind of key, the hash, and the size in bits
    /// (for ES the size of the curve, so ES512 needs P-521). Null for any name that is
    /// not supported.
    /// </summary>
    private static (string Kind, HashAlgorithmName Hash, int Bits)? Known(string alg) => alg switch
    {
        "HS256" => ("HS", HashAlgorithmName.SHA256, 256),
        "HS384" => ("HS", HashAlgorithmName.SHA384, 384),
        "HS512" => ("HS", HashAlgorithmName.SHA512, 512),
        "RS256" => ("RS", HashAlgorithmName.SHA256, 256),
        "RS384" => ("RS", HashAlgorithmName.SHA384, 384),
        "RS512" => ("RS", HashAlgorithmName.SHA512, 512),
        "PS256" => ("PS", HashAlgorithmName.SHA256, 256),
        "PS384" => ("PS", HashAlgorithmName.SHA384, 384),
        "PS512" => ("PS", HashAlgorithmName.SHA512, 512),
        "ES256" => ("ES", HashAlgorithmName.SHA256, 256),
        "ES384" => ("ES", HashAlgorithmName.SHA384, 384),
        "ES512" => ("ES", HashAlgorithmName.SHA512, 521),
        _ => null,
    };

    private static JwtVerification NotSigned(string alg) =>
        new(JwtVerdict.NotSigned, alg,
            "This token is not signed (its algorithm is \"none\"), so there is nothing to verify. Anyone can write such a token; do not trust it.");

    private static JwtVerification Unsupported(string alg) =>
        new(JwtVerdict.AlgorithmNotSupported, alg,
            alg == "EdDSA"
                ? "The token is signed with EdDSA (Ed25519), which this version of .NET cannot check, so the signature was not verified."
                : $"The token names the algorithm \"{alg}\", which is not one this tool can check (HS256/384/512, RS256/384/512, PS256/384/512, ES256/384/512).");

    private static JwtVerification Verified(string alg, string with) => new(JwtVerdict.Verified, alg,
        $"Verified: the {alg} signature matches {with}. This proves who signed the token; it does not check the expiry or who the token is for.");

    // ------------------------------------------------------------------
    // Verifying - HMAC, which shares a secret with everyone it is verified by
    // ------------------------------------------------------------------

    /// <summary>
    /// Checks an HS256/384/512 signature against a shared secret.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   Nothing is derived from the secret and nothing is kept: it takes the signing
    ///   input the token carries and the length HMAC the token names, and compares in
    ///   fixed time.
    ///   </para>
    ///   <para>
    ///   A token that names an RSA or elliptic-curve algorithm is not checked with a
    ///   secret at all; it is reported as needing the issuer's public key instead.
    ///   </para>
    /// </remarks>
    public static JwtVerification VerifyWithSecret(string token, string secret,
        KeyFormat secretFormat = KeyFormat.Text)
    {
        Parts parts = Parse(token);
        // "none" is tested before Known, because it is not in that table and would otherwise be
        // reported as an unsupported algorithm.
        if (IsNone(parts.Algorithm))
            return NotSigned(parts.Algorithm);

        if (Known(parts.Algorithm) is null)
            return Unsupported(parts.Algorithm);

        // Known is called again so that the pattern can capture its hash. The null case has
        // already returned just above.
        if (Known(parts.Algorithm) is not ({ Kind: "HS" } known))
        {
            return new JwtVerification(JwtVerdict.WrongKeyKind, parts.Algorithm,
                $"The token says it is signed with {parts.Algorithm}, which is checked with the issuer's public key, not with a shared secret. Paste the public key instead.");
        }

        // The algorithm is checked before the secret, so a token that cannot be checked with a
        // secret is reported as such even when the secret box is empty.
        if (string.IsNullOrEmpty(secret))
            throw new InputException("There is no secret to check the signature with. Type or paste the shared secret.");

        byte[] key = Hashes.ParseKey(secret, secretFormat);
        return VerifyHmac(parts, known.Hash, key, "the secret");
    }

    private static JwtVerification VerifyHmac(Parts p, HashAlgorithmName hash, byte[] key, string with)
    {
        using var mac = IncrementalHash.CreateHMAC(hash, key);
        mac.AppendData(p.SigningInput);
        // FixedTimeEquals takes the same time however many leading bytes match, and it returns
        // false when the lengths differ. So a signature that is too short or too long is a plain
        // mismatch.
        return CryptographicOperations.FixedTimeEquals(mac.GetHashAndReset(), p.Signature)
            ? Verified(p.Algorithm, with)
            : new JwtVerification(JwtVerdict.SignatureMismatch, p.Algorithm, Mismatch);
    }

    // ------------------------------------------------------------------
    // Verifying - RSA and elliptic-curve keys, which are never derived from the key
    // ------------------------------------------------------------------

    /// <summary>
    /// Checks an RS/PS/ES signature against the public key of the issuer.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   The key box holds the key itself: the key is read as a certificate, as a PEM
    ///   PUBLIC KEY (SubjectPublicKeyInfo), as a PEM RSA PUBLIC KEY (PKCS#1), or as a
    ///   JWK. It is never generated.
    ///   </para>
    ///   <para>
    ///   Which named algorithms this accepts, so a person can see before pasting why
    ///   their key is said not to fit:
    ///   </para>
    ///   <list type="bullet">
    ///     <item><description>
    ///     <term>RS256, RS384, RS512 (RSASSA-PKCS1-v1_5)</term>
    ///       An RSA key.
    ///       </description></item>
    ///     <item><description>
    ///     <term>PS256, PS384, PS512 (RSASSA-PSS)</term>
    ///       An RSA key, with PSS padding.
    ///       </description></item>
    ///     <item><description>
    ///     <term>ES256, ES384, ES512 (ECDSA)</term>
    ///       An elliptic-curve key whose curve matches the algorithm: a P-256 key checks
    ///       ES256, a P-384 key ES384 and a P-521 key ES512.
    ///       </description></item>
    ///     <item><description>
    ///     <term>HS256/384/512 (HMAC)</term>
    ///       Only with a JWK of type "oct" that holds the secret. A public key is
    ///       rejected and pointed at the secret rather than reported as a failed
    ///       signature.
    ///       </description></item>
    ///     <item><description>
    ///     <term>none, and EdDSA</term>
    ///       Nothing to check (no signature at all) and Ed25519 (this version of .NET
    ///       cannot check one) respectively.
    ///       </description></item>
    ///   </list>
    ///   <para>
    ///   A verified result says which key verified the signature; in every other case the
    ///   key is named by its kind, never by value, and a failed signature is reported with
    ///   no suggestion of what might have happened to it.
    ///   </para>
    /// </remarks>
    public static JwtVerification VerifyWithKey(string token, string publicKey)
    {
        Parts parts = Parse(token);
        if (IsNone(parts.Algorithm))
            return NotSigned(parts.Algorithm);

        // The pattern both rules out unsupported names and binds the kind and the hash for
        // everything below. The key is only read after this point, so an unsupported token never
        // asks for a usable key.
        if (Known(parts.Algorithm) is not ({ Kind: string kind } known))
            return Unsupported(parts.Algorithm);

        using LoadedKey key = LoadKey(publicKey, StringOf(parts.Header, "kid"));

        if (kind == "HS")
        {
            // An HS token is checked here only when the key box held a JWK of type "oct". A PEM or
            // RSA/EC key is refused instead of being used as HMAC key bytes.
            return key.Secret is not null
                ? VerifyHmac(parts, known.Hash, key.Secret, "the secret in the key")
                : new JwtVerification(JwtVerdict.WrongKeyKind, parts.Algorithm,
                    $"The token is signed with {parts.Algorithm}, which uses a shared secret, but a public key was supplied. Check it with the secret instead. (A token that switches to an HS algorithm so that a public key is used as the secret is a known attack.)");
        }
        if (kind is "RS" or "PS")
        {
            if (key.Rsa is null)
                return new JwtVerification(JwtVerdict.WrongKeyKind, parts.Algorithm,
                    $"The token is signed with {parts.Algorithm}, which needs an RSA key, but the key supplied is {key.Describe()}.");

            bool good;
            try
            {
                // An "RS" kind uses PKCS#1 v1.5 padding and any other kind reaching here uses PSS;
                // the two are not interchangeable for the same signature.
                good = key.Rsa.VerifyData(parts.SigningInput, parts.Signature, known.Hash,
                    kind == "RS" ? RSASignaturePadding.Pkcs1 : RSASignaturePadding.Pss);
            }
            catch (CryptographicException)
            {
                good = false;
            }
            return good
                ? Verified(parts.Algorithm, "the RSA public key")
                : new JwtVerification(JwtVerdict.SignatureMismatch, parts.Algorithm, Mismatch);
        }

        // ES: ECDSA, the signature as the two numbers laid end to end at the curve's
        // point size, which is the one format the token uses.
        if (key.Ec is null)
            return new JwtVerification(JwtVerdict.WrongKeyKind, parts.Algorithm,
                $"The token is signed with {parts.Algorithm}, which needs an elliptic-curve key, but the key supplied is {key.Describe()}.");
        // For an ECDsa key, KeySize is the curve size, so a P-521 key reports 521. That is why
        // Known gives ES512 the value 521 rather than 512. A key on the wrong curve is reported as
        // the wrong kind of key, not as a signature mismatch.
        if (key.Ec.KeySize != known.Bits)
            return new JwtVerification(JwtVerdict.WrongKeyKind, parts.Algorithm,
                $"The token is signed with {parts.Algorithm}, which needs a P-{known.Bits} key, but the key supplied is {key.Describe()}.");

        bool ok;
        try
        {
            // The token carries r and s as two fixed-width numbers laid end to end, not as DER.
            // For ES256 that is exactly 64 bytes. A signature of the wrong length makes VerifyData
            // return false or throw, and both cases end up as a mismatch.
            ok = key.Ec.VerifyData(parts.SigningInput, parts.Signature, known.Hash,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            ok = false;
        }
        return ok
            ? Verified(parts.Algorithm, "the elliptic-curve public key")
            : new JwtVerification(JwtVerdict.SignatureMismatch, parts.Algorithm, Mismatch);
    }

    /// <summary>
    /// What a key box held, read without deciding what sort of key it is first. Any of
    /// the three comes out of the same box, and the token says which sort of key it was
    /// signed with.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Rsa, Ec and Secret are filled one at a time: a loaded key is one sort of key,
    /// never two. Describe names what was loaded, which is what a person is told when
    /// the sort is wrong.
    /// </para>
    /// </remarks>
    private sealed class LoadedKey : System.IDisposable
    {
        public RSA? Rsa;
        public ECDsa? Ec;
        public byte[]? Secret;
        public string Other = "of an unknown kind";

        /// <summary>
        /// Only one of the three fields is ever set, so the order of the tests does not change the
        /// answer. Other is what remains when nothing usable was loaded, such as an OKP key or a
        /// certificate with another key type.
        /// </summary>
        public string Describe() => Rsa is not null
            ? $"an RSA key ({Rsa.KeySize} bits)"
            : Ec is not null
                ? $"an elliptic-curve key (P-{Ec.KeySize})"
                : Secret is not null
                    ? "a shared secret"
                    : Other;

        public void Dispose()
        {
            Rsa?.Dispose();
            Ec?.Dispose();
        }
    }

    /// <summary>Reads a key in any of the forms a key can be handed over in, and takes a certificate at its word about nothing but the key it carries.</summary>
    /// <remarks>
    ///   <list type="table">
    ///   <listheader><term>Form given</term><description>What happens</description></listheader>
    ///   <item><term>PEM CERTIFICATE</term><description>Only the key it holds is used: its validity dates and its usage are the issuing authority's business, and a key extracted from one asks only whether the signature verifies.</description></item>
    ///   <item><term>PEM PUBLIC KEY or RSA PUBLIC KEY</term><description>RSA keys as PKCS#1 and as SubjectPublicKeyInfo; EC keys as SubjectPublicKeyInfo. Any other label is refused. A private key is refused before anything is read, with a message that says so.</description></item>
    ///   <item><term>Base64url or Base64 text with no PEM label</term><description>Read as a SubjectPublicKeyInfo, as if it were labelled PUBLIC KEY.</description></item>
    ///   <item><term>A JWK</term><description>The keys member (RFC 7517, section 5) is looked for and, when present, chosen from: the token's "kid" names which one is this token's key, and a key set with one key in it answers without being named. Several keys and no usable "kid" is a question for a person rather than a guess made here.</description></item>
    ///   </list>
    /// </remarks>
    private static LoadedKey LoadKey(string? text, string? kid)
    {
        // A null key box is treated as empty, and surrounding whitespace is trimmed so that the
        // first-character test below sees the real start of the text.
        text = (text ?? "").Trim();
        if (text.Length == 0)
            throw new InputException("There is no key to check the signature with. " + KeyHelp);

        // This check runs before any parsing, so a private key is refused without its contents
        // being decoded. It matches "PRIVATE KEY", "RSA PRIVATE KEY" and "EC PRIVATE KEY" labels
        // alike.
        if (text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
            throw new InputException(
                "This is a private key. Checking a signature needs only the public key; a private key should not be pasted anywhere it is not needed. It was not read.");

        // The text has been trimmed, so a JWK or a JWK Set is recognised by its first brace even
        // when the paste has leading whitespace.
        if (text[0] == '{')
            return LoadJwk(text, kid);

        byte[] der;
        string label;
        if (text.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            if (!PemEncoding.TryFind(text.AsSpan(), out PemFields fields))
                throw new InputException(
                    "The key looks like PEM text but is damaged: its BEGIN and END lines do not match up, or the text between them is not Base64.");

            label = text[fields.Label];
            try
            {
                der = Convert.FromBase64String(text[fields.Base64Data]);
            }
            catch (FormatException)
            {
                throw new InputException(
                    "The key looks like PEM text but the part between the BEGIN and END lines is not valid Base64.");
            }
        }
        else
        {
            try
            {
                der = Base64Codec.Decode(text);
            }
            catch (InputException)
            {
                throw new InputException("The key was not recognised. " + KeyHelp);
            }
            // Base64 with no PEM label is handled exactly like a PEM PUBLIC KEY, so it must be
            // SubjectPublicKeyInfo. Bare PKCS#1 RSA bytes only work with the "RSA PUBLIC KEY"
            // label.
            label = "PUBLIC KEY";
        }

        var loaded = new LoadedKey();
        try
        {
            switch (label)
            {
                case "RSA PUBLIC KEY":
                    loaded.Rsa = RSA.Create();
                    loaded.Rsa.ImportRSAPublicKey(der, out _);
                    return loaded;
                case "CERTIFICATE":
                {
                    // A failure here is raised as CryptographicException on purpose, so that it
                    // reaches the shared catch below and gets the same "could not be read" message
                    // as any other unreadable key.
                    if (!Certificates.LooksLikeCertificate(der))
                        throw new CryptographicException();
                    using var cert = new X509Certificate2(der);
                    // The certificate is disposed at the end of this block, but the key objects
                    // returned by GetRSAPublicKey and GetECDsaPublicKey are separate objects. They
                    // stay usable and are owned by the loaded key.
                    loaded.Rsa = cert.GetRSAPublicKey();
                    if (loaded.Rsa is null)
                        loaded.Ec = cert.GetECDsaPublicKey();
                    if (loaded.Rsa is null && loaded.Ec is null)
                        loaded.Other = "the key of a certificate that is neither RSA nor elliptic-curve";
                    return loaded;
                }
                case "PUBLIC KEY":
                    // RSA and EC use the same label; try RSA first (it fails fast on
                    // non-RSA input) then fall back to EC.
                    try
                    {
                        // The failed RSA object is disposed and cleared before EC is tried, so
                        // that Describe and Dispose see at most one key. If the EC import also
                        // fails, its exception reaches the outer catch.
                        loaded.Rsa = RSA.Create();
                        loaded.Rsa.ImportSubjectPublicKeyInfo(der, out _);
                        return loaded;
                    }
                    catch (CryptographicException)
                    {
                        loaded.Rsa?.Dispose();
                        loaded.Rsa = null;
                        loaded.Ec = ECDsa.Create();
                        loaded.Ec.ImportSubjectPublicKeyInfo(der, out _);
                        return loaded;
                    }
                // This InputException is not a CryptographicException, so it passes the catch
                // below and keeps its own message about the label.
                default:
                    throw new InputException(
                        $"The PEM block is labelled \"{label}\", which is not a public key or a certificate. " + KeyHelp);
            }
        }
        catch (CryptographicException)
        {
            // Release whatever key was created before the failure.
            loaded.Dispose();
            throw new InputException("The key could not be read. It must be an RSA key or an elliptic-curve key on the curve P-256, P-384 or P-521. " + KeyHelp);
        }
    }

    /// <summary>Reads a key written as JSON Web Key (RFC 7517), with RSA, EC and "oct" keys, and finds it among the keys when the paste is a JWK Set rather than one (RFC 7517, section 5).</summary>
    private static LoadedKey LoadJwk(string json, string? kid)
    {
        JsonElement jwk;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            jwk = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new InputException("The key starts like JSON but is not valid JSON, so it cannot be read as a JWK.");
        }

        // A set may be pasted instead of a single key, and the token's "kid" is what
        // says which one verifies it. Members that are not key objects are ignored
        // rather than rejected, because a set is allowed to carry things that are not
        // keys; what is left either answers or is reported as a problem with the set.
        if (jwk.TryGetProperty("keys", out JsonElement keys) && keys.ValueKind == JsonValueKind.Array)
        {
            var candidates = keys.EnumerateArray().Where(k => k.ValueKind == JsonValueKind.Object).ToList();
            // With no kid in the token, nothing can match by name, and the choice below falls back
            // to a set holding exactly one key.
            var matching = kid is null ? new List<JsonElement>() : candidates.Where(k => StringOf(k, "kid") == kid).ToList();
            // A single key named by the kid wins even in a larger set. A set of one key is used
            // whether or not its kid matches. Two keys with the same kid count as no match.
            if (matching.Count == 1)
                jwk = matching[0];
            else if (candidates.Count == 1)
                jwk = candidates[0];
            else if (candidates.Count == 0)
                throw new InputException("The key set is empty: its \"keys\" list holds no keys.");
            else
                throw new InputException(kid is null
                    ? $"The key set holds {candidates.Count} keys and the token does not say which one to use (it has no \"kid\"). Paste the single key instead."
                    : $"The key set holds {candidates.Count} keys, and none (or more than one) is named \"{kid}\" as the token asks. Paste the single key instead.");
        }

        string? kty = StringOf(jwk, "kty");
        var loaded = new LoadedKey();
        try
        {
            switch (kty)
            {
                case "RSA":
                    loaded.Rsa = RSA.Create();
                    loaded.Rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Member(jwk, "n"),
                        Exponent = Member(jwk, "e"),
                    });
                    return loaded;
                case "EC":
                {
                    string? crv = StringOf(jwk, "crv");
                    ECCurve curve = crv switch
                    {
                        "P-256" => ECCurve.NamedCurves.nistP256,
                        "P-384" => ECCurve.NamedCurves.nistP384,
                        "P-521" => ECCurve.NamedCurves.nistP521,
                        _ => throw new InputException($"The key is on the curve \"{crv}\", which is not supported. Only P-256, P-384 and P-521 are."),
                    };
                    byte[] x = Member(jwk, "x"), y = Member(jwk, "y");
                    // This is the byte length of each coordinate: the curve size in bits rounded
                    // up to whole bytes. So 256 bits gives 32 bytes, 384 gives 48, and 521 gives
                    // 66. The default arm can only be P-521, because every other curve has already
                    // thrown in the switch above.
                    int size = crv switch { "P-256" => 32, "P-384" => 48, _ => 66 };
                    if (x.Length != size || y.Length != size)
                        throw new InputException($"The JWK is not a valid {crv} key: its \"x\" and \"y\" members must each be {size} bytes long.");
                    // Only the public point is given, so the key can verify but not sign.
                    // Coordinates of the right length that are not on the curve are rejected by
                    // ECDsa.Create and reach the catch below.
                    loaded.Ec = ECDsa.Create(new ECParameters
                    {
                        Curve = curve,
                        Q = new ECPoint { X = x, Y = y },
                    });
                    return loaded;
                }
                case "oct":
                    loaded.Secret = Member(jwk, "k");
                    return loaded;
                case "OKP":
                    // An OKP key is not refused here. It loads as nothing usable, so a verifier
                    // asking for RSA or EC reports it through Describe as the wrong kind.
                    loaded.Other = $"an {StringOf(jwk, "crv") ?? "OKP"} key, which this version of .NET cannot use";
                    return loaded;
                case null:
                    throw new InputException("The JSON is not a JWK: it has no \"kty\" member saying what kind of key it is.");
                default:
                    throw new InputException($"The key type \"{kty}\" is not supported. Only RSA, EC and oct keys are.");
            }
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or PlatformNotSupportedException)
        {
            loaded.Dispose();
            throw new InputException("The JWK could not be used: its numbers do not form a valid key.");
        }
    }

    private static byte[] Member(JsonElement jwk, string name)
    {
        // A member that is missing, not a string, or empty is all reported as missing.
        string? v = StringOf(jwk, name);
        if (string.IsNullOrEmpty(v))
            throw new InputException($"The JWK is incomplete: its \"{name}\" member is missing.");
        try
        {
            byte[] b = Base64Codec.Decode(v);
            // A leading zero byte on the modulus is dropped.
            return name == "n" && b.Length > 1 && b[0] == 0 ? b[1..] : b;
        }
        catch (InputException)
        {
            throw new InputException($"The JWK's \"{name}\" member is not valid Base64url.");
        }
    }
}
