using System.Diagnostics;
using Wing.Api;

namespace Wing.Tests;

/// <summary>The jobs started from the command line, each run as the built program.</summary>
public class CommandLineTests
{
    [Fact]
    public void Version_prints_the_three_part_version()
    {
        var (code, output) = WingProcess.Run("--version");
        Assert.Equal(0, code);
        Assert.Equal(WingApi.Version, output.Trim());
    }

    [Fact]
    public void Smoke_passes_and_writes_its_report()
    {
        var report = Path.Combine(Log.Dir, "smoke.txt");
        if (File.Exists(report)) File.Delete(report);
        var (code, output) = WingProcess.Run("--smoke");
        Assert.True(code == 0, output);
        Assert.Contains("SMOKE PASS", File.ReadAllText(report));
        Assert.Contains("PASS server: answers at " + Settings.Shared.BaseUrlClean, output);
    }

    [Fact]
    public void Render_draws_each_window_to_a_png()
    {
        var dir = Directory.CreateTempSubdirectory("wing-shots-").FullName;
        var (code, output) = WingProcess.Run("--render", dir);
        Assert.True(code == 0, output);
        foreach (var name in new[] { "orb", "bubble", "account", "card-idle", "card-replies", "card-answer", "card-out-of-reads" })
        {
            var png = File.ReadAllBytes(Path.Combine(dir, name + ".png"));
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
        }
    }

    [Fact]
    public async Task Read_prints_the_gtk_window_in_front_and_nothing_of_a_terminal()
    {
        using (await ChatWindow.OpenAsync("Amara - Chat", "Amara: Are we still on for Friday?", "You: Wouldn't miss it.",
                   "Amara: Amara said, Fine, ready at eight."))
        {
            var (code, text) = WingProcess.Run("--read", "--text");
            Assert.Equal(0, code);
            Assert.Contains("Amara: Are we still on for Friday?", text);
            Assert.Contains("You: Wouldn't miss it.", text);
            // A word that starts like a receipt is no receipt.
            Assert.Contains("Amara: Fine, ready at eight.", text);
        }
        using (await ChatWindow.StartAsync("notes", "xfce4-terminal", ["--disable-server", "-T", "notes", "-x", "sh", "-c", "echo secret-token-42; sleep 60"]))
        {
            var (_, summary) = WingProcess.Run("--read");
            Assert.Contains("private: yes", summary);
            var (_, text) = WingProcess.Run("--read", "--text");
            Assert.DoesNotContain("secret-token-42", text);
            Assert.Equal("", text.Trim());
        }
    }

    [Fact]
    public void A_second_launch_hands_its_message_to_the_running_copy()
    {
        using var first = WingProcess.Start("--background");
        try
        {
            // The running copy is up once its socket answers.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(Platform.SingleInstance.SocketPath) && DateTime.UtcNow < deadline) Thread.Sleep(200);
            Thread.Sleep(1000);
            var watch = Stopwatch.StartNew();
            var (code, _) = WingProcess.Run("--bar");
            Assert.Equal(0, code);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "the second launch started a copy of its own");
            Assert.False(first.HasExited);
            // The card, a window titled "Wing", is now on the display of the first copy.
            string? found = null;
            for (var i = 0; i < 30 && string.IsNullOrWhiteSpace(found); i++, Thread.Sleep(300))
                found = Platform.Desktop.Run("xdotool", "search", "--onlyvisible", "--name", "^Wing$");
            Assert.False(string.IsNullOrWhiteSpace(found));
        }
        finally { first.Kill(true); first.WaitForExit(5000); }
    }
}
