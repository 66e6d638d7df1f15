/*
 * Provides the Framed helpers that build Wing's themed windows, text, buttons and footer rows, and
 * the first-run WelcomeWindow assembled from them. The helpers look up brushes and styles in
 * Application.Current.Resources, so they need a running WPF Application that defines keys such as
 * Ink, InkSoft, Accent and FlatButton. Each window gets a fixed width, a height that follows its
 * content, and is kept above other windows. WelcomeWindow shows a short guide and a startup
 * checkbox that calls back on every change. It also offers three buttons: two raise an event and
 * then close, and one only closes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace Wing.SettingsUI;

/// <summary>Shared styling: every window in Wing's own UI wears the settings ink.</summary>
internal static class Framed
{
    /// <summary>
    /// A resource of some other type makes the cast throw.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>A themed window with the house size, font and no resize chrome.</summary>
    public static Window Make(string title, double width)
    {
        // Width is fixed by the caller and height tracks the content, so dialogs grow with their
        // text and cannot be resized.
        Window w = new()
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromRgb(0x15, 0x16, 0x19)), // InkPanel
            Foreground = Res("Ink"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Topmost = true,
        };
        // Display mode uses GDI-compatible text metrics, which keeps small text crisp in these
        // dialogs.
        TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
        // Keep every Wing window out of a recording or share.
        w.SourceInitialized += (_, _) => ScreenShare.Track(w);
        return w;
    }

    /// <summary>
    /// Defaults give InkSoft at 13 with normal weight and an 8px bottom gap; text always wraps to
    /// the window width.
    /// </summary>
    public static TextBlock Text(string text, string brush = "InkSoft", double size = 13, FontWeight? weight = null, Thickness? margin = null) =>
        new()
        {
            Text = text,
            Foreground = Res(brush),
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0, 0, 0, 8),
        };

    /// <summary>House button (FlatButton from the settings dictionary); accent buttons wear the soft accent fill.</summary>
    public static Button Button(string label, bool accent = false)
    {
        // Every button carries an 8px left margin to space buttons in a Row; callers zero it on
        // the leftmost one.
        Button b = new()
        {
            Content = label,
            Style = (Style)Application.Current.Resources["FlatButton"],
            MinHeight = 36,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Local brushes override the FlatButton style's colours only for accent buttons.
        if (accent)
        {
            b.Background = Res("AccentSoft");
            b.Foreground = Res("Accent");
        }
        return b;
    }

    /// <summary>Buttons laid right for a dialog footer.</summary>
    public static StackPanel Row(params UIElement[] children)
    {
        StackPanel p = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Children are added in argument order, so the last argument sits rightmost.
        foreach (UIElement c in children) p.Children.Add(c);
        return p;
    }
}

/// <summary>First-run guide, with a Start with Windows checkbox.</summary>
public sealed class WelcomeWindow
{
    public Window Window { get; }

    public event Action? PasteRequested;
    public event Action? SettingsRequested;

    /// <summary>
    /// readKey is shown verbatim in step 3, startWithWindows sets the checkbox's starting state,
    /// and setStartup receives each later change.
    /// </summary>
    public WelcomeWindow(string readKey, bool startWithWindows, Action<bool> setStartup)
    {
        Window = Framed.Make("Welcome to Wing", 460);

        System.Windows.Controls.StackPanel panel = new() { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Framed.Text("Know what to say next", "Ink", 18, FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
        panel.Children.Add(Framed.Text("Wing reads the conversation in front of you and suggests a reply, right where you type.", "InkSoft", 13, null, new Thickness(0, 0, 0, 14)));

        panel.Children.Add(Framed.Text("Try it now", "Ink", 13, FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
        panel.Children.Add(Framed.Text("1.  Open a chat: WhatsApp, Telegram, Messenger, or a dating site in your browser.", "InkSoft"));
        panel.Children.Add(Framed.Text("2.  Click into the conversation so the messages are on screen.", "InkSoft"));
        panel.Children.Add(Framed.Text($"3.  Tap Ctrl twice, or press {readKey}. Pick a reply with 1 to 5, or press Tab to put Wing's pick in the box.", "InkSoft"));
        panel.Children.Add(Framed.Text("Tap Ctrl twice anywhere to ask about your screen: what's wrong, where to fix it. Hold the second tap and just say it.", "InkMuted", 12, null, new Thickness(0, 2, 0, 8)));
        panel.Children.Add(Framed.Text("Wing lives in the orb on your screen and in the tray by the clock (open the ^ arrow if you don't see it).", "InkMuted", 12, null, new Thickness(0, 6, 0, 10)));

        CheckBox startup = new()
        {
            Content = "Start Wing when I sign in to Windows",
            IsChecked = startWithWindows,
            Foreground = Framed.Res("Ink"),
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Handlers are attached after IsChecked is set in the initializer, so the starting state
        // does not call setStartup; only user changes do.
        startup.Checked += (_, _) => setStartup(true);
        startup.Unchecked += (_, _) => setStartup(false);
        panel.Children.Add(startup);

        // Whichever way in: an app window to read, paste a chat, or settings to adjust.
        Button paste = Framed.Button("Paste a chat instead");
        // First button in the row, so its left spacing is removed.
        paste.Margin = new Thickness(0);
        // The event is raised before Close, so its handlers can open their own window while this
        // one is still up.
        paste.Click += (_, _) => { PasteRequested?.Invoke(); Window.Close(); };
        Button settingsBtn = Framed.Button("Settings");
        settingsBtn.Click += (_, _) => { SettingsRequested?.Invoke(); Window.Close(); };
        Button done = Framed.Button("Got it", accent: true);
        // Being both default and cancel, Enter and Escape each close the window without raising
        // either event.
        done.IsDefault = true;
        done.IsCancel = true;
        done.Click += (_, _) => Window.Close();
        panel.Children.Add(Framed.Row(paste, settingsBtn, done));
        Window.Content = panel;
        // Focusing on Loaded puts the keyboard on Got it as soon as the window shows.
        Window.Loaded += (_, _) => done.Focus();
    }
}
