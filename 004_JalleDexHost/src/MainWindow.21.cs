/*
 * Drives the main window through a scripted walk of ShōgunsBlade's Prologue, saving PNG frames and
 * throwing InvalidOperationException at the first state that does not match. Each state is staged
 * by assigning the _preview fields and settings, then the window is settled with FinishMotion and
 * Refresh before Frame or FrameEnd captures it. The walk runs in a fixed order: the two covers,
 * every unbuilt standing, the built landing, the Shogunate Edition picked and then unpicked,
 * leaving the Prologue, the OPTIONS rebuild, reopening, and finally the book opened again as
 * unbuilt. Sentences gathered in results are written to verification.txt at the end, under a
 * header built from the shipped stamp.
 */
using JalleDex.Core.Ck3;
using JalleDex.Core.Editor;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.RbmCulturePacks;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>Writes every screen of the Prologue to PNG files, asserting on the way, and writes the verification to verification.txt there.</summary>
    internal void ExportProloguePreview(string folder)
    {
        // The cover PNGs and the final verification.txt are written straight into this folder, so
        // it must exist first; CreateDirectory does nothing if it already does.
        Directory.CreateDirectory(folder);
        _shotsFolder = folder;
        // From here on, resettling happens only through the explicit Resettle(true) calls made
        // after the edition setting changes.
        _resettle.Stop();
        _renderingFrames = true;
        // The stamp's MadeFrom, BattleMaps and Castles feed both the expected built line and the
        // verification header, so those checks compare against the shipped inputs rather than
        // fixed numbers.
        var shipped = ShogunsBladeBuildInputs.Shipped(AppContext.BaseDirectory, string.Empty, string.Empty);
        var stamp = ShogunsBladeInstall.Stamp(shipped);
        var made = stamp.MadeFrom;
        // ShokuhoInstall is a record, so the changed-version case below copies it with only
        // Version replaced.
        var shokuho = new ShokuhoInstall(string.Empty, made, true);
        var results = new List<string>();
        // _previewShogunateCover forces which cover RenderCover draws: false gives the plain cover
        // and true the Shogunate Edition's.
        foreach (var (name, shogunateCover) in new[] { ("shoguns-cover", false), ("shoguns-cover-shogunate-edition", true) })
        {
            _previewShogunateCover = shogunateCover;
            using (var image = RenderCover(true))
                image.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        // With the override cleared, current is the cover as the settings choose it, and picked
        // forces the edition.
        _previewShogunateCover = null;
        using (var current = RenderCover(true))
        {
            _previewShogunateCover = true;
            using var picked = RenderCover(true);
            _previewShogunateCover = null;
            // Changed's result is read as a fraction (it is formatted with P0), so a value under
            // 0.05, fewer than 5% of that 220 by 26 area differing, counts as the edition line
            // missing.
            var theirLine = Changed(current, picked, new RectangleF(250, 462, 220, 26));
            if (theirLine < 0.05)
                throw new InvalidOperationException(
                    $"The Shogunate Edition's cover has no SHOGUNATE EDITION line: {theirLine:P0} of it differs.");
            results.Add($"The Shogunate Edition's cover differs from ShōgunsBlade's across {theirLine:P0} of its SHOGUNATE EDITION line.");
        }
        // Each case pairs a standing with an optional build progress and optional failure text:
        // 0.64 shows a build under way, no-shokuho passes a null install, and shokuho-changed
        // passes a copy with another Version.
        foreach (var (name, standing, building, failure) in new (string Name, TrayHost.ShogunsBladeStanding Standing, double? Building, string Failure)[]
        {
            ("prologue-1-ready", Standing(true, ShogunsBladeBuilt.No, shokuho), null, null),
            ("prologue-2-building", Standing(true, ShogunsBladeBuilt.No, shokuho), 0.64, null),
            ("prologue-3-no-shokuho", Standing(true, ShogunsBladeBuilt.No, null), null, null),
            ("prologue-4-shokuho-changed", Standing(true, ShogunsBladeBuilt.No, shokuho with { Version = "v1.0.0.11" }), null, null),
            ("prologue-5-outdated", Standing(true, ShogunsBladeBuilt.Outdated, shokuho), null, null),
            ("prologue-6-failed", Standing(true, ShogunsBladeBuilt.No, shokuho), null, ScreenText.F($"{ShogunsBladeName} was not made: There is not enough space on the disk.")),
            ("prologue-6-archery-range-changed", Standing(true, ShogunsBladeBuilt.No, shokuho), null, ScreenText.F($"{ShogunsBladeName} was not made: Bannerlord's archery range ({Path.Combine("Modules", "SandBox", "Prefabs", "sp_editor_spawnpoints.xml")}) is not the one JalleDex checked. Have Steam verify Bannerlord's files.")),
            ("prologue-7-no-bannerlord", Standing(false, ShogunsBladeBuilt.No, null), null, null)
        })
        {
            _previewStanding = standing;
            _previewBuilding = building;
            _previewFailure = failure;
            // Troops are switched off before opening, so the check after the frame catches opening
            // the unbuilt book switching them on.
            _settings.ShogunsBladeEnabled = false;
            OpenSelectedBook(_shogunsBook);
            FinishMotion();
            Frame(name);
            if (_settings.ShogunsBladeEnabled)
                throw new InvalidOperationException(ScreenText.F($"{name}: opening the unbuilt book switched its troops on."));
            // Green (Good) is the built colour, so no unbuilt case may show it.
            if (_shogunsLine.ForeColor == Good)
                throw new InvalidOperationException(name + ": ShōgunsBlade's line is green and it is not built.");
            FrameEnd(name);
            // Frame receives an expected number with each key: it rises to 3 and then stays there
            // for Ctrl+0 and Ctrl+6, in line with the result below that the chapter keys stay
            // among the Prologue's chapters.
            foreach (var (keys, expected) in new[] { (Keys.Control | Keys.D2, 1), (Keys.Control | Keys.Tab, 2), (Keys.Alt | Keys.Right, 3), (Keys.Control | Keys.D0, 3), (Keys.Control | Keys.D6, 3) })
            {
                Navigate(keys);
                FinishMotion();
                Frame($"{name}, {keys}", expected);
            }
            if (_shogunsContinue.Visible)
                throw new InvalidOperationException(name + ": the Prologue showed its Continue before ShōgunsBlade was built.");
            // Only the ready case also captures chapters II to IV, naming each frame with the
            // lower-cased numeral.
            if (name == "prologue-1-ready")
            {
                for (var chapter = 1; chapter < 4; chapter++)
                {
                    ShowTab(chapter, true);
                    FrameEnd($"{name}-{Numerals[chapter].ToLowerInvariant()}");
                }
                // Refresh(true) runs before _shogunsReady is read, so the text checked is the text
                // for this standing.
                Refresh(true);
                if (_shogunsReady.Text != ScreenText.F($"Build {ShogunsBladeName} in chapter I to continue.") || _shogunsReady.ForeColor == Good)
                    throw new InvalidOperationException(name + ": BEGIN YOUR CHRONICLE does not say ShōgunsBlade is to be built first: \"" + _shogunsReady.Text + "\".");
            }
            // ScreenText.F formats the sentence, and the same sentence is added once for each of
            // the eight cases.
            results.Add(ScreenText.F($"{name}: four ribbons, its own numeral and arrows, no centre fold, no actions at its foot; the chapter keys stay among its chapters."));
            CloseBook();
            FinishMotion(true, true);
        }
        // A build nearly done at 0.99 is opened first and then switched to Current with no
        // progress, staging the landing a finished build makes on the open Prologue.
        _previewStanding = Standing(true, ShogunsBladeBuilt.No, shokuho);
        _previewBuilding = 0.99;
        _previewFailure = null;
        _settings.ShogunsBladeEnabled = false;
        OpenSelectedBook(_shogunsBook);
        FinishMotion();
        _previewStanding = Standing(true, ShogunsBladeBuilt.Current, shokuho);
        _previewBuilding = null;
        Refresh(true);
        // N0 formats the counts with group separators and no decimals, for example 1234 as 1,234
        // in English cultures; the line must match this exactly and be green.
        var ready = ScreenText.F($"{ShogunsBladeName} — built from Shokuho {made}: Japanese troops, {stamp.BattleMaps:N0} battle maps, {stamp.Castles:N0} castles, duels and arenas.");
        if (_shogunsLine.ForeColor != Good || _shogunsLine.Text != ready)
            throw new InvalidOperationException($"Built, ShōgunsBlade's line is not \"{ready}\" in green: \"{_shogunsLine.Text}\".");
        FrameEnd("prologue-8-built-stays");
        // Chapters are counted from 0, so tab 3 is chapter IV, where the Continue and the
        // ShōgunsBlade editor's enabled install are required.
        ShowTab(3, true);
        if (!_prologue || _motion != Motion.Still || !_pages[ShownPage].Visible
            || !_shogunsContinue.Visible || !_settings.ShogunsBladeEnabled || _shogunsRow?.On != true
            || !_editorViews.Any(view => view.Book == EditorBook.ShogunsBlade && !view.Install.IsDisposed && view.Install.Enabled))
            throw new InvalidOperationException("The build landing left the Prologue, or left it without its Continue, its troops on or its editor to install.");
        if (_shogunsReady.ForeColor != Good || !_shogunsReady.Text.StartsWith(ScreenText.F($"{ShogunsBladeName} is ready."), StringComparison.Ordinal))
            throw new InvalidOperationException("Built, BEGIN YOUR CHRONICLE does not say ShōgunsBlade is ready, in green: \"" + _shogunsReady.Text + "\".");
        FrameEnd("prologue-8-built-stays-iv");
        // No control is passed for this capture, unlike the Shogunate one below, which passes the
        // banners.
        Speeches("prologue-8-shogun2-speeches", null);
        ((ScrollableControl)(object)_pages[ShownPage]).ScrollControlIntoView(_shogunsContinue);
        // _scrollBar.Follow() is called after every programmatic scroll in this method, before the
        // frame is taken.
        _scrollBar.Follow();
        FrameEnd("prologue-8-built-begin-your-chronicle");
        // All four culture pack states are captured here for the built page, using RevealBuilt to
        // bring them into view and FrameEnd to save each one.
        SaveRbmCulturePacksStates(_pages[ShownPage], "prologue-8-built", RevealBuilt, FrameEnd,
            new[] { RbmCulturePacksState.NotNeeded, RbmCulturePacksState.Preparing, RbmCulturePacksState.Ready, RbmCulturePacksState.Failed });
        ShowTab(2, true);
        // The edition is picked while chapter III (index 2) is shown, so the check below can
        // require the Prologue to stay on that chapter.
        _settings.ShogunateEditionChosen = true;
        Resettle(true);
        FinishMotion();
        Refresh(true);
        if (!_prologue || _prologueChapter != 2)
            throw new InvalidOperationException("Picking the Shogunate Edition did not keep the Prologue on its chapter III.");
        var editionPage = (ScrollableControl)(object)_pages[ShownPage];
        var editionBuild = _shogunateEditionViews.LastOrDefault();
        // Both controls must sit in chapter III, with the shaders' Prepare below the edition
        // build, since a larger Top is lower on the page.
        if (editionBuild is null || editionBuild.Build.IsDisposed || _shaderPreparationViews.LastOrDefault() is not { } shaders
            || shaders.Prepare.IsDisposed
            || PrologueChapterHolding(editionBuild.Build) != 2 || PrologueChapterHolding(shaders.Prepare) != 2
            || shaders.Prepare.Top <= editionBuild.Build.Top)
            throw new InvalidOperationException("The Prologue's chapter III has no SENGOKU CULTURE PACKS, then SHADERS, to prepare.");
        var shogunate = _shogunate;
        if (shogunate is null || shogunate.Line.IsDisposed || PrologueChapterHolding(shogunate.Line) != 2)
            throw new InvalidOperationException("With the Shogunate Edition picked, the Prologue's chapter III has no SHOGUNATE line.");
        var shogunateLine = shogunate.Line;
        // This one mod is used both as the installed mod and as the playset mod in the states
        // below.
        var shogunateMod = new Ck3Mod("Shogunate", string.Empty, Array.Empty<string>(), "2253278582", null, string.Empty);
        // Each state in its colour; CK3's launcher shows only while the mod waits for a playset.
        foreach (var (name, standing, colour) in new[] { ("not-installed", null as ShogunateStanding, Faded), ("not-in-playset", new ShogunateStanding(true, null, shogunateMod), Waiting), ("in-playset", new ShogunateStanding(true, shogunateMod, shogunateMod), Good) })
        {
            // Each frame is taken from the top of the page, so the three state captures line up.
            _previewShogunate = standing;
            Refresh(true);
            if (shogunateLine.ForeColor != colour)
                throw new InvalidOperationException($"SHOGUNATE {name}: its line is not in its colour: \"{shogunateLine.Text}\".");
            if (shogunate.Launcher.Visible != (name == "not-in-playset"))
                throw new InvalidOperationException($"SHOGUNATE {name}: CK3's launcher is {(shogunate.Launcher.Visible ? "shown" : "hidden")}.");
            editionPage.AutoScrollPosition = Point.Empty;
            _scrollBar.Follow();
            FrameEnd("prologue-8-shogunate-" + name);
        }
        // Clearing the override hands the SHOGUNATE line back to the window's own standing before
        // the culture packs frame.
        _previewShogunate = null;
        Refresh(true);
        editionPage.ScrollControlIntoView(shaders.Prepare);
        _scrollBar.Follow();
        FrameEnd("prologue-8-sengoku-culture-packs");
        ShowTab(3, true);
        Refresh(true);
        var bookPage = (ScrollableControl)(object)_pages[ShownPage];
        // In chapter IV the Shogunate editor must replace the ShōgunsBlade editor and sit above
        // the banners in the same parent, with its install disabled until the packs are prepared.
        if (_shogunsGenerateBanners is not { IsDisposed: false } banners
            || _editorViews.Any(view => view.Book == EditorBook.ShogunsBlade && !view.Install.IsDisposed)
            || _editorViews.LastOrDefault(view => view.Book == EditorBook.Shogunate && !view.Install.IsDisposed) is not { } shogunateEditor
            || PrologueChapterHolding(shogunateEditor.Status) != 3 || PrologueChapterHolding(banners) != 3
            || shogunateEditor.Status.Parent != banners.Parent || shogunateEditor.Status.Top >= banners.Top
            || shogunateEditor.Install.Enabled || shogunateEditor.Status.Text != ScreenText.L("Prepare the Sengoku culture packs first."))
            throw new InvalidOperationException("With the Shogunate Edition picked, the Prologue's chapter IV did not have the Shogunate Editor in the ShōgunsBlade Editor's place, over the banners and waiting for the packs.");
        // With the shaders not yet prepared, the Continue must stay hidden and the ready line must
        // point back to chapter III.
        if (_shogunsContinue.Visible)
            throw new InvalidOperationException("With the Shogunate Edition picked and its shaders not prepared, the Prologue showed its Continue.");
        if (_shogunsReady.Text != ScreenText.L("Prepare the Sengoku culture packs and their shaders in chapter III to continue."))
            throw new InvalidOperationException("With the Shogunate Edition picked and its shaders not prepared, BEGIN YOUR CHRONICLE says \"" + _shogunsReady.Text + "\".");
        // Controls are counted by their text: one per ShōgunsBlade era, and one per Sengoku period
        // for the edition.
        var allDevDevelopment = Descendants(bookPage).Count(control => control.Text == ScreenText.L("Standard ShōgunsBlade equipment."));
        var editionDevelopment = Descendants(bookPage).Count(control => control.Text == ScreenText.L("Standard Shogunate Edition equipment."));
        if (allDevDevelopment != EquipmentEras.All.Count || editionDevelopment != EditionPeriods.Value.Count(period => period.Sengoku))
            throw new InvalidOperationException($"Chapter IV has {allDevDevelopment} eras saying ShōgunsBlade's standard equipment and {editionDevelopment} Sengoku periods the edition's.");
        var sengoku = EditionPeriods.Value.Count(period => period.Sengoku);
        // Additions must equal the eras plus the Sengoku periods, for example 5 eras and 3 periods
        // give 8, and a count of zero Sengoku periods is rejected outright.
        var additions = _eraAdditions.Count(addition => addition.Shoguns && addition.Pack == EraPack.Rbm && !addition.Line.IsDisposed);
        if (additions != EquipmentEras.All.Count + sengoku || sengoku == 0
            || _firstEditionPeriod is not { IsDisposed: false } periods || PrologueChapterHolding(periods) != 3
            || _shogunsTerrain is not { IsDisposed: false } terrain || PrologueChapterHolding(terrain) != 3
            || terrain.Top <= periods.Top || !terrain.Visible)
            throw new InvalidOperationException($"With the Shogunate Edition picked, chapter IV does not have ShōgunsBlade's {EquipmentEras.All.Count} eras going on into the edition's {sengoku} Sengoku periods, and TERRAIN under them: {additions} eras in all.");
        // Frames run top to bottom: eras, periods, terrain, editor, banners, then the ready line.
        bookPage.AutoScrollPosition = Point.Empty;
        _scrollBar.Follow();
        FrameEnd("prologue-8-shogunate-eras");
        bookPage.ScrollControlIntoView(periods);
        _scrollBar.Follow();
        FrameEnd("prologue-8-shogunate-periods");
        bookPage.ScrollControlIntoView(terrain);
        _scrollBar.Follow();
        FrameEnd("prologue-8-shogunate-terrain");
        bookPage.ScrollControlIntoView(shogunateEditor.Install);
        _scrollBar.Follow();
        FrameEnd("prologue-8-shogunate-editor");
        bookPage.ScrollControlIntoView(banners);
        _scrollBar.Follow();
        FrameEnd("prologue-8-realm-banners");
        Speeches("prologue-8-shogunate-shogun2-speeches", banners);
        bookPage.ScrollControlIntoView(_shogunsReady);
        _scrollBar.Follow();
        FrameEnd("prologue-8-shogunate-begin-your-chronicle");
        // Only the Preparing state is captured for the edition page.
        SaveRbmCulturePacksStates(bookPage, "prologue-8-shogunate", RevealOnBookPage, FrameEnd, new[] { RbmCulturePacksState.Preparing });
        bookPage.AutoScrollPosition = Point.Empty;
        _scrollBar.Follow();
        results.Add("With the Shogunate Edition picked: SHOGUNATE, SENGOKU CULTURE PACKS and SHADERS in chapter III; the edition's periods, the SHOGUNATE EDITOR and REALM BANNERS in chapter IV; the SHŌGUNSBLADE EDITOR is not there.");
        results.Add("With the Shogunate Edition picked, Continue waits for the shaders; CK3's launcher shows while Shogunate waits for a playset.");
        // Unpicking must undo everything: the ShōgunsBlade editor is back, there is no Shogunate
        // editor or edition build, _firstEditionPeriod is null, and only ShōgunsBlade's eras
        // remain.
        _settings.ShogunateEditionChosen = false;
        Resettle(true);
        FinishMotion();
        Refresh(true);
        if (!_prologue || !_editorViews.Any(view => view.Book == EditorBook.ShogunsBlade && !view.Install.IsDisposed)
            || _editorViews.Any(view => view.Book == EditorBook.Shogunate && !view.Install.IsDisposed)
            || _shogunateEditionViews.Any(view => !view.Build.IsDisposed) || _firstEditionPeriod is not null
            || _eraAdditions.Count(addition => addition.Shoguns && addition.Pack == EraPack.Rbm && !addition.Line.IsDisposed) != EquipmentEras.All.Count)
            throw new InvalidOperationException("Picked back, the Prologue did not have the ShōgunsBlade Editor again and ShōgunsBlade's eras alone, without the Sengoku culture packs.");
        // Leaving must start a forward page turn, not a jump.
        LeavePrologue();
        if (_prologue || _motion != Motion.Turning || !_turnForward)
            throw new InvalidOperationException(ScreenText.L("Continue did not turn the leaf on from the Prologue."));
        // With the motion timer stopped, _previewProgress supplies the turn's progress, so the 0.3
        // and 0.6 frames are fixed points of the animation.
        _motionTimer.Stop();
        foreach (var progress in new[] { 0.3f, 0.6f })
        {
            _previewProgress = progress;
            FrameEnd($"prologue-8-turning-{progress:0.0}");
        }
        _previewProgress = null;
        FinishMotion();
        FrameEnd("prologue-9-built");
        // After the turn the book must be whole: HOME tab shown, no Prologue page visible, footer
        // shown, a bound for each tab, the centre fold and previous page set, and troops on.
        if (_prologue || _tab != 0 || !_pages["HOME"].Visible || _pages.Any(page => page.Key.StartsWith(ProloguePage, StringComparison.Ordinal) && page.Value.Visible)
            || _footer?.Visible != true || _tabBounds.Length != Tabs.Length || _centreFoldTab.IsEmpty || _previousPage.IsEmpty || !_settings.ShogunsBladeEnabled || _shogunsRow?.On != true)
            throw new InvalidOperationException(ScreenText.L("Once built, the book did not come whole with its troops switched on."));
        // Outside the Prologue, tab 3 shows the OPTIONS page, which is scrolled to the rebuild
        // below.
        ShowTab(3, true);
        if (!_rebuildShogunsBlade.Visible || !_rebuildShogunsBlade.Enabled)
            throw new InvalidOperationException("ShōgunsBlade's OPTIONS have no rebuild to press.");
        ((ScrollableControl)(object)_pages["OPTIONS"]).ScrollControlIntoView(_rebuildShogunsBlade);
        FrameEnd("shoguns-options-rebuild");
        // Build progress 0.64 is reused here to capture the rebuild while it runs.
        _previewBuilding = 0.64;
        Refresh(true);
        FrameEnd("shoguns-options-rebuilding");
        _previewBuilding = null;
        Refresh(true);
        if (_shogunsSetupReopen?.Visible != true)
            throw new InvalidOperationException("ShōgunsBlade's OPTIONS have no way back to its Prologue.");
        // Reopening must land on chapter I (index 0) with the footer hidden.
        ReopenShogunsPrologue();
        FinishMotion();
        Refresh(true);
        var onPrologue = _prologue;
        var onChapter = _prologueChapter;
        // barHidden is true when the footer is visible or missing, so this check passes only when
        // a footer exists and is hidden.
        var barHidden = _footer?.Visible ?? true;
        if (!onPrologue || onChapter != 0 || !_pages[ShownPage].Visible || barHidden)
            throw new InvalidOperationException("ShōgunsBlade's Prologue, opened again, did not stay on its chapter I.");
        FrameEnd("prologue-10-opened-again");
        ShowTab(3, true);
        if (!_shogunsContinue.Visible)
            throw new InvalidOperationException("ShōgunsBlade's Prologue, opened again, has no Continue on its last chapter.");
        LeavePrologue();
        FinishMotion();
        var backAtBook = !_prologue;
        // The ?? false here requires a footer that exists and is shown.
        var barShownAgain = _footer?.Visible ?? false;
        if (!backAtBook || !barShownAgain)
            throw new InvalidOperationException("Continue did not go back to ShōgunsBlade's book.");
        CloseBook();
        FinishMotion(true, true);
        // The book is reopened with an unbuilt standing, and the check requires no Prologue, no
        // rebuild and no reopen control, with the full tab row.
        _previewStanding = Standing(true, ShogunsBladeBuilt.No, shokuho);
        OpenSelectedBook(_shogunsBook);
        FinishMotion();
        ShowTab(3, true);
        var prologueAgain = _prologue;
        var restShown = _rebuildShogunsBlade.Visible || (_shogunsSetupReopen?.Visible ?? false);
        if (prologueAgain || restShown || _footer?.Visible != true || _tabBounds.Length != Tabs.Length)
            throw new InvalidOperationException("JalleDex's book showed ShōgunsBlade's Prologue or its rebuild.");
        FrameEnd("kings-options");
        // The standing override and frame rendering are cleared only here, after every check has
        // passed.
        _previewStanding = null;
        _renderingFrames = false;
        // WriteAllLines replaces any earlier verification.txt: the header line with window size,
        // text zoom and stamp counts, then results in order, then two closing sentences.
        File.WriteAllLines(Path.Combine(folder, "verification.txt"), new[] { ScreenText.F($"Prologue verified at {Width} x {Height}, text zoom {_settings.TextScale}; made from Shokuho {made}, ") + ScreenText.F($"{stamp.BattleMaps} battle maps and {stamp.Castles} castles.") }.Concat(results).Concat(new[] { ScreenText.L("The build landing stays on the Prologue with its troops switched on; Continue turns the leaf on to chapter I: the whole book, its actions at its foot."), ScreenText.L("OPTIONS: ShōgunsBlade's book has Rebuild; JalleDex keeps its own setup separate.") }));
    }
}
