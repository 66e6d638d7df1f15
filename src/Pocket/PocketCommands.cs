using System.Text.RegularExpressions;

namespace Wing.Pocket;

/// Turns what the user said into the pocket action they meant, or nothing.
///
/// Empty is right most of the time, so the patterns are anchored and narrow;
/// anything else that mentions the pocket is passed on whole as a Refine.
public static class PocketCommands
{
    /// Returns (kind, payload): what the instruction is for, and for Refine
    /// that instruction itself.
    public static (PocketCommandKind kind, string text)? Parse(string words)
    {
        // w is a cleaned copy used only for matching. Refine passes on the original words,
        // trimmed. Apostrophes vanish rather than becoming spaces, so "What's in my pocket?"
        // becomes "whats in my pocket".
        var w = (words ?? "").ToLowerInvariant();
        w = Regex.Replace(w, @"[’']", "");
        w = Regex.Replace(w, @"[^a-z0-9 ]+", " ");
        w = Regex.Replace(w, @" +", " ").Trim();
        // Input that is all punctuation or blank gives no action.
        if (w.Length == 0) return null;

        // The first match wins. The Refine catch-all is tested last, because it would also take
        // every phrase above that mentions the pocket.
        if (Rx(@"^(show|open|whats in|what is in|see|check|look in) (me )?(the |my )?pocket( please)?$"))
            return (PocketCommandKind.Show, "");

        // "copy some things from this page", "pick what to keep": ask for a
        // choice of what is on screen.
        if (Rx(@"^(copy|keep|grab|save|pick|take) (some|several|a few|many|multiple|the|those|these|all the|a couple of) (things|texts|bits|pieces|parts|lines|messages|items|files|ones)( (from|on|off) (this|the) (screen|page|window|chat))?( please)?$")
            || Rx(@"^(pick|choose|select) (what|things|which ones|stuff|pieces) to (keep|copy|save|pocket)\b")
            || Rx(@"^(what|which) (can|should|do) i (copy|keep)( here| (from|on) (here|this|the screen|the page))?$")
            || Rx(@"^(copy|keep|grab) (things|stuff|texts|text|bits) (from|off|on) (this|the) (screen|page|window|chat)( please)?$")
            || Rx(@"^(look at|read) (this|the) (screen|page|window) and (ask|see|tell) (me )?what (i can |to )?(copy|keep)\b")
            || Rx(@"^(copy|keep)( things| stuff| texts)?( from (this|the) (screen|page|window))?( please)?$"))
            return (PocketCommandKind.Pick, "");

        if (Rx(@"^(empty|clear|forget|wipe|dump|throw away|delete) (everything in |all of |whats in )?(the |my )?pocket( please)?$"))
            return (PocketCommandKind.Clear, "");

        // These end in \b, not $, so trailing words still count: "paste them all into the email"
        // is PasteAll. Putting it all in the pocket is keeping it, not pasting.
        if (Rx(@"^paste (them |it |these )?all\b")
            || Rx(@"^paste everything( (in|from) (the |my )?pocket)?( please)?$")
            || Rx(@"^paste (the )?(whole )?(the |my )?pocket( please)?$")   // "paste the pocket"
            || Rx(@"^put (them |it )?all in\b(?! (the |my )?pocket\b)"))
            return (PocketCommandKind.PasteAll, "");

        // "paste the next one", "next please": one slip, in order.
        if (Rx(@"^paste( the)?( next| first| oldest)?( one| slip)?( (from|in|out of) (the |my )?pocket)?( please)?$")
            || Rx(@"^(next|next one|next slip)( please)?$")
            || Rx(@"^paste (one|a slip) (from|out of) (the |my )?pocket( please)?$"))
            return (PocketCommandKind.PasteNext, "");

        // Keep needs an object or "for later". The trailing phrases may repeat, as in "keep this
        // for later please".
        if (Rx(@"^(keep|pocket|save|copy|grab|hold|stash|put away|hold on to|hang on to) (this|that|it|these|those|the (highlight|selection|selected (text|files?|words)|highlighted (text|words))|what(s| is| i) (highlighted|selected|in front( of me)?|on (the |my )?screen|copied))( for later| (in|into|to) (the |my )?pocket| (in|into|to) wings pocket| please)*$")
            || Rx(@"^(add|put) (this|that|it|these|those|the (highlight|selection|selected (text|files?|words)|highlighted (text|words))|what(s| is| i) (highlighted|selected|in front( of me)?|on (the |my )?screen|copied))( all)? (in|into|to) (the |my )?pocket( please)?$")
            || Rx(@"^(keep|save) (it |this |that )?for later$"))
            return (PocketCommandKind.Keep, "");

        // Anything else that touches the pocket, or anything worded the way
        // the user would summarise what they already copied without using the
        // word at all ("all of them I copied", "everything I kept"), is a
        // refine request, passed on in the user's own words.
        if (Rx(@"\b(the |my )?pocket\b")
            || Rx(@"\bslips?\b")
            || Rx(@"\b(everything|all|what|the (things|stuff|bits)) i (copied|kept|saved|grabbed)\b")
            || Rx(@"\b(all|each) of (them|these|those)\b.*\b(copied|kept|saved)\b"))
            return (PocketCommandKind.Refine, (words ?? "").Trim());

        return null;

        // Every pattern runs on the cleaned lower-case text, which is why they spell "whats" with
        // no apostrophe.
        bool Rx(string pattern) => Regex.IsMatch(w, pattern);
    }
}

/// What a pocket instruction is for.
public enum PocketCommandKind
{
    Show,
    Pick,
    Clear,
    PasteAll,
    PasteNext,
    Keep,
    Refine,
}
