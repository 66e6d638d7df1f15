// A stand-in for the Wing server: the answers it writes, each made from what Wing sent.
// The real server writes them with a model; this one works them out from the words it is given.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WingServer;

public static class Answers
{
    /// <summary>The other person's last line in the screen text: who said it and what.</summary>
    public static (string Who, string Said)? TheirLast(string screen)
    {
        foreach (var raw in screen.Split('\n').Reverse())
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("You:", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("Chat:") || line.StartsWith("Page:")) continue;
            var colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon is > 0 and <= 40) return (line[..colon].Trim(), line[(colon + 2)..].Trim());
            if (line.Count(char.IsLetter) >= 2) return ("Them", line);
        }
        return null;
    }

    static readonly HashSet<string> Small = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "or", "but", "to", "of", "in", "on", "for", "at", "is", "are", "was", "we",
        "you", "i", "it", "this", "that", "still", "my", "your", "me", "be", "do", "so", "with", "time", "good",
    };

    /// <summary>The word the line turns on: its longest word that isn't a small one.</summary>
    public static string Topic(string said)
    {
        var words = Regex.Matches(said, @"[\p{L}\p{N}']+").Select(m => m.Value).Where(w => !Small.Contains(w)).ToList();
        // The longest, and of those the latest: a line usually ends on what it is about.
        return words.Select((w, i) => (w, i)).OrderByDescending(x => x.w.Length).ThenByDescending(x => x.i)
            .Select(x => x.w).FirstOrDefault() ?? "that";
    }

    static string Name(string who) => who is "Them" or "" ? "" : who.Split(' ')[0];

    public static JsonObject Suggest(JsonObject body, Func<string, string, Match> match, string requestId)
    {
        var screen = (string?)body["screen_text"] ?? "";
        var last = TheirLast(screen);
        if (last is not { } l) return new JsonObject { ["error"] = "nothing_readable" };
        var (who, said) = l;
        var name = Name(who);
        var to = name.Length > 0 ? ", " + name : "";
        var topic = Topic(said);
        var asks = said.TrimEnd().EndsWith('?');
        var suggestions = new JsonArray
        {
            Reply("warm", asks ? $"Yes{to}, I'd love that. {Cap(topic)} sounds right to me." : $"That's lovely{to}. Thank you for the {topic}."),
            Reply("funny", asks ? $"Only if {topic} comes with snacks{to}." : $"Careful{to}, I could get used to {topic}."),
            Reply("bold", asks ? $"Yes. {Cap(topic)}, seven o'clock. I'll be there." : $"Then {topic} it is. Tell me when."),
            Reply("sincere", asks ? $"Honestly{to}, {topic} is what I was hoping you'd ask about." : $"I mean it{to}: {topic} made my day."),
            Reply("curious", $"What made you think of {topic}{to}?"),
        };
        // Wing's pick: a straight answer to a question, warmth for anything else.
        var pick = asks ? 2 : 0;
        suggestions[pick]!["pick"] = true;
        var reply = new JsonObject
        {
            ["request_id"] = requestId,
            ["kind"] = "chat",
            ["mode_detected"] = "chat",
            ["read"] = $"{(name.Length > 0 ? name : "They")} {(asks ? "asked" : "said")}: \u201c{said}\u201d",
            ["next_move"] = asks ? $"Answer about {topic}, then ask something back." : $"Pick up on {topic} and keep it going.",
            ["suggestions"] = suggestions,
            ["match"] = Json(match((string?)body["label"] ?? who, (string?)body["app_hint"] ?? "")),
        };
        if (((string?)body["draft"])?.Trim() is { Length: > 0 } draft)
        {
            // The verdict on what the user already typed: short and on topic is ready to send.
            var good = draft.Length <= 160 && (draft.Contains(topic, StringComparison.OrdinalIgnoreCase) || !asks);
            reply["draft_read"] = good ? "Send it. It answers what they said." : $"Not yet. It doesn't answer the part about {topic}.";
            reply["draft_good"] = good;
            reply["writes"] = "draft";
        }
        return reply;
    }

    static JsonObject Reply(string tone, string text) => new() { ["tone"] = tone, ["text"] = text, ["action"] = "say" };

    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public static JsonObject Json(Match m) => new()
    {
        ["id"] = m.Id,
        ["name"] = m.Name,
        ["linked_from"] = m.LinkedFrom,
        ["apps"] = new JsonArray(m.Apps.Select(a => (JsonNode)a).ToArray()),
    };

    /// <summary>An answer to a question about the screen, from the question and what the screen says.</summary>
    public static JsonObject Advice(JsonObject body)
    {
        var question = ((string?)body["question"] ?? "").Trim();
        var screen = (string?)body["screen_text"] ?? "";
        if (question.Length == 0 && screen.Trim().Length == 0) return new JsonObject { ["error"] = "nothing_readable" };
        var last = TheirLast(screen);
        var subject = Topic(question.Length > 0 ? question : screen);
        var recent = body["recent"] as JsonArray;
        var picture = (string?)body["image"];
        var steps = new JsonArray();
        if (last is { } l) steps.Add(new JsonObject { ["text"] = $"Start from what {Who(l.Who)} said last: \u201c{l.Said}\u201d" });
        steps.Add(new JsonObject { ["text"] = $"Keep it to {subject}: one point, in your own words." });
        if (picture is { Length: > 0 })
            steps.Add(new JsonObject { ["text"] = $"Use the picture you attached ({picture.Length * 3 / 4 / 1024} KB) to point at the detail you mean." });
        if (recent is { Count: > 0 })
            steps.Add(new JsonObject { ["text"] = $"Tie it to what you had open before: {string.Join(", ", recent.Select(r => (string?)r?["app"]).Distinct())}." });
        var answer = last is { } t
            ? $"About \u201c{question}\u201d: answer {Who(t.Who)} directly on {Topic(t.Said)}. Say what you think of {subject} and ask one thing back."
            : $"About \u201c{question}\u201d: the screen says little on it, so lead with {subject} and say it plainly.";
        return new JsonObject
        {
            ["answer"] = answer,
            ["steps"] = steps,
            ["say_this"] = last is { } s ? $"On {Topic(s.Said)}: {Cap(subject)} works for me. What do you think?" : $"{Cap(subject)} works for me.",
            ["do_next"] = new JsonArray($"Make that about {subject} shorter", $"What if they don't agree on {subject}?", "Say it more warmly"),
        };
    }

    static string Who(string who) => who is "Them" or "" ? "they" : who;

    /// <summary>Advice after a call, from its transcript's "[me]" and "[them]" lines.</summary>
    public static JsonObject CallAdvice(string transcript)
    {
        var lines = transcript.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var them = lines.Where(l => l.StartsWith("[them]")).Select(l => l[6..].Trim()).ToList();
        var me = lines.Where(l => l.StartsWith("[me]")).Select(l => l[4..].Trim()).ToList();
        var lastThem = them.LastOrDefault() ?? lines.Last();
        var topic = Topic(lastThem);
        return new JsonObject
        {
            ["answer"] = $"The call ended on {topic}. They spoke {them.Count} times and you {me.Count}; follow up on {topic} while it's fresh.",
            ["steps"] = new JsonArray(
                new JsonObject { ["text"] = $"Their last point: \u201c{lastThem}\u201d" },
                new JsonObject { ["text"] = $"Send one line that picks up {topic} today." }),
            ["say_this"] = $"Thanks for the call. I've been thinking about {topic} since.",
            ["do_next"] = new JsonArray($"How do I follow up on {topic}?", "What did I miss?"),
        };
    }
}
