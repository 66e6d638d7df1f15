using System.Text.RegularExpressions;
using System.Windows.Media;
using Wing.Card;

namespace Wing.Pocket;

/// One thing kept in the pocket: a block of text, or a set of files.
public sealed class PocketSlip : Notifier
{
    public Guid Id { get; }
    /// <summary>
    /// A new slip gets a fresh Id; the other constructor keeps a given one.
    /// </summary>
    public PocketSlip() : this(Guid.NewGuid()) { }

    private string _text = "";

    public List<string> Files { get; init; } = new();

    /// <summary>
    /// Stamped in UTC when the slip is constructed.
    /// </summary>
    public DateTime At { get; } = DateTime.UtcNow;

    public PocketSlip(Guid id) { Id = id; }

    /// <summary>
    /// Display is derived from Text, so a change to Text also announces Display.
    /// </summary>
    public string Text { get => _text; set { if (Set(ref _text, value)) Raise(nameof(Display)); } }

    /// <summary>
    /// Any file makes this a file slip, and Display then shows Text unchanged.
    /// </summary>
    public bool IsText => Files.Count == 0;

    public string? From { get; init; }

    /// Set once something is done with the slip.
    public Api.UsedPick? Reply { get; set; }

    /// A preview image for the slip, or null.
    public ImageSource? Thumb { get; init; }
    public bool HasThumb => Thumb != null;

    /// The slip's position in the pocket; 1 is the one "next" means.
    private int _number;
    /// <summary>
    /// IsNext, and Meta that shows it, follow Number, so they are announced when Number changes.
    /// </summary>
    public int Number { get => _number; set { if (Set(ref _number, value)) { Raise(nameof(IsNext)); Raise(nameof(Meta)); } } }
    public bool IsNext => Number == 1;

    /// Text with its line breaks collapsed to single spaces, for display.
    /// The raw Text is left as it is.
    public string Display => IsText
        ? Regex.Replace(Text, @"\s*\n+\s*", " ").Trim()
        : Text;

    /// <summary>
    /// Joins the non-empty parts with two spaces: the next slip with 3 files from "Notes" reads
    /// "next  3 files  Notes".
    /// </summary>
    public string Meta => string.Join("  ", new[]
        {
            IsNext ? "next" : "",
            IsText ? "" : Files.Count == 1 ? "file" : $"{Files.Count} files",
            From ?? ""
        }.Where(s => s.Length > 0));
}
