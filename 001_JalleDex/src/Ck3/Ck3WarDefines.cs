namespace JalleDex.Ck3;

/// <summary>
/// The read addresses of the war-score tuning defines.
///
///   CAPTURED_HEIR_WAR_SCORE                       a list, whose storage pointer and max-size live at +0 and +12
///   WAR_OVER_STANCE_VASSAL_WAR_SCORE_SCALE        an int
///   WAR_OVER_STANCE_SPOUSE_IN_ANOTHER_WAR_SCORE   an int
///
/// They are RVAs into one specific executable, so they are keyed by build;
/// a build we have not mapped answers with no addresses at all.
/// </summary>
public static class Ck3WarDefines
{
    public const int ArrayCount = 12;
    /// <summary>
    /// Largest heir-score count accepted. A larger count read from memory is taken to mean the
    /// address does not hold a list.
    /// </summary>
    public const int MostHeirScores = 64;

    /// <summary>
    /// Arguments are HeirScores, VassalScore, SpouseScore, each an offset from the module base.
    /// </summary>
    private static readonly Dictionary<string, Statics> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new(83_219_208, 91_286_852, 91_286_856),
        ["1.20.1"] = new(88_491_032, 96_983_208, 96_983_204),
        ["1.20.1.1"] = new(88_491_032, 96_983_080, 96_983_076),
        ["1.20.1.2"] = new(88_495_128, 96_987_072, 96_987_080),
        ["1.21.0"] = new(97_767_384, 109_784_564, 109_784_560),
        ["1.21.1.1"] = new(98_164_792, 110_229_100, 110_229_108),
    };

    private static readonly Dictionary<string, long> BattleContribution = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = 91_286_864,
        ["1.20.1"] = 96_983_224,
        ["1.20.1.1"] = 96_983_096,
        ["1.20.1.2"] = 96_987_088,
        ["1.21.0"] = 109_784_016,
        ["1.21.1.1"] = 110_229_112,
    };

    private static readonly Dictionary<string, OccupationStatics> Occupation = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new(91_286_400, 91_286_848),
        ["1.20.1"] = new(96_983_192, 96_983_132),
        ["1.20.1.1"] = new(96_983_064, 96_983_004),
        ["1.20.1.2"] = new(96_987_168, 96_987_076),
        ["1.21.0"] = new(109_784_024, 109_784_568),
        ["1.21.1.1"] = new(110_229_128, 110_229_096),
    };

    /// <summary>
    /// Null or blank builds return null before the lookup, since a null dictionary key would throw.
    /// </summary>
    public static Statics? For(string? build) =>
        !string.IsNullOrWhiteSpace(build) && Known.TryGetValue(build, out var statics) ? statics : null;

    /// <summary>
    /// BATTLE_WAR_CONTRIBUTION_MULTIPLIER's known address for a build, if it is one of them.
    /// </summary>
    public static long? BattleContributionFor(string? build) =>
        !string.IsNullOrWhiteSpace(build) && BattleContribution.TryGetValue(build, out var rva) ? rva : null;

    /// <summary>
    /// The read addresses of OCCUPATION_SCORE_PER_BARONY_SCALE and OCCUPIED_CAPITAL_WAR_SCORE for a known build.
    /// </summary>
    public static OccupationStatics? OccupationFor(string? build) =>
        !string.IsNullOrWhiteSpace(build) && Occupation.TryGetValue(build, out var statics) ? statics : null;

    /// <summary>Reads OCCUPATION_SCORE_PER_BARONY_SCALE and OCCUPIED_CAPITAL_WAR_SCORE off a given CK3's executable.</summary>
    public static bool TryReadOccupation(
        ICk3Memory? memory,
        string? build,
        out long perBarony,
        out int occupiedCapital,
        out string problem)
    {
        // Outs are zeroed first so every failing return leaves them at zero.
        perBarony = 0;
        occupiedCapital = 0;

        if (memory is null)
        {
            problem = "no CK3 memory to read the occupation defines from";
            return false;
        }

        if (OccupationFor(build) is not { } statics)
        {
            problem = $"the occupation defines' statics are not known for CK3 {build ?? "(unknown build)"}";
            return false;
        }

        // The tables hold offsets from the image base, so each is added to where the module is
        // loaded in this process.
        var module = memory.ModuleBase.ToInt64();
        // PerBarony is read as 64 bits and OccupiedCapital as 32. Changing either width changes
        // the value read.
        if (memory.ReadInt64(module + statics.PerBarony) is not { } scale)
        {
            problem = "the occupation defines could not be read from CK3";
            return false;
        }

        if (memory.ReadInt32(module + statics.OccupiedCapital) is not { } score)
        {
            problem = "the occupation defines could not be read from CK3";
            return false;
        }

        // Anything outside these bounds is not a value CK3 would keep
        if (scale is < 0 or > 10_000_000 || score is < 0 or > 100)
        {
            // Bounds are inclusive: a scale of 10,000,000 or a score of 100 passes, but 101 does
            // not.
            problem = $"OCCUPATION_SCORE_PER_BARONY_SCALE read as {scale} and OCCUPIED_CAPITAL_WAR_SCORE as {score}, " +
                      "which are not defines CK3 would keep";
            return false;
        }

        perBarony = scale;
        occupiedCapital = score;
        problem = string.Empty;
        return true;
    }

    /// <summary>Reads BATTLE_WAR_CONTRIBUTION_MULTIPLIER off a given CK3's executable.</summary>
    public static bool TryReadBattleContribution(
        ICk3Memory? memory,
        string? build,
        out long multiplier,
        out string problem)
    {
        multiplier = 0;

        if (memory is null)
        {
            problem = "no CK3 memory to read the battle contribution multiplier from";
            return false;
        }

        if (BattleContributionFor(build) is not { } rva)
        {
            problem = $"BATTLE_WAR_CONTRIBUTION_MULTIPLIER's static is not known for CK3 {build ?? "(unknown build)"}";
            return false;
        }

        // Read as 64 bits. The accepted band below is inclusive at 0 and 100,000,000.
        if (memory.ReadInt64(memory.ModuleBase.ToInt64() + rva) is not { } value)
        {
            problem = "BATTLE_WAR_CONTRIBUTION_MULTIPLIER could not be read from CK3";
            return false;
        }

        // Anything outside this band is not a value CK3 would keep.
        if (value is < 0 or > 100_000_000)
        {
            problem = $"BATTLE_WAR_CONTRIBUTION_MULTIPLIER read as {value}, which is not a multiplier CK3 would keep";
            return false;
        }

        multiplier = value;
        problem = string.Empty;
        return true;
    }

    /// <summary>Reads the three defines from a given CK3's executable image.</summary>
    public static bool TryRead(
        ICk3Memory? memory,
        string? build,
        out IReadOnlyList<int> heirScores,
        out int vassalScore,
        out int spouseScore,
        out string problem)
    {
        // On failure heirScores is an empty array, never null.
        heirScores = Array.Empty<int>();
        vassalScore = 0;
        spouseScore = 0;

        if (memory is null)
        {
            problem = "no CK3 memory to read the war defines from";
            return false;
        }

        if (For(build) is not { } statics)
        {
            problem = $"the war defines' statics are not known for CK3 {build ?? "(unknown build)"}; " +
                      "they are RVAs into one specific executable";
            return false;
        }

        var module = memory.ModuleBase.ToInt64();
        // The list's storage pointer is read as 64 bits at +0 and its count as 32 bits at +12. If
        // any of the four reads fails, the whole call fails.
        if (memory.ReadInt64(module + statics.HeirScores) is not { } data ||
            memory.ReadInt32(module + statics.HeirScores + 12) is not { } heirs ||
            memory.ReadInt32(module + statics.VassalScore) is not { } vassal ||
            memory.ReadInt32(module + statics.SpouseScore) is not { } spouse)
        {
            problem = "the war defines could not be read from CK3";
            return false;
        }

        // A non-empty list needs storage, and more than this is no array at all
        if (heirs is < 0 or > MostHeirScores || (heirs > 0 && data == 0))
        {
            problem = $"CAPTURED_HEIR_WAR_SCORE read as {heirs} score(s) at 0x{data:X}, which is not an array";
            return false;
        }

        // The count is already within 0 to 64 here, so it is a valid capacity.
        var scores = new List<int>(heirs);
        for (var i = 0; i < heirs; i++)
        {
            // Scores are consecutive 32-bit ints, so score 3 sits at data + 12. One failed read
            // fails the call and leaves heirScores empty.
            if (memory.ReadInt32(data + i * 4) is not { } score)
            {
                problem = $"CAPTURED_HEIR_WAR_SCORE's score {i} could not be read";
                return false;
            }

            scores.Add(score);
        }

        // Outs are set only after every read and check has passed.
        heirScores = scores;
        vassalScore = vassal;
        spouseScore = spouse;
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Field order matches the constructor arguments in Known.
    /// </summary>
    public sealed record Statics(long HeirScores, long VassalScore, long SpouseScore);

    /// <param name="PerBarony">OCCUPATION_SCORE_PER_BARONY_SCALE's RVA</param>
    /// <param name="OccupiedCapital">OCCUPIED_CAPITAL_WAR_SCORE's RVA</param>
    public sealed record OccupationStatics(long PerBarony, long OccupiedCapital);
}
