using System;
using System.IO;
using System.Linq;
using Avalonia.Platform;
using Tmds.DBus;

namespace Wing.Platform;

// Everything about being a well-behaved Linux app: a launcher entry that also
// handles wing: links, an autostart entry, and GNOME keybindings for the bar
// (Ctrl+Alt+Space) and for copying from the focused window (Ctrl+Alt+C).
public static class Desktop
{
    /// <summary>
    /// The reverse-DNS id names the desktop entry files, the icon file and the Icon= key alike, so
    /// all three stay in step.
    /// </summary>
    public const string Id = "app.evtedor.wing";
    public const string ShortcutText = "Ctrl+Alt+Space";

    // How Ctrl sets the bar off. Active when the GNOME extension runs; otherwise
    // the key shown above is the way in.
    public static CtrlState Ctrl { get; set; }

    // The thing the user can actually do on this machine, said once and shown in
    // Settings, the tray and tips alike. It says the shortcut out loud only when
    // the Ctrl gesture is not there.
    public static string Gesture => Ctrl == CtrlState.Active ? "tap Ctrl twice" : $"press {ShortcutText}";
    public static string GestureName => Ctrl == CtrlState.Active ? "Ctrl twice" : ShortcutText;

    /// <summary>
    /// GSettings paths for relocatable schemas end in a slash, so Bind appends one after each id,
    /// as in ".../custom-keybindings/wing/".
    /// </summary>
    const string KeybindingRoot = "/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/";
    const string MediaKeys = "org.gnome.settings-daemon.plugins.media-keys";

    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// An empty XDG_DATA_HOME counts as unset and falls back to ~/.local/share, as the XDG base
    /// directory rules ask; ConfigHome does the same with ~/.config.
    /// </summary>
    internal static string DataHome => Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d
        ? d : Path.Combine(Home, ".local", "share");

    static string ConfigHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } d
        ? d : Path.Combine(Home, ".config");

    /// <summary>
    /// With no known process path the bare name is used and left to PATH lookup.
    /// </summary>
    internal static string Exe => Environment.ProcessPath ?? "wing";

    public static bool IsGnome =>
        (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "")
            .Contains("GNOME", StringComparison.OrdinalIgnoreCase);

    public static void OpenUrl(Uri url)
    {
        // The URI goes in as one argument with no shell between, and only the exception type is
        // logged, so the URL itself never reaches the log.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open")
            { ArgumentList = { url.AbsoluteUri }, UseShellExecute = false }); }
        catch (Exception ex) { Log.Write("open url: " + ex.GetType().Name); }
    }

    // gsettings wants a GVariant, and a string in one is quoted.
    public static string Variant(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    // A path quoted for a desktop entry's Exec line.
    static string Quote(string path) => "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    // One desktop entry, nothing variable in it but the command: the
    // applications entry also handles wing: links, the autostart one is
    // enabled for GNOME.
    static string Entry(string exec, bool autostart)
    {
        var d = new System.Text.StringBuilder();
        d.Append("[Desktop Entry]\nType=Application\nName=Wing\nComment=Know what to say next\n");
        d.Append("Exec=").Append(exec).Append('\n');
        // A desktop entry whose TryExec file is gone may be hidden, so a moved or deleted
        // executable drops out of the launcher.
        d.Append("TryExec=").Append(Exe).Append('\n');
        d.Append("Icon=").Append(Id).Append('\n');
        d.Append("Terminal=false\nCategories=Utility;\nStartupWMClass=wing\n");
        // Only the applications entry claims wing: links; the autostart copy gets the GNOME
        // autostart key in its place.
        if (autostart) d.Append("X-GNOME-Autostart-enabled=true\n");
        else d.Append("MimeType=x-scheme-handler/wing;\n");
        return d.ToString();
    }

    /// <summary>
    /// Puts Wing in the launcher and makes it the handler of its links, every
    /// start, so the entry always points at the executable that is running.
    /// </summary>
    public static void Register()
    {
        try
        {
            var apps = Path.Combine(DataHome, "applications");
            Directory.CreateDirectory(apps);
            // %u makes the desktop pass a single opened link as the argument, e.g. "/path/to/wing"
            // wing:something.
            File.WriteAllText(Path.Combine(apps, Id + ".desktop"),
                Entry(Quote(Exe) + " %u", autostart: false));
            InstallIcon();
            // xdg-mime takes the entry's file name, not its path, and looks it up in the
            // applications folder written above.
            Run("xdg-mime", "default", Id + ".desktop", "x-scheme-handler/wing");
        }
        catch (Exception ex) { Log.Write("register: " + ex.Message); }
    }

    // The icon the entry names. A package puts it under /usr/share; a copy run
    // from anywhere else does not, and is given one at home.
    static void InstallIcon()
    {
        var relative = Path.Combine("icons", "hicolor", "256x256", "apps", Id + ".png");
        var owned = Path.Combine(DataHome, relative);
        // An icon already present, at home or from a package, is never overwritten.
        if (File.Exists(owned) || File.Exists(Path.Combine("/usr/share", relative))) return;
        Directory.CreateDirectory(Path.GetDirectoryName(owned)!);
        using var mark = AssetLoader.Open(new Uri("avares://wing/Assets/orb-256.png"))!;
        using var file = File.Create(owned);
        mark.CopyTo(file);
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            var path = Path.Combine(ConfigHome, "autostart", Id + ".desktop");
            // Turning autostart off on a fresh account can hit a missing autostart folder; that
            // throws, and the throw is only logged.
            if (!on) { File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // --background goes only on the autostart entry; a launch from the launcher carries a
            // link or nothing.
            File.WriteAllText(path, Entry(Quote(Exe) + " --background", autostart: true));
        }
        catch (Exception ex) { Log.Write("autostart: " + ex.Message); }
    }

    /// <summary>
    /// The shortcuts, for GNOME. The system's own list is read and added to rather
    /// than replaced, so whatever the user had there stays.
    /// </summary>
    public static bool RegisterShortcut()
    {
        // Nothing is written outside GNOME. Both bindings below are joined with & and not &&, so
        // the copy key is still tried when the bar key fails.
        if (!IsGnome) return false;
        // Two keys: the bar, and copying from the focused window.
        return Bind("wing", "Wing", "<Control><Alt>space", "--bar")
             & Bind("wing-copy", "Wing: copy from this window", "<Control><Alt>c", "--copy");
    }

    static bool Bind(string id, string name, string keys, string argument)
    {
        var path = KeybindingRoot + id + "/";
        // The list is read before anything is set; a null here means gsettings or the schema is
        // not there, and no key is touched.
        var list = Run("gsettings", "get", MediaKeys, "custom-keybindings");
        if (list is null) return false;
        // The "schema:path" form addresses one relocatable keybinding.
        var key = $"{MediaKeys}.custom-keybinding:{path}";
        // && stops at the first refused key. Name, command and binding are all set before the path
        // joins the list, so a listed path is never half filled.
        var ok = Run("gsettings", "set", key, "name", Variant(name)) is not null
            && Run("gsettings", "set", key, "command", Variant(Quote(Exe) + " " + argument)) is not null
            && Run("gsettings", "set", key, "binding", Variant(keys)) is not null;
        if (!ok) { Log.Write("shortcut: gsettings refused it"); return false; }

        // A rerun finds its path already listed and adds no duplicate.
        if (!list.Contains(path))
        {
            // "@as []" is how gsettings prints an empty list. "['/a/', '/b/']" becomes "/a/" and
            // "/b/", and the empty case gives nothing.
            var entries = list.Replace("@as", "").Trim().Trim('[', ']')
                .Split(',').Select(s => s.Trim().Trim('\'')).Where(s => s.Length > 0).ToList();
            entries.Add(path);
            ok = Run("gsettings", "set", MediaKeys, "custom-keybindings",
                     "[" + string.Join(", ", entries.Select(p => $"'{p}'")) + "]") is not null;
        }
        return ok;
    }

    /// <summary>
    /// Null for every failure: no such program, a non-zero exit, or no exit within five seconds.
    /// Output is trimmed.
    /// </summary>
    public static string? Run(string file, params string[] args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(file)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi)!;
            // stdout is drained while waiting, so a child that fills the pipe is not left blocked
            // on it, and one that never closes it still meets the five seconds.
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(5000)) { p.Kill(); return null; }
            return p.ExitCode == 0 ? output.Result.Trim() : null;
        }
        catch { return null; }
    }
}
