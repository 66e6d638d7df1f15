using System;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Wing.Pointing;

/// <summary>
/// The one place the bar and the answer card are drawn.
///
/// Every visual that Wing paints on the user's screen lives here: the hand-off badge,
/// the surface colours, the two type families, and the text kit both places speak with.
/// Change a colour or a size here and the bar and the card move together.
///
/// Only what they genuinely share lives here. The answer card's animation and click-through
/// are its own concern; here there is just the words and the badge.
/// </summary>
public static partial class BarStyle
{
    // — the measures ——————————————————————————————————————————

    public const double Inset = 24;
    /// <summary>
    /// Also the font size of the tick in the TickCue badge.
    /// </summary>
    public const double Gutter = 12;
    public const double BadgeSize = 24;
    public const double Width = 600;
    /// <summary>
    /// BarHand treats pointers at or above this height as the bar row when it looks for the field.
    /// </summary>
    public const double BarHeight = 60;
    public const double CardRadius = 24;

    /// <summary>Where the words of the bar start, past the orb.</summary>
    public static double TextColumn => 36;

    // — the surface ———————————————————————————————————————————

    public static readonly Color Surface = Color.FromRgb(0x1C, 0x1C, 0x1F);
    public static readonly Color Surface2 = Color.FromRgb(0x2A, 0x2A, 0x2E);
    public static readonly Color Line = Color.FromRgb(0x3A, 0x3A, 0x3F);
    public static readonly Color Ink = Color.FromRgb(0xF4, 0xF4, 0xF5);
    public static readonly Color Ink2 = Color.FromRgb(0xD4, 0xD4, 0xD8);
    public static readonly Color Mute = Color.FromRgb(0xA1, 0xA1, 0xAA);
    // A question Wing is answering in its words rather than in yours.
    public static readonly Color Prompt = Color.FromRgb(0x8C, 0x8C, 0x96);
    public static readonly Color Rose = Color.FromRgb(0xE1, 0x1D, 0x48);
    public static readonly Color Black = Color.FromRgb(0x0B, 0x0B, 0x0C);

    /// <summary>
    /// Waiting on a busy screen: the badge takes its colours from the screen itself rather than
    /// from the dark card. White and near-black are the two ends of every real screen's own
    /// palette, so the axis decision alone keeps it clear of whatever it sits on, and the
    /// ordinary one is left out: it is light across the whole of the left third, where the page
    /// would put the ring against the page rather than against the badge.
    /// </summary>
    public enum Look { Waiting, WaitingOnScreen, InHand, TickCue, Done }

    // — the two faces —————————————————————————————————————————

    /// <summary>Instrument Serif, bundled in Assets. The voice: the words that are Wing's, not yours.</summary>
    public static readonly FontFamily Voice = new(new Uri("pack://application:,,,/"), "./Assets/#Instrument Serif");

    /// <summary>Segoe UI, the Windows system family. The hand: every control, every label.</summary>
    public static readonly FontFamily Sans = new("Segoe UI");

    // — the badge, both places drawn it the same way ——————————

    public static SolidColorBrush Brush(Color c)
    {
        // A frozen brush can't be changed, so one can be shared by any element on any thread.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>The thin light rim around the surface, brighter at the top.</summary>
    public static Brush Edge()
    {
        // At 90 degrees the gradient runs downward, so the more opaque end is at the top.
        var b = new LinearGradientBrush(Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF), 90);
        b.Freeze();
        return b;
    }

    /// <summary>A mask that fades both ends of a line out.</summary>
    public static Brush Ends()
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        b.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        // Opaque from 12 % to 88 %, so each end fades over its outer 12 %.
        b.GradientStops.Add(new GradientStop(Colors.Black, 0.12));
        b.GradientStops.Add(new GradientStop(Colors.Black, 0.88));
        b.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        b.Freeze();
        return b;
    }

    /// <summary>The drifting colour band, twice as wide as what it paints so it can slide; left unfrozen for that.</summary>
    public static Brush Aurora()
    {
        // Two runs of the same five colours, ending on the first again. The eleven stops sit a
        // tenth apart, so the first half of the gradient, one painted width, holds a whole cycle,
        // and sliding by that width loops without a seam.
        int[] stops = { 0xF9A8D4, 0xC4B5FD, 0x93C5FD, 0x6EE7B7, 0xFDE68A, 0xF9A8D4, 0xC4B5FD, 0x93C5FD, 0x6EE7B7, 0xFDE68A, 0xF9A8D4 };
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(2, 0) };
        for (var i = 0; i < stops.Length; i++)
            b.GradientStops.Add(new GradientStop(Color.FromRgb((byte)(stops[i] >> 16), (byte)(stops[i] >> 8), (byte)stops[i]), (double)i / (stops.Length - 1)));
        // Offsets of a relative transform are fractions of the painted box. The brush stays
        // unfrozen so an animation can drive X.
        b.RelativeTransform = new TranslateTransform();
        return b;
    }

    internal static TextBlock Tick(Color c, double size, double opacity = 1) => new()
    {
        Text = "✓", FontFamily = Sans, FontSize = size, FontWeight = FontWeights.Bold,
        Foreground = Brush(c), Opacity = opacity,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// One drawing of the hand-off mark, for one place. The expander's hand does not leave
    /// the expander (it was drawn honest, and six levels huge, the one time it moved), so
    /// the answer card copies this instead of borrowing it.
    /// </summary>
    public static FrameworkElement Badge(int number, Look look)
    {
        // Nudged up one unit so the digit sits centred in the ring.
        TextBlock Digit(Color c) => new()
        {
            Text = number.ToString(), FontFamily = Sans, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Brush(c), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0)
        };

        var g = new Grid { Width = BadgeSize, Height = BadgeSize };
        // Reports the badge as offscreen to UI Automation.
        AutomationProperties.SetIsOffscreenBehavior(g, IsOffscreenBehavior.Offscreen);
        // A value outside the enum leaves an empty square.
        switch (look)
        {
            case Look.Waiting:
                g.Children.Add(new Ellipse { Fill = Brush(Surface), Stroke = Brush(Ink), StrokeThickness = 1.5 });
                g.Children.Add(Digit(Ink));
                break;
            case Look.WaitingOnScreen:
                g.Children.Add(new Ellipse { Fill = Brushes.White, Stroke = Brush(Black), StrokeThickness = 1.5 });
                g.Children.Add(Digit(Black));
                break;
            case Look.InHand:
                g.Children.Add(new Ellipse { Fill = Brushes.White });
                // Inset 1.5 inside the white disc, leaving a white rim as wide as the other looks'
                // strokes.
                g.Children.Add(new Ellipse { Fill = Brush(Rose), Margin = new Thickness(1.5) });
                g.Children.Add(Digit(Colors.White));
                break;
            case Look.TickCue:
                g.Children.Add(new Ellipse { Stroke = Brush(Ink2), StrokeThickness = 1.5 });
                // Gutter (12) doubles as the tick's size here, drawn at 0.7 opacity.
                g.Children.Add(Tick(Ink2, Gutter, 0.7));
                break;
            case Look.Done:
                // Done is the bare tick, with no ring.
                g.Children.Add(Tick(Mute, 14));
                break;
        }
        return g;
    }
}
