using System.Collections.Generic;
using System.Globalization;

namespace JalleDex.Core.Combat;

/// <summary>
/// What the launcher asks of the head-cut mod for one run: whether heads come off
/// at all, the rest of what its Options can be made to say, and how those become
/// the keys the mod reads its settings with.
///
/// A launcher that writes the mod's settings has to be exact about which keys exist
/// and what they mean, so the file it reads is generated from this translation
/// rather than stored.
/// </summary>
public sealed class HeadCutSettings
{
    /// <summary>
    /// Stored exactly as given, with no clamping. FromPage, CutChance, SlowMotionChance and
    /// ModSettings apply Fraction themselves.
    /// </summary>
    public HeadCutSettings(
        bool headEnabled,
        bool aiCanCut,
        bool chanceGate,
        float headChance,
        bool realism,
        bool slowMotion,
        float slowMotionHeadChance,
        bool successMessage)
    {
        HeadEnabled = headEnabled;
        AiCanCut = aiCanCut;
        ChanceGate = chanceGate;
        HeadChance = headChance;
        Realism = realism;
        SlowMotion = slowMotion;
        SlowMotionHeadChance = slowMotionHeadChance;
        SuccessMessage = successMessage;
    }

    /// <summary>The mod's own defaults.</summary>
    public static HeadCutSettings ModDefaults { get; } = new(
        headEnabled: true,
        aiCanCut: true,
        chanceGate: false,
        headChance: 1f,
        realism: true,
        slowMotion: true,
        slowMotionHeadChance: 1f,
        successMessage: true);

    /// <summary>
    /// What the Options page says, with each chance read as a fraction. A cut chance
    /// below 1 turns the chance gate on; a slow-motion chance above 0 turns slow
    /// motion on.
    /// </summary>
    public static HeadCutSettings FromPage(
        bool headsComeOff,
        bool aiTakesHeads,
        float cutChance,
        bool criticalBlowsOnly,
        float slowMotionChance,
        bool dismemberedMessage)
    {
        // Chances are clamped to 0..1 first. For example, 0.5 turns the gate on with HeadChance
        // 0.5, while 1 or 1.7 becomes 1 and leaves the gate off.
        float chance = Fraction(cutChance);
        // A slow-motion chance of 0, or a NaN or negative one, leaves slow motion off.
        float slowMotion = Fraction(slowMotionChance);
        return new HeadCutSettings(
            headEnabled: headsComeOff,
            aiCanCut: aiTakesHeads,
            chanceGate: chance < 1f,
            headChance: chance,
            realism: criticalBlowsOnly,
            slowMotion: slowMotion > 0f,
            slowMotionHeadChance: slowMotion,
            successMessage: dismemberedMessage);
    }

    /// <summary>
    /// The fraction of swings the mod will take: everything, unless the chance gate
    /// is on, in which case HeadChance is the whole story.
    /// </summary>
    public float CutChance => ChanceGate ? Fraction(HeadChance) : 1f;

    /// <summary>
    /// The slow-motion chance, 0 when slow motion is off: the chance only means
    /// something with SlowMotion on.
    /// </summary>
    public float SlowMotionChance => SlowMotion ? Fraction(SlowMotionHeadChance) : 0f;

    public bool HeadEnabled { get; }
    public bool AiCanCut { get; }
    public bool ChanceGate { get; }
    public float HeadChance { get; }
    public bool Realism { get; }
    public bool SlowMotion { get; }
    public float SlowMotionHeadChance { get; }
    public bool SuccessMessage { get; }

    /// <summary>
    /// The settings as the mod reads them, in its own key names. A mismatched name
    /// silently plays a different game than the page promises, so these must move
    /// together with whatever new mod version ships them.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, object>> ModSettings()
    {
        // HeadChance and SMHeadChance are written clamped, and are written even when their switch
        // is off. Values are boxed bool or float.
        return
        [
            new KeyValuePair<string, object>("EnableHeadDismemberment", HeadEnabled),
            new KeyValuePair<string, object>("AICanDismember", AiCanCut),
            new KeyValuePair<string, object>("DismembermentChance", ChanceGate),
            new KeyValuePair<string, object>("HeadChance", Fraction(HeadChance)),
            new KeyValuePair<string, object>("DismembermentRealism", Realism),
            new KeyValuePair<string, object>("SlowMotion", SlowMotion),
            new KeyValuePair<string, object>("SMHeadChance", Fraction(SlowMotionHeadChance)),
            new KeyValuePair<string, object>("SuccessMessage", SuccessMessage),
        ];
    }

    /// <summary>Plain words for a launch receipt.</summary>
    public string Describe()
    {
        string on(bool value) => value ? "on" : "off";
        // Invariant culture keeps a half as "0.5" in every locale.
        return $"heads {on(HeadEnabled)}, the AI {(AiCanCut ? "too" : "never")}, " +
               (ChanceGate ? $"{HeadChance.ToString("0.##", CultureInfo.InvariantCulture)} chance, "
                   : "no chance roll, ") +
               (Realism ? "critical blows only, " : "any killing cut, ") +
               (SlowMotion
                   ? $"slow motion on your own ({SlowMotionHeadChance.ToString("0.##", CultureInfo.InvariantCulture)})"
                   : "no slow motion");
    }

    private static float Fraction(float value)
    {
        // NaN is handled first because every comparison with NaN is false, so it would otherwise
        // pass straight through.
        if (float.IsNaN(value)) return 0f;
        if (value < 0f) return 0f;
        return value > 1f ? 1f : value;
    }
}
