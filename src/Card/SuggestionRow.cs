using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Wing.Card;

/// <summary>
/// One row in Wing's suggestion card is either a suggested reply or one of Wing's own
/// moves.
///
/// <see cref="Pick"/> is the row Wing chose.
/// </summary>
public sealed class SuggestionRow : Notifier
{
    bool _selected;
    bool _copied;

    public int Number { get; init; }
    public string Text { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Action { get; init; } = "say";
    public string? Why { get; init; }
    public bool Pick { get; init; }

    /// <summary>The palette slot this row's paper uses, or -1 to take it from the tone.</summary>
    public int PaperSlot { get; set; } = -1;

    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public bool IsAsk => Action == "ask";

    /// <summary>Ask rows and empty rows have nothing to paste</summary>
    public bool CanPaste => HasText && !IsAsk;

    /// <summary>
    /// A row without text shows its reason. Failing that, it shows a line chosen by the action.
    /// </summary>
    public string Display => HasText ? Paper.Display(Text) : Why ?? (Action == "like" ? "React and move on." : "Do not reply right now.");

    /// <summary>Wing's pick has its own paper; the rest take a palette colour by slot or tone</summary>
    public Brush PaperBrush => Pick ? Paper.Pick : new SolidColorBrush(Paper.Palette[PaperSlot >= 0 && PaperSlot < Paper.Palette.Length ? PaperSlot : Paper.Slot(Tone)]);
    public Brush InkBrush => Pick ? Paper.Cream : Paper.Ink;

    public ulong Seed => Paper.Seed(Text, Number - 1);
    public System.Windows.Media.ImageSource? Emoji => Paper.Emoji(Tone);

    /// <summary>What kind of move this is, in one word: the tone when there is one,
    /// otherwise the action.</summary>
    public string Stamp
    {
        get
        {
            var tone = Tone.Trim().ToLowerInvariant();
            if (tone.Length > 0 && tone != "say") return tone;
            // A tone of "say" counts as no tone, so the action stands in.
            return Action == "say" ? "say" : Action == "quote" ? "quote" : Action;
        }
    }

    /// <summary>
    /// React is matched first, so a picked react row still gets 24.
    /// </summary>
    public double TextSize => Action switch
    {
        "react" => 24,
        _ when Pick => 16,
        _ => 14.5
    };

    public bool Copied
    {
        get => _copied;
        set => Set(ref _copied, value);
    }

    /// <summary>The small line below the card's words: Wing's pick, the kind of move,
    /// and the tone, whichever of them there are.</summary>
    public string Meta
    {
        get
        {
            // "say" is the default move and adds no word. Unknown actions show as they are.
            var meta = Action switch
            {
                "say" => "",
                "comment" => "comment",
                "quote" => "quote repost",
                "like" => "like",
                "skip" => "skip",
                "email" => "email",
                "react" => "react",
                _ => Action
            };

            // Empty parts are dropped. Example: a picked "say" row with tone "warm" reads "Wing's
            // pick / warm".
            var parts = new[]
            {
                Pick ? "Wing's pick" : "",
                meta,
                Tone
            }.Where(s => !string.IsNullOrWhiteSpace(s));

            return string.Join(" / ", parts);
        }
    }
}

/// <summary>
/// One line of an open thread: who sent it and what it said.</summary>
public sealed class ThreadLine : Notifier
{
    bool _copied;

    public string Who { get; init; } = "wing";
    public string Text { get; init; } = "";
    public bool IsMe => Who == "me";

    /// <summary>What to say to this message</summary>
    public string? SayThis { get; init; }

    /// <summary>
    /// The user's own lines never offer something to say or next steps.
    /// </summary>
    public bool HasSay => !IsMe && !string.IsNullOrWhiteSpace(SayThis);

    public bool HasNext => !IsMe && Next.Count > 0;

    /// <summary>What the person could say in reply to this one</summary>
    public IReadOnlyList<NextStep> Next { get; init; } = System.Array.Empty<NextStep>();

    /// <summary>Flash "Copied" on this one button, not the whole thread</summary>
    public bool Copied
    {
        get => _copied;
        set => Set(ref _copied, value);
    }
}

/// <summary>
/// One thing the user could say to carry the thread on, and whether it came from advice.
/// </summary>
public sealed record NextStep(string Text, bool FromAdvice);
