namespace JalleDex.Ck3;

/// <summary>
/// The seasons' <c>WINTER_LEVEL_THRESHOLD_MILD/NORMAL/HARSH</c>, read from the game's memory at
/// offsets known for each build.
/// </summary>
public static class Ck3WinterDefines
{
    /// <summary>
    /// The statics for this exact build, or null for a build that is not known.
    /// </summary>
    public static Statics For(string build)
        => !string.IsNullOrWhiteSpace(build) && Known.TryGetValue(build, out var statics) ? statics : null;

    /// <param name="build">The build whose statics are used.</param>
    public static bool TryRead(
        ICk3Memory memory,
        string build,
        out double mild,
        out double normal,
        out double harsh,
        out string problem)
    {
        // The outputs are zeroed first, so every failed read leaves them at 0.
        mild = normal = harsh = 0d;
        if (memory is null)
        {
            problem = "no CK3 memory to read the winter thresholds from";
            return false;
        }

        var statics = For(build);
        if (statics is null)
        {
            problem = "the winter thresholds' statics are not known for CK3 " + (build ?? "(unknown build)");
            return false;
        }

        var moduleBase = memory.ModuleBase.ToInt64();
        // The three thresholds sit in a different order for each build, so each one is read at its
        // own offset, and none is worked out from another. The first failed read stops the rest.
        if (memory.ReadInt64(moduleBase + statics.Mild) is not { } mildRaw
            || memory.ReadInt64(moduleBase + statics.Normal) is not { } normalRaw
            || memory.ReadInt64(moduleBase + statics.Harsh) is not { } harshRaw)
        {
            problem = "the winter thresholds could not be read from CK3";
            return false;
        }

        // Raw values must run 0 ≤ mild ≤ normal ≤ harsh ≤ 100,000. Any other result means the
        // offsets are wrong for this process.
        if (mildRaw < 0L || mildRaw > normalRaw || normalRaw > harshRaw || harshRaw > 100_000L)
        {
            problem = $"WINTER_LEVEL_THRESHOLD_MILD/NORMAL/HARSH read as {mildRaw}/{normalRaw}/{harshRaw}, which are not thresholds CK3 would keep";
            return false;
        }

        // Raw values are fixed-point with a scale of 100,000, so 25,000 gives 0.25 and the largest
        // allowed value gives 1.0.
        mild = mildRaw / 100_000d;
        normal = normalRaw / 100_000d;
        harsh = harshRaw / 100_000d;
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// The offsets of the three thresholds for each known build.
    /// </summary>
    private static readonly Dictionary<string, Statics> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new Statics(91_288_976, 91_288_968, 91_288_984),
        ["1.20.1"] = new Statics(96_985_192, 96_985_184, 96_985_200),
        ["1.20.1.1"] = new Statics(96_985_064, 96_985_056, 96_985_072),
        ["1.20.1.2"] = new Statics(96_989_488, 96_989_480, 96_989_472),
        ["1.21.0"] = new Statics(109_786_968, 109_786_952, 109_786_960),
        ["1.21.1.1"] = new Statics(110_225_392, 110_225_408, 110_225_400),
    };

    /// <summary>
    /// The offsets from the game's module base of the three thresholds.
    /// </summary>
    public sealed record Statics(long Mild, long Normal, long Harsh);
}
