/*
 * Lays out a list of sections in a vertical scrolling stack: each section gets an optional
 * caption, a two-column grid of label and value rows, and an optional faint note. Show rebuilds
 * the whole stack on every call. AsText turns the same sections into plain "Label: Value" lines.
 * Clicking a value copies it and briefly recolours it. Tone maps a tone name to a brush and falls
 * back to the normal foreground.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Anvil.Ui;

/// <summary>
/// One tool's output, laid out as result boxes: a caption above, a key/value grid, then an optional
/// grey note. Values are copied with a click.
/// </summary>
public sealed class FactsView : ScrollViewer
{
    private readonly StackPanel _stack;

    public FactsView()
    {
        _stack = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal scrolling off, the grid gets the view's width, so long values wrap
        // instead of running off to the side.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Content = _stack;
    }

    /// <summary>A value's colour, by its tone.</summary>
    public static Brush Tone(string tone) => tone switch
    {
        "good" => Kit.Good,
        "bad" => Kit.Bad,
        "watch" => Kit.Watch,
        "dim" => Kit.Dim,
        "accent" => Kit.Accent,
        _ => Kit.Fg,
    };

    /// <summary>Show these sections in place of the text box. An empty list clears the result.</summary>
    public void Show(IReadOnlyList<Section> sections)
    {
        _stack.Children.Clear();
        foreach (var section in sections)
        {
            if (section.Title.Length > 0)
            {
                var head = Kit.Caption(section.Title);
                // Only a caption that follows earlier content gets the 16 of space above it; a
                // leading caption sits flush at the top.
                head.Margin = new Thickness(0, _stack.Children.Count == 0 ? 0 : 16, 0, 6);
                _stack.Children.Add(head);
            }

            var grid = new Grid();
            // The label column fits its widest label but stays between 120 and 260 wide, and the
            // value column takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 120, MaxWidth = 260 });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            for (int i = 0; i < section.Rows.Count; i++)
            {
                var fact = section.Rows[i];
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = Kit.T(fact.Label, 12.5, Kit.Dim);
                label.Margin = new Thickness(0, 4, 16, 4);
                Grid.SetRow(label, i);
                grid.Children.Add(label);

                var value = new TextBlock
                {
                    Text = fact.Value,
                    FontFamily = CodeBox.Mono, FontSize = App.S.FontSize,
                    Foreground = Tone(fact.Tone),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 4),
                    Cursor = Cursors.Hand, ToolTip = "Click to copy",
                };
                // The click handler copies this text as it was when the row was built.
                var raw = fact.Value;
                value.MouseLeftButtonUp += (_, _) =>
                {
                    // If Board.Set reports failure, there is no flash.
                    if (!Board.Set(raw)) return;
                    // A brief change of colour is the whole of the feedback.
                    var was = value.Foreground;
                    value.Foreground = Kit.Accent;
                    // Each click gets its own timer, which stops on its first tick and restores
                    // the colour saved just before.
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                    t.Tick += (_, _) => { t.Stop(); value.Foreground = was; };
                    t.Start();
                };
                Grid.SetRow(value, i); Grid.SetColumn(value, 1);
                grid.Children.Add(value);
            }
            _stack.Children.Add(grid);

            // A null or empty note adds nothing.
            if (section.Note is { Length: > 0 })
            {
                var note = Kit.T(section.Note, 12, Kit.Faint);
                note.Margin = new Thickness(0, 4, 0, 0);
                _stack.Children.Add(note);
            }
        }
    }

    /// <summary>Plain text of a result, for copying, saving, and piping into the next tool.</summary>
    public static string AsText(IReadOnlyList<Section> sections)
    {
        var sb = new StringBuilder();
        foreach (var s in sections)
        {
            // Sections after the first are separated by a blank line.
            if (sb.Length > 0) sb.AppendLine();
            if (s.Title.Length > 0) sb.AppendLine(s.Title);
            foreach (var r in s.Rows) sb.Append(r.Label).Append(": ").AppendLine(r.Value);
        }
        // For example, one section titled "Hash" with the row md5 = x gives "Hash", a newline,
        // then "md5: x", with no trailing newline.
        return sb.ToString().TrimEnd('\r', '\n');
    }
}
