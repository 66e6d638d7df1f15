using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wing.Auth;

internal static class TokenStore
{
    private static readonly string SessionPath = Path.Combine(Settings.Dir, "session.bin");
    private static readonly string VerifierPath = Path.Combine(Settings.Dir, "pkce.bin");
    /// <summary>
    /// Extra DPAPI input. Changing it makes every existing file unreadable, which Read reports as
    /// null, i.e. signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Wing.Desktop.Auth/1");
    /// <summary>
    /// One lock for both files, covering reads, writes and deletes.
    /// </summary>
    private static readonly object Gate = new();

    public static TokenPair? ReadSession()
    {
        var data = Read(SessionPath);
        if (data is null)
        {
            return null;
        }
        try
        {
            // A file that decrypts but doesn't parse is treated as no session.
            return JsonSerializer.Deserialize<TokenPair>(data);
        }
        catch
        {
            return null;
        }
    }

    public static void WriteSession(TokenPair pair) => Write(SessionPath, JsonSerializer.SerializeToUtf8Bytes(pair));

    // PKCE verifier: waits between a sign-in start and its
    // wing://auth/callback or pasted link, in its own file.
    public static string? ReadVerifier()
    {
        var data = Read(VerifierPath);
        return data is null ? null : Encoding.UTF8.GetString(data);
    }

    public static void WriteVerifier(string verifier) => Write(VerifierPath, Encoding.UTF8.GetBytes(verifier));

    public static void DeleteVerifier() => Delete(VerifierPath);

    /// <summary>Revoked elsewhere, or signed out here: both items go (verifier included, so a callback in flight after sign-out finds nothing).</summary>
    public static void Wipe()
    {
        Delete(SessionPath);
        Delete(VerifierPath);
    }

    /// <summary>
    /// On Windows, DPAPI-encrypted under the per-user scope, so the file is useless off
    /// this Windows account. Elsewhere readable by its owner only.
    /// </summary>
    private static byte[]? Read(string path)
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // DPAPI exists only on Windows. Elsewhere the same bytes sit in an owner-only file.
                return OperatingSystem.IsWindows()
                    ? ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)
                    : File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Log.Write("token store read failed: " + e.GetType().Name);
                return null; // a corrupt item is a session that ended, not a crash
            }
        }
    }

    private static void Write(string path, byte[] plain)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                // Written to a temp file and then moved over the target, so a crash mid-write
                // leaves the previous file intact.
                var temp = path + ".tmp";
                if (OperatingSystem.IsWindows())
                    File.WriteAllBytes(temp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
                else
                {
                    // Created owner-only before the bytes go in, as SingleInstance does for its socket.
                    using (File.Create(temp)) { }
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    File.WriteAllBytes(temp, plain);
                }
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception e)
            {
                Log.Write("token store write failed: " + e.GetType().Name);
            }
            finally
            {
                // Zeroes the caller's buffer even when the write fails. Callers must pass a buffer
                // they don't need afterwards.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    private static void Delete(string path)
    {
        lock (Gate)
        {
            try
            {
                File.Delete(path);
                // Also removes a temp file left by an interrupted write. A missing file is not an
                // error for File.Delete.
                File.Delete(path + ".tmp");
            }
            catch (Exception e)
            {
                Log.Write("token store delete failed: " + e.GetType().Name);
            }
        }
    }
}
