/*
 * Builds a fixed-width account and settings window whose controls hand every change straight to an
 * IAccountActions implementation. The constructor lays out the fixed part once: the switches, the
 * watched-app checkboxes, the data row, the shortcut line and the version. Update refills the
 * notice, the shortcut text and the account area from an AccountState each time it is called.
 * Initial values are read from Settings.Shared and the autostart argument, and this class never
 * writes them back. Center runs on open and on every size change, capping MaxHeight so the scroll
 * viewer takes over on short screens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Wing.UI;

/// Everything Wing remembers of you in one place: who the account is, where
/// the plan stands, how far the watching goes, and what happens to your data.
public sealed class AccountWindow : Window
{
    private readonly IAccountActions _actions;
    private readonly StackPanel _account = new() { Spacing = 10 };
    private readonly TextBlock _notice = Look.Text("", 13, Look.Ink, FontWeight.SemiBold);
    private readonly TextBlock _shortcut = Look.Text("", 13, Look.Ink2);

    public AccountWindow(IAccountActions actions, bool autostart)
    {
        // Builds a row with the text in the stretching column and the toggle in the Auto column on
        // the right. The change handler is attached after IsChecked is set in the initializer, so
        // building the row never calls set. A null IsChecked is reported as false.
        Control Switch(string title, string detail, bool on, Action<bool> set)
        {
            var toggle = new ToggleSwitch
            {
                IsChecked = on,
                OnContent = "",
                OffContent = "",
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Top,
            };
            toggle.IsCheckedChanged += (_, _) => set(toggle.IsChecked ?? false);
            var text = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    Look.Text(title, 14, Look.Ink),
                    Look.Text(detail, 12.5, Look.Mute),
                },
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            Grid.SetColumn(toggle, 1);
            row.Children.Add(text);
            row.Children.Add(toggle);
            return row;
        }
        Control Section(string title)
        {
            var heading = Look.Text(title, 12, Look.Mute, FontWeight.SemiBold);
            heading.Margin = new Thickness(0, 10, 0, 0);
            return heading;
        }
        // The group string goes unchanged to SetWatch, so it must match the name used when reading
        // the initial state; "*" is the group for every other app.
        CheckBox Check(string label, bool on, string group)
        {
            var box = new CheckBox
            {
                Content = Look.Text(label, 13, Look.Ink2),
                IsChecked = on,
                MinHeight = 26,
            };
            // As in Switch, a null check state is sent as false, and the initial IsChecked raises
            // no call because the handler is added afterwards.
            box.IsCheckedChanged += (_, _) => actions.SetWatch(group, box.IsChecked ?? false);
            return box;
        }

        // The local functions above capture the actions parameter, not this field, so they work
        // even though the field is assigned after they are declared.
        _actions = actions;
        Title = "Wing";
        Width = 440;
        // The height follows the measured content, which is why Center reads Bounds.Height rather
        // than a fixed figure.
        SizeToContent = SizeToContent.Height;   // measured layout, not an estimate
        CanResize = false;
        Background = Look.Brush(Look.Surface);
        Icon = new WindowIcon(Look.Asset("orb-256.png"));
        Opened += (_, _) => Center();
        // Repositioning on every size change keeps the window centred after content changes, such
        // as Update adding rows or the watched list appearing.
        SizeChanged += (_, _) => Center();
        var s = Settings.Shared;
        var version = typeof(AccountWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        _notice.IsVisible = false;

        var watched = new StackPanel { Margin = new Thickness(4, -6, 0, 0) };
        watched.IsVisible = s.AmbientOn;
        watched.Children.Add(Check("Chat apps (Telegram, Signal, Slack, Discord, WhatsApp)", Wing.Ambient.LinuxAmbient.On(s, "chat-apps"), "chat-apps"));
        watched.Children.Add(Check("Chat sites in your browser", Wing.Ambient.LinuxAmbient.On(s, "chat-sites"), "chat-sites"));
        watched.Children.Add(Check("Every other app too", s.AmbientAllApps, "*"));

        var account = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 12,
            Children =
            {
                Look.Text("Your account", 22, Look.Ink, font: Look.Serif),
                _notice,
                _account,
                Section("Wing on this computer"),
                Switch("Show the orb", "Click it for replies to the chat in front.", s.BubbleOn, actions.SetOrb),
                Switch("Suggest as I chat", "When someone writes, the orb lights up with replies.", s.AmbientOn, on =>
                {
                    // Visibility is changed here before the value is forwarded, so the list
                    // follows the switch whatever SetAmbient does.
                    watched.IsVisible = on;
                    actions.SetAmbient(on);
                }),
                watched,
                Switch("Start when you log in", "Wing waits in the top bar.", autostart, actions.SetAutostart),
                Switch("Remember what I was just doing", "The last half hour of chats Wing read stays on this computer.", s.TrailOn, actions.SetTrail),
                Wing.Voice.ReadAloud.Available
                    ? Switch("Read answers aloud", "In the system voice.", s.ReadAloud, actions.SetReadAloud)
                    : new Panel(),
                Section("Your data"),
                DataRow(),
                Section("Shortcut"),
                _shortcut,
                Look.Text("Terminals, code editors and password managers are never read.", 12.5, Look.Mute),
                Look.Text("Wing " + version, 11.5, Look.Mute),
            },
        };
        // The ScrollViewer lets the content scroll once Center has capped MaxHeight below the
        // content height.
        Content = new ScrollViewer { Content = account };
    }

    /// <summary>
    /// One holder swaps between two states. Idle shows Export and Delete everything, and Confirm
    /// shows the warning with the red delete button and Keep it. Each state clears the holder
    /// first, so only one set of buttons exists at a time.
    /// </summary>
    private Control DataRow()
    {
        var holder = new StackPanel { Spacing = 8 };
        void Idle()
        {
            holder.Children.Clear();
            holder.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Look.Button("Export", false, _actions.ExportData),
                    Look.Button("Delete everything", false, Confirm),
                },
            });
        }
        void Confirm()
        {
            // Idle runs before DeleteData, so the row is back to its first state before the delete
            // is carried out.
            var deleteButton = Look.Button("Delete it all", false, () => { Idle(); _actions.DeleteData(); });
            deleteButton.Background = Look.Brush(Look.Rose);   // the delete is red
            deleteButton.Foreground = Look.Brush(Colors.White);
            holder.Children.Clear();
            holder.Children.Add(Look.Text("Wing erases your profile, the people it remembers and their notes. This can't be undone.",
                13, Look.Ink));
            holder.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { deleteButton, Look.Button("Keep it", false, Idle) },
            });
        }
        Idle();
        return holder;
    }

    /// Centres the window on its screen. On a small screen the window caps its
    /// own height (MaxHeight) so it scrolls instead of losing the footer.
    private void Center()
    {
        // Falls back from the window's own screen to the primary one, then to any screen; with
        // none the window is left where it is.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen == null) return;
        var area = screen.WorkingArea;
        double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
        // WorkingArea is in physical pixels, so dividing by scale gives DIPs. At 1080 px and scale
        // 2 the cap is 540 − 90 = 450, and a 400 px area at scale 1 gives 310, raised to the floor
        // of 360.
        MaxHeight = Math.Max(360, area.Height / scale - 90);
        int h = (int)(Math.Min(Bounds.Height, MaxHeight) * scale);
        // Centres horizontally; vertically keeps at least 40 DIP from the top. With a 1080 px area
        // and h = 800, y is offset 140; with h = 1050 it is 15, raised to 40.
        Position = new PixelPoint(area.X + (area.Width - (int)(Width * scale)) / 2,
            area.Y + Math.Max((int)(40 * scale), (area.Height - h) / 2));
    }

    /// Shows what is known of the account and the shortcut, refilled each time
    /// a new state arrives.
    public void Update(AccountState state)
    {
        _notice.Text = state.Notice ?? "";
        _notice.IsVisible = !string.IsNullOrEmpty(state.Notice);

        // Arms are tried in order, so Active wins whatever ShortcutSet says, and NextLogin without
        // a set shortcut falls through to the instructions.
        _shortcut.Text = Platform.Desktop.Ctrl switch
        {
            Platform.CtrlState.Active                          => "Tap Ctrl twice to open Wing over any window.",
            Platform.CtrlState.NextLogin when state.ShortcutSet => "Ctrl+Alt+Space opens Wing. Log out and back in once to tap Ctrl twice instead.",
            _ when state.ShortcutSet                           => "Ctrl+Alt+Space opens Wing over any window.",
            _                                                  => "Add a keyboard shortcut in your system settings that runs: " + Environment.ProcessPath + " --bar",
        };

        // Everything here is rebuilt on each call, so a half-typed email in the old text box is
        // discarded.
        _account.Children.Clear();
        if (state.Update is { } update)
        {
            _account.Children.Add(Look.Button("Update to Wing " + update, true, _actions.GetUpdate));
        }
        _account.Children.Add(Look.Text(state.Plan, 14, Look.Ink2));
        if (state.IsAccount)
        {
            _account.Children.Add(Look.Text(
                string.IsNullOrEmpty(state.Email) ? "Signed in" : "Signed in as " + state.Email, 13, Look.Mute));
            _account.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Look.Button(state.Paid ? "Manage plan" : "See plans", !state.Paid, _actions.SeePlans),
                    Look.Button("Sign out", false, _actions.SignOut),
                },
            });
        }
        else
        {
            _account.Children.Add(Look.Button("Continue with Google", true, _actions.SignInGoogle));
            var email = new TextBox { PlaceholderText = "you@example.com", FontSize = 14, MinHeight = 36, CornerRadius = new CornerRadius(9) };
            var emailButton = Look.Button("Email me a link", false, () =>
            {
                // Blank or whitespace-only input is ignored; otherwise the address is sent
                // trimmed.
                if (!string.IsNullOrWhiteSpace(email.Text)) _actions.SignInEmail(email.Text.Trim());
            });
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            Grid.SetColumn(emailButton, 1);
            row.Children.Add(email);
            row.Children.Add(emailButton);
            _account.Children.Add(row);
            _account.Children.Add(Look.Button("See plans", false, _actions.SeePlans));
        }
    }
}
