using System.Diagnostics;
using Avalonia;
using Tmds.DBus;
using Wing.Ambient;
using Wing.Platform;
using Wing.Pocket;

namespace Wing.Reader;

/// <summary>The AT-SPI role numbers the reader tells apart.</summary>
public static class AtSpiRole
{
    public const uint Calendar = 5, CheckBox = 7, ComboBox = 11, Image = 27,
        Label = 29, ListItem = 32, Menu = 33, MenuBar = 34, MenuItem = 35, PageTab = 37, PasswordText = 40,
        PopupMenu = 41, ProgressBar = 42, PushButton = 43, RadioButton = 44, ScrollBar = 48, Separator = 50,
        Slider = 51, SpinButton = 52, StatusBar = 54, TableCell = 56, Text = 61, ToggleButton = 62,
        ToolBar = 63, ToolTip = 64, Heading = 83, Link = 88,
        DocumentWeb = 95, TitleBar = 104, Static = 116;
}

/// <summary>
/// Reads the window in front over AT-SPI, the desktop's accessibility bus: which app it is, its
/// text with where each piece sits, the box the user types in, and what is selected. Writes into
/// that box too.
/// </summary>
public static class AtSpiReader
{
    const uint ScreenCoords = 0;
    const int StateActive = 1, StateEditable = 7, StateFocused = 12, StateMultiLine = 17, StateShowing = 25;
    const string TextInterface = "org.a11y.atspi.Text";

    static string? _address;

    /// <summary>
    /// A connection of its own to the accessibility bus, reached through the session bus; the
    /// caller disposes it. Accessibility is switched on first, since toolkits publish their trees
    /// only once something asks.
    /// </summary>
    static async Task<Connection> BusAsync()
    {
        if (_address is null)
        {
            using var session = new Connection(Address.Session);
            await session.ConnectAsync();
            await session.CreateProxy<IA11yStatus>("org.a11y.Bus", "/org/a11y/bus").SetAsync("IsEnabled", true);
            _address = await session.CreateProxy<IA11yBus>("org.a11y.Bus", "/org/a11y/bus").GetAddressAsync();
        }
        var bus = new Connection(_address);
        await bus.ConnectAsync();
        return bus;
    }

    static T Proxy<T>(Connection bus, string name, ObjectPath path) where T : IDBusObject =>
        bus.CreateProxy<T>(name, path);

    /// <summary>
    /// The active frame on the accessibility bus, never one of Wing's own, or null when none is
    /// active or the bus can't be reached.
    /// </summary>
    public static async Task<AppWindow?> FrontAsync()
    {
        try
        {
            using var bus = await BusAsync().WaitAsync(TimeSpan.FromSeconds(3));
            var daemon = Proxy<IBusDaemon>(bus, "org.freedesktop.DBus", "/org/freedesktop/DBus");
            var root = Proxy<IAccessible>(bus, "org.a11y.atspi.Registry", "/org/a11y/atspi/accessible/root");
            foreach (var (name, path) in await root.GetChildrenAsync().WaitAsync(TimeSpan.FromSeconds(3)))
            {
                try
                {
                    // An app that hangs is passed over, not waited for.
                    if (await ActiveAsync(bus, daemon, name, path).WaitAsync(TimeSpan.FromSeconds(2)) is { } front) return front;
                }
                catch (Exception e) when (e is DBusException or TimeoutException) { /* an app that went away or hangs */ }
            }
        }
        catch (Exception e) { Log.Write("front window: " + e.GetType().Name); }
        return null;
    }

    /// <summary>An app's active window, unless the app is Wing.</summary>
    static async Task<AppWindow?> ActiveAsync(Connection bus, IBusDaemon daemon, string name, ObjectPath path)
    {
        var pid = (int)await daemon.GetConnectionUnixProcessIDAsync(name);
        if (IsWing(pid)) return null;
        var app = Proxy<IAccessible>(bus, name, path);
        foreach (var (wname, wpath) in await app.GetChildrenAsync())
        {
            var window = Proxy<IAccessible>(bus, wname, wpath);
            if (Has(await window.GetStateAsync(), StateActive))
                return Identify(wname, wpath, pid, await NameAsync(app), await NameAsync(window));
        }
        return null;
    }

    /// <summary>
    /// Whether a process is Wing: this one, another started from the same program, or one the
    /// .NET host runs from this assembly.
    /// </summary>
    static bool IsWing(int pid)
    {
        if (pid == Environment.ProcessId) return true;
        try
        {
            var exe = new FileInfo($"/proc/{pid}/exe").LinkTarget;
            if (exe == Environment.ProcessPath && Path.GetFileName(exe) != "dotnet") return true;
            return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Contains(typeof(AtSpiReader).Assembly.Location);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>The processes of every app on the accessibility bus: the ones Wing can read.</summary>
    public static async Task<HashSet<int>> AppPidsAsync()
    {
        var pids = new HashSet<int>();
        try
        {
            using var bus = await BusAsync();
            var daemon = Proxy<IBusDaemon>(bus, "org.freedesktop.DBus", "/org/freedesktop/DBus");
            var root = Proxy<IAccessible>(bus, "org.a11y.atspi.Registry", "/org/a11y/atspi/accessible/root");
            foreach (var (name, _) in await root.GetChildrenAsync())
            {
                try { pids.Add((int)await daemon.GetConnectionUnixProcessIDAsync(name)); }
                catch (DBusException) { }
            }
        }
        catch (Exception e) { Log.Write("apps: " + e.GetType().Name); }
        return pids;
    }

    /// <summary>
    /// The app behind a window from its process: the executable from <c>/proc/PID/exe</c>, or for
    /// a sandboxed app the id its cgroup names.
    /// </summary>
    internal static AppWindow Identify(string bus, ObjectPath path, int pid, string appName, string title)
    {
        var exe = "";
        var cgroup = "";
        try { exe = Path.GetFileName(new FileInfo($"/proc/{pid}/exe").LinkTarget ?? ""); } catch { }
        try { cgroup = File.ReadAllText($"/proc/{pid}/cgroup"); } catch { }
        var names = new List<string> { exe };
        var process = exe;
        var id = Flatpak.AppId(cgroup);
        if (id is not null || exe == "bwrap")
        {
            if (id is not null) names.Add(id);
            process = Flatpak.Process(id, appName) ?? Privacy.UnknownFlatpak;
        }
        var key = Privacy.ProcessKey(process, appName);
        return new AppWindow(bus, path, new ForegroundApp(0, pid, key, title), appName, names);
    }

    /// <summary>
    /// Walks the window's tree within ScreenPieces' bounds and turns what it holds into a read.
    /// A private window is not walked at all.
    /// </summary>
    public static async Task<Read> ReadAsync(AppWindow window)
    {
        var title = window.App.Title;
        if (window.IsPrivate)
            return new Read(new ScreenCapture("", null), new ComposeBox(null, default, ""), "", []);

        using var bus = await BusAsync();
        var walk = new Walk(bus);
        Rect frame = default;
        try { frame = await walk.ExtentsAsync(window.Bus, window.Path); } catch (DBusException) { }
        // The walk stops itself at its budget; an app that stops answering mid-walk is not waited for.
        await walk.VisitAsync(window.Bus, window.Path, 0, 0, false).WaitAsync(ScreenPieces.Budget * 4);

        var composeRect = walk.Compose?.Frame ?? default;
        // The box's own words are the draft, not part of the conversation.
        var items = walk.Runs.Where(r => !ReferenceEquals(r, walk.ComposeRun))
            .Select(r => new TextItem { Text = ChatText.NormaliseChatLine(r.Text), Frame = r.Frame })
            .Where(i => i.Text.Length > 0).ToList();
        items = ChatText.ConversationPane(items, frame, composeRect);
        var who = ChatText.ConversationName(items, title);
        var header = items.OrderBy(i => i.Frame.Top).FirstOrDefault();
        items = ChatText.LabelBySide(items, title, composeRect);
        // The header that names who it is with becomes the "Chat:" line, not a message from them.
        if (walk.Compose is not null && header.Text is { } named && named == who)
            items.RemoveAll(i => i.Frame == header.Frame);
        var text = ChatText.Assemble(items);
        // A window with a box to type in is read as a conversation, named for who it is with.
        if (walk.Compose is not null && who is { Length: > 0 })
            text = "Chat: " + who + "\n" + text;
        Log.LastRead(window.AppName, text);

        var capture = new ScreenCapture(text, walk.Url);
        var pieces = ScreenPieces.Assemble(walk.Runs, title);
        return new Read(capture, walk.Compose ?? new ComposeBox(null, default, ""), walk.Selection, pieces);
    }

    /// <summary>Puts the text into the compose box in place of what it holds. False where the box refuses.</summary>
    public static async Task<bool> WriteAsync(ComposeBox box, string text)
    {
        if (box.Element is not { } at) return false;
        try
        {
            using var bus = await BusAsync();
            return await Proxy<IEditableText>(bus, at.Bus, at.Path).SetTextContentsAsync(text);
        }
        catch (DBusException e)
        {
            Log.Write("write: " + e.ErrorName);
            return false;
        }
    }

    static bool Has(uint[] states, int bit) => states.Length > bit / 32 && (states[bit / 32] & (1u << (bit % 32))) != 0;

    static async Task<string> NameAsync(IAccessible a)
    {
        try { return (await a.GetAsync("Name")) as string ?? ""; }
        catch (DBusException) { return ""; }
    }

    /// <summary>One walk of a window: its runs of text, the focused box, the selection and the page address.</summary>
    sealed class Walk(Connection bus)
    {
        readonly Stopwatch _started = Stopwatch.StartNew();
        int _visited;
        int _nextBlock;
        bool? _focused;

        public List<ScreenPieces.Run> Runs { get; } = new();
        public ComposeBox? Compose { get; private set; }
        public ScreenPieces.Run? ComposeRun { get; private set; }
        public string Selection { get; private set; } = "";
        public string? Url { get; private set; }

        // The walk gets twice the UIA walk's time: every question here is a bus round trip.
        bool Spent => _visited >= ScreenPieces.MaxNodes || _started.Elapsed > ScreenPieces.Budget * 2;

        public async Task<Rect> ExtentsAsync(string name, ObjectPath path)
        {
            var (x, y, w, h) = await Proxy<IComponent>(bus, name, path).GetExtentsAsync(ScreenCoords);
            return new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
        }

        public async Task VisitAsync(string name, ObjectPath path, int depth, int block, bool inLink)
        {
            if (depth > ScreenPieces.MaxDepth || Spent) return;
            _visited++;
            var node = Proxy<IAccessible>(bus, name, path);
            uint role;
            uint[] states;
            string[] interfaces;
            try
            {
                role = await node.GetRoleAsync();
                states = await node.GetStateAsync();
                // Below the window, what isn't on screen goes with all it holds.
                if (depth > 0 && !Has(states, StateShowing)) return;
                // A password is never read, not even its length.
                if (role == AtSpiRole.PasswordText || ScreenPieces.Skip.Contains(role)) return;
                interfaces = await node.GetInterfacesAsync();
            }
            catch (DBusException) { return; }

            if (role == AtSpiRole.DocumentWeb && Url is null) Url = await AddressAsync(name, path);

            var text = "";
            Rect frame = default;
            try
            {
                frame = await ExtentsAsync(name, path);
                text = interfaces.Contains(TextInterface)
                    ? (await Proxy<IText>(bus, name, path).GetTextAsync(0, -1)).Replace("\uFFFC", "")
                    : "";
                if (text.Length == 0 && role is AtSpiRole.Link or AtSpiRole.ListItem or AtSpiRole.Heading or AtSpiRole.TableCell)
                    text = await NameAsync(node);
            }
            catch (DBusException) { }

            var editable = Has(states, StateEditable);
            // Text in a box of its own that holds several lines is one drafting area.
            var area = editable || (role == AtSpiRole.Text && Has(states, StateMultiLine));
            var b = ScreenPieces.Inline.Contains(role) ? block : ++_nextBlock;
            ScreenPieces.Run? run = null;
            // A single-line input box (editable, under 48 high) is left out; a drafting area is one run of its own.
            if (!string.IsNullOrWhiteSpace(text) && !frame.IsEmpty && !(editable && frame.Height < 48))
                Runs.Add(run = new ScreenPieces.Run(text, frame, area ? ++_nextBlock : b, inLink || role == AtSpiRole.Link, area));

            // The focused box is the one typed in. A window that has lost focus to Wing's own
            // keeps no focus state, so its lowest box stands in for it.
            var focused = Has(states, StateFocused);
            if (editable && _focused is null && (focused || frame.Top >= (Compose?.Frame.Top ?? double.MinValue)))
            {
                if (focused) _focused = true;
                Compose = new ComposeBox((name, path), frame, text);
                ComposeRun = run;
            }
            if (Selection.Length == 0 && text.Length > 0) Selection = await SelectedAsync(name, path, text);

            // A drafting area is read once, whole; its lines are not read again from below.
            if (area) return;
            (string, ObjectPath)[] children;
            try { children = await node.GetChildrenAsync(); }
            catch (DBusException) { return; }
            foreach (var (childName, childPath) in children)
            {
                await VisitAsync(childName, childPath, depth + 1, b, inLink || role == AtSpiRole.Link);
                if (Spent) return;
            }
        }

        async Task<string> SelectedAsync(string name, ObjectPath path, string text)
        {
            try
            {
                var t = Proxy<IText>(bus, name, path);
                if (await t.GetNSelectionsAsync() < 1) return "";
                var (start, end) = await t.GetSelectionAsync(0);
                return start >= 0 && end > start && end <= text.Length ? text[start..end] : "";
            }
            catch (DBusException) { return ""; }
        }

        async Task<string?> AddressAsync(string name, ObjectPath path)
        {
            var document = Proxy<IDocument>(bus, name, path);
            foreach (var attribute in new[] { "DocURL", "URI" })
            {
                try
                {
                    if (await document.GetAttributeValueAsync(attribute) is { Length: > 0 } url) return url;
                }
                catch (DBusException) { }
            }
            return null;
        }
    }
}
