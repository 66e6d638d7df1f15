using System;
using System.Diagnostics;

namespace Wing.Voice;

/// <summary>
/// Speaks text through spd-say without waiting for it to finish.
/// </summary>
public static class ReadAloud
{
    public static bool Available => Recorder.Which("spd-say") != null;

    public static void Say(string text)
    {
        if (!Available || string.IsNullOrWhiteSpace(text)) return;
        // Cancels current speech in the same call that speaks, so new text replaces old and the
        // cancel can't land after it. "--" keeps text starting with a dash from being read as an
        // option; at most 600 characters are spoken.
        Run("--cancel", "--", text.Length > 600 ? text[..600] : text);
    }

    public static void Stop()
    {
        if (Available) Run("--cancel");
    }

    private static void Run(params string[] args)
    {
        try
        {
            var info = new ProcessStartInfo("spd-say") { UseShellExecute = false };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            Process.Start(info)?.Dispose();
        }
        catch (Exception error)
        {
            Log.Write("read aloud: " + error.GetType().Name);
        }
    }
}
