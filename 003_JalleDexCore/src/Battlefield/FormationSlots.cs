namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One formation of an army that arrives attached: its id, what it is, how
/// many there are of it, and which kind of group it belongs to.
/// </summary>
/// <param name="Id">Unique within the battle's setup, as with every formation id.</param>
/// <param name="Natural">Its class before any upgrade.</param>
/// <param name="Kind">The kind of group it belongs to.</param>
/// <param name="Count">Its men.</param>
/// <param name="Tier">Its level within the kind, zero by default.</param>
public sealed record FormationGroup(
    string Id,
    FormationSlot Natural,
    FormationGroupKind Kind,
    int Count,
    int Tier = 0);

/// <summary>
/// Where one formation of an attached army stands, and which class it
/// declares itself as.
/// </summary>
/// <param name="Slot">The index of its command group, under <see cref="FormationIndexLayout.Physical"/>. Shared by every formation of one body.</param>
/// <param name="Declares">The slot of its class it is counted under.</param>
/// <param name="SharesWith">
/// The captain of the body it marches in; null when it is the captain
/// itself.
/// </param>
public sealed record FormationAssignment(
    string Id,
    FormationSlot Slot,
    FormationSlot Declares,
    string? SharesWith);

public static class FormationSlots
{
    /// <summary>
    /// Unlisted slot values fall into the infantry family.
    /// </summary>
    public static FormationSlot Family(FormationSlot slot) => slot switch
    {
        FormationSlot.HeavyInfantry => FormationSlot.Infantry,
        FormationSlot.Skirmisher => FormationSlot.Ranged,
        FormationSlot.HeavyCavalry => FormationSlot.Cavalry,
        FormationSlot.LightCavalry => FormationSlot.HorseArcher,
        FormationSlot.Infantry or FormationSlot.Ranged or FormationSlot.Cavalry or FormationSlot.HorseArcher => slot,
        _ => FormationSlot.Infantry,
    };

    /// <summary>
    /// True for heavy and light cavalry as well, through their families.
    /// </summary>
    public static bool Rides(FormationSlot slot) => Family(slot) is FormationSlot.Cavalry or FormationSlot.HorseArcher;

    /// <summary>
    /// The foot counterpart of a mounted class; every other class stays as
    /// it is.
    /// </summary>
    public static FormationSlot Dismounted(FormationSlot slot) => slot switch
    {
        FormationSlot.Cavalry => FormationSlot.Infantry,
        FormationSlot.HorseArcher => FormationSlot.Ranged,
        FormationSlot.LightCavalry => FormationSlot.Skirmisher,
        FormationSlot.HeavyCavalry => FormationSlot.HeavyInfantry,
        _ => slot,
    };

    public static FormationSlot Mounted(FormationSlot slot) => slot switch
    {
        FormationSlot.Infantry => FormationSlot.Cavalry,
        FormationSlot.Ranged => FormationSlot.HorseArcher,
        FormationSlot.Skirmisher => FormationSlot.LightCavalry,
        FormationSlot.HeavyInfantry => FormationSlot.HeavyCavalry,
        _ => slot,
    };

    /// <summary>The slots of each family, the base class first.</summary>
    private static readonly Dictionary<FormationSlot, FormationSlot[]> Families = new()
    {
        [FormationSlot.Infantry] = new[] { FormationSlot.Infantry, FormationSlot.HeavyInfantry },
        [FormationSlot.Ranged] = new[] { FormationSlot.Ranged, FormationSlot.Skirmisher },
        [FormationSlot.Cavalry] = new[] { FormationSlot.Cavalry, FormationSlot.HeavyCavalry },
        [FormationSlot.HorseArcher] = new[] { FormationSlot.HorseArcher, FormationSlot.LightCavalry },
    };

    /// <summary>
    /// Kind name of the levies of the ranged family.
    /// </summary>
    private const string LevyBowmen = "the levies' bowmen";

    /// <summary>
    /// Prefix of the men at arms' kind name, followed by their family.
    /// </summary>
    private const string MenAtArms = "men-at-arms ";

    /// <summary>
    /// Spreads an army's formation groups among the command groups.
    ///
    /// Every group declares a slot of its family, then the groups are put
    /// in battle order and gathered into bodies, one body per command
    /// group; the first group of a body is the captain of the rest. The
    /// assignments come back in the order the groups were given.
    /// </summary>
    public static IReadOnlyList<FormationAssignment> Plan(
        IReadOnlyList<FormationGroup> groups,
        int slotCount = FormationIndexLayout.StockCount)
    {
        // The count is checked before the groups, so a bad count throws even when groups is null.
        FormationIndexLayout.ValidateCount(slotCount);
        if (groups is null) throw new ArgumentNullException(nameof(groups));
        var duplicate = groups.GroupBy(g => g.Id, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException($"two groups share the id '{duplicate.Key}'", nameof(groups));

        // Slots are declared in battle order, not the given order. Which slot of a family a group
        // takes depends on the groups ranked before it.
        var ordered = InBattleOrder(groups).ToList();
        var carried = new Dictionary<FormationSlot, int>();
        var familySlot = new Dictionary<string, FormationSlot>(StringComparer.Ordinal);
        foreach (var group in ordered)
            familySlot[group.Id] = Declare(group, carried);

        var assigned = new Dictionary<string, FormationAssignment>(StringComparer.Ordinal);
        var position = 0;
        // Each body stands at the next command group; its first group is
        // the captain of the others.
        foreach (var body in Bodies(ordered, slotCount))
        {
            var captain = body[0];
            // Position counts bodies, so body n stands at Physical(n). That index is stored cast
            // to the slot type.
            foreach (var group in body)
                assigned.Add(group.Id, new FormationAssignment(
                    group.Id, (FormationSlot)FormationIndexLayout.Physical(position, slotCount),
                    familySlot[group.Id], group.Id == captain.Id ? null : captain.Id));
            position++;
        }

        // In the order the groups were given.
        return groups.Select(g => assigned[g.Id]).ToList();
    }

    /// <summary>
    /// The groups gathered into at most <paramref name="slotCount"/> bodies,
    /// in battle order: one per group while they fit, otherwise one per
    /// kind, with the largest groups split off again while command groups
    /// are left over.
    /// </summary>
    private static List<List<FormationGroup>> Bodies(IReadOnlyList<FormationGroup> ordered, int slotCount)
    {
        // When there are enough command groups, every group leads itself, in battle order.
        if (ordered.Count <= slotCount)
            return ordered.Select(g => new List<FormationGroup> { g }).ToList();

        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < ordered.Count; i++)
            position[ordered[i].Id] = i;

        // GroupBy keeps first-appearance order across and within kinds. Each body therefore starts
        // with its earliest group in battle order, and that group becomes its captain.
        var bodies = ordered.GroupBy(KindOf).Select(kind => kind.ToList()).ToList();

        // With more kinds than command groups, the ranged men at arms march
        // with the levy bowmen.
        if (bodies.Count > slotCount)
        {
            // Every body holds a single kind at this point, so its first group names it.
            var bowmen = bodies.FirstOrDefault(body => KindOf(body[0]) == LevyBowmen);
            if (bowmen is not null)
            {
                // The enum's name completes the kind string, as in KindOf, so this matches the
                // ranged men at arms' body.
                var archers = bodies.FirstOrDefault(body => KindOf(body[0]) == MenAtArms + FormationSlot.Ranged);
                if (archers is not null)
                {
                    // The archers are appended after the bowmen. Men at arms rank after levies, so
                    // the body stays in battle order and a bowman keeps the captaincy.
                    bowmen.AddRange(archers);
                    bodies.Remove(archers);
                }
            }
        }

        // Each spare command group takes the largest group out of the body carrying the most men;
        // ties go to the earliest in battle order. The loop stops early once every body holds one
        // group.
        for (var left = slotCount - bodies.Count; left > 0; left--)
        {
            var body = bodies.Where(b => b.Count > 1)
                .OrderByDescending(b => b.Sum(g => g.Count))
                .ThenBy(b => position[b[0].Id]).FirstOrDefault();
            if (body is null)
                break;
            var detached = body.OrderByDescending(g => g.Count).ThenBy(g => position[g.Id]).First();
            body.Remove(detached);
            bodies.Add(new List<FormationGroup> { detached });
        }

        // Bodies are put back in battle order by their first group, so a detached group takes its
        // own place in the line.
        return bodies.OrderBy(b => position[b[0].Id]).ToList();
    }

    /// <summary>
    /// The kind a group is gathered under: levies split into bowmen and the
    /// rest, men at arms by family, then the guard, the champions on foot
    /// and the champions.
    /// </summary>
    private static string KindOf(FormationGroup group) => group.Kind switch
    {
        FormationGroupKind.Levies => Family(group.Natural) == FormationSlot.Ranged
            ? LevyBowmen
            : "levies",
        FormationGroupKind.MenAtArms => MenAtArms + Family(group.Natural),
        FormationGroupKind.KingsGuard => "the guard",
        FormationGroupKind.ChampionsOnFoot => "the champions on foot",
        // Every other kind counts with the champions.
        _ => "the champions",
    };

    /// <summary>
    /// The groups by kind, levies by family, then by tier, family, size
    /// descending and the order they were given.
    /// </summary>
    private static IEnumerable<FormationGroup> InBattleOrder(IReadOnlyList<FormationGroup> groups) =>
        groups.Select((group, index) => (group, index))
            .OrderBy(g => Rank(g.group.Kind))
            .ThenBy(g => g.group.Kind == FormationGroupKind.Levies ? (int)Family(g.group.Natural) : 0)
            .ThenBy(g => g.group.Tier)
            .ThenBy(g => (int)Family(g.group.Natural))
            .ThenByDescending(g => g.group.Count)
            .ThenBy(g => g.index)
            .Select(g => g.group);

    /// <summary>
    /// The slot a group declares: champions keep their own class, every
    /// other group takes the slot of its family carrying the fewest men so
    /// far. The group's men are added to that slot.
    /// </summary>
    private static FormationSlot Declare(FormationGroup group, IDictionary<FormationSlot, int> carried)
    {
        // Champions keep their exact class rather than their family's base class. Their men still
        // count against that slot for later groups.
        if (group.Kind == FormationGroupKind.Champions ||
            group.Kind == FormationGroupKind.ChampionsOnFoot)
        {
            carried[group.Natural] = Carrying(carried, group.Natural) + group.Count;
            return group.Natural;
        }

        // The options list the base class first, and only a strictly lighter slot replaces it, so
        // ties go to the base class. With both infantry slots empty, the first group takes
        // Infantry; a second takes HeavyInfantry while Infantry carries more.
        var options = Families[Family(group.Natural)];
        var slot = options[0];
        foreach (var candidate in options)
            if (Carrying(carried, candidate) < Carrying(carried, slot))
                slot = candidate;
        carried[slot] = Carrying(carried, slot) + group.Count;
        return slot;
    }

    /// <summary>
    /// A slot nobody has declared yet carries zero.
    /// </summary>
    private static int Carrying(IDictionary<FormationSlot, int> carried, FormationSlot slot) =>
        carried.TryGetValue(slot, out var count) ? count : 0;

    /// <summary>
    /// Kinds not listed, Champions among them, rank 3, ahead of the champions on foot at 4.
    /// </summary>
    private static int Rank(FormationGroupKind kind) => kind switch
    {
        FormationGroupKind.Levies => 0,
        FormationGroupKind.MenAtArms => 1,
        FormationGroupKind.KingsGuard => 2,
        FormationGroupKind.ChampionsOnFoot => 4,
        _ => 3,
    };
}
