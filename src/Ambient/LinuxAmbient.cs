using Tmds.DBus;
using Wing.Reader;

namespace Wing.Ambient;

/// <summary>
/// Which windows and sources the ambient capability may watch.
/// </summary>
public static class LinuxAmbient
{
    /// <summary>
    /// The chat applications, by app key. An allow-list. No browsers in it:
    /// for a browser the gate is the site, not the application's name.
    /// </summary>
    private static readonly HashSet<string> ChatApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "telegram-desktop", "signal-desktop", "slack", "discord", "vesktop", "element-desktop",
        "zapzap", "wasistlos", "whatsapp-for-linux", "teams-for-linux", "fractal", "dino", "gajim",
    };

    /// <summary>Per-app watchlist group names. One row per app reads as a
    /// wall of switches; the chat apps are one group, and ticking inside a
    /// group is the individual control.</summary>
    public const string ChatGroup = "chat-apps";
    /// <summary>Chat sites live in browsers: they are not chat apps, and the
    /// key is the browser's.</summary>
    public const string SiteGroup = "chat-sites";

    /// <summary>A window is watched unless it is private or its source is not
    /// watched. Private windows are never watched: they are excluded from
    /// history and may hold secure content.</summary>
    public static bool Watches(AppWindow window, Settings settings)
        => !window.IsPrivate && Watches(window.App.Key, window.App.Title, settings);

    /// <summary>Is a watchlist group's switch on (absent means on)?</summary>
    public static bool On(Settings settings, string group)
        => !settings.WatchApps.TryGetValue(group, out var on) || on;

    /// <summary>Whether a read source is watched at all: its watchlist
    /// switch, then the group switch its app type falls in. An app Wing never reads (terminals,
    /// editors, password managers) is never watched, whatever the switches say.</summary>
    public static bool Watches(string key, string title, Settings settings, string? url = null)
    {
        if (Platform.Privacy.IsPrivate(new[] { key })) return false;
        // An explicit false for the key wins over every group switch. True only falls through, so
        // it cannot turn on an app whose group is off.
        if (settings.WatchApps.TryGetValue(key, out var state) && !state) return false;
        // Keys match case-insensitively; a chat app depends only on the chat group switch.
        if (ChatApps.Contains(key)) return On(settings, ChatGroup);
        // A browser needs the site group on and a title or url that looks like a chat site.
        if (AmbientPolicy.IsBrowser(key))
            return On(settings, SiteGroup) && AmbientPolicy.LooksLikeChatSite(title, url);
        // Any other application is watched only when all apps are allowed.
        return settings.AmbientAllApps;
    }
}

/// <summary>
/// Exists only on GNOME Mutter sessions; elsewhere calls to it fail.
/// </summary>
[DBusInterface("org.gnome.Mutter.IdleMonitor")]
public interface IIdleMonitor : IDBusObject
{
    Task<ulong> GetIdletimeAsync();
}
