/*
 * Lays out rows of text in a grid with one star-width column per definition, an optional header
 * row and a rule under it. Every SetRows call removes all children and rows, then rebuilds them.
 * The constructor calls it with no rows, so the empty message shows at once. Data row r goes into
 * grid row r + 1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Anvil.Ui;

/// <summary>
/// A small grid with a dim header row, a hairline under it, and hover-lit rows. No inner borders,
/// no striping — the alignment and spacing do the work.
/// </summary>
public sealed class Table : Grid
{
    /// <summary>
    /// Width is a star weight, so columns share the space in proportion rather than taking fixed
    /// sizes.
    /// </summary>
    private readonly (string Header, double Width, bool AlignRight)[] _cols;

    public Table(params (string Header, double Width, bool AlignRight)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new() { Width = new(c.Width, GridUnitType.Star) });
        SetRows(Array.Empty<string[]>());
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.",
                         Action<int>? click = null, bool wrap = false)
    {
        Children.Clear(); RowDefinitions.Clear();
        // Grid row 0 is always reserved for the header, even when no header is drawn, so data
        // always starts at grid row 1.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Headers are drawn only if at least one column has a non-empty header.
        if (_cols.Any(c => c.Header != ""))
        {
            for (int c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Header, 11.5, Kit.Dim, true), 0, c, 0, 8);
            // With no row set, the rule sits in row 0 along the bottom of the headers, across
            // every column.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length); Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint, wrap: true); t.Margin = new(0, 10, 0, 4);
            Grid.SetRow(t, 1); Grid.SetColumnSpan(t, _cols.Length); Children.Add(t);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            if (click != null)
            {
                // The hover border is added before the row's texts, so it lies beneath them; the
                // negative margins widen it past the cell edges.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new(4),
                                       Margin = new(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // Copies r so each handler keeps its own row index.
                int row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                Grid.SetRow(hit, r + 1); Grid.SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // A short row leaves its trailing columns blank, and cells beyond the column count are
            // ignored.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var isHeaderish = c == 0;
                // The color callback receives the data row index and the column; when it returns
                // null, the first column uses Kit.Fg and the rest use Kit.Dim.
                var fg = color?.Invoke(r, c) ?? (isHeaderish ? Kit.Fg : Kit.Dim);
                var text = Kit.T(rows[r][c], isHeaderish ? 12.5 : 12.5, fg, wrap: wrap);
                // On clickable rows the texts ignore the mouse, so hover and clicks reach the
                // border beneath them.
                text.IsHitTestVisible = click == null;
                Add(text, r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first gets an 8-unit left gap.
        t.Margin = new(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].AlignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row); Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
