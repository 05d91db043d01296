namespace Anvil.Core.Diff;

/// <summary>One place two JSON documents disagree.</summary>
/// <param name="Path">
/// Where the disagreement is, dot-separated from the root (for example
/// <c>profile.tags[2].name</c>). The root itself is the empty string.
/// </param>
/// <param name="Kind">What kind of disagreement this is.</param>
/// <param name="Left">
/// The JSON text of the value from the left document (empty for
/// <see cref="JsonDifferenceKind.Added" />).
/// </param>
/// <param name="Right">
/// The JSON text of the value from the right document (empty for
/// <see cref="JsonDifferenceKind.Removed" />).
/// </param>
/// <param name="LeftType">The JSON type of <paramref name="Left" />, such as Object, Array, String or Number.</param>
/// <param name="RightType">The JSON type of <paramref name="Right" />.</param>
public sealed record JsonDifference(
    string Path, JsonDifferenceKind Kind,
    string Left, string Right, string LeftType, string RightType);

/// <summary>How a JSON comparison decides what counts as a difference.</summary>
public sealed record JsonCompareOptions
{
    /// <summary>
    /// When <c>true</c> (the default) array elements are matched by position.
    /// When <c>false</c> arrays are compared without regard to the order of their elements.
    /// </summary>
    public bool ArrayOrderMatters { get; init; } = true;

    /// <summary>
    /// When <c>true</c> (the default), numbers are equal when they have the same value,
    /// whatever their written form (<c>1</c> equals <c>1.0</c>). When <c>false</c> the
    /// writing matters and <c>1</c> is a different number from <c>1.0</c>.
    /// </summary>
    public bool NumbersEqualByValue { get; init; } = true;

    /// <summary>The spaces per indentation level in the normalised documents.</summary>
    public int Indent { get; init; } = 2;
}

/// <summary>The answer from a JSON comparison.</summary>
/// <param name="Differences">Every difference found.</param>
/// <param name="NormalisedLeft">The left document written back in a canonical form.</param>
/// <param name="NormalisedRight">The same for the right document.</param>
public sealed record JsonCompareResult(
    IReadOnlyList<JsonDifference> Differences, string NormalisedLeft, string NormalisedRight)
{
    /// <summary><c>true</c> when there is nothing to report.</summary>
    public bool Equal => Differences.Count == 0;
}
