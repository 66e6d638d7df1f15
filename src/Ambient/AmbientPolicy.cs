using System.Text.RegularExpressions;
using Wing.Automation;

namespace Wing.Ambient;

/// <summary>
/// What we will and won't watch.
/// </summary>
public static class AmbientPolicy
{
    /// <summary>
    /// This is built lazily and without a lock. Two threads racing build identical regexes, so the
    /// race costs only an extra build.
    /// </summary>
    private static Regex? _chatSites;

    /// <summary>Human label for an app key (tables, Settings, the updater's note).</summary>
    public static string DisplayName(string key)
    {
        // ChatApps are searched before Browsers, so a key in both gets its chat-app name.
        foreach (var (k, name) in ChatApps)
            if (k == key) return name;
        foreach (var (k, name) in Browsers)
            if (k == key) return name;
        // An unknown key is shown capitalised, e.g. "notion" becomes "Notion". An empty key gives
        // "this app".
        return key.Length > 0 ? char.ToUpper(key[0]) + key[1..] : "this app";
    }

    /// <summary>
    /// Keys are compared exactly and case-sensitively, so a key must arrive in the same lowercase
    /// form as these tables.
    /// </summary>
    public static bool IsDenied(string key) => DeniedApps.Contains(key);

    /// <summary>
    /// Whether the app is one we never read.
    /// </summary>
    public static bool NeverRead(ForegroundApp? app)
        => app != null && IsDenied(app.Key);

    /// <summary>True for the browsers we know by executable name.</summary>
    public static bool IsBrowser(string key) => Browsers.Any(b => b.key == key);

    /// <summary>True for the apps that carry chat by default.</summary>
    public static bool IsChatApp(string key) => ChatApps.Any(a => a.key == key);

    public static Verdict VerdictFor(ForegroundApp app, Settings settings)
    {
        var key = app.Key;
        // The deny list is checked first. Neither a Settings tick nor AmbientAllApps can make a
        // denied app watched.
        if (IsDenied(key)) return Verdict.Skip;

        // An explicit choice wins over AmbientAllApps and the defaults. An unticked entry skips
        // even a default chat app.
        if (settings.WatchApps.TryGetValue(key, out var chosen))
        {
            if (!chosen) return Verdict.Skip;

            // A browser tick means the chat sites in it, not every tab the
            // person opens.
            if (!IsBrowser(key)) return Verdict.Watch;
            return Verdict.WatchIfChatSite;
        }

        // With AmbientAllApps on, a browser without its own entry is watched in full, not only on
        // chat sites.
        if (settings.AmbientAllApps) return Verdict.Watch;

        if (IsChatApp(key)) return Verdict.Watch;
        if (IsBrowser(key)) return Verdict.WatchIfChatSite;
        return Verdict.Skip;
    }

    /// <summary>
    /// Whether a browser window is one of the chat sites Wing knows how to
    /// read — any of <see cref="ChatSiteWords"/> in the title or the address.
    /// The words are matched as whole names ("x.com" never matches "fox.com").
    /// </summary>
    public static bool LooksLikeChatSite(string? title, string? url)
    {
        // A word must not touch a letter, digit or hyphen on either side. A dot is allowed, so
        // "whatsapp" also matches inside "web.whatsapp.com".
        _chatSites ??= new Regex(
            @"(?<![a-z0-9-])(?:" +
            string.Join("|", ChatSiteWords.Select(Regex.Escape)) +
            @")(?![a-z0-9-])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // Null or blank inputs are skipped. A match in either the title or the url is enough.
        return new[] { title, url }.Any(s => !string.IsNullOrWhiteSpace(s) && _chatSites.IsMatch(s!));
    }

    public static string DefaultListDescription =>
        "WhatsApp, Telegram, Signal, Slack, Discord, Teams, Messenger, and your browser on Tinder, Bumble, Hinge, WhatsApp Web, Messenger, LinkedIn or X.";

    // MARK: Tiers

    /// <summary>Chat apps we carry by default.</summary>
    public static readonly (string key, string name)[] ChatApps =
    [
        ("whatsapp", "WhatsApp"),
        ("telegram", "Telegram"),
        ("signal", "Signal"),
        ("slack", "Slack"),
        ("discord", "Discord"),
        ("ms-teams", "Microsoft Teams"),
        ("teams", "Microsoft Teams (classic)"),
        ("messenger", "Messenger"),
        ("instagram", "Instagram"),
    ];

    /// <summary>Browsers we try to read, matched by executable name.</summary>
    public static readonly (string key, string name)[] Browsers =
    [
        ("chrome", "Google Chrome"),
        ("msedge", "Microsoft Edge"),
        ("firefox", "Firefox"),
        ("brave", "Brave"),
        ("opera", "Opera"),
        ("vivaldi", "Vivaldi"),
        ("arc", "Arc"),
        ("chromium", "Chromium"),
        ("zen", "Zen"),
    ];

    /// <summary>
    /// Terms that mean a chat site wherever they appear — in a browser tab's
    /// title or its address alike.
    /// </summary>
    public static readonly string[] ChatSiteWords =
    [
        "tinder", "bumble", "hinge", "okcupid", "badoo", "grindr", "feeld",
        "web.whatsapp", "whatsapp", "messenger.com", "messenger",
        "instagram.com", "linkedin.com", "x.com", "twitter.com",
    ];

    /// <summary>
    /// Never read here: terminals, code editors and password managers.
    /// </summary>
    public static readonly string[] DeniedApps =
    [
        "windowsterminal",
        "cmd", "powershell", "pwsh", "conhost",
        "code", "code - insiders", "cursor", "devenv", "rider64", "idea64", "pycharm64",
        "webstorm64", "clion64", "goland64", "notepad++", "sublime_text", "zed",
        "1password", "bitwarden", "keepass", "keepassxc", "dashlane", "lastpass",
        "nordpass", "enpass", "protonpass", "keeperpasswordmanager",
    ];
}
