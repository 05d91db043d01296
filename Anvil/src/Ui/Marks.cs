using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Anvil.Ui;

/// <summary>
/// Tints ranges of the editor's text behind the letters: matches, differences, the line of an
/// error. Offsets are into the document as it was when they were set.
/// </summary>
public sealed class Marks : IBackgroundRenderer
{
    public readonly List<(int Start, int Length, Brush Brush)> Items = new();

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // A range past the end of a text edited since is cut to what is left of it.
        var end = textView.Document?.TextLength ?? 0;
        foreach (var (start, length, brush) in Items)
        {
            if (start >= end) continue;
            var segment = new TextSegment { StartOffset = start, Length = Math.Min(length, end - start) };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
                drawingContext.DrawRoundedRectangle(brush, null, rect, 2, 2);
        }
    }
}
