using System.Net.Sockets;
using System.Text;

namespace Wing.Platform;

/// <summary>
/// One running copy; everyone else routes to it. Unix socket, not a port:
/// a port would fight whatever already owns it.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose; this ends the accept loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Socket _server;
    private readonly string _path;

    /// <summary>
    /// The assembly version to three parts, not its <c>InformationalVersion</c>,
    /// which nbgv stamps with a commit suffix.
    /// </summary>
    private static string Version =>
        typeof(SingleInstance).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// The socket in <c>XDG_RUNTIME_DIR</c> when it exists, otherwise in the
    /// log directory.
    /// </summary>
    public static string SocketPath {
        get {
            var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // An unset, empty or missing runtime directory falls back to the log directory.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Log.Dir;
            // The user name keeps apart users who share that fallback directory.
            return Path.Combine(dir, $"wing-{Environment.UserName}.sock");
        }
    }

    private SingleInstance(Socket server, string path) { _server = server; _path = path; }

    /// <summary>
    /// Hand the message to a running copy. True unless none is listening or
    /// it answered that it is stepping aside.
    /// </summary>
    public static bool HandOver(string message, string? version = null)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // A hung copy must not block the ask forever.
            socket.ReceiveTimeout = 3000;
            // Throws when no copy is listening, a leftover socket file included, so this returns
            // false.
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
            // Version first, so a copy of another version can step aside
            // for this one.
            socket.Send(Encoding.UTF8.GetBytes("v=" + (version ?? Version) + "\n" + message));
            // Ends the send side, so the reader's loop sees end of stream instead of waiting for a
            // full 8192-byte buffer.
            socket.Shutdown(SocketShutdown.Send);
            var ack = new byte[8];
            int got = 0;
            // A timeout leaves got at 0, and an empty answer counts as handed over; only exactly
            // "bye" returns false.
            try { got = socket.Receive(ack); }
            catch (SocketException) { /* No answer, no guarantee. */ }
            return Encoding.UTF8.GetString(ack, 0, got) != "bye";
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Become the running copy.
    /// <para>
    /// The handler runs on the thread pool; <paramref name="onReplaced"/>
    /// likewise. Dispatch to the UI thread yourself.
    /// </para>
    /// </summary>
    public static SingleInstance? Listen(Action<string> onMessage, Action? onReplaced = null)
    {
        var path = SocketPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Removes a file left by an earlier copy, since Bind fails while the path exists.
        File.Delete(path);
        var server = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        server.Bind(new UnixDomainSocketEndPoint(path));
        // Messages may carry what is on screen: owner only.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        server.Listen(4);
        var instance = new SingleInstance(server, path);
        // Not awaited: the loop runs until Dispose or a step-aside and logs its own errors.
        _ = instance.AcceptAsync(onMessage, onReplaced);
        return instance;
    }

    private async Task AcceptAsync(Action<string> onMessage, Action? onReplaced)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Clients are served one at a time.
                using var client = await _server.AcceptAsync(_stop.Token);
                var buffer = new byte[8192];
                int total = 0, n;
                // Reads until the client shuts down its send side or 8192 bytes arrive; anything
                // longer is cut at 8192.
                while (total < buffer.Length &&
                       (n = await client.ReceiveAsync(buffer.AsMemory(total), _stop.Token)) > 0) total += n;
                var text = Encoding.UTF8.GetString(buffer, 0, total);

                // "v=2\nask this screen". No prefix means a version-1 client,
                // whose whole payload is the message.
                var cut = text.IndexOf('\n');
                // For "v=1.2.3\nhello", theirs is "1.2.3" and the message is "hello"; "v=" with no
                // newline is delivered whole.
                var theirs = text.StartsWith("v=", StringComparison.Ordinal) && cut > 0
                    ? text[2..cut] : null;

                // A copy of another version takes over: this one frees the
                // path and tells the client so.
                if (theirs is not null && theirs != Version && onReplaced is not null)
                {
                    // Freed before the ack, so the new copy can bind once it reads "bye". Without
                    // onReplaced, a mismatch is delivered as an ordinary message.
                    Release();
                    // Ack before the callback: if it exits the process, the
                    // client must still read the answer.
                    await client.SendAsync("bye"u8.ToArray());
                    onReplaced();
                    // The loop ends here because the server socket is already disposed.
                    return;
                }

                // Acked before the handler runs, so a handler that throws still answers ok; its
                // error is only logged.
                await client.SendAsync("ok"u8.ToArray());
                onMessage(theirs is null ? text : text[(cut + 1)..]);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log.Write("instance: " + e.Message); }
        }
    }

    /// <summary>
    /// Stop listening and free the path for the next copy.
    /// </summary>
    private void Release()
    {
        // Marks the path as given up, so a later Dispose cannot delete the socket a newer copy may
        // have bound there.
        _released = true;
        _server.Dispose();
        // Delete errors are ignored; the next Listen deletes the file anyway.
        try { File.Delete(_path); } catch { }
    }

    private bool _released;

    public void Dispose()
    {
        // Cancel first, so the pending accept ends as a cancellation and the loop stops without
        // logging.
        _stop.Cancel();
        if (!_released) Release();
    }
}
