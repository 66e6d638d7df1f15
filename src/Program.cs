using System;
using System.Linq;
using Avalonia;
using Wing.Api;
using Wing.Platform;
using Wing.Voice;

namespace Wing;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // With no arguments, first is empty rather than null, so the switch falls through to
        // opening the window.
        var first = args.FirstOrDefault() ?? "";
        switch (first)
        {
            case "--version":
                var version = typeof(Program).Assembly.GetName().Version;
                // ToString(3) prints three parts, for example "1.4.2".
                Console.WriteLine(version?.ToString(3));
                return 0;
            case "--smoke":
                return Smoke.Run();
            case "--render":
                return Smoke.Render(args.Length > 1 ? args[1] : "shots");
            case "--transcribe":
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("usage: wing --transcribe FILE");
                    return 2;
                }
                if (!VoiceModel.ProcessorCanRunIt())
                {
                    Console.Error.WriteLine("this processor lacks AVX2");
                    return 2;
                }
                Console.WriteLine(new Transcriber().TranscribeAsync(args[1]).GetAwaiter().GetResult());
                return 0;
            case "--read":
                return Smoke.ReadFront(
                    args.Contains("--text"),
                    args.Contains("--items")).GetAwaiter().GetResult();
        }
        // An empty first argument is sent on as "--bar".
        var wanted = first is { Length: > 0 } ? first : "--bar";
        // When the hand-over returns true, another instance takes the message and this one exits
        // with 0.
        if (SingleInstance.HandOver(wanted)) return 0;
        Settings.Shared.Source = "linux_overlay";
        App.FirstMessage = first;
        // A startup failure is logged and becomes exit code 1 with a hint about the display.
        try
        {
            return Build().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception error)
        {
            Log.Write("start: " + error.GetType().Name + " " + error.Message);
            Console.Error.WriteLine(
                "Wing couldn't open its window. It needs a desktop session with X11 or XWayland.");
            return 1;
        }
    }

    public static AppBuilder Build() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
