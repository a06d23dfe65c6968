using System.Globalization;

namespace JalleDex.Core;

/// <summary>
/// The log of the day being read, and the tail it has to offer.
/// </summary>
/// <remarks>
/// Each day's records may be kept in their own file beside the common log, named
/// <c>yyyy-MM-dd_&lt;log&gt;</c>.
/// </remarks>
public static class DatedLog
{
    /// <summary>
    /// Formatted and parsed in the invariant culture, so day names match whatever the machine's
    /// locale.
    /// </summary>
    const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// How much of a log is read at a time, walking back from its end.
    /// </summary>
    const int ReadBackBytes = 64 * 1024;

    /// <summary>The day's own log, beside the mod's common log.</summary>
    public static string For(string log, DateTime day)
        => Path.Combine(Path.GetDirectoryName(log) ?? string.Empty, day.ToString(DateFormat, CultureInfo.InvariantCulture) + "_" + Path.GetFileName(log));

    /// <summary>
    /// The day's own logs beside <paramref name="log"/>, newest day first, followed by
    /// <paramref name="log"/> itself when it exists - at most <paramref name="count"/> of them.
    /// </summary>
    public static IReadOnlyList<string> Newest(string log, int count)
    {
        string name = Path.GetFileName(log);
        string? directory = Path.GetDirectoryName(log);
        List<(string File, DateTime Day)> days = [];
        try
        {
            // The wildcard is loose. DayOf keeps only names of exactly a date, an underscore and
            // the log's name.
            foreach (string file in Directory.GetFiles(string.IsNullOrEmpty(directory) ? "." : directory, "*_" + name))
            {
                if (DayOf(Path.GetFileName(file), name) is DateTime day)
                {
                    days.Add((file, day));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A directory that cannot be listed is read as one with nothing in it.
        }

        // Newest day first, with the common log always last.
        List<string> found = days.OrderByDescending(file => file.Day).Select(file => file.File).ToList();
        if (File.Exists(log))
        {
            found.Add(log);
        }

        return found.Take(count).ToList();
    }

    /// <summary>
    /// The trailing <paramref name="count"/> lines across the logs <see cref="Newest"/> names,
    /// read without blocking a writer that holds the file open. Each file is read in
    /// 64 KB steps from its end.
    /// </summary>
    public static IReadOnlyList<string> LastLines(string log, int count)
    {
        List<string> lines = [];
        // Files come newest first, so each older file's lines go in front, keeping the whole tail
        // oldest-first.
        foreach (string file in Newest(log, int.MaxValue))
        {
            if (lines.Count >= count)
            {
                break;
            }

            // Only the lines still missing are asked of each file.
            lines.InsertRange(0, LastLinesOf(file, count - lines.Count));
        }

        return lines;
    }

    /// <summary>
    /// What the windows show: the debug sibling while the switch is on and it has said
    /// anything, otherwise the common log itself.
    /// </summary>
    public static IReadOnlyList<string> ToShow(string friendly, string debug, bool debugOn, int count)
    {
        // A missing or empty debug log falls back to the common one.
        if (debugOn)
        {
            IReadOnlyList<string> verbose = LastLines(debug, count);
            if (verbose.Count > 0)
            {
                return verbose;
            }
        }

        return LastLines(friendly, count);
    }

    static DateTime? DayOf(string file, string name)
    {
        int length = DateFormat.Length;
        if (file.Length != length + 1 + name.Length || file[length] != '_' || !file.EndsWith(name, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return DateTime.TryParseExact(file.Substring(0, length), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
            ? day
            : null;
    }

    static IReadOnlyList<string> LastLinesOf(string file, int count)
    {
        try
        {
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Starts near the tail so a large log is not read whole.
            stream.Position = StartOfLast(stream, count);
            List<string> read = [];
            using StreamReader reader = new(stream);
            while (reader.ReadLine() is { } line)
            {
                read.Add(line);
            }

            // Without a trailing newline the start lands one line early. With "a\nb\nc" and count
            // 2 it returns 0, three lines are read, and this keeps "b" and "c".
            return read.Skip(Math.Max(0, read.Count - count)).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file adds nothing, and the walk moves on to older ones.
            return [];
        }
    }

    /// <summary>
    /// Where the line after the (count+1)-th newline from the end begins, found in
    /// 64 KB steps from the end, so the tail is read from there forward.
    /// </summary>
    static long StartOfLast(Stream stream, int count)
    {
        byte[] block = new byte[ReadBackBytes];
        int newlines = 0;
        long position = stream.Length;
        while (position > 0)
        {
            // The block nearest the file's start may be shorter than 64 KB.
            int length = (int)Math.Min(block.Length, position);
            position -= length;
            stream.Position = position;

            int filled = 0;
            // Read may return fewer bytes than asked, so it is repeated until the block is full.
            while (filled < length)
            {
                int read = stream.Read(block, filled, length - filled);
                if (read == 0)
                {
                    // The file shrank under the reader, so everything from the start is read.
                    return 0;
                }

                filled += read;
            }

            for (int at = length - 1; at >= 0; at--)
            {
                // Matching the raw '\n' byte holds for UTF-8, where it never occurs inside a
                // multibyte character. A trailing newline counts, so "a\nb\nc\n" with count 2
                // starts at "b".
                if (block[at] == '\n' && ++newlines > count)
                {
                    return position + at + 1;
                }
            }
        }

        // Fewer newlines than asked for means the whole file is the tail.
        return 0;
    }
}
