using System.Diagnostics;
using System.IO;

namespace Wing;

/// <summary>
/// Diagnostic output, appended to a file.
/// </summary>
public static class Log
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wing");

    private static readonly object Gate = new();

    public static void Write(string line)
    {
        // Every failure is swallowed so logging can never throw, including from the
        // unhandled-exception handler in App.
        try
        {
            // Gate serialises writers so appends from different threads do not collide on the one
            // file.
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "wing.log"), $"{DateTime.Now:O}  {line}\n");
            }
        }
        catch { }
    }

    /// <summary>
    /// What the reader just read, kept for inspection. It holds whatever the founder was looking at, so it
    /// exists only in a Debug build and a release leaves nothing on disk.
    /// </summary>
    [Conditional("DEBUG")]
    public static void LastRead(string app, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                // WriteAllText replaces the file, so only the latest read is ever kept.
                File.WriteAllText(Path.Combine(Dir, "last-read.txt"), $"{DateTime.Now:O}  {app}\n\n{text}\n");
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads are no longer kept. A file left by an older build still holds whatever it once held, forever,
    /// so it goes the moment this launches.
    /// </summary>
    public static void DropOldLastRead()
    {
        // Delete does nothing for a missing file. A missing folder or a locked file throws, and
        // that is ignored.
        try { File.Delete(Path.Combine(Dir, "last-read.txt")); } catch { }
    }
}
