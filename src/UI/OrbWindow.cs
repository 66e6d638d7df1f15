namespace Wing.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;

/// <summary>
/// The dot: transparent except for itself, always on top, and walkable.
/// </summary>
public sealed class OrbWindow : Window
{
    const int Size = 62;
    readonly Control _ready;
    readonly Action _click;
    PointerPressedEventArgs? _press;
    Point _at;
    bool _dragged;
    BubbleWindow? _bubble;

    public OrbWindow(
        Action click,
        Action ask,
        Action copy,
        Action call,
        Action account,
        Action quit)
    {
        _click = click;
        Title = "Wing orb";
        Width = Height = Size;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        Background = global::Avalonia.Media.Brushes.Transparent;
        TransparencyLevelHint =
        [
            WindowTransparencyLevel.Transparent,
        ];
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the orb must not take focus from the chat window in front, since that window is
        // the one replies are for.
        ShowActivated = false;

        // The window stays full-size so the rose dot can bleed past the mark; the hit
        // target is the mark alone.
        var picture = new Image
        {
            Source = Look.Asset("orb-256.png"),
            Width = 54,
            Height = 54,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        // Small on purpose: quiet before you ever ask anything.
        var ready = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 13,
            Height = 13,
            Fill = Look.Brush(Look.Rose),
            Stroke = Look.Brush(Look.Ink),
            StrokeThickness = 1.5,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            IsVisible = false,
            IsHitTestVisible = false,
        };
        _ready = ready;

        Content = new Panel { Children = { picture, ready } };

        ToolTip.SetTip(picture, "Replies for the chat in front");
        picture.ContextMenu = new ContextMenu
        {
            ItemsSource = new[]
            {
                Item("Replies", click),
                Item($"Ask ({Wing.Platform.Desktop.GestureName})", ask),
                Item("Copy from this window", copy),
                Item("Start or end a call", call),
                Item("Account and settings", account),
                Item("Quit Wing", quit),
            },
        };

        // The extension's behaviour exactly: press-and-drag moves it, a click opens the
        // panel, and the window keeps no truck with where the mark sits inside it.
        PointerPressed += (_, e) =>
        {
            // Only a left press can become a click or a drag; a right press is left to the context
            // menu.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // The press event itself is kept because BeginMoveDrag has to be handed the press that
            // started it.
            _press = e;
            _at = e.GetPosition(this);
            _dragged = false;
        };
        PointerMoved += (_, e) =>
        {
            if (_press is null || _dragged)
            {
                return;
            }
            Point delta = e.GetPosition(this) - _at;
            // Movement is measured as |dx| + |dy|, so a move of (3, 1) = 4 stays a click and (3,
            // 2) = 5 starts a drag.
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 5)
            {
                return;
            }
            // Set before the drag begins, so later moves during it start no second drag and the
            // release is not taken as a click.
            _dragged = true;
            BeginMoveDrag(_press);
        };
        PointerReleased += (_, e) =>
        {
            // Read before _press is cleared; a release with no recorded press, or after a drag, is
            // never a click.
            bool press = _press is not null && !_dragged;
            _press = null;
            // Only the left button is a click, and only on the way up.
            if (press && e.InitialPressMouseButton == MouseButton.Left)
            {
                click();
            }
        };
        PositionChanged += (_, e) =>
        {
            // Remember where it was put down, so a wake puts it back there.
            Settings settings = Settings.Shared;
            // Saving waits until the window is visible, so placement before Show cannot overwrite
            // the stored spot. Less than a pixel of change is ignored, so nothing is saved on
            // rounding jitter.
            if (IsVisible && (Math.Abs(settings.OrbX - e.Point.X) >= 1 || Math.Abs(settings.OrbY - e.Point.Y) >= 1))
            {
                settings.OrbX = e.Point.X;
                settings.OrbY = e.Point.Y;
                settings.Save();
            }
        };
    }

    /// <summary>Start the Thinking dot and say what we are doing.</summary>
    public void Announce(string line)
    {
        _ready.IsVisible = true;
        ToolTip.SetTip(this, line);
        // One line, at the orb, on the screen the orb is on. The panel is for the conversation.
        var screen = Screens.ScreenFromPoint(Position) ?? Screens.Primary;
        if (screen == null || !IsVisible)
        {
            return;
        }
        // The bubble window is made once and reused for each later line.
        _bubble ??= new BubbleWindow(_click);
        // The orb size is passed in device pixels: 62 at scaling 1.5 gives 93.
        _bubble.Say(
            line,
            Position,
            (int)(Size * screen.Scaling),
            screen.WorkingArea,
            screen.Scaling);
    }

    /// <summary>Put the orb back the way close was holding it: still.</summary>
    public void Settle(string? note = null)
    {
        _ready.IsVisible = false;
        _bubble?.Hide();
        ToolTip.SetTip(this, note ?? "Replies for the chat in front");
    }

    protected override void OnClosed(EventArgs e)
    {
        // The bubble is its own window and would outlive the orb if it were not closed here.
        _bubble?.Close();
        base.OnClosed(e);
    }

    /// <summary>The right edge of the main screen, halfway down, unless a spot was remembered.</summary>
    public void Present()
    {
        Settings settings = Settings.Shared;
        Screen? screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        // When no screen is reported, a 1280×800 area at the origin stands in.
        PixelRect work = screen?.WorkingArea ?? new PixelRect(0, 0, 1280, 800);
        int px = (int)(Size * (screen?.Scaling ?? 1.0));

        // A remembered spot wins, so a wake puts the dot back where it was put down.
        bool remembered = !double.IsNaN(settings.OrbX) && !double.IsNaN(settings.OrbY);
        // Default is 12 px in from the right edge. Vertically it is centred, so with a work area
        // of 0..800 and px 62, y = 400 − 31 = 369.
        int x = remembered ? (int)settings.OrbX : work.Right - px - 12;
        int y = remembered ? (int)settings.OrbY : work.Y + work.Height / 2 - px / 2;
        // Never off the screen, whatever it was last kept against.
        Position = new PixelPoint(
            Math.Clamp(x, work.X, Math.Max(work.X, work.Right - px)),
            Math.Clamp(y, work.Y, Math.Max(work.Y, work.Bottom - px)));
        Show();
        // Shown again after a hide, the window manager no longer keeps it above; lift it again.
        Topmost = false;
        Topmost = true;
    }

    static MenuItem Item(string header, Action act)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => act();
        return item;
    }
}
