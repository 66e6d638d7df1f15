using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wing.Platform;

/// <summary>
/// Known apps that are running, and those among them that have no window Wing
/// can read, with a hint asking the user to reopen them once.
/// </summary>
public static class OpenApps
{
    /// <summary>The display name of each known app's executable.</summary>
    static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["firefox"] = "Firefox", ["firefox-bin"] = "Firefox", ["firefox-esr"] = "Firefox",
        ["chrome"] = "Chrome", ["chromium"] = "Chromium", ["chromium-browser"] = "Chromium",
        ["brave"] = "Brave", ["msedge"] = "Edge", ["vivaldi-bin"] = "Vivaldi",
        ["opera"] = "Opera", ["zen"] = "Zen", ["zen-bin"] = "Zen",

        ["telegram-desktop"] = "Telegram", ["signal-desktop"] = "Signal", ["slack"] = "Slack",
        ["discord"] = "Discord", ["element-desktop"] = "Element", ["thunderbird"] = "Thunderbird",
        ["evolution"] = "Evolution", ["geary"] = "Geary",
    };

    /// <summary>Every process here right now that belongs to a known app.</summary>
    public static List<(int Pid, string AppName)> Running()
    {
        // One entry per process, so a browser with many processes appears many times; Silent
        // groups them by name.
        var running = new List<(int, string)>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            // Only the numeric entries in /proc are processes.
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                // The real binary, from /proc/<pid>/exe; a process whose exe
                // cannot be read is skipped.
                var target = new FileInfo(dir + "/exe").LinkTarget;
                // A missing link target gives a null file name and the process is skipped; a link
                // that cannot be read throws into the catch below.
                var file = Path.GetFileName(target);
                // Apps inside a Flatpak sandbox are left out.
                if (file is null || !Known.TryGetValue(file, out var app)
                    || IsSandboxed(dir)) continue;
                // Some Chromium builds name their binary chrome, e.g. /usr/lib/chromium/chrome,
                // and are told apart by the path.
                if (app == "Chrome" && target.Contains("chromium", StringComparison.OrdinalIgnoreCase)) app = "Chromium";
                running.Add((pid, app));
            }
            catch { /* that process is gone, or not ours to read */ }
        }
        return running;
    }

    /// <summary>
    /// Is this a sandboxed app? The sandbox leaves its info file in the
    /// process's root, and the app's cgroup names it.
    /// </summary>
    static bool IsSandboxed(string proc)
    {
        try
        {
            // Either mark is enough. A process whose files cannot be read counts as not sandboxed.
            return File.Exists(proc + "/root/.flatpak-info")
                || File.ReadAllText(proc + "/cgroup").Contains("app-flatpak-");
        }
        catch { return false; }
    }

    /// <summary>The running apps with no window Wing can read, each named once.</summary>
    public static List<string> Silent(IEnumerable<(int Pid, string AppName)> running,
        ISet<int> sharing) =>
        running.GroupBy(r => r.AppName)
               .Where(g => !g.Any(r => sharing.Contains(r.Pid)))
               .Select(g => g.Key)
               .OrderBy(n => n)
               .ToList();

    /// <summary>No hint when every running app is being read (or there is nothing running at all).</summary>
    public static string? Hint(IReadOnlyList<string> silent) => silent.Count switch
    {
        0 => null,
        1 => $"Close and reopen {silent[0]} once, so Wing can read it.",
        2 => $"Close and reopen {silent[0]} and {silent[1]} once, so Wing can read them.",
        _ => $"Close and reopen {string.Join(", ", silent.Take(silent.Count - 1))} and {silent[^1]} once, so Wing can read them.",
    };

}
