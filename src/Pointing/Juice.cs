namespace Wing.Pointing;

public sealed record Juice(string Title, string Line, JuiceOffer Offer, string? Pending = null)
{
	/// <summary>
	/// Arms are tried in order. A Paywall that can add reads with reason reads_used gets packs
	/// before the plan arm, which would also match it. Any unmatched kind gives null.
	/// </summary>
	public static Juice? From(Api.WingException w) => w.Kind switch
	{
		Api.WingErrorKind.Paywall when w.CanAddReads && w.Reason == "reads_used"
			=> new("You’re out of reads.", TopUpLine(w.ResetsOn), new JuiceOffer.Packs(PlanFor(w) == "max"), null),
		// The card answers in the reader's own command, inside their own sentence.
		Api.WingErrorKind.Paywall when (w.Needs == null && w.Reason == null) || w.Reason is "free_used" or "reads_used"
			=> new(BarStyle.Smart(BarStyle.Sentence(w.Title)), w.Body, new JuiceOffer.Plan(PlanFor(w)), null),
		Api.WingErrorKind.MonthlyLimit when w.CanAddReads
			=> new("You’re out of reads.", TopUpLine(w.ResetsOn), new JuiceOffer.Packs(false), null),
		Api.WingErrorKind.MonthlyLimit
			=> Monthly(w),
		_ => null
	};

	/// <summary>
	/// "max" when the error names it or the reads are used up, otherwise "pro".
	/// </summary>
	static string PlanFor(Api.WingException w) => w.Needs == "max" || w.Reason == "reads_used" ? "max" : "pro";

	static string TopUpLine(string resetsOn)
		=> $"Top up and Wing answers this right away.{(Day(resetsOn) is { } d ? $" Your monthly reads come back on {d}." : "")}";

	// The last tier and no packs left: the reply row's own line, said once here too. There
	// is no button for it because there is nothing to buy and nowhere else worth sending
	// the reader; the account page carries the month.
	static Juice Monthly(Api.WingException w)
	{
		var day = Day(w.ResetsOn);
		// Without a day, the line falls back to next month.
		var line = day is null ? "They come back next month." : $"They come back on {day}.";
		return new("You’re out of reads.", $"You’ve used this month’s reads. {line}", new JuiceOffer.None());
	}

	// "2026-05-16" or "2026-05-16T09:00:00": the day itself, for a reader rather than a log.
	static string? Day(string? iso) => Api.Plans.ResetDay(iso is { Length: > 10 } s ? s[..10] : iso);
}
