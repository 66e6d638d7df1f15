using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Wing.Api;

namespace Wing.Auth;

/// <summary>
/// One signed-in session at a time. The access token lives in memory only;
/// the refresh token (rotating, so spending it means storing its successor)
/// lives in the DPAPI-encrypted <see cref="TokenStore"/>.
///
/// Everything that talks to Wing asks for a bearer here: it refreshes the
/// access token before it expires and retries once if a request comes back
/// 401 (revoked on another device, or an account deleted elsewhere).
/// There's always a session: on the first call <see cref="AccessTokenAsync"/>
/// mints an anonymous one, so a first paste costs no sign-in screen. The one
/// exception is an explicit sign-out, which stays signed out until the user
/// asks to continue.
/// </summary>
public sealed class AuthManager
{
    /// <summary>
    /// The only instance. The constructor loads the stored session on first use of Shared.
    /// </summary>
    public static readonly AuthManager Shared = new();

    private readonly object _gate = new();
    private TokenPair? _pair;
    /// <summary>
    /// In-flight rotation and anonymous start. Concurrent callers share these tasks instead of each
    /// sending a request. A completed task no longer counts as in flight.
    /// </summary>
    private Task<TokenPair>? _refreshing;
    private Task<TokenPair>? _starting;

    private AuthManager()
    {
        // A missing or unreadable session file yields null. The first AccessTokenAsync then mints
        // an anonymous session, unless the user explicitly signed out.
        _pair = TokenStore.ReadSession();
    }

    /// <summary>Fires on the thread that changed the state; dispatch anything that touches UI.</summary>
    public event Action? Changed;

    /// <summary>
    /// A sign-in just succeeded: follow-on work (claiming a paid link)
    /// rides this instead of watching <see cref="Changed"/> forever.
    /// Fires after <see cref="Changed"/>, only for an actual sign-in.
    /// </summary>
    public event Action? SignedIn;

    /// <summary>
    /// The local session was wiped (sign-out, account deletion, or a session
    /// the server ended): dependent caches (the claim proof) must drop too.
    /// </summary>
    public event Action? Wiped;

    /// <summary>Whether a session (anonymous or signed in) exists right now.</summary>
    public bool HasSession
    {
        get { lock (_gate) return _pair is not null; }
    }

    /// <summary>"account" or "anonymous" once a session exists: drives Settings (upgrade/sign out vs sign in).</summary>
    public string? UserKind
    {
        get { lock (_gate) return _pair?.User?.Kind; }
    }

    /// <summary>
    /// Signed out on purpose: nothing mints a new anonymous session until
    /// <see cref="ContinueAnonymouslyAsync"/>.
    /// </summary>
    public static bool ExplicitlySignedOut => Settings.Shared.SignedOut;

    private TokenPair? Current
    {
        get { lock (_gate) return _pair; }
    }

    /// <summary>A valid short-lived access token, refreshing or starting an anonymous session first if needed. Reuses a session that's still comfortably live.</summary>
    public async Task<string> AccessTokenAsync()
    {
        // Snapshot taken under the lock. A refresh passes this pair's access token, so a rotation
        // that lands meanwhile is detected rather than repeated.
        var pair = Current;
        if (pair is not null && !pair.ExpiresSoon)
        {
            return pair.AccessToken;
        }
        if (pair is not null)
        {
            // Coalesced: the dying token funds all callers.
            return (await RefreshAsync(pair.AccessToken).ConfigureAwait(false)).AccessToken;
        }
        // An explicit sign-out stays signed out until the user asks to continue.
        return ExplicitlySignedOut
            ? throw new AuthException(AuthErrorKind.SignedOut, "You're signed out.")
            : (await StartAnonymousAsync().ConfigureAwait(false)).AccessToken;
    }

    /// <summary>
    /// Another token after an unauthorized response: the refreshed one, or the
    /// current one if something else already refreshed past the failed token.
    /// </summary>
    public async Task<string> RefreshedAsync(string failedToken)
    {
        return (await RefreshAsync(failedToken).ConfigureAwait(false)).AccessToken;
    }

    /// <summary>
    /// Explicit anonymous start (a brand-new install): mark the user as
    /// continuing with no account, then run the same sign-in <see cref="AccessTokenAsync"/> would.
    /// </summary>
    public async Task ContinueAnonymouslyAsync()
    {
        SetSignedOutFlag(false);
        await StartAnonymousAsync().ConfigureAwait(false);
    }

    private Task<TokenPair> StartAnonymousAsync()
    {
        Task<TokenPair> starting;
        lock (_gate)
        {
            if (_pair is not null)
            {
                return Task.FromResult(_pair); // another caller won the race
            }
            // A faulted or finished start doesn't block. The next caller after a failure tries
            // again.
            if (_starting is { IsCompleted: false } inFlight)
            {
                return inFlight;
            }
            // Assigned inside the lock, so a second caller arriving before the request returns
            // gets this same task.
            starting = _starting = DoStartAnonymousAsync();
        }
        return starting;
    }

    // Off the guard with its own awaits to match Refresh's shape.
    private async Task<TokenPair> DoStartAnonymousAsync()
    {
        // DoStartAnonymousAsync is invoked while the caller holds _gate. Yielding first means none
        // of the request or Store runs under that lock.
        await Task.Yield();
        var pair = await RequestPairAsync("/v1/auth/anonymous", "{}", null).ConfigureAwait(false);
        // A sign-out while this was on its way stands: the new session is not kept.
        if (ExplicitlySignedOut) throw new AuthException(AuthErrorKind.SignedOut, "You're signed out.");
        Store(pair);
        return pair;
    }

    /// <summary>
    /// Spends the current refresh token, unless someone already rotated past
    /// the failed access token or a refresh is already in flight (concurrent
    /// requests all ride one rotation). Only a session-ended rejection (401)
    /// wipes the session; anything else leaves it in place for a retry.
    /// </summary>
    private Task<TokenPair> RefreshAsync(string staleAccessToken)
    {
        Task<TokenPair> refreshing;
        lock (_gate)
        {
            // Someone already rotated past the failed token, so hand back the newer pair. Spending
            // the old, already-rotated refresh token again would only be rejected.
            if (_pair is not null && _pair.AccessToken != staleAccessToken)
            {
                return Task.FromResult(_pair);
            }
            if (_refreshing is { IsCompleted: false } inFlight)
            {
                return inFlight;
            }
            // No session and nothing in flight: there is nothing to spend.
            if (_pair is null)
            {
                return Task.FromException<TokenPair>(
                    new AuthException(AuthErrorKind.SessionEnded, "Your sign-in ended."));
            }
            // The refresh token is captured under the lock, so this rotation spends exactly the
            // pair that was current.
            refreshing = _refreshing = DoRefreshAsync(_pair.RefreshToken);
        }
        return refreshing;
    }

    private async Task<TokenPair> DoRefreshAsync(string refreshToken)
    {
        await Task.Yield();
        try
        {
            var body = JsonSerializer.Serialize(new { refresh_token = refreshToken });
            var pair = await RequestPairAsync("/v1/auth/refresh", body, null).ConfigureAwait(false);
            // A sign-out or a new sign-in while this was on its way stands: the session this
            // rotation spent is gone, so its successor is not kept.
            lock (_gate)
                if (_pair?.RefreshToken != refreshToken)
                    return _pair ?? throw new AuthException(AuthErrorKind.SignedOut, "You're signed out.");
            Store(pair);
            return pair;
        }
        catch (AuthException e) when (e.Kind == AuthErrorKind.SessionEnded)
        {
            // An ended account session goes back to signed out; an anonymous one may start again.
            var wasAccount = UserKind == "account";
            // For an anonymous session this passes false, so the signed-out flag stays clear and
            // the next AccessTokenAsync mints a fresh anonymous session.
            EndLocally(wasAccount);
            if (wasAccount)
            {
                SessionExpired?.Invoke();
            }
            // Callers still see SessionEnded after the local wipe.
            throw;
        }
    }

    private void Store(TokenPair p)
    {
        // Set before the write, so the stored copy carries the same IssuedAt as the one in memory.
        p.IssuedAt = DateTime.UtcNow; // the lifetime counts from arrival
        // Disk first, then memory. A failed write is only logged by TokenStore, so the session
        // still takes effect in memory for this run.
        TokenStore.WriteSession(p);
        lock (_gate)
        {
            _pair = p;
        }
        SetSignedOutFlag(false); // any stored session ends an explicit sign-out
        // Raised outside the lock on the calling thread.
        Changed?.Invoke();
    }

    /// <summary>On-disk write gated on an actual change.</summary>
    private static void SetSignedOutFlag(bool value)
    {
        var settings = Settings.Shared;
        if (settings.SignedOut == value)
        {
            return;
        }
        settings.SignedOut = value;
        settings.Save();
    }

    /// <summary>
    /// The providers this build can offer (drives the sign-in options).
    /// Empty when the server answers with an error or can't be reached;
    /// this never throws.
    /// </summary>
    public async Task<string[]> ProvidersAsync()
    {
        try
        {
            var (status, text) = await WingApi.Shared.RawAsync(HttpMethod.Get, "/v1/auth/providers", null, null).ConfigureAwait(false);
            // Any non-2xx answer yields no providers rather than an error.
            if (status < HttpStatusCode.OK || status >= HttpStatusCode.MultipleChoices)
            {
                return [];
            }
            using var doc = JsonDocument.Parse(text);
            // Non-string array entries are skipped. A missing or non-array "providers" also gives
            // an empty list.
            return doc.RootElement.TryGetProperty("providers", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString() ?? "").ToArray()
                : [];
        }
        catch
        {
            // Covers network failures and unparsable JSON alike.
            return [];
        }
    }

    /// <summary>
    /// Start Google sign-in: mints the PKCE verifier this app keeps until the
    /// exchange, sends only its challenge, and returns the authorization URL
    /// to open externally. The verifier waits in the token store for the
    /// <c>wing://</c> callback; a new start replaces a stale one (abandoned sign-in).
    /// </summary>
    public async Task<Uri> StartGoogleAsync()
    {
        // Written before the start request, so the callback can find it. A new start overwrites
        // any verifier left from an abandoned attempt.
        var verifier = Pkce.Verifier();
        TokenStore.WriteVerifier(verifier);
        var body = JsonSerializer.Serialize(new
        {
            redirect_uri = "wing://auth/callback",
            code_challenge = Pkce.Challenge(verifier),
            code_challenge_method = "S256",
        });
        var (status, text) = await WingApi.Shared.RawAsync(
            HttpMethod.Post, "/v1/auth/google/start", body, await OptionalBearerAsync()).ConfigureAwait(false);
        if (status >= HttpStatusCode.OK && status < HttpStatusCode.MultipleChoices)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("authorization_url", out var u)
                    && u.ValueKind == JsonValueKind.String
                    && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var url)
                    && url.Scheme == Uri.UriSchemeHttps)
                {
                    return url;
                }
            }
            catch (JsonException) { /* falls through to the sign-in-reply error */ }
            // Reached for a 2xx whose body has no usable authorization_url.
            throw new AuthException(AuthErrorKind.Failed, "Couldn't read the sign-in reply.");
        }
        throw MapAuthError(status, text, "Couldn't start Google sign-in. Try again.");
    }

    /// <summary>
    /// Complete a code sign-in: send the one-use code with the waiting
    /// verifier, store the returned pair DPAPI-encrypted, and Changed fires.
    /// The waiting verifier is deleted as soon as the call completes, whatever
    /// the outcome (single-use; the waiting slot never lingers).
    /// </summary>
    public async Task ExchangeCodeAsync(string code)
    {
        // Throws before the try, so with no verifier there is no network call and nothing to
        // delete.
        var verifier = TokenStore.ReadVerifier() ?? throw new AuthException(AuthErrorKind.Failed,
            "This sign-in was started on another device or has expired. Start again.");
        try
        {
            var body = JsonSerializer.Serialize(new { code, code_verifier = verifier });
            var pair = await RequestPairAsync("/v1/auth/exchange", body, null).ConfigureAwait(false);
            Store(pair);
            // After Store, so listeners see Changed first and then SignedIn.
            SignedIn?.Invoke();
        }
        finally
        {
            // Deleted even when the exchange fails. A retry therefore needs a fresh start, not the
            // same code.
            TokenStore.DeleteVerifier();
        }
    }

    /// <summary>
    /// Request a sign-in link for an email address: mints the PKCE verifier
    /// this app keeps (same waiting slot as Google) and sends only its challenge.
    /// </summary>
    public async Task StartEmailAsync(string email)
    {
        var verifier = Pkce.Verifier();
        // Same slot as Google: starting an email sign-in replaces a pending Google verifier, and
        // the reverse.
        TokenStore.WriteVerifier(verifier);
        var body = JsonSerializer.Serialize(new
        {
            email,
            code_challenge = Pkce.Challenge(verifier),
            code_challenge_method = "S256",
        });
        var (status, text) = await WingApi.Shared.RawAsync(
            HttpMethod.Post, "/v1/auth/email/start", body, await OptionalBearerAsync()).ConfigureAwait(false);
        if (status >= HttpStatusCode.OK && status < HttpStatusCode.MultipleChoices)
        {
            return;
        }
        // A 400 here surfaces as the address message. Other statuses map as in MapAuthError.
        throw MapAuthError(status, text, "That address doesn't look right.");
    }

    /// <summary>
    /// Verify a pasted link: the same single-use exchange as Google, sending
    /// the <em>token</em> with the verifier this device kept when it asked for it.
    /// </summary>
    public async Task VerifyEmailAsync(string token)
    {
        var verifier = TokenStore.ReadVerifier() ?? throw new AuthException(AuthErrorKind.Failed,
            "This link was requested on another device or has expired. Ask for a new one.");
        try
        {
            var body = JsonSerializer.Serialize(new { token, code_verifier = verifier });
            // Unlike the Google exchange, this call carries the current bearer when one is
            // available.
            var pair = await RequestPairAsync(
                "/v1/auth/email/verify", body, bearer: await OptionalBearerAsync(),
                badRequest: "That link didn't work. Ask for a new one.").ConfigureAwait(false);
            Store(pair);
            SignedIn?.Invoke();
        }
        finally
        {
            TokenStore.DeleteVerifier();
        }
    }

    /// <summary>
    /// The bare token out of anything a pasted "link" can be: a full address
    /// carrying it in the fragment (<c>#token=wml_…</c>), or a token pasted on its own.
    /// Null when nothing token-shaped is there.
    /// </summary>
    public static string? EmailToken(string? text)
    {
        var t = (text ?? "").Trim();
        // A bare token is recognized by its prefix and returned whole, after trimming.
        if (t.StartsWith("wml_", StringComparison.Ordinal))
        {
            return t;
        }
        var hash = t.IndexOf('#');
        if (hash < 0)
        {
            return null;
        }
        // The first token= with a non-empty value wins, unescaped, and its prefix isn't checked.
        // For example, "…#a=1&token=wml_ab%2Bc" gives "wml_ab+c".
        foreach (var pair in t[(hash + 1)..].Split('&'))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0] == "token" && parts[1].Length > 0)
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }
        return null;
    }

    /// <summary>The current access token for link-start calls, or null when there's no session or it can't be had right now (never blocks the sign-in from opening).</summary>
    private async Task<string?> OptionalBearerAsync()
    {
        // With no session this returns null instead of minting an anonymous session just to start
        // a sign-in.
        if (!HasSession)
        {
            return null;
        }
        try
        {
            return await AccessTokenAsync().ConfigureAwait(false);
        }
        catch
        {
            return null; // doesn't block the sign-in from opening
        }
    }

    /// <summary>GET /me, under the usual unauthorized-retry contract.</summary>
    public Task<MeResponse> MeAsync() => WingApi.Shared.MeAsync();

    /// <summary>
    /// Deletes the account server-side and wipes the local session. Returns
    /// the store-managed subscriptions the user must still cancel elsewhere,
    /// for a follow-up message.
    /// </summary>
    public async Task<string[]> DeleteAccountAsync()
    {
        var response = await WingApi.Shared.DeleteMeAsync().ConfigureAwait(false);
        // A non-object reply or a missing array gives an empty list. Null and empty entries are
        // dropped.
        var elsewhere = response.ValueKind == JsonValueKind.Object
            && response.TryGetProperty("cancel_in_store", out var list)
            && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
            : [];
        // Reached only after the server delete returned. If DeleteMeAsync throws, the local
        // session stays.
        EndLocally(true);
        return elsewhere;
    }

    /// <summary>
    /// Sign out of this device: revoke this session server-side (best effort),
    /// then wipe local state.
    /// </summary>
    public async Task SignOutAsync()
    {
        var pair = Current;
        if (pair is not null)
        {
            try
            {
                var body = JsonSerializer.Serialize(new { refresh_token = pair.RefreshToken });
                // Uses the snapshot's access token as is, with no refresh first. An expired token
                // just makes this best-effort call fail, which is logged.
                await WingApi.Shared.RawAsync(HttpMethod.Post, "/v1/auth/logout", body, pair.AccessToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write("logout: " + e.GetType().Name);
            }
        }
        // Runs whether or not the revoke succeeded, and sets the signed-out flag.
        EndLocally(true);
    }

    /// <summary>
    /// An account session ended on the server (revoked elsewhere or account
    /// deleted): the app is back to signed out and shows that.
    /// </summary>
    public event Action? SessionExpired;

    /// <summary>
    /// signedOut true blocks anonymous minting until ContinueAnonymouslyAsync. Clearing the
    /// in-flight slots makes the next caller start afresh.
    /// </summary>
    private void EndLocally(bool signedOut)
    {
        lock (_gate)
        {
            _pair = null;
            _refreshing = null;
            _starting = null;
        }
        TokenStore.Wipe();
        SetSignedOutFlag(signedOut);
        // Raised after the disk wipe and the flag save, outside the lock.
        Wiped?.Invoke();
    }

    /// <summary>POST a session- or exchange-shaped request and decode the TokenPair, or throw a typed <see cref="AuthException"/>. Unauthorized here means the session ended (revoked elsewhere or account deleted), not a retryable 401.</summary>
    private static async Task<TokenPair> RequestPairAsync(
        string path, string body, string? bearer,
        string badRequest = "That sign-in didn't work. Start again.")
    {
        var (status, text) = await WingApi.Shared.RawAsync(HttpMethod.Post, path, body, bearer).ConfigureAwait(false);
        if (status >= HttpStatusCode.OK && status < HttpStatusCode.MultipleChoices)
        {
            TokenPair? parsed = null;
            try
            {
                parsed = JsonSerializer.Deserialize<TokenPair>(text);
            }
            catch (JsonException) { /* completeness check throws below */ }
            // A reply that parses but has an empty access or refresh token counts as unreadable.
            if (parsed is null || parsed.AccessToken.Length == 0 || parsed.RefreshToken.Length == 0)
            {
                throw new AuthException(AuthErrorKind.Failed, "Couldn't read the sign-in reply.");
            }
            return parsed;
        }
        throw MapAuthError(status, text, badRequest);
    }

    /// <summary>Maps a non-2xx body to a typed exception: 401 is a session that ended (revoked, or account deleted), 429 a rate-limit retry, everything else a generic failure carrying the server's error code.</summary>
    private static Exception MapAuthError(HttpStatusCode status, string text, string badRequest)
    {
        string? serverError = null;
        int? retryAfter = null;
        // The error body is read best effort. An empty or non-JSON body leaves both values null.
        if (text.Length != 0)
        {
            try
            {
                using var root = JsonDocument.Parse(text);
                if (root.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                {
                    serverError = e.GetString();
                }
                if (root.RootElement.TryGetProperty("retry_after", out var r) && r.ValueKind == JsonValueKind.Number)
                {
                    retryAfter = r.GetInt32();
                }
            }
            catch (JsonException) { /* fall through to the generic case */ }
        }
        // 503 and 409 map specially only with the listed server codes; otherwise they fall
        // through. The fallthrough is a WingException carrying the status and the server's error
        // code, not an AuthException.
        return status switch
        {
            HttpStatusCode.Unauthorized
                => new AuthException(AuthErrorKind.SessionEnded, "Your sign-in ended. Sign in again to keep going."),
            HttpStatusCode.TooManyRequests
                => new AuthException(AuthErrorKind.RateLimited, retryAfter is int s ? $"Too many tries. Try again in {s} seconds." : "Too many tries. Try again shortly."),
            HttpStatusCode.ServiceUnavailable when serverError is "provider_not_configured" or "email_unavailable"
                => new AuthException(AuthErrorKind.ProviderUnavailable, "That sign-in option isn't available right now."),
            HttpStatusCode.Conflict when serverError == "link_required"
                => new AuthException(AuthErrorKind.Failed, "That address already has a Wing account with another sign-in method. Sign in that way here to keep your plan and matches."),
            HttpStatusCode.BadRequest
                => new AuthException(AuthErrorKind.Failed, badRequest),
            _ => new WingException(WingErrorKind.Http, "Wing couldn't sign you in right now. Try again.", (int)status)
            {
                ServerError = serverError,
            },
        };
    }
}
