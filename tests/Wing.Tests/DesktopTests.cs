using Avalonia.Headless.XUnit;
using Wing.Platform;

namespace Wing.Tests;

/// <summary>The account window's switches, and Wing's place on the desktop: launcher, autostart, shortcuts, Ctrl twice.</summary>
public class DesktopTests
{
    static string Saved => File.ReadAllText(Settings.FilePath);

    static string Autostart => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", "autostart", Desktop.Id + ".desktop");

    [AvaloniaFact]
    public void Each_switch_is_saved_and_changes_what_it_governs()
    {
        var coordinator = Desk.Wing;

        coordinator.SetOrb(false);
        Assert.False(coordinator.Orb.IsVisible);
        Assert.Contains("\"bubble_on\": false", Saved);
        coordinator.SetOrb(true);
        Assert.True(coordinator.Orb.IsVisible);

        coordinator.SetAutostart(true);
        Assert.Contains(" --background", File.ReadAllText(Autostart));
        coordinator.SetAutostart(false);
        Assert.False(File.Exists(Autostart));
        Assert.Contains("\"start_with_windows\": false", Saved);

        coordinator.SetWatch("chat-apps", false);
        coordinator.SetWatch("*", true);
        Assert.Contains("\"chat-apps\": false", Saved);
        Assert.Contains("\"ambient_all_apps\": true", Saved);
        coordinator.SetWatch("chat-apps", true);
        coordinator.SetWatch("*", false);

        coordinator.SetAmbient(false);
        Assert.Contains("\"ambient_on\": false", Saved);
        coordinator.SetAmbient(true);

        // A settings file that can't be read is not written over with defaults.
        var kept = Saved;
        File.WriteAllText(Settings.FilePath, kept[..^3]);
        Settings.Load().Save();
        Assert.Equal(kept[..^3], Saved);
        File.WriteAllText(Settings.FilePath, kept);
    }

    [Fact]
    public void On_gnome_the_shortcuts_join_the_users_own_and_a_rerun_adds_nothing()
    {
        const string list = "org.gnome.settings-daemon.plugins.media-keys";
        Desktop.Run("gsettings", "set", list, "custom-keybindings", "['/mine/']");
        Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", "GNOME");
        try
        {
            Assert.True(Desktop.RegisterShortcut());
            Assert.True(Desktop.RegisterShortcut());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", null); }
        Assert.Equal("['/mine/', '/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/wing/', "
            + "'/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/wing-copy/']",
            Desktop.Run("gsettings", "get", list, "custom-keybindings"));
        Assert.Equal("'<Control><Alt>c'", Desktop.Run("gsettings", "get",
            list + ".custom-keybinding:/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/wing-copy/", "binding"));
        // Elsewhere nothing is written.
        Assert.False(Desktop.RegisterShortcut());
    }

    [Fact]
    public void Ctrl_twice_installs_and_enables_the_extension_and_runs_after_the_next_login()
    {
        var folder = Path.Combine(Desktop.DataHome, "gnome-shell", "extensions", DoubleCtrl.Uuid);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", "GNOME");
        try
        {
            using (new StandIn("gnome-shell.py", "org.gnome.Shell"))
                Assert.Equal((CtrlState.NextLogin, true), DoubleCtrl.Set());
            Assert.Contains("'" + DoubleCtrl.Uuid + "'", Desktop.Run("gsettings", "get", "org.gnome.shell", "enabled-extensions"));
            Assert.Contains("const WING = \"" + Desktop.Exe + "\";", File.ReadAllText(Path.Combine(folder, "extension.js")));

            // Logged back in: the Shell has loaded it.
            using (new StandIn("gnome-shell.py", "org.gnome.Shell"))
                Assert.Equal((CtrlState.Active, false), DoubleCtrl.Set());
            // A Shell older than 45 can't run it.
            using (new StandIn("gnome-shell.py", "org.gnome.Shell", "44.2"))
                Assert.Equal(CtrlState.Unavailable, DoubleCtrl.Set().State);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", null); }
    }
}
