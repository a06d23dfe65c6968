namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Which formation leads each class of formation in a command.
/// </summary>
public static class FormationCommandPlan
{
    /// <summary>
    /// One assignment per formation that still has men, in the order they
    /// were given.
    ///
    /// Within each class the captain is the first AI-controlled formation,
    /// then the most powerful, then the earliest given. The captain's own
    /// assignment names nobody; every other formation of the class names
    /// the captain.
    /// </summary>
    /// <param name="formations">Every formation, with its class and its command. Ids are Ordinal, as everywhere else.</param>
    public static IReadOnlyList<FormationCommandAssignment> Plan(
        IReadOnlyList<CommandableFormation> formations)
    {
        if (formations is null) throw new ArgumentNullException(nameof(formations));
        // Ids must be unique under ordinal comparison. A formation sharing the captain's id would
        // also get a null captain and pass for the captain itself.
        var duplicate = formations.GroupBy(f => f.Id, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException(
                $"two formations share the id '{duplicate.Key}'", nameof(formations));

        // Formations with no men, or a negative count, get no assignment and can never be captain.
        // Empty input, or input where no formation has men, gives an empty list.
        var standing = formations.Where(f => f.Men > 0).ToList();

        // One captain per class of formation in the command.
        var captains = new Dictionary<PhysicalClass, string>();
        foreach (var group in standing.GroupBy(f => f.Class))
        {
            // Sorting the flag descending puts AI-controlled formations first, since false sorts
            // before true. The given index settles equal power.
            var captain = group
                .Select((formation, index) => (formation, index))
                .OrderByDescending(f => f.formation.AiControlled)
                .ThenByDescending(f => f.formation.Power)
                .ThenBy(f => f.index)
                .First()
                .formation;
            captains[group.Key] = captain.Id;
        }

        var result = new List<FormationCommandAssignment>(standing.Count);
        foreach (var formation in standing)
        {
            // This lookup always succeeds, because every standing formation's class got a captain
            // above.
            var captain = captains[formation.Class];
            result.Add(new FormationCommandAssignment(
                formation.Id,
                captain == formation.Id ? null : captain));
        }
        return result;
    }
}
