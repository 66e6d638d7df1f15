/*
 * Puts a system tray icon with a context menu on screen and turns each menu choice into an event
 * for the rest of the app to handle. A left-click on the icon raises ReadScreen, the same event as
 * the first menu item. Callers push state back in through Refresh, SetPocket, SetReadShortcut,
 * SetStatus and ShowUpdate, which change check marks, labels, visibility and hover text. The icon
 * is a 32px copy of a packed PNG, with the system application icon used if loading fails. Dispose
 * hides the icon and releases the menu, the NotifyIcon and the scaled orb icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Resources;
using Wing.Input;
using Drawing = System.Drawing;
using Control = System.Windows.Forms.Control;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using Uri = System.Uri;

namespace Wing.Tray;

/// <summary>Tray icon (system-tray overflow on Windows 11) with a basic menu.</summary>
public sealed class TrayController : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _ambient;
    private readonly ToolStripMenuItem _bubble;
    /// <summary>
    /// Hidden until ShowUpdate is called; the two pocket items below start hidden and are shown by
    /// SetPocket.
    /// </summary>
    private readonly ToolStripMenuItem _update;
    private readonly ToolStripMenuItem _pocketPaste;
    private readonly ToolStripMenuItem _pocketEmpty;
    private readonly ToolStripMenuItem _read;
    /// <summary>
    /// Set only when the PNG loads; the fallback system icon is never stored here, so Dispose never
    /// touches it.
    /// </summary>
    private Drawing.Icon? _orbIcon;

    public event Action? ReadScreen;
    public event Action<bool>? AmbientToggled;
    public event Action<bool>? BubbleToggled;
    public event Action? TalkToWing;
    public event Action? AskScreen;
    public event Action? OpenSettings;
    public event Action? ManagePlan;
    public event Action? UpdateWing;
    public event Action? CheckUpdates;
    public event Action? PasteChat;
    public event Action? Quit;
    public event Action? PocketKeep;
    public event Action? PocketPick;
    public event Action? PocketPaste;
    public event Action? PocketEmpty;

    public TrayController()
    {
        var menu = new ContextMenuStrip();
        // ShortcutKeyDisplayString only shows text beside the item; it registers no key.
        var read = new ToolStripMenuItem("Read what's in front of me")
        {
            ShortcutKeyDisplayString = HotKey.ReadLabel,
        };
        _read = read;
        read.Click += (_, _) => ReadScreen?.Invoke();
        var paste = new ToolStripMenuItem("Paste a chat…");
        paste.Click += (_, _) => PasteChat?.Invoke();

        // CheckedChanged fires for a user click and for Refresh alike, so AmbientToggled is also
        // raised when the app itself flips the item.
        _ambient = new ToolStripMenuItem("Suggest as I chat") { CheckOnClick = true, Checked = Settings.Shared.AmbientOn };
        _ambient.CheckedChanged += (_, _) => AmbientToggled?.Invoke(_ambient.Checked);

        _bubble = new ToolStripMenuItem("Show the orb") { CheckOnClick = true, Checked = Settings.Shared.BubbleOn };
        _bubble.CheckedChanged += (_, _) => BubbleToggled?.Invoke(_bubble.Checked);

        var talk = new ToolStripMenuItem("Talk to Wing");
        talk.Click += (_, _) => TalkToWing?.Invoke();
        var ask = new ToolStripMenuItem("Ask about this screen…")
        {
            ShortcutKeyDisplayString = "Alt+Shift+Space",
        };
        ask.Click += (_, _) => AskScreen?.Invoke();
        var settings = new ToolStripMenuItem("Settings…");
        settings.Click += (_, _) => OpenSettings?.Invoke();
        var plan = new ToolStripMenuItem("Manage plan…");
        plan.Click += (_, _) => ManagePlan?.Invoke();
        _update = new ToolStripMenuItem("Update Wing…") { Visible = false };
        _update.Click += (_, _) => UpdateWing?.Invoke();
        var checkUpdates = new ToolStripMenuItem("Check for updates…");
        checkUpdates.Click += (_, _) => CheckUpdates?.Invoke();
        var quit = new ToolStripMenuItem("Quit Wing");
        quit.Click += (_, _) => Quit?.Invoke();

        var pickCopy = new ToolStripMenuItem("Pick what to copy from this screen…");
        pickCopy.Click += (_, _) => PocketPick?.Invoke();
        var copyMine = new ToolStripMenuItem("Copy what I highlighted")
        {
            ShortcutKeyDisplayString = "Ctrl+Shift+C",
        };
        copyMine.Click += (_, _) => PocketKeep?.Invoke();
        _pocketPaste = new ToolStripMenuItem("Paste the next copied piece")
        {
            ShortcutKeyDisplayString = "Ctrl+Shift+V",
            Visible = false,
        };
        _pocketPaste.Click += (_, _) => PocketPaste?.Invoke();
        _pocketEmpty = new ToolStripMenuItem("Clear what I copied") { Visible = false };
        _pocketEmpty.Click += (_, _) => PocketEmpty?.Invoke();

        menu.Items.Add(read);
        menu.Items.Add(paste);
        menu.Items.Add(_ambient);
        menu.Items.Add(_bubble);
        menu.Items.Add(talk);
        menu.Items.Add(ask);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(pickCopy);
        menu.Items.Add(copyMine);
        menu.Items.Add(_pocketPaste);
        menu.Items.Add(_pocketEmpty);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(plan);
        menu.Items.Add(settings);
        menu.Items.Add(_update);
        menu.Items.Add(checkUpdates);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(quit);

        // Visible is true here, so the icon appears as soon as the controller is built.
        _icon = new NotifyIcon
        {
            Text = "Wing",
            Icon = LoadOrbIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button reads the screen; right-click opens the ContextMenuStrip.
            if (e.Button == System.Windows.Forms.MouseButtons.Left) ReadScreen?.Invoke();
        };
    }

    /// <summary>Ambient and orb flip from the bubble and from settings; the menu follows.</summary>
    public void Refresh(bool ambientOn, bool bubbleOn)
    {
        // Assigning only on a difference avoids firing CheckedChanged, and so AmbientToggled or
        // BubbleToggled, when the menu already matches.
        if (_ambient.Checked != ambientOn) _ambient.Checked = ambientOn;
        if (_bubble.Checked != bubbleOn) _bubble.Checked = bubbleOn;
    }

    public void SetPocket(int count)
    {
        // Example: count 3 gives "Paste the next of 3 in the pocket" and shows both pocket items;
        // 0 or a negative count restores the plain label and hides both.
        _pocketPaste.Text = count > 0 ? $"Paste the next of {count} in the pocket" : "Paste the next copied piece";
        _pocketPaste.Visible = count > 0;
        _pocketEmpty.Visible = count > 0;
    }

    /// <summary>Keeps the Read item's shortcut label in sync when the user changes it.</summary>
    public void SetReadShortcut(string label) => _read.ShortcutKeyDisplayString = label;

    /// <summary>The tray item's hover text is capped at 63 characters by Windows.</summary>
    public void SetStatus(string text) => _icon.Text = text.Length > 63 ? text[..63] : text;

    /// <summary>Surfaces the update entry once the check finds a newer release.</summary>
    public void ShowUpdate(string version)
    {
        // Once shown the item stays visible; a later call only renames it.
        _update.Text = $"Update Wing to {version}…";
        _update.Visible = true;
    }

    /// <summary>
    /// Balloon titled Wing with no icon; 3000 is the timeout in milliseconds passed with it.
    /// </summary>
    public void Notify(string text) => _icon.ShowBalloonTip(3000, "Wing", text, System.Windows.Forms.ToolTipIcon.None);

    /// <summary>The app's own 32px orb.</summary>
    private Drawing.Icon LoadOrbIcon()
    {
        try
        {
            // A null result skips to the fallback, and any exception is logged and also falls
            // back.
            StreamResourceInfo? info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/orb-256.png"));
            if (info is not null)
            {
                using var stream = info.Stream;
                using Drawing.Bitmap full = new(stream);
                using Drawing.Bitmap small = new(full, new Drawing.Size(32, 32));
                nint hIcon = small.GetHicon();
                // Icon.FromHandle does not own the handle, so the clone takes its own copy and the
                // HICON from GetHicon can be destroyed right after.
                _orbIcon = (Drawing.Icon)Drawing.Icon.FromHandle(hIcon).Clone();
                DestroyIcon(hIcon); // GDI handle; we keep a clone.
                return _orbIcon;
            }
        }
        catch (Exception e)
        {
            // Only the message is logged; execution continues to the fallback icon.
            Log.Write("tray icon: " + e.Message);
        }
        return Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the tray at once, before the objects are released.
        _icon.Visible = false;
        // The NotifyIcon leaves its menu alone; the menu takes its items with it.
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        // Null when the fallback icon was used.
        _orbIcon?.Dispose();
    }

    /// <summary>
    /// Frees the HICON created by Bitmap.GetHicon, which is not released automatically.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);
}
