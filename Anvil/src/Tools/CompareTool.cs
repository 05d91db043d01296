/*
 * Provides the "diff" entry in the tool list and draws one side of a diff row as coloured text.
 * CompareTool only carries the listing details and creates a ComparePane. DiffLine rebuilds its
 * runs whenever its Row or RightSide changes, picking that side's text, background tint and
 * highlighted spans.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Anvil.Core.Diff;

namespace Anvil.Tools;

public sealed class CompareTool : ITool
{
    public string Id => "diff";
    public string Name => "Compare";
    public string Category => "Data";
    public string Glyph => "\uE8F1";
    public string Summary => "Two texts side by side with differences marked; JSON compared by meaning";
    public string[] Keywords => new[] { "diff", "difference", "compare", "side by side", "json diff", "changes", "merge", "what changed" };

    public ToolView CreateView() => new ComparePane { Tool = this };
}

/// <summary>One diff row, drawn as a text block of runs.</summary>
public sealed class DiffLine : TextBlock
{
    /// <summary>
    /// Both property callbacks call Draw, so changing either one clears and rebuilds every run from
    /// scratch.
    /// </summary>
    public static readonly DependencyProperty RowProperty =
        DependencyProperty.Register(nameof(Row), typeof(DiffRow), typeof(DiffLine),
            new PropertyMetadata(null, (d, _) => ((DiffLine)d).Draw()));
    /// <summary>Which pane this line is being drawn for — its own side is marked, the other stays quiet.</summary>
    public static readonly DependencyProperty RightSideProperty =
        DependencyProperty.Register(nameof(RightSide), typeof(bool), typeof(DiffLine),
            new PropertyMetadata(false, (d, _) => ((DiffLine)d).Draw()));

    public DiffRow? Row { get => (DiffRow?)GetValue(RowProperty); set => SetValue(RowProperty, value); }
    public bool RightSide { get => (bool)GetValue(RightSideProperty); set => SetValue(RightSideProperty, value); }

    private static Brush Tint(byte r, byte g, byte b, byte a)
    {
        // Frozen so these static brushes cannot be changed and can be shared by every DiffLine.
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b)); brush.Freeze(); return brush;
    }
    private static readonly Brush Red = Tint(239, 91, 91, 38), RedStrong = Tint(239, 91, 91, 110);
    private static readonly Brush Green = Tint(60, 203, 127, 34), GreenStrong = Tint(60, 203, 127, 105);
    private static readonly Brush Empty = Tint(128, 128, 144, 18);

    private void Draw()
    {
        Inlines.Clear();
        if (Row is not { } row) return;
        var right = RightSide;
        var text = right ? row.Right : row.Left;
        if (text == null) { Background = Empty; return; }     // the filler for a row the other side added

        // A line is tinted when its row is Changed, or when it is the side that holds the change:
        // Added on the right, Removed on the left.
        var changed = row.Kind == DiffKind.Changed || (right ? row.Kind == DiffKind.Added : row.Kind == DiffKind.Removed);
        Background = !changed ? Brushes.Transparent : right ? Green : Red;

        var spans = right ? row.RightSpans : row.LeftSpans;
        // Rows that are not Changed, and Changed rows with no spans, are drawn as one plain run;
        // empty text is drawn as a single space.
        if (row.Kind != DiffKind.Changed || spans.Count == 0)
        {
            Inlines.Add(new Run(text.Length == 0 ? " " : text));
            return;
        }

        int at = 0;
        foreach (var s in spans)
        {
            // Clamping keeps each span inside the text and after the previous one. With text
            // length 10 and spans (2,3) then (4,8), the first marks 2..5; the second gets from=5
            // and to=10, so the overlap is dropped and the overrun is cut at the end.
            int from = Math.Clamp(s.Start, at, text.Length), to = Math.Clamp(s.Start + s.Length, from, text.Length);
            if (from > at) Inlines.Add(new Run(text[at..from]));
            if (to > from) Inlines.Add(new Run(text[from..to]) { Background = right ? GreenStrong : RedStrong });
            at = to;
        }
        // Any text after the last span is added unmarked.
        if (at < text.Length) Inlines.Add(new Run(text[at..]));
    }
}
