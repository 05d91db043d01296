/*
 * Shows text either in an AvalonEdit editor or, above EditorLimit characters, in a virtualized
 * ListBox of numbered rows built from LargeText, with only one of the two visible at a time. Set
 * picks the view, and Text, Length and IsLarge read from whichever view is active. Tinted ranges
 * live in Marks, which draws as a background renderer of the editor. The single error tint is kept
 * apart from the other tints by comparing brush references. ApplyLook takes font size, wrapping
 * and line numbers from App.S, and the selection colour follows Kit's theme event until Detach is
 * called.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace Anvil.Ui;

/// <summary>
/// The big middle box that most tools use. Switches to a virtualized line view when the
/// text is too large for AvalonEdit to handle.
/// </summary>
public sealed class CodeBox : Grid
{
    /// <summary>
    /// Counted in characters: a 2,000,000 character string goes to the large view, while one of
    /// 1,500,000 stays in the editor.
    /// </summary>
    public const int EditorLimit = 1_500_000;
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New");

    public readonly TextEditor Editor = new();
    public LargeText? Large { get; private set; }
    public readonly Marks Marks = new();
    public event Action? Edited;

    private readonly ListBox _list = new();
    /// <summary>
    /// True while Set replaces the editor text, so the TextChanged handler does not raise Edited
    /// for text the code put there itself.
    /// </summary>
    private bool _setting;
    private string _syntax = Syntax.None;

    public CodeBox(bool readOnly = false)
    {
        Editor.IsReadOnly = readOnly;
        Editor.Background = Brushes.Transparent;
        Editor.Foreground = Kit.Fg;
        Editor.FontFamily = Mono;
        Editor.BorderThickness = new Thickness(0);
        Editor.Padding = new Thickness(4, 6, 0, 0);
        Editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        Editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Editor.LineNumbersForeground = Kit.Faint;
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;
        // Alt and drag draws a rectangle of text. Developers expect this, and it is
        // how you change the prefix on twenty lines at once.
        Editor.Options.EnableRectangularSelection = true;
        Editor.Options.ConvertTabsToSpaces = false;
        Editor.Options.AllowScrollBelowDocument = false;
        Editor.TextArea.SelectionCornerRadius = 2;
        Editor.TextArea.SelectionBorder = null;
        // Highlighting the text in its own colour made it unreadable. The tint is enough.
        Editor.TextArea.SelectionForeground = null;
        Editor.TextArea.TextView.BackgroundRenderers.Add(Marks);
        Editor.TextChanged += (_, _) => { if (!_setting) Edited?.Invoke(); };
        Children.Add(Editor);

        _list.Visibility = Visibility.Collapsed;
        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        _list.FontFamily = Mono;
        _list.Foreground = Kit.Fg;
        // With recycling virtualization, only the rows in view get row elements, so a large text
        // does not create one element per line.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(_list, ScrollUnit.Pixel);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        // Each row shows the item's Number right aligned in a 74 pixel column, then its Text, both
        // bound by property name on the RowList items.
        var number = new FrameworkElementFactory(typeof(TextBlock));
        number.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Number"));
        number.SetValue(TextBlock.WidthProperty, 74.0);
        number.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        number.SetValue(TextBlock.ForegroundProperty, Kit.Faint);
        number.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 12, 0));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(number);
        row.AppendChild(text);
        _list.ItemTemplate = new DataTemplate { VisualTree = row };
        // Removing padding, the focus outline, the background and borders makes the list rows read
        // as plain lines of text.
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        _list.ItemContainerStyle = style;
        Children.Add(_list);

        // Both the constructor and Loaded subscribe, so Loaded removes the handler first to keep
        // it attached only once. Unloaded drops it, and a detached box is never re-added.
        Kit.ThemeChanged += Themed;
        Unloaded += (_, _) => Kit.ThemeChanged -= Themed;
        Loaded += (_, _) =>
        {
            Kit.ThemeChanged -= Themed;
            if (!_detached) Kit.ThemeChanged += Themed;
        };
        ApplyLook();
    }

    private bool _detached;

    /// <summary>
    /// Takes this box off the theme's list for good. Use this when the box is on a
    /// window or tab page that is closed many times, so the dead page is not kept
    /// reachable through the theme's handler list.
    /// </summary>
    public void Detach()
    {
        Kit.ThemeChanged -= Themed;
        _detached = true;
    }

    private void Themed()
    {
        // The selection is the theme accent at alpha 70 of 255, a tint drawn under text that keeps
        // its own colour.
        Editor.TextArea.SelectionBrush = Kit.Alpha(Kit.Accent, 70);
        Editor.TextArea.TextView.Redraw();
    }

    public void ApplyLook()
    {
        var s = App.S;
        Editor.FontSize = _list.FontSize = s.FontSize;
        Editor.WordWrap = s.Wrap;
        Editor.ShowLineNumbers = s.LineNumbers;
        Themed();
    }

    public string SyntaxName { get => _syntax; set { if (_syntax == value) return; _syntax = value; Editor.SyntaxHighlighting = Syntax.Get(value); } }
    public bool IsLarge => Large != null;
    public string Text { get => Large?.ToString() ?? Editor.Text; set => Set(value); }
    /// <summary>
    /// In the large view this reports LargeText.Bytes capped at int.MaxValue, not a character
    /// count.
    /// </summary>
    public int Length => Large != null ? (int)Math.Min(int.MaxValue, Large.Bytes) : Editor.Document.TextLength;

    public void Set(string text)
    {
        if (text.Length > EditorLimit)
        {
            Set(LargeText.From(text));
            return;
        }
        Large = null;
        _list.ItemsSource = null;
        _list.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        // Identical text leaves the caret, undo history and marks untouched, though the view has
        // already been switched back to the editor.
        if (Editor.Text == text) return;
        _setting = true;
        // Highlighting is turned off above 400,000 characters, even when a syntax is chosen.
        Editor.SyntaxHighlighting = text.Length > 400_000 ? null : Syntax.Get(_syntax);
        Marks.Items.Clear();
        Editor.Document.Text = text;
        // The undo history is cleared so the user cannot undo back into the previous content.
        Editor.Document.UndoStack.ClearAll();
        _setting = false;
    }

    public void Set(LargeText text)
    {
        _setting = true;
        // The editor is emptied with Edited suppressed, so the old text is not kept alongside the
        // large text.
        Editor.Document.Text = "";
        _setting = false;
        Marks.Items.Clear();
        Large = text;
        Editor.Visibility = Visibility.Collapsed;
        _list.Visibility = Visibility.Visible;
        _list.ItemsSource = new RowList(text);
    }

    public void Clear() => Set("");

    /// <summary>Places the caret at a 1 based line and column and brings it into view.</summary>
    public void GoTo(int line, int column)
    {
        // Does nothing in the large view or for a line outside 1 to LineCount.
        if (Large != null || line < 1 || line > Editor.Document.LineCount) return;
        var documentLine = Editor.Document.GetLineByNumber(line);
        // The column is clamped to the line: on a 10 character line, column 50 lands at the end of
        // the line and column 0 at its start.
        Editor.CaretOffset = documentLine.Offset + Math.Clamp(column - 1, 0, documentLine.Length);
        Editor.ScrollTo(line, Math.Max(1, column));
        Editor.Focus();
    }

    private static readonly Brush ErrorBrush = MakeErrorBrush();
    /// <summary>
    /// A frozen, translucent red brush. Its reference identity is what marks an entry as the error
    /// tint.
    /// </summary>
    private static Brush MakeErrorBrush() { var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(70, 239, 91, 91)); b.Freeze(); return b; }

    /// <summary>Tints one line to show where a parse error was found.</summary>
    public void MarkLine(int line)
    {
        // Any earlier error tint is removed first, so at most one line is tinted, and an invalid
        // line number just clears the tint.
        Marks.Items.RemoveAll(m => m.Item3 == ErrorBrush);
        if (Large == null && line >= 1 && line <= Editor.Document.LineCount)
        {
            var documentLine = Editor.Document.GetLineByNumber(line);
            // A width of at least 1 gives an empty line a visible tinted range.
            Marks.Items.Add((documentLine.Offset, Math.Max(1, documentLine.Length), ErrorBrush));
        }
        // The background layer has to be redrawn for changes to Marks.Items to show.
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    /// <summary>Replaces the tinted ranges, keeping any error tint. Pass none to clear.</summary>
    public void SetMarks(IEnumerable<(int Start, int Length, Brush Brush)> marks)
    {
        // Only entries that use the error brush reference survive, so a parse error tint outlives
        // each change of tints.
        Marks.Items.RemoveAll(m => m.Item3 != ErrorBrush);
        Marks.Items.AddRange(marks);
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }
}
