using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Wing.Ambient;
using Wing.Api;
using Wing.Reader;

namespace Wing.Tests;

/// <summary>Suggestions as you chat: the orb's dot and bubble, and the rules they rest on.</summary>
public class AmbientTests
{
    static string? Tip(Coordinator c) => ToolTip.GetTip(c.Orb) as string;

    static Task Says(Coordinator c, string words) =>
        Shown.UntilAsync(() => Task.FromResult(Tip(c)?.Contains(words, StringComparison.OrdinalIgnoreCase) == true), "the orb never said: " + words);

    /// <summary>The conversation as it stands is one Wing has seen, as its first look would leave it.</summary>
    static async Task SeenAsync(Coordinator c, ChatWindow chat) => c.Hit(chat.Window, await AtSpiReader.ReadAsync(chat.Window));

    [AvaloniaFact]
    public async Task A_new_line_from_the_other_person_lights_the_orb_with_a_reply_made_from_it()
    {
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;
        // The test's window is no chat app Wing knows, so every app is watched.
        coordinator.SetWatch("*", true);
        Settings.Shared.AmbientIntroShown = false;
        using var chat = await ChatWindow.OpenAsync("Rosa - Chat", "Rosa: See you at the gallery.");
        await SeenAsync(coordinator, chat);

        chat.Say("Rosa: Should I bring the umbrella?");
        // The first time, the orb says what this is.
        await Says(coordinator, "Python3.11: new message. Wing has replies, click to see them.");
        coordinator.OrbClicked();
        Assert.Contains("Rosa asked: \u201cShould I bring the umbrella?\u201d", Shown.Words(coordinator.Card));
        coordinator.Card.Hide();

        chat.Say("Rosa: Or the raincoat?");
        await Says(coordinator, "raincoat");

        // Off, a new line lights nothing.
        coordinator.SetAmbient(false);
        chat.Say("Rosa: Never mind, it's sunny now.");
        await Task.Delay(4000);
        Assert.Equal("Replies for the chat in front", Tip(coordinator));
        coordinator.SetAmbient(true);
        await SeenAsync(coordinator, chat);

        // Asking on its own too often pauses it: the orb says so, and its click still gets replies.
        for (var i = 0; i < 30; i++)
            try { await WingApi.Shared.SuggestAsync(new SuggestRequest { Source = "ambient", ScreenText = "Rosa: hello there" }); }
            catch (WingException) { break; }
        chat.Say("Rosa: Are you there?");
        await Says(coordinator, "Paused for now");
        coordinator.OrbClicked();
        await Shown.UntilAsync(() => Task.FromResult(Shown.Words(coordinator.Card).Contains("Rosa asked: \u201cAre you there?\u201d")), "no replies while paused");
        coordinator.SetWatch("*", false);
    }

    [AvaloniaFact]
    public async Task Only_a_changed_line_from_the_other_person_in_a_watched_window_fires()
    {
        var coordinator = Desk.Wing;
        using var chat = await ChatWindow.OpenAsync("Theo - Chat", "Theo: Movie tonight?");
        var read = await AtSpiReader.ReadAsync(chat.Window);
        // The first read only remembers the conversation, and the same line again is nothing new.
        Assert.True(coordinator.Hit(chat.Window, read)!.NewConversation);
        Assert.Null(coordinator.Hit(chat.Window, read));
        // A line of the user's own is not theirs.
        chat.Say("You: Sure!");
        await Shown.UntilAsync(async () => (read = await AtSpiReader.ReadAsync(chat.Window)).Capture.Text.Contains("You: Sure!"), "no new line");
        Assert.Null(coordinator.Hit(chat.Window, read));
        chat.Say("Theo: Or dinner first?");
        await Shown.UntilAsync(async () => (read = await AtSpiReader.ReadAsync(chat.Window)).Capture.Text.Contains("dinner"), "no new line");
        Assert.Equal("Theo: Or dinner first?", coordinator.Hit(chat.Window, read)!.TheirLine);

        // An app that is no chat app is watched only when every app is.
        Assert.False(LinuxAmbient.Watches(chat.Window, new Settings()));
        using var terminal = await ChatWindow.StartAsync("shell", "xfce4-terminal", ["--disable-server", "-T", "shell"]);
        var all = new Settings { AmbientAllApps = true };
        Assert.True(LinuxAmbient.Watches(chat.Window, all));
        // A private window never is, nor an app Wing never reads.
        Assert.False(LinuxAmbient.Watches(terminal.Window, all));
        Assert.False(LinuxAmbient.Watches("keepassxc", "Passwords", all));
    }
}
