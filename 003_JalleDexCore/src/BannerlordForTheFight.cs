using JalleDex.Core.Battlefield;

namespace JalleDex.Core;

/// <summary>What Start For The Fight does, which modules the running game lacks, and how it is kept.</summary>
public sealed record BannerlordForTheFightPlan(
    BannerlordForTheFightAction Action,
    IReadOnlyList<string> Missing,
    BannerlordKept Kept,
    RbmDifference Rbm = RbmDifference.None);

/// <summary>
/// What "Start For The Fight" does, by whether Bannerlord is running, whether it was started for us, and
/// what it last said it has loaded.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item><description>Bannerlord is not running: start it.</description></item>
///   <item><description>It is running but has not said, as its own, what it has loaded: use it as it is.</description></item>
///   <item><description>It said what it has loaded, that set covers this setup and RBM agrees: use it as it is.</description></item>
///   <item><description>A module is not in the set, or RBM differs: modules its start already weighed are not
///   asked about again, a game in progress is kept, and otherwise it is restarted, because only a start reads
///   the module list.</description></item>
/// </list>
/// </remarks>
public static class BannerlordForTheFight
{
    public static BannerlordForTheFightPlan Plan(
        bool running,
        BannerlordReady? signal,
        ProcessInstanceIdentity? instance,
        IEnumerable<string> notLoaded,
        IEnumerable<string>? weighedByItsStart,
        RbmDifference rbm = RbmDifference.None)
    {
        if (notLoaded is null) throw new ArgumentNullException(nameof(notLoaded));
        // A start reads the module list itself, so nothing is reported missing and no RBM
        // difference is carried.
        if (!running) return new BannerlordForTheFightPlan(
            BannerlordForTheFightAction.Start,
            [],
            BannerlordKept.LacksNothing,
            RbmDifference.None);

        // Step 2: a signal from another process, or one naming no modules, leaves what is loaded
        // unknown.
        if (signal is null || !signal.IsFrom(instance) || signal.Modules.Count == 0) return new(
            BannerlordForTheFightAction.Use,
            [],
            BannerlordKept.NotSaid,
            RbmDifference.None);

        // Blank ids are dropped and ids differing only in case count once. For example "RBM",
        // "rbm" and " " leave one entry.
        var missing = notLoaded.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rbmDiffers = rbm != RbmDifference.None;
        // Step 3. The list passed on here is always empty.
        if (missing.Count == 0 && !rbmDiffers) return new(
            BannerlordForTheFightAction.Use,
            missing,
            BannerlordKept.LacksNothing,
            RbmDifference.None);

        // Modules its start already weighed are not asked about again while RBM agrees.
        if (weighedByItsStart != null && !rbmDiffers)
        {
            // Every missing id must be in the set, ignoring case. An empty set never covers a
            // non-empty missing list.
            var asked = new HashSet<string>(weighedByItsStart, StringComparer.OrdinalIgnoreCase);
            if (missing.All(asked.Contains)) return new(
                BannerlordForTheFightAction.Use,
                missing,
                BannerlordKept.AskedAlready,
                RbmDifference.None);
        }

        // When the game is already past its menus, it is left running, so nothing the player was in the
        // middle of is thrown away.
        if (!IsIdle(signal.State)) return new(
            BannerlordForTheFightAction.Use,
            missing,
            BannerlordKept.InAGame,
            rbm);

        // Only the InAGame and Restart plans carry the RBM difference on; every other plan reports
        // None.
        return new(BannerlordForTheFightAction.Restart, missing, BannerlordKept.LacksNothing, rbm);
    }

    /// <summary>
    /// What Start For The Fight does at the hold: a planned start becomes Use once Bannerlord is running,
    /// so that no second copy is started.
    /// </summary>
    public static BannerlordForTheFightAction AtTheHold(BannerlordForTheFightAction planned, bool runningNow)
        => planned == BannerlordForTheFightAction.Start && runningNow
            ? BannerlordForTheFightAction.Use
            : planned;

    /// <summary>
    /// Whether Bannerlord has said what it loaded. A signal from a different process, or one that names
    /// nothing, leaves the game's module list unknown.
    /// </summary>
    public static bool HasSaidWhatItLoaded(BannerlordReady? signal, ProcessInstanceIdentity? instance)
        => signal is not null && instance is not null && signal.IsFrom(instance) && signal.Modules.Count > 0;

    /// <summary>Whether <paramref name="state"/> is the main menu or the custom battle menu.</summary>
    public static bool IsIdle(BannerlordReadyState state)
        => state is BannerlordReadyState.MainMenu or BannerlordReadyState.CustomBattle;
}
