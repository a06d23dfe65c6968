using System.Text.RegularExpressions;

namespace JalleDex.Core;

/// <summary>
/// Bannerlord's "Player Received Damage Difficulty" setting, its fixed three-stop scale, and the
/// guarded write to the game's own configuration.
/// </summary>
/// <remarks>
/// Bannerlord stores the positions in the opposite order to the dialogue's plain-language contract:
/// native value 2 is "0% less damage", while native value 0 is "75% less damage". The tool therefore
/// maps its displayed stops only at the boundary where it reads or writes <c>BannerlordConfig.txt</c>;
/// the game's vocabulary is never allowed to leak into the tool.
///
/// The write is deliberately conditional like <see cref="BannerlordDisplayMode"/>: a config with no
/// native line, or with more than one, is left untouched rather than guessed at.
/// </remarks>
public static class BannerlordPlayerDamage
{
    /// <summary>
    /// Stops and native values both run from 0 to Max, mirrored around it.
    /// </summary>
    private const int Max = 2;

    public static string ConfigPath(string documents) => Path.Combine(
        documents, "Mount and Blade II Bannerlord", "Configs", "BannerlordConfig.txt");

    // The single line the value is read from and written to.
    private static readonly Regex ConfigLine = new Regex(
        @"^[ \t]*PlayerReceivedDamageDifficulty[ \t]*=[ \t]*(?<value>[0-2])[ \t]*(?:[;#][^\r\n]*)?\r?$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    // Every line that names the key, in whatever form. A config with more than one is never guessed at.
    private static readonly Regex ConfigKey = new Regex(
        @"^[ \t]*PlayerReceivedDamageDifficulty[ \t]*=",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// One range check serves both stops and native values, since both span 0 to 2.
    /// </summary>
    public static bool IsNativeValue(int value) => value is >= 0 and <= Max;

    /// <summary>
    /// Stop 0 gives native 2, stop 1 gives 1 and stop 2 gives 0. This matches the caption's "full
    /// damage" at stop 0.
    /// </summary>
    public static int NativeValueAtStop(int stop)
    {
        if (!IsNativeValue(stop))
            throw new ArgumentOutOfRangeException(nameof(stop));
        return Max - stop;
    }

    /// <summary>
    /// The mapping is its own inverse, so it has the same body as NativeValueAtStop.
    /// </summary>
    public static int StopForNativeValue(int value)
    {
        if (!IsNativeValue(value)) throw new ArgumentOutOfRangeException(nameof(value));
        return Max - value;
    }

    public static string Caption(int stop) => stop switch
    {
        0 => "0% reduction — full damage",
        1 => "50% reduction — half damage",
        2 => "75% reduction — quarter damage",
        _ => throw new ArgumentOutOfRangeException(nameof(stop)),
    };

    /// <summary>The single native value in the config, or null when it has none or is ambiguous.</summary>
    public static int? Of(string config)
    {
        // ConfigLine accepts only a single digit 0–2, optionally followed by a ; or # comment. A
        // line such as "= 3" or "= 1x" is still counted by ConfigKey but not by ConfigLine, so the
        // config is ambiguous and gives null.
        var matches = ConfigLine.Matches(config ?? string.Empty);
        if (matches.Count != 1 || ConfigKey.Matches(config ?? string.Empty).Count != 1) return null;
        // The group is one digit from 0 to 2, so Parse cannot fail here.
        return int.Parse(matches[0].Groups["value"].Value,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The config with its native value changed, or null when it has none to change. Every other
    /// byte of the file is left exactly as it was.
    /// </summary>
    public static string? WithNativeValue(string config, int value)
    {
        // An out-of-range value throws. A null return means only that the config has nothing to
        // change.
        if (!IsNativeValue(value)) throw new ArgumentOutOfRangeException(nameof(value));
        // Of has proved there is exactly one matching line, so the Match below finds that same
        // line.
        if (Of(config) is null) return null;
        var group = ConfigLine.Match(config).Groups["value"];
        // For example "PlayerReceivedDamageDifficulty = 2 ; note" with value 0 becomes
        // "PlayerReceivedDamageDifficulty = 0 ; note".
        return config.Substring(0, group.Index)
            + value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + config.Substring(group.Index + group.Length);
    }

    /// <summary>
    /// Writes the value atomically. The return value is a plain-language problem, or null when
    /// nothing is left for the player to resolve.
    /// </summary>
    public static string? SaveConfig(string path, int value)
    {
        try
        {
            // A missing file is reported, never created.
            if (!File.Exists(path)) return "Open Bannerlord once to create its settings first.";
            // A file over 1 MiB throws IOException, which the filter below turns into a message.
            string unchanged = ReadSmallFile(path, 1_048_576);
            string? changed = WithNativeValue(unchanged, value);
            if (changed is null)
                return "Bannerlord's player damage setting could not be read. Its settings were left alone.";
            // An unchanged value is not rewritten, so the file is left untouched.
            if (unchanged != changed) AtomicFile.WriteAllText(path, changed);
            return null;
        }
        catch (Exception ex) when (FileProblem(ex))
        {
            // Only file problems become messages; any other exception propagates.
            return ex.Message;
        }
    }

    /// <summary>
    /// Writes the native value to Bannerlord's config and then removes the queued request. When that
    /// fails after the config was changed, the previous config is written back.
    /// </summary>
    public static string? SaveWhenClosed(string configPath, string exchangeDirectory, int value)
    {
        // These record whether this call wrote the config, so the catch knows whether to write
        // back.
        string? previous = null;
        bool changed = false;
        try
        {
            if (!File.Exists(configPath)) return "Open Bannerlord once to create its settings first.";
            previous = ReadSmallFile(configPath, 1_048_576);
            string? changedText = WithNativeValue(previous, value);
            if (changedText is null)
                return "Bannerlord's player damage setting could not be read. Its settings were left alone.";
            if (previous != changedText)
            {
                AtomicFile.WriteAllText(configPath, changedText);
                changed = true;
            }
            // Deleting a request file that is not there does not throw, and a missing directory is
            // ignored. Any other failure reaches the catch after the config was written.
            try { File.Delete(RequestPath(exchangeDirectory)); } catch (DirectoryNotFoundException) { }
            return null;
        }
        catch (Exception ex) when (FileProblem(ex))
        {
            // The previous text is written back only if this call changed the file.
            if (changed && previous is not null)
            {
                try { AtomicFile.WriteAllText(configPath, previous); }
                catch (Exception restore) when (FileProblem(restore))
                {
                    return "The native setting was saved, but an older queued choice could not be cancelled and " +
                        "the previous config could not be restored: " + ex.Message + " " + restore.Message;
                }
            }
            // Also returned when the write-back succeeded or nothing had been written.
            return "Player damage could not be saved: " + ex.Message;
        }
    }

    public static string? Request(string exchangeDirectory, int value, out string id)
    {
        // The id is set before the range check, so the out parameter is always assigned, even when
        // a problem is returned.
        id = Guid.NewGuid().ToString("N");
        if (!IsNativeValue(value)) return "Unknown player damage setting.";
        try
        {
            // Four parts after splitting on '\n': version "1", a 32-digit id, the native value,
            // and an empty tail from the final newline.
            AtomicFile.WriteAllText(RequestPath(exchangeDirectory),
                "1\n" + id + "\n" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
            return null;
        }
        catch (Exception ex) when (FileProblem(ex))
        {
            return ex.Message;
        }
    }

    public static PlayerDamageRequest? ReadRequest(string exchangeDirectory)
    {
        string[]? lines = ReadLines(RequestPath(exchangeDirectory));
        // NumberStyles.None rejects signs and spaces. A file with "\r\n" line ends fails the "1"
        // check and is read as no request.
        if (lines is not { Length: 4 } || lines[0] != "1"
            || !Guid.TryParseExact(lines[1], "N", out _)
            || !int.TryParse(lines[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int value)
            || !IsNativeValue(value) || lines[3] != string.Empty) return null;
        return new PlayerDamageRequest(lines[1], value);
    }

    public static PlayerDamageState? ReadState(string exchangeDirectory)
    {
        string[]? lines = ReadLines(StatePath(exchangeDirectory));
        // Six parts: version, id (may be empty when nothing was acknowledged), value, UTC ticks,
        // Base64 error, empty tail. The ticks are bounded so the DateTime constructor cannot
        // throw.
        if (lines is not { Length: 6 } || lines[0] != "1"
            || lines[1].Length > 0 && !Guid.TryParseExact(lines[1], "N", out _)
            || !int.TryParse(lines[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int value)
            || !IsNativeValue(value) || !long.TryParse(lines[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks
            || lines[5] != string.Empty) return null;
        try
        {
            return new PlayerDamageState(lines[1], value, new DateTime(ticks, DateTimeKind.Utc),
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[4])));
        }
        catch (FormatException)
        {
            // Invalid Base64 in the error part makes the whole state unreadable.
            return null;
        }
    }

    public static void WriteState(string exchangeDirectory, PlayerDamageState state)
    {
        // Mirrors the six-part layout ReadState expects. The error is Base64-encoded so a newline
        // in it cannot add parts.
        AtomicFile.WriteAllText(StatePath(exchangeDirectory),
            "1\n" + state.RequestId + "\n"
            + state.NativeValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
            + state.UpdatedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
            + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(state.Error)) + "\n");
    }

    public static string RequestPath(string exchangeDirectory)
        => Path.Combine(exchangeDirectory, "player-damage-request.txt");

    public static string StatePath(string exchangeDirectory)
        => Path.Combine(exchangeDirectory, "player-damage-state.txt");

    public static string ConsumptionPath(string exchangeDirectory)
        => Path.Combine(exchangeDirectory, "player-damage-consumed.txt");

    internal static string? ReadConsumption(string exchangeDirectory)
    {
        string[]? lines = ReadLines(ConsumptionPath(exchangeDirectory));
        // Three parts: version "1", a 32-digit id, and an empty tail.
        return lines is { Length: 3 } && lines[0] == "1" && Guid.TryParseExact(lines[1], "N", out _)
            && lines[2] == string.Empty ? lines[1] : null;
    }

    /// <summary>
    /// Write failures are not caught here; they propagate to the caller.
    /// </summary>
    internal static void RecordConsumption(string exchangeDirectory, string requestId)
        => AtomicFile.WriteAllText(ConsumptionPath(exchangeDirectory), "1\n" + requestId + "\n");

    private static string[]? ReadLines(string path)
    {
        try
        {
            // Exchange files are capped at 8 KiB. Any file problem reads as if the file were
            // absent.
            return File.Exists(path) ? ReadSmallFile(path, 8192).Split('\n') : null;
        }
        catch (Exception ex) when (FileProblem(ex))
        {
            return null;
        }
    }

    private static string ReadSmallFile(string path, long maximumBytes)
    {
        // Length is in bytes and is checked before the file is read.
        if (new FileInfo(path).Length > maximumBytes)
            throw new IOException("The settings file is unexpectedly large.");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// ArgumentException and NotSupportedException cover malformed path strings.
    /// </summary>
    private static bool FileProblem(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;
}

public sealed class PlayerDamageRequest
{
    public PlayerDamageRequest(string id, int nativeValue)
    {
        Id = id;
        NativeValue = nativeValue;
    }

    public string Id { get; }
    public int NativeValue { get; }
}

public sealed class PlayerDamageState
{
    public PlayerDamageState(string requestId, int nativeValue, DateTime updatedUtc, string error)
    {
        RequestId = requestId;
        NativeValue = nativeValue;
        UpdatedUtc = updatedUtc;
        Error = error;
    }

    public string RequestId { get; }
    public int NativeValue { get; }
    public DateTime UpdatedUtc { get; }
    public string Error { get; }

    /// <summary>
    /// Whether the state was written within the last eight seconds. Anything older must not be
    /// mistaken for confirmation of a new request.
    /// </summary>
    public bool IsRecent(DateTime utcNow) => Math.Abs((utcNow - UpdatedUtc).TotalSeconds) <= 8;
}

/// <summary>
/// Applies queued player damage requests through the injected accessors and publishes the
/// resulting state to the exchange directory.
/// </summary>
public sealed class PlayerDamageSynchronizer
{
    /// <summary>
    /// Reads, applies and saves happen only through the injected delegates. This class touches only
    /// the exchange files.
    /// </summary>
    private readonly string _exchange;
    private readonly Func<int> _read;
    private readonly Action<int> _set;
    private readonly Action _save;
    private string _acknowledged;
    private PlayerDamageState? _published;
    private string _error = string.Empty;

    public PlayerDamageSynchronizer(string exchangeDirectory, Func<int> read, Action<int> set, Action save)
    {
        _exchange = exchangeDirectory;
        _read = read;
        _set = set;
        _save = save;
        PlayerDamageState? previous = BannerlordPlayerDamage.ReadState(_exchange);
        string? consumed = BannerlordPlayerDamage.ReadConsumption(_exchange);
        // The consumption record wins over the published state. If consumption names "a" and the
        // state names "b", request "a" was taken but its outcome was never published, so the error
        // below is shown.
        _acknowledged = consumed ?? previous?.RequestId ?? string.Empty;
        _error = consumed is not null && consumed != previous?.RequestId
            ? "A player damage change was interrupted before Bannerlord confirmed it. "
              + "The current native setting is shown; select the slider again to retry."
            : previous?.Error ?? string.Empty;
        // Seeding from the file means an unchanged state is not rewritten on the first poll unless
        // it is 4 seconds old.
        _published = previous;
    }

    public PlayerDamageState Poll(DateTime utcNow)
    {
        PlayerDamageRequest? request = BannerlordPlayerDamage.ReadRequest(_exchange);
        // A request whose id is already acknowledged is skipped, so a request file left in place
        // is applied only once.
        if (request is not null && request.Id != _acknowledged)
        {
            // Read before applying, so a failed set or save can be rolled back.
            int previous = _read();
            // Consumption is recorded before the change is applied, so a crash mid-apply is
            // reported as interrupted on the next start. If this write throws, nothing is
            // acknowledged and the request is tried again on the next poll.
            BannerlordPlayerDamage.RecordConsumption(_exchange, request.Id);
            _acknowledged = request.Id;
            _error = string.Empty;
            try
            {
                _set(request.NativeValue);
                _save();
            }
            catch (Exception ex)
            {
                _set(previous);
                _error = ex.Message;
            }
        }

        // The value published is read back from the game, not taken from the request.
        var state = new PlayerDamageState(_acknowledged, _read(), utcNow, _error);
        // The state is rewritten on any change, or at least every 4 seconds. This keeps UpdatedUtc
        // inside the 8-second window that IsRecent accepts.
        if (_published is null || state.RequestId != _published.RequestId
            || state.NativeValue != _published.NativeValue || state.Error != _published.Error
            || Math.Abs((utcNow - _published.UpdatedUtc).TotalSeconds) >= 4)
        {
            // A failed write propagates without updating _published, so the next poll tries again.
            BannerlordPlayerDamage.WriteState(_exchange, state);
            _published = state;
        }
        return state;
    }
}
