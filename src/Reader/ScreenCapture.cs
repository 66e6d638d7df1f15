using Avalonia;

namespace Wing.Reader;

/// <summary>
/// What one read of a window gave: its text as the reader's rules assembled it, and a browser's
/// page address when it has one.
/// </summary>
public sealed record ScreenCapture(string Text, string? Url);

/// <summary>One piece of text on the screen and where it sits.</summary>
public struct TextItem
{
    public string Text { get; set; }
    public Rect Frame { get; set; }
    public double MidX => Frame.X + Frame.Width / 2;
    public double MidY => Frame.Y + Frame.Height / 2;
}

/// <summary>What the reader's rules ask of a rect that WPF's Rect answered itself.</summary>
public static class RectExtensions
{
    extension(Rect r)
    {
        /// <summary>No area: a rect never given, such as a window with no compose box's, is default.</summary>
        public bool IsEmpty => r.Width <= 0 || r.Height <= 0;
    }
}
