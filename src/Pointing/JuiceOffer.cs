/*
 * Represents an offer as one of three nested record cases: packs with a flag, a named plan, or
 * none.
 */
namespace Wing.Pointing;

public abstract record JuiceOffer
{
    public sealed record Packs(bool MaxLine) : JuiceOffer;

    public sealed record Plan(string Name) : JuiceOffer;

    public sealed record None : JuiceOffer;
}
