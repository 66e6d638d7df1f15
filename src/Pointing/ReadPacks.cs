using System.Globalization;

namespace Wing.Pointing;

/// <summary>The read packs you can buy one at a time.</summary>
public static class ReadPacks
{
    public sealed record Item(string Id, int Reads, int Usd)
    {
        public string Label => $"{Count(Reads)} reads";
        /// <summary>
        /// Prices are whole dollars with no culture formatting, so 5 shows as "$5".
        /// </summary>
        public string Price => $"${Usd}";
    }

    public static readonly IReadOnlyList<Item> All =
    [
        new("reads_30", 30, 5),
        new("reads_65", 65, 10),
        new("reads_140", 140, 20),
    ];

    /// <summary>What you added, in words.</summary>
    public static string AddedLine(int n) =>
        n <= 0 ? "Reads added." : $"{Count(n)} {(n == 1 ? "read" : "reads")} added.";

    /// <summary>
    /// Invariant N0 always groups with commas, so 1000 shows as "1,000" in any culture.
    /// </summary>
    public static string Count(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
