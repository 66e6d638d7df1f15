using System.Text.RegularExpressions;
using Avalonia;
using Wing.Reader;
namespace Wing.Pocket;

// What the person can see on the screen, as a list of chunks.
//
// Walks the accessibility tree of a window and returns one string per
// piece of text instead of one long string. The reader's AT-SPI walk
// keeps each leaf with its place on screen; Assemble joins leaves that
// sit in one block and on one line back into chunks.
public static class ScreenPieces
{
    /// <summary>
    /// This caps the list returned by both Assemble and FromText.
    /// </summary>
    public const int MaxPieces = 150;
    public const int MaxNodes = 8000;
    public const int MaxDepth = 64;
    /// <summary>
    /// Wall time for the whole walk, shared across all roots.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(1500);

    // Buttons, menus and the rest are chrome — reading them stops the
    // list feeling like the page. Text INSIDE them still comes through
    // as Text leaves.
    public static readonly HashSet<uint> Skip = new()
    {
        AtSpiRole.PushButton, AtSpiRole.ToggleButton, AtSpiRole.MenuItem,
        AtSpiRole.Menu, AtSpiRole.MenuBar, AtSpiRole.ToolBar,
        AtSpiRole.ComboBox, AtSpiRole.CheckBox, AtSpiRole.RadioButton,
        AtSpiRole.Slider, AtSpiRole.SpinButton, AtSpiRole.ScrollBar,
        AtSpiRole.PageTab, AtSpiRole.TitleBar, AtSpiRole.StatusBar,
        AtSpiRole.ProgressBar, AtSpiRole.PopupMenu, AtSpiRole.Separator,
        AtSpiRole.ToolTip, AtSpiRole.Calendar,
    };

    // A run of these inside a block is one line of prose. Anything else
    // ends the line.
    public static readonly HashSet<uint> Inline = new()
    {
        AtSpiRole.Label, AtSpiRole.Static, AtSpiRole.Link, AtSpiRole.Image,
    };

    // Speaker labels an app puts in front of a message.
    static readonly Regex[] Prefixes =
    {
        new(@"^(?:assistant|user|your|ai|bot|system|model)\s+(?:message|reply|response)\s*[:,]\s*", RegexOptions.IgnoreCase),
        new(@"^(?:you|chatgpt|claude|gemini|copilot|meta ai|assistant)\s+said\s*:\s*", RegexOptions.IgnoreCase),
        new(@"^message from [^:\n]{1,40}:\s*", RegexOptions.IgnoreCase),
    };

    // Whole pieces that are only a control's caption.
    static readonly HashSet<string> ChromeWords = new(StringComparer.Ordinal)
    {
        "copy", "copy response", "copy message", "copy code", "copied",
        "reply", "send", "don't send", "don’t send", "edit", "share", "react",
        "retry", "regenerate", "more", "more options", "hide details",
        "show details", "show more", "see more", "show less", "see less",
        "read more", "like", "dislike", "good response", "bad response",
        "back", "next", "menu", "home", "search", "close", "cancel", "done",
        "ok", "open", "new chat", "new message", "allow", "deny",
        "always allow", "always allow for this recipient", "load more",
        "view more", "translate",
    };

    // Times, dates and delivery receipts next to messages.
    static readonly Regex[] Receipts =
    {
        new(@"^(?:(?:mon|tues|wednes|thurs|fri|satur|sun)day\s+)?\d{1,2}:\d{2}\s*(?:am|pm)?$"),
        new(@"^(?:delivered|read|sent|seen|today|yesterday|now|online|typing\u2026|typing\.\.\.|edited|last seen.*)$"),
        new(@"^\d+\s+(?:new|unread)\s+messages?$"),
        new(@"^(?:mon|tue|wed|thu|fri|sat|sun)[a-z]*,?\s+\d{1,2}\s+[a-z]{3,9}(?:\s+\d{4})?$"),
        new(@"^(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+\d{1,2}(?:,\s+\d{4})?(?:\s+at\s+\d{1,2}:\d{2}\s*(?:am|pm)?)?$"),
        new(@"^\d{1,2}[/.-]\d{1,2}(?:[/.-]\d{2,4})?$"),
    };

    // Joins leaf text back together. Leaves in one block and one visual
    // line join tight; a new block, or a jump to a different line, gets
    // its own piece — two adjacent things do not blur into one chunk.
    public static List<string> Assemble(List<Run> runs, string? title = null)
    {
        var pieces = new List<(string text, bool linksOnly)>();
        var current = "";
        var linksOnly = true;

        void Flush()
        {
            // A piece is link-only only when every run joined into it sat inside a link. The flag
            // starts true again for the next piece.
            var piece = current.Trim();
            if (piece.Length > 0) pieces.Add((piece, linksOnly));
            current = "";
            linksOnly = true;
        }

        Run? prev = null;
        foreach (var run in runs)
        {
            // A whole drafting area is its own chunk, never joined across
            // lines, and resets the join state. Paragraph breaks inside it
            // are the document's own and stay.
            if (run.Area)
            {
                Flush();
                foreach (var para in Paragraphs(run.Text))
                    pieces.Add((para, false));
                // Clearing prev means the next leaf starts a fresh chunk and is never compared
                // against the area's frame.
                prev = null;
                continue;
            }
            var text = Clean(run.Text);
            if (text.Length == 0 || IsChrome(text)) continue;

            // A label ('Name:') starts a new chunk and is not read itself.
            // A label in the middle of a line already started stays inline.
            if (IsLabel(text)
                && (current.Length == 0 || prev == null
                    || (prev.Block != run.Block && !SameLine(prev.Frame, run.Frame))))
            { Flush(); prev = run; continue; }

            if (prev != null)
            {
                bool sameLine = SameLine(prev.Frame, run.Frame);
                // A new block on another line is a new chunk; on the same
                // line pieces join with a space, or tight before
                // punctuation; a new line in the same chunk keeps its break.
                if (prev.Block != run.Block && !sameLine)
                    Flush();
                else if (current.Length > 0)
                    current += sameLine
                        ? (StartsTight(text) || current.EndsWith(' ') ? "" : " ")
                        : "\n";
            }
            current += text;
            if (!run.InLink) linksOnly = false;
            prev = run;
        }
        Flush();

        var windowTitle = (title ?? "").Trim();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var (text, onlyLinks) in pieces)
        {
            // Duplicates are matched case-insensitively. A piece is recorded as seen only after it
            // passes every filter.
            if (text.Length < 3 || seen.Contains(text)) continue;
            // A piece that IS the window title is already announced once.
            if (windowTitle.Length > 0 && text == windowTitle) continue;
            // A short piece that is nothing but links is navigation, not
            // content.
            if (onlyLinks && text.Length < 40 && !text.Contains('\n')) continue;
            // A chunk that ended up as nothing but a label is dropped here.
            if (IsLabel(text)) continue;
            seen.Add(text);
            list.Add(text);
            if (list.Count >= MaxPieces) break;
        }
        return list;
    }

    // One paragraph per string. Blank lines separate paragraphs; where
    // there are none, each line is its own.
    public static List<string> Paragraphs(string text)
    {
        // U+2028 and U+2029 are Unicode line and paragraph separators, and they are treated as
        // newlines.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n')
               .Replace('\u2028', '\n').Replace('\u2029', '\n');
        // A blank line may hold spaces or tabs. When there is no blank line at all, every line
        // becomes its own paragraph.
        var parts = Regex.Split(normalized, @"\n[ \t]*\n");
        return (parts.Length > 1 ? parts : normalized.Split('\n'))
            .Select(p => p.Trim()).Where(p => p.Length > 0 && !IsChrome(p))
            .ToList();
    }

    // Two runs are on one line when the bottom of the first and the top
    // of the second, each moved in by half the shorter run's height
    // (clamped to 8..28), lie within half that height of each other, and
    // the second does not start left of the first.
    public static bool SameLine(Rect a, Rect b)
    {
        // Worked example: a is at top 100 with height 20 and b is at top 102 with height 16. Then
        // h = 16, aBottom = 112, bTop = 110 and the gap is 2 < 8, so they share a line. If b's top
        // is 120 instead, bTop = 128 and the gap is 16, so b starts a new line.
        double h = Math.Max(8, Math.Min(Math.Min(a.Height, b.Height), 28));
        double aBottom = a.Bottom - h / 2;
        double bTop    = b.Top + h / 2;
        double shared  = Math.Abs(aBottom - bTop);
        // The 4-unit slack lets a run that starts slightly left of the previous one still count as
        // the same line.
        return shared < h * 0.5 && b.Left >= a.Left - 4;
    }

    static bool StartsTight(string s) =>
        s.Length > 0 && ".,;:!?)]}’”'\"%".Contains(s[0]);

    // Strip speaker labels the app put in front of each message — the
    // person reads the message, not who wrote it. Conservative on
    // purpose: only at the start, and only a known assistant or app label.
    public static string Clean(string raw)
    {
        // Direction marks (LRM, RLM, LRI, PDI) are formatting characters
        // Trim does not remove; strip them first, then trim.
        string t = raw.Replace("\u200E", "").Replace("\u200F", "").Replace("\u2066", "").Replace("\u2069", "").Trim();

        foreach (var p in Prefixes)
        {
            var m = p.Match(t);
            // Only the first matching prefix is removed, in a single pass.
            if (m.Success) { t = t[m.Length..]; break; }
        }

        // Each line trimmed and stray runs of spaces/tabs collapsed; blank
        // lines between blocks are kept — they keep paragraph structure for
        // screen review. The chunk filters skip them as empty.
        t = string.Join("\n", t.Replace("\r\n", "\n").Split('\n')
                               .Select(l => Regex.Replace(l, @"[ \t]+", " ").Trim()));
        return t.Trim();
    }

    public static bool IsChrome(string s)
    {
        // Receipts patterns have no IgnoreCase, so they rely on this lowering. ChromeWords are
        // matched against the lowered text too.
        var t = s.Trim().ToLowerInvariant();
        if (ChromeWords.Contains(t)) return true;
        // The 40-character cap keeps a long line that happens to match a loose pattern such as
        // "last seen.*" from being dropped.
        if (t.Length <= 40 && Receipts.Any(r => r.IsMatch(t))) return true;
        // Nothing but punctuation or symbols.
        if (Regex.IsMatch(t, @"^[\W_]+$")) return true;
        return false;
    }

    // Speaker names and field labels: ends in a colon, a handful of
    // words, nothing more.
    public static bool IsLabel(string s) =>
        s.Length <= 24 && !s.Contains('\n') && Regex.IsMatch(s, @"^[\p{L}\p{N} ]{1,22}:$");

    // Pieces from a pasted or typed blob, one per line.
    public static List<string> FromText(string text, string? title = null)
    {
        var seen = new HashSet<string>();
        var list = new List<string>();
        // ' / ' separates columns; each side is read as its own line.
        var windowTitle = (title ?? "").Trim();
        foreach (var line in text.Replace(" / ", "\n")
                                 .Replace("\r\n", "\n").Split('\n'))
        {
            var t = Regex.Replace(line, @"[ \t]+", " ").Trim();
            // Lines that only name where they come from are dropped.
            if (Regex.IsMatch(t, @"^(Chat|Page|Post|Email|Inbox|Thread|Document|Window): "))
                continue;
            // A short label in front of a value is cut so the value reads
            // alone.
            var lab = Regex.Match(t, @"^[\p{L} ]{1,24}: ");
            if (lab.Success) t = t[lab.Length..];
            // A line that is, starts or ends with the window title is the
            // title, which is already announced.
            if (t.Length < 4 || seen.Contains(t)) continue;
            if (windowTitle.Length > 0
                && (t == windowTitle || t.StartsWith(windowTitle + " ")
                    || t.EndsWith(" " + windowTitle))) continue;
            if (IsChrome(t)) continue;
            seen.Add(t);
            list.Add(t);
            if (list.Count >= MaxPieces) break;
        }
        return list;
    }

    // One leaf of the screen with its place, the block it belongs to,
    // whether it sits inside a link, and whether it is a whole drafting
    // area.
    public sealed record Run(string Text, Rect Frame, int Block, bool InLink = false, bool Area = false);
}
