// A stand-in for the Wing server: the accounts, sessions, sign-ins and purchases it holds, in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WingServer;

public sealed class Account
{
    public string Id { get; } = "u_" + Ids.Token(8);
    public string Kind { get; set; } = "anonymous";
    public string? Email { get; set; }
    public string? Provider { get; set; }
    public DateTime SignedInAt { get; set; } = DateTime.UtcNow;
    public string Plan { get; set; } = "free";
    public string? BilledBy { get; set; }
    public string? Interval { get; set; }
    /// <summary>Messages used on Free, for good; reads used this month on a paid plan.</summary>
    public int FreeUsed { get; set; }
    public int ReadsUsed { get; set; }
    public int PackReads { get; set; }
    /// <summary>When Wing asked on its own, for the limit on reads it does by itself.</summary>
    public List<DateTime> AmbientAsks { get; } = new();
    public Dictionary<string, Match> Matches { get; } = new();
    /// <summary>What Wing told the server it did: asks, picks, reports. Export hands it back.</summary>
    public List<JsonObject> History { get; } = new();
}

public sealed record Match(string Id, string Name, List<string> Apps, string LinkedFrom);

public sealed record Session(string UserId, string Access, DateTime Expires, string Refresh);

/// <summary>A sign-in waiting for its code or link to come back, checked against the PKCE challenge.</summary>
public sealed record PendingSignIn(string Challenge, string Email, string Provider, string? FromUser);

public static class Ids
{
    public static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>S256: the verifier's SHA-256, base64url without padding.</summary>
    public static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed class Store(TimeSpan accessLifetime)
{
    readonly object _gate = new();
    readonly Dictionary<string, Account> _accounts = new();
    readonly Dictionary<string, Session> _byAccess = new();
    readonly Dictionary<string, Session> _byRefresh = new();
    readonly HashSet<string> _spent = new();
    readonly Dictionary<string, PendingSignIn> _pending = new();
    readonly Dictionary<string, (string Plan, bool Used)> _claims = new();

    public string? LastGoogleLink { get; private set; }
    public string? LastEmailLink { get; private set; }

    public object Gate => _gate;

    public JsonObject Issue(Account a)
    {
        lock (_gate)
        {
            _accounts[a.Id] = a;
            var s = new Session(a.Id, "at_" + Ids.Token(16), DateTime.UtcNow + accessLifetime, "rt_" + Ids.Token(16));
            _byAccess[s.Access] = s;
            _byRefresh[s.Refresh] = s;
            return new JsonObject
            {
                ["access_token"] = s.Access,
                ["refresh_token"] = s.Refresh,
                ["expires_in"] = (int)accessLifetime.TotalSeconds,
                ["user"] = new JsonObject { ["id"] = a.Id, ["kind"] = a.Kind },
            };
        }
    }

    /// <summary>The account behind a live access token; a stale or revoked one is nobody's.</summary>
    public Account? ByAccess(string? token)
    {
        lock (_gate)
        {
            if (token is null || !_byAccess.TryGetValue(token, out var s) || s.Expires < DateTime.UtcNow) return null;
            return _accounts.GetValueOrDefault(s.UserId);
        }
    }

    /// <summary>Spends a refresh token for a new pair. A spent or unknown one ends the session.</summary>
    public JsonObject? Rotate(string refresh)
    {
        Account? a;
        lock (_gate)
        {
            if (_spent.Contains(refresh) || !_byRefresh.TryGetValue(refresh, out var s)) return null;
            _spent.Add(refresh);
            _byRefresh.Remove(refresh);
            _byAccess.Remove(s.Access);
            a = _accounts.GetValueOrDefault(s.UserId);
        }
        return a is null ? null : Issue(a);
    }

    public void EndSession(string? access, string? refresh)
    {
        lock (_gate)
        {
            foreach (var s in _byAccess.Values.Where(s => s.Access == access || s.Refresh == refresh).ToList())
            {
                _byAccess.Remove(s.Access);
                _byRefresh.Remove(s.Refresh);
            }
        }
    }

    /// <summary>Deletes the account and every session it has.</summary>
    public void Delete(Account a)
    {
        lock (_gate)
        {
            _accounts.Remove(a.Id);
            foreach (var s in _byAccess.Values.Where(s => s.UserId == a.Id).ToList())
            {
                _byAccess.Remove(s.Access);
                _byRefresh.Remove(s.Refresh);
            }
        }
    }

    public string StartSignIn(string challenge, string email, string provider, string? fromUser, string prefix)
    {
        var secret = prefix + Ids.Token(12);
        lock (_gate) _pending[secret] = new PendingSignIn(challenge, email, provider, fromUser);
        var link = provider == "google"
            ? "wing://auth/callback?code=" + secret
            : "wing://auth/email#token=" + secret;
        if (provider == "google") LastGoogleLink = link; else LastEmailLink = link;
        Console.WriteLine($"sign-in link ({provider}, {email}): {link}");
        return secret;
    }

    /// <summary>
    /// A code or link coming back with its verifier: single use, and only for the device that
    /// started it. The account with that address signs in; a first sign-in keeps the anonymous
    /// account it started from.
    /// </summary>
    public Account? FinishSignIn(string secret, string verifier)
    {
        lock (_gate)
        {
            if (!_pending.Remove(secret, out var p) || Ids.Challenge(verifier) != p.Challenge) return null;
            var a = _accounts.Values.FirstOrDefault(x => x.Email == p.Email && x.Kind == "account")
                    ?? (p.FromUser is { } from && _accounts.GetValueOrDefault(from) is { Kind: "anonymous" } anon ? anon : new Account());
            a.Kind = "account";
            a.Email = p.Email;
            a.Provider = p.Provider;
            a.SignedInAt = DateTime.UtcNow;
            return a;
        }
    }

    public string NewClaim(string plan)
    {
        var code = $"{Ids.Token(2)}-{Ids.Token(2)}".ToUpperInvariant();
        lock (_gate) _claims[code] = (plan, false);
        return code;
    }

    /// <summary>The plan a claim code unlocks; null for a code never issued, "" for one already used.</summary>
    public string? Claim(string code)
    {
        lock (_gate)
        {
            if (!_claims.TryGetValue(code, out var c)) return null;
            if (c.Used) return "";
            _claims[code] = (c.Plan, true);
            return c.Plan;
        }
    }
}
