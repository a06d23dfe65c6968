/*
 * Builds the Shogunate Edition on a background task. Under the shared gate lock it refuses to
 * start while another pack, banner, shader, Bannerlord-start or battle job is running, or while
 * Bannerlord is up. The task then finds the install, checks the shipped stamps, the Shokuho
 * version and the module folder, forges into a staging folder and swaps the result into Modules. A
 * progress callback records per-stage timings and writes the shared progress and status fields.
 * The finally block tries to put back any edition left aside, removes staging when it can, and
 * clears the busy flag under the same lock before redrawing. Smaller helpers deal and keep battle
 * hours, cache the Vlandian lances status, expose Bannerlord's presence, log realm banner results
 * and record shader failures.
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    private static readonly TimeSpan BannerlordCloses = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan BannerlordStartsWithin = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan AFinishedStartShowsItsWordWithin = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan WarLook = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan WarWait = TimeSpan.FromHours(3);

    private static readonly TimeSpan OldHarmonyFirstLook = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan OldHarmonyLookAgain = TimeSpan.FromMinutes(1);

    // The build's own version, read from the informational version the build stamps in.
    internal static string AppVersion { get; } = HostVersion.Number(
        typeof(TrayHost).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion);

    private static readonly TimeSpan EditionReadinessShownFor = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns at once: only the refusal checks run on the caller's thread, and the build itself
    /// runs on a thread-pool task. When full is true, it is passed on as the Full input, and the
    /// finished status also counts the extra armoury pieces.
    /// </summary>
    internal void BuildShogunateEditionFromWindow(bool full = false)
    {
        string? blocked = null;
        string? english = null;
        // Testing and setting _buildingShogunateEdition inside one lock keeps two calls from both
        // starting a build. The branches are tested in order, so only the first matching reason is
        // reported, even when several jobs are busy at once.
        lock (_realmBannerOperationGate)
        {
            // A second request during a build is dropped without any message.
            if (_buildingShogunateEdition) return;
            if (_buildingKingsArms || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
            {
                blocked = ScreenText.F($"Finish preparing the equipment pack before building {ShogunateEditionName}.", out english);
            }
            else if (_buildingShogunsBlade)
            {
                blocked = ScreenText.F($"Wait for {ShogunsBladeName} to be built before building {ShogunateEditionName}.", out english);
            }
            else if (_generatingRealmBanners)
            {
                blocked = ScreenText.F($"Wait for the realm banners to be made before building {ShogunateEditionName}.", out english);
            }
            else if (_preparingShaders)
            {
                blocked = ScreenText.F($"Wait for the shaders to be prepared before building {ShogunateEditionName}.", out english);
            }
            else if (_startingBannerlord)
            {
                blocked = ScreenText.F($"Wait for Bannerlord to finish starting before building {ShogunateEditionName}.", out english);
            }
            else if (_working)
            {
                blocked = ScreenText.F($"Finish the current JalleDex battle before building {ShogunateEditionName}.", out english);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                blocked = ScreenText.F($"Close Bannerlord before building {ShogunateEditionName}. It loads its modules once, when it starts.", out english);
            }
            else
            {
                // The flag, zero progress and first-stage status are all set before the lock is
                // released, so the first drawn screen already shows 0% rather than a previous
                // build's result or failure.
                _buildingShogunateEdition = true;
                _shogunateEditionBuildFailed = false;
                Volatile.Write(ref _shogunateEditionProgress, 0);
                _shogunateEditionBuildStatus = SengokuPacksName + " — 0%: " + Describe(ShogunateEditionBuildStage.CheckingShokuho);
            }
        }
        if (blocked is not null)
        {
            // Reported outside the lock. When F gives no English text, the screen text is logged
            // in its place.
            Report(blocked, english ?? blocked);
            return;
        }

        var clock = Stopwatch.StartNew();
        var stages = new List<string>();
        ShogunateEditionBuildStage? stage = null;
        var stageStarted = TimeSpan.Zero;
        // Whenever the stage changes, the callback closes the previous stage's timing. For
        // example, if Units began at 12.0 s and the first Art step arrives at 30.5 s, it adds
        // "Units 18.5 s". The last stage has no following step, so it is closed after Build
        // returns.
        var progress = new StraightProgress<ShogunateEditionBuildProgress>(step =>
        {
            if (step.Stage != stage)
            {
                if (stage is { } finished) stages.Add($"{finished} {(clock.Elapsed - stageStarted).TotalSeconds:F1} s");
                stage = step.Stage;
                stageStarted = clock.Elapsed;
            }
            double overall = ShogunateEditionInstall.Overall(step);
            // Written volatile because the forge thread writes it while the UI side reads it.
            Volatile.Write(ref _shogunateEditionProgress, overall); // the forge only
            _shogunateEditionBuildStatus = ScreenText.F($"{SengokuPacksName} — {overall:P0}: {Describe(step.Stage)}");
        });
        // The screen has to be drawn before the forge starts.
        OnUi(Tick);

        // The task is discarded. The catch blocks turn build failures into a status message
        // instead of letting them escape.
        _ = Task.Run(() =>
        {
            string? staging = null;
            string? forgedIn = null; // the folder whose ShogunateEdition is being switched, to put back if left aside
            try {
            // Tries the remembered location first, then a normal search, then a deep search, and
            // keeps the first non-null result.
            var install = _locations.Known(InstalledGame.Bannerlord)
                      ?? _locations.Locate(InstalledGame.Bannerlord)
                      ?? _locations.Locate(InstalledGame.Bannerlord, deep: true);
            if (install is null)
            {
                SetShogunateEditionFailureMessage($"JalleDex could not find Bannerlord. Set its folder on the Options tab, then try again.");
                return;
            }
            var root = install.Root;
            var stamp = ShippedEditionStamp(out string editionError);
            if (stamp is null)
            {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: JalleDex's own files for it could not be read ({editionError}). Reinstall JalleDex.");
                return;
            }
            var armour = ShippedStamp(out string shippedError);
            if (armour is null || ShogunsBladeInstall.Check(root, armour) != ShogunsBladeBuilt.ThisInstall) // the armoury it is forged from must be this one, not another's leftover
            {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: build {ShogunsBladeName} first.");
                return;
            }
            var shokuho = FindShokuho(root);
            if (shokuho is null)
            {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: Shokuho is not installed.");
                return;
            }
            // The versions must be exactly equal, so any other Shokuho version, older or newer, is
            // refused before anything is written.
            if (shokuho.Version != stamp.MadeFrom)
            {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: Shokuho {shokuho.Version} is installed, and it is forged from {stamp.MadeFrom}.");
                return;
            }
            var module = Path.Combine(JalleDexModuleLocation.Folder(root), "ModuleData");
            if (!Directory.Exists(module))
            {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: JalleDex's module is not installed in Bannerlord. Reinstall JalleDex.");
                return;
            }
            var inputs = ShogunateEditionInputs.Shipped(AppContext.BaseDirectory, module, AppVersion);
            var found = FindDreamsOfLegends(root);
            // Null when no Dreams of Legends was found or when it was not accepted against the
            // shipped inputs. WithDreamsOfLegends and the folder passed to Build both follow from
            // this one value.
            var acceptedDreamsOfLegends = ShogunateEditionDreamsOfLegends.Use(found, inputs);
            var given = inputs with { WithDreamsOfLegends = acceptedDreamsOfLegends is not null, Full = full };
            // Staging and forgedIn are set only after every check has passed. An early return
            // leaves both null, so the finally block then neither recovers nor deletes anything.
            staging = ShogunateEditionInstall.StagingFolder(root);
            forgedIn = root;
            /* A replacement that was cut short returns the edition it left aside before anything else is done. */
            if (ShogunateEditionInstall.Recover(root))
                HostLog.Debug("ShōgunsBlade: Shogunate Edition: the edition a replacement left aside was put back in Modules before building.");
            // An earlier build's leftovers are wiped so they cannot mix into this one.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            var result = ShogunateEditionBuilder.Build(shokuho.Folder, root, Path.Combine(staging, "ShogunsBladeShogunate"), given, progress, acceptedDreamsOfLegends?.Folder);
            if (stage.HasValue) stages.Add($"{stage.Value} {(clock.Elapsed - stageStarted).TotalSeconds:F1} s");
            // Checked again because Bannerlord may have started during a long forge. Returning
            // here leaves the forged module only in staging, which the finally block removes.
            if (_watcher.State.BannerlordUp.Running)
            {
                SetShogunateEditionFailureMessage($"Close Bannerlord before building {ShogunateEditionName}. It loads its modules once, when it starts.");
                return;
            }
            // The installed edition is moved to the aside folder and the new module put in its
            // place. If this is cut short, Recover, both here and before the next build, puts the
            // aside edition back.
            ShogunateEditionInstall.Replace(result.Module, ShogunateEditionInstall.Aside(root), root);
            var troughVersion = DreamsOfLegendsCheckedVersion();
            // There are three outcomes. Dreams of Legends used; Dreams of Legends found but
            // refused while a checked version is known, so the message explains why it was left
            // out; or a plain Shokuho-only message.
            var built = acceptedDreamsOfLegends is not null
                ? ScreenText.F($"{SengokuPacksName} — forged from Shokuho {shokuho.Version} and Dreams of Legends {acceptedDreamsOfLegends.Version}: {result.Troops:N0} troops in {result.Tabs:N0} tabs.")
                : found is not null && troughVersion is not null
                ? ScreenText.F($"{SengokuPacksName} — forged from Shokuho {shokuho.Version}: {result.Troops:N0} troops in {result.Tabs:N0} tabs. Dreams of Legends {found.Version} is left out: JalleDex has checked {troughVersion}.")
                : ScreenText.F($"{SengokuPacksName} — forged from Shokuho {shokuho.Version}: {result.Troops:N0} troops in {result.Tabs:N0} tabs.");
            string builtAdd = full ? " " + ScreenText.F($"{result.Armoury:N0} more pieces for the Shogunate Editor.") : string.Empty;
            _shogunateEditionBuildStatus = built + builtAdd;
            HostLog.Message($"{ShogunateEditionName} forged from Shokuho {shokuho.Version}: {result.Troops:N0} troops in {result.Tabs:N0} tabs and {result.ArtResources:N0} pieces of art, in {clock.Elapsed.TotalSeconds:F0} s.");
            if (full) HostLog.Debug($"{ShogunateEditionName}: the full packs, with {result.Armoury:N0} more pieces for the Shogunate Editor; what they leave out is in ModuleData/sbse-build.json.");
            HostLog.Debug(acceptedDreamsOfLegends is null
                ? $"{ShogunateEditionName}: without Dreams of Legends' kits (found {found?.Version ?? "none"}, checked {troughVersion ?? "none"})."
                : $"{ShogunateEditionName}: with Dreams of Legends {acceptedDreamsOfLegends.Version}'s kits, from {acceptedDreamsOfLegends.Folder}.");
            HostLog.Debug($"{ShogunateEditionName} took {string.Join(", ", stages)}; from {shokuho.Folder}, on {ShogunsBladeInstall.ModuleFolder(root)}.");
            } catch (ShokuhoChangedException notForged) {
                HostLog.Debug("ShōgunsBlade: Shogunate Edition: " + notForged.Message);
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: this Shokuho is not the one it is forged from ({notForged.Differences.Count:N0} of its files differ). Steam has updated it. A JalleDex update will check the new version before {ShogunateEditionName} is forged from it.");
            } catch (DreamsOfLegendsChangedException notForged) {
                HostLog.Debug("ShōgunsBlade: Shogunate Edition: " + notForged.Message);
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: this Dreams of Legends is not the one JalleDex checked ({notForged.Differences.Count:N0} of its files differ), though its version is. Have Steam verify it, or leave Dreams of Legends out on this page.");
            } catch (ShogunsBladeBuildException notBuilt) {
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: {notBuilt.Message}");
            } catch (Exception error) {
                HostLog.Debug($"building {ShogunateEditionName}: {error}");
                SetShogunateEditionFailureMessage($"{ShogunateEditionName} was not made: {error.Message}");
            } finally {
                // True only when Modules has no edition but the aside copy still exists, that is,
                // when putting it back failed. Staging is then kept rather than removed.
                bool editionLeftBehind = false;
            if (forgedIn is not null)
            {
                // Only IO and access errors are caught and logged here.
                try { ShogunateEditionInstall.Recover(forgedIn); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { HostLog.Debug("ShōgunsBlade: Shogunate Edition: the edition left aside could not be put back: " + error.Message); }
                editionLeftBehind = !Directory.Exists(ShogunateEditionInstall.ModuleFolder(forgedIn))
                    && Directory.Exists(ShogunateEditionInstall.Aside(forgedIn));
            }
            if (!editionLeftBehind && staging is not null && Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { HostLog.Debug($"{ShogunateEditionName}: could not remove {staging}: {error.Message}"); }
            }
            // Runs on every path, success or failure, so the readiness shown next is read again.
            // Clearing the flag under the gate lets a new build or another job start.
            ForgetShownEditionReadiness();
            lock (_realmBannerOperationGate) _buildingShogunateEdition = false;
            OnUi(Tick);
            }
        });
    }

    void SetShogunateEditionFailureMessage(FormattableString english)
        => SetShogunateEditionFailure(ScreenText.F(english), english.ToString(CultureInfo.CurrentCulture));

    void SetShogunateEditionFailure(string message, string english)
    {
        // The failed flag and message stay until the next build starts and resets them.
        _shogunateEditionBuildFailed = true;
        _shogunateEditionBuildStatus = message;
        HostLog.Localized(message, english);
    }

    /// <summary>
    /// Any stage not listed, including future ones, falls through to the text about cutting art
    /// from Shokuho's packages.
    /// </summary>
    static string Describe(ShogunateEditionBuildStage stage) => stage switch
    {
        ShogunateEditionBuildStage.CheckingShokuho => ScreenText.L("checking your Shokuho against the one it is forged from"),
        ShogunateEditionBuildStage.CheckingDreamsOfLegends => ScreenText.L("checking your Dreams of Legends against the one JalleDex checked"),
        ShogunateEditionBuildStage.Units => ScreenText.L("making Shogunate's troops from Shokuho's armour and weapons"),
        ShogunateEditionBuildStage.Art => ScreenText.L("following Shokuho's guns to all they need to fire"),
        ShogunateEditionBuildStage.Module => ScreenText.L("writing the module and copying its sounds"),
        _ => ScreenText.L("cutting its art from Shokuho's packages"),
    };

    /// <summary>
    /// With random time of day off, an empty round with no last hour is used and the file is not
    /// read. Otherwise the saved round's hours still to come, and its last hour, guide
    /// BattleHours.Next.
    /// </summary>
    BattleHourTurn DealHour(out BattleHourRound round)
    {
        string issue;
        round = _settings.RandomTimeOfDay
            ? BattleHourRoundFile.Load(out issue)
            : new BattleHourRound([], null);
        return BattleHours.Next(_settings.RandomTimeOfDay, _settings.IncludeNight, round.ToCome, round.Last, Random.Shared);
    }

    static void KeepHour(BattleHourRound round, BattleHourTurn hour)
    {
        // Saves only when a hour was actually dealt, storing the round advanced past it. A failed
        // save is only logged, so the next deal may repeat from the older round.
        if (hour.Dealt && !BattleHourRoundFile.Save(round.After(hour), out string issue))
            HostLog.Debug("  the round of battle hours could not be kept: " + issue);
    }

    internal bool PreparingVlandianLances => _preparingVlandianLances;

    internal bool VlandianLancesFailed => _vlandianLancesFailed;

    internal string VlandianLancesMessage => _vlandianLancesMessage;

    /// <summary>
    /// Returns null when no Bannerlord root is remembered; it never searches for one. The status is
    /// cached for 3 seconds per root. For example, a call 2 s after the last check reuses the
    /// cached status, a call 4 s after rereads it, and a change of root always rereads.
    /// </summary>
    internal VlandianLancesStatus? VlandianLancesNow()
    {
        var root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root is null) return null;
        if (_vlandianLancesCheckedRoot != root || DateTime.UtcNow - _vlandianLancesChecked > TimeSpan.FromSeconds(3))
        {
            _vlandianLancesStatus = VlandianLancesInstall.Status(root, false, ScreenText.Language);
            _vlandianLancesCheckedRoot = root;
            _vlandianLancesChecked = DateTime.UtcNow;
        }
        return _vlandianLancesStatus;
    }

    /// <summary>
    /// Unlike the build, this stops at a normal search and makes no deep search, so it can return
    /// null where the build would still find the game.
    /// </summary>
    string? BannerlordRoot()
        => (_locations.Known(InstalledGame.Bannerlord) ?? _locations.Locate(InstalledGame.Bannerlord))?.Root;

    nint BannerlordWindow() => _watcher.State.BannerlordUp.Handle;

    GamePresence BannerlordPresence() => _watcher.State.BannerlordUp;

    bool IsBannerlordHeld() => BannerlordHeld;

    internal static int LogLiveRealmBanners(LiveRealmBannerBuildResult live)
    {
        // Logs how many titles were read and translated, then at most four warning-level issues,
        // and returns the translated count to the caller.
        HostLog.Debug($"Realm banners: read the arms CK3 shows for {live.Read:N0} of {live.Titles:N0} title(s) and prepared {live.Translated:N0} "
            + "banner(s) from them.");
        foreach (var issue in live.Issues.Where(issue => issue.Severity == IssueSeverity.Warning).Take(4))
            HostLog.Debug("Realm banners: " + issue.Message);
        return live.Translated;
    }

    void SetShaderPreparationFailure(string message, string english)
    {
        _shaderPreparationFailed = true;
        _shaderPreparationStatus = message;
        HostLog.Localized(message, english);
    }

    private sealed record BannerlordReadied(string? Refusal, bool Started);

    private sealed partial record WarToCount(Ck3WarSides War, int Since, int SideA, int SideB, int Province);
}
