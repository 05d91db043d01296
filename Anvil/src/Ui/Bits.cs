using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Anvil.Ui;

/// <summary>Small parts drawn the same way everywhere: icon glyphs, icon buttons, toggle chips and a pop-up menu.</summary>
public static class Bits
{
    /// <summary>The Windows icon font every glyph comes from.</summary>
    public static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    /// <summary>One icon from the icon font. Null brush is the normal text colour.</summary>
    public static TextBlock Glyph(string glyph, double size, Brush? brush = null) => new()
    {
        Text = glyph, FontFamily = Icons, FontSize = size, Foreground = brush ?? Kit.Fg,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A list that opens under the target and closes on any click outside it. An item with no
    /// action is a heading, "-" is a rule, and a label starting with "!" is a destructive action,
    /// drawn in the warning colour without the "!".
    /// </summary>
    public static void Menu(UIElement target, IEnumerable<(string Label, Action? Run)> items, PlacementMode placement)
    {
        var list = new StackPanel();
        var popup = new Popup
        {
            StaysOpen = false, AllowsTransparency = true, Placement = placement, PlacementTarget = target, VerticalOffset = 4,
            Child = new Border
            {
                Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(4), MaxWidth = 440,
                Child = new ScrollViewer { MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list },
            },
        };
        foreach (var (label, run) in items)
        {
            if (label == "-") { list.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(6, 4, 6, 4) }); continue; }
            if (run is null)
            {
                var head = Kit.T(label, 11.5, Kit.Faint, bold: true, wrap: true);
                head.Margin = new Thickness(10, 8, 10, 3);
                list.Children.Add(head);
                continue;
            }
            var danger = label.StartsWith('!');
            var item = new Border
            {
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(5), Background = Brushes.Transparent,
                Cursor = Cursors.Hand, Child = Kit.T(danger ? label[1..] : label, 13, danger ? Kit.Bad : Kit.Fg, wrap: true),
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; popup.IsOpen = false; run(); };
            list.Children.Add(item);
        }
        popup.IsOpen = true;
    }

    /// <summary>
    /// Asks Windows to draw the window's title bar dark while the dark palette is in force, and
    /// again on every theme change until the window closes.
    /// </summary>
    public static void ThemedTitleBar(Window window)
    {
        void Paint()
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            int dark = Kit.Dark ? 1 : 0;
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; Windows before 10 20H1 ignores it.
            DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        }
        window.SourceInitialized += (_, _) => Paint();
        Kit.ThemeChanged += Paint;
        window.Closed += (_, _) => Kit.ThemeChanged -= Paint;
        Paint();
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>A square button showing one glyph, lit in the accent while On.</summary>
    public sealed class IconButton : Border
    {
        private readonly TextBlock _glyph;
        private bool _on;

        public event Action? Click;

        public bool On { get => _on; set { _on = value; _glyph.Foreground = value ? Kit.Accent : Kit.Dim; } }

        public IconButton(string glyph, string tip, double size, double glyphSize)
        {
            Width = Height = size;
            CornerRadius = new CornerRadius(6);
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            ToolTip = tip;
            Child = _glyph = Glyph(glyph, glyphSize, Kit.Dim);
            _glyph.HorizontalAlignment = HorizontalAlignment.Center;
            MouseEnter += (_, _) => Background = Kit.Panel2;
            MouseLeave += (_, _) => Background = Brushes.Transparent;
            // The press is taken too, so a tab chip under a close button is not also picked up.
            MouseLeftButtonDown += (_, e) => e.Handled = true;
            MouseLeftButtonUp += (_, e) => { e.Handled = true; Click?.Invoke(); };
        }
    }

    /// <summary>
    /// An option that is on or off, as a rounded label that a click flips. Toggled is raised for
    /// clicks only; setting On in code raises nothing.
    /// </summary>
    public sealed class Chip : Border
    {
        private readonly TextBlock _text;
        private bool _on;

        public event Action<bool>? Toggled;

        public bool On
        {
            get => _on;
            set
            {
                _on = value;
                Background = value ? Kit.Alpha(Kit.Accent, 40) : Kit.Panel2;
                BorderBrush = value ? Kit.Accent : Kit.Line;
                _text.Foreground = value ? Kit.Accent : Kit.Dim;
            }
        }

        public Chip(string label)
        {
            CornerRadius = new CornerRadius(13);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(11, 4, 11, 5);
            Cursor = Cursors.Hand;
            Child = _text = Kit.T(label, 12.5);
            On = false;
            MouseLeftButtonUp += (_, e) => { e.Handled = true; On = !On; Toggled?.Invoke(On); };
        }
    }
}
