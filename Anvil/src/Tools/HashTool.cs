/*
 * Hashes text or a file with every supported algorithm, or computes an HMAC with each one except
 * CRC32, and compares the results with a pasted expected value. The "expected" and "upper" options
 * sit at the spec level, so both modes read them. In hash mode the input is read once for all
 * algorithms. In HMAC mode it is opened again for each algorithm. When an expected value is given,
 * a verdict section is placed before the rows of results, and the rows that match are marked
 * "good".
 */
using Anvil.Core;
using Anvil.Core.Crypto;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// The hashes of text or of any file, and HMAC. A file is read as a stream, and a result can be
/// compared against the one that was published for that file.
/// </summary>
public sealed class HashTool : TextTool
{
    public override string Id => "hash";
    public override string Name => "Hashes";
    public override string Category => "Security";
    public override string Glyph => "\uE8EE";
    public override string Summary => "MD5, SHA-1, SHA-2 and CRC32 of text or a file; HMAC; compare with expected";
    public override string[] Keywords => ["md5", "sha1", "sha256", "sha-256", "sha512", "sha384", "crc32", "checksum", "hmac", "digest", "fingerprint", "verify download"];
    public override bool Secret => true;

    /// <summary>
    /// Builds one result row. For example, bytes 0xAB 0x01 become "ab01", or "AB01" with upper set.
    /// The row is marked only when a comparison exists and matched, and an algorithm not safe for
    /// security is labelled as such.
    /// </summary>
    private static Fact Row(HashKind kind, byte[] value, bool upper, HashComparison? match)
    {
        var info = Hashes.Info(kind);
        var text = upper ? Convert.ToHexString(value) : Convert.ToHexString(value).ToLowerInvariant();
        var matched = match is { Matches: true };

        return new Fact(info.Name + (info.SafeForSecurity ? "" : "  (not for security)"),
            text + (matched ? "    matches the expected value" : ""),
            matched ? "good" : null);
    }

    /// <summary>
    /// Joins the warning of every algorithm that has one into a single line. This line becomes the
    /// note under the hash rows.
    /// </summary>
    private static string Unsafe() => string.Join(" ",
        Hashes.All.Select(Hashes.Info).Where(i => i.Warning != null).Select(i => $"{i.Name}: {i.Warning}"));

    protected override Spec Build() => new()
    {
        Options =
        [
            new TextOpt("expected", "Compare with expected", "",
                "Paste the hash you were given; spaces, colons, upper or lower case and Base64 are all understood", 330, 1),
            new Flag("upper", "Upper case", false)
        ],
        Modes =
        [
            new Mode
            {
                Id = "hash",
                Label = "Hash",
                Input = InputKind.TextOrFile,
                Sample = "abc",
                InputTitle = "Text, or open any file",
                OutputTitle = "Hashes",
                Run = a =>
                {
                    IReadOnlyDictionary<HashKind, byte[]> all;
                    // The stream is disposed as soon as hashing ends. ComputeMany returns a value
                    // for each kind, which the rows below look up with all[k].
                    using (var stream = a.Open())
                    {
                        all = Hashes.ComputeMany(stream, work: a.Work);
                    }
                    // An empty or all-blank expected value turns comparison off, and compared
                    // stays null.
                    var expected = a.Str("expected").Trim();

                    var compared = expected.Length == 0 ? null :
                        all.ToDictionary(p => p.Key, p => Hashes.Compare(p.Value, expected));

                    var sections = new List<Section>();

                    if (compared != null)
                    {
                        // The first algorithm whose hash matches is named. With no match, a hint
                        // is given if the expected value's length fits some algorithm, showing
                        // that a right-sized value still differs.
                        var hit = compared.FirstOrDefault(c => c.Value.Matches);
                        sections.Add(new Section("Compared with the expected value", new Fact[]
                        {
                            hit.Value != null
                                ? new Fact("Match", "Yes: it is the " + Hashes.Info(hit.Key).Name + " of this input.", "good")
                                : new Fact("No match", compared.First().Value.SuggestedAlgorithms.Count > 0
                                    ? "Its length suggests " + string.Join(" or ",
                                        compared.First().Value.SuggestedAlgorithms.Select(k => Hashes.Info(k).Name)) +
                                        ", but that hash of this input is different."
                                    : "It does not match any of these hashes of this input.", "bad")
                        }));
                    }

                    // A.Length counts bytes for a file and characters for text, which is why the
                    // two titles word it differently.
                    sections.Add(new Section(
                        a.FilePath != null
                            ? $"Of the file ({a.Length:N0} bytes)"
                            : $"Of the text as UTF-8 ({a.Length:N0} characters)",
                        Hashes.All.Select(k => Row(k, all[k], a.Flag("upper"), compared?[k])).ToList(), Unsafe()));

                    // The plain text output is always the lowercase SHA-256, whatever the upper
                    // flag is set to.
                    return new Result { Sections = sections, Text = Convert.ToHexString(all[HashKind.Sha256]).ToLowerInvariant() };
                }
            },
            new Mode
            {
                Id = "hmac",
                Label = "HMAC",
                Input = InputKind.TextOrFile,
                Sample = "what do ya want for nothing?",
                InputTitle = "Message, or open any file",
                OutputTitle = "HMAC",
                Options =
                [
                    new TextOpt("key", "Key", "Jefe", "The secret key", 230, 1),
                    new Choice("keyform", "Key is",
                    [
                        new("text", "Text"),
                        new("hex", "Hex"),
                        new("base64", "Base64")
                    ])
                ],
                Run = a =>
                {
                    // An empty key is refused before parsing, so no HMAC is ever computed with a
                    // zero-length key from this form.
                    if (a.Str("key").Length == 0)
                    {
                        throw new InputException("Type the key first. An HMAC needs a secret key as well as the message.");
                    }

                    // Any key form other than hex or Base64 falls back to plain text.
                    var key = Hashes.ParseKey(a.Str("key"), a.Choice("keyform") switch
                    {
                        "hex" => KeyFormat.Hex,
                        "base64" => KeyFormat.Base64,
                        _ => KeyFormat.Text
                    });

                    var expected = a.Str("expected").Trim();
                    var facts = new List<Fact>();
                    var any = false;

                    // CRC32 is skipped because HMAC is defined over a hash function, and CRC32 is
                    // a checksum.
                    foreach (var kind in Hashes.All.Where(k => k != HashKind.Crc32))
                    {
                        a.Work.Check();
                        byte[] mac;
                        // Each algorithm opens the input again, so a file is read once per
                        // algorithm.
                        using (var stream = a.Open())
                        {
                            mac = Hashes.Hmac(kind, key, stream, a.Work);
                        }

                        var match = expected.Length == 0 ? null : Hashes.Compare(mac, expected);
                        // This is set once any algorithm matches and stays set, which drives the
                        // overall verdict below.
                        any |= match is { Matches: true };

                        // The hyphen is dropped from the hash name, so "SHA-256" shows as
                        // "HMAC-SHA256".
                        facts.Add(new Fact("HMAC-" + Hashes.Info(kind).Name.Replace("-", "") +
                            (Hashes.Info(kind).SafeForSecurity ? "" : "  (not for new work)"),
                            (a.Flag("upper") ? Convert.ToHexString(mac) : Convert.ToHexString(mac).ToLowerInvariant()) +
                            (match is { Matches: true } ? "    matches the expected value" : ""),
                            match is { Matches: true } ? "good" : null));
                    }

                    // The title gives the parsed key's length in bytes, which can differ from the
                    // characters typed when the form is hex or Base64.
                    var sections = new List<Section> { new($"Key of {key.Length} bytes", facts) };

                    if (expected.Length > 0)
                    {
                        // The verdict is inserted at index 0 so it appears above the per-algorithm
                        // rows.
                        sections.Insert(0, new Section("Compared with the expected value", new Fact[]
                        {
                            any ? new Fact("Match", "Yes", "good")
                                : new Fact("No match", "None of these equals the expected value. Check the key, its form and the message.", "bad")
                        }));
                    }

                    return new Result { Sections = sections };
                }
            }
        ]
    };
}
