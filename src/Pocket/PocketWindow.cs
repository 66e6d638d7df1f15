using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Wing.Native;
using Wing.Pointing;

namespace Wing.Pocket;

/// <summary>
/// The clipboard, gathered: the bits Wing has collected, one under another, near the Orb.
///
/// PocketModel keeps them in order, each with a number; here they wait until you've used
/// them. Click a row to paste it where the cursor is, paste them all in order, let one or
/// all of them go, undo the last paste, or ask for all of them to be rewritten at once.
///
/// It never activates on its own and stays out of the taskbar; it only takes the keyboard
/// when the rewrite box is opened.
/// </summary>
public sealed class PocketWindow : Window
{
    public PocketModel Model { get; } = new();

    /// <summary>Paste this one, where the cursor was.</summary>
    public event Action<PocketSlip>? PasteRequested;
    /// <summary>Paste all of them, in order.</summary>
    public event Action? PasteAllRequested;
    /// <summary>Let this one go without ever pasting it.</summary>
    public event Action<PocketSlip>? RemoveRequested;
    /// <summary>Let them all go.</summary>
    public event Action? ClearRequested;
    /// <summary>Rewrite all of them with this instruction.</summary>
    public event Action<string>? RefineRequested;
    /// <summary>The text field opened or closed.</summary>
    public event Action<bool>? RefineOpenRequested;
    /// <summary>Put the words from just before the last Paste back on the clipboard.</summary>
    public event Action? UndoRequested;
    public event Action? DismissRequested;
    public event Action? Touched;

    // The width is fixed; the height follows the content.
    public const double PanelWidth = 340;
    const double Inset = 16;

    readonly StackPanel _stack;
    TextBox? _refineBox;
    bool _hiding;
    bool _renderQueued;

    public PocketWindow()
    {
        _stack = new StackPanel();

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = PanelWidth + Inset * 2;
        FontFamily = BarStyle.Sans;
        Title = "Copied";
        AutomationProperties.SetName(this, "Copied, to paste");

        var card = new Border
        {
            Background = BarStyle.Brush(BarStyle.Surface),
            BorderBrush = BarStyle.Brush(BarStyle.Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(Inset / 2),
            Child = _stack,
            ClipToBounds = true,
            Effect = PocketParts.Shadow(),
        };
        Content = card;

        // The HWND exists only from SourceInitialized on, so the style change cannot happen
        // earlier.
        SourceInitialized += (_, _) => { MakeNonActivating(); ScreenShare.Track(this); };
        // With SizeToContent, a new slip changes the height, so the panel is re-placed to stay
        // inside the work area.
        SizeChanged += (_, _) => { if (IsVisible) Place(); };
        Model.PropertyChanged += Model_Changed;
        Model.Slips.CollectionChanged += (_, _) => QueueRender();
        Deactivated += (_, _) =>
        {
            // Clicking away walks away from the textbox the way Escape does — and says so.
            if (Model.RefineOpen) RefineOpenRequested?.Invoke(false);
        };
        Render();
    }

    void Model_Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Typing in the Rewrite box sets RefineText on every keystroke, so re-rendering here would
        // rebuild the box and lose the caret. ListHeight is set only by ShowShelf, which renders
        // straight after.
        if (e.PropertyName is "RefineText" or "ListHeight") return;
        QueueRender();
        if (e.PropertyName == nameof(PocketModel.RefineOpen) && Model.RefineOpen)
        {
            // Queued after the render that QueueRender just posted, so _refineBox is the rebuilt
            // box by the time this runs.
            Dispatcher.BeginInvoke(() =>
            {
                // Take the keyboard only when the box is asked for.
                Activate();
                // The window is WS_EX_NOACTIVATE, so it must be activated explicitly before the
                // box can hold keyboard focus.
                if (_refineBox != null) { _refineBox.Focus(); Keyboard.Focus(_refineBox); }
            });
        }
    }

    void QueueRender()
    {
        // A burst of changes renders once.
        if (_renderQueued) return;
        _renderQueued = true;
        // The flag is cleared before rendering, so a change raised during Render queues one more
        // pass instead of being lost.
        Dispatcher.BeginInvoke(() => { _renderQueued = false; Render(); });
    }

    void MakeNonActivating()
    {
        // Never takes the keyboard (so what you were typing into stays put), and stays a
        // tool window.
        var hwnd = new WindowInteropHelper(this).Handle;
        int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // OR keeps the extended styles WPF already set.
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
            ex | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
    }

    static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    // ------------------------------------------------------------------
    // Show / hide / place, next to the Orb that <see cref="OrbRect"/> reports.

    public Func<Rect>? OrbRect;

    public void ShowShelf()
    {
        _hiding = false;
        // Removing a running fade-out returns Opacity to its local value; with _hiding cleared,
        // that fade's Completed handler no longer hides the window.
        BeginAnimation(OpacityProperty, null);
        var work = WorkArea(OrbRect?.Invoke() ?? Rect.Empty);
        // 55% of the work area, held between 160 and 560. A 1040-high area gives 572, capped to
        // 560; a 720-high area gives 396.
        Model.ListHeight = Math.Max(160, Math.Min(560, work.Height * 0.55));
        Render();
        if (!IsVisible)
        {
            // Starts transparent so nothing flashes before Place moves it. Place runs after Show
            // so the measured size can be used.
            Opacity = 0;
            Show();
            Place();
            if (ReduceMotion) Opacity = 1;
            else BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            Opacity = 1;
            Place();
        }
    }

    public void HideShelf()
    {
        if (!IsVisible || _hiding) return;
        // Walking away closes the box too, and drops what was typed in it.
        if (Model.RefineOpen) { Model.RefineOpen = false; Model.RefineText = ""; }
        _hiding = true;
        // With reduced motion it hides at once, and _hiding never stays set.
        if (ReduceMotion) { Hide(); _hiding = false; return; }
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(140));
        // A ShowShelf during the fade clears _hiding, so a finishing fade leaves the reshown
        // window visible.
        fade.Completed += (_, _) => { if (_hiding) { Hide(); _hiding = false; } };
        BeginAnimation(OpacityProperty, fade);
    }

    void Place()
    {
        var o = OrbRect?.Invoke() ?? Rect.Empty;
        var work = WorkArea(o);
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : 80;
        double left, top;
        if (!o.IsEmpty)
        {
            // Beside the Orb, on the side of the screen with more room.
            left = o.Left + o.Width / 2 > work.Left + work.Width / 2 ? o.Left - 2 - w : o.Right + 2;
            top = o.Top - 8;
        }
        else
        {
            // No Orb: the top-right corner of the work area.
            left = work.Right - w - 6;
            top = work.Top + 6;
        }
        // Clamps keep the panel inside the work area. If it is wider than the area, the Max wins
        // and it pins to the left edge.
        Left = Math.Max(work.Left, Math.Min(left, work.Right - w));
        Top = Math.Max(work.Top, Math.Min(top, work.Bottom - h));
    }

    // Screen works in device pixels; convert its work area to WPF units.
    Rect WorkArea(Rect around)
    {
        var dpi = Scale();
        // With no Orb, a point one pixel inside the top-right corner of the primary work area
        // picks the monitor.
        var wa = System.Windows.Forms.Screen.FromPoint(around.IsEmpty
            ? new System.Drawing.Point((int)(SystemParameters.WorkArea.Right * dpi) - 1,
                                       (int)(SystemParameters.WorkArea.Top * dpi) + 1)
            : new System.Drawing.Point((int)((around.Left + around.Width / 2) * dpi),
                                       (int)((around.Top + around.Height / 2) * dpi))).WorkingArea;
        // Example at scale 1.5: a 2880-pixel-wide working area becomes 1920 units.
        return new Rect(wa.Left / dpi, wa.Top / dpi, wa.Width / dpi, wa.Height / dpi);
    }

    /// <summary>
    /// Before the window has a source, such as on the first ShowShelf, this falls back to 1.
    /// </summary>
    double Scale() =>
        PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;

    // ------------------------------------------------------------------
    // Render.

    string Headline()
    {
        var m = Model;
        // Precedence: a note, then rewrite progress, then empty, then the count.
        if (m.HasNote) return m.Note;
        if (m.Refining) return m.RefiningText;
        if (m.IsEmpty) return "Nothing copied yet.";
        return m.Count == 1 ? "1 to paste" : $"{m.Count} to paste, in order";
    }

    void Render()
    {
        var m = Model;
        // Read before the children are cleared: the old box is discarded below, and its focus and
        // text carry over to the new one.
        var focused = _refineBox?.IsKeyboardFocused == true;
        var draft = m.RefineText;        // the box is rebuilt below; keep what was typed

        _stack.Children.Clear();
        _refineBox = null;

        // ---- Header: the one headline, and the close ------------------
        var top = new DockPanel { MinHeight = 52, Margin = new Thickness(Inset, 0, 4, 0), LastChildFill = true };
        // Docked items stack from the right in the order added: Close outermost, then Undo or
        // Rewrite. The headline, added last, fills what is left.
        var close = PocketParts.Close(() => { Touched?.Invoke(); DismissRequested?.Invoke(); },
            "Hide (Ctrl+Shift+V still pastes)");
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        // Undo and Rewrite share one spot, and Undo wins while it is available.
        if (m.CanUndo)
        {
            var undo = PocketParts.Quiet("Undo", () => { Touched?.Invoke(); UndoRequested?.Invoke(); },
                "Put the words back as they were");
            DockPanel.SetDock(undo, Dock.Right);
            top.Children.Add(undo);
        }
        else if (m.TextCount > 0 && !m.Refining && !m.RefineOpen)
        {
            // Only words can be rewritten.
            var rewrite = PocketParts.Quiet("Rewrite",
                () => { Touched?.Invoke(); RefineOpenRequested?.Invoke(true); },
                "Ask Wing to change all of them at once: shorter, warmer, fix typos");
            DockPanel.SetDock(rewrite, Dock.Right);
            top.Children.Add(rewrite);
        }

        var head = PocketParts.Voice(Headline(), 19, BarStyle.Ink);
        head.VerticalAlignment = VerticalAlignment.Center;
        head.MaxHeight = 52;
        head.TextTrimming = TextTrimming.CharacterEllipsis;
        head.Margin = new Thickness(0, 10, 0, 10);
        // A new bit landing, a Rewrite finishing, a Paste going — announced politely.
        AutomationProperties.SetLiveSetting(head, AutomationLiveSetting.Polite);
        top.Children.Add(head);
        _stack.Children.Add(top);

        // ---- The Rewrite box ----
        if (m.RefineOpen)
            _stack.Children.Add(RefineBox(draft, focus: focused));

        if (!m.IsEmpty)
        {
            _stack.Children.Add(PocketParts.Hairline());

            // The slips, each one a row you aim at; when the model says so, the list scrolls —
            // the ceiling is what keeps it on the screen.
            var rows = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };
            foreach (var slip in m.Slips) rows.Children.Add(Row(slip));
            var scroller = new ScrollViewer
            {
                Content = rows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = m.Scrolls ? m.ListHeight : double.PositiveInfinity,
                Focusable = false,
            };
            _stack.Children.Add(scroller);

            _stack.Children.Add(PocketParts.Hairline());
            _stack.Children.Add(Footer());
        }
    }

    // One gathered bit: its number, a thumbnail when it has one, and a bit of the words.
    // The whole row is the paste; the dustbin at its far end just lets this one go.
    FrameworkElement Row(PocketSlip slip)
    {
        var number = BarStyle.Badge(slip.Number, slip.IsNext ? BarStyle.Look.Slot : BarStyle.Look.Copied);
        number.VerticalAlignment = VerticalAlignment.Center;
        number.Margin = new Thickness(0, 0, 12, 0);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(number);

        // Column 1 is Auto, so without a thumbnail it takes no width.
        if (slip.Thumb is { } thumb)
        {
            var image = new System.Windows.Controls.Image
            {
                Source = thumb, Width = 28, Height = 28, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 12, 0),
            };
            Grid.SetColumn(image, 1);
            grid.Children.Add(image);
        }

        var words = new TextBlock
        {
            Text = slip.Text,
            FontSize = 13,
            Foreground = BarStyle.Brush(BarStyle.Ink),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 19,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            MaxHeight = 38,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(words, 2);
        grid.Children.Add(words);

        var drop = new Button
        {
            Width = 32, Height = 32, Cursor = Cursors.Hand, ToolTip = "Let this one go",
            Opacity = 0, Focusable = false, Template = AskBarWindow.CloseTemplate(),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(drop, "Let this one go");
        drop.Click += (_, e) => { e.Handled = true; Touched?.Invoke(); RemoveRequested?.Invoke(slip); };
        Grid.SetColumn(drop, 3);
        grid.Children.Add(drop);

        var row = new Border
        {
            Child = grid,
            Padding = new Thickness(8, 6, 0, 6),
            MinHeight = 44,
            CornerRadius = new CornerRadius(14),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = "Paste it where the cursor is",
        };
        row.MouseEnter += (_, _) =>
        {
            Touched?.Invoke();
            row.Background = BarStyle.Brush(BarStyle.Surface2);
            drop.Opacity = 1;
        };
        row.MouseLeave += (_, _) =>
        {
            row.Background = Brushes.Transparent;
            drop.Opacity = 0;
        };
        row.MouseLeftButtonUp += (_, e) =>
        {
            // The dustbin owns its own click; don't let it bubble up to this row as a paste.
            if (e.OriginalSource is DependencyObject d && IsInside(d, drop)) return;
            e.Handled = true;
            Touched?.Invoke();
            PasteRequested?.Invoke(slip);
        };
        // Screen readers hear the slip's number before its text.
        AutomationProperties.SetName(row, $"{slip.Number}: {slip.Text}");
        AutomationProperties.SetHelpText(row, "Pastes it where the cursor is");
        return row;
    }

    static bool IsInside(DependencyObject d, DependencyObject container)
    {
        for (DependencyObject? cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, container)) return true;
        return false;
    }

    FrameworkElement Footer()
    {
        var m = Model;
        var foot = new DockPanel { Height = 44, Margin = new Thickness(Inset, 0, Inset / 2, 0), LastChildFill = true };

        var clear = PocketParts.Quiet("Clear", () => { Touched?.Invoke(); ClearRequested?.Invoke(); }, "Let all of them go");
        DockPanel.SetDock(clear, Dock.Right);
        foot.Children.Add(clear);

        // With a single slip, Paste all would do the same as the row, so it only appears for two
        // or more.
        if (m.Count > 1)
        {
            var all = PocketParts.Quiet("Paste all", () => { Touched?.Invoke(); PasteAllRequested?.Invoke(); },
                "All of them where the cursor is, in order");
            DockPanel.SetDock(all, Dock.Right);
            foot.Children.Add(all);
        }

        foot.Children.Add(new TextBlock
        {
            Text = m.Tip ?? m.Hint,
            FontSize = 11,
            Foreground = BarStyle.Brush(BarStyle.Mute),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return foot;
    }

    FrameworkElement RefineBox(string draft, bool focus)
    {
        var box = new TextBox
        {
            Text = draft,
            FontSize = 13,
            Foreground = BarStyle.Brush(BarStyle.Ink),
            CaretBrush = BarStyle.Brush(BarStyle.Ink),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            FocusVisualStyle = null,
        };
        AutomationProperties.SetName(box, "How should Wing change them");
        var placeholder = new TextBlock
        {
            Text = Model.RefinePlaceholder,
            FontSize = 13,
            Foreground = BarStyle.Brush(BarStyle.Prompt),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 0, 0),
            Visibility = draft.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        box.TextChanged += (_, _) =>
        {
            // The model mirrors the box.
            Model.RefineText = box.Text;
            placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                SubmitRefine();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape only asks to close; the box goes away once the model's RefineOpen
                // changes.
                RefineOpenRequested?.Invoke(false);
            }
        };

        var frame = new Grid();
        frame.Children.Add(box);
        frame.Children.Add(placeholder);
        var fieldFrame = new Border
        {
            Child = frame,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = BarStyle.Brush(BarStyle.Surface2),
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 8, 0),
        };

        // "Rewrite" stays dim while the box is empty; it lights the moment there's
        // something worth sending.
        var go = PocketParts.Pill("Rewrite", SubmitRefine, draft.Trim().Length > 0, 36);
        box.TextChanged += (_, _) =>
        {
            bool ready = box.Text.Trim().Length > 0;
            go.IsEnabled = ready;
            // The label colour is set by hand to follow the enabled state.
            if (go.Content is TextBlock t) t.Foreground = ready ? Brushes.White : BarStyle.Brush(BarStyle.Mute);
        };

        var row = new DockPanel { Margin = new Thickness(Inset, 0, Inset, 12), LastChildFill = true };
        DockPanel.SetDock(go, Dock.Right);
        row.Children.Add(go);
        row.Children.Add(fieldFrame);   // fills

        // Kept so the next Render can read its focus, and Model_Changed can focus it.
        _refineBox = box;
        if (focus)
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.CaretIndex = box.Text.Length;
            });
        return row;
    }

    void SubmitRefine()
    {
        // Whitespace-only input raises nothing, so Enter on blanks is ignored.
        var ask = (Model.RefineText ?? "").Trim();
        if (ask.Length == 0) return;
        Touched?.Invoke();
        RefineRequested?.Invoke(ask);
    }
}
