using System.Windows;
using System.Windows.Controls;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Whether a mode reads input text at all; the consumer of each value lies outside these files.
/// </summary>
public enum InputKind
{
    Text,
    None,
    TextOrFile,
}

/// A mode the sidebar offers: its selector shows `Label`, `Run` cooks the source into a result.
public sealed class Mode
{
    /// <summary>
    /// Key identifying the mode; how it is matched against other ids is not shown here.
    /// </summary>
    public required string Id;

    /// Visible label.
    public required string Label;

    /// Cook the source into a result.
    public required Func<Args, Result> Run;

    public string? Reverse;
    public Action<Dictionary<string, object>>? SwapOptions;
    public string? Sample;

    /// Syntax for the input.
    public string? InputSyntax;

    /// Syntax for the output.
    public string? OutputSyntax;

    /// Title of the input window.
    public string? InputTitle;

    /// Title of the output window.
    public string? OutputTitle;

    public InputKind Input;

    public bool Ticks;

    public bool RunsEmpty;

    /// <summary>
    /// Options for this one mode, empty by default so code can enumerate them without a null check.
    /// </summary>
    public Opt[] Options = [];

    /// Extension suggested when saving the output.
    public string SaveExt = "txt";
}

/// A tool's whole sidebar definition, handed to the shared text-tool view.
public sealed class Spec
{
    public required Mode[] Modes;
    public Opt[] Options = [];
    public string? Sample, InputSyntax, OutputSyntax;
    public string? Notice;

    /// <summary>
    /// Maps a string to a mode id, returning null when nothing fits.
    /// </summary>
    public Func<string, string?>? ModeFor;

    /// <summary>
    /// Receives a function of the same shape as `ModeFor` and returns sample text, or null for
    /// none.
    /// </summary>
    public Func<Func<string, string?>, string?>? SampleFor;
}
