using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Tmds.DBus;
using Wing.Ambient;
using Wing.Api;
using Wing.Auth;
using Wing.Context;
using Wing.Platform;
using Wing.Pointing;
using Wing.Reader;
using Wing.UI;
using Wing.Voice;

namespace Wing;

/// <summary>
/// The one place a click, a message from a later launch or a <c>wing://</c> link becomes an
/// action. Owns the orb, the card and the account window, and runs every job behind them through
/// the reader and the server.
/// </summary>
public sealed class Coordinator : ICardActions, IAccountActions
{
    /// <summary>How long the user may be away before Wing stops reading on its own.</summary>
    static readonly TimeSpan Away = TimeSpan.FromMinutes(2);
    /// <summary>Ambient reads the front window every third look at it.</summary>
    const int AmbientEvery = 3;

    readonly Action _quit;
    readonly Settings _settings = Settings.Shared;
    readonly ContextTrail _trail = new();
    readonly Transcriber _transcriber = new();
    readonly Recorder _voice = new();
    readonly OrbWindow _orb;
    readonly CardWindow _card;
    AccountWindow? _account;
    TrayIcon? _tray;
    DispatcherTimer? _look;
    /// <summary>
    /// Set while a look is running, so a tick that comes while the last look is still awaiting is
    /// skipped rather than overlapping it.
    /// </summary>
    bool _looking;
    /// <summary>
    /// Counts only looks that found a front window while ambient is on, because the increment sits
    /// behind those two checks.
    /// </summary>
    int _looks;

    /// <summary>The last window in front that wasn't Wing's own.</summary>
    AppWindow? _front;
    /// <summary>The page the card is about: its window, its read and its trail key. A next question asks it again.</summary>
    (AppWindow Window, Read Read, string? Key)? _page;
    /// <summary>
    /// The reply now on the card. Copy and Put tie the user's pick to it.
    /// </summary>
    SuggestResponse? _reply;
    /// <summary>
    /// Sent with every later question until it is removed. Asking does not clear it.
    /// </summary>
    string? _picture;
    /// <summary>Match ids the server gave, by conversation.</summary>
    readonly Dictionary<string, string> _matches = new();

    string _notice = "";
    string? _email;
    /// <summary>
    /// False until the registration in IntegrateAsync returns, so an account window opened before
    /// then reports no shortcut.
    /// </summary>
    bool _shortcutSet;
    /// <summary>
    /// Non-null only while a call is on. CallAsync clears it before ending the call.
    /// </summary>
    CallSession? _call;

    /// <summary>The other person's last line in each conversation ambient has seen.</summary>
    readonly Dictionary<string, string> _seen = new();
    (SuggestResponse Reply, AppWindow Window, Read Read)? _waiting;
    /// <summary>
    /// Starts at DateTime.MinValue, so ambient is not paused until a read limit sets it.
    /// </summary>
    DateTime _pausedUntil;

    public Coordinator(Action quit)
    {
        _quit = quit;
        _orb = new OrbWindow(OrbClicked, OpenCard, () => _ = CopyFromWindowAsync(), () => _ = CallAsync(), OpenAccount, quit);
        _card = new CardWindow(this);
        // Dismissing clears the page, so the next question reads the front window again instead of
        // reusing this one.
        _card.Dismissed += () =>
        {
            ReadAloud.Stop();
            // During a call the orb keeps its call state. Only without a call does it settle.
            if (_call is not { IsOn: true }) _orb.Settle();
            _page = null;
        };
        Billing.Shared.Card = _card;
    }

    public CardWindow Card => _card;
    public OrbWindow Orb => _orb;
    public AccountWindow? Account => _account;

    public void Start()
    {
        Recorder.Sweep();
        if (_settings.BubbleOn) _orb.Present();
        // Posted so that _matches, a plain dictionary, is changed only on the UI thread. ToList
        // copies the keys first, because removing while enumerating the dictionary throws.
        WingApi.Shared.PersonGone += id => Dispatcher.UIThread.Post(() =>
        {
            foreach (var key in _matches.Where(m => m.Value == id).Select(m => m.Key).ToList()) _matches.Remove(key);
        });
        AuthManager.Shared.Changed += RefreshSoon;
        AuthManager.Shared.Wiped += RefreshSoon;
        AuthManager.Shared.SessionExpired += RefreshSoon;
        Billing.Shared.PurchaseLanded += plan => Dispatcher.UIThread.Post(() =>
        {
            _notice = "You're on " + Plans.Name(plan) + ".";
            Say(_notice, "Everything it includes works now.");
            RefreshSoon();
        });
        Billing.Shared.ReadsAdded += n => Dispatcher.UIThread.Post(() =>
        {
            _notice = ReadPacks.AddedLine(n);
            Say(_notice, "They're there whenever you ask.");
            RefreshSoon();
        });
        Billing.Shared.ShowPlans += () => Dispatcher.UIThread.Post(ShowPlans);
        Updater.Shared.UpdateAvailable += _ => RefreshSoon();
        Updater.Shared.Start();
        _ = Billing.Shared.RefreshStateAsync();

        // One tick a second. Ambient reads ride on every third tick, so about one every three
        // seconds at most.
        _look = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _look.Tick += (_, _) => _ = LookAsync();
        _look.Start();
        ShowTray();
        _ = IntegrateAsync();
    }

    public void Stop()
    {
        // The timer stops first, so no new look starts while the rest is being torn down.
        _look?.Stop();
        Updater.Shared.Stop();
        _call?.Dispose();
        _voice.Dispose();
        _transcriber.Dispose();
        ReadAloud.Stop();
        _tray?.Dispose();
    }

    /// <summary>What a later launch asked for, or what this one was started with.</summary>
    public void Handle(string message)
    {
        // Trimmed so that a bare launch with only whitespace still counts as empty and opens the
        // card.
        var m = message.Trim();
        if (Links.IsLink(m)) { HandleLink(m); return; }
        switch (m)
        {
            case "" or "--bar": OpenCard(); break;
            // A background start shows nothing. The orb and tray from Start are all there is.
            case "--background": break;
            case "--copy": _ = CopyFromWindowAsync(); break;
            // Only the first word is logged, so the rest of the message stays out of the log.
            default: Log.Write("message: unknown " + m.Split(' ')[0]); break;
        }
    }

    public void HandleLink(string link)
    {
        // A link that doesn't parse as an absolute URI is dropped without a word.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var url)) return;
        // Claim links are checked before the host switch, so they never reach it.
        if (ClaimLink.Is(url)) { _ = ClaimAsync(url); return; }
        // Hosts compare case-insensitively. Any host not listed just opens the card.
        switch (url.Host.ToLowerInvariant())
        {
            case "auth":
                _ = SignInFromLinkAsync(link, url);
                break;
            case "billing":
                Billing.Shared.BrowserReturned();
                break;
            default:
                OpenCard();
                break;
        }
    }

    // MARK: the desktop

    /// <summary>Every start: the shortcuts, Ctrl twice, and on the first run the welcome.</summary>
    async Task IntegrateAsync()
    {
        // The autostart entry follows the saved choice, so the switch tells the truth and the
        // entry names the program that is running.
        Desktop.SetAutostart(_settings.StartWithWindows);
        // Both registrations run on a pool thread so the start isn't held up. The await brings
        // their results back before they are stored.
        var (shortcut, ctrl) = await Task.Run(() => (Desktop.RegisterShortcut(), DoubleCtrl.Set().State));
        _shortcutSet = shortcut;
        Desktop.Ctrl = ctrl;
        if (_settings.OnboardingDone) return;
        var sharing = await AtSpiReader.AppPidsAsync();
        var hint = OpenApps.Hint(OpenApps.Silent(OpenApps.Running(), sharing));
        _card.About(null);
        _card.ShowWelcome(_shortcutSet, hint);
        _card.Present();
        // Marked done only after the welcome is shown. A start that fails before this line shows
        // the welcome again next time.
        _settings.OnboardingDone = true;
        _settings.Save();
    }

    void ShowTray()
    {
        // A tray that can't be made is logged by exception type only. Wing runs on without it,
        // reachable from the orb.
        try
        {
            var menu = new NativeMenu();
            foreach (var (header, act) in new (string, Action)[]
            {
                ("Replies", OrbClicked), ($"Ask ({Desktop.GestureName})", OpenCard),
                ("Copy from this window", () => _ = CopyFromWindowAsync()), ("Start or end a call", () => _ = CallAsync()),
                ("Account and settings", OpenAccount), ("Quit Wing", _quit),
            })
            {
                var item = new NativeMenuItem(header);
                // Each item gets its own action, since the foreach variable is fresh on every
                // pass.
                item.Click += (_, _) => act();
                menu.Items.Add(item);
            }
            _tray = new TrayIcon { Icon = new WindowIcon(Look.Asset("orb-256.png")), ToolTipText = "Wing", Menu = menu };
            _tray.Clicked += (_, _) => OrbClicked();
            TrayIcon.SetIcons(Application.Current!, new TrayIcons { _tray });
        }
        catch (Exception e) { Log.Write("tray: " + e.GetType().Name); }
    }

    /// <summary>
    /// Once a second: which window is in front, so a click on Wing's own window still knows what
    /// was in front before it, and, while suggestions as you chat are on, a read of it now and then.
    /// </summary>
    async Task LookAsync()
    {
        if (_looking) return;
        _looking = true;
        try
        {
            // With no front window found, the last known one in _front is kept.
            if (await AtSpiReader.FrontAsync() is not { } front) return;
            _front = front;
            // Cheap checks come first. The idle query over D-Bus runs last and only on every third
            // look, e.g. looks 3, 6 and 9.
            if (_settings.AmbientOn && ++_looks % AmbientEvery == 0 && DateTime.UtcNow >= _pausedUntil
                && _waiting is null && await PresentAsync())
                await AmbientAsync(front);
        }
        catch (Exception e) { Log.Write("look: " + e.GetType().Name); }
        finally { _looking = false; }
    }

    /// <summary>The window in front now, or the one that was before Wing's own took focus.</summary>
    async Task<AppWindow?> FrontWindowAsync() => await AtSpiReader.FrontAsync() ?? _front;

    static string NameOf(AppWindow w) => Privacy.DisplayName(w.App.Key);

    void OpenCard()
    {
        // A card already showing keeps what it shows. Only a hidden card is reset to idle before
        // it appears.
        if (!_card.IsVisible)
        {
            _card.About(null);
            _card.ShowIdle(false);
        }
        _card.Present();
    }

    void Say(string title, string body)
    {
        _card.ShowChoices(title, body);
        _card.Present();
    }

    async Task SetClipboardAsync(string text)
    {
        // With no top level or clipboard for the card, nothing is written.
        if (TopLevel.GetTopLevel(_card)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
    }

    // MARK: replies

    /// <summary>The orb, or its bubble, clicked: what ambient found if it waits, else replies for the chat in front.</summary>
    public void OrbClicked()
    {
        if (_waiting is { } waiting)
        {
            // What ambient already asked is shown, not asked again.
            _waiting = null;
            _orb.Settle();
            // No trail key: ambient reads are not noted in the trail. Setting the page lets a next
            // question ask about it.
            _page = (waiting.Window, waiting.Read, null);
            _reply = waiting.Reply;
            _card.About(NameOf(waiting.Window));
            _card.ShowReplies(waiting.Reply, waiting.Read.Compose.Element is not null, NameOf(waiting.Window));
            _card.Present();
            return;
        }
        Replies();
    }

    public void Replies() => _ = RepliesAsync();

    public async Task RepliesAsync()
    {
        // The window in front is taken before the card takes focus from it.
        var window = await FrontWindowAsync();
        _card.Present();
        if (window is null)
        {
            _card.About(null);
            ShowFailure(new WingException(WingErrorKind.NoWindow, "Click into the chat you want replies for, then ask again."));
            return;
        }
        var name = NameOf(window);
        // A private window is not read at all. The card only says it is private.
        if (window.IsPrivate)
        {
            _card.About(name, isPrivate: true);
            _card.ShowIdle(true);
            return;
        }
        _card.About(name);
        _card.ShowLoading("Reading " + name + "…");
        try
        {
            var read = await AtSpiReader.ReadAsync(window);
            // Noted before the request, so the trail keeps the read even if the server call fails.
            var key = Note(window, read);
            var label = Label(window, read);
            // For example, app key "signal" with label "Sam" keeps its match id under
            // "signal|Sam".
            var matchKey = MatchKey(window, label);
            // An empty draft or selection goes as null rather than as an empty string.
            var context = new RequestContext(_settings.Source, read.Capture.Text, window.App.Key, label,
                MatchId: _matches.GetValueOrDefault(matchKey),
                Draft: read.Compose.IsEmpty ? null : read.Compose.Value,
                Selection: read.Selection.Length == 0 ? null : read.Selection);
            var reply = await WingApi.Shared.SuggestAsync(SuggestRequest.From(context, _settings.IntentOrNull));
            // Only a non-empty id is stored. A reply without one leaves any earlier id in place.
            if (reply.Match?.Id is { Length: > 0 } match) _matches[matchKey] = match;
            // Page and reply change only after a reply arrives, so a failure leaves the previous
            // ones.
            _page = (window, read, key);
            _reply = reply;
            _card.ResetPrompt();
            _card.ShowReplies(reply, canPut: read.Compose.Element is not null, name);
        }
        catch (Exception e)
        {
            ShowFailure(WingException.Wrap(e).WithApp(name));
        }
    }

    /// <summary>Who a read is with, else the window's title.</summary>
    static string Label(AppWindow w, Read read) =>
        ContextTrail.Who(read.Capture.Text, w.App.Title, AmbientPolicy.IsBrowser(w.App.Key)) ?? w.App.Title;

    /// <summary>Where the server's match id for a conversation is kept: its app and who it is with.</summary>
    static string MatchKey(AppWindow w, string label) => w.App.Key + "|" + label;

    /// <summary>The read goes in the trail when the trail is on; its key, or null.</summary>
    string? Note(AppWindow w, Read read) => _settings.TrailOn
        ? _trail.Note(w.App.Key, NameOf(w), read.Capture.Text, w.App.Title, read.Capture.Url!)
        : null;

    /// <summary>Every failure lands on the card: the out-of-reads and plan offers first, then the error itself.</summary>
    public void ShowFailure(WingException w)
    {
        // Juice.From gives null when the failure isn't about reads or plans. The last case then
        // shows the error's own title and body.
        switch (Juice.From(w))
        {
            case { Offer: JuiceOffer.Packs } juice:
                _card.ShowTopUp(juice.Line, id => _ = Billing.Shared.BuyPackAsync(id));
                break;
            case { Offer: JuiceOffer.Plan plan } juice:
                _card.ShowError(juice.Title, juice.Line, Plans.UpgradeLabel(plan.Name),
                    () => _ = Billing.Shared.CheckoutAsync(plan.Name, "month"));
                break;
            case { } juice:
                _card.ShowError(juice.Title, juice.Line);
                break;
            default:
                _card.ShowError(w.Title, w.Body);
                break;
        }
    }

    public void Copy(string text, Suggestion? from) => _ = CopyAsync(text, from);

    public async Task CopyAsync(string text, Suggestion? from)
    {
        await SetClipboardAsync(text);
        _card.Toast("Copied", copied: true);
        // Without a suggestion the current reply is not passed, so free text isn't tied to it.
        WingApi.Shared.Used("copy", UsedPick.For(from is null ? null : _reply, from?.Tone, from?.Text, text));
    }

    public void Put(Suggestion suggestion) => _ = PutAsync(suggestion);

    public async Task PutAsync(Suggestion suggestion)
    {
        // The pick is built before the await, from the reply shown at the moment of choosing.
        var pick = UsedPick.For(_reply, suggestion.Tone, suggestion.Text, suggestion.Text);
        // With no page or compose box, or when the write fails, the text goes to the clipboard
        // instead.
        if (_page?.Read.Compose is { } box && await AtSpiReader.WriteAsync(box, suggestion.Text))
        {
            _card.Toast("In the box. Send it when you're ready.", copied: true);
            WingApi.Shared.Used("put", pick);
            return;
        }
        await SetClipboardAsync(suggestion.Text);
        _card.Toast("The box wouldn't take it, so it's copied. Paste it in.", copied: true);
        WingApi.Shared.Used("copy", pick);
    }

    /// <summary>The front window's pieces, to tick and copy.</summary>
    public async Task CopyFromWindowAsync()
    {
        var window = await FrontWindowAsync();
        _card.Present();
        if (window is null)
        {
            _card.About(null);
            _card.ShowError("No window in front", "Click into the window you want to copy from, then try again.");
            return;
        }
        var name = NameOf(window);
        _card.About(name, window.IsPrivate);
        if (window.IsPrivate)
        {
            _card.ShowIdle(true);
            return;
        }
        var read = await AtSpiReader.ReadAsync(window);
        if (read.Pieces.Count == 0)
        {
            _card.ShowError("Nothing to copy here", "Wing found no text it can read in " + name + ".");
            return;
        }
        _card.ShowPieces(read.Pieces, chosen => _ = CopyPiecesAsync(chosen));
    }

    async Task CopyPiecesAsync(IReadOnlyList<string> chosen)
    {
        // Chosen pieces are joined with a blank line between each.
        await SetClipboardAsync(string.Join("\n\n", chosen));
        _card.Toast(chosen.Count == 1 ? "Copied" : $"Copied {chosen.Count} pieces", copied: true);
    }

    // MARK: asking

    public void Ask(string question) => _ = AskAsync(question);

    public void AskPage(string question) => _ = AskAsync(question);

    /// <summary>A question about the page behind the card, read now unless the card is already about one.</summary>
    public async Task AskAsync(string question)
    {
        // The front window is taken only when the card has no page, and before the card takes
        // focus.
        var window = _page is null ? await FrontWindowAsync() : null;
        _card.Present();
        if (_page is null)
        {
            if (window is not null)
            {
                // A private window's read is empty: the reader doesn't walk it.
                var read = await AtSpiReader.ReadAsync(window);
                // A private window gets no trail key, so nothing from it is noted.
                _page = (window, read, window.IsPrivate ? null : Note(window, read));
                _card.About(NameOf(window), window.IsPrivate);
                _card.ResetPrompt();
            }
        }
        // A copy of the page, so a dismiss during the awaits below, which clears _page, doesn't
        // change what this question uses.
        var page = _page;
        var name = page is { } n ? NameOf(n.Window) : null;
        _card.ShowLoading("Thinking about it…");
        try
        {
            // With no page the question is still sent, with empty screen text and label.
            var text = page?.Read.Capture.Text ?? "";
            var label = page is { } p ? Label(p.Window, p.Read) : "";
            var body = new AdviceRequest
            {
                Question = question,
                Source = _settings.Source,
                ScreenText = Limits.NewestEnd(text),
                AppHint = page?.Window.App.Key ?? "",
                Label = label,
                MatchId = page is { } q ? _matches.GetValueOrDefault(MatchKey(q.Window, label)) : null,
                Recent = _settings.TrailOn ? _trail.Recent(page?.Key ?? "", text) : null,
                Image = _picture,
            };
            var answer = await WingApi.Shared.AdviceAsync(body);
            // The question is noted only after an answer comes back.
            if (_settings.TrailOn) _trail.NoteAsked(question, page?.Key);
            _card.ShowAnswer(answer, question, name ?? "");
            if (_settings.ReadAloud) ReadAloud.Say(answer.Answer);
        }
        catch (Exception e)
        {
            ShowFailure(WingException.Wrap(e).WithApp(name));
        }
    }

    public void AddPicture() => _ = AddPictureAsync();

    public async Task AddPictureAsync()
    {
        try
        {
            // Null is the user saying no.
            if (await ScreenPicture.PickAsync() is not { } picture) return;
            _picture = picture;
            _card.SetPicture(true);
        }
        catch (Exception e) when (e is PictureFailedException or DBusException or TimeoutException)
        {
            _card.Toast("The picture didn't come through. Try again.");
        }
    }

    public void RemovePicture()
    {
        _picture = null;
        _card.SetPicture(false);
    }

    public void OpenAccount()
    {
        if (_account is null)
        {
            _account = new AccountWindow(this, _settings.StartWithWindows);
            // The window is forgotten when closed, so the next open builds a fresh one.
            _account.Closed += (_, _) => _account = null;
        }
        // It shows the state known now. RefreshSoon then fills in plan and email.
        _account.Update(State());
        _account.Show();
        _account.Activate();
        RefreshSoon();
    }

    // MARK: voice

    public void ToggleVoice() => _ = ToggleVoiceAsync();

    public async Task ToggleVoiceAsync()
    {
        _card.Present();
        if (_voice.IsRecording)
        {
            _card.SetListening(false);
            _card.ShowLoading("Writing down what you said…");
            // A null file gives empty words, which reads as nothing heard.
            var file = await _voice.StopAsync();
            try
            {
                var words = file is null ? "" : await _transcriber.TranscribeAsync(file);
                if (words.Length == 0) _card.ShowError("Nothing heard", "Press Speak and say your question out loud.");
                else await AskAsync(words);
            }
            catch (Exception e)
            {
                Log.Write("transcribe: " + e.GetType().Name);
                _card.ShowError("Couldn't make out the words", "Try again, or type your question.");
            }
            finally { if (file is not null) File.Delete(file); }
            return;
        }
        // A non-null result means the reason is already on the card.
        if (await VoiceReadyAsync() is not null) return;
        if (!_voice.Start())
        {
            _card.ShowError("Nothing to record with", NoRecorder);
            return;
        }
        _card.ShowListening();
        _card.SetListening(true);
    }

    const string NoRecorder = "Install pw-record (pipewire-bin) or parecord (pulseaudio-utils), then try again.";

    /// <summary>Null when voice can run, the model fetched first if need be; else why not, already on the card.</summary>
    async Task<string?> VoiceReadyAsync()
    {
        if (!VoiceModel.ProcessorCanRunIt())
        {
            _card.ShowError("Voice can't run on this computer", "Its processor lacks AVX2, which the speech model needs.");
            return "processor";
        }
        if (VoiceModel.Ready) return null;
        try
        {
            _card.ShowVoiceDownload(0);
            // Progress<T> posts each report to the context it was made on, here the UI thread.
            var progress = new Progress<double>(p => _card.ShowVoiceDownload(p));
            await VoiceModel.DownloadAsync(new Uri(VoiceModel.Url), progress, CancellationToken.None);
            return null;
        }
        catch (Exception e)
        {
            Log.Write("voice download: " + e.GetType().Name);
            // An InvalidDataException carries a message meant for the user, so it is shown as is.
            _card.ShowError("Voice isn't ready", e is InvalidDataException
                ? e.Message + " Try again."
                : "The voice model couldn't be downloaded. Check that you're online, then try again.");
            return "download";
        }
    }

    /// <summary>The orb menu's call: the first choice starts recording both sides, the next ends it with advice.</summary>
    public async Task CallAsync()
    {
        if (_call is { IsOn: true } call)
        {
            // Cleared before the awaits, so a choice made while this call ends starts a new call
            // instead of ending this one twice.
            _call = null;
            _orb.Settle();
            _card.About(null);
            _card.ShowLoading("Listening back to the call…");
            _card.Present();
            var transcript = await call.EndAsync();
            call.Dispose();
            if (transcript.Length == 0)
            {
                _card.ShowError("Nothing was heard", "Wing heard no words on the call, so there's nothing to advise on.");
                return;
            }
            try
            {
                var advice = await WingApi.Shared.CallEndAsync(transcript);
                _card.ShowAnswer(advice, "", "", title: "After the call");
            }
            catch (Exception e) { ShowFailure(WingException.Wrap(e)); }
            return;
        }
        if (await VoiceReadyAsync() is not null)
        {
            _card.Present();
            return;
        }
        var session = new CallSession(_transcriber);
        if (!session.Start())
        {
            // A session that failed to start is disposed, not kept.
            session.Dispose();
            _card.ShowError("The call can't start", NoRecorder);
            _card.Present();
            return;
        }
        _call = session;
        _orb.Announce("On a call. Choose Start or end a call again when it's over.");
    }

    // MARK: suggestions as you chat

    /// <summary>Reads a watched window and asks for replies when the other person wrote something new.</summary>
    async Task AmbientAsync(AppWindow window)
    {
        if (!LinuxAmbient.Watches(window, _settings)) return;
        var read = await AtSpiReader.ReadAsync(window);
        // The first read of a conversation only records it. Replies come from the second change
        // on.
        if (Hit(window, read) is { NewConversation: false } hit) await SuggestAsync(hit);
    }

    /// <summary>
    /// The hit a read makes: the other person's last line, changed since Wing last saw that
    /// conversation. The first read of a conversation only remembers it.
    /// </summary>
    public AmbientHit? Hit(AppWindow window, Read read)
    {
        var text = read.Capture.Text;
        if (ChatText.IsEmptyConversation(text) || ChatText.TheirLastLine(text) is not { } their) return null;
        // Keyed by app and conversation, so the same person in two apps is tracked twice.
        var key = window.App.Key + "|" + ChatText.ConversationKey(text, window.App.Title);
        // For example, a first sight of "See you at 8?" gives a hit marked new. The same line
        // again gives null. "Or 9?" later gives a hit.
        var fresh = !_seen.TryGetValue(key, out var before);
        _seen[key] = their;
        return !fresh && before == their ? null : new AmbientHit(window, read, their, key, fresh);
    }

    public async Task SuggestAsync(AmbientHit hit)
    {
        var label = Label(hit.Window, hit.Read);
        var context = new RequestContext("ambient", hit.Read.Capture.Text, hit.Window.App.Key, label,
            MatchId: _matches.GetValueOrDefault(MatchKey(hit.Window, label)));
        try
        {
            var reply = await WingApi.Shared.SuggestAsync(SuggestRequest.From(context, _settings.IntentOrNull));
            // If ambient was switched off while the request was out, the reply is dropped.
            if (!_settings.AmbientOn) return;
            _waiting = (reply, hit.Window, hit.Read);
            // It uses the server's pick with text, else the first suggestion with text, else the
            // fallback line below.
            var pick = reply.Suggestions.FirstOrDefault(s => s.Pick && s.HasText) ?? reply.Suggestions.FirstOrDefault(s => s.HasText);
            if (!_settings.AmbientIntroShown)
            {
                // The first time, say what this is before what it found.
                _settings.AmbientIntroShown = true;
                _settings.Save();
                _orb.Announce($"{NameOf(hit.Window)}: new message. Wing has replies, click to see them.");
            }
            else _orb.Announce(pick?.Text.Trim() ?? "Replies are ready.");
        }
        catch (Exception e)
        {
            var w = WingException.Wrap(e);
            if (w.Kind == WingErrorKind.AutoLimit)
            {
                // Only Wing's own reads pause; the orb says so once, and a click still gets replies.
                _pausedUntil = DateTime.UtcNow + TimeSpan.FromMinutes(30);
                _orb.Settle(w.Title + " — " + w.Body);
            }
            else Log.Write("ambient: " + w.Kind);
        }
    }

    /// <summary>Whether the user is at the computer, where the desktop says; elsewhere assumed so.</summary>
    static async Task<bool> PresentAsync()
    {
        try
        {
            // A fresh session connection on each check. Any failure, for example a desktop without
            // Mutter's idle monitor, counts as present.
            using var session = new Connection(Address.Session);
            await session.ConnectAsync();
            var idle = await session.CreateProxy<IIdleMonitor>("org.gnome.Mutter.IdleMonitor",
                "/org/gnome/Mutter/IdleMonitor/Core").GetIdletimeAsync();
            // Idle time is in milliseconds. For example, 90000 ms is 1.5 minutes, under the 2
            // allowed, so the user is present.
            return TimeSpan.FromMilliseconds(idle) < Away;
        }
        catch (Exception) { return true; }
    }

    // MARK: account

    void RefreshSoon() => Dispatcher.UIThread.Post(() => _ = RefreshAccountAsync());

    AccountState State()
    {
        // With no billing state known yet, the plan counts as free.
        var plan = Billing.Shared.State?.PlanKey ?? "free";
        return new AccountState(Plans.Name(plan), _email ?? "", AuthManager.Shared.UserKind == "account",
            plan != "free", _notice, _shortcutSet, Updater.Shared.AvailableVersion);
    }

    public async Task RefreshAccountAsync()
    {
        // Nothing is refreshed while the account window is closed.
        if (_account is null) return;
        await Billing.Shared.RefreshStateAsync();
        // The email is cleared first, so a failed or signed-out lookup shows none rather than a
        // stale one.
        _email = null;
        if (AuthManager.Shared.UserKind == "account")
        {
            try { _email = (await AuthManager.Shared.MeAsync()).Identities?.FirstOrDefault(i => i.Email is not null)?.Email; }
            catch (Exception e) { Log.Write("me: " + WingException.Wrap(e).Kind); }
        }
        // The window may have closed during the awaits, hence the second null check.
        _account?.Update(State());
    }

    void Notice(string line)
    {
        _notice = line;
        _account?.Update(State());
    }

    static string Failed(Exception e) => e is AuthException a ? a.Message : WingException.Wrap(e).Body;

    public void SignInGoogle() => _ = SignInGoogleAsync();

    public async Task SignInGoogleAsync()
    {
        try
        {
            Desktop.OpenUrl(await AuthManager.Shared.StartGoogleAsync());
            Notice("Finish signing in with Google in your browser.");
        }
        catch (Exception e) { Notice(Failed(e)); }
    }

    public void SignInEmail(string email) => _ = SignInEmailAsync(email);

    public async Task SignInEmailAsync(string email)
    {
        try
        {
            await AuthManager.Shared.StartEmailAsync(email);
            Notice("Open the link we sent to " + email + " on this computer.");
        }
        catch (Exception e) { Notice(Failed(e)); }
    }

    /// <summary>A sign-in coming back: Google's code, or the email link's token.</summary>
    async Task SignInFromLinkAsync(string link, Uri url)
    {
        try
        {
            var code = System.Web.HttpUtility.ParseQueryString(url.Query)["code"];
            // An email token wins over a code. A link with neither returns without a notice and
            // without opening the account window.
            if (AuthManager.EmailToken(link) is { } token) await AuthManager.Shared.VerifyEmailAsync(token);
            else if (code is { Length: > 0 }) await AuthManager.Shared.ExchangeCodeAsync(code);
            else return;
            Notice("You're signed in.");
        }
        catch (Exception e) { Notice(Failed(e)); }
        // The account window opens after a failure too, so the notice can be seen.
        OpenAccount();
    }

    public void SignOut() => _ = SignOutAsync();

    public async Task SignOutAsync()
    {
        await AuthManager.Shared.SignOutAsync();
        _email = null;
        Notice("You're signed out.");
    }

    public void SeePlans() => _ = SeePlansAsync();

    public async Task SeePlansAsync()
    {
        await Billing.Shared.RefreshStateAsync();
        if ((Billing.Shared.State?.PlanKey ?? "free") != "free") await Billing.Shared.ManageAsync();
        else ShowPlans();
    }

    /// <summary>The plans on the card, each a month or a year at a time.</summary>
    void ShowPlans()
    {
        // Two choices per paid plan, month first, then year.
        var paid = Plans.All.Where(p => p.Key != "free").ToList();
        var choices = paid.SelectMany(p => new (string, Action)[]
        {
            (Plans.UpgradeLabel(p.Key), () => _ = Billing.Shared.CheckoutAsync(p.Key, "month")),
            (p.Name + ": " + Plans.YearlyLabel(p.Key), () => _ = Billing.Shared.CheckoutAsync(p.Key, "year")),
        }).ToArray();
        var body = string.Join("\n", paid.Select(p => p.Name + ": " + p.Promise + " "
            + string.Join(", ", p.Includes.Select(i => i.Text)) + "."));
        _card.About(null);
        _card.ShowChoices("Pick a plan", body, choices);
        _card.Present();
    }

    /// <summary>A <c>wing://claim</c> link: its code claimed, or why not on the card.</summary>
    async Task ClaimAsync(Uri url)
    {
        _card.About(null);
        _card.Present();
        try
        {
            // A missing code is thrown into the catch, so it lands on the card through the same
            // failure path as a server refusal.
            var code = ClaimLink.Code(url) ?? throw new WingException(WingErrorKind.Http, "malformed claim code", 400);
            await Billing.Shared.ClaimAsync(code);
        }
        catch (Exception e)
        {
            var (title, body) = ClaimLink.Failure(WingException.Wrap(e));
            _card.ShowError(title, body);
        }
    }

    public void ExportData() => _ = ExportDataAsync();

    public async Task ExportDataAsync()
    {
        try
        {
            var data = await WingApi.Shared.ExportAsync();
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The export goes to Downloads when that folder exists, else to the home folder.
            var folder = Directory.Exists(Path.Combine(home, "Downloads")) ? Path.Combine(home, "Downloads") : home;
            // Local time, to the second. Two exports in the same second write the same file, and
            // the second overwrites the first.
            var file = Path.Combine(folder, $"wing-data-{DateTime.Now:yyyy-MM-dd-HHmmss}.json");
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            Notice("Your data is in " + file);
        }
        catch (Exception e) { Notice("Export didn't work. " + Failed(e)); }
    }

    public void DeleteData() => _ = DeleteDataAsync();

    public async Task DeleteDataAsync()
    {
        try
        {
            var stores = await AuthManager.Shared.DeleteAccountAsync();
            // Local copies are wiped only after the server delete succeeds.
            _trail.ForgetAll();
            _matches.Clear();
            _email = null;
            Notice("Everything is deleted." + (stores.Length == 0 ? ""
                : " Cancel your plan in " + string.Join(" and ", stores.Select(Plans.StoreName)) + " too, so it isn't renewed."));
        }
        catch (Exception e) { Notice("Nothing was deleted. " + Failed(e)); }
    }

    public void GetUpdate()
    {
        if (Updater.Shared.DownloadUrl is { } url) Desktop.OpenUrl(url);
    }

    // MARK: switches

    public void SetOrb(bool on)
    {
        _settings.BubbleOn = on;
        _settings.Save();
        if (on) _orb.Present();
        else _orb.Hide();
    }

    public void SetAutostart(bool on)
    {
        _settings.StartWithWindows = on;
        _settings.Save();
        Desktop.SetAutostart(on);
    }

    public void SetTrail(bool on)
    {
        _settings.TrailOn = on;
        _settings.Save();
        // Turning the trail off also forgets what it already holds.
        if (!on) _trail.ForgetAll();
    }

    public void SetAmbient(bool on)
    {
        _settings.AmbientOn = on;
        _settings.Save();
        if (on) return;
        // Forgetting what was seen means that, once ambient is back on, each conversation's first
        // read only records it again.
        _seen.Clear();
        _waiting = null;
        _orb.Settle();
    }

    public void SetWatch(string group, bool on)
    {
        // "*" stands for all apps, not a group.
        if (group == "*") _settings.AmbientAllApps = on;
        else _settings.WatchApps[group] = on;
        _settings.Save();
    }

    public void SetReadAloud(bool on)
    {
        _settings.ReadAloud = on;
        _settings.Save();
        if (!on) ReadAloud.Stop();
    }
}
