using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wing.Platform;

/// <summary>
/// What Wing never reads: terminals, editors and IDEs, password managers,
/// Flatpaks whose app is unknown, and whatever the ambient policy denies.
/// </summary>
public static class Privacy
{
    /// <summary>
    /// This name is in the Private set, so passing it for an unidentified Flatpak always makes the
    /// app private.
    /// </summary>
    public const string UnknownFlatpak = "flatpak-unknown";

    /// <summary>
    /// One private name among several makes the whole set private. Null and blank names are
    /// skipped, and an empty sequence is not private.
    /// </summary>
    public static bool IsPrivate(IEnumerable<string?> names)
    {
        foreach (var n in names)
        {
            if (string.IsNullOrWhiteSpace(n)) continue;
            // Every check after this sees the name trimmed and lower-cased.
            var p = n.Trim().ToLowerInvariant();
            if (Private.Contains(p) ||
                Ambient.AmbientPolicy.IsDenied(p)) return true;
            // JetBrains IDEs and KeePassXC's helpers go by many names.
            if (p.Contains("jetbrains") || p.StartsWith("org.keepassxc")) return true;
            // A path also matches by its file name: "/usr/bin/kitty" is checked as "kitty".
            if (Private.Contains(Path.GetFileNameWithoutExtension(p))) return true;
        }
        return false;
    }

    /// <summary>
    /// A null app is not private.
    /// </summary>
    public static bool IsPrivate(Ambient.ForegroundApp? app) =>
        app is not null && IsPrivate(new[] { app.ProcessName });

    /// <summary>
    /// One key per app for the names its executable goes by on different
    /// distros; Chromium can run as <c>chrome</c> and is told apart by its name.
    /// </summary>
    public static string ProcessKey(string process, string appName)
    {
        var p = process.ToLowerInvariant();
        // Checked before the switch, which would leave "chrome" as it is.
        if (p == "chrome" && appName.StartsWith("Chromium", StringComparison.OrdinalIgnoreCase)) return "chromium";
        // Names not listed come back as given, case included.
        return p switch
        {
            "firefox-bin" or "firefox-esr" => "firefox",
            "chromium-browser" => "chromium",
            "google-chrome" or "google-chrome-stable" => "chrome",
            "brave-browser" => "brave",
            "microsoft-edge" or "microsoft-edge-stable" => "msedge",
            "vivaldi-bin" => "vivaldi",
            "zen-bin" => "zen",
            _ => process,
        };
    }

    /// <summary>
    /// The running app behind a process name, shown the way its settings call it —
    /// never the binary's name.
    /// </summary>
    public static string DisplayName(string key) =>
        Names.TryGetValue(key, out var name) ? name : Ambient.AmbientPolicy.DisplayName(key);

    /// <summary>
    /// The match is on the whole name, not a part of it, so short entries like "st" or "code" catch
    /// only that exact name.
    /// </summary>
    static readonly HashSet<string> Private = new(StringComparer.OrdinalIgnoreCase)
    {
        // Terminals: a prompt, a command and its output — dotfiles, tokens,
        // and whatever a script just printed.
        "gnome-terminal", "gnome-terminal-server", "kgx", "gnome-console", "ptyxis",
        "ptyxis-agent", "konsole", "yakuake", "xterm", "uxterm", "alacritty", "kitty",
        "wezterm", "wezterm-gui", "tilix", "xfce4-terminal", "foot", "ghostty",
        "terminator", "terminology", "st", "urxvt", "mate-terminal", "lxterminal",
        "qterminal", "deepin-terminal", "blackbox", "warp", "warp-terminal",
        "guake", "tilda", "sakura", "hyper", "tabby", "cool-retro-term",
        "io.elementary.terminal", "prompt",

        // Editors and IDEs: a file's contents, its path, and anything the
        // editor knows.
        "code", "code-insiders", "code-oss", "codium", "vscodium", "cursor", "windsurf",
        "idea", "pycharm", "webstorm", "clion", "goland", "rider", "phpstorm", "rubymine",
        "datagrip", "dataspell", "rustrover", "studio", "android-studio",
        "sublime_text", "zed", "zed-editor", "gnome-builder", "emacs", "gvim", "nvim-qt",
        "neovide", "kate", "kdevelop", "geany", "qtcreator", "codeblocks", "lapce",
        "eclipse", "netbeans", "spyder", "io.elementary.code", "pulsar", "atom", "brackets",
        "bluefish", "lite-xl",

        // Password managers proper, with both spellings of KWallet's manager.
        "keepassxc", "keepass2", "keepassx", "seahorse", "secrets", "gnome-secrets",
        "1password", "bitwarden", "enpass", "proton-pass", "protonpass", "dashlane",
        "lastpass", "nordpass", "buttercup", "kwalletmanager5", "kwalletmanager",
        "authenticator", "qtpass", "qt-pass", "gnome-passwordsafe", "org.gnome.passwordsafe",
        "passwords", "password-safe",

        // A Flatpak whose app could not be identified: what it is cannot be
        // known, so it is not read.
        UnknownFlatpak,
    };

    /// <summary>
    /// What each process key is called in the app's own settings.
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["firefox"] = "Firefox", ["firefox-bin"] = "Firefox", ["chrome"] = "Chrome",
        ["chromium"] = "Chromium", ["chromium-browser"] = "Chromium",
        ["brave"] = "Brave", ["msedge"] = "Edge",

        ["telegram-desktop"] = "Telegram", ["signal-desktop"] = "Signal", ["slack"] = "Slack",
        ["discord"] = "Discord", ["vesktop"] = "Discord", ["element-desktop"] = "Element",
        ["thunderbird"] = "Thunderbird", ["evolution"] = "Evolution", ["geary"] = "Geary",
        ["zapzap"] = "WhatsApp", ["wasistlos"] = "WhatsApp",

        ["gnome-text-editor"] = "Text Editor", ["soffice.bin"] = "LibreOffice",
        ["nautilus"] = "Files", ["gnome-control-center"] = "Settings",

        ["gnome-terminal-server"] = "Terminal", ["gnome-terminal"] = "Terminal",
        ["ptyxis"] = "Terminal", ["kgx"] = "Console", ["konsole"] = "Konsole",
        ["xfce4-terminal"] = "Terminal",

        ["code"] = "VS Code",
        ["keepassxc"] = "KeePassXC", ["1password"] = "1Password",
        ["bitwarden"] = "Bitwarden", ["seahorse"] = "Passwords and Keys",
    };
}
