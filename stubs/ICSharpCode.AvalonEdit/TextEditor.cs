// Stand-in for ICSharpCode.AvalonEdit's TextEditor, the WPF text editor, which no package registry here serves
// for WPF. A plain working editor built on a WPF TextBox: what is typed is the document, a gutter numbers its
// lines, and background renderers draw under the text. Only the members Anvil calls; syntax highlighting is
// kept but not drawn, and the options the plain box has no use for are kept as set.
namespace ICSharpCode.AvalonEdit
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using ICSharpCode.AvalonEdit.Document;
    using ICSharpCode.AvalonEdit.Editing;
    using ICSharpCode.AvalonEdit.Highlighting;

    /// <summary>What the editor allows.</summary>
    public sealed class TextEditorOptions
    {
        public bool EnableHyperlinks { get; set; } = true;
        public bool EnableEmailHyperlinks { get; set; } = true;
        public bool EnableRectangularSelection { get; set; } = true;
        public bool ConvertTabsToSpaces { get; set; }
        public bool AllowScrollBelowDocument { get; set; }
    }

    public class TextEditor : UserControl
    {
        readonly LineNumbers _gutter;

        /// <summary>Set while the document is copied into the box, and from a change in the box until the document has it.</summary>
        bool _toBox, _fromBox;

        public TextEditor()
        {
            TextArea = new TextArea(Document);
            _gutter = new LineNumbers(TextArea, Document) { Visibility = Visibility.Collapsed };
            var box = TextArea.Box;
            foreach (var dp in new[] { ForegroundProperty, FontFamilyProperty, FontSizeProperty })
                box.SetBinding(dp, new System.Windows.Data.Binding(dp.Name) { Source = this });
            box.TextChanged += (_, _) =>
            {
                if (_toBox) return;
                _fromBox = true;
                Document.Text = box.Text;
            };
            Document.TextChanged += (_, _) =>
            {
                // The flag is spent at once, so a handler of TextChanged that sets the text again reaches the box.
                if (_fromBox) _fromBox = false;
                else
                {
                    _toBox = true;
                    box.Text = Document.Text;
                    _toBox = false;
                }
                _gutter.InvalidateMeasure();
                _gutter.Redraw();
                TextArea.TextView.Redraw();
                TextChanged?.Invoke(this, EventArgs.Empty);
            };
            // Turning undo off and on again is what empties a TextBox's undo history.
            Document.UndoStack.Cleared += () => { box.IsUndoEnabled = false; box.IsUndoEnabled = true; };
            box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => { _gutter.Redraw(); TextArea.TextView.Redraw(); }));
            var dock = new DockPanel();
            DockPanel.SetDock(_gutter, Dock.Left);
            dock.Children.Add(_gutter);
            dock.Children.Add(TextArea);
            Content = dock;
            // Focus given to the editor goes on to the box; the editor is not a tab stop of its own.
            Focusable = true;
            IsTabStop = false;
        }

        public TextDocument Document { get; } = new();

        public TextArea TextArea { get; }

        public TextEditorOptions Options { get; } = new();

        public event EventHandler? TextChanged;

        public string Text => Document.Text;

        public bool IsReadOnly { get => TextArea.Box.IsReadOnly; set => TextArea.Box.IsReadOnly = value; }

        public bool WordWrap
        {
            get => TextArea.Box.TextWrapping == TextWrapping.Wrap;
            set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        public bool ShowLineNumbers
        {
            get => _gutter.Visibility == Visibility.Visible;
            set => _gutter.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public Brush LineNumbersForeground { get => _gutter.Brush; set { _gutter.Brush = value; _gutter.Redraw(); } }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get => TextArea.Box.HorizontalScrollBarVisibility;
            set => TextArea.Box.HorizontalScrollBarVisibility = value;
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => TextArea.Box.VerticalScrollBarVisibility;
            set => TextArea.Box.VerticalScrollBarVisibility = value;
        }

        /// <summary>Kept for the caller; this plain editor draws all text in the foreground colour.</summary>
        public IHighlightingDefinition? SyntaxHighlighting { get; set; }

        public int CaretOffset { get => TextArea.Box.CaretIndex; set => TextArea.Box.CaretIndex = value; }

        /// <summary>Scrolls a 1-based line and column into view.</summary>
        public void ScrollTo(int line, int column)
        {
            var box = TextArea.Box;
            if (line < 1 || line > Document.LineCount) return;
            var at = Document.GetLineByNumber(line);
            int offset = at.Offset + Math.Clamp(column - 1, 0, at.Length);
            box.ScrollToLine(box.GetLineIndexFromCharacterIndex(offset));
            var rect = box.GetRectFromCharacterIndex(offset);
            if (!rect.IsEmpty && (rect.X < 0 || rect.X > box.ViewportWidth))
                box.ScrollToHorizontalOffset(Math.Max(0, box.HorizontalOffset + rect.X - box.ViewportWidth / 2));
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (ReferenceEquals(e.NewFocus, this)) TextArea.Box.Focus();
        }

        /// <summary>The numbers of the lines in view, each beside the first row of its line.</summary>
        sealed class LineNumbers : FrameworkElement
        {
            readonly TextArea _area;
            readonly TextDocument _document;

            public LineNumbers(TextArea area, TextDocument document)
            {
                _area = area;
                _document = document;
                ClipToBounds = true;
            }

            public Brush Brush { get; set; } = Brushes.Gray;

            const FrameworkPropertyMetadataOptions Sized = FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

            // Taken from the editor, as text is.
            public static readonly DependencyProperty FontFamilyProperty = System.Windows.Documents.TextElement.FontFamilyProperty.AddOwner(typeof(LineNumbers), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, Sized));
            public static readonly DependencyProperty FontSizeProperty = System.Windows.Documents.TextElement.FontSizeProperty.AddOwner(typeof(LineNumbers), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, Sized));

            bool _pending;

            /// <summary>Draws again once the box has laid out its text.</summary>
            public void Redraw()
            {
                if (_pending) return;
                _pending = true;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => { _pending = false; InvalidateVisual(); });
            }

            FormattedText Number(string text) => new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface((FontFamily)GetValue(FontFamilyProperty), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                (double)GetValue(FontSizeProperty), Brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

            protected override Size MeasureOverride(Size available) =>
                new(Number(new string('9', Math.Max(2, _document.LineCount.ToString().Length))).Width + 14, 0);

            protected override void OnRender(DrawingContext dc)
            {
                var box = _area.Box;
                int first = box.GetFirstVisibleLineIndex(), last = box.GetLastVisibleLineIndex();
                if (first < 0) return;
                string text = _document.Text;
                for (int row = first; row <= last; row++)
                {
                    int at = box.GetCharacterIndexFromLineIndex(row);
                    // A row that continues a wrapped line gets no number.
                    if (at < 0 || (at > 0 && text[at - 1] is not ('\n' or '\r'))) continue;
                    var rect = box.GetRectFromCharacterIndex(at);
                    if (rect.IsEmpty) continue;
                    var number = Number(_document.GetLineByOffset(at).LineNumber.ToString());
                    var y = box.TranslatePoint(new Point(0, rect.Top), this).Y;
                    dc.DrawText(number, new Point(ActualWidth - 8 - number.Width, y));
                }
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using ICSharpCode.AvalonEdit.Document;
    using ICSharpCode.AvalonEdit.Rendering;

    /// <summary>The text box with the view that draws under it.</summary>
    public sealed class TextArea : Grid
    {
        internal readonly TextBox Box = new()
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsReadOnlyCaretVisible = true,
        };

        internal TextArea(TextDocument document)
        {
            TextView = new TextView(Box, document);
            Children.Add(TextView);
            Children.Add(Box);
        }

        public TextView TextView { get; }

        public Brush SelectionBrush { get => Box.SelectionBrush; set => Box.SelectionBrush = value; }

        /// <summary>Kept for the caller; the box draws its selection as one tint.</summary>
        public Brush? SelectionForeground { get; set; }

        /// <summary>Kept for the caller; the box draws its selection as one tint.</summary>
        public Pen? SelectionBorder { get; set; }

        /// <summary>Kept for the caller; the box draws its selection as one tint.</summary>
        public double SelectionCornerRadius { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using ICSharpCode.AvalonEdit.Document;

    /// <summary>The layers of the view; renderers here draw only under the text.</summary>
    public enum KnownLayer { Background }

    /// <summary>Draws under the text, such as tinted ranges.</summary>
    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    /// <summary>The surface under the text box that background renderers draw on, in the box's coordinates.</summary>
    public sealed class TextView : FrameworkElement
    {
        internal readonly TextBox Box;

        internal TextView(TextBox box, TextDocument document)
        {
            Box = box;
            Document = document;
            ClipToBounds = true;
            IsHitTestVisible = false;
        }

        public TextDocument Document { get; }

        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        bool _pending;

        /// <summary>Draws again once the box has laid out its text, which the renderers measure against.</summary>
        public void Redraw()
        {
            if (_pending) return;
            _pending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => { _pending = false; InvalidateVisual(); });
        }

        public void InvalidateLayer(KnownLayer layer) => Redraw();

        protected override void OnRender(DrawingContext dc)
        {
            foreach (var renderer in BackgroundRenderers) renderer.Draw(this, dc);
        }
    }

    /// <summary>Where a range of the text stands on screen.</summary>
    public static class BackgroundGeometryBuilder
    {
        /// <summary>One rectangle for each row of the range that is in view; a range that takes in a line break reaches a little past the row's end.</summary>
        public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment)
        {
            var box = textView.Box;
            int first = box.GetFirstVisibleLineIndex(), last = box.GetLastVisibleLineIndex();
            if (first < 0 || segment.Length <= 0) yield break;
            string text = textView.Document.Text;
            int end = Math.Min(segment.EndOffset, text.Length);
            for (int row = first; row <= last; row++)
            {
                int rowStart = box.GetCharacterIndexFromLineIndex(row);
                int rowEnd = rowStart + box.GetLineLength(row);
                int from = Math.Max(segment.Offset, rowStart), to = Math.Min(end, rowEnd);
                if (rowStart < 0 || from >= to) continue;
                // The row's line break, if any, takes no width of its own.
                int shown = to;
                while (shown > from && text[shown - 1] is '\n' or '\r') shown--;
                var left = box.GetRectFromCharacterIndex(from);
                if (left.IsEmpty) continue;
                double right = shown > from ? box.GetRectFromCharacterIndex(shown - 1, true).Right : left.Left;
                if (shown < to) right += left.Height / 3;
                yield return new Rect(left.Left, left.Top, Math.Max(0, right - left.Left), left.Height);
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>A language's colouring rules, as the editor is given them.</summary>
    public interface IHighlightingDefinition
    {
    }

    /// <summary>The colourings known by name. This plain editor brings none, so every name finds nothing.</summary>
    public sealed class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new();

        public IHighlightingDefinition? GetDefinition(string name) => null;
    }
}
