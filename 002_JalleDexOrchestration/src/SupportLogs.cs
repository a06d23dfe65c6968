using System.IO.Compression;
using System.Text.RegularExpressions;
using JalleDex.Core;

namespace JalleDex.Orchestration;

/// <summary>
/// What we collected from the player's machine to ask them to send, what
/// the archive comes to, and where it went.
/// </summary>
public static class SupportLogs
{
    /// <summary>How many of Bannerlord's most recent sessions are collected.</summary>
    public const int BannerlordSessions = 3;

    /// <summary>The CK3 logs that are collected.</summary>
    static readonly string[] Ck3Logs = ["debug.log", "error.log", "game.log"];

    /// <summary>Bannerlord's session names, grouped so a session's files stay together.</summary>
    static readonly Regex BannerlordLog = new(
        @"^(?:rgl_log|rgl_log_errors|watchdog_log)_(\d+)\.txt$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>How many dates of our own log we ask for.</summary>
    public const int JalleDexDates = 3;

    /// <summary>What the archive is called.</summary>
    public static string FileName(DateTime now)
        => "JalleDex-logs-" + now.ToString("yyyy-MM-dd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".zip";

    /// <summary>
    /// What to ask for: the last three dates of our own logs, CK3's three named
    /// ones, and Bannerlord's three most recent sessions - or its plain log, when
    /// no numbered session was found.
    /// </summary>
    /// <param name="hostLog">The friendly log.</param>
    /// <param name="hostDebugLog">The debug log.</param>
    public static IReadOnlyList<SupportLog> Wanted(
        string hostLog, string hostDebugLog, string documents, string programData)
    {
        // Entries go in a fixed order, JalleDex then CK3 then Bannerlord, and each entry's
        // folder name keeps the three games apart inside the zip.
        var logs = new List<SupportLog>();

        // Each of the four logs adds up to JalleDexDates dated files, or just itself when it has
        // no dated copies.
        foreach (var friendly in new[]
                 {
                     hostLog, hostDebugLog, ModuleLogFiles.Friendly(documents), ModuleLogFiles.Debug(documents),
                 })
            logs.AddRange(LastDates(friendly));

        var ck3 = System.IO.Path.Combine(documents, "Paradox Interactive", "Crusader Kings III", "logs");
        // All three CK3 names are listed whether or not they exist; SaveZip reports any that are
        // absent instead of failing.
        logs.AddRange(Ck3Logs.Select(name => InFolder("Crusader Kings III", System.IO.Path.Combine(ck3, name))));

        logs.AddRange(BannerlordLogs(System.IO.Path.Combine(programData, "Mount and Blade II Bannerlord", "logs")));
        return logs;
    }

    static SupportLog InFolder(string folder, string path)
        => new(folder, System.IO.Path.GetFileName(path), path);

    /// <summary>JalleDex's last three dates; a log that has never dated goes whole, as it was.</summary>
    static IEnumerable<SupportLog> LastDates(string log)
    {
        // An empty result means the log has never been split by date, so the log itself is sent.
        var dated = DatedLog.Newest(log, JalleDexDates);
        return (dated.Count > 0 ? dated : [log]).Select(file => InFolder("JalleDex", file));
    }

    /// <summary>
    /// The files of the newest sessions, each session's files together. No
    /// numbered file at all: the plain rgl_log in the same folder.
    /// </summary>
    static IReadOnlyList<SupportLog> BannerlordLogs(string folder)
    {
        FileInfo[] files;
        // A missing or unreadable folder counts as no sessions and falls through to the plain
        // rgl_log below.
        try { files = new DirectoryInfo(folder).GetFiles("*.txt"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { files = Array.Empty<FileInfo>(); }

        // The captured number is the session, so rgl_log_12.txt, rgl_log_errors_12.txt and
        // watchdog_log_12.txt form one group. A session ranks by its newest file, and only whole
        // sessions are taken.
        var runs = files
            .Select(file => (File: file, Run: BannerlordLog.Match(file.Name)))
            .Where(log => log.Run.Success)
            .GroupBy(log => log.Run.Groups[1].Value)
            .OrderByDescending(run => run.Max(log => log.File.LastWriteTimeUtc))
            .Take(BannerlordSessions)
            .SelectMany(run => run.OrderBy(log => log.File.Name,
                StringComparer.OrdinalIgnoreCase))
            .Select(log => InFolder("Bannerlord", log.File.FullName))
            .ToList();

        // This path may not exist; it is then reported as missing, never thrown.
        return runs.Count == 0
            ? [InFolder("Bannerlord", System.IO.Path.Combine(folder, "rgl_log"))]
            : runs;
    }

    /// <summary>
    /// Zip what could be read - to a temporary beside <paramref name="zipPath"/>
    /// that is only moved into place once it is complete, so a disk that fills in
    /// the middle never leaves half an archive where the last good one was - each
    /// copy run through the <paramref name="mask"/>; say which of the rest were
    /// absent and which could not be opened. Nothing readable at all leaves
    /// <paramref name="zipPath"/> as it was.
    /// </summary>
    /// <exception cref="IOException">The disk the archive is being built on refused.</exception>
    public static SavedLogs SaveZip(IReadOnlyList<SupportLog> logs, string zipPath, PersonalInfoMask mask)
    {
        // Each archive gets its own temporary, so two built at once never
        // delete or lock each other's.
        var staging = zipPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // This is set only after ZipFile.Open has created the temporary, so the finally block
        // never deletes a file this call did not make.
        var movedIntoPlace = false;
        var saved = 0;
        var missing = new List<string>();
        var unreadable = new List<string>();

        try
        {
            using (var archive = ZipFile.Open(staging, ZipArchiveMode.Create))
            {
                movedIntoPlace = true;

                foreach (var log in logs)
                {
                    FileStream source;
                    // Sharing ReadWrite and Delete lets a log still open in a running game be
                    // read. FileNotFoundException is an IOException, so its catch has to come
                    // first or absent files would be reported as unreadable.
                    try
                    {
                        source = new FileStream(
                            log.Path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                    { missing.Add(log.InZip); continue; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { unreadable.Add(log.InZip); continue; }

                    using (source)
                    {
                        // The entry is made only after the source has opened, so a skipped log
                        // leaves no empty entry behind.
                        var entry = archive.CreateEntry(log.InZip, CompressionLevel.Optimal);

                        // The file's own time, so a zip read later dates each log by
                        // what it records and not by when it was unpacked.
                        var wrote = File.GetLastWriteTime(log.Path);
                        // A zip stores DOS times, which run from 1980 to 2107, and ZipArchiveEntry
                        // throws outside that range. A file deleted after opening reads as 1601
                        // and keeps the entry's default time.
                        if (wrote.Year is >= 1980 and <= 2107)
                            entry.LastWriteTime = wrote;

                        using var into = entry.Open();
                        mask.Copy(source, into);
                    }

                    // Only logs that were actually copied are counted.
                    saved++;
                }
            }

            // With nothing saved, the previous archive stays untouched and the finally block
            // removes the temporary.
            if (saved > 0)
                File.Move(staging, zipPath, overwrite: true);

            return new SavedLogs(saved, missing, unreadable);
        }
        finally
        {
            // A temporary that was not moved into place is not left behind.
            if (movedIntoPlace && File.Exists(staging))
                try { File.Delete(staging); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
