/*
 * Holds three separate pieces: named self-checks for the app's decoding, policy and text logic, a
 * start-on-login registry entry with a daily update check, and speech input and output wrappers.
 * SmokeLogic.Checks yields each check as a name and a function; a check returns a summary when
 * every Expect holds and throws InvalidOperationException at the first one that does not.
 * Updater.Start runs one check at once and then one a day on a DispatcherTimer, and raises
 * UpdateAvailable on the UI thread. Dictation builds its recognizer on the first Start and reuses
 * it, and StopAsync waits for the engine's completion. Reader replaces any speech still playing
 * each time it speaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using Wing.Ambient;
using Wing.Api;
using Wing.Auth;
using Wing.Reader;

namespace Wing
{
/// <summary>
/// Each check is parameterless, so a runner can call any of them in any order; none depends on
/// state left by another.
/// </summary>
public static class SmokeLogic
{
    // Every smoke check, by name.
    public static IEnumerable<(string Name, Func<string> Run)> Checks()
    {
        // The string paired with each method is its name; entries come out in this order when the
        // sequence is enumerated.
        yield return ("never-read", NeverRead);
        yield return ("claim-link", Claim);
        yield return ("server-unreachable", Unreachable);
        yield return ("gone-person", GonePerson);
        yield return ("paste-trim", PasteTrim);
        yield return ("plan-modes", PlanModes);
        yield return ("pocket-report", PocketReport);
        yield return ("draft-verdict", Verdict);
        yield return ("chat-furniture", Furniture);
        yield return ("chat-sites", ChatSites);
    }

    /// <summary>
    /// The message describes the wrong outcome, so the exception text reads as the failure report
    /// for the check that threw it.
    /// </summary>
    private static void Expect(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    // Decodes an error answer the way WingApi does and returns what it throws.
    private static WingException Error(System.Net.HttpStatusCode status, string body)
    {
        // If Decode returns normally, the status was taken as a success, and the helper throws
        // instead of returning null, so callers can use the result without a null check.
        try { WingApi.Decode<JsonElement>(status, body); }
        catch (WingException error) { return error; }
        throw new InvalidOperationException($"{(int)status} was not an error");
    }

    private static string ChatSites()
    {
        foreach (var url in new[] { "https://x.com/messages", "https://www.instagram.com/direct/inbox/",
                                    "https://web.whatsapp.com/", "https://www.linkedin.com/messaging/" })
            Expect(AmbientPolicy.LooksLikeChatSite("Messages", url), url + " not watched");
        // "netflix.com" and "dropbox.com" both end in "x.com", so a plain suffix or substring test
        // on the host would wrongly flag them as the x.com chat site.
        foreach (var url in new[] { "https://www.netflix.com/browse", "https://www.dropbox.com/home",
                                    "https://shop.example/door-hinges" })
            Expect(!AmbientPolicy.LooksLikeChatSite("Home", url), url + " read as a chat site");
        return "chat sites by whole host and word";
    }

    private static string Furniture()
    {
        // The words a person writes are never window furniture, and what is
        // genuinely chrome still leaves.
        foreach (var said in new[] { "see you today", "I'll be back", "send me the menu",
                                     "did you get my message", "read this when you can",
                                     "sent you the pics", "no, not seen", "can't make it to the new chat" })
            Expect(!ChatText.IsChrome(said), said + " lost its sender");
        // Each list has lines sharing a word with the other: "last seen today at 5:00" against
        // "no, not seen", and "Delivered Quietly" against "see you today". Matching on a single
        // word would therefore fail one of the two lists.
        foreach (var line in new[] { "Delivered", "Read 9:41 PM", "Delivered Quietly", "Today at 18:02",
                                     "Yesterday", "Seen by Alex", "last seen today at 5:00",
                                     "Priya is typing…", "Menu", "Search", "Notifications silenced for Sam", "9:41 PM" })
            Expect(ChatText.IsChrome(line), line + " read as a message");
        return "messages keep their sender; receipts, buttons and dates stay out";
    }

    private static string NeverRead()
    {
        // Password managers, terminals and editors are refused; chat apps and
        // ordinary windows are not.
        var denied = new[] { "1Password", "Bitwarden", "KeePass", "KeePassXC", "Dashlane", "LastPass",
                             "NordPass", "Enpass", "ProtonPass", "keeperpasswordmanager",
                             "WindowsTerminal", "cmd", "powershell", "pwsh", "Code", "devenv" };
        // The handle, process id and title are zero or empty, so only the process name decides the
        // result here.
        foreach (var name in denied)
            Expect(AmbientPolicy.NeverRead(new ForegroundApp(IntPtr.Zero, 0, name, "")), name + " would be read");
        foreach (var name in new[] { "WhatsApp", "chrome", "notepad", "slack" })
            Expect(!AmbientPolicy.NeverRead(new ForegroundApp(IntPtr.Zero, 0, name, "")), name + " is refused");
        Expect(!AmbientPolicy.NeverRead(null), "no app is not a denied app");
        // The count comes from the array, so the summary reads 16 until the list changes.
        return $"{denied.Length} password managers, terminals and editors never read";
    }

    private static string Claim()
    {
        // A wing://claim link's code is read from its fragment or query, and the
        // server's sentence decides what a rejected code shows.
        Expect(ClaimLink.Is(new Uri("wing://claim#code=K7QM-4XP2")), "claim link not recognised");
        Expect(!ClaimLink.Is(new Uri("wing://billing/done")), "billing link taken for a claim");
        Expect(LinkCode("wing://claim#code=K7QM-4XP2") == "K7QM-4XP2", "fragment: " + LinkCode("wing://claim#code=K7QM-4XP2"));
        // The slash before the fragment is allowed, "%20" becomes a space and the letters are
        // upper-cased: "k7qm%204xp2" gives "K7QM 4XP2".
        Expect(LinkCode("wing://claim/#code=k7qm%204xp2") == "K7QM 4XP2", "spaces and case");
        // A code is still read from the query when the link has no fragment.
        Expect(LinkCode("wing://claim?code=K7QM4XP2") == "K7QM4XP2", "query fallback");
        Expect(LinkCode("wing://claim") == null && LinkCode("wing://claim#code=") == null,
               "an empty code went through");
        // A code that is not shaped like one is refused.
        Expect(LinkCode("wing://claim#code=%3Cscript%3E") == null
            && LinkCode("wing://claim#code=" + new string('A', 40)) == null,
               "a crafted code went through");

        // The server's sentence is what the buyer sees — pinned to its own
        // wording, not just to it having the needed words.
        var expired = ClaimLink.Failure(Error(HttpStatusCode.BadRequest,
            "{\"error\":\"code_expired\",\"message\":\"That code has expired. "
            + "Open the page you saw after paying again for a fresh one.\"}"));
        // The title is expected to be the message's first sentence without its full stop, and the
        // body the whole message unchanged.
        Expect(expired.Title == "That code has expired"
            && expired.Body == "That code has expired. Open the page you saw after paying again for a fresh one.",
               "expired: " + expired);
        // Only the body is pinned for already_linked; its title is left to ClaimLink.
        var linked = ClaimLink.Failure(Error(HttpStatusCode.Conflict,
            "{\"error\":\"already_linked\",\"message\":\"This purchase already unlocks another Wing account.\"}"));
        Expect(linked.Body == "This purchase already unlocks another Wing account.",
               "already linked: " + linked);
        // already_subscribed gets its own title.
        var subscribed = ClaimLink.Failure(Error(HttpStatusCode.Conflict,
            "{\"error\":\"already_subscribed\",\"store\":\"stripe\",\"plan\":\"pro\","
            + "\"message\":\"One account is never charged twice.\"}"));
        // already_subscribed carries extra store and plan fields, and its title is fixed copy
        // rather than taken from the message.
        Expect(subscribed.Title == "You already have Wing Pro" && subscribed.Body == "One account is never charged twice.",
               "already subscribed: " + subscribed);
        // A rate_limited body with no message still has to produce a title.
        Expect(ClaimLink.Failure(Error(HttpStatusCode.TooManyRequests,
            "{\"error\":\"rate_limited\"}")).Title == "Too many tries", "429");
        // A 404 whose body is plain text instead of Wing's JSON counts as the host answering, so
        // it gets the unreachable title.
        Expect(ClaimLink.Failure(Error(HttpStatusCode.NotFound,
            "Application not found")).Title == "Can't reach Wing's server", "host 404");
        return "code parsed from the link, the server's sentence shown on rejection";
    }

    private static string Unreachable()
    {
        // None of these bodies has a string "error" field. One is JSON of another shape, one is
        // HTML, one is empty, and in the last "error" is an object. Each must count as the server
        // being down.
        foreach (var (status, body) in new[] {
            (HttpStatusCode.NotFound, "{\"status\":\"error\",\"code\":404,\"message\":\"Application not found\"}"),
            (HttpStatusCode.BadGateway, "<html>Bad gateway</html>"),
            (HttpStatusCode.ServiceUnavailable, ""),
            (HttpStatusCode.InternalServerError, "{\"error\":{\"code\":500}}") }) {
            var error = Error(status, body);
            Expect(error.IsServerUnreachable, $"{(int)status} {body} should be unreachable");
            // The unreachable copy must not claim that a retry is running.
            Expect(!error.Body.Contains("keeps trying"), "promises a retry nobody started");
        }
        // The same statuses with a string error code are Wing itself answering, so they get the
        // generic failure title instead.
        foreach (var (status, body) in new[] {
            (HttpStatusCode.BadGateway, "{\"error\":\"model_unavailable\"}"),
            (HttpStatusCode.BadGateway, "{\"error\":\"billing_unavailable\"}"),
            (HttpStatusCode.InternalServerError, "{\"error\":\"internal\"}"),
            (HttpStatusCode.NotFound, "{\"error\":\"not_found\"}") }) {
            var error = Error(status, body);
            Expect(!error.IsServerUnreachable && error.Title == "That didn't go through",
                   $"{(int)status} {body} is Wing answering");
        }
        // A Network error built directly, with status 0 and null details, counts as unreachable
        // without any body to decode.
        Expect(new WingException(WingErrorKind.Network, "offline", 0, null, null).IsServerUnreachable, "network");
        Expect(Error(HttpStatusCode.NotFound, "{\"error\":\"not_found\"}").IsNotFound, "Wing's 404");
        // Client-side errors such as bad input or an oversized request must not tell the user to
        // reopen the app.
        foreach (var (status, body) in new[] {
            (HttpStatusCode.BadRequest, "{\"error\":\"bad_input\"}"),
            (HttpStatusCode.RequestEntityTooLarge, "{\"error\":\"too_large\"}") })
            Expect(!Error(status, body).Body.Contains("reopen"), $"{(int)status} tells them to reopen Wing");
        return "only network failures and bodies without Wing's error field count as down";
    }

    private static string GonePerson()
    {
        // Wing's own not_found for a named match is retried once without it;
        // the host's 404 is not.
        var genuine = Error(HttpStatusCode.NotFound, "{\"error\":\"not_found\"}");
        // Same 404 status as above, but with the host's plain-text body instead of Wing's JSON.
        var host = Error(HttpStatusCode.NotFound, "Application not found");
        // The expected tuple is two sends, the old id reported as gone, and a null outcome,
        // meaning the retry went out without the id.
        Expect(GoneRetry("m_old", genuine) == (2, "m_old", null), "not_found with a match_id: " + GoneRetry("m_old", genuine));
        Expect(GoneRetry(null, genuine) == (1, null, "threw"), "no match_id: nothing to drop");
        Expect(GoneRetry("m_old", host) == (1, null, "threw"), "the host's 404 is not a gone person");
        return "one retry without the id, and the id is forgotten";
    }

    private static string PasteTrim()
    {
        // A long paste keeps its newest whole lines.
        var row = "Amara: " + new string('x', 92) + "\n";
        // Each row is 7 + 92 + 1 = 100 characters, so the paste is 500 × 100 + 21 = 50,021
        // characters and ends without a newline.
        var paste = string.Concat(Enumerable.Repeat(row, 500)) + "Amara: see you Friday";
        var sent = Limits.NewestEnd(paste, Limits.ScreenText);
        // Dropping a partial line loses less than one row, so the sent text has to land within 100
        // characters under the limit.
        Expect(sent.Length <= Limits.ScreenText && sent.Length > Limits.ScreenText - row.Length, "length " + sent.Length);
        // Starting with "Amara: " shows that the cut fell on a line start, not in the middle of a
        // row.
        Expect(sent.StartsWith("Amara: ", StringComparison.Ordinal)
            && sent.EndsWith("see you Friday", StringComparison.Ordinal), "newest end, whole lines");
        Expect(Limits.NewestEnd("short", Limits.ScreenText) == "short", "a short paste changed");
        // A 50,000-character line with no break is cut to exactly the limit rather than emptied.
        // In the next check "abc😀def" is 8 UTF-16 units, so its last 4 would start on the emoji's
        // low surrogate, and "def" is expected instead.
        Expect(Limits.NewestEnd(new string('y', 50_000), Limits.ScreenText).Length == Limits.ScreenText, "one long line");
        // Two chars per emoji: a raw cut would open on half of one.
        Expect(Limits.NewestEnd("abc😀def", 4) == "def", "half an emoji");
        // The summary reports 50,021 pasted characters; the sent count depends on
        // Limits.ScreenText.
        return $"{paste.Length} characters pasted, the newest {sent.Length} sent";
    }

    private static string PlanModes()
    {
        // Social, inbox and group need a paid plan; the other modes are open on Free.
        foreach (var mode in new[] { "social", "inbox", "group" }) {
            // A null plan is treated the same as "free".
            Expect(Plans.ModeLocked("free", mode) && Plans.ModeLocked(null, mode), mode + " open on Free");
            Expect(!Plans.ModeLocked("pro", mode) && !Plans.ModeLocked("max", mode), mode + " locked for a member");
        }
        // A null mode stands for automatic and, like dating, chat and page, stays open on Free.
        foreach (var mode in new[] { "dating", "chat", "page", null })
            Expect(!Plans.ModeLocked("free", mode), (mode ?? "auto") + " locked on Free");
        // Flattens the text of every plan's Includes lines so the wording can be checked across
        // all plans together.
        var offered = Plans.All.SelectMany(o => o.Includes).Select(i => i.Text).ToList();
        // The exact line "Call mode on the Mac" must be offered, and the bare "Call mode" must not
        // be.
        Expect(offered.Contains("Call mode on the Mac") && !offered.Contains("Call mode"), "Windows sells call mode as its own");
        Expect(WingApi.Paywall("max", null, null, false, null).Body.Contains("call mode on the Mac"), "paywall copy");
        return "Free has dating, chat and any page; call mode is named as the Mac's";
    }

    private static string PocketReport()
    {
        // A pick is reported only for Wing's own reply, and the pasted text is
        // compared with what was offered.
        Expect(UsedPick.ForPaste(null, "their message") == null, "details sent for words that were not Wing's");
        // Here the offered reply and the text used are identical, so Original and Text must match,
        // and the request id, match id and kind must be copied from the response.
        var kept = UsedPick.For(new SuggestResponse { RequestId = "r_1", Kind = "chat", Match = new Api.MatchInfo { Id = "m_1" } },
                                "bold", "Yes. Seven.\nWear the jacket.", "Yes. Seven.\nWear the jacket.");
        Expect(kept != null && kept.Tone == "bold" && kept.RequestId == "r_1" && kept.MatchId == "m_1"
               && kept.Kind == "chat" && kept.Original == kept.Text, "keep");
        // CRLF and LF versions of the same reply must not count as an edit.
        var edited = UsedPick.ForPaste(kept, "Yes. Seven.\r\nWear the jacket.");
        Expect(edited.Text == edited.Original, "new line endings reported as an edit");
        // An edit replaces Text but keeps the Original and the Tone from the pick it came from.
        var changed = UsedPick.ForPaste(kept, "Seven works.");
        Expect(changed.Text == "Seven works." && changed.Original == kept.Original && changed.Tone == "bold", "an edit");
        return "details only for Wing's own slips, paired with their own reply";
    }

    private static string Verdict()
    {
        // An explicit draft_good value decides the verdict whatever the wording. Only when it is
        // null does the wording count: "Send it." is good, and a suggested change is not.
        Expect(SuggestResponse.VerdictIsGood(true, "Anything"), "draft_good true");
        Expect(!SuggestResponse.VerdictIsGood(false, "Send it."), "draft_good wins over the wording");
        Expect(SuggestResponse.VerdictIsGood(null, "Send it."), "Send it.");
        Expect(!SuggestResponse.VerdictIsGood(null, "Too keen. Cut the second sentence."), "a fix");
        return "the dot follows draft_good, else the wording";
    }

    /// <summary>
    /// new Uri throws on a string it cannot parse; every link passed in here is well-formed.
    /// </summary>
    internal static string LinkCode(string link) =>
        ClaimLink.Code(new Uri(link));

    // Runs WithoutAGonePersonAsync against a send whose first try fails with the
    // given error; returns how many sends went out, the id reported gone and
    // what came of it.
    internal static (int Sends, string Gone, string Outcome) GoneRetry(
        string matchId, WingException first)
    {
        // The send lambda throws the given error on the first call only. Later calls answer "with"
        // or "without" depending on whether the clear callback has nulled matchId.
        var sends = 0;
        string gone = null;
        try {
            // matchId is a captured local shared by the clear callback and the send lambda, which
            // is how this helper sees whether the retry dropped the id.
            var answer = WingApi.WithoutAGonePersonAsync(matchId, () => { matchId = null; },
                () => { if (sends++ == 0) throw first; return Task.FromResult(matchId == null ? "without" : "with"); },
                value => gone = value).GetAwaiter().GetResult();
            // A null outcome means the call succeeded and the retry did not carry the id.
            return (sends, gone, answer == "without" ? null : "the retry still carried the id");
        } catch (WingException error) {
            // ReferenceEquals separates a rethrow of the very first error from any other
            // WingException.
            return (sends, gone, ReferenceEquals(error, first) ? "threw" : "threw something else");
        }
    }
}

} // namespace Wing

namespace Wing
{

// "Open automatically" — HKCU's Run key, per user, nothing with admin rights.
// The value is the full path of this copy, and it is written only when it changed.

/// <summary>Start-on-login entry under HKCU's Run key.</summary>
public static class StartupEntry
{
    /// <summary>
    /// Under HKEY_CURRENT_USER, so the entry is per user and writing it needs no admin rights.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Wing";

    /// <summary>Writes or removes the entry for the copy running right now.</summary>
    public static void Apply(bool on)
    {
        try {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key == null) return;
            // ProcessPath can be null or empty; in that case turning on writes nothing.
            if (on && Environment.ProcessPath is { Length: > 0 } exe) {
                // The path is quoted so that a path containing spaces is read as one command.
                var value = "\"" + exe + "\"";
                // A value of any non-string type compares as unequal and is overwritten.
                if (key.GetValue(ValueName) as string != value) key.SetValue(ValueName, value);
            } else if (!on && key.GetValue(ValueName) != null) {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        } catch (Exception error) { Log.Write("startup entry: " + error.GetType().Name); }
    }
}

/// <summary>
/// Checks the update feed at start and once a day. Nothing is downloaded
/// in-app: it only reports the newer version and its link.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// The constructor is private, so this single instance holds the only timer and the only
    /// HttpClient.
    /// </summary>
    public static readonly Updater Shared = new();

    public const string FeedUrl = "https://updates.example/download/windows.json";
    public const string LinuxFeedUrl = "https://updates.example/download/linux.json";

    /// <summary>
    /// A request that passes the 20-second timeout throws, and the check reports it as unreachable.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private DispatcherTimer? _timer;

    public string? AvailableVersion { get; private set; }
    public Uri? DownloadUrl { get; private set; }
    public event Action<string>? UpdateAvailable;

    private Updater()
    {
        // Linux asks its own feed as "Wing-linux/…", the way WingApi names itself.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            (OperatingSystem.IsLinux() ? "Wing-linux/" : "Wing-windows/") + WingApi.Version);
    }

    /// <summary>
    /// The first check is started without being awaited. The timer then repeats it every 24 hours
    /// until Stop is called.
    /// </summary>
    public void Start()
    {
        _ = CheckAsync();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _timer.Tick += (_, _) => _ = CheckAsync();
        _timer.Start();
    }

    /// <summary>True newer, false same, null unreachable.</summary>
    public Task<bool?> CheckNowAsync() => CheckAsync();

    /// <summary>
    /// Returns null for a missing or unparseable version, an unparseable current version, a
    /// non-https or relative link, or any exception. For example, "1.4.0" against a current "1.3.2"
    /// gives true, while "1.4.0-beta" fails Version.TryParse and gives null.
    /// </summary>
    private async Task<bool?> CheckAsync()
    {
        try {
            var feed = JsonSerializer.Deserialize<Feed>(
                await _http.GetStringAsync(OperatingSystem.IsLinux() ? LinuxFeedUrl : FeedUrl).ConfigureAwait(false));
            if (feed?.Version is not { Length: > 0 } version) return null;
            if (!Version.TryParse(version, out var latest)
                || !Version.TryParse(WingApi.Version, out var current)) return null;
            // An equal or older version returns false and leaves AvailableVersion and DownloadUrl
            // as they were.
            if (latest <= current) return false;
            if (!Uri.TryCreate(feed.Url, UriKind.Absolute, out var link)
                || link.Scheme != Uri.UriSchemeHttps) return null;
            // The event fires only for the first newer version found. Later checks still update
            // the version and link but raise nothing.
            var first = AvailableVersion == null;
            AvailableVersion = version;
            DownloadUrl = link;
            // After ConfigureAwait(false) this runs off the UI thread, so the event is posted to
            // the UI thread's dispatcher.
            if (first) Dispatcher.UIThread.Post(() => UpdateAvailable?.Invoke(version));
            return true;
        } catch (Exception error) {
            Log.Write("update check: " + error.GetType().Name);
            return null;
        }
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>
    /// The attributes map lower-case JSON names onto these properties, because System.Text.Json
    /// matches names case-sensitively by default.
    /// </summary>
    private sealed class Feed
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
    }
}

} // namespace Wing

namespace Wing.Voice
{

/// <summary>
/// Dictation with Windows Speech Recognition (System.Speech).
/// Start, speak, stop; partial results arrive while listening.
/// </summary>
public sealed class Dictation : IDisposable
{
    /// <summary>
    /// Built on the first Start and reused for later sessions until Dispose.
    /// </summary>
    private SpeechRecognitionEngine? _engine;
    /// <summary>
    /// Holds only the final phrases of the current session; hypotheses are never stored here.
    /// </summary>
    private readonly StringBuilder _heard = new();
    /// <summary>
    /// A fresh source is made for each session, so an earlier session's completion cannot answer
    /// this one's StopAsync.
    /// </summary>
    private TaskCompletionSource<string>? _tcs;
    public event Action<string>? Partial;
    public bool IsListening { get; private set; }

    public static bool IsAvailable
    {
        get {
            // Any exception from querying the recognizers counts as not available.
            try { return SpeechRecognitionEngine.InstalledRecognizers().Count > 0; }
            catch { return false; }
        }
    }

    private SpeechRecognitionEngine Create()
    {
        var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
        if (recognizers.Count == 0)
            throw new InvalidOperationException(
                "No speech recognizer is installed. Add a speech language in Windows Settings > Time & language > Speech.");
        var culture = CultureInfo.CurrentUICulture;
        // The order of choice is the exact UI culture, then the same two-letter language, then the
        // first installed. For example, en-GB with only en-US installed picks en-US by language.
        var recognizer = recognizers.FirstOrDefault(r => r.Culture.Equals(culture))
            ?? recognizers.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
            ?? recognizers[0];
        var engine = new SpeechRecognitionEngine(recognizer);
        engine.LoadGrammar(new DictationGrammar());
        // An engine that can't bind the microphone is released before the error goes on.
        try { engine.SetInputToDefaultAudioDevice(); }
        catch { engine.Dispose(); throw; }
        // A hypothesis is shown after the confirmed text but not kept, so the next partial result
        // replaces it.
        engine.SpeechHypothesized += (_, a) =>
            Partial?.Invoke((_heard + " " + a.Result.Text).Trim());
        engine.SpeechRecognized += (_, a) => {
            if (!string.IsNullOrEmpty(a.Result?.Text)) {
                _heard.Append(' ').Append(a.Result!.Text);
                Partial?.Invoke(_heard.ToString().Trim());
            }
        };
        // TrySetResult tolerates a completion that arrives after the source has already finished.
        engine.RecognizeCompleted += (_, _) => _tcs?.TrySetResult(_heard.ToString().Trim());
        return engine;
    }

    public void Start()
    {
        if (IsListening) return;
        _engine ??= Create();
        _heard.Clear();
        _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Multiple mode keeps recognizing phrase after phrase until it is stopped or cancelled.
        _engine.RecognizeAsync(RecognizeMode.Multiple);
        IsListening = true;
    }

    /// <summary>Stops listening; returns whatever was heard.</summary>
    public async Task<string> StopAsync()
    {
        // When nothing is listening, this returns whatever text is left from the last session.
        if (!IsListening || _engine == null) return _heard.ToString().Trim();
        IsListening = false;
        // A stop lets the phrase in progress finish, and RecognizeCompleted then completes the
        // task.
        _engine.RecognizeAsyncStop();
        // Waits at most 1.5 seconds for completion; after that it returns what was heard so far.
        return await Task.WhenAny(_tcs!.Task, Task.Delay(1500)) == _tcs.Task
            ? _tcs.Task.Result : _heard.ToString().Trim();
    }

    public void Cancel()
    {
        // Unlike StopAsync, this throws away what was heard and does not wait for the engine.
        if (!IsListening || _engine == null) return;
        IsListening = false;
        try { _engine.RecognizeAsyncCancel(); } catch { }
        _heard.Clear();
    }

    public void Dispose()
    {
        // Once the engine is nulled, a later Start builds a new one.
        try { _engine?.Dispose(); } catch { }
        _engine = null;
    }
}

/// <summary>Reads text aloud with Windows' built-in speech synthesis.</summary>
public sealed class Reader : IDisposable
{
    /// <summary>
    /// Created on the first Say that has text to speak.
    /// </summary>
    private SpeechSynthesizer? _synth;

    public void Say(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try {
            _synth ??= new SpeechSynthesizer();
            // Cancelling first makes new text replace any speech in progress instead of queueing
            // behind it.
            _synth.SpeakAsyncCancelAll();
            _synth.SpeakAsync(text);
        } catch (Exception error) { Log.Write("tts: " + error.Message); }
    }

    public void Stop()
    {
        try { _synth?.SpeakAsyncCancelAll(); } catch { }
    }

    public void Dispose()
    {
        try { _synth?.Dispose(); } catch { }
        _synth = null;
    }
}

} // namespace Wing.Voice
