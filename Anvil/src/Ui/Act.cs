/*
 * Builds a small clickable toolbar element: a rounded border holding an optional icon glyph and a
 * text label. It raises Click when the left button is released over it while it is enabled.
 * Hovering swaps the background between Kit.Panel2 and transparent, and disabling it fades it to
 * 40% opacity.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Anvil.Ui;

/// <summary>A toolbar button with a glyph and a label. Its background shows only while the cursor is over it.</summary>
public sealed class Act : Border
{
    private readonly TextBlock _label;

    public event Action? Click;

    public Act(string glyph, string label, string? tip = null, Action? click = null)
    {
        CornerRadius = new CornerRadius(5);
        Padding = new Thickness(7, 4, 8, 4);
        Margin = new Thickness(2, 0, 0, 0);
        Background = Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
        ToolTip = tip;
        Focusable = false;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // An empty glyph adds no icon, and the icon keeps its 6 pixel right gap only when a label
        // follows it.
        if (glyph.Length > 0)
            row.Children.Add(new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
                Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, label.Length > 0 ? 6 : 0, 0)
            });
        row.Children.Add(_label = new TextBlock { Text = label, FontSize = 12, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center });
        Child = row;
        MouseEnter += (_, _) => Background = Kit.Panel2;
        MouseLeave += (_, _) => Background = Brushes.Transparent;
        // Marking the press handled keeps it from bubbling up to parent elements.
        MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Click fires on release only while the button is enabled. Press below calls the same
        // handlers without that check.
        MouseLeftButtonUp += (_, e) => { e.Handled = true; if (IsEnabled) Click?.Invoke(); };
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.4;
        if (click != null) Click += click;
    }

    public string Label { set => _label.Text = value; }
    public void Press() => Click?.Invoke();
}
