/*
 * Captures one frame of a window, shrinks it so its longer side fits MaxEdge, and returns it as
 * base64 JPEG text. It returns null when the handle is zero, the frame is missing or under 8
 * pixels on a side, no JPEG encoder is found, or any step throws.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Wing.Reader;

/// <summary>
/// In-process window capture for the chat's frame via Windows.Graphics.Capture, downscaled so its longer
/// side is at most MaxEdge and JPEG-encoded as base64.
/// </summary>
public static class Frame
{
    public const int MaxEdge = 1568;

    public static async Task<string> JpegBase64Async(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        Bitmap src = null;
        try
        {
            src = await WindowsGraphicsCapture.OneFrameAsync(hwnd).ConfigureAwait(false);
            if (src == null || src.Width < 8 || src.Height < 8) return null;
            // Example: a 3136×1764 capture gives scale 0.5 and becomes 1568×882, while a smaller
            // capture keeps scale 1.
            double scale = Math.Min(1.0, (double)MaxEdge / Math.Max(src.Width, src.Height));
            // Both branches draw into a new bitmap, so src can be disposed in finally on every
            // path.
            using var bmp = scale < 1.0 ? new Bitmap(src, new Size((int)(src.Width * scale), (int)(src.Height * scale))) : new Bitmap(src);
            var enc = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (enc == null) return null;
            using var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 60L);
            using var ms = new System.IO.MemoryStream();
            bmp.Save(ms, enc, ep);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception e) { Log.Write("frame: " + e.Message); return null; }
        finally { src?.Dispose(); }
    }
}
