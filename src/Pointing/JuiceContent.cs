/*
 * Builds the body of the panel shown when reads run out: a header with the title, a line of text
 * and an animated hourglass, then either a row of read-pack tiles or a plan upgrade button with a
 * yearly alternative, chosen by the type of juice.Offer. Each choice is reported through the pick
 * callback as a TopUp value. While juice.Pending is set, the choices are disabled and the pending
 * pack shows a spinner in place of its price. SpriteLoop cuts a PNG asset into square frames,
 * caches them per name, and steps through them on a dispatcher timer. Its static Still flag also
 * governs the spinner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Wing.Pointing;

/// <summary>The out-of-reads panel's body.</summary>
public static class JuiceContent
{
    /// <summary>
    /// Returns a new element tree on every call, and pick runs only on clicks. If juice.Offer is
    /// neither Packs nor Plan, only the header is returned.
    /// </summary>
    public static FrameworkElement Build(Juice juice, Action<TopUp> pick)
    {
        var panel = new StackPanel();

        // Title and sub, the hourglass top-right above them.
        var header = new Grid();
        // The star column takes all spare width, so the Auto column holds the hourglass at its own
        // 72-unit size.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var copy = new StackPanel();
        var title = AskBarWindow.VoiceText(juice.Title, 24, BarStyle.Ink, false);
        // An assertive live setting asks screen readers to announce the title as soon as it
        // appears.
        AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Assertive);
        copy.Children.Add(title);
        var line = AskBarWindow.BodyText(juice.Line, BarStyle.Ink2, 15);
        line.Margin = new Thickness(0, 8, 0, 0);
        copy.Children.Add(line);
        header.Children.Add(copy);

        // A touch right and up of the text block's corner.
        var hourglass = new SpriteLoop("hourglass", 72)
        {
            Margin = new Thickness(16, -6, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(hourglass, 1);
        header.Children.Add(hourglass);
        panel.Children.Add(header);

        // A pending purchase of any kind switches every choice below into its waiting state.
        var waiting = juice.Pending != null;
        switch (juice.Offer)
        {
            case JuiceOffer.Packs packs:
                {
                    var row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
                    // N packs give 2N-1 columns, with 8-unit gaps between equal star columns. For
                    // 3 packs that is star, 8, star, 8, star, and the tiles go in columns 0, 2 and
                    // 4.
                    for (var i = 0; i < ReadPacks.All.Count; i++)
                    {
                        if (i > 0) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    }
                    for (var i = 0; i < ReadPacks.All.Count; i++)
                    {
                        var pack = ReadPacks.All[i];
                        // pack is declared inside the loop, so each click lambda captures its own
                        // item. The tile spins when the pending id equals this pack's Id.
                        var tile = PackTile(pack, juice.Pending == pack.Id, waiting, () => pick(new TopUp.Pack(pack.Id)));
                        Grid.SetColumn(tile, i * 2);
                        row.Children.Add(tile);
                    }
                    panel.Children.Add(row);

                    var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
                    // The Max button is added before the text block because, with LastChildFill,
                    // the last child takes the remaining width.
                    if (packs.MaxLine)
                    {
                        var move = Quiet("Or move to Max", () => pick(new TopUp.MoveToMax()));
                        move.ToolTip = "Wing Max: 1,000 reads a month";
                        // The negative right margin lets the button reach 12 units past the foot's
                        // right edge.
                        move.Margin = new Thickness(8, 0, -12, 0);
                        move.IsEnabled = !waiting;
                        DockPanel.SetDock(move, Dock.Right);
                        foot.Children.Add(move);
                    }
                    foot.Children.Add(new TextBlock
                    {
                        Text = waiting
                            ? "Finish in your browser. Wing asks again when the reads land."
                            : "Checkout opens in your browser. Added reads never run out while you’re a member.",
                        FontSize = 11,
                        Foreground = BarStyle.Brush(BarStyle.Mute),
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    panel.Children.Add(foot);
                    break;
                }

            case JuiceOffer.Plan plan:
                {
                    var row = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                    var upgrade = new Button
                    {
                        Content = new TextBlock
                        {
                            Text = Api.Plans.UpgradeLabel(plan.Name),
                            FontSize = 13,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White,
                        },
                        Height = 44,
                        Padding = new Thickness(20, 0, 20, 0),
                        Cursor = Cursors.Hand,
                        Template = AskBarWindow.PillTemplate(),
                        IsEnabled = !waiting,
                    };
                    // The main button always picks the monthly plan. The quiet button beside it
                    // offers the yearly price and picks "year".
                    upgrade.Click += (_, _) => pick(new TopUp.Plan(plan.Name, "month"));
                    row.Children.Add(upgrade);
                    var year = Quiet("or " + Api.Plans.Price(plan.Name, "year"),
                        () => pick(new TopUp.Plan(plan.Name, "year")));
                    year.Margin = new Thickness(8, 0, 0, 0);
                    year.IsEnabled = !waiting;
                    row.Children.Add(year);
                    panel.Children.Add(row);
                    panel.Children.Add(new TextBlock
                    {
                        Text = waiting
                            ? "Finish in your browser. Wing asks again when you’re back."
                            : "Checkout opens in your browser.",
                        FontSize = 11,
                        Foreground = BarStyle.Brush(BarStyle.Mute),
                        Margin = new Thickness(0, 8, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                    });
                    break;
                }
        }
        return panel;
    }

    /// <summary>
    /// disabled is the row-wide waiting flag, and spinning marks the one pack being waited on.
    /// </summary>
    private static Button PackTile(ReadPacks.Item pack, bool spinning, bool disabled, Action act)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = pack.Label,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = BarStyle.Brush(BarStyle.Ink),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The pack the row is waiting on shows a spinner instead of its price.
        stack.Children.Add(spinning
            ? Spinner()
            : new TextBlock
            {
                Text = pack.Price,
                FontSize = 13,
                Foreground = BarStyle.Brush(BarStyle.Mute),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            });

        var button = new Button
        {
            Content = stack,
            Height = 60,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            Template = TileTemplate(),
            // A spinning tile stays lit while the rest step back.
            IsEnabled = !disabled || spinning,
            Opacity = disabled && !spinning ? 0.5 : 1.0,
            ToolTip = $"Buy {pack.Label} for {pack.Price}",
        };
        AutomationProperties.SetName(button, $"{pack.Label} for {pack.Price}");
        // The spinning tile stays enabled while the row is waiting, so this check is what stops a
        // second pick from it.
        button.Click += (_, _) => { if (!disabled) act(); };
        return button;
    }

    /// <summary>A thin ring turning.</summary>
    private static FrameworkElement Spinner()
    {
        // The dash array is in stroke-thickness units, so each dash is 8 units long with 6-unit
        // gaps, making the turning visible.
        var ring = new Ellipse
        {
            Width = 14,
            Height = 14,
            Stroke = BarStyle.Brush(BarStyle.Ink2),
            StrokeThickness = 2,
            StrokeDashArray = [4, 3],
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // RenderTransformOrigin (0.5, 0.5) makes the rotation pivot on the ring's centre.
        var turn = new System.Windows.Media.RotateTransform();
        ring.RenderTransform = turn;
        // Turns only when the system allows motion and sprites aren't held still.
        if (SystemParameters.ClientAreaAnimation && !SpriteLoop.Still)
            Loops.WhileVisible(ring, turn, System.Windows.Media.RotateTransform.AngleProperty, () =>
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        // The fixed 17-unit holder with a 2-unit top margin matches the price text's top margin.
        var holder = new Grid { Height = 17, Margin = new Thickness(0, 2, 0, 0) };
        holder.Children.Add(ring);
        return holder;
    }

    /// <summary>
    /// A text-style button with at least a 44 by 44 hit area that runs act on click, with no
    /// waiting guard of its own. Callers set IsEnabled.
    /// </summary>
    private static Button Quiet(string label, Action act)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = BarStyle.Brush(BarStyle.Ink2),
            },
            MinWidth = 44,
            Height = 44,
            Padding = new Thickness(12, 0, 12, 0),
            Cursor = Cursors.Hand,
            Template = AskBarWindow.QuietTemplate(),
        };
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// A new template is built on each call. The Border is named Bd so the trigger setters can
    /// target it by name.
    /// </summary>
    private static ControlTemplate TileTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        bd.SetValue(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Surface2));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        bd.AppendChild(content);
        template.VisualTree = bd;

        // Hover needs IsEnabled as well, so disabled tiles do not light up under the mouse.
        var hover = new MultiTrigger();
        hover.Conditions.Add(new System.Windows.Condition(UIElement.IsMouseOverProperty, true));
        hover.Conditions.Add(new System.Windows.Condition(UIElement.IsEnabledProperty, true));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Line), "Bd"));
        template.Triggers.Add(hover);
        // With no BorderThickness set otherwise, the border appears only while the tile has
        // keyboard focus.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, BarStyle.Brush(BarStyle.Rose), "Bd"));
        focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.5), "Bd"));
        template.Triggers.Add(focused);
        return template;
    }
}

/// <summary>A looping sheet of frames, cut row by row from a ten-column grid of square cells.</summary>
public sealed class SpriteLoop : FrameworkElement
{
    /// <summary>
    /// The cell side is the sheet's pixel width divided by this, so a 720-pixel-wide sheet gives
    /// 72-pixel frames.
    /// </summary>
    private const int Columns = 10;
    private const double Fps = 15;
    /// <summary>
    /// A static cache keyed by asset name and shared by every SpriteLoop. It also holds empty
    /// arrays from failed loads, so a broken asset is tried only once.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource[]> Sheets = new();
    private readonly BitmapSource[] _frames;
    /// <summary>
    /// 1 / 15 seconds is about 66.7 ms per frame.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1 / Fps) };
    private int _frame;

    /// <summary>Stop the turning.</summary>
    public static bool Still { get; set; }

    public SpriteLoop(string name, double size)
    {
        Width = Height = size;
        _frames = Load(name);
        // Nearest-neighbour scaling keeps the pixel art crisp when the element size differs from
        // the cell size.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        // Math.Max(1, …) avoids a modulo by zero on an empty sheet. With 10 frames, the index
        // wraps from 9 to 0.
        _timer.Tick += (_, _) => { _frame = (_frame + 1) % Math.Max(1, _frames.Length); InvalidateVisual(); };
        Loaded += (_, _) => Run();
        Unloaded += (_, _) => _timer.Stop();
        // Re-checking on visibility changes stops the timer for hidden sprites and restarts it
        // when they show again.
        IsVisibleChanged += (_, _) => Run();
    }

    // Runs only while loaded, visible, with more than one frame and motion allowed.
    private void Run()
    {
        if (IsLoaded && IsVisible && _frames.Length > 1 && !Still && SystemParameters.ClientAreaAnimation) _timer.Start();
        else _timer.Stop();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        if (_frames.Length == 0) return;
        // The index is clamped as a guard, and each frame is stretched to the element's actual
        // size.
        dc.DrawImage(_frames[Math.Min(_frame, _frames.Length - 1)], new Rect(0, 0, ActualWidth, ActualHeight));
    }

    private static BitmapSource[] Load(string name)
    {
        if (Sheets.TryGetValue(name, out var cached)) return cached;
        var list = new List<BitmapSource>();
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Assets/{name}.png");
            // OnLoad reads the whole file during EndInit, so the image is fully decoded before
            // Freeze.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            // Integer division: an image narrower than 10 pixels gives size 0 and no frames.
            var size = image.PixelWidth / Columns;
            if (size > 0)
            {
                // Math.Round rounds halves to even. With 72-pixel cells, a 108-pixel height gives
                // 1.5, which rounds to 2 rows, and a 180-pixel height gives 2.5, which also rounds
                // to 2.
                var rows = (int)Math.Round((double)image.PixelHeight / size);
                for (var row = 0; row < rows; row++)
                for (var col = 0; col < Columns; col++)
                {
                    // This drops cells that would run past the bottom. With a 108-pixel height,
                    // row 1 needs 144 pixels, so only the 10 frames of row 0 are kept.
                    if ((row + 1) * size > image.PixelHeight) break;
                    var frame = new System.Windows.Media.Imaging.CroppedBitmap(image,
                        new Int32Rect(col * size, row * size, size, size));
                    frame.Freeze();
                    list.Add(frame);
                }
            }
        }
        catch (Exception ex) { Log.Write($"sprite {name}: {ex.Message}"); }
        var frames = list.ToArray();
        Sheets[name] = frames;
        return frames;
    }
}
