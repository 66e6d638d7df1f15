/*
 * Builds and drives a frameless, always-on-top card window with a draggable header, a question box
 * with Speak and Replies buttons, a scrollable answer area and a footer with links. User actions
 * go to the injected ICardActions, and the caller sends results back through the public Show*
 * methods. Each Show* method rebuilds the answer area through Set, which also stops any loading
 * animation, cancels a pending hide-after-copy and scrolls to the top. Present places and raises
 * the card, using the point saved in Settings.Shared after the user drags it. Hiding by any route
 * stops the animation and raises Dismissed, and Toast briefly puts a confirmation in place of the
 * footer line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Wing.Api;
using Wing.Platform;

namespace Wing.UI;

public sealed class CardWindow : Window
{
    /// <summary>
    /// Receives every request the card makes; buttons, Enter and double taps all end in calls on
    /// this object.
    /// </summary>
    private readonly ICardActions _actions;
    private readonly TextBox _input;
    /// <summary>
    /// Text after the name in the header, filled by About; it stays empty when no app is known.
    /// </summary>
    private readonly TextBlock _about = Look.Text("", 12, Look.Mute);
    private readonly StackPanel _content = new StackPanel { Spacing = 10 };
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// The footer line shares one cell with the toast below; Toast hides this line and shows the
    /// toast for three seconds.
    /// </summary>
    private readonly TextBlock _footer = Look.Text("", 12, Look.Mute);
    private readonly TextBlock _toast = Look.Text("", 12.5, Look.Ink, FontWeight.SemiBold);
    /// <summary>
    /// Loading animation timer. Set and every hide stop and clear it before ShowLoading stores a
    /// new one, so at most one runs.
    /// </summary>
    private DispatcherTimer? _pulse;
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Set by Toast when copied is true, and cleared by Set or by the next deactivation. While it
    /// is true, losing focus hides the card.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// True from a left press on the header until the next Present, so only moves the user made are
    /// saved.
    /// </summary>
    private bool _dragging;
    private readonly Button _speak;
    private readonly Button _addPicture;
    private readonly Button _attached;

    /// <summary>
    /// Raised each time the window turns invisible, whichever route hid it.
    /// </summary>
    public event Action? Dismissed;

    public CardWindow(ICardActions actions)
    {
        _actions = actions;
        Title = "Wing";
        Width = 468;
        // Width is fixed and height follows the content; the answer area's share is capped in
        // Present.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        // The transparent, frameless window lets the rounded Border below be the visible card,
        // with its shadow drawn in the 18-unit margin around it.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Topmost = true;
        ShowInTaskbar = false;

        // Top row: orb + name + close. The whole row drags the card.
        var close = new Button
        {
            Content = "×",
            FontSize = 18,
            Padding = new Thickness(8, 0),
            Background = Brushes.Transparent,
            Foreground = Look.Brush(Look.Mute),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "Close (Esc)",
        };
        // Hides rather than closes, so Present can show the same window again.
        close.Click += (_, _) => Hide();

        var orb = new Image
        {
            Source = Look.Asset("orb-256.png"),
            Width = 22,
            Height = 22,
        };
        var name = Look.Text("Wing", 14, Look.Ink, FontWeight.SemiBold);
        name.VerticalAlignment = VerticalAlignment.Center;
        _about.VerticalAlignment = VerticalAlignment.Center;

        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        who.Children.Add(orb);
        who.Children.Add(name);
        who.Children.Add(_about);

        var head = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(who);
        // Only a left press starts a move; BeginMoveDrag hands the move to the platform.
        head.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _dragging = true;
            BeginMoveDrag(e);
        };
        // This also fires when Present sets Position. The _dragging check stops that placement
        // from being saved as the user's spot. The saved point is what Present reads back as its
        // anchor next time.
        PositionChanged += (_, e) =>
        {
            if (!_dragging) return;
            var prefs = Settings.Shared;
            prefs.BarX = e.Point.X;
            prefs.BarTop = e.Point.Y;
            prefs.Save();
        };
        // A transparent background, rather than none, makes the gaps between the header's children
        // take presses too, so the whole row drags.
        head.Background = Brushes.Transparent;

        _input = new TextBox
        {
            PlaceholderText = "Ask about what's on screen",
            FontFamily = Look.Sans,
            FontSize = 15,
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Look.Brush(Look.Line),
            Background = Look.Brush(Look.Surface2),
            Foreground = Look.Brush(Look.Ink),
            MaxLength = 2000,
        };
        // Enter submits. Marking it handled keeps the key from reaching other handlers, such as
        // the window's. Enter on an empty box asks for replies instead, as the Replies tooltip
        // says.
        _input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Submit();
        };

        var replies = Look.Button("Replies", primary: true, () => _actions.Replies());
        replies[ToolTip.TipProperty] = "Replies for the chat in front (Enter on an empty line)";
        replies.MinHeight = 40;

        _speak = Look.Button("Speak", primary: false, () => _actions.ToggleVoice());
        _speak[ToolTip.TipProperty] = "Ask out loud";
        _speak.MinHeight = 40;

        // The box takes the remaining width; Speak and Replies size to their labels.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        Grid.SetColumn(_speak, 1);
        Grid.SetColumn(replies, 2);
        row.Children.Add(_input);
        row.Children.Add(_speak);
        row.Children.Add(replies);

        // Scroll just this part when a reply outgrows it; the head, the box and
        // the account line stay put.
        _content.Margin = new Thickness(0, 0, 12, 0);
        // The content keeps a 12-unit right gap and the viewer reaches 12 units into the card's
        // padding. The vertical scrollbar therefore sits in that gap and not over the text.
        // Horizontal scrolling is off, so the content is held to the card's width.
        _scroll = new ScrollViewer { Content = _content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _scroll.Margin = new Thickness(0, 0, -12, 0);
        _toast.IsVisible = false;

        var account = Link("Account", () => _actions.OpenAccount());
        // About hides this link for private apps.
        _addPicture = Link("Add a picture", () => _actions.AddPicture());
        _addPicture[ToolTip.TipProperty] = "Pick a window or area to send with your question";
        Grid.SetColumn(_addPicture, 1);
        Grid.SetColumn(account, 2);

        var footRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10
        };
        // A plain Panel stacks footer and toast in the same spot, so swapping their visibility
        // swaps one line for the other.
        footRow.Children.Add(new Panel { Children = { _footer, _toast } });
        footRow.Children.Add(_addPicture);
        footRow.Children.Add(account);

        // SetPicture shows this while a picture is attached; clicking it asks the actions to
        // remove the picture.
        _attached = Look.Button("Picture attached  ×", primary: false,
            () => _actions.RemovePicture());
        _attached.HorizontalAlignment = HorizontalAlignment.Left;
        _attached.IsVisible = false;

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(head);
        stack.Children.Add(row);
        stack.Children.Add(_attached);
        stack.Children.Add(_scroll);
        stack.Children.Add(footRow);

        Content = new Border
        {
            Margin = new Thickness(18),
            Padding = new Thickness(18, 14, 18, 14),
            CornerRadius = new CornerRadius(18),
            Background = Look.Brush(Look.Surface),
            BorderBrush = Look.Brush(Look.Line),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 12 36 0 #70000000"),
            Child = stack,
        };

        // Escape hides the card from anywhere in the window, not only from the text box.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
        // Losing focus hides the card only right after a copy toast, and only once, because the
        // flag is cleared before hiding.
        Deactivated += (_, _) =>
        {
            if (!_copied) return;
            _copied = false;
            Hide();
        };
        // Every hide path ends here: the loading timer stops and listeners learn the card was
        // dismissed.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty && !IsVisible)
            {
                StopPulse();
                Dismissed?.Invoke();
            }
        };
    }

    /// <summary>
    /// Makes a flat, borderless button in the muted colour for the footer row; the click just runs
    /// the given action.
    /// </summary>
    static Button Link(string label, Action click)
    {
        var link = new Button
        {
            Content = label,
            FontSize = 12,
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            Foreground = Look.Brush(Look.Mute),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        link.Click += (_, _) => click();
        return link;
    }

    /// <summary>While a picture is attached, every question carries it — say so.</summary>
    public void SetPicture(bool attached)
    {
        _attached.IsVisible = attached;
        // Removing the picture puts back the default wording, even if a follow-up answer had
        // changed it.
        _input.PlaceholderText = attached ? "Ask about the picture" : "Ask about what's on screen";
    }

    void Submit()
    {
        // The trimmed text is sent as a question and the box is cleared. Whitespace-only input
        // leaves the box as it is and asks for replies instead.
        var text = (_input.Text ?? "").Trim();
        if (text.Length == 0) { _actions.Replies(); return; }
        _input.Text = "";
        _actions.Ask(text);
    }

    /// <summary>Show the card just under the bar that opened it.</summary>
    public void Present()
    {
        // A new presentation forgets any earlier drag, so the placement below is not saved back.
        _dragging = false;
        var prefs = Settings.Shared;
        // NaN in either saved coordinate means no point has been stored yet. Otherwise the point
        // is truncated to whole pixels.
        var anchor = double.IsNaN(prefs.BarX) || double.IsNaN(prefs.BarTop)
            ? (PixelPoint?)null
            : new PixelPoint((int)prefs.BarX, (int)prefs.BarTop);
        // The screen is taken from the saved point, then from the window's current position, then
        // the primary screen, then any screen. If none is found, the card is shown without sizing
        // or placing.
        var screen = (anchor is { } p ? Screens.ScreenFromPoint(p) : null)
                     ?? Screens.ScreenFromPoint(Position) ?? Screens.Primary
                     ?? Screens.All.FirstOrDefault();
        if (screen is not null)
        {
            var area = screen.WorkingArea;
            // WorkingArea is in device pixels, and dividing by Scaling gives layout units; a scale
            // of zero or less counts as 1. The scroll cap is 76% of that height minus 150, and
            // never below 240. A 1080-pixel area at scale 1.5 gives 720 × 0.76 − 150 = 397.2. A
            // 400-pixel area at scale 1 gives 154, which is raised to 240.
            var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            // The answer can outgrow even a whole screen; scroll inside, and leave
            // the head, the question box and the footer where you put them.
            _scroll.MaxHeight = Math.Max(240, area.Height / scale * 0.76 - 150);
            // Only a hidden card is placed, so an open one stays where it is. The saved point is
            // used only if it lies within this screen's bounds. Otherwise the card is centred
            // across the work area and set 7% down it. On a 1920×1080 area at scale 1, X = (1920 −
            // 468) / 2 = 726 and Y = 75.
            if (!IsVisible)
            {
                // Under the bar that opened it — as long as it is on this screen.
                var under = anchor is { } a && screen.Bounds.Contains(a)
                    ? a
                    : new PixelPoint(area.X + (area.Width - (int)(Width * scale)) / 2, (int)(area.Y + area.Height * 0.07));
                Position = under;
            }
        }
        Show();
        // A window that is already open stays behind whatever was just clicked;
        // lifting it back to the top is what makes the card feel asked-for.
        Topmost = false;
        Topmost = true;
        Activate();
        // Focus is queued at input priority rather than set at once, so it applies after the show
        // and activation are processed.
        Dispatcher.UIThread.Post(() => _input.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Shows the app's name in the header, or clears it when app is null. A private app is marked
    /// as such and loses the Add a picture link.
    /// </summary>
    public void About(string? app, bool isPrivate = false)
    {
        _about.Text = app is null ? "" : (isPrivate ? "· " + app + " stays private" : "· " + app);
        _addPicture.IsVisible = !isPrivate; // nothing leaves a private app
    }

    // MARK: -- The answer side: one page, rebuilt for each state

    void Set(params Control[] rows)
    {
        // Every page passes through here. Clearing _copied cancels a pending hide-after-copy, and
        // stopping the pulse halts an animation whose bars are about to be removed.
        _copied = false;
        StopPulse();
        _content.Children.Clear();
        foreach (var r in rows) _content.Children.Add(r);
        _scroll.Offset = default; // always land on the top of a new page
    }

    /// <summary>
    /// The idle hint changes for private apps, and the footer is cleared.
    /// </summary>
    public void ShowIdle(bool isPrivate)
    {
        _footer.Text = "";
        Set(Look.Text(
            isPrivate
                ? "Wing never reads terminals, code editors or password managers. Ask in your own words."
                : "Press Enter for replies, or ask a question.",
            13, Look.Mute));
    }

    /// <summary>
    /// The gesture is named only when a shortcut is set. The log-out line appears only while
    /// Desktop.Ctrl is NextLogin, and a caller's restartHint replaces the default reopen advice.
    /// </summary>
    public void ShowWelcome(bool shortcutSet, string? restartHint)
    {
        _footer.Text = "";
        var lines = new List<Control> { Headline("Ready when you are.") };
        lines.Add(Look.Text("Open a chat" + (shortcutSet ? $", then click the orb or {Desktop.Gesture}." : ", then click the orb."), 14, Look.Ink));

        if (Desktop.Ctrl == CtrlState.NextLogin)
            lines.Add(Look.Text("Log out and back in once. After that, tap Ctrl twice.", 14, Look.Ink, FontWeight.SemiBold));

        lines.Add(Look.Text(restartHint ?? "If a browser or chat app was already open, close and reopen it once.", 14, Look.Ink));
        lines.Add(Look.Text("When someone writes in a chat, the orb shows a dot. You can switch that off in Account.", 14, Look.Ink));
        lines.Add(Look.Text("Never terminals, code editors or password managers.", 12.5, Look.Mute));
        Set(lines.ToArray());
    }

    public void ShowLoading(string what)
    {
        _footer.Text = "";
        // A quiet shimmer rather than "Loading..." text — the tone of the card.
        var bars = new StackPanel { Spacing = 8 };
        foreach (var width in new[] { 300d, 380d, 240d })
        {
            bars.Children.Add(new Border
            {
                Width = width,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = Look.Brush(Look.Surface2),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }
        // Set has to run before the new timer is stored. Set stops whatever _pulse holds, so the
        // other order would stop this animation at once.
        Set(Look.Text(what, 13, Look.Mute), bars);
        var phase = 0;
        _pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        // Opacity swings between 0.55 and 1.0. Since |sin| repeats every π / 0.16 ≈ 19.6 ticks, a
        // cycle lasts about 1.8 seconds at 90 ms a tick.
        _pulse.Tick += (_, _) => bars.Opacity = 0.55 + 0.45 * Math.Abs(Math.Sin(phase++ * 0.16));
        _pulse.Start();
    }

    /// <summary>
    /// When no timer exists, this only leaves the field null.
    /// </summary>
    void StopPulse()
    {
        _pulse?.Stop();
        _pulse = null;
    }

    /// <summary>
    /// Turns Speak into a rose Stop button while listening, and back again. The colours are also
    /// stored under the button's PointerOver and Pressed resource keys, so hovering or pressing
    /// shows the same colours.
    /// </summary>
    public void SetListening(bool on)
    {
        _speak.Content = on ? "Stop" : "Speak";
        var back = Look.Brush(on ? Look.Rose : Look.Surface2);
        var ink = Look.Brush(on ? Colors.White : Look.Ink);
        _speak.Background = back;
        _speak.Foreground = ink;
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            _speak.Resources["ButtonBackground" + state] = back;
            _speak.Resources["ButtonForeground" + state] = ink;
        }
    }

    public void ShowListening()
    {
        _footer.Text = "";
        Set(Headline("Listening."), Look.Text("Say it, then press Stop.", 13.5, Look.Ink2));
    }

    /// <summary>
    /// progress runs from 0 to 1, matching the bar's range.
    /// </summary>
    public void ShowVoiceDownload(double progress)
    {
        _footer.Text = "";
        Set(
            Look.Text("Getting voice ready, once", 16, Look.Ink, FontWeight.SemiBold),
            Look.Text("A 57 MB download. Your speech is turned into text on this computer.", 13.5, Look.Ink2),
            new ProgressBar { Minimum = 0, Maximum = 1, Value = progress, Height = 6, Foreground = Look.Brush(Look.Rose) });
    }

    /// <summary>
    /// Large serif text, wrapping and selectable, used for the lead line on reply and answer pages.
    /// </summary>
    Control Headline(string text) => new SelectableTextBlock
    {
        Text = text,
        FontFamily = Look.Serif,
        FontSize = 22,
        Foreground = Look.Brush(Look.Ink),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 27,
    };

    public void ShowReplies(SuggestResponse r, bool canPut, string footer)
    {
        var page = new List<Control>();
        // The matched app name counts only when it is present and is not "Unknown" in any letter
        // case.
        var app = r.Match?.Name is { } m && !string.Equals(m, "Unknown", StringComparison.OrdinalIgnoreCase) ? m : null;

        if (!string.IsNullOrWhiteSpace(r.Read)) page.Add(Headline(r.Read));

        // The colour of the draft verdict's dot comes from VerdictIsGood.
        if (!string.IsNullOrWhiteSpace(r.DraftRead))
            page.Add(Verdict(r.DraftRead, SuggestResponse.VerdictIsGood(r.DraftGood, r.DraftRead)));

        // The pick goes to the front.
        var list = r.Suggestions.Where(s => s.HasText || s.Action == "like" || s.Action == "skip").ToList();
        // Suggestions without text pass the filter only as like or skip actions. If the pick sits
        // at index 2 of [A, B, C], the list becomes [C, A, B] and pick becomes 0. With no pick,
        // FindIndex gives −1, no reply is drawn as the pick and no put button appears.
        int pick = list.FindIndex(s => s.Pick);
        if (pick > 0) { var front = list[pick]; list.RemoveAt(pick); list.Insert(0, front); pick = 0; }

        // Papers returns one colour per reply in list order, based on the tones and the pick's
        // position. The put label depends on whether the response writes to a draft, and it is
        // dropped when canPut is false.
        var papers = Scrap.Papers(list.Select(s => s.Tone).ToList(), pick);
        var put = r.Writes == "draft" ? "Replace draft" : "Put in box";
        for (var i = 0; i < list.Count; i++)
            page.Add(Reply(list[i], papers[i], i, i == pick, canPut ? put : null));

        if (!string.IsNullOrWhiteSpace(r.NextMove))
            page.Add(Look.Text("Next: " + r.NextMove, 13, Look.Ink2));

        // The app name and the caller's footer are joined: app "X" with footer "3 left" gives "X ·
        // 3 left". An empty footer leaves just the app, and no app leaves just the footer.
        _footer.Text = string.IsNullOrWhiteSpace(app) ? footer : footer.Length > 0 ? app + " · " + footer : app!;
        Set(page.ToArray());
    }

    /// <summary>
    /// A dot-and-text row: green when good, rose otherwise. The dot's 5-unit top margin lines it up
    /// with the first line of text.
    /// </summary>
    static Control Verdict(string line, bool good)
    {
        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = Look.Brush(good ? Color.Parse("#6FCF8E") : Look.Rose),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
        };
        var text = Look.Text(line, 13.5, Look.Ink2);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        Grid.SetColumn(text, 1);
        row.Children.Add(dot);
        row.Children.Add(text);
        return row;
    }

    Control Reply(Suggestion s, Color paper, int index, bool pick, string? put)
    {
        // The pick gets cream ink, larger text and medium weight; other replies use the paper ink.
        var ink = pick ? Look.Cream : Look.PaperInk;

        var mark = new Image { Source = Look.Asset("emoji-" + Scrap.Emoji(s.Tone) + ".png"), Width = 18, Height = 18 };
        var tone = Look.Text(pick ? "Wing's pick · " + s.Tone : s.Tone, 11.5, ink, FontWeight.SemiBold);
        tone.VerticalAlignment = VerticalAlignment.Center;
        tone.Opacity = 0.75;
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        label.Children.Add(mark);
        label.Children.Add(tone);

        // What sits on the card in place of a sentence: a question, or nothing to do.
        bool asks = s.Action == "ask";
        // A reply without text shows its reason, or a stock line that differs for like and for any
        // other action. A reply with text shows that text trimmed.
        var words = !s.HasText
            ? s.Why ?? (s.Action == "like" ? "React and move on." : "Do not reply right now.")
            : s.Text.Trim();
        var text = new SelectableTextBlock
        {
            Text = words,
            FontFamily = Look.Sans,
            FontSize = pick ? 16 : 14.5,
            Foreground = Look.Brush(ink),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = pick ? FontWeight.Medium : FontWeight.Regular,
        };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        // An ask reply offers only Ask Wing, which sends its text to AskPage. A text reply always
        // offers Copy and, on the pick alone, the put button. A like or skip without text gets no
        // buttons.
        if (asks)
            actions.Children.Add(OnPaper("Ask Wing", ink, () => _actions.AskPage(s.Text.Trim())));
        else if (s.HasText)
        {
            // "Replace draft" is the feature — hang it on the pick when there is one.
            if (put is not null && pick) actions.Children.Add(OnPaper(put, ink, () => _actions.Put(s)));
            actions.Children.Add(OnPaper("Copy", ink, () => _actions.Copy(s.Text, s)));
        }
        // Docking the actions to the right first lets the label fill what remains.
        var head = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);
        head.Children.Add(label);

        var inner = new StackPanel { Spacing = 6, Margin = new Thickness(14, 10, 10, 13) };
        inner.Children.Add(head);
        inner.Children.Add(text);

        // The whole paper copies too.
        var card = new Scrap(paper, s.Text.GetHashCode() ^ index) { Child = inner };
        // Mixing the index into the text's hash gives identical texts at different positions
        // different values; .NET string hashes can differ from one process run to the next. A
        // double tap asks or copies as the buttons do, and does nothing for replies without text.
        card.DoubleTapped += (_, _) => { if (asks) _actions.AskPage(s.Text.Trim()); else if (s.HasText) _actions.Copy(s.Text, s); };
        return card;
    }

    /// <summary>
    /// The fill is the ink colour at alpha 28 of 255, about 11%, so the button takes a tint of
    /// whatever ink its paper uses.
    /// </summary>
    static Button OnPaper(string label, Color ink, Action click)
    {
        var b = new Button
        {
            Content = label,
            FontFamily = Look.Sans,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(7),
            Foreground = Look.Brush(ink),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Look.Brush(Color.FromArgb(28, ink.R, ink.G, ink.B)),
            BorderThickness = new Thickness(0),
            MinHeight = 28,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        b.Click += (_, _) => click();
        return b;
    }

    public void ShowAnswer(AdviceResponse a, string question, string footer, string? title = null)
    {
        // The top line is the caller's title when one is given; otherwise it echoes the question.
        var page = new List<Control>
        {
            Look.Text(title ?? "You asked: " + question, 12.5, Look.Mute),
        };

        // First sentence the answer: big and sure. The rest follows at reading size.
        var (lead, rest) = Lead(a.Answer.Trim());
        // Either part can be empty, so each is added only when it has text.
        if (lead.Length > 0) page.Add(Headline(lead));
        if (rest.Length > 0) page.Add(new SelectableTextBlock { Text = rest, FontFamily = Look.Sans, FontSize = 14.5, Foreground = Look.Brush(Look.Ink2), TextWrapping = TextWrapping.Wrap });

        // Missing steps count as none. Each step gets a pill numbered from 1.
        var steps = a.Steps ?? new List<AdviceStep>();
        for (var i = 0; i < steps.Count; i++)
        {
            // A pill, a red one on the first step, so the eye has somewhere to start.
            var pill = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = Look.Brush(i == 0 ? Look.Rose : Look.Surface2),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Look.Brush(Look.Ink),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var step = Look.Text(steps[i].Text, 14, Look.Ink);
            step.VerticalAlignment = VerticalAlignment.Center;
            var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            Grid.SetColumn(step, 1);
            rowGrid.Children.Add(pill);
            rowGrid.Children.Add(step);
            page.Add(rowGrid);
        }

        // What to say out loud lives on its own paper, like the replies.
        if (!string.IsNullOrWhiteSpace(a.SayThis))
        {
            // The saying sits on paper with a fixed cream colour and the paper ink, and its Copy
            // passes no suggestion.
            var line = new SelectableTextBlock { Text = a.SayThis.Trim(), FontFamily = Look.Sans, FontSize = 14.5, Foreground = Look.Brush(Look.PaperInk), TextWrapping = TextWrapping.Wrap };
            var copy = OnPaper("Copy", Look.PaperInk, () => _actions.Copy(a.SayThis.Trim(), null));
            copy.HorizontalAlignment = HorizontalAlignment.Right;
            var body = new StackPanel { Spacing = 8, Margin = new Thickness(14, 12, 10, 12) };
            body.Children.Add(line);
            body.Children.Add(copy);
            var paper = new Scrap(Color.Parse("#F7F1E3"), a.SayThis.GetHashCode())
            {
                Child = body,
            };
            page.Add(paper);
        }

        // The next question this raises, tappable — the page keeps going instead of stopping.
        foreach (var next in (a.DoNext ?? new List<string>()).Take(3))
        {
            // At most three follow-ups, each a full-width button that asks that question. The
            // label passed to Look.Button is then replaced by a wrapping TextBlock, so long
            // questions wrap.
            var ask = Look.Button(next, primary: false, () => _actions.Ask(next));
            ask.HorizontalAlignment = HorizontalAlignment.Stretch;
            ask.HorizontalContentAlignment = HorizontalAlignment.Left;
            ask.FontWeight = FontWeight.Regular;
            ask.Content = new TextBlock { Text = next, TextWrapping = TextWrapping.Wrap };
            page.Add(ask);
        }

        _footer.Text = footer;
        Set(page.ToArray());
        // This comes after Set so the follow-up wording shows; ResetPrompt or SetPicture put back
        // the usual wording.
        _input.PlaceholderText = "Ask a follow-up";
    }

    /// <summary>Split an answer at its first sentence, provided the whole lead&#8209;in is a heading's length.</summary>
    public static (string Lead, string Remainder) Lead(string answer)
    {
        // Finds the first '.', '!' or '?' that ends the text or is followed by whitespace, so
        // "3.5" does not split. "Yes. Do it now." splits after index 3 into "Yes." and "Do it
        // now.". With no terminator, or one at index 120 or later, an answer of up to 120
        // characters is all lead. A longer one gives an empty lead and everything as the
        // remainder.
        var end = -1;
        for (var i = 0; i < answer.Length; i++)
            if ("!.?".Contains(answer[i]) && (i + 1 == answer.Length || char.IsWhiteSpace(answer[i + 1])))
            {
                end = i;
                break;
            }
        if (end >= 0 && end < 120) return (answer[..(end + 1)], answer[(end + 1)..].Trim());
        return answer.Length <= 120 ? (answer, "") : ("", answer);
    }

    public void ShowTopUp(string line, Action<string> pick)
    {
        // One button per pack in ReadPacks.All; clicking one passes that pack's Id to the caller's
        // pick callback.
        var buy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // For example, the label is "30 reads · $5" and pick gets "reads_30".
        foreach (var pack in Pointing.ReadPacks.All)
            buy.Children.Add(Look.Button(pack.Label + " · " + pack.Price, primary: false, () => pick(pack.Id)));

        _footer.Text = "";
        Set(
            Look.Text("⏳ You’re out of reads", 16, Look.Ink, FontWeight.SemiBold),
            Look.Text(line, 13.5, Look.Ink2),
            buy,
            Look.Text("Checkout opens in your browser. Added reads never run out while you’re a member.", 12, Look.Mute));
    }

    public void ShowPieces(IReadOnlyList<string> pieces, Action<IReadOnlyList<string>> copy)
    {
        // One checkbox per piece, its text clipped to three lines with an ellipsis; the boxes keep
        // the same index order as the pieces.
        var boxes = pieces.Select(p => new CheckBox
        {
            Content = new TextBlock { Text = p, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, FontSize = 13.5, Foreground = Look.Brush(Look.Ink) },
            MinHeight = 28,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }).ToList();

        var copyBtn = Look.Button("Copy", primary: true, () =>
        {
            // Checked pieces are gathered in their original order. If none is ticked, the copy
            // callback is not called.
            var chosen = pieces.Where((_, i) => boxes[i].IsChecked == true).ToList();
            if (chosen.Count > 0) copy(chosen);
        });
        var all = Look.Button("All", primary: false, () =>
        {
            // All ticks every box, unless every box is already ticked, in which case it clears
            // them. With no pieces it changes nothing.
            var state = !boxes.All(b => b.IsChecked == true);
            foreach (var b in boxes) b.IsChecked = state;
        });

        var list = new StackPanel { Spacing = 2 };
        foreach (var b in boxes) list.Children.Add(b);

        _footer.Text = "Tick what you want";
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(copyBtn);
        buttons.Children.Add(all);
        Set(list, buttons);
    }

    /// <summary>
    /// The first choice is drawn as the primary button.
    /// </summary>
    public void ShowChoices(string title, string body, params (string Label, Action Go)[] choices)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        for (var i = 0; i < choices.Length; i++)
            row.Children.Add(Look.Button(choices[i].Label, primary: i == 0, choices[i].Go));
        _footer.Text = "";
        Set(Look.Text(title, 16, Look.Ink, FontWeight.SemiBold), Look.Text(body, 13.5, Look.Ink2), row);
    }

    public void ShowError(string title, string body, string? action = null, Action? perform = null)
    {
        var rows = new List<Control>
        {
            Look.Text(title, 16, Look.Ink, FontWeight.SemiBold),
            Look.Text(body, 13.5, Look.Ink2),
        };
        // The button appears only when both a label and an action are given.
        if (action is not null && perform is not null)
        {
            var button = Look.Button(action, primary: true, perform);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            rows.Add(button);
        }
        _footer.Text = "";
        Set(rows.ToArray());
    }

    /// <summary>A confirmation in the footer's place, for three seconds.</summary>
    public void Toast(string line, bool copied = false)
    {
        // copied sets up the hide-on-deactivate handler in the constructor.
        _copied = copied;
        _toast.Text = line;
        _toast.IsVisible = true;
        // The toast takes the footer's place until the timer runs out.
        _footer.IsVisible = false;
        // A new toast replaces the running timer, so it gets its full three seconds and the old
        // timer cannot bring the footer back early.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer?.Stop();
            _toast.IsVisible = false;
            _footer.IsVisible = true;
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Puts back the default placeholder after ShowAnswer switched it to the follow-up wording.
    /// </summary>
    public void ResetPrompt()
    {
        _input.PlaceholderText = "Ask about what's on screen";
    }
}
