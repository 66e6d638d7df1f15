using System.Collections.Generic;
using System.Linq;
using Wing.Api;
using Wing.Reader;

namespace Wing.Context;

/// <summary>
/// What Wing has already read, kept for Wing Ask only.
///
/// Each screen Wing reads leaves a short entry behind; Ask attaches the last few of them
/// under the question, each one small, each one with how long ago it was read.
///
/// Entries are fresh for ten minutes and kept for thirty. An older entry still goes when
/// it names someone on the screen being read now, or when the user asked about it; those
/// go whole, while other entries are shortened.
/// </summary>
public sealed class ContextTrail
{
    /// <summary>Most recent screens kept.</summary>
    public const int Keep = 12;

    /// <summary>Most recent screens pasted under the question.</summary>
    public const int Send = 4;

    /// <summary>
    /// An earlier screen's own words. Deliberately smaller than a whole screen: the
    /// current screen is enough to answer, and an earlier one only adds what it said.
    /// </summary>
    public const int GistCharacters = 900;

    /// <summary>Off-topic screens are trimmed harder.</summary>
    public const int UnrelatedCharacters = 400;

    /// <summary>How long an entry is sent whatever its words.</summary>
    public static readonly System.TimeSpan FreshWindow = System.TimeSpan.FromMinutes(10);

    /// <summary>How long before an entry stops being eligible at all</summary>
    public static readonly System.TimeSpan MaxAge = System.TimeSpan.FromMinutes(30);

    readonly System.Func<System.DateTime> _now;
    readonly List<Entry> _entries = new();

    /// <summary>DateTime.UtcNow, or a test's clock.</summary>
    public ContextTrail(System.Func<System.DateTime>? now = null) => _now = now ?? (() => System.DateTime.UtcNow);

    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Records one screen as the newest entry, replacing an earlier entry with the same
    /// key, and returns that key.
    /// </summary>
    public string Note(string appKey, string appName, string text, string title, string page)
    {
        // The key is the app, who the screen is with, and the page; the title stands in
        // for the page when no one could be named.
        var who = Who(text, title, Ambient.AmbientPolicy.IsBrowser(appKey));
        // Example: app "mail", no one named, no page, title "Inbox" gives "mail||Inbox". Once a
        // page is known, the title is left out of the key.
        var key = $"{appKey}|{who ?? ""}|{page ?? (who is null ? title ?? "" : "")}";

        // Keep whatever was asked about it before Wing moved away, so a later screen of
        // the same chat can still show what the user was doing with it
        var asked = _entries.FirstOrDefault(e => e.Key == key)?.Asked;

        // Removing the old entry and inserting at the front keeps the list newest first. Prune and
        // Recent both rely on that order.
        _entries.RemoveAll(e => e.Key == key);
        var gist = Gist(text);
        _entries.Insert(0, new Entry(_now(), key, appName, page, who, gist, asked));

        Prune();
        return key;
    }

    /// <summary>
    /// What the person asked about that screen, once they have asked.
    /// </summary>
    public void NoteAsked(string? words, string? key)
    {
        if (key is null) return;

        var i = _entries.FindIndex(e => e.Key == key);
        var asked = (words ?? "").Trim();
        // A null or unknown key, or blank words, changes nothing. An earlier question is never
        // cleared.
        if (i < 0 || asked.Length == 0) return;

        // Asking resets At, so the thirty minutes count from the question. The entry keeps its
        // place in the list, so Keep still drops entries by when they were read.
        _entries[i] = _entries[i] with { Asked = asked.Length > 300 ? asked[..300] : asked, At = _now() };
    }

    /// <summary>
    /// Which trail entries Wing Ask sends: fresh entries, and older ones that name someone
    /// on the current screen or were asked about, newest first, at most <see cref="Send"/>.
    /// </summary>
    public List<RecentScreen> Recent(string excludingKey, string? screen = null)
    {
        // Prune first, so nothing older than MaxAge is considered.
        Prune();

        var now = _now();
        // What is on screen now, as the names in it.
        var names = screen is null ? new HashSet<string>() : Names(screen);
        var result = new List<RecentScreen>();

        foreach (var entry in _entries)
        {
            // The screen being asked about is left out, so it is not sent twice.
            if (entry.Key == excludingKey) continue;

            var age = now - entry.At;

            // An entry that shares a name with the current screen, or that was asked about,
            // goes at any age; anything else only while it is fresh.
            var related = names.Count > 0 && Names(entry.Text, entry.Who, entry.Where).Overlaps(names);
            var pinned = entry.Asked is not null;
            // Pruning has already removed entries over thirty minutes. What is left here is
            // anything under ten minutes, plus related or asked-about entries up to thirty.
            if (age >= FreshWindow && !related && !pinned) continue;

            // Related or asked-about entries go whole; the rest are trimmed to their end, the
            // newest of what they said.
            var gist = related || pinned || entry.Text.Length <= UnrelatedCharacters
                ? entry.Text : entry.Text[^UnrelatedCharacters..];

            result.Add(new RecentScreen
            {
                App = entry.App,
                Ago = Ago(age),
                Where = entry.Where,
                Who = entry.Who,
                Text = gist,
                Asked = entry.Asked
            });

            // The list is newest first, so these are the newest eligible entries.
            if (result.Count >= Send) break;
        }

        return result;
    }

    /// <summary>
    /// Who is on a screen, as lower-case words. Used to judge whether two screens are
    /// about the same people.
    ///
    /// Three sources:
    /// <list type="bullet">
    /// <item><description>names in the text itself: @handles, and capitalised words that
    /// don't open a sentence, less a list of common words;</description></item>
    /// <item><description>the words of who the screen is with;</description></item>
    /// <item><description>the first part of where it was read, for a web app.</description></item>
    /// </list>
    /// </summary>
    public static HashSet<string> Names(string text, string? who = null, string? where = null)
    {
        var found = InlineNames(text);

        // Every word of three letters or more of who the screen is with, the first part of
        // where it was read, and the domain stem of each address.
        foreach (var word in (who ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            if (word.Length >= 3) found.Add(word.ToLowerInvariant());

        if (where is not null)
        {
            // Example: "docs.site.org/a" gives "docs".
            var place = where.Split('/')[0].Split('.')[0];
            if (place.Length >= 3) found.Add(place.ToLowerInvariant());
        }

        // This copies the set first, because adding to a HashSet while enumerating it throws.
        foreach (var word in found.Where(w => w.Contains('@')).ToList())
        {
            var stem = word.Split('@')[^1].Split('.')[0];
            if (stem.Length >= 3) found.Add(stem.ToLowerInvariant());
        }

        return found;
    }

    /// <summary>@handles and capitalised words that don't open a sentence.</summary>
    static HashSet<string> InlineNames(string text)
    {
        var found = new HashSet<string>();
        // The first word of the text counts as opening a sentence.
        var startsLine = true;
        foreach (var raw in text.Split(new[] { ' ', '\n', '\t', ',', ':', '(', ')', '<', '>', '"' },
                                       System.StringSplitOptions.RemoveEmptyEntries))
        {
            var word = raw.Trim('.', '!', '?', ';', '\'', '[', ']');
            var wasStart = startsLine;
            // Only a trailing . ! or ? marks the next word as a sentence opener; a line break
            // alone does not. This is read from the untrimmed word and updated before the length
            // check, so "Hi." still counts.
            startsLine = raw.Length > 0 && ".!?".Contains(raw[^1]);

            if (word.Length < 3) continue;

            // @handles are the most distinctive name UIA gives
            if (word.Contains('@')) { found.Add(word.ToLowerInvariant()); continue; }

            // A capitalised word mid-sentence is a name
            if (wasStart || !char.IsUpper(word[0])) continue;
            // Words with digits, hyphens or inner apostrophes are not taken as names.
            if (!word[1..].All(char.IsLetter)) continue;

            var lower = word.ToLowerInvariant();
            if (!CommonWords.Contains(lower)) found.Add(lower);
        }
        return found;
    }

    /// <summary>Capitalised words that don't name anyone.</summary>
    static readonly HashSet<string> CommonWords = new(new[]
    {
        "you", "chat", "page", "post", "the", "hey", "thanks", "thank", "today",
        "yesterday", "tomorrow", "monday", "tuesday", "wednesday", "thursday",
        "friday", "saturday", "sunday", "january", "february", "march", "april",
        "may", "june", "july", "august", "september", "october", "november",
        "december", "and", "but", "for", "with", "this", "that", "what", "when",
        "where", "how", "why", "yes", "okay", "sure", "hello", "good", "great",
        "see", "sent", "delivered", "read", "message", "messages", "new", "search",
        "home", "inbox", "drafts", "send", "reply", "all", "your", "our", "are",
        "was", "were", "not", "can", "will", "just", "also", "here", "there",
        "please", "let", "get", "got", "did", "does", "have", "has",
    });

    public void ForgetAll() => _entries.Clear();

    void Prune()
    {
        var cutoff = _now() - MaxAge;
        _entries.RemoveAll(e => e.At < cutoff);
        // The list is newest first, so this drops the oldest entries beyond Keep.
        if (_entries.Count > Keep) _entries.RemoveRange(Keep, _entries.Count - Keep);
    }

    /// <summary>Who a screen is a conversation with</summary>
    public static string? Who(string text, string? title, bool browser)
    {
        // The readers mark the thread they recognised with "Chat:" in the first lines.
        // Otherwise the window title, unless the app is a browser; both capped at 60.
        foreach (var line in text.Split('\n').Take(3))
            if (line.StartsWith("Chat: ", System.StringComparison.Ordinal))
            {
                // "Chat: " is six characters. Only the first three lines are searched.
                var t = line[6..].Trim();
                // A long "Chat:" name is cut to 60 characters, while a title over 60 is dropped
                // instead.
                return t.Length == 0 ? null : t.Length > 60 ? t[..60] : t;
            }

        if (browser) return null;
        var trimmed = (title ?? "").Trim();
        return trimmed.Length is > 0 and <= 60 ? trimmed : null;
    }

    /// <summary>
    /// What a screen held: its header lines, then its last messages, or its first lines
    /// when it holds fewer than two messages.
    /// </summary>
    public static string Gist(string text)
    {
        var lines = text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Only header lines at the very top count, after blank lines are removed.
        var leading = lines.TakeWhile(l => l.StartsWith("Chat: ") || l.StartsWith("Page: ") || l.StartsWith("Post: ")).ToList();
        var rest = lines.Skip(leading.Count).ToList();

        // Keep the end of the thread: that is what a later message is answering
        var messages = rest.Where(IsMessage).ToList();
        // With ten messages, only the last eight are kept, and lines between messages are dropped.
        // With fewer than two messages, the first twelve lines after the header are kept.
        var body = messages.Count >= 2 ? messages.TakeLast(8).ToList() : rest.Take(12).ToList();
        // Over the cap, the oldest of those messages go first, so the newest are what is kept.
        while (messages.Count >= 2 && body.Count > 1 && string.Join("\n", leading.Concat(body)).Length > GistCharacters) body.RemoveAt(0);

        var gist = string.Join("\n", leading.Concat(body));
        // What is still over the cap (the first lines, or one long message) is cut from the end.
        return gist.Length <= GistCharacters ? gist : gist[..GistCharacters];
    }

    /// <summary>Does this line look like a message, "Name: content"?</summary>
    public static bool IsMessage(string line)
    {
        var at = line.IndexOf(':');
        // The colon must fall within the first 40 characters and must not end the line. "Sam: ok"
        // counts; "Note:" does not.
        if (at <= 0 || at > 40 || at + 1 >= line.Length) return false;
        return line[at + 1] == ' ' && !line[..at].Contains("http");
    }

    public static string Ago(System.TimeSpan since)
    {
        if (since.TotalSeconds < 60) return "just now";
        // Minutes are truncated: 90 seconds is "1 min ago" and 125 minutes is "2 hours ago".
        var minutes = (int)since.TotalMinutes;
        if (minutes < 60) return $"{minutes} min ago";
        var hours = minutes / 60;
        return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
    }

    public sealed record Entry(System.DateTime At, string Key, string App, string? Where, string? Who, string Text, string? Asked);
}
