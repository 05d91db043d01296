using Anvil.Core.Net;

namespace Anvil.Core.Tests;

public class NetTests
{
    [Fact]
    public void SubnetFromCidr()
    {
        var s = Subnet.Parse("192.168.1.10/24");

        Assert.Equal(("192.168.1.0/24", "192.168.1.255", "192.168.1.1", "192.168.1.254"), (s.Cidr, s.Broadcast, s.FirstHost, s.LastHost));
        Assert.Equal(("255.255.255.0", "0.0.0.255", 254, "Private", "C"), (s.Mask, s.WildcardMask, (int)s.UsableHosts, s.Kind, s.AddressClass));
        Assert.True(Subnet.Contains("192.168.1.10/24", "192.168.1.200"));
        Assert.False(Subnet.Contains("192.168.1.10/24", "192.168.2.1"));
    }

    [Fact]
    public void SubnetFromAddressAndMaskAndSplit()
    {
        Assert.Equal(("10.0.0.0/30", 2), (Subnet.Parse("10.0.0.1 255.255.255.252").Cidr, (int)Subnet.Parse("10.0.0.1 255.255.255.252").UsableHosts));

        var split = Subnet.Split("192.168.1.10/24", 4);
        Assert.Equal((26, 64), (split.NewPrefixLength, (int)split.AddressesEach));
        Assert.Equal(["192.168.1.0/26", "192.168.1.64/26", "192.168.1.128/26", "192.168.1.192/26"], split.Subnets.Select(x => x.Cidr));
        Assert.Equal("192.168.1.254", split.Subnets[3].LastHost);
    }

    [Fact]
    public void SubnetInIpv6()
    {
        var s = Subnet.Parse("2001:db8::1/64");

        Assert.True(s.IsIPv6);
        Assert.Null(s.Broadcast);
        Assert.Equal(("2001:db8::/64", "2001:db8::ffff:ffff:ffff:ffff", "2001:0db8:0000:0000:0000:0000:0000:0001"), (s.Cidr, s.LastAddress, s.Expanded));
        Assert.Equal(System.Numerics.BigInteger.Pow(2, 64), s.TotalAddresses);
        Assert.True(Subnet.Contains("2001:db8::/64", "2001:db8::ffff"));
        var split = Subnet.Split("2001:db8::/64", 3);
        Assert.Equal((4, "2001:db8:0:0:4000::/66"), (split.Count, split.Subnets[1].Cidr));
        Assert.Throws<InputException>(() => Subnet.Contains("10.0.0.0/8", "2001:db8::1"));
    }

    [Theory]
    [InlineData("192.168.1.300/24", 11)]
    [InlineData("10.0.0.0/33", 10)]
    [InlineData("10.0.0.1 255.0.255.0", 10)]
    public void BadSubnetSaysWhere(string text, int column)
    {
        Assert.Equal(column, Assert.Throws<InputException>(() => Subnet.Parse(text)).Column);
    }

    [Fact]
    public void HttpStatusSearchByClassNumberOrWord()
    {
        var client = HttpStatus.Search("4xx");

        Assert.All(client, c => Assert.InRange(c.Code, 400, 499));
        Assert.Equal(("Bad Request", "Client error", "RFC 9110"), (client[0].Name, client[0].Category, client[0].Rfc));
        Assert.Equal(404, Assert.Single(HttpStatus.Search("404")).Code);
        Assert.Equal(418, HttpStatus.Search("teapot")[0].Code);
        Assert.Empty(HttpStatus.Search("zzz"));
    }
}
