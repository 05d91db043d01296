/*
 * Decodes a pasted JSON Web Token, shows its time status, header, payload and registered claims,
 * and can check its signature. The status and claims come from a single decode against the run's
 * time and the system time zone. Verification runs on the same trimmed token only when a method is
 * chosen and its secret or key field is filled. The signature verdict is inserted as the second
 * section, just after the summary.
 */
using Anvil.Core;
using Anvil.Core.Crypto;
using Anvil.Core.Time;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// A JWT, decoded and checked on this PC. The token is something most people handle carelessly
/// and it is sometimes as sensitive as a password, so it is decoded here and never sent anywhere.
/// </summary>
public sealed class JwtTool : TextTool
{
    public const string SampleSecret = "anvil-sample-secret-not-a-real-key";

    /// <summary>
    /// This is the mode's sample input. It has the three dot-separated parts of a JWT: header,
    /// payload and signature.
    /// </summary>
    public const string SampleToken =
        "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9." +
        "eyJpc3MiOiJhbnZpbC1zYW1wbGUuaW52YWxpZCIsInN1YiI6InVzZXItMTIzNCIsIm5hbWUiOiJTYW1wbGUgVXNlciIsImlhdCI6MTcwMDAwMDAwMCwiZXhwIjo0MDcwOTA4ODAwfQ." +
        "sQim344FVpEBv3qq1EdACGW9CvpIVJt_MiMs6LSAF1M";

    public override string Id => "jwt";
    public override string Name => "JWT";
    public override string Category => "Security";
    public override string Glyph => "\uE8D7";
    public override string Summary => "Decode a token, read its times, and check its signature";
    public override string[] Keywords => ["json web token", "bearer", "token", "decode", "claims", "exp", "signature", "oauth", "jws", "hs256", "rs256"];
    public override bool Secret => true;

    protected override Spec Build() => new()
    {
        Notice = "This token never leaves this PC. It is decoded and checked here, by this program, and it is not kept in any history.",
        Modes =
        [
            new Mode
            {
                Id = "decode",
                Label = "Decode",
                Sample = SampleToken,
                InputTitle = "Token",
                OutputTitle = "What is inside",
                Options =
                [
                    new Choice("verify", "Check the signature",
                    [
                        new("no", "Do not check"),
                        new("secret", "With a secret"),
                        new("key", "With a public key")
                    ]),
                    new TextOpt("secret", "Secret", "", "The shared secret for HS256 / HS384 / HS512", 230, 1),
                    new Choice("secretform", "Secret is",
                    [
                        new("text", "Text"),
                        new("base64", "Base64"),
                        new("hex", "Hex")
                    ]),
                    new TextOpt("key", "Public key, certificate or JWK", "",
                        "Paste a PEM public key, a PEM certificate or a JWK. A private key is refused.", 420, 4)
                ],
                Run = a =>
                {
                    // Trimming drops the stray spaces or line breaks that pasting adds, and the
                    // same trimmed string is used for verification.
                    var token = a.Text.Trim();
                    var jwt = Anvil.Core.Crypto.Jwt.Decode(token, a.Now, Clock.SystemZone());

                    // Statuses other than expired, not yet valid and valid get the neutral "dim"
                    // tone.
                    var tone = jwt.Status switch
                    {
                        JwtTimeStatus.Expired => "bad",
                        JwtTimeStatus.NotYetValid => "watch",
                        JwtTimeStatus.Valid => "good",
                        _ => "dim"
                    };

                    var sections = new List<Section>
                    {
                        new("", new Fact[]
                        {
                            new("Status", jwt.StatusText, tone),
                            new("Algorithm", jwt.Algorithm + (jwt.IsUnsigned ? " (not signed)" : ""), jwt.IsUnsigned ? "bad" : null),
                            new("Type", jwt.Type ?? "not stated"),
                            new("Key id", jwt.KeyId ?? "none")
                        })
                    };

                    // Claims that carry a time show three lines: local time, UTC and the raw
                    // value.
                    if (jwt.Claims.Count > 0)
                    {
                        sections.Add(new Section("Registered claims", jwt.Claims.Select(c => new Fact(
                            $"{c.Name}  ({c.Meaning})",
                            c.Time != null ? $"{c.LocalText}\n{c.UtcText}\n{c.Value}" : c.Value)).ToList()));
                    }

                    sections.Add(new Section("Header", new Fact[] { new("", jwt.HeaderJson) }));
                    sections.Add(new Section("Payload", new Fact[] { new("", jwt.PayloadJson) }));

                    var chosen = a.Choice("verify");
                    // A secret is used only if it is non-empty, and a key only if it is non-blank
                    // after trimming. Otherwise verification stays null and a prompt is shown
                    // instead.
                    JwtVerification? verification = chosen switch
                    {
                        "secret" when a.Str("secret").Length > 0 => Anvil.Core.Crypto.Jwt.VerifyWithSecret(token, a.Str("secret"), a.Choice("secretform") switch
                        {
                            "base64" => KeyFormat.Base64,
                            "hex" => KeyFormat.Hex,
                            _ => KeyFormat.Text
                        }),
                        "key" when a.Str("key").Trim().Length > 0 => Anvil.Core.Crypto.Jwt.VerifyWithKey(token, a.Str("key")),
                        _ => null
                    };

                    // Inserting at index 1 puts the signature verdict right after the summary and
                    // before claims, header and payload. When unchecked, it gives the signature's
                    // byte length.
                    sections.Insert(1, new Section("Signature", verification != null
                        ? new Fact[] { new("Verdict", verification.Message, verification.IsVerified ? "good" : "bad") }
                        : new Fact[] { new("Verdict", chosen == "no"
                            ? $"Not checked ({jwt.SignatureLength} bytes). Decoding a token does not prove who made it."
                            : "Paste the secret or key above to check it.", "dim") }));

                    // The text output is the payload JSON, and the decode warnings become notes.
                    return new Result { Sections = sections, Text = jwt.PayloadJson }.Note(jwt.Warnings);
                }
            }
        ]
    };
}
