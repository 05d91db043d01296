using System.Collections.Generic;
using System.Numerics;

namespace Anvil.Core.Net;

/// <summary>One address family's block, normalized: the host bits of the address zeroed to its network.</summary>
/// <param name="IsIPv6">True for IPv6, false for IPv4.</param>
/// <param name="Address">The network address in canonical dotted/hex text.</param>
/// <param name="PrefixLength">The prefix length, in bits.</param>
/// <param name="Cidr">The block written as <c>address/prefix</c>.</param>
/// <param name="Network">The network address (host bits all zero).</param>
/// <param name="Broadcast">The IPv4 broadcast address, or null for IPv6 where there is none.</param>
/// <param name="FirstHost">The first usable host address, or null when the block has no usable hosts.</param>
/// <param name="LastHost">The last usable host address, or null when the block has no usable hosts.</param>
/// <param name="LastAddress">The last address of the block, which for IPv4 is the broadcast address.</param>
/// <param name="Mask">The subnet mask (IPv4) or prefix (IPv6).</param>
/// <param name="WildcardMask">The IPv4 wildcard (inverted) mask, or null for IPv6.</param>
/// <param name="TotalAddresses">Every address in the block.</param>
/// <param name="UsableHosts">Addresses a host could use: <c>Total − 2</c> for IPv4 (minimum 0), <c>Total</c> for IPv6.</param>
/// <param name="Rule">Which classful/special-use rule the prefix triggered, if any.</param>
/// <param name="Kind">Stable id of that category (e.g. <c>private</c>, <c>loopback</c>), or null.</param>
/// <param name="KindDescription">The RFC behind the category, or null.</param>
/// <param name="AddressClass">The classful class letter (<c>A</c>–<c>E</c>) for IPv4, or null for IPv6.</param>
/// <param name="AddressBinary">The network address as dotted binary, or null for IPv6.</param>
/// <param name="MaskBinary">The mask as dotted binary, or null for IPv6.</param>
/// <param name="Compressed">The canonical compressed IPv6 network address, or null for IPv4.</param>
/// <param name="Expanded">The fully expanded IPv6 network address, or null for IPv4.</param>
/// <param name="Note">A caveat about the block, or null.</param>
public sealed record SubnetInfo(
    bool IsIPv6,
    string Address,
    int PrefixLength,
    string Cidr,
    string Network,
    string? Broadcast,
    string? FirstHost,
    string? LastHost,
    string LastAddress,
    string Mask,
    string? WildcardMask,
    BigInteger TotalAddresses,
    BigInteger UsableHosts,
    string Rule,
    string? Kind,
    string? KindDescription,
    string? AddressClass,
    string? AddressBinary,
    string? MaskBinary,
    string? Compressed,
    string? Expanded,
    string? Note);

/// <summary>
/// The result of dividing a block into equal subnets — either the first <c>Subnets.Count</c> of a larger division
/// (when the full division is too big to list) or all of them.
/// </summary>
/// <param name="Requested">How many subnets the caller asked for.</param>
/// <param name="Count">How many subnets <c>2^(newPrefix − sourcePrefix)</c> gives in total.</param>
/// <param name="NewPrefixLength">The prefix length each subnet has.</param>
/// <param name="AddressesEach">How many addresses each subnet holds.</param>
/// <param name="Subnets">The subnets actually enumerated — all of them, or the first <c>requested</c>.</param>
/// <param name="Truncated">True when <see cref="Count"/> exceeds <see cref="Subnets"/> and a requested cap applied.</param>
/// <param name="Note">A caveat about the split, or null.</param>
public sealed record SubnetSplit(
    int Requested,
    BigInteger Count,
    int NewPrefixLength,
    BigInteger AddressesEach,
    IReadOnlyList<SubnetInfo> Subnets,
    bool Truncated,
    string? Note);
