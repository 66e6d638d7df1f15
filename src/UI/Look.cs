/*
 * Holds the shared look for Wing's Avalonia UI: one dark palette, a serif and a sans font, and
 * small factories that build brushes, bitmaps from the app's bundled assets, wrapping text blocks
 * and styled buttons. Other UI code calls these helpers so colours and type stay the same
 * everywhere.
 */
namespace Wing.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

/// <summary>The warm-paper look. Instrument Serif is the voice; Inter does the work.</summary>
public static class Look
{
    // The extension's palette, moved over.
    public static readonly Color Surface = Color.Parse("#1C1C1F");
    public static readonly Color Surface2 = Color.Parse("#2A2A2E");
    public static readonly Color Line = Color.Parse("#3A3A3F");
    public static readonly Color Ink = Color.Parse("#F4F4F5");
    public static readonly Color Ink2 = Color.Parse("#D4D4D8");
    public static readonly Color Mute = Color.Parse("#A1A1AA");
    public static readonly Color Rose = Color.Parse("#E11D48");
    public static readonly Color PaperInk = Color.Parse("#1D1B18");
    public static readonly Color Cream = Color.Parse("#F7F1E3");
    public static readonly Color Pick = Color.Parse("#2F7A55");

    /// <summary>
    /// Serif is loaded from the app's own Assets folder; Sans comes from an Inter font collection
    /// and falls back to sans-serif.
    /// </summary>
    public static readonly FontFamily Serif = new("avares://wing/Assets#Instrument Serif");
    public static readonly FontFamily Sans = new("fonts:Inter#Inter, sans-serif");

    /// <summary>
    /// Each call makes a new brush, so callers never share one brush object.
    /// </summary>
    public static IBrush Brush(Color c) => new SolidColorBrush(c);

    public static Bitmap Asset(string name) =>
        new(global::Avalonia.Platform.AssetLoader.Open(new Uri($"avares://wing/Assets/{name}")));

    /// <summary>
    /// A null font means Sans, and the text always wraps.
    /// </summary>
    public static TextBlock Text(
        string text,
        double size,
        Color color,
        FontWeight weight = FontWeight.Normal,
        FontFamily? font = null) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(color),
            FontWeight = weight,
            FontFamily = font ?? Sans,
            TextWrapping = TextWrapping.Wrap,
        };

    public static Button Button(string label, bool primary = false, Action? click = null)
    {
        // A primary button swaps the colours: light Ink fill with dark Surface text, instead of
        // Surface2 fill with Ink text.
        var b = new Button
        {
            Content = label,
            FontFamily = Sans,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(9),
            Background = Brush(primary ? Ink : Surface2),
            Foreground = Brush(primary ? Surface : Ink),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            MinHeight = 34,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // With no action, the button is returned with no handler, and the caller can attach its
        // own.
        if (click != null)
        {
            b.Click += (_, _) => click();
        }
        return b;
    }
}
