using System.Windows.Automation;
using System.Windows.Automation.Text;
using Wing.Ambient;
using Wing.Input;
using Wing.Native;

namespace Wing.Reader;

/// <summary>What's highlighted and the words in a text box in the window the user is in.</summary>
public static class Selection
{
    public const int MaxCharacters = 12000;

    private const int VkC = 0x43;
    private const int VkMenu = 0x12;

    private static readonly Condition TextHolders = new OrCondition(
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

    private static readonly string[] HighlightWords =
    [
        "highlight", "selected", "selection", "what i selected", "this part", "this bit",
        "this line", "this sentence", "this paragraph", "these words", "this phrase",
        "marked text", "the text i",
    ];

    private static readonly string[] VersionWords =
    [
        "rewrite", "reword", "rephrase", "redo", "shorten", "shorter", "longer", "expand", "tighten",
        "polish", "fix", "improve", "better", "make it", "make this", "make these", "make that",
        "translate", "proofread", "formal", "casual", "punchier", "punchy", "warmer", "clearer",
        "simpler", "simplify", "grammar", "spelling", "concise", "professional",
        "friendlier", "softer", "stronger", "sound", "word this", "word it", "put this", "put it",
        "say this", "say it", "version", "cleaner", "crisper", "tone", "nicer", "sharper",
        "less", "more",
    ];

    /// <summary>
    /// What is highlighted in the given window, read through UI Automation.
    /// </summary>
    public static Highlight? Current(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return null;
        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);

            // First: the text holder the user has focus inside of, or the
            // nearest one above it. Only when that gives nothing do we go
            // looking through the window.
            var focused = AutomationElement.FocusedElement;
            if (focused is not null && focused.Current.ProcessId == (int)pid)
            {
                if (focused.Current.IsPassword) return null;

                var box = focused;
                for (var i = 0; i < 10 && box is not null; i++)
                {
                    // A holder with nothing highlighted sends the search on through the window.
                    if (box.TryGetCurrentPattern(TextPattern.Pattern, out var p))
                    {
                        if (In(box, (TextPattern)p) is { } found) return found;
                        break;
                    }
                    box = TreeWalker.ControlViewWalker.GetParent(box);
                }
            }

            // Otherwise look through the window's edit and document controls.
            var root = AutomationElement.FromHandle(hwnd);

            // FindAll reads the whole tree in a single call into UI Automation,
            // so ask for the controls this answers for rather than walking the
            // lot and testing each one, which spends most of this time crossing
            // the process boundary to do it.
            var candidates = root.FindAll(TreeScope.Descendants, TextHolders);
            for (var i = 0; i < Math.Min(candidates.Count, 120); i++)
            {
                var el = candidates[i];
                try
                {
                    if (el.Current.IsPassword || el.Current.IsOffscreen) continue;
                    if (!el.TryGetCurrentPattern(TextPattern.Pattern, out var p)) continue;

                    var got = In(el, (TextPattern)p);
                    if (got is not null) return got;
                }
                catch (ElementNotAvailableException) { }
            }
        }
        catch (Exception ex) { Log.Write("selection: " + ex.Message); }
        return null;
    }

    /// <summary>The highlight inside one text holder, or nothing if there is none.</summary>
    private static Highlight? In(AutomationElement el, TextPattern tp)
    {
        TextPatternRange[] ranges;
        try { ranges = tp.GetSelection(); } catch { return null; }
        if (ranges is null || ranges.Length == 0) return null;

        var text = string.Join("\n", ranges.Select(r => { try { return r.GetText(MaxCharacters); } catch { return ""; } }))
                       .Trim();
        if (text.Length == 0) return null;

        // A large holder that highlights all of itself is one the user never
        // selected anything in.
        string? all = null;
        try { all = tp.DocumentRange.GetText(MaxCharacters); } catch { }
        if (all is not null && all.Trim() == text && all.Length > 400) return null;

        // Whether the holder can be written into.
        var type = el.Current.ControlType;
        var editable = type == ControlType.Edit ||
                       type == ControlType.Document ||
                       el.TryGetCurrentPattern(ValuePattern.Pattern, out _);
        return new Highlight(text.Length > MaxCharacters ? text[..MaxCharacters] : text,
                             ranges[0], el, all, editable);
    }

    /// <summary>Whether the highlight is still what the user has highlighted.</summary>
    public static bool StillSelected(Highlight h)
    {
        if (h.Element is null) return false;
        try
        {
            if (!h.Element.TryGetCurrentPattern(TextPattern.Pattern, out var p)) return false;
            var now = string.Join("\n", ((TextPattern)p).GetSelection()
                                      .Select(r => r.GetText(MaxCharacters))).Trim();

            // Still the same text, or the start of it. A selection that
            // shrank to the start of the old one counts as the same
            // question; one somewhere else does not.
            return now.Length > 0 && (now == h.Text || h.Text.StartsWith(now, StringComparison.Ordinal));
        }
        catch { return false; }
    }

    /// <summary>
    /// Selects the highlight again, so the paste lands where it was made. Quietly,
    /// because if something else changed the window and took the range with it there
    /// is nothing to select.
    /// </summary>
    public static bool Reselect(Highlight h)
    {
        if (h.Range is null) return false;
        try
        {
            if (h.Range.GetText(MaxCharacters).Trim() != h.Text) return false;
            h.Range.Select();
            return true;
        } 
        catch 
        {
            return false;
        }
    }

    /// <summary>
    /// What is highlighted in whatever window has the user's attention,
    /// taken by putting Ctrl+C through to it and reading the clipboard. Every
    /// program answers to this, native ones included, because it is what the
    /// program itself does when a user does it. Takes a moment, so it
    /// is only worth asking once there is nothing better on offer.
    /// </summary>
    public static async Task<(string? text, List<string>? files)> ViaClipboardContentAsync(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || NativeMethods.GetForegroundWindow() != hwnd) return (null, null);

        // A password box is nothing to copy from.
        try
        {
            if (AutomationElement.FocusedElement is { } f && f.Current.IsPassword)
                return (null, null);
        }
        catch { }

        // Everything on the clipboard, so it goes back the way it was found
        // once what is copied here has been read. Programs keep links, sizes
        // and fonts on the clipboard as well as the words, so putting back
        // only what can be written as text would lose all of those.
        System.Windows.DataObject? saved = null;
        try
        {
            if (System.Windows.Clipboard.GetDataObject() is { } current)
            {
                saved = new System.Windows.DataObject();
                foreach (var format in current.GetFormats(autoConvert: false))
                    try { if (current.GetData(format, autoConvert: false) is { } v) saved.SetData(format, v); } catch { }
            }
        }
        catch { }
        var before = NativeMethods.GetClipboardSequenceNumber();

        // The modifier keys pressed to start this have to be let go of
        // first or this copies the wrong thing.
        await Paster.WaitModifiersUpAsync();
        Paster.SendCtrl(VkC);

        for (var waited = 0; NativeMethods.GetClipboardSequenceNumber() == before && waited < 14; waited++)
            await Task.Delay(30);
        if (NativeMethods.GetClipboardSequenceNumber() == before) return (null, null);

        string? text = null;
        List<string>? files = null;
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                files = [.. System.Windows.Clipboard.GetFileDropList().Cast<string>()
                                                  .Where(p => !string.IsNullOrWhiteSpace(p))];
                if (files.Count == 0) files = null;
            }
            if (files is null && System.Windows.Clipboard.ContainsText())
                text = System.Windows.Clipboard.GetText().Trim();
        }                                                         
        catch { }

        // What was copied was only copied to be read here; putting the
        // user's own clipboard back means anything they paste afterwards
        // gets what they meant to paste rather than our Ctrl+C's leftovers.
        if (saved is not null)
            try { System.Windows.Clipboard.SetDataObject(saved, copy: true); } catch { }

        if (text is not null && text.Length > MaxCharacters) text = text[..MaxCharacters];
        return (string.IsNullOrEmpty(text) ? null : text, files);
    }


    /// <summary>Selection alone, kept for anything that only wants words.</summary>
    public static async Task<string?> ViaClipboardAsync(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || NativeMethods.GetForegroundWindow() != hwnd) return null;

        try
        {
            if (AutomationElement.FocusedElement is { } f && f.Current.IsPassword)
                return null;
        }
        catch { }

        System.Windows.DataObject? saved = null;
        try
        {
            if (System.Windows.Clipboard.GetDataObject() is { } current)
            {
                saved = new System.Windows.DataObject();
                foreach (var format in current.GetFormats(autoConvert: false))
                    try { if (current.GetData(format, autoConvert: false) is { } v) saved.SetData(format, v); } catch { }
            }
        }
        catch { }
        var before = NativeMethods.GetClipboardSequenceNumber();

        // Give a held Alt a short moment to be let go of.
        for (var i = 0; i < 20 && NativeMethods.IsKeyDown(VkMenu); i++)
            await Task.Delay(25);
        Paster.SendCtrl(VkC);

        for (var waited = 0; NativeMethods.GetClipboardSequenceNumber() == before && waited < 14; waited++)
            await Task.Delay(30);
        if (NativeMethods.GetClipboardSequenceNumber() == before) return null;

        string? text = null;
        try
        {
            text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText().Trim() : null;
        }
        catch { }

        if (saved is not null)
            try { System.Windows.Clipboard.SetDataObject(saved, copy: true); } catch { }

        if (string.IsNullOrEmpty(text)) return null;
        return text.Length > MaxCharacters ? text[..MaxCharacters] : text;
    }

    /// <summary>
    /// The text someone is in the middle of typing in the window in front
    /// of them. Only where it can be read, excludes the address bar
    /// because that is where typed searches come from.
    /// </summary>
    public static string? Draft(IntPtr hwnd, string appKey)
    {
        if (hwnd == IntPtr.Zero || AmbientPolicy.IsDenied(appKey)) return null;

        // The box that has focus, because that is where the user's own hand
        // is. Otherwise the window's compose box.
        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);

            if (AutomationElement.FocusedElement is { } focused
                && focused.Current.ProcessId == (int)pid)
            {
                if (focused.Current.IsPassword) return null;
                if (focused.Current.ControlType != ControlType.Edit
                    && focused.Current.ControlType != ControlType.Document)
                    return null;

                // Search boxes and address bars hold searches, not drafts.
                var name = (focused.Current.Name ?? "").ToLowerInvariant();
                if (name.Contains("search") || name.Contains("address"))
                    return null;

                return Clean(ValueOf(focused));
            }


            var compose = UiaReader.ComposeOf(hwnd);
            return compose is null ? null : Clean(compose.Value);
        }
        catch (Exception ex) { Log.Write("draft: " + ex.Message); return null; }
    }

    private static string ValueOf(AutomationElement el)
    {
        try
        {
            // The value first, then the text.
            if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var v) &&
                ((ValuePattern)v).Current.Value is { } value &&
                !string.IsNullOrWhiteSpace(value))
                return value;
            if (el.TryGetCurrentPattern(TextPattern.Pattern, out var t))
                return ((TextPattern)t).DocumentRange.GetText(MaxCharacters) ?? "";
        }
        catch { }
        return "";
    }

    private static string? Clean(string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0) return null;

        // Boxes that say what goes in them instead of being filled in are
        // not a draft of anything.
        var lower = v.ToLowerInvariant();
        if (ChatText.ComposeWords.Any(w => lower == w || lower == w + "..." || lower == w + "…"))
            return null;

        return v.Length > MaxCharacters ? v[..MaxCharacters] : v;
    }

    /// <summary>Whether the words ask about what has been highlighted.</summary>
    public static bool MentionsHighlight(string words)
    {
        var w = words.ToLowerInvariant();
        return HighlightWords.Any(w.Contains);
    }

    /// <summary>Whether the words want that same text handed back in another shape.</summary>
    public static bool WantsVersions(string words)
    {
        // Only where a word starts, so "fix" inside "prefix" does not count.
        var padded = " " + new string(
            words.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '\'' ? c : ' ').ToArray()) + " ";
        return VersionWords.Any(w => padded.Contains(" " + w));
    }
}           
