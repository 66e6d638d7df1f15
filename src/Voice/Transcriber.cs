using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;

namespace Wing.Voice;

/// <summary>
/// One transcription at a time; the model loads on first use and stays loaded until Dispose.
/// </summary>
public sealed class Transcriber : IDisposable
{
    private WhisperFactory? _factory;
    private readonly SemaphoreSlim _one = new(1, 1);

    public async Task<string> TranscribeAsync(string wav, CancellationToken ct = default)
    {
        await _one.WaitAsync(ct);
        try
        {
            return await Task.Run(async () =>
            {
                _factory ??= WhisperFactory.FromPath(VoiceModel.FilePath);
                await using var processor = _factory.CreateBuilder()
                    .WithLanguage("auto")
                    .WithThreads(Math.Clamp(Environment.ProcessorCount - 1, 1, 8))
                    .Build();
                var words = new StringBuilder();
                await using var audio = File.OpenRead(wav);
                await foreach (var piece in processor.ProcessAsync(audio, ct))
                    words.Append(piece.Text);
                return Clean(words.ToString());
            }, ct);
        }
        finally
        {
            _one.Release();
        }
    }

    /// The model writes things like "[silence]" and "(music)" over a pause.
    /// Those are kept out of the text.
    public static string Clean(string heard)
    {
        // Drops bracketed spans of up to 40 characters: "[music] hi (laughs)" becomes "hi".
        var text = Regex.Replace(heard, @"[\[(][^\])]{0,40}[\])]", " ");
        text = Regex.Replace(text, @"\s+", " ").Trim();
        // Text with no letter or digit left counts as nothing heard.
        return text.Any(char.IsLetterOrDigit) ? text : "";
    }

    public void Dispose() => _factory?.Dispose();
}
