using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wing.Auth;

namespace Wing.Api;

/// <summary>
/// HTTP client for the Wing server API. Replies are snake_case.
/// </summary>
public sealed class WingApi
{
    /// <summary>
    /// The constructor is private, so every caller shares this one instance and therefore one
    /// HttpClient and its connection pool.
    /// </summary>
    public static readonly WingApi Shared = new();

    /// <summary>
    /// The version this build reports to the server (User-Agent) — the
    /// running assembly's own version, never a pasted literal, so the
    /// header can't drift.
    /// </summary>
    public static string Version
    {
        get
        {
            var v = typeof(WingApi).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // Pooled connections, so a follow-up request reuses the TLS session.
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        // Recycle a pooled connection every 5 min (when idle): a long-lived
        // keep-alive socket can reset mid-request behind some proxies,
        // which shows up as a sporadic "network error".
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
        // Generation can take a while on a slow model.
        Timeout = TimeSpan.FromSeconds(45),
    };

    private WingApi()
    {
        // Any OS that isn't Linux reports as windows, e.g. "Wing-windows/1.4.2".
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            (OperatingSystem.IsLinux() ? "Wing-linux/" : "Wing-windows/")
            + Version);
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// A match the server no longer knows, by its id — raised before the
    /// request is sent again without it.
    /// </summary>
    public event Action<string>? PersonGone;

    public async Task<SuggestResponse> SuggestAsync(SuggestRequest body, CancellationToken ct = default)
    {
        // The drop lambda sets MatchId to null on the caller's own body object, so after a retry
        // the caller's request no longer has a match id.
        return await WithoutAGonePersonAsync(
                body.MatchId,
                drop: () => body.MatchId = null,
                send: () => PostAsync<SuggestRequest, SuggestResponse>("/v1/suggest", body, ct),
                gone: id => PersonGone?.Invoke(id))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One answer's place in the queue.
    /// </summary>
    public Task<SuggestStatus> SuggestStatusAsync(string requestId, CancellationToken ct = default)
        => SendAsync<SuggestStatus>(HttpMethod.Get,
            "/v1/suggest/" + Uri.EscapeDataString(requestId), null, ct);

    public async Task<ChatResponse> ChatAsync(ChatRequest body, CancellationToken ct = default)
    {
        return await WithoutAGonePersonAsync(
                body.MatchId,
                drop: () => body.MatchId = null,
                send: () => PostAsync<ChatRequest, ChatResponse>("/v1/chat", body, ct),
                gone: id => PersonGone?.Invoke(id))
            .ConfigureAwait(false);
    }

    public async Task<AdviceResponse> AdviceAsync(AdviceRequest body, CancellationToken ct = default)
    {
        return await WithoutAGonePersonAsync(
                body.MatchId,
                drop: () => body.MatchId = null,
                send: () => PostAsync<AdviceRequest, AdviceResponse>("/v1/advice", body, ct),
                gone: id => PersonGone?.Invoke(id))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends once; when the server no longer knows the match, drops it,
    /// reports it and sends again without it.
    /// </summary>
    internal static async Task<TReply> WithoutAGonePersonAsync<TReply>(
        string? matchId, Action drop, Func<Task<TReply>> send, Action<string> gone)
    {
        // There are at most two sends. The retry runs only for a not-found error while a non-empty
        // match id was sent. Any other error, or a not-found with no match, propagates from the
        // first send.
        try
        {
            return await send().ConfigureAwait(false);
        }
        catch (WingException e) when (matchId is { Length: > 0 } && e.IsNotFound)
        {
            // The id is dropped before the resend so the retried body goes out without it. matchId
            // was captured on entry, so gone still receives the old value.
            drop();
            gone(matchId);
            // A failure here propagates unchanged. There is no third attempt.
            return await send().ConfigureAwait(false);
        }
    }

    public Task<BillingState> ClaimAsync(string code, CancellationToken ct = default) =>
        SendAsync<BillingState>(HttpMethod.Post, "/v1/billing/web/claim",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code }, Json), ct);

    public Task<PocketRefineResponse> RefinePocketAsync(PocketRefineRequest body, CancellationToken ct = default)
        => PostAsync<PocketRefineRequest, PocketRefineResponse>("/v1/pocket/refine", body, ct);

    public Task<Quota> QuotaAsync(CancellationToken ct = default) =>
        SendAsync<Quota>(HttpMethod.Get, "/v1/me/quota", null, ct);

    /// <summary>Our server's view of the signed-in account.</summary>
    public Task<MeResponse> MeAsync(CancellationToken ct = default) =>
        SendAsync<MeResponse>(HttpMethod.Get, "/v1/me", null, ct);

    /// <summary>
    /// Settings ▸ Privacy ▸ Delete my account.
    /// </summary>
    public Task<JsonElement> DeleteMeAsync(CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, "/v1/me", null, ct);

    public Task<AdviceResponse> CallEndAsync(string transcript, CancellationToken ct = default)
        => PostAsync<Dictionary<string, string>, AdviceResponse>("/v1/call/end",
            new Dictionary<string, string>
            {
                ["transcript"] = transcript,
                ["client_time"] = Clock.Now(),
            }, ct);

    /// <summary>
    /// Settings ▸ Privacy: the account's data as one file.
    /// </summary>
    public Task<JsonElement> ExportAsync(CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, "/v1/export", null, ct);

    /// <summary>
    /// Unlinks one match on the server.
    /// </summary>
    public Task UnlinkAsync(string matchId, string app, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post,
            "/v1/matches/" + Uri.EscapeDataString(matchId) + "/unlink",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["app"] = app }, Json), ct);

    public Task<BillingState> BillingAsync(CancellationToken ct = default) =>
        SendAsync<BillingState>(HttpMethod.Get, "/v1/me/billing", null, ct);

    public async Task<Uri> CheckoutAsync(string plan, string interval, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["plan"] = plan,
            ["interval"] = interval,
        }, Json);
        var reply = await SendAsync<UrlReply>(HttpMethod.Post,
            "/v1/billing/stripe/checkout", body, ct).ConfigureAwait(false);
        // The server's URL is returned only after BrowserUrl accepts it. Otherwise this throws
        // Internal.
        return BrowserUrl(reply.Url);
    }

    public Task<PacksOut> PacksAsync(CancellationToken ct = default) =>
        SendAsync<PacksOut>(HttpMethod.Get, "/v1/billing/packs", null, ct);

    public async Task<Uri> PackCheckoutAsync(string pack, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["pack"] = pack }, Json);
        var reply = await SendAsync<UrlReply>(HttpMethod.Post,
            "/v1/billing/stripe/pack-checkout", body, ct).ConfigureAwait(false);
        return BrowserUrl(reply.Url);
    }

    /// <summary>
    /// "The user actually acted on a draft" — fire-and-forget, never throws,
    /// no result is wanted. <paramref name="pick"/> carries which draft was
    /// picked, its text and, when edited, the original.
    /// </summary>
    public void Used(string action)
    {
        Used(action, pick: null);
    }

    public void Used(string action, UsedPick? pick)
    {
        // The fields are read from pick on the caller's thread, before Task.Run. Later changes to
        // pick don't alter what is sent.
        var fields = new Dictionary<string, string> { ["action"] = action };
        if (pick != null)
        {
            if (!string.IsNullOrEmpty(pick.Tone)) fields["tone"] = pick.Tone;
            if (!string.IsNullOrEmpty(pick.Kind)) fields["kind"] = pick.Kind;
            if (!string.IsNullOrEmpty(pick.MatchId)) fields["match_id"] = pick.MatchId;
            if (!string.IsNullOrEmpty(pick.RequestId)) fields["request_id"] = pick.RequestId;
            // Text is capped at 4000 chars, so a 5000-char draft sends its first 4000.
            if (!string.IsNullOrEmpty(pick.Text))
                fields["text"] = pick.Text.Length > 4000 ? pick.Text[..4000] : pick.Text;
            // Original is sent only when it differs from Text. The comparison uses the full
            // strings, before truncation.
            if (!string.IsNullOrEmpty(pick.Original) && pick.Original != pick.Text)
                fields["original"] = pick.Original.Length > 4000 ? pick.Original[..4000] : pick.Original;
        }
        // Every exception is swallowed, including SignedOut. The call uses CancellationToken.None,
        // so it outlives whatever the caller cancels.
        _ = Task.Run(async () =>
        {
            try
            {
                var body = JsonSerializer.Serialize(fields, Json);
                await SendAsync<JsonElement>(HttpMethod.Post, "/v1/used", body, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Settings ▸ "My read was wrong": a fire-and-forget report. Never fails
    /// the app.
    /// </summary>
    public void ReadFailed(string app, string source, string reason)
    {
        // Same pattern as Used: the token is not cancellable and failures are silent. A null app
        // is sent as an empty string.
        _ = Task.Run(async () =>
        {
            try
            {
                var body = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["app"] = app ?? "",
                    ["source"] = source,
                    ["reason"] = reason,
                }, Json);
                await SendAsync<JsonElement>(HttpMethod.Post, "/v1/read-failed", body,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        });
    }

    public async Task<Uri> PortalAsync(CancellationToken ct = default)
    {
        // An empty JSON object is sent so the POST still carries a JSON body.
        var reply = await SendAsync<UrlReply>(HttpMethod.Post,
            "/v1/billing/stripe/portal", "{}", ct).ConfigureAwait(false);
        return BrowserUrl(reply.Url);
    }

    /// <summary>
    /// A portal/checkout URL from the server decides where the browser is
    /// sent, so this accepts only an absolute https URL — or http when the
    /// server runs on this PC.
    /// </summary>
    static Uri BrowserUrl(string raw)
    {
        if (Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && IsLocalServer)))
            return uri;
        throw new WingException(WingErrorKind.Internal, "The payment page didn't come back. Try again.");
    }

    /// <summary>Whether our own server is one this PC runs — the only place
    /// where a page may be opened over plain HTTP.</summary>
    public static bool IsLocalServer
        => Uri.TryCreate(Settings.Shared.BaseUrlClean, UriKind.Absolute, out Uri? u)
           && (u.IsLoopback || u.Host == "localhost");

    // MARK: Transport

    private async Task<TReply> PostAsync<TBody, TReply>(string path, TBody body, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, Json);
        return await SendAsync<TReply>(HttpMethod.Post, path, json, ct).ConfigureAwait(false);
    }

    private async Task<TReply> SendAsync<TReply>(HttpMethod method, string path, string? json,
        CancellationToken ct)
    {
        // A token is fetched for every call. It can be null on a loopback server that uses cookie
        // login.
        var token = await BearerAsync().ConfigureAwait(false);
        var reply = await RawAsync(method, path, json, token, ct).ConfigureAwait(false);

        if (reply.Status == HttpStatusCode.Unauthorized)
        {
            // reauth_required is checked before any refresh. That answer is never retried.
            if (ReadField(reply.Text, "error") == "reauth_required")
                throw new WingException(WingErrorKind.ReauthRequired, "reauth_required", 401);
            if (token is null) throw SignedOut();   // cookie attempt (loopback) — nothing to refresh
            // Our token may simply have expired: one refresh, one retry —
            // and a second answer is a session that is really gone.
            string fresh;
            // Only AuthException and WingException become SignedOut. Any other exception from the
            // refresh propagates as is.
            try { fresh = await AuthManager.Shared.RefreshedAsync(token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is AuthException or WingException) { throw SignedOut(); }

            // The token is refreshed at most once per call. A non-401 answer to the retry goes on
            // to Decode like any first reply.
            reply = await RawAsync(method, path, json, fresh, ct).ConfigureAwait(false);
            if (reply.Status == HttpStatusCode.Unauthorized) throw SignedOut();
        }

        return Decode<TReply>(reply.Status, reply.Text);
    }

    private static async Task<string?> BearerAsync()
    {
        // Catch order matters. MissingConfig and SignedOut always mean signed out, even on
        // loopback. Any other failure on a loopback server falls back to cookies. Off loopback, a
        // remaining AuthException becomes Internal, and other exceptions propagate.
        try { return await AuthManager.Shared.AccessTokenAsync().ConfigureAwait(false); }
        catch (AuthException e) when (e.Kind is AuthErrorKind.MissingConfig
                                          or AuthErrorKind.SignedOut) { throw SignedOut(); }
        catch when (IsLocalServer) { return null; }    // cookie login on loopback
        catch (AuthException e) { throw new WingException(WingErrorKind.Internal, e.Message); }
    }

    private static WingException SignedOut() => new(WingErrorKind.SignedOut, "signed_out", 401);

    /// <summary>Quiet, bearer-less reach check (GET /health). No cookies,
    /// no UI; any failure just means "not reachable".</summary>
    public async Task<bool> ServerAnswersAsync()
    {
        try
        {
            // This has its own 8 s limit, shorter than the client's 45 s timeout, and sends no
            // bearer token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var (status, text) = await RawAsync(HttpMethod.Get, "/health", null, null, cts.Token)
                .ConfigureAwait(false);
            // Spaces are stripped first, so both {"ok":true} and {"ok": true} count as up.
            return status == HttpStatusCode.OK
                && text.Replace(" ", "").Contains("\"ok\":true", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    internal async Task<(HttpStatusCode Status, string Text)> RawAsync(
        HttpMethod method, string path, string? json, string? bearer, CancellationToken ct = default)
    {
        var baseUrl = Settings.Shared.BaseUrlClean;
        // An absolute URI without a host, such as a file path, is rejected as BadUrl before any
        // request is made.
        if (!Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var url) || string.IsNullOrEmpty(url.Host))
            throw new WingException(WingErrorKind.BadUrl,
                $"\"{baseUrl}\" is not a valid server URL. Fix it in Settings.");

        using var req = new HttpRequestMessage(method, url);
        if (bearer is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage res;
        // Transport failures, including timeouts and cancellation, are wrapped by
        // WingException.Wrap. A WingException passes through untouched.
        try { res = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not WingException) { throw WingException.Wrap(ex); }

        using (res)
        {
            // The status and body are copied out before the response is disposed at the end of the
            // block.
            var status = res.StatusCode;
            // The token-less overload would ignore the caller's cancellation.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (status, text);
        }
    }

    internal static TReply Decode<TReply>(HttpStatusCode status, string text)
    {
        var code = (int)status;
        if (code >= 200 && code < 300)
        {
            try
            {
                // A body of literal null throws "Empty reply". An empty or malformed body throws
                // JsonException and becomes Internal.
                return JsonSerializer.Deserialize<TReply>(text, Json)
                       ?? throw new WingException(WingErrorKind.Internal, "Empty reply from the server.");
            }
            catch (JsonException e)
            {
                // Only ever the technical text — never the server's reply body.
                throw new WingException(WingErrorKind.Internal, $"Could not read the server's reply: {e.Message}");
            }
        }

        // These are read once for every case below. A body that isn't a JSON object yields null
        // for both.
        var errorCode = ReadField(text, "error");
        var serverMessage = ReadField(text, "message");
        switch (status)
        {
            // Every 402 is a paywall, whatever its error code.
            case HttpStatusCode.PaymentRequired:
                throw Paywall(ReadField(text, "needs"), ReadField(text, "reason"), serverMessage,
                    ReadBool(text, "can_add_reads"), ResetField(text));
            case HttpStatusCode.Conflict when errorCode == "already_subscribed":
                throw new WingException(WingErrorKind.AlreadySubscribed, "already_subscribed", 409)
                {
                    Store = ReadField(text, "store"),
                    Plan = ReadField(text, "plan"),
                    ServerMessage = serverMessage,
                };
            case HttpStatusCode.TooManyRequests when errorCode == "auto_limit":
                throw new WingException(WingErrorKind.AutoLimit, "auto_limit", 429) { ServerMessage = serverMessage };
            case HttpStatusCode.TooManyRequests when errorCode == "monthly_limit":
                throw new WingException(WingErrorKind.MonthlyLimit, "monthly_limit", 429)
                {
                    ServerMessage = string.IsNullOrWhiteSpace(serverMessage) ? null : serverMessage,
                    ResetsOn = ResetField(text),
                    CanAddReads = ReadBool(text, "can_add_reads"),
                };
            // The two different status and code pairs map to one kind, with the server's error
            // code as the message.
            case HttpStatusCode.ServiceUnavailable when errorCode == "billing_not_configured":
            case HttpStatusCode.BadRequest when errorCode == "price_not_configured":
                throw new WingException(WingErrorKind.BillingNotConfigured, errorCode, (int)status);
            case HttpStatusCode.BadGateway when errorCode == "billing_unavailable":
                throw new WingException(WingErrorKind.Http,
                    "The payment service didn't answer. Try again in a minute.", 502)
                    { ServerError = errorCode };
            case HttpStatusCode.UnprocessableEntity when errorCode == "refused": throw new WingException(WingErrorKind.Refused, errorCode, 422) { ServerMessage = serverMessage };
            // nothing_readable also matches anywhere in the raw body, so a reply that isn't a JSON
            // object still maps here. The refused case is checked first.
            case HttpStatusCode.UnprocessableEntity when errorCode == "nothing_readable" || text.Contains("nothing_readable"):
                throw new WingException(WingErrorKind.NothingReadable, "nothing_readable", 422);
        }

        // Anything else: the start of the reply body, with the server's own
        // error code and message alongside.
        var excerpt = text.Length > 300 ? text[..300] : text;
        throw new WingException(WingErrorKind.Http,
            string.IsNullOrWhiteSpace(excerpt) ? "Unexpected reply from the server." : excerpt, (int)status)
        {
            ServerError = errorCode,
            ServerMessage = string.IsNullOrWhiteSpace(serverMessage) ? null : serverMessage,
        };
    }

    /// <summary>
    /// needs is lowercased and a blank value becomes null, e.g. "PRO" becomes "pro". A blank
    /// message also becomes null.
    /// </summary>
    public static WingException Paywall(string? needs, string? reason = null, string? message = null,
        bool canAddReads = false, string? resetsOn = null)
        => new(WingErrorKind.Paywall, "paywall", 402,
            string.IsNullOrWhiteSpace(needs) ? null : needs.ToLowerInvariant())
        {
            Reason = reason,
            ServerMessage = string.IsNullOrWhiteSpace(message) ? null : message,
            CanAddReads = canAddReads,
            ResetsOn = resetsOn,
        };

    /// <summary>The month a refused account's quota can be read from (the
    /// server has named it several ways over time).</summary>
    private static string? ResetField(string json) =>
        new[] { "resets_on", "reads_reset_on", "reset_on" }
            .Select(k => ReadField(json, k))
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Only a JSON true counts. The string "true", 1, a missing key, a non-object root or an
    /// unparsable body all give false.
    /// </summary>
    private static bool ReadBool(string json, string name)
    {
        try
        {
            using JsonDocument d = JsonDocument.Parse(json);
            return d.RootElement.TryGetProperty(name, out JsonElement v)
                   && v.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only string values are returned. A number, a bool, a missing key or an unparsable body give
    /// null.
    /// </summary>
    private static string? ReadField(string json, string name)
    {
        try
        {
            using JsonDocument d = JsonDocument.Parse(json);
            return d.RootElement.TryGetProperty(name, out JsonElement v)
                   && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// With WhenWritingNull, a MatchId that has been dropped is left out of the request body rather
    /// than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
