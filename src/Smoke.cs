using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Threading;
using Wing.Auth;
using Wing.Platform;
using Wing.Pocket;
using Wing.Reader;
using Wing.UI;
using Wing.Voice;

namespace Wing
{
    /// <summary>
    /// `wing --smoke` proves a build works without a human at the keyboard:
    /// every piece builds, renders, and holds together on this machine, and the
    /// results land in smoke.txt in the log folder. `wing --render` draws each
    /// window to a picture. The process exit code is the number of failed checks.
    /// </summary>
    public static class Smoke
    {
        private static readonly List<string> Lines = new();
        /// <summary>
        /// Counts only failures of required checks. Warnings never add to it. The final value
        /// becomes the process exit code, so zero means every required check passed.
        /// </summary>
        private static int _failed;
        private static bool _drawing;

        private static void Pass(string name, string detail = "") =>
            Lines.Add("PASS " + name + (detail.Length > 0 ? ": " + detail : ""));

        private static void Warn(string name, string detail) =>
            Lines.Add("WARN " + name + ": " + detail);

        private static void Fail(string name, string detail)
        {
            _failed++;
            Lines.Add("FAIL " + name + ": " + detail);
        }

        // ------------------------------------------------------------- checks

        private static void Check(string name, Func<string> run, bool required = true)
        {
            // run() executes inside the try, so a throwing check never stops the run. A check
            // reports failure by throwing, and its returned string becomes the PASS detail.
            try { Pass(name, run()); }
            catch (Exception ex)
            {
                // An optional check that throws is written as WARN and leaves _failed untouched.
                if (required) Fail(name, ex.GetType().Name + ": " + ex.Message);
                else Warn(name, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Like Check, but async; a failure counts unless the check is optional.
        /// </summary>
        private static async Task CheckAsync(string name, Func<Task<string>> run, bool required = true)
        {
            try { Pass(name, await run()); }
            catch (Exception ex)
            {
                if (required) Fail(name, ex.GetType().Name + ": " + ex.Message);
                else Warn(name, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The launcher entry is written for the current user, and it claims wing:// links.
        /// </summary>
        private static string CheckProtocol()
        {
            // Registering first means the check reads what this build writes, not a leftover
            // entry.
            Desktop.Register();
            var file = Path.Combine(Desktop.DataHome, "applications", Desktop.Id + ".desktop");
            var entry = File.Exists(file) ? File.ReadAllText(file) : "";
            if (!entry.Contains("MimeType=x-scheme-handler/wing;") || !entry.Contains("Exec=\"" + Desktop.Exe + "\" %u"))
                throw new InvalidOperationException("launcher entry not written: " + file);
            var handler = Desktop.Run("xdg-mime", "query", "default", "x-scheme-handler/wing");
            return file + (handler is null ? "" : " handles wing:// -> " + handler);
        }

        /// <summary>
        /// Pieces as the screen gives them: a paragraph read in two runs joins,
        /// a label and a Copy button drop out, and a screen-reader prefix is
        /// stripped. Fed pieces, so it runs without a window on screen.
        /// </summary>
        private static string CheckPieces()
        {
            // The first three runs keep the reading order of the screen. Expected output drops the
            // "You:" label and the Copy button, joins the two-run paragraph with a newline, and
            // strips the prefix from the last run.
            var words = ScreenPieces.Assemble(new List<ScreenPieces.Run>
            {
                new("You:", new Rect(10, 10, 30, 20), 1),
                new("Hi Dana,", new Rect(10, 40, 80, 20), 2),
                new("Thanks for Tuesday.", new Rect(10, 62, 160, 20), 2),  // same paragraph, read in two runs
                new("Copy", new Rect(10, 90, 40, 20), 3),
                new("Assistant message: Here are the drafts.", new Rect(10, 120, 300, 20), 4)
            });

            var expected = new[] { "Hi Dana,\nThanks for Tuesday.", "Here are the drafts." };
            // SequenceEqual checks order and count as well as text.
            if (!words.SequenceEqual(expected))
                throw new InvalidOperationException("got: " + string.Join(" | ", words));

            return $"{words.Count} pieces, labels, chrome and screen-reader prefixes out";
        }

        /// <summary>
        /// A second launch hands its message to the running copy over the socket. Run in a
        /// folder of its own, so a Wing that is running keeps its socket.
        /// </summary>
        private static async Task<string> CheckHandOverAsync()
        {
            var kept = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            var dir = Directory.CreateTempSubdirectory("wing-smoke-").FullName;
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
            try
            {
                // Continuations run asynchronously, so the listener's thread does not go on to
                // run the rest of this check inline.
                var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                using var running = SingleInstance.Listen(m => got.TrySetResult(m))
                    ?? throw new InvalidOperationException("no socket");
                // The second launch is another process; here it runs off the UI thread the listener answers on.
                if (!await Task.Run(() => SingleInstance.HandOver("--bar")))
                    throw new InvalidOperationException("socket connect failed");
                // If no message arrives within 5 seconds, WaitAsync throws a TimeoutException and
                // the check fails.
                var heard = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
                if (heard != "--bar")
                    throw new InvalidOperationException("wrong message: " + heard);
                return "second-launch hand-off delivered";
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", kept);
                Directory.Delete(dir, recursive: true);
            }
        }

        /// <summary>What GNOME says back, read the way DoubleCtrl reads it, and the extension written.</summary>
        private static string CheckCtrlTwice()
        {
            if (DoubleCtrl.ShellMajor("(<'46.0'>,)") != 46 || DoubleCtrl.ShellMajor("nonsense") != 0)
                throw new InvalidOperationException("shell version");
            if (!DoubleCtrl.Names("['a@b.example', 'wing@evtedor.app']").SequenceEqual(new[] { "a@b.example", DoubleCtrl.Uuid }))
                throw new InvalidOperationException("extension list");
            if (DoubleCtrl.State("({'state': <1.0>},)") != CtrlState.Active
                || DoubleCtrl.State("({},)") != CtrlState.NextLogin
                || DoubleCtrl.State("({'state': <4.0>},)") != CtrlState.Unavailable)
                throw new InvalidOperationException("extension state");
            var folder = Directory.CreateTempSubdirectory("wing-smoke-").FullName;
            try
            {
                DoubleCtrl.Write(folder, "/opt/wing/wing");
                if (!File.ReadAllText(Path.Combine(folder, "extension.js")).Contains("\"/opt/wing/wing\"")
                    || !File.ReadAllText(Path.Combine(folder, "metadata.json")).Contains(DoubleCtrl.Uuid))
                    throw new InvalidOperationException("extension files");
            }
            finally { Directory.Delete(folder, recursive: true); }
            return "shell version, extension lists and states read; extension written";
        }

        // ------------------------------------------------------------ windows

        /// <summary>Wing's App on Avalonia's headless platform: the windows are real and drawn, with no display.</summary>
        public static AppBuilder Headless() => AppBuilder.Configure<App>()
            .UseSkia()
            .UseHarfBuzz()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();

        private static void Draw()
        {
            if (_drawing) return;
            _drawing = true;
            Headless().SetupWithoutStarting();
        }

        private static string Snap(Window w, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            using var frame = w.CaptureRenderedFrame() ?? throw new InvalidOperationException("nothing was drawn");
            frame.Save(file);
            return $"{frame.PixelSize.Width}x{frame.PixelSize.Height} -> {file}";
        }

        private static string CheckSerif()
        {
            // A build that fails to pack the font falls back silently, so ask
            // for the family and check that its glyphs load.
            if (!FontManager.Current.TryGetGlyphTypeface(new Typeface(Look.Serif), out var gt)
                || !gt.FamilyName.Contains("Instrument Serif"))
                throw new InvalidOperationException("Instrument Serif did not load from the app's resources");
            return "Instrument Serif: " + gt.FamilyName;
        }

        private static Api.SuggestResponse Fixture() => new()
        {
            Read = "She is asking about Friday.",
            NextMove = "Answer, then suggest a place.",
            Suggestions = new()
            {
                new() { Tone = "warm", Text = "Still on. I found a spot you will like." },
                // Wing's pick is a later element.
                new() { Tone = "funny", Text = "Only if you promise not to order for me again.", Pick = true },
                new() { Tone = "bold", Text = "Yes. Seven. Wear the jacket." },
                new() { Tone = "curious", Text = "Yes! What are you in the mood for?" },
                new() { Tone = "sincere", Text = "Looking forward to it all week." }
            }
        };

        /// <summary>The orb, its bubble, the account window and the card in each of its states, as PNG files.</summary>
        public static int Render(string dir)
        {
            Draw();
            var coordinator = new Coordinator(() => { });
            var card = coordinator.Card;
            Check("orb", () =>
            {
                coordinator.Orb.Show();
                return Snap(coordinator.Orb, Path.Combine(dir, "orb.png"));
            });
            Check("bubble", () =>
            {
                var bubble = new BubbleWindow(() => { });
                bubble.Say("Still on. I found a spot you will like.", new PixelPoint(1100, 400), 62, new PixelRect(0, 0, 1280, 800), 1);
                return Snap(bubble, Path.Combine(dir, "bubble.png"));
            });
            Check("account", () =>
            {
                var account = new AccountWindow(coordinator, autostart: true);
                account.Update(new AccountState("Free", "", false, false, "", true));
                account.Show();
                return Snap(account, Path.Combine(dir, "account.png"));
            });
            foreach (var (state, show) in new (string, Action)[]
            {
                ("idle", () => card.ShowIdle(false)),
                ("replies", () => card.ShowReplies(Fixture(), canPut: true, "Telegram")),
                ("answer", () => card.ShowAnswer(new Api.AdviceResponse
                {
                    Answer = "Say yes, and name the place. She asked twice, so she wants a plan.",
                    Steps = new() { new() { Text = "Confirm Friday." }, new() { Text = "Offer a time and a place." } },
                    SayThis = "Friday works. Seven at the corner bistro?",
                    DoNext = new() { "Make it shorter", "Make it funnier" },
                }, "What should I say about Friday?", "Telegram")),
                ("out-of-reads", () => coordinator.ShowFailure(Api.WingApi.Paywall("max", "reads_used", null, true, "2026-05-16"))),
            })
            {
                Check("card-" + state, () =>
                {
                    card.About("Telegram");
                    show();
                    card.Show();
                    return Snap(card, Path.Combine(dir, "card-" + state + ".png"));
                });
            }
            foreach (var line in Lines) Console.WriteLine(line);
            return _failed;
        }

        // ------------------------------------------------------------ reading

        /// <summary>Reads the window in front and prints what Wing saw.</summary>
        public static async Task<int> ReadFront(bool text, bool items)
        {
            var window = await AtSpiReader.FrontAsync();
            if (window is null)
            {
                Console.Error.WriteLine("No window in front that Wing can read. Click into one and try again.");
                return 1;
            }
            var read = await AtSpiReader.ReadAsync(window);
            if (text || items)
            {
                if (window.IsPrivate) Console.Error.WriteLine(Privacy.DisplayName(window.App.Key) + " stays private: nothing was read.");
                else if (text) Console.WriteLine(read.Capture.Text);
                else foreach (var piece in read.Pieces) Console.WriteLine("- " + piece.Replace("\n", "\n  "));
                return 0;
            }
            Console.WriteLine("app: " + window.AppName + " (" + window.App.Key + ")");
            Console.WriteLine("title: " + window.App.Title);
            Console.WriteLine("private: " + (window.IsPrivate ? "yes, nothing read" : "no"));
            if (read.Capture.Url is { } url) Console.WriteLine("page: " + url);
            Console.WriteLine("compose box: " + (read.Compose.Element is null ? "none" : "\"" + read.Compose.Value + "\""));
            Console.WriteLine("selection: " + (read.Selection.Length == 0 ? "none" : "\"" + read.Selection + "\""));
            Console.WriteLine($"read: {ChatText.LineCount(read.Capture.Text)} lines, {read.Pieces.Count} pieces");
            return 0;
        }

        // ------------------------------------------------------------ driver

        /// <summary>The checks run on the UI thread, which turns until they are done.</summary>
        public static int Run()
        {
            Draw();
            var run = RunAsync();
            using var done = new CancellationTokenSource();
            run.ContinueWith(_ => done.Cancel(), TaskScheduler.Default);
            Dispatcher.UIThread.MainLoop(done.Token);
            return run.GetAwaiter().GetResult();
        }

        private static async Task<int> RunAsync()
        {
            var outFile = Path.Combine(Log.Dir, "smoke.txt");
            Lines.Add($"Wing {Api.WingApi.Version} smoke on {Environment.OSVersion} ({(Environment.Is64BitProcess ? "x64/arm64 process" : "x86 process")})");

            Check("clock", () =>
            {
                var now = Api.Clock.Now();
                // Accepts only second precision with Z or a ±hh:mm offset. Fractional seconds
                // fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(now, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(Z|[+-]\d{2}:\d{2})$"))
                    throw new InvalidOperationException(now);
                return now;
            });
            Check("settings", () =>
            {
                Settings.Shared.Save();
                // Parsing proves the saved file is valid JSON. The document is disposed at once.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Settings.FilePath));
                return "saved and parsed " + Settings.FilePath;
            });
            Check("token-store", () =>
            {
                TokenStore.WriteVerifier("smoke-verifier-roundtrip");
                var back = TokenStore.ReadVerifier();
                // The verifier is deleted before the comparison, so a mismatch still leaves no
                // test verifier behind.
                TokenStore.DeleteVerifier();
                if (back != "smoke-verifier-roundtrip") throw new InvalidOperationException("roundtrip mismatch");
                return "verifier written owner-only, read back and deleted";
            });
            Check("wing-protocol", CheckProtocol, required: true);
            await CheckAsync("hand-over", CheckHandOverAsync);

            // The logic checks shared with SmokeLogic.
            foreach (var (name, run) in SmokeLogic.Checks())
                Check(name, run, required: true);
            Check("copy-pieces", CheckPieces, required: true);
            Check("ctrl-twice", CheckCtrlTwice, required: true);
            Check("serif-font", CheckSerif, required: true);
            Check("read-aloud", () => ReadAloud.Available ? "spd-say found" : throw new InvalidOperationException("no spd-say: answers aren't read aloud"), required: false);
            await CheckAsync("server", async () => await Api.WingApi.Shared.ServerAnswersAsync()
                ? "answers at " + Settings.Shared.BaseUrlClean
                : throw new InvalidOperationException("no answer at " + Settings.Shared.BaseUrlClean), required: false);

            // The count covers required checks only. Warnings appear in the report but not here.
            Lines.Add(_failed == 0 ? "SMOKE PASS" : $"SMOKE FAIL ({_failed} required checks failed)");
            Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
            File.WriteAllLines(outFile, Lines);
            foreach (var line in Lines) Console.WriteLine(line);
            // The failure count is the exit code.
            return _failed;
        }
    }
}
