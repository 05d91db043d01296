using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace Anvil.Core.Net;

/// <summary>
/// IP subnet calculator: the network, broadcast and usable host range for an IPv4 or IPv6 prefix.
/// </summary>
/// <remarks>
/// Everything is computed with <see cref="BigInteger"/> over the full 32- or 128-bit value, so the
/// two families share one code path and IPv6 needs no separate arithmetic. Addresses are written canonically (RFC 5952): lowercase, no leading zeros, and the longest run of
/// all-zero groups compressed to "::".
/// </remarks>
public static class Subnet
{
    /// <summary>Most subnets that <see cref="Split"/> lists, so a large split stays responsive.</summary>
    public const int MaxSubnetsListed = 1024;

    /// <summary>The immutable, parsed form of a subnet entry.</summary>
    private readonly record struct Parsed(bool V6, BigInteger Address, int Prefix, string Note)
    {
        /// <summary>Width of an address in bits.</summary>
        public int Bits => V6 ? 128 : 32;

        /// <summary>The netmask with <see cref="Prefix"/> one bits followed by zero bits.</summary>
        public BigInteger MaskValue
            => Prefix == 0 ? BigInteger.Zero : (BigInteger.One << Prefix) - 1 << Bits - Prefix;

        /// <summary>The network address: <see cref="Address"/> with the host bits cleared.</summary>
        public BigInteger NetworkValue => Address & MaskValue;

        /// <summary>How many addresses the prefix covers, including network and broadcast.</summary>
        public BigInteger Size => BigInteger.One << Bits - Prefix;

        /// <summary>The highest address the prefix covers.</summary>
        public BigInteger LastValue => NetworkValue + Size - 1;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Parses an address with a prefix length or a subnet mask and works out the subnet.</summary>
    /// <exception cref="InputException">
    /// The text is not a valid address, the prefix is out of range, or a dotted mask has host bits
    /// set.
    /// </exception>
    public static SubnetInfo Parse(string text) => Describe(Read(text));

    /// <summary>
    /// Splits the subnet into equal blocks. <paramref name="count"/> is rounded up to the next
    /// power of two, because a prefix can only be halved.
    /// </summary>
    /// <exception cref="InputException">
    /// There are too few addresses for the number of blocks, or <paramref name="count"/> is not
    /// positive.
    /// </exception>
    public static SubnetSplit Split(string subnet, int count)
    {
        // The subnet is read before count is checked, so a bad subnet is reported first.
        Parsed root = Read(subnet);
        if (count < 1) throw new InputException("The number of subnets must be at least 1.");

        // Finds the smallest bits with 2^bits >= count: count 5 gives 3, so 8 blocks. A 1L shift
        // cannot turn negative, so the loop stops at 31 even for int.MaxValue.
        int bits = 0;
        while (1L << bits < count) bits++;
        // Asking for more halvings than there are host bits leaves no room: a /30 cut into 8 would
        // need a /33.
        int childPrefix = root.Prefix + bits;
        if (childPrefix > root.Bits)
        {
            throw new InputException(
                $"A /{root.Prefix} has only {root.Size.ToString("N0", Inv)} "
                + $"{(root.Size.IsOne ? "address" : "addresses")}, so it cannot be cut into "
                + $"{count.ToString("N0", Inv)} subnets.");
        }

        BigInteger actual = BigInteger.One << bits;
        BigInteger step = BigInteger.One << root.Bits - childPrefix;

        List<SubnetInfo> subnets = [];
        BigInteger network = root.NetworkValue;
        // The cap is applied before the cast, so the int conversion cannot overflow even when
        // actual is 2^100.
        int emit = (int)BigInteger.Min(actual, MaxSubnetsListed);
        for (int i = 0; i < emit; ++i)
        {
            subnets.Add(Describe(new Parsed(root.V6, network + step * i, childPrefix, "")));
        }

        string note = actual == count
            ? ""
            : $"Subnets can only be halved, so {count.ToString("N0", Inv)} was rounded up to "
              + $"{actual.ToString("N0", Inv)}.";
        // actual counts every block, while the list holds only the first emit, so the flag and the
        // note report the cut.
        if (actual > emit)
        {
            note = $"{(note.Length > 0 ? note + " " : "")}Only the first {emit.ToString("N0", Inv)} are listed.";
        }

        return new SubnetSplit(count, actual, childPrefix, step, subnets, actual > emit, note);
    }

    /// <summary>
    /// Reads the subnet, address and mask separately, accepting the separator styles that real
    /// logs mix: "/24", a space, or a netmask in place of the prefix.
    /// </summary>
    private static Parsed Read(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            throw new InputException("Type an address and prefix, for example 192.168.1.10/24.");
        }
        if (t.Length > 200) throw new InputException("That is too long to be an address.");

        string address = t, prefixText = "";
        int separator = t.IndexOf('/');
        if (separator < 0) separator = t.IndexOfAny([' ', '\t']);
        if (separator >= 0)
        {
            address = t[..separator].Trim();
            prefixText = t[(separator + 1)..].Trim();
        }
        if (prefixText.StartsWith('/')) prefixText = prefixText[1..].Trim();
        // This is the 1-based position of the prefix in the trimmed text, used to point errors at
        // it. It is 0 when there is no separator.
        int prefixColumn = separator >= 0 ? t.IndexOf(prefixText, separator + 1, StringComparison.Ordinal) + 1 : 0;

        // A colon alone decides the family; anything without one goes to the IPv4 parser.
        bool v6 = address.Contains(':');
        BigInteger value = v6 ? ParseV6(address) : ParseV4(address, 1);
        int bits = v6 ? 128 : 32;

        string note = "";
        int prefix;
        if (separator < 0 || prefixText.Length == 0)
        {
            if (separator >= 0)
            {
                throw new InputException(
                    "Something is missing after the address: add a prefix length such as /24.",
                    1, t.Length + 1);
            }
            prefix = bits;
            note = "No prefix was given, so this is treated as a single address.";
        }
        else if (prefixText.All(c => c is >= '0' and <= '9'))
        {
            // The length check runs first, so int.Parse never sees more than three digits. "024"
            // reads as 24, while "0024" is rejected.
            if (prefixText.Length > 3 || (prefix = int.Parse(prefixText, Inv)) > bits)
            {
                throw new InputException(
                    $"The prefix length for {(v6 ? "IPv6" : "IPv4")} is 0 to {bits}, not {prefixText}.",
                    1, prefixColumn);
            }
        }
        else if (!v6 && prefixText.Contains('.'))
        {
            uint mask = (uint)ParseV4(prefixText, prefixColumn);
            if (IsContiguous(mask))
            {
                prefix = BitOperations.PopCount(mask);
            }
            else if (IsContiguous(~mask))
            {
                // Some gear is configured with a wildcard mask (the inverse of a netmask), and
                // the mistake is common enough that it is worth saying what happened.
                prefix = BitOperations.PopCount(~mask);
                note = "The second value was read as a wildcard mask (the inverse of a subnet mask).";
            }
            else
            {
                throw new InputException(
                    $"{prefixText} is not a subnet mask: its 1 bits must all come before its 0 bits, as in 255.255.252.0.",
                    1, prefixColumn);
            }
        }
        else
        {
            throw new InputException(v6
                ? $"\"{prefixText}\" is not a prefix length. For IPv6 write a number from 0 to 128 after the slash."
                : $"\"{prefixText}\" is not a prefix length (0 to 32) or a mask such as 255.255.255.0.",
                1, prefixColumn);
        }

        return new Parsed(v6, value, prefix, note);
    }

    /// <summary>True when every 1 bit comes before every 0 bit, so the value is a netmask.</summary>
    private static bool IsContiguous(uint m)
    {
        return (~m & (~m + 1)) == 0;
    }

    /// <summary>Parses "192.168.1.10" into its 32-bit value. Leading zeros are rejected.</summary>
    /// <remarks>
    /// Some parsers take a leading zero as octal, so "010.0.0.1" can mean 8.0.0.1 or 10.0.0.1
    /// depending on the tool. Rejecting it avoids the ambiguity.
    /// </remarks>
    private static BigInteger ParseV4(string s, int col)
    {
        string[] octets = s.Split('.');
        if (octets.Length != 4)
        {
            throw new InputException(
                $"\"{s}\" is not an IPv4 address: it needs four numbers separated by dots, as in 192.168.1.10.",
                1, col);
        }
        uint value = 0;
        int at = col;
        foreach (string o in octets)
        {
            // Only ASCII digits pass, since int.Parse would also accept a sign or surrounding
            // whitespace. At most three digits keeps the parse in range.
            if (o.Length == 0 || o.Length > 3 || !o.All(c => c is >= '0' and <= '9'))
            {
                throw new InputException($"\"{o}\" is not a number from 0 to 255.", 1, at);
            }
            // A lone "0" is still allowed.
            if (o.Length > 1 && o[0] == '0')
            {
                throw new InputException(
                    $"\"{o}\" has a leading zero, which some systems read as octal. Write it without the zero.",
                    1, at);
            }
            int n = int.Parse(o, Inv);
            if (n > 255)
            {
                throw new InputException($"Each part of an IPv4 address is 0 to 255, but this has {n}.", 1, at);
            }
            value = value << 8 | (uint)n;
            // Moves the reported position past this octet and its dot.
            at += o.Length + 1;
        }
        return value;
    }

    /// <summary>
    /// Parses an IPv6 address into its 128-bit value, accepting "::" compression and an embedded
    /// IPv4 tail ("::ffff:192.0.2.1"). <see cref="IPAddress.TryParse(string, out IPAddress)"/> is the parser; the
    /// checks around it only turn its terse verdict into a message that names the problem.
    /// </summary>
    private static BigInteger ParseV6(string s)
    {
        if (s.Contains('%'))
        {
            throw new InputException(
                "Leave out the zone part after \"%\"; it names a network card and is not part of the address.",
                1, s.IndexOf('%') + 1);
        }
        if (s.StartsWith('[') && s.EndsWith(']')) s = s[1..^1]; // bracketed form used in URLs

        // Only hex digits, dots and colons reach TryParse. The family check then rejects any text
        // it reads as IPv4.
        if (!s.All(c => Uri.IsHexDigit(c) || c is '.' or ':') || !IPAddress.TryParse(s, out IPAddress? ip)
            || ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new InputException(
                $"\"{s}\" is not an IPv6 address. It should be up to eight groups of hex digits separated "
                + "by colons, with \"::\" allowed once for a run of zeros.",
                1, 1);
        }

        // The 16 bytes come in network order, hence unsigned big-endian.
        byte[] b = ip.GetAddressBytes();
        return new BigInteger(b, isUnsigned: true, isBigEndian: true);
    }

    /// <summary>Writes everything about a parsed subnet.</summary>
    private static SubnetInfo Describe(Parsed p)
    {
        int hostBits = p.Bits - p.Prefix;
        BigInteger network = p.NetworkValue;
        BigInteger last = p.LastValue;
        BigInteger size = p.Size;

        BigInteger first;
        BigInteger endAddr;
        BigInteger usable;
        string? broadcast = null;
        string usableNote;
        if (hostBits == 0)
        {
            first = endAddr = network;
            usable = 1;
            usableNote = p.V6
                ? "A /128 is a single address."
                : "A /32 is a single address, with no network or broadcast address.";
        }
        else if (hostBits == 1)
        {
            first = network;
            endAddr = last;
            usable = 2;
            usableNote = p.V6
                ? "A /127 is a point-to-point link: both addresses are usable (RFC 6164)."
                : "A /31 is a point-to-point link: both addresses are usable and there is no network or broadcast address (RFC 3021).";
        }
        else if (p.V6)
        {
            // A /64 has 2^64 addresses, of which 2^64 - 1 are counted as hosts.
            first = network + 1;
            endAddr = last;
            usable = size - 1;
            usableNote = "IPv6 has no broadcast address. The first address is the subnet-router anycast "
                         + "address (RFC 4291) and is not counted as a host.";
        }
        else
        {
            first = network + 1;
            endAddr = last - 1;
            usable = size - 2;
            broadcast = Text(last, false);
            usableNote =
                "The first address names the network and the last is the broadcast address, so neither is counted as a host.";
        }

        BigInteger mask = p.MaskValue;
        // Subtraction binds tighter than ^, so this is the all-ones value XOR the mask: /24 gives
        // 0.0.0.255.
        BigInteger wildcard = (BigInteger.One << p.Bits) - 1 ^ mask;

        string kind, kindNote;
        if (!p.V6) (kind, kindNote) = KindV4((uint)p.Address);
        else (kind, kindNote) = KindV6(p.Address);

        string cidr = Text(network, p.V6) + "/" + p.Prefix.ToString(Inv);
        string address = Text(p.Address, p.V6);

        return new SubnetInfo(
            IsIPv6: p.V6,
            Address: address,
            PrefixLength: p.Prefix,
            Cidr: cidr,
            Network: Text(network, p.V6),
            Broadcast: broadcast,
            FirstHost: Text(first, p.V6),
            LastHost: Text(endAddr, p.V6),
            LastAddress: Text(last, p.V6),
            Mask: Text(mask, p.V6),
            WildcardMask: Text(wildcard, p.V6),
            TotalAddresses: size,
            UsableHosts: usable,
            Rule: usableNote,
            Kind: kind,
            KindDescription: kindNote,
            AddressClass: p.V6 ? null : ClassV4((uint)p.Address),
            AddressBinary: Binary(p.Address, p.V6),
            MaskBinary: Binary(mask, p.V6),
            Compressed: address,
            Expanded: p.V6 ? Expanded(p.Address) : address,
            Note: p.Note);
    }

    /// <summary>Stores <paramref name="value"/> in <paramref name="v6"/> ? 16 : 4 bytes, big-endian.</summary>
    private static byte[] Bytes(BigInteger value, bool v6)
    {
        byte[] buf = new byte[v6 ? 16 : 4];
        // The value is written with the fewest bytes, at the front of the buffer. For 10 in a
        // 4-byte buffer, one byte lands at index 0 and is then moved to index 3.
        value.TryWriteBytes(buf, out _, isUnsigned: true, isBigEndian: true);
        int written = value.GetByteCount(isUnsigned: true);
        if (written < buf.Length)
        {
            // The bytes were written at the start; move them to the end and zero the front.
            Array.Copy(buf, 0, buf, buf.Length - written, written);
            Array.Clear(buf, 0, buf.Length - written);
        }
        return buf;
    }

    private static string Text(BigInteger value, bool v6)
        => new IPAddress(Bytes(value, v6)).ToString();

    /// <summary>Writes all eight IPv6 groups in full, without "::".</summary>
    private static string Expanded(BigInteger value)
    {
        byte[] b = Bytes(value, true);
        // 39 characters: eight groups of four hex digits and seven colons.
        var sb = new StringBuilder(39);
        for (int i = 0; i < 16; i += 2)
        {
            if (i > 0) sb.Append(':');
            // "x2" keeps leading zeros, so db8 is written as 0db8.
            sb.Append(b[i].ToString("x2", Inv)).Append(b[i + 1].ToString("x2", Inv));
        }
        return sb.ToString();
    }

    /// <summary>Writes a value as bits in groups that match its width: octets for v4, 16-bit groups for v6.</summary>
    private static string Binary(BigInteger value, bool v6)
    {
        byte[] bytes = Bytes(value, v6);
        var sb = new StringBuilder(bytes.Length * 9);
        for (int i = 0; i < bytes.Length; i++)
        {
            // IPv4 gets a dot before every byte after the first. IPv6 gets a colon before every
            // second byte, giving eight 16-bit groups.
            if (i > 0 && (!v6 || i % 2 == 0))
            {
                sb.Append(v6 ? ':' : '.');
            }
            // Convert.ToString drops leading zeros, so 5 would be "101" without the padding.
            sb.Append(Convert.ToString(bytes[i], 2).PadLeft(8, '0'));
        }
        return sb.ToString();
    }

    private static string ClassV4(uint a)
    {
        // First octet: A 0-127, B 128-191, C 192-223, D 224-239, E 240-255.
        uint first = a >> 24;
        return first switch
        {
            < 128 => "A",
            < 192 => "B",
            < 224 => "C",
            < 240 => "D (multicast)",
            _ => "E (reserved)",
        };
    }

    private static bool In4(uint a, uint net, int prefix)
        => prefix == 0 || (a ^ net) >> 32 - prefix == 0;

    private static uint V4(byte a, byte b, byte c, byte d)
        => (uint)a << 24 | (uint)b << 16 | (uint)c << 8 | d;

    /// <summary>Classifies an IPv4 address by the special ranges defined by the IETF.</summary>
    private static (string Kind, string Note) KindV4(uint a)
    {
        if (a == 0) return ("Unspecified", "0.0.0.0 means \"no particular address\" or \"all addresses on this machine\".");
        if (a == uint.MaxValue) return ("Broadcast", "255.255.255.255 is the limited broadcast address: everyone on the local network.");
        if (In4(a, V4(0, 0, 0, 0), 8))
            return ("This network", "0.0.0.0/8 refers to the local network itself and is not used for hosts (RFC 791).");
        if (In4(a, V4(10, 0, 0, 0), 8))
            return ("Private", "Private address (RFC 1918, 10.0.0.0/8): used inside networks, not reachable from the internet.");
        if (In4(a, V4(100, 64, 0, 0), 10))
            return ("Carrier-grade NAT", "Shared address space (RFC 6598, 100.64.0.0/10): used by internet providers between their own equipment and customers.");
        if (In4(a, V4(127, 0, 0, 0), 8))
            return ("Loopback", "Loopback (127.0.0.0/8): always this same computer.");
        if (In4(a, V4(169, 254, 0, 0), 16))
            return ("Link-local", "Link-local (RFC 3927, 169.254.0.0/16): self-assigned when no DHCP server answered; works only on the local network.");
        if (In4(a, V4(172, 16, 0, 0), 12))
            return ("Private", "Private address (RFC 1918, 172.16.0.0/12): used inside networks, not reachable from the internet.");
        if (In4(a, V4(192, 0, 0, 0), 24))
            return ("Reserved", "Reserved for special protocol use (RFC 6890, 192.0.0.0/24).");
        if (In4(a, V4(192, 0, 2, 0), 24))
            return ("Documentation", "Documentation range TEST-NET-1 (RFC 5737, 192.0.2.0/24): for examples only, never used on real networks.");
        if (In4(a, V4(192, 168, 0, 0), 16))
            return ("Private", "Private address (RFC 1918, 192.168.0.0/16): used inside networks, not reachable from the internet.");
        if (In4(a, V4(198, 18, 0, 0), 15))
            return ("Benchmarking", "Reserved for testing network equipment (RFC 2544, 198.18.0.0/15).");
        if (In4(a, V4(198, 51, 100, 0), 24))
            return ("Documentation", "Documentation range TEST-NET-2 (RFC 5737, 198.51.100.0/24): for examples only, never used on real networks.");
        if (In4(a, V4(203, 0, 113, 0), 24))
            return ("Documentation", "Documentation range TEST-NET-3 (RFC 5737, 203.0.113.0/24): for examples only, never used on real networks.");
        if (In4(a, V4(224, 0, 0, 0), 4))
            return ("Multicast", "Multicast (224.0.0.0/4): one sender, many listeners.");
        if (In4(a, V4(240, 0, 0, 0), 4))
            return ("Reserved", "Reserved for future use (240.0.0.0/4); not routed on the internet.");
        return ("Public", "Public address: routable on the internet.");
    }

    /// <summary>
    /// BigInteger shifts are not masked the way uint shifts are, so no special case is needed here.
    /// The literal is parsed again on every call.
    /// </summary>
    private static bool In6(BigInteger a, string net, int prefix)
        => a >> 128 - prefix == ParseV6(net) >> 128 - prefix;

    /// <summary>Classifies an IPv6 address by the special ranges defined by the IETF.</summary>
    private static (string Kind, string Note) KindV6(BigInteger a)
    {
        // Both values lie in none of the ranges below and would otherwise fall through to
        // Reserved.
        if (a.IsZero) return ("Unspecified", ":: means \"no address\".");
        if (a.IsOne) return ("Loopback", "::1 is the loopback address: always this same computer.");
        if (In6(a, "::ffff:0:0", 96))
        {
            string inner = KindV4((uint)(a & 0xffffffffUL)).Kind;
            return ("IPv4-mapped", $"An IPv4 address written in IPv6 form (::ffff:0:0/96). The IPv4 address inside is {Text(a & 0xffffffffUL, false)} ({inner.ToLowerInvariant()}).");
        }
        if (In6(a, "64:ff9b::", 96))
            return ("NAT64", "NAT64 prefix (RFC 6052, 64:ff9b::/96): an IPv4 address reached through a translator.");
        if (In6(a, "2001:db8::", 32))
            return ("Documentation", "Documentation range (RFC 3849, 2001:db8::/32): for examples only, never used on real networks.");
        if (In6(a, "3fff::", 20))
            return ("Documentation", "Documentation range (RFC 9637, 3fff::/20): for examples only, never used on real networks.");
        if (In6(a, "2001::", 32))
            return ("Teredo", "Teredo tunnelling (RFC 4380, 2001::/32): IPv6 carried over IPv4.");
        if (In6(a, "2002::", 16))
            return ("6to4", "6to4 tunnelling (RFC 3056, 2002::/16): IPv6 carried over IPv4; no longer recommended.");
        if (In6(a, "fc00::", 7))
            return ("Unique local", "Unique local address (RFC 4193, fc00::/7): the IPv6 counterpart of a private address, not reachable from the internet.");
        if (In6(a, "fe80::", 10))
            return ("Link-local", "Link-local (fe80::/10): works only on the local network segment; every IPv6 interface has one.");
        if (In6(a, "ff00::", 8))
            return ("Multicast", "Multicast (ff00::/8): one sender, many listeners.");
        // This test comes last among the ranges because 2001:db8::/32, 3fff::/20, 2001::/32 and
        // 2002::/16 all lie inside 2000::/3.
        if (In6(a, "2000::", 3))
            return ("Global unicast", "Global unicast (2000::/3): a public address, routable on the internet.");
        return ("Reserved", "Not in any range currently handed out; reserved by the IETF.");
    }

    /// <summary>
    /// Reads an address and a prefix and says whether the prefix covers the address.
    /// </summary>
    /// <exception cref="InputException">Either value could not be read.</exception>
    public static bool Contains(string subnet, string address)
    {
        // The subnet is read first, so its errors are reported before the address is looked at.
        Parsed net = Read(subnet);
        string a = (address ?? "").Trim();
        if (a.Length == 0) throw new InputException("Type the address to check.");
        // Accept the address on its own or with its own prefix; only this address is tested.
        if (a.Contains('/')) a = a[..a.IndexOf('/')];
        bool v6 = a.Contains(':');
        BigInteger value = v6 ? ParseV6(a) : ParseV4(a, 1);
        if (v6 != net.V6)
        {
            throw new InputException(
                $"The subnet is {(net.V6 ? "IPv6" : "IPv4")} but the address is {(v6 ? "IPv6" : "IPv4")}; they cannot be compared.");
        }
        // The bounds are inclusive, so the network and broadcast addresses count as contained.
        // Host bits typed with the subnet are ignored because NetworkValue clears them.
        return value >= net.NetworkValue && value <= net.LastValue;
    }
}
