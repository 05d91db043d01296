/*
 * Reads the certificates in pasted PEM text or in an opened file and turns each one into a section
 * of labelled facts. The read step returns the parsed certificates, whether a private key was
 * seen, and its own notes. Each certificate gets a colour tone from its status and a title that
 * counts its place when there are several. If nothing is found, one placeholder section is made so
 * that the closing date-only note always has a section to sit on.
 */
using Anvil.Core;
using Anvil.Core.Crypto;
using Anvil.Core.Time;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// A certificate, read on this PC.
/// </summary>
public sealed class CertTool : TextTool
{
    public override string Id => "cert";
    public override string Name => "Certificates";
    public override string Category => "Security";
    public override string Glyph => "\uEB95";
    public override string Summary => "Read a PEM or DER certificate: names, dates, key and fingerprints";
    public override string[] Keywords => ["x509", "pem", "crt", "cer", "der", "ssl", "tls", "certificate", "fingerprint", "thumbprint", "expiry", "san", "subject"];
    public override bool Secret => true;

    protected override Spec Build() => new()
    {
        Notice = "Read on this PC only. Anvil never contacts the issuer, checks revocation or builds a chain, and a private key is never shown or kept.",
        Modes =
        [
            new Mode
            {
                Id = "read",
                Label = "Read",
                Input = InputKind.TextOrFile,
                InputTitle = "PEM text, or open a .pem, .crt, .cer or .der file",
                OutputTitle = "The certificate",
                Run = a =>
                {
                    // A file is read as raw bytes, so a binary DER file works; pasted input goes
                    // in as text. Both reads take the run's current time, which the status is
                    // judged against.
                    var read = a.FilePath != null
                        ? Anvil.Core.Crypto.Certificates.Read(Bytes.Of(a), a.Now)
                        : Anvil.Core.Crypto.Certificates.Read(a.Text, a.Now);

                    var sections = new List<Section>();
                    // The counter goes up before it is used, so the first certificate is 1 and the
                    // titles read "1 of 3", "2 of 3" and so on.
                    var index = 0;

                    foreach (var c in read.Certificates)
                    {
                        index++;
                        // Only a certificate that is valid now is "good" and one not yet valid is
                        // "watch". Every other status falls to "bad".
                        var tone = c.Status switch
                        {
                            CertificateStatus.Valid => "good",
                            CertificateStatus.NotYetValid => "watch",
                            _ => "bad"
                        };

                        // These facts are always shown, in this order. The optional usages and the
                        // version are appended after them.
                        var facts = new List<Fact>
                        {
                            new("Status", c.StatusText, tone),
                            new("Subject", c.Subject),
                            new("Issuer", $"{c.Issuer}{(c.IsSelfSigned ? (c.SelfSignatureChecked ? "   (self-signed, signature checked)" : "   (issued to itself by name)") : "")}"),
                            new("Valid from", c.NotBefore.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm:ss zzz")),
                            new("Valid to", c.NotAfter.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm:ss zzz")),
                            new("Names covered", c.Names.Count == 0 ? "None listed (only the subject's common name)" :
                                string.Join("\n", c.Names.Select(n => $"{(n.Kind switch { CertificateNameKind.Dns => "DNS", CertificateNameKind.IpAddress => "IP", CertificateNameKind.Email => "Email", CertificateNameKind.Uri => "URI", _ => "Other" })}: {n.Value}"))),
                            new("Key", $"{c.KeyType}, {c.KeySize} bits" + (c.Curve != null ? $", curve {c.Curve}" : "")),
                            new("Signature algorithm", c.SignatureAlgorithm),
                            new("SHA-256 fingerprint", c.Sha256Fingerprint),
                            new("SHA-1 fingerprint", c.Sha1Fingerprint),
                            new("Serial number", c.SerialNumber),
                            new("Certificate authority", c.IsCa ? "Yes, it may issue other certificates" : "No")
                        };

                        // Key usage and extended key usage are added only when the certificate
                        // lists some, so empty rows are never shown.
                        if (c.KeyUsages.Count > 0) facts.Add(new Fact("Key usage", string.Join(", ", c.KeyUsages)));
                        if (c.ExtendedKeyUsages.Count > 0) facts.Add(new Fact("Extended key usage", string.Join(", ", c.ExtendedKeyUsages)));
                        facts.Add(new Fact("Version", "X.509 v" + c.Version.ToString()));

                        // A single certificate is titled by its common name alone, and several are
                        // numbered against the total.
                        sections.Add(new Section(read.Certificates.Count > 1
                            ? $"Certificate {index} of {read.Certificates.Count}: {c.CommonName}"
                            : c.CommonName, facts));
                    }

                    // Without this placeholder, the list would be empty and the sections[^1] write
                    // below would throw. The message differs when the input held only a private
                    // key.
                    if (sections.Count == 0)
                    {
                        sections.Add(new Section("", new Fact[]
                        {
                            new("", read.PrivateKeyFound
                                ? "No certificate here, only a private key, which Anvil does not show."
                                : "No certificate was found in this.", "watch")
                        }));
                    }

                    // The status is only about the dates, and saying so matters more than the rest of the detail.
                    sections[^1] = sections[^1] with
                    {
                        Note = "The status is from the dates alone. Anvil does not judge whether the certificate is trusted."
                    };

                    // Notes from the read step are attached to the result as well as the
                    // per-section note.
                    return new Result { Sections = sections }.Note(read.Notes);
                }
            }
        ]
    };
}
