using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform;

namespace Wing.Platform;

/// <summary>
/// Getting Wing opened by tapping Ctrl twice, through a GNOME Shell extension:
/// installing the extension, switching it on, and the honest answer about
/// whether it runs.
/// </summary>
public static class DoubleCtrl
{
    public const string Uuid = "wing@evtedor.app";
    const string Shell = "org.gnome.shell";

    /// <summary>
    /// GNOME looks for a user extension in a folder named exactly after its uuid.
    /// </summary>
    static string Folder =>
        Path.Combine(Desktop.DataHome, "gnome-shell", "extensions", Uuid);

    /// <summary>
    /// Enables the extension and reports what came of it, and whether its folder
    /// was new. The files are a copy of the embedded resources, and a file is
    /// only written when its content has changed.
    /// </summary>
    public static (CtrlState State, bool Restart) Set()
    {
        try
        {
            // ShellVersion prints like "(<'46.0'>,)", read as 46. An unreadable reply reads as 0,
            // and anything below 45 is treated as unable to run the extension.
            if (!Desktop.IsGnome || ShellMajor(Shells("org.freedesktop.DBus.Properties.Get",
                    "org.gnome.Shell.Extensions", "ShellVersion")) < 45)
                return (CtrlState.Unavailable, false);

            // Only an exact "true" stops here; null or other output carries on.
            if (Desktop.Run("gsettings", "get", Shell, "disable-user-extensions") == "true")
                return (CtrlState.Unavailable, false);
            // GNOME keeps two switches — the session's own kill and a list of
            // uuids — and both are checked.
            if (Names(Desktop.Run("gsettings", "get", Shell, "disabled-extensions")).Contains(Uuid))
                return (CtrlState.Unavailable, false);

            // Taken before Write, which creates the folder, so Restart is true only on the first
            // install.
            var created = !Directory.Exists(Folder);
            Write(Folder, Desktop.Exe);

            var enabled = Names(Desktop.Run("gsettings", "get", Shell, "enabled-extensions"));
            if (!enabled.Contains(Uuid))
            {
                enabled.Add(Uuid);
                // The whole list is written back with every uuid quoted, so other extensions stay
                // enabled.
                if (Desktop.Run("gsettings", "set", Shell, "enabled-extensions",
                        "[" + string.Join(", ", enabled.Select(Desktop.Variant)) + "]") is null)
                    return (CtrlState.Unavailable, false);
            }
            return (State(Shells("org.gnome.Shell.Extensions.GetExtensionInfo", Uuid)), created);
        }
        catch (Exception ex) { Log.Write("ctrl twice: " + ex.GetType().Name); return (CtrlState.Unavailable, false); }
    }

    static string? Shells(string method, params string[] args) =>
        Desktop.Run("gdbus", ["call", "--session", "--dest", "org.gnome.Shell", "--object-path", "/org/gnome/Shell", "--method", method, .. args]);

    /// <summary>
    /// Writes the two files, and only writes a file whose content has changed —
    /// so two windows opening at once cannot truncate each other's copy.
    /// </summary>
    public static void Write(string folder, string exe)
    {
        Directory.CreateDirectory(folder);
        Put(Path.Combine(folder, "metadata.json"), Embedded("extension.metadata.json"));
        // The path goes in as a JSON string, quotes included: /opt/wing/wing becomes
        // "/opt/wing/wing", with any quote or backslash escaped.
        Put(Path.Combine(folder, "extension.js"),
            Embedded("extension.js").Replace("__WING__", JsonSerializer.Serialize(exe)));
    }

    static void Put(string file, string text)
    {
        if (!File.Exists(file) || File.ReadAllText(file) != text) File.WriteAllText(file, text);
    }

    static string Embedded(string name)
    {
        // A missing resource throws, and Set reports that as Unavailable.
        using var stream = typeof(DoubleCtrl).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static List<string> Names(string? list) =>
        list is null ? [] : Regex.Matches(list, "'([^']*)'").Select(m => m.Groups[1].Value).ToList();

    public static int ShellMajor(string? version) =>
        version is not null && Regex.Match(version, @"'(\d+)") is { Success: true } m
            ? int.Parse(m.Groups[1].Value) : 0;

    /// <summary>
    /// What GetExtensionInfo said about it: no state yet means it runs after the
    /// next login, states 3, 4 and 99 mean it cannot run, anything else that it is active.
    /// </summary>
    public static CtrlState State(string? info)
    {
        if (info is null) return CtrlState.Unavailable;
        // GVariant prints the state as a double, e.g. "'state': <1.0>"; only the digits before the
        // point are compared.
        var m = Regex.Match(info, @"'state': <(\d+)");
        return !m.Success ? CtrlState.NextLogin : m.Groups[1].Value switch
        {
            "3" or "4" or "99" => CtrlState.Unavailable,
            _ => CtrlState.Active,
        };
    }
}
