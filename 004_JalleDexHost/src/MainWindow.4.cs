/*
 * Drives the window through a scripted tour of its two-book interface, from the shelf and the
 * books swapping places, through opening, chapters, settings pages and page turns, to real-clock
 * timing. Each stage is saved as a PNG into the folder, and the first failed check throws
 * InvalidOperationException. Most motions are started, then held still by stopping _motionTimer
 * and setting _previewProgress, captured, and completed with FinishMotion or FinishShelving once
 * _previewProgress is cleared. The report strings (_booksLine, settled, settingsModes and the
 * timing lines) are built up along the way and written to verification.txt only after every check
 * has passed. The steps depend on their order: the window must start Closed, ShōgunsBlade is
 * opened before JalleDex is chosen back, and each check relies on the state the steps before it
 * left.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalleDex.Orchestration;
using DrawingColor = System.Drawing.Color;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Renders every stage of the shelf, the openings, the page turns and the settings pages into the folder, checks each along the way, and writes what passed.
    /// </summary>
    internal void ExportBookPreview(string folder)
    {
        // CreateDirectory also creates any missing parent folders and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(folder);
        // Every step that follows assumes the shelf state with the cover shut, so any other motion
        // is refused before a frame is taken.
        if (_motion != Motion.Closed)
        {
            throw new InvalidOperationException("The window opened its book by itself instead of waiting on the shut cover.");
        }
        // Cleared only at the very end, after every check and before the report is written.
        _renderingFrames = true;
        // Item1 is the largest plate distance seen so far, Item2 the edge value from that same
        // frame, Item3 that frame's name, and Item4 the count of frames saved through Frame.
        // Starting Item1 at negative infinity means the first frame always replaces it.
        var edges = (double.NegativeInfinity, 0d, "none", 0);
        // Captures the window, measures its border lines, folds the result into edges and saves
        // the picture as name.png. A name may hold a subfolder, which must already exist.
        void Frame(string name)
        {
            using Bitmap frame = Capture();
            (double plate, double edge) = TheBorderLines(frame);
            // For example, frames measuring plates of 2.0, 3.5 and 1.0 leave (3.5, that frame's
            // edge, its name, 3). The count goes up on every frame, while the rest changes only on
            // a strictly larger plate.
            edges = plate > edges.Item1
                ? (plate, edge, name, edges.Item4 + 1)
                : (edges.Item1, edges.Item2, edges.Item3, edges.Item4 + 1);
            // Measuring happens before saving, so the picture on disk is the exact bitmap that was
            // measured.
            frame.Save(Path.Combine(folder, $"{name}.png"), ImageFormat.Png);
        }
        // The shelf before anything is opened: JalleDex in front with ShōgunsBlade a fifth smaller at its left.
        Frame("books");
        // Index 0 is JalleDex and index 1 is ShōgunsBlade throughout, and ShelfPlaces returns
        // ShōgunsBlade's place first.
        RectangleF kings = ShelfBookBounds(0), shoguns = ShelfBookBounds(1);
        (RectangleF shelfShoguns, RectangleF shelfKings) = ShelfPlaces();
        // This is the horizontal centre of JalleDex's cover, which must lie within 1 pixel of the
        // window's centre.
        float kingsNameX = kings.Left + kings.Width / 2f;
        // Each measure is allowed 1 pixel of slack. With a front cover 400 wide, ShōgunsBlade must
        // be 319 to 321 wide and must end left of JalleDex's left edge.
        if (Math.Abs(kingsNameX - ClientSize.Width / 2f) > 1f || Math.Abs(shoguns.Width - kings.Width * 0.8f) > 1f || Math.Abs(shoguns.Height - kings.Height * 0.8f) > 1f ||
            shoguns.Right >= kings.Left || !((RectangleF)ClientRectangle).Contains(kings) || !((RectangleF)ClientRectangle).Contains(shoguns))
        {
            throw new InvalidOperationException("The shelf does not stand JalleDex in the middle with ShōgunsBlade a fifth smaller at its left.");
        }
        // With a window 1000 wide, JalleDex's right edge may reach at most 780.
        if (kings.Right > ClientSize.Width * 0.78f)
        {
            throw new InvalidOperationException("The covers leave no room for the window's painting on their right.");
        }
        // Both covers' own typefaces must have loaded from the bundle. Their family names are
        // reported at the end.
        if (!_coverLettering.Bundled || !_shogunsLettering.Bundled)
        {
            throw new InvalidOperationException("A cover's bundled lettering did not load.");
        }
        // false stands for JalleDex and true for ShōgunsBlade.
        foreach (bool book in new[] { false, true })
        {
            using Bitmap fresh = RenderCover(book, 0f), worn = RenderCover(book, 1f);
            // Wear 0 and wear 1 are compared only over the name: a fixed box for JalleDex and
            // ShogunsNameBox for ShōgunsBlade. At least 8% of that box must differ.
            double differs = Changed(fresh, worn, book ? ShogunsNameBox : new RectangleF(80f, 273f, 560f, 155f));
            // A worn cover whose name box differs from the fresh cover in fewer than 8% of its
            // area counts as unworn.
            if (differs < 0.08)
            {
                throw new InvalidOperationException($"{(book ? "ShōgunsBlade" : ScreenText.A("JalleDex"))}'s name is not worn: {differs:P0} of it differs from fresh.");
            }
        }
        CheckShelf();

        // The battles, book by book: ShōgunsBlade's are those its stories name, JalleDex's all the rest.
        IReadOnlyList<ChronicleEntry> everything = BattleChronicle.Read(ChronicleFolder, ArchivedRequests);
        // The tag is matched without the macron and ignoring case, so "shogunsblade" counts too.
        int shogunsBattles = everything.Count(entry => string.Equals(entry.Story.Book, "ShogunsBlade", StringComparison.OrdinalIgnoreCase));
        // Each book wearing its own ribbons for all its chapters: one colour down them.
        void OneColour(IReadOnlyList<DrawingColor> ribbons, string book)
        {
            // Every ribbon is compared with the first one, not with its neighbour. An empty list
            // would make this indexer throw.
            DrawingColor first = ribbons[0];
            // The colour distance is the sum of the three channel differences. For example,
            // (200,10,10) against (203,12,11) gives 3+2+1 = 6 and passes, while a distance of 7
            // fails.
            if (ribbons.Any(c => Math.Abs(c.R - first.R) + Math.Abs(c.G - first.G) + Math.Abs(c.B - first.B) > 6))
            {
                throw new InvalidOperationException($"{book}'s ribbon changes colour from chapter to chapter: {string.Join(", ", ribbons.Select(c => $"{c.R},{c.G},{c.B}"))}.");
            }
        }
        // JalleDex's count is everything not tagged ShogunsBlade, with the tag compared
        // ordinally and ignoring case.
        if (_chronicle.Count != everything.Count - shogunsBattles)
        {
            throw new InvalidOperationException($"JalleDex's book holds {_chronicle.Count} battles, not the {everything.Count - shogunsBattles} kept outside ShōgunsBlade's.");
        }

        // A book at the side is choosable, and choosing it brings it to the front before anything else.
        _settings.ShogunsBladeEnabled = false;
        // Clicks the centre of the side cover. The option was turned off just before, so the check
        // after the swap can show that choosing ShōgunsBlade turned it on.
        BookClick(Point.Round(new PointF(shoguns.Left + shoguns.Width / 2f, shoguns.Top + shoguns.Height / 2f)));
        // Right after the click, the books must be shelving toward index 1 while _shogunsBook is
        // still false. The swap must therefore come before the selection takes effect.
        if (_motion != Motion.Shelving || _shelvingTo != 1 || _shogunsBook)
        {
            throw new InvalidOperationException("Choosing ShōgunsBlade at the side did not bring it to the front first.");
        }
        // The swap over three frames: early, the middle and late.
        _motionTimer.Stop();
        // SettleCheck's result starts the settled report, and the later checks append to it.
        string settled = SettleCheck("The books changing places", false);
        // A snapshot of the graphics card's frame count, so only the frames drawn for the three
        // captures below are counted.
        int gpuBefore = _gpuFrames;
        foreach ((string name, float at) in new[] { ("books-changing-early", 0.25f), ("books-changing", 0.5f), ("books-changing-late", 0.8f) })
        {
            _previewProgress = at;
            Frame(name);
        }
        // The graphics-card checks run only while BookTurnGpu is enabled and no failure has been
        // recorded. Otherwise the software frames above stand alone.
        if (BookTurnGpu.Enabled && !_gpuFailed)
        {
            // At least one graphics-card frame is required for each of the three previews.
            if (_gpuFrames - gpuBefore < 3)
            {
                throw new InvalidOperationException("The books changing places were not drawn by the graphics card.");
            }
            // The same progress is captured twice, once as drawn and once with _softwareOnly set.
            // The two pictures are then compared over the whole client area, and more than 5%
            // unlike fails.
            foreach (float at in new[] { 0.25f, 0.5f })
            {
                _previewProgress = at;
                using Bitmap card = Capture();
                _softwareOnly = true;
                using Bitmap floor = Capture();
                // Reset before comparing, so that every later capture goes back to the normal
                // drawing path.
                _softwareOnly = false;
                double apart = Unlike(card, floor, ClientRectangle);
                // _gpuFailed is checked again because either capture may have set it.
                if (_gpuFailed || apart > 0.05)
                {
                    throw new InvalidOperationException($"The graphics card's change of places at {at:0.00} is not GDI+'s: {apart:P1} of its 8 x 8 blocks differ.");
                }
            }
        }
        // And both ended where they are going.
        _previewProgress = 1f;
        if (!Near(ShelfBookBounds(1), shelfShoguns) || !Near(ShelfBookBounds(0), shelfKings))
        {
            throw new InvalidOperationException("The books did not finish changing places.");
        }
        _previewProgress = null;
        // Clearing the preview first lets FinishShelving complete the swap for real, not at a
        // pinned progress.
        FinishShelving();

        // Choosing ShōgunsBlade: the window takes that book's name and its shared option is on.
        if (!_shogunsBook || Text != "ShōgunsBlade" || !_settings.ShogunsBladeEnabled || _shogunsRow?.On != true)
        {
            throw new InvalidOperationException("Selecting ShōgunsBlade did not enable the shared option and update its name.");
        }

        // ShōgunsBlade opening with JalleDex still on the shelf beside it.
        _motionTimer.Stop();
        // Early in ShōgunsBlade's opening, while JalleDex should still stand on the shelf beside
        // it.
        _previewProgress = 0.08f;
        using (Bitmap opening = Capture())
        {
            // JalleDex counts as still present if at least 25% of its shelf place differs from
            // what BookSurface(false) returns.
            double away = Changed(BookSurface(false), opening, shelfKings);
            if (away < 0.25)
            {
                throw new InvalidOperationException($"JalleDex vanished from the shelf as {"ShōgunsBlade"} opened: it covers {away:P0} of its place.");
            }
            // Saved directly rather than through Frame, so this picture is not counted or measured
            // in edges.
            opening.Save(Path.Combine(folder, "shoguns-opening-early.png"), ImageFormat.Png);
        }
        _previewProgress = 0.58f;
        Frame("shoguns-opening");
        CheckSharedTheme();
        _previewProgress = null;
        FinishMotion();
        // The reading leaf and the art leaf must match in width to within 0.01.
        if (Math.Abs(ReadingLeaf.Width - ArtLeaf.Width) > 0.01f)
        {
            throw new InvalidOperationException("The open book's two pages are not equal.");
        }

        // ShōgunsBlade's chapters, each rendered, its ribbons one colour down them.
        var shogunsRibbons = new List<DrawingColor>();
        // Settings results from both books collect here and are added to the report only after
        // JalleDex's chapters.
        string settingsModes = string.Empty;
        // Every chapter is shown without animation, so each capture is the settled page.
        for (int i = 0; i < Tabs.Length; i++)
        {
            ShowTab(i);
            if (OnTab("BATTLE SETTINGS"))
            {
                // Takes Frame and the folder so it can save its own pictures. Its report text is
                // held until after JalleDex's chapters.
                settingsModes += VerifyBattleSettingsModes(Frame, folder);
            }
            // For example, a tab named "BATTLE SETTINGS" saves as "shoguns-battle-settings".
            Frame("shoguns-" + Tabs[i].ToLowerInvariant().Replace(' ', '-'));
            shogunsRibbons.Add(RibbonColour(i));
        }
        OneColour(shogunsRibbons, "ShōgunsBlade");
        string shogunsTreasures = TreasuresLine("ShōgunsBlade");
        string shogunsSieve = SieveLine("ShōgunsBlade");
        // Measured while ShōgunsBlade is open, and checked later together with JalleDex's and
        // the loading covers' values.
        double shelvedFront = OpenFront();
        // With ShōgunsBlade open, the chronicle must hold exactly the entries tagged for it.
        if (_chronicle.Count != shogunsBattles)
        {
            throw new InvalidOperationException($"ShōgunsBlade's book holds {_chronicle.Count} battles, not the {shogunsBattles} fought in Japan.");
        }

        // The BOOKS link shuts the book and returns to the shelf, ShōgunsBlade now in front.
        BookClick(Point.Round(new PointF(_booksLink.Left + 3f, _booksLink.Top + 3f)));
        if (_motion != Motion.Closing)
        {
            throw new InvalidOperationException("The BOOKS link did not start closing the book.");
        }
        FinishMotion(true, true);
        if (_motion != Motion.Closed)
        {
            throw new InvalidOperationException("The closing did not return to book selection.");
        }
        Frame("books-shoguns-in-front");
        // Both places are taken fresh from ShelfPlaces, now that ShōgunsBlade stands in front.
        if (!Near(ShelfBookBounds(1), ShelfPlaces().Item1) || !Near(ShelfBookBounds(0), ShelfPlaces().Item2))
        {
            throw new InvalidOperationException("Back on the shelf, ShōgunsBlade is not in front with JalleDex at its side.");
        }
        (double shogunsAround, float shogunsSolid) = ClickCovers();
        FinishMotion();

        // And JalleDex chosen back from the side.
        ShowCover();
        RectangleF side = ShelfBookBounds(0);
        // Clicks the centre of JalleDex's cover where it now stands at the side. This must start
        // shelving toward index 0.
        BookClick(Point.Round(new PointF(side.Left + side.Width / 2f, side.Top + side.Height / 2f)));
        if (_motion != Motion.Shelving || _shelvingTo != 0)
        {
            throw new InvalidOperationException("Choosing JalleDex at the side did not bring it to the front first.");
        }
        FinishShelving();
        FinishMotion();
        // Reopening JalleDex must bring back its own count, the same one checked before
        // ShōgunsBlade was chosen.
        if (_chronicle.Count != everything.Count - shogunsBattles)
        {
            throw new InvalidOperationException("Going back to JalleDex's book did not give it back its own battles.");
        }
        // Assigned with = rather than +=, so the books report starts here, and every later line is
        // appended to it.
        _booksLine = $"Each book its own battles: {shogunsBattles} in {"ShōgunsBlade"}'s, {everything.Count - shogunsBattles} in JalleDex's; covers lettered in {_coverLettering.Family.Name} and {_shogunsLettering.Family.Name}.\n";
        // Choosing JalleDex must leave the ShōgunsBlade option as it stood, which is still on at
        // this point.
        if (_shogunsBook || Text != "JalleDex" || !_settings.ShogunsBladeEnabled || _shogunsRow?.On != true)
        {
            throw new InvalidOperationException("JalleDex selection changed the existing ShōgunsBlade option.");
        }
        // Turning the option off again, in both the settings and its row, is what lets the check
        // after FinishMotion show that choosing JalleDex left it off.
        _settings.ShogunsBladeEnabled = false;
        _shogunsRow?.Reflect(false);

        // Clicking a cover shows nothing round it, and the cover is solid but for its edge.
        ShowCover();
        (double kingsAround, float kingsSolid) = ClickCovers();
        string around = $"{kingsAround:P2} of JalleDex's box and {shogunsAround:P2} of {"ShōgunsBlade"}'s unlike the shelf";
        // At most 0.2% of either cover's box may differ from the bare shelf.
        if (Math.Max(kingsAround, shogunsAround) > 0.002)
        {
            throw new InvalidOperationException($"Clicking a cover showed something round it: {around}.");
        }
        string solid = $"JalleDex's solid from {kingsSolid:P1} of its width in, {"ShōgunsBlade"}'s from {shogunsSolid:P1}";
        // Each cover must be solid from no more than 10% of its width in from its edge.
        if (Math.Max(kingsSolid, shogunsSolid) > 0.1f)
        {
            throw new InvalidOperationException($"A cover is not solid but for its edge: {solid}.");
        }
        _booksLine += $"Nothing round either cover as it is clicked: {around}; {solid}.\n";

        FinishMotion();
        // A null row counts as on here, so a missing row also fails this check.
        if (_settings.ShogunsBladeEnabled || (_shogunsRow?.On ?? true))
        {
            throw new InvalidOperationException("JalleDex selection enabled an option that was off.");
        }

        // The opening turn is played over several frames.
        OpenBook();
        _motionTimer.Stop();
        settled += SettleCheck("The opening", true);
        foreach ((string name, float at) in new[] { ("cover", 0f), ("opening-early", 0.3f), ("opening", 0.58f), ("opening-late", 0.81f), ("opening-landed", 1f) })
        {
            _previewProgress = at;
            Frame(name);
            CheckSharedTheme();
        }

        if (BookTurnGpu.Enabled && !_gpuFailed)
        {
            foreach (float at in new[] { 0.08f, 0.58f, 0.95f })
            {
                _previewProgress = at;
                using Bitmap card = Capture();
                _softwareOnly = true;
                using Bitmap floor = Capture();
                _softwareOnly = false;
                // Both pictures are saved directly with the progress in their names, for example
                // opening-0.08-card.png, and are not counted in edges.
                card.Save(Path.Combine(folder, $"opening-{at:0.00}-card.png"), ImageFormat.Png);
                floor.Save(Path.Combine(folder, $"opening-{at:0.00}-software.png"), ImageFormat.Png);
                double apart = Unlike(card, floor, ClientRectangle);
                if (_gpuFailed || apart > 0.05)
                {
                    throw new InvalidOperationException($"The graphics card's opening at {at:0.00} is not GDI+'s: {apart:P1} of its 8 x 8 blocks differ.");
                }
            }
        }
        Directory.CreateDirectory(Path.Combine(folder, "opening-frames"));
        // 31 frames at progress 0, 1/30, up to exactly 1, saved as frame-000 to frame-030.
        for (int i = 0; i <= 30; i++)
        {
            _previewProgress = i / 30f;
            Frame(Path.Combine("opening-frames", $"frame-{i:000}"));
        }
        _previewProgress = null;
        FinishMotion();

        // The mounted sliders on the settings page, each shown at its value and at another.
        if (_pages["BATTLE SETTINGS"] is Panel settingsPage)
        {
            ShowTab(2);
            foreach ((string name, SliderBar slider, int other) in new[] { ("settings-mounted-champions", _mountedChampionsBar, 51), ("settings-mounted-kingsguard", _mountedKingsGuardBar, 11) })
            {
                // A slider that is null or already disposed is skipped.
                if (slider is { IsDisposed: false })
                {
                    settingsPage.ScrollControlIntoView(slider);
                    _scrollBar.Follow();
                    settingsPage.Invalidate(invalidateChildren: true);
                    settingsPage.Update();
                    // DoEvents lets the scrolling and repaint finish before the frame is taken.
                    Application.DoEvents();
                    Frame(name);
                    // The original value is kept and restored after the second capture, so later
                    // pages show the slider unchanged.
                    int was = slider.Value;
                    slider.SetValue(other);
                    settingsPage.Update();
                    Application.DoEvents();
                    Frame(name + "-off");
                    slider.SetValue(was);
                }
            }
            // Scrolls the page back to the top so that later visits start from the same place.
            settingsPage.AutoScrollPosition = Point.Empty;
            _scrollBar.Follow();
        }

        SaveGatherLogsStates(Frame);
        var kingsRibbons = new List<DrawingColor>();
        for (int i = 0; i < Tabs.Length; i++)
        {
            ShowTab(i);
            // Laying out both the window and the content before each capture keeps the pictures
            // from showing a layout left over from the previous chapter.
            PerformLayout();
            _content.PerformLayout();
            if (OnTab("BATTLE SETTINGS"))
            {
                settingsModes += VerifyBattleSettingsModes(Frame, folder);
            }
            Frame(Tabs[i].ToLowerInvariant().Replace(' ', '-'));
            kingsRibbons.Add(RibbonColour(i));
            if (i == AboutTab)
            {
                _booksLine += AboutFits();
            }
            // Any green vine pixel inside the CHAPTER line's band fails, on any chapter.
            int ribbons = VinesInChapterBand();
            if (ribbons > 0)
            {
                throw new InvalidOperationException($"JalleDex's {Tabs[i]}: its CHAPTER line is written on the border's vines, {ribbons} of their green pixels in its band.");
            }
        }
        // Both books' settings results land here, after JalleDex's chapters and before the
        // treasures and sieve lines.
        _booksLine += settingsModes;
        _booksLine += $"JalleDex's CHAPTER line clear of the border's vines on all {Tabs.Length} chapters: none of their green in its band.\n";
        OneColour(kingsRibbons, "JalleDex");
        // ShōgunsBlade's line comes first in each pair because it was gathered while that book was
        // open.
        _booksLine += shogunsTreasures + TreasuresLine("JalleDex");
        _booksLine += shogunsSieve + SieveLine("JalleDex");
        // No control stands bare of the box it lies in: every one's own background is opaque.
        foreach (Control control in Descendants(_content).Concat(Descendants(_battleSettingsRight)))
        {
            if (control.BackColor.A != 255)
            {
                throw new InvalidOperationException($"A reading control still has a transparent background: {control.GetType().Name}.");
            }
        }
        _booksLine += BattleSeals(Frame);
        _booksLine += StoriesToHand(folder);
        _booksLine += HostsGone(Frame);
        // The book open for reading: its leaf's left edge is the right one turned over, in the live window and on the loading cover.
        double kingsFront = OpenFront();
        // The loading window's two looks are measured the same way as the two open books.
        double[] loadingFronts = new[] { LoadingWindow.Look.JalleDex, LoadingWindow.Look.ShogunsBlade }.Select(LoadingFront).ToArray();
        string gap = $"open, JalleDex's {kingsFront:F1} and {"ShōgunsBlade"}'s {shelvedFront:F1}; loading, {loadingFronts[0]:F1} and {loadingFronts[1]:F1}";
        // The largest of the four differences may be at most 6 on the 0 to 255 colour scale.
        if (new[] { kingsFront, shelvedFront }.Concat(loadingFronts).Max() > 6)
        {
            throw new InvalidOperationException($"An open book's left edge is not its right edge turned over: {gap} out of 255.");
        }
        _booksLine += $"No spine down either open book's left, in the window or loading: {gap} out of 255 apart.\n";

        // The logo shuts the book, and the cover opens it again.
        foreach (RectangleF at in new[] { _seal, _wordmark })
        {
            ShowTab(1);
            Point press = Point.Round(new PointF(at.Left + at.Width / 2f, at.Top + at.Height / 2f));
            // BookClick must report the click as handled, and the closing must show the animation
            // canvas.
            if (!BookClick(press) || _motion != Motion.Closing || !_animation.Visible)
            {
                throw new InvalidOperationException($"A click on the logo at {press} did not start closing the book.");
            }
            FinishMotion(true, true);
            OpenFromCover();
            FinishMotion();
            // Reopening from the cover lands on chapter index 0, idle, with the live content shown
            // and the animation hidden.
            if (_tab != 0 || _motion != Motion.Idle || !_content.Visible || _animation.Visible)
            {
                throw new InvalidOperationException("The cover did not open the book the logo shut.");
            }
        }
        ShowTab(0);
        ShowTab(2, true);
        _motionTimer.Stop();
        // The turn is held at SnipShape, and that frame is saved as page-turn.
        _previewProgress = SnipShape;
        settled += SettleCheck("A page turn", true);
        CheckSharedTheme();
        Frame("page-turn");
        _previewProgress = null;
        // Two more turns are requested while one is already under way. The checks below require
        // the last one requested, the final chapter, to be on its live page.
        ShowTab(3, true);
        ShowTab(Tabs.Length - 1, true);
        FinishMotion(true, true);
        FinishMotion(true, true);
        if (_tab != Tabs.Length - 1 || !_content.Visible || !_pages["ABOUT"].Visible || _animation.Visible)
        {
            throw new InvalidOperationException("A queued chapter did not finish on its live page.");
        }
        // Resizing while the book turns resettles it: no animation survives it.
        ShowTab(0, true);
        // Resettling mid-turn must end in Idle with the live content shown and no animation
        // visible.
        Resettle();
        if (_motion != Motion.Idle || !_content.Visible || _animation.Visible)
        {
            throw new InvalidOperationException("Resizing left the book in a transition.");
        }
        // ProcessCmdKey takes the message by ref, so an empty one is passed. The two keys together
        // must leave the book on index 2.
        Message message = default;
        ProcessCmdKey(ref message, Keys.Control | Keys.D2);
        FinishMotion(true, true);
        ProcessCmdKey(ref message, Keys.Control | Keys.Tab);
        FinishMotion(true, true);
        if (_tab != 2)
        {
            throw new InvalidOperationException("Chapter keyboard navigation failed.");
        }
        // One more turn back, held at a fixed progress.
        ShowTab(1, true);
        _motionTimer.Stop();
        _previewProgress = 0.68f;
        Frame("page-turn-back");
        _previewProgress = null;
        FinishMotion();
        // Each turn scanned across its frames in both directions: the right-hand page shows the chapter the progress says it should.
        Directory.CreateDirectory(Path.Combine(folder, "turn-frames"));
        // "on" turns from chapter index 0 to 1, and "back" from 1 to 0.
        foreach ((string direction, int from, int to) in new[] { ("on", 0, 1), ("back", 1, 0) })
        {
            ShowTab(from);
            ShowTab(to, true);
            _motionTimer.Stop();
            // 13 frames at progress 0, 1/12, up to exactly 1.
            for (int at = 0; at <= 12; at++)
            {
                _previewProgress = at / 12f;
                Frame(Path.Combine("turn-frames", $"{direction}-{at:000}"));
                if (at is 0 or 6 or 12)
                {
                    // && binds tighter than ||. Forward (0 to 1) expects 0, 1 and 1 at steps 0, 6
                    // and 12, and back (1 to 0) expects 1, 1 and 0.
                    int leafOf = at == 0 || at == 6 && to < from ? from : to;
                    if (!LeafColoursAt(leafOf))
                    {
                        throw new InvalidOperationException($"At {at}/12 of the turn from chapter {from + 1} to {to + 1} the right-hand page " + $"was not chapter {leafOf + 1}'s picture.");
                    }
                }
            }
            _previewProgress = null;
            // Read before FinishMotion while the turn is still set up: a negative cosine of the
            // starting angle means the leaf rose from the right.
            string rose = Math.Cos(TurningAngle(0f)) < 0 ? "right" : "left";
            FinishMotion();
            // A forward turn must rise from the right-hand page and a backward turn from the left.
            if (rose != (to > from ? "right" : "left"))
            {
                throw new InvalidOperationException($"The leaf from chapter {from + 1} to {to + 1} rose off the {rose}-hand page.");
            }
        }

        // The chronicles: scrolled, pictured, ruled and sized.
        ExerciseChronicleScroll(Frame);
        // This one also gets Capture so that it can take pictures without saving them through
        // Frame.
        string pictures = ExerciseChroniclePictures(Frame, Capture);
        string rulers = ExerciseChronicleRulers(Frame);
        string sizes = ExerciseChronicleTextSize(Frame);
        ShowTab(2);
        Panel battleSettings = (Panel)_pages["BATTLE SETTINGS"];
        // 24 steps of 31 pixels scroll from 0 to 713, and the live surface must stay visible after
        // each one.
        for (int step = 0; step < 24; step++)
        {
            battleSettings.AutoScrollPosition = new Point(0, step * 31);
            battleSettings.Invalidate(invalidateChildren: true);
            battleSettings.Update();
            Application.DoEvents();
            if (!_content.Visible || _animation.Visible)
            {
                throw new InvalidOperationException("Scrolling hid the live reading surface.");
            }
        }
        Frame("scrolled-settings");
        if (_medievalSpeechesRow is { IsDisposed: false } row)
        {
            battleSettings.ScrollControlIntoView(row);
            // WinForms reads AutoScrollPosition back as negative offsets, so negating Y gives the
            // current scroll. The page is then set Px(90) further down than ScrollControlIntoView
            // left it.
            battleSettings.AutoScrollPosition = new Point(0, -battleSettings.AutoScrollPosition.Y + (int)Px(90f));
            _scrollBar.Follow();
            battleSettings.Invalidate(invalidateChildren: true);
            battleSettings.Update();
            Application.DoEvents();
            Frame("settings-medieval-speeches");
        }
        _scrollBar.Follow();
        // The page's own scrollbar sits past the page area's edge, and the book's scrollbar followed the page down.
        if (battleSettings.Right <= _pageHost.ClientSize.Width || !battleSettings.VerticalScroll.Visible)
        {
            throw new InvalidOperationException("The settings page's own scrollbar is not cut off past the page area's edge.");
        }
        // A thumb whose top is still within one scrollbar width of the top counts as not having
        // followed.
        if (!_scrollBar.Visible || _scrollBar.Thumb.Top <= _scrollBar.Width)
        {
            throw new InvalidOperationException("The book's scrollbar did not follow the settings page down.");
        }

        // Startup resize: no resettling cancels an opening.
        OpenBook();
        RunAnimation(240);
        CheckSharedTheme();
        // The opening must still be running after 240 units of RunAnimation and must survive the
        // Resettle that follows.
        if (_motion != Motion.Opening)
        {
            throw new InvalidOperationException("Startup resize cancelled the opening.");
        }
        Resettle();
        if (_motion != Motion.Opening)
        {
            throw new InvalidOperationException("Resettling cancelled the opening.");
        }

        // The opening on a real clock.
        int beforeBoth = _animation.FramesPainted;
        // 3700 milliseconds of real time, in which at least 12 frames must be painted.
        RunAnimationRealTime(3700);
        if (_animation.FramesPainted - beforeBoth < 12)
        {
            throw new InvalidOperationException("The opening did not paint intermediate frames.");
        }

        // The same opening again, timed: frames painted, how many by the graphics card, and the CPU it took.
        int beginA = _animation.FramesPainted;
        TimeSpan paintA = _animation.PaintTime;
        int gpuA = _gpuFrames;
        // A processor time snapshot of this whole process, so the CPU figure covers everything
        // that ran during the opening.
        TimeSpan cpuA = Process.GetCurrentProcess().TotalProcessorTime;
        Stopwatch wallA = Stopwatch.StartNew();
        OpenBook();
        RunAnimationRealTime(3700);
        TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime - cpuA;
        // At least 1, so the per-frame time below never divides by zero. For example, 60 frames
        // taking 300 ms of painting report 5.0 ms each.
        int frames = Math.Max(1, _animation.FramesPainted - beginA);
        int gpuFrames = _gpuFrames - gpuA;
        string atRealTime = $"Real-clock opening: {frames} frames, {gpuFrames} of them from the graphics card; " +
            $"{(_animation.PaintTime - paintA).TotalMilliseconds / frames:0.0} ms painting each; " +
            $"{cpu.TotalMilliseconds:0} ms of CPU in {wallA.ElapsedMilliseconds} ms.\n";
        // Up to two frames may come from software. For example, 40 frames need at least 38 from
        // the graphics card.
        if (BookTurnGpu.Enabled && !_gpuFailed && gpuFrames < frames - 2)
        {
            throw new InvalidOperationException($"The opening was not drawn by the graphics card: {gpuFrames} of {frames} frames.");
        }
        // And the timing of a real turn.
        int beginB = _animation.FramesPainted;
        TimeSpan paintB = _animation.PaintTime;
        int gpuB = _gpuFrames;
        TimeSpan cpuB = Process.GetCurrentProcess().TotalProcessorTime;
        Stopwatch wallB = Stopwatch.StartNew();
        ShowTab(2, true);
        // A real animated turn to index 2, given 2120 milliseconds, after which the live controls
        // must be back.
        RunAnimationRealTime(2120);
        TimeSpan turnCpu = Process.GetCurrentProcess().TotalProcessorTime - cpuB;
        int turnFrames = Math.Max(1, _animation.FramesPainted - beginB);
        string atRealTurnTiming = $"Real-clock turn: {turnFrames} frames, {_gpuFrames - gpuB} of them from the graphics card; " +
            $"{(_animation.PaintTime - paintB).TotalMilliseconds / turnFrames:0.0} ms painting each; " +
            $"{turnCpu.TotalMilliseconds:0} ms of CPU in {wallB.ElapsedMilliseconds} ms.\n";
        if (_tab != 2 || !_content.Visible || _animation.Visible)
        {
            throw new InvalidOperationException("The real-time turn did not hand back to live controls.");
        }
        string afterRegress = SettleRegression();
        ShowTab(0);
        _renderingFrames = false;
        // WriteAllText replaces any earlier report in the folder, and this line runs only once
        // every check above has passed.
        File.WriteAllText(Path.Combine(folder, "verification.txt"),
            $"Rendered {Width} x {Height}; interior font: {TitleFont.Family}; text zoom: {_settings.TextScale}.\n" +
            $"Native animation frames painted: {_animation.FramesPainted}.\n" +
            atRealTime +
            atRealTurnTiming +
            "All chapters; opening and turn frames; 24 scroll updates; opaque backgrounds; queued navigation; keyboard navigation passed.\n" +
            "Startup resize regression and real-clock opening/turn completion passed.\n" +
            afterRegress +
            pictures +
            rulers +
            sizes +
            _booksLine +
            settled +
            $"The window's edges are its picture's in all {edges.Item4} frames saved: at most {edges.Item1:0.0} from the line inside ({edges.Item3}), against {edges.Item2:0.0} between the next two.\n" +
            "JalleDex in front with ShōgunsBlade a fifth smaller at its left; the books changing places both ways, the other leaving to the side as one opens; both covers worn; each book's ribbons one colour; equal pages; ShōgunsBlade selection, shared option reflection, all its chapters, and return to JalleDex passed.\n" +
            "Live controls remain visible under one opaque animation canvas. No game host or settings writes.\n");
    }
}
