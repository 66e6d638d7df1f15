namespace Wing;

/// <summary>Everything for one ask: what Wing read, what it heard, where it's going.</summary>
public sealed record RequestContext(
    string Source,
    string ScreenText,
    string AppHint,
    string Label,
    string? MatchId = null,
    string? Steer = null,
    string? Mode = null,
    string? Draft = null,
    string? Selection = null,
    bool SelectionEditable = true);
