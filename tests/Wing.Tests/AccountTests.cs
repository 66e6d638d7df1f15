using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Wing.Auth;

namespace Wing.Tests;

/// <summary>The account window: signing in and out, plans and paying, claim links, and your data.</summary>
public class AccountTests
{
    static string Opened => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "opened.txt");

    static async Task Shows(Avalonia.Controls.Control window, string words)
    {
        try { await Shown.UntilAsync(() => Task.FromResult(Shown.Words(window).Any(w => w.Contains(words))), words); }
        catch (TimeoutException) { throw new TimeoutException($"never showed \"{words}\" but: " + string.Join(" | ", Shown.Words(window))); }
    }

    static async Task<string> LinkAsync(string kind) => (string)(await Server.GetAsync("/test/links"))[kind]!;

    [AvaloniaFact]
    public async Task Signing_in_by_email_link_and_by_google_code_shows_the_address_and_sign_out_undoes_it()
    {
        await Shown.FreshAccountAsync();
        File.Delete(Opened);
        var coordinator = Desk.Wing;
        coordinator.OpenAccount();
        var window = coordinator.Account!;

        await coordinator.SignInEmailAsync("dana@example.com");
        await Shows(window, "Open the link we sent to dana@example.com");
        coordinator.HandleLink(await LinkAsync("email"));
        await Shows(window, "Signed in as dana@example.com");

        await coordinator.SignOutAsync();
        await Shows(window, "You're signed out.");
        Assert.NotNull(Shown.Button(window, "Continue with Google"));
        // A session still on its way when the user signs out is not kept.
        var starting = AuthManager.Shared.ContinueAnonymouslyAsync();
        await AuthManager.Shared.SignOutAsync();
        await Assert.ThrowsAsync<AuthException>(() => starting);
        Assert.False(AuthManager.Shared.HasSession);
        Assert.True(AuthManager.ExplicitlySignedOut);

        await coordinator.SignInGoogleAsync();
        await Shown.UntilAsync(() => Task.FromResult(File.Exists(Opened) && File.ReadAllText(Opened).StartsWith("https://")),
            "the sign-in page never opened");
        coordinator.HandleLink(await LinkAsync("google"));
        await Shows(window, "Signed in as google.user.");
        Assert.Equal("account", AuthManager.Shared.UserKind);
    }

    [AvaloniaFact]
    public async Task A_sign_in_that_fails_says_why_in_the_window()
    {
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;
        coordinator.OpenAccount();

        await coordinator.SignInEmailAsync("not-an-address");
        await Shows(coordinator.Account!, "That address doesn't look right.");

        // A link used once is spent: a second use has no sign-in waiting for it.
        await coordinator.SignInEmailAsync("kim@example.com");
        var link = await LinkAsync("email");
        coordinator.HandleLink(link);
        await Shows(coordinator.Account!, "Signed in as kim@example.com");
        coordinator.HandleLink(link);
        await Shows(coordinator.Account!, "This link was requested on another device or has expired.");
    }

    [AvaloniaFact]
    public async Task See_plans_opens_checkout_and_a_claim_link_unlocks_the_plan()
    {
        await Shown.FreshAccountAsync();
        File.Delete(Opened);
        var coordinator = Desk.Wing;

        await coordinator.SeePlansAsync();
        Shown.Press(coordinator.Card, Api.Plans.UpgradeLabel("pro"));
        await Shown.UntilAsync(() => Task.FromResult(File.Exists(Opened) && File.ReadAllText(Opened).Contains("/checkout/pro-month-")),
            "checkout never opened");

        var code = (string)(await Server.PostAsync("/test/claim-codes", new JsonObject { ["plan"] = "pro" }))["code"]!;
        coordinator.HandleLink("wing://claim#code=" + code.ToLowerInvariant());
        await Shows(coordinator.Card, "You're on Wing Pro.");

        // The same code again is refused, in the server's words.
        coordinator.HandleLink("wing://claim#code=" + code);
        await Shows(coordinator.Card, "That code was already used.");
        Assert.Contains("That code didn't work", Shown.Words(coordinator.Card));

        // A paid plan's See plans is Manage plan: the portal.
        await coordinator.SeePlansAsync();
        await Shown.UntilAsync(() => Task.FromResult(File.ReadAllText(Opened).Contains("/portal/")), "the portal never opened");

        // Signed out, the plan that belonged to the session is gone from the window.
        coordinator.OpenAccount();
        await Shows(coordinator.Account!, "Wing Pro");
        await coordinator.SignOutAsync();
        await Shown.UntilAsync(() => Task.FromResult(!Shown.Words(coordinator.Account!).Contains("Wing Pro")), "still shows Wing Pro");
        Assert.Contains("Free", Shown.Words(coordinator.Account!));
        Assert.NotNull(Shown.Button(coordinator.Account!, "See plans"));
    }

    /// <summary>A second server stand-in whose access tokens live two seconds, so every call spends a refresh token.</summary>
    static System.Diagnostics.Process ShortLivedServer(string url)
    {
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(ChatWindow.Root, "stubs", "WingServer", "bin", "Debug", "net10.0", "WingServer.dll"));
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add(url);
        info.Environment["WING_STUB_ACCESS_SECONDS"] = "2";
        var server = System.Diagnostics.Process.Start(info)!;
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            try { if (http.GetAsync(url + "/health").Result.IsSuccessStatusCode) break; } catch (AggregateException) { }
        return server;
    }

    static async Task<string> IdAsync() => (await Api.WingApi.Shared.ExportAsync()).GetProperty("id").GetString()!;

    [AvaloniaFact]
    public async Task Tokens_that_run_out_are_rotated_on_the_same_account_and_a_forgotten_session_starts_anew()
    {
        var url = "http://127.0.0.1:" + Random.Shared.Next(20000, 40000);
        var kept = Settings.Shared.BaseUrl;
        var server = ShortLivedServer(url);
        // An open account window refreshes after every rotation; with tokens this short, each of
        // those refreshes rotates again, without end, and spends the tokens this test holds.
        Desk.Wing.Account?.Close();
        try
        {
            Settings.Shared.BaseUrl = url;
            await Shown.FreshAccountAsync();
            var id = await IdAsync();
            // Each call refreshes first; a refresh token used twice would end the session.
            for (var i = 0; i < 3; i++) Assert.Equal(id, await IdAsync());

            // The server forgets every session: the next call finds its refresh token refused and
            // is signed out; the one after starts a new anonymous session.
            server.Kill();
            server.WaitForExit();
            server = ShortLivedServer(url);
            var ended = await Assert.ThrowsAsync<Api.WingException>(IdAsync);
            Assert.Equal(Api.WingErrorKind.SignedOut, ended.Kind);
            Assert.NotEqual(id, await IdAsync());
        }
        finally
        {
            server.Kill();
            Settings.Shared.BaseUrl = kept;
            await Shown.FreshAccountAsync();
        }
    }

    [AvaloniaFact]
    public async Task A_malformed_claim_code_is_refused_without_asking()
    {
        var coordinator = Desk.Wing;
        coordinator.HandleLink("wing://claim#code=%3Cscript%3E");
        await Shows(coordinator.Card, "Open the page you paid on again for a fresh one.");
        Assert.Contains("That code didn't work", Shown.Words(coordinator.Card));
    }

    [AvaloniaFact]
    public async Task Export_writes_the_account_to_a_file_and_delete_wipes_the_session()
    {
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;
        coordinator.OpenAccount();
        await coordinator.SignInEmailAsync("ola@example.com");
        coordinator.HandleLink(await LinkAsync("email"));
        await Shows(coordinator.Account!, "Signed in as ola@example.com");

        await coordinator.ExportDataAsync();
        var notice = Shown.Words(coordinator.Account!).Single(w => w.StartsWith("Your data is in "));
        var data = JsonNode.Parse(File.ReadAllText(notice["Your data is in ".Length..]))!;
        Assert.Equal("ola@example.com", (string)data["identities"]![0]!["email"]!);

        await coordinator.DeleteDataAsync();
        await Shows(coordinator.Account!, "Everything is deleted.");
        Assert.False(AuthManager.Shared.HasSession);
        Assert.True(AuthManager.ExplicitlySignedOut);
        Assert.NotNull(Shown.Button(coordinator.Account!, "Continue with Google"));
    }
}
