using System.Windows;
using Wing.Auth;

namespace Wing;

/// <summary>
/// Owns the process lifetime. It stays alive with no window, since Wing is a tray app, and ends only when the
/// founder picks Quit.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Cancelled in OnExit before the coordinator stops, so the listener stops posting links to a
    /// coordinator that is shutting down.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Held in a static so the mutex stays reachable, and its name stays owned, for the whole life
    /// of the process.
    /// </summary>
    private static Mutex? _single;
    private static string? _launchLink;
    private Coordinator? _coordinator;
    private static string[] _args = [];   // kept past OnStartup for the diagnostic checks

    /// <summary>
    /// An INSTALLED copy opens <c>wing://</c> links by starting <c>Wing.exe &lt;link&gt;</c>, and that
    /// launch is meant to focus the copy already running, never to become a second Wing.
    ///
    /// <para>
    /// Any second launch <em>forwards</em> its link, or a plain show request, rather than dropping it:
    /// Coordinator is the only place a link becomes an action, so a losing launch never resolves the link
    /// itself.
    /// </para>
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        _args = args;
        _launchLink = Links.FromArgs(args);

        // The mutex is created already owned. first is false when another Wing in this session
        // holds the name, and the Local prefix limits it to the current session.
        _single = new Mutex(true, "Local\\Wing.Desktop.Single", out bool first);
        if (!first)
        {
            // The one place a link leaves this process.
            Links.SendToRunning(_launchLink ?? "wing://show");
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Startup += app.OnStartup;
        app.Exit += app.OnExit;

        // Without this, one throw in an event handler unwinds the whole process, and the founder gets no hint.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("unhandled: " + e.Exception);
            // Marking the exception handled keeps the dispatcher running after it is logged.
            e.Handled = true;
        };
        app.Run();
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // The diagnostic run (Smoke) is mutually exclusive with normal operation.
        if (Smoke.Wanted(_args))
        {
            Smoke.RunAsync(_args);
            // Returning here skips the coordinator, link registration and the listener, so a
            // diagnostic run never acts on a link.
            return;
        }
        Log.DropOldLastRead();   // it holds the founder's content, and nothing needs it any more
        _coordinator = new Coordinator();
        _coordinator.Start();

        // The handler is registered on every launch, not only once. It writes the current .exe path, so an
        // install that has been moved or updated repairs itself the next time Wing runs.
        Links.Register();
        // BeginInvoke puts every forwarded link on the dispatcher thread, whichever thread the
        // listener calls from.
        Links.Listen(link => Dispatcher.BeginInvoke(() => _coordinator!.HandleLink(link)), _stop.Token);

        // A link that launched this process is handled only now, after the coordinator is up.
        if (_launchLink is not null) _coordinator.HandleLink(_launchLink);
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        _stop.Cancel();
        _coordinator?.Stop();
        // ReleaseMutex must run on the thread that acquired it. OnExit runs on the thread that ran
        // Main, because app.Run was called there.
        _single?.ReleaseMutex();
    }
}
