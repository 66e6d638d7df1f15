namespace Wing.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

/// <summary>
/// A scrap of paper with roughly cut edges. Fill-only, like the extension's SVG: the
/// only stroke is the 1px ink border the panel puts around it.
/// </summary>
public sealed class Scrap : Decorator
{
    /// <summary>
    /// Slot only reaches entries 0–5; the last two are taken only when tones collide.
    /// </summary>
    static readonly Color[] Palette =
    [
        Color.Parse("#F7D4DC"),
        Color.Parse("#F9DCC4"),
        Color.Parse("#E4D8F5"),
        Color.Parse("#D2E4F6"),
        Color.Parse("#CFEBE3"),
        Color.Parse("#EFE5D0"),
        Color.Parse("#DCE8CF"),
        Color.Parse("#E3E7EC"),
    ];

    readonly Color _fill;
    readonly int _seed;

    public Scrap(Color fill, int seed)
    {
        _fill = fill;
        _seed = seed;
    }

    /// <summary>Where a tone sits on the rack: warm pink, funny peach, bold lavender,
    /// honest sky, curious mint, and the rest on cream.</summary>
    public static int Slot(string tone) =>
        tone.ToLowerInvariant() switch
        {
            "warm" => 0,
            "funny" or "short" or "playful" => 1,
            "bold" => 2,
            "sincere" or "honest" or "proper" => 3,
            "curious" or "question" => 4,
            _ => 5,
        };

    /// <summary>The papers in rack order, the picked one green. A tone made twice
    /// takes the next unused paper, exactly as the extension's rack does.</summary>
    public static Color[] Papers(System.Collections.Generic.IReadOnlyList<string> tones, int pick)
    {
        var used = new System.Collections.Generic.HashSet<int>();
        var papers = new Color[tones.Count];
        for (int i = 0; i < tones.Count; i++)
        {
            // The picked card takes no palette slot, so the tone after it can still get its own
            // paper.
            if (i == pick)
            {
                papers[i] = Look.Pick;
                continue;
            }
            int slot = Slot(tones[i]);
            if (used.Contains(slot))
            {
                // A repeated tone takes the lowest unused paper: warm, warm, funny gives 0, 1, 2.
                // Once all eight are used, the colliding slot is kept and colours repeat.
                slot = System.Linq.Enumerable
                    .FirstOrDefault(Enumerable.Range(0, Palette.Length), x => !used.Contains(x), slot);
            }
            used.Add(slot);
            papers[i] = Palette[slot];
        }
        return papers;
    }

    /// <summary>Which drawing a tone gets. The tones the spec names get their own;
    /// a tone it does not know gets the quote mark it always had for "say".</summary>
    public static string Emoji(string tone) =>
        tone.ToLowerInvariant() switch
        {
            "warm" or "proper" => "warm",
            "funny" or "playful" => "funny",
            "bold" or "short" => "bold",
            "honest" or "sincere" => "sincere",
            "curious" or "question" => "curious",
            _ => "say",
        };

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width;
        double h = Bounds.Height;
        // A zero or negative size draws nothing.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // A torn edge: a little wobble along each side, the same tear every draw
        // from the same seed.
        var rng = new Random(_seed);
        var g = new StreamGeometry();
        using (StreamGeometryContext s = g.Open())
        {
            s.BeginFigure(new Point(0, 2.2 * rng.NextDouble() + 1), isFilled: true);
            // The edge gets a point every 9 px, so width 40 gives x = 9, 18, 27, 36 and then the
            // corner at 40.
            for (double x = 9; x < w; x += 9)
            {
                s.LineTo(new Point(x, 2.2 * rng.NextDouble() + (rng.Next(2) * 0.6)));
            }
            s.LineTo(new Point(w, 2.2));
            s.LineTo(new Point(w, h - 2.2 * rng.NextDouble() - 1));
            // The bottom edge runs right to left so the outline stays one closed loop.
            for (double x = w - 9; x > 0; x -= 9)
            {
                s.LineTo(new Point(x, h - 2.2 * rng.NextDouble() - (rng.Next(2) * 0.6)));
            }
            s.LineTo(new Point(0, h - 2.2));
            s.EndFigure(isClosed: true);
        }
        // The null pen keeps the shape fill-only.
        context.DrawGeometry(Look.Brush(_fill), null, g);
        base.Render(context);
    }
}
