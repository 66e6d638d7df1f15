using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Wing.Voice;

public static class VoiceModel
{
    /// <summary>
    /// Expected byte count of the model, used for progress and to stop an oversized download.
    /// </summary>
    public const long Size = 59_707_625;
    public const string Sha256 = "422f1ae452ade6f30a004d7e5c6a43195e4433bc370bf23fac9cc591f01a8898";
    /// <summary>whisper.cpp's published copy of the model.</summary>
    public const string Url = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base-q5_1.bin";

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".local", "share", "Wing", "models");

    public static string FilePath => Path.Combine(Folder, "ggml-base-q5_1.bin");

    /// On x64 the speech libraries need AVX, AVX2, FMA and F16C; without them
    /// the whole process goes away. Only checkable where /proc/cpuinfo exists.
    public static bool ProcessorCanRunIt()
    {
        // Only x64 is checked; other architectures are let through.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return true;
        try
        {
            var flags = File.ReadLines("/proc/cpuinfo")
                .FirstOrDefault(l => l.StartsWith("flags", StringComparison.Ordinal)) ?? "";
            return HasFlags(flags);
        }
        catch { return false; }
    }

    public static bool HasFlags(string cpuinfoLine)
    {
        // Whole tokens only, so "avx512f" does not count as "avx".
        var flags = cpuinfoLine.Split(new[] { ' ', '\t' }).ToHashSet();
        return flags.Contains("avx") && flags.Contains("avx2") && flags.Contains("fma") && flags.Contains("f16c");
    }

    /// <summary>
    /// Checks size only; the hash is checked once, during download.
    /// </summary>
    public static bool Ready => File.Exists(FilePath) && new FileInfo(FilePath).Length == Size;

    public static async Task DownloadAsync(Uri url, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        // The download lands in a .part file and replaces the model only after the hash matches,
        // so the model path never holds a partial file.
        var part = FilePath + ".part";
        // No overall timeout for a large download; only ct stops it.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Wing-linux/" + Api.WingApi.Version);
        using var reply = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        reply.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await reply.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(part))
        {
            var buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                // A server that sends more is not serving this model.
                if (total > Size) break;
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                // A fraction from 0 to 1 of the expected size.
                progress.Report((double)total / Size);
            }
        }
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != Sha256)
        {
            File.Delete(part);
            throw new InvalidDataException("The voice download was damaged.");
        }
        File.Move(part, FilePath, overwrite: true);
    }
}
