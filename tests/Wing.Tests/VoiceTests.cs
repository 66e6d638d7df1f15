using System.Net;
using Avalonia.Headless.XUnit;
using Wing.Voice;

namespace Wing.Tests;

/// <summary>Speaking a question, call mode, and wing --transcribe, through a tiny model of the real format.</summary>
public class VoiceTests
{
    static string Sound(double seconds)
    {
        var file = Path.Combine(Path.GetTempPath(), $"wing-sound-{Guid.NewGuid():N}.wav");
        TinyWhisper.Wav(file, seconds);
        return file;
    }

    /// <summary>The tiny model where Wing keeps its own, at the size Wing expects of it.</summary>
    static void Model()
    {
        if (VoiceModel.Ready) return;
        Directory.CreateDirectory(VoiceModel.Folder);
        TinyWhisper.Write(VoiceModel.FilePath, VoiceModel.Size);
    }

    /// <summary>Plays a sound on the speakers, which the null sink's monitor hears.</summary>
    static void Play(string wav) => Platform.Desktop.Run("paplay", wav);

    [Fact]
    public void Transcribe_prints_what_the_model_heard_in_a_wav_file()
    {
        Model();
        var (code, output) = WingProcess.Run("--transcribe", Sound(2));
        Assert.Equal(0, code);
        // The tiny model hears one of its own words: "w" and a number.
        Assert.Matches(@"^w\d+", output.Trim());
    }

    [AvaloniaFact]
    public async Task Speak_listens_and_stop_turns_the_words_into_a_question()
    {
        Model();
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;

        await coordinator.ToggleVoiceAsync();
        Assert.Contains("Listening.", Shown.Words(coordinator.Card));
        Assert.Equal("Stop", Shown.Button(coordinator.Card, "Stop").Content);
        // The recorder is given a moment to start before there is something to hear.
        await Task.Delay(700);
        Play(Sound(3));

        await coordinator.ToggleVoiceAsync();
        // What the tiny model hears is one of its own words, "w" and a number, and that is what is asked.
        var words = Shown.Words(coordinator.Card);
        Assert.True(words.Any(w => w.StartsWith("You asked: w")), string.Join(" | ", words));
        Assert.NotNull(Shown.Button(coordinator.Card, "Speak"));
    }

    [AvaloniaFact]
    public async Task A_call_records_both_sides_and_its_end_brings_advice()
    {
        Model();
        await Shown.FreshAccountAsync();
        var coordinator = Desk.Wing;

        await coordinator.CallAsync();
        Assert.Equal("On a call. Choose Start or end a call again when it's over.", Avalonia.Controls.ToolTip.GetTip(coordinator.Orb));
        await Task.Delay(700);
        Play(Sound(3));
        await coordinator.CallAsync();
        var words = Shown.Words(coordinator.Card);
        Assert.Contains("After the call", words);
        Assert.Contains(words, w => w.StartsWith("The call ended on w"));
    }

    [Fact]
    public void Pauses_the_models_bracket_notes_and_the_recorders_arguments_are_told_apart()
    {
        var quiet = Path.Combine(Path.GetTempPath(), $"wing-quiet-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(quiet, File.ReadAllBytes(Sound(1))[..44].Concat(new byte[32000]).ToArray());
        Assert.True(CallSession.IsQuiet(quiet));
        Assert.False(CallSession.IsQuiet(Sound(1)));

        Assert.Equal("hi there", Transcriber.Clean("[music] hi (laughs)  there"));
        Assert.Equal("", Transcriber.Clean("[BLANK_AUDIO] (silence) ..."));

        Assert.Equal(["--rate=16000", "--channels=1", "--format=s16le", "--file-format=wav", "--device=@DEFAULT_MONITOR@", "f.wav"],
            Recorder.Arguments("/usr/bin/parecord", speakers: true, "f.wav"));
        Assert.Equal(["--rate", "16000", "--channels", "1", "--format", "s16", "f.wav"],
            Recorder.Arguments("/usr/bin/pw-record", speakers: false, "f.wav"));

        // Starting again, or cancelling, ends the recording tool itself, not only the timeout it runs under.
        // Running ones only: a killed tool can stay a zombie here, since the first process never reaps it.
        int Tools() => int.Parse(Platform.Desktop.Run("pgrep", "-c", "-r", "R,S,D", "-x", Path.GetFileName(Recorder.Tool!)) ?? "0");
        var running = Tools();
        using var recorder = new Recorder();
        Assert.True(recorder.Start());
        Thread.Sleep(500);
        recorder.Start();
        Thread.Sleep(500);
        Assert.Equal(running + 1, Tools());
        recorder.Cancel();
        for (var i = 0; i < 20 && Tools() > running; i++) Thread.Sleep(100);
        Assert.Equal(running, Tools());
    }

    [Fact]
    public async Task A_damaged_download_is_thrown_away_and_leaves_no_model()
    {
        using var server = new HttpListener();
        var port = Random.Shared.Next(20000, 40000);
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var bytes = new byte[100_000];
            Random.Shared.NextBytes(bytes);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        var kept = File.Exists(VoiceModel.FilePath) ? File.ReadAllBytes(VoiceModel.FilePath) : null;
        var progress = new List<double>();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            VoiceModel.DownloadAsync(new Uri($"http://127.0.0.1:{port}/model.bin"), new Progress<double>(progress.Add), CancellationToken.None));
        Assert.Equal("The voice download was damaged.", error.Message);
        Assert.False(File.Exists(VoiceModel.FilePath + ".part"));
        Assert.Equal(kept?.Length, File.Exists(VoiceModel.FilePath) ? new FileInfo(VoiceModel.FilePath).Length : (long?)null);
    }
}
