using System.Text.RegularExpressions;
using Avalonia;

namespace Wing.Reader;

/// <summary>
/// Pure text tools for messaging windows — no UIA, no I/O, testable. Chat apps put their own words in the
/// same accessibility values as the messages (timestamps, receipts, buttons), and they do not mark who
/// spoke. So we strip the chrome, attribute by side, and address the sender by the conversation's own title.
/// </summary>
public static class ChatText {
    /// <summary>Words that label the compose box.</summary>
    public static readonly string[] ComposeWords = {
        "compose", "type a message", "type a new message", "message", "imessage",
        "write a message", "send a message", "write something", "say something", "reply",
        "jot something", "text message", "search or start new chat",
    };

    /// <summary>Words that are the app talking about itself, not the conversation.</summary>
    private static readonly string[] ChromeWords = {
        "delivered", "read", "sent", "seen", "today", "yesterday", "typing", "online", "last seen",
        "show conversation details", "record audio", "emoji picker", "share media", "voice message",
        "compose", "notifications silenced", "end-to-end encrypted", "imessage", "message",
        "attach", "emoji", "gif", "sticker", "send", "back", "search", "menu",
        "minimize", "maximize", "close", "restore", "new chat", "status", "channels",
        "communities", "settings", "profile", "calls", "chats",
    };

    private static readonly string[] ChromePhrases = {
        "notifications silenced", "show conversation details", "emoji picker", "share media",
        "record audio", "end-to-end encrypted", "unread messages", "unread message",
    };

    private static readonly Regex Receipt = new(
        @"^(?:(?:delivered|read|seen|sent|today|yesterday),?(?:\s+(?:quietly|just now|today|yesterday|at))*(?:\s+\d{1,2}[:.]\d{2}\s*(?:[ap]\.?m\.?)?)?|seen by [^.!?]{1,40}|last seen\b.{0,40}|(?:.{1,40}\s)?(?:is\s)?typing(?:…|\.\.\.))$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TimeOnly = new(
        @"^(?:(?:mon|tues|wednes|thurs|fri|satur|sun)day\s+)?\d{1,2}:\d{2}\s*(?:am|pm)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SystemLine = new(
        @"^(?:you|they) (?:changed|reacted|sent)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Trailing timestamp on a message value: ", 11:53 AM", ", Yesterday, 11:39 AM", ", May15 at 5:57 PM".
    private static readonly Regex TrailingTime = new(
        @",\s*(?:[A-Za-z]+\d*,?\s*(?:at)?\s*)?(?:Yesterday,\s*)?\d{1,2}:\d{2}\s*(?:AM|PM)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ShortTime = new(
        @"^\d{1,2}:\d{2}\s*(am|pm)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Compose-box captions that can end up in a read transcript.</summary>
    private static readonly string[] ComposePrefixes = {
        "type a message", "type a new message", "imessage", "write a message", "send a message", "message ",
        "text message", "reply", "say something", "write something", "jot something", "aa",
    };

    /// <summary>Short status words that are never a message on their own.</summary>
    private static readonly HashSet<string> StatusWords = new() {
        "delivered", "read", "seen", "sent", "typing…", "typing...", "online", "today", "yesterday",
        "you", "them", "new messages", "unread",
    };

    /// <summary>ZWJ/RLM and friends messaging apps season their text with, plus control characters.</summary>
    public static string CleanMarks(string t)
    {
        if (string.IsNullOrEmpty(t)) return "";
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var c in t)
        {
            switch (c)
            {
                // Zero-width, directional and byte-order marks are dropped wherever they occur.
                case '\u200b' or '\u200c' or '\u200d' or '\u200e' or '\u200f' or '\u202a' or '\u202b'
                    or '\u202c' or '\u202d' or '\u202e' or '\u2066' or '\u2067' or '\u2068' or '\u2069'
                    or '\ufeff': continue;
            }
            // Newline and tab stay because callers split reads on '\n'; '\r' and other controls
            // go.
            if (char.IsControl(c) && c != '\n' && c != '\t') continue;
            sb.Append(c);
        }
        // Trimmed after removal, so a value made only of marks becomes empty.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// One accessibility value as a speaker-labelled line ("You: …", "Name: …" or "Them: …"), with
    /// receipts and timestamps cut off its end.
    /// </summary>
    public static string NormaliseChatLine(string raw)
    {
        // Lowercased once so every prefix test below is case-insensitive while substrings are
        // still cut from the original text.
        var t = CleanMarks(raw);
        var l = t.ToLowerInvariant();
        if (l.StartsWith("your message, ")) return "You: " + StripTrailingMeta(t.Substring("your message, ".Length));
        // Both prefixes are the same length, so one Substring length serves either form.
        if (l.StartsWith("you said, ") || l.StartsWith("you said: ")) return "You: " + StripTrailingMeta(t.Substring("you said, ".Length));
        if (l.StartsWith("message, "))                                            // Messenger chat bubble
        {
            var rest = t.Substring("message, ".Length);
            string body = StripTrailingMeta(rest);
            // Searched in rest, not body, because StripTrailingMeta has already cut ", Received
            // from " off body.
            int at = rest.IndexOf("Received from ", StringComparison.OrdinalIgnoreCase);
            // The name runs from after "Received from " to the next comma; an empty name falls
            // back to "Them".
            if (at >= 0) return (rest.Substring(at + "Received from ".Length).Split(',')[0].Trim() is { Length: > 0 } who ? who : "Them") + ": " + body;
            return "Them: " + body;
        }
        if (l.StartsWith("message from "))                                        // Messenger conversation-list preview
        {
            int comma = t.IndexOf(',');
            // The comma must come after the prefix so the name is non-empty; otherwise the line
            // falls through to the "said" pattern.
            if (comma > "message from ".Length)
                return t.Substring("message from ".Length, comma - "message from ".Length).Trim() + ": " + StripTrailingMeta(t.Substring(comma + 1).Trim());
        }
        // "X said, blah" or "X said: blah". A speaker's name is a handful of words without commas or colons.
        var m = Regex.Match(t, @"^([^,:]{1,40}) said[,:] (.+)$", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.Trim() + ": " + StripTrailingMeta(m.Groups[2].Value);
        return t;
    }

    /// <summary>Cut delivery receipts and a trailing timestamp off a bubble, leaving its words.</summary>
    static string StripTrailingMeta(string t)
    {
        var s = t;
        // Each cut searches what is left, so the result ends at the earliest marker present,
        // whichever comes first in the list. A marker that ends in a letter ends a word there
        // too: ", Read" is a receipt, ", ready" is not.
        foreach (var marker in new[] { ", Sent to ", ", Received from ", ", Received in ", ", Delivered", ", Read", ", Seen" })
        {
            var m = Regex.Match(s, Regex.Escape(marker) + (char.IsLetter(marker[^1]) ? @"\b" : ""), RegexOptions.IgnoreCase);
            if (m.Success) s = s.Substring(0, m.Index);
        }
        // Runs after the marker cuts, so a time before a receipt also goes: "hi, 11:53 AM,
        // Delivered" gives "hi".
        s = TrailingTime.Replace(s, "");
        return s.Trim();
    }

    public static bool IsChrome(string t)
    {
        var l = t.Trim().ToLowerInvariant();
        // Also treats empty and whitespace-only text as chrome.
        if (l.Length <= 2) return true;                       // timestamp fragments and avatar initials
        foreach (var w in ChromeWords) if (l == w) return true;
        // A phrase counts whole, or at the start or end of the text on a word boundary.
        foreach (var p in ChromePhrases) if (l == p || l.StartsWith(p + " ") || l.EndsWith(" " + p)) return true;
        if (Receipt.IsMatch(l) || TimeOnly.IsMatch(l) || SystemLine.IsMatch(l)) return true;
        return false;
    }

    public static bool LooksLikeCompose(TextItem item)
    {
        var l = item.Text.ToLowerInvariant();
        // StartsWith, so "message" also matches longer captions. Only items wider than 120
        // qualify.
        return item.Frame.Width > 120 && ComposeWords.Any(w => l.StartsWith(w));
    }

    /// <summary>
    /// Drop a sidebar (such as a chat list) that the window reads into the same tree as the conversation.
    /// The compose box marks the conversation's left edge; items whose centre lies left of it are cut, unless
    /// nothing wide sits there or the edge is already close to the window's left side.
    /// </summary>
    public static List<TextItem> ConversationPane(List<TextItem> items, Rect windowFrame, Rect composeRect)
    {
        var edge = composeRect;
        if (edge.IsEmpty)
        {
            // No compose rect given: use the lowest item that looks like a compose box.
            var anchors = items.Where(LooksLikeCompose).ToList();
            if (anchors.Count == 0) return items;                        // nothing to scope by — pass through
            // The lowest match is taken, since the compose box sits under the conversation.
            edge = anchors.OrderByDescending(c => c.MidY).First().Frame;
        }
        // 24 px of slack so items aligned with the compose box's left edge are kept.
        double leftEdge = edge.Left - 24;
        // Cut only if some item wider than 80 ends wholly left of the edge.
        if (!items.Any(i => i.Frame.Right < leftEdge && i.Frame.Width > 80)) return items; // no left column → nothing to cut
        // An edge within 60 px of the window's left side leaves no room for a sidebar.
        if (!windowFrame.IsEmpty && leftEdge <= windowFrame.Left + 60) return items;       // conversation already starts at the window's edge
        // Items are kept by their centre, so one straddling the edge survives if most of it is
        // right of the edge.
        return items.Where(i => i.MidX >= leftEdge).ToList();
    }

    /// <summary>
    /// Accessibility text does not say who sent a bubble, so attribute by position: a bubble on the right
    /// half above the compose box is yours, anything else is theirs. An explicit "You:" from a native reader wins.
    /// </summary>
    public static List<TextItem> LabelBySide(List<TextItem> items, string windowTitle, Rect composeRect)
    {
        // A single "You: " anywhere means the list is already attributed, and it is returned
        // unchanged.
        if (items.Any(i => i.Text.StartsWith("You: "))) return items;
        var c = composeRect;
        if (c.IsEmpty) { var box = items.FirstOrDefault(LooksLikeCompose); if (box.Frame.IsEmpty) return items; c = box.Frame; }
        // Min and Max below throw on an empty sequence.
        if (items.Count == 0) return items;
        // The middle of the items' horizontal span separates the two sides.
        double center = (items.Min(i => i.Frame.Left) + items.Max(i => i.Frame.Right)) / 2;
        string them = ConversationName(items, windowTitle) ?? "Them";
        var labelled = new List<TextItem>(items.Count);
        foreach (var it in items)
        {
            // Left as they are: items at or below the compose box, chrome, items 30 px wide or
            // narrower, and text already labelled with a short speaker before ": ".
            if (it.MidY >= c.Top || IsChrome(it.Text) || it.Frame.Width <= 30 || (it.Text.Contains(": ") && it.Text.Split(": ")[0].Length <= 24)) { labelled.Add(it); continue; }
            // With centre 500, a bubble from 490 to 560 is yours and one from 100 to 520 is
            // theirs.
            bool mine = it.Frame.Left > center - 20 && it.Frame.Right > center + 40;       // intentional overlap at center
            labelled.Add(new TextItem { Text = (mine ? "You: " : $"{them}: ") + it.Text, Frame = it.Frame });
        }
        return labelled;
    }

    /// <summary>
    /// The name of the person in the conversation: the topmost short, non-chrome header line if it is only a
    /// few words, otherwise the window title's first part unless the title is just the app's name.
    /// </summary>
    public static string ConversationName(List<TextItem> items, string windowTitle)
    {
        // Header candidates are short single-line items, topmost first.
        var header = items.Where(i => i.Frame.Height < 40 && i.Text.Length <= 40 && !IsChrome(i.Text)).OrderBy(i => i.Frame.Top).ToList();
        if (header.Count > 0)   // conversation header at the top of the pane
        {
            var top = header[0].Text;
            // At most four words; " has " and " - " suffixes are cut, so "Ann has joined" gives
            // "Ann".
            if (top.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4)
                return top.Split(" has ")[0].Split(" - ")[0].Trim();
        }
        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            var t = windowTitle.Trim();
            var lower = t.ToLowerInvariant();
            string[] apps = { "whatsapp", "telegram", "signal", "slack", "discord", "messenger", "microsoft teams", "teams" };
            // Only an exact app name is rejected; "Ann - WhatsApp" gives "Ann".
            if (!apps.Contains(lower)) return t.Split(" - ")[0].Trim();  // a bare app name is not a conversation
        }
        return null;
    }

    /// <summary>Group items into rows by vertical position, join each row left to right and drop repeated rows.</summary>
    public static string Assemble(List<TextItem> items)
    {
        var ordered = items.OrderBy(i => i.MidY).ToList();
        var rows = new List<List<TextItem>>();
        foreach (var item in ordered)
        {
            if (rows.Count > 0)
            {
                var first = rows[^1][0];
                // Tolerance is 60% of the taller item, measured against the row's first item.
                // Heights 20 and 30 give 18 px.
                double tol = Math.Max(first.Frame.Height, item.Frame.Height) * 0.6;
                if (Math.Abs(first.MidY - item.MidY) < tol) { rows[^1].Add(item); continue; }
            }
            rows.Add(new List<TextItem> { item });
        }
        var seen = new HashSet<string>();
        var sb = new System.Text.StringBuilder();
        foreach (var row in rows)
        {
            // Two spaces keep side-by-side items apart in the joined row.
            var line = string.Join("  ", row.OrderBy(i => i.Frame.Left).Select(i => i.Text));
            // Only exact repeats are dropped; the first occurrence keeps its place.
            if (seen.Add(line)) sb.Append(line).Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>An empty conversation keeps its chrome — the title and short lines, but no messages.</summary>
    public static bool IsEmptyConversation(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).ToList();
        // Only reads that begin with a "Chat: " title line are judged.
        if (lines.Count == 0 || !lines[0].StartsWith("Chat: ", StringComparison.Ordinal)) return false;
        // 6 is the length of "Chat: ".
        var title = lines[0][6..].ToLowerInvariant();
        foreach (var l in lines.Skip(1).Where(l => l.Length > 0))
        {
            // A labelled turn is someone's words, whichever side it came from.
            int colon = l.IndexOf(": ", StringComparison.Ordinal);
            // A speaker label of at most 40 characters followed by text counts as a message.
            if (colon > 0 && colon <= 40 && l.Length > colon + 2) return false;
            if (l.ToLowerInvariant() == title) continue;
            if (IsChrome(l)) continue;
            // Four or more words that are not chrome count as a message.
            if (l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 4) return false;
        }
        return true;
    }

    /// <summary>
    /// The waiting message of a conversation, for "what do they want": the lowest line that is not yours
    /// and not compose captions, status words or a lone time.
    /// </summary>
    public static string TheirLastLine(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).ToArray();
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var l = lines[i];
            if (l.Length == 0) continue;
            var lower = l.ToLowerInvariant();
            // Case-insensitive, so "YOU:" lines are skipped too.
            if (lower.StartsWith("you:")) continue;
            // Lines without readable content and compose captions are not messages.
            if (l.Count(char.IsLetterOrDigit) < 2) continue;
            // A caption plus up to three characters is still a caption: "type a message..." is
            // skipped.
            if (ComposePrefixes.Any(p => lower == p || (lower.StartsWith(p) && lower.Length <= p.Length + 3))) continue;
            // Short UI clutter only — status words and a lone time; real short messages stay.
            if (l.Length < 25 && StatusWords.Contains(lower.Trim('.', ',', '!', '?', ':'))) continue;
            if (l.Length < 12 && ShortTime.IsMatch(lower)) continue;
            return l;
        }
        return null;
    }

    /// <summary>Coalescing key for a feed: conversation + first line that is not yours.</summary>
    public static string ConversationKey(string text, string title) =>
        title + "|" + (text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.ToLowerInvariant().StartsWith("you:")) ?? "");

    /// <summary>"Name: body" → (Name, body); "Them: body" → (null, body); unlabelled → (null, line).</summary>
    public static (string Who, string Body)? Quote(string theirLine)
    {
        var l = theirLine?.Trim();
        if (string.IsNullOrEmpty(l)) return null;
        // Splits at the first colon, so "Ann: at 5:30" keeps "at 5:30" as the body.
        int i = l.IndexOf(':');
        if (i > 0)
        {
            var who = l.Substring(0, i).Trim();
            var body = l.Substring(i + 1).Trim();
            // A speaker is at most 24 characters and three words; "11:53 AM" fails on the digit
            // and comes back whole.
            if (who.Length > 0 && who.Length <= 24 && who.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3 && body.Length > 0
                && who.ToLowerInvariant() != "them"   // a bare unknown speaker has no recoverable name
                && !who.Any(char.IsDigit))            // a time is not a name
                return (who, body);
            if (who.ToLowerInvariant() == "them" && body.Length > 0)
                return (null, body);
        }
        // Unlabelled or unrecognised lines come back whole, trimmed, with no speaker.
        return (null, l);
    }

    /// <summary>Non-blank rows of a read.</summary>
    public static int LineCount(string text) =>
        text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Count(l => l.Trim().Length > 0);
}
