/*
 * Init-only data holder: an index, an optional file and image, and text that defaults to empty.
 */
using Avalonia.Media;

namespace Wing.Pocket;

public sealed class PickCandidate
{
    public int Index { get; init; }
    public string? File { get; init; }
    public IImage? Thumb { get; init; }
    public string Text { get; init; } = "";
}
