using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Wing.Voice;

/// <summary>
/// Records both sides in 9-second pieces and transcribes them in recording order, one piece after
/// another.
/// </summary>
public sealed class CallSession : IDisposable
{
    private const int Limit = 40_000;
    private static readonly TimeSpan Piece = TimeSpan.FromSeconds(9);

    private readonly Recorder _me = new();
    private readonly Recorder _them = new();
    private readonly Transcriber _transcriber;
    private readonly DispatcherTimer _timer;
    private readonly List<string> _lines = new();
    private readonly List<string> _pending = new();
    private readonly SemaphoreSlim _turning = new(1, 1);
    private Task _written = Task.CompletedTask;

    public bool IsOn { get; private set; }

    public int Lines
    {
        get { lock (_lines) return _lines.Count; }
    }

    public CallSession(Transcriber transcriber)
    {
        _transcriber = transcriber;
        _timer = new DispatcherTimer { Interval = Piece };
        // Each tick closes the current pieces and starts new ones.
        _timer.Tick += async (_, _) => await TurnAsync(restart: true);
    }

    public bool Start()
    {
        // If either side fails, both are cancelled so neither records alone. The 30 s cap stops a
        // recorder by itself if ticks stop arriving.
        if (!_me.Start(speakers: false, seconds: 30)
            || !_them.Start(speakers: true, seconds: 30))
        {
            _me.Cancel();
            _them.Cancel();
            return false;
        }
        IsOn = true;
        _timer.Start();
        return true;
    }

    private async Task TurnAsync(bool restart)
    {
        // Serialises turns, so a tick and a transcript request never stop the same recorders at
        // once.
        await _turning.WaitAsync();
        try
        {
            if (!IsOn) return;
            var them = await _them.StopAsync();
            var me = await _me.StopAsync();
            if (restart)
            {
                // Restarting right after stopping keeps the gap between pieces short.
                _me.Start(false, 30);
                _them.Start(true, 30);
            }
            lock (_pending)
            {
                if (them != null) _pending.Add(them);
                if (me != null) _pending.Add(me);
            }
            // Each write waits for the previous one, so lines keep the order in which pieces were
            // recorded.
            var previous = _written;
            _written = WriteDownAsync(previous, them, me);
        }
        finally
        {
            _turning.Release();
        }
    }

    private async Task WriteDownAsync(Task previous, string? them, string? me)
    {
        await previous;
        foreach (var (file, who) in new[] { (them, "them"), (me, "me") })
        {
            if (file == null) continue;
            try
            {
                if (IsQuiet(file)) continue;
                var heard = await _transcriber.TranscribeAsync(file);
                if (heard.Length > 1) lock (_lines) _lines.Add($"[{who}] {heard}");
            }
            catch (Exception error)
            {
                Log.Write("call piece: " + error.GetType().Name);
            }
            finally
            {
                // Every piece file is deleted once handled, whether it was quiet, transcribed or
                // failed.
                File.Delete(file);
            }
        }
    }

    public async Task<string> TranscriptAsync()
    {
        await TurnAsync(restart: true);
        _timer.Stop();
        // Restarting the timer gives the next piece a full 9 s after this forced cut.
        _timer.Start();
        await _written;
        return Join();
    }

    public async Task<string> EndAsync()
    {
        // Stopped first so no tick restarts the recorders during the last turn; IsOn stays true
        // until that turn has run, since TurnAsync skips when it is off.
        _timer.Stop();
        await TurnAsync(restart: false);
        IsOn = false;
        await _written;
        return Join();
    }

    private string Join()
    {
        lock (_lines)
        {
            var whole = new StringBuilder();
            foreach (var line in _lines) whole.AppendLine(line);
            var text = whole.ToString().TrimEnd();
            // Keeps the newest text: a 45,000-character transcript loses its first 5,000
            // characters.
            return text.Length <= Limit ? text : text[^Limit..];
        }
    }

    public static bool IsQuiet(string wav)
    {
        var bytes = File.ReadAllBytes(wav);
        // A 44-byte header plus 3,200 bytes is 1,600 samples, 0.1 s at 16 kHz mono 16-bit;
        // anything that short counts as quiet.
        if (bytes.Length <= 3244) return true;
        double sum = 0;
        int samples = (bytes.Length - 44) / 2;
        for (int at = 44; at + 1 < bytes.Length; at += 2)
        {
            short value = BitConverter.ToInt16(bytes, at);
            sum += (double)value * value;
        }
        // Root mean square of the 16-bit samples; below 150 on a 32,767 scale counts as silence.
        return Math.Sqrt(sum / samples) < 150;
    }

    public void Dispose()
    {
        _timer.Stop();
        IsOn = false;
        _me.Dispose();
        _them.Dispose();
        // File.Delete ignores files already gone, so pieces deleted after transcription do no harm
        // here.
        lock (_pending) foreach (var file in _pending) File.Delete(file);
    }
}
