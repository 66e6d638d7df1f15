using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wing.Auth;
using Wing.Input;
using Wing.Pocket;
using Wing.Reader;
using Wing.Voice;

namespace Wing
{
    /// <summary>
    /// `Wing.exe --smoke` proves a build works without a human at the keyboard:
    /// every piece builds, renders, and holds together on this machine, and the
    /// results land in smoke.txt in the log folder (or the file named after
    /// --smoke) with a picture of each window. The process exit code is the
    /// number of failed checks.
    /// </summary>
    public static class Smoke
    {
        private static readonly List<string> Lines = new();
        /// <summary>
        /// Counts only failures of required checks. Warnings never add to it. The final value
        /// becomes the process exit code, so zero means every required check passed.
        /// </summary>
        private static int _failed;

        public static bool Wanted(string[] args) => args.Contains("--smoke");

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
        /// The wing:// link is registered for the current user and opens an .exe.
        /// </summary>
        private static string CheckProtocol()
        {
            // Registering first means the check reads what this build writes, not a leftover
            // entry.
            Links.Register();

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\wing\shell\open\command"))
            {
                // Reads the key's default value. A missing key or a non-string value becomes ""
                // and fails the check.
                var cmd = key?.GetValue("") as string ?? "";
                if (!cmd.Contains(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("command not registered: " + cmd);
                return "HKCU wing:// -> " + cmd;
            }
        }

        /// <summary>
        /// Pieces as the screen gives them: a paragraph read in two runs joins,
        /// a label and a Copy button drop out, and a screen-reader prefix is
        /// stripped. Fed pieces, so it runs without a browser on screen.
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
        /// Real Notepad, real text: the UIA reader finds the seeded line, the
        /// windows Wing must not read come back empty, and a selected phrase
        /// reads back as the selection.
        /// </summary>
        private static async Task<string> CheckUiaReadAsync()
        {
            var dir = Path.Combine(Path.GetTempPath(), "wing-smoke-chat.txt");
            File.WriteAllText(dir, "Amara: Are we still on for Friday?\r\nYou: Wouldn't miss it.\r\nAmara: Good. I picked the place this time.\r\n");
            using var notepad = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + dir + "\"")
                { UseShellExecute = true }) ?? throw new InvalidOperationException("notepad did not start");
            try
            {
                nint foundWindow = 0;
                // 50 tries at 200 ms give the 10 seconds named in the error. Refresh is needed
                // because Process caches MainWindowHandle.
                for (var tries = 0; tries < 50 && foundWindow == 0; tries++)
                {
                    await Task.Delay(200);
                    notepad.Refresh();
                    foundWindow = notepad.MainWindowHandle;
                }
                if (foundWindow == 0) throw new InvalidOperationException("no notepad window after 10s");
                Native.NativeMethods.SetForegroundWindow(foundWindow);
                await Task.Delay(500);
                var hwnd = foundWindow;

                // Task.Run keeps the UI Automation client calls off the WPF dispatcher thread.
                var capture = await Task.Run(() => UiaReader.Read(hwnd, "Notepad", "notepad", "wing-smoke-chat"));
                if (capture is null || !capture.Text.Contains("Friday"))
                    throw new InvalidOperationException("seeded line not read: " + (capture?.Text ?? "<null>"));

                // Excluded windows must come back null even though the reader
                // could read them: being readable is what makes them dangerous.
                foreach (var never in new[] { "notepad++", "keepassxc" })
                {
                    // Same window and process id, with only the process name swapped. The
                    // exclusion must come from that name alone, since this window reads fine.
                    var got = await Coordinator.CaptureAsync(
                        new Wing.Ambient.ForegroundApp(hwnd, notepad.Id, never, "wing-smoke-chat"));
                    if (got is not null) throw new InvalidOperationException("read a window of " + never);
                }

                // Selection: select the phrase, then read it back.
                var sel = await Task.Run(() =>
                {
                    var root = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
                    var doc = root.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                        new System.Windows.Automation.OrCondition(
                            new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Document),
                            new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Edit)));
                    if (doc is null || !doc.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out var p))
                        return "no text pattern";
                    // The two false arguments search forward and match case exactly.
                    var r = ((System.Windows.Automation.TextPattern)p).DocumentRange.FindText("picked the place", false, false);
                    if (r is null) return "phrase not found";
                    r.Select();
                    // Gives the selection time to take effect in Notepad before it is read back.
                    System.Threading.Thread.Sleep(150);
                    var h = Selection.Current(hwnd);
                    if (h is null) return "selection: none";
                    var draft = Selection.Draft(hwnd, "notepad");
                    // A draft that contains the seeded "Friday" line is reported as the whole
                    // document rather than printed in full.
                    return "selection: " + h.Text + " | reselect " + Selection.Reselect(h)
                        + " | draft " + (draft is { } d && d.Contains("Friday") ? "whole document" : draft ?? "none");
                });
                // Only the selected text is enforced. The reselect and draft results are reported
                // for reading.
                if (!sel.Contains("selection: picked the place")) throw new InvalidOperationException(sel);

                return $"read {ChatText.LineCount(capture.Text)} lines via {capture.Via}; {sel}";
            }
            finally
            {
                // Kill runs on every path. The empty catch covers a process that has already
                // exited.
                try { notepad.Kill(); } catch { /* already gone */ }
            }
        }

        private static string CheckDoubleTap()
        {
            var problems = DoubleTap.SelfTest();
            if (problems.Count > 0) throw new InvalidOperationException(string.Join("; ", problems));
            return "Ctrl Ctrl timing: 13 cases pass";
        }

        private static string CheckHotKey()
        {
            // This tests the mechanism. A refusal here means another app
            // already holds Alt+Space.
            var probe = new HotKey();
            // 0x20 is the virtual-key code for Space. Disposing at once releases the key again.
            var ok = probe.Register(Native.NativeMethods.MOD_ALT | Native.NativeMethods.MOD_NOREPEAT, 0x20);
            probe.Dispose();
            if (!ok)
                throw new InvalidOperationException("Alt+Space refused");
            return "Alt+Space registered and released";
        }

        private static string CheckPocket()
        {
            // FIFO: first in, first out.
            var m = new PocketModel();
            // The out flag reports whether the text was actually added.
            m.Keep("first", "Notepad", out var addedFirst);
            m.Keep("second", "Notepad", out var addedSecond);
            m.Keep("second", "Notepad", out var repeatAdded);   // Ctrl+C twice: no repeat
            if (!addedFirst || !addedSecond || repeatAdded || m.Count != 2)
                throw new InvalidOperationException($"keep: {m.Count} slips, repeat added {repeatAdded}");
            var first = m.PopNext();
            // After the pop, the remaining slip must be numbered 1 and marked next, so numbering
            // follows the queue.
            if (first?.Text != "first" || m.Slips[0].Number != 1 || !m.Slips[0].IsNext)
                throw new InvalidOperationException("order: not first in, first out");

            // The shelf window builds and shows without a human at the keyboard.
            var shelf = new PocketWindow();
            shelf.Model.Keep("a slip on the shelf", "Notepad", out _);
            shelf.ShowShelf();
            if (!shelf.IsVisible) throw new InvalidOperationException("shelf not visible after ShowShelf");
            shelf.Close();

            // Say whether each pocket hotkey could be taken, without failing
            // when one is already held.
            var copy = new HotKey();
            var paste = new HotKey();
            var keys = Native.NativeMethods.MOD_CONTROL | Native.NativeMethods.MOD_SHIFT | Native.NativeMethods.MOD_NOREPEAT;
            // 0x43 and 0x56 are the virtual-key codes for C and V. A refusal is reported, not
            // failed.
            var gotCopy = copy.Register(keys, 0x43);
            var gotPaste = paste.Register(keys, 0x56);
            copy.Dispose();
            paste.Dispose();
            return "FIFO ok, shelf shown, Ctrl+Shift+C " + (gotCopy ? "registered" : "refused") +
                   ", Ctrl+Shift+V " + (gotPaste ? "registered" : "refused");
        }

        private static string CheckKeyboardHook()
        {
            var hook = new KeyboardHook();
            var ok = hook.Install();
            hook.Dispose();
            if (!ok) throw new InvalidOperationException("hook refused");
            return "WH_KEYBOARD_LL installed and removed";
        }

        private static string CheckSpeech()
        {
            using var s = new Voice.Reader();
            return "synthesizer created";
        }

        // ------------------------------------------------------------ windows

        private static string CheckOrb()
        {
            orb = new Orb.OrbWindow();
            orb.Show();
            if (!orb.IsVisible) throw new InvalidOperationException("not visible after Show");
            orb.Set(Orb.OrbState.Ready, true);
            return $"visible at {orb.Left:0},{orb.Top:0}";
        }

        private static string CheckCard()
        {
            card = new Card.CardWindow();
            var fixture = new Api.SuggestResponse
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
            card.Model.Header = "Smoke";                 // no desktop window behind it
            card.Model.SetResult(fixture);

            // The card must promote Wing's pick to the top itself.
            if (!card.Model.Suggestions[0].Pick)
                throw new InvalidOperationException("Wing's pick is not first");
            if (!card.Model.Suggestions[0].Meta.Contains("Wing's pick"))
                throw new InvalidOperationException("pick not labelled: " + card.Model.Suggestions[0].Meta);

            // An empty anchor rectangle, scale 1 and origin: there is no desktop window behind the
            // card.
            card.ShowAt(Rect.Empty, 1d, new Point(0, 0));
            if (!card.IsVisible) throw new InvalidOperationException("not visible after ShowAt");
            return "five replies, Wing's pick first and labelled, card on screen";
        }

        /// <summary>
        /// The orb comes from CheckOrb. If that failed, orb is null, Snap throws, and the optional
        /// check only warns.
        /// </summary>
        private static string CheckOrbSnap() => Snap(orb, Path.Combine(Log.Dir, "smoke-orb.png"));

        private static string CheckCardSnap() => Snap(card, Path.Combine(Log.Dir, "smoke-card.png"));

        /// <summary>
        /// Every reply must sit on its own paper and wear its emoji, or five
        /// replies look like one.
        /// </summary>
        private static string CheckCardPaper()
        {
            var rows = card.Model.Suggestions;
            // The cast requires solid brushes. Any other brush type throws and fails this required
            // check.
            var papers = rows.Select(r => ((SolidColorBrush)r.PaperBrush).Color).ToList();
            // Distinct colours must equal the row count, so any two rows sharing a colour fail.
            if (papers.Distinct().Count() != rows.Count)
                throw new InvalidOperationException("two replies share a paper: " + string.Join(", ", papers));
            if (rows.Any(r => r.Emoji is null))
                throw new InvalidOperationException("an emoji did not load: " +
                    string.Join(", ", rows.Where(r => r.Emoji is null).Select(r => r.Tone)));
            return "five papers, all different, emoji loaded";
        }

        /// <summary>
        /// The card with its third reply selected.
        /// </summary>
        private static string CheckCardLit()
        {
            card.Model.SelectedIndex = 2;
            card.UpdateLayout();
            return Snap(card, Path.Combine(Log.Dir, "smoke-card-lit.png"));
        }

        /// <summary>
        /// Ask Wing is a continuing conversation: the next-step rows must
        /// arrive when Wing says so, the words it WROTE must carry a Copy,
        /// and a click on a row must ask that step and nothing else.
        /// </summary>
        private static string CheckCardThread()
        {
            Card.NextStep asked = null;
            card.NextRequested += step => asked = step;

            card.Model.Thread.Add(new Card.ThreadLine { Who = "me", Text = "yes" });
            card.Model.Thread.Add(new Card.ThreadLine
            {
                Who = "wing",
                Text = "Here's a reply to Marcus that backs him and adds one point of your own.",
                SayThis = "Same here, Marcus. The juniors we invested in became the people who know the system best.",
                Next = new() { new("Make it shorter", true), new("Push back on him instead", true) }
            });
            card.UpdateLayout();

            // Rows are found by their data type, not by name. They exist only after UpdateLayout
            // has built the visual tree.
            var rows = Descendants<Button>(card).Where(b => b.DataContext is Card.NextStep).ToList();
            if (rows.Count != 2)
                throw new InvalidOperationException($"{rows.Count} next-step rows, expected 2");

            // IsVisible excludes a Copy button that is present but collapsed.
            var copies = Descendants<Button>(card).Where(b => b.Name == "SayCopy" && b.IsVisible).ToList();
            if (copies.Count == 0)
                throw new InvalidOperationException("no Copy on the words Wing wrote");

            // Raises the click routed event directly, so no mouse input or focus is needed.
            rows[1].RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // The second argument to each NextStep is true, so FromAdvice must come back set on
            // the clicked step.
            if (asked?.Text != "Push back on him instead" || !asked.FromAdvice)
                throw new InvalidOperationException("click did not ask the step: " + asked);

            return "say-this block with Copy, two next rows, a click asks the second";
        }

        private static string CheckCardThreadSnap() => Snap(card, Path.Combine(Log.Dir, "smoke-card-thread.png"));

        /// <summary>
        /// A page with nothing to agree with must read as a conversation: its
        /// questions become the buttons, no Copy or Keep sits on a row that
        /// would paste a question, and "Say" stops meaning "send this".
        /// </summary>
        private static string CheckCardPageAsks()
        {
            // The thread is cleared so rows left by the previous check do not count. The Keys
            // panels below must number exactly two, one per question.
            card.Model.Thread.Clear();
            card.Model.SetResult(new Api.SuggestResponse
            {
                Kind = "page",
                ModeDetected = "page",
                Read = "A pricing page.",
                Suggestions = new()
                {
                    new() { Action = "ask", Text = "Which plan fits a team of six?" },
                    new() { Action = "ask", Text = "Summarise this in three lines" }
                }
            });
            card.UpdateLayout();
            if (card.Model.Insertable is not null)
                throw new InvalidOperationException("a question would be pasted: " + card.Model.Insertable);
            if (card.Model.Question != "Which plan fits a team of six?")
                throw new InvalidOperationException("no question to ask: " + card.Model.Question);
            if (card.Model.SayLabel != "Ask Wing" || !card.Model.KeysHint.Contains("Tab asks"))
                throw new InvalidOperationException(card.Model.SayLabel + " / " + card.Model.KeysHint);

            var keysRows = Descendants<StackPanel>(card).Where(p => p.Name == "Keys").ToList();
            // Exactly two Keys panels, one per question, and both must be collapsed.
            if (keysRows.Count != 2 || keysRows.Any(k => k.Visibility != Visibility.Collapsed))
                throw new InvalidOperationException($"Copy and Keep on a question ({keysRows.Count} rows)");
            return "two questions, none insertable, no Copy or Keep";
        }

        /// <summary>
        /// "How did I do?" on a message. The verdict must land on the card with
        /// its line, and a draft that needs work keeps the "Say" label.
        /// </summary>
        private static string CheckCardDraftVerdict()
        {
            // This reuses the same card as the checks before it. These card checks depend on
            // running in the order RunAsync calls them.
            card.Model.SetResult(new Api.SuggestResponse
            {
                DraftRead = "Too keen. Cut the second sentence.",
                DraftGood = false,
                Suggestions = new() { new() { Tone = "warm", Text = "Friday works." } }
            });
            card.UpdateLayout();
            var verdict = Descendants<TextBlock>(card).FirstOrDefault(t => t.Name == "Verdict");
            if (verdict is null || !verdict.IsVisible || verdict.Text != "Too keen. Cut the second sentence.")
                throw new InvalidOperationException("verdict not on the card: " + verdict?.Text);
            // DraftGood is false here, so the label must stay "Say".
            if (card.Model.DraftGood || card.Model.SayLabel != "Say")
                throw new InvalidOperationException("wrong dot or label");
            return $"verdict line {verdict.ActualHeight:0} tall";
        }

        private static string CheckCardVerdictSnap() => Snap(card, Path.Combine(Log.Dir, "smoke-card-verdict.png"));

        private static string CheckCardOutOfReads()
        {
            // A separate card, so the out-of-reads state does not overwrite the main card used by
            // the checks above.
            juiceCard = new Card.CardWindow();
            juiceCard.Model.Header = "Wing";
            juiceCard.Model.SetError(new Api.WingException(
                Api.WingErrorKind.MonthlyLimit, "monthly_limit", 429, null, null)
            {
                CanAddReads = true,
                ResetsOn = "2026-12-01"
            });
            // MonthlyLimit with CanAddReads set must switch the card to the out-of-reads state and
            // offer packs.
            if (!juiceCard.Model.ShowJuice)
                throw new InvalidOperationException("a monthly limit with packs did not become the out-of-reads state");
            if (juiceCard.Model.Juice?.Offer is not Pointing.JuiceOffer.Packs)
                throw new InvalidOperationException("no packs offered");

            juiceCard.ShowAt(Rect.Empty, 1d, new Point(0, 0));
            juiceCard.UpdateLayout();
            return $"out of reads on the card: {juiceCard.ActualWidth:0}x{juiceCard.ActualHeight:0}";
        }

        private static string CheckCardJuiceSnap() =>
            Snap(juiceCard, Path.Combine(Log.Dir, "smoke-card-out-of-reads.png"));

        private static string CheckRing()
        {
            ring = new Pointing.PointerWindow(new Rect(600, 400, 120, 32), 2, "Settings");
            ring.Show();
            // Forced to full opacity so the snapshot shows the window at full strength whatever
            // opacity it started with.
            ring.Opacity = 1;
            ring.UpdateLayout();
            return $"ring window {ring.ActualWidth:0}x{ring.ActualHeight:0}";
        }

        private static string CheckRingSnap() => Snap(ring, Path.Combine(Log.Dir, "smoke-ring.png"));

        private static string CheckBarSnap(string state) =>
            Snap(bar, Path.Combine(Log.Dir, "smoke-bar-" + state + ".png"));

        /// <summary>
        /// One state of the ask bar, shown and measured.
        /// </summary>
        private static string CheckBarState(string state)
        {
            bar = new Pointing.AskBarWindow("Chrome", sensitive: false);
            bar.Show();
            bar.SmokeState(state);
            bar.UpdateLayout();
            // A bar under 60 tall in any state fails that state.
            if (bar.ActualHeight < 60)
                throw new InvalidOperationException($"bar {state} is {bar.ActualHeight} tall");
            return $"{state}: {bar.ActualWidth:0}x{bar.ActualHeight:0}";
        }

        private static string CheckCopyPickerState(string state)
        {
            picker = new Pocket.PocketPickerWindow("Mail");
            picker.Show();
            picker.SmokeState(state);
            picker.UpdateLayout();
            // A picker under 100 tall fails that state.
            if (picker.ActualHeight < 100)
                throw new InvalidOperationException($"picker {state} is {picker.ActualHeight} tall");
            return $"{state}: {picker.ActualWidth:0}x{picker.ActualHeight:0}";
        }

        private static string CheckPickerSnap(string state) =>
            Snap(picker, Path.Combine(Log.Dir, "smoke-copy-" + state + ".png"));

        /// <summary>
        /// The shelf with three slips, plain and after a whole-list copy.
        /// </summary>
        private static string CheckPocketState(string state)
        {
            shelf = new Pocket.PocketWindow();
            // Skips the first sample and keeps three, to match the "Copied 3." note in the copied
            // state.
            foreach (var text in Pocket.PocketPickerWindow.SamplePieces.Skip(1).Take(3))
                shelf.Model.Keep(text, "Mail", out _);
            if (state == "copied") { shelf.Model.Note = "Copied 3."; shelf.Model.Tip = "Ctrl+V pastes all 3"; }

            shelf.ShowShelf();
            shelf.Opacity = 1;
            shelf.UpdateLayout();
            return $"{state}: {shelf.ActualWidth:0}x{shelf.ActualHeight:0}";
        }

        private static string CheckPocketSnap(string state) =>
            Snap(shelf, Path.Combine(Log.Dir, "smoke-pocket-" + state + ".png"));

        /// <summary>
        /// The bar's grip, width and place rules, checked without a window.
        /// </summary>
        private static string CheckBarHand()
        {
            var problems = Pointing.BarHand.SelfTest();
            if (problems.Count > 0)
                throw new InvalidOperationException(string.Join("; ", problems));
            return "grips, widths and places";
        }

        private static string CheckBarHandSnap() =>
            Snap(first, Path.Combine(Log.Dir, "smoke-bar-hand.png"));

        /// <summary>
        /// A first bar, pulled by its hand in the steps state; where it ends
        /// up is kept in <c>left</c> for the next bar to be measured against.
        /// </summary>
        private static string CheckBarHandAppliesOnOpen()
        {
            first = new Pointing.AskBarWindow("Chrome", sensitive: false);
            first.Show();
            first.SmokeState("steps");
            first.UpdateLayout();

            var hand = first.SmokeHand();
            if (hand.Count > 0)
                throw new InvalidOperationException(string.Join("; ", hand));

            // Recorded while the first bar is still open. It is the reference
            // CheckBarHandRemembered compares the second bar against.
            left = (first.Left, first.Top, first.Width);
            return $"pulled to {first.Width:0} wide, {first.ActualHeight:0} tall, left at {first.Left:0},{first.Top:0}";
        }

        /// <summary>
        /// A second bar, opened after the first was closed.
        /// </summary>
        private static string CheckBarHandOpenedWindow()
        {
            second = new Pointing.AskBarWindow("Chrome", sensitive: false);
            second.Show();
            second.UpdateLayout();
            return "opened";
        }

        /// <summary>
        /// The second bar opens with the width and place the first was left at.
        /// </summary>
        private static string CheckBarHandRemembered()
        {
            // Width may differ by up to 0.5 and position by up to 1.5 before this counts as not
            // remembered.
            if (Math.Abs(second.Width - left.Width) > 0.5 ||
                Math.Abs(second.Left - left.Left) > 1.5 || Math.Abs(second.Top - left.Top) > 1.5)
                throw new InvalidOperationException(
                    $"opened {second.Width:0} wide at {second.Left:0},{second.Top:0}; " +
                    $"left {left.Width:0} wide at {left.Left:0},{left.Top:0}");

            return $"{second.Width:0} wide at {second.Left:0},{second.Top:0}";
        }

        /// <summary>
        /// Putting back returns the bar to its default width and forgets its place.
        /// </summary>
        private static string CheckBarHandPutBack()
        {
            second.PutBack(Pointing.BarGrip.Handle);
            second.UpdateLayout();

            // 620 is the width a put-back must return to. A NaN BarX shows the remembered place
            // was forgotten.
            if (Math.Abs(second.Width - 620) > 0.5 || !double.IsNaN(Settings.Shared.BarX))
                throw new InvalidOperationException(
                    $"{second.Width:0} wide, place {Settings.Shared.BarX}");

            return $"back to {second.Width:0} wide at {second.Left:0},{second.Top:0}";
        }

        // ------------------------------------------------------------ capture

        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first over visual children only, parents before children, root excluded.
            // Elements not yet realized are not found.
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T hit) yield return hit;
                foreach (var deeper in Descendants<T>(child)) yield return deeper;
            }
        }

        private static string Snap(System.Windows.Window w, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Scale 2 renders at 192 dpi. For example, a 300x200 window becomes a 600x400 PNG.
            const double scale = 2.0;
            // Max(1, …) keeps a zero-size window from asking for a zero-pixel bitmap, which
            // RenderTargetBitmap rejects.
            var bmp = new RenderTargetBitmap(
                (int)Math.Max(1, Math.Ceiling(w.ActualWidth * scale)),
                (int)Math.Max(1, Math.Ceiling(w.ActualHeight * scale)),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            // Renders the window's content rather than the window, so the content must be a Visual
            // or the cast throws.
            bmp.Render((System.Windows.Media.Visual)w.Content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(file);
            encoder.Save(fs);
            return $"{bmp.PixelWidth}x{bmp.PixelHeight} -> {file}";
        }

        // ------------------------------------------------------------ driver

        public static async Task RunAsync(string[] args)
        {
            // The first argument after --smoke that is not a switch names the report file.
            var outFile = args.SkipWhile(a => a != "--smoke").Skip(1).FirstOrDefault(a => !a.StartsWith("--"))
                          ?? Path.Combine(Log.Dir, "smoke.txt");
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
            Check("dpapi", () =>
            {
                TokenStore.WriteVerifier("smoke-verifier-roundtrip");
                var back = TokenStore.ReadVerifier();
                // The verifier is deleted before the comparison, so a mismatch still leaves no
                // test verifier behind.
                TokenStore.DeleteVerifier();
                if (back != "smoke-verifier-roundtrip") throw new InvalidOperationException("roundtrip mismatch");
                return "verifier encrypted, decrypted and deleted";
            });
            Check("wing-protocol", CheckProtocol, required: true);
            await CheckAsync("link-pipe", async () =>
            {
                using var stop = new CancellationTokenSource();
                // Continuations run asynchronously, so the listener's callback thread does not go
                // on to run the rest of this check inline.
                var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                Links.Listen(l => got.TrySetResult(l), stop.Token);
                await Task.Delay(300);                              // let the server reach its first accept
                if (!Links.SendToRunning("wing://smoke/ping"))
                    throw new InvalidOperationException("pipe connect failed");
                // If no link arrives within 5 seconds, WaitAsync throws a TimeoutException and the
                // check fails.
                var heard = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
                stop.Cancel();
                if (heard != "wing://smoke/ping")
                    throw new InvalidOperationException("wrong link: " + heard);
                return "second-launch hand-off delivered";
            });
            Check("clipboard", () =>
            {
                // Passing true keeps the text on the clipboard after this process exits.
                System.Windows.Clipboard.SetDataObject("wing smoke clipboard", true);
                if (System.Windows.Clipboard.GetText() != "wing smoke clipboard") throw new InvalidOperationException("roundtrip mismatch");
                return "set and read back";
            });
            // Both are nulled before the checks that create them. If creation throws, the snapshot
            // checks then fail on null and land as warnings, instead of capturing a stale window.
            orb = null; card = null;
            Check("orb", CheckOrb, required: true);
            Check("card", CheckCard, required: true);

            // Windows need a message pump between drawing and capturing.
            await Task.Delay(1500);
            Check("snap-orb", CheckOrbSnap, required: false);
            Check("snap-card", CheckCardSnap, required: false);
            Check("card-paper", CheckCardPaper, required: true);
            Check("snap-card-lit", CheckCardLit, required: false);
            Check("card-thread-next", CheckCardThread, required: true);
            Check("snap-card-thread", CheckCardThreadSnap, required: false);
            Check("card-page-asks", CheckCardPageAsks, required: true);
            Check("card-draft-verdict", CheckCardDraftVerdict, required: true);
            Check("snap-card-verdict", CheckCardVerdictSnap, required: false);

            // The logic checks shared with SmokeLogic.
            foreach (var (name, run) in SmokeLogic.Checks())
                Check(name, run, required: true);
            Check("serif-font", CheckSerif, required: true);
            // Set before any bar is built, so every bar state below is built with it on.
            Wing.Pointing.SpriteLoop.Still = true;

            // The bar field is nulled before each state. If that state's window fails to build,
            // the snapshot is skipped rather than taken of the previous, already closed bar.
            foreach (var state in new[] { "ask", "looking", "steps", "hover", "answer", "error", "done", "out-of-reads", "out-of-reads-pending", "out-of-asks" })
            {
                bar = null;
                Check("bar-" + state, () => CheckBarState(state), required: true);
                await Task.Delay(500);
                if (bar is not null)
                {
                    Check("snap-bar-" + state, () => CheckBarSnap(state), required: false);
                    bar.Close();
                }
            }

            Check("bar-hand-rules", CheckBarHand, required: true);
            {
                // Start from no remembered place, and put the user's back afterwards.
                var kept = (Settings.Shared.BarX, Settings.Shared.BarTop, Settings.Shared.BarWidth);
                // NaN means no remembered place or width. This is the same value
                // CheckBarHandPutBack expects after a put-back.
                Settings.Shared.BarX = Settings.Shared.BarTop = Settings.Shared.BarWidth = double.NaN;
                first = null;
                second = null;
                left = (0, 0, 0);

                Check("bar-hand", CheckBarHandAppliesOnOpen, required: true);
                await Task.Delay(300);
                if (first is not null)
                    Check("snap-bar-hand", CheckBarHandSnap, required: false);

                // The first bar must be closed before the second opens, because the second is
                // expected to open where the first was left.
                first?.Close();
                Check("bar-hand-reopen", CheckBarHandOpenedWindow, required: true);
                await Task.Delay(600);
                // Null only if the reopened bar failed to build.
                if (second is not null)
                {
                    Check("bar-hand-remembered", CheckBarHandRemembered, required: true);
                    Check("bar-hand-put-back", CheckBarHandPutBack, required: true);
                    second.Close();
                }

                // Check never throws, so this restore is reached even when the bar-hand checks
                // fail. The user's own place and width are saved back.
                var (x, top, width) = kept;
                Settings.Shared.BarX = x; Settings.Shared.BarTop = top; Settings.Shared.BarWidth = width;
                Settings.Shared.Save();
            }

            juiceCard = null;
            Check("card-out-of-reads", CheckCardOutOfReads, required: true);
            await Task.Delay(500);
            if (juiceCard is not null)
            {
                Check("snap-card-out-of-reads", CheckCardJuiceSnap, required: false);
                juiceCard.Close();
            }

            ring = null;
            Check("ring", CheckRing, required: true);
            await Task.Delay(400);
            if (ring is not null)
            {
                Check("snap-ring", CheckRingSnap, required: false);
                ring.Close();
            }

            foreach (var state in new[] { "looking", "list", "ticked", "find", "nothing" })
            {
                picker = null;
                Check("copy-" + state, () => CheckCopyPickerState(state), required: true);
                await Task.Delay(500);
                if (picker is not null)
                {
                    Check("snap-copy-" + state, () => CheckPickerSnap(state), required: false);
                    picker.Close();
                }
            }
            Check("copy-pieces", CheckPieces, required: true);

            foreach (var state in new[] { "copied", "list" })
            {
                shelf = null;
                Check("pocket-" + state, () => CheckPocketState(state), required: true);
                await Task.Delay(500);
                if (shelf is not null)
                {
                    Check("snap-pocket-" + state, () => CheckPocketSnap(state), required: false);
                    shelf.Model.Clear();
                    shelf.Close();
                }
            }

            // CheckAsync has no optional form, so a failure here always counts.
            await CheckAsync("uia-read", CheckUiaReadAsync);
            Check("double-tap", CheckDoubleTap, required: true);
            Check("hotkey", CheckHotKey, required: false);          // refusal is informative, not a defect
            Check("pocket", CheckPocket, required: true);
            Check("keyboard-hook", CheckKeyboardHook, required: false);
            Check("speech", CheckSpeech, required: false);

            // The count covers required checks only. Warnings appear in the report but not here.
            Lines.Add(_failed == 0 ? "SMOKE PASS" : $"SMOKE FAIL ({_failed} required checks failed)");
            Directory.CreateDirectory(Path.GetDirectoryName(outFile));
            File.WriteAllLines(outFile, Lines);
            // The failure count is both the exit code and the Shutdown code.
            Environment.ExitCode = _failed;
            Application.Current.Shutdown(_failed);
        }

        private static string CheckSerif()
        {
            // A build that fails to pack the font falls back silently, so ask
            // for the family and check that its glyphs load.
            var tf = new Typeface(Pointing.BarStyle.Voice, System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            // False when no font with this family can supply glyphs.
            if (!tf.TryGetGlyphTypeface(out var gt))
                throw new InvalidOperationException("Instrument Serif did not load from the app's resources");
            return "Instrument Serif: " + gt.FamilyNames.Values.FirstOrDefault();
        }

        /// <summary>
        /// Like Check, but always required: any exception is a FAIL.
        /// </summary>
        private static async Task CheckAsync(string name, Func<Task<string>> run)
        {
            try { Pass(name, await run()); }
            catch (Exception ex) { Fail(name, ex.GetType().Name + ": " + ex.Message); }
        }

        // ------------------------------------------------------------ live windows (see RunAsync)
        private static Orb.OrbWindow orb;
        /// <summary>
        /// These fields carry each window from the check that builds it to its snapshot check,
        /// across the awaits in RunAsync.
        /// </summary>
        private static Card.CardWindow card;
        private static Card.CardWindow juiceCard;
        private static Pointing.PointerWindow ring;
        private static Pointing.AskBarWindow bar;
        private static Pointing.AskBarWindow first;
        private static Pocket.PocketPickerWindow picker;
        private static Pocket.PocketWindow shelf;
        private static Pointing.AskBarWindow second;
        /// <summary>
        /// Where the first bar was left, for comparison with the second.
        /// </summary>
        private static (double Left, double Top, double Width) left;
    }
}
