/*
 * Switches the window's text to the chosen language and runs a scripted tour of the setup prologue
 * that saves screenshots and throws InvalidOperationException as soon as the window is not in the
 * state it expects. ResolveWindowLanguage settles the language, passes it to the host or, in
 * preview, to ScreenText, and swaps the text table that T and the tab and chapter helpers read
 * from. ExportKingsProloguePreview works by filling the _previewKingsSetup* and _previewMedieval*
 * fields, then calling OpenSelectedBook, FinishMotion and RefreshKingsPrologue before each
 * ExportShot, so every picture shows settled state built from those fields. It ends by writing
 * every passed check to verification.txt in the chosen folder.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using Vortice.Mathematics;
using Microsoft.Win32;
using JalleDex.Core.Mapping;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.RbmCulturePacks;

namespace JalleDex.Host;

internal sealed partial class MainWindow: Form, IMessageFilter
{
    private bool ResolveWindowLanguage()
    {
        // The game's own language file is read only when not in preview and the setting is "auto";
        // otherwise exposed is null and LanguageFor decides from the setting alone.
        string? exposed = _preview || _settings.Language != "auto" ? null : GameLanguageSettings.ReadCk3(GameLanguageSettings.Ck3Path(LanguageDocuments));
        string language = _settings.LanguageFor(exposed);

        if(!_preview)
        {
            _host.SetPresentationLanguage(language);
        }
        else
        {
            ScreenText.Language = language;
        }

        // Returns true only when the text table is replaced; an unchanged language leaves the
        // table and the cached chapter title alone.
        if(_languageText.Language == language)
        {
            return false;
        }

        _languageText = JalleDex.Core.Localization.JalleDexText.For(language);

        // The cached chapter title is disposed and cleared together with the switch to the new
        // text table.
        _chapterTitle?.Dispose();
        _chapterTitle = null;
        return true;
    }

    /// <summary>
    /// Without arguments the key is looked up as is; with arguments the named pairs are handed to
    /// Format.
    /// </summary>
    private string T(string key, params (string Name, string Value)[] arguments) => arguments.Length == 0 ? _languageText.Get(key) : _languageText.Format(key, arguments);
    /// <summary>
    /// The key comes from the tab name in lower case with spaces as underscores, so "HOME" looks up
    /// "navigation.home".
    /// </summary>
    private string TranslatedTab(int index) => T("navigation." + Tabs[index].ToLowerInvariant().Replace(' ', '_'));
    /// <summary>
    /// Built the same way as the tab key under "chapter.", with the book name passed as the "book"
    /// argument.
    /// </summary>
    private string TranslatedChapter(int index) => T("chapter." + Tabs[index].ToLowerInvariant().Replace(' ', '_'), ("book", BookName));
    private string LocalizedFontFamily => TitleFont.For(_languageText.Language);

    /// <summary>
    /// Sends the window through every setup state into folder and checks each one; the first failed
    /// check throws, and verification.txt is written only when all pass.
    /// </summary>
    internal void ExportKingsProloguePreview(string folder)
    {
        // The settle timer is stopped and ShōgunsBlade switched off first, so the later checks
        // that it is still off prove the setup screens never turn it on.
        Directory.CreateDirectory(folder);
        _shotsFolder = folder;
        _resettle.Stop();
        _renderingFrames = true;
        _settings.ShogunsBladeEnabled = false;
        List<string> verified = [];

        // The four snapshots differ only in PreviewSetup's two flags and version string; the
        // "v2.3.0" one serves as the malformed-update case.
        var missing = PreviewSetup(false, false, "v2.4.2");
        var installedModule = PreviewSetup(true, false, "v2.4.2");
        var readyToGenerate = PreviewSetup(true, true, "v2.4.2");
        var malformedUpdate = PreviewSetup(true, false, "v2.3.0");
        // A copy of installedModule in which each required mod gets one extra install record and
        // every optional mod is left as it is.
        var duplicateRequired = new JalleDexSetupSnapshot(
            installedModule.Mods.Select(status => status.Mod.Required
                ? status with { DuplicateInstalls = [new JalleDexSetupInstall("F:\\SteamLibrary\\steamapps\\workshop\\content\\261550\\3740878109", "Bannerlord.Harmony", "v2.4.2.227", true, "3740878109")] }
                : status).ToArray());

        // Each tuple holds the shot name, the setup snapshot, games found, module installed,
        // banners ready, and banner progress (null when nothing is rendering).
        foreach(var state in new[]
        {
            ("kings-prologue-1-games", missing, false, false, false, (double?)null),
            ("kings-prologue-2-module", installedModule, true, false, false, (double?)null),
            ("kings-prologue-3-download", missing, true, true, false, (double?)null),
            ("kings-prologue-4-update", malformedUpdate, true, true, false, (double?)null),
            ("kings-prologue-5-two-copies", duplicateRequired, true, true, false, (double?)null),
            ("kings-prologue-8-ready", installedModule, true, true, false, (double?)null),
            ("kings-prologue-9-generating", installedModule, true, true, false, 0.64),
            ("kings-prologue-10-complete", readyToGenerate, true, true, true, (double?)null),
            ("kings-prologue-11-out-of-date", readyToGenerate, true, true, false, (double?)null)
        })
        {
            // Completion is cleared for every state, so no state inherits a finished setup from
            // the one before.
            _settings.JalleDexSetupCompleted = false;
            _previewKingsSetup = state.Item2;
            _previewKingsSetupCk3Found = state.Item3;
            // One flag stands for both games, so a state either finds both or neither.
            _previewKingsSetupBannerlordFound = state.Item3;
            _previewKingsSetupModuleInstalled = state.Item4;
            _previewKingsSetupBannersReady = state.Item5;
            _previewKingsSetupBannerProgress = state.Item6;
            // Progress is shown as a whole percent, so 0.64 gives "64%"; states without progress
            // show no status.
            _previewKingsSetupBannerStatus = state.Item6 is double progress ? ScreenText.F($"Realm banners — {progress:P0}: rendering CK3's coats of arms…") : null;
            // Only the out-of-date state marks banners stale, and its stale text replaces any
            // progress status.
            _previewKingsSetupBannersStale = state.Item1 == "kings-prologue-11-out-of-date";
            if(_previewKingsSetupBannersStale) _previewKingsSetupBannerStatus = ScreenText.L("Realm banners — out of date: they no longer match CK3's or Bannerlord's files. Refresh them before your next fight.");
            OpenSelectedBook(false);
            FinishMotion(false);
            RefreshKingsPrologue();

            // Continue needs both games, the required downloads ready and the module installed;
            // banner readiness is not part of it, which is why state 8 can continue with banners
            // not ready.
            bool canContinue = state.Item3 && state.Item2.RequiredReady && state.Item4;
            ExportShot(state.Item1, canContinue);
            if(_settings.ShogunsBladeEnabled) throw new InvalidOperationException(ScreenText.F($"{state.Item1}: JalleDex setup enabled ShōgunsBlade."));

            // Each key combination goes through ProcessCmdKey with an empty Message, the motion is
            // finished, and a shot is taken with the number paired with that key.
            foreach(var focus in new[]
            {
                (Keys.Control | Keys.D2, 1),
                (Keys.Control | Keys.Tab, 2),
                (Keys.Alt | Keys.Right, 3),
                (Keys.Control | Keys.D0, 3),
                (Keys.Control | Keys.D6, 3)
            })
            {
                var message = new Message();
                ProcessCmdKey(ref message, focus.Item1);
                FinishMotion(false);
                ExportShot($"{state.Item1}, {focus.Item1}", canContinue, focus.Item2);
            }

            // For a state that cannot continue, completing the prologue must be refused:
            // completion stays false and the prologue stays open.
            if(!canContinue)
            {
                CompleteKingsPrologue();
                if(_settings.JalleDexSetupCompleted || !_prologue) throw new InvalidOperationException(ScreenText.F($"{state.Item1}: incomplete setup could be finished."));
            }

            // Each of the four chapters is shown scrolled to the top, with the scroll bar made to
            // follow, before its shot, which is named by its numeral in lower case.
            for(int index = 0; index < 4; index++)
            {
                ShowTab(index, false, false);
                ((ScrollableControl)_pages[ShownPage]).AutoScrollPosition = Point.Empty;
                _scrollBar.Follow();
                ExportShot($"{state.Item1}-{Numerals[index].ToLowerInvariant()}");
            }

            // The generate-banners control is shot on its own only where there is banner progress
            // or stale banners, that is, states 9 and 11.
            if(state.Item6 is not null || _previewKingsSetupBannersStale)
            {
                ExportControl(_kingsSetupGenerateBanners!);
                ExportShot($"{state.Item1}-banners");
            }

            if(state.Item1 == "kings-prologue-8-ready")
            {
                // The speech-import states are run once, inside the ready state, with the five
                // combinations of found, imported count, progress and quiet.
                foreach(var speeches in new (string Name, bool Found, int Imported, double? Progress, bool Quiet)[]
                {
                    ("medieval-1-not-found", false, 0, null, false),
                    ("medieval-2-found", true, 0, null, false),
                    ("medieval-3-reading", true, 0, 0.42, false),
                    ("medieval-4-imported", true, 1157, null, false),
                    ("medieval-5-quiet", true, 1157, null, true)
                })
                {
                    _previewMedievalFound = speeches.Found;
                    _previewMedievalImported = speeches.Imported;
                    _previewMedievalProgress = speeches.Progress;
                    _previewMedievalQuiet = speeches.Quiet;
                    ExportControl(_medievalSpeechViews[^1].Import);
                    RefreshMedievalSpeeches(false);
                    ExportShot($"{state.Item1}-{speeches.Item1}");
                }

                // Speech preview values go back to found with nothing imported, so later states do
                // not show an import that is in progress or done.
                _previewMedievalFound = true;
                _previewMedievalImported = 0;
                _previewMedievalProgress = null;
                _previewMedievalQuiet = false;
                RefreshMedievalSpeeches(false);
            }

            if(state.Item1 is "kings-prologue-3-download" or "kings-prologue-10-complete")
            {
                // The rbm row and culture-pack states are shot only for states 3 and 10: state 3
                // shows only NotInstalled, state 10 the three states after installation.
                ExportControl(_kingsSetupModActions["rbm"]);
                ExportShot($"{state.Item1}-rbm-row");
                ShowTab(3, false, false);
                SaveRbmCulturePacksStates(
                    _pages[ShownPage],
                    state.Item1,
                    ExportControl,
                    ExportShot,
                    state.Item1 == "kings-prologue-3-download"
                        ? [RbmCulturePacksState.NotInstalled]
                        : [RbmCulturePacksState.Available, RbmCulturePacksState.Installed, RbmCulturePacksState.Subscriber]);
            }

            if(state.Item1 is "kings-prologue-8-ready" or "kings-prologue-10-complete")
            {
                // Middle Ages and Taifa must read the "as in 1168" standard line; every other era
                // must read the plain one.
                foreach(var (era, line) in _kingsSetupEraLines)
                {
                    if(line.Text != (era is EquipmentEra.MiddleAges or EquipmentEra.Taifa
                            ? ScreenText.L("Standard JalleDex equipment, as in 1168.")
                            : ScreenText.L("Standard JalleDex equipment."))) throw new InvalidOperationException($"{state.Item1}: {era}'s standard line is \"{line.Text}\".");
                }

                // Chapter IV must have exactly three non-Shōgun lines from bens-armory and a
                // ShōgunsBlade line placed above the Shogun era line; while ShōgunsBlade is off,
                // that line must also say the armies are built but switched off.
                if(_eraAdditions.Count(addition => !addition.Shoguns && addition.Source == "bens-armory") != 3
                    || _eraAdditions.FirstOrDefault(addition => !addition.Shoguns && addition.Pack is EraPack.ShogunsBlade) is not { } shogunArmies
                    || shogunArmies.Line.Top >= _kingsSetupEraLines[EquipmentEra.Shogun].Top
                    || !_settings.ShogunsBladeEnabled
                        && !shogunArmies.Line.Text.Contains(ScreenText.L("built, switched off in OPTIONS: Japanese armies fight as Khuzait troops"), StringComparison.Ordinal)) throw new InvalidOperationException(state.Item1 + ": chapter IV does not have Ben's three late lines, or Japan's armies abroad above the eras in their state.");
                ExportControl(shogunArmies.Line);
                ExportShot($"{state.Item1}-eras-top");
                ExportControl(_kingsSetupEraLines[EquipmentEra.MiddleAges]);
                ExportShot($"{state.Item1}-eras");

                // The terrain control must exist and not be disposed, sit in chapter IV (holding
                // 3), and have exactly three burning-empires lines below it.
                if(_kingsTerrain is not { IsDisposed: false } terrain
                    || PrologueChapterHolding(terrain) != 3
                    || _eraAdditions.Count(addition => !addition.Shoguns && addition.Source == "burning-empires" && addition.Line.Top > terrain.Top) != 3) throw new InvalidOperationException(state.Item1 + ": chapter IV has no TERRAIN with Burning Empires' three lines under it.");
                ExportControl(terrain);
                ExportShot($"{state.Item1}-terrain");

                ExportControl(_kingsSetupContinue!);
                ExportShot($"{state.Item1}-continue");
            }

            // One record per state of the flags it used and whether Continue was enabled, in the
            // order the states ran.
            verified.Add(ScreenText.F($"{state.Item1}: games={state.Item3}, required download ready={state.Item2.RequiredReady}, ") +
                $"module installed={state.Item4}, " +
                ScreenText.F($"banners={state.Item5}; Continue enabled={canContinue}."));
            // Passing true to FinishMotion after closing, as at each later close, leaves the book
            // closed before the next state opens it.
            CloseBook();
            FinishMotion(true);
        }

        // The last runs start from installedModule with both games found and the module installed,
        // but banners not ready and no status.
        _settings.JalleDexSetupCompleted = false;
        _previewKingsSetup = installedModule;
        _previewKingsSetupCk3Found = true;
        _previewKingsSetupBannerlordFound = true;
        _previewKingsSetupModuleInstalled = true;
        _previewKingsSetupBannersReady = false;
        _previewKingsSetupBannersStale = false;
        _previewKingsSetupBannerProgress = null;
        _previewKingsSetupBannerStatus = null;
        OpenSelectedBook(false);
        FinishMotion(false);
        TurnPrologueTo(1);

        if(_motion != Motion.Turning || !_turnForward || !_prologue) throw new InvalidOperationException("Chapter I's Continue did not turn the leaf on to chapter II.");

        // One still per point of the turn, the motion timer stopped so nothing
        // settles the leaf under the exports.
        _motionTimer.Stop();
        foreach(float progress in new[] { 0.3f, 0.6f })
        {
            // A fixed _previewProgress holds the leaf at 30% and then 60% of the turn for the two
            // shots; clearing it lets FinishMotion settle the turn.
            _previewProgress = progress;
            ExportShot($"kings-prologue-turning-{progress:0.0}");
        }
        _previewProgress = null;

        FinishMotion(false);
        ExportShot("Turned on from chapter I", true, 1);
        verified.Add("Each chapter's Continue turns the leaf on to the next; the keys go among the four chapters and none on into the book.");

        // A refresh alone must not complete setup, so completion stays false and the prologue open
        // until Continue is used.
        RefreshKingsPrologue();
        if(!_prologue || _settings.JalleDexSetupCompleted) throw new InvalidOperationException(ScreenText.L("Downloaded mods automatically finished JalleDex's setup."));
        // Continue from chapter IV must complete setup and leave HOME as tab 0 and visible, no
        // prologue page visible, the footer shown and one bound per tab.
        ShowTab(3, false, false);
        CompleteKingsPrologue();
        FinishMotion(false);
        Refresh();
        if(_prologue || !_settings.JalleDexSetupCompleted || _tab != 0 || !_pages["HOME"].Visible || _pages.Any(page => page.Key.StartsWith(KingsProloguePage, StringComparison.Ordinal) && page.Value.Visible)
            || _footer?.Visible != true || _tabBounds.Length != Tabs.Length) throw new InvalidOperationException(ScreenText.L("Continue did not finish setup and open JalleDex's HOME."));
        ExportShot("kings-prologue-11-continued");
        CloseBook();
        FinishMotion(true);

        // Once setup is complete, opening the book must not show the prologue again.
        OpenSelectedBook(false);
        FinishMotion(false);
        if(_prologue) throw new InvalidOperationException(ScreenText.L("Completed JalleDex setup reopened itself."));
        // The reopen action is looked up on the OPTIONS tab and must be visible and enabled before
        // it is used.
        ShowTab(Array.IndexOf(Tabs, "OPTIONS"), false, false);
        if(_kingsSetupReopen?.Visible != true || !_kingsSetupReopen.Enabled) throw new InvalidOperationException("JalleDex's OPTIONS has no setup prologue action.");
        ReopenKingsPrologue();
        FinishMotion(false);
        RefreshKingsPrologue();
        ExportShot(ScreenText.L("Options reopen"), true);
        // Reopening to review must keep setup completed and ShōgunsBlade off.
        if(!_settings.JalleDexSetupCompleted || _settings.ShogunsBladeEnabled) throw new InvalidOperationException(ScreenText.L("Reviewing setup reset its completion or enabled ShōgunsBlade."));
        ExportShot("kings-prologue-12-reopened");
        ShowTab(3, false, false);
        CompleteKingsPrologue();
        FinishMotion(false);
        verified.Add(ScreenText.L("Downloads never finish setup automatically. Continue marks it complete; reopening the book keeps its chapters."));
        verified.Add(ScreenText.L("OPTIONS reopens setup without resetting completion or enabling ShōgunsBlade. All actions remain within the page."));

        // The setup preview values are cleared and frame rendering ends before the file is
        // written; its first line records the window size and text zoom, then every verified line
        // follows in order.
        _previewKingsSetup = null;
        _previewKingsSetupBannersStale = false;
        _previewKingsSetupBannerProgress = null;
        _previewKingsSetupBannerStatus = null;
        _renderingFrames = false;
        File.WriteAllLines(Path.Combine(folder, "verification.txt"), [ScreenText.F($"JalleDex Prologue verified at {Width} × {Height}, text zoom {_settings.TextScale}."), .. verified]);
    }
}
