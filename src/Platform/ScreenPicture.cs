using System;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Tmds.DBus;

namespace Wing.Platform;

/// <summary>
/// Taking a picture of the screen, for questions about what is on it, through
/// the desktop's Screenshot portal, which may show a dialog of its own. The
/// portal writes a file and answers with its URI; the picture is read from there.
/// </summary>
public static class ScreenPicture
{
    const string Portal = "org.freedesktop.portal.Desktop";

    /// <summary>
    /// The longest edge of the picture, and its JPEG quality.
    /// </summary>
    const int MaxEdge = 1568;
    /// <summary>
    /// On SkiaSharp's 0–100 scale.
    /// </summary>
    const int Quality = 60;

    /// <summary>
    /// The picture as base64 JPEG, or null if the user said no. Other failures
    /// throw <see cref="PictureFailedException"/>.
    /// </summary>
    public static async Task<string?> PickAsync(CancellationToken ct = default)
    {
        using var connection = new Connection(Address.Session);
        var info = await connection.ConnectAsync();
        // The portal's handle token must be a valid object path element; "wing" plus 12 hex digits
        // is one.
        var token = "wing" + Guid.NewGuid().ToString("N")[..12];
        // The portal puts the request at a path made from the caller's unique bus name, e.g.
        // ":1.42" becomes "1_42", so it can be watched before the call.
        var path = $"/org/freedesktop/portal/desktop/request/{info.LocalName.TrimStart(':').Replace('.', '_')}/{token}";
        // Continuations run off the D-Bus thread that delivers the signal.
        var done = new TaskCompletionSource<(uint, System.Collections.Generic.IDictionary<string, object>)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the call, so a fast Response cannot arrive unheard.
        var watch = await connection.CreateProxy<IPortalRequest>(Portal, path)
            .WatchResponseAsync(r => done.TrySetResult(r), e => done.TrySetException(e));
        try
        {
            await connection.CreateProxy<IScreenshotPortal>(Portal,
                    new ObjectPath("/org/freedesktop/portal/desktop"))
                .ScreenshotAsync("", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["handle_token"] = token,
                    ["interactive"] = true,
                    ["modal"] = false,
                });

            // A timeout or a cancelled token ends the wait with its own exception.
            var (code, results) = await done.Task.WaitAsync(TimeSpan.FromMinutes(5), ct);
            // In the portal's response codes, 1 is the user cancelling and 0 is success.
            if (code == 1) return null;
            if (code != 0 || !results.TryGetValue("uri", out var uri) || uri is not string s)
                throw new PictureFailedException();
            return Jpeg(new Uri(s).LocalPath) ?? throw new PictureFailedException();
        }
        finally { watch.Dispose(); }
    }

    // The file is decoded whatever its extension says; anything that is not an
    // image, or is too small to be one worth sending, gives null.
    public static string? Jpeg(string file)
    {
        using var full = SKBitmap.Decode(file);
        // Fewer than 8 pixels on either side gives null.
        if (full is null || full.Width < 8 || full.Height < 8) return null;
        // Only shrinks, never enlarges. 3136×1764 has a scale of 0.5 and becomes 1568×882;
        // 1280×720 keeps its size.
        var scale = Math.Min(1f, (float)MaxEdge / Math.Max(full.Width, full.Height));
        // With no resize, small is null and the full picture is encoded.
        using var small = scale < 1f
            ? full.Resize(new SKImageInfo((int)(full.Width * scale), (int)(full.Height * scale)),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            : null;
        using var data = (small ?? full).Encode(SKEncodedImageFormat.Jpeg, Quality);
        return Convert.ToBase64String(data.ToArray());
    }
}

/// <summary>
/// Thrown for a non-zero, non-cancel code, a reply with no uri, or a file that does not decode.
/// </summary>
public sealed class PictureFailedException : Exception;
