using System.Windows;
using Anvil.Ui;

namespace Anvil.Tools;

/// Reduces a tool's code by having it declare its modes, the options each has, the sample and each
/// mode's run, and inherit all of the common base logic.
public abstract class TextTool : ITool
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Category { get; }
    public abstract string Glyph { get; }
    public abstract string Summary { get; }
    public abstract string[] Keywords { get; }

    /// Declares the modes, options and sample: the one thing a tool does.
   protected abstract Spec Build();

    /// <summary>
    /// False unless a tool overrides it.
    /// </summary>
    public virtual bool Secret => false;

    /// <summary>
    /// Defaults to null for a tool that does not override it.
    /// </summary>
    public virtual Recognition? Recognise(string sample) => null;
    /// <summary>
    /// Calls `Build` afresh each time, so every view gets its own `Spec`.
    /// </summary>
    public ToolView CreateView() => new TextToolView(this, Build());

}
