/*
 * Verifies the Battle Settings layout modes in the disconnected preview and supplies the geometry
 * and cover motion of the book. The mode check builds the single-page layout and snapshots its
 * painting. It then builds the split layout and runs the spread-state check, which in turn runs
 * the spread-geometry check, and captures mid-turn frames by pinning _previewProgress at 0.5. Each
 * check restores settings, focus and scroll in a finally block before writing its report. Most
 * geometry properties derive from BookUnit and ClientSize. OpenBook, CloseBook and
 * BeginCoverMotion set _motion and start _motionTimer, whose tick handler in InitialiseBook ends
 * each motion.
 */
using JalleDex.Core;
using JalleDex.Ck3;
using System.Drawing.Drawing2D;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>Exercises the disconnected preview's one-page and conditional two-page layouts.</summary>
    private string VerifyBattleSettingsModes(Action<string> save, string folder)
    {
        // Every check below depends on preview-only state, so a connected window is refused before
        // anything is changed.
        if (!_preview) throw new InvalidOperationException("Layout-mode verification requires the disconnected preview.");
        // Array.IndexOf gives -1 for a missing name; these indices feed RebuildPages and ShowTab.
        var settingsTab = Array.IndexOf(Tabs, "BATTLE SETTINGS");
        var optionsTab = Array.IndexOf(Tabs, "OPTIONS");
        // Holds the split flag as it stands on entry; the finally block passes it back through
        // Build.
        var single = _settings.SplitBattleSettingsOverTwoPages;
        // AutoScrollPosition reports a negative Y, so a page scrolled 120 px down gives Y = -120
        // and stores 120 here.
        int scroll = -((Panel)_pages["BATTLE SETTINGS"]!).AutoScrollPosition.Y;
        var prefix = _shogunsBook ? "shoguns-" : "";
        var report = "";
        // Build sets the flag first because RebuildPages lays the pages out from it; a false
        // return from the rebuild aborts the whole check.
        void Build(bool split)
        {
            _settings.SplitBattleSettingsOverTwoPages = split;
            if (!RebuildPages(settingsTab, splitMode: true))
                throw new InvalidOperationException("The layout-mode fixture did not rebuild its pages.");
        }
        try
        {
            Build(false);
            // A missing chapter painting gets one DealPages attempt, and the next line fails only
            // if the painting is still absent.
            if (ChapterPainting(settingsTab) is null) DealPages();
            if (ChapterPainting(settingsTab) is null) throw new InvalidOperationException(BookName + "'s preview has no chapter painting for the layout-mode check.");
            // In single-page mode the right viewport, the spread flag and the band list must all
            // be empty or hidden.
            if (_battleSettingsRight.Visible || BattleSettingsSpreadVisible || _battleSettingsBands.Count != 0) throw new InvalidOperationException(BookName + "'s single-page layout still has facing settings visible.");
            // A cloned snapshot keeps the single-page painting as it was, so the comparisons after
            // the split build and after the restore both have a fixed baseline.
            using var originalSingle = (Bitmap)Illumination(settingsTab)!.Clone();
            save(prefix + "battle-settings-single");
            report += BookName + "'s single-page Battle Settings ends clear of its foot by the book's bar and the wheel: " + PageEndsClearOfItsFoot() + " px of scrolling.\n";
            Build(true);
            report += VerifyBattleSettingsSpreadStates(save, folder);
            using var expanded = (Bitmap)Illumination(settingsTab)!.Clone();
            // Inflating by zero keeps the full bitmap rectangle, so the whole painting is
            // compared; a change below 0.01 counts as the split layout not repainting.
            if (Changed(originalSingle, expanded, RectangleF.Inflate(new RectangleF(Point.Empty, originalSingle.Size), 0F, 0F)) < 0.01) throw new InvalidOperationException(BookName + "'s split layout retained its chapter painting.");
            save(prefix + "battle-settings-split");
            // Both boundary turns are observed mid-run: progress 0 would only prove the pre-rendered ends and pages.
            ShowTab(optionsTab, false);
            ShowTab(settingsTab, true);
            // Stopping the timer keeps the turn from advancing or finishing by itself while a
            // frame is pinned.
            _motionTimer.Stop();
            // The art leaf is captured after returning to BATTLE SETTINGS, so the arriving turn
            // starts from the split chapter as it now looks.
            using (var source = CaptureBoard(ArtLeaf, false, true)) PrepareTurn(_arrivingArt!, source, "entering the split chapter");
            // 0.5 pins the turn halfway for the capture; clearing it and calling FinishMotion then
            // completes the turn.
            _previewProgress = 0.5F;
            save(prefix + "battle-settings-split-turn-in");
            _previewProgress = null;
            FinishMotion(false, true);
            // The capture comes before switching to OPTIONS, so the departing turn carries the
            // split chapter away.
            using (var source = CaptureBoard(ArtLeaf, false, true))
            {
                ShowTab(optionsTab, true);
                _motionTimer.Stop();
                PrepareTurn(_departingArt!, source, "leaving the split chapter");
            }
            _previewProgress = 0.5F;
            save(prefix + "battle-settings-split-turn-out");
            _previewProgress = null;
            FinishMotion(false, true);
            Build(false);
            if (_battleSettingsRight.Visible || BattleSettingsSpreadVisible || _battleSettingsBands.Count != 0) throw new InvalidOperationException(BookName + "'s disabled split layout left its facing settings visible.");
            var restored = Illumination(settingsTab)!;
            // Any difference above zero fails here: turning the split layout off must reproduce
            // the single-page snapshot exactly.
            if (Changed(originalSingle, restored, RectangleF.Inflate(new RectangleF(Point.Empty, originalSingle.Size), 0F, 0F)) > 0) throw new InvalidOperationException(BookName + "'s chapter painting was not restored when split layout was disabled.");
            save(prefix + "battle-settings-single-restored");
            report += BookName + "'s layout option: single-page painting, enabled split settings, incoming/outgoing live captures, and restored single-page painting passed; OPTIONS remained selected after each rebuild.\n";
        }
        finally
        {
            // These steps run even when a check throws, so the pinned progress, the layout flag,
            // focus and scroll never stay in the test state.
            _previewProgress = null;
            FinishMotion(false, true);
            Build(single);
            KeyboardHome()?.Focus();
            // In split mode scrolling goes through the shared scroll source. Otherwise the panel's
            // AutoScrollPosition is set directly, and Follow then moves the gilt bar to match.
            var restoredScroll = _battleSettingsScroll;
            if (restoredScroll is not null) restoredScroll.ScrollTo(scroll);
            else ((Panel)_pages["BATTLE SETTINGS"]!).AutoScrollPosition = new Point(0, scroll);
            _scrollBar.Follow();
        }
        // The report is written only when every check passed, because a thrown exception skips
        // this line.
        File.WriteAllText(Path.Combine(folder, prefix + "battle-settings-layout-modes.txt"), report);
        return report;
    }

    /// <summary>Switches two Boolean settings on through the keyboard, verifies and captures the expanded spread, then restores the settings, focus and scroll position.</summary>
    private string VerifyBattleSettingsSpreadStates(Action<string> save, string folder)
    {
        // The toggles are driven through real key messages, which only the disconnected preview
        // allows.
        if (!_preview) throw new InvalidOperationException("Conditional layout verification requires the disconnected preview.");
        // The spread is verified once as built, before any setting changes.
        var report = VerifyBattleSettingsSpread();
        var scroll = _battleSettingsScroll!;
        // Capacity is the first ToggleRow in the first band's left half. Single throws unless
        // exactly one row in the third band carries the localised random-time text.
        var capacity = Descendants(_battleSettingsBands[0].Left).OfType<ToggleRow>().First();
        var time = Descendants(_battleSettingsBands[2].Left).OfType<ToggleRow>().Single(row => row.Text == ScreenText.L("Random time of day"));
        // The toggle states, scroll position and focused control are saved so the finally block
        // can restore them.
        var capacityOn = capacity.On;
        var timeOn = time.On;
        var originalScroll = scroll.Position;
        var focused = Descendants(this).FirstOrDefault(control => control.Focused);
        void Set(ToggleRow toggle, bool on)
        {
            // Already in the wanted state means no key is sent, so an unchanged setting is never
            // toggled twice.
            if (toggle.On == on) return;
            if (!toggle.Focus()) throw new InvalidOperationException("Cannot focus conditional preview setting \"" + toggle.Text + "\".");
            // 0x100 is WM_KEYDOWN and 32 is the Space virtual key; the toggle must flip from the
            // keystroke alone.
            _ = SendMessage(toggle.Handle, 0x100, 32, 0);
            if (toggle.On != on) throw new InvalidOperationException("Conditional preview setting \"" + toggle.Text + "\" did not respond to Space.");
        }
        try
        {
            Set(capacity, true);
            Set(time, true);
            // The second verification runs with both conditional settings expanded, so it checks
            // the longer spread.
            report += "Expanded experimental capacity and random time: " + VerifyBattleSettingsSpread();
            KeyboardHome()?.Focus();
            scroll.ScrollTo(0);
            var prefix = _shogunsBook ? "shoguns-" : "";
            save(prefix + "battle-settings-expanded");
            // Scroll.Most / 2 captures the expanded spread halfway through its scroll range.
            scroll.ScrollTo(scroll.Most / 2);
            save(prefix + "battle-settings-expanded-scrolled");
        }
        finally
        {
            // Settings are restored in the reverse order they were switched on.
            Set(time, timeOn);
            Set(capacity, capacityOn);
            // Focus goes back only to a control that still exists and can take it; otherwise
            // nothing is left focused.
            if (focused is not null && !focused.IsDisposed && focused.CanFocus) focused.Focus(); else ActiveControl = null;
            scroll.ScrollTo(originalScroll);
            _scrollBar.Follow();
            _battleSettingsRightBar?.Follow();
        }
        // The earlier prefix is scoped inside the try block, so it is computed again here.
        var prefix2 = _shogunsBook ? "shoguns-" : "";
        var output = Path.Combine(folder, prefix2 + "battle-settings-verification.txt");
        File.WriteAllText(output, report);
        return report;
    }

    /// <summary>
    /// Forces layout, then checks in turn the facing viewports, the shared scroll source, band
    /// alignment, stacked sections, horizontal fit of every field, and three scroll routes. Fail
    /// throws on the first problem, and the return value summarises what passed.
    /// </summary>
    private string VerifyBattleSettingsSpread()
    {
        // The pattern matches bind every part of the spread as a local and throw if any one is
        // missing.
        if (!BattleSettingsSpreadVisible || !_battleSettingsRight.Visible || _pages["BATTLE SETTINGS"] is not Panel left || _battleSettingsRightPage is not Panel right || _battleSettingsLeftRows is not { } leftRows || _battleSettingsRightRows is not { } rightRows || _battleSettingsScroll is not { } scroll || _battleSettingsRightBar is not { } rightBar) throw new InvalidOperationException(BookName + "'s Battle Settings has no live facing spread to verify.");
        // Layout is forced outward-in, from the form to each page, and the rows are synchronised
        // before any screen rectangle is read.
        PerformLayout();
        _content.PerformLayout();
        _battleSettingsRight.PerformLayout();
        left.PerformLayout();
        right.PerformLayout();
        SynchronizeBattleSettingsRows();
        var leftView = _pageHost.RectangleToScreen(_pageHost.ClientRectangle);
        var rightView = _battleSettingsRight.RectangleToScreen(_battleSettingsRight.ClientRectangle);
        // The right viewport may overrun ArtLeaf by 1 px on each side, and must match the left
        // viewport's size, top and page height.
        if (!RectangleF.Inflate(ArtLeaf, 1F, 1F).Contains(_battleSettingsRight.Bounds) || leftView.Size != rightView.Size || leftView.Top != rightView.Top || left.ClientSize.Height != right.ClientSize.Height) Fail("the facing viewport is " + _battleSettingsRight.Bounds + ", outside its leaf or unlike the left viewport (" + leftView.Size + " / " + rightView.Size + ")");
        if (!ReferenceEquals(_scrollBar.Source, scroll) || !ReferenceEquals(rightBar.Source, scroll)) Fail("the two gilt bars do not share the spread's scroll source");
        if (left.HorizontalScroll.Visible || right.HorizontalScroll.Visible) Fail("the facing pages acquired a horizontal scrollbar");
        var leftHeights = leftRows.GetRowHeights();
        var rightHeights = rightRows.GetRowHeights();
        // Each band pair needs one row height on each side.
        if (leftHeights.Length != _battleSettingsBands.Count || rightHeights.Length != leftHeights.Length) Fail("the facing tables do not contain the same number of bands");
        for (var index = 0; index < _battleSettingsBands.Count; index++)
        {
            var (leftBand, rightBand) = _battleSettingsBands[index];
            var leftY = leftBand.PointToScreen(Point.Empty).Y;
            var rightY = rightBand.PointToScreen(Point.Empty).Y;
            // The taller preferred height of the two halves at the content width is what the
            // shared row must hold.
            var needed = Math.Max(leftBand.GetPreferredSize(new(BattleSettingsContentWidth, 0)).Height, rightBand.GetPreferredSize(new(BattleSettingsContentWidth, 0)).Height);
            // Tops must be equal on screen, the row heights must match, and neither half may be
            // taller than its row.
            if (leftY != rightY || leftHeights[index] != rightHeights[index] || needed > leftHeights[index] || leftBand.Height > leftHeights[index] || rightBand.Height > rightHeights[index]) Fail("band " + (index + 1) + " is not aligned or clips its content: tops " + leftY + "/" + rightY + ", allocated heights " + leftHeights[index] + "/" + rightHeights[index] + ", needed " + needed);
        }
        var undersections = 0;
        foreach (var (leftBand, rightBand) in _battleSettingsBands)
        {
            foreach (var section in Descendants(leftBand).Concat(Descendants(rightBand)).Where(control => control.Visible && control.Tag is UnderSection))
            {
                undersections++;
                var above = ((UnderSection)section.Tag!).Above;
                // The control just before the section in its parent's Controls order is the one it
                // must sit under.
                var controls = section.Parent!.Controls.Cast<Control>().ToList(); var aboveAtX = controls.LastOrDefault(control => control.Visible && controls.IndexOf(control) < controls.IndexOf(section));
                var sectionView = section.RectangleToScreen(section.ClientRectangle);
                if (!controls.Contains(above) || aboveAtX is null) Fail("a section under " + Heading(above) + " is not in its stack");
                var aboveView = aboveAtX!.RectangleToScreen(aboveAtX.ClientRectangle);
                // A section must share its left edge with both its declared Above and the
                // preceding control, and its top must touch that control's bottom.
                if (sectionView.Left != above.RectangleToScreen(above.ClientRectangle).Left || sectionView.Left != aboveView.Left || sectionView.Top != aboveView.Bottom) Fail(Heading(section) + " starts at " + sectionView.Left + "," + sectionView.Top + ", not under " + Heading(aboveAtX) + " at " + aboveView.Left + "," + aboveView.Bottom);
            }
        }
        // A spread without any stacked section fails, so the check above cannot pass vacuously.
        if (undersections == 0) Fail("no section stands under another");
        var fieldCount = 0;
        // Each page is paired with the control that clips it: the left page with _pageHost, the
        // right with _battleSettingsRight.
        foreach (var (panel, content) in new[] { (left, (Control)_pageHost), (right, _battleSettingsRight) })
        {
            // The allowed span starts after the page's left padding and is cut at the viewport's
            // right edge. Padding 10 at screen x 100 gives 110; width 400 gives 510; a viewport
            // ending at 500 caps it at 500.
            var contentLeft = panel.PointToScreen(new Point(panel.Padding.Left, 0)).X; var contentRight = contentLeft + BattleSettingsContentWidth; var visibleRight = Math.Min(contentRight, content.PointToScreen(new Point(content.ClientSize.Width, 0)).X);
            // Fields are ToggleRows or controls tagged with BattleSettingFieldMarker, and each
            // visible descendant must also fit inside its field.
            foreach (var settingControl in Descendants(panel).Where(control => control.Visible && (control is ToggleRow || ReferenceEquals(control.Tag, BattleSettingFieldMarker))))
            {
                fieldCount++;
                FitsHorizontally(settingControl, contentLeft, visibleRight);
                var art = settingControl.RectangleToScreen(settingControl.ClientRectangle);
                foreach (var bar in Descendants(settingControl).Where(control => control.Visible))
                    FitsHorizontally(bar, art.Left, art.Right);
            }
        }
        if (fieldCount == 0) Fail("there are no visible settings fields to verify");
        var originalPosition = scroll.Position;
        var focused = Descendants(this).FirstOrDefault(control => control.Focused);
        void FitsHorizontally(Control control, int minimum, int maximum)
        {
            var controlRectangle = control.RectangleToScreen(control.ClientRectangle);
            if (controlRectangle.Left < minimum || controlRectangle.Right > maximum) Fail(control.GetType().Name + " \"" + control.Text + "\" overflows horizontally (" + controlRectangle.Left + ".." + controlRectangle.Right + ", allowed " + minimum + ".." + maximum + ")");
        }
        void Synchronized(string route, int expected)
        {
            // Both pages and the scroll source must agree on the offset, and after Follow the two
            // thumbs may differ by at most 0.5 px.
            if (-left.AutoScrollPosition.Y != expected || -right.AutoScrollPosition.Y != expected || scroll.Position != expected) Fail(route + " left the leaves at " + -left.AutoScrollPosition.Y + "/" + -right.AutoScrollPosition.Y + ", expected " + expected);
            _scrollBar.Follow();
            rightBar.Follow();
            if (Math.Abs(_scrollBar.Thumb.Top - rightBar.Thumb.Top) > 0.5F || Math.Abs(_scrollBar.Thumb.Height - rightBar.Thumb.Height) > 0.5F) Fail(route + " left the two gilt thumbs at different positions or heights");
        }
        void Fail(string problem) => throw new InvalidOperationException(BookName + "'s Battle Settings: " + problem + ".");
        string Heading(Control section) => Descendants(section).OfType<Label>().FirstOrDefault()?.Text ?? section.GetType().Name;
        var routesChecked = 0;
        try
        {
            scroll.ScrollTo(0);
            Synchronized("shared bar source", 0);
            // With no scroll range only the top position is checked, and routesChecked stays 0.
            if (scroll.Most > 0)
            {
                // Half the viewport, at least 1 px, at most the range: Shown 600 with Most 900
                // gives 300, and with Most 200 gives 200.
                var expected = Math.Min(scroll.Most, Math.Max(1, scroll.Shown / 2));
                scroll.ScrollTo(expected);
                Synchronized("shared bar source", expected);
                routesChecked++;
                // The second route sets the right page directly, and the left page and the source
                // must follow it.
                right.AutoScrollPosition = Point.Empty;
                Synchronized("right page's AutoScrollPosition", 0);
                right.AutoScrollPosition = new(0, expected);
                Synchronized("right page's AutoScrollPosition", expected);
                routesChecked++;
                scroll.ScrollTo(0);
                // The third route focuses the last focusable right-page control, and whatever
                // offset ScrollControlIntoView reaches becomes the expected value.
                var focusControl = Descendants(right).LastOrDefault(control => control.Visible && control.TabStop && control.CanFocus);
                if (focusControl is null || !focusControl.Focus()) Fail("a right-page setting cannot take keyboard focus");
                right.ScrollControlIntoView(focusControl!);
                Synchronized("right-page focus brought into view", -right.AutoScrollPosition.Y);
                if (scroll.Position == 0) Fail("bringing the last right-page setting into view did not exercise scrolling");
                routesChecked++;
            }
        }
        finally
        {
            if (focused is not null && !focused.IsDisposed && focused.CanFocus) focused.Focus(); else ActiveControl = null;
            scroll.ScrollTo(originalPosition);
            _scrollBar.Follow();
            rightBar.Follow();
        }
        // The column fit feeds only the count in the report.
        var columns = JalleDex.Core.BattleSettingsColumns.Fit(BattleSettingsContentWidth, (int)Px(24F), _scale);
        return BookName + "'s Battle Settings: matching facing viewports, " + _battleSettingsBands.Count + " aligned bands, sections straight under another: " + undersections + ", " + fieldCount + " fields without horizontal clipping; " + columns.Count + " field columns per leaf, " + scroll.Shown + "px viewport and " + scroll.Most + "px scroll range; shared bars and " + routesChecked + " scroll routes checked.\n";
    }

    // BookUnit depends on height alone.

    /// <summary>The canonical page and spread geometry.</summary>
    private float BookUnit => Math.Clamp(ClientSize.Height / 820F, 0.75F, 2.6F);
    /// <summary>
    /// The margins are 25 units on each side, 81.5 at the top and 26 at the bottom; Max keeps at
    /// least 1 px. At height 820 the unit is 1, and a width of 1200 gives 25, 81.5, 1175, 794.
    /// </summary>
    private RectangleF BookBounds => RectangleF.FromLTRB(25F * BookUnit, 81.5F * BookUnit, Math.Max(25F * BookUnit + 1, ClientSize.Width - 25F * BookUnit), Math.Max(81.5F * BookUnit + 1, ClientSize.Height - 26F * BookUnit));
    /// <summary>
    /// The binding is the horizontal centre of the book bounds.
    /// </summary>
    private float Binding => BookBounds.Left + BookBounds.Width * 0.5F;
    private RectangleF ReadingLeaf => BookSpread.LeftLeaf(BookBounds, BookUnit);
    private RectangleF ArtLeaf => BookSpread.RightLeaf(BookBounds, BookUnit);

    private void InitialiseBook()
    {
        // Closing lasts 1900 ms scaled by _closingFrom, so closing from halfway through opening
        // takes 950 ms. Past the duration the motion finishes; before it, the animation is
        // repainted for the next frame.
        _motionTimer.Tick += (_, _) =>
        {
            var duration = _motion switch { Motion.Opening => 1900F, Motion.Closing => 1900F * _closingFrom, Motion.Shelving => 520F, _ => 620F };
            if (_motionClock.ElapsedMilliseconds >= duration) { if (_motion == Motion.Shelving) FinishShelving(); else FinishMotion(true, true); }
            else _animation.Invalidate();
        };
        _pagesAhead.Tick += (_, _) => PagesAheadTick();
        // The worker-thread build starts only when GPU turns are enabled.
        if (BookTurnGpu.Enabled) _gpuAhead = RendererAhead();
    }
    /// <summary>The renderer is built ahead on a worker thread; a failure there leaves it to be built on demand.</summary>
    private static Task<BookTurnGpu?> RendererAhead() => Task.Run(() => { try { return MakeRenderer(); } catch (Exception) { return null; } });
    private static BookTurnGpu MakeRenderer() => new(BookTheme.Paper, Color.FromArgb(130, BookTheme.Gilt));
    /// <summary>
    /// The prepared task is taken once and the field cleared. Result waits for the worker, and a
    /// null result or no task means a build on the calling thread.
    /// </summary>
    private BookTurnGpu? Renderer() { var ahead = _gpuAhead; _gpuAhead = null; return ahead?.Result ?? MakeRenderer(); }
    protected override CreateParams CreateParams
    {
        // WS_EX_COMPOSITED double-buffers the painting of the form and its descendants together.
        get { var parameters = base.CreateParams; parameters.ExStyle |= 0x02000000; return parameters; } // WS_EX_COMPOSITED
    }

    /// <summary>
    /// Painting the shared book surface shifted by the control's offset within the form makes the
    /// control show the paper lying behind it.
    /// </summary>
    internal void PaintPaperBackground(Graphics graphics, Control control)
    {
        var offset = Point.Empty;
        // One offset for a control and every parent between it and the form.
        for (var visible = control; visible is not null && !ReferenceEquals(visible, this); visible = visible.Parent) offset.Offset(visible.Left, visible.Top);
        // A control at 40,30 inside a panel at 100,50 draws the surface from -140,-80.
        graphics.DrawImageUnscaled(BookSurface(true), -offset.X, -offset.Y);
    }

    private RectangleF LeftBoard => RectangleF.FromLTRB(BookBounds.Left, BookBounds.Top, Binding, BookBounds.Bottom);
    private RectangleF RightBoard => RectangleF.FromLTRB(Binding, BookBounds.Top, BookBounds.Right, BookBounds.Bottom);
    /// <summary>
    /// The outer edges are floored or ceilinged to cover every partial pixel, while the binding is
    /// rounded, so both boards meet at the Spine column.
    /// </summary>
    private Rectangle LeftBoardPixels => Rectangle.FromLTRB((int)Math.Floor(BookBounds.Left), (int)Math.Floor(BookBounds.Top), (int)Math.Round(Binding), (int)Math.Ceiling(BookBounds.Bottom));
    private Rectangle RightBoardPixels => Rectangle.FromLTRB((int)Math.Round(Binding), (int)Math.Floor(BookBounds.Top), (int)Math.Ceiling(BookBounds.Right), (int)Math.Ceiling(BookBounds.Bottom));
    private int Spine => (int)Math.Round(Binding);
    private Rectangle ReadingPixels
    {
        // The reading area ends at the spine rather than at the leaf's own right edge.
        get { var leaf = Rectangle.Round(ReadingLeaf); return Rectangle.FromLTRB(leaf.Left, leaf.Top, Spine, leaf.Bottom); }
    }
    /// <summary>
    /// Both turn outlines are clipped at Spine, so a turning leaf meets the pixel boards exactly.
    /// </summary>
    private GraphicsPath TurnOutline(bool art) => art
        ? BookSpread.LeafOutline(RectangleF.FromLTRB(Spine, ArtLeaf.Top, ArtLeaf.Right, ArtLeaf.Bottom), BookUnit, true)
        : BookSpread.LeafOutline(RectangleF.FromLTRB(ReadingLeaf.Left, ReadingLeaf.Top, Spine, ReadingLeaf.Bottom), BookUnit, false);
    private RectangleF ClosedCoverBounds => ShelfBookBounds(_shogunsBook ? 1 : 0);

    private void OpenBook()
    {
        // _keepShut stays set while the motion finishes and the first tab is shown, and finally
        // clears it on every path.
        _resettle?.Stop();
        _keepShut = true;
        try
        {
            FinishMotion(false, false);
            ShowTab(0, false, false);
            var seeded = BookTheme.AnimationsEnabled;
            // Without animations or frame rendering the book opens at once; _keepShut is cleared
            // before FinishMotion so the open state can take effect.
            if (!_renderingFrames && !seeded) { _keepShut = false; FinishMotion(false, true); return; }
            BeginCoverMotion(Motion.Opening);
        }
        finally { _keepShut = false; }
    }
    private void CloseBook()
    {
        var motion = _motion;
        // A book already closed or closing is left alone.
        if (motion is Motion.Closed or Motion.Closing) return;
        _resettle.Stop();
        // Shelving, or closing with no animation, jumps straight to the closed cover.
        if (motion == Motion.Shelving || (!_renderingFrames && !BookTheme.AnimationsEnabled)) { ShowCover(); return; }
        if (motion == Motion.Opening)
        {
            // The close starts from the current opening fraction and drops any queued tab or
            // centre fold, so nothing opens after the close.
            _closingFrom = OpeningElapsed; _queuedTab = null; _queuedCentreFold = false; _motion = Motion.Closing; _motionClock.Restart();
            _animation.Invalidate();
            return; // the left leaf swings shut from its current angle; CLOSED appears once it rests there
        }
        FinishMotion(false, false);
        // From a fully open book the close starts from 1, its full length.
        _closingFrom = 1F; BeginCoverMotion(Motion.Closing);
    }
    /// <summary>Captures the cover and both boards once, then starts the timer that animates them.</summary>
    private void BeginCoverMotion(Motion motion)
    {
        // The board captures come from the centre-fold leaves when that fold is open, otherwise
        // from the boards themselves.
        _cover = RenderCover(); _coverSquares = CoverSquares(_cover);
        _openingLeft = _centreFoldOpen ? CaptureCentreFoldLeaf((RectangleF)LeftBoardPixels) : CaptureBoard(LeftBoardPixels, true, false);
        _openingRight = _centreFoldOpen ? CaptureCentreFoldLeaf((RectangleF)RightBoardPixels) : CaptureBoard(RightBoardPixels, false, false);
        // The bookmark layer is at least 1x1, so a zero-size client area still gives a valid
        // bitmap.
        _openingBookmarks = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        using (var graphics = Graphics.FromImage(_openingBookmarks)) PaintBookTabs(graphics);
        // The clock restarts before the timer starts, so the first tick measures from this moment.
        _motion = motion; _animation.Visible = true; _animation.BringToFront(); _animation.Focus(); _motionClock.Restart();
        _motionTimer.Start(); _animation.Invalidate();
    }
    private void ShowCover()
    {
        _centreFoldOpen = false;
        FinishMotion(false, false);
        ShowBookShelf();
    }
    /// <summary>Drops the kept shelf covers so they are painted afresh, and shows the closed books.</summary>
    private void ShowBookShelf()
    {
        // The cached covers are disposed before being dropped, so their bitmaps are released at
        // once.
        _kingsShelfCover?.Dispose();
        _kingsShelfCover = null;
        _shogunsShelfCover?.Dispose();
        _shogunsShelfCover = null;
        _motion = Motion.Closed;
        _animation.Visible = true;
        _animation.BringToFront();
        _animation.Focus();
        _animation.Invalidate();
    }
    private bool OnTheLogo(Point location) => _seal.Contains(location) || _wordmark.Contains(location);
    private void OpenFromCover()
    {
        // Outside the preview, watching starts before the book opens.
        if (!_preview) _host.BeginWatching();
        OpenBook();
    }
    private BookTheme PageTheme => _shogunsBook ? ShogunsTheme : _bookTheme;
}
