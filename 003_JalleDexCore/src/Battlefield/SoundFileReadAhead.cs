using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Reads a set of files end to end, sequentially and in large blocks, so that they sit in the OS page
/// cache before they are needed.
/// </summary>
/// <remarks>
/// Each distinct path is read once; a file that cannot be opened or read is counted as failed.
/// </remarks>
public sealed class SoundFileReadAhead
{
    /// <summary>
    /// This is 1 MiB. It sizes both the block each Read fills and the FileStream's own buffer.
    /// </summary>
    private const int BufferBytes = 1 << 20;

    private SoundFileReadAhead(int files, long bytes, int failed, double milliseconds)
    {
        Files = files;
        Bytes = bytes;
        Failed = failed;
        Milliseconds = milliseconds;
    }

    public int Files { get; }

    public long Bytes { get; }

    public int Failed { get; }

    public double Milliseconds { get; }

    public static SoundFileReadAhead Read(IEnumerable<string> paths)
    {
        if (paths is null) throw new ArgumentNullException(nameof(paths));
        var clock = Stopwatch.StartNew();
        // Paths that differ only in case count as the same file and are read once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var block = new byte[BufferBytes];
        int files = 0, failed = 0;
        long bytes = 0;
        foreach (var path in paths)
        {
            // A null or empty path, or one already seen, is skipped without being counted as
            // failed.
            if (string.IsNullOrEmpty(path) || !seen.Add(path)) continue;
            try
            {
                // The share flags let others keep writing or deleting the file while it is read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, BufferBytes, FileOptions.SequentialScan);
                int got;
                while ((got = stream.Read(block, 0, block.Length)) > 0) bytes += got;
                // A file counts only once it has been read to the end. A failure partway through
                // still leaves the bytes already read in Bytes.
                files++;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                                          error is ArgumentException || error is NotSupportedException)
            {
                // Only these exception kinds count as failed. Any other exception escapes Read.
                failed++;
            }
        }
        return new SoundFileReadAhead(files, bytes, failed, clock.Elapsed.TotalMilliseconds);
    }
}
