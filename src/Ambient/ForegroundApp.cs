namespace Wing.Ambient;

/// <summary>
/// The app behind the window in front: its window handle where the desktop has one (zero on
/// Linux), its process, and the window's title. Key is the lower-cased process name that the
/// watch lists and deny lists are written in.
/// </summary>
public sealed record ForegroundApp(nint Handle, int Pid, string ProcessName, string Title)
{
    public string Key => ProcessName.ToLowerInvariant();
}
