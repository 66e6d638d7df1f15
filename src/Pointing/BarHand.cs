using System;
using System.Collections.Generic;
using System.Windows;

namespace Wing.Pointing;

/// <summary>
/// What a drag on the bar does, named by where the pointer lands. Kept apart from the chrome so it can work out on its own: move it where you like and it stays there, grow it out to a hand's width or shrink it back, pull the bottom down to give an answer room. The field or a bare spot on the grabber moves it; a card's size and words are the page's own business and sit outside this.
/// </summary>
public static class BarHand
{
    /// <summary>
    /// A pulled width stays between MinWidth and MaxWidth, except that Width lowers the most to fit
    /// a small screen.
    /// </summary>
    public const double MinWidth = 440, MaxWidth = 840, MinBody = 120;

    /// <summary>How far in from either end counts as the edge, and how much the bottom's moves.</summary>
    public const double Edge = 6, Corner = 16, Slop = 4, Outside = 4;

    /// <summary>The grabber pinned along the top, and the room it has beside it.</summary>
    public const double HandleWidth = 72, HandleHeight = 14, Controls = 108, Margin = 2;

    /// <summary>Where a notch opens: near the top of the display it asks from, not down in the middle of it.</summary>
    public const double DefaultTop = 0.18;

    public static bool Resizes(BarGrip g) => g is BarGrip.Left or BarGrip.Right or BarGrip.Bottom or BarGrip.BottomLeft or BarGrip.BottomRight;
    public static bool PullsLeft(BarGrip g) => g is BarGrip.Left or BarGrip.BottomLeft;
    /// <summary>
    /// Left, Right and both bottom corners; a plain bottom pull leaves the width alone.
    /// </summary>
    public static bool ChangesWidth(BarGrip g) => Resizes(g) && g != BarGrip.Bottom;
    public static bool ChangesHeight(BarGrip g) => g is BarGrip.Bottom or BarGrip.BottomLeft or BarGrip.BottomRight;

    /// <summary>What a pointer at y in a size lands on. The bar alone has no bottom to drag; an open card edges every side, the bottom corners most.</summary>
    public static BarGrip GripAt(Point p, Size size, bool expanded, bool fieldEmpty)
    {
        // A pointer keeps reporting a few points past an edge it entered by, until it stops.
        if (p.X < -Slop || p.Y < -Slop || p.X > size.Width + Slop || p.Y > size.Height + Slop) return BarGrip.None;
        // Distance up from the bottom edge. Just below the frame it goes negative, down to -Slop.
        var bottom = size.Height - p.Y;
        // The corners first, so they still work in the part the plain edges would pull instead.
        if (expanded && bottom < Corner)
        {
            // A corner is 16 square, so on an open card the bottom 16 of each end pulls both ways
            // before the 6-wide side edges are tried.
            if (p.X < Corner) return BarGrip.BottomLeft;
            if (p.X > size.Width - Corner) return BarGrip.BottomRight;
        }
        if (p.X < Edge) return BarGrip.Left;
        if (p.X > size.Width - Edge) return BarGrip.Right;
        // Either bottom, never the two at once.
        if (expanded && bottom < Edge) return BarGrip.Bottom;
        // The little grabber up top is where this is told apart from clicking the pill.
        if (p.Y <= HandleHeight && Math.Abs(p.X - size.Width / 2) <= HandleWidth / 2) return BarGrip.Handle;
        // The empty question line, and the gap between that and the controls.
        if (p.Y <= BarStyle.BarHeight && p.X >= BarStyle.Inset + BarStyle.TextColumn && p.X <= size.Width - Controls)
            return fieldEmpty ? BarGrip.Field : BarGrip.None;
        // Everything else drags the whole bar, the orb and the controls on the right included.
        return BarGrip.Move;
    }

    /// <summary>The width a pull asks for, kept on the screen and between the least it may be and the most: a small display takes the whole width off rather than hang over an edge, one too narrow for even that is left alone, and the least still wins over the room there is.</summary>
    public static double Width(double wanted, Rect screen)
    {
        // The most is the screen less 24, but never under MinWidth: a 700-wide screen gives 676,
        // and a 400-wide one still 440.
        var most = Math.Max(MinWidth, Math.Min(MaxWidth, screen.Width - 24));
        // Rounded so the frame lands on whole units; a wanted 300 becomes 440.
        return Math.Round(Math.Min(Math.Max(wanted, MinWidth), most));
    }

    /// <summary>The edge holds still: opening points the body, so it should not slide open the other way, toward the edge downstairs is anchored by.</summary>
    public static (double left, double width) Pulled(BarGrip grip, Rect start, double dx, Rect screen)
    {
        // A left pull widens as dx goes negative: 600 wide with dx -100 gives 700.
        var width = Width(PullsLeft(grip) ? start.Width - dx : start.Width + dx, screen);
        // Pulling left keeps the right edge: a frame spanning 420 to 1020 that grows to 700 starts
        // at 320.
        return (PullsLeft(grip) ? start.Right - width : start.Left, width);
    }

    /// <summary>Nothing is dropped off the edge of the screen, nor grown past it.</summary>
    public static Rect Kept(double left, double top, double width, double height, Rect screen)
    {
        // Held 2 in from each side. A frame wider than the screen pins to the left margin rather
        // than going past it.
        var l = Math.Min(Math.Max(left, screen.Left + Margin), Math.Max(screen.Left + Margin, screen.Right - width - Margin));
        // Moved up until its bottom sits 2 above the screen's.
        var t = Math.Min(top, screen.Bottom - height - Margin);
        // The top is set after the bottom, so it wins: a frame taller than the screen hangs off
        // the bottom, not the top.
        if (t < screen.Top) t = screen.Top;
        return new Rect(Math.Round(l), Math.Round(t), width, height);
    }

    /// <summary>Where a notch belongs before anyone has moved it: centred across, near the top. A place off another display goes back on this one rather than missing the screen it thinks it is.</summary>
    public static Rect Opening(double placeX, double placeTop, double width, double height, Rect screen)
    {
        // Both fractions must be real and within 0..1. NaN is how an unplaced bar asks for the
        // default.
        var known = !double.IsNaN(placeX) && !double.IsNaN(placeTop)
                    && placeX >= 0 && placeX <= 1 && placeTop >= 0 && placeTop <= 1;
        // placeX is the frame's centre and placeTop its top edge, as Place gives them. Unplaced on
        // 1440 by 860, a 620-wide frame gets left 410 and top 154.8, rounded to 155.
        var x = screen.Left + (known ? placeX : 0.5) * screen.Width;
        var top = screen.Top + (known ? placeTop : DefaultTop) * screen.Height;
        return Kept(x - width / 2, top, width, height, screen);
    }

    /// <summary>Where on the screen a frame sits, as fractions of it, so another display can put it back the same way.</summary>
    public static (double x, double top) Place(Rect frame, Rect screen) => (
        (frame.Left + frame.Width / 2 - screen.Left) / Math.Max(1, screen.Width),
        (frame.Top - screen.Top) / Math.Max(1, screen.Height));

    /// <summary>The behaviour without a window: where each grip is, how a pull widens, how far it can go, and that a notch keeps what it was given and goes back somewhere sensible when it cannot.</summary>
    public static List<string> SelfTest()
    {
        // Holds the names of failed checks; an empty list means every check passed.
        var fails = new List<string>();
        void Check(string name, bool ok) { if (!ok) fails.Add(name); }

        var small = new Size(600, 60);                       // the bar alone
        var big = new Size(600, 340);                        // an answer under it
        Check("the empty question line moves the bar", Grip(300, 30, small, expanded: false, empty: true) == BarGrip.Field);
        Check("typed text keeps its own drag", Grip(300, 30, small, expanded: false, empty: false) == BarGrip.None);
        Check("the orb moves the bar", Grip(36, 30, small, expanded: false, empty: false) == BarGrip.Move);
        Check("the mic still clicks", Grip(530, 30, small, expanded: false) == BarGrip.Move);
        Check("the grabber", Grip(300, 5, small, expanded: false) == BarGrip.Handle);
        Check("left side", Grip(2, 30, small, expanded: false) == BarGrip.Left);
        Check("right side", Grip(598, 30, small, expanded: false) == BarGrip.Right);
        // Not expanded, a pointer 2 above the bottom falls through to the field band instead.
        Check("the bar alone has no bottom to drag", Grip(300, 58, small, expanded: false) == BarGrip.Field);
        Check("the answer moves the bar", Grip(300, 190, big, expanded: true) == BarGrip.Move);
        Check("bottom", Grip(300, 338, big, expanded: true) == BarGrip.Bottom);
        Check("bottom right", Grip(592, 332, big, expanded: true) == BarGrip.BottomRight);
        Check("bottom left", Grip(8, 332, big, expanded: true) == BarGrip.BottomLeft);
        Check("outside is nothing", Grip(700, 30, small, expanded: false) == BarGrip.None);

        var screen = new Rect(0, 0, 1440, 860);
        var frame = new Rect(420, 200, 600, 60);
        var grown = Pulled(BarGrip.Right, frame, 120, screen);
        Check("right pull widens, left edge stays", grown.width == 720 && grown.left == 420);
        var past = Pulled(BarGrip.Left, frame, -100, screen);
        Check("left pull widens, right edge stays", past.width == 700 && past.left + past.width == frame.Right);
        Check("never narrower than the least", Pulled(BarGrip.Right, frame, -900, screen).width == MinWidth);
        Check("never wider than the most", Pulled(BarGrip.Right, frame, +900, screen).width == MaxWidth);
        // On a small screen the most comes down with it: the bar takes the whole width
        // rather than hang over an edge, one too narrow for even that is left where
        // it was, and the least still wins over the room there is.
        Check("a small screen caps the width", Width(MaxWidth, new Rect(0, 0, 700, 500)) == 676);

        var where = Opening(double.NaN, double.NaN, 620, 80, screen);
        Check("Wing's own place is centred, 18 % down", where.Left == (1440 - 620) / 2 && Math.Abs(where.Top - 860 * DefaultTop) < 1);

        var left = new Rect(100, 500, 620, 80);
        var (px, ptop) = Place(left, screen);
        var back = Opening(px, ptop, 620, 80, screen);
        Check("it opens where it was left", Math.Abs(back.Left - left.Left) <= 1 && Math.Abs(back.Top - left.Top) <= 1);
        // Another display keeps the same fraction on its own screen, whatever place its coordinates start from.
        var second = new Rect(2000, 0, 1024, 640);
        // Here the centre lands at 2000 + 0.285 × 1024, about 2292; less 310 gives a left near
        // 1982, which Kept moves in to 2002.
        Check("the same place on another display stays on it", second.Contains(Opening(px, ptop, 620, 80, second)));
        // Dropped off the edge of the display, it comes back whole.
        Check("dropped off the edge it comes back whole", screen.Contains(Kept(-400, 5000, 620, 300, screen)));
        Check("grown past the bottom it moves up", Kept(400, 700, 620, 300, screen).Bottom <= screen.Bottom);

        return fails;
    }

    /// <summary>
    /// The field defaults to empty, the way the bar first opens.
    /// </summary>
    internal static BarGrip Grip(double x, double y, Size s, bool expanded, bool empty = true)
        => GripAt(new Point(x, y), s, expanded, empty);
}
