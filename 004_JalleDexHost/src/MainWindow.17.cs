/*
 * Refreshes the setup pages of the JalleDex prologue: which games were found, whether the app and
 * module versions match, the status of each setup mod and era addition, realm banner generation,
 * and whether setup can be finished. RefreshKingsPrologue is the entry point. It takes one setup
 * snapshot, refreshes the mod rows, then updates the chapter 0 controls and the chapter 3
 * controls, calling RefreshEraAdditions and KingsSetupBannerAction on the way. In preview mode,
 * host queries are replaced by null, default or preview fields, so the pages can be drawn without
 * live host state. CompleteKingsPrologue records that setup is complete, and
 * PrologueChapterHolding finds which prologue chapter page contains a control.
 */
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.LateCultures;
using JalleDex.Orchestration.RbmCulturePacks;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// bannerlordRunning defaults to false. It is passed to the lance and speech refreshes and to
    /// KingsSetupBannerAction, where it blocks banner generation.
    /// </summary>
    private void RefreshKingsPrologue(bool bannerlordRunning = false)
    {
        // Only the JalleDex book's prologue is refreshed here.
        if (_shogunsBook || !_prologue)
            return;

        RefreshVlandianLances(bannerlordRunning);
        RefreshMedievalSpeeches(bannerlordRunning);
        // One snapshot is shared by the mod rows, the era additions and the continue check, so
        // they all judge the same setup state within one refresh.
        JalleDexSetupSnapshot setup = KingsSetupNow();
        Version game = KingsSetupGame;
        RefreshSetupModRows(setup, game);

        if (OnPrologueChapter(0))
        {
            // The game choice is not rewritten while its drop-down list is open, so the selection
            // is not reset while the user is picking.
            if (!_kingsSetupGameChoice.DroppedDown)
                ShowKingsSetupGame(game);
            RefreshKingsSetupGame(_kingsSetupCk3, InstalledGame.Ck3, "Crusader Kings III");
            RefreshKingsSetupGame(_kingsSetupBannerlord, InstalledGame.Bannerlord, "Bannerlord");
            // Preview passes null instead of the running Bannerlord version; a null warning clears
            // the line.
            Say(_kingsSetupBannerlordVersion,
                JalleDexSetup.GameWarning(_preview ? null : _host.BannerlordGameNow(), ScreenText.Language) ?? string.Empty,
                Bad);
            // The tuple holds the line text and whether the app and module versions match; a match
            // is shown as Good, a mismatch as Bad.
            var (moduleLine, moduleMatches) = KingsSetupModuleLine;
            Say(_kingsSetupModule, moduleLine, moduleMatches ? Good : Bad);
            Show(_kingsSetupModuleDownload, !KingsSetupModuleInstalled);
            // Because && binds tighter than ||, preview only requires Bannerlord to be found.
            // Outside preview, the host must also not be starting Bannerlord or running any of the
            // four listed builds.
            _kingsSetupLauncher.Enabled = KingsSetupGameFound(InstalledGame.Bannerlord)
                && (_preview
                    || !_host.Starting(InstalledGame.Bannerlord)
                    && !_host.BuildingRoyalWeapons
                    && !_host.PreparingCulturePacks
                    && !_host.PreparingVlandianLances
                    && !_host.PreparingRbmCulturePacks);
        }

        // Everything below concerns chapter 3 only.
        if (!OnPrologueChapter(3))
            return;

        // Each era line is reset to its base text first. The 1259 and 1380 lines say they use the
        // 1168 equipment. The addition lines are then written by RefreshEraAdditions.
        foreach (var (era, line) in _kingsSetupEraLines)
        {
            bool asIn1168 = era is EquipmentEra.Era1259 or EquipmentEra.Era1380;
            Say(line,
                asIn1168
                    ? ScreenText.L("Standard JalleDex equipment, as in 1168.")
                    : ScreenText.L("Standard JalleDex equipment."),
                Faded);
        }
        RefreshEraAdditions(setup);

        bool generating = KingsSetupGeneratingBanners;
        bool bannersReady = KingsSetupBannersReady;
        // Preview prefers its own status override and otherwise picks between the ready and
        // not-generated texts; live mode shows the host's status text as it is.
        string bannerStatus = _preview
            ? _previewKingsSetupBannerStatus ?? (bannersReady
                ? ScreenText.L("Realm banners — ready.")
                : ScreenText.L("Realm banners — not generated yet."))
            : _host.RealmBannerStatus;
        // Colour priority: generating is Waiting, then ready is Good, then stale is Bad, and
        // anything else is Faded.
        Say(_kingsSetupBanners, bannerStatus,
            generating ? Waiting : bannersReady ? Good : KingsSetupBannersStale ? Bad : Faded);
        Show(_kingsSetupBannerBar, generating);
        if (generating)
            _kingsSetupBannerBar.Set(_preview ? _previewKingsSetupBannerProgress.GetValueOrDefault() : _host.RealmBannerProgress);

        var (bannerAction, canGenerate) = KingsSetupBannerAction(bannerlordRunning);
        _kingsSetupGenerateBanners.Text = bannerAction;
        _kingsSetupGenerateBanners.Enabled = canGenerate;

        bool canContinue = KingsSetupCanContinue(setup);
        // The text names the first unmet requirement, in order: both games, the module, matching
        // versions, then Harmony. Banners never block: both final texts describe a state that can
        // continue. The colour comes from KingsSetupCanContinue, not from this chain.
        string readyLine =
            !KingsSetupGameFound(InstalledGame.Ck3) || !KingsSetupGameFound(InstalledGame.Bannerlord)
                ? ScreenText.L("Find Crusader Kings III and Bannerlord to continue.")
            : !KingsSetupModuleInstalled
                ? ScreenText.L("Install JalleDex's Bannerlord module to continue.")
            : !KingsSetupModuleLine.Item2
                ? ScreenText.L("Install the same version of JalleDex's app and module to continue.")
            : !setup.RequiredReady
                ? ScreenText.L("Install or update Harmony to continue. Steam must finish downloading it.")
            : bannersReady
                ? ScreenText.L("Your games, Harmony and realm banners are ready. Optional mods can be added later.")
                : ScreenText.L("Your games and Harmony are ready. Realm banners and optional mods can be prepared later.");
        Say(_kingsSetupReady, readyLine, canContinue ? Good : Waiting);
        // The button warns about continuing without banners only when banners are neither ready
        // nor being generated.
        _kingsSetupContinue.Text = bannersReady || generating
            ? ScreenText.L("Continue to JalleDex")
            : ScreenText.L("Continue without realm banners");
        _kingsSetupContinue.Enabled = canContinue;
    }

    /// <summary>
    /// Rows are skipped if they belong to the other book, sit on a chapter not currently shown, or
    /// have a disposed label.
    /// </summary>
    private void RefreshSetupModRows(JalleDexSetupSnapshot setup, Version game)
    {
        foreach (SetupModRow row in _setupModRows)
        {
            if (row.Shoguns != _shogunsBook || !OnPrologueChapter(row.Chapter) || row.Line.IsDisposed)
                continue;

            JalleDexSetupMod mod = row.Mod;
            // The status is matched by mod Id. If no status matches, install is null and
            // compatible is false, so the row reads as not installed.
            JalleDexSetupModStatus status = setup.Mods.FirstOrDefault(found => found.Mod.Id == mod.Id);
            JalleDexSetupInstall install = status?.Install;
            bool compatible = status?.IsCompatible ?? false;
            // Only required mods are flagged for update. An optional mod that is installed but
            // incompatible still shows as installed and Good.
            bool needsUpdate = mod.Required && !compatible;
            string text = install is null
                ? ScreenText.F($"{mod.Name} — not installed.")
                : ScreenText.F($"{mod.Name} — installed: {install.Version}.")
                    + (needsUpdate ? ScreenText.L(" Update to v2.4.2 or newer.") : string.Empty);
            // A missing mod is Bad only if it is required, otherwise Faded; an installed mod is
            // Bad only if it needs an update.
            Say(row.Line, text, install is null ? (mod.Required ? Bad : Faded) : needsUpdate ? Bad : Good);
            row.Action.Text = KingsSetupModAction(mod, install is not null, game);
        }
    }

    /// <summary>
    /// The early return when no additions are shown also skips every host query below.
    /// </summary>
    private void RefreshEraAdditions(JalleDexSetupSnapshot setup)
    {
        if (!OnPrologueChapter(3))
            return;

        List<EraAddition> additions = _eraAdditions.Where(addition => EraAdditionShown(addition, setup)).ToList();
        if (additions.Count == 0)
            return;

        // Each host query runs only when a pack that needs it is shown. KingsPacks needs both the
        // late culture and the flavour state.
        HashSet<EraPack> packs = additions.Select(addition => addition.Pack).ToHashSet();
        bool kingsPacks = packs.Contains(EraPack.KingsPacks);
        LateCulturesStatus late = !_preview && (kingsPacks || packs.Contains(EraPack.LateCultures))
            ? _host.LateCulturesNow()
            : null;
        bool lateReady = late?.Ready ?? false;
        // The flavour state is not queried while a flavour build is running. The resulting null
        // makes FlavourState fall back to the installed flag.
        CultureFlavourState flavour = !_preview && (kingsPacks || packs.Contains(EraPack.Flavour)) && !_host.BuildingCultureFlavour
            ? _host.CultureFlavourNow()
            : null;
        // Unlike the other states, RBM reads a preview field in preview mode instead of becoming
        // null.
        RbmCulturePacksStatus rbm = !packs.Contains(EraPack.Rbm)
            ? null
            : _preview ? _previewRbmCulturePacks : _host.RbmCulturePacksNow();
        TrayHost.ShogunsBladeStanding standing = packs.Overlaps(new[]
            {
                EraPack.ShogunsBlade, EraPack.SengokuPacks, EraPack.DreamsOfLegends, EraPack.Shokuho, EraPack.ShogunsBladeMaps,
            })
            ? Standing()
            : null;
        // A null standing makes built, switchedOff, outOfDate and shokuho all false. switchedOff
        // requires a current build and the ShōgunsBlade setting turned off.
        bool built = standing?.Built == ShogunsBladeBuilt.Current;
        bool switchedOff = built && !_settings.ShogunsBladeEnabled;
        bool outOfDate = standing?.Built == ShogunsBladeBuilt.Stale;
        bool shokuho = standing?.Shokuho is not null;
        // When the edition is not fetched, it stays at its default value.
        ShogunateEditionBuilt edition = !_preview && packs.Contains(EraPack.SengokuPacks)
            ? _host.ShogunateEditionBuiltShown()
            : default;
        ShokuhoInstall dreams = !_preview && packs.Contains(EraPack.DreamsOfLegends) && standing is not null
            ? _host.ShogunateEditionNow(standing)?.DreamsOfLegends
            : null;

        // Each pack maps to a state word and a ready flag. For RBM, a null status or an unlisted
        // state counts as not installed. The two ShōgunsBlade entries are checked in this order:
        // switched off, built, stale, Shokuho present, Shokuho missing. The last arm covers
        // DreamsOfLegends and any other pack, and shows installed only when the Dreams of Legends
        // install was found.
        foreach (EraAddition addition in additions)
        {
            (string State, bool Ready) status = addition.Pack switch
            {
                EraPack.LateCultures => lateReady
                    ? (Ready, true)
                    : SetupModInstalled(setup, addition.Source) ? (NotPrepared, false) : (NotInstalled, false),
                EraPack.Flavour => FlavourState(addition.Source, flavour, SetupModInstalled(setup, addition.Source)),
                EraPack.Rbm => rbm?.State switch
                {
                    RbmCulturePacksState.Installed => (NotPrepared, false),
                    RbmCulturePacksState.Prepared or RbmCulturePacksState.Current => (Ready, true),
                    _ => (NotInstalled, false),
                },
                EraPack.ShogunsBlade => switchedOff
                    ? (ScreenText.L("built, switched off in OPTIONS: Japanese armies fight as Khuzait troops"), false)
                    : built ? (ScreenText.L("built"), true)
                    : outOfDate ? (ScreenText.L("out of date: rebuild it"), false)
                    : shokuho ? (ScreenText.L("not built: Japanese armies fight as Khuzait troops"), false)
                    : (ScreenText.L("Shokuho not installed: Japanese armies fight as Khuzait troops"), false),
                EraPack.ShogunsBladeMaps => switchedOff
                    ? (ScreenText.L("built, switched off in OPTIONS: Japan's battles are fought on Bannerlord's maps"), false)
                    : built ? (ScreenText.L("built"), true)
                    : outOfDate ? (ScreenText.L("out of date: rebuild it"), false)
                    : shokuho ? (ScreenText.L("not built: Japan's battles are fought on Bannerlord's maps"), false)
                    : (ScreenText.L("Shokuho not installed: Japan's battles are fought on Bannerlord's maps"), false),
                EraPack.Shokuho => !shokuho
                    ? (NotInstalled, false)
                    : standing.ShokuhoMatches
                        ? (ScreenText.L("installed"), true)
                        : (ScreenText.L("another version is installed"), false),
                EraPack.SengokuPacks => edition == ShogunateEditionBuilt.Current && ShadersPrepared
                    ? (Ready, true)
                    : (NotPrepared, false),
                EraPack.KingsPacks => KingsPacksState(
                    lateReady,
                    flavour is not null && flavour.Packs.Any(pack => FlavourPackReady(flavour, pack))),
                _ => dreams is not null ? (ScreenText.L("installed"), true) : (NotInstalled, false),
            };

            // The label for the maps pack is built at runtime from the standing's battlefield and
            // castle counts and from the two ShokuhoGrounds counts. Every other pack uses its
            // fixed What text.
            string what = addition.Pack == EraPack.ShogunsBladeMaps
                ? ScreenText.F($"Shokuho's {standing.BattleMaps} battlefields, {standing.Castles} castles, {ShokuhoGrounds.Value.Item1} duel grounds and {ShokuhoGrounds.Value.Item2} arenas, built into ShōgunsBlade")
                : addition.What;
            // An addition is coloured Good when ready and Faded otherwise; it is never shown as
            // Bad.
            Say(addition.Line, ScreenText.F($"+ {what} — {status.State}."), status.Ready ? Good : Faded);
        }
    }

    /// <summary>
    /// The result is ready if either source is ready. For example, (true, false) gives "late
    /// culture packs ready" with true, and only (false, false) gives "none prepared" with false.
    /// </summary>
    private static (string, bool) KingsPacksState(bool late, bool flavour) => (late, flavour) switch
    {
        (true, true) => (ScreenText.L("late culture packs and Culture Pack Flavour ready"), true),
        (true, false) => (ScreenText.L("late culture packs ready"), true),
        (false, true) => (ScreenText.L("Culture Pack Flavour ready"), true),
        _ => (ScreenText.L("none prepared"), false),
    };

    /// <summary>
    /// These three state words are looked up through ScreenText.L on each read and shared by the
    /// mod, flavour and addition states.
    /// </summary>
    private static string Ready => ScreenText.L("ready");

    private static string NotPrepared => ScreenText.L("not prepared");

    private static string NotInstalled => ScreenText.L("not installed");

    /// <summary>
    /// The flavour pack name comes from the setup mod whose Id equals source. If the mod has no
    /// pack name, no state was fetched, or the state lacks that pack, only the installed flag
    /// decides between not prepared and not installed.
    /// </summary>
    private (string, bool) FlavourState(string source, CultureFlavourState state, bool installed)
    {
        string pack = JalleDexSetup.Mods.FirstOrDefault(mod => mod.Id == source)?.FlavourPack;
        if (pack is null || state is null || !state.Packs.TryGetValue(pack, out FlavourPackStatus status))
            return installed ? (NotPrepared, false) : (NotInstalled, false);

        // A Prepared pack counts as ready only once its shaders are prepared as well; otherwise it
        // stays not prepared.
        return status.State switch
        {
            FlavourPackState.NotInstalled => (NotInstalled, false),
            FlavourPackState.Prepared when state.ShadersPrepared.Contains(pack) => (Ready, true),
            _ => (NotPrepared, false),
        };
    }

    /// <summary>
    /// Outside preview, the game's root folder is added on a second line when the host has located
    /// it.
    /// </summary>
    private void RefreshKingsSetupGame(System.Windows.Forms.Label line, InstalledGame game, string name)
    {
        bool found = KingsSetupGameFound(game);
        string root = _preview ? null : _host.Located(game)?.Root;
        Say(line,
            found
                ? ScreenText.F($"{name} — found.") + (root != null ? "\n" + root : string.Empty)
                : ScreenText.F($"{name} — not found yet."),
            found ? Good : Bad);
    }

    /// <summary>
    /// The first blocker that applies decides the text, and every blocker disables the button.
    /// Running builds come first, then banner generation, Bannerlord starting, an active battle, a
    /// running Bannerlord, the ShōgunsBlade and Sengoku builds, the games and the module. The
    /// button is enabled only past all of them, reading Refresh when banners are ready or stale.
    /// </summary>
    private (string, bool) KingsSetupBannerAction(bool bannerlordRunning)
    {
        if (!_preview && _host.BuildingLateCultures)
            return (ScreenText.L("Waiting for late culture packs…"), false);
        if (!_preview && _host.BuildingCultureFlavour)
            return (ScreenText.L("Preparing Culture Pack Flavour…"), false);
        if (!_preview && _host.PreparingRbmCulturePacks)
            return (ScreenText.L("Waiting for RBM culture packs…"), false);
        if (!_preview && _host.PreparingVlandianLances)
            return (ScreenText.L("Waiting for tournament lances…"), false);
        if (!_preview && _host.BuildingRoyalWeapons)
            return (ScreenText.L("Waiting for royal weapons…"), false);
        if (KingsSetupGeneratingBanners)
            return (ScreenText.L("Generating realm banners…"), false);
        if (!_preview && _host.Starting(InstalledGame.Bannerlord))
            return (ScreenText.L("Waiting for Bannerlord to start…"), false);
        if (!_preview && _host.BattleOperationActive)
            return (ScreenText.L("Finish the current battle first"), false);
        if (bannerlordRunning)
            return (ScreenText.L("Close Bannerlord first"), false);
        if (!_preview && _host.BuildingShogunsBlade)
            return (ScreenText.L("Waiting for ShōgunsBlade…"), false);
        if (!_preview && _host.BuildingShogunateEdition)
            return (ScreenText.F($"Waiting for {SengokuPacksName}…"), false);
        if (!KingsSetupGameFound(InstalledGame.Ck3) || !KingsSetupGameFound(InstalledGame.Bannerlord))
            return (ScreenText.L("Find both games to generate banners"), false);
        if (!KingsSetupModuleInstalled)
            return (ScreenText.L("Install JalleDex's module first"), false);
        return (KingsSetupBannersReady || KingsSetupBannersStale
            ? ScreenText.L("Refresh realm banners")
            : ScreenText.L("Generate realm banners"), true);
    }

    /// <summary>
    /// Nothing happens on the Shōguns book, outside the prologue, while _motion is not at its
    /// default, or while a fresh snapshot says setup cannot continue. In preview the completed flag
    /// is set but not saved.
    /// </summary>
    private void CompleteKingsPrologue()
    {
        if (_shogunsBook || !_prologue || _motion != default || !KingsSetupCanContinue(KingsSetupNow()))
            return;

        _settings.JalleDexSetupCompleted = true;
        if (!_preview)
            _settings.Save();
        ShowTab(0, true, true);
    }

    /// <summary>
    /// For chapters 0 to 3, the control and each of its parents are compared with that chapter's
    /// page. The first chapter whose page contains the control is returned, or null if none does.
    /// </summary>
    private int? PrologueChapterHolding(Control control)
    {
        for (int chapter = 0; chapter < 4; chapter++)
        {
            Control page = _pages[PrologueChapterPage(_shogunsBook, chapter)];
            for (Control current = control; current is not null; current = current.Parent)
            {
                if (current == page)
                    return chapter;
            }
        }
        return null;
    }
}
