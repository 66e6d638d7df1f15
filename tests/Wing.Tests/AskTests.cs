using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Wing.Api;

namespace Wing.Tests;

/// <summary>Questions about the screen, follow-ups, a picture of it, and answers read aloud.</summary>
public class AskTests
{
    static string Spoken => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "spoken.txt");

    [AvaloniaFact]
    public async Task A_question_is_answered_from_the_window_and_a_next_question_asks_the_same_page()
    {
        await Shown.FreshAccountAsync();
        Settings.Shared.ReadAloud = true;
        File.Delete(Spoken);
        using var chat = await ChatWindow.OpenAsync("Amara - Chat", "Amara: Did you book the bistro?");
        var coordinator = Desk.Wing;

        await coordinator.AskAsync("What do I say about dinner?");
        var words = Shown.Words(coordinator.Card);
        Assert.Contains("You asked: What do I say about dinner?", words);
        Assert.Contains(words, w => w.Contains("Start from what Amara said last: \u201cDid you book the bistro?\u201d"));
        // Read aloud is on, so the answer went to spd-say.
        await Shown.UntilAsync(() => Task.FromResult(File.Exists(Spoken) && File.ReadAllText(Spoken).Contains("About")), "nothing was spoken");

        // The window in front is gone; the follow-up still asks about the page the card is on.
        chat.Dispose();
        var next = words.First(w => w.StartsWith("What if they don't agree"));
        Shown.Press(coordinator.Card, next);
        await Shown.UntilAsync(() => Task.FromResult(Shown.Words(coordinator.Card).Contains("You asked: " + next)), "the follow-up wasn't asked");
        Assert.Contains(Shown.Words(coordinator.Card), w => w.Contains("Did you book the bistro?"));
        Settings.Shared.ReadAloud = false;
    }

    [AvaloniaFact]
    public async Task On_pro_with_its_reads_used_a_question_is_still_answered_and_replies_offer_packs()
    {
        await Shown.FreshAccountAsync();
        using var chat = await ChatWindow.OpenAsync("Ines - Chat", "Ines: Coffee on Sunday?");
        var coordinator = Desk.Wing;
        var code = (string)(await Server.PostAsync("/test/claim-codes", new JsonObject { ["plan"] = "pro" }))["code"]!;
        coordinator.HandleLink("wing://claim#code=" + code);
        await Shown.UntilAsync(() => Task.FromResult(Shown.Words(coordinator.Card).Contains("You're on Wing Pro.")), "Pro never landed");
        for (var i = 0; i < 151; i++)
            try { await WingApi.Shared.SuggestAsync(new SuggestRequest { Source = "linux_overlay", ScreenText = "Ines: Coffee on Sunday?" }); }
            catch (WingException) { break; }

        // Talk with Wing is unlimited on Pro; reads are not.
        await coordinator.AskAsync("What do I bring?");
        Assert.Contains("You asked: What do I bring?", Shown.Words(coordinator.Card));
        await coordinator.RepliesAsync();
        Assert.NotNull(Shown.Button(coordinator.Card, "30 reads · $5"));
    }

    [AvaloniaFact]
    public async Task A_picture_of_the_display_goes_with_every_question_until_removed()
    {
        using var portal = new StandIn("screenshot-portal.py", "org.freedesktop.portal.Desktop");
        using var chat = await ChatWindow.OpenAsync("Jo - Chat", "Jo: Which of these shoes?");
        var coordinator = Desk.Wing;

        await coordinator.AddPictureAsync();
        Assert.True(Shown.Button(coordinator.Card, "Picture attached  ×").IsVisible);
        await coordinator.AskAsync("Which pair?");
        Assert.Contains(Shown.Words(coordinator.Card), w => w.StartsWith("Use the picture you attached"));

        coordinator.RemovePicture();
        await coordinator.AskAsync("And the colour?");
        Assert.DoesNotContain(Shown.Words(coordinator.Card), w => w.StartsWith("Use the picture you attached"));
    }

    [AvaloniaFact]
    public async Task A_picture_that_fails_says_so_and_attaches_nothing()
    {
        // The portal answers, but its picture can't be taken: it looks at a display that isn't there.
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", ":55");
        using var portal = new StandIn("screenshot-portal.py", "org.freedesktop.portal.Desktop");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        var coordinator = Desk.Wing;

        await coordinator.AddPictureAsync();
        Assert.Contains("The picture didn't come through. Try again.", Shown.Words(coordinator.Card));
        Assert.False(Shown.Button(coordinator.Card, "Picture attached  ×").IsVisible);
    }

    [AvaloniaFact]
    public async Task Screens_read_before_go_with_the_question_only_while_the_trail_is_on()
    {
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;
        using (await ChatWindow.OpenAsync("Priya - Chat", "Priya: The deck is due Monday."))
            await coordinator.RepliesAsync();
        coordinator.Card.Hide();
        using var now = await ChatWindow.OpenAsync("Ben - Chat", "Ben: Are you coming tonight?");

        await coordinator.AskAsync("What should I answer?");
        Assert.Contains(Shown.Words(coordinator.Card), w => w.StartsWith("Tie it to what you had open before"));

        coordinator.SetTrail(false);
        coordinator.Card.Hide();
        await coordinator.AskAsync("What should I answer?");
        Assert.DoesNotContain(Shown.Words(coordinator.Card), w => w.StartsWith("Tie it to what you had open before"));
        coordinator.SetTrail(true);

        // A long screen keeps the end of its thread.
        var said = Enumerable.Range(1, 8).Select(i => $"Ben: message {i} " + new string('x', 150)).ToList();
        var screen = "Chat: Ben\n" + string.Join("\n", said);
        var gist = Context.ContextTrail.Gist(screen);
        Assert.StartsWith("Chat: Ben\nBen: message 4 ", gist);
        Assert.EndsWith(said[^1], gist);
        var trail = new Context.ContextTrail();
        trail.Note("telegram-desktop", "Telegram", screen, "Ben - Chat", "");
        Assert.EndsWith(said[^1], trail.Recent("another")[0].Text);
    }
}
