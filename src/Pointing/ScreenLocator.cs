using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Wing.Native;
using Wing.Reader;

namespace Wing.Pointing;

/// Finds where on screen a named thing is, so the guide can point at it by
/// looking rather than trusting the model's pixel guess. The model names,
/// and this verifies and places.
///
/// First the app's accessibility tree is walked, breadth first, under a time
/// and node budget; if nothing there carries the name, the window's pixels
/// are read for the words instead.
public static class ScreenLocator
{
    /// Budget for the walk. The model waits on this before it may speak.
    public static readonly TimeSpan FullBudget = TimeSpan.FromMilliseconds(600);

    /// Tight budget for the idle trail, which must never queue behind itself.
    public static readonly TimeSpan QuickBudget = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Cap on elements visited in one walk, alongside the time budget; whichever runs out first
    /// ends the walk with the best match so far.
    /// </summary>
    const int MaxNodes = 6000;

    public sealed record Found(AutomationElement Element, Rect Rect);

    /// The thing to find is the last part of a `A > B` path, or the whole
    /// label when there is no path.
    public static string Needle(string target) =>
        Normalise(target.Split(">")[^1]);

    /// The model sometimes supplies a breadcrumb path -- `Files > Projects` --
    /// so this splits it into its non-empty parts.
    public static List<string> Parts(string target) =>
        target.Split(">").Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>
    /// Lower-cases and drops ellipses and ampersands, so "Save &amp;As…" becomes "save as". Curly
    /// quotes become straight ones before the trim, so they are trimmed too.
    /// </summary>
    public static string Normalise(string s) =>
        s.ToLowerInvariant()
         .Replace("…", "")
         .Replace("...", "")
         .Replace("&", "")
         .Replace('’', '\'')
         .Replace('‘', '\'')
         .Trim(' ', '\t', '\n', ':', '"', '\'', '“', '”');

    /// 3 = exact, 2 = the name leads, 1 = a short label that contains the
    /// needle, 0 = not this. Containment is capped at 1 because the contained
    /// reading is often the sentence or paragraph around it, not the thing
    /// that IS the name.
    public static int Score(string raw, string needle)
    {
        string c = Normalise(raw);
        // An empty needle or an empty name never scores, so unnamed elements are never a match.
        if (needle.Length == 0 || c.Length == 0) return 0;
        if (c == needle) return 3;
        // The name leads as a whole word ("open" in "open recent"), or runs at most 3 characters
        // past it ("save" in "saved"). Below that, containment needs text no longer than max(3 ×
        // needle, needle + 24): 28 characters for a 4-letter needle, 45 for a 15-letter one.
        if (c.StartsWith(needle + " ") || (c.StartsWith(needle) && c.Length <= needle.Length + 3))
            return 2;
        // The contained reading only fires on text shaped like a label, and
        // as a whole word; the needle is escaped so punctuation in it stays literal.
        if (c.Length <= Math.Max(needle.Length * 3, needle.Length + 24)
            && Regex.IsMatch(c, @"\b" + Regex.Escape(needle) + @"\b"))
            return 1;
        return 0;
    }

    public static async Task<Rect?> FindAsync(string target, IntPtr hwnd)
    {
        string needle = Needle(target);
        // A one-letter needle would match almost anything, and a zero handle has no window to walk
        // or read.
        if (needle.Length < 2 || hwnd == IntPtr.Zero) return null;
        // Off the UI thread, and the budget is the ceiling not the floor: the
        // walk usually stops the instant it has an exact name.
        Found? found = await Task.Run(() => Find(needle, hwnd, FullBudget));
        if (found is not null) return found.Rect;

        // Pixel reading ranks words with the same Score, so both paths agree on what counts as a
        // match.
        return await OcrFallback.FindWordsAsync(hwnd, needle, Score);
    }

    public static Found? Find(string needle, IntPtr hwnd, TimeSpan budget)
    {
        try
        {
            var roots = Roots(hwnd);
            var walker = TreeWalker.ControlViewWalker;
            var queue = new Queue<AutomationElement>(roots);
            var sw = Stopwatch.StartNew();
            int visited = 0;
            (int score, double area, Rect rect, AutomationElement el)? best = null;

            // A walk cut short by the node cap or the budget still returns its best so far, which
            // may be weaker than a match deeper in the tree.
            while (queue.Count > 0 && visited < MaxNodes && sw.Elapsed < budget)
            {
                var el = queue.Dequeue();
                visited++;
                // An element can vanish mid-walk; it is skipped along with its children, and the
                // walk goes on.
                try
                {
                    var info = el.Current;
                    if (!info.IsOffscreen)
                    {
                        int score = Score(info.Name ?? "", needle);
                        // The value and then the help text are read only when the name scored 0,
                        // so a name match is never replaced by a better value match.
                        if (score == 0 && el.TryGetCurrentPattern(ValuePattern.Pattern, out object vp))
                            score = Score(((ValuePattern)vp).Current.Value ?? "", needle);
                        if (score == 0 && !string.IsNullOrEmpty(info.HelpText))
                            score = Score(info.HelpText, needle);

                        var r = info.BoundingRectangle;
                        // Slivers under 4 pixels and elements 2400 wide or 1200 tall and up are
                        // not taken as the target, whatever their score.
                        if (score > 0 && !r.IsEmpty && r.Width >= 4 && r.Height >= 4
                            && r.Width < 2400 && r.Height < 1200)
                        {
                            // 60000 is, for example, a 300 × 200 box.
                            double area = r.Width * r.Height;
                            // A higher score wins; on a tie the smaller element wins, so a tight
                            // control beats a larger one carrying the same name.
                            if (best is null || score > best.Value.score
                                || (score == best.Value.score && area < best.Value.area))
                            {
                                best = (score, area, r, el);
                                // An exact name on a normal-sized element: stop.
                                if (score == 3 && area < 60000) break;
                            }
                        }
                    }

                    // Children are queued even under offscreen or unmatched elements.
                    // Breadth-first order means shallower elements are scored first.
                    var child = walker.GetFirstChild(el);
                    while (child is not null) { queue.Enqueue(child); child = walker.GetNextSibling(child); }
                }
                catch (ElementNotAvailableException) { }
            }

            return best is null ? null : new Found(best.Value.el, best.Value.rect);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. Null here sends FindAsync on to reading pixels.
            Log.Write($"locate uia: {ex.GetType().Name}");
            return null;
        }
    }

    /// A found element's rectangle now, or null if it has gone or is hidden.
    public static Rect? Refresh(Found f)
    {
        try
        {
            var info = f.Element.Current;
            var r = info.BoundingRectangle;
            // Uses the same 4-pixel minimum as the walk; any failure reading the element counts as
            // gone.
            return (info.IsOffscreen || r.IsEmpty || r.Width < 4 || r.Height < 4) ? null : r;
        }
        catch { return null; }
    }

    static List<AutomationElement> Roots(IntPtr hwnd)
    {
        var list = new List<AutomationElement>();
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            list.Add(root);

            // Some surfaces expose their content as a sibling root owned by
            // the same process. Keep the exact root first, then add visible
            // same-process roots so that content is searched too.
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            // The process id property holds an int, so the native uint is cast to match.
            var condition = new PropertyCondition(AutomationElement.ProcessIdProperty, (int)pid);
            foreach (AutomationElement el in AutomationElement.RootElement.FindAll(
                TreeScope.Children, condition))
            {
                try
                {
                    // The exact root is already first in the list; Compare keeps it from being
                    // added and walked twice.
                    if (!Automation.Compare(el, root) && !el.Current.IsOffscreen)
                        list.Add(el);
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// Names and help texts of the element under a point and of its parent,
    /// innermost first.
    public static List<string> LabelsAt(Point px)
    {
        var labels = new List<string>();
        try
        {
            var el = AutomationElement.FromPoint(px);
            // Only the element and its parent are read; within each, the name comes before the
            // help text.
            for (int depth = 0; depth < 2 && el is not null; depth++)
            {
                var info = el.Current;
                if (!string.IsNullOrEmpty(info.Name)) labels.Add(info.Name);
                if (!string.IsNullOrEmpty(info.HelpText)) labels.Add(info.HelpText);
                el = TreeWalker.ControlViewWalker.GetParent(el);
            }
        }
        catch { }
        return labels;
    }
}
