/*
 * Adds an IP subnet calculator as a text tool. Run parses the trimmed text with Subnet.Parse, and
 * Facts turns the resulting SubnetInfo into the main section. It then adds a membership section
 * when a test address is given, and a list of subnets when the split count is above 1. Both of
 * these pass the original query string back to Subnet, not the parsed info. The result's plain
 * text is the CIDR.
 */
using Anvil.Core.Net;
using Anvil.Ui;

namespace Anvil.Tools;

public sealed class SubnetTool : TextTool
{
    public override string Id       => "subnet";
    public override string Name     => "IP subnet calculator";
    public override string Category => "Network";
    public override string Glyph    => "\uE968";
    public override string Summary  => "CIDR to range, mask and number of hosts, for IPv4 and IPv6";
    public override string[] Keywords => ["cidr", "ip", "ipv4", "ipv6", "netmask", "mask", "network", "hosts", "range",
                                          "broadcast"];

    /// <summary>
    /// Lists the fields that IPv4 and IPv6 share, then adds the ones that apply to only one family.
    /// The section's note is built from Rule and Note.
    /// </summary>
    private static Section Facts(SubnetInfo s, string title = "")
    {
        var facts = new List<Fact>
        {
            new("Network", s.Cidr, "accent"),
            new("Range", $"{s.Network}  to  {s.LastAddress}"),
            new("Usable hosts", $"{s.FirstHost}  to  {s.LastHost}"),
            new("Number of hosts", $"{s.UsableHosts:N0} usable of {s.TotalAddresses:N0} addresses"),
        };
        // Broadcast is left out whenever the info has none.
        if (s.Broadcast != null) facts.Add(new Fact("Broadcast", s.Broadcast));
        facts.Add(new Fact("Mask", s.IsIPv6 ? $"/{s.PrefixLength}"
                                            : $"{s.Mask}   (/{s.PrefixLength}, wildcard {s.WildcardMask})"));
        // The address class is appended only when the info has one.
        facts.Add(new Fact("Kind", s.Kind + (s.AddressClass != null ? ", class " + s.AddressClass : "") + ": " + s.KindDescription));
        facts.Add(new Fact("Address given", s.Address));
        // IPv6 gets its compressed and expanded forms, and IPv4 gets the address and mask in
        // binary.
        if (s.IsIPv6)
        {
            facts.Add(new Fact("Compressed", s.Compressed));
            facts.Add(new Fact("Expanded", s.Expanded));
        }
        else
        {
            facts.Add(new Fact("Address in binary", s.AddressBinary));
            facts.Add(new Fact("Mask in binary", s.MaskBinary));
        }
        // Rule and Note are joined by a space when both are set, and either is used alone
        // otherwise. When both are empty the note is null.
        return new Section(title, facts, s.Rule.Length > 0 ? s.Rule + (s.Note.Length > 0 ? " " + s.Note : "") : s.Note.Length > 0 ? s.Note : null);
    }

    protected override Spec Build()
    {
        return new Spec
        {
            Sample = "192.168.1.10/24",
            Modes =
            [
                new Mode
                {
                    Id = "calc", Label = "Calculate", InputTitle = "CIDR, or address and mask", OutputTitle = "The subnet",
                    Options =
                    [
                        new TextOpt("has", "Is this address inside?", "", "An address to test against the subnet", 170, 1),
                        new IntOpt("split", "Split into", 1, 1, 1024),
                    ],
                    Run = a =>
                    {
                        var query = a.Text.Trim();
                        var s = Core.Net.Subnet.Parse(query);

                        var sections = new List<Section> { Facts(s) };

                        // An empty test address skips the membership section.
                        var point = a.Str("has").Trim();
                        if (point.Length > 0)
                        {
                            // The check takes the raw query again, together with the test address.
                            var inside = Core.Net.Subnet.Contains(query, point);
                            // The fact is styled "good" when the address is inside and "bad" when
                            // it is not.
                            sections.Add(new Section("Membership", [new Fact(point, inside ? "Inside " + s.Cidr : "Not inside " + s.Cidr, inside ? "good" : "bad")]));
                        }

                        var result = new Result { Text = s.Cidr };
                        // The split runs only for counts above 1. Its subnets are numbered from 1,
                        // each showing its CIDR and host range.
                        if (a.Int("split") > 1)
                        {
                            var parts = Core.Net.Subnet.Split(query, a.Int("split"));
                            sections.Add(new Section(
                                $"Split into {parts.Count:N0} subnets of /{parts.NewPrefixLength}, {parts.AddressesEach:N0} addresses each",
                                parts.Subnets.Select((x, i) => new Fact((i + 1).ToString(), $"{x.Cidr}    {x.FirstHost}  to  {x.LastHost}")).ToList(),
                                parts.Note.Length > 0 ? parts.Note : null));
                        }
                        // The sections are assigned last, after the optional membership and split
                        // sections have been added.
                        result.Sections = sections;
                        return result;
                    },
                },
            ],
        };
    }
}
