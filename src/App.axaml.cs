using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Wing.Platform;

namespace Wing;

/// <summary>
/// Owns the process lifetime. It stays alive with no window, since Wing is a tray app, and ends only when the
/// founder picks Quit.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// What this launch was asked for: empty, <c>--bar</c>, <c>--background</c>, <c>--copy</c> or a
    /// <c>wing://</c> link. Program sets it before the app starts.
    /// </summary>
    public static string FirstMessage { get; set; } = "";

    /// <summary>
    /// Held for the whole life of the process, so the socket stays bound and every later launch
    /// reaches this copy.
    /// </summary>
    private SingleInstance? _single;
    private Coordinator? _coordinator;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => OnExit();
            OnStartup(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void OnStartup(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Without this, one throw in an event handler unwinds the whole process, and the founder gets no hint.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write("unhandled: " + e.Exception);
            // Marking the exception handled keeps the dispatcher running after it is logged.
            e.Handled = true;
        };
        Log.DropOldLastRead();   // it holds the founder's content, and nothing needs it any more
        _coordinator = new Coordinator(() => desktop.Shutdown());

        // Post puts every forwarded message on the dispatcher thread, whichever thread the
        // listener calls from. A copy of another version that takes over ends this one.
        try
        {
            _single = SingleInstance.Listen(
                message => Dispatcher.UIThread.Post(() => _coordinator.Handle(message)),
                onReplaced: () => Dispatcher.UIThread.Post(() => desktop.Shutdown()));
        }
        catch (Exception e) { Log.Write("instance: " + e.Message); }

        // The handler is registered on every launch, not only once. It writes the current path, so an
        // install that has been moved or updated repairs itself the next time Wing runs.
        Desktop.Register();
        _coordinator.Start();

        // What launched this process is handled only now, after the coordinator is up.
        _coordinator.Handle(FirstMessage);
    }

    private void OnExit()
    {
        _single?.Dispose();
        _coordinator?.Stop();
    }
}
