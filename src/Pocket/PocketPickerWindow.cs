/*
 * Borderless, topmost picker that lists candidate text pieces, filters them by the words typed in
 * its search box, lets the user tick pieces by click, Space or Ctrl+A, and copies them in the
 * order they were ticked. It starts busy, showing shimmer placeholders until ShowItems supplies
 * candidates. After that, every change to the filter, ticks, cursor or hover goes through Render,
 * which rebuilds the whole content panel from the fields instead of patching rows. The window
 * closes through CopyNow, which raises Copied, or Cancel, which raises Dismissed. The _done flag
 * stops a later Cancel or ShowItems from acting. It also handles its own dragging, placement on
 * the pointer's screen, and dismissal when focus moves away.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wing.Pointing;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;

namespace Wing.Pocket;

/// <summary>
/// Copy tool step 2: the things Wing could find, each with a number. Tick the ones to
/// copy; nothing is ticked until asked. One ticked item copies as it was; several copy
/// together in the order they were ticked.
/// </summary>
public sealed class PocketPickerWindow : Window
{
    /// <summary>
    /// Raised after Close with the chosen pieces in tick order, or with the cursored piece alone
    /// when nothing was ticked.
    /// </summary>
    public event Action<List<PickCandidate>>? Copied;
    /// <summary>
    /// Raised after Close when the picker is cancelled by Escape, by the close button, or by losing
    /// activation while not pinned.
    /// </summary>
    public event Action? Dismissed;

    /// <summary>
    /// Fixed height of the footer row that Footer builds under the list.
    /// </summary>
    public const double FooterHeight = 64;

    private readonly string _app;
    private List<PickCandidate> _items = [];
    /// <summary>
    /// Holds candidate Index values, not list positions; a piece's place in this list plus one is
    /// the number on its badge.
    /// </summary>
    private readonly List<int> _order = [];          // ticked, in pasting order
    /// <summary>
    /// Index of the piece the arrow keys point at, or null; Enter copies it when nothing is ticked.
    /// </summary>
    private int? _cursor;
    private int? _hovered;          // whatever the pointer rests on
    /// <summary>
    /// True until ShowItems runs; meanwhile Render shows only the looking placeholders.
    /// </summary>
    private bool _busy = true;
    /// <summary>
    /// Set as the window closes by copy or cancel, so later Cancel, ShowItems or Deactivated calls
    /// do nothing.
    /// </summary>
    private bool _done;
    private readonly StackPanel _content = new();
    /// <summary>
    /// Maps Index to its row element; rebuilt on every Render, and used by Move to scroll the
    /// cursored row into view.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _rows = [];
    private readonly Border _root;
    private readonly TextBox _box;
    private readonly TextBlock _placeholder;
    private readonly Image _orb;
    /// <summary>
    /// NaN until Place or a drag sets it; ListMax measures the room left below this top edge.
    /// </summary>
    private double _top = double.NaN;
    private ScrollViewer? _scroll;
    private bool _pinned;            // smoke previews stay open when focus moves away

    public PocketPickerWindow(string appName)
    {
        // A blank app name falls back to a generic phrase, which then appears in the placeholder
        // and the looking line.
        _app = string.IsNullOrWhiteSpace(appName) ? "this window" : appName;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // Height follows content so the window grows and shrinks as Render swaps states, while the
        // width stays at 620.
        SizeToContent = SizeToContent.Height;
        Width = 620;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = BarStyle.Sans;

        Title = "Copy from the screen";
        AutomationProperties.SetName(this, "Copy from the screen");
        _orb = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/orb-256.png")), Width = 24, Height = 24,
                           Margin = new Thickness(24, 0, 12, 0) };
        RenderOptions.SetBitmapScalingMode(_orb, BitmapScalingMode.HighQuality);

        _box = new TextBox
        {
            FontSize = 17, Foreground = BarStyle.Brush(BarStyle.Ink), CaretBrush = BarStyle.Brush(BarStyle.Ink),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
            FocusVisualStyle = null
        };
        AutomationProperties.SetName(_box, "Find a piece to copy");
        _placeholder = new TextBlock
        {
            Text = "Pick what to copy from " + _app, FontSize = 17,
            Foreground = BarStyle.Brush(BarStyle.Prompt), IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Each keystroke in the filter re-renders the list and the footer labels that depend on
        // the filter.
        _box.TextChanged += delegate
        {
            _placeholder.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The filtered list may no longer hold the cursored piece; drop it rather
            // than have Enter copy something you aren't looking at.
            if (_cursor is { } c && !Shown().Any(i => i.Index == c)) _cursor = null;
            Render();
        };

        // The close button takes the same Cancel path as Escape.
        var close = PocketParts.Close(Cancel, "Close (Esc)");
        close.Margin = new Thickness(0, 0, 8, 0);
        var searchBox = new Grid();
        searchBox.Children.Add(_box);
        searchBox.Children.Add(_placeholder);
        // The orb and close button are docked first, so the search grid, added last, fills the
        // width between them.
        var header = new DockPanel { Height = 60, LastChildFill = true };
        DockPanel.SetDock(_orb, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(_orb);
        header.Children.Add(close);
        header.Children.Add(searchBox);

        // Header and hairline dock to the top, and _content takes the remaining space below.
        var stack = new DockPanel { LastChildFill = true };
        var rule = PocketParts.Hairline();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(rule, Dock.Top);
        stack.Children.Add(header);
        stack.Children.Add(rule);
        stack.Children.Add(_content);

        // The 10-unit margin inside the transparent window leaves room for the shadow around the
        // rounded border.
        _root = new Border
        {
            Background = BarStyle.Brush(BarStyle.Surface),
            BorderBrush = BarStyle.Brush(BarStyle.Line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20), Margin = new Thickness(10),
            ClipToBounds = true, Child = stack, Effect = PocketParts.Shadow()
        };
        Content = _root;

        // Screen point where a press that may become a drag began; null when no drag is armed. It
        // is shared by the three mouse handlers below.
        Point? pressAt = null;

        // Drag from wherever the grip test allows; a scroll bar keeps its own drag.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            pressAt = null;
            // Walks up from the pressed element, using the logical parent for non-visual elements
            // such as text content, until it reaches the window.
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d is not null && !ReferenceEquals(d, this);
                 d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is System.Windows.Controls.Primitives.ScrollBar) return;      // the thumb drags, not the page
            // Only a press on a spot the grip test accepts arms a drag; the last argument tells
            // the test whether the search box is empty.
            if (BarHand.GripAt(e.GetPosition(_root), new Size(_root.ActualWidth, _root.ActualHeight),
                               false, _box.Text.Length == 0) != BarGrips.None)
                pressAt = PointToScreen(e.GetPosition(this));
        };
        PreviewMouseLeftButtonUp += (_, _) => pressAt = null;
        PreviewMouseMove += (_, e) =>
        {
            // A move without an armed press, or with the left button already up, disarms the drag.
            if (pressAt is not { } mark || e.LeftButton != MouseButtonState.Pressed) { pressAt = null; return; }
            var dpi = VisualTreeHelper.GetDpi(this);
            var moved = PointToScreen(e.GetPosition(this)) - mark;
            // Converts the screen offset to device-independent units; for example, at 150% scaling
            // a 6-pixel move becomes 4 and just reaches the threshold.
            var pixels = new Vector(moved.X / dpi.DpiScaleX, moved.Y / dpi.DpiScaleY);
            if (pixels.Length < 4) return;                          // still a click, maybe a double one
            pressAt = null;
            e.Handled = true;
            Mouse.Capture(null);                                    // so the OS drag can take over
            try { DragMove(); } catch { /* the finger went up between then and now */ }
            var wa = WorkArea();
            // After the drag, Top is capped at 220 above the work area bottom before BarHand.Kept
            // adjusts it; _top is updated so ListMax and the following Render size the list
            // against the new position.
            var kept = BarHand.Kept(Left, Math.Min(Top, wa.Bottom - 220), Width, ActualHeight, wa);
            Left = kept.Left; Top = _top = kept.Top;
            Render();
        };
        PreviewKeyDown += Keys;
        // SourceInitialized fires once the window handle exists, which is when it is handed to
        // ScreenShare.Track.
        SourceInitialized += (_, _) => ScreenShare.Track(this);
        Loaded += (_, _) =>
        {
            // Placement runs on Loaded because centring needs ActualWidth from the first layout
            // pass.
            Place();
            Activate();
            _box.Focus();
            Keyboard.Focus(_box);
            // Slides up 8 units while fading in over 300 ms; FillBehavior.Stop hands Top back to
            // the value Place set, so later drags can still move the window.
            if (SystemParameters.ClientAreaAnimation)
            {
                var rise = Top;
                BeginAnimation(TopProperty, new DoubleAnimation(rise + 8, rise, TimeSpan.FromMilliseconds(300))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            }
        };
        // Clicking elsewhere cancels, unless the window is already closing or is pinned for smoke
        // previews.
        Deactivated += (_, _) => { if (!_done && !_pinned) Cancel(); };
        // The first render shows the looking state, because _busy starts true.
        Render();
    }

    /// <summary>
    /// Replaces the candidates and clears ticks and cursor but keeps any typed filter; it is
    /// ignored once the window is closing.
    /// </summary>
    public void ShowItems(List<PickCandidate> items)
    {
        if (_done) return;
        _items = items; _busy = false;
        _order.Clear(); _cursor = null;
        Render();
    }

    /// <summary>Every word, any order, case ignored; nothing there looks like nothing typed.</summary>
    private IEnumerable<PickCandidate> Shown()
    {
        // For example, "Invoice  hi" splits into "invoice" and "hi", and a piece passes only if
        // its lowercased text contains both.
        var words = _box.Text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? _items : _items.Where(c =>
        {
            var t = c.Text.ToLowerInvariant();
            return words.All(t.Contains);
        });
    }

    private bool AllShownTicked()
    {
        var shown = Shown().ToList();
        // An empty shown list counts as not all ticked, so the footer offers selecting rather than
        // Clear.
        return shown.Count > 0 && shown.All(c => _order.Contains(c.Index));
    }

    /// <summary>Where a piece would stand in this copy: "1" first, "2" next. Null while unticked.</summary>
    private int? Number(int index)
    {
        // With _order holding 1, 3, 2, Number(3) is 2 and Number(0) is null.
        var at = _order.IndexOf(index);
        return at < 0 ? null : at + 1;
    }

    private void Toggle(int index)
    {
        // Remove fails only when the piece is unticked, so one call ticks or unticks it; unticking
        // moves every later number down by one. The cursor follows the toggled piece.
        if (!_order.Remove(index)) _order.Add(index);
        _cursor = index;
        Render();
    }

    private void ToggleAll()
    {
        var shown = Shown().ToList();
        // When every shown piece is ticked, only the shown ones are unticked and hidden ticks
        // stay; otherwise the unticked shown pieces are appended in list order after the existing
        // ticks.
        if (AllShownTicked())
        {
            var gone = shown.Select(c => c.Index).ToHashSet();
            _order.RemoveAll(gone.Contains);
        }
        else
            foreach (var c in shown)
                if (!_order.Contains(c.Index)) _order.Add(c.Index);
        Render();
    }

    private void Move(int delta)
    {
        var shown = Shown().ToList();
        if (shown.Count == 0) return;
        // With five shown pieces and no cursor, Down lands on the first and Up on the last; from
        // the last, Down stays put, because the position is clamped and does not wrap.
        var at = _cursor is { } c ? shown.FindIndex(i => i.Index == c) : -1;
        var to = at < 0 ? (delta > 0 ? 0 : shown.Count - 1) : Math.Max(0, Math.Min(shown.Count - 1, at + delta));
        _cursor = shown[to].Index;
        Render();
        // The lookup comes after Render because Render replaces every row.
        if (_rows.TryGetValue(_cursor.Value, out var row)) row.BringIntoView();
    }

    private void CopyNow()
    {
        // Everything ticked: in the order it was ticked. If the user filtered
        // after ticking something off-screen, that piece still goes: the footer is the
        // promise, and "Copy 3" quietly dropping one is worse than a word they didn't see.
        // Nothing ticked: the piece under the cursor alone.
        var copied = _order
            .Select(i => _items.FirstOrDefault(c => c.Index == i))
            .Where(c => c is not null).Select(c => c!).ToList();
        if (copied.Count == 0 && _cursor is { } cur && _items.FirstOrDefault(c => c.Index == cur) is { } c2)
            copied.Add(c2);
        // With nothing ticked and no cursor, Enter leaves the window open.
        if (copied.Count == 0) return;
        // _done is set before Close so the Deactivated handler cannot also run Cancel and raise
        // Dismissed.
        _done = true;
        Close();
        Copied?.Invoke(copied);
    }

    private void Cancel()
    {
        if (_done) return;
        _done = true;
        Close();
        Dismissed?.Invoke();
    }

    private void Keys(object? sender, KeyEventArgs e)
    {
        // Control state is read once per key press and is only consulted for the A key.
        var cmd = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var empty = _box.Text.Length == 0;
        switch (e.Key)
        {
            case Key.Escape: e.Handled = true; Cancel(); break;
            case Key.Up: e.Handled = true; Move(-1); break;
            case Key.Down: e.Handled = true; Move(1); break;
            // Enter copies even while the filter box has text.
            case Key.Enter: e.Handled = true; CopyNow(); break;
            case Key.Space when empty && _cursor is { } c:      // Space would otherwise type into the filter
                e.Handled = true; Toggle(c); break;
            case Key.A when cmd && empty && Shown().Any():      // Ctrl+A with nothing typed ticks the lot
                e.Handled = true; ToggleAll(); break;
        }
    }

    private Rect WorkArea()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The work area of the screen under the pointer, given in device pixels, is scaled to WPF
        // units; for example, 2560 wide at 200% becomes 1280.
        var s = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        return new Rect(s.Left / dpi.DpiScaleX, s.Top / dpi.DpiScaleY, s.Width / dpi.DpiScaleX, s.Height / dpi.DpiScaleY);
    }

    private void Place()
    {
        var wa = WorkArea();
        Left = wa.Left + (wa.Width - ActualWidth) / 2;
        // The window starts centred horizontally, with its top 18% of the way down: 180 on a work
        // area 1000 tall.
        _top = wa.Top + wa.Height * 0.18;
        Top = _top;
        Render();
    }

    private double ListMax()
    {
        // Before the window has been placed, the list gets the full 520 cap.
        if (double.IsNaN(_top)) return 520;
        var wa = WorkArea();
        const double chrome = 146;
        // Reserves 24 plus a fixed 146 below the top edge and clamps the result to between 120 and
        // 520; for example, a bottom at 1040 with _top at 180 gives 690, which is capped to 520,
        // and _top at 800 gives 70, which is raised to 120.
        return Math.Max(120, Math.Min(520, wa.Bottom - _top - 24 - chrome));
    }

    private void Render()
    {
        // Everything is rebuilt from state, so the row map and scroll viewer from the last pass
        // are dropped first.
        _content.Children.Clear();
        _rows.Clear();
        _scroll = null;

        if (_busy) { RenderLooking(); return; }
        if (_items.Count == 0)
        {
            RenderNothing();
            return;
        }

        var shown = Shown().ToList();
        if (shown.Count == 0)
        {
            // An empty filter result echoes the typed text and still keeps the footer, so ticks
            // hidden by the filter can still be copied.
            var note = PocketParts.Voice("Nothing here says “" + _box.Text + "”.", 17, BarStyle.Ink2, italic: true);
            note.Margin = new Thickness(24, 0, 24, 0);
            note.VerticalAlignment = VerticalAlignment.Center;
            _content.Children.Add(new Border { Height = 92, Child = note });
        }
        else
        {
            var list = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
            foreach (var c in shown)
            {
                var row = Row(c);
                _rows[c.Index] = row;
                list.Children.Add(row);
            }
            // Leaving the whole list clears the hover and re-renders, so the highlight falls back
            // to the cursored row alone.
            list.MouseLeave += delegate { if (_hovered is not null) { _hovered = null; Render(); } };
            _scroll = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = ListMax(), Focusable = false            // arrows are the cursor's, not the list's
            };
            _content.Children.Add(_scroll);
        }
        _content.Children.Add(PocketParts.Hairline());
        _content.Children.Add(Footer());
    }

    private void RenderLooking()
    {
        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        var line = PocketParts.Voice("Looking at " + _app + "…", 17, BarStyle.Ink2, italic: true);
        // A polite live setting lets screen readers announce the looking line without
        // interrupting.
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        stack.Children.Add(line);
        var rows = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Three placeholder bars whose widths are fractions of 516.
        double[] widths = [0.86, 0.7, 0.78];
        const double full = 516;
        foreach (var w in widths)
        {
            var bar = new DockPanel { Height = 44, Margin = new Thickness(0, 0, 0, 4) };
            var chip = new System.Windows.Shapes.Ellipse { Width = 24, Height = 24, Fill = BarStyle.Brush(BarStyle.Line), Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(chip, Dock.Left);
            bar.Children.Add(chip);
            bar.Children.Add(PocketParts.Shimmer(full * w, 12));
            rows.Children.Add(bar);
        }
        stack.Children.Add(rows);
        _content.Children.Add(stack);
    }

    private void RenderNothing()
    {
        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        stack.Children.Add(PocketParts.Voice("Nothing here to copy.", 24, BarStyle.Ink, false));
        stack.Children.Add(new TextBlock
        {
            Text = "This window shows no text Wing can read. Highlight the words and press Ctrl+Shift+C instead.",
            FontSize = 15, LineHeight = 22, Foreground = BarStyle.Brush(BarStyle.Ink2),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
        _content.Children.Add(stack);
    }

    private FrameworkElement Row(PickCandidate c)
    {
        var numbered = Number(c.Index);
        // Ticked pieces show their paste number in a badge; unticked ones show an empty mark.
        FrameworkElement chip = numbered is { } n ? BarStyle.Badge(n, BarStyle.Look.InHand) : PocketParts.EmptyMark();
        chip.VerticalAlignment = VerticalAlignment.Top;
        chip.Margin = new Thickness(0, 0, 12, 0);
        var text = new TextBlock
        {
            Text = c.Text, FontSize = 15, Foreground = BarStyle.Brush(BarStyle.Ink),
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,       // trims any line that still won't fit
            LineHeight = 22, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            MaxHeight = 66, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // chip
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // thumb, if any
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(chip, 0);
        grid.Children.Add(chip);
        if (c.Thumb is { } thumb)
        {
            var img = new Image { Source = thumb, Width = 28, Height = 28, Stretch = Stretch.Uniform,
                                  Margin = new Thickness(0, -2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(img, 1);
            grid.Children.Add(img);
        }
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);
        // Cursor or pointer: the same lift.
        var lifted = _cursor == c.Index || _hovered == c.Index;
        var row = new Border
        {
            Child = grid, Padding = new Thickness(8, 10, 8, 10), MinHeight = 44,
            CornerRadius = new CornerRadius(14), Cursor = Cursors.Hand,
            Background = lifted ? BarStyle.Brush(BarStyle.Surface2) : Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = numbered is null ? "Tick to copy" : "Untick"
        };
        // Hover repaints only this row's background instead of calling Render.
        row.MouseEnter += delegate
        {
            if (_hovered != c.Index) { _hovered = c.Index; row.Background = BarStyle.Brush(BarStyle.Surface2); }
        };
        row.MouseLeave += delegate
        {
            if (_hovered == c.Index)
            {
                _hovered = null;
                // A row keeps its highlight on leave if it is also the cursored row.
                if (_cursor != c.Index) row.Background = Brushes.Transparent;
            }
        };
        // A click goes through Toggle, which moves the cursor and re-renders; marking it handled
        // stops the press from bubbling further.
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(c.Index); };
        // The screen-reader name carries the paste number, matching the visible badge.
        AutomationProperties.SetName(row, numbered is { } place ? $"Ticked, number {place}: {c.Text}" : c.Text);
        AutomationProperties.SetHelpText(row, numbered is null ? "Ticks it to copy" : "Unticks it");
        return row;
    }

    private FrameworkElement Footer()
    {
        var allOn = AllShownTicked();
        // Shows Clear when every shown piece is ticked, otherwise Select all with an empty filter
        // or Select these with one.
        var all = PocketParts.Quiet(allOn ? "Clear" : _box.Text.Length == 0 ? "Select all" : "Select these", ToggleAll,
                                    allOn ? "Untick all of them" : "Tick every piece shown (Ctrl+A)");
        all.Margin = new Thickness(-8, 0, 0, 0);
        // Enabled whenever something is ticked or a cursor exists, the two cases in which CopyNow
        // copies something.
        var copy = PocketParts.Pill(_order.Count == 0 ? "Copy" : $"Copy {_order.Count}", CopyNow,
                                    _order.Count > 0 || _cursor is not null, 40, kbd: "Enter");
        AutomationProperties.SetName(copy, _order.Count == 0 ? "Copy" : $"Copy {_order.Count} pieces");
        var row = new DockPanel
        {
            Height = FooterHeight, Margin = new Thickness(24, 0, 24, 0), LastChildFill = true
        };
        DockPanel.SetDock(all, Dock.Left);
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(all);
        row.Children.Add(copy);
        // When several pieces are going to the same box, say what they'll do.
        var hint = new TextBlock
        {
            Text = _order.Count > 1 ? "Pastes in number order" : "",
            FontSize = 13, Foreground = BarStyle.Brush(BarStyle.Mute),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        row.Children.Add(hint);
        return row;
    }

    internal void SmokeState(string state)
    {
        // Pinning keeps the preview open when focus moves away; the sample pieces get Index values
        // matching their array positions.
        _pinned = true;
        var items = SamplePieces.Select((t, i) => new PickCandidate { Index = i, Text = t }).ToList();
        switch (state)
        {
            case "looking":
                _busy = true; Render();
                break;
            case "ticked":
                ShowItems(items);
                _order.AddRange([1, 3, 2]);          // pasting order: 2, then 4, then 3
                _cursor = 2;
                Render();
                break;
            case "find":
                ShowItems(items);
                // Setting Text fires TextChanged, which renders and may clear the cursor, so the
                // cursor is set afterwards and rendered again.
                _box.Text = "invoice"; _cursor = 3;
                Render();
                break;
            case "nothing":
                // An empty list renders the nothing-to-copy message.
                ShowItems([]);
                break;
            default:
                ShowItems(items);
                // Any other state name shows the sample list with the cursor on the first piece.
                _cursor = 0;
                Render();
                break;
        }
    }

    /// <summary>
    /// Fixed sample texts that SmokeState turns into candidates.
    /// </summary>
    internal static readonly string[] SamplePieces =
    [
        "Here are the three follow-ups, one per person. Each is under 90 words and ends with one question.",
        "Hi Dana,\nThanks for walking me through the rollout plan on Tuesday. Would a 20 minute call next week work to settle the pilot dates?\nBest,\nSam",
        "Hi Priya,\nCongrats on the launch. The two numbers you asked about are in the sheet linked below.\nSam",
        "Hi Marco,\nFollowing up on the invoice from October. Could you confirm it reached your finance team?\nThanks,\nSam",
        "Want me to schedule these for tomorrow at 9 AM instead of sending now?"
    ];
}
