using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Wing.Api;

/// <summary>What Free, Pro and Max include. Shared by Settings, the paywall and the tray menu.</summary>
public sealed record PlanOffer(
    string Key,
    string Name,
    string Promise,
    string BestFor,
    bool Popular,
    IReadOnlyList<PlanItem> Includes);

/// <summary>
/// Any plan string other than "pro" or "max", including null, is named Free. Paid maps anything but
/// "max" to "pro".
/// </summary>
public static class Plans
{
    /// <summary>Display names shown in the UI.</summary>
    public static string Name(string plan) => (plan ?? "").ToLowerInvariant() switch
    {
        "max" => "Wing Max",
        "pro" => "Wing Pro",
        _ => "Free",
    };

    /// <summary>Whether a mode is cut off on this plan. Social, Inbox and Group need Pro.</summary>
    public static bool ModeLocked(string plan, string mode) =>
        mode is "social" or "inbox" or "group" && (plan ?? "free").ToLowerInvariant() == "free";

    /// <summary>The plan you would land on once you pay.</summary>
    public static string Paid(string plan) => (plan ?? "").ToLowerInvariant() == "max" ? "max" : "pro";

    /// <summary>
    /// Yearly is ten times monthly, which is where "2 months free" comes from: $20 x 10 = $200,
    /// $100 x 10 = $1,000. Keep these three tables and YearlySaving in step by hand.
    /// </summary>
    public static readonly Dictionary<string, string> MonthlyPrice = new()
    { ["free"] = "$0", ["pro"] = "$20", ["max"] = "$100" };
    /// <summary>
    /// There is no "free" key. Lookups go through Paid, which never returns "free".
    /// </summary>
    public static readonly Dictionary<string, string> YearlyPrice = new() { ["pro"] = "$200", ["max"] = "$1,000" };
    /// <summary>
    /// Yearly divided by 12, rounded to cents: 200 / 12 = 16.67, 1000 / 12 = 83.33.
    /// </summary>
    public static readonly Dictionary<string, string> YearlyPerMonth = new()
    { ["pro"] = "$16.67 a month", ["max"] = "$83.33 a month" };

    public const string YearlySaving = "2 months free";

    /// <summary>The price the user pays on the plan, for the Settings row.</summary>
    public static string Price(string plan, string interval) => interval == "year"
        ? (YearlyPrice[Paid(plan)] + " a year")
        : (MonthlyPrice[Paid(plan)] + " a month");

    /// <summary>The big figure, on its own.</summary>
    public static string BigPrice(string plan, string interval) => plan == "free"
        ? MonthlyPrice[plan]
        : (interval == "year" ? YearlyPrice[Paid(plan)] : MonthlyPrice[Paid(plan)]);

    /// <summary>
    /// Only the exact lowercase "free" gets the no-card line. Any other value is priced as a paid
    /// plan.
    /// </summary>
    public static string Per(string plan, string interval) => plan == "free"
        ? "No card needed"
        : (interval == "year" ? "per year, billed yearly" : "per month, billed monthly");

    public static readonly IReadOnlyList<PlanOffer> All = new[]
    {
        new PlanOffer("free", "Free", "See what the fuss is about.", "Best for trying it out.", false, new[]
        {
            new PlanItem("15 messages with Wing in total", "Each read of a chat, or each question you ask, is one message."),
            new PlanItem("Dating, chat and any page", null),
            new PlanItem("Reads Wing does on its own never count", null),
        }),
        new PlanOffer("pro", "Pro", "Talk as much as you want.", "Best for everyday use.", true, new[]
        {
            new PlanItem("Unlimited talk with Wing", null),
            new PlanItem("Unlimited voice: talk to Wing out loud", null),
            new PlanItem("150 reads a month", "A read is Wing reading the chat and writing five replies."),
            new PlanItem("Every mode: social, inbox, groups", null),
        }),
        new PlanOffer("max", "Max", "All the help you need.", "Best for power users.", false, new[]
        {
            new PlanItem("Unlimited talk with Wing", null),
            new PlanItem("Unlimited voice", null),
            new PlanItem("1,000 reads a month", null),
            new PlanItem("Call mode on the Mac", null),
            new PlanItem("The orb watches your inbox on its own", null),
        }),
    };

    /// <summary>"Get Pro for $20 a month", from wherever you are.</summary>
    public static string UpgradeLabel(string plan) =>
        $"Get {(Paid(plan) == "max" ? "Max" : "Pro")} for {Price(plan, "month")}";

    /// <summary>
    /// Goes through Paid, so on Free this shows Pro's yearly price: "$200 a year, 2 months free".
    /// </summary>
    public static string YearlyLabel(string plan) =>
        Price(plan, "year") + ", 2 months free";

    /// <summary>
    /// Only an exact yyyy-MM-dd parses. Null or any other shape gives null. The month name is
    /// always English because of the invariant culture.
    /// </summary>
    public static string? ResetDay(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM d", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Null for the website or an unknown store. The AlreadySubscribed body drops null parts.
    /// </summary>
    public static string? StoreHint(string? store) => store switch
    {
        "app_store" => "Manage it in the App Store: on iPhone, Settings > your name > Subscriptions.",
        "google_play" => "Manage it in Google Play: Play Store > your profile > Payments and subscriptions.",
        _ => null,
    };

    /// <summary>
    /// Any store not listed, including null, reads as the Wing website.
    /// </summary>
    public static string StoreName(string? store) => store switch
    {
        "app_store" => "the App Store",
        "google_play" => "Google Play",
        _ => "the Wing website",
    };
}

/// <summary>Turns what a read sees into the name you say back. "whatsapp" -> "WhatsApp".</summary>
public static class AppNames
{
    /// <summary>
    /// Unknown slugs only get their first letter raised: "myphone" -&gt; "Myphone". An empty slug
    /// reads "another app".
    /// </summary>
    public static string Label(string slug) => slug.ToLowerInvariant() switch
    {
        "sms" => "Messages",
        "whatsapp" => "WhatsApp",
        "telegram" => "Telegram",
        "instagram" => "Instagram",
        "snapchat" => "Snapchat",
        "tinder" => "Tinder",
        "hinge" => "Hinge",
        "bumble" => "Bumble",
        "okcupid" => "OkCupid",
        "grindr" => "Grindr",
        "badoo" => "Badoo",
        "feeld" => "Feeld",
        "raya" => "Raya",
        "cmb" => "Coffee Meets Bagel",
        "messenger" => "Messenger",
        "signal" => "Signal",
        _ => slug.Length > 0 ? char.ToUpper(slug[0]) + slug[1..] : "another app",
    };

    /// <summary>The other app a chat might turn up on: messages -> sms, "my phone" -> "myphone".</summary>
    public static string? Slug(string? hint)
    {
        // Lowered and trimmed so matching below ignores case and surrounding spaces.
        var h = (hint ?? "").Trim().ToLowerInvariant();
        if (h.Length == 0)
        {
            return null;
        }
        // Substring match, first hit wins, so "WhatsApp Web" gives whatsapp. Apps not listed here
        // fall through to the letters-only slug below, which Label may still map, e.g. "Signal" ->
        // "signal".
        foreach (var (word, slug) in new[]
        {
            ("imessage", "sms"), ("messages", "sms"),
            ("whatsapp", "whatsapp"), ("telegram", "telegram"), ("instagram", "instagram"),
            ("snapchat", "snapchat"), ("tinder", "tinder"), ("hinge", "hinge"),
            ("bumble", "bumble"), ("okcupid", "okcupid"),
        })
        {
            if (h.Contains(word))
            {
                return slug;
            }
        }
        // Spaces and punctuation are dropped. A hint made only of them gives null.
        var plain = new string(h.Where(char.IsLetterOrDigit).ToArray());
        return plain.Length > 0 ? plain : null;
    }
}

/// <summary>One person to ask about: the matched person, the app she was linked from, and the app the new chat is in.</summary>
public sealed record LinkPrompt(string MatchId, string Name, string FromApp, string App, string AppKey)
{
    /// <summary>Names are optional on a member profile, so say "person" instead of an empty name.</summary>
    public string Question => $"Same {(Name.Length == 0 ? "person" : Name)} from {AppNames.Label(FromApp)}?";

    /// <summary>
    /// Asks only when the match was linked from an app and the new chat is in a different one:
    /// another app on her profile, or else the app the hint names.
    /// </summary>
    public static LinkPrompt? From(MatchInfo m, string? appHint, string appKey)
    {
        // Trimmed so a whitespace-only LinkedFrom counts as empty and is rejected.
        var from = m?.LinkedFrom?.Trim();
        if (m == null || string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(from))
        {
            return null;
        }
        // The last app on her profile that differs from the linked one. If there is none, or Apps
        // is null, the app named by the hint is used.
        var other = m.Apps?.LastOrDefault(a => a != from) ?? AppNames.Slug(appHint);
        // The hint can resolve to the app she was linked from. That is the same chat, not a new
        // one, so nothing is asked.
        if (string.IsNullOrEmpty(other) || other == from)
        {
            return null;
        }
        // A null name becomes empty so Question says "person".
        return new LinkPrompt(m.Id, m.Name ?? "", from, other, appKey);
    }
}

public static class Modes
{
    /// <summary>
    /// Label shows "Auto" for anything outside this list. ModeLocked gates three of these on Free.
    /// </summary>
    public static readonly string[] All = { "dating", "chat", "social", "inbox", "group" };

    /// <summary>Display names, matching the orb menu.</summary>
    public static string Label(string mode) => (mode ?? "").ToLowerInvariant() switch
    {
        "dating" => "Dating",
        "chat" => "Chat",
        "social" => "Social",
        "inbox" => "Inbox",
        "group" => "Group",
        _ => "Auto",
    };
}

public static class Intents
{
    public static readonly (string Key, string Title)[] All =
    {
        ("tonight", "Tonight"),
        ("this_week", "This week"),
        ("take_it_slow", "Slow"),
        ("keep_it_light", "Light"),
    };
}

/// <summary>Why an error happened, so the window can react instead of parsing messages.</summary>
public sealed class WingException : Exception
{
    public WingErrorKind Kind { get; }
    /// <summary>"pro" or "max": the plan that unlocks what they asked for.</summary>
    public string? Needs { get; }
    /// <summary>Why the upgrade is on offer: "free_used" once the 15 messages are gone, "reads_used" when the month's reads are.</summary>
    public string? Reason { get; init; }
    /// <summary>What the server said. Preferred over our canned copy.</summary>
    public string? ServerMessage { get; init; }
    /// <summary>Date the monthly counter returns, YYYY-MM-DD: when a read-capped user is told their reads come back.</summary>
    public string? ResetsOn { get; init; }
    public bool CanAddReads { get; init; }
    public int StatusCode { get; }
    /// <summary>"app_store", "google_play", or null for the website.</summary>
    public string? Store { get; init; }
    /// <summary>The plan you will keep hold of: "pro" or "max".</summary>
    public string? Plan { get; init; }
    /// <summary>The server's machine-readable error code, for example "not_found". The message can change, this does not.</summary>
    public string? ServerError { get; init; }
    /// <summary>The app the click meant, when Wing knows (lets the title say "isn't a chat in X" instead of a generic page line).</summary>
    public string? AppName { get; }

    /// <summary>
    /// status defaults to 0 when there was no HTTP response. 0 is neither 5xx nor 404, so an Http
    /// error with it never counts as server unreachable.
    /// </summary>
    public WingException(WingErrorKind kind, string message, int status = 0, string? needs = null,
        string? appName = null) : base(message)
    {
        Kind = kind;
        StatusCode = status;
        Needs = needs;
        AppName = appName;
    }

    /// <summary>Same error, told to the user about a different app.</summary>
    public WingException WithApp(string? app) =>
        Kind == WingErrorKind.NothingReadable && AppName == null && app != null
            ? new WingException(Kind, Message, StatusCode, Needs, app)
            : this;

    /// <summary>
    /// Case-insensitive substring match, so "Microsoft Teams" and "WhatsApp Beta" both count as
    /// chat apps.
    /// </summary>
    public static bool IsChatApp(string name)
    {
        var n = name.ToLowerInvariant();
        return new[]
        {
            "whatsapp", "messages", "telegram", "signal", "slack", "discord",
            "messenger", "teams", "instagram", "tinder", "bumble", "hinge",
        }.Any(n.Contains);
    }

    /// <summary>
    /// Anything but "max", including null, upgrades to Pro.
    /// </summary>
    public string UpgradePlan => Needs == "max" ? "max" : "pro";

    /// <summary>
    /// Arm order matters. The guarded NothingReadable and Http arms must stay above their unguarded
    /// ones, or the guards are never reached.
    /// </summary>
    public string Title => Kind switch
    {
        // Why the window opens on this matters: "free_used" is the 15 messages, not a mode.
        WingErrorKind.Paywall => Reason == "reads_used"
            ? "This month's reads are used"
            : IsFreeUsed ? "That was your 15th message"
            : Needs == "max" ? "That needs Wing Max" : "That needs Wing Pro",
        WingErrorKind.AutoLimit => "Paused for now",
        WingErrorKind.MonthlyLimit => "This month's reads are used",
        // A page Wing cannot read is not a chat, and not the same as an app going unnoticed.
        WingErrorKind.NothingReadable when AppName is { Length: > 0 } app =>
            IsChatApp(app) ? "No conversation on screen in " + app : app + " isn't a chat",
        WingErrorKind.NothingReadable => "This isn't a chat",
        WingErrorKind.Refused => "Wing can't help with this one",
        WingErrorKind.AlreadySubscribed => "You already have " + Plans.Name(Plan ?? "pro"),
        WingErrorKind.BillingNotConfigured => "Checkout isn't open here yet",
        WingErrorKind.SignedOut => "Sign in to keep going",
        WingErrorKind.ReauthRequired => "Sign in again to continue",
        WingErrorKind.BadUrl => "Server URL looks wrong",
        WingErrorKind.Http when IsServerUnreachable => "Can't reach Wing's server",
        WingErrorKind.Http => "That didn't go through",
        WingErrorKind.Network => "Can't reach Wing",
        WingErrorKind.NoWindow => "No window in front",
        _ => "Something went wrong",
    };

    /// <summary>
    /// ServerMessage wins over the canned copy for Paywall, Refused and AlreadySubscribed. Kinds
    /// with no arm here, such as BadUrl and NoWindow, show Message itself.
    /// </summary>
    public string Body => Kind switch
    {
        WingErrorKind.Paywall =>
            ServerMessage ?? (Reason == "reads_used"
                ? "You've used this month's 150 reads. Wing Max is 1,000 reads a month."
                : IsFreeUsed
                ? "Wing Pro is unlimited talk and voice, plus 150 reads a month."
                : Needs == "max"
                ? "Wing Max adds call mode on the Mac and the orb watching your inbox on its own."
                : "Social, inbox and group modes, plus talking to Wing out loud."),
        WingErrorKind.AutoLimit => "Wing stopped reading on its own for a while. Click the orb whenever you want a reply.",
        WingErrorKind.MonthlyLimit => MonthlyLimitBody(),
        WingErrorKind.NothingReadable => AppName is { Length: > 0 } app && IsChatApp(app)
                ? "Click into the chat in " + app + " so the messages are in view, then tap Ctrl twice. Or paste the chat into Wing."
                : "Open WhatsApp, Telegram, Teams, or a dating site in your browser, then tap Ctrl twice. Or paste the chat into Wing.",
        WingErrorKind.Refused => ServerMessage ?? "Try a different screen.",
        WingErrorKind.AlreadySubscribed => string.Join(" ",
            new[]
            {
                ServerMessage ?? $"You already have {Plans.Name(Plan ?? "pro")} through {Plans.StoreName(Store)}. Change or cancel it there.",
                Plans.StoreHint(Store),
            }.Where(s => s != null)),
        WingErrorKind.BillingNotConfigured => "Wing opens plans.example so you can pick a plan there.",
        WingErrorKind.SignedOut => "You're signed out on this PC. Sign in from Settings, or continue without an account.",
        WingErrorKind.ReauthRequired => "For your safety, this needs a fresh sign-in.",
        WingErrorKind.Network => Message == TooSlow
            ? "Wing took too long to answer. Try again."
            : "You look offline. Try again once you're connected.",
        WingErrorKind.Http when IsServerUnreachable =>
            "Nothing was used. Try again in a minute.",
        WingErrorKind.Http when StatusCode is 400 or 413 =>
            "Wing couldn't take that one. Try with less text.",
        WingErrorKind.Http => "Try again. If it keeps happening, quit and reopen Wing.",
        WingErrorKind.Internal => "Wing couldn't make sense of the answer. Try again.",
        _ => Message,
    };

    /// <summary>
    /// A Paywall error with neither Needs nor Reason set is treated as the free messages being used
    /// up, so a bare paywall gets the "15th message" copy.
    /// </summary>
    private bool IsFreeUsed => Reason == "free_used" || (Needs == null && Reason == null);

    /// <summary>The server's cap message, with the raw reset date made into a day they can plan around.</summary>
    private string MonthlyLimitBody()
    {
        // With no parsable reset date, the server text (or this fallback) is shown unchanged.
        var said = ServerMessage ?? "You've used this month's reads.";
        var day = Plans.ResetDay(ResetsOn);
        if (day == null)
        {
            return said;
        }
        // A raw yyyy-MM-dd in the server text is swapped in place for the month-and-day form. Text
        // that already holds that form is left alone. Only otherwise is a "Reads come back on"
        // sentence added, so the day never appears twice.
        return said.Contains(ResetsOn!, StringComparison.Ordinal)
            ? said.Replace(ResetsOn!, day, StringComparison.Ordinal)
            : said.Contains(day, StringComparison.OrdinalIgnoreCase) ? said : said + " Reads come back on " + day + ".";
    }

    /// <summary>Server down or on its way up: a network failure, or any 5xx or 404 that carries no server error code.</summary>
    public bool IsServerUnreachable =>
        Kind == WingErrorKind.Network ||
        (Kind == WingErrorKind.Http && ServerError == null &&
            (StatusCode >= 500 || StatusCode is 404));

    /// <summary>"That conversation already came out." The orb recaptures and asks again instead of failing.</summary>
    public bool IsNotFound => Kind == WingErrorKind.Http && StatusCode == 404 && ServerError == "not_found";

    public const string KeepsTrying =
        "Nothing was used. Wing keeps trying and picks up by itself when its server is back.";
    /// <summary>
    /// Body tells a timeout from being offline by comparing Message with this text. Wrap sets it
    /// for every TaskCanceledException, including a cancellation that was not a timeout.
    /// </summary>
    private const string TooSlow = "Wing took too long to answer.";

    /// <summary>
    /// An existing WingException passes through untouched, so wrapping twice keeps its Kind and
    /// fields. HttpRequestException keeps its own message, so Body gives it the offline copy.
    /// </summary>
    public static WingException Wrap(Exception e) => e switch
    {
        WingException w => w,
        HttpRequestException h => new WingException(WingErrorKind.Network, h.Message),
        TaskCanceledException => new WingException(WingErrorKind.Network, TooSlow),
        _ => new WingException(WingErrorKind.Internal, e.Message),
    };
}
