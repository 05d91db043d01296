using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Anvil.Sys;
using Anvil.Tools;
using Anvil.Ui;
using static Anvil.Ui.Kit;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using DockPanel = System.Windows.Controls.DockPanel;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace Anvil;

/// <summary>The tool workspace. A side list of tools, an optional search
/// box that turns it into a browsable list, and any number of tabs for what is open.
/// Switching tools never loses what any of them holds.</summary>
public sealed class MainWindow : Window
{
    /// <summary>Every settings and reference page, by id.</summary>
    private readonly Dictionary<string, PageBase> _pages = new();
    private readonly Dictionary<string, RadioButton> _nav = new();
    private readonly StackPanel _toolList = new();
    private readonly StackPanel _tabStrip = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly TextBox _search = new() { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _searchHint = T("Search tools", 13.5, Faint);
    private readonly ScrollViewer _pageScroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };
    private readonly TextBlock _pageTitle = T("", 22, null, true);
    private readonly TextBlock _status = T("", 12, Dim, false, true);
    private readonly TextBlock _licence = T("", 12, Dim, true);
    private readonly System.Windows.Shapes.Ellipse _statusDot = Dot(Grey, 9);
    private readonly Grid _app;
    private readonly DockPanel _work = new();
    private readonly DockPanel _page = new();
    private readonly DockPanel _head = new() { Margin = new Thickness(16, 10, 12, 0) };
    private readonly Border _content = new();
    private readonly Border _view = new();
    private readonly LockScreen _lock = new();

    private readonly List<Tab> _tabs = new();
    private Tab? _tab;

    /// <summary>The settings page being shown, or null when a tool is.</summary>
    private string? _pageKey;

    /// <summary>Clicks down the side list while the box holds text.</summary>
    private int _pick;

    /// <summary>The buttons the side list shows right now, in order. Rebuilt whenever
    /// it does, so a stale one is never clicked.</summary>
    private readonly List<(ITool Tool, Border Row)> _shown = new();

    /// <summary>Whether the app is showing its workspace rather than the lock.</summary>
    private bool _wasFull = true;

    /// <summary>Set when the app is closing properly, so Closing lets the window go
    /// instead of hiding it.</summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Anvil";
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 540;
        Background = Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // The settings and reference pages, each with its button under the tool list.
        Page("Settings", "\uE713", new SettingsPage());
        Page("Privacy", "\uE72E", new PrivacyPage());
        Page("Licence", "\uE8D7", new LicencePage());
        // Links elsewhere in the app navigate through Go, so they get the same licence check and
        // can reach either a page or a tool id.
        Kit.Navigate = Go;

        var logo = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(22, 20, 0, 14),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        logo.Children.Add(Logo(26));
        var name = T("Anvil", 19, null, true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        logo.Children.Add(name);
        // It is the way home from any tool too.
        logo.MouseLeftButtonUp += (_, _) => NewTab();

        _search.Style = (Style)Application.Current.FindResource("Bare");
        _searchHint.IsHitTestVisible = false;
        _searchHint.VerticalAlignment = VerticalAlignment.Center;

        // Ctrl+K puts the caret here from anywhere.
        var key = T("Ctrl+K", 11, Faint);
        key.VerticalAlignment = VerticalAlignment.Center;
        key.Margin = new Thickness(6, 0, 0, 0);
        var inner = new DockPanel();
        var glass = Bits.Glyph("\uE721", 13, Faint);
        glass.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(glass, Dock.Left);
        DockPanel.SetDock(key, Dock.Right);
        inner.Children.Add(glass);
        inner.Children.Add(key);
        var stack = new Grid();
        stack.Children.Add(_searchHint);
        stack.Children.Add(_search);
        inner.Children.Add(stack);

        var searchBox = new Border
        {
            Background = (Brush)Application.Current.Resources["Input"],
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(14, 0, 14, 8),
            Child = inner,
        };
        _search.GotKeyboardFocus += (_, _) => searchBox.BorderBrush = Accent;
        _search.LostKeyboardFocus += (_, _) => searchBox.BorderBrush = Line;
        _search.TextChanged += (_, _) =>
        {
            _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _pick = 0;
            RefreshSide();
        };
        _search.PreviewKeyDown += SearchKey;

        // Its own scroll, so a long tool list never moves the Settings and Licence buttons
        // pinned under it.
        var toolsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _toolList,
        };

        var pages = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        pages.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(16, 0, 16, 6) });
        foreach (var id in new[] { "Settings", "Privacy", "Licence" })
            pages.Children.Add(_nav[id]);

        _licence.Margin = new Thickness(22, 10, 14, 0);
        _licence.Cursor = System.Windows.Input.Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        pages.Children.Add(_licence);
        var footer = new DockPanel { Margin = new Thickness(22, 8, 14, 14) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        footer.Children.Add(_statusDot);
        footer.Children.Add(_status);
        pages.Children.Add(footer);

        var side = new DockPanel { Background = Side };
        DockPanel.SetDock(logo, Dock.Top);
        DockPanel.SetDock(searchBox, Dock.Top);
        DockPanel.SetDock(pages, Dock.Bottom);
        side.Children.Add(logo);
        side.Children.Add(searchBox);
        side.Children.Add(pages);
        side.Children.Add(toolsScroll);

        // A plus beside the strip opens a new tab.
        var newTab = new Bits.IconButton("\uE710", "New tab (Ctrl+T)", 28, 11) { VerticalAlignment = VerticalAlignment.Center };
        newTab.Click += () => NewTab();

        var bar = new DockPanel { Margin = new Thickness(10, 8, 10, 0) };

        // Scrolling with the wheel carries sideways, which is how a tab bar is used.
        var stripScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _tabStrip,
        };
        stripScroll.PreviewMouseWheel += (_, e) =>
        {
            // For example, one wheel notch down has a Delta of -120, which moves the strip 120 to
            // the right.
            stripScroll.ScrollToHorizontalOffset(stripScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        DockPanel.SetDock(newTab, Dock.Right);
        bar.Children.Add(newTab);
        bar.Children.Add(stripScroll);
        DockPanel.SetDock(bar, Dock.Top);

        // Which tool this is, with its favourite and history buttons and the trail of steps.
        DockPanel.SetDock(_head, Dock.Top);

        _work.Children.Add(bar);
        _work.Children.Add(_head);
        _work.Children.Add(_view);

        var pageHead = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        pageHead.Children.Add(_pageTitle);
        DockPanel.SetDock(pageHead, Dock.Top);
        _page.Children.Add(pageHead);
        _page.Children.Add(_pageScroll);

        _app = new Grid { Background = Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        var rule = new Border { Width = 1, Background = Line, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _app.Children.Add(side);
        _app.Children.Add(rule);
        Grid.SetColumn(_content, 1);
        _app.Children.Add(_content);

        PreviewKeyDown += OnKey;
        Licensing.Changed += ShowLicence;
        ShowLicence();
        Bits.ThemedTitleBar(this);

        // The close button goes to the tray while that is on, and really closes when it
        // is not, so an icon can never be left behind with no way to reach it. Once
        // Quitting is set, the close goes through.
        Closing += (_, e) =>
        {
            if (Quitting) return;
            // When the tray is off, the close is cancelled and the app exits through App.Exit,
            // queued to run after this handler returns.
            if (!App.KeepInTray) { e.Cancel = true; Dispatcher.BeginInvoke(App.Exit); return; }
            e.Cancel = true;
            Hide();
        };

        // Which window is which in Alt+Tab, the taskbar, and the window's own corner.
        try
        {
            // Any failure to read the executable's icon is ignored, and the window keeps its
            // default icon.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null)
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    ico.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }

        void Page(string pageKey, string glyph, PageBase page)
        {
            _pages[pageKey] = page;
            var nav = new RadioButton
            {
                Content = page.Title,
                Tag = glyph,
                Style = (Style)Application.Current.FindResource("Nav"),
                GroupName = "AnvilNav",
            };
            nav.Click += (_, _) => Go(pageKey);
            _nav[pageKey] = nav;
        }
    }

    /// <summary>The app's mark at the given size.</summary>
    public static UIElement Logo(double size)
    {
        // Scaled with the high quality filter so the mark stays smooth at small sizes.
        var img = new System.Windows.Controls.Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Nothing else here matters while the app is locked.
        if (!Licensing.Full) return;
        var mods = Keyboard.Modifiers;
        // Alt keys show up as SystemKey, so read the real one out of that.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        bool ctrl = mods == ModifierKeys.Control;
        bool ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift);

        string? which = null;
        if (ctrl && key == Key.K) { e.Handled = true; FocusSearch(); return; }
        if (ctrl && key == Key.T) { e.Handled = true; NewTab(); return; }
        // Ctrl+W on the last tab still leaves a fresh Home tab, because CloseTab reopens one.
        if (ctrl && key == Key.W) { e.Handled = true; if (_tab != null) CloseTab(_tab); return; }

        // Ctrl+Tab walks tabs, Ctrl+Shift+Tab the other way round, the same as any browser.
        if ((ctrl || ctrlShift) && key == Key.Tab)
        {
            e.Handled = true;
            CycleTab(ctrl ? 1 : -1);
            return;
        }
        // Ctrl+1 to Ctrl+9 pick the first nine tabs. A number past the last tab is left unhandled,
        // so it reaches the focused control.
        if (ctrl && key >= Key.D1 && key <= Key.D9)
        {
            // Key.D1 through Key.D9 are consecutive, so Ctrl+3 gives n = 2, the third tab.
            int n = key - Key.D1;
            if (n < _tabs.Count) { e.Handled = true; Select(_tabs[n]); }
            return;
        }

        // Back and forward, the same as a browser.
        if (mods == ModifierKeys.Alt && key == Key.Left) { e.Handled = true; Step(-1); return; }
        if (mods == ModifierKeys.Alt && key == Key.Right) { e.Handled = true; Step(1); return; }
        if (ctrlShift && key == Key.V) { e.Handled = true; SmartPaste(Board.Get()); return; }
        // Zoom, the way a browser does it.
        if (ctrl && (key == Key.OemPlus || key == Key.Add)) { e.Handled = true; App.Zoom(1); return; }
        if (ctrl && (key == Key.OemMinus || key == Key.Subtract)) { e.Handled = true; App.Zoom(-1); return; }
        if (ctrl && (key == Key.D0 || key == Key.NumPad0)) { e.Handled = true; App.Zoom(0); return; }
        // Alt+Z turns word wrap on and off.
        if (mods == ModifierKeys.Alt && key == Key.Z)
        { e.Handled = true; App.S.Wrap = !App.S.Wrap; App.SaveSettings(true); return; }

        if (ctrl && key == Key.O) which = "open";
        else if (ctrl && key == Key.S) which = "save";
        else if (ctrlShift && key == Key.C) which = "copy";
        else if (ctrl && key == Key.L) which = "clear";
        else if (ctrl && key == Key.Enter && !_search.IsKeyboardFocusWithin) which = "run";
        else if (ctrlShift && key == Key.X) which = "swap";
        else if (ctrl && key == Key.D) { e.Handled = true; ToggleFavourite(); return; }

        // Tool shortcuts are only offered while a tool view is showing, not a settings page. A key
        // is marked handled only when the view says it acted on it.
        if (which != null && _pageKey == null && (_tab?.Now.View.Shortcut(which) ?? false))
            e.Handled = true;
    }

    /// <summary>Put the caret in the tool search box, ready to type, selecting whatever was in
    /// it first so a re-press starts a fresh search instead of appending to the last one.</summary>
    public void FocusSearch()
    {
        if (!Licensing.Full) return;
        _search.Focus();
        _search.SelectAll();
    }

    /// <summary>Down and up move the highlight down the list, Enter opens what it sits on,
    /// and Ctrl+Enter opens it in a new tab.</summary>
    private void SearchKey(object sender, KeyEventArgs e)
    {
        // With an empty list this sets _pick to -1, which Enter clamps back to 0 and then ignores
        // because nothing is shown.
        if (e.Key == Key.Down) { e.Handled = true; _pick = Math.Min(_pick + 1, _shown.Count - 1); PaintPick(); return; }
        if (e.Key == Key.Up) { e.Handled = true; _pick = Math.Max(_pick - 1, 0); PaintPick(); return; }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_shown.Count == 0) return;
            // Clamped because _pick can point past the end after the list shrinks, for example
            // once a refresh gives fewer hits.
            var tool = _shown[Math.Clamp(_pick, 0, _shown.Count - 1)].Tool;
            var inNewTab = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // The box is cleared before the tool opens, so Opened sees an empty box and rebuilds
            // the side list in its normal order.
            _search.Clear();
            OpenTool(tool.Id, newTab: inNewTab);
            return;
        }
        if (e.Key == Key.Escape)
        {
            // While there is something typed, the first press sweeps it away and the next
            // goes back to the tool.
            e.Handled = true;
            if (_search.Text.Length > 0) _search.Clear();
            else _tab?.Now.View.FocusInput();
        }
    }

    public void RefreshSide()
    {
        // Without a licence the side list stays empty.
        if (!Licensing.Full) return;
        _toolList.Children.Clear();
        _shown.Clear();
        var query = _search.Text.Trim();
        if (query.Length > 0)
        {
            var hits = Toolbox.Search(query);
            if (hits.Count == 0) _toolList.Children.Add(new TextBlock
            {
                Text = "No tool matches that.", FontSize = 12.5, Foreground = Faint,
                Margin = new Thickness(22, 8, 14, 0), TextWrapping = TextWrapping.Wrap,
            });
            foreach (var t in hits) AddRow(t);
            PaintPick();
            return;
        }

        // Favourites first, then Recently used, then everything by area.
        var favs = App.Data.Favourites().Select(Toolbox.Get).OfType<ITool>().ToList();
        if (favs.Count > 0)
        {
            Heading("Favourites");
            foreach (var t in favs) AddRow(t);
        }
        // Eight recent tools are read so that up to five are still left once favourites are taken
        // out.
        var recent = App.Data.Recent(8).Select(Toolbox.Get).OfType<ITool>()
            .Where(t => !favs.Contains(t)).Take(5).ToList();
        if (recent.Count > 0)
        {
            Heading("Recently used");
            foreach (var t in recent) AddRow(t);
        }
        foreach (var cat in Categories.All)
        {
            var tools = Toolbox.All.Where(t => t.Category == cat).ToList();
            if (tools.Count == 0) continue;
            Heading(cat);
            foreach (var t in tools) AddRow(t);
        }
        _toolList.Children.Add(new Border { Height = 10 });
        PaintPick();

        void Heading(string text) => _toolList.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Faint,
            Margin = new Thickness(22, _toolList.Children.Count == 0 ? 4 : 14, 14, 4),
        });
        void AddRow(ITool t)
        {
            var row = SideRow(t);
            _shown.Add((t, row));
            _toolList.Children.Add(row);
        }
    }

    private Border SideRow(ITool t)
    {
        var icon = Bits.Glyph(t.Glyph, 14, Dim);
        icon.Width = 26;
        var label = T(t.Name, 13.5, Dim);
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(label);
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7, 10, 7),
            Margin = new Thickness(10, 1, 10, 0),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content,
            ToolTip = t.Summary,
            Tag = t,
        };
        // Only a row that is not already highlighted gets the hover colour. Leaving repaints every
        // row, so the highlight comes back where it belongs.
        row.MouseEnter += (_, _) => { if (row.Background == Brushes.Transparent) row.Background = (Brush)Application.Current.Resources["Hover"]; };
        row.MouseLeave += (_, _) => PaintPick();
        row.MouseLeftButtonUp += (_, _) => OpenTool(t.Id, newTab: Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        // A middle click opens it in a new tab, the way every browser handles it.
        row.MouseDown += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) { e.Handled = true; OpenTool(t.Id, newTab: true); }
        };
        return row;
    }

    private void PaintPick()
    {
        var filtering = _search.Text.Trim().Length > 0;
        var owner = _pageKey == null ? _tab?.Now.Tool : null;
        for (int i = 0; i < _shown.Count; i++)
        {
            var (t, row) = _shown[i];
            // While filtering, the highlight follows the keyboard pick. Otherwise it marks the
            // tool in the front tab, and nothing is marked while a settings page is shown.
            var hot = filtering ? i == _pick : t == owner;
            row.Background = hot ? (Brush)Application.Current.Resources["Selected"] : Brushes.Transparent;
            var content = (StackPanel)row.Child;
            var icon = (TextBlock)content.Children[0];
            var label = (TextBlock)content.Children[1];
            var colour = hot ? Accent : Dim;
            label.Foreground = icon.Foreground = colour;
        }
    }

    public IReadOnlyList<Tab> Tabs => _tabs;
    public Tab? Current => _tab;

    /// <summary>Opens a fresh tab on Home and switches to it.</summary>
    public Tab NewTab()
    {
        var tab = new Tab();
        tab.Trail.Add(new Step(null, MakeHome()));
        AddChip(tab);
        _tabs.Add(tab);
        Select(tab);
        return tab;
    }

    private HomeView MakeHome()
    {
        var view = new HomeView();
        view.Picked += (id, text) => OpenTool(id, text);
        return view;
    }

    private void AddChip(Tab tab)
    {
        tab.ChipGlyph = Bits.Glyph("\uE80F", 12, Dim);
        tab.ChipGlyph.Margin = new Thickness(0, 0, 8, 0);
        tab.ChipText = T("Home", 12.5, Dim);
        tab.ChipText.MaxWidth = 150;
        tab.ChipText.VerticalAlignment = VerticalAlignment.Center;
        var close = new Bits.IconButton("\uE711", "Close tab (Ctrl+W)", 20, 8) { Margin = new Thickness(8, 0, 0, 0) };
        close.Click += () => CloseTab(tab);

        var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        inner.Children.Add(tab.ChipGlyph);
        inner.Children.Add(tab.ChipText);
        inner.Children.Add(close);

        var chip = new Border
        {
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(12, 6, 6, 7),
            Margin = new Thickness(0, 0, 4, 0),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = inner,
        };
        tab.Chip = chip;
        chip.MouseLeftButtonDown += (_, _) => Select(tab);
        chip.MouseDown += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) { e.Handled = true; CloseTab(tab); }
        };
        _tabStrip.Children.Add(chip);
    }

    public void Select(Tab tab)
    {
        _tab = tab;
        _pageKey = null;
        foreach (var r in _nav.Values) r.IsChecked = false;
        _content.Child = _work;
        ShowStep();
    }

    /// <summary>Steps between tabs with Ctrl+Tab, wrapping around at either end.</summary>
    private void CycleTab(int by)
    {
        if (_tabs.Count == 0 || _tab == null) return;
        // The sum can be negative on the way back: (0 - 1) % 3 is -1 in C#, and adding the count
        // turns it into 2, the last tab. Going forward, (2 + 1) % 3 wraps to 0.
        var i = (_tabs.IndexOf(_tab) + by) % _tabs.Count;
        if (i < 0) i += _tabs.Count;
        Select(_tabs[i]);
    }

    public void CloseTab(Tab tab)
    {
        var i = _tabs.IndexOf(tab);
        if (i < 0) return;
        foreach (var s in tab.Trail) s.View.Closed();
        _tabs.RemoveAt(i);
        _tabStrip.Children.Remove(tab.Chip);
        // A workspace is never left with no tab: closing the last one always opens a fresh Home
        // tab.
        if (_tabs.Count == 0) { NewTab(); return; }
        // Closing the tab in front moves to its neighbour rather than all the way home.
        if (ReferenceEquals(_tab, tab)) Select(_tabs[Math.Min(i, _tabs.Count - 1)]);
    }

    /// <summary>Drops every tab and, unless told not to, puts up one fresh one.</summary>
    public void CloseAllTabs(bool reopen = true)
    {
        foreach (var tab in _tabs)
            foreach (var s in tab.Trail) s.View.Closed();
        _tabs.Clear();
        _tabStrip.Children.Clear();
        _view.Child = null;
        _head.Children.Clear();
        _tab = null;
        // Locking calls this with reopen set to false, and so does any call made without a
        // licence, so no Home tab gets built behind the lock.
        if (reopen && Licensing.Full) NewTab();
    }

    /// <summary>Back and forward, which never lose anything each tool holds on its way.</summary>
    public void Step(int by)
    {
        var tab = _tab;
        if (tab is null) return;
        var at = tab.At + by;
        if (at >= 0 && at < tab.Trail.Count) StepTo(tab, at);
    }

    private void StepTo(Tab tab, int at)
    {
        tab.At = at;
        // A tab that is not in front only has its place moved, and is drawn when it is next
        // selected.
        if (ReferenceEquals(tab, _tab)) ShowStep();
    }

    /// <summary>Dropped views are left alone, with what they held still in place behind
    /// them, so stepping forward again brings it straight back.</summary>
    private void ShowStep()
    {
        var tab = _tab;
        if (tab is null) return;
        foreach (var t in _tabs)
        {
            var here = ReferenceEquals(t, tab);
            t.Chip.Background = here ? Kit.Panel : Brushes.Transparent;
            t.ChipText.Foreground = here ? Fg : Dim;
            t.ChipGlyph.Foreground = here ? Accent : Dim;
            // The chip's glyph and name follow the step each tab is on, so they are rebuilt on
            // every show.
            t.ChipGlyph.Text = t.Now.Tool?.Glyph ?? "\uE80F";
            t.ChipText.Text = t.Now.Tool?.Name ?? "Home";
        }
        tab.Chip.BringIntoView();

        var step = tab.Now;
        _head.Children.Clear();
        if (step.Tool is { } tool)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var fav = App.Data.Favourites().Contains(tool.Id);
            var star = new Bits.IconButton(fav ? "\uE735" : "\uE734", fav ? "Remove from favourites (Ctrl+D)" : "Add to favourites (Ctrl+D)", 30, 14) { On = fav };
            star.Click += ToggleFavourite;
            var hist = new Bits.IconButton("\uE81C", tool.Secret ? "This tool handles secrets, so it never keeps history" : "History for this tool", 30, 14) { On = !tool.Secret && App.Data.HistoryOn(tool.Id) };
            hist.Click += () => HistoryMenu(hist, tool, step.View);
            row.Children.Add(hist);
            row.Children.Add(star);
            DockPanel.SetDock(row, Dock.Right);
            _head.Children.Add(row);

            var trail = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < tab.Trail.Count; i++)
            {
                var t = tab.Trail[i].Tool;
                if (t is null) continue;  // Home has no crumb
                if (trail.Children.Count > 0)
                    trail.Children.Add(new TextBlock { Text = "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9, Foreground = Faint, Margin = new Thickness(9, 2, 9, 0), VerticalAlignment = VerticalAlignment.Center });

                // Where you are is big. Where you came from is small, and steps ahead,
                // left by going back, are dimmer still; both are clickable to step there.
                var here = i == tab.At;
                var at = i;
                // For example, with At at 1 in a trail A, B, C, the crumb for A is small and dim,
                // B is large, and C is fainter.
                var crumb = T(t.Name, here ? 17.0 : 13.5, here ? Fg : (i > tab.At ? Faint : Dim), here);
                crumb.VerticalAlignment = VerticalAlignment.Center;
                if (!here)
                {
                    crumb.Cursor = System.Windows.Input.Cursors.Hand;
                    crumb.ToolTip = i < tab.At ? "Step back to this tool (Alt+Left)" : "Step forward again (Alt+Right)";
                    crumb.MouseLeftButtonUp += (_, _) => StepTo(tab, at);
                }
                trail.Children.Add(crumb);
            }
            var desc = T(tool.Summary, 12.5, Faint);
            desc.Margin = new Thickness(14, 2, 0, 0);
            desc.VerticalAlignment = VerticalAlignment.Center;
            trail.Children.Add(desc);
            _head.Children.Add(trail);
            _head.Visibility = Visibility.Visible;
        }
        else _head.Visibility = Visibility.Collapsed;

        // Every tool is built once, and switching only changes which one is drawn.
        // A view still sitting in another Border is taken out of it first, since a
        // Border only ever holds one child.
        if (step.View.Parent is Border owner && !ReferenceEquals(owner, _view))
            owner.Child = null;
        _view.Child = step.View;
        step.View.ApplyLook();
        PaintPick();

        // Focus is queued at Input priority so it lands after the new view is in the tree. Setting
        // it straight away could hit a control that is not laid out yet.
        Dispatcher.BeginInvoke(step.View.FocusInput, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ToggleFavourite()
    {
        var tool = _tab?.Now.Tool;
        if (tool is null || _pageKey != null) return;
        App.Data.SetFavourite(tool.Id, !App.Data.Favourites().Contains(tool.Id));
        RefreshSide();
        ShowStep();
    }

    /// <summary>History for this tool, flipped on and off and picked from. Clicking an
    /// item drops it back into the tool.</summary>
    private void HistoryMenu(UIElement target, ITool tool, ToolView view)
    {
        // A tool that handles secrets never keeps any of it, so the menu says that rather
        // than offering a switch this one will never be able to turn on.
        var items = new List<(string, Action?)>();
        if (tool.Secret)
        {
            items.Add(("Never kept for this tool", null));
            items.Add(("This tool handles secrets. Nothing typed here is remembered.", () => { }));
        }
        else
        {
        var on = App.Data.HistoryOn(tool.Id);
        items.Add((on ? "Stop keeping history for this tool" : "Keep history for this tool", () =>
        {
            App.Data.SetHistory(tool.Id, !on);
            ShowStep();
        }));
        if (on)
        {
            var hist = App.Data.History(tool.Id, Db.HistoryPerTool);
            items.Add((hist.Count == 0 ? "Nothing remembered yet" : "Earlier inputs", null));
            foreach (var h in hist)
            {
                // Only the first line, and the start of enough of it to tell two apart.
                var first = h.Text.TrimStart();
                var cut = first.IndexOfAny(new[] { '\r', '\n' });
                if (cut >= 0) first = first[..cut];
                if (first.Length > 48) first = first[..48] + "…";
                // For example, a history time of 0 shows as 1 Jan 00:00 when read as UTC; the real
                // value is shown in local time.
                var when = DateTimeOffset.FromUnixTimeSeconds(h.At).LocalDateTime.ToString("d MMM HH:mm");
                items.Add(($"{when}   {first}", () => view.Load(h.Text)));
            }
            if (hist.Count > 0)
            {
                // A "-" item and a leading "!" are forms that Bits.Menu reads. The text after "!"
                // is the label shown.
                items.Add(("-", null));
                items.Add(("!Clear this tool's history", () => App.Data.ClearHistory(tool.Id)));
            }
        }
        else items.Add(("History is off. When on, it is stored encrypted on this PC, the last 30 inputs.", () => { }));
        }
        Bits.Menu(target, items, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    public ToolView? OpenTool(string id, string? text = null, bool newTab = false)
    {
        if (!Licensing.Full) { ShowLicence(); return null; }
        var tool = Toolbox.Get(id);
        if (tool is null) return null;

        // Opening a tool that is already open is switching to it, unless a tab was asked for.
        if (text == null && !newTab)
        {
            // This matches on the step each tab is standing on right now, not on tools further
            // back or ahead in its trail.
            var existing = _tabs.FirstOrDefault(t => t.Now.Tool == tool);
            if (existing is not null) { Select(existing); return existing.Now.View; }
        }

        // Otherwise a Home tab takes the tool, the current one first, and a new tab opens
        // only when there is none or one was asked for.
        Tab tab;
        // A Home tab in front is only reused while no settings page covers it. Otherwise the tool
        // would open behind the page and stay unseen.
        if (!newTab && _tab is { Now.Tool: null } && _pageKey == null) tab = _tab;
        else if (!newTab && _tabs.FirstOrDefault(t => t.Now.Tool == null) is { } home) tab = home;
        else
        {
            tab = new Tab();
            AddChip(tab);
            _tabs.Add(tab);
        }

        var view = MakeView(tool);

        // What it was holding is dropped rather than left to run on.
        foreach (var s in tab.Trail) s.View.Closed();
        tab.Trail.Clear();
        tab.Trail.Add(new Step(tool, view));
        tab.At = 0;
        Opened(tool);
        Select(tab);
        if (text != null) view.Load(text);
        return view;
    }

    private ToolView MakeView(ITool tool)
    {
        ToolView view;
        try { view = tool.CreateView(); }
        catch (Exception ex)
        {
            // One bad tool should not take the whole workspace down with it.
            Log.Problem("Open " + tool.Id, ex);
            view = new BrokenView(tool);
        }
        // The send hook is attached to broken views too, so every view made here can hand text on.
        view.SendTo = (to, text) => SendOn(view, to, text);
        return view;
    }

    private void Opened(ITool tool)
    {
        App.Data.Touch(tool.Id);
        if (_search.Text.Length == 0) RefreshSide();
    }

    /// <summary>Hands what one tool just made to another, which carries on right where
    /// that one left off rather than reopening blank.</summary>
    private void SendOn(ToolView from, string toolId, string text)
    {
        if (!Licensing.Full || Toolbox.Get(toolId) is not { } tool) return;

        // Anything ahead of the step the view is standing on is cut away, and the new
        // tool goes on after it.
        var tab = _tabs.FirstOrDefault(t => t.Trail.Any(s => ReferenceEquals(s.View, from))) ?? _tab;
        if (tab is null) return;
        var at = tab.Trail.FindIndex(s => ReferenceEquals(s.View, from));
        // When the sending view is not found in the tab, at is -1 and nothing is cut. The new tool
        // is then added on after whatever the trail already holds.
        for (int i = tab.Trail.Count - 1; i > at && at >= 0; i--)
        {
            tab.Trail[i].View.Closed();
            tab.Trail.RemoveAt(i);
        }

        var view = MakeView(tool);
        tab.Trail.Add(new Step(tool, view));
        tab.At = tab.Trail.Count - 1;
        Opened(tool);
        Select(tab);
        view.Load(text);
    }

    /// <summary>Opens whatever the text is recognised as. One clear match opens that tool;
    /// anything else lands it in a Home tab's own "what is this" box. Returns the id it
    /// opened, or the reason it did not.</summary>
    public string SmartPaste(string text)
    {
        if (!Licensing.Full) { ShowLicence(); return "locked"; }

        // A clear match opens that tool on the text, so smart paste behaves as a
        // single Ctrl+V into the right tool.
        var (guesses, ambiguous, label) = Recogniser.Detect(text);
        // An ambiguous result or a detector's own label always goes to Home's box, even when one
        // guess looks certain.
        // Only an unmixed guess with confidence of 0.5 or more opens directly.
        if (guesses.Count > 0 && !ambiguous && label == null && guesses[0].Confidence >= 0.5)
        {
            // When a tool is already in front, the guess gets a new tab, so the work in that tab
            // is not replaced. When Home is in front, the guess takes that tab.
            OpenTool(guesses[0].Tool.Id, text, _tab?.Now.Tool != null);
            return guesses[0].Tool.Id;
        }

        var tab = _tab is { Now.Tool: null } && _pageKey == null
            ? _tab
            : _tabs.FirstOrDefault(t => t.Now.Tool == null) ?? NewTab();
        Select(tab);
        ((HomeView)tab.Now.View).Offer(text);
        return guesses.Count > 0 ? "choice" : "none";
    }

    public IEnumerable<string> PageKeys => _pages.Keys;
    public string Showing => ReferenceEquals(Content, _lock) ? "LockScreen" : _pageKey ?? _tab?.Now.Tool?.Id ?? "home";

    public void Go(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        if (!_pages.TryGetValue(key, out var page)) { OpenTool(key); return; }
        _pageKey = key;
        _nav[key].IsChecked = true;

        var frame = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A page is reused on every visit, so it is taken out of the previous frame before a new
        // frame can hold it.
        if (page.Parent is Border owner) owner.Child = null;
        frame.Child = page;
        _pageScroll.Content = frame;
        _pageScroll.ScrollToTop();
        _content.Child = _page;
        page.Shown();
        _pageTitle.Text = page.Title;
        PaintPick();
    }

    public void ShowLicence()
    {
        var state = Licensing.Status;
        var full = Licensing.Full;
        _licence.Text = Licensing.ShortLabel(state);
        _licence.Foreground = state.State == Mint.Client.LicenceState.None ? Dim : Accent;

        if (full)
        {
            // Coming back from a lock, so put the workspace back
            if (!ReferenceEquals(Content, _app))
            {
                Content = _app;
                RefreshSide();
                // Coming back from a lock always finds no tabs, because locking closed them all;
                // this puts up the first Home tab.
                if (_tabs.Count == 0) NewTab();
            }
        }
        else if (!ReferenceEquals(Content, _lock))
        {
            // Nothing from before survives the lock: owned windows close, and every tab,
            // the search and the page shown are dropped.
            foreach (var w in OwnedWindows.OfType<Window>().ToList()) w.Close();
            CloseAllTabs(reopen: false);
            _toolList.Children.Clear();
            _shown.Clear();
            _search.Clear();
            _pageScroll.Content = null;
            _content.Child = null;
            _pageKey = null;
            Content = _lock;
        }
        // The lock screen is rendered on every call while locked, not only on the first switch, so
        // a licence status change still shows up on it.
        if (!full) _lock.Render();
        _wasFull = full;
    }

    /// <summary>Carries a change of look into every open tool.</summary>
    public void ApplyLook()
    {
        foreach (var tab in _tabs)
            foreach (var step in tab.Trail)
                step.View.ApplyLook();
    }

    /// <summary>Keeps the footer and the lock in step with the licence.</summary>
    public void Tick()
    {
        var ok = Licensing.Full;
        var problem = App.Keys.Problems.Values.FirstOrDefault() ?? "";
        // The dot shows the warning colour when there is no licence or when any key problem is
        // listed, and the good colour otherwise.
        _statusDot.Fill = !ok || problem.Length > 0 ? Watch : Good;
        _status.Text = !ok ? "Stopped: needs a licence"
            : problem.Length > 0 ? "The smart paste shortcut could not be taken. See Settings."
            : App.S.Hotkey.Length > 0 ? $"Offline  ·  {App.S.Hotkey} for smart paste"
            : "Offline: nothing leaves this PC";
        // A change in licence state or in its label since the last tick goes through ShowLicence,
        // which swaps between the workspace and the lock.
        if (ok != _wasFull || _licence.Text != Licensing.ShortLabel(Licensing.Status)) ShowLicence();
    }

}
