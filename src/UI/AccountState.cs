namespace Wing.UI;

/// <summary>
/// Update is optional and defaults to null; every other field must be given.
/// </summary>
public sealed record AccountState(string Plan, string Email, bool IsAccount, bool Paid,
    string Notice, bool ShortcutSet, string? Update = null);
