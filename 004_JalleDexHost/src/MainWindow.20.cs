/*
 * Refreshes the Shogun's Blade parts of the main window: the prologue chapters and the rebuild
 * controls on OPTIONS. RefreshShogunsBlade is the entry point; it reads the current standing, may
 * switch the blade on once it is built, then hands off to RefreshPrologue or RefreshRebuild and
 * updates the Dreams of Legends and Shogunate lines. Both refresh paths label their build buttons
 * through BuildButton, which disables a button while any other host job is running. Say and Show
 * set labels and visibility only when something changes. The flags _shogunsBook, _prologue,
 * _prologueStays and _preview decide which controls are touched.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;
using Timer = System.Windows.Forms.Timer;

namespace JalleDex.Host;

sealed partial class MainWindow
{
    /// <summary>
    /// Takes the first case that applies: CK3 missing, loaded with a version, loaded without one,
    /// installed but not loaded, then not installed. The launcher control is shown only while the
    /// standing waits for a playset.
    /// </summary>
    private static void SayShogunate(ShogunateView view, ShogunateStanding shogunate)
    {
        Show(view.Launcher, shogunate.WaitsForAPlayset);
        var line = view.Line;
        if (!shogunate.Ck3Found)
        {
            Say(line, ScreenText.L("Shogunate — Crusader Kings III not found."), Faded);
            return;
        }

        // A null Loaded and an empty version both give null or empty here, so a loaded mod with an
        // empty version falls through to the plain "in CK3's playset" line below.
        var listed = shogunate.Loaded?.Version;
        if (listed is { Length: > 0 })
        {
            Say(line, ScreenText.F($"Shogunate — in CK3's playset: {listed}."), Good);
            return;
        }

        if (shogunate.Loaded is not null)
        {
            Say(
                line,
                ScreenText.L("Shogunate — in CK3's playset."),
                Good);
            return;
        }

        if (shogunate.Installed is not null)
        {
            Say(
                line,
                ScreenText.L(
                    "Shogunate — installed, not in CK3's playset. Add it to a playset in CK3's launcher, then press Play."),
                Waiting);
            return;
        }

        Say(line, ScreenText.L("Shogunate — not installed. An optional CK3 mod of Japan."), Faded);
    }

    /// <summary>
    /// A null checkedVersion means there is nothing to compare against, so any installed version is
    /// shown as Good. For example, installed "1.2" against checked "1.1" is shown in the Waiting
    /// colour.
    /// </summary>
    private static void SayDreamsOfLegends(Label line, ShokuhoInstall? dreams, string? checkedVersion)
    {
        if (dreams is null)
        {
            Say(line, ScreenText.L("Dreams of Legends — not installed. Optional: the Sengoku culture packs take its armour."), Faded);
            return;
        }

        if (checkedVersion is not null && dreams.Version != checkedVersion)
            Say(line, ScreenText.F($"Dreams of Legends — {dreams.Version} is installed; JalleDex checked {checkedVersion}."), Waiting);
        else
            Say(line, ScreenText.F($"Dreams of Legends — installed: {dreams.Version}."), Good);
    }

    private void ShowRebuild()
    {
        // The JalleDex setup link and the Shogun's rebuild controls are never visible together.
        if (_kingsSetupReopen is not null)
            _kingsSetupReopen.Visible = !_shogunsBook;
        // The setup link above is toggled even when the rebuild button does not exist.
        if (_rebuildShogunsBlade is null)
            return;
        _rebuildShogunsBlade.Visible = _shogunsBook;
        if (_shogunsSetupReopen is not null)
            _shogunsSetupReopen.Visible = _shogunsBook;
        // An empty rebuild line stays hidden even inside the Shogun's book.
        _rebuildLine.Visible = _shogunsBook && _rebuildLine.Text.Length > 0;
        _rebuildBar.Visible = _shogunsBook && BuildingShogunsBlade;
    }

    /// <summary>
    /// Chapter III decides whether Continue is shown; chapter 0 shows the Shokuho source and the
    /// build button. Each block runs only when its chapter is open, and the chapter 0 block returns
    /// early while a build is running.
    /// </summary>
    private void RefreshPrologue(
        TrayHost.ShogunsBladeStanding standing, bool bannerlordRunning)
    {
        var building = BuildingShogunsBlade;
        if (OnPrologueChapter(3))
        {
            RefreshShogun2Speeches();
            var culturePacksChosen = _settings.ShogunateEditionChosen;
            var battleStandingShown = culturePacksChosen && !_preview;
            // In preview, or when no culture packs are chosen, the edition counts as Missing
            // without asking the host.
            var built = battleStandingShown ? _host.ShogunateEditionBuiltShown() : ShogunateEditionBuilt.Missing;
            // A Shogun's Blade build always counts as busy. The culture pack build and shader
            // preparation count only when culture packs are chosen, and shader work counts only
            // outside preview.
            var busy = building || (culturePacksChosen && (BuildingShogunateEdition || (!_preview && _host.PreparingShaders)));

            var continueShown = ShogunsBladePrologue.ContinueShown(
                standing.Built,
                culturePacksChosen,
                built,
                culturePacksChosen && ShadersPrepared,
                busy);
            Show(_shogunsContinue, continueShown);
            var sayReady = (culturePacksChosen
                ? ScreenText.F($"{ShogunsBladeName} and its Sengoku culture packs are ready.")
                : ScreenText.F($"{ShogunsBladeName} is ready.")) + (KingsSetupBannersReady
                ? ScreenText.L(" Realm banners are ready; optional mods can be added later.")
                : ScreenText.L(" Realm banners and optional mods can be prepared later."));
            // If Continue is hidden, the message is picked in this order: busy, stale build, build
            // not current, and otherwise the culture packs or their shaders still pending.
            Say(
                _shogunsReady,
                continueShown
                    ? sayReady
                    : busy
                        ? ScreenText.L(
                            "Continue shows once what is being built or prepared is done.")
                        : standing.Built == ShogunsBladeBuilt.Stale
                            ? ScreenText.F(
                                $"Rebuild {ShogunsBladeName} in chapter I to continue: it is out of date.")
                            : standing.Built != ShogunsBladeBuilt.Current
                                ? ScreenText.F($"Build {ShogunsBladeName} in chapter I to continue.")
                                : ScreenText.L("Prepare the Sengoku culture packs and their shaders in chapter III to continue."),
                continueShown ? Good : Waiting);
        }

        if (!OnPrologueChapter(0))
            return;

        // These branches follow the same order as the status line further down: Bannerlord, then
        // Shokuho presence, then version match.
        if (!standing.BannerlordFound)
        {
            Say(_shokuhoLine, ScreenText.F($"Bannerlord — not found. {ShogunsBladeName} is made in its Modules folder."), Bad);
            Say(_shokuhoNote, ScreenText.L("Choose its folder on OPTIONS, in JalleDex's book."), Faded);
        }
        else if (standing.Shokuho is null)
        {
            Say(_shokuhoLine, ScreenText.F($"Shokuho — not installed. {ShogunsBladeName} is forged from it."), Bad);
            Say(_shokuhoNote, ScreenText.L("Subscribe on the Workshop and wait for Steam's download."), Faded);
        }
        else if (!standing.ShokuhoMatches)
        {
            Say(_shokuhoLine, ScreenText.F($"Shokuho — {standing.Shokuho.Version} is installed; {ShogunsBladeName} is forged from {standing.MadeFrom}."), Bad);
            Say(_shokuhoNote, ScreenText.L("A JalleDex update is needed for this Shokuho version."), Faded);
        }
        else
        {
            Say(_shokuhoLine, ScreenText.F($"Shokuho — installed: {standing.Shokuho.Version}, the version {ShogunsBladeName} is forged from."), Good);
            Say(
                _shokuhoNote,
                (standing.Shokuho.FromWorkshop
                    ? ScreenText.L("From the Steam Workshop.")
                    : ScreenText.L("From Bannerlord's Modules folder.")) + ScreenText.L(" Used as a build source only."),
                Faded);
        }

        var ready = standing.BannerlordFound && standing.ShokuhoMatches;
        Show(_shogunsBar, building);
        // While building, the progress bar replaces the status and note, and the button is locked
        // with a "Building…" label.
        if (building)
        {
            Say(_shogunsLine, ShogunsBladeBuildStatus, Waiting);
            // Preview shows the progress from _previewBuilding, or 0 when it is null, instead of
            // the host's progress.
            _shogunsBar.Set(_preview ? _previewBuilding ?? 0 : _host.ShogunsBladeProgress);
            Show(_shogunsNote, false);
            _buildShogunsBlade.Text = ScreenText.F($"Building {ShogunsBladeName}…");
            _buildShogunsBlade.Enabled = false;
            return;
        }

        var rebuild = standing.Built == ShogunsBladeBuilt.Stale;
        var idle = ScreenText.F(
            $"Japanese troops, {standing.BattleMaps:N0} battle maps, {standing.Castles:N0} castles, duels and arenas from Shokuho.");
        // A failed build outranks every other status. A standing that is neither Stale nor Current
        // falls back to the neutral summary in the Ink colour.
        if (ShogunsBladeBuildFailed)
            Say(_shogunsLine, ShogunsBladeBuildStatus, Bad);
        else if (!standing.BannerlordFound)
            Say(_shogunsLine, ScreenText.L("Waiting for Bannerlord."), Faded);
        else if (standing.Shokuho is null)
            Say(_shogunsLine, ScreenText.L("Waiting for Shokuho."), Faded);
        else if (!standing.ShokuhoMatches)
            Say(_shogunsLine, ScreenText.L("Waiting for a JalleDex update."), Faded);
        else if (rebuild)
            Say(_shogunsLine, ScreenText.F($"Rebuild {ShogunsBladeName} from Shokuho to continue."), Waiting);
        else if (standing.Built == ShogunsBladeBuilt.Current)
            Say(_shogunsLine, ScreenText.F($"{ShogunsBladeName} — built from Shokuho {standing.MadeFrom}: Japanese troops, {standing.BattleMaps:N0} battle maps, {standing.Castles:N0} castles, duels and arenas."), Good);
        else
            Say(_shogunsLine, idle, Ink);
        // The size and time note appears only when a build could actually start.
        Show(_shogunsNote, ready);
        if (ready)
            _shogunsNote.Text = ScreenText.L("About 3.1 GB; roughly two minutes to build.");
        // The label says "Build" only when the blade is Missing; a Stale or Current blade gets
        // "Rebuild".
        var (label, enabled) = BuildButton(
            ScreenText.F($"{(standing.Built == ShogunsBladeBuilt.Missing ? ScreenText.A("Build") : ScreenText.A("Rebuild"))} {ShogunsBladeName} from Shokuho"),
            ready,
            bannerlordRunning);
        _buildShogunsBlade.Text = label;
        _buildShogunsBlade.Enabled = enabled;
    }

    /// <summary>
    /// This is the OPTIONS version of the chapter 0 logic. Both paths end in ShowRebuild, so the
    /// line's visibility follows the text just set. When nothing is wrong, the last build status is
    /// shown as Good.
    /// </summary>
    private void RefreshRebuild(TrayHost.ShogunsBladeStanding standing, bool bannerlordRunning)
    {
        if (BuildingShogunsBlade)
        {
            Say(_rebuildLine, ShogunsBladeBuildStatus, Waiting);
            _rebuildBar.Set(_preview ? _previewBuilding ?? 0 : _host.ShogunsBladeProgress);
            _rebuildShogunsBlade.Text = ScreenText.F($"Building {ShogunsBladeName}…");
            _rebuildShogunsBlade.Enabled = false;
            ShowRebuild();
            return;
        }

        if (ShogunsBladeBuildFailed)
            Say(_rebuildLine, ShogunsBladeBuildStatus, Bad);
        else if (!standing.BannerlordFound)
            Say(_rebuildLine, ScreenText.F($"Bannerlord — not found. {ShogunsBladeName} is made in its Modules folder."), Bad);
        else if (standing.Shokuho is null)
            Say(_rebuildLine, ScreenText.F($"Shokuho — not installed. {ShogunsBladeName} is forged from it."), Bad);
        else if (!standing.ShokuhoMatches)
            Say(_rebuildLine, ScreenText.F($"Shokuho — {standing.Shokuho.Version} is installed; {ShogunsBladeName} is forged from {standing.MadeFrom}."), Bad);
        else
            Say(_rebuildLine, ShogunsBladeBuildStatus, Good);

        var (label, enabled) = BuildButton(
            ScreenText.F($"Rebuild {ShogunsBladeName} from Shokuho"),
            standing.BannerlordFound && standing.ShokuhoMatches,
            bannerlordRunning);
        _rebuildShogunsBlade.Text = label;
        _rebuildShogunsBlade.Enabled = enabled;
        ShowRebuild();
    }

    /// <summary>
    /// Preview skips every host check. Otherwise the first running host job in this order sets a
    /// waiting label and disables the button. A running Bannerlord is checked last, and ready
    /// decides the enabled state only when nothing blocks.
    /// </summary>
    private (string Label, bool Enabled) BuildButton(string idle, bool ready, bool bannerlordRunning)
    {
        if (_preview)
            return (idle, ready);
        if (_host.BuildingLateCultures)
            return (ScreenText.L("Waiting for late culture packs…"), false);
        if (_host.BuildingCultureFlavour)
            return (ScreenText.L("Preparing Culture Pack Flavour…"), false);
        if (_host.PreparingRbmCulturePacks)
            return (ScreenText.L("Waiting for RBM culture packs…"), false);
        if (_host.PreparingVlandianLances)
            return (ScreenText.L("Waiting for tournament lances…"), false);
        if (_host.BuildingRoyalWeapons)
            return (ScreenText.L("Waiting for royal weapons…"), false);
        if (_host.GeneratingRealmBanners)
            return (ScreenText.L("Waiting for realm banners…"), false);
        if (_host.BuildingShogunateEdition)
            return (ScreenText.F($"Waiting for {SengokuPacksName}…"), false);
        if (_host.PreparingShaders)
            return (ScreenText.L("Waiting for the shaders…"), false);
        if (_host.Starting(InstalledGame.Bannerlord))
            return (ScreenText.L("Waiting for Bannerlord to start…"), false);
        if (_host.BattleOperationActive)
            return (ScreenText.F($"Finish the current battle to build {ShogunsBladeName}"), false);
        if (bannerlordRunning)
            return (ScreenText.F($"Close Bannerlord to build {ShogunsBladeName}"), false);
        return (idle, ready);
    }

    /// <summary>
    /// Text is assigned only when it differs, while the colour is set on every call. An empty text
    /// hides the label.
    /// </summary>
    private static void Say(Label label, string text, Color colour)
    {
        if (label.Text != text)
            label.Text = text;
        label.ForeColor = colour;
        label.Visible = text.Length > 0;
    }

    private static void Show(Control control, bool visible)
    {
        if (control.Visible != visible)
            control.Visible = visible;
    }

    private void RefreshShogunsBlade(bool bannerlordRunning)
    {
        // Does nothing unless the Shogun's book is active and either the prologue or the OPTIONS
        // tab is showing.
        if (!_shogunsBook
            || (!_prologue && !OnTab("OPTIONS")))
            return;
        var standing = Standing();
        // The first time the prologue sees a current blade with no build running, the blade is
        // switched on. _prologueStays stops this from repeating until LeavePrologue clears it.
        if (_prologue && !_prologueStays
            && standing.Built == ShogunsBladeBuilt.Current
            && !BuildingShogunsBlade)
        {
            _prologueStays = true;
            SwitchOnShogunsBlade();
        }

        if (_prologue)
            RefreshPrologue(standing, bannerlordRunning);
        else
            RefreshRebuild(standing, bannerlordRunning);

        if (OnPrologueChapter(1))
        {
            // In preview, dreams is null, so the Dreams of Legends line reads "not installed".
            var dreams = _preview ? null : _host.ShogunateEditionNow(standing);
            SayDreamsOfLegends(_dreamsLine, dreams?.DreamsOfLegends, dreams?.DreamsOfLegendsChecked);

            RefreshSetupModRows(KingsSetupNow(), KingsSetupGame);
        }

        ShogunateStanding shogunate;
        // Preview uses _previewShogunate if it is set, and a fixed standing otherwise.
        if (!_preview)
            shogunate = _host.ShogunateNow();
        else
            shogunate = _previewShogunate ?? new ShogunateStanding(true, null, null);
        // Prologue chapter II writes to the _shogunate view and OPTIONS writes to
        // _shogunateOptions. A view that is null is left alone.
        if (OnPrologueChapter(2) && _shogunate is { } playset)
            SayShogunate(playset, shogunate);
        else if (!_prologue && _shogunateOptions is { } comparison)
            SayShogunate(comparison, shogunate);

        // The culture pack, realm banner and era refreshes run only in the prologue.
        if (!_prologue)
            return;

        RefreshShogunateEdition(standing, bannerlordRunning);
        RefreshShogunsRealmBanners(bannerlordRunning);
        RefreshEraAdditions(KingsSetupNow());
    }

    /// <summary>
    /// Settings are saved only when the flag actually changes and the window is not a preview. The
    /// row shows the flag either way.
    /// </summary>
    private void SwitchOnShogunsBlade()
    {
        if (!_settings.ShogunsBladeEnabled)
        {
            _settings.ShogunsBladeEnabled = true;
            if (!_preview)
                _settings.Save();
        }

        _shogunsRow?.Reflect(_settings.ShogunsBladeEnabled);
    }

    /// <summary>
    /// Ignored while a tab motion is in progress. It clears _prologueStays, so a later prologue can
    /// switch the blade on again, before turning the blade on and showing tab 0.
    /// </summary>
    private void LeavePrologue()
    {
        if (_motion != Motion.Still)
            return;
        _prologueStays = false;
        SwitchOnShogunsBlade();
        ShowTab(0, true, true);
    }
}
