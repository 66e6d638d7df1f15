using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Wing.Pointing;

/// <summary>The circle-around-every-control beat: one rounded <see cref="PointerWindow"/>
/// per control, badged 1..N. Each circle is its own click-through window.</summary>
public sealed class RingOverlay
{
    /// <summary>One circle: the window, the label it names (move-don't-recreate keys on
    /// both), and whether the step is checked off (hidden, never animates again).</summary>
    private sealed class Ring
    {
        public required PointerWindow Window;
        public required string Label;
        public bool Done;
    }

    private readonly Dictionary<int, Ring> _rings = [];
    private readonly DispatcherTimer _scrollEnd = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private DispatcherTimer? _hideAfter;

    /// <summary>Circles placed from the agent's own screenshot — mapping estimates, so
    /// they are not faded back in when scrolling ends.</summary>
    public HashSet<int> FromScreenshot { get; } = [];

    /// <summary>The circle under the hand right now, if any.</summary>
    private int? _inHand;

    /// <summary>True between wheel ticks and the scroll-end callback.</summary>
    public bool Scrolling { get; private set; }

    /// <summary>Raised once when scrolling ends, so the caller can re-ask the uncertain circles.</summary>
    public event Action? ScrollEnded;

    /// <summary>
    /// Checked-off circles count as showing.
    /// </summary>
    public bool IsShowing => _rings.Count > 0;

    /// <summary>The numbers showing right now.</summary>
    public IEnumerable<int> Numbers => _rings.Keys;

    /// <summary>The current picture's open rings in physical pixels.</summary>
    public IEnumerable<Rect> RingFramesPx => _rings.Values.Where(r => !r.Done).Select(r => r.Window.RingPx);

    /// <summary>The label currently shown for <paramref name="n"/> (null if none).</summary>
    public string? LabelOf(int n) => _rings.TryGetValue(n, out var r) ? r.Label : null;

    public RingOverlay()
    {
        _scrollEnd.Tick += (_, _) =>
        {
            _scrollEnd.Stop();
            // Scrolling is cleared before ScrollEnded runs. Circles a handler moves or places then
            // fade in at once, while screenshot circles stay hidden until re-asked.
            Scrolling = false;
            ScrollEnded?.Invoke();
            foreach (var (n, r) in _rings)
                if (!r.Done && !FromScreenshot.Contains(n)) r.Window.FadeTo(1);
        };
    }

    /// <summary>Swap every circle for the given picture. <paramref name="seconds"/> null
    /// stands until the next picture or a hide.</summary>
    public void Show(IReadOnlyList<(int Number, Rect ControlPx, string Label)> hits, double? seconds)
    {
        // Closes the previous picture, cancels its auto-hide and scroll timers, and clears the
        // hand.
        Hide();
        var fresh = 0; // stagger the entrance: one near-simultaneous burst reads as a bug
        foreach (var (n, px, label) in hits)
        {
            // Number 0 is an unnumbered circle with no badge. StepAt never returns it.
            var w = new PointerWindow(px, n == 0 ? null : n, label);
            _rings[n] = new Ring { Window = w, Label = label };
            w.Show();
            // Each circle fades in, staggered 60ms apart (animations off → all at once).
            var start = SystemParameters.ClientAreaAnimation ? 60 * fresh++ : 0;
            // The first circle has a start of 0, so it still waits one minimal tick. Every circle
            // then takes the same timer path.
            var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, start)) };
            delay.Tick += (_, _) =>
            {
                delay.Stop();
                // A later Show or Move may have replaced or closed this number's circle before the
                // delay fires. Only the window still stored under the number fades in.
                if (_rings.TryGetValue(n, out var r) && r.Window == w) w.FadeTo(1);
            };
            delay.Start();
        }
        if (seconds is { } s)
        {
            _hideAfter = new DispatcherTimer { Interval = TimeSpan.FromSeconds(s) };
            // Each Show makes a fresh timer, and Hide stops the current one.
            _hideAfter.Tick += (_, _) => { _hideAfter?.Stop(); Hide(); };
            _hideAfter.Start();
        }
    }

    /// <summary>Live move, or place circle <paramref name="n"/> directly. Same label at
    /// the same size glides the existing circle there — no close, no reopen.
    /// <paramref name="px"/> null closes the circle.</summary>
    public void Move(int n, Rect? px, string label)
    {
        if (px is { } rect)
        {
            if (_rings.TryGetValue(n, out var r))
            {
                // Gliding needs the same label and a size within a pixel. Otherwise the circle is
                // rebuilt.
                if (r.Label == label && r.Window.SameSize(rect))
                {
                    r.Window.GlideTo(rect);
                    // A circle hidden for the scroll must not blink back while the wheel keeps moving.
                    if (!r.Done && !Scrolling) r.Window.FadeTo(1);
                    return;
                }
                r.Window.Close(); // same number, new control: recreate
            }
            var w = new PointerWindow(rect, n == 0 ? null : n, label);
            // Rose when the hand is on this number or when nothing else is up. When recreating,
            // the old entry is still in the dictionary, and it is not counted.
            w.SetLook(n == _inHand || _rings.Count == (r is null ? 0 : 1) ? PointerWindow.RingLook.InHand
                                                        : PointerWindow.RingLook.Waiting);
            // A checked-off step recreated for a new control stays checked off and hidden. A
            // number seen for the first time has r null, so kept is false.
            var kept = r is { Done: true };
            _rings[n] = new Ring { Window = w, Label = label, Done = kept };
            w.Show();
            if (!kept && !Scrolling) w.FadeTo(1);
            // Only a brand-new number gets the "circled" name. A recreated circle keeps the name
            // its constructor gave it.
            if (r is null) AutomationProperties.SetName(w, $"Step {n} circled: {label}");
        }
        else if (_rings.Remove(n, out var gone))
            gone.Window.FadeTo(0, close: true);
    }

    /// <summary>The circle the hand is standing on: rose ring and halo (when several
    /// circles are up, the others turn to black waiting circles). Pulses once on arrival —
    /// re-reporting the same circle must not re-pulse. Null releases everything.</summary>
    public void Emphasize(int? n)
    {
        // Compared before _inHand is overwritten. Re-reporting the same number therefore does not
        // pulse again.
        var arrived = n != _inHand;
        _inHand = n;
        foreach (var (k, r) in _rings)
        {
            if (r.Done) continue; // a checked-off circle does not change look or pulse
            // A lone circle stays rose even when the hand is on none.
            r.Window.SetLook(k == n || _rings.Count == 1 ? PointerWindow.RingLook.InHand
                                                         : PointerWindow.RingLook.Waiting);
            if (arrived && k == n) r.Window.Pulse();
        }
    }

    /// <summary>Check or clear one step: the circle is hidden while checked off and
    /// fades back in on reopen. It stays where it was circled.</summary>
    public void SetDone(int n, bool done)
    {
        // Unknown numbers are ignored.
        if (!_rings.TryGetValue(n, out var r)) return;
        r.Done = done;
        // close: false keeps the window so reopening can fade it back in.
        r.Window.FadeTo(done ? 0 : 1, close: false); // hidden while crossed off; back in on reopen
    }

    /// <summary>The open numbered circle under <paramref name="px"/>, its ring widened by 6 on each side.</summary>
    public int? StepAt(Point px)
        => _rings.Where(kv => kv.Key > 0 && !kv.Value.Done && Inflate(kv.Value.Window.RingPx, 6).Contains(px))
                 .Select(kv => (int?)kv.Key).FirstOrDefault();

    /// <summary>
    /// Rect is a struct, so only this copy is widened.
    /// </summary>
    private static Rect Inflate(Rect r, double by) { r.Inflate(by, by); return r; }

    /// <summary>The mouse wheel turned: on the first tick every open circle is hidden, and
    /// the scroll-end clock is rearmed so it fires 150ms after the last tick.</summary>
    public void Scrolled()
    {
        if (!IsShowing) return;
        if (!Scrolling)
        {
            Scrolling = true;
            // A checked-off circle is already hidden.
            foreach (var r in _rings.Values)
                if (!r.Done)
                {
                    // An active opacity animation overrides a local value, so it is cleared first.
                    // Without this, Opacity = 0 would not hide a circle that is mid-fade.
                    r.Window.BeginAnimation(UIElement.OpacityProperty, null);
                    r.Window.Opacity = 0;
                }
        }
        // Stop then Start restarts the full 150ms interval.
        _scrollEnd.Stop(); // restart: ends 150ms after the LAST tick, not the first
        _scrollEnd.Start();
    }

    /// <summary>Hide every circle.</summary>
    public void Hide()
    {
        _hideAfter?.Stop();
        _scrollEnd.Stop();
        Scrolling = false;
        _inHand = null;
        // Windows fade, then close themselves. The dictionary forgets them at once.
        foreach (var r in _rings.Values) r.Window.FadeTo(0, close: true);
        _rings.Clear();
        FromScreenshot.Clear();
    }
}

/// <summary>One numbered circle around a control: its own transparent, click-through,
/// topmost tool window that never takes focus, registered with <see cref="ScreenShare"/>.</summary>
public sealed class PointerWindow : Window
{
    public enum RingLook
    {
        /// <summary>The rose ring: the hand is on this circle (or it is the only one).</summary>
        InHand,
        /// <summary>The black circle: waiting while the hand is on another one.</summary>
        Waiting,
    }

    private const double PadDip = 36; // DIPs per side between the ring and the window edge

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    private readonly int? _number;
    private readonly Rectangle _halo;
    private readonly Rectangle _keyline;
    private readonly Rectangle _stroke;
    private readonly Canvas _canvas;
    private FrameworkElement? _badge;
    private RingLook _look;
    private DpiScale _dpi = new(1, 1);
    private Rect _controlPx;   // the control in physical pixels (set by Layout)
    public Rect RingPx { get; private set; }  // the ring in physical pixels
    private Rect _ringDip;     // the circle in DIPs — the badge is re-placed when the look changes
    private double _roomAbove = 100; // screen DIPs above the ring

    public PointerWindow(Rect controlPx, int? number, string label)
    {
        _number = number;
        RingPx = controlPx;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Focusable = false;
        Opacity = 0; // FadeTo brings it in; closing is a fade too
        _canvas = new Canvas();
        var innerRing = new Rectangle { StrokeThickness = 8, RadiusX = 9, RadiusY = 9 };
        var keyline = new Rectangle { Stroke = Brushes.White, StrokeThickness = 5.5, RadiusX = 9, RadiusY = 9 };
        var stroke = new Rectangle { StrokeThickness = 2.5, RadiusX = 9, RadiusY = 9 };
        _halo = innerRing;
        _keyline = keyline;
        _stroke = stroke;
        _canvas.Children.Add(_halo);
        _canvas.Children.Add(_keyline);
        _canvas.Children.Add(_stroke);
        Content = _canvas;
        // Per circle: the accessibility surface names what each overlay window shows.
        AutomationProperties.SetName(this, _number is { } n ? $"Step {n}: {label}" : $"Here: {label}");
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            // Set on the handle before first show: clicks pass through, the window never
            // activates, and it stays out of the taskbar and Alt+Tab.
            var ex = Native.NativeMethods.GetWindowLong(h, GwlExStyle);
            Native.NativeMethods.SetWindowLong(h, GwlExStyle,
                ex | WsExNoActivate | WsExToolWindow | WsExTransparent);
            ScreenShare.Track(this);
            // DPI is known only once the window has a handle. Until then _dpi is 1,1.
            _dpi = VisualTreeHelper.GetDpi(this);
            Layout(controlPx);
        };
        // _look starts at InHand, the enum's default. Without force this call would return early
        // and leave the strokes unset.
        SetLook(RingLook.InHand, force: true);
    }

    /// <summary>True when the control keeps its size within a pixel, so the circle can
    /// glide instead of being recreated.</summary>
    public bool SameSize(Rect controlPx)
        => Math.Abs(controlPx.Width - _controlPx.Width) < 1 && Math.Abs(controlPx.Height - _controlPx.Height) < 1;

    /// <summary>Size to the control: ring = control + 4 DIP each side, kept on screen;
    /// window = ring + <see cref="PadDip"/> each side.</summary>
    private void Layout(Rect controlPx)
    {
        _controlPx = controlPx;
        var scr = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle(
            (int)controlPx.X, (int)controlPx.Y, Math.Max(1, (int)controlPx.Width), Math.Max(1, (int)controlPx.Height))).Bounds;
        var dpiSx = _dpi.DpiScaleX;
        var dpiSy = _dpi.DpiScaleY;
        // Example at scale 1.5: a control at (200,100) sized 80×40 px gives a ring at (129.3,
        // 62.7) sized 61.3×34.7 DIP.
        var ring = new Rect(controlPx.X / dpiSx - 4, controlPx.Y / dpiSy - 4, controlPx.Width / dpiSx + 8, controlPx.Height / dpiSy + 8);
        // The screen inset by one DIP; the ring is nudged inside it.
        var work = new Rect(scr.Left / dpiSx + 1, scr.Top / dpiSy + 1, scr.Width / dpiSx - 2, scr.Height / dpiSy - 2);
        // Only top, left and right are kept on screen. The right check runs last, so it wins when
        // both horizontal checks apply.
        if (ring.Top < work.Top) ring.Y = work.Top;
        if (ring.Left < work.Left) ring.X = work.Left;
        if (ring.Right > work.Right) ring.X = work.Right - ring.Width;
        RingPx = new Rect(ring.X * dpiSx, ring.Y * dpiSy, ring.Width * dpiSx, ring.Height * dpiSy);
        Left = ring.X - PadDip;
        Top = ring.Y - PadDip;
        // 72 = 2 × PadDip.
        Width = ring.Width + 72;  // PadDip each side
        Height = ring.Height + 72;
        foreach (var d in new[] { _halo, _keyline, _stroke })
        {
            var w = d.StrokeThickness;
            // WPF draws a stroke inside the shape's bounds. Growing by w and shifting by w/2
            // centres every stroke on the ring edge.
            d.Width = ring.Width + w;
            d.Height = ring.Height + w;
            // Stroke 8 gives radius 13; stroke 2.5 gives radius 10.25.
            d.RadiusX = d.RadiusY = 9 + w / 2; // ~constant stroke-to-corner distance around the perimeter
            Canvas.SetLeft(d, PadDip - w / 2);
            Canvas.SetTop(d, PadDip - w / 2);
        }
        // Room above is the ring's distance below the screen top, in DIPs.
        PlaceBadge(ring, ring.Top - scr.Top / dpiSy);
    }

    /// <summary>Places the number badge: beside a tiny target, at the bottom-left when the
    /// ring sits right under the top of the screen, otherwise at the top-left corner.</summary>
    private void PlaceBadge(Rect ring, double roomAbove)
    {
        if (_number is not { } num) return;
        if (_badge is not null) _canvas.Children.Remove(_badge);
        _badge = BarStyle.Badge(num, _look == RingLook.InHand ? BarStyle.Look.Filled : BarStyle.Look.Hollow);
        double x, y;
        // Rings under 32 DIP tall get the badge at the side. Under 24 DIP of room above, it moves
        // below the ring.
        if (ring.Height < 32) { x = 6; y = PadDip + ring.Height / 2 - 12; } // tiny target: badge beside it
        else if (roomAbove < 24) { x = 16; y = PadDip + ring.Height - 4; }
        else { x = 16; y = 16; }
        Canvas.SetLeft(_badge, x); Canvas.SetTop(_badge, y);
        _canvas.Children.Add(_badge);
        _ringDip = ring;
        _roomAbove = roomAbove;
    }

    public void SetLook(RingLook look, bool force = false)
    {
        if (!force && look == _look) return;
        _look = look;
        // Rose ring / black waiting circle; an unnumbered circle is always rose.
        var rose = look == RingLook.InHand || _number is null;
        _stroke.Stroke = BarStyle.Brush(rose ? BarStyle.Rose : BarStyle.Black);
        // A waiting black circle keeps no halo.
        _halo.Stroke = rose ? BarStyle.Brush(Color.FromArgb(51, BarStyle.Rose.R, BarStyle.Rose.G, BarStyle.Rose.B))
                            : Brushes.Transparent;
        // The badge is re-placed in the new look at the ring's recorded place.
        if (_ringDip.Width > 0) PlaceBadge(_ringDip, _roomAbove);
    }

    /// <summary>Move the circle smoothly to the new control position (live move). Looks
    /// stay instant; geometry glides.</summary>
    public void GlideTo(Rect controlPx)
    {
        // A move under a pixel on both axes changes nothing.
        if (Math.Abs(controlPx.X - _controlPx.X) < 1 && Math.Abs(controlPx.Y - _controlPx.Y) < 1) return;
        // Read before Layout, which overwrites Left and Top with the destination.
        var fromLeft = Left;
        var fromTop = Top;
        Layout(controlPx); // final geometry lands unanimated; only the window position glides
        if (!SystemParameters.ClientAreaAnimation) return; // 'Animation off': the point just moves
        var a = new CubicEase { EasingMode = EasingMode.EaseOut };
        // FillBehavior.Stop hands Left back to its base value, which Layout already set to the end
        // point. Nothing jumps, and later Layout writes are not masked. The end point is read as
        // that base value: during an earlier glide, Left and Top give the animated value.
        BeginAnimation(LeftProperty, new DoubleAnimation(fromLeft, (double)GetAnimationBaseValue(LeftProperty), TimeSpan.FromMilliseconds(300)) { EasingFunction = a, FillBehavior = FillBehavior.Stop });
        BeginAnimation(TopProperty, new DoubleAnimation(fromTop, (double)GetAnimationBaseValue(TopProperty), TimeSpan.FromMilliseconds(300)) { EasingFunction = a, FillBehavior = FillBehavior.Stop });
    }

    /// <summary>Fade the circle to <paramref name="to"/> over 200ms (1ms with animations
    /// off), closing it afterwards when <paramref name="close"/> is set.</summary>
    public void FadeTo(double to, bool close = false)
    {
        // No From value is given, so the fade starts from the current animated opacity.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 200 : 1));
        if (close) a.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, a);
    }

    /// <summary>One slow pulse of the halo on arrival: its opacity dips to 0.2 and back.</summary>
    public void Pulse()
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        _halo.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, 0.2, TimeSpan.FromMilliseconds(600)) { AutoReverse = true });
    }
}
