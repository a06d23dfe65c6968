using JalleDex.Ck3;
using JalleDex.Core;

namespace JalleDex.Orchestration;

/// <summary>
/// The participant rows a resolved battle needs. Each row is paired with the share of one
/// character who fought in it. The record also keeps the problems met while finding those rows
/// and a description of the war the battle will be counted in.
/// </summary>
public sealed record ParticipationCommit(
    IReadOnlyList<(ParticipationRow Row, ParticipationShare Share)> Rows,
    IReadOnlyList<string> Problems,
    string War)
{
    /// <summary>
    /// Returns null, without reading the war, unless there is a plan, a battle and exactly two
    /// sides. A null warOf throws even then.
    /// </summary>
    public static ParticipationCommit? Take(
        Ck3Writer writer,
        ApplyOutcome outcome,
        Func<LiveBattle, string> warOf)
    {
        if (warOf is null) throw new ArgumentNullException(nameof(warOf));
        var plan = outcome.Memory;
        var battle = outcome.Battle;
        if (plan is null || battle is null || battle.Sides.Count != 2) return null;

        var problems = new List<string>();
        var sides = new Dictionary<int, IReadOnlyList<ParticipationRow>>();
        foreach (var side in battle.Sides)
        {
            var rows = Ck3Participation.Read(
                writer.Memory, writer.Layout, side.Address, out var defect);
            // A side whose rows cannot be read is left out of sides. Its characters' shares are
            // then skipped below with no problem of their own, since this one problem covers them
            // all.
            if (rows is null)
            {
                problems.Add(
                    $"war ledger: side {side.Index + 1}'s participation rows could not be read, so " +
                    $"its dead will not reach the war: {defect}");
                continue;
            }
            sides[side.Index] = rows;
        }

        var rows2 = new List<(ParticipationRow, ParticipationShare)>();
        foreach (var share in Ck3Participation.Shares(battle, plan.Writes))
        {
            if (!sides.TryGetValue(share.SideIndex, out var rows)) continue;
            // Only the first row owned by the character is paired. Any further row with the same
            // owner is ignored.
            var row = rows.FirstOrDefault(r => r.Owner == share.Owner);
            if (row is not null)
                rows2.Add((row, share));
            else
                problems.Add(
                    $"war ledger: character {share.Owner} on side {share.SideIndex + 1} has no " +
                    $"participation row, so CK3 will not count his {share.Losses:N0} dead in the war, nor his {share.Weight:N0} men in its " +
                    "contribution");
        }

        return new ParticipationCommit(rows2, problems, warOf(battle));
    }

    /// <summary>
    /// Describes the war a battle between its two sides will be counted in. If none can be
    /// found or read, it says why.
    /// </summary>
    public static Func<LiveBattle, string> WarOf(Ck3Session session)
        => battle => WarOf(session, battle);

    private static string WarOf(Ck3Session session, LiveBattle battle)
    {
        // A side that is missing or has no identity is looked up with the handle -1.
        var first = battle.Sides.FirstOrDefault(s => s.Index == 0)?.Identity?.Handle ?? -1;
        var second = battle.Sides.FirstOrDefault(s => s.Index == 1)?.Identity?.Handle ?? -1;
        // Any failure other than running out of memory becomes the description, so reading the war
        // never keeps a commit from being made.
        try
        {
            var war = session.Reader.ReadWar(first, second, out var defect);
            return war is null
                ? $"war ledger: CK3 will count this battle in no war - {defect}. Its war score, dead and contribution reach no war window, as with a battle CK3 fights itself."
                : $"war ledger: CK3 will count this battle in the war between characters {first} and {second}" +
                  (war.Name is { Length: > 0 } name ? $" (\"{name}\")" : string.Empty) +
                  $", {war.First.Count} participant(s) against {war.Second.Count}.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "war ledger: which war CK3 will count this battle in could not be read: " + ex.Message;
        }
    }
}
