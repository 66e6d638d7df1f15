using System.Diagnostics;
using Avalonia.Threading;
using Wing.Api;
using Wing.Ambient;
using Wing.Reader;

namespace Wing;

/// <summary>
/// Owns what the founder has bought.
///
/// <para>
/// This is the client half of the contract described in the API: the server is the only thing that decides who
/// is paying, and Wing's cached <see cref="BillingState"/> is simply what it said last. Wing never unlocks
/// anything locally.
/// </para>
///
/// <para>
/// Buying means leaving the app. Stripe's checkout is a real, fully tested web page, so it stays one rather than
/// being rebuilt inside a window where card fields would be this codebase's problem. What this class adds is the
/// two seams a full-screen page needs:
/// </para>
/// <list type="bullet">
///   <item>it opens the founder's <em>normal browser</em>, the same place their password manager and saved cards
///   work, rather than an embedded engine Wing would then have to maintain; and</item>
///   <item>the plan unlocks <em>by itself</em>. Wing cannot be told a payment happened, so it notices the
///   founder coming back and asks.</item>
/// </list>
/// </summary>
public sealed class Billing
{
    /// <summary>
    /// The only instance, since the constructor is private.
    /// </summary>
    public static readonly Billing Shared = new();

    /// <summary>
    /// Null until the first fetch succeeds. Callers then treat the plan as "free".
    /// </summary>
    public BillingState? State { get; private set; }
    public bool Busy { get; private set; }

    /// <param name="FromPackReads">reads left when the buy began; finding more than this means the pack
    /// landed.</param>
    private sealed record Pending(string FromPlan, DateTime Until, int? FromPackReads = null);
    private Pending? _pending;

    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);
    /// <summary>
    /// At one request every 2 s, a 60 s window makes roughly 30 requests, fewer when each request
    /// is slow.
    /// </summary>
    private static readonly TimeSpan PollWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Covers a purchase opened from Wing. A return with nothing in flight gets only 65 s.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(30);

    /// <summary>The plan just unlocked, so the caller can say so.</summary>
    public event Action<string>? PurchaseLanded;

    /// <summary>A read pack landed, so the caller can say how many reads arrived.</summary>
    public event Action<int>? ReadsAdded;

    /// <summary>The founder asked to change plan from somewhere with no link of its own, such as the paused screen.</summary>
    public event Action? ShowPlans;

    /// <summary>Where questions and notes about buying are shown.</summary>
    public UI.CardWindow? Card { get; set; }

    private DispatcherTimer? _watch;
    private string? _lastFront;
    private bool _polling;
    private DateTime _pollUntil;

    private Billing()
    {
    }

    // ------------------------------------------------------------------------
    // What the server says
    // ------------------------------------------------------------------------

    /// <summary>
    /// Ask the server for what this machine's credential can use.
    ///
    /// <para>
    /// The server is what decides. A fresh credential is free-for-today whether or not the founder has ever
    /// bought anything, so this catches a paid plan being lost as well as one being gained.
    /// </para>
    /// </summary>
    public async Task RefreshStateAsync()
    {
        try
        {
            // On failure State keeps its previous value, unless no one is signed in to have it.
            State = await WingApi.Shared.BillingAsync();
        }
        catch (Exception e)
        {
            var w = WingException.Wrap(e);
            if (w.Kind == WingErrorKind.SignedOut) State = null;
            Log.Write("billing state: " + w.Message);
        }
    }

    // ------------------------------------------------------------------------
    // Opening checkout
    // ------------------------------------------------------------------------

    /// <summary>
    /// Sends the founder to pay for the plan they chose.
    ///
    /// <para>
    /// What the server returns is only the address to open. There is no entitlement in it, and there
    /// cannot be: Wing has no right to claim a plan it was never sent.
    /// </para>
    /// </summary>
    /// <returns>
    /// <c>true</c> only when checkout actually opened. Reporting that as failure would show a "Couldn't start
    /// checkout" error after the browser had already opened, which reads as two answers to one question.
    /// </returns>
    public async Task<bool> CheckoutAsync(string plan, string interval)
    {
        // A press while another billing call is running returns false without contacting the
        // server.
        if (Busy) return false;
        Busy = true;

        WingException? failed = null;
        try
        {
            var address = await WingApi.Shared.CheckoutAsync(plan, interval);
            // The plan at this moment, or "free" if nothing has been fetched, is the baseline
            // PollAsync compares against.
            Open(address, State?.PlanKey ?? "free");
        }
        catch (Exception e)
        {
            failed = WingException.Wrap(e);
        }
        finally { Busy = false; }

        // Errors are shown only after finally has cleared Busy, so a ManageAsync started from the
        // error dialog is not refused.
        if (failed is null) return true;
        Handle(failed, "Couldn't open checkout");
        return false;
    }

    /// <summary>
    /// Opens checkout for a read pack, the one-time purchase that raises the read allowance.
    ///
    /// <para>
    /// This exists <em>only for members</em>. A pack is added to a paid allowance, so a free one has nothing
    /// to be added to; the server refuses it, and saying so here is what tells the founder why.
    /// </para>
    /// </summary>
    /// <returns><c>true</c> only when checkout actually opened, same as <see cref="CheckoutAsync"/>.</returns>
    public async Task<bool> BuyPackAsync(string pack)
    {
        if (Busy) return false;
        Busy = true;

        WingException? failed = null;
        try
        {
            // Tag the reads BEFORE the top-up can land: a fast purchase would otherwise make the server's
            // count the baseline, so the added reads would read back as nothing happened.
            int? before = null;
            try
            {
                State = await WingApi.Shared.BillingAsync();
                // before stays null if this fetch fails, and the fallback below decides the
                // baseline.
                before = State.PackReadsLeft;
            }
            catch (Exception e) { Log.Write("billing state: " + WingException.Wrap(e).Message); }

            var address = await WingApi.Shared.PackCheckoutAsync(pack);
            // For example, if the fetch failed but the cached state says 5 reads, the baseline is
            // 5. With no state at all it is 0, so any reads found count as added.
            Open(address, State?.PlanKey ?? "free", before ?? State?.PackReadsLeft ?? 0);
        }
        catch (Exception e)
        {
            failed = WingException.Wrap(e);
        }
        finally { Busy = false; }

        if (failed is null) return true;

        // The server refused the pack because there is no paid plan to add it to.
        if (failed.Kind == WingErrorKind.Http)
            Info("Added reads are for members", "Pick Pro or Max first. Then you can add reads any time.");
        else
            Handle(failed, "Couldn't open checkout");
        return false;
    }

    /// <summary>
    /// Applies a claimed completion to this machine. Until it lands, billing says nothing is owed and the free
    /// allowance governs.
    /// </summary>
    public async Task ClaimAsync(string code)
    {
        // If the claim throws, State, the pending purchase and the watcher are left as they were,
        // and the exception reaches the caller.
        var state = await WingApi.Shared.ClaimAsync(code);
        State = state;
        // Clearing the pending purchase also ends a running poll loop at its next check, so the
        // plan is not announced twice.
        _pending = null;
        StopWatching();
        PurchaseLanded?.Invoke(state.PlanKey);
    }

    // ------------------------------------------------------------------------
    // Opening Stripe's own portal, for the receipt and anything else this screen has no room for.
    // Refuses for a plan Stripe does not provide, rather than opening a portal that would merely behave like
    // a subscription is owned there when it is not.
    // ------------------------------------------------------------------------

    /// <returns>
    /// <c>true</c> only when the portal actually opened, so the caller knows whether to close the screen that
    /// sent the founder here.
    /// </returns>
    public async Task<bool> ManageAsync()
    {
        if (Busy) return false;
        Busy = true;

        WingException? failed = null;
        bool opened = false;
        try
        {
            // Always fetched, because THIS machine's credential is what decides: reusing a value cached
            // earlier would hand one install another's plan.
            await RefreshStateAsync();

            // What the server found changes all three branches, so it is always used rather than whatever was
            // cached before this press.
            var state = State;

            // Google Play and the Microsoft Store keep their own subscription records, so Stripe's portal
            // cannot cancel, pause or switch them. Say where the founder manages it rather than opening a
            // portal that looks like it controls what it does not, which would leave it billed again on
            // renewal.
            if (Plans.StoreHint(state?.BilledBy) is { } hint)
            {
                Info("Your plan is billed by " + Plans.StoreName(state!.BilledBy!), hint);
                // Returning from inside the try still runs finally, so Busy is cleared.
                return false;
            }

            // The free plan has no paid subscription for a portal to manage, so the plans screen is shown.
            if (state?.PlanKey == "free" && state.Subscription is null) { ShowPlans?.Invoke(); return false; }

            try
            {
                // Only a 404 of Http kind is handled here. Every other failure goes to the outer
                // catch.
                var address = await WingApi.Shared.PortalAsync();
                Open(address, state?.PlanKey ?? "free");
                opened = true;
            }
            catch (WingException e) when (e.Kind == WingErrorKind.Http && e.StatusCode == 404)
            {
                // This plan was paid outside Stripe and never given a portal session, so there is no portal
                // to open. The plans screen is where they look and, if they like, move.
                ShowPlans?.Invoke();
            }
        }
        catch (Exception e)
        {
            failed = WingException.Wrap(e);
        }
        finally { Busy = false; }

        if (failed is not null) Handle(failed, "Couldn't open your plan");
        return opened;
    }

    // ------------------------------------------------------------------------
    // Errors that carry an action
    // ------------------------------------------------------------------------

    private void Handle(WingException e, string title)
    {
        switch (e.Kind)
        {
            case WingErrorKind.AlreadySubscribed:
                // Only when Stripe is the provider: that is the portal this offers to open, and of a Google
                // Play or Microsoft Store plan it manages nothing.
                if (e.Store is null || e.Store == "stripe")
                {
                    // The result is discarded because ManageAsync reports its own failures through
                    // Handle.
                    Card?.ShowChoices(e.Title, e.Body + "\n\nOpen Manage plan now?",
                        ("Open Manage plan", () => _ = ManageAsync()), ("Not now", () => Card.Hide()));
                    Card?.Present();
                }
                else
                {
                    Info(e.Title, e.Body);
                }
                break;

            case WingErrorKind.BillingNotConfigured:
                OpenInBrowser("https://product-site.example/#get");
                break;

            default:
                Info(title, e.Body);
                break;
        }
    }

    private static void Info(string title, string text)
    {
        Shared.Card?.ShowError(title, text);
        Shared.Card?.Present();
    }

    // ------------------------------------------------------------------------
    // Leaving the app
    //
    // Coming back is detected. Wing is hidden while all of this happens, and when the founder tabs back the
    // foreground window changes, which is the cheapest reliable signal available here.
    // ------------------------------------------------------------------------

    public static void OpenInBrowser(string url)
    {
        // UseShellExecute is needed for a URL to open in the default browser rather than be
        // started as a program.
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open browser: " + e.Message); }
    }

    /// <summary>
    /// Notices that the founder has come back from the payment page, and asks whether it landed.
    /// </summary>
    public void BrowserReturned()
    {
        // With no purchase in flight, a short one is assumed from now, so a payment made from a page Wing did
        // not open is still noticed.
        if (_pending is null || DateTime.UtcNow > _pending.Until) _pending = new Pending(State?.PlanKey ?? "free", DateTime.UtcNow + PollWindow + TimeSpan.FromSeconds(5),
            State is { PlanKey: not "free" } packOwner ? packOwner.PackReadsLeft : null);

        // Check now, and keep watching briefly: a card sometimes takes a moment to clear.
        _ = PollAsync();
    }

    private void Open(Uri url, string fromPlan, int? fromPackReads = null)
    {
        // Each open replaces any earlier purchase, so success is judged against the latest one.
        _pending = new Pending(fromPlan, DateTime.UtcNow + PendingLifetime, fromPackReads);
        // Reset so the first foreground seen after opening is taken as the starting point, not a
        // return.
        _lastFront = null;
        WatchForReturn();
        OpenInBrowser(url.AbsoluteUri);
    }

    /// <summary>
    /// Starts once per purchase and stops as soon as the outcome is known.
    ///
    /// <para>
    /// It polls only the foreground window identity, never its contents, so it stays inside what the other
    /// detectors in this project are allowed to read.
    /// </para>
    /// </summary>
    private void WatchForReturn()
    {
        // At most one timer runs. A second purchase reuses it.
        if (_watch is not null) return;
        _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _watch.Tick += async (_, _) => await WatchTickAsync();
        _watch.Start();
    }

    private void StopWatching()
    {
        _watch?.Stop();
        _watch = null;
    }

    private async Task WatchTickAsync()
    {
        // The timer stops by itself once the purchase has expired, for example 30 minutes after
        // checkout opened.
        if (_pending is null || DateTime.UtcNow > _pending.Until)
        {
            _pending = null;
            StopWatching();
            return;
        }

        // Wing's own window activating is also "a foreground change", so it is named explicitly: the
        // reader never reports Wing's own. A change to a browser is not a return, so it must not fire a poll.
        string? front = (await AtSpiReader.FrontAsync())?.App.Key ?? "wing";
        if (front is null || front == _lastFront) return;

        // The first value seen is just what had focus when the purchase began.
        bool first = _lastFront is null;
        _lastFront = front;
        // Switching to a browser, such as the checkout tab, is not a return.
        if (first || AmbientPolicy.IsBrowser(front)) return;

        _ = PollAsync();
    }

    /// <summary>
    /// Asks every couple of seconds for a while, because the server learns of a payment from Stripe's webhook and
    /// that round trip is usually quick but is not guaranteed to be.
    /// </summary>
    private async Task PollAsync()
    {
        // Every coming-back pushes the deadline out, so a founder who opens the plans page and buys later
        // still gets told that it landed, while only one poll loop ever runs.
        _pollUntil = DateTime.UtcNow + PollWindow;
        // A second call only extends the deadline and leaves the running loop to use it.
        if (_polling) return;
        _polling = true;
        try
        {
            // The loop ends when the purchase is cleared (success, claim or expiry) or when the
            // deadline passes.
            while (_pending is { } p && DateTime.UtcNow < _pollUntil)
            {
                try
                {
                    var state = await WingApi.Shared.BillingAsync();
                    State = state;

                    // Compared against the plan recorded when the purchase began, not the one currently cached,
                    // which by the time the founder returns is whatever this polling fetched a second ago.
                    if (state.PlanKey != p.FromPlan)
                    {
                        // Cleared before the event is raised, so a watcher tick or a later return
                        // started by a handler finds nothing in flight.
                        _pending = null;
                        StopWatching();
                        PurchaseLanded?.Invoke(state.PlanKey);
                        return;
                    }

                    // A top-up lands only once the credit is waiting, so finding more to read than the founder
                    // had when they began is the whole success signal. No pack identity is recorded or kept.
                    if (p.FromPackReads is int before && state.PackReadsLeft > before)
                    {
                        _pending = null;
                        StopWatching();
                        // For example, 10 reads at the start and 60 now reports 50 added.
                        ReadsAdded?.Invoke(state.PackReadsLeft - before);
                        return;
                    }
                }
                catch (Exception e) { Log.Write("billing poll: " + WingException.Wrap(e).Message); }

                // The wait also follows a failed request, so an unreachable server is retried
                // every 2 s until the deadline.
                await Task.Delay(PollEvery);
            }
        }
        finally
        {
            // Reset on every exit, including success, so the next return starts a fresh loop.
            _polling = false;
        }
    }
}
