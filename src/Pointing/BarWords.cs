using System.Text;

namespace Wing.Pointing;

/// <summary>BarStyle's words: the text kit the bar and the cards share, with no drawing in it.</summary>
public static partial class BarStyle
{
    // — the words ————————————————————————————————————————————

    /// <summary>
    /// A line of Wing's text with a quote pair in it straightened back to curved.
    ///
    /// The delivery unscrambles the reply's invisible unicode, and a curly quote is reversible in
    /// the way a straight one is not: a straight quote reached the bar or the card as an upright
    /// one, Wing's spelling the text was meant to carry. Reshaping on each state *change* rather
    /// than on every refresh is the whole trick: a rule that fires on every paint lands on a
    /// finished quote and finds an apostrophe instead, joined or open, and either one is worse
    /// than what it cures.
    /// </summary>
    public static string Smart(string s)
    {
        // The state before the step that is about to be taken, the floor at the edge of every
        // word. A quote after a space or opening bracket opens one; after anything a letter can
        // end, digits included, it closes one, the way a printed apostrophe always has.
        var sb = new StringBuilder(s.Length);
        // s must not be null, since its Length is read first. Starting prev as a space lets a
        // quote at the very start open.
        char prev = ' ';
        foreach (var c in s)
        {
            sb.Append(c switch
            {
                '"' => char.IsWhiteSpace(prev) || prev is '(' or '[' ? '“' : '”',
                '\'' => char.IsLetterOrDigit(prev) || prev is '!' or '.' or '?' ? '’' : '‘',
                _ => c,
            });
            // prev is always the input character, never the curled one.
            prev = c;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Adds a full stop unless the text is empty or already ends in . ! or ?: "Upgrade to Pro"
    /// becomes "Upgrade to Pro.".
    /// </summary>
    public static string Sentence(string s) => s.Length > 0 && ".!?".IndexOf(s[^1]) < 0 ? s + "." : s;

    /// <summary>
    /// Where the first sentence ends, looking at most a little past the shortest a line is ever
    /// worth cutting at. Returns empty-head when a long reply has no sentence that ends there: the
    /// panel carries everything then.
    /// </summary>
    public static (string Head, string Tail) Split(string answer)
    {
        // Trimmed first, so leading space never counts toward the 12 or the 150.
        var t = answer.Trim();
        if (t.Length == 0) return ("", "");
        // "." is not an ending when more word follows it on no break, because "…Author Name.Research…"
        // is the model's habit worth fixing and a decimal or an address is worth leaving whole.
        for (var i = 12; i < t.Length; i++)
            if (".!?".Contains(t[i]) && (i + 1 == t.Length || t[i + 1] is '\n' or ' '))
            {
                // Only the first qualifying stop is tried. If it ends past 150 characters the
                // search gives up there.
                if (i + 1 > 150) break;
                // The stop stays with the head, and the trimmed tail drops the break after it.
                // "Paris is the capital. It sits on the Seine." splits after "capital.".
                return (t[..(i + 1)], t[(i + 1)..].Trim());
            }
        // No such stop that fits, which is every short answer: "4", "17" and "3.14" are the whole
        // reply and the head carries all of it. Only a long reply with no sentence to give
        // leaves the head empty.
        return t.Length > 150 ? ("", t) : (t, "");
    }
}
