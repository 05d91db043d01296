/*
 * Checks the generators: version 4 and 7 UUIDs and ULIDs, reading a UUID's version, variant and
 * time back with Inspect, random strings drawn from chosen character sets, and seeded lorem ipsum
 * text.
 */
using System.Text.RegularExpressions;
using Anvil.Core.Generate;

namespace Anvil.Core.Tests;

public class GenerateTests
{
    [Fact]
    public void V4HasVersionAndVariantInEachShape()
    {
        var plain = Uuids.V4(3, new UuidFormat(true, false, false), work: Work.None);
        var shaped = Uuids.V4(1, new UuidFormat(false, true, true), work: Work.None);

        // The third group must start with 4 for the version, and the fourth with 8, 9, a or b for
        // the variant.
        Assert.All(plain, u => Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", u));
        Assert.Equal(3, plain.Distinct().Count());
        // The second format drops hyphens, uses upper case and adds braces; version and variant
        // stay at the same positions.
        Assert.Matches("^\\{[0-9A-F]{12}4[0-9A-F]{3}[89AB][0-9A-F]{15}\\}$", shaped[0]);
    }

    [Fact]
    public void V7AndUlidSortInTheOrderMadeAndCarryTheTime()
    {
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        var v7 = Uuids.V7(50, new UuidFormat(true, false, false), work: Work.None);
        var ulid = Uuids.Ulid(50, false, work: Work.None);

        // Both kinds lead with the time, so 50 made in a row are already in ordinal order.
        Assert.Equal(v7.Order(StringComparer.Ordinal), v7);
        Assert.Equal(ulid.Order(StringComparer.Ordinal), ulid);
        // A ULID's 26 characters carry 130 bits for a 128-bit value, so the first can only be 0 to
        // 7; the alphabet leaves out I, L, O and U.
        Assert.All(ulid, u => Assert.Matches("^[0-7][0-9A-HJKMNP-TV-Z]{25}$", u));
        // The time read back must fall between one second before generation and now.
        Assert.InRange(Uuids.Inspect(v7[0]).Timestamp!.Value, before, DateTimeOffset.UtcNow);
        Assert.InRange(Uuids.Inspect(ulid[0]).Timestamp!.Value, before, DateTimeOffset.UtcNow);
    }

    [Fact]
    public void InspectReadsVersionVariantAndTime()
    {
        var v1 = Uuids.Inspect("{6BA7B810-9DAD-11D1-80B4-00C04FD430C8}");

        // Braces and upper case are reduced to the canonical lower-case form.
        Assert.Equal(("UUID", "6ba7b810-9dad-11d1-80b4-00c04fd430c8", 1), (v1.Kind, v1.Canonical, v1.Version));
        // For version 7 the time comes from the leading 48 bits, read as milliseconds since the
        // Unix epoch.
        Assert.Equal(new DateTimeOffset(2024, 4, 29, 19, 56, 52, 154, TimeSpan.Zero), Uuids.Inspect("018f2b6e-7c3a-7d2e-9b1a-3f5c8e2d4a6b").Timestamp);
        Assert.Throws<InputException>(() => Uuids.Inspect("xyz"));
    }

    [Fact]
    public void RandomStringsDrawFromTheChosenSets()
    {
        var options = new RandomStringOptions(12, true, true, true, true, "€", true, true);

        var made = RandomStrings.Generate(options, 20, work: Work.None);

        // 26 + 26 + 10 + 32 symbols, less the 7 look-alikes, plus the euro sign.
        Assert.Equal(88, RandomStrings.Alphabet(options).Count);
        Assert.All(made, s => Assert.Equal(12, s.Length));
        Assert.All(made, s => Assert.Matches("[a-z]", s));
        Assert.All(made, s => Assert.DoesNotMatch("[Il1|O0o]", s));
        // Entropy must be at least 70 bits and no more than 12 characters drawn evenly from 88,
        // about 77.5 bits.
        Assert.InRange(RandomStrings.EntropyBits(options), 70, 12 * Math.Log2(88));
        // The same sets with a length of only 4 are refused.
        Assert.Throws<InputException>(() => RandomStrings.Generate(options with { Length = 4 }, 1));
    }

    [Fact]
    public void LoremIsTheSameForTheSameSeed()
    {
        // With seed 1 and the last argument true, five words give the familiar opening.
        Assert.Equal("Lorem ipsum dolor sit amet", LoremIpsum.Generate(LoremUnit.Words, 5, 1, true));
        Assert.Equal(LoremIpsum.Generate(LoremUnit.Paragraphs, 3, 7, false), LoremIpsum.Generate(LoremUnit.Paragraphs, 3, 7, false));
        // Paragraphs are separated by a blank line, so splitting on it counts them.
        Assert.Equal(3, LoremIpsum.Generate(LoremUnit.Paragraphs, 3, 7, false).Split("\n\n").Length);
        Assert.Equal(2, Regex.Count(LoremIpsum.Generate(LoremUnit.Sentences, 2, 1, true), @"\."));
    }
}
