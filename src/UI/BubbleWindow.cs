using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Wing.UI;

/// A small window beside the floating orb with the newest reply on it, so the
/// orb tells you something without being clicked. Borderless, pinned, off the
/// taskbar, never takes focus; a click on the line hides it and hands over to
/// the caller.
public sealed class BubbleWindow : Window
{
    private readonly TextBlock _line;
    private DispatcherTimer? _timer;

    public BubbleWindow(Action click)
    {
        _line = Look.Text("", 13, Look.Ink, FontWeight.SemiBold);
        Title = "Wing note";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        // ShowActivated is off so the chat in front keeps keyboard focus while the note appears.
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;

        // NoWrap keeps the reply on one line, and the window widens to fit it.
        _line.TextWrapping = TextWrapping.NoWrap;
        // The margin leaves transparent room around the card for its shadow.
        Content = new Border
        {
            Margin = new Thickness(6),
            Padding = new Thickness(13, 8),
            CornerRadius = new CornerRadius(13),
            Background = Look.Brush(Look.Surface),
            BorderBrush = Look.Brush(Look.Line),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #60000000"),
            Child = _line,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The note hides before the caller's action runs.
        PointerReleased += (_, _) => { Hide(); click(); };
    }

    /// Show the line beside the orb, on whichever side of its screen has room.
    /// Every coordinate is physical pixels — the window is sized in them — and
    /// the size on offer is DIP, so it's paid for in `scale`.
    public void Say(string line, PixelPoint orb, int orbSize, PixelRect screen, double scale)
    {
        _line.Text = line;
        Show();
        void Place()
        {
            // Bounds can still be empty before layout, so a 120×40 DIP minimum is used. For
            // example, 200 DIP at scale 1.5 becomes 300 px.
            int winW = (int)(Math.Max(Bounds.Width, 120) * scale);
            int winH = (int)(Math.Max(Bounds.Height, 40) * scale);
            // An orb centred on the right half of its screen gets the note on its left side.
            bool right = orb.X + orbSize / 2 > screen.X + screen.Width / 2;
            // The note is centred vertically on the orb. For example, a 56 px orb and a 60 px note
            // put the note 2 px above the orb's top.
            Position = new PixelPoint(right ? orb.X - winW : orb.X + orbSize,
                                      orb.Y + (orbSize - winH) / 2);
        }
        Place();                                   // the size it's asked for now
        DispatcherTimer.RunOnce(Place, TimeSpan.FromMilliseconds(250));   // ...then what it measured

        // A new line stops the old timer, so an earlier countdown can't hide it early and it gets
        // the full seven seconds.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // Stopping the timer makes it fire only once.
        _timer.Tick += (_, _) => { _timer?.Stop(); Hide(); };
        _timer.Start();
    }
}
