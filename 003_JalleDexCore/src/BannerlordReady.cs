using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalleDex.Core.Engine;

namespace JalleDex.Core;

/// <summary>
/// The first thing a game's mod says after it has finished loading: "I am here, and
/// this is roughly where I stand."
///
/// The request file exists and the lease exists from the moment a battle is written,
/// but neither can tell the launcher whether the process holding them is the old
/// outgoing game, the game it is about to launch, or one that was already there. A
/// mod that predates a launcher restart would then be handed a battle it never asked
/// for and never armed for.
/// </summary>
public sealed record BannerlordReady(
    int Pid,
    BannerlordReadyState State,
    DateTime WrittenUtc,
    bool PreWarm)
{
    /// <summary>
    /// This is never null. It is empty when the mod lists no modules.
    /// </summary>
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The engine agent cap this game instance reports. Null from a game whose mod
    /// does not report it.
    /// </summary>
    public int? EngineAgentCapacity { get; init; }

    /// <summary>
    /// The mod's embedded capacity-guard revision. Null for a guard-less mod.
    /// </summary>
    public int? EngineCapacityGuardVersion { get; init; }

    /// <summary>
    /// The command-bridge revision this mod embeds. Null means none.
    /// </summary>
    public int? EngineInputBridgeVersion { get; init; }

    /// <summary>
    /// The loading-cover revision. Null means the mod does not report a loading cover.
    /// </summary>
    public int? LoadingCoverVersion { get; init; }

    /// <summary>
    /// Whether the running mod carries the revision 2 input bridge.
    /// </summary>
    public bool SupportsInputBridge()
    {
        // Only revision 2 counts. Any other revision, including a higher one, reports false.
        return EngineInputBridgeVersion == 2;
    }

    /// <summary>Raised-cap confirmation: the running game reports the requested
    /// number AND the guard that produced it.</summary>
    public bool ConfirmsExpandedCapacity(int requested)
    {
        // All four must hold. Example: for a request of 3000, a report of 3000 with guard revision
        // 5 confirms it. A report of 2999, or guard revision 4 or 6, does not.
        return BannerlordCapacityPlan.IsValid(requested)
            && requested > 2040
            && EngineAgentCapacity == requested
            && EngineCapacityGuardVersion == 5;
    }

    /// <summary>
    /// Whether this signal comes from the given running process: same pid, written
    /// at or after that process started.
    /// </summary>
    public bool IsFrom(ProcessInstanceIdentity? running)
    {
        // WrittenUtc is compared against the process start ticks. A signal left by an earlier
        // process that had the same pid is older than this process and is refused. A file with no
        // utc line reads as MinValue, whose ticks are 0, so it is refused too.
        return running is not null
            && running.Pid != 0
            && Pid == running.Pid
            && WrittenUtc.Ticks >= running.StartedUtcTicks;
    }
}

/// <summary>
/// Reads and writes <see cref="BannerlordReady"/>.
/// </summary>
public static class BannerlordReadySignal
{
    public const string FileName = "bannerlord-ready.txt";

    /// <summary>
    /// Set by a game instance opened only to let the mod import updated packs.
    /// </summary>
    public const string PreWarmVariable = "CB_PREWARM";

    public static string PathIn(string exchangeDirectory)
    {
        return Path.Combine(exchangeDirectory, FileName);
    }

    public static void Write(
        string exchangeDirectory,
        int pid,
        BannerlordReadyState state,
        bool preWarm,
        IEnumerable<string>? modules = null,
        int? engineAgentCapacity = null,
        int? engineCapacityGuardVersion = null,
        int? engineInputBridgeVersion = null,
        int? loadingCoverVersion = null)
    {
        try
        {
            Directory.CreateDirectory(exchangeDirectory);
            // Module ids are joined with '*', which Read splits on.
            var moduleList = modules is null ? string.Empty : string.Join(
                "*",
                modules.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()));
            // The optional engine lines are written only for positive values, and Read maps
            // non-positive values to null. That makes 0 and null round-trip the same way. The
            // state is written by enum name, and Read parses that name case-insensitively.
            AtomicFile.WriteAllText(
                PathIn(exchangeDirectory),
                "pid=" + pid.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "state=" + state + "\n"
                    + "prewarm=" + (preWarm ? "true" : "false") + "\n"
                    + "modules=" + moduleList + "\n"
                    + (engineAgentCapacity is int capacity && capacity > 0
                        ? "engine-agent-capacity=" + capacity.ToString(CultureInfo.InvariantCulture) + "\n"
                        : string.Empty)
                    + (engineCapacityGuardVersion is int guard && guard > 0
                        ? "engine-capacity-guard-version=" + guard.ToString(CultureInfo.InvariantCulture) + "\n"
                        : string.Empty)
                    + (engineInputBridgeVersion is int bridge && bridge > 0
                        ? "engine-input-bridge-version=" + bridge.ToString(CultureInfo.InvariantCulture) + "\n"
                        : string.Empty)
                    + (loadingCoverVersion is int cover && cover > 0
                        ? "loading-cover-version=" + cover.ToString(CultureInfo.InvariantCulture) + "\n"
                        : string.Empty)
                    + "utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\n");
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            // Best effort: without the signal the launcher simply waits longer.
        }
    }

    /// <summary>
    /// This returns null only for a missing or unreadable file. Garbled contents still produce a
    /// record: pid 0, Unknown state and MinValue time. IsFrom then refuses that record.
    /// </summary>
    public static BannerlordReady? Read(string exchangeDirectory)
    {
        string[] lines;
        try
        {
            var path = PathIn(exchangeDirectory);
            if (!File.Exists(path))
            {
                return null;
            }

            lines = File.ReadAllLines(path);
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            return null;
        }

        var pid = 0;
        var state = BannerlordReadyState.Unknown;
        var preWarm = false;
        var writtenUtc = DateTime.MinValue;
        IReadOnlyList<string> modules = Array.Empty<string>();
        int? agentCapacity = null;
        int? capacityGuard = null;
        int? inputBridge = null;
        int? loadingCover = null;
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            switch (key)
            {
                case "pid":
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                    break;
                case "state":
                    // A failed TryParse leaves the enum default, which need not be Unknown, so the
                    // value is reset explicitly.
                    if (!Enum.TryParse(value, ignoreCase: true, out state))
                    {
                        state = BannerlordReadyState.Unknown;
                    }

                    break;
                case "prewarm":
                    // Any value other than "true", in any casing, reads as false.
                    preWarm = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "modules":
                    // Ids are not escaped on write. An id containing '*' comes back as two ids.
                    modules = value.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => id.Trim())
                        .Where(id => id.Length > 0)
                        .ToArray();
                    break;
                case "engine-agent-capacity":
                    agentCapacity = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCapacity)
                        && parsedCapacity > 0
                            ? parsedCapacity
                            : null;
                    break;
                case "engine-capacity-guard-version":
                    capacityGuard = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedGuard)
                        && parsedGuard > 0
                            ? parsedGuard
                            : null;
                    break;
                case "engine-input-bridge-version":
                    inputBridge = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedBridge)
                        && parsedBridge > 0
                            ? parsedBridge
                            : null;
                    break;
                case "loading-cover-version":
                    loadingCover = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCover)
                        && parsedCover > 0
                            ? parsedCover
                            : null;
                    break;
                case "utc":
                    DateTime.TryParse(
                        value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out writtenUtc);
                    break;
            }
        }

        return new BannerlordReady(pid, state, writtenUtc, preWarm){
            Modules = modules,
            EngineAgentCapacity = agentCapacity,
            EngineCapacityGuardVersion = capacityGuard,
            EngineInputBridgeVersion = inputBridge,
            LoadingCoverVersion = loadingCover
        };
    }

    public static void Clear(string exchangeDirectory)
    {
        try
        {
            var path = PathIn(exchangeDirectory);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            // Best effort: a leftover file is bounded by the pid and start-time
            // checks in BannerlordReady.IsFrom.
        }
    }
}
