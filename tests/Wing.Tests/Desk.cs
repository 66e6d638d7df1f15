using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Wing.Reader;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Wing.Tests.TestApp))]
// One App and one dispatcher for the whole run, as the program has, so the Coordinator's timers keep going.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wing.Tests;

/// <summary>Wing's own App on Avalonia's headless platform: the windows are real, the screen isn't.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => Smoke.Headless();
}

/// <summary>
/// A GTK window on the test display, from tests/apps/chat.py: a title, lines from each side and
/// an entry. A line written to it later joins the conversation.
/// </summary>
public sealed class ChatWindow : IDisposable
{
    readonly Process _process;
    public AppWindow Window { get; private set; } = null!;

    ChatWindow(Process process) => _process = process;

    public static string Apps => Path.Combine(Root, "tests", "apps");

    public static string Root
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "tests", "apps", "chat.py"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    public static Task<ChatWindow> OpenAsync(string title, params string[] lines) =>
        StartAsync(title, "/usr/bin/python3", [Path.Combine(Apps, "chat.py"), title, .. lines]);

    /// <summary>Starts a program and waits until its window is the one in front.</summary>
    public static async Task<ChatWindow> StartAsync(string title, string file, string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardInput = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        var chat = new ChatWindow(Process.Start(info)!);
        chat.Window = await FrontAsync(title);
        return chat;
    }

    public static async Task<AppWindow> FrontAsync(string title)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await AtSpiReader.FrontAsync() is { } w && w.App.Title == title) return w;
            await Task.Delay(150);
        }
        throw new TimeoutException("no window in front titled " + title);
    }

    public void Say(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { return; }
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}

/// <summary>The built program, run the way a user runs it.</summary>
public static class WingProcess
{
    static ProcessStartInfo Info(string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "wing.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return info;
    }

    public static Process Start(params string[] args) => Process.Start(Info(args))!;

    public static (int Code, string Out) Run(params string[] args)
    {
        using var p = Start(args);
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException("wing " + string.Join(' ', args)); }
        return (p.ExitCode, output.Result);
    }
}

/// <summary>The Wing server stand-in that tests/run started, for the calls only a test makes.</summary>
public static class Server
{
    static readonly HttpClient Http = new() { BaseAddress = new Uri(Settings.Shared.BaseUrlClean) };

    public static async Task<JsonObject> GetAsync(string path) => (await Http.GetFromJsonAsync<JsonObject>(path))!;

    public static async Task<JsonObject> PostAsync(string path, JsonObject body)
    {
        var reply = await Http.PostAsJsonAsync(path, body);
        return (await reply.Content.ReadFromJsonAsync<JsonObject>())!;
    }
}

/// <summary>What a window shows: its words, and its buttons to press.</summary>
public static class Shown
{
    public static List<string> Words(Avalonia.Controls.Control root) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Avalonia.Controls.TextBlock>()
            .Select(t => t.Text ?? "").Where(t => t.Length > 0).ToList();

    public static Avalonia.Controls.Button Button(Avalonia.Controls.Control root, string label) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Avalonia.Controls.Button>()
            .First(b => (b.Content as string ?? (b.Content as Avalonia.Controls.TextBlock)?.Text) == label);

    public static void Press(Avalonia.Controls.Control root, string label) =>
        Button(root, label).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Waits, letting the UI thread run, until the condition holds.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, string what)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        throw new TimeoutException(what);
    }

    public static async Task<string?> ClipboardAsync(Avalonia.Controls.Window w) =>
        await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(Avalonia.Controls.TopLevel.GetTopLevel(w)!.Clipboard!);

    /// <summary>A new anonymous session, so the free messages start from the full count.</summary>
    public static async Task FreshAccountAsync()
    {
        await Auth.AuthManager.Shared.SignOutAsync();
        await Auth.AuthManager.Shared.ContinueAnonymouslyAsync();
    }
}

/// <summary>A desktop stand-in from stubs/, started for one test and gone after it.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process _process;

    public StandIn(string script, string busName, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(ChatWindow.Root, "stubs", script)) { UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        _process = Process.Start(info)!;
        for (var i = 0; i < 100 && Platform.Desktop.Run("gdbus", "call", "--session", "--dest", "org.freedesktop.DBus",
                 "--object-path", "/org/freedesktop/DBus", "--method", "org.freedesktop.DBus.NameHasOwner", busName) != "(true,)"; i++)
            Thread.Sleep(100);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit(5000);
    }
}

public static class Desk
{
    static Coordinator? _wing;

    /// <summary>
    /// The program's one Coordinator, started as App starts it, shared by the tests as the
    /// program shares it; each test gets its card hidden, so it starts on no page.
    /// </summary>
    public static Coordinator Wing
    {
        get
        {
            if (_wing is null)
            {
                _wing = new Coordinator(() => { });
                _wing.Start();
            }
            _wing.Card.Hide();
            return _wing;
        }
    }
}
