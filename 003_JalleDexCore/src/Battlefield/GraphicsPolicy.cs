using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// One option's change for a battle: Original is the player's saved value and Applied is the value
/// the battle wrote in its place.
/// </summary>
public sealed record GraphicsConfigChange(string Option, string ConfigKey,
    float Original, float Applied);

/// <summary>
/// The graphics degradation that makes a large battle possible, made testable:
/// the first-party option -> config key pairs the game applies when a battle
/// degrades, the thresholds, the sound-channel cap's labels, and the
/// restore-and-verify of the player's own config afterwards.
/// </summary>
public static class BattleGraphicsPolicy
{
    public const int MinimumSoldiers = 2000;

    /// <summary>
    /// The sound-channel option. Its value is supplied from the chosen channel count, in the option's own
    /// 0/1/2/3 encoding (64/128/256/512).
    /// </summary>
    public const string SoundChannelsOption = "MaxSimultaneousSoundEventCount";

    /// <summary>
    /// Every rule passes through unchanged except the sound-channel rule, which takes the option
    /// value for the chosen count. For example, 512 channels gives 3.
    /// </summary>
    public static IEnumerable<BattleGraphicsRule> RulesFor(int soundChannels)
    {
        int channelLimit = SoundChannelOptionValue(soundChannels);
        return Rules.Select(rule =>
            rule.Option == SoundChannelsOption ? rule with { Value = channelLimit } : rule);
    }

    /// <summary>
    /// 256 maps to 2 and 512 maps to 3. Every other count, 128 and 64 included, maps to 1, so 0 is
    /// never forced.
    /// </summary>
    private static int SoundChannelOptionValue(int channels) =>
        channels switch { 256 => 2, 512 => 3, _ => 1 };

    /// <summary>
    /// Channels back from an option's own 0/1/2/3 value (64/128/256/512) — 0 for a value the
    /// game never writes. The UI says the capacity, not its encoding.
    /// </summary>
    public static int SoundChannelsForOptionValue(float value) => value switch
    {
        0 => 64,
        1 => 128,
        2 => 256,
        3 => 512,
        _ => 0,
    };

    /// <summary>
    /// Accepted only when the option and key pair name a rule, the saved value is finite and within
    /// 0 to 1000, and Applied is what degrading that saved value gives. A pair that matched two
    /// rules would make SingleOrDefault throw.
    /// </summary>
    public static bool IsValidChange(GraphicsConfigChange change)
    {
        var rule = Rules.SingleOrDefault(r =>
            r.Option == change.Option &&
            r.ConfigKey == change.ConfigKey);
        if (rule == null || float.IsNaN(change.Original) ||
            float.IsInfinity(change.Original) || change.Original < 0f ||
            change.Original > 1000f) return false;
        // The channel cap may be raised by the host: accept the degradation to any supported channel
        // count whose option value is lower than the saved one.
        if (rule.Option == SoundChannelsOption)
            return BattlePerformanceOptions.SoundChannelChoices.Any(channels =>
                Matches(Math.Min(change.Original, SoundChannelOptionValue(channels)), change.Applied));
        // For the sound option, a saved 2 accepts an applied 1 or 2 but never 3, because min(2, x)
        // caps it.
        return Matches(rule.Apply(change.Original), change.Applied);
    }

    /// <summary>
    /// Non-finite values never match, not even NaN against NaN. Finite values match within 0.0001.
    /// </summary>
    public static bool Matches(float a, float b) =>
        !float.IsNaN(a) && !float.IsInfinity(a) && !float.IsNaN(b) && !float.IsInfinity(b) &&
        Math.Abs(a - b) < 0.0001f;

    /// <summary>
    /// A key's value is put back only where it still equals Applied. A value the player changed
    /// since the battle, or a key that is absent, is left as it is.
    /// </summary>
    public static string RestoreSavedValues(string text,
        IReadOnlyList<GraphicsConfigChange> changes)
    {
        foreach (var change in changes)
        {
            // The key must open its line, and the number must end at whitespace, a '#' or ';'
            // comment, or the line's end. For example, "  shadowmap_type = 1 # x" matches, but
            // "shadowmap_type = 1x" does not.
            string pattern = @"^(?<prefix>[ \t]*" + Regex.Escape(change.ConfigKey) +
                @"[ \t]*=[ \t]*)(?<value>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)(?=[ \t\r\n#;]|$)";
            text = Regex.Replace(text, pattern, match =>
            {
                // Parsing uses the invariant culture, so a comma-decimal locale cannot misread
                // "0.5".
                if (!float.TryParse(match.Groups["value"].Value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float current) ||
                    !Matches(current, change.Applied)) return match.Value;
                // "R" writes the float so that it reads back to the same value.
                return match.Groups["prefix"].Value +
                    change.Original.ToString("R", CultureInfo.InvariantCulture);
            }, RegexOptions.Multiline | RegexOptions.CultureInvariant);
        }
        return text;
    }

    /// <summary>
    /// Each option and key pair appears once, which IsValidChange relies on. The sound entry holds
    /// the 128-channel value (1), and RulesFor replaces it with the chosen count's value.
    /// </summary>
    public static IReadOnlyList<BattleGraphicsRule> Rules { get; } = Array.AsReadOnly(new[]
    {
        new BattleGraphicsRule("NumberOfRagDolls", "number_of_ragdolls", 2f, false),
        new BattleGraphicsRule("AnimationSamplingQuality", "animation_sampling_quality", 0f, false),
        new BattleGraphicsRule("CharacterDetail", "character_detail", 2f, false),
        new BattleGraphicsRule("ShadowmapResolution", "shadowmap_resolution", 1f, false),
        new BattleGraphicsRule("ShadowmapType", "shadowmap_type", 1f, false),
        new BattleGraphicsRule("ShadowmapFiltering", "shadowmap_filtering", 0f, false),
        new BattleGraphicsRule("ClothSimulation", "enable_cloth_simulation", 0f, false),
        new BattleGraphicsRule("ParticleDetail", "particle_detail", 1f, false),
        new BattleGraphicsRule("ParticleQuality", "particle_quality", 1f, false),
        new BattleGraphicsRule("FoliageQuality", "foliage_quality", 2f, false),
        new BattleGraphicsRule("EnvironmentDetail", "environment_detail", 2f, false),
        new BattleGraphicsRule("DecalQuality", "decal_quality", 2f, false),
        new BattleGraphicsRule("SSSSS", "postfx_sssss", 0f, false),
        new BattleGraphicsRule(SoundChannelsOption,
            "max_simultaneous_sound_event_count",
            SoundChannelOptionValue(BattlePerformanceOptions.DefaultSoundChannels), false),
        new BattleGraphicsRule("DynamicResolution", "enable_dynamic_resolution_scale", 1f, true),
        new BattleGraphicsRule("DynamicResolutionTarget",
            "dynamic_resolution_fps_target", 72f, true),
    });
}
