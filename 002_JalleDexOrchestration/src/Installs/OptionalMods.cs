namespace JalleDex.Orchestration.Installs;

/// <summary>
/// An optional mod JalleDex knows how to bring along.
///
/// <see cref="ModuleIds"/> is every module id the mod ships under. <see cref="RunsOnANewerGame"/> marks a mod that is still offered when
/// its copy was not made for this game, as long as that copy was not made for a newer one.
/// </summary>
public sealed record OptionalMod(string Name, IReadOnlyList<string> ModuleIds, bool RunsOnANewerGame);

/// <summary>
/// The optional mods JalleDex knows about, and how they are fitted into a launch's load order.
/// </summary>
public static class OptionalMods
{
    /// <summary>Whether the module id belongs to one of the optional mods.</summary>
    public static bool IsOptional(string id) =>
        All.Any(mod => mod.ModuleIds.Contains(id, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Works out, for every optional mod, whether each of its modules loads this launch, and returns the load order with the modules that
    /// do not load taken out and the ones that do, together with the game's own modules they need, put in.
    /// </summary>
    public static OptionalModsStart ForLaunch(IReadOnlyList<string> order, Func<OptionalMod, bool> switchedOn,
        IReadOnlyList<ModuleCopy> installed, Version? game)
    {
        var ids = order.ToList();
        var choices = new List<OptionalModChoice>();
        var putInForThem = new List<ModuleCopy>();
        var first = new Dictionary<string, ModuleCopy>(StringComparer.OrdinalIgnoreCase);
        foreach (var copy in installed)
        {
            // Keeps the first installed copy of each id, matched ignoring case; later duplicates
            // are ignored. Only these copies are ever put in for a need.
            first.TryAdd(copy.ModuleId, copy);
        }

        // Changes to ids carry over, so modules added for earlier mods count as present for later
        // ones.
        foreach (var mod in All)
        {
            bool on = switchedOn(mod);
            var parts = new List<OptionalModPart>();
            foreach (var id in mod.ModuleIds)
            {
                var copies = installed
                    .Where(copy => string.Equals(copy.ModuleId, id, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                bool ticked = Has(ids, id);
                ModuleCopy? loading = on && copies.Count > 0 ? ModuleCopies.Loading(copies, game).Item1 : null;
                bool runs = loading is not null && Runs(mod, loading, game);
                // A need counts as met if it is already in the order, or if it is one of the
                // game's own modules and a copy is installed. Any other absent need blocks the
                // module.
                string? missing = runs
                    ? loading!.Needs.FirstOrDefault(need => !Has(ids, need)
                        && (!RbmWithItsAi.GamesOwn.Contains(need, StringComparer.OrdinalIgnoreCase) || !first.ContainsKey(need)))
                    : null;
                // The first reason that applies is reported, so a switched-off mod never shows as
                // not installed.
                var outcome = !on ? OptionalModOutcome.SwitchedOff
                    : copies.Count == 0 ? OptionalModOutcome.NotInstalled
                    : !runs ? OptionalModOutcome.NoCopyForThisGame
                    : missing != null ? OptionalModOutcome.NeedsAMod
                    : OptionalModOutcome.Loads;

                if (outcome != OptionalModOutcome.Loads)
                {
                    // This removes every listing of the id, so a ticked module that cannot load
                    // drops out.
                    ids.RemoveAll(listed => string.Equals(listed, id, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // The missing check makes every need still absent here a game module with an
                    // entry in first, so the lookup cannot throw.
                    foreach (var need in loading!.Needs.Where(need => !Has(ids, need)))
                    {
                        PutInFor(ids, first[need], id);
                        putInForThem.Add(first[need]);
                    }

                    // An unticked module is not yet listed while its needs are put in, so they
                    // land before JalleDex or at the end, and the module follows them.
                    if (!ticked)
                    {
                        ids.Add(id);
                    }
                }

                // Falls back to the bare id when no copy of the needed module is installed.
                string? needing = missing == null ? null
                    : first.TryGetValue(missing, out var needed) ? needed.Name
                    : missing;
                parts.Add(new OptionalModPart(
                    id,
                    outcome,
                    outcome == OptionalModOutcome.Loads ? loading : null,
                    copies.AsReadOnly(),
                    ticked,
                    outcome == OptionalModOutcome.NeedsAMod ? needing : null));
            }

            choices.Add(new OptionalModChoice(mod, parts.AsReadOnly()));
        }

        return new OptionalModsStart(ids.AsReadOnly(), choices.AsReadOnly(), putInForThem.AsReadOnly());
    }

    /// <summary>
    /// Puts a needed module into the load order before the module that needs it (and before JalleDex), but after the modules it needs itself.
    /// </summary>
    private static void PutInFor(List<string> ids, ModuleCopy need, string forModule)
    {
        int forIndex = ids.FindIndex(id => string.Equals(id, forModule, StringComparison.OrdinalIgnoreCase));
        int ownIndex = ids.FindIndex(id => string.Equals(id, "JalleDex", StringComparison.OrdinalIgnoreCase));
        // The module goes before forModule if that comes before JalleDex, otherwise before
        // JalleDex, otherwise at the end.
        int before = forIndex >= 0 && (ownIndex < 0 || forIndex < ownIndex) ? forIndex
            : ownIndex < 0 ? ids.Count
            : ownIndex;
        // This is the latest position of any module the needed copy depends on, or -1 if there are
        // none or none are listed.
        int after = need.Needs
            .Select(own => ids.FindIndex(id => string.Equals(id, own, StringComparison.OrdinalIgnoreCase)))
            .DefaultIfEmpty(-1)
            .Max();
        // Dependencies win over the preferred spot. With before 1 and a dependency at 3, the
        // module goes in at 4.
        ids.Insert(Math.Max(before, after + 1), need.ModuleId);
    }

    private static bool Has(IEnumerable<string> ids, string id) =>
        ids.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the copy can be offered on this game: the game or the copy's target is unknown, the copy is made for this game, or the mod
    /// is one that runs on a newer game and the copy is not made for a newer one.
    /// </summary>
    public static bool Runs(OptionalMod mod, ModuleCopy copy, Version? game) =>
        game is null
        || copy.MadeFor is null
        || ModuleCopies.MadeForGame(copy.MadeFor, game)
        || mod.RunsOnANewerGame && !ModuleCopies.MadeForNewer(copy.MadeFor, game);

    /// <summary>
    /// RTS Camera, which ships under two module ids.
    /// </summary>
    public static readonly OptionalMod RtsCamera = new(
        Name: "RTS Camera",
        ModuleIds: Array.AsReadOnly(new[] { "RTSCamera.CommandSystem", "RTSCamera" }),
        RunsOnANewerGame: false);

    /// <summary>
    /// Dismemberment (Plus).
    /// </summary>
    public static readonly OptionalMod DismembermentPlus = new(
        Name: "Dismemberment (Plus)",
        ModuleIds: Array.AsReadOnly(new[] { "DismembermentPlus" }),
        RunsOnANewerGame: true);

    /// <summary>
    /// Every optional mod JalleDex knows about, in the order they are worked through.
    /// </summary>
    public static IReadOnlyList<OptionalMod> All { get; } = Array.AsReadOnly(new[]
    {
        DismembermentPlus,
        RtsCamera,
    });
}
