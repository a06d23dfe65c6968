/*
 * Builds a cached picture of the open book's centre fold and runs a scripted self-test of that
 * fold in both books, saving PNG frames and a checks.txt into a folder. ExportCentreFoldPreview
 * opens each book in turn and drives the form with synthetic mouse presses, command keys, a resize
 * and chapter changes. After each action it calls FinishMotion so the turn has landed before it
 * reads state such as _centreFoldOpen, _tab, _motion and _animation.Visible.
 * CheckPictureMeetsThePage samples pixels from the CentreFoldSurface cache, and
 * ExerciseCentreFoldTab presses the fold's own tab and follows the painting order. Any failed
 * check throws InvalidOperationException, and the strings the checks return are appended to
 * checks.txt.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Orchestration;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>The open book's spread with the centre fold's painting printed on it, drawn
    /// again only when the book's surface behind it has changed.</summary>
    private Bitmap CentreFoldSurface()
    {
        // The cache is reused only while BookSurface hands back the very same object; any other
        // instance, for example after a resize, forces a full redraw below.
        var source = BookSurface(true);
        if (_centreFoldSurface is not null && ReferenceEquals(source, _centreFoldSource))
        {
            return _centreFoldSurface;
        }
        // The old bitmap is released before it is replaced, because this method alone owns it.
        _centreFoldSurface?.Dispose();
        // Math.Max keeps both sides at least 1 pixel, since a Bitmap cannot be zero-sized and a
        // minimised form can report a zero client size.
        _centreFoldSurface = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(_centreFoldSurface);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The book surface is laid down first and the painting is printed over it, so the order of
        // these two calls matters.
        EdgeToEdge.Lay(graphics, source, 0, 0);
        LoadingWindow.PaintBookPicture(graphics, BookBounds, BookUnit,
                                       _shogunsBook ? LoadingWindow.Look.Straight : LoadingWindow.Look.Imitation,
                                       null, true, false, true, true, _centreFoldPainting);
        // The source is recorded only after drawing succeeds, so a failed draw leaves the cache to
        // be rebuilt on the next call.
        _centreFoldSource = source;
        return _centreFoldSurface;
    }

    /// <summary>Writes the chapters and the open centre fold of both books into
    /// <paramref name="folder"/>, checking on the way the fold's button, its keys, a resize,
    /// the returns to every chapter and to the shelf, and lists the checks passed in
    /// <c>checks.txt</c>.</summary>
    internal void ExportCentreFoldPreview(string folder)
    {
        Directory.CreateDirectory(folder);
        _resettle.Stop();       // nothing is mid-settle while this sequences a turn at a time
        _renderingFrames = true;
        var results = new System.Collections.Generic.List<string>();
        // JalleDex runs first (false), then ShōgunsBlade (true); the book chosen here picks every
        // file name prefix below.
        foreach (var shogunsBook in new[] { false, true })
        {
            OpenSelectedBook(shogunsBook);
            FinishMotion();
            ShowTab(2, false, false);                    // chapter III's page
            // Refresh paints the form synchronously before the capture; while the animation
            // overlay is up it holds the picture, so that control is captured instead of the form.
            Bitmap Frame()                               // the form as a still, painting time or not
            {
                var image = new Bitmap(ClientSize.Width, ClientSize.Height);
                Refresh();
                if (_animation.Visible)
                {
                    _animation.DrawToBitmap(image, ClientRectangle);
                }
                else
                {
                    base.DrawToBitmap(image, ClientRectangle);
                }
                return image;
            }
            using (var cover = Frame())
            {
                cover.Save(Path.Combine(folder,
                    shogunsBook ? "shogunsblade-chapters.png" : "jalledex-chapters.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            // The bounds are copied to an array so that the comparison after the fold opens can
            // tell whether any chapter button moved.
            var tabBounds = _tabBounds.ToArray();
            var tab = _centreFoldTab;
            var slit = 5f * BookUnit;                   // the gap the tab keeps from the buttons
            // With BookUnit 2, the tab must be 40 wide, start 10 right of III and end 10 left of
            // IV, which only fits a 60-pixel III/IV gap; it must also share III's top and bottom,
            // and the first and last buttons must be equally wide.
            if (Math.Abs(tab.Width - 20f * BookUnit) > 0.01f
                || Math.Abs(tab.Left - (tabBounds[2].Right + slit)) > 0.01f
                || Math.Abs(tab.Right - (tabBounds[3].Left - slit)) > 0.01f
                || tab.Top != tabBounds[2].Top || tab.Bottom != tabBounds[2].Bottom
                || Math.Abs(tabBounds[0].Width - tabBounds[^1].Width) > 0.01f)
            {
                throw new InvalidOperationException(ScreenText.L("The centre-fold tab no longer stands between III and IV, a chapter's gap and a chapter's height."));
            }
            // The click lands on the tab's centre, with its coordinates truncated to whole pixels.
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (int)(tab.Left + tab.Width / 2), (int)(tab.Top + tab.Height / 2), 0));
            // The check runs before FinishMotion, so it proves the click started a turn rather
            // than jumping straight to the fold.
            if (_motion != Motion.Turning)
            {
                throw new InvalidOperationException(ScreenText.L("Clicking the centre fold skipped its page turn."));
            }
            FinishMotion();
            // Once settled, the fold must be open with the animation overlay and the live content
            // both visible and the motion back at Closed.
            if (!_centreFoldOpen || !_animation.Visible || !_content.Visible || _motion != Motion.Closed)
            {
                throw new InvalidOperationException(ScreenText.L("The thin centre-fold button did not show the spread over the live pages."));
            }
            using (var open = Frame())
            {
                open.Save(Path.Combine(folder,
                    shogunsBook ? "shogunsblade-centre-fold.png" : "jalledex-centre-fold.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            // The edge check runs while the fold is open, on the same cached spread the window
            // shows.
            CheckPictureMeetsThePage(folder, shogunsBook ? "shogunsblade" : "jalledex");
            if (!_tabBounds.SequenceEqual(tabBounds))
            {
                throw new InvalidOperationException(ScreenText.L("Opening the centre fold moved a chapter button."));
            }
            // Index 3 is chapter IV; once the turn lands, the check below expects its page, keyed
            // "OPTIONS", to be visible.
            var toDetails = _tabBounds[3];               // leaving the fold for chapter IV
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (int)(toDetails.Left + toDetails.Width / 2), (int)(toDetails.Top + toDetails.Height / 2), 0));
            if (_motion != Motion.Turning)
            {
                throw new InvalidOperationException(ScreenText.L("Leaving the centre fold skipped its page turn."));
            }
            FinishMotion();
            if (_centreFoldOpen || _animation.Visible || _tab != 3 || !_pages["OPTIONS"].Visible)
            {
                throw new InvalidOperationException(ScreenText.L("Chapter IV did not return from the centre fold to its live controls."));
            }
            // One blank Message is reused for every simulated key in this run.
            var reader = new Message();
            ProcessCmdKey(ref reader, Keys.Control | Keys.D0); // Ctrl+0 flips straight between the chapter and its fold
            FinishMotion();
            if (!_centreFoldOpen)
            {
                throw new InvalidOperationException(ScreenText.L("Ctrl+0 did not open the centre fold."));
            }
            var about = Size;
            // For example, a 1200×800 form shrinks to 1160×780, unless MinimumSize stops it first.
            Size = new Size(Math.Max(MinimumSize.Width, Width - 40), Math.Max(MinimumSize.Height, Height - 20));
            // The timer is stopped and Resettle is called directly, so the layout settles now
            // instead of on a later tick.
            _resettle.Stop();
            Resettle(true);
            if (!_centreFoldOpen || !_animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.L("A resize or text reflow lost the centre fold."));
            }
            // The cache must have been rebuilt for the new client size, which works only because
            // the resize gives BookSurface a new source object.
            if (CentreFoldSurface().Size != ClientSize)
            {
                throw new InvalidOperationException(ScreenText.L("The centre fold kept its old size after resizing."));
            }
            Size = about;
            _resettle.Stop();
            Resettle(true);
            // From the open fold, Alt+Left must land on chapter III (_tab 2) and Alt+Right below
            // on chapter IV.
            ProcessCmdKey(ref reader, Keys.Alt | Keys.Left);   // Alt+←
            FinishMotion();
            if (_centreFoldOpen || _tab != 2 || _animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.L("Leaving the centre fold to chapter III failed."));
            }
            // Each exit closes the fold, so it is reopened before the next way out is tried.
            ShowCentreFold(false);
            ProcessCmdKey(ref reader, Keys.Alt | Keys.Right);  // Alt+→
            FinishMotion();
            if (_centreFoldOpen || _tab != 3 || _animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.L("Leaving the centre fold to chapter IV failed."));
            }
            ShowCentreFold(false);
            ProcessCmdKey(ref reader, Keys.Escape);
            FinishMotion();
            if (_centreFoldOpen || !Visible || _animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.L("Escape failed to return to the chapter."));
            }
            // Every chapter in Tabs must be reachable straight from the open fold, with its live
            // page visible afterwards.
            for (var t = 0; t < Tabs.Length; t++)
            {
                ShowCentreFold(false);
                ShowTab(t, true, false);
                FinishMotion();
                if (_centreFoldOpen || _animation.Visible || !_pages[Tabs[t]].Visible)
                {
                    throw new InvalidOperationException(ScreenText.F($"Returning from the centre fold to chapter {Numerals[t]} failed."));
                }
            }
            ShowCentreFold(false);
            // Ctrl+0 opened the fold earlier; pressed again here it must close it.
            ProcessCmdKey(ref reader, Keys.Control | Keys.D0);
            FinishMotion();
            if (_centreFoldOpen || _animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.L("Ctrl+0 did not return to the chapter."));
            }
            results.Add(ExerciseCentreFoldTurns(folder, shogunsBook ? "shogunsblade" : "jalledex"));
            results.Add(ExerciseCentreFoldTab(folder, shogunsBook ? "shogunsblade" : "jalledex"));
            ShowCentreFold(false);
            // The shelf must leave no fold open and no motion running, so the next book starts
            // clean.
            ShowCover();                                // the bookshelf, for the next book's run
            if (_centreFoldOpen || _motion != Motion.Closed)
            {
                throw new InvalidOperationException(ScreenText.L("The centre fold did not return to the book shelf."));
            }
        }
        // The file holds a fixed summary line, then one line per string returned by each book's
        // exercises.
        File.WriteAllText(Path.Combine(folder, "checks.txt"),
            ScreenText.L("Both books: thin button in the existing III/IV gap; unchanged chapter positions; artwork-only spread; the printed painting meets the page without a line; all six chapter returns; Ctrl+0 both ways; resize/reflow and cache size; Alt+Left/Right; Escape; shelf return; centre-fold turns both ways on either side of III/IV; normal chapter turns; correct artwork at the start, middle and end; GPU/software agreement; no light line down the spine in any frame of a turn; real-clock animation; latest-click queue; resize during a turn passed. JalleDex's tab on the fold turns its paintings on from III and back from IV, round past either end, letting go a press mid-turn; ShōgunsBlade's goes back to III.\n")
            + string.Join("\n", results) + "\n");
    }

    /// <summary>Checks that the painting on the centre fold meets the page round it without
    /// a line: along each edge, the step from just inside the picture to just outside it may
    /// be no larger than the steps the page itself shows.  The spread is saved beside the
    /// error when it fails.</summary>
    private void CheckPictureMeetsThePage(string folder, string book)
    {
        var spread = CentreFoldSurface();
        // The picture's rectangle is rounded to whole pixels so the sample points below fall on
        // real pixels.
        var box = Rectangle.Round(LoadingWindow.PictureBox(BookBounds, BookUnit, _shogunsBook));
        // Each edge is sampled 2 pixels inside and 2 pixels outside the picture, plus on the
        // picture's middle line at the same position, running along the edge with 2 pixels cut
        // from each corner.
        var runs = new (string Edge, Func<int, Point> Inward, Func<int, Point> Outward, Func<int, Point> Across, int From, int To)[]
        {
            ("top", i => new Point(i, box.Top + 2), i => new Point(i, box.Top - 2),
             i => new Point(i, (box.Top + box.Bottom) / 2), box.Left + 2, box.Right - 2),
            ("bottom", i => new Point(i, box.Bottom - 2), i => new Point(i, box.Bottom + 2),
             i => new Point(i, (box.Top + box.Bottom) / 2), box.Left + 2, box.Right - 2),
            ("left", i => new Point(box.Left + 2, i), i => new Point(box.Left - 2, i),
             i => new Point((box.Left + box.Right) / 2, i), box.Top + 2, box.Bottom - 2),
            ("right", i => new Point(box.Right - 2, i), i => new Point(box.Right + 2, i),
             i => new Point((box.Left + box.Right) / 2, i), box.Top + 2, box.Bottom - 2),
        };
        // For each edge, worst is the largest inside-to-outside step and control is the largest
        // step the page beside that edge shows against the middle line.
        foreach (var (edge, inward, outward, across, from, to) in runs)
        {
            var worst = 0d;
            var worstAt = 0;
            var control = 0d;
            for (var i = from; i < to; i++)
            {
                var outside = spread.GetPixel(outward(i).X, outward(i).Y);
                var step = Stepness(spread.GetPixel(inward(i).X, inward(i).Y), outside);
                if (step > worst)
                {
                    worst = step;
                    worstAt = i;
                }
                // control is the largest difference between the outside sample and the picture's
                // middle-line sample found anywhere along this edge.
                control = Math.Max(control, Stepness(outside, spread.GetPixel(across(i).X, across(i).Y)));
            }
            // Two levels of slack are allowed, so a worst of 12.3 against a control of 9.0 fails,
            // while 10.9 would pass.
            if (worst > control + 2)
            {
                // The spread is saved before throwing, so the failing image sits beside the error.
                spread.Save(Path.Combine(folder, book + "-picture-edge-error.png"), System.Drawing.Imaging.ImageFormat.Png);
                throw new InvalidOperationException(ScreenText.F($"{book}: the painting's {edge} edge steps {worst:F1} levels from the page beside it at {worstAt}, where the page itself steps at most {control:F1}: a line round the picture."));
            }
        }

        // Mean absolute difference over R, G and B, from 0 to 255; (10,20,30) against (13,20,24)
        // gives (3+0+6)/3 = 3.
        double Stepness(Color a, Color b) => (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B)) / 3d;
    }

    /// <summary>Works the tab on the centre fold the way a reader would.  ShōgunsBlade's tab
    /// goes back to chapter III.  JalleDex's turns through every painting, on from chapter
    /// III and back from chapter IV, with a second press during each turn that must not be
    /// kept; it saves a frame halfway through the first turn each way and one of each painting
    /// turned on to.</summary>
    private string ExerciseCentreFoldTab(string folder, string book)
    {
        Refresh();
        // The tab's centre is rounded once and then reused by every Press below.
        var tab = Point.Round(new PointF(_centreFoldTab.Left + _centreFoldTab.Width / 2,
                                         _centreFoldTab.Top + _centreFoldTab.Height / 2));
        // ShōgunsBlade's tab goes back to chapter III.
        if (_shogunsBook)
        {
            // For ShōgunsBlade the fold is opened from chapter III, and a single press on its tab
            // must return there.
            ShowTab(2, false, false);
            ShowCentreFold(false);
            Press();
            FinishMotion(true);
            if (_centreFoldOpen || _tab != 2 || _animation.Visible)
            {
                throw new InvalidOperationException(ScreenText.F($"{book}: the tab on the fold did not go back to chapter III."));
            }
            return ScreenText.F($"{book}: the tab on the fold goes back to III");
        }
        // JalleDex's tab turns through its paintings, one a press.
        var story = BookArtworkImage.Artworks.Select(art => art.Id).ToList();
        void Press()
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, tab.X, tab.Y, 0));
        }
        // Unlike the export's Frame, this one captures only the animation overlay, which holds the
        // fold while it is open.
        Bitmap Frame()
        {
            var image = new Bitmap(ClientSize.Width, ClientSize.Height);
            _animation.DrawToBitmap(image, ClientRectangle);
            return image;
        }
        // Both images are shrunk to 32×32 and the mean per-channel difference is returned; if
        // every pixel differs by 12 in one channel only, the result is 12/3 = 4.
        double Apart(Bitmap first, Bitmap second)
        {
            using var a = new Bitmap(first, new Size(32, 32));
            using var b = new Bitmap(second, a.Size);
            long sum = 0;
            for (var y = 0; y < a.Height; y++)
            {
                for (var x = 0; x < a.Width; x++)
                {
                    var c = a.GetPixel(x, y);
                    var d = b.GetPixel(x, y);
                    sum += Math.Abs(c.R - d.R) + Math.Abs(c.G - d.G) + Math.Abs(c.B - d.B);
                }
            }

            return sum / (a.Width * a.Height * 3.0);
        }

        // Turning through paintings needs at least two of them in the catalogue.
        if (story.Count < 2)
        {
            throw new InvalidOperationException(ScreenText.F($"{book}: {story.Count} painting(s) in the catalogue, nothing to turn to."));
        }
        var moved = new System.Collections.Generic.List<string>();
        // Chapter III turns the paintings on (forward), and chapter IV turns them back.
        foreach (var (from, forward) in new[] { (2, true), (3, false) })
        {
            ShowTab(from, false, false);
            ShowCentreFold(false);
            // After story.Count presses the fold must come back round to this starting painting.
            var shown = _centreFoldPainting?.Artwork.Id ?? throw new InvalidOperationException(ScreenText.F($"{book}: no painting on the fold."));
            for (var step = 0; step < story.Count; step++)
            {
                var shownBefore = _centreFoldPainting!.Artwork.Id;
                // The leaf is captured before the press, so it can be compared with the leaf after
                // the turn.
                using var leafBefore = CaptureCentreFoldLeaf(ArtLeaf);
                Press();
                // With the timer stopped, the turn stays mid-flight while its state and the
                // halfway frame are checked.
                _motionTimer.Stop();                 // hold the turn short of landing, so the window keeps its image still
                if (_motion != Motion.Turning || _turnForward != forward || !_centreFoldOpen)
                {
                    throw new InvalidOperationException(ScreenText.F($"{book}: the tab on the fold from {Numerals[from]} did not turn a leaf {(forward ? ScreenText.A("on") : ScreenText.A("back"))}."));
                }
                if (step == 0)                        // once is enough to prove the leaf still shows something as it goes
                {
                    // _previewProgress forces the frame to be drawn at halfway and is cleared
                    // again right after the capture.
                    _previewProgress = 0.5f;
                    using var turning = Frame();
                    turning.Save(Path.Combine(folder, book + "-tab-" + (forward ? "on" : "back") + "-turning.png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                    _previewProgress = null;
                }
                // This second press arrives mid-turn; the check after landing requires _queuedTab
                // to be null, so it was not kept.
                Press();                              // a press during the turn, which must not be kept
                FinishMotion(true);
                // The index wraps at both ends: with 5 paintings, going back from index 0 gives (0
                // − 1 + 5) % 5 = 4.
                var next = story[(story.IndexOf(shownBefore) + (forward ? 1 : -1) + story.Count) % story.Count];
                // The landed painting must also have been stored in the settings as
                // LastBookArtwork.
                if (_centreFoldPainting?.Artwork.Id != next || _settings.LastBookArtwork != next)
                {
                    throw new InvalidOperationException(ScreenText.F($"{book}: from {shownBefore} the tab turned to {_centreFoldPainting?.Artwork.Id ?? ScreenText.A("nothing")}, not {next}."));
                }
                if (!_centreFoldOpen || !_animation.Visible || _motion != Motion.Closed || _queuedTab is not null)
                {
                    throw new InvalidOperationException(ScreenText.F($"{book}: the tab's turn did not land on the fold, or a press during it was kept."));
                }
                using var leafAfter = CaptureCentreFoldLeaf(ArtLeaf);
                // A mean difference under 4 levels means the leaf did not visibly change to the
                // new painting.
                if (Apart(leafBefore, leafAfter) < 4)
                {
                    throw new InvalidOperationException(ScreenText.F($"{book}: the fold still shows {shownBefore} after turning to {next}."));
                }
                // Frames are saved only on the forward pass, which already covers every painting
                // once.
                if (forward)                          // each painting, as turned on to
                {
                    using var stubs = Frame();
                    stubs.Save(Path.Combine(folder, book + "-centre-fold-" + next + ".png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
                moved.Add(next);
            }
            // A full lap of presses must bring the fold back to the painting it started on.
            if (_centreFoldPainting?.Artwork.Id != shown)
            {
                throw new InvalidOperationException(ScreenText.F($"{book}: {story.Count} presses from {Numerals[from]} did not come round to {shown}."));
            }
        }
        return ScreenText.F($"{book}: the tab on the fold turned {string.Join(", ", moved)}");
    }
}
