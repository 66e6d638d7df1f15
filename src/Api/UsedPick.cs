using System;
using System.Text.Json.Serialization;

namespace Wing.Api;

/// <summary>
/// What the user picked: which reply was the one used, verbatim
/// (<see cref="Original"/> is the reply as written). The paste may only carry
/// the original as its text when the user's text is still that text.
/// Match id and request id ride along for server-side correlation only.
/// </summary>
public sealed class UsedPick
{
    public string Text { get; set; } = "";
    public string? Original { get; set; }
    public string? Tone { get; set; }
    public string? Kind { get; set; }
    public string? MatchId { get; set; }
    /// <summary>The request the picked reply came from.</summary>
    public string? RequestId { get; set; }

    /// <summary>Pick for feedback/paste: the request the picked reply came from keys the outcome.</summary>
    public static UsedPick For(SuggestResponse? result, string? tone, string? original, string text) => new()
    {
        Text = text,
        Tone = tone,
        Original = original,
        RequestId = result?.RequestId,
        Kind = result?.Kind,
        MatchId = string.IsNullOrEmpty(result?.Match?.Id) ? null : result!.Match!.Id,
    };

    /// <summary>
    /// A carried pick for a later paste: its text is the original when the
    /// pasted text still matches it (line endings and outer whitespace aside),
    /// else the pasted text. Null when there's nothing to carry.
    /// </summary>
    public static UsedPick? ForPaste(UsedPick? reply, string text) => reply is null ? null : new()
    {
        Text = reply.Original is not null && Normalized(reply.Original) == Normalized(text) ? reply.Original! : text,
        Original = reply.Original,
        Tone = reply.Tone,
        Kind = reply.Kind,
        MatchId = reply.MatchId,
        RequestId = reply.RequestId,
    };

    /// <summary>
    /// Only CRLF and outer whitespace are ignored. Any inner difference, even a doubled space,
    /// counts as an edit.
    /// </summary>
    internal static string Normalized(string s) => s.Replace("\r\n", "\n").Trim();
}
