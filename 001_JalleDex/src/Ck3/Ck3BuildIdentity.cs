using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace JalleDex.Ck3;

/// <summary>
/// A build can claim its version, and every such claim is a string someone edited. Size plus
/// SHA-256 pins the **executable** exactly, which is what an offset table knows, not the
/// installation.
/// </summary>
public sealed record Ck3BuildIdentity(long Bytes, string Sha256)
{
    /// <summary>
    /// Keyed by **instance**, so a new launch on a patched build is a different entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, Ck3BuildIdentity?> Cache = new();

    /// <summary>
    /// The build of the instance actually being **watched**, hashed once per instance.
    /// </summary>
    /// <remarks>
    /// Only a successful identity is cached; when the instance cannot be identified the file on
    /// disk is hashed each time.
    /// </remarks>
    public static Ck3BuildIdentity? OfRunning(string exePath, int pid)
    {
        // No running instance to key on, so nothing is cached and the file on disk decides.
        var key = InstanceKey(pid);

        if (key == null)
        {
            return Of(exePath);
        }

        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var identity = Of(exePath);

        // A failed hash stays uncached, so a later call can still identify this instance once the
        // file is readable again.
        if (identity != null)
        {
            Cache[key] = identity;
        }

        return identity;
    }

    /// <summary>
    /// Which instance of the game a process is: its pid together with its start time.
    /// </summary>
    /// <remarks>
    /// Never the pid on its own: the system hands a pid out again once a process exits, so the
    /// start time is what tells a restarted game apart.
    /// </remarks>
    public static string? InstanceKey(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // StartTime throws when the process has exited or cannot be queried. UTC ticks keep
            // the key the same across a change of local time zone.
            return $"{pid}|{process.StartTime.ToUniversalTime().Ticks}";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // The pid is not a process any more. There is no instance to identify, and the
            // caller falls back to the path on disk.
            return null;
        }
    }

    /// <summary>
    /// The build the file on disk is **now** — which is not always the build that is running.
    /// </summary>
    public static Ck3BuildIdentity? Of(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return null;
        }

        FileInfo info;
        try
        {
            info = new FileInfo(exePath);

            if (!info.Exists)
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }

        string hash;
        try
        {
            // FileShare.ReadWrite lets the hash open the executable while another handle holds it
            // open for writing. The buffer is 1 << 20 = 1,048,576 bytes.
            using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
            using var sha = SHA256.Create();
            // ToHexString writes 64 uppercase digits for the 32-byte digest, which is why Matches
            // ignores case.
            hash = Convert.ToHexString(sha.ComputeHash(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked or gone between the checks: no identity this time.
            return null;
        }

        // Length comes from the file state read by the Exists check, before the hash.
        return new Ck3BuildIdentity(info.Length, hash);
    }

    /// <summary>
    /// Whether this build has the given SHA-256, ignoring case and surrounding whitespace.
    /// </summary>
    public bool Matches(string sha256) =>
        !string.IsNullOrWhiteSpace(sha256) && string.Equals(Sha256, sha256.Trim(), StringComparison.OrdinalIgnoreCase);

    public override string ToString() => $"{Bytes:N0} bytes, SHA-256 {Sha256}";
}
