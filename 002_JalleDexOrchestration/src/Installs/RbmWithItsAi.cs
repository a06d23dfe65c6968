using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// The module list once RBM is dealt with at launch: the list to save, the
/// modules brought in, why RBM could not join, and the module it needed.
/// </summary>
public sealed record RbmWithItsAiStart(
    IReadOnlyList<string> Ids,
    IReadOnlyList<ModuleCopy> Added,
    RbmNotAdded NotAdded = RbmNotAdded.None,
    string? Needing = null)
{
    /// <summary>
    /// The modules taken off the list together with RBM, by display name.
    /// Empty when nothing was taken off.
    /// </summary>
    public IReadOnlyList<string> LeftOut { get; init; } = [];
}

/// <summary>
/// Why RBM's battle AI could not join at this launch.
///
/// <list type="bullet">
/// <item><see cref="None"/> - RBM joined, or was not asked for.</item>
/// <item><see cref="NotInstalled"/> - the RBM module is not staged at all.</item>
/// <item><see cref="NeedsAModNotInstalled"/> - RBM depends on a module this
/// machine has no copy of.</item>
/// <item><see cref="NeedsAModNotTicked"/> - the <see cref="RbmWithItsAiStart.Needing"/>
/// module is on the machine but left out of the list.</item>
/// </list>
/// </summary>
public enum RbmNotAdded
{
    None,
    NotInstalled,
    NeedsAModNotInstalled,
    NeedsAModNotTicked,
    NeedsNotInstalled = NeedsAModNotInstalled,
    NeedsNotTicked = NeedsAModNotTicked
}

/// <summary>
/// Adds RBM's battle AI, with the modules it depends on, to a launch's
/// module list when it is chosen, and takes it out - with every module that
/// depends on it - when it is not.
/// </summary>
public static class RbmWithItsAi
{
    public const string WarSailsPart = "RBM_WS";

    internal static readonly string[] GamesOwn =
    {
        "Native",
        "SandBoxCore",
        "CustomBattle",
        "Sandbox",
        "StoryMode"
    };

    /// <param name="order">The list the game would launch.</param>
    /// <param name="choice">Whether RBM's battle AI joins - see
    /// <see cref="BattleAiChoice"/>.</param>
    /// <param name="installed">Every module installed on the machine, read
    /// on demand.</param>
    public static RbmWithItsAiStart ForLaunch(
        IReadOnlyList<string> order,
        BattleAiChoice choice,
        Func<IReadOnlyList<ModuleCopy>> installed)
    {
        // Works on a copy, so the caller's order is never changed and the returned Ids is always a
        // new list.
        var ids = order.ToList();
        var added = new List<ModuleCopy>();

        if (choice != BattleAiChoice.Rbm)
        {
            // Without RBM listed there is nothing to remove, and the installed modules are never
            // read.
            if (!Has(ids, "RBM"))
            {
                return new RbmWithItsAiStart(ids, added);
            }

            return WithoutRbm(ids, Loads(installed));
        }

        // RBM already listed is left exactly as it is; its dependencies are not checked.
        if (Has(ids, "RBM"))
        {
            return new RbmWithItsAiStart(ids, added);
        }

        var loads = Loads(installed);

        if (!loads.TryGetValue("RBM", out var rbm))
        {
            return new RbmWithItsAiStart(ids, added, RbmNotAdded.NotInstalled);
        }

        // Only the game's own modules, when installed, are brought in for RBM;
        // any other module it needs must already be on the list.
        var needing = rbm.Needs.FirstOrDefault(need => !Has(ids, need)
            && (!GamesOwn.Contains(need, StringComparer.OrdinalIgnoreCase) || !loads.ContainsKey(need)));

        // Only the first unmet dependency is reported: by id when it is not installed, by display
        // name when it is.
        if (needing != null)
        {
            if (!loads.TryGetValue(needing, out var needed))
            {
                return new RbmWithItsAiStart(ids, added, RbmNotAdded.NeedsAModNotInstalled, needing);
            }

            return new RbmWithItsAiStart(ids, added, RbmNotAdded.NeedsAModNotTicked, needed.Name);
        }

        // Every dependency still missing here is one of the game's own and installed, so the
        // lookup cannot fail.
        foreach (var need in rbm.Needs.Where(need => !Has(ids, need)))
        {
            PutIn(ids, loads[need], added);
        }

        // RBM goes in after its dependencies so its position can follow theirs.
        PutIn(ids, rbm, added);

        // The War Sails part is optional: it joins only if installed and all it needs is now
        // listed, and its absence is never reported.
        if (loads.TryGetValue(WarSailsPart, out var sails)
            && !Has(ids, WarSailsPart)
            && sails.Needs.All(need => Has(ids, need)))
        {
            PutIn(ids, sails, added);
        }

        return new RbmWithItsAiStart(ids, added);
    }

    /// <summary>
    /// The installed modules, keyed by module id.
    /// </summary>
    private static Dictionary<string, ModuleCopy> Loads(Func<IReadOnlyList<ModuleCopy>> installed)
    {
        var loads = new Dictionary<string, ModuleCopy>(StringComparer.OrdinalIgnoreCase);

        foreach (var copy in installed())
        {
            // With duplicate ids, the first copy listed wins.
            loads.TryAdd(copy.ModuleId, copy);
        }

        return loads;
    }

    /// <summary>
    /// The list without RBM and without every module that depends, directly
    /// or through another left-out module, on it.
    /// </summary>
    private static RbmWithItsAiStart WithoutRbm(List<string> ids, Dictionary<string, ModuleCopy> loads)
    {
        var leftOut = ids.Where(id => string.Equals(id, "RBM", StringComparison.OrdinalIgnoreCase)).ToList();

        // Repeats until a pass adds nothing. If A needs RBM and B needs A, pass one removes A,
        // pass two B, pass three stops. Modules not installed are never removed this way.
        var grown = true;
        while (grown)
        {
            var newlyLeft = ids
                .Where(id => !Has(leftOut, id)
                    && loads.TryGetValue(id, out var copy)
                    && copy.Needs.Any(need => Has(leftOut, need)))
                .ToList();
            leftOut.AddRange(newlyLeft);
            grown = newlyLeft.Count > 0;
        }

        return new RbmWithItsAiStart(
            ids.Where(id => !Has(leftOut, id)).ToList(),
            new List<ModuleCopy>())
        {
            // Modules not installed keep their id, having no display name.
            LeftOut = leftOut
                .Select(id => loads.TryGetValue(id, out var copy) ? copy.Name : id)
                .ToList()
        };
    }

    /// <summary>
    /// Inserts a module into the list no later than JalleDex's place and
    /// after every module it depends on.
    /// </summary>
    private static void PutIn(List<string> ids, ModuleCopy module, List<ModuleCopy> added)
    {
        var kb = ids.FindIndex(id => string.Equals(id, "JalleDex", StringComparison.OrdinalIgnoreCase));
        // Without JalleDex listed, the module is appended at the end.
        var after = kb < 0 ? ids.Count : kb;

        var stages = module.Needs
            .Select(need => ids.FindIndex(id => string.Equals(id, need, StringComparison.OrdinalIgnoreCase)))
            .DefaultIfEmpty(-1)
            .Max();

        // Dependencies win over JalleDex's place. With JalleDex at 2 and the latest dependency
        // at 1, it goes in at 2, just ahead of JalleDex; with a dependency at 3 it goes in at 4.
        // Unlisted dependencies count as -1.
        ids.Insert(Math.Max(after, stages + 1), module.ModuleId);
        added.Add(module);
    }

    private static bool Has(IEnumerable<string> ids, string id)
        => ids.Contains(id, StringComparer.OrdinalIgnoreCase);
}
