/*
 * Keeps weak references to windows so tracking doesn't keep them alive, and sets each live
 * window's display affinity to either exclude it from capture or to none. Track applies the
 * current setting at once, and Apply(bool) reapplies a new value to every tracked window that
 * still exists.
 */
using System.Windows;
using System.Windows.Interop;
using Wing.Native;

namespace Wing;

/// <summary>
/// Keeps tracked windows out of screen captures and screen shares while the
/// HideFromCapture setting is on, using SetWindowDisplayAffinity.
/// </summary>
public static class ScreenShare
{
    const uint ExcludeFromCapture = 0x11;

    static readonly List<WeakReference<Window>> Tracked = new();

    public static void Track(Window window)
    {
        Tracked.Add(new WeakReference<Window>(window));
        Apply(window, Settings.Shared.HideFromCapture);
    }

    public static void Apply(bool hidden)
    {
        foreach (var wr in Tracked)
            if (wr.TryGetTarget(out var window)) Apply(window, hidden);
    }

    static void Apply(Window window, bool hidden)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window whose native handle hasn't been created yet yields zero and is skipped.
            // Nothing retries it, so it stays unchanged until Apply runs again.
            if (hwnd == IntPtr.Zero) return;
            if (!NativeMethods.SetWindowDisplayAffinity(hwnd, hidden ? ExcludeFromCapture : 0u))
                Log.Write("display affinity refused for " + window.GetType().Name);
        }
        catch (Exception ex)
        {
            Log.Write("display affinity: " + ex.Message);
        }
    }
}
