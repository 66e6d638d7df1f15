using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wing.Api;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using SystemParameters = System.Windows.SystemParameters;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using Size = System.Windows.Size;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace Wing.Pointing;

/// <summary>The ask-bar (Pass 2.8): a question box that opens into an answer, whose steps
/// can be marked done, hovered and brought back. Everything else on screen stays interactive.</summary>
public sealed class AskBarWindow : Window
{
    public const int MaxSteps = 5;

    private enum Phase { Ask, Looking, Answer, Failed }

    /// <summary>
    /// One step of an answer. Id is its 0-based place in the answer.
    /// </summary>
    public sealed class Step
    {
        public required int Id;
        public required string Text;
        public required string Target;
        public bool OnScreen;
        public bool Done;
    }

    private Phase _phase = Phase.Ask;
    private string _status = "";
    private string _asked = "";
    private string _lead = "", _rest = "", _answerText = "";
    private readonly List<Step> _steps = new();
    private int? _active, _hovered, _badgeHover;
    private string? _say, _fixTitle, _fixSummary;
    private readonly List<string> _follow = new();
    private string _errorTitle = "", _errorLine = "";
    private string? _errorAction;
    private Action? _errorHandler;
    private Juice? _juice;
    private bool _suspended, _copied, _canUndo, _listening, _closing;
    private int? _lastTicked;
    /// <summary>
    /// The full prompt last sent, context included, and whether it was spoken. Retries send it
    /// again unchanged.
    /// </summary>
    private (string Text, bool Spoken)? _lastSent;
    private readonly string _appName;
    private readonly bool _neverReads;

    public event Action<string, bool>? Asked;                  // the question, whether it was spoken
    public event Action<bool>? MicToggled;
    public event Action<int?>? ActiveStepChanged;
    public event Action<int, bool>? DoneChanged;
    public event Action? AllDone;
    public event Action<string>? CopyRequested;
    public event Action<TopUp>? TopUpRequested;

    public bool HasAnswer => _phase == Phase.Answer;
    public bool IsLooking => _phase == Phase.Looking;
    public IReadOnlyList<Step> Steps => _steps;
    public int? ActiveStep => _active;
    public string AskedText => _asked;
    public bool IsSuspended => _suspended;
    public bool HasJuice => _juice is not null;

    private readonly Border _root;
    private readonly System.Windows.Controls.TextBox _box;
    private readonly System.Windows.Controls.TextBlock _placeholder;
    private readonly Button _undo;
    private readonly ToggleButton _mic;
    private readonly Button _close, _send;
    private readonly Image _orb;
    private readonly Rectangle _hairline;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _body = new();
    private readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _doneTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly DispatcherTimer _undoTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    private int? _pendingHover;

    // Pulled by its own edges. There is no chrome: the grabber fades in with the
    // pointer and is the whole handle.
    private readonly Border _grabber;                           // the bar's own handle
    private readonly Path _cornerGrip;
    private BarGrip _grip;
    private Point _pressAt;
    private Rect _pressFrame;

    // The window is this much wider than the bar: the floating rails move from the
    // bar's sides into this margin, so the bar's edges are pulled by their own edges.
    private const double Shadow = 20;

    private DispatcherTimer? _readyTimer;

    public AskBarWindow(string appName, bool neverReads = false)
    {
        // Empty stands for no name. LookingAt and RefreshField then say "your screen".
        _appName = string.IsNullOrEmpty(appName) ? "" : appName;
        _neverReads = neverReads;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        // Kept width when there is one; else the default, held on THIS display's
        // work area so a 4K monitor does not squeeze it under 600.
        Width = BarHand.Width(Settings.Shared.BarWidth is var kept && !double.IsNaN(kept) ? kept : 600, WorkArea()) + Shadow;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = BarStyle.Sans;
        AutomationProperties.SetName(this, "Wing");

        _orb = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/orb-256.png")),
            Width = 24, Height = 24,
            Margin = new Thickness(24, 0, 12, 0),
            RenderTransform = new TranslateTransform(),
        };
        RenderOptions.SetBitmapScalingMode(_orb, BitmapScalingMode.HighQuality);

        _box = new System.Windows.Controls.TextBox
        {
            FontSize = 17,
            Foreground = BarStyle.Brush(BarStyle.Ink),
            CaretBrush = BarStyle.Brush(BarStyle.Ink),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
            FocusVisualStyle = null,
        };
        AutomationProperties.SetName(_box, "Question about your screen");
        _placeholder = new System.Windows.Controls.TextBlock
        {
            FontFamily = BarStyle.Voice, FontStyle = FontStyles.Italic, FontSize = 21,
            Foreground = BarStyle.Brush(BarStyle.Prompt),
            IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0),
        };
        _box.TextChanged += (_, _) => RefreshField();
        _box.PreviewKeyDown += BoxKey;

        _undo = Quiet("Undo", Undo);
        _undo.Visibility = Visibility.Collapsed;
        _undo.ToolTip = "Bring the last step back (Ctrl+Z)";

        _mic = new ToggleButton
        {
            Width = 44, Height = 44, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Say it instead",
            Template = MicTemplate(),
        };
        AutomationProperties.SetName(_mic, "Say your question");
        _mic.Click += (_, _) => { _listening = _mic.IsChecked == true; RefreshField(); MicToggled?.Invoke(_listening); };

        _send = new Button
        {
            Width = 44, Height = 44, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Ask (Enter)",
            Visibility = Visibility.Collapsed, Template = SendTemplate(),
        };
        AutomationProperties.SetName(_send, "Ask");
        _send.Click += (_, _) => Submit(false);

        _close = new Button
        {
            Width = 44, Height = 44, Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Close (Esc)",
            Template = CloseTemplate(),
        };
        AutomationProperties.SetName(_close, "Close");
        _close.Click += (_, _) => Close();

        var field = new System.Windows.Controls.Grid();
        field.Children.Add(_box);
        field.Children.Add(_placeholder);

        // Docked right in the order added, so Close sits outermost with Mic, Send and Undo inward.
        // The field fills what is left.
        var head = new DockPanel { Height = 60, LastChildFill = true };
        DockPanel.SetDock(_orb, Dock.Left);
        DockPanel.SetDock(_close, Dock.Right);
        DockPanel.SetDock(_mic, Dock.Right);
        DockPanel.SetDock(_send, Dock.Right);
        DockPanel.SetDock(_undo, Dock.Right);
        head.Children.Add(_orb);
        head.Children.Add(_close);
        head.Children.Add(_mic);
        head.Children.Add(_send);
        head.Children.Add(_undo);
        head.Children.Add(field);

        _hairline = new Rectangle
        {
            Height = 1, Fill = BarStyle.Brush(BarStyle.Line),
            Visibility = Visibility.Collapsed, SnapsToDevicePixels = true,
        };
        _hairline.IsVisibleChanged += (_, _) => SlideHairline();

        _scroll = new ScrollViewer
        {
            Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Visibility = Visibility.Collapsed,
            Focusable = false,
        };
        _body.Margin = new Thickness(24, Shadow, 24, 24);

        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_hairline, Dock.Top);
        panel.Children.Add(head);
        panel.Children.Add(_hairline);
        panel.Children.Add(_scroll);

        // The grabber is the bar's own handle: a small pill at the TOP CENTRE of the
        // pane, inside the capsule, and only while the pointer is near. Dragging it moves
        // the bar; double-clicking puts it back.
        _grabber = new Border
        {
            Width = 36, Height = 4, CornerRadius = new CornerRadius(2),
            Background = BarStyle.Brush(BarStyle.Mute),
            Opacity = 0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0), IsHitTestVisible = false,
        };
        _cornerGrip = new Path
        {
            Data = Geometry.Parse("M10,2 L2,10 M10,6.5 L6.5,10"),
            Stroke = BarStyle.Brush(BarStyle.Mute), StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = 12, Height = 12, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(7), IsHitTestVisible = false,
        };
        // The grabber and corner mark lie over the panel but take no hits. Grips are found by
        // position instead.
        var stage = new System.Windows.Controls.Grid();
        stage.Children.Add(panel);
        stage.Children.Add(_grabber);
        stage.Children.Add(_cornerGrip);

        _root = new Border
        {
            Background = BarStyle.Brush(BarStyle.Surface), BorderBrush = BarStyle.Edge(),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(30),
            // The bar floats inside a slightly larger window, so the shadow has room to fall
            // and the bar's edges are the things that are pulled.
            Margin = new Thickness(Shadow / 2), Child = stage, ClipToBounds = true,
            // One shadow.
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 6, Opacity = 0.45, Color = Colors.Black,
            },
        };
        Content = _root;
        // Preview events, so grips see a press before the controls under them.
        PreviewMouseLeftButtonDown += HandDown;
        PreviewMouseMove += HandMove;
        PreviewMouseLeftButtonUp += HandUp;
        MouseEnter += (_, _) => ShowHand(true);
        // A held grip keeps its cursor and marks when the pointer leaves.
        MouseLeave += (_, _) => { if (_grip == BarGrip.None) { ShowHand(false); PointAt(BarGrip.None); } };
        SizeChanged += (_, _) =>
        {
            // Skipped before the first layout and while an edge is held, so a live pull is not
            // fought. Otherwise a bar that grows past the work area's bottom (less 2) moves up,
            // but never above its top. With bottom 1040, height 500 and Top 600: 1100 > 1038, so
            // Top becomes 538.
            if (!IsLoaded || BarHand.Resizes(_grip)) return;
            var work = WorkArea();
            if (Top + ActualHeight > work.Bottom - 2) Top = Math.Max(work.Top, work.Bottom - ActualHeight - 2);
        };

        _hoverTimer.Tick += (_, _) => { _hoverTimer.Stop(); ApplyHover(_pendingHover); };
        _doneTimer.Tick += (_, _) => { _doneTimer.Stop(); FoldAfterDone(); };
        _undoTimer.Tick += (_, _) =>
        {
            _undoTimer.Stop();
            _canUndo = false;
            RefreshField();
            // Closes only if the bar has no focus, the box is empty and the pointer is away.
            if (!IsActive && _box.Text.Length == 0 && !IsMouseOver) Close();
        };
        _copiedTimer.Tick += (_, _) => { _copiedTimer.Stop(); _copied = false; Render(); };

        PreviewKeyDown += WindowKey;
        SourceInitialized += (_, _) => ScreenShare.Track(this);
        Loaded += (_, _) =>
        {
            PlaceAtTop();                            // AFTER SourceInitialized: this is what moves it
            // Taller content scrolls past 72% of the work area. With 1040 that is about 749.
            MaxHeight = WorkArea().Height * 0.72;
            Activate();
            _box.Focus(); Keyboard.Focus(_box);      // typing should not wait for a click
        };
        Deactivated += (_, _) =>
        {
            // Closes on losing focus only while nothing is in play. The box is empty, the mic is
            // off, Undo is not offered and closing has not begun.
            if (_phase == Phase.Ask && _box.Text.Length == 0 && !_listening && !_canUndo && !_closing) Close();
        };
        // From here Deactivated, the ready poll and Resend all stand down.
        Closing += (_, _) => { _closing = true; _readyTimer?.Stop(); };
        RefreshField();
    }

    // 1. Pull — wait while Wing looks.
    public void ShowLooking(string status)
    {
        _phase = Phase.Looking;
        _status = status;
        Render();
    }

    // 2. +150ms — the answer carries this bar to its end state.
    public void ShowAnswer(AdviceResponse r, string question)
    {
        var answer = BarStyle.Smart((r.Answer ?? "").Trim());
        var (lead, rest) = BarStyle.Split(answer);
        _lead = lead; _rest = rest; _answerText = answer;
        _asked = question;

        _steps.Clear();
        // At most MaxSteps (5) steps are kept. Ids are their 0-based positions, which Ctrl+digit,
        // the badge numbers and the ring indices all rely on.
        foreach (var (s, i) in (r.Steps ?? new()).Take(MaxSteps).Select((s, i) => (s, i)))
            _steps.Add(new Step { Id = i, Text = BarStyle.Smart(s.Text), Target = BarStyle.Smart(s.Target.Trim()) });
        // No step is active after a new answer and no ActiveStepChanged is raised here.
        // MarkOnScreen picks the first open step.
        _active = null; _hovered = null; _badgeHover = null;
        _say = string.IsNullOrWhiteSpace(r.SayThis) ? null : BarStyle.Smart(r.SayThis);

        // The fix title and summary are shown only when Kind is "fix". Follow-up chips are shown
        // for any Kind but "steps", two at most.
        _fixTitle = r.Kind == "fix" ? r.Fix?.Title : null;
        _fixSummary = r.Kind == "fix" ? r.Fix?.Summary : null;
        _follow.Clear();
        if (r.Kind != "steps" && r.DoNext is not null)
            _follow.AddRange(r.DoNext.Take(2).Select(BarStyle.Smart));

        // A new answer shows "Copy" again, not a leftover "Copied".
        _copied = false;
        _phase = Phase.Answer;
        Render();
    }

    /// <summary>Which steps have their named target circled on screen. When no open step is
    /// active, the first open one becomes active. Pass 2.8.</summary>
    public void MarkOnScreen(ISet<int> indices)
    {
        var changed = false;
        foreach (var s in _steps)
        {
            var on = indices.Contains(s.Id);
            if (s.OnScreen != on) { s.OnScreen = on; changed = true; }
        }
        // A missing active step, or one that is done, gives way to the first open one. When every
        // step is done, that is null.
        if (_active is null || (_steps.FirstOrDefault(s => s.Id == _active)?.Done ?? true))
            SetActive(Fallback);
        if (changed) Render();
    }

    /// <summary>A gate said no; the sentence to say instead, and the Juice panel as its artwork.</summary>
    public void ShowJuice(Juice juice)
    {
        _juice = juice;
        _errorTitle = juice.Title;
        _errorLine = juice.Line;
        _errorAction = null;
        _errorHandler = null;
        _phase = Phase.Failed;
        Render();
    }

    /// <summary>Asking for a pack marks the choice as pending and hands over to the pack panel.</summary>
    private void PickTopUp(TopUp choice)
    {
        // Acts only while a Juice panel shows with nothing pending, so a second pick while one is
        // pending is ignored. A pack records its Id, and any other choice records "plan".
        if (_juice is not { Pending: null } current) return;
        _juice = current with { Pending = choice is TopUp.Pack p ? p.Id : "plan" };
        Render();
        TopUpRequested?.Invoke(choice);
    }

    /// <summary>What the pack panel did with the chance. A refusal hands the panel back;
    /// an opened panel fades this bar out.</summary>
    public void TopUpOpened(bool opened)
    {
        if (_juice is null) return;
        // A refusal, or a bar already hidden, clears Pending so the choices can be picked again.
        if (!opened || !IsVisible) { _juice = _juice.Value with { Pending = null }; Render(); return; }

        _suspended = true;
        // With client-area animation off, the bar hides at once, with no fade.
        if (!SystemParameters.ClientAreaAnimation) { Hide(); return; }
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        fade.Completed += (_, _) =>
        {
            if (!_suspended) return;                  // the paid result arrived during the fade
            Hide();
            // The held fade is removed so Opacity 1 is in force the next time the bar is shown.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>The pack has cleared, so this bar returns where it left and asks again.
    /// The question is sent again only once ready says so, so a receipt that had not appeared
    /// yet does not produce the old sentence.</summary>
    public void ToppedUp(string line, Func<bool>? ready = null)
    {
        // Acts only on a Juice failure that followed a sent question, and never once closing has
        // begun.
        if (_juice is null || _phase != Phase.Failed || _lastSent is null || _closing) return;
        _juice = null;
        if (_suspended)
        {
            _suspended = false;
            // The fade's held 0 is dropped before Show, or the bar would come back invisible.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            Show();
            Activate();
        }
        if (ready is null || ready()) { Resend(); return; }

        // While not ready, the bar shows an "Ask now" button and polls every 500 ms for up to five
        // minutes. The poll stops once another error replaces this title.
        ShowError(line, "Back in your window, Wing asks again.", "Ask now", Resend);
        _readyTimer?.Stop();
        var started = DateTime.UtcNow;
        _readyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _readyTimer.Tick += (_, _) =>
        {
            // A closed bar, one that has moved on, or five minutes without the balance,
            // stops asking.
            if (_closing || _phase != Phase.Failed || _errorTitle != line
                || DateTime.UtcNow - started > TimeSpan.FromMinutes(5)) { _readyTimer?.Stop(); return; }
            if (ready()) Resend();
        };
        _readyTimer.Start();

        void Resend()
        {
            _readyTimer?.Stop();
            // Resend stops the poll first, so the button and the timer cannot both send. It sends
            // the stored prompt, follow-up context included.
            if (_closing || _lastSent is not var (question, spoken)) return;
            _box.Text = "";
            ShowLooking(line + " Asking again");
            Asked?.Invoke(question, spoken);
        }
    }

    /// <summary>A gate said no; one sentence, and the button that can fix it.</summary>
    public void ShowError(string title, string line, string? action, Action? perform)
    {
        _juice = null;                     // the two receipts are exclusive
        _errorTitle = title;
        _errorLine = line;
        _errorAction = action;
        _errorHandler = perform;
        _phase = Phase.Failed;
        Render();
    }

    /// <summary>The layer behind the bar failed; one sentence, and a button that sends the
    /// last question again.</summary>
    public void ShowRetry(string title, string line)
    {
        if (_box.Text.Length == 0) _box.Text = _asked;   // what Wing was asked stays in the box
        ShowError(title, line, "Try again", () =>
        {
            // A retry sends the last full prompt, not the box text. The box is emptied because
            // ShowRetry had filled it for show.
            if (_lastSent is not var (question, spoken)) return;
            _box.Text = "";
            ShowLooking(LookingAt);
            Asked?.Invoke(question, spoken);
        });
    }

    /// <summary>The next step to point at: the first one not done, in order.</summary>
    private int? Fallback => _steps.FirstOrDefault(s => !s.Done)?.Id;

    private void SetActive(int? i)
    {
        if (_active == i) return;
        _active = i;
        ActiveStepChanged?.Invoke(i);
        Render();
    }

    private void Hover(int? i)
    {
        if (_hovered == i) return;
        _hovered = i; _pendingHover = i;
        // Restarting means only the last hover within 120 ms is applied.
        _hoverTimer.Stop(); _hoverTimer.Start();     // enter and leave do not fire at the same place
        Render();
    }

    private void ApplyHover(int? i)
    {
        // Hovering a done or unknown step changes nothing. Leaving the list (null) returns to the
        // first open step.
        if (i is { } n && _steps.FirstOrDefault(s => s.Id == n) is { Done: false })
            SetActive(n);
        else if (i is null)
            SetActive(Fallback);
    }

    public void ToggleDone(int index)
    {
        var step = _steps.FirstOrDefault(s => s.Id == index);
        if (step is null) return;
        step.Done = !step.Done;
        // Only a step just marked done can be undone. Unticking one clears that.
        _lastTicked = step.Done ? index : null;
        DoneChanged?.Invoke(index, step.Done);

        if (_steps.All(s => s.Done))
        {
            // The one step left finishing is the task finishing.
            SetActive(null);
            AllDone?.Invoke();
            _doneTimer.Stop(); _doneTimer.Start();   // let the last check settle first
        }
        else if (step.Done)
        {
            // The next open step after this one, else the first open one. With steps 0, 1 and 2,
            // where 1 is done, finishing 2 makes 0 active. Unticking leaves the active step as it
            // was.
            SetActive(_steps.FirstOrDefault(s => !s.Done && s.Id > index)?.Id ?? Fallback);
        }
        Render();
    }

    private void MoveActive(int delta)
    {
        var open = _steps.Where(s => !s.Done).Select(s => s.Id).ToList();
        if (open.Count == 0) return;
        // With nothing active, Down starts at the first open step and Up at the last. Movement is
        // clamped at the ends, with no wrap. An active step that is done is not in the list, so
        // Down goes to the first and Up clamps to the first.
        var at = _active is { } a ? open.IndexOf(a) : (delta > 0 ? -1 : open.Count);
        SetActive(open[Math.Max(0, Math.Min(open.Count - 1, at + delta))]);
    }

    private void FoldAfterDone()
    {
        // Checked again because a step may have been unticked during the 1.2 s wait.
        if (_steps.Count == 0 || !_steps.All(s => s.Done)) return;
        // The pane folds (Ask is not Expanded) but the steps are kept, so Undo can bring the
        // answer back.
        _phase = Phase.Ask;
        _canUndo = true;
        Render();
        _undoTimer.Stop(); _undoTimer.Start();       // undo window is four seconds
    }

    private void Undo()
    {
        if (_lastTicked is not { } i || _steps.FirstOrDefault(s => s.Id == i) is not { } step) return;
        // Both timers stop, so a pending fold or close cannot undo the undo.
        _doneTimer.Stop(); _undoTimer.Stop();
        _canUndo = false;
        step.Done = false;
        DoneChanged?.Invoke(i, false);
        _phase = Phase.Answer;
        _lastTicked = null;
        SetActive(i);
        Render();
    }

    // ---- ask

    private string LookingAt => _neverReads
        ? $"Thinking. Wing never reads {_appName}."
        : $"Looking at {(_appName.Length == 0 ? "your screen" : _appName)}";

    private void Submit(bool spoken)
    {
        if (_phase == Phase.Looking) { Nudge(); return; }
        var q = _box.Text.Trim();
        if (q.Length < 2) return;                    // does not submit an empty bar (guide line 95)
        // A typed follow-up carries the screen Wing read last time, in the same
        // "Earlier I asked … You said …" form a spoken conversation uses: the
        // answer is sitting underneath as text, not forgotten.
        var prompt = q;
        if (_answerText.Length > 0)
            prompt = $"Earlier I asked: {Trunc(_asked, 300)}\nYou said: {Trunc(_answerText, 900)}\nNow: {q}";
        _box.Text = "";
        _asked = q;
        _lastSent = (prompt, spoken);
        // A new question ends the Undo window, so its timer cannot close the bar while Wing looks.
        _undoTimer.Stop(); _canUndo = false;
        ShowLooking(LookingAt);
        Asked?.Invoke(prompt, spoken);
    }

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    public void ShowTranscript(string text) { _box.Text = text; _box.CaretIndex = text.Length; }
    public void StartListening() { _mic.IsChecked = true; _listening = true; RefreshField(); }
    /// <summary>
    /// With ask set, the transcript in the box is sent as spoken.
    /// </summary>
    public void MicStopped(bool ask) { _mic.IsChecked = false; _listening = false; RefreshField(); if (ask) Submit(true); }
    public void MicFailed()
    {
        _mic.IsChecked = false; _listening = false;
        ShowError("The microphone isn’t available.", "Check Settings > Privacy > Microphone, or type the question.", null, null);
    }

    /// <summary>"Already running" answered by a small shake instead of nothing and a mic that
    /// looks off. The state the bar is in already says that Wing is working, so this nudges
    /// that statement rather than introducing a second one.</summary>
    private void Nudge()
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        var shake = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(240) };
        foreach (var (at, x) in new[] { (0.0, 0d), (0.06, 4), (0.12, -4), (0.18, 3), (0.24, 0) })
            shake.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at))));
        ((TranslateTransform)_orb.RenderTransform).BeginAnimation(TranslateTransform.XProperty, shake);
    }

    private void BoxKey(object s, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Submit(false); }
    }

    private void WindowKey(object s, System.Windows.Input.KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // "Ctrl+Z while the box is empty" (line 123), even after the panel folded away.
        // A typed follow-up owns the keys, so the box being empty means nothing is half-written.
        if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
        // Works while Undo is offered, or once every step is done but before the fold.
        if (ctrl && e.Key == Key.Z && _box.Text.Length == 0 && (_canUndo || (_steps.Count > 0 && _steps.All(s => s.Done)))) { e.Handled = true; Undo(); return; }
        // Keys belong to the steps only while the bar is in the answer panel (guide line 63-64).
        // Ctrl+1..9 still works from the box.
        if (_phase != Phase.Answer || _steps.Count == 0) return;
        if (ctrl && e.Key is >= Key.D1 and <= Key.D9)
        {
            // Ctrl+1 is step 0. Keys past the last step are left unhandled.
            int i = e.Key - Key.D1;
            if (i < _steps.Count) { e.Handled = true; ToggleDone(i); }
            return;
        }
        // Arrows and Space act on the steps only while the box is empty, so a half-typed follow-up
        // keeps them.
        if (_box.Text.Length != 0) return;
        if (e.Key == Key.Up) { e.Handled = true; MoveActive(-1); }
        else if (e.Key == Key.Down) { e.Handled = true; MoveActive(1); }
        else if (e.Key == Key.Space && _active is { } a) { e.Handled = true; ToggleDone(a); }
    }

    // ---- Placement: the work area under the point, width held.

    private void PlaceAtTop()
    {
        var work = WorkArea();
        var settings = Settings.Shared;
        var frame = BarHand.Opening(settings.BarX, settings.BarTop, Width, ActualHeight, work);
        Left = frame.Left;
        Top = frame.Top;
    }

    // ---- Its own edges: the bar's visible capsule is pulled directly, because
    // ---- the floating rails live in the shadow margin, outside the bar itself.

    /// <summary>The pointer in pixels this screen's own: the grip answers the pointer
    /// that is near it, not the app beside it.</summary>
    private Point ScreenDip(System.Windows.Input.MouseEventArgs e)
    {
        // PointToScreen gives device pixels. Dividing by this window's scale gives the same units
        // as Left and Top. At 150%, pixel 1500 is 1000.
        var at = PointToScreen(e.GetPosition(this));
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(at.X / dpi.DpiScaleX, at.Y / dpi.DpiScaleY);
    }

    /// <summary>Which grip, if the pointer is on one. Only where they double as controls:
    /// among the answer's own text, or while the mic is live, the whole edge falls to the
    /// control rather than to the bar. A scroll bar is plainly owned by the list it
    /// belongs to, so the handle never competes with it.</summary>
    private BarGrip GripUnder(System.Windows.Input.MouseEventArgs e)
    {
        // Walks up from the element under the pointer. The visual tree is used where there is one,
        // the logical tree for text elements. Any ScrollBar on the way means no grip.
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != this;
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ScrollBar) return BarGrip.None;
        // Measured against the capsule, not the window, so the Shadow/2 margin around it is
        // outside every grip.
        return BarHand.GripAt(e.GetPosition(_root), new Size(_root.ActualWidth, _root.ActualHeight),
            Expanded, _box.Text.Length == 0 && !_listening);
    }

    private void HandDown(object sender, MouseButtonEventArgs e)
    {
        _grip = BarGrip.None;
        var grip = GripUnder(e);
        if (grip == BarGrip.None) return;
        // A double-click on either grip puts the bar back and does not start a drag.
        if (e.ClickCount == 2 && (BarHand.Resizes(grip) || grip == BarGrip.Handle))
        { e.Handled = true; PutBack(grip); return; }  // both grips put it back
        _grip = grip;
        _pressAt = ScreenDip(e);
        // The frame at the press is kept, and every move measures from the press, not from the
        // previous move. This way a pull does not add up its own steps.
        _pressFrame = new Rect(Left, Top, Width, ActualHeight);
        // Only a resize grip or the handle takes the press away from the controls under it.
        if (BarHand.Resizes(grip) || grip == BarGrip.Handle) { e.Handled = true; CaptureMouse(); }
    }

    private void HandMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A button released without HandUp (lost capture) still ends the grip. Plain moves only
        // update the cursor.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_grip != BarGrip.None) EndGrip();
            PointAt(GripUnder(e));
            return;
        }
        if (_grip == BarGrip.None) return;
        var by = ScreenDip(e) - _pressAt;
        if (BarHand.Resizes(_grip))
        {
            e.Handled = true;
            Pull(_grip, _pressFrame, by);
        }
        else if (by.Length >= 4)
        {
            // The handle, taken past the pull distance, moves the bar. The pill holds in
            // place until the pointer is that far.
            _grip = BarGrip.None;
            // The grip is cleared and capture let go before DragMove, which takes the pointer
            // itself and returns on release. HandUp then finds nothing to end.
            e.Handled = true;
            Mouse.Capture(null);
            _grabber.Opacity = 0.9;
            try { DragMove(); } catch { /* let go early */ }
            _grabber.Opacity = IsMouseOver ? 0.45 : 0;
            Dropped();
        }
    }

    private void HandUp(object sender, MouseButtonEventArgs e)
    {
        if (_grip == BarGrip.None) return;
        // Read before EndGrip clears the grip.
        var resized = BarHand.Resizes(_grip) || _grip == BarGrip.Handle;
        EndGrip();
        if (resized) e.Handled = true;
    }

    private void EndGrip()
    {
        var grip = _grip;
        _grip = BarGrip.None;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Only a resize is saved. A handle press that never moved saves nothing.
        if (!BarHand.Resizes(grip)) return;
        // Wing finished before the pull did, so the button's words were held back.
        if (_phase == Phase.Looking) Render();
        Keep();
    }

    /// <summary>One live step: the edge being pulled takes the pointer, and the opposite
    /// edge stays where it was. Nothing else on screen moves, and nothing is re-parsed —
    /// this changes only the window's own layout.</summary>
    internal void Pull(BarGrip grip, Rect start, Vector by)
    {
        var work = WorkArea();
        if (BarHand.ChangesWidth(grip))
        {
            // BarHand works on the visible bar, so Shadow comes off before the call and goes back
            // on after. A 660 window is a 640 bar. A right pull of 100 that BarHand leaves
            // unclamped makes a 740 bar and a 760 window.
            var bar = new Rect(start.Left, start.Top, start.Width - Shadow, start.Height);
            var (left, width) = BarHand.Pulled(grip, bar, by.X, work);
            // Only a left-side grip moves Left. The other edge stays put.
            if (BarHand.PullsLeft(grip)) Left = left;
            Width = width + Shadow;
        }
        if (BarHand.ChangesHeight(grip) && Expanded)
        {
            // Downward on a top-anchored bar; beyond the content it simply stops, because
            // the pane has nothing more to show.
            MaxHeight = Math.Min(work.Height * 0.72, Math.Max(start.Height + by.Y, 200));
        }
    }

    /// <summary>Let go: keep it on this display, in the points it is on, and put the size
    /// away with it.</summary>
    internal void Dropped()
    {
        var work = WorkArea();
        var kept = BarHand.Kept(Left, Top, Width, ActualHeight, work);
        Left = kept.Left;
        Top = kept.Top;
        Keep();
    }

    private void Keep()
    {
        var settings = Settings.Shared;
        (settings.BarX, settings.BarTop) = BarHand.Place(
            new Rect(Left, Top, Width, ActualHeight), WorkArea());
        // The bar width is stored without Shadow, so the constructor adds Shadow exactly once.
        settings.BarWidth = Width - Shadow;
        settings.Save();
    }

    /// <summary>Putting it back: the handle forgets the kept place and width and puts
    /// the whole frame back where a fresh bar opens; a width grip puts the width back to the
    /// starting width around the same centre and keeps that.</summary>
    internal void PutBack(BarGrip grip)
    {
        var work = WorkArea();
        var settings = Settings.Shared;
        MaxHeight = work.Height * 0.72;
        if (grip == BarGrip.Handle)
        {
            // NaN means nothing kept. The constructor and Opening then use the defaults.
            settings.BarX = settings.BarTop = settings.BarWidth = double.NaN;
            settings.Save();
            Width = BarHand.Width(600, work) + Shadow;
            // Lays out at the new width first, so ActualHeight is current when Opening places the
            // frame.
            UpdateLayout();
            var frame = BarHand.Opening(double.NaN, double.NaN, Width, ActualHeight, work);
            Left = frame.Left;
            Top = frame.Top;
        }
        else if (BarHand.ChangesWidth(grip))
        {
            var centre = Left + Width / 2;
            Width = BarHand.Width(600, work) + Shadow;
            // Keeps the old centre, and Kept pulls it back onto the display if the default width
            // would stick out.
            Left = BarHand.Kept(centre - Width / 2, Top, Width, ActualHeight, work).Left;
            Keep();
        }
        if (_phase == Phase.Looking) Render();       // the millisecond read again
    }

    /// <summary>The cursor names what pressing here would do.</summary>
    private void PointAt(BarGrip grip)
    {
        var cursor = grip switch
        {
            BarGrip.Left or BarGrip.Right => System.Windows.Input.Cursors.SizeWE,
            BarGrip.Bottom => System.Windows.Input.Cursors.SizeNS,
            BarGrip.BottomRight => System.Windows.Input.Cursors.SizeNWSE,
            BarGrip.BottomLeft => System.Windows.Input.Cursors.SizeNESW,
            // Wherever the bar's own grabber is, it moves the bar.
            BarGrip.Handle => System.Windows.Input.Cursors.SizeAll,
            _ => null,
        };
        if (Cursor != cursor) Cursor = cursor;
        // The cursor is forced only on a grip, so buttons keep their own cursors elsewhere.
        if (ForceCursor != (cursor is not null)) ForceCursor = cursor is not null;
    }

    /// <summary>The grabber is the bar's own UI: it answers the pointer on the
    /// grip with no delay. The corner mark belongs to the answer and shows once there is one
    /// to resize.</summary>
    private void ShowHand(bool on)
    {
        _grabber.Opacity = on ? 0.45 : 0;
        _cornerGrip.Opacity = on && Expanded ? 0.6 : 0;   // matches the grabber, while the answer can still be pulled
    }

    /// <summary>
    /// A self-check of the pulls. It assumes no clamping: a right pull of 100 adds 100, and a left
    /// pull of −40 adds 40 with the right edge fixed. A bottom pull of −60 works only while the
    /// pane is open. Dropped also saves the place and width into Settings.Shared.
    /// </summary>
    internal List<string> SmokeHand()
    {
        var failures = new List<string>();
        UpdateLayout();
        var r = new Rect(Left, Top, Width, ActualHeight);
        Pull(BarGrip.Right, r, new Vector(100, 0));
        UpdateLayout();
        if (Math.Abs(Width - (r.Width + 100)) > .5 || Math.Abs(Left - r.Left) > .5)
            failures.Add($"right pull: {Width:0} wide at {Left:0}, wanted {r.Width + 100:0} at {r.Left:0}");
        var l = new Rect(Left, Top, Width, ActualHeight);
        Pull(BarGrip.Left, l, new Vector(-40, 0));
        UpdateLayout();
        if (Math.Abs((Left + Width) - l.Right) > .5 || Math.Abs(Width - (l.Width + 40)) > .5)
            failures.Add($"left pull: right edge {Left + Width:0}, wanted {l.Right:0}; {Width:0} wide");
        var d = new Rect(Left, Top, Width, ActualHeight);
        Pull(BarGrip.Bottom, d, new Vector(0, -60));
        UpdateLayout();
        if (Math.Abs(ActualHeight - (d.Height - 60)) > 1.5)
            failures.Add($"bottom pull: {ActualHeight:0} tall, wanted {d.Height - 60:0}");
        // Leave it somewhere representative before asking what a drop keeps.
        Left -= 70; Top += 40;
        Dropped();
        var saved = Settings.Shared;
        if (double.IsNaN(saved.BarX) || double.IsNaN(saved.BarTop) || Math.Abs(saved.BarWidth - (Width - Shadow)) > .5)
            failures.Add("the place and width were not kept");
        return failures;
    }

    /// <summary>The usable area of the monitor under the cursor, in points (guide line 129).
    /// Computed, never a fixed x: the same build has to hold 1x through 3x.</summary>
    private Rect WorkArea()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Uses the monitor under the cursor, not the one under the window. Its working area is in
        // device pixels, scaled by this window's DPI. A 3840 wide area at 200% is 1920.
        var r = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        return new Rect(r.Left / dpi.DpiScaleX, r.Top / dpi.DpiScaleY,
            r.Width / dpi.DpiScaleX, r.Height / dpi.DpiScaleY);
    }

    /// <summary>Moves the bar off a read-aloud ring (Pass 2.7.1). Nothing moves when the
    /// bar does not intersect one; otherwise to a side that is free, else to the bottom.</summary>
    public void Avoid(IEnumerable<Rect> ringsPx)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var rings = ringsPx.Select(r => new Rect(r.X / dpi.DpiScaleX, r.Y / dpi.DpiScaleY,
            r.Width / dpi.DpiScaleX, r.Height / dpi.DpiScaleY)).ToList();
        var me = new Rect(Left, Top, ActualWidth, ActualHeight);
        // A ring within 12 of the bar counts as touching it.
        me.Inflate(12, 12);
        if (!rings.Any(r => r.IntersectsWith(me))) return;

        var work = WorkArea();
        // A side is free when no ring comes within bar width + 48 of that edge of the work area.
        // The bar then sits 14 from that edge. With neither side free, it is centred and moved to
        // 14 above the bottom.
        bool leftFree = !rings.Any(r => r.Left < work.Left + ActualWidth + 48);
        bool rightFree = !rings.Any(r => r.Right > work.Right - ActualWidth - 48);
        var x = leftFree ? work.Left + 14
            : rightFree ? work.Right - ActualWidth - 14
            : work.Left + (work.Width - ActualWidth) / 2;
        if (!leftFree && !rightFree) Top = work.Bottom - ActualHeight - 14;

        if (SystemParameters.ClientAreaAnimation)
        {
            var a = new DoubleAnimation(Left, x, TimeSpan.FromMilliseconds(300))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
            BeginAnimation(LeftProperty, a);
        }
        // Set after starting the animation, which stops at its end, so the final value is x. With
        // animation off this is the move.
        Left = x;
    }

    private bool Expanded => _phase != Phase.Ask;

    // ---- Rendering

    private void RefreshField()
    {
        // Order: listening, then "follow-up" once there has been an answer or Undo is offered,
        // then the neverReads wording, then the app name.
        _placeholder.Text = _listening ? "Listening…"
            : _answerText.Length > 0 || _canUndo ? "Ask a follow-up"
            : _neverReads ? "Ask Wing anything"
            : $"Ask about {(_appName.Length == 0 ? "your screen" : _appName)}";
        // A send button while there is something to send; the mic while there is not.
        bool typing = _box.Text.Trim().Length > 0 && !_listening;
        // Whitespace alone does not count as text to send. While listening the mic (stop) stays
        // even with a transcript.
        _send.Visibility = typing ? Visibility.Visible : Visibility.Collapsed;
        _mic.Visibility = typing ? Visibility.Collapsed : Visibility.Visible;
        // Any character, even a space, hides the placeholder.
        _placeholder.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _undo.Visibility = _canUndo ? Visibility.Visible : Visibility.Collapsed;
        _mic.ToolTip = _listening ? "Stop and ask" : "Say it instead";
        AutomationProperties.SetName(_mic, _listening ? "Stop listening and ask" : "Say your question");
    }

    /// <summary>Thinking is visible: a brighter point travels the rule again and
    /// again, so something in front of the user is working. Tied to the bar's own life: nothing
    /// while the rule is hidden, and none under Reduce motion.</summary>
    private void SlideHairline()
    {
        // Only a gradient with an unfrozen TranslateTransform can be animated. The plain line
        // brush and a frozen transform leave nothing to do.
        if (_hairline.Fill is not LinearGradientBrush { RelativeTransform: TranslateTransform t } || t.IsFrozen) return;
        var slide = _hairline.IsVisible && _phase == Phase.Looking && SystemParameters.ClientAreaAnimation && !SpriteLoop.Still;
        // −1 in relative units moves the gradient by one full width every 2.4 s, repeating.
        t.BeginAnimation(TranslateTransform.XProperty, slide
            ? new DoubleAnimation(0, -1, TimeSpan.FromMilliseconds(2_400)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    private void Render()
    {
        RefreshField();
        _root.CornerRadius = new CornerRadius(Expanded ? 24 : 30);
        _hairline.Visibility = _scroll.Visibility = Expanded ? Visibility.Visible : Visibility.Collapsed;

        bool thinking = _phase == Phase.Looking;
        // The brush is swapped only when the thinking state changes, read from the rule's height
        // (2 while thinking, else 1). Ordinary re-renders then do not restart the slide.
        if (thinking != _hairline.Height > 1)
        {
            _hairline.Height = thinking ? 2 : 1;
            _hairline.Fill = thinking ? BarStyle.Aurora() : BarStyle.Brush(BarStyle.Line);
            // Called after Fill is set, so it finds the new brush. It also runs when the rule's
            // visibility changes.
            SlideHairline();
            // The brightness fades at the ends, so it begins and ends inside the pane rather
            // than meeting its corners.
            _hairline.OpacityMask = thinking ? BarStyle.Ends() : null;
        }

        // The whole body is rebuilt on every render, with its handlers attached again.
        _body.Children.Clear();
        double bottom = 24;
        switch (_phase)
        {
            case Phase.Looking: RenderLooking(); break;
            case Phase.Answer: bottom = RenderAnswer(); break;
            case Phase.Failed: RenderError(); break;
        }
        // The top margin is always Shadow (20). The bottom comes from what was drawn.
        _body.Margin = new Thickness(24, Shadow, 24, bottom);
    }

    private TextBlock AskedLine() => new()
    {
        Text = _asked, FontSize = 13, Foreground = BarStyle.Brush(BarStyle.Mute),
        TextTrimming = TextTrimming.CharacterEllipsis,   // the full question stays in AskedText
    };

    internal static TextBlock VoiceText(string text, double size, Color color, bool italic = false) => new()
    {
        Text = text, FontFamily = BarStyle.Voice, FontSize = size, Foreground = BarStyle.Brush(color),
        TextWrapping = TextWrapping.Wrap, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
    };

    internal static TextBlock BodyText(string text, Color color, double size = 15) => new()
    {
        Text = text, FontSize = size, Foreground = BarStyle.Brush(color), TextWrapping = TextWrapping.Wrap,
        // A fixed line height, so dropping steps or done rings between the three faces
        // cannot move the words.
        LineHeight = size + 7,
    };

    private void RenderLooking()
    {
        // The asked line shows after a follow-up is sent.
        if (_asked.Length > 0) _body.Children.Add(AskedLine());
        var status = VoiceText(_status, 19, BarStyle.Ink2, true);
        status.Margin = new Thickness(0, _asked.Length > 0 ? 8 : 0, 0, 0);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        _body.Children.Add(status);
        // A grey pane is where "Could not reach Wing" read as the answer:
        // the placeholder bars shimmer, so motion is what says working.
        _body.Children.Add(Shimmer(0.82, Shadow, new Thickness(0, 16, 0, 8)));
        foreach (var width in new[] { 0.78, 0.64, 0.7 })
        {
            var row = new DockPanel { Height = 44 };
            var dot = new Ellipse
            {
                Width = 24, Height = 24, Fill = BarStyle.Brush(BarStyle.Line),
                Margin = new Thickness(0, 0, 12, 0),
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(Shimmer(width, 12, new Thickness(0)));
            _body.Children.Add(row);
        }
    }

    private FrameworkElement Shimmer(double width, double height, Thickness margin)
    {
        var bar = new Border
        {
            Height = height, Width = (Width - Shadow - 48) * width,
            CornerRadius = new CornerRadius(height / 2.4), Background = BarStyle.Brush(BarStyle.Line),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = margin,
        };
        if (SystemParameters.ClientAreaAnimation)
            Loops.WhileVisible(bar, bar, OpacityProperty, () => new DoubleAnimation(1, 0.55,
                TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        return bar;
    }

    private double RenderAnswer()
    {
        _body.Children.Add(AskedLine());

        // When every step is done, "Done." replaces the whole answer.
        if (_steps.Count > 0 && _steps.All(s => s.Done))
        {
            // Everything done is one affirmation, not a row of done steps.
            var done = VoiceText("Done.", 24, BarStyle.Ink, false);
            done.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetLiveSetting(done, AutomationLiveSetting.Polite);
            _body.Children.Add(done);
            return 24;
        }

        if (_lead.Length > 0)
        {
            var lead = VoiceText(_lead, 26, BarStyle.Ink, false);
            lead.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(lead);
        }
        if (_rest.Length > 0)
        {
            var rest = BodyText(_rest, BarStyle.Ink2);
            rest.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(rest);
        }

        if (_steps.Count > 0)
        {
            // The −8 sides offset the row's 8 padding, so the badges line up with the text above.
            var list = new StackPanel { Margin = new Thickness(-8, 16, -8, 0) };
            foreach (var s in _steps) list.Children.Add(StepRow(s));
            // A list a render has already replaced is not left by the pointer.
            list.MouseLeave += (_, _) => { if (_body.IsAncestorOf(list)) Hover(null); };
            _body.Children.Add(list);
        }

        if (_say is not null) _body.Children.Add(SayRow(_say));

        if (_fixTitle is not null)
        {
            var title = BodyText(_fixTitle, BarStyle.Ink, 15);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(0, 16, 0, 0);
            _body.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(_fixSummary))
            {
                var detail = BodyText(_fixSummary, BarStyle.Ink2, 15);
                detail.Margin = new Thickness(0, 8, 0, 0);
                _body.Children.Add(detail);
            }
        }

        if (_follow.Count > 0)
        {
            var follows = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var q in _follow) follows.Children.Add(Chip(q));
            _body.Children.Add(follows);
            return 18;
        }
        // A double margin under the last step read as a gap.
        return _steps.Count > 0 && _say is null && _fixTitle is null ? 12 : 24;
    }

    private FrameworkElement StepRow(Step s)
    {
        bool active = _active == s.Id && !s.Done;
        // The badge number is Id + 1. Precedence: done, then pointer on the badge, then active,
        // then idle.
        var badge = BarStyle.Badge(s.Id + 1, s.Done ? BarStyle.Look.Done
            : _badgeHover == s.Id ? BarStyle.Look.Hover : active ? BarStyle.Look.Active : BarStyle.Look.Idle);
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(0, -1, 12, 0);
        // A render replaces the badge under the pointer: the old one's leave and the new one's
        // enter change nothing, or each would render again without end.
        badge.MouseEnter += (_, _) => { if (_badgeHover == s.Id) return; _badgeHover = s.Id; Render(); };
        badge.MouseLeave += (_, _) => { if (!_body.IsAncestorOf(badge)) return; _badgeHover = null; Render(); };

        var text = new TextBlock
        {
            FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Foreground = BarStyle.Brush(s.Done ? BarStyle.Mute : BarStyle.Ink),
        };
        foreach (var run in Runs(s)) text.Inlines.Add(run);

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(badge, 0);
        System.Windows.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(badge);
        grid.Children.Add(text);

        if (_hovered == s.Id && !s.Done)
        {
            var hint = new TextBlock
            {
                FontSize = 13, Foreground = BarStyle.Brush(BarStyle.Ink2),
                Margin = new Thickness(12, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            hint.Inlines.Add(new Run("Mark done"));
            // The Ctrl hint shows only while the window is active and a Ctrl+1..9 key exists for
            // the step.
            if (IsActive && s.Id < 9)
            {
                // The shortcut on the same surface as Mark done, so it reads as one affordance.
                hint.Inlines.Add(new Run($"  Ctrl+{s.Id + 1}") { FontSize = 11, Foreground = BarStyle.Brush(BarStyle.Mute) });
            }
            System.Windows.Controls.Grid.SetColumn(hint, 2);
            grid.Children.Add(hint);
        }

        // Each step is its own button-shaped control with its own background,
        // and a real 4 point rhythm between rows.
        var row = new Border
        {
            Child = grid, Padding = new Thickness(8, 10, 8, 10), MinHeight = 44,
            CornerRadius = new CornerRadius(14), Cursor = System.Windows.Input.Cursors.Hand,
            Background = active || _hovered == s.Id ? BarStyle.Brush(BarStyle.Surface2) : Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 4), ToolTip = s.Done ? "Mark not done" : "Mark done",
        };
        row.MouseEnter += (_, _) => Hover(s.Id);
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleDone(s.Id); };
        AutomationProperties.SetName(row, $"Step {s.Id + 1}: {s.Text}{(s.OnScreen ? ", circled on your screen" : "")}{(s.Done ? ", done" : "")}");
        return row;
    }

    private static IEnumerable<Inline> Runs(Step s)
    {
        // A step not circled on screen, or already done, is plain text (2.8).
        if (!s.OnScreen || s.Done)
        {
            yield return new Run(s.Text);
            yield break;
        }
        // The target names the pieces; their words are matched in the step's own text,
        // and each match is set in semibold (Pass 2.8).
        var found = new List<(int At, int Length)>();
        foreach (var part in ScreenLocator.Parts(s.Target))
        {
            // Ellipses are stripped so a shortened target still matches its start. A part left
            // empty is skipped.
            var clean = part.Replace("…", "").Replace("...", "");
            int at = clean.Length == 0 ? -1 : s.Text.IndexOf(clean, StringComparison.OrdinalIgnoreCase);
            // Each part takes its first case-insensitive match. A match overlapping an earlier one
            // is dropped.
            if (at >= 0 && !found.Any(r => at < r.At + r.Length && r.At < at + clean.Length))
                found.Add((at, clean.Length));
        }
        int cursor = 0;
        // Sorted because parts can match out of order. With part "Block" in "Click Block on the
        // prompt…", the runs are "Click ", then "Block" in semibold, then the rest.
        foreach (var (start, len) in found.OrderBy(r => r.At))
        {
            if (start > cursor) yield return new Run(s.Text[cursor..start]);
            yield return new Run(s.Text.Substring(start, len)) { FontWeight = FontWeights.SemiBold };
            cursor = start + len;
        }
        if (cursor < s.Text.Length) yield return new Run(s.Text[cursor..]);
    }

    private FrameworkElement SayRow(string say)
    {
        var label = VoiceText("Say", 17, BarStyle.Mute, true);
        label.Width = 24;                            // the same column the step markers hold
        label.Margin = new Thickness(0, 0, 12, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var copy = Quiet(_copied ? "Copied" : "Copy", () =>
        {
            CopyRequested?.Invoke(say);
            _copied = true;
            _copiedTimer.Stop(); _copiedTimer.Start();
            Render();
        });
        var text = BodyText(say, BarStyle.Ink, 15);
        text.VerticalAlignment = VerticalAlignment.Center;
        var grid = new DockPanel();
        DockPanel.SetDock(label, Dock.Left);
        DockPanel.SetDock(copy, Dock.Right);
        grid.Children.Add(label);
        grid.Children.Add(copy);
        grid.Children.Add(text);
        return new Border
        {
            Child = grid, Background = BarStyle.Brush(BarStyle.Surface2), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 2, 4, 2), Margin = new Thickness(-8, 16, -8, 0),
        };
    }

    private FrameworkElement Chip(string q)
    {
        var chip = new Button
        {
            Content = ChipLabel(q), Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 6, 8, 6), Template = ChipTemplate(),
        };
        AutomationProperties.SetName(chip, "Ask: " + q);
        // A chip is sent like a typed follow-up, with the earlier question and answer around it.
        chip.Click += (_, _) => { _box.Text = q; Submit(false); };
        return chip;
    }

    private static FrameworkElement ChipLabel(string q)
    {
        var t = new TextBlock { FontSize = 15, Foreground = BarStyle.Brush(BarStyle.Ink), TextTrimming = TextTrimming.CharacterEllipsis };
        t.Inlines.Add(new Run("↳  ") { Foreground = BarStyle.Brush(BarStyle.Mute), FontSize = 13 });
        t.Inlines.Add(new Run(q));
        return t;
    }

    private void RenderError()
    {
        // A Juice panel takes the place of the plain error.
        if (_juice is { } juice) { RenderJuice(juice); return; }
        // Kept on screen while the situation lasts: the box holds the question for
        // a retry, so "What Wing was asked" is here too.
        if (_asked.Length > 0) _body.Children.Add(AskedLine());
        // "Saying this again will work." under a read that already failed was a promise the
        // next call had not earned.
        var message = VoiceText(_errorTitle, 24, BarStyle.Ink, false);
        message.Margin = new Thickness(0, _asked.Length > 0 ? 8 : 0, 0, 0);
        // Assertive, unlike the polite status lines, so a failure is announced at once.
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Assertive);
        _body.Children.Add(message);
        var sub = BodyText(_errorLine, BarStyle.Ink2, 15);
        sub.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(sub);
        // The button shows whenever there is a label. A null handler makes it do nothing.
        if (_errorAction is not null)
        {
            var act = new Button
            {
                Content = new TextBlock { Text = _errorAction, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                Height = 44, Padding = new Thickness(Shadow, 0, Shadow, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 16, 0, 0),
                Template = PillTemplate(),
            };
            act.Click += (_, _) => _errorHandler?.Invoke();
            _body.Children.Add(act);
        }
    }

    /// <summary>Juice Panel: the asked line, then the panel JuiceContent builds,
    /// whose choices come back through PickTopUp.</summary>
    private void RenderJuice(Juice juice)
    {
        if (_asked.Length > 0) _body.Children.Add(AskedLine());
        var root = JuiceContent.Build(juice, PickTopUp);
        root.Margin = new Thickness(0, _asked.Length > 0 ? 8 : 0, 0, 0);
        _body.Children.Add(root);
    }

    private Button Quiet(string label, Action act)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = BarStyle.Brush(BarStyle.Ink2) },
            MinWidth = 44, Height = 44, Padding = new Thickness(12, 0, 12, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Template = QuietTemplate(),
        };
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>A quiet text button: it picks up a background while the pointer is
    /// on it and a focus ring from the keyboard.</summary>
    internal static ControlTemplate QuietTemplate()
    {
        var root = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(content);
        root.VisualTree = border;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Surface2), "Bd"));
        root.Triggers.Add(hover);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, BarStyle.Brush(BarStyle.Rose), "Bd"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.5), "Bd"));
        root.Triggers.Add(focus);
        return root;
    }

    private static ControlTemplate ChipTemplate()
    {
        var root = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        border.SetValue(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Surface2));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
        border.SetValue(Border.PaddingProperty, new Thickness(12, 0, 12, 0));
        border.SetValue(FrameworkElement.HeightProperty, 32.0);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        root.VisualTree = border;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Line), "Bd"));
        root.Triggers.Add(hover);
        return root;
    }

    /// <summary>Solid fill, white name, a white ring on focus (guide line 1697; button radius
    /// is half the height).</summary>
    internal static ControlTemplate PillTemplate()
    {
        var root = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        border.SetValue(Border.BackgroundProperty, BarStyle.Brush(BarStyle.Rose));
        // 22 is half the 44 height.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(22));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        root.VisualTree = border;

        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.White, "Bd"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
        root.Triggers.Add(focus);
        return root;
    }

    private static ControlTemplate SendTemplate()
    {
        var root = new ControlTemplate(typeof(Button));
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var disc = new FrameworkElementFactory(typeof(Ellipse)) { Name = "Disc" };
        disc.SetValue(FrameworkElement.WidthProperty, 36.0);
        disc.SetValue(FrameworkElement.HeightProperty, 36.0);
        disc.SetValue(Shape.FillProperty, BarStyle.Brush(BarStyle.Ink));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetValue(TextBlock.TextProperty, "\uE74A");            // Segoe MDL2 Assets (arrow)
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 15.0);
        glyph.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        glyph.SetValue(TextBlock.ForegroundProperty, BarStyle.Brush(BarStyle.Surface));
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(disc);
        grid.AppendChild(glyph);
        root.VisualTree = grid;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Shape.FillProperty, Brushes.White, "Disc"));
        root.Triggers.Add(hover);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(OpacityProperty, 0.8, "Disc"));
        root.Triggers.Add(pressed);
        return root;
    }

    private static ControlTemplate MicTemplate()
    {
        var root = new ControlTemplate(typeof(ToggleButton));
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var disc = new FrameworkElementFactory(typeof(Ellipse)) { Name = "Disc" };
        disc.SetValue(FrameworkElement.WidthProperty, 36.0);
        disc.SetValue(FrameworkElement.HeightProperty, 36.0);
        disc.SetValue(Shape.FillProperty, BarStyle.Brush(BarStyle.Surface2));
        var glyph = new FrameworkElementFactory(typeof(TextBlock)) { Name = "Glyph" };
        glyph.SetValue(TextBlock.TextProperty, "\uE720");            // Segoe MDL2 Assets (microphone)
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 15.0);
        glyph.SetValue(TextBlock.ForegroundProperty, BarStyle.Brush(BarStyle.Ink2));
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(disc);
        grid.AppendChild(glyph);
        root.VisualTree = grid;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Shape.FillProperty, BarStyle.Brush(BarStyle.Line), "Disc"));
        root.Triggers.Add(hover);
        var on = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Shape.FillProperty, BarStyle.Brush(BarStyle.Rose), "Disc"));
        on.Setters.Add(new Setter(TextBlock.TextProperty, "\uE71A", "Glyph"));   // stop sign while listening
        on.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White, "Glyph"));
        root.Triggers.Add(on);
        return root;
    }

    /// <summary>Small round close paints a ring on hover and a clearer X.</summary>
    internal static ControlTemplate CloseTemplate()
    {
        var root = new ControlTemplate(typeof(Button));
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var disc = new FrameworkElementFactory(typeof(Ellipse)) { Name = "Disc" };
        disc.SetValue(FrameworkElement.WidthProperty, 28.0);
        disc.SetValue(FrameworkElement.HeightProperty, 28.0);
        disc.SetValue(Shape.FillProperty, Brushes.Transparent);
        var glyph = new FrameworkElementFactory(typeof(TextBlock)) { Name = "Glyph" };
        glyph.SetValue(TextBlock.TextProperty, "\uE8BB");             // Segoe MDL2 cancel X
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 11.0);
        glyph.SetValue(TextBlock.ForegroundProperty, BarStyle.Brush(BarStyle.Mute));
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(disc);
        grid.AppendChild(glyph);
        root.VisualTree = grid;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Shape.FillProperty, BarStyle.Brush(BarStyle.Surface2), "Disc"));
        hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, BarStyle.Brush(BarStyle.Ink), "Glyph"));
        root.Triggers.Add(hover);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Shape.StrokeProperty, BarStyle.Brush(BarStyle.Rose), "Disc"));
        focus.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.5, "Disc"));
        focus.Setters.Add(new Setter(TextBlock.ForegroundProperty, BarStyle.Brush(BarStyle.Ink), "Glyph"));
        root.Triggers.Add(focus);
        return root;
    }

    // ---- Smoke (screenshot capture only): put the bar into a named state

    internal void SmokeState(string state)
    {
        _asked = "where do I turn off notifications for this site?";
        switch (state)
        {
            case "ask":
                _asked = ""; _phase = Phase.Ask; Render();
                break;
            case "looking":
                ShowLooking("Looking at Chrome");
                break;
            case "steps" or "hover" or "done":
            {
                ShowAnswer(new AdviceResponse
                {
                    Kind = "steps",
                    Answer = "Start with the prompt on this page, then Chrome's settings.",
                    Steps = new()
                    {
                        new() { Text = "Click Block on the prompt at the top of the page.", Target = "Block" },
                        new() { Text = "Open the menu and choose Settings.", Target = "Customize and control Google Chrome > Settings" },
                        new() { Text = "In Privacy and security, pick Site settings, then Notifications.", Target = "Site settings > Notifications" },
                    },
                }, _asked);
                // Steps 0 and 1 are ringed, which also makes step 0 active.
                MarkOnScreen(new HashSet<int> { 0, 1 });
                if (state == "hover") { _hovered = 1; SetActive(1); Render(); }
                // Marks every step done without ToggleDone, so no events fire and no fold follows.
                if (state == "done") { foreach (var s in _steps) s.Done = true; Render(); }
                break;
            }
            case "answer":
                ShowAnswer(new AdviceResponse
                {
                    Kind = "answer",
                    Answer = "The server knows who you are but won't let you in. Your session is signed in as the viewer role, and this page needs editor. Ask the workspace owner to change your role.",
                    DoNext = new() { "Who is the workspace owner?", "How do I switch accounts?" },
                }, "why does this say 403?");
                break;
            case "error":
                _asked = "where is export?";
                ShowError("This app hides its text.", "Wing can read one picture of the window instead.", "Try again", null);
                break;
            case "out-of-reads" or "out-of-reads-pending":
                _asked = "help me reply to this email";
                ShowJuice(new Juice("You’re out of reads.", "Top up and Wing answers this right away. Your monthly reads come back on December 1.", new JuiceOffer.Packs(true), state == "out-of-reads-pending" ? "reads_65" : null));
                break;
            case "out-of-asks":
                _asked = "help me reply to this email";
                ShowJuice(new Juice("That was your 15th ask.", "Wing Pro is unlimited talk and voice, plus 150 reads a month.", new JuiceOffer.Plan("pro"), null));
                break;
        }
    }
}
