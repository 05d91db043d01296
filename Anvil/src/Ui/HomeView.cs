using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Anvil.Tools;

namespace Anvil.Ui;

/// <summary>
/// The Home tab: a "what is this" box. Whatever is pasted or typed in it is put to the
/// recogniser, and the tools that fit are offered; picking one opens it on the text.
/// </summary>
public sealed class HomeView : ToolView
{
    private readonly TextBox _box = Kit.Multi(180);
    private readonly TextBlock _verdict = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly StackPanel _guesses = new();
    /// <summary>Typing is looked at once it pauses, not on every key.</summary>
    private readonly DispatcherTimer _wait = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>A tool was picked for the text: its id, then the text.</summary>
    public event Action<string, string>? Picked;

    public HomeView()
    {
        _box.FontFamily = CodeBox.Mono;
        _wait.Tick += (_, _) => { _wait.Stop(); Show(_box.Text); };
        _box.TextChanged += (_, _) => { _wait.Stop(); _wait.Start(); };
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Kit.Stack(12,
                Kit.T("What is this?", 22, bold: true),
                Kit.T("Paste anything here: Anvil works out what it is and offers the tools that fit. Ctrl+Shift+V does the same with the clipboard from any tab, and Ctrl+K finds a tool by name.", 13.5, Kit.Dim, wrap: true),
                Kit.Link("Set the smart paste shortcut for the rest of Windows", () => Kit.Navigate("Settings"), 12.5),
                _box, _verdict, _guesses),
            Padding = new Thickness(26, 22, 26, 22),
        };
        Show("");
    }

    /// <summary>Puts the text in the box and shows what it was recognised as.</summary>
    public void Offer(string text)
    {
        _box.Text = text;
        _wait.Stop();
        Show(text);
    }

    private void Show(string text)
    {
        _guesses.Children.Clear();
        var (guesses, ambiguous, label) = Recogniser.Detect(text);
        _verdict.Text = string.IsNullOrWhiteSpace(text) ? ""
            : guesses.Count == 0 ? (label != null ? $"This looks like {label}, which none of the tools works on." : "Nothing here was recognised. Pick a tool from the list on the left.")
            : ambiguous ? "This could be more than one thing:" : "This looks like:";
        foreach (var guess in guesses.Take(6)) _guesses.Children.Add(Row(guess));
    }

    private Border Row(Guess guess)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = Bits.Glyph(guess.Tool.Glyph, 15, Kit.Accent);
        glyph.Width = 28;
        var label = Kit.T(guess.Label, 12.5, Kit.Dim);
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(glyph);
        line.Children.Add(Kit.T(guess.Tool.Name, 13.5, bold: true));
        line.Children.Add(label);
        var row = new Border
        {
            Background = Brushes.Transparent, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand, Child = line, ToolTip = guess.Tool.Summary,
        };
        row.MouseEnter += (_, _) => row.Background = Kit.Panel2;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => Picked?.Invoke(guess.Tool.Id, _box.Text);
        return row;
    }

    public override void Load(string text) => Offer(text);

    public override void FocusInput() => _box.Focus();

    public override void Closed() => _wait.Stop();
}

/// <summary>Stands in a tab for a tool whose view could not be made, so one bad tool does not take the window down.</summary>
public sealed class BrokenView : ToolView
{
    public BrokenView(ITool tool)
    {
        Tool = tool;
        Content = Kit.Stack(8,
            Kit.T($"{tool.Name} could not be opened", 18, bold: true),
            Kit.T("Something went wrong while setting it up. The other tools are not affected; what happened is in Anvil's log.", 13.5, Kit.Dim, wrap: true));
        Padding = new Thickness(26, 22, 26, 22);
    }

    /// <summary>There is nothing to show the text in, so it is let go.</summary>
    public override void Load(string text) { }
}
