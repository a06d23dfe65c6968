using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The battle-performance behaviours applied to a battle, made one value. Off turns every measure off;
/// Default turns them all on and leaves corpses to the game.
/// </summary>
public sealed record BattlePerformanceOptions
{
    /// <summary>The sound-channel count used whenever no higher supported count is chosen.</summary>
    public const int DefaultSoundChannels = 128;

    /// <summary>
    /// A backing field lets the init setter clamp the value. The default of 128 is a supported
    /// choice.
    /// </summary>
    private int _soundChannels = DefaultSoundChannels;

    public bool GraphicsProfile { get; init; } = true;

    /// <summary>The forced sound-channel cap, in channels. Any value other than 256 or 512 falls back to
    /// <see cref="DefaultSoundChannels"/>.</summary>
    public int SoundChannels
    {
        get => _soundChannels;
        // For example, 64 or 300 becomes 128, while 256 stays 256.
        init => _soundChannels = value == 256 || value == 512 ? value : DefaultSoundChannels;
    }

    /// <summary>The supported forced values, cap order.</summary>
    public static IReadOnlyList<int> SoundChannelChoices { get; } = Array.AsReadOnly(new[] { 128, 256, 512 });
    public static int ClampedSoundChannelLimit(int channels) => new BattlePerformanceOptions { SoundChannels = channels }.SoundChannels;
    public static int ClampedDistantAnimationInterval(int milliseconds) => Math.Min(500, Math.Max(100, milliseconds));
    public static string DistantAnimationGapLabel(int milliseconds) => $"every {ClampedDistantAnimationInterval(milliseconds)} ms";
    /// <summary>How a stand-in commander stop reads: 0 is none, the other the basic command (CommanderTactics.StandInCommand).</summary>
    public static string StandInLabelFor(Enum command) => Convert.ToInt32(command) == 0 ? "no commander" : "a basic commander";
    public bool LooseHorseCleanup { get; init; } = true;
    public bool DistantUnitRelief { get; init; } = true;
    /// <summary>
    /// This interval is not validated here, so any int is kept as given.
    /// </summary>
    public int DistantAnimationIntervalMilliseconds { get; init; } = 350;
    public bool SettleRagdolls { get; init; } = true;
    public CorpseRetentionMode CorpsePolicy { get; init; } = CorpseRetentionMode.GameDefault;
    public bool MeasurePerformance { get; init; } = true;

    /// <summary>The reference profile: every measure on, corpses left to the game.</summary>
    public static BattlePerformanceOptions Default { get; } = new();

    /// <summary>
    /// Only the flags change here. SoundChannels stays 128 and the distant animation interval stays
    /// 350.
    /// </summary>
    public static BattlePerformanceOptions Off { get; } = new()
    {
        // Off turns every measure off, the graphics profile included.
        GraphicsProfile = false,
        LooseHorseCleanup = false,
        DistantUnitRelief = false,
        SettleRagdolls = false,
        CorpsePolicy = CorpseRetentionMode.GameDefault,
        MeasurePerformance = false,
    };

    /// <summary>The profile used when an in-game option toggle asked for performance: distant units
    /// animate every 500 ms, corpses are kept, and nothing is measured.</summary>
    public static BattlePerformanceOptions WhenTicked { get; } = new()
    {
        DistantAnimationIntervalMilliseconds = 500,
        CorpsePolicy = CorpseRetentionMode.KeepAll,
        MeasurePerformance = false,
    };

    /// <summary>The chosen options, or <see cref="Default"/>, for a battle the engine can carry them in;
    /// where it cannot (<paramref name="engineCapacity"/> false) the options are simply off.</summary>
    public static BattlePerformanceOptions ForBattle(
        BattlePerformanceOptions? chosen, bool engineCapacity)
        => engineCapacity ? chosen ?? Default : Off;
}
