namespace Anvil.Core.Encode;


/// <summary>
/// How Base64 text is written.
/// </summary>
/// <param name="UrlSafe">
/// Whether the characters that would have to be escaped inside a URL are replaced. This is the form used in file
/// names, tokens, and URLs.
/// </param>
/// <param name="Padding">Whether the <c>=</c> characters that complete the last group are written.</param>
/// <param name="WrapLines">Whether the text is broken into lines of 76 characters, as Base64 inside email is.</param>
public sealed record Base64Options(bool UrlSafe = false, bool Padding = true, bool WrapLines = false) {
    /// <summary>The classic Base64 used almost everywhere else.</summary>
    public static readonly Base64Options Default = new();
}

/// <summary>
/// A data URI: some bytes, carried inside text that can be put anywhere text is allowed, such as a style sheet or a
/// page. Its syntax is specified in RFC 2397.
/// </summary>
/// <param name="MediaType">
/// The type of the data, such as <c>image/png</c>. <c>null</c> means the default, "<c>text/plain</c>;
/// <c>charset=US-ASCII</c>".
/// </param>
/// <param name="IsBase64">Whether the data is carried as Base64 rather than as escaped text.</param>
/// <param name="Data">The data itself.</param>
public sealed record DataUri(string? MediaType, bool IsBase64, byte[] Data);

/// <summary>
/// What the bytes in a file most likely <em>are</em>, told from the bytes themselves rather than from the name of
/// the file.
/// </summary>
/// <param name="Kind">The family of content, such as <see cref="ContentKind.Image"/> or <see cref="ContentKind.Archive"/>.</param>
/// <param name="MediaType">The MIME type to use, such as <c>image/png</c>; <c>null</c> when there is no standard one.</param>
/// <param name="Extension">The most common extension for this format, without the dot; <c>null</c> when not known.</param>
/// <param name="Name">The name of the format, such as "PNG image".</param>
public sealed record DetectedContent(ContentKind Kind, string? MediaType, string? Extension, string Name) {
    /// <summary>Whether this is a bitmap, vector image, or other visual image (SVG, icons, camera raw, and such).</summary>
    public bool IsImage => Kind is ContentKind.Image or ContentKind.Vector or ContentKind.AnimatedImage
        or ContentKind.Icon or ContentKind.Raw or ContentKind.Photoshop or ContentKind.Xcf;
}
