using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Wing.Api;
using Wing.Reader;

namespace Wing.Tests;

/// <summary>Replies for the chat in front, copying one, putting one in the chat's box, and copying from a window.</summary>
public class RepliesTests
{
    [AvaloniaFact]
    public async Task Replies_come_from_the_chat_in_front_and_copy_and_put_in_box_use_them()
    {
        await Shown.FreshAccountAsync();
        using var chat = await ChatWindow.OpenAsync("Amara - Chat",
            "Amara: Are we still on for Friday?", "You: Wouldn't miss it.", "Amara: Did you book the bistro?");
        var coordinator = Desk.Wing;

        await coordinator.RepliesAsync();
        var words = Shown.Words(coordinator.Card);
        Assert.Contains("Amara asked: \u201cDid you book the bistro?\u201d", words);
        // The reply has to match the entry and the clipboard exactly later, so one full line is
        // picked: the one that starts with "Yes." and names the bistro.
        var pick = words.First(w => w.Contains("bistro", StringComparison.OrdinalIgnoreCase) && w.StartsWith("Yes."));

        Shown.Press(coordinator.Card, "Put in box");
        // Writing to another window's entry does not land at once, so the check polls until the
        // box holds exactly the picked reply.
        await Shown.UntilAsync(async () => (await AtSpiReader.ReadAsync(chat.Window)).Compose.Value == pick, "the entry never took the reply");

        Shown.Press(coordinator.Card, "Copy");
        await Shown.UntilAsync(async () => await Shown.ClipboardAsync(coordinator.Card) == pick, "the clipboard never got the reply");
    }

    [AvaloniaFact]
    public async Task A_person_the_server_no_longer_knows_is_dropped_and_the_ask_goes_through()
    {
        await Shown.FreshAccountAsync();
        using var chat = await ChatWindow.OpenAsync("Noor - Chat", "Noor: Did the parcel arrive?");
        var coordinator = Desk.Wing;
        await coordinator.RepliesAsync();
        // The first match's id is kept so the ask after the account change can be shown to make a
        // new match rather than reuse this one.
        var first = (await WingApi.Shared.ExportAsync()).GetProperty("matches")[0].GetProperty("id").GetString()!;

        // A new session's account never met the person; the next ask still carries the old match.
        await Shown.FreshAccountAsync();
        coordinator.Card.Hide();
        await coordinator.RepliesAsync();
        Assert.Contains("Noor asked: \u201cDid the parcel arrive?\u201d", Shown.Words(coordinator.Card));
        var matches = (await WingApi.Shared.ExportAsync()).GetProperty("matches");
        // One match with a new id means the stale one was dropped instead of kept beside the new
        // one.
        Assert.Equal(1, matches.GetArrayLength());
        Assert.NotEqual(first, matches[0].GetProperty("id").GetString());
    }

    [AvaloniaFact]
    public async Task A_window_with_no_conversation_gets_the_not_a_chat_card()
    {
        using var empty = await ChatWindow.OpenAsync("Notes");
        var coordinator = Desk.Wing;
        await coordinator.RepliesAsync();
        Assert.Contains(Shown.Words(coordinator.Card), w => w.EndsWith("isn't a chat"));
    }

    [AvaloniaFact]
    public async Task Copy_from_this_window_lists_the_pieces_and_copies_the_ticked_ones()
    {
        using var chat = await ChatWindow.OpenAsync("Sam - Chat", "Sam: The keys are under the mat.", "You: Thanks!");
        var coordinator = Desk.Wing;
        // A draft in the one-line message box is the compose box's, not a piece to copy.
        Assert.True(await AtSpiReader.WriteAsync((await AtSpiReader.ReadAsync(chat.Window)).Compose, "my unsent draft"));
        await Shown.UntilAsync(async () => (await AtSpiReader.ReadAsync(chat.Window)).Compose.Value == "my unsent draft", "the draft never reached the box");
        await coordinator.CopyFromWindowAsync();

        // Each piece is a CheckBox whose content is a TextBlock, and the casts below rely on that.
        var boxes = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(coordinator.Card).OfType<CheckBox>().ToList();
        Assert.DoesNotContain(boxes, b => ((TextBlock)b.Content!).Text!.Contains("my unsent draft"));
        var keys = boxes.Single(b => ((TextBlock)b.Content!).Text!.Contains("The keys are under the mat."));
        keys.IsChecked = true;
        Shown.Press(coordinator.Card, "Copy");
        // Contains rather than equality, since the clipboard may hold more than the ticked piece's
        // text.
        await Shown.UntilAsync(async () => (await Shown.ClipboardAsync(coordinator.Card))?.Contains("The keys are under the mat.") == true,
            "the ticked piece never reached the clipboard");
    }

    [AvaloniaFact]
    public async Task Once_the_free_messages_are_used_the_paywall_card_offers_pro()
    {
        await Shown.FreshAccountAsync();
        using var chat = await ChatWindow.OpenAsync("Lee - Chat", "Lee: Lunch tomorrow?");
        var coordinator = Desk.Wing;
        // Fifteen asks sent straight to the API use up the free messages, so the card's own ask is
        // refused after them.
        for (var i = 0; i < 15; i++)
            await WingApi.Shared.SuggestAsync(new SuggestRequest { Source = "linux_overlay", ScreenText = "Lee: Lunch tomorrow?" });

        await coordinator.RepliesAsync();
        Assert.Contains("That was your 15th message.", Shown.Words(coordinator.Card));
        Assert.NotNull(Shown.Button(coordinator.Card, Plans.UpgradeLabel("pro")));
    }

    [AvaloniaFact]
    public void Each_kind_of_refusal_lands_on_its_own_card()
    {
        var coordinator = Desk.Wing;
        var card = coordinator.Card;

        // ShowFailure is called without the server; each call redraws the same card, so every
        // check reads only the latest refusal.
        coordinator.ShowFailure(WingApi.Paywall("max", "reads_used", null, canAddReads: true, "2026-05-16"));
        Assert.Contains("Top up and Wing answers this right away. Your monthly reads come back on May 16.", Shown.Words(card));
        Assert.NotNull(Shown.Button(card, "30 reads · $5"));

        coordinator.ShowFailure(WingApi.Paywall("max", "reads_used"));
        Assert.NotNull(Shown.Button(card, Plans.UpgradeLabel("max")));

        coordinator.ShowFailure(new WingException(WingErrorKind.MonthlyLimit, "monthly_limit", 429) { ResetsOn = "2026-05-16" });
        Assert.Contains("You’ve used this month’s reads. They come back on May 16.", Shown.Words(card));
        // A monthly limit offers no Max upgrade, unlike the paywall cards above.
        Assert.Empty(Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(card).OfType<Button>().Where(b => b.Content is "Get Max for $100 a month"));

        var refused = new WingException(WingErrorKind.Refused, "refused", 422) { ServerMessage = "Not this one." };
        coordinator.ShowFailure(refused);
        Assert.Contains(refused.Title, Shown.Words(card));
        Assert.Contains("Not this one.", Shown.Words(card));
    }
}
