/*
 * Drives a self-test of centre-fold and chapter page turns, stepping each turn by hand and
 * throwing on the first visual or state fault, and builds and runs the battle chronicle page. The
 * chronicle is read from the battles folder and the archived staged requests, narrowed to the
 * current book, summed into a totals line and handed to a list. The chosen battle is held by its
 * id, so it survives a refill. RefreshChronicle refills only when the folder's write time changes.
 * Thumbnails, the chosen snip and leaf snapshots live in fields and are disposed or forgotten when
 * their inputs change.
 */
using System.Drawing.Imaging;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Orchestration;

namespace JalleDex.Host;

sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Turns to and from the centre fold and between chapters, one frame at a time. Each
    /// frame is checked for a light line down the spine and for the right leaves, and GPU
    /// frames are compared with software ones. Then the fold is opened on the real UI
    /// clock, queued selections are tried, and a resize is made during a fold turn.
    /// </summary>
    string ExerciseCentreFoldTurns(string folder, string book)
    {
        // Crops both bitmaps to the part of area that lies inside both, scales each crop to 64 x
        // 64 and averages the absolute red, green and blue differences over every pixel. The
        // result is on a 0–255 scale. For example, if every pixel differs by 12 in red only, the
        // result is 12 / 3 = 4, which callers still pass because they fail only above 4.
        double MeanDifference(Bitmap first, Bitmap second, RectangleF area)
        {
            var shared = Rectangle.Intersect(
                Rectangle.Round(area),
                new Rectangle(0, 0, Math.Min(first.Width, second.Width), Math.Min(first.Height, second.Height)));
            using var a = first.Clone(shared, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var b = second.Clone(shared, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var firstSmall = new Bitmap(a, new Size(64, 64));
            using var secondSmall = new Bitmap(b, firstSmall.Size);
            long total = 0;
            for (int y = 0; y < firstSmall.Height; y++)
                for (int x = 0; x < firstSmall.Width; x++)
                {
                    var left = firstSmall.GetPixel(x, y);
                    var right = secondSmall.GetPixel(x, y);
                    total += Math.Abs(left.R - right.R) + Math.Abs(left.G - right.G) + Math.Abs(left.B - right.B);
                }
            // Dividing by 64 * 64 * 3 turns the summed channel differences into a mean per
            // channel.
            return total / (firstSmall.Width * firstSmall.Height * 3d);
        }

        string shots = Path.Combine(folder, "turn-frames");
        // Frames are written to disk only when the client area is at most 1600 x 1000.
        bool captureFrames = ClientSize.Width <= 1600 && ClientSize.Height <= 1000;
        if (captureFrames) Directory.CreateDirectory(shots);
        // Collects every spine failure from every turn, so all of them are thrown together after
        // the loop rather than at the first one.
        var spineLines = new List<string>();

        Bitmap Frame()
        {
            var frame = new Bitmap(ClientSize.Width, ClientSize.Height);
            _animation.DrawToBitmap(frame, ClientRectangle);
            return frame;
        }
        Bitmap SoftwareFrame()
        {
            // Renders the same state without the GPU path. The finally block clears the flag even
            // if drawing throws, so later frames are not left in software mode.
            _softwareOnly = true;
            try { return Frame(); } finally { _softwareOnly = false; }
        }
        // Samples the six columns from Spine - 3 to Spine + 2 over the middle four fifths of the
        // picture box, as mean brightness. For each of the four inner columns it takes, row by
        // row, how much lighter that column is than its brighter neighbour. A median lift above 8
        // is logged as a light line. Returns the largest median seen. Example: a column 10 levels
        // lighter on more than half the rows gives a median of 10 and is reported as column mid -
        // 3 + x.
        double SpineLine(Bitmap frame, string context)
        {
            int mid = Spine;
            var picture = Rectangle.Round(LoadingWindow.PictureBox(BookBounds, BookUnit, _shogunsBook));
            // For a picture 500 high, the rows start 50 below its top and 400 rows are taken.
            var rows = Enumerable.Range(picture.Top + picture.Height / 10, picture.Height * 4 / 5).ToArray();
            double[][] light = Enumerable.Range(mid - 3, 6)
                .Select(x => rows.Select(y => { var c = frame.GetPixel(x, y); return (c.R + c.G + c.B) / 3.0; }).ToArray())
                .ToArray();
            double worst = double.MinValue;
            // How much lighter each column is than both its neighbours, at the median row.
            for (int x = 1; x < light.Length - 1; x++)
            {
                var margins = Enumerable.Range(0, rows.Length)
                    .Select(y => light[x][y] - Math.Max(light[x - 1][y], light[x + 1][y])).OrderBy(x => x).ToArray();
                // The median ignores a minority of bright rows, such as art crossing the spine,
                // and flags only a line that runs down most of the height.
                double lift = margins[margins.Length / 2];
                worst = Math.Max(worst, lift);
                if (lift > 8)
                {
                    if (spineLines.Count == 0)
                        frame.Save(Path.Combine(folder, book + "-spine-line-error.png"), ImageFormat.Png);
                    spineLines.Add(ScreenText.F($"{context}: column {mid - 3 + x} is {lift:F1} levels lighter than the columns either side of it."));
                }
            }
            return worst;
        }
        // Crops the frame to the leaf and compares the crop with the expected bitmap. Above 4 it
        // saves both images and throws.
        void AssertLeaf(Bitmap frame, Bitmap expected, RectangleF leaf, string context)
        {
            var rectangle = Rectangle.Round(leaf);
            using var shown = frame.Clone(rectangle, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            double differs = MeanDifference(shown, expected, new RectangleF(PointF.Empty, shown.Size));
            if (differs > 4)
            {
                shown.Save(Path.Combine(folder, "leaf-shown-error.png"), ImageFormat.Png);
                expected.Save(Path.Combine(folder, "leaf-expected-error.png"), ImageFormat.Png);
                throw new InvalidOperationException(
                    ScreenText.F($"{context}: wrong chapter or centre-fold artwork (mean RGB difference {differs:F1}/255)."));
            }
        }
        var worstMarginByTurn = new List<string>();
        // Chapter indices with -1 for the fold: chapter 2 to the fold and back, chapter 3 to the
        // fold and back, then chapter 0 to 1 and back.
        foreach (var (from, to) in new[] { (2, -1), (-1, 3), (3, -1), (-1, 2), (0, 1), (1, 0) })
        {
            // The first call, with false, puts the book on the starting page. The second, with
            // true, must leave a turn in progress, as checked below. Stopping the timer leaves
            // _previewProgress as the only thing advancing the turn.
            if (from < 0) ShowCentreFold(false); else ShowTab(from, false, false);
            if (to < 0) ShowCentreFold(true); else ShowTab(to, true, false);
            _motionTimer.Stop();
            // The fold ranks as 2.5, between chapters 2 and 3. So 2 to the fold is forward (2.5 >
            // 2) and 3 to the fold is backward (2.5 > 3 is false).
            bool forward = (to < 0 ? 2.5 : to) > (from < 0 ? 2.5 : from);
            if (_motion != Motion.Turning || _turnForward != forward
                || _departingPage == null || _arrivingPage == null)
                throw new InvalidOperationException(ScreenText.F($"{book}: wrong turn from {from} to {to}."));
            string label = ScreenText.F($"{(from < 0 ? ScreenText.A("fold") : Numerals[from])} to {(to < 0 ? ScreenText.A("fold") : Numerals[to])}");
            double worst = double.MinValue, software = double.MinValue;
            // Progress is set to step / 12, matching the "/12" in the messages.
            for (int step = 0; step <= HtTop; step++)
            {
                _previewProgress = step / 12f;
                using var frame = Frame();
                // Every frame also confirms that the live content and the animation control are
                // still shown and that the animation covers the whole client area.
                if (!_content.Visible || !_animation.Visible
                    || _animation.Bounds != ClientRectangle)
                    throw new InvalidOperationException(ScreenText.L("A centre-fold turn uncovered the live controls."));
                // A software copy of the same step is drawn only when the frame went through the
                // GPU, so the two renderers can be compared.
                bool gpuFrame = BookTurnGpu.Enabled && !_gpuFailed;
                using var comparison = gpuFrame ? SoftwareFrame() : null;
                worst = Math.Max(worst, SpineLine(frame,
                    $"{book}: {label}, {step}/12, {(gpuFrame ? ScreenText.A("GPU") : ScreenText.A("software"))}"));
                if (comparison != null)
                    software = Math.Max(software, SpineLine(comparison,
                        ScreenText.F($"{book}: {label}, {step}/12, software")));
                // Leaves are checked at the first step, at step 6 and at the last step. By
                // precedence, the right leaf expects TurnArt(true) at step 0 and at step 6 of a
                // backward turn, and TurnArt(false) otherwise. The left leaf expects the departing
                // page first and the arriving page last, and is not checked at step 6.
                if (step == 0 || step == 6 || step == HtTop)
                {
                    AssertLeaf(frame, TurnArt(step == 0 || step == 6 && !forward), ArtLeaf,
                        ScreenText.F($"{book}: right leaf, {from} to {to}, {step}/12"));
                    if (step != 6)
                        AssertLeaf(frame, step == 0 ? _departingPage : _arrivingPage,
                            ReadingPixels, ScreenText.F($"{book}: left leaf, {from} to {to}, {step}/12"));
                    if (comparison != null)
                    {
                        // GPU and software frames are compared over the whole book, and only at
                        // these three steps.
                        double differs = MeanDifference(frame, comparison, BookBounds);
                        if (differs > 4)
                        {
                            frame.Save(Path.Combine(folder, "turn-card-error.png"), ImageFormat.Png);
                            comparison.Save(Path.Combine(folder, "turn-software-error.png"), ImageFormat.Png);
                            throw new InvalidOperationException(
                                ScreenText.F($"{book}: the turn from {from} to {to} differs on the GPU and in software at {step}/12 (mean RGB difference {differs:F1}/255)."));
                        }
                    }
                }
                // Only turns to or from the fold are saved as numbered frames.
                if (captureFrames && (from < 0 || to < 0))
                    frame.Save(Path.Combine(shots, $"{book}-{(from < 0 ? "fold" : Numerals[from].ToLowerInvariant())}-{(to < 0 ? "fold" : Numerals[to].ToLowerInvariant())}-{step:000}.png"),
                        ImageFormat.Png);
            }
            _previewProgress = null;
            // After the manual steps, finishing the motion must leave the fold open, with the
            // animation shown, exactly when the destination was the fold.
            FinishMotion(false, true);
            if (_centreFoldOpen != (to < 0) || _animation.Visible != (to < 0))
                throw new InvalidOperationException(ScreenText.F($"{book}: the turn did not land on its selected page."));
            // Adds the worst GPU margin, followed by "/software" when software frames were drawn
            // for this turn.
            worstMarginByTurn.Add(ScreenText.F($"{label} {worst:F1}{(software > double.MinValue ? $"/{software:F1}" : "")}"));
        }
        if (spineLines.Count > 0)
            throw new InvalidOperationException(book + ": a light line down the spine as a leaf turned:\n" + string.Join("\n", spineLines));

        // Opening the fold on the real UI clock: the animation paints and finishes
        // without any simulated tick.
        ShowTab(2, false, false);
        // Frames painted so far are counted first. The fold must then finish and go idle within
        // 2.5 seconds and paint at least three more frames, with messages pumped and a refresh
        // every 8 ms.
        int fullFrames = _animation.FramesPainted;
        ShowCentreFold(true);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (_motion == Motion.Turning && clock.ElapsedMilliseconds < 2500)
        {
            Application.DoEvents();
            _animation.Refresh();
            Thread.Sleep(8);
        }
        bool landed = _motion == Motion.Idle && _centreFoldOpen
            && _animation.FramesPainted - fullFrames >= 3;
        if (!landed)
            throw new InvalidOperationException(
                ScreenText.F($"{book}: the centre fold did not turn on the real UI clock."));

        // A chapter chosen after the fold was queued wins.
        ShowTab(0, false, false);
        // Starts a turn from chapter 0 to 1, queues the fold, then asks for chapter 4. After two
        // finishes, chapter 4 must be showing with the fold closed.
        ShowTab(1, true, false);
        ShowCentreFold(true);
        ShowTab(4, true, false); // the click during the fold animation lands on its page
        FinishMotion(true, true);
        FinishMotion(true, true);
        if (_centreFoldOpen || _tab != 4 || _motion != Motion.Idle || _animation.Visible)
            throw new InvalidOperationException(ScreenText.L("A chapter selected after a queued centre fold did not win."));

        // A fold click during a turn towards a page must not snap back at the end.
        ShowTab(0, false, false);
        // The same race in the other order: a turn to chapter 4 with a fold request after it must
        // end with the fold open.
        ShowTab(1, true, false);
        ShowTab(4, true, false);
        ShowCentreFold(true);
        FinishMotion(true, true);
        FinishMotion(true, true);
        if (!_centreFoldOpen || _motion != Motion.Idle || !_animation.Visible)
            throw new InvalidOperationException(ScreenText.L("A centre fold selected after a queued chapter did not win."));

        // Resizing mid-fold stands the fold up open at the new size.
        ShowTab(2, false, false);
        ShowCentreFold(true);
        // Resettling while the fold is turning must leave it open and idle, with both leaf
        // snapshots released.
        Resettle(true);
        if (!_centreFoldOpen || _motion != Motion.Idle || !_animation.Visible
            || _departingArt != null || _arrivingArt != null)
            throw new InvalidOperationException(ScreenText.L("Resizing during a centre-fold turn did not settle and release its leaf snapshots."));

        // Summarises each turn's worst spine margin for the caller.
        return ScreenText.F($"{book} at {ClientSize.Width} x {ClientSize.Height}, the spine's lightest column over its neighbours (GPU/software): {string.Join("; ", worstMarginByTurn)}");
    }

    /// <summary>
    /// Finds the index of "BATTLES" in Tabs; it is -1 if that name is absent.
    /// </summary>
    static int ChronicleTab => Array.IndexOf(Tabs, "BATTLES");
    static string ChronicleFolder => JalleDexPaths.Folder("battles");
    static string ArchivedRequests => Path.Combine(ApplyService.ExchangeDirectory, "staged");

    /// <summary>
    /// Stacks the totals text above the chronicle list, routes list choices to ChooseBattle and
    /// fills both once before the page is returned.
    /// </summary>
    Panel BuildChronicle()
    {
        var page = Page();
        var column = Column();
        _chronicleTotals = Body(string.Empty, Faded);
        column.Controls.Add(_chronicleTotals);
        _chronicleList = new ChronicleList(Px, () => _languageText.Language) { Width = _wrap, Margin = new Padding(0, (int)Px(10f), 0, 0) };
        _chronicleList.Chose += ChooseBattle;
        column.Controls.Add(_chronicleList);
        page.Controls.Add(column);
        FillChronicle();
        return page;
    }
    void RefreshChronicle()
    {
        if (WrittenAt(ChronicleFolder) != _chronicleWritten)
            FillChronicle();
    }
    void FillChronicle()
    {
        string folder = ChronicleFolder;
        // The timestamp is stored before the read, so a later refresh compares against the state
        // this fill saw.
        _chronicleWritten = WrittenAt(folder);
        ForgetChronicleBanners();
        var entries = BattleChronicle.Read(folder, ArchivedRequests);
        // Banner backfill is skipped in preview mode.
        if (!_preview)
            ChronicleBannerPainting.Backfill(entries);
        _chronicle = ChronicleBooks.In(entries, BookId);
        // Keeps the chosen battle if it is still in this book's entries. Otherwise it picks the
        // first entry's id, or null when there are none.
        if (_chosenBattle == null || _chronicle.All(entry => entry.Story.BattleId != _chosenBattle))
            _chosenBattle = _chronicle.FirstOrDefault()?.Story.BattleId;
        var totals = BattleChronicle.Totals(_chronicle);
        // These totals sentences are built only in English; any other language goes through
        // ChronicleWords.Totals below. For example, with no battles but 2 duels and 1 won, fought
        // stays empty and duelled reads "2 … fought, 1 won.". When fought has text, the same
        // clause starts with " And " instead.
        string fought = totals.Fought == 0 || ScreenText.Language != "english" ? string.Empty
            : ScreenText.F($"{totals.Fought:N0} {Plural(totals.Fought, "battle")} fought, {totals.Won:N0} won and ")
            + ScreenText.F($"{totals.Lost:N0} lost; {totals.Sieges:N0} of them {(totals.Sieges == 1 ? ScreenText.A("a siege") : ScreenText.A("sieges"))}. ")
            + ScreenText.F($"Your dead: {totals.YourDead:N0}. The enemy's: {totals.TheirDead:N0}.");
        string duelled = totals.Duels == 0 || ScreenText.Language != "english" ? string.Empty
            : ScreenText.F($"{(fought.Length == 0 ? string.Empty : ScreenText.A(" And "))}{totals.Duels:N0} {Plural(totals.Duels, "duel")}")
            + ScreenText.F($"{(fought.Length == 0 ? ScreenText.A(" fought") : string.Empty)}, {totals.DuelsWon:N0} won.");
        bool someCount = fought.Length + duelled.Length > 0;
        string joust = totals.Tournaments == 0 || ScreenText.Language != "english" ? string.Empty
            : ScreenText.F($"{(someCount ? ScreenText.A(" And ") : string.Empty)}{totals.Tournaments:N0} {Plural(totals.Tournaments, "tournament contest")}")
            + ScreenText.F($"{(someCount ? string.Empty : ScreenText.A(" fought"))}, {totals.TournamentsWon:N0} won.");
        // An empty chronicle shows an invitation, worded for Japan when the Shogun book is open.
        _chronicleTotals.Text = _chronicle.Count == 0 ? _shogunsBook
                ? ScreenText.F($"No battles in Japan yet. Every battle you fight in CK3's Japan is written in this book: where and when, who stood on each side, and what it cost them.")
                : ScreenText.F($"No battles yet. Every battle you fight through JalleDex is written here: where and when, who stood on each side, and what it cost them.")
            : ScreenText.Language == "english" ? fought + duelled + joust
            : ChronicleWords.Totals(totals, ScreenText.Language);
        // The list receives -1 when nothing is chosen. The leaf snapshot is dropped so the page
        // repaints with the new entries.
        _chronicleList.Show(_chronicle, ChosenIndex());
        ForgetChronicleLeaf();
    }
    /// <summary>
    /// Ignores out-of-range indices. A new choice resets the scroll, drops the picture hit boxes
    /// and banners, and forgets the leaf so it is laid out again.
    /// </summary>
    void ChooseBattle(int index)
    {
        if (index < 0 || index >= _chronicle.Count)
            return;
        _chosenBattle = _chronicle[index].Story.BattleId;
        ForgetChronicleBanners();
        _chronicleScroll = 0;
        _chroniclePictures.Clear();
        ForgetChronicleLeaf();
    }
    /// <summary>
    /// Hit-tests the chronicle pictures only while the chronicle tab is idle, no picture view is
    /// shown and the point lies inside the visible band of words. The point is moved into the
    /// scrolled words' coordinates. Example: with the words' top at 200 and scroll at 150, a click
    /// at y 260 tests y 210.
    /// </summary>
    int? ChroniclePictureAt(Point location)
    {
        if (_tab != ChronicleTab || _motion != Motion.Idle || _pictureView?.Visible == true
            || location.Y < _chronicleWordsTop || location.Y >= _chronicleWordsTop + _chronicleWordsShown)
            return null;
        var words = new PointF(location.X - _chronicleWordsLeft, location.Y - _chronicleWordsTop + _chronicleScroll);
        for (int index = 0; index < _chroniclePictures.Count; index++)
            if (_chroniclePictures[index].Bounds.Contains(words))
                return index;
        return null;
    }
    void ShowChroniclePicture(int index)
    {
        // Does nothing for a bad index or a picture that fails to load.
        if (index < 0 || index >= _chroniclePictures.Count || LoadPicture(_chroniclePictures[index].Path) is not { } image)
            return;
        // A snapshot of the whole window becomes the backdrop. Each side is at least 1, because a
        // zero-sized Bitmap cannot be made.
        var leaf = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        DrawToBitmap(leaf, ClientRectangle);
        if (_pictureView == null)
        {
            // The viewer is created once and reused. Closing it hands focus back to the window
            // unless the window is disposed.
            _pictureView = new ChroniclePictureView { Dock = DockStyle.Fill, Visible = false };
            _pictureView.Closed += () => { if (!IsDisposed) Focus(); };
            Controls.Add(_pictureView);
        }
        float unit = BookUnit;
        // The picture is shown inside the book, inset by 24 book units at the sides and 18 at the
        // top and bottom.
        _pictureView.Show(leaf, image, RectangleF.Inflate(BookBounds, -24 * unit, -18 * unit), unit);
    }
    void CloseChroniclePicture() => _pictureView?.Close();
    /// <summary>
    /// Caches one scaled bitmap per path at a single width. The whole cache is disposed when the
    /// width changes or when any cached path is missing from the current list, compared
    /// case-insensitively. Pictures that fail to load are left out. Height keeps the aspect ratio:
    /// a 1920 x 1080 picture at width 300 becomes 300 x 169. The cache owns the returned bitmaps.
    /// </summary>
    List<(string Path, Bitmap Image)> Thumbnails(IReadOnlyList<string> pictures, float width)
    {
        int wanted = Math.Max(1, (int)width);
        if (wanted != _thumbnailWidth || _thumbnails.Keys.Any(path => !pictures.Contains(path, StringComparer.OrdinalIgnoreCase)))
        {
            ForgetThumbnails();
            _thumbnailWidth = wanted;
        }
        var result = new List<(string, Bitmap)>();
        foreach (string path in pictures)
        {
            if (!_thumbnails.TryGetValue(path, out Bitmap? small))
            {
                using Image? original = LoadPicture(path);
                if (original == null)
                    continue;
                small = new Bitmap(wanted, Math.Max(1, (int)Math.Round(wanted * (double)original.Height / original.Width)), PixelFormat.Format32bppPArgb);
                using (var graphics = Graphics.FromImage(small))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.DrawImage(original, new Rectangle(0, 0, small.Width, small.Height));
                }
                _thumbnails[path] = small;
            }
            result.Add((path, small));
        }
        return result;
    }
    void ForgetThumbnails()
    {
        foreach (Bitmap image in _thumbnails.Values)
            image.Dispose();
        _thumbnails.Clear();
    }
    bool ScrollChronicle(Point location, int delta)
    {
        // Returns true whenever it takes the wheel event, even if the move is too small to apply,
        // so a handled notch is not passed on.
        if (_tab != ChronicleTab || _motion != Motion.Idle || !ArtLeaf.Contains(location)
            || _chronicleScrollMax <= 0 || _pictureView?.Visible == true)
            return false;
        // One wheel notch (delta 120) moves 48 book units, and a positive delta scrolls up,
        // clamped to between 0 and the maximum. With BookUnit 1.5, one notch down moves 72 pixels.
        float moved = Math.Clamp(_chronicleScroll - delta / 120f * 48 * BookUnit, 0, _chronicleScrollMax);
        // Moves under half a pixel are dropped, so the leaf is not rebuilt for them.
        if (Math.Abs(moved - _chronicleScroll) >= 0.5f)
        {
            _chronicleScroll = moved;
            ForgetChronicleLeaf();
        }
        return true;
    }
    /// <summary>
    /// Returns -1 when the chosen battle is null or not in the list.
    /// </summary>
    int ChosenIndex()
    {
        for (int index = 0; index < _chronicle.Count; index++)
            if (_chronicle[index].Story.BattleId == _chosenBattle)
                return index;
        return -1;
    }
    void ForgetChronicleLeaf() => ForgetLeaf(ChronicleTab);
    /// <summary>
    /// A missing folder, or an I/O or access error, gives DateTime.MinValue. So an unreadable
    /// folder compares equal to an earlier one and causes no refill.
    /// </summary>
    static DateTime WrittenAt(string folder)
    {
        try { return Directory.Exists(folder) ? Directory.GetLastWriteTimeUtc(folder) : DateTime.MinValue; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }
    /// <summary>
    /// A single-entry cache: the picture reloads only when the entry's snip path differs from the
    /// cached one, and the previous image is disposed first. A null path caches null. The field
    /// owns the returned image.
    /// </summary>
    Image? SnipOf(ChronicleEntry entry)
    {
        if (entry.Snip != _chosenSnipPath)
        {
            _chosenSnip?.Dispose();
            _chosenSnipPath = entry.Snip;
            _chosenSnip = entry.Snip == null ? null : LoadPicture(entry.Snip);
        }
        return _chosenSnip;
    }
}
