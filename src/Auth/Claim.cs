using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32;
using Wing.Api;
namespace Wing.Auth;

/// <summary>
/// <c>wing://</c> links: the per-user scheme registration, the first link in
/// the process arguments, and the hand-off of a link to an already running
/// instance over a named pipe so the url lands in the instance that's up.
/// </summary>
public static class Links
{
    /// <summary>
    /// Bounds both IsLink and the pipe read, so one limit applies to argument and hand-off alike.
    /// </summary>
    private const int MaxLength = 4096; // bounds the parse; a real link is under a kilobyte

    public const string ShowLink = "wing://show";

    /// <summary>SID-scoped: instances are one per signed-in user, and a fixed name would make another user's hand-off land here.</summary>
    private static string PipeName =>
        "Wing.Desktop.Links." + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

    /// <summary>
    /// Idempotent, cheap, current-user-only: registers the running executable
    /// as the handler of the scheme under HKCU, so it follows the install
    /// wherever it moves.
    /// </summary>
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return; // not a packaged exe (a test host): nothing to register
            }
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\wing");
            // An empty "URL Protocol" value is what makes Windows treat the key as a URL scheme
            // handler.
            scheme.SetValue("", "URL:Wing");
            scheme.SetValue("URL Protocol", "");
            using (var icon = scheme.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue("", $"\"{exe}\",0");
            }
            using var cmd = scheme.CreateSubKey(@"shell\open\command");
            // %1 is quoted so a link containing spaces arrives as a single argument.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e)
        {
            // Registration failure is logged only. Startup continues.
            Log.Write("wing:// registration: " + e.GetType().Name);
        }
    }

    /// <summary>A url the scheme handler hands over (a cold-start argument or a pipe message).</summary>
    public static bool IsLink(string? text) =>
        text is { Length: <= MaxLength } && text.StartsWith("wing://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The first url-shaped process argument, or null.</summary>
    public static string? FromArgs(string[] args) => args.FirstOrDefault(IsLink);

    /// <summary>
    /// Ask an already running instance to handle a url: send the full text down
    /// its pipe. False when no instance answers (the caller starts normally).
    /// </summary>
    public static bool SendToRunning(string link)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to two seconds. A timeout is caught below and reported as no running
            // instance.
            client.Connect(2000);
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(link);
            return true;
        }
        catch (Exception e)
        {
            Log.Write("link hand-off: " + e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The running instance's end: every message on the pipe that is a url is
    /// handed to <paramref name="onLink"/>. Runs until <paramref name="ct"/> is cancelled.
    /// </summary>
    public static void Listen(Action<string> onLink, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // At most one server instance. A new one is created per connection and
                    // disposed after reading a single message.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // One char over the limit: an over-long message reads as 4,097 chars and fails
                    // IsLink, instead of being cut into a link that looks valid.
                    var buffer = new char[MaxLength + 1];
                    // Reads until the buffer fills or the client closes. The sender's trailing
                    // newline is removed by the Trim.
                    var read = await reader.ReadBlockAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                    var text = new string(buffer, 0, read).Trim();
                    if (IsLink(text))
                    {
                        onLink(text);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation ends the loop. Other errors retry after a pause.
                    break;
                }
                catch (Exception e)
                {
                    Log.Write("link pipe: " + e.GetType().Name);
                    await Task.Delay(1000).ConfigureAwait(false); // a broken pipe must not spin
                }
            }
        });
    }
}

/// <summary>
/// <c>wing://claim</c> links and the one claim message the user sees when a
/// claim fails: each failure kind names what the user can do about it,
/// everything else the same "open the link again in a minute".
///
/// The tuple is the modal's (title, body), phrased as a problem and a next step.
/// </summary>
public static class ClaimLink
{
    /// <summary>wing://claim/CODE: the host is the fixed "claim", not part of the code.</summary>
    public static bool Is(Uri url) => url.Host.Equals("claim", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The claim code, or null for a missing or malformed one. The code is read
    /// from the fragment (<c>wing://claim#code=…</c>) first, then the query.
    /// Stray whitespace is trimmed and case normalized; anything but letters,
    /// digits, spaces and dashes, or longer than 32, is rejected.
    /// </summary>
    public static string? Code(Uri url)
    {
        // Fragment first, then query. An empty fragment yields no "code" pair, so the query is
        // consulted.
        var raw = Value(url.Fragment) ?? Value(url.Query);
        var text = raw?.Trim() ?? "";
        // Length is checked after trimming and before upper-casing. For example, "#code=ab-12cd "
        // gives "AB-12CD", while a 33-character code gives null.
        if (text.Length == 0 || text.Length > 32
            || !text.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-'))
        {
            return null;
        }
        return text.ToUpperInvariant();
    }

    private static string? Value(string part)
    {
        foreach (var pair in part.TrimStart('#', '?').Split('&'))
        {
            var kv = pair.Split('=', 2);
            // The first "code" key wins. An empty value passes here and is rejected by Code.
            if (kv.Length == 2 && kv[0] == "code")
            {
                // "+" becomes a space before unescaping, so "AB+CD" reads as "AB CD". An escaped
                // %2B becomes "+" and is then rejected.
                return Uri.UnescapeDataString(kv[1].Replace("+", " "));
            }
        }
        return null;
    }

    /// <summary>
    /// Order matters: error kinds are checked before status codes, so a network or session error
    /// never reaches the 429 or 400 branches.
    /// </summary>
    public static (string Title, string Body) Failure(WingException w)
    {
        if (w.Kind == WingErrorKind.AlreadySubscribed)
        {
            // The server's own copy.
            return (w.Title, w.Body);
        }
        if (w.Kind == WingErrorKind.Network)
        {
            return ("Can't reach Wing",
                "Check that you're online, then open the link again.");
        }
        if (w.Kind is WingErrorKind.Unauthorized or WingErrorKind.SessionEnded)
        {
            return ("Sign in to keep going",
                "Sign in from Settings, then open the link again.");
        }
        if (w.IsServerUnreachable)
        {
            return ("Can't reach Wing's server", "Open the link again in a minute.");
        }
        if (w.StatusCode == 429)
        {
            return ("Too many tries", "Give it a few minutes, then open the link again.");
        }
        if (w.StatusCode is 400 or 409)
        {
            return (w.ServerError == "code_expired" ? "That code has expired" : "That code didn't work",
                w.ServerMessage ?? "Open the page you paid on again for a fresh one.");
        }
        return ("Couldn't add your plan", "Open the link again in a minute.");
    }
}
