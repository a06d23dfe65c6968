using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

/// <summary>What the window's own render checks share: the pieces their lifted closures keep, and the frames they take.</summary>
internal sealed partial class MainWindow
{
    private sealed partial class cb
    {
        public MainWindow atx;
        public List<string> results = [];
        public string folder;
    }

    private sealed partial class ci
    {
        /// <summary>The window as it paints itself, when the canvas is hidden.</summary>
        internal void avy(Bitmap bitmap) => auz.DrawToBitmap(bitmap, auz.ClientRectangle);

        /// <summary>The window as Windows holds it.</summary>
        internal Bitmap avu() => new ScreenCheck { auz = auz, folder = folder }.CaptureWindow();
    }

    sealed partial class ScreenCheck
    {
        public MainWindow auz;
        public string folder;

        /// <summary>The window's frame as it paints it now.</summary>
        internal Bitmap Snapshot() => auz.Capture();

        /// <summary>Lets the window's timers and paints run.</summary>
        internal void PumpMessages() => Application.DoEvents();
    }

    /// <summary>A point packed as a mouse message's lParam: Y in the high word, X in the low.</summary>
    private static IntPtr nk(Point point) => (IntPtr)((point.Y << 16) | (point.X & 0xffff));

    private SliderBar? _fieldSoldierBar, _siegeSoldierBar;
    private Label? _fieldSoldierReadout, _siegeSoldierReadout;

    /// <summary>A soldier bar's reading: the soldiers, and the most the battle's capacity holds.</summary>
    private string SoldierCapacityCaption(int soldiers, bool siege)
    {
        int most = siege ? _battleCapacityLimits.SiegeMaximum : _battleCapacityLimits.FieldMaximum;
        return soldiers >= most ? ScreenText.F($"{most:N0} (the most)") : soldiers.ToString("N0", Culture);
    }

    /// <summary>The window's frame as it paints it now: the canvas when it covers the window, otherwise the form.</summary>
    private new Bitmap Capture()
    {
        var frame = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        Refresh();
        if (_animation.Visible) _animation.DrawToBitmap(frame, ClientRectangle);
        else DrawToBitmap(frame, ClientRectangle);
        return frame;
    }

    /// <summary>A key pressed on the window, as the keyboard would.</summary>
    private void Navigate(Keys key)
    {
        var message = Message.Create(Handle, 0x100, (IntPtr)key, IntPtr.Zero);
        if (!ProcessCmdKey(ref message, key)) OnKeyDown(new KeyEventArgs(key));
    }

    /// <summary>The book must have come to rest on the shelf; the frame is kept beside the error when it has not.</summary>
    private void CheckLanded(string folder)
    {
        if (_motion == Motion.Closed && _animation.Visible && !_content.ContainsFocus) return;
        using (var frame = Capture()) frame.Save(Path.Combine(folder, "landing-error.png"));
        throw new InvalidOperationException(ScreenText.F($"{BookName} did not land on the shelf: {_motion}."));
    }

    /// <summary>Shuts the book as <paramref name="close"/> does, keeps the closing half-way as <paramref name="name"/>, and lands it.</summary>
    private void CaptureClosing(string folder, string name, Action close)
    {
        close();
        if (_motion != Motion.Closing) throw new InvalidOperationException(name + ": the book did not begin to close.");
        _motionTimer.Stop();
        _previewProgress = 0.5f;
        using (var frame = Capture()) frame.Save(Path.Combine(folder, name + ".png"));
        _previewProgress = null;
        FinishMotion(true, true);
        CheckLanded(folder);
    }

    /// <summary>A click on one of the closing targets by name: BOOKS, the seal, the name, or the keyboard's Escape.</summary>
    private void BookClick(string target)
    {
        RectangleF box = target switch { "books" => _booksLink, "seal" => _seal, "name" => _wordmark, _ => RectangleF.Empty };
        if (box.IsEmpty) Navigate(Keys.Escape);
        else BookClick(Point.Round(new PointF(box.Left + (box.Width / 2), box.Top + (box.Height / 2))));
    }

    /// <summary>The pages built again for the tab shown; false when the tab did not come back.</summary>
    private bool RebuildPages(int tab, bool splitMode)
    {
        ForgetIlluminations();
        ClearBattleSettingsRight();
        _content.Controls.Remove(_pageHost);
        _pageHost.Dispose();
        _pages.Clear();
        BuildPages();
        ShowTab(splitMode ? tab : Leaf, false);
        return _pages.ContainsKey(Tabs[tab]) && (!splitMode || _tab == tab);
    }

    /// <summary>A turn's kept leaf must be what the board shows: <paramref name="kept"/> compared with <paramref name="source"/>.</summary>
    private static void PrepareTurn(Bitmap kept, Bitmap source, string what)
    {
        if (kept.Size != source.Size || Changed(kept, source, new RectangleF(Point.Empty, kept.Size)) > 0.01)
            throw new InvalidOperationException("The leaf kept for " + what + " is not the one the board shows.");
    }

    /// <summary>
    /// The --render-book-style job: every leaf of both books saved into <paramref name="folder"/> and its edges checked,
    /// then the page feet, the scrolled border, maximising, the log and the keyboard's marks, written to style-checks.txt.
    /// </summary>
    internal void ExportBookStylePreview(string folder)
    {
        Directory.CreateDirectory(folder);
        _resettle.Stop();
        _renderingFrames = true;
        var check = new ci { auz = this, folder = folder };
        var report = new List<string>();
        try
        {
            foreach (var shoguns in new[] { false, true })
            {
                OpenSelectedBook(shoguns);
                FinishMotion(false, true);
                var book = shoguns ? "shoguns" : "kings";
                for (int tab = 0; tab < Tabs.Length; tab++)
                {
                    ShowTab(tab, false);
                    check.SaveFrame(book + "-" + Tabs[tab].ToLowerInvariant().Replace(' ', '-'));
                }
                report.Add(check.CheckPageFeet(book).TrimEnd());
                report.Add(check.CheckScrolledBorder(book).TrimEnd());
                report.Add(ScreenText.F($"{BookName}: the open boards are lopsided by {check.LopsidedOpenBook():0.00}."));
            }
            report.Add(check.CheckMaximiseAndRestore().TrimEnd());
            report.Add(check.CheckLogWheel().TrimEnd());
            report.Add(check.CheckLogHighlight().TrimEnd());
            report.Add(check.CheckNothingLit().TrimEnd());
            report.Add(ScreenText.F($"Edges: the worst was {check.edges.Which}, {check.edges.Measure:0.0} against {check.edges.Other:0.0}, over {check.edges.Frames} frames."));
        }
        finally
        {
            _renderingFrames = false;
        }
        File.WriteAllLines(Path.Combine(folder, "style-checks.txt"), report);
    }

    /// <summary>
    /// The --render-book-animation job: each book's page turn, closing and opening run on the real clock and measured,
    /// the landings checked and shot into <paramref name="folder"/>, the timings written to animation.txt.
    /// </summary>
    internal void ExportBookAnimationPreview(string folder)
    {
        Directory.CreateDirectory(folder);
        _resettle.Stop();
        _renderingFrames = true;
        var check = new cb { atx = this, folder = folder };
        try
        {
            foreach (var shoguns in new[] { false, true })
            {
                OpenSelectedBook(shoguns);
                FinishMotion(false, true);
                var book = shoguns ? "shoguns" : "kings";
                ShowTab(0, false);
                check.MeasureMotion(book + " page turn", () => ShowTab(2, true), 620, Motion.Still);
                check.CheckLive(2);
                check.SaveShot(book + "-turned");
                check.MeasureMotion(book + " closing", CloseBook, 1900, Motion.Closed);
                check.CheckShelf();
                check.SaveShot(book + "-shelf");
                check.MeasureMotion(book + " opening", OpenBook, 1900, Motion.Still);
                check.SaveShot(book + "-opened");
            }
        }
        finally
        {
            _renderingFrames = false;
        }
        File.WriteAllLines(Path.Combine(folder, "animation.txt"), check.results);
    }

    /// <summary>Where the prologue jobs keep their shots.</summary>
    private string? _shotsFolder;

    /// <summary>The window as it stands, kept as <paramref name="name"/> beside the job's other shots.</summary>
    private void ExportShot(string? name)
    {
        if (_shotsFolder is null || name is null) return;
        using var frame = Capture();
        frame.Save(Path.Combine(_shotsFolder, string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>A shot of the JalleDex prologue, which must offer its Continue as <paramref name="canContinue"/> says and stand on <paramref name="chapter"/> when one is named.</summary>
    private void ExportShot(string name, bool canContinue, int? chapter = null)
    {
        ExportShot(name);
        if (chapter is { } expected && _prologueChapter != expected)
            throw new InvalidOperationException(ScreenText.F($"{name}: the prologue stands on chapter {_prologueChapter + 1}, not {expected + 1}."));
        if (_kingsSetupContinue is { IsDisposed: false } continuing && OnPrologueChapter(3) && continuing.Enabled != canContinue)
            throw new InvalidOperationException(ScreenText.F($"{name}: Continue is {(continuing.Enabled ? "offered" : "refused")}."));
    }

    /// <summary>Scrolls the page holding <paramref name="control"/> until it shows, and lets the book's bar follow.</summary>
    private void ExportControl(Control control)
    {
        for (var holder = control.Parent; holder is not null; holder = holder.Parent)
            if (holder is ScrollableControl { AutoScroll: true } page) { page.ScrollControlIntoView(control); break; }
        _scrollBar.Follow();
        _battleSettingsRightBar?.Follow();
    }

    /// <summary>A shot of the ShōgunsBlade prologue, which must stand on <paramref name="expected"/> when one is named.</summary>
    private void Frame(string name, int? expected = null)
    {
        ExportShot(name);
        if (expected is { } chapter && _prologueChapter != chapter)
            throw new InvalidOperationException(ScreenText.F($"{name}: the prologue stands on chapter {_prologueChapter + 1}, not {chapter + 1}."));
    }

    /// <summary>The last shot of a ShōgunsBlade prologue state.</summary>
    private void FrameEnd(string? name) => ExportShot(name);

    private void RevealBuilt(Control control) => ExportControl(control);

    private void RevealOnBookPage(Control control) => ExportControl(control);

    /// <summary>ShōgunsBlade as a preview stages it: Bannerlord found or not, how far it is built, and the Shokuho it would be made from.</summary>
    private static TrayHost.ShogunsBladeStanding Standing(bool bannerlordFound, ShogunsBladeBuilt built, ShokuhoInstall? shokuho) =>
        new(bannerlordFound, built, shokuho, shokuho?.Version ?? string.Empty, 0, 0);

    /// <summary>The Shogun 2 speeches' rows shot as <paramref name="name"/>, then the page brought back to <paramref name="after"/> when one is given.</summary>
    private void Speeches(string name, Control? after)
    {
        if (_shogun2SpeechView is { } view && !view.Game.IsDisposed)
        {
            RefreshShogun2Speeches();
            ExportControl(view.Advisor.Import);
            FrameEnd(name);
        }
        if (after is not null) ExportControl(after);
    }
}
