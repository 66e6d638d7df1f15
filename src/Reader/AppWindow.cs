namespace Wing.Reader;

using Tmds.DBus;
using Wing.Ambient;
using Wing.Platform;

/// <summary>
/// One app window as the desktop bus sees it: its bus name, the object path it serves,
/// and the app behind it.
/// </summary>
public sealed record AppWindow(
    string Bus,
    ObjectPath Path,
    ForegroundApp App,
    string AppName,
    IReadOnlyList<string> Names)
{
    /// <summary>The same words the first rule reads: the window's names, the app's name
    /// and its process.</summary>
    public bool IsPrivate =>
        Privacy.IsPrivate(Names.Concat(new[] { AppName, App.ProcessName }));
}

/// <summary>Everything one read of the front window asked of the desktop.</summary>
public sealed record Read(
    ScreenCapture Capture,
    ComposeBox Compose,
    string Selection,
    IReadOnlyList<string> Pieces);
