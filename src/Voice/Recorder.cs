using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Wing.Voice;

/// <summary>
/// Runs pw-record or parecord as a child process writing a 16 kHz mono 16-bit WAV file.
/// </summary>
public sealed class Recorder : IDisposable
{
    private Process? _process;
    private string? _file;

    public bool IsRecording => _process is { HasExited: false };

    /// <summary>
    /// pw-record is preferred when both are installed.
    /// </summary>
    public static string? Tool => Which("pw-record") ?? Which("parecord");

    /// <summary>
    /// The first PATH directory holding the name wins; null when none does.
    /// </summary>
    public static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, name))
            .FirstOrDefault(File.Exists);

    /// The runtime directory is cleared at logout and confined to this user,
    /// which is what temporary speech from other apps needs.
    private static string Folder =>
        Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } dir
            ? dir : Path.GetTempPath();

    /// <summary>
    /// Removes piece files left behind, for example by a run that ended before deleting them.
    /// </summary>
    public static void Sweep()
    {
        try
        {
            foreach (var stale in Directory.EnumerateFiles(Folder, "wing-voice-*.wav"))
                File.Delete(stale);
        }
        catch (Exception error)
        {
            Log.Write("sweep: " + error.GetType().Name);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public bool Start(bool speakers = false, int seconds = 75)
    {
        // Starting again discards any recording in progress and its file.
        Cancel();
        var tool = Tool;
        if (tool == null) return false;
        _file = Path.Combine(Folder, $"wing-voice-{Guid.NewGuid():N}.wav");
        var timeout = Which("timeout");
        // With timeout present the tool runs under it and ends after the given seconds; without it
        // the recording runs until stopped.
        var info = new ProcessStartInfo(timeout ?? tool)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        if (timeout != null)
        {
            // SIGINT makes both tools finalise the header, so the file is
            // valid audio whether or not anyone calls Stop. SIGTERM does not.
            foreach (var arg in new[] { "--signal=INT", seconds.ToString(), tool })
                info.ArgumentList.Add(arg);
        }
        foreach (var arg in Arguments(tool, speakers, _file)) info.ArgumentList.Add(arg);
        try
        {
            _process = Process.Start(info);
        }
        catch (Exception error)
        {
            Log.Write("record: " + error.GetType().Name);
            return false;
        }
        return _process != null;
    }

    public static IReadOnlyList<string> Arguments(string tool, bool speakers, string file)
    {
        var args = new List<string>();
        // parecord must be asked for a WAV container, and the monitor device captures what the
        // speakers play; for pw-record the property captures from the output instead.
        if (Path.GetFileName(tool) == "parecord")
        {
            args.AddRange(new[] { "--rate=16000", "--channels=1", "--format=s16le", "--file-format=wav" });
            if (speakers) args.Add("--device=@DEFAULT_MONITOR@");
        }
        else
        {
            args.AddRange(new[] { "--rate", "16000", "--channels", "1", "--format", "s16" });
            if (speakers) args.AddRange(new[] { "-P", "{ stream.capture.sink = true }" });
        }
        args.Add(file);
        return args;
    }

    public async Task<string?> StopAsync()
    {
        var process = _process;
        var file = _file;
        // Fields are cleared first, so a later Start or Cancel never touches this process or
        // deletes the returned file; that file now belongs to the caller.
        _process = null;
        _file = null;
        if (process == null) return null;
        if (!process.HasExited) kill(process.Id, 2); // SIGINT returns an interrupted run properly
        try
        {
            // Waits up to 3 s for the tool to finish the header, then kills it outright, with the
            // timeout wrapper that runs it.
            await process.WaitForExitAsync(new CancellationTokenSource(3000).Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
        }
        process.Dispose();
        // 44 bytes is a bare WAV header, so a file no longer than that holds no audio.
        return file != null && File.Exists(file) && new FileInfo(file).Length > 44 ? file : null;
    }

    public void Cancel()
    {
        // The whole tree: killed outright, the timeout wrapper can't pass the kill on to the tool.
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); }
        catch { /* already gone */ }
        _process?.Dispose();
        _process = null;
        if (_file != null) File.Delete(_file);
        _file = null;
    }

    public void Dispose() => Cancel();
}
