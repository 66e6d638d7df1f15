/*
 * Represents a top-up as a pack by id, a plan with name and interval, or MoveToMax.
 */
namespace Wing.Pointing;

public abstract record TopUp
{
    public sealed record Pack(string Id) : TopUp;

    public sealed record Plan(string Name, string Interval) : TopUp;

    public sealed record MoveToMax : TopUp;
}
