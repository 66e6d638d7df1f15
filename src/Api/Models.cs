using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wing.Api;

/// <summary>Why a call failed, so the window can react instead of parsing messages.</summary>
public enum WingErrorKind
{
    Http,
    Network,
    Internal,
    BadUrl,
    NoWindow,
    SignedOut,
    ReauthRequired,
    Unauthorized,
    SessionEnded,
    Paywall,
    AutoLimit,
    MonthlyLimit,
    AlreadySubscribed,
    BillingNotConfigured,
    Refused,
    NothingReadable,
}

/// <summary>One line of what a plan includes, with an optional note under it.</summary>
public sealed record PlanItem(string Text, string? Detail);

/// <summary>The time this computer says it is, to the second, with its offset.</summary>
public static class Clock
{
    public static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The person a conversation was matched to on the server.</summary>
public sealed class MatchInfo
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("linked_from")] public string? LinkedFrom { get; set; }
    [JsonPropertyName("apps")] public List<string>? Apps { get; set; }
}

/// <summary>One ask for replies: what Wing read, and where it came from.</summary>
public sealed class SuggestRequest
{
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("screen_text")] public string ScreenText { get; set; } = "";
    [JsonPropertyName("app_hint")] public string AppHint { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("match_id")] public string? MatchId { get; set; }
    [JsonPropertyName("steer")] public string? Steer { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("draft")] public string? Draft { get; set; }
    [JsonPropertyName("selection")] public string? Selection { get; set; }
    [JsonPropertyName("selection_editable")] public bool SelectionEditable { get; set; } = true;
    [JsonPropertyName("intent")] public string? Intent { get; set; }

    /// <summary>The ask as it goes out: the read's words cut from their newest end.</summary>
    public static SuggestRequest From(RequestContext c, string? intent) => new()
    {
        Source = c.Source,
        ScreenText = Limits.NewestEnd(c.ScreenText),
        AppHint = c.AppHint,
        Label = c.Label,
        MatchId = c.MatchId,
        Steer = c.Steer,
        Mode = c.Mode,
        Draft = c.Draft,
        Selection = c.Selection,
        SelectionEditable = c.SelectionEditable,
        Intent = intent,
    };
}

/// <summary>One reply on the card.</summary>
public sealed class Suggestion
{
    [JsonPropertyName("tone")] public string Tone { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("pick")] public bool Pick { get; set; }
    /// <summary>"say" (a line to send), "ask" (a question for Wing), "like" or "skip".</summary>
    [JsonPropertyName("action")] public string Action { get; set; } = "say";
    [JsonPropertyName("why")] public string? Why { get; set; }

    [JsonIgnore] public bool HasText => !string.IsNullOrWhiteSpace(Text);
}

public sealed class SuggestResponse
{
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("mode_detected")] public string? ModeDetected { get; set; }
    [JsonPropertyName("read")] public string? Read { get; set; }
    [JsonPropertyName("next_move")] public string? NextMove { get; set; }
    [JsonPropertyName("draft_read")] public string? DraftRead { get; set; }
    [JsonPropertyName("draft_good")] public bool? DraftGood { get; set; }
    /// <summary>"draft" when the replies are meant to replace what the user already typed.</summary>
    [JsonPropertyName("writes")] public string? Writes { get; set; }
    [JsonPropertyName("match")] public MatchInfo? Match { get; set; }
    [JsonPropertyName("suggestions")] public List<Suggestion> Suggestions { get; set; } = new();

    /// <summary>
    /// An explicit draft_good decides; without one, a verdict that tells the user to send it is
    /// good and anything else is a fix.
    /// </summary>
    public static bool VerdictIsGood(bool? good, string? line) =>
        good ?? (line ?? "").TrimStart().StartsWith("Send it", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One answer's place in the queue.</summary>
public sealed class SuggestStatus
{
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("position")] public int Position { get; set; }
}

public sealed class ChatRequest
{
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("match_id")] public string? MatchId { get; set; }
}

public sealed class ChatResponse
{
    [JsonPropertyName("reply")] public string Reply { get; set; } = "";
}

/// <summary>A question about the screen, with what Wing read and, while one is attached, a picture.</summary>
public sealed class AdviceRequest
{
    [JsonPropertyName("question")] public string Question { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("screen_text")] public string ScreenText { get; set; } = "";
    [JsonPropertyName("app_hint")] public string AppHint { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("match_id")] public string? MatchId { get; set; }
    [JsonPropertyName("recent")] public List<RecentScreen>? Recent { get; set; }
    /// <summary>Base64 JPEG.</summary>
    [JsonPropertyName("image")] public string? Image { get; set; }
    [JsonPropertyName("client_time")] public string ClientTime { get; set; } = Clock.Now();
}

public sealed class AdviceStep
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

public sealed class AdviceResponse
{
    [JsonPropertyName("answer")] public string Answer { get; set; } = "";
    [JsonPropertyName("steps")] public List<AdviceStep>? Steps { get; set; }
    [JsonPropertyName("say_this")] public string? SayThis { get; set; }
    [JsonPropertyName("do_next")] public List<string>? DoNext { get; set; }
}

/// <summary>What the server last said this account has bought.</summary>
public sealed class BillingState
{
    [JsonPropertyName("plan")] public string PlanKey { get; set; } = "free";
    [JsonPropertyName("pack_reads_left")] public int PackReadsLeft { get; set; }
    /// <summary>"stripe", "app_store", "google_play", or null.</summary>
    [JsonPropertyName("billed_by")] public string? BilledBy { get; set; }
    [JsonPropertyName("subscription")] public JsonElement? Subscription { get; set; }
}

/// <summary>The server's view of the signed-in account.</summary>
public sealed class MeResponse
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("identities")] public List<Identity>? Identities { get; set; }

    [JsonIgnore] public bool IsAccount => Kind == "account";

    public sealed class Identity
    {
        [JsonPropertyName("provider")] public string Provider { get; set; } = "";
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}

public sealed class Quota
{
    [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
    [JsonPropertyName("line")] public string Line { get; set; } = "";
}

public sealed class PacksOut
{
    [JsonPropertyName("can_buy")] public bool CanBuy { get; set; }
    [JsonPropertyName("pack_reads_left")] public int PackReadsLeft { get; set; }
}

public sealed class PocketRefineRequest
{
    [JsonPropertyName("instruction")] public string Instruction { get; set; } = "";
    [JsonPropertyName("slips")] public List<string> Slips { get; set; } = new();
}

public sealed class PocketRefineResponse
{
    [JsonPropertyName("slips")] public List<string> Slips { get; set; } = new();
}

public sealed class UrlReply
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}
