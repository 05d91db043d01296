using System.Collections.Generic;

namespace Anvil.Core.Encode;

/// <summary>
/// One name-value pair from a URL's query.
/// </summary>
/// <param name="Key">The name.</param>
/// <param name="Value">The value.</param>
public sealed record QueryPair(string Key, string Value);

/// <summary>
/// A URL undone into its named pieces.
/// </summary>
public sealed record UrlParts(
    string Scheme,
    string UserInfo,
    string Host,
    int? Port,
    string Path,
    IReadOnlyList<QueryPair> Query,
    string Fragment)
{
    /// <summary>The path with its percent codes decoded.</summary>
    public string DecodedPath => UrlCodec.Decode(Path, UrlForm.Component, plusAsSpace: false);
}
