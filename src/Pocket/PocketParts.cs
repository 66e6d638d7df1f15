/*
 * Builds the pocket bar's WPF pieces in code: buttons, a divider, a pulsing placeholder, an
 * empty-state ring, a text block and a drop shadow. The quiet and close buttons reuse the ask
 * bar's templates, while the pill builds its own template with pressed, disabled and focused
 * triggers. Each button's Click simply invokes the action it was given, so callers decide what
 * happens.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Wing.Pointing;

namespace Wing.Pocket;

/// <summary>Controls for the pocket bar, built on resources the ask bar
/// already has.</summary>
internal static class PocketParts
{
    /// <summary>A quiet label button, drawn with the ask bar's quiet
    /// template.</summary>
    public static Button Quiet(string label, Action act, string? tip = null)
    {
        // Fixed 44-pixel height and at least 44 pixels wide, with the label as a semibold
        // TextBlock in BarStyle's Ink2.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = BarStyle.Brush(BarStyle.Ink2),
            },
            MinWidth = 44, Height = 44, Padding = new Thickness(8, 0, 8, 0),
            Cursor = Cursors.Hand, Template = AskBarWindow.QuietTemplate(), ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The content is a TextBlock, so the label is also set as the automation name for screen
        // readers.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>A rose pill button.</summary>
    public static Button Pill(string label, Action act, bool enabled, double height, string? tip = null)
    {
        // A disabled pill gets muted text and an arrow cursor, and the template's disabled trigger
        // swaps its fill.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = enabled ? Brushes.White : BarStyle.Brush(BarStyle.Mute),
            },
            Height = height, Padding = new Thickness(16, 0, 16, 0),
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
            Template = PillTemplate(height), IsEnabled = enabled, ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Lets the tooltip show even while the pill is disabled.
        ToolTipService.SetShowOnDisabled(button, true);
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// The corner radius is half the height, giving fully round ends: a height of 36 gives a radius
    /// of 18.
    /// </summary>
    private static ControlTemplate PillTemplate(double height)
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        bd.SetValue(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Rose));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(height / 2));
        // Template-binds Padding so the button's own padding (16 left and right) reaches the
        // border.
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        // Setters target the border by its name "Bd", since the triggers belong to the template,
        // not to the border.
        var press = new Trigger { Property = Button.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty,
            BarStyle.Brush(Color.FromRgb(190, 18, 60)), "Bd"));
        t.Triggers.Add(press);
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Surface2), "Bd"));
        t.Triggers.Add(off);
        // Keyboard focus adds a 2-pixel white border.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.White, "Bd"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
        t.Triggers.Add(focus);
        return t;
    }

    /// <summary>The title bar's close — same template as the bar's own ×.</summary>
    public static Button Close(Action act, string tip)
    {
        // A 44-pixel square with no content, so "Close" is set as its automation name.
        var button = new Button
        {
            Width = 44, Height = 44, Cursor = Cursors.Hand, ToolTip = tip,
            Template = AskBarWindow.CloseTemplate(), VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, "Close");
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// One device pixel tall; SnapsToDevicePixels keeps the line crisp.
    /// </summary>
    public static Rectangle Hairline() => new()
    {
        Height = 1, Fill = BarStyle.Brush(BarStyle.Line), SnapsToDevicePixels = true,
    };

    /// <summary>A flat grey placeholder bar that gently pulses where the
    /// system allows animation.</summary>
    public static FrameworkElement Shimmer(double width, double height)
    {
        // Left-aligned so the given width holds instead of stretching; the radius is height / 2.4,
        // so 12 tall gives 5.
        var bar = new Border
        {
            Height = height, CornerRadius = new CornerRadius(height / 2.4),
            Background = BarStyle.Brush(BarStyle.Line),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Width = width,
        };
        // When the system turns client-area animation off, the bar stays static.
        if (SystemParameters.ClientAreaAnimation)
        {
            // Opacity runs 1 to 0.55 over 550 ms and back, so one full pulse takes 1.1 seconds.
            Loops.WhileVisible(bar, bar, UIElement.OpacityProperty, () =>
                new DoubleAnimation(1, 0.55, TimeSpan.FromMilliseconds(550))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        }
        return bar;
    }

    /// <summary>An empty pocket's mark — a quiet ring.</summary>
    public static FrameworkElement EmptyMark() => new Ellipse
    {
        Width = 24, Height = 24, Stroke = BarStyle.Brush(BarStyle.Mute),
        StrokeThickness = 1.5, Opacity = 0.7,
    };

    /// <summary>
    /// Text passes through BarStyle.Smart, is set in BarStyle's Voice family, and wraps; italic is
    /// optional.
    /// </summary>
    public static TextBlock Voice(string text, double size, Color color, bool italic = false) => new()
    {
        Text = BarStyle.Smart(text), FontFamily = BarStyle.Voice, FontSize = size,
        Foreground = BarStyle.Brush(color), TextWrapping = TextWrapping.Wrap,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
    };

    /// <summary>
    /// A fixed black shadow: 24 blur, 6 depth, 45% opacity.
    /// </summary>
    public static DropShadowEffect Shadow() => new()
    {
        BlurRadius = 24, ShadowDepth = 6, Opacity = 0.45, Color = Colors.Black,
    };
}
