using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Wing.Auth;

/// <summary>
/// One session as the server hands it out: a short-lived access token and the rotating refresh
/// token that buys the next one. IssuedAt is set on arrival, so the lifetime counts from then.
/// </summary>
public sealed class TokenPair
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    /// <summary>Seconds the access token lives.</summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("user")] public SessionUser? User { get; set; }
    [JsonPropertyName("issued_at")] public DateTime IssuedAt { get; set; }

    /// <summary>Within a minute of running out, or past it.</summary>
    [JsonIgnore] public bool ExpiresSoon => DateTime.UtcNow >= IssuedAt.AddSeconds(ExpiresIn - 60);
}

public sealed class SessionUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>"account" or "anonymous".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
}

public enum AuthErrorKind
{
    MissingConfig,
    SignedOut,
    SessionEnded,
    Failed,
    RateLimited,
    ProviderUnavailable,
}

public sealed class AuthException(AuthErrorKind kind, string message) : Exception(message)
{
    public AuthErrorKind Kind { get; } = kind;
}

/// <summary>Proof Key for Code Exchange (RFC 7636): a random verifier kept here, its S256 challenge sent.</summary>
public static class Pkce
{
    public static string Verifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
