/*
 * Shows and edits the app's settings, the account, and the plan and billing state. On load it fits
 * the window to its monitor, copies Settings.Shared into the controls, starts the account and
 * quota lookups, and scrolls to the requested section. Save_Click writes the controls back and
 * closes; Cancel_Click closes without writing. The plan cards are built in code from _currentPlan,
 * _canBuy and _interval, so each change to those must be followed by RenderPlans. Handlers on the
 * shared Billing and AuthManager singletons are attached in the constructor and detached when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wing.SettingsUI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Plan key set by ShowBilling, or null when the quota lookup fails; PlanCard compares it to
    /// each offer's key to mark "Your plan" and to withhold that card's buy button.
    /// </summary>
    private string? _currentPlan;
    /// <summary>
    /// Written only through SetCanBuy and read by PlanCard when cards are built, so a change shows
    /// only after the next RenderPlans.
    /// </summary>
    private bool _canBuy;
    private SettingsSection _section;

    /// <summary>
    /// Set by SignInAgainAsync and cleared by OnSignedIn; while true, LoadAccountAsync keeps the
    /// email panel open even for a signed-in account.
    /// </summary>
    public bool ForceSignIn { get; set; }
    /// <summary>
    /// One entry per chat app and browser known to AmbientPolicy, rebuilt on each LoadFrom;
    /// Save_Click turns the On flags back into Settings.WatchApps.
    /// </summary>
    private readonly List<WatchEntry> _watch = [];
    /// <summary>
    /// Either "month" or "year"; it picks prices, the toggle highlight and the interval half of
    /// each buy button's tag.
    /// </summary>
    private string _interval = "month";

    /// <summary>
    /// The default Top matches no case in ShowSection, so the window opens scrolled to the top.
    /// </summary>
    public SettingsWindow(SettingsSection section = SettingsSection.Top)
    {
        InitializeComponent();
        _section = section;
        // The developer panel appears only if Ctrl is held while the window is constructed;
        // Save_Click writes BaseUrl only while the panel is visible.
        DevPanel.Visibility = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            ? Visibility.Visible
            : Visibility.Collapsed;
        KeysLine.Text =
            "Tap Ctrl twice to open Wing anywhere: replies in a chat, or ask about your screen. Hold the second tap and speak. "
            + Input.HotKey.ReadLabel + " also reads the window in front. "
            + "With replies on screen: 1 to 5 pick, Shift and 1 to 5 keep one for later, Tab inserts, Esc hides. "
            + "Ctrl+Shift+C keeps what you highlighted, Ctrl+Shift+V pastes the next slip from the pocket.";
        // FitToScreen needs the window handle and its DPI, which exist once the window has loaded,
        // so fitting, loading and scrolling all wait for Loaded.
        Loaded += (_, _) =>
        {
            FitToScreen();
            LoadFrom(Settings.Shared);
            ShowSection(_section);
        };
        // The singletons hold these handlers, so they are removed in Closed; after that, a closed
        // window stops reacting to sign-in and purchase events.
        Billing.Shared.PurchaseLanded += OnPurchaseLanded;
        Auth.AuthManager.Shared.Changed += OnAuthChanged;
        Auth.AuthManager.Shared.Wiped += OnAuthChanged;
        Auth.AuthManager.Shared.SignedIn += OnSignedIn;
        Closed += (_, _) =>
        {
            Billing.Shared.PurchaseLanded -= OnPurchaseLanded;
            Auth.AuthManager.Shared.Changed -= OnAuthChanged;
            Auth.AuthManager.Shared.Wiped -= OnAuthChanged;
            Auth.AuthManager.Shared.SignedIn -= OnSignedIn;
        };
    }

    /// <summary>Signing in and out rebuilds the account section.
    /// Coming back signed in clears the requirement.</summary>
    private void OnAuthChanged() =>
        Dispatcher.BeginInvoke(() => { _ = LoadAccountAsync(); _ = LoadQuotaAsync(); });

    /// <summary>
    /// BeginInvoke queues the work on the window's dispatcher, so the text and visibility changes
    /// run on the UI thread whichever thread raises SignedIn; ForceSignIn is cleared before the
    /// reload so the email panel can collapse.
    /// </summary>
    private void OnSignedIn() =>
        Dispatcher.BeginInvoke(() => { ForceSignIn = false; _ = LoadAccountAsync(); });

    // MARK: Account

    private async Task LoadAccountAsync()
    {
        // Do not verify a signed-out device. The refresh token may still be
        // valid and would silently reconnect that device.
        bool signedOut = Auth.AuthManager.ExplicitlySignedOut
            || !Auth.AuthManager.Shared.HasSession;
        // Stays null when signed out or when MeAsync throws; the lines below then fall back to the
        // locally stored UserKind.
        Auth.MeResponse? me = null;
        if (!signedOut)
        {
            AccountLine.Text = "Checking…";
            try { me = await Auth.AuthManager.Shared.MeAsync(); }
            catch { /* An offline app keeps the local identity. */ }
        }
        // The server's answer wins when it came back; otherwise a device counts as an account only
        // if the local UserKind is exactly "account".
        bool account = me?.IsAccount ?? Auth.AuthManager.Shared.UserKind == "account";
        // Only the first identity's email is shown; with none, the message reads "your account".
        string? email = me?.Identities?.FirstOrDefault()?.Email;

        AccountLine.Text = signedOut
            ? "Signed out. Sign in, or continue without an account."
            : account
                ? $"Signed in as {email ?? "your account"}."
                : "Trial on this PC. Sign in to keep your matches, notes and plan on every device.";
        // The panel hides only for a signed-in account that is not being asked to sign in again;
        // trial and signed-out devices always see it.
        EmailPanel.Visibility = account && !signedOut && !ForceSignIn
            ? Visibility.Collapsed : Visibility.Visible;
        // Replaces the "Signed in as" text set above when a protected action has asked for a fresh
        // sign-in.
        if (ForceSignIn && account && !signedOut)
        {
            AccountLine.Text = "Sign in again to continue. It keeps your plan and matches.";
        }
        DeleteButton.Content = account ? "Delete account…" : "Delete trial data…";
        DeleteButton.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = account && !signedOut ? Visibility.Visible : Visibility.Collapsed;
        // Shown only after an explicit sign-out, not merely for a missing session.
        ContinueButton.Visibility = Auth.AuthManager.ExplicitlySignedOut
            ? Visibility.Visible : Visibility.Collapsed;

        // A provider that is not configured must not be offered.
        if (EmailPanel.Visibility == Visibility.Visible &&
            GoogleButton.Visibility == Visibility.Collapsed)
        {
            // Asked only while the panel shows and Google is still hidden; once shown, this method
            // never hides the button again, so later loads skip the call.
            string[] providers = await Auth.AuthManager.Shared.ProvidersAsync();
            if (providers.Contains("google"))
            {
                GoogleButton.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// The whole window is disabled while the start URL is fetched; sign-in completes later in the
    /// browser and comes back through the SignedIn event.
    /// </summary>
    private async void Google_Click(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            Billing.OpenInBrowser((await Auth.AuthManager.Shared.StartGoogleAsync()).ToString());
            Note("Finish in your browser. Wing signs in when you come back.");
        }
        catch (Exception ex) { Note(Explain(ex)); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Null or empty text both clear and hide the note.
    /// </summary>
    private void Note(string? text)
    {
        AccountNote.Text = text ?? "";
        AccountNote.Visibility = string.IsNullOrEmpty(text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Auth errors show their own message; any other exception is wrapped by WingException and its
    /// Body is shown.
    /// </summary>
    private static string Explain(Exception ex) =>
        ex is Auth.AuthException a ? a.Message : Api.WingException.Wrap(ex).Body;

    private async void SendLink_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        // A loose check only: "a@b" passes, "ab" and "@a" don't; the server decides the rest.
        if (email.Length < 3 || !email.Contains('@'))
        {
            Note("Type your email address first.");
            return;
        }
        IsEnabled = false;
        try
        {
            await Auth.AuthManager.Shared.StartEmailAsync(email);
            Note($"Check {email} and open the link on this PC. It works for 10 minutes.");
        }
        catch (Exception ex) { Note(Explain(ex)); }
        finally { IsEnabled = true; }
    }

    private async void PasteLink_Click(object sender, RoutedEventArgs e)
    {
        // EmailToken pulls the token out of the pasted link text; null means it found none.
        string? token = Auth.AuthManager.EmailToken(LinkBox.Text);
        if (token is null)
        {
            Note("That doesn't look like a Wing sign-in link.");
            return;
        }
        IsEnabled = false;
        try
        {
            await Auth.AuthManager.Shared.VerifyEmailAsync(token);
            LinkBox.Clear();
            Note("You're signed in.");
        }
        catch (Exception ex) { Note(Explain(ex)); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// The account section is refreshed by the AuthManager events wired in the constructor, not
    /// here.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            await Auth.AuthManager.Shared.SignOutAsync();
            Note("Signed out. Wing forgot your matches and talks on this PC. Your account stays.");
        }
        finally { IsEnabled = true; }
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            await Auth.AuthManager.Shared.ContinueAnonymouslyAsync();
            Note(null);
        }
        catch (Exception ex) { Note(Explain(ex)); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// The plan argument is not read; reloading the quota re-reads billing state and redraws the
    /// plans.
    /// </summary>
    private void OnPurchaseLanded(string plan) => _ = LoadQuotaAsync();

    // MARK: Load and save

    private void LoadFrom(Settings s)
    {
        UrlBox.Text = s.BaseUrl;
        StartupBox.IsChecked = s.StartWithWindows;
        DeviceBox.Text = s.DeviceId;
        BubbleBox.IsChecked = s.BubbleOn;
        AmbientBox.IsChecked = s.AmbientOn;
        AllAppsBox.IsChecked = s.AmbientAllApps;
        TrailBox.IsChecked = s.TrailOn;
        OcrBox.IsChecked = s.OcrFallback;
        PictureBox.IsChecked = s.PictureOnAsk;
        CaptureBox.IsChecked = s.HideFromCapture;
        ReadAloudBox.IsChecked = s.ReadAloud;
        PocketBox.IsChecked = s.PocketKeys;
        _watch.Clear();
        // A key missing from WatchApps counts as on, and only a stored false turns an app off;
        // e.g. no entry → On true, entry false → On false.
        foreach (var (key, name) in Ambient.AmbientPolicy.ChatApps.Concat(Ambient.AmbientPolicy.Browsers))
        {
            _watch.Add(new WatchEntry
            {
                Key = key, Name = name,
                On = !s.WatchApps.TryGetValue(key, out bool on) || on,
            });
        }
        // List raises no change notifications, so the source is cleared and set again to make the
        // list re-read the same instance.
        WatchList.ItemsSource = null;
        WatchList.ItemsSource = _watch;
        // Cards are drawn once with no plan known yet; later redraws come from ShowBilling or the
        // quota failure path.
        if (PlanCards.Children.Count == 0) RenderPlans();
        // Both lookups run without being awaited, so the window shows while they are pending.
        _ = LoadAccountAsync();
        _ = LoadQuotaAsync();
    }

    private async Task LoadQuotaAsync()
    {
        // Quota first, then billing state; a quota failure skips billing entirely.
        QuotaLine.Text = "Checking the plan…";
        Api.Quota quota;
        try
        {
            quota = await Api.WingApi.Shared.QuotaAsync();
            QuotaLine.Text = quota.Line;
        }
        catch (Exception ex)
        {
            // A signed-out error gets its own prompt; any other failure is reported as an
            // unreachable URL. The plan is forgotten and buying is turned off before redrawing, so
            // no card shows "Your plan" or a buy button.
            Api.WingException e = Api.WingException.Wrap(ex);
            QuotaLine.Text = e.Kind == Api.WingErrorKind.SignedOut
                ? "Sign in, or continue without an account, to see your plan."
                : "Can't reach Wing at this URL. " + e.Message;
            ManageButton.Visibility = Visibility.Collapsed;
            BillingNote.Visibility = Visibility.Collapsed;
            _currentPlan = null;
            SetCanBuy(false);
            RenderPlans();
            return;
        }
        // State may be null after the refresh; ShowBilling then falls back to the quota's plan
        // name.
        await Billing.Shared.RefreshStateAsync();
        ShowBilling(Billing.Shared.State, quota.Plan);
    }

    private void ShowBilling(Api.BillingState? s, string quotaPlan)
    {
        // Billing's plan key wins; otherwise the quota plan is lower-cased, with null treated as
        // "free". E.g. a quota plan "Pro" and no state → "pro".
        _currentPlan = s?.PlanKey ?? (quotaPlan ?? "free").ToLowerInvariant();
        bool paid = _currentPlan != "free";
        // Buying is offered only on the free plan and only where this device can pay, which is
        // assumed when there is no billing state.
        SetCanBuy(!paid && (s?.CanBuyHere ?? true));
        ManageButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        string? note = null;
        // The two-subscriptions warning takes precedence over the store hint.
        if (s?.Warning == "already_subscribed_elsewhere")
        {
            note = "You're subscribed in two places. Cancel one so you aren't charged twice.";
        }
        else if (Api.Plans.StoreHint(s?.BilledBy) is { } hint)
        {
            // Shown only when StoreHint returns text for the billing store.
            note = $"Billed by {Api.Plans.StoreName(s!.BilledBy!)}. {hint}";
        }
        BillingNote.Text = note ?? "";
        BillingNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        RenderPlans();
        // Packs are offered only to paid plans on a device that can pay; the free plan hides the
        // panel.
        _ = LoadPacksAsync(paid && (s?.CanBuyHere ?? true));
    }

    /// <summary>
    /// Any failure, a refusal to sell, or an empty pack list hides the panel rather than showing an
    /// error.
    /// </summary>
    private async Task LoadPacksAsync(bool show)
    {
        if (!show)
        {
            PacksPanel.Visibility = Visibility.Collapsed;
            return;
        }
        Api.PacksOut info;
        try { info = await Api.WingApi.Shared.PacksAsync(); }
        catch
        {
            PacksPanel.Visibility = Visibility.Collapsed;
            return;
        }
        if (!info.CanBuy || info.Packs.Count == 0)
        {
            PacksPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // N0 groups digits by the current culture, e.g. 1500 → "1,500"; the line is hidden at
        // zero.
        PackLine.Text = info.PackReadsLeft > 0
            ? $"{info.PackReadsLeft:N0} pack reads saved up." : "";
        PackLine.Visibility = info.PackReadsLeft > 0 ? Visibility.Visible : Visibility.Collapsed;
        PackButtons.Children.Clear();
        foreach (Api.PackOut p in info.Packs)
        {
            // The pack id rides in Tag and is read back by BuyPack_Click.
            var b = new Button
            {
                Content = p.Label,
                Style = (Style)FindResource("FlatButton"),
                MinHeight = 44,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Tag = p.Id,
            };
            // The screen reader hears reads and price; e.g. 500 reads at 12 USD → "Add 500 reads
            // for $12".
            System.Windows.Automation.AutomationProperties.SetName(
                b, $"Add {p.Reads} reads for ${p.Usd:0}");
            b.Click += BuyPack_Click;
            PackButtons.Children.Add(b);
        }
        PacksPanel.Visibility = Visibility.Visible;
    }

    private async void BuyPack_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender without a string Tag.
        if (sender is not FrameworkElement { Tag: string packId }) return;
        IsEnabled = false;
        try
        {
            // Only opens checkout in the browser; nothing is refreshed here.
            Billing.OpenInBrowser((await Api.WingApi.Shared.PackCheckoutAsync(packId)).ToString());
        }
        catch (Exception ex) { Note(Explain(ex)); }
        finally { IsEnabled = true; }
    }

    /// <summary>When this device cannot pay, the plans still show, but
    /// nothing buys here. Buying belongs on the device that pays for it.</summary>
    private void SetCanBuy(bool canBuy)
    {
        // Only stores the flag and recolours; callers must RenderPlans for buy buttons to appear
        // or vanish.
        _canBuy = canBuy;
        BuyNote.Visibility = canBuy ? Visibility.Visible : Visibility.Collapsed;
        // Save takes the accent colours only when buying is off, and the plain row colours when it
        // is on.
        SaveButton.Background = Res(canBuy ? "RowBg" : "AccentSoft");
        SaveButton.Foreground = Res(canBuy ? "InkSoft" : "Accent");
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        // The tag is "plan|interval", e.g. "pro|year" → ["pro", "year"]; any other shape is
        // ignored.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        string[] parts = tag.Split('|');
        if (parts.Length != 2) return;
        IsEnabled = false;
        try { await Billing.Shared.CheckoutAsync(parts[0], parts[1]); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// FindResource throws if the key is absent from the window's resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    private void RenderPlans()
    {
        // Rebuilds everything: the interval toggle first, then one card per offer in Plans.All
        // order.
        PlanCards.Children.Clear();
        PlanCards.Children.Add(IntervalToggle());
        foreach (Api.PlanOffer offer in Api.Plans.All) PlanCards.Children.Add(PlanCard(offer));
    }

    private void SetInterval(string interval)
    {
        // Choosing the already selected interval skips the rebuild.
        if (_interval == interval) return;
        _interval = interval;
        RenderPlans();
    }

    private UIElement IntervalToggle()
    {
        // Two star columns split the track evenly between the two segments.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var track = new Border
        {
            Background = Res("RowBg"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(2), Margin = new Thickness(0, 0, 0, 12),
            Child = grid,
        };
        UIElement monthly = Segment("month", "Monthly", null, "Monthly billing");
        UIElement yearly = Segment("year", "Yearly", "2 months free", "Yearly billing, 2 months free");
        Grid.SetColumn(yearly, 1);
        grid.Children.Add(monthly);
        grid.Children.Add(yearly);
        return track;
    }

    /// <summary>A press target that carries its own name, so a screen reader
    /// announces the choice and not just the label beside it.</summary>
    private UIElement Segment(string interval, string label, string? note, string automationName)
    {
        // The highlight is fixed when built; SetInterval rebuilds both segments, which is how it
        // moves.
        bool selected = _interval == interval;
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Res(selected ? "Ink" : "InkMuted"), VerticalAlignment = VerticalAlignment.Center,
        });
        if (note is not null)
        {
            content.Children.Add(new TextBlock
            {
                Text = note, FontSize = 11, Foreground = Res("InkMuted"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        var button = new Button
        {
            Style = (Style)FindResource("FlatButton"),
            Content = content, MinHeight = 44,
            Background = selected ? Res("RowBgHover") : Brushes.Transparent,
        };
        // Appends ", selected" so the current choice is announced, e.g. "Yearly billing, 2 months
        // free, selected".
        System.Windows.Automation.AutomationProperties.SetName(
            button, automationName + (selected ? ", selected" : ""));
        // The lambda captures this segment's interval.
        button.Click += (_, _) => SetInterval(interval);
        return new Border
        {
            BorderBrush = selected ? Res("CardBorder") : Brushes.Transparent,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = button,
        };
    }

    private UIElement PlanCard(Api.PlanOffer offer)
    {
        var stack = new StackPanel();
        bool current = _currentPlan == offer.Key;

        // LastChildFill off keeps the right-docked "Your plan" mark at the right edge instead of
        // stretching.
        var head = new DockPanel { LastChildFill = false };
        var name = new TextBlock
        {
            Text = offer.Name, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Res("Ink"), VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(name, Dock.Left);
        head.Children.Add(name);
        if (offer.Popular)
        {
            Border popular = Badge("Popular");
            DockPanel.SetDock(popular, Dock.Left);
            head.Children.Add(popular);
        }
        if (current)
        {
            var mark = new TextBlock
            {
                Text = "Your plan", FontSize = 11, Foreground = Res("InkMuted"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(mark, Dock.Right);
            head.Children.Add(mark);
        }
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = offer.Promise, FontSize = 13, Foreground = Res("InkSoft"),
            Margin = new Thickness(0, 4, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = offer.BestFor, FontSize = 11.5, Foreground = Res("InkMuted"),
            Margin = new Thickness(0, 2, 0, 0),
        });

        // The price names its interval. A yearly selection names what a
        // month costs, but the invoice must not hide that it is a year.
        bool yearly = _interval == "year" && offer.Key != "free";
        // The free plan never takes the yearly note, since yearly above excludes it.
        stack.Children.Add(new TextBlock
        {
            Text = Api.Plans.BigPrice(offer.Key, _interval),
            FontSize = 28, FontWeight = FontWeights.SemiBold,
            Foreground = Res("Ink"), Margin = new Thickness(0, 10, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = Api.Plans.Per(offer.Key, _interval), FontSize = 11.5,
            Foreground = Res("InkMuted"),
        });
        if (yearly)
        {
            var note = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            note.Children.Add(new TextBlock
            {
                Text = Api.Plans.YearlyPerMonth[offer.Key], FontSize = 11.5,
                Foreground = Res("InkMuted"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            note.Children.Add(Badge("2 months free", gap: 0));
            stack.Children.Add(note);
        }

        stack.Children.Add(new TextBlock
        {
            Text = "Includes", Style = (Style)FindResource("SectionLabel"),
            Margin = new Thickness(0, 12, 0, 4),
        });
        foreach (Api.PlanItem item in offer.Includes)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "·  " + item.Text, FontSize = 12.5, Foreground = Res("InkSoft"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            if (item.Detail is not null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = item.Detail, FontSize = 11.5, Foreground = Res("InkMuted"),
                    Margin = new Thickness(12, 1, 0, 0),
                });
            }
        }

        // A buy button appears only when buying is allowed, the offer is paid and it is not the
        // current plan; e.g. on free with _canBuy, every paid card gets one.
        if (_canBuy && offer.Key != "free" && !current)
        {
            bool pro = offer.Key == "pro";
            var buy = new Button
            {
                Content = "Get " + offer.Name, Style = (Style)FindResource("FlatButton"),
                MinHeight = 44, Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = offer.Key + "|" + _interval,
            };
            // Only the pro card's button takes the accent colours.
            if (pro)
            {
                buy.Background = Res("AccentSoft");
                buy.Foreground = Res("Accent");
            }
            // The accessible name adds the price for the selected interval, which the visible
            // label leaves out.
            System.Windows.Automation.AutomationProperties.SetName(
                buy, "Get " + offer.Name + ", " + Api.Plans.Price(offer.Key, _interval));
            buy.Click += Buy_Click;
            stack.Children.Add(buy);
        }

        return new Border
        {
            Background = Res("RowBg"), BorderBrush = Res("CardBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 16), Margin = new Thickness(0, 0, 0, 10),
            Child = stack,
        };
    }

    /// <summary>
    /// gap is the left margin from the previous item; a radius of 999 makes a pill at any height
    /// the badge will have.
    /// </summary>
    private Border Badge(string text, double gap = 8) => new()
    {
        BorderBrush = Res("InkMuted"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 1, 8, 2),
        Margin = new Thickness(gap, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Res("InkMuted") },
    };

    private async void Manage_Click(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try { await Billing.Shared.ManageAsync(); }
        finally { IsEnabled = true; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing true asks Windows to keep the text after the app exits; clipboard errors are
            // swallowed and the button keeps its label.
            Clipboard.SetDataObject(DeviceBox.Text, true);
            CopyButton.Content = "Copied";
        }
        catch { }
    }

    // MARK: Window

    /// <summary>Caps the height to the monitor the window opens on and
    /// centres the window on that monitor.</summary>
    private void FitToScreen()
    {
        // WorkingArea excludes the taskbar and is in device pixels, so each edge is divided by the
        // DPI scale to get WPF units.
        var screen = System.Windows.Forms.Screen.FromHandle(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        var dpi = VisualTreeHelper.GetDpi(this);
        System.Drawing.Rectangle area = screen.WorkingArea;
        double top = area.Top / dpi.DpiScaleY;
        double height = area.Height / dpi.DpiScaleY;
        double left = area.Left / dpi.DpiScaleX;
        double width = area.Width / dpi.DpiScaleX;
        // E.g. a 1080-pixel working area at scale 1.5 is 720 units, so MaxHeight = max(320, 680) =
        // 680.
        MaxHeight = Math.Max(320, height - 40);
        // Forces a layout pass so ActualHeight and ActualWidth reflect the new cap before
        // centring.
        UpdateLayout();
        // Max(0, …) keeps the window from starting above or left of the working area when it is
        // larger than the space.
        Top = top + Math.Max(0, (height - ActualHeight) / 2);
        Left = left + Math.Max(0, (width - ActualWidth) / 2);
    }

    public void ShowSection(SettingsSection section)
    {
        _section = section;
        // Sections without a target scroll to the top.
        FrameworkElement? target = section switch
        {
            SettingsSection.Account => AccountLabel,
            SettingsSection.Plans => PlanLabel,
            // Packs is a part of the plans panel and is hidden unless the
            // plan allows buying. A command for it should land somewhere.
            SettingsSection.Packs => PacksPanel.Visibility == Visibility.Visible
                ? PacksPanel : PlanLabel,
            _ => null,
        };
        if (target is null)
        {
            Scroller.ScrollToTop();
            return;
        }
        // Deferred to Loaded priority so layout is done; y is the target's position in the
        // viewport plus the current offset, i.e. its offset in the content, less an 8-unit margin
        // clamped at 0.
        Dispatcher.BeginInvoke(() =>
        {
            double y = target.TransformToAncestor(Scroller).Transform(new Point(0, 0)).Y
                + Scroller.VerticalOffset;
            Scroller.ScrollToVerticalOffset(Math.Max(0, y - 8));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "wing-export.json", Filter = "JSON|*.json",
        };
        // ShowDialog returns null or false on cancel, and both end the method.
        if (dialog.ShowDialog(this) != true) return;
        IsEnabled = false;
        try
        {
            // The export is written back indented, to the file chosen above.
            System.Text.Json.JsonElement data = await Api.WingApi.Shared.ExportAsync();
            await File.WriteAllTextAsync(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(
                data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Note($"Saved everything Wing knows to {Path.GetFileName(dialog.FileName)}.");
        }
        catch (Api.WingException x) when (x.Kind == Api.WingErrorKind.ReauthRequired)
        {
            // A sign-in demanded by the server reopens the email panel and asks the user to press
            // Export again.
            await SignInAgainAsync("Export");
        }
        catch (Exception x) { Note(Explain(x)); }
        finally { IsEnabled = true; }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Picks the wording from the local UserKind, without asking the server.
        bool account = Auth.AuthManager.Shared.UserKind == "account";
        string what = account
            ? "your Wing account"
            : "this PC's trial";
        // Cancel is the default, and any answer but OK stops.
        if (MessageBox.Show(this,
                $"Delete {what}? Wing erases your profile, your matches and their notes, and " +
                "your plan's history. This can't be undone.",
                account ? "Delete account" : "Delete trial data",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
            != MessageBoxResult.OK) return;
        IsEnabled = false;
        try
        {
            string[] stores = await Auth.AuthManager.Shared.DeleteAccountAsync();
            // The App Store gets its own reminder; any other non-empty store list gets a general
            // one; an empty list adds nothing.
            string suffix = stores.Contains("app_store")
                ? " Your subscription through the App Store keeps billing until you cancel it in your Apple account."
                : stores.Length > 0 ? " Cancel your subscription with the store that bills you." : "";
            Note("Deleted." + suffix);
        }
        catch (Api.WingException x) when (x.Kind == Api.WingErrorKind.ReauthRequired)
        {
            await SignInAgainAsync("Delete");
        }
        catch (Exception x) { Note(Explain(x)); }
        finally { IsEnabled = true; }
    }

    private async Task SignInAgainAsync(string button)
    {
        // Set before reloading so LoadAccountAsync keeps the email panel open for a signed-in
        // account; the note survives because LoadAccountAsync does not touch it.
        ForceSignIn = true;
        Note($"Then press {button} again.");
        await LoadAccountAsync();
        // Scrolls to the account section so the sign-in controls are in view.
        ShowSection(SettingsSection.Account);
    }

    /// <summary>
    /// Closing here writes nothing, so edits are dropped.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Settings s = Settings.Shared;
        if (DevPanel.Visibility == Visibility.Visible) s.BaseUrl = UrlBox.Text.Trim();
        s.StartWithWindows = StartupBox.IsChecked == true;
        // The startup entry and the capture setting are applied as they are saved.
        StartupEntry.Apply(s.StartWithWindows);
        s.BubbleOn = BubbleBox.IsChecked == true;
        s.AmbientOn = AmbientBox.IsChecked == true;
        s.AmbientAllApps = AllAppsBox.IsChecked == true;
        s.TrailOn = TrailBox.IsChecked == true;
        s.OcrFallback = OcrBox.IsChecked == true;
        s.PictureOnAsk = PictureBox.IsChecked == true;
        s.HideFromCapture = CaptureBox.IsChecked == true;
        ScreenShare.Apply(s.HideFromCapture);
        s.ReadAloud = ReadAloudBox.IsChecked == true;
        s.PocketKeys = PocketBox.IsChecked == true;
        // Mirror of LoadFrom: an app switched on loses its entry, since absent means on, and one
        // switched off is stored as false; keys outside _watch are left as they were.
        foreach (WatchEntry w in _watch)
        {
            if (w.On) s.WatchApps.Remove(w.Key);
            else s.WatchApps[w.Key] = false;
        }
        // Settings are persisted before the window closes.
        s.Save();
        Close();
    }
}
