/*
 * Shows the chosen option's text in a rounded box and opens a popup list of every option when
 * clicked. SetOptions rebuilds the list and then chooses a value through Select. Clicking an item
 * closes the popup, calls Select and then raises Picked. Calling Select directly never raises
 * Picked, so changing the value from code makes no event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Anvil.Ui;

/// <summary>
/// A drop-down choice: a plain border that opens a popup list when clicked, so
/// its corners stay clean and the list is ours to style.
/// </summary>
public sealed class Picker : Border
{
    public long Value { get; private set; }
    public event Action<long>? Picked;

    private readonly TextBlock _text = Kit.T("", 13);
    /// <summary>
    /// With StaysOpen false, a click outside the popup closes it without picking anything.
    /// </summary>
    private readonly Popup _popup = new()
    {
        StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4
    };
    private readonly StackPanel _list = new();
    private List<(string Text, long Value)> _options = new();

    public Picker(double width = 220)
    {
        Width = width; HorizontalAlignment = HorizontalAlignment.Left;
        Background = Kit.Panel; BorderBrush = Kit.Line; BorderThickness = new(1);
        CornerRadius = new(6); Padding = new(10, 6, 8, 6); Cursor = Cursors.Hand;

        var chev = new TextBlock { Text = "\uE70D", FontFamily = new("Segoe MDL2 Assets"), FontSize = 10,
                                    Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel();
        DockPanel.SetDock(chev, Dock.Right);
        row.Children.Add(chev);
        row.Children.Add(_text);
        Child = row;

        _popup.PlacementTarget = this;
        _popup.Child = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1),
            CornerRadius = new(6), Padding = new(4), MinWidth = width,
            Child = new ScrollViewer
            {
                MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _list,
            },
        };
        MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
    }

    public void SetOptions(IEnumerable<(string Text, long Value)> options, long? select = null)
    {
        _options = options.ToList();
        _list.Children.Clear();
        foreach (var (text, value) in _options)
        {
            var item = new Border { Padding = new(10, 6, 10, 6), CornerRadius = new(4), Background = Brushes.Transparent,
                                     Child = Kit.T(text, 13) };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Select runs before Picked, so handlers already see the new Value.
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
            _list.Children.Add(item);
        }
        // Uses the requested value, or else the current one, if it is still offered; otherwise the
        // first option. With options 5 and 7, a current Value of 3 and no request, 5 is chosen. An
        // empty list gives the default tuple, so Value becomes 0.
        var want = select ?? Value;
        Select(_options.Any(o => o.Value == want) ? want : _options.FirstOrDefault().Value);
    }

    public void Select(long value)
    {
        Value = value;
        // A value that is not among the options matches the default tuple, whose Text is null, so
        // the box shows nothing while Value still holds that value.
        _text.Text = _options.FirstOrDefault(o => o.Value == value).Text ?? "";
    }
}
