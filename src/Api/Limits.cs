using System.Text.Json.Serialization;

namespace Wing.Api;

public static class Limits
{
    /// <summary>
    /// Measured in UTF-16 chars, not bytes.
    /// </summary>
    public const int ScreenText = 40_000;

    /// <summary>
    /// The text trimmed back to <paramref name="max"/> from the newest end
    /// when longer, cut at a line boundary when one is close so no speaker's
    /// text is left half a word long.
    /// </summary>
    public static string NewestEnd(string text, int max = ScreenText)
    {
        if (text.Length <= max)
        {
            return text;
        }
        // For example, a 50,000-char text with max 40,000 gives start 10,000. If a newline sits at
        // 10,500, 500 is under min(2000, 20000), so start moves to 10,501 and 39,499 chars are
        // kept.
        var start = text.Length - max;
        // Searching from start-1: a newline right at 9,999 gives line - start = -1, keeping start
        // unchanged at a clean line start.
        var line = text.IndexOf('\n', start - 1); // a newline just before the cut counts as a boundary
        if (line >= 0 && line - start < Math.Min(2000, max / 2))
        {
            start = line + 1;
        }
        else if (char.IsLowSurrogate(text[start])) // never leave half a pair
        {
            start++;
        }
        return text[start..];
    }
}

/// <summary>One row of recent screen context.</summary>
public sealed class RecentScreen
{
    [JsonPropertyName("app")]
    public string App { get; set; } = "";

    [JsonPropertyName("where")]
    public string? Where { get; set; }

    [JsonPropertyName("who")]
    public string? Who { get; set; }

    [JsonPropertyName("asked")]
    public string? Asked { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("ago")]
    public string Ago { get; set; } = "";
}
