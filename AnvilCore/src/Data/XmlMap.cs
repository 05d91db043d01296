using System.Collections.Generic;
using Anvil.Core;

namespace Anvil.Core.Data;

/// <summary>Shape summary of an XML document.</summary>
public sealed record XmlReport(string RootName, long Elements, int Depth, IReadOnlyList<string> Warnings);

/// <summary>XML text plus its report.</summary>
public sealed record XmlOutput(string Text, XmlReport Report);

/// <summary>One XPath selection with its kind, name, text, markup and position.</summary>
public sealed record XPathItem(string Kind, string Name, string Text, string OuterXml, int Line, int Column);

/// <summary>XPath evaluation result with its items, count, truncation flag, namespace prefix map and hint.</summary>
public sealed record XPathResult(
    IReadOnlyList<XPathItem> Items,
    int Count,
    bool Truncated,
    IReadOnlyDictionary<string, string> Namespaces,
    string Hint);
