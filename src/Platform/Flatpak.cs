using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Wing.Platform;

/// <summary>
/// The app a Flatpak window belongs to. The sandbox's own <c>exe</c> is
/// <c>bwrap</c> for all of them; the cgroup names the app.
/// <code>/sys/fs/cgroup/user.slice/user-1000.slice/user@1000.service/app.slice/app-flatpak-org.telegram.desktop-2005772.scope</code>
/// each desktop session opens its scopes in a systemd slice of its own, so
/// what is read is the app name and not the prefix before it.
/// </summary>
public static class Flatpak
{
    /// <summary>
    /// The id ends at the first "-&lt;digits&gt;.scope". For
    /// "app-flatpak-com.example\x2dapp-123.scope" it gives com.example-app. A cgroup with no
    /// Flatpak scope gives null.
    /// </summary>
    public static string? AppId(string cgroup)
    {
        // The cgroup names the app id with its dashes written as \x2d, per
        // systemd's escaping.
        var m = Regex.Match(cgroup, @"app-flatpak-([A-Za-z0-9._\\x-]+?)-\d+\.scope");
        return m.Success ? m.Groups[1].Value.Replace("\\x2d", "-") : null;
    }

    /// <summary>
    /// Resolve a sandbox to a process key the rest of Wing can detect: the app
    /// id from its cgroup when the screen gave one, otherwise the title, which
    /// is all a window always has.
    /// </summary>
    public static string? Process(string? id, string appName)
    {
        // Once an id is known the title is never consulted, so an id missing from the table gives
        // null even when the title would match.
        if (id is not null) return ById.GetValueOrDefault(id);
        // Titles are trimmed and compared without case, so " telegram" maps to telegram-desktop.
        return ByName.GetValueOrDefault(appName.Trim());
    }

    // The apps behind the sandbox identifiers.
    static readonly Dictionary<string, string> ById = new(StringComparer.OrdinalIgnoreCase)
    {
        ["org.mozilla.firefox"] = "firefox", ["org.chromium.Chromium"] = "chromium",
        ["com.google.Chrome"] = "chrome", ["com.brave.Browser"] = "brave",
        ["com.microsoft.Edge"] = "msedge", ["com.vivaldi.Vivaldi"] = "vivaldi",
        ["com.opera.Opera"] = "opera", ["app.zen_browser.zen"] = "zen",
        ["org.gnome.Epiphany"] = "epiphany",

        ["org.telegram.desktop"] = "telegram-desktop", ["org.signal.Signal"] = "signal-desktop",
        ["com.slack.Slack"] = "slack", ["com.discordapp.Discord"] = "discord",
        ["dev.vencord.Vesktop"] = "vesktop", ["im.riot.Riot"] = "element-desktop",
        ["com.exampledev.zapzap"] = "zapzap", ["com.github.exampledev.WhatsAppForLinux"] = "whatsapp-for-linux",

        ["org.gnome.Fractal"] = "fractal", ["org.mozilla.Thunderbird"] = "thunderbird",
        ["org.gnome.Geary"] = "geary", ["org.gnome.Evolution"] = "evolution",
        ["com.github.exampledev.teams_for_linux"] = "teams-for-linux",

        ["org.libreoffice.LibreOffice"] = "soffice.bin",
    };

    // And the ones only the title says, which is all anything at all tells you
    // once the app is behind a sandbox.
    static readonly Dictionary<string, string> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Firefox"] = "firefox", ["Chromium"] = "chromium", ["Google Chrome"] = "chrome",
        ["Brave"] = "brave", ["Microsoft Edge"] = "msedge",

        ["Telegram"] = "telegram-desktop", ["TelegramDesktop"] = "telegram-desktop",
        ["Signal"] = "signal-desktop", ["Slack"] = "slack", ["Discord"] = "discord",
        ["Element"] = "element-desktop", ["ZapZap"] = "zapzap",

        ["Thunderbird"] = "thunderbird",
    };
}
