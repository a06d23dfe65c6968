using JalleDex.Core;
using JalleDex.Core.Localization;

namespace JalleDex.Host;

/// <summary>
/// Writes the host's friendly and detailed logs next to its own executable.
/// </summary>
public static partial class HostLog
{
    // Held while the logs are read back.
    private static readonly object Gate = new();

    /// <summary>
    /// Today's friendly record, named with today's date.
    /// </summary>
    public static string Path => DatedLog.For(FriendlyLog, DateTime.Now);

    /// <summary>
    /// Today's detailed record, named with today's date, by the same rules as
    /// <see cref="Path"/>.
    /// </summary>
    public static string DebugPath => DatedLog.For(DebugLog, DateTime.Now);

    /// <summary>The detailed record once detailed logging is switched on; the friendly record otherwise.</summary>
    public static string ShownPath => _debugEnabled ? DebugPath : Path;

    /// <summary>
    /// The language the friendly log is written in; a value set here is resolved to a
    /// supported language.
    /// </summary>
    public static string Language
    {
        get => _language;
        set => _language = JalleDexLanguages.Resolve(value, null);
    }

    /// <summary>A literal line in the player's language, with the English to write beside it.</summary>
    public static void Text(string english)
        => Localized(DomainText.For("HostMessages", Language).Literal(english), english);

    /// <summary>
    /// A line with said values in it, in the player's language, with the English to write
    /// beside it.
    /// </summary>
    public static void Message(FormattableString english)
        => Localized(DomainText.For("HostMessages", Language).Interpolated(english), english.ToString());

    /// <summary>Writes the localized line to the friendly log and, while detailed logging is on, the English to the debug log.</summary>
    public static void Localized(string localized, string english)
    {
        var now = DateTime.Now;
        Append(FriendlyLog, now, localized);
        if (_debugEnabled) Append(DebugLog, now, english);
    }

    /// <summary>Writes a line to the friendly record whether or not detailed logging is on.</summary>
    public static void Friendly(string message) => Append(FriendlyLog, DateTime.Now, message);

    /// <summary>Whether detailed logging is on.</summary>
    public static bool DebugEnabled
    {
        get => _debugEnabled;
        set => _debugEnabled = value;
    }

    /// <summary>
    /// The newest lines to show: the friendly log alone while detailed logging is off,
    /// the two merged once it is on, read under the gate.
    /// </summary>
    public static IReadOnlyList<string> Shown(int lines)
    {
        lock (Gate) return DatedLog.ToShow(FriendlyLog, DebugLog, _debugEnabled, lines);
    }

    /// <summary>
    /// Writes a line to the friendly log, and the same line to the debug log while detailed
    /// logging is on.
    /// </summary>
    public static void Write(string message)
    {
        var now = DateTime.Now;
        Append(FriendlyLog, now, message);
        if (_debugEnabled) Append(DebugLog, now, message);
    }

    /// <summary>
    /// Several related lines of one thing as one block: the first takes the timestamp, the
    /// rest line up under it. Reads as a unit in either file.
    /// </summary>
    /// <param name="lines">The lines for the friendly log.</param>
    /// <param name="english">The lines for the debug log; when omitted, the same lines are used.</param>
    public static void WriteBlock(IEnumerable<string> lines, IEnumerable<string>? english = null)
    {
        var block = lines.ToList();
        if (block.Count == 0) return;
        var now = DateTime.Now;
        Append(FriendlyLog, now, Indented(now, block));
        if (!_debugEnabled) return;
        var debugBlock = (english?.ToList()) ?? block;
        if (debugBlock.Count > 0) Append(DebugLog, now, Indented(now, debugBlock));
    }

    /// <summary>Implementation detail. Only written while detailed logging is on.</summary>
    public static void Debug(string message)
    {
        if (_debugEnabled) Append(DebugLog, DateTime.Now, message);
    }

    public static void Write(Exception ex, string context)
    {
        // Friendly record: the plain description in the player's language.
        Localized(DomainText.For("Logs", Language).Format(
            "log.exception",
            ("context", DomainText.For("HostMessages", Language).Literal(context)),
            ("message", ex.Message)),
            "Something went wrong " + context + ": " + ex.Message);
        // Debug record: the full technical detail (type, stack) for log-chasing.
        Debug($"{context}: {ex}");
    }

    /// <summary>
    /// Records a failure that stopped the host: a translated line in the friendly log that
    /// points at the debug log, and the full detail in the debug log whether or not detailed
    /// logging is on.
    /// </summary>
    /// <param name="where">Plain words for where it stopped, for example "while the battle was running".</param>
    public static void Crash(Exception ex, string where)
    {
        var at = DateTime.Now;
        // The file the technical detail is about to go to, written out here so the friendly
        // record can point at it.
        var file = System.IO.Path.GetFileName(DatedLog.For(DebugLog, at));
        var plain = $"JalleDex hit a problem {where} and had to stop: {ex.Message} " +
            $"The details are in {file}.";
        var translated = DomainText.For("Logs", Language).Format(
            "log.crash",
            ("context", DomainText.For("HostMessages", Language).Literal(where)),
            ("message", ex.Message),
            ("file", file));
        Append(FriendlyLog, at, translated);
        Append(DebugLog, at, plain);
        Append(DebugLog, at, $"unhandled {where}: {ex}");
    }

    /// <summary>A line stamped at a moment already taken, for the two logs that have to agree.</summary>
    private static string Stamped(DateTime now, string message) => $"{now:yyyy-MM-dd HH:mm:ss}  {message}";

    // One stamped line (or block) added to the day's file of that log; a log that cannot be written is skipped.
    private static void Append(string log, DateTime now, string message)
    {
        lock (Gate)
        {
            try { File.AppendAllText(DatedLog.For(log, now), Stamped(now, message) + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string Indented(DateTime now, IReadOnlyList<string> lines)
    {
        var pad = new string(' ', Stamped(now, string.Empty).Length);
        return string.Join(Environment.NewLine, lines.Take(1).Concat(lines.Skip(1).Select(line => pad + line)));
    }

    /// <summary>The friendly record's base path, beside the executable.</summary>
    public static string FriendlyLog { get; } =
        System.IO.Path.Combine(AppContext.BaseDirectory, "host.log");

    /// <summary>The detailed record's base path, beside the executable.</summary>
    public static string DebugLog { get; } =
        System.IO.Path.Combine(AppContext.BaseDirectory, "host-debug.log");

    private static volatile bool _debugEnabled;

    private static volatile string _language = "english";
}
