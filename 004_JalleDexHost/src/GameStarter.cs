/*
 * Starts Crusader Kings III and Bannerlord. CK3 goes through `steam.exe -applaunch`, and falls
 * back to its own launcher when Steam is not found or refuses. A Bannerlord start runs in a fixed
 * order: it answers an already running game by raising its window, checks the engine capacity
 * setting and prepares the realm-banner package. It then re-checks for a running game and narrows
 * the module list through a chain of `order with { Ids = ... }` steps, each working on the list
 * the step before left. Next it writes config files and shader caches, launches the game, records
 * the start in `_lastStart` and waits in `Park` for the game's ready signal. `_lastStart` and
 * `_copiesSetAside` go through `Volatile` so that other threads can read them through `WeighedBy`,
 * `RbmMadeFor` and `CopiesSetAside`.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Combat;
using JalleDex.Core.Contract;
using JalleDex.Core.Editor;
using JalleDex.Core.Engine;
using JalleDex.Core.Localization;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Engine;
using JalleDex.Orchestration.Engine.Shaders;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.LateCultures;
using JalleDex.Orchestration.RbmCulturePacks;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host
{
    /// <summary>
    /// Starts the games from their installed locations: Crusader Kings III through Steam, Bannerlord
    /// directly.
    /// </summary>
    /// <remarks>
    /// <para><b>CK3 via Steam.</b> Crusader Kings III needs a Paradox account before it will run, and its
    /// DLC comes with that account. So this starts it through Steam — <c>steam.exe -applaunch</c> — and
    /// its own launcher comes up for the running user to press Play on. If Steam is not found, or the
    /// Steam route fails outright, <c>dowser.exe</c> is started directly.
    /// </para>
    /// <para><b>Bannerlord directly</b>, as ever.
    /// </para>
    /// </remarks>
    internal sealed partial class GameStarter
    {
        /// <summary>
        /// How long Bannerlord is waited for to say it is ready.
        /// </summary>
        private static readonly TimeSpan ReadyTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How often the signal file is looked for and the window is looked for.
        /// </summary>
        private static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Shared friendly text for the three heraldry fallbacks in `PreparePrivateHeraldryPackage`
        /// that happen after a valid package was found, so the player sees the same advice
        /// whichever later step failed.
        /// </summary>
        private const string CouldNotPrepare = "The realm banners could not be prepared this time, so Bannerlord shows culture banners. Generate / refresh realm banners may put that right.";

        /// <summary>
        /// Used only inside log messages, here and where the Steam Workshop copy is folded in.
        /// </summary>
        private const string RealisticBattleSounds = "Realistic Battle Sounds";
        /// <summary>
        /// Display names with the macron, used only in log text; module ids are compared through
        /// the two plain-ASCII constants below.
        /// </summary>
        private const string ShogunsBladeName = "ShōgunsBlade";
        private const string ShogunsBladeEditorName = "ShōgunsBlade Editor";
        private const string ShogunateEditionName = "ShōgunsBlade: Shogunate Edition";
        private const string ShogunateEditorName = "Shogunate Editor";
        /// <summary>
        /// Module id that `StartBannerlord` compares case-insensitively against `order.Ids` to
        /// decide the Shogunate-specific messages and whether the edition is dropped when its
        /// shaders fail.
        /// </summary>
        private const string ShogunateModuleId = "ShogunsBladeShogunate";
        /// <summary>
        /// Loaded only alongside `ShogunateModuleId`; when the shader step drops the edition, this
        /// id is removed from the start with it.
        /// </summary>
        private const string ShogunateEditorModuleId = "ShogunsBladeShogunateEditor";

        /// <summary>
        /// Read at each start, so a setting changed between starts takes effect on the next one
        /// without a new instance.
        /// </summary>
        private readonly HostSettings _settings;
        private readonly GameLocations _locations;
        /// <summary>
        /// Gives the live state of both games; `StartBannerlord` reads it twice and `Park` polls it
        /// while it waits.
        /// </summary>
        private readonly GameWatcher _watcher;

        /// <summary>
        /// The last Bannerlord start: its process, when it was launched, the modules weighed for it and
        /// the RBM it was made for.
        /// </summary>
        private LastStart? _lastStart;

        /// <summary>
        /// Backing field for `CopiesSetAside`; it is only touched through `Volatile`. This class
        /// only ever sets it to true, and callers can clear it through the property setter.
        /// </summary>
        private bool _copiesSetAside;

        /// <param name="settings">The persisted choices that decide what is loaded with Bannerlord.</param>
        /// <param name="locations">Where the games are installed on this computer.</param>
        /// <param name="watcher">Which games are running now, and their windows.</param>
        internal GameStarter(HostSettings settings, GameLocations locations, GameWatcher watcher)
        {
            _settings = settings;
            _locations = locations;
            _watcher = watcher;
        }

        /// <summary>
        /// Starts Crusader Kings III through Steam, or its launcher directly when Steam cannot.
        /// </summary>
        internal StartOutcome StartCk3()
        {
            // Raise what is already up before deciding to start.
            if (_watcher.State.Ck3.Running)
            {
                // Nothing is started: `Started: false` tells the caller the existing window was
                // raised instead.
                NativeWindows.Raise(_watcher.State.Ck3.Handle);
                return new StartOutcome(Started: false, "Crusader Kings III is already running.");
            }

            // `Find` first asks for the install without the second `Locate` mode and only then
            // with it, so the first answer wins.
            GameInstall? install = Find(InstalledGame.Ck3);
            if (install == null) return new StartOutcome(Started: false, NotFound(InstalledGame.Ck3));

            // Null when no Steam root holds a `steam.exe`; the code then skips straight to the
            // launcher fallback.
            string? steam = SteamExecutable();
            if (steam is not null)
            {
                // `-applaunch` takes a Steam app ID. Formatting with `InvariantCulture` keeps the
                // argument as plain digits whatever the user's regional settings are.
                string applaunch = "-applaunch " + 1158310
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Steam's own folder is the working directory and no extra environment is passed.
                // This overload runs with capacity 0 and no repairs, so it is a plain
                // `Process.Start`. A null result means success; any other value is the failure
                // text.
                string? failed = Launch(steam, applaunch, Path.GetDirectoryName(steam), null);
                if (failed is null)
                    return new StartOutcome(Started: true,
                        "Starting Crusader Kings III through Steam. Its launcher will appear — click Play there, " +
                        "so your Paradox account and its DLC come with it.");

                // Only a failed Steam launch reaches this log. When Steam was not found at all,
                // the fallback runs without it.
                HostLog.Message($"Steam would not start Crusader Kings III ({failed}). Trying its launcher directly.");
            }

            // The fallback: its launcher, started directly.
            if (install.Launcher is null)
                return new StartOutcome(Started: false,
                    "Crusader Kings III is installed but its launcher is missing (" +
                    Path.Combine(install.Root, "launcher", "dowser.exe") +
                    "), and Steam could not start it either. Verify the game's files in Steam.");

            // `install.Launcher` is non-null past the check above. The launcher runs from its own
            // folder.
            string? launcherFailed = Launch(install.Launcher, null, Path.GetDirectoryName(install.Launcher), null);
            if (launcherFailed is not null)
                return new StartOutcome(Started: false,
                    "Could not start the Crusader Kings III launcher: " + launcherFailed);

            // `Started: true` only means the launcher process came up; the player still has to
            // press Play.
            return new StartOutcome(Started: true,
                "Starting the Crusader Kings III launcher. Click Play there.");
        }

        /// <summary>
        /// Arranges for Bannerlord to start in Borderless Fullscreen, before it starts.
        /// </summary>
        private static void StartBorderless()
        {
            // The config lives under the user's Documents folder, not under the install, so it is
            // shared by every Bannerlord install for this user.
            string path = BannerlordDisplayMode.ConfigPath(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

            try
            {
                // With no config yet, nothing is created; the game writes its own on first run and
                // the next start can adjust it.
                if (!File.Exists(path))
                {
                    HostLog.Debug($"Bannerlord has no {Path.GetFileName(path)} yet, so its display mode is its own on this first start.");
                    return;
                }

                // `Of` reports the mode for the log. `AsBorderless` returns the changed text, or
                // null when there is nothing to change: either no mode is present, or the mode is
                // already Borderless Fullscreen.
                string config = File.ReadAllText(path);
                int? mode = BannerlordDisplayMode.Of(config);
                string? adjusted = BannerlordDisplayMode.AsBorderless(config);

                if (adjusted is null)
                    HostLog.Debug(mode is null
                        ? $"Bannerlord's {Path.GetFileName(path)} has no display mode, so it is left as it is."
                        : "Bannerlord starts in Borderless Fullscreen, as its own config already says.");
                else
                {
                    // The `mode!` below relies on `AsBorderless` returning text only when `Of`
                    // found a mode. The write goes through `AtomicFile`, so a failure mid-write
                    // does not leave a half-written config for the game to read.
                    AtomicFile.WriteAllText(path, adjusted);
                    HostLog.Message($"Bannerlord was set to {BannerlordDisplayMode.Named(mode!.Value)}. JalleDex starts it in Borderless Fullscreen, so a battle's picture can be taken without pausing the game.");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are absorbed; the start goes on with whatever mode
                // the config already held.
                HostLog.Debug($"Bannerlord's display mode could not be set to Borderless Fullscreen: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns JalleDex's module's loading of Realistic Battle Sounds on or off for this start.
        /// </summary>
        private void SetBattleSounds(string bannerlordRoot)
        {
            // Read once, so the message and the change agree even if the setting changes mid-call.
            bool on = _settings.RealisticBattleSounds;
            string moduleData = Path.Combine(JalleDexModuleLocation.Folder(bannerlordRoot), "ModuleData");
            // The switch is the presence and content of this `project.mbproj` inside JalleDex's
            // own module's `ModuleData`.
            string modProject = Path.Combine(moduleData, "project.mbproj");

            try
            {
                // Checked before touching the project file, so a missing module folder is neither
                // created nor reported as an error.
                if (!Directory.Exists(moduleData))
                {
                    // No module built: there is nothing for this to change.
                    HostLog.Debug("Realistic Battle Sounds: JalleDex's module has no ModuleData at " +
                        $"{moduleData}, so its sounds are left as they are.");
                    return;
                }

                // A missing file is passed as null. `Change` compares what is there against the
                // wanted state and answers Write, Remove or, by default, nothing to do.
                string? existing = File.Exists(modProject) ? File.ReadAllText(modProject) : null;
                switch (BattleSoundsProject.Change(existing, on))
                {
                    case BattleSoundsChange.Write:
                        // The fixed `BattleSoundsProject.Content` is written, not an edit of
                        // `existing`, so a file with any other content is replaced whole.
                        AtomicFile.WriteAllText(modProject, BattleSoundsProject.Content);
                        HostLog.Message($"{RealisticBattleSounds} is on: JalleDex's module loads its sounds in this Bannerlord.");
                        break;
                    case BattleSoundsChange.Remove:
                        // Turning the sounds off deletes the file rather than emptying it.
                        File.Delete(modProject);
                        HostLog.Message($"{RealisticBattleSounds} is off: JalleDex's module leaves its sounds out of this Bannerlord.");
                        break;
                    default:
                        HostLog.Debug($"Realistic Battle Sounds is {(on ? "on" : "off")}, as JalleDex's module already says.");
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On failure the file keeps its previous state, so the game starts with whatever
                // the last successful switch left.
                HostLog.Message($"{RealisticBattleSounds} could not be switched {(on ? ScreenText.A("on") : ScreenText.A("off"))} ({ex.Message}); Bannerlord starts with them as they last were.");
            }
        }

        /// <summary>
        /// Sets which of the lighter-scenery module's profiles the game loads, before it starts.
        /// </summary>
        private void SetBattleScenery(string bannerlordRoot)
        {
            // Same module folder as `SetBattleSounds`; the profile files live in its `ModuleData`.
            string moduleData = Path.Combine(JalleDexModuleLocation.Folder(bannerlordRoot), "ModuleData");

            try
            {
                if (!Directory.Exists(moduleData))
                {
                    // No module built, so no file to select and nothing to say.
                    return;
                }

                // Whether the lighter profile applies depends on both the chosen profile and
                // whether engine capacity is enabled, not on the profile setting alone.
                bool on = BattleSceneryProfile.AppliesWith(_settings.BattleSceneryProfile, _settings.EngineCapacityEnabled);
                BattleSceneryProfile.Select(moduleData, on);
                HostLog.Debug($"Battle scenery profile is {(on ? "on" : "off")} for this Bannerlord start.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                // `XmlException` is caught here as well, since selecting the profile can fail on a
                // malformed file. The start continues with whichever profile was last selected.
                HostLog.Message($"The lighter scenery could not be selected: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts the ShōgunsBlade-family shaders JalleDex prepared before the game started into
        /// Bannerlord's own shader cache, when this start loads the Shōgun.
        /// </summary>
        /// <returns>
        /// <c>false</c> when they could not be put there, so the Shōgun is left out of this start.
        /// </returns>
        private static bool InstallPreparedShaders(string bannerlordRoot, IReadOnlyList<string> moduleIds)
        {
            // Without the base ShōgunsBlade module in the start there is nothing to install, and
            // `true` means nothing failed. The caller only acts on `false` when the Shogunate
            // edition is also in the start.
            if (!moduleIds.Contains("ShogunsBlade", StringComparer.OrdinalIgnoreCase))
                return true;

            try
            {
                // Returns null when no prepared shaders match these builds; otherwise it returns
                // counts of shaders added, files, those already present, kept and dropped, plus
                // whether the cache was wiped first.
                var outcome = ShogunateEditionShaders.Install(JalleDexPaths.DataRoot, bannerlordRoot, moduleIds);
                string line;

                if (outcome is not null)
                {
                    // The wipe clause appears only when `Wiped` is set, and the `Kept` clause only
                    // when at least one shader was kept or dropped. Example: Added 1200, Files 3,
                    // Present 40, not wiped, Kept 0, Dropped 0 gives "SHADERS: 1,200 prepared
                    // shaders put into Bannerlord's shader cache in 3 files, 40 there already."
                    line = $"SHADERS: {outcome.Added:N0} prepared shaders put into Bannerlord's shader cache in {outcome.Files:N0} files, {outcome.Present:N0} there already{(outcome.Wiped ? "; it was cleared first for this start's modules, as Bannerlord itself would have cleared it" : string.Empty)}{(outcome.Kept > 0 || outcome.Dropped > 0 ? "; " + Kept(outcome) : string.Empty)}.";
                }
                else
                    line = "SHADERS: none are prepared for these builds, so Bannerlord's shader cache is left as it is.";

                HostLog.Debug(line);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or FormatException or OverflowException or ArgumentException)
            {
                // This is logged at Message level, unlike the Debug success line, because the
                // caller then drops the Shogunate edition from the start.
                HostLog.Message($"The prepared shaders could not be put into Bannerlord's shader cache ({ex.Message}); battles may compile them as they load.");
                // `false` is what makes `StartBannerlord` remove the Shogunate edition and its
                // editor from the module list.
                return false;
            }
        }

        /// <summary>
        /// Makes the Culture Pack Flavour add-ons' pack data again when what they are made from has
        /// changed, before any of them is part of a start.
        /// </summary>
        private static Dictionary<string, FlavourPackStatus> FlavourPacksMadeAgain(string bannerlordRoot)
        {
            // Case-insensitive keys, so later lookups by module id match however the id is cased.
            var made = new Dictionary<string, FlavourPackStatus>(StringComparer.OrdinalIgnoreCase);

            foreach (string mod in BannerlordModuleFolder.CultureFlavourAddOns)
            {
                // Every Culture Pack Flavour add-on is checked, whether or not it is part of this
                // start. `madeAgain` tells whether the data was rebuilt this time.
                made[mod] = FlavourPackInstall.PrepareWhenNeeded(bannerlordRoot, mod, out bool madeAgain);

                if (madeAgain)
                    HostLog.Debug($"{BannerlordModuleFolder.DisplayName(mod)}: made again, as what it is made " +
                        "from had changed.");
            }

            return made;
        }

        /// <summary>
        /// Puts the Culture Pack Flavour add-ons' prepared shaders into Bannerlord's shader cache, when
        /// any of them is part of this start.
        /// </summary>
        private static void InstallFlavourShaders(string bannerlordRoot, IReadOnlyList<string> moduleIds)
        {
            // `IsCultureFlavour` decides per id; one matching module is enough to go on.
            if (!moduleIds.Any(BannerlordModuleFolder.IsCultureFlavour))
                return;

            try
            {
                // One outcome per flavour pack that had prepared shaders; packs without them are
                // absent from the list.
                IReadOnlyList<(string Pack, GameShaderCache.InstallOutcome Outcome)> outcomes =
                    FlavourShaders.Install(JalleDexPaths.DataRoot, bannerlordRoot, moduleIds);

                // An empty list gives the "none prepared" line. Otherwise each pack reads as "Name
                // Added, Present there already", joined with semicolons.
                string line = outcomes.Count == 0
                    ? "SHADERS: none of Culture Pack Flavour's are prepared for these packs."
                    : "SHADERS: Culture Pack Flavour's put into Bannerlord's shader cache: " +
                        string.Join("; ", outcomes.Select(pack =>
                            $"{BannerlordModuleFolder.DisplayName(pack.Pack)} {pack.Outcome.Added:N0}, " +
                            $"{pack.Outcome.Present:N0} there already")) + ".";

                // Debug, like the Shōgun's own line above it.
                HostLog.Debug(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or FormatException or OverflowException or ArgumentException)
            {
                // The start continues without these shaders; the game compiles any that are
                // missing.
                HostLog.Message($"The prepared shaders could not be put into Bannerlord's shader cache ({ex.Message}); battles may compile them as they load.");
            }
        }

        /// <summary>
        /// Puts the late culture packs' prepared shaders into Bannerlord's own shader cache, when this
        /// start loads them.
        /// </summary>
        private static void InstallLateCultureShaders(string bannerlordRoot, IReadOnlyList<string> moduleIds)
        {
            // Keyed on the one module id for the late culture packs; any start without it skips
            // the shader work.
            if (!moduleIds.Contains("JalleDexLateCultures", StringComparer.OrdinalIgnoreCase))
                return;

            try
            {
                // A null outcome means no prepared shaders match the modules being loaded.
                GameShaderCache.InstallOutcome? outcome = LateCulturesShaders.Install(
                    JalleDexPaths.DataRoot, bannerlordRoot, moduleIds);

                string line = outcome is null
                    ? "SHADERS: no matching prepared shaders for the late culture packs. Bannerlord will " +
                      "compile any missing shaders as needed."
                    : $"SHADERS: the late culture packs' put into Bannerlord's shader cache: {outcome.Added:N0}, " +
                      $"{outcome.Present:N0} there already.";

                // Debug, like the Shōgun's own line.
                HostLog.Debug(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or FormatException or OverflowException or ArgumentException)
            {
                // Same failure handling as the other shader installers: logged, and the start goes
                // on.
                HostLog.Message($"The prepared shaders could not be put into Bannerlord's shader cache ({ex.Message}); battles may compile them as they load.");
            }
        }

        /// <summary>
        /// Writes Bannerlord's own shader cache for the modules about to start, keeping the game's own
        /// shaders, so that the module change Bannerlord performs itself finds its cache already current
        /// and clears nothing.
        /// </summary>
        private static void KeepTheGamesOwnShaders(string bannerlordRoot, IReadOnlyList<string> moduleIds)
        {
            try
            {
                // Null when the game's own cache cannot be built; `GamesOwn` is only asked for
                // once a cache exists, and either null ends the step quietly.
                string? ownCache = GameShaderCache.Build(bannerlordRoot);
                Func<uint, bool>? gamesOwn = ownCache is null ? null : ShogunateEditionShaders.GamesOwn(bannerlordRoot);
                if (ownCache is null || gamesOwn is null)
                    return;

                // The last argument says whether the engine config already keeps the cache across
                // a module change; `KeepTheGamesOwn` uses it to decide how to write the cache for
                // `moduleIds`.
                GameShaderCache.InstallOutcome? kept = GameShaderCache.KeepTheGamesOwn(
                    GameShaderCache.Folder, ownCache, moduleIds, gamesOwn,
                    GameShaderCache.KeepsCacheOnModuleChange(GameShaderCache.EngineConfig));

                // A null result means nothing was written, and nothing is logged.
                if (kept is not null)
                    HostLog.Debug("SHADERS: Bannerlord's shader cache written for this start's modules; " +
                        $"{Kept(kept)}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or FormatException or OverflowException or ArgumentException)
            {
                // Only Debug: a failure here changes nothing for the player beyond the game
                // clearing its cache itself.
                HostLog.Debug("SHADERS: the game's own shaders could not be kept for this start's " +
                    $"modules ({ex.Message}); Bannerlord clears its shader cache as it always has.");
            }
        }

        /// <summary>
        /// How two of that outcome's counts are written, shared by the Shōgun's line and this one.
        /// </summary>
        private static string Kept(GameShaderCache.InstallOutcome outcome) =>
            $"{outcome.Kept:N0} of the game's own shaders kept through the change of modules, where " +
            $"Bannerlord would have cleared them, {outcome.Dropped:N0} dropped (not the game's own, " +
            "or their files gone)";

        /// <summary>
        /// Starts Bannerlord with the modules this start loads, and waits for it to say it is ready.
        /// </summary>
        /// <param name="parks">
        /// Whether Bannerlord is minimised once it is ready; a start for an editor leaves it up.
        /// </param>
        internal StartOutcome StartBannerlord(bool parks = true)
        {
            // Local helper for log text: it names the place where an add-on is switched, via
            // `AddOnModules.WherePart`.
            object SwitchedIn(string id) => AddOnModules.WherePart(id);

            // Up already: raise it rather than starting a second game the player would then have to find
            // and close. Checked before the installation is looked for, so a start attempt with the game
            // open is answered as such and not as a missing installation.
            GamePresence bannerlordUp = _watcher.State.BannerlordUp;
            // Uses the watcher's view, so a Bannerlord started any other way counts too.
            if (bannerlordUp.Running)
            {
                NativeWindows.Raise(bannerlordUp.Handle);
                return new StartOutcome(Started: false, "Bannerlord is already running.");
            }

            // A capacity of 0 means the feature is off, and 0 skips the validity check below.
            int engineCapacity = _settings.EngineCapacityEnabled ? _settings.EngineAgentCapacity : 0;
            // CPU relief needs both its own setting and a capacity above 2040, the same threshold
            // `Park` and `Launch` use for a protected start. Example: 2040 leaves it off; 2048
            // with the bridge enabled turns it on.
            bool inputBridge = _settings.EngineInputBridgeEnabled && engineCapacity > 2040;
            // A capacity that is enabled but not a valid plan stops the start before anything is
            // written to disk.
            if (engineCapacity != 0 && !BannerlordCapacityPlan.IsValid(engineCapacity))
                return new StartOutcome(Started: false,
                    "Choose an engine capacity under LARGE BATTLE ENGINE CAPACITY on Battle Settings before starting Bannerlord.");

            GameInstall? install = Find(InstalledGame.Bannerlord);
            if (install is null) return new StartOutcome(Started: false, NotFound(InstalledGame.Bannerlord));

            // May be null when the module is not installed; `VersionWarning` and the Debug line
            // below both handle that.
            JalleDexModuleCopy? ourModule = JalleDexSetup.JalleDexModule(install.Root);
            // The English warning decides whether anything is said. The localized one is asked for
            // with `HostLog.Language`, and the English text stands in when no translation comes
            // back.
            string? versionWarning = JalleDexSetup.VersionWarning(ourModule, TrayHost.AppVersion);
            if (versionWarning is not null)
                HostLog.Localized(JalleDexSetup.VersionWarning(ourModule, TrayHost.AppVersion, HostLog.Language) ?? versionWarning,
                    versionWarning);

            HostLog.Debug(ourModule is null
                ? "JalleDex's module is not installed in this Bannerlord."
                : $"JalleDex's module: {ourModule.Folder}{(ourModule.FromWorkshop ? ", the Steam Workshop's copy" : string.Empty)}, version {ourModule.Version ?? "unread"}.");

            // Null when the game version cannot be read; `GameWarning` is still asked and decides
            // what to say.
            Version? game = JalleDexSetup.BannerlordGame(install.Root);
            string? gameWarning = JalleDexSetup.GameWarning(game);
            if (gameWarning is not null)
                HostLog.Localized(JalleDexSetup.GameWarning(game, HostLog.Language) ?? gameWarning, gameWarning);

            // A non-null result is the refusal text: the start stops before any module or shader
            // work is done.
            string? packageProblem = PreparePrivateHeraldryPackage(install.Root);
            if (packageProblem is not null)
                return new StartOutcome(Started: false, packageProblem);

            // The realm-banner preparation above is a blocking build. If the player started Bannerlord
            // through another route while it ran, fail closed here.
            bannerlordUp = _watcher.State.BannerlordUp;
            // A second look at the watcher, because the banner preparation above can take long
            // enough for the player to have started the game by another route.
            if (bannerlordUp.Running)
            {
                NativeWindows.Raise(bannerlordUp.Handle);
                return new StartOutcome(Started: false,
                    "Bannerlord started elsewhere while its realm banners were being prepared. Restart it before testing refreshed realm banners.");
            }

            var readiness = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FlavourPackStatus>? flavours = null;
            var unavailable = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Optional: a missing CK3 only means no CK3 root for the editors and no CK3 executable
            // for the Shogunate check.
            GameInstall? ck3 = Find(InstalledGame.Ck3);

            // Notices come back as text and are only logged at Debug; a failure inside is turned
            // into one such notice rather than thrown.
            foreach (string notice in KeepEditorsCurrent(install.Root, ck3?.Root))
                HostLog.Debug(notice);

            // `ToLaunch` splits the add-ons switched in for this start into those installed in
            // this Bannerlord (`toLoad`) and the rest (`externals`).
            var (toLoad, externals) = AddOnModules.ToLaunch(AddOnsSwitchedIn(_settings, install.Root,
                ck3?.Executable), isInstalled: id => BannerlordModules.IsInstalled(install.Root, id));
            // The editor modules that go with `toLoad` are split the same way, so an editor whose
            // module is not installed joins `every`, not the launch list.
            var (ownEditorModules, editorExternals) = AddOnModules.ToLaunch(
                EditorModule.ToLoad(install.Root, toLoad), isInstalled: id => BannerlordModules.IsInstalled(install.Root, id));
            // `launchable` is the add-ons and their editors to pass to the module order; `every`
            // is the ids that were set aside as not launchable.
            var launchable = toLoad.Concat(ownEditorModules).ToList();
            var every = externals.Concat(editorExternals).ToList();

            foreach (string off in every)
                HostLog.Message($"{AddOnModules.NamePart(off)} is on {SwitchedIn(off)} but {unavailable[off]}. Bannerlord is being started without it.");

            // `weighed` keeps both the loaded and the not-launchable ids, de-duplicated
            // case-insensitively. It is what `LastStart` records, so `WeighedBy` reports modules
            // that were considered even when they did not load.
            List<string> weighed = launchable.Concat(every).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Both files are set before the module order is worked out, and both swallow I/O
            // failures, so neither can stop the start.
            SetBattleSounds(install.Root);
            SetBattleScenery(install.Root);

            // Read again here for the optional mods' copy choice; it can be null, and
            // `OptionalMods.ForLaunch` receives it as given.
            Version? bannerlordGame = JalleDexSetup.BannerlordGame(install.Root);
            OptionalModsStart? optional = null;
            // The callback receives the launcher's part of the list and sets `optional` as a side
            // effect. `optional` is therefore non-null only if `Order` actually calls it, which is
            // why `SayOptionalMods` accepts null.
            BannerlordModuleOrder order = BannerlordModules.Order(null, launchable, launcherPart =>
            {
                optional = OptionalMods.ForLaunch(launcherPart, OptionalModOn,
                    ModuleCopies.Copies(install.Root, SteamLibraries.Folders(GameLocations.SteamRoots())), bannerlordGame);
                return optional.Ids;
            });
            SayOptionalMods(optional);

            // Modules blocked by Burning Empires are reported here once; the `SwitchedOff` loop
            // below skips them so they are not reported twice.
            foreach (string blocked in order.BlockedByBurningEmpires)
                HostLog.Message(AddOnModules.BurningEmpiresConflict(blocked));

            string lancesNote = string.Empty;
            // From here on each step replaces `order.Ids` with its own filtered list, so a later
            // step sees only what earlier steps kept. The note comes back through `out` and is
            // logged only when not empty.
            order = order with { Ids = VlandianLancesInstall.ForLaunch(order.Ids, install.Root, out lancesNote) };
            if (lancesNote.Length != 0)
                HostLog.Message($"{lancesNote}");

            BattleAiChoice battleAi = _settings.BattleAi;
            // The RBM choice for this start is fixed here and saved in `LastStart` for
            // `RbmMadeFor`.
            RbmInTheStart rbm = BattleAiStops.StartFor(battleAi);
            // The copy scan is passed as a lambda, so the Steam libraries are only scanned if
            // `RbmWithItsAi` needs them.
            RbmWithItsAiStart withAi = RbmWithItsAi.ForLaunch(order.Ids, battleAi,
                () => ModuleCopies.Copies(install.Root, SteamLibraries.Folders(GameLocations.SteamRoots())));
            order = order with { Ids = withAi.Ids };

            // Singular and plural wording are chosen by count; an empty `LeftOut` says nothing.
            string leftOutNames = string.Join(", ", withAi.LeftOut);
            if (withAi.LeftOut.Count == 1)
                HostLog.Message($"{leftOutNames} is ticked in Bannerlord's launcher, but JalleDex loads RBM only with RBM AI, so it is being left out.");
            else if (withAi.LeftOut.Count > 1)
                HostLog.Message($"{leftOutNames} are ticked in Bannerlord's launcher, but JalleDex loads RBM only with RBM AI, so they are being left out.");

            // When RBM modules were added, only that is said. The else-if chain then reports why
            // RBM was not added, but only when nothing was added.
            string addedNames = string.Join(", ", withAi.Added.Select(module => module.Name));
            if (withAi.Added.Count == 1)
                HostLog.Message($"{addedNames} is not ticked in Bannerlord's launcher. It is being loaded because Battle and siege AI is RBM AI.");
            else if (withAi.Added.Count > 1)
                HostLog.Message($"{addedNames} are not ticked in Bannerlord's launcher. They are being loaded because Battle and siege AI is RBM AI.");
            else if (withAi.NotAdded == RbmNotAdded.NotInstalled)
                HostLog.Text("Battle and siege AI is RBM AI, but RBM is not installed in this Bannerlord, so Bannerlord's own AI fights the battles.");
            else if (withAi.NotAdded == RbmNotAdded.NeedsNotInstalled)
                HostLog.Message($"Battle and siege AI is RBM AI, but RBM needs {withAi.Needing}, which is not installed in this Bannerlord, so Bannerlord's own AI fights the battles.");
            else if (withAi.NotAdded == RbmNotAdded.NeedsNotTicked)
                HostLog.Message($"Battle and siege AI is RBM AI, but RBM needs {withAi.Needing}, which is not ticked in Bannerlord's launcher, so Bannerlord's own AI fights the battles.");

            // The culture packs are prepared only when RBM is still in the list after the AI step.
            // A failure logs the full exception at Debug and a short line for the player, and the
            // start continues.
            if (order.Ids.Contains("RBM", StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (RbmCulturePacksInstall.PrepareWhenNeeded(install.Root) is not null)
                        HostLog.Text("The RBM culture packs were made for this JalleDex before Bannerlord started.");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    InvalidOperationException or InvalidDataException or XmlException or JsonException)
                {
                    HostLog.Debug($"RBM culture packs before the start: {ex}");
                    HostLog.Message($"The RBM culture packs could not be made before Bannerlord started ({ex.Message}), so it starts without them.");
                }
            }

            string culturePacksNote = string.Empty;
            // Runs whether or not preparation above succeeded; `ForLaunch` adjusts the list and
            // explains through `culturePacksNote`.
            order = order with { Ids = RbmCulturePacksInstall.ForLaunch(order.Ids, install.Root, out culturePacksNote) };
            if (culturePacksNote.Length != 0)
                HostLog.Message($"{culturePacksNote}");

            // `RequiredReady` comes from a fresh scan of this install and the Steam libraries, and
            // `ForLaunch` applies it to the list.
            bool requiredReady = JalleDexSetup.Find(install.Root,
                SteamLibraries.Folders(GameLocations.SteamRoots())).RequiredReady;
            order = order with { Ids = JalleDexSetup.ForLaunch(order.Ids, requiredReady) };

            // Each module the order switched off gets one message, chosen by the cases below.
            foreach (string off in order.SwitchedOff)
            {
                // Already reported by the Burning Empires loop above.
                if (order.BlockedByBurningEmpires.Contains(off, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(off, ShogunateModuleId, StringComparison.OrdinalIgnoreCase))
                {
                    // When the Shogunate edition is among `every`, the not-launchable ids, no
                    // second message is given here.
                    if (!every.Contains(off, StringComparer.OrdinalIgnoreCase))
                        HostLog.Message($"{BannerlordModuleFolder.DisplayName(off)} is ticked in Bannerlord's launcher, but JalleDex loads it only with {ShogunsBladeName} on, Use Sengoku culture packs on in Battle Settings and Shogunate in CK3's playset, so it is being left out.");
                    continue;
                }

                // Worked out against the current list on each pass, so it reflects every step
                // applied so far.
                bool shogunateLoads = order.Ids.Contains(ShogunateModuleId, StringComparer.OrdinalIgnoreCase);
                // The plain editor is replaced by the Shogunate editor only when the edition
                // loads; the Shogunate editor without the edition is left out for the opposite
                // reason.
                if (string.Equals(off, "ShogunsBladeEditor", StringComparison.OrdinalIgnoreCase) && shogunateLoads)
                    HostLog.Message($"{ShogunsBladeEditorName} is ticked in Bannerlord's launcher, but with {ShogunateEditionName} JalleDex loads the {ShogunateEditorName} in its place, so it is being left out.");
                else if (string.Equals(off, ShogunateEditorModuleId, StringComparison.OrdinalIgnoreCase) && !shogunateLoads)
                    HostLog.Message($"{ShogunateEditorName} is ticked in Bannerlord's launcher, but JalleDex loads it only with {ShogunateEditionName}, so it is being left out.");
                else
                    HostLog.Message($"{AddOnModules.NamePart(off)} is ticked in Bannerlord's launcher but off {SwitchedIn(off)}, so it is being left out.");
            }

            // `FoldedIn` holds Workshop copies of the battle sounds mod, which JalleDex's module
            // carries itself.
            foreach (string folded in order.FoldedIn)
                HostLog.Message($"{folded} is ticked in Bannerlord's launcher, but JalleDex carries {RealisticBattleSounds} itself (Options, ADD-ONS), so the Steam Workshop's copy is being left out.");

            foreach (string never in order.NeverLoaded)
            {
                // Royal weapon source modules get their own reason; every other `NeverLoaded` id
                // gets the Shokuho message.
                if (BannerlordModuleFolder.RoyalWeaponSourceModules.Contains(never, StringComparer.OrdinalIgnoreCase))
                    HostLog.Message($"{never} is a source module for Royal weapons and is being left out. KingsArms supplies the converted weapons; loading the donor too would duplicate its artwork.");
                else
                    HostLog.Message($"{never} is ticked in Bannerlord's launcher, but JalleDex never starts Bannerlord with Shokuho: it would replace the base game's weapons and combat in JalleDex's battles. {ShogunsBladeName} takes its art without it, so it is being left out.");
            }

            // Without a saved launcher list the order falls back to the smallest set that can
            // fight, and the ids are listed. The `AddedJalleDex` notice is only considered when
            // the list did come from the launcher.
            if (!order.FromLauncher)
                HostLog.Message($"Bannerlord's launcher has not saved a mod list at {BannerlordModules.LauncherDataPath}, so it is being started with the least that can fight a battle: {string.Join(", ", order.Ids)}. Open its launcher once to choose your own.");
            else if (order.AddedJalleDex)
                HostLog.Message($"JalleDex is not ticked in Bannerlord's launcher. It is being loaded anyway — without it Bannerlord would sit at its menu and never answer a battle. Tick it in the launcher to stop this being a surprise.");

            // Manifests are aligned to this game version before copies are weighed, so the steps
            // that follow read manifests that already name this game.
            AlignOwnModules(install.Root);
            // Copies for other game versions are set aside first. Then mods made for newer games,
            // or needing one that is left out, are removed from `order.Ids`.
            SetAsideCopiesForOtherGames(install.Root, order.Ids);
            IReadOnlyList<string> leftOut = LeaveOutModsForNewerGames(install.Root, order.Ids);
            if (leftOut.Count > 0)
                order = order with { Ids = order.Ids.Where(id => !leftOut.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList() };

            // Shader install runs on every start. A `false` result only changes the list when the
            // Shogunate edition is in it; otherwise the failure is just logged.
            if (!InstallPreparedShaders(install.Root, order.Ids) &&
                order.Ids.Contains(ShogunateModuleId, StringComparer.OrdinalIgnoreCase))
            {
                // Checked before filtering, since the filter removes the editor too and the answer
                // would be lost.
                bool editorToo = order.Ids.Contains(ShogunateEditorModuleId, StringComparer.OrdinalIgnoreCase);
                order = order with
                {
                    Ids = order.Ids.Where(id =>
                        !string.Equals(id, ShogunateModuleId, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(id, ShogunateEditorModuleId, StringComparison.OrdinalIgnoreCase)).ToList()
                };
                HostLog.Message($"{ShogunateEditionName} is being left out of this start, as its prepared shaders could not be put into Bannerlord's shader cache. Prepare them again on ShōgunsBlade's Prologue.");
                if (editorToo)
                    HostLog.Message($"The {ShogunateEditorName} is left out with it.");
            }

            // The flavour and late-culture shaders and the troop notices work on the final list.
            // `KeepTheGamesOwnShaders` runs last, so the cache it writes matches exactly the
            // modules being started.
            InstallFlavourShaders(install.Root, order.Ids);
            InstallLateCultureShaders(install.Root, order.Ids);
            SayCustomTroopsSittingOut(install.Root, order.Ids);
            KeepTheGamesOwnShaders(install.Root, order.Ids);

            HostLog.Message($"Starting Bannerlord with {string.Join(", ", order.Ids)}.");

            // The quit repair is needed only for certain modules in the list, judged against the
            // modules that ship a shader cache in this install and the Steam libraries.
            bool shaderCacheRepair = BannerlordEarlyStartupPatch.NeedsShaderCacheRepair(order.Ids,
                BannerlordEarlyStartupPatch.ModulesWithAShaderCache(install.Root,
                    SteamLibraries.Folders(GameLocations.SteamRoots())));
            // Only when capacity or the repair needs the stopped loader is the engine checked.
            // `NativeStart.For` may switch features off for an engine it does not know, and the
            // adjusted values replace the wanted ones.
            if (BannerlordEarlyStartupPatch.NeedsStoppedLoader(engineCapacity, shaderCacheRepair))
            {
                // `EngineHash` may be null when the engine DLL cannot be read; `NativeStart.For`
                // receives that as given.
                NativeStart native = NativeStart.For(EngineHash(install.Executable), engineCapacity, inputBridge, shaderCacheRepair);
                engineCapacity = native.Capacity;
                inputBridge = native.InputBridge;
                shaderCacheRepair = native.ShaderCacheRepair;

                if (native.CapacityDropped)
                    HostLog.Text("Engine capacity is off for this start: it was written for the engine of Bannerlord 1.4.8, and this Bannerlord's engine is a different one. Battles keep Bannerlord's own limit on soldiers.");
                if (native.InputBridgeDropped)
                    HostLog.Text("CPU relief is off for this start, for the same reason.");
                if (native.ShaderCacheRepairDropped)
                    HostLog.Text("The repair that stops Bannerlord crashing as it quits with Ben's Armory or the EOE Flavour Pack loaded is off for this start: it was written for the engine of Bannerlord 1.4.8, and this Bannerlord's engine is a different one. Bannerlord may crash as it closes.");
                if (native.ShaderCacheRepairNotNeeded)
                    HostLog.Text("This Bannerlord's engine does not need JalleDex's repair for quitting with Ben's Armory or the EOE Flavour Pack loaded: it already builds that part of the shader cache the way the repair would. Nothing is missing from this start.");
            }

            // The old ready signal is cleared before launch, so `Park` does not read one left by
            // an earlier run as this start's.
            BannerlordReadySignal.Clear(ApplyService.ExchangeDirectory);
            StartBorderless();

            bool preWarm = _settings.PreWarmBannerlord;
            // The game reads its capacity and bridge choice from these variables; the capacity is
            // written with `InvariantCulture` so it stays plain digits.
            var environment = new Dictionary<string, string>
            {
                ["JALLEDEX_ENGINE_CAPACITY"] = engineCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["JALLEDEX_ENGINE_INPUT_BRIDGE"] = inputBridge ? "1" : "0",
            };
            // `CB_PREWARM` is only set when pre-warming is on, not set to "0" when it is off.
            if (preWarm)
                environment["CB_PREWARM"] = "1";

            // Taken before the launch call. `StartOf` later matches a running game against it
            // within five seconds before and two minutes after.
            DateTime launchedUtc = DateTime.UtcNow;
            // The same capacity, bridge and repair values decide in `Launch` whether the stopped
            // loader and patch are used.
            string? failure = Launch(install.Executable, BannerlordModules.CommandLine(order.Ids),
                Path.GetDirectoryName(install.Executable), environment, out Process? process,
                engineCapacity, inputBridge, shaderCacheRepair);
            // A null process with no failure text still counts as a failed start.
            if (failure is not null || process is null)
                return new StartOutcome(Started: false, "Could not start Bannerlord: " + (failure ?? "Windows returned no process"));

            // Published before waiting, so `WeighedBy` and `RbmMadeFor` on other threads can match
            // the game while `Park` is still polling.
            Volatile.Write(ref _lastStart, new LastStart(process.Id, launchedUtc, weighed, rbm));

            // The `finally` disposes only this `Process` handle; the game keeps running.
            // `RefuseExpandedStart` is called inside, while the handle is still usable.
            try
            {
                (BannerlordReadyState State, string? Problem) parked;
                try
                {
                    // A protected start, above 2040, turns any exception from `Park` into a
                    // refusal that closes the game. For smaller capacities the exception
                    // propagates, and the handle is still disposed.
                    parked = Park(process, preWarm, engineCapacity, parks);
                }
                catch (Exception ex) when (engineCapacity > 2040)
                {
                    return new StartOutcome(Started: false, RefuseExpandedStart(process,
                        "Protected Bannerlord startup could not be confirmed: " + ex.Message));
                }

                // A problem from `Park` includes its timeout message, so a start that never
                // signalled ready returns `Started: false` even though the game is left running.
                if (parked.Problem is not null)
                    return new StartOutcome(Started: false, parked.Problem);

                string said = parked.State == BannerlordReadyState.CustomBattle
                    ? "Bannerlord is ready and waiting for a battle."
                    : "Bannerlord is up and waiting at its menu.";

                // The bridge is confirmed from the ready signal: it must come from this process
                // instance and report support. A read failure counts as not confirmed.
                if (inputBridge)
                {
                    bool confirmed = false;
                    try
                    {
                        BannerlordReady? ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                        confirmed = ready?.IsFrom(ProcessInstanceIdentity.Of(process.Id, null)) == true &&
                            ready.SupportsInputBridge();
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                        Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                        HostLog.Debug("The optional CPU relief acknowledgment could not be read: " + ex.Message);
                    }

                    if (confirmed)
                        HostLog.Text("CPU relief was confirmed for this Bannerlord start.");
                    else
                    {
                        // Not confirmed does not fail the start: the outcome stays `Started: true`
                        // and only the text tells the player.
                        HostLog.Text("CPU relief was not confirmed for this Bannerlord start; the normal callback path remains available. Bannerlord is being left running.");
                        said += " CPU relief is unavailable for this start.";
                    }
                }

                return new StartOutcome(Started: true, said);
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// The modules weighed for the start that is this running Bannerlord, if it is the last one.
        /// </summary>
        internal IReadOnlyList<string>? WeighedBy(ProcessInstanceIdentity running) => StartOf(running)?.Weighed;

        /// <summary>
        /// The RBM the start that is this running Bannerlord was made for, if it is the last one.
        /// </summary>
        internal RbmInTheStart? RbmMadeFor(ProcessInstanceIdentity running) => StartOf(running)?.Rbm;

        /// <summary>
        /// Finds the recorded start that a running game belongs to, or null. A matching pid wins
        /// outright. Otherwise the running game is accepted only if the launched pid no longer
        /// names a live process and the game started in the window around `LaunchedUtc`.
        /// </summary>
        private LastStart? StartOf(ProcessInstanceIdentity? running)
        {
            // One volatile read, so both checks below look at the same record even if a new start
            // replaces it meanwhile.
            LastStart? last = Volatile.Read(ref _lastStart);
            if (last is null || running is null)
                return null;

            // A pid of 0 never matches here; it goes on to the time test.
            if (last.Pid != 0 && running.Pid == last.Pid)
                return last;

            // Example: launched at 12:00:00. A game started at 11:59:57 or at 12:01:30 is
            // accepted; one started at 11:59:50 or at 12:02:30 is not. Any of them is also refused
            // while the launched pid is still a live process.
            var startedUtc = new DateTime(running.StartedUtcTicks, DateTimeKind.Utc);
            if ((last.Pid != 0 && ProcessInstanceIdentity.Of(last.Pid, null) is not null) ||
                startedUtc < last.LaunchedUtc - TimeSpan.FromSeconds(5) ||
                startedUtc > last.LaunchedUtc + TimeSpan.FromMinutes(2))
                return null;

            return last;
        }

        /// <summary>
        /// Whether a module copy was set aside for this Bannerlord, to be put back when it closes.
        /// </summary>
        internal bool CopiesSetAside
        {
            // Volatile access because the flag is set during a start and read by whoever puts the
            // copies back when the game closes.
            get => Volatile.Read(ref _copiesSetAside);
            set => Volatile.Write(ref _copiesSetAside, value);
        }

        /// <summary>
        /// Copies set aside by an earlier start are put back and reported first. Then this start's
        /// list is checked for copies made for another game version that the game would load ahead
        /// of one made for this version, and those are set aside.
        /// </summary>
        private void SetAsideCopiesForOtherGames(string bannerlordRoot, IReadOnlyList<string> ids)
        {
            IReadOnlyList<string> libraries = SteamLibraries.Folders(GameLocations.SteamRoots());
            SayPutBack(ModuleCopies.PutBack(bannerlordRoot, libraries));

            Version? game = JalleDexSetup.BannerlordGame(bannerlordRoot);
            foreach (ModuleCopySetAside setAside in ModuleCopies.ToSetAside(bannerlordRoot, libraries, ids, game))
            {
                // A null `problem` means the copy is now aside, and the flag is raised so it is
                // put back when the game closes. On failure the game loads the mismatched copy,
                // and the message says so.
                string? problem = ModuleCopies.SetAside(setAside.Copy);
                if (problem is null)
                {
                    CopiesSetAside = true;
                    HostLog.Message($"{setAside.Copy.Name} {setAside.Copy.Version} in Bannerlord's Modules folder is made for Bannerlord {Shown(setAside.Copy.MadeFor)}, and Bannerlord would load it ahead of {setAside.Instead.Version}, made for this Bannerlord, {Shown(game)}. It is set aside until Bannerlord closes.");
                }
                else
                    HostLog.Message($"{setAside.Copy.Name} {setAside.Copy.Version} in Bannerlord's Modules folder is made for Bannerlord {Shown(setAside.Copy.MadeFor)} and could not be set aside ({problem}), so Bannerlord loads it instead of {setAside.Instead.Version}.");

                // One Debug line per copy, whether or not setting it aside worked.
                HostLog.Debug($"MODULE COPIES: {setAside.Copy.ModuleId} at {setAside.Copy.Folder} is for {Shown(setAside.Copy.MadeFor)}; {setAside.Instead.Folder} is for {Shown(setAside.Instead.MadeFor)}, this game {Shown(game)}; " +
                    (problem is null ? "set aside as SubModule.xml.jalledex-set-aside." : "not set aside: " + problem));
            }
        }

        /// <summary>
        /// Has JalleDex's own modules name the Bannerlord they are installed in.
        /// </summary>
        internal static void AlignOwnModules(string bannerlordRoot)
        {
            // Without a readable game version nothing is changed, since there is no version to
            // write.
            Version? game = JalleDexSetup.BannerlordGame(bannerlordRoot);
            if (game is null)
            {
                HostLog.Debug("MODULE MANIFESTS: this Bannerlord's version could not be read, so JalleDex's modules are left naming the game they name.");
                return;
            }

            // Each module reports its own problem. Successes are named together in one message and
            // each failure gets its own.
            IReadOnlyList<OwnModuleAligned> aligned = OwnModuleManifests.AlignTo(bannerlordRoot, game);
            List<string> named = aligned.Where(module => module.Problem == null).Select(module => module.Name).ToList();
            if (named.Count > 0)
                HostLog.Message($"JalleDex's modules now name Bannerlord {Shown(game)}: {string.Join(", ", named)}.");

            foreach (OwnModuleAligned failed in aligned.Where(module => module.Problem != null))
                HostLog.Message($"{failed.Name} could not be set for Bannerlord {Shown(game)} ({failed.Problem}).");
        }

        private bool OptionalModOn(OptionalMod mod)
        {
            // Only these two optional mods have switches; any other optional mod counts as off.
            if (mod == OptionalMods.RtsCamera)
                return _settings.RtsCameraEnabled;
            return mod == OptionalMods.DismembermentPlus && _settings.DismembermentPlusEnabled;
        }

        private static void SayOptionalMods(OptionalModsStart? start)
        {
            // Null when `Order` never called the callback that builds it.
            if (start is null)
                return;

            foreach (OptionalModChoice choice in start.Choices)
            {
                string name = choice.Mod.Name;

                // At most one of the three player messages is given per mod, in this order of
                // precedence. The per-part Debug lines follow for every mod regardless.
                if (choice.TickedButSwitchedOff)
                {
                    HostLog.Message($"{name} is ticked in Bannerlord's launcher but off {HostWords.Part("in Options")}, so it is being left out.");
                }
                else if (choice.NoCopyForThisGame)
                {
                    HostLog.Message($"{name} is on {HostWords.Part("in Options")} but {HostWords.Part("no copy made for this Bannerlord is installed")}. Bannerlord is being started without it.");
                }
                else if (choice.Needing is { } needing)
                {
                    HostLog.Message($"{name} is on {HostWords.Part("in Options")} but needs {needing}, which this start does not load. Bannerlord is being started without it.");
                }

                foreach (OptionalModPart part in choice.Parts)
                {
                    // Example: two installed copies read "copies 1.2 at A, made for v1.2.3; 1.1 at
                    // B, naming no game"; none reads "no copy installed".
                    string copies = part.Installed.Count == 0 ? "no copy installed"
                        : "copies " + string.Join("; ", part.Installed.Select(copy =>
                            $"{copy.Version} at {copy.Folder}" + (copy.MadeFor is { } made
                                ? $", made for {Shown(made)}" : ", naming no game")));
                    string needs = part.Needing is { } waits ? $", needs {waits}" : string.Empty;
                    HostLog.Debug($"OPTIONAL MODS: {part.ModuleId} {part.Outcome}" +
                        $"{(part.Copy is { } loading ? $", {loading.Version} at {loading.Folder}" : string.Empty)}" +
                        $"{needs}; {(part.Ticked ? "ticked" : "not ticked")} in the launcher; {copies}.");
                }
            }

            // Modules the optional mods needed and the start lacked were put in, and they are
            // listed at Debug only.
            if (start.PutInForThem.Count > 0)
                HostLog.Debug("OPTIONAL MODS: put in for them, as the start lacked them: " +
                    string.Join(", ", start.PutInForThem.Select(module => module.ModuleId)) + ".");
        }

        /// <summary>
        /// Returns the ids to drop from the start. A null `Needing` means the copy itself is made
        /// for a newer game; otherwise it is dropped because something it needs was dropped.
        /// </summary>
        private static IReadOnlyList<string> LeaveOutModsForNewerGames(string bannerlordRoot, IReadOnlyList<string> ids)
        {
            Version? game = JalleDexSetup.BannerlordGame(bannerlordRoot);
            IReadOnlyList<ModuleLeftOut> leftOut = ModuleCopies.ToLeaveOut(bannerlordRoot,
                SteamLibraries.Folders(GameLocations.SteamRoots()), ids, game);

            foreach (ModuleLeftOut mod in leftOut)
            {
                if (mod.Needing is null)
                    HostLog.Message($"{mod.Copy.Name} {mod.Copy.Version} is made for Bannerlord {Shown(mod.Copy.MadeFor)}, newer than this Bannerlord, {Shown(game)}, so it is left out of this start.");
                else
                    HostLog.Message($"{mod.Copy.Name} needs {mod.Needing}, which is left out of this start, so it is left out too.");

                HostLog.Debug($"MODULE COPIES: {mod.Copy.ModuleId} at {mod.Copy.Folder} left out ({(mod.Needing is null ? "made for " + Shown(mod.Copy.MadeFor) : "needs " + mod.Needing)}).");
            }

            // Only module ids are returned; the caller removes them from `order.Ids`
            // case-insensitively.
            return leftOut.Select(mod => mod.Copy.ModuleId).ToList();
        }

        /// <summary>
        /// For each editor loaded in this start whose folder uses custom troops, tells the player
        /// which custom troops sit out. When `SittingOut` fails or returns null, it falls back to
        /// naming the modules the custom troops need that this start does not load.
        /// </summary>
        private static void SayCustomTroopsSittingOut(string bannerlordRoot, IReadOnlyList<string> ids)
        {
            foreach (EditorBook book in EditorBook.All)
            {
                // Editors not in this start, and editors using shipped troops, are skipped without
                // a message.
                if (!ids.Contains(book.ModuleId, StringComparer.OrdinalIgnoreCase))
                    continue;

                string folder = EditorModule.Folder(bannerlordRoot, book);
                if (!EditorModule.UsesCustom(folder))
                    continue;

                EditorSittingOut? sittingOut = null;
                try
                {
                    sittingOut = EditorFielding.SittingOut(bannerlordRoot,
                        SteamLibraries.Folders(GameLocations.SteamRoots()), book, ids);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    XmlException or InvalidDataException)
                {
                    // The failure is only logged at Debug; `sittingOut` stays null, so the simpler
                    // `MissingNeeds` check below still runs.
                    HostLog.Debug(book.DisplayName + ": which custom troops this start fields could not be worked out: " + ex.Message);
                }

                if (sittingOut is not null)
                {
                    foreach (FormattableString line in AddOnModules.SittingOutAtStart(book.ModuleId, sittingOut))
                        HostLog.Message(line);
                    // A worked-out answer replaces the fallback message for this editor.
                    continue;
                }

                IReadOnlyList<string> missing = EditorModule.MissingNeeds(folder, ids);
                if (missing.Count > 0)
                    HostLog.Message($"Your custom troops in the {book.DisplayName} use {string.Join(", ", missing.Select(BannerlordModuleFolder.DisplayName))}, which this start does not load, so its battles field the shipped troops in their place.");
            }
        }

        /// <summary>
        /// Says which module copies that were set aside are back in Bannerlord's Modules folder.
        /// </summary>
        internal static void SayPutBack(IEnumerable<ModuleCopyPutBack> putBack)
        {
            // Each copy gets its own message; a failed one tells the player which file to rename
            // by hand.
            foreach (ModuleCopyPutBack copy in putBack)
            {
                if (copy.Problem is null)
                    HostLog.Message($"{copy.Name} is back in Bannerlord's Modules folder.");
                else
                    HostLog.Message($"{copy.Name} could not be put back in Bannerlord's Modules folder ({copy.Problem}). Rename {copy.SetAsideFile} to SubModule.xml to put it back.");
            }
        }

        private static string Shown(Version? version) => GameVersionLabels.Shown(version);

        /// <summary>
        /// Makes sure Bannerlord loads a valid generated realm-banner package, or none at all.
        /// </summary>
        /// <returns>Why Bannerlord must not be started, or <c>null</c> when it may be.</returns>
        private static string? PreparePrivateHeraldryPackage(string bannerlordRoot)
        {
            // Looks for a valid realm-banner package, preferring the installed one over the legacy
            // cached copy. It makes sure any known-invalid package is off Bannerlord's load path,
            // installs the valid one and publishes its receipt. Only a package that cannot be
            // removed from the load path returns refusal text; every other failure falls back to
            // culture banners and returns null.
            string packDirectory = Ck3HeraldryPackPath.DefaultDirectory;
            string installed = Ck3HeraldryPackPath.InstalledPrivateAssetPackageFile(bannerlordRoot);
            string legacy = Ck3HeraldryPackPath.LegacyCachedPrivateAssetPackageFile(packDirectory);
            string corePackage = Path.Combine(bannerlordRoot, "Modules", "Native", "AssetPackages", "core.tpac");
            string? valid = null;
            string? installedProblem = null;
            string? legacyProblem = null;

            // The installed package is tried first; if it is valid, the legacy copy is never
            // examined.
            if (File.Exists(installed))
            {
                if (Ck3HeraldryPrivatePackageBuilder.TryValidate(packDirectory, corePackage, installed, out _, out string? installedCheck))
                    valid = installed;
                else
                    installedProblem = installedCheck;
            }

            // The legacy copy is a second chance when the installed one is missing or invalid.
            if (valid is null && File.Exists(legacy))
            {
                if (Ck3HeraldryPrivatePackageBuilder.TryValidate(packDirectory, corePackage, legacy, out _, out string? legacyCheck))
                    valid = legacy;
                else
                    legacyProblem = legacyCheck;
            }

            if (valid is null)
            {
                // An invalid installed package that cannot be removed blocks the start, since
                // Bannerlord would otherwise load it.
                if (File.Exists(installed) &&
                    !Ck3HeraldryPackageInstaller.TryRemoveInvalidInstalledPackage(bannerlordRoot, out _, out string? removeProblem))
                    return "Bannerlord was not started because a known-invalid generated CK3 realm-banner package could not be removed from its load path: " + removeProblem;

                // A legacy copy that cannot be removed only logs at Debug, because it sits outside
                // the load path.
                if (legacyProblem is not null &&
                    !Ck3HeraldryPackageInstaller.TryRemoveInvalidLegacyCachedPackage(packDirectory, out _, out string? legacyRemoveProblem))
                    HostLog.Debug("The invalid obsolete LocalAppData private TPAC is outside Bannerlord's load path but could not be removed: " + legacyRemoveProblem);

                // The receipt is cleared on every fallback path so no receipt remains that names a
                // package Bannerlord will not use.
                Ck3HeraldryPrivatePackageReceiptStatus.TryClear(packDirectory, out _);
                // Only the non-blank problems are joined; with none, the detail line ends in a
                // plain full stop.
                string problems = string.Join("; ", new[] { installedProblem, legacyProblem }
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
                BannersFallBack("Realm banners have not been made yet, so Bannerlord shows culture banners. Press Generate / refresh realm banners to make them.",
                    "No valid generated private CK3 heraldry package is ready. Bannerlord will start with exact realm-colour/culture fallbacks" +
                    (problems.Length == 0 ? "." : " (" + problems + ")."));
                return null;
            }

            // Installs the valid package, which may be the legacy one, at the installed location.
            // The installed path is then validated again below rather than trusting the copy.
            Ck3HeraldryPackageInstallResult result = Ck3HeraldryPackageInstaller.EnsureInstalled(valid, bannerlordRoot);

            if (!Ck3HeraldryPrivatePackageBuilder.TryValidate(packDirectory, corePackage, installed, out string? packageIdentity, out string? preparedProblem))
            {
                // A failed re-validation removes the installed package; if that removal fails, the
                // start is refused.
                if (!Ck3HeraldryPackageInstaller.TryRemoveInvalidInstalledPackage(bannerlordRoot, out _, out string? unsafeRemoval))
                    return "Bannerlord was not started because its generated CK3 realm-banner package failed preparation and could not be removed safely: " + unsafeRemoval;

                Ck3HeraldryPrivatePackageReceiptStatus.TryClear(packDirectory, out _);
                BannersFallBack(CouldNotPrepare,
                    "The generated CK3 heraldry package could not be prepared and was removed from Bannerlord's load path. The game will use exact realm-colour/culture fallbacks (" +
                    (result.Problem ?? preparedProblem) + ").");
                return null;
            }

            // The installed package passed validation but the installer reported failure, so the
            // package stays and only the receipt is cleared.
            if (!result.Succeeded)
            {
                Ck3HeraldryPrivatePackageReceiptStatus.TryClear(packDirectory, out _);
                BannersFallBack(CouldNotPrepare,
                    "The canonical private CK3 heraldry package is valid and was preserved, but its remaining preparation could not finish. Bannerlord will safely retain realm-colour/culture fallbacks (" +
                    result.Problem + ").");
                return null;
            }

            // A receipt needs the catalogue, the package identity from validation and the
            // installer's SHA-256. Without any of them the else branch clears the receipt.
            if (Ck3HeraldryPackCatalog.TryLoad(packDirectory, out Ck3HeraldryPackCatalog? catalog, out string? catalogProblem) &&
                catalog is not null && !string.IsNullOrWhiteSpace(packageIdentity) && !string.IsNullOrWhiteSpace(result.Sha256))
            {
                // The receipt ties the catalogue's source fingerprint to this package identity,
                // hash and size.
                var receipt = new Ck3HeraldryPrivatePackageReceipt(catalog.Manifest.SourceFingerprint,
                    packageIdentity, result.Sha256, result.PackageBytes);
                bool published = Ck3HeraldryPrivatePackageReceiptStatus.TryPublish(packDirectory, receipt, out string? publishProblem);
                // Verification runs even when publishing failed. The reported problem is the
                // publish one when publishing failed, otherwise the verify one.
                bool verified = Ck3HeraldryPrivatePackageReceiptStatus.TryVerifyPackage(packDirectory,
                    catalog.Manifest.SourceFingerprint, packageIdentity, installed, out _, out string? verifyProblem);

                if (!published || !verified)
                {
                    Ck3HeraldryPrivatePackageReceiptStatus.TryClear(packDirectory, out _);
                    BannersFallBack(CouldNotPrepare,
                        "The private CK3 heraldry package is valid, but its identity receipt is unavailable. Bannerlord will safely retain realm-colour/culture fallbacks (" +
                        (published ? verifyProblem : publishProblem) + ").");
                }
            }
            else
            {
                Ck3HeraldryPrivatePackageReceiptStatus.TryClear(packDirectory, out _);
                BannersFallBack(CouldNotPrepare,
                    "The private CK3 heraldry package is valid, but its generated atlas catalogue could not be read. Bannerlord will safely retain fallbacks (" +
                    catalogProblem + ").");
            }

            // The legacy duplicate is removed only once the installed copy is in place; it is
            // matched by destination path and hash. A failure is Debug-only.
            if (!Ck3HeraldryPackageInstaller.TryRemoveLegacyCachedCopy(packDirectory, result.DestinationPath, result.Sha256,
                out bool legacyCopyRemoved, out string? legacyCopyProblem))
                HostLog.Debug("The canonical private CK3 heraldry package is valid, but its obsolete LocalAppData duplicate could not be removed: " + legacyCopyProblem);

            // The size and hash are logged only when something changed on disk this time.
            if (result.Updated || result.LegacyPackageRemoved || legacyCopyRemoved)
                HostLog.Debug("Prepared Bannerlord's private CK3 heraldry package before launch " +
                    $"({result.PackageBytes:N0} bytes, SHA-256 {result.Sha256}).");

            // All paths that reach here let Bannerlord start, even if the receipt step fell back.
            return null;
        }

        /// <summary>
        /// The friendly line goes to `HostLog.Write`, and the technical detail only to Debug.
        /// </summary>
        private static void BannersFallBack(string friendly, string detail)
        {
            HostLog.Write(friendly);
            HostLog.Debug(detail);
        }

        /// <summary>
        /// Waits for Bannerlord to say it is ready, then minimises it unless it is to be left up.
        /// </summary>
        private (BannerlordReadyState State, string? Problem) Park(Process started, bool preWarm, int requiredCapacity, bool parks = true)
        {
            // The same threshold as `StartBannerlord` and `Launch`: above 2040 the start is
            // protected and must be confirmed by the game.
            bool protectedStart = requiredCapacity > 2040;
            // With a 5-minute timeout and 500 ms polls, the loop checks about 600 times before
            // giving up.
            DateTime deadline = DateTime.UtcNow + ReadyTimeout;
            BannerlordReadyState lastSaid = default;
            BannerlordReadyState reached = default;
            ProcessInstanceIdentity? readyFrom = null;

            while (DateTime.UtcNow < deadline)
            {
                bool exited = started.HasExited;
                GamePresence up = _watcher.State.BannerlordUp;
                // A protected start fails on any exit. Otherwise an exit is only final when the
                // watcher shows no Bannerlord, or shows this same pid; a different running
                // Bannerlord keeps the wait going and is watched instead.
                if (exited && (protectedStart || !up.Running || up.Pid == started.Id))
                    return (reached, protectedStart
                        ? "Bannerlord closed before its protected engine capacity was confirmed."
                        : "Bannerlord closed before it was ready. Nothing was parked.");

                BannerlordReady? ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                int pid = exited ? up.Pid : started.Id;
                // An identity is built only when the signal names the watched pid, so a signal
                // from any other process fails `IsFrom`.
                ProcessInstanceIdentity? identity = ready?.Pid == pid ? ProcessInstanceIdentity.Of(pid, null) : null;

                if (ready is not null && ready.IsFrom(identity))
                {
                    // A signal that reports a capacity but does not confirm this one ends the wait
                    // with a refusal. A signal with no capacity yet keeps the wait going.
                    if (protectedStart && ready.EngineAgentCapacity is > 0 &&
                        !ready.ConfirmsExpandedCapacity(requiredCapacity))
                        return (reached, RefuseExpandedStart(started,
                            "Bannerlord's module did not confirm this launch's capacity and renderer guards. Update the module before trying again."));

                    // Each state is logged once, when it changes, not on every poll.
                    if (ready.State != lastSaid)
                    {
                        lastSaid = ready.State;
                        HostLog.Debug($"Bannerlord says: {ready.State}.");
                    }

                    // The wait ends only in an idle state and, for a protected start, only once
                    // capacity is confirmed.
                    if (BannerlordForTheFight.IsIdle(ready.State) &&
                        (!protectedStart || ready.ConfirmsExpandedCapacity(requiredCapacity)))
                    {
                        if (preWarm && ready.State == BannerlordReadyState.MainMenu)
                            HostLog.Debug("Bannerlord reached its menu without loading the custom battle. Parking it there; the first battle will load it instead.");
                        reached = ready.State;
                        readyFrom = identity;
                        break;
                    }
                }

                Thread.Sleep(ReadyPoll);
            }

            if (protectedStart)
            {
                // A protected start is checked once more after the loop. It must have reached
                // readiness, and a fresh signal from the launched pid itself must confirm the
                // capacity; otherwise the game is closed.
                BannerlordReady? confirmation = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                if (readyFrom is null ||
                    confirmation?.IsFrom(ProcessInstanceIdentity.Of(started.Id, null)) != true ||
                    confirmation?.ConfirmsExpandedCapacity(requiredCapacity) != true)
                    return (reached, RefuseExpandedStart(started,
                        "Bannerlord did not confirm protected engine capacity before startup timed out."));
            }

            // With no readiness, this text becomes the returned problem, so the caller reports a
            // failed start even though the window may still be minimised below.
            string? timedOut = readyFrom is null ? "Bannerlord did not signal readiness before startup timed out." : null;
            if (timedOut is not null)
                HostLog.Message($"Bannerlord has not said it is ready. Either JalleDex's module is not loading in it or the game is still starting. Its own log is Documents\\Mount and Blade II Bannerlord\\YYYY-MM-DD_JalleDex.log.");

            nint window = IntPtr.Zero;
            // The window is looked for up to 10 seconds more. A protected start reads the launched
            // process's own main window after `Refresh`; otherwise the watcher's handle is used.
            DateTime windowDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            while (DateTime.UtcNow < windowDeadline)
            {
                if (protectedStart)
                {
                    started.Refresh();
                    window = started.MainWindowHandle;
                }
                else
                    window = _watcher.State.BannerlordUp.Handle;

                if (window != IntPtr.Zero)
                    break;

                Thread.Sleep(ReadyPoll);
            }

            if (protectedStart && started.HasExited)
                return (reached, "Bannerlord closed before protected startup finished.");

            // The identity is rebuilt for the ready pid. A different or missing result means that
            // process instance is gone.
            if (readyFrom is not null && ProcessInstanceIdentity.Of(readyFrom.Pid, null) != readyFrom)
                return (reached, "Bannerlord closed before startup finished.");

            // With no window found, nothing is minimised, and the result is unchanged.
            if (window == IntPtr.Zero)
            {
                HostLog.Debug("Bannerlord has no window to park yet. Leaving it as it is.");
                return (reached, timedOut);
            }

            if (!parks)
            {
                HostLog.Debug("Bannerlord was started for an editor, so it is left up, not parked.");
                return (reached, timedOut);
            }

            // Only a game that is ready or timed out, has a window and was asked to park is
            // minimised.
            NativeWindows.Minimise(window);
            return (reached, timedOut);
        }

        /// <summary>
        /// Closes a Bannerlord whose protected start could not be confirmed, and says why.
        /// </summary>
        private static string RefuseExpandedStart(Process? started, string reason)
        {
            // Kills the game and waits up to 5000 ms for it to exit. A slow or failed close is
            // added to the reason, which is written to the log and returned as the start's
            // message.
            try
            {
                if (started is not null && !started.HasExited)
                {
                    started.Kill();
                    if (!started.WaitForExit(5000))
                        reason += " Windows has not yet confirmed that the refused game closed.";
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                reason = reason + " The refused game could not be closed: " + ex.Message;
            }

            HostLog.Write(reason);
            return reason;
        }

        /// <summary>
        /// Brings the editors up to date with the games before a start.
        /// </summary>
        internal static IReadOnlyList<string> KeepEditorsCurrent(string bannerlordRoot, string? ck3Root)
        {
            try
            {
                // CK3's files are mounted from `binaries\ck3.exe` under its root; without CK3 the
                // editors are kept current with null.
                Ck3Files? ck3 = ck3Root is null ? null : Ck3Files.Mounted(Path.Combine(ck3Root, "binaries", "ck3.exe"));
                return EditorUpkeep.KeepCurrent(bannerlordRoot, ck3, MappingLoader.DefaultPath());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                // A failure becomes a single notice, which the caller logs like any other.
                return new[] { "The editors could not be kept current: " + ex.Message };
            }
        }

        /// <summary>
        /// The add-ons switched on for this start, in their own order.
        /// </summary>
        internal static IReadOnlyList<string> AddOnsSwitchedIn(HostSettings settings, string? bannerlordRoot, string? ck3Exe)
        {
            // Both checks are passed as lambdas, so the CK3 playset and the Shogunate build are
            // only examined if the settings ask.
            IReadOnlyList<string> switchedOn = settings.AddOnsSwitchedOnWith(
                () => ShogunateMod.LoadedIn(Ck3Files.Mounted(ck3Exe)) is not null,
                () => ShogunateEditionReadiness.BuiltIn(bannerlordRoot));

            // Without Culture Flavour, or without a Bannerlord root, the settings' list is
            // returned as it is.
            if (!settings.CultureFlavourEnabled || bannerlordRoot is null)
                return switchedOn;

            // Installed Culture Flavour add-ons are added to the switched-on ones, and the set is
            // read back in `BannerlordModuleFolder.AddOns` order. Ids not listed in `AddOns` drop
            // out of the result.
            HashSet<string> wanted = switchedOn
                .Concat(BannerlordModuleFolder.CultureFlavourAddOns.Where(id => BannerlordModules.IsInstalled(bannerlordRoot, id)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return BannerlordModuleFolder.AddOns.Where(wanted.Contains).ToList();
        }

        /// <summary>
        /// The first `Locate` result wins; the second mode is only tried when the first finds
        /// nothing.
        /// </summary>
        private GameInstall? Find(InstalledGame game) =>
            _locations.Locate(game, false) ?? _locations.Locate(game, true);

        private static string NotFound(InstalledGame game) =>
            "Could not find " + GameInstalls.NameOf(game) + ". Steam's library list does not have it and it is not on any drive where it could be searched for. Point JalleDex at it under Options.";

        private static string? SteamExecutable()
        {
            // Steam roots are tried in the order `SteamRoots` gives, and the first holding
            // `steam.exe` is used.
            foreach (string root in GameLocations.SteamRoots())
            {
                try
                {
                    string steam = Path.Combine(root, "steam.exe");
                    if (File.Exists(steam))
                        return steam;
                }
                catch (Exception ex) when (ex is ArgumentException or PathTooLongException or
                    NotSupportedException or IOException)
                {
                    // A root that is not a usable path is passed over.
                }
            }

            return null;
        }

        /// <summary>
        /// The SHA-256 of Bannerlord's native engine, or <c>null</c> when it cannot be read.
        /// </summary>
        private static string? EngineHash(string executable)
        {
            // The engine is `TaleWorlds.Native.dll` beside the executable. Its hash is uppercase
            // hex from `Convert.ToHexString`, and `BannerlordEngine.For` uses it only for the
            // Debug line here.
            string native = Path.Combine(Path.GetDirectoryName(executable)!, "TaleWorlds.Native.dll");
            try
            {
                using FileStream stream = File.OpenRead(native);
                string hash = Convert.ToHexString(SHA256.HashData(stream));
                BannerlordEngine? engine = BannerlordEngine.For(hash);
                string reviewed = engine is null
                    ? "not an engine JalleDex's native repairs have been reviewed against"
                    : $"Bannerlord {engine.Name}, reviewed: {engine.CapacityInstructionCount} capacity rows" +
                      (engine.HasInputBridge ? ", the CPU relief" : ", no CPU relief") +
                      (engine.NeedsShaderCacheRepair ? ", and it needs the quit repair" : ", and it allocates the shader class itself");
                HostLog.Debug($"ENGINE: {native} is SHA-256 {hash}, {reviewed}.");
                return hash;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                HostLog.Debug($"ENGINE: {native} could not be read ({ex.Message}); the load event's own check decides.");
                // Null hands the decision to `NativeStart.For` and the load event.
                return null;
            }
        }

        /// <summary>
        /// The short overload launches with capacity 0 and no bridge or repair, so it always takes
        /// the plain `Process.Start` path.
        /// </summary>
        private static string? Launch(string executable, string? arguments, string? workingDirectory,
            IReadOnlyDictionary<string, string>? environment) =>
            Launch(executable, arguments, workingDirectory, environment, out _, 0, false, false);

        private static string? Launch(string executable, string? arguments, string? workingDirectory,
            IReadOnlyDictionary<string, string>? environment, out Process? started,
            int engineCapacity = 0, bool inputBridge = false, bool shaderCacheRepair = false)
        {
            started = null;
            // The bridge needs a protected capacity; asking for it without one returns failure
            // text before anything starts.
            if (inputBridge && engineCapacity <= 2040)
                return "CPU relief requires a new expanded-capacity Bannerlord start.";

            // `UseShellExecute = false` is what lets `startInfo.Environment` reach the child. An
            // empty working directory leaves the child in this process's current one.
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? string.Empty,
            };
            if (!string.IsNullOrEmpty(arguments))
                startInfo.Arguments = arguments;
            if (environment is not null)
            {
                foreach (KeyValuePair<string, string> variable in environment)
                    startInfo.Environment[variable.Key] = variable.Value;
            }

            try
            {
                // With capacity or the repair needed, the game is started through
                // `DebuggerNativeLauncher`. When `TaleWorlds.Native.dll` loads,
                // `BannerlordEarlyStartupPatch.Apply` patches that image; otherwise a normal
                // `Process.Start` is used.
                started = BannerlordEarlyStartupPatch.NeedsStoppedLoader(engineCapacity, shaderCacheRepair)
                    ? DebuggerNativeLauncher.Start(startInfo,
                        Path.Combine(Path.GetDirectoryName(executable)!, "TaleWorlds.Native.dll"),
                        (NativeImageLoad image) =>
                        {
                            BannerlordEarlyStartupPatch.Apply(image, engineCapacity, inputBridge, shaderCacheRepair);
                            if (shaderCacheRepair)
                                HostLog.Debug("SHADER CACHE: external-cache objects use the engine allocator before Native startup; Ben's covers and shader cache are retained.");
                        })
                    : Process.Start(startInfo);
                // A null process from either path is reported as failure text rather than success.
                return started is null ? "Windows started nothing and did not say why" : null;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException or
                NotSupportedException or IOException or InvalidDataException or TimeoutException or
                AggregateException or OperationCanceledException)
            {
                // Only the listed exception types become failure text; any other propagates to the
                // caller.
                return ex.Message;
            }
        }

        /// <summary>
        /// The last Bannerlord start: its process, when it was launched, the modules weighed for it and
        /// the RBM it was made for.
        /// </summary>
        private sealed record LastStart(int Pid, DateTime LaunchedUtc, IReadOnlyList<string> Weighed, RbmInTheStart Rbm);
    }
}
