
namespace JalleDex.Core.Writeback;

/// <summary>What one surviving regiment must end up looking like.</summary>
/// <param name="Index">Its position in <c>every_maa_regiment</c>.</param>
/// <param name="RawBaseType">CalBattle's own type spelling, used to confirm identity.</param>
/// <param name="Max">Its full strength.</param>
/// <param name="Current">What CK3 left in it.</param>
/// <param name="Target">What it should stand at once the result is known.</param>
public sealed record RegimentCorrection(
    int    Index,
    string RawBaseType,
    int    Max,
    int    Current,
    int    Target)
{
    /// <summary>+ means the result returns men that were wrongly taken; − takes more.</summary>
    public int Drift => Target - Current;
}

/// <summary>
/// Reconciles the provisional write-back with what the battle actually produced.
///
/// <para>
/// Each regiment is corrected to the absolute figure from Bannerlord's result, so the
/// target is right whether CK3 took too many men, too few, or exactly as many. The write
/// is addressed by position in <c>every_maa_regiment</c>, not by scanning for a base type:
/// a base type names the <i>kind</i> of unit, not which regiment of that kind was hurt.
/// </para>
///
/// <para>
/// Regiments are matched by base type and full strength and then consumed in order, so
/// two regiments of the same kind cannot shadow each other. A regiment the reading holds
/// but the plan does not is kept as unmatched; one the plan holds that the player no
/// longer owns is reported as a warning.
/// </para>
/// </summary>
public sealed class CorrectionPlan
{
    CorrectionPlan(string battleId, string character,
        IReadOnlyList<RegimentCorrection> corrections,
        IReadOnlyList<PostRegiment>       unmatched,
        IReadOnlyList<Issue>              issues)
    {
        BattleId    = battleId;
        Character   = character;
        Corrections = corrections;
        Unmatched   = unmatched;
        Issues      = issues;
    }

    public string                        BattleId    { get; }
    public string                        Character   { get; }
    public IReadOnlyList<RegimentCorrection> Corrections { get; }
    public IReadOnlyList<PostRegiment>       Unmatched   { get; }
    public IReadOnlyList<Issue>          Issues      { get; }

    public bool HasErrors => Issues.Any(i => i.Severity == IssueSeverity.Error);

    public IEnumerable<RegimentCorrection> Drifted => Corrections.Where(c => c.Drift != 0);

    /// <summary>True when running the file would change anything at all.</summary>
    public bool AnythingToDo => Drifted.Any();

    public static CorrectionPlan Build(WritebackPlan plan, PostBattleReading reading)
    {
        if (plan    is null) throw new ArgumentNullException(nameof(plan));
        if (reading is null) throw new ArgumentNullException(nameof(reading));

        // Start from the reading's own issues, so whatever it found stays on the plan and can make
        // HasErrors true.
        var issues = new List<Issue>(reading.Issues);

        // Only the player's side is corrected; regiments of other sides never enter the pool.
        var wrote = plan.Sides
            .Where(s => s.IsPlayerSide)
            .SelectMany(s => s.Regiments)
            .ToList();

        // An error, not a return: the loop below still runs, and every regiment read ends up
        // unmatched.
        if (wrote.Count == 0)
            issues.Add(new Issue(IssueSeverity.Error, 0,
                "the plan holds no regiments for the player's side, so there is nothing to correct against"));

        // A copy, so removing entries consumes them here without touching the plan's own list.
        var available = new List<RegimentCasualty>(wrote);
        var corrections = new List<RegimentCorrection>();
        var unmatched   = new List<PostRegiment>();

        foreach (var regiment in reading.Regiments)
        {
            // Ordinal, so the spelling must agree exactly. The first entry that fits wins, so two
            // regiments of the same kind and strength are paired in the order both lists hold
            // them.
            var pool = available.FirstOrDefault(r =>
                string.Equals(r.BaseType, regiment.RawBaseType, StringComparison.Ordinal)
                && r.Max == regiment.Max);

            if (pool is null)
            {
                unmatched.Add(regiment);
                continue;
            }

            // Removed so the next regiment of that kind and strength takes the next entry, not
            // this one again.
            available.Remove(pool);
            corrections.Add(new RegimentCorrection(
                regiment.Index, regiment.RawBaseType,
                regiment.Max, regiment.Current,
                pool.After));
        }

        // Only a warning, so what was matched can still be written.
        foreach (var gone in available)
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"the battle recorded a {gone.BaseType} of {gone.Max} that the player no longer owns; not corrected"));

        return new CorrectionPlan(plan.BattleId, reading.Character, corrections, unmatched, issues);
    }
}
