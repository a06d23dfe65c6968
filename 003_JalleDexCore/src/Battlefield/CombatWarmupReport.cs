using System;
using System.Globalization;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the loading screen's warm-up reports, worded from the numbers the warm-up counted.
/// </summary>
public static class CombatWarmupReport
{
    /// <summary>The longest the loading screen waits for the warm-up.</summary>
    public static readonly TimeSpan MostWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Whether the loading screen keeps waiting after this much time or lets the battle open.
    /// </summary>
    public static bool KeepWaiting(TimeSpan waited) => waited < MostWait;

    /// <summary>
    /// Arguments run clips, actions, sets, so {1} is clips. The memory section shows +3 for
    /// 3,145,728 bytes and -1 for -1,048,576; a change that rounds to zero shows as +0 through the
    /// third section.
    /// </summary>
    public static string AnimationsLine(string battleId, int sets, int actions, int clips, double askMilliseconds, double waitSeconds, bool allLoaded, long memoryBytes)
        => string.Format(
            CultureInfo.InvariantCulture,
            "  WARM UP ({0}): {1:N0} animation clip(s) of {2:N0} action(s) asked for in {3} action set(s) in {4:0} ms, {5} {6:0.0} s; {7:+0;-0;+0} MB of memory.",
            battleId,
            clips,
            actions,
            sets,
            askMilliseconds,
            allLoaded ? "all off the disk after" : "STILL LOADING when the loading screen stopped waiting after",
            waitSeconds,
            memoryBytes / (1024d * 1024d));

    /// <param name="listed">The number of sounds in the game's list, or zero when it could not be read.</param>
    public static string SoundsLine(string battleId, int held, int listed, int notInGame, double milliseconds)
    {
        // A listed count of zero means the list was unreadable; held and notInGame are then not
        // reported.
        if (listed == 0)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "  WARM UP ({0}): no battle sound held in memory: the game's list of its sounds could not be read.",
                battleId);
        }
        // Invariant culture keeps N0 grouping as "12,345" on every machine; the not-in-game part
        // is left out at zero or below.
        return string.Format(
            CultureInfo.InvariantCulture,
            "  WARM UP ({0}): {1:N0} battle sound(s) of the game's {2:N0} held in memory for the battle, never played{3}, in {4:0} ms.",
            battleId,
            held,
            listed,
            notInGame > 0 ? string.Format(CultureInfo.InvariantCulture, " ({0:N0} not in this game)", notInGame) : string.Empty,
            milliseconds);
    }

    /// <summary>
    /// What the read ahead did: how many sound files and megabytes it read, how many could not be
    /// read, and whether it was still reading when the loading screen stopped waiting.
    /// </summary>
    public static string ReadAheadLine(string battleId, int files, long bytes, int failed, double milliseconds, bool done, string what)
        => string.Format(
            CultureInfo.InvariantCulture,
            "  WARM UP ({0}): {1:N0} sound file(s), {2:0.0} MB, read ahead into memory ({3}){4} in {5:0} ms{6}.",
            battleId,
            files,
            bytes / (1024d * 1024d),
            what,
            failed > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} could not be read", failed) : string.Empty,
            milliseconds,
            done ? string.Empty : "; STILL READING when the loading screen stopped waiting");

    /// <summary>
    /// Unlike the other lines, these counts carry no group separators.
    /// </summary>
    public static string EffectsLine(string battleId, int made, int listed, int notInGame, double milliseconds)
        => string.Format(
            CultureInfo.InvariantCulture,
            "  WARM UP ({0}): {1} hit and blood effect(s) of {2} made once and kept out of sight for the battle{3}, in {4:0} ms.",
            battleId,
            made,
            listed,
            notInGame > 0 ? string.Format(CultureInfo.InvariantCulture, " ({0} not in this game)", notInGame) : string.Empty,
            milliseconds);

    /// <param name="whose">Names the weapons the warm-up reached, or says none were reachable.</param>
    public static string PicturesLine(string battleId, int pictures, string whose)
        => pictures == 0
            ? string.Format(CultureInfo.InvariantCulture, "  WARM UP ({0}): no weapon picture asked for: {1}.", battleId, whose)
            : string.Format(CultureInfo.InvariantCulture, "  WARM UP ({0}): {1} weapon picture(s) asked for {2}, held until the battle ends.", battleId, pictures, whose);
}
