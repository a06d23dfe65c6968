/*
 * Returns the uppercase hex SHA-256 of a file, cached per path in a process-wide concurrent
 * dictionary that ignores case. A cached hash is reused only while the file's length and UTC
 * last-write ticks match the values recorded when it was hashed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// SHA-256 of a file, cached by path and recomputed only when the file's
/// size or modification time has changed.
/// </summary>
public static class StampedHash
{
    private static readonly ConcurrentDictionary<string, (long Size, long Modified, string Hash)> Known
        = new(StringComparer.OrdinalIgnoreCase);

    public static string Of(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("A file JalleDex needs is missing.", path);
        }

        long Size;
        long Modified;

        {
            var length = file.Length;
            Modified = file.LastWriteTimeUtc.Ticks;
            Size = length;
        }

        // An edit that keeps both the size and the write time unchanged returns the earlier hash.
        if (Known.TryGetValue(path, out var known) && known.Size == Size && known.Modified == Modified)
        {
            return known.Hash;
        }

        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        // Two callers may hash the same file at once, and the last one to store its result wins.
        Known[path] = (Size, Modified, hash);
        return hash;
    }
}
