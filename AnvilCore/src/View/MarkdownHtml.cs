using System.Collections.Generic;

namespace Anvil.Core.View;

/// <summary>An author's inline HTML, escaped verbatim rather than interpreted.</summary>
public sealed record MdHtmlInline(string Text) : MdInline;

/// <summary>
/// What the safety boundary decided about a link or image target: it is still written in
/// the Markdown, unchanged, but the reader is shown what it actually is.
/// </summary>
/// <param name="Url">The target exactly as written.</param>
/// <param name="Kind">Where the target goes.</param>
/// <param name="Scheme">The URI scheme, when there is one.</param>
public sealed record MdTarget(string Url, MdTargetKind Kind, string Scheme)
{
    /// <summary>Whether this leaves the document's own tree.</summary>
    public bool IsRemote => Kind == MdTargetKind.Remote;

    /// <summary>Whether this is a scheme the journal will not write on the author's behalf.</summary>
    public bool IsUnsafe => Kind == MdTargetKind.Unsafe;

    /// <summary>Whether this stays within the document.</summary>
    public bool IsLocal => Kind is MdTargetKind.Fragment or MdTargetKind.LocalPath;
}

/// <summary>
/// Which outbound references a document's content would reach.
/// </summary>
/// <param name="Images">Every remote image target, exactly as written.</param>
/// <param name="Links">Every remote link target, exactly as written.</param>
/// <param name="Unsafe">Every unsafe-scheme target, exactly as written.</param>
public sealed record MdRemoteResources(IReadOnlyList<string> Images, IReadOnlyList<string> Links, IReadOnlyList<string> Unsafe)
{
    /// <summary>Whether the document would reach nothing outbound at all.</summary>
    public bool IsEmpty => this.Images.Count == 0 && this.Links.Count == 0 && this.Unsafe.Count == 0;
}

/// <summary>
/// Options the journal applies when it reads its own Markdown.
/// </summary>
/// <param name="AllowRawHtml">
/// Whether inline and block HTML is to be interpreted rather than escaped. Off by default.
/// </param>
/// <param name="KeepUnsafeLinks">Whether unsafe link targets are to be kept verbatim rather than neutralised.</param>
public sealed record MarkdownHtmlOptions(bool AllowRawHtml = false, bool KeepUnsafeLinks = false);
