/*
 * Self-checks run against the live main window. Nested helpers drive turns, scrolls, mouse and
 * wheel messages, window-state changes and focus moves. They then read back window fields, pixels
 * from frames captured off the animation surface or the window, and scroll positions, throwing
 * InvalidOperationException at the first mismatch. PageScroll and LeafScroll share
 * ScrollUntilStill, which repeats one notch until the position stops moving, and each caches its
 * notch delegate so it is built once. Checks that return a string give a one-line report ending in
 * a newline for the caller to gather.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace JalleDex.Host {
    internal sealed partial class MainWindow : Form, IMessageFilter {
        private sealed partial class cb {
            /// <summary>
            /// Snapshots the painted-frame count, paint time, GPU frame count and process CPU time,
            /// then starts the motion through begin. It pumps messages until _motion reaches landed
            /// or duration plus 2500 ms has passed. Each round forces a synchronous repaint of the
            /// animation and dispatches queued messages for at most 8 ms, then sleeps HtLeft ms.
            /// This lets the animation's timers run while this method holds the UI thread.
            /// </summary>
            internal void MeasureMotion(string name, System.Action begin, int duration, MainWindow.Motion landed) {
                // The counters are read before begin() runs, so the differences taken afterwards
                // cover only this motion.
                int framesBefore = this.atx._animation.FramesPainted;
                TimeSpan paintBefore = this.atx._animation.PaintTime;
                int gpuBefore = this.atx._gpuFrames;
                TimeSpan cpuBefore = Process.GetCurrentProcess().TotalProcessorTime;
                Stopwatch clock = Stopwatch.StartNew();
                begin();
                // Without the time limit, a motion that never lands would keep this loop spinning
                // forever. The 2500 ms margin past duration still lets a slow landing count.
                while (this.atx._motion != landed && clock.ElapsedMilliseconds < (long)(duration + 2500)) {
                    // Refresh paints at once, so a frame is drawn each round even when no paint
                    // message is queued.
                    this.atx._animation.Refresh();
                    Stopwatch slice = Stopwatch.StartNew();
                    // PeekMessage with flag 1 removes each message it returns. The 8 ms slice
                    // keeps a long message backlog from holding off the next forced repaint.
                    while (slice.ElapsedMilliseconds < 8L && MainWindow.PeekMessage(out MainWindow.QueuedMessage message, IntPtr.Zero, 0, 0, 1)) {
                        MainWindow.TranslateMessage(ref message);
                        MainWindow.DispatchMessage(ref message);
                    }
                    Thread.Sleep(MainWindow.HtLeft);
                }
                int frames = this.atx._animation.FramesPainted - framesBefore;
                int gpuFrames = this.atx._gpuFrames - gpuBefore;
                // Fails when the motion did not land, when fewer than HtTop frames were painted,
                // or, with GPU turning on, when the GPU path failed or drew more than two frames
                // fewer than were painted. For example, 30 painted with 27 GPU fails, and 30 with
                // 28 passes.
                if (this.atx._motion != landed || frames < MainWindow.HtTop || (BookTurnGpu.Enabled && (this.atx._gpuFailed || gpuFrames < frames - 2))) {
                    throw new InvalidOperationException(ScreenText.F($"{name}: failed to land or paint intermediate frames ({frames}, GPU {gpuFrames})."));
                }
                // The paint time per frame divides by frames, which is at least HtTop once the
                // check above passed. The CPU figure is for the whole process, so work on other
                // threads is included.
                this.results.Add(ScreenText.F($"{name}: {frames} frames; {gpuFrames} GPU; {(this.atx._animation.PaintTime - paintBefore).TotalMilliseconds / (double)frames:0.00} ms paint/frame; ") + ScreenText.F($"{(Process.GetCurrentProcess().TotalProcessorTime - cpuBefore).TotalMilliseconds:0} ms CPU; {clock.ElapsedMilliseconds} ms elapsed."));
            }
            /// <summary>
            /// Passes only when the motion is Still on the given chapter, the content panel is
            /// shown, the animation surface is hidden, and that chapter's page, looked up through
            /// its tab name, is visible.
            /// </summary>
            internal void CheckLive(int chapter) {
                if (this.atx._motion != MainWindow.Motion.Still || this.atx._tab != chapter || !this.atx._content.Visible || this.atx._animation.Visible || !this.atx._pages[MainWindow.Tabs[chapter]].Visible) {
                    throw new InvalidOperationException(ScreenText.L("The animation did not land on its live reading controls."));
                }
            }
            internal void CheckShelf() {
                // Unlike CheckLive, the closed book needs the animation surface still visible, and
                // the motion timer must have stopped.
                if (this.atx._motion != MainWindow.Motion.Closed || !this.atx._animation.Visible || !this.atx._content.Visible || this.atx._motionTimer.Enabled) {
                    throw new InvalidOperationException(ScreenText.L("The closing did not land on the book shelf."));
                }
            }
            /// <summary>
            /// Captures the client area at client size. The caller owns the returned bitmap and
            /// must dispose it.
            /// </summary>
            internal Bitmap Shot() {
                Bitmap bitmap = new Bitmap(this.atx.ClientSize.Width, this.atx.ClientSize.Height);
                // While the animation surface is showing, it alone is drawn into the bitmap.
                if (this.atx._animation.Visible) {
                    this.atx._animation.DrawToBitmap(bitmap, this.atx.ClientRectangle);
                }
                else {
                    // Otherwise the window is refreshed so it is painted up to date before it is
                    // printed into the bitmap's device context.
                    this.atx.Refresh();
                    using Graphics graphics = Graphics.FromImage(bitmap);
                    IntPtr hdc = graphics.GetHdc();
                    bool printed;
                    try {
                        // Flag 3 asks PrintWindow for the client area only, with full content
                        // rendering.
                        printed = MainWindow.PrintWindow(this.atx.Handle, hdc, 3);
                    }
                    finally {
                        // The device context has to be handed back before the Graphics is used
                        // again or disposed. The finally block keeps that true even if the call
                        // throws.
                        graphics.ReleaseHdc(hdc);
                    }
                    if (!printed) {
                        // If PrintWindow reports failure, the bitmap is filled by DrawToBitmap
                        // instead.
                        this.atx.DrawToBitmap(bitmap, this.atx.ClientRectangle);
                    }
                }
                return bitmap;
            }
            internal void SaveShot(string name) {
                using Bitmap bitmap = this.Shot();
                // The capture is written as name.png into folder.
                bitmap.Save(Path.Combine(this.folder, name + ".png"), ImageFormat.Png);
            }
            /// <summary>
            /// Compares a grid of points inside ArtLeaf on the frame with the same offsets in the
            /// chapter's illumination bitmap, summing the absolute red, green and blue differences.
            /// Both i and j run from 1 to HtLeft−1, so the points stay strictly inside the leaf and
            /// never sit on its top or left edge. The art is indexed by the offsets within the
            /// leaf, so it is compared at leaf scale.
            /// </summary>
            internal bool ShowsIllumination(Bitmap frame, int chapter) {
                Rectangle leaf = Rectangle.Round(this.atx.ArtLeaf);
                Bitmap art = this.atx.Illumination(chapter);
                long difference = 0L;
                for (int i = 1; i < MainWindow.HtLeft; i++) {
                    for (int j = 1; j < MainWindow.HtLeft; j++) {
                        int x = leaf.Width * j / MainWindow.HtLeft;
                        int y = leaf.Height * i / MainWindow.HtLeft;
                        Color painted = frame.GetPixel(leaf.Left + x, leaf.Top + y);
                        Color expected = art.GetPixel(x, y);
                        difference += Math.Abs(painted.R - expected.R) + Math.Abs(painted.G - expected.G) + Math.Abs(painted.B - expected.B);
                    }
                }
                // The summed difference divided by 243 must stay under 12 for the art to count as
                // shown.
                return (double)difference / 243.0 < 12.0;
            }
        }
        /// <summary>
        /// Bundles the window, the scroll source whose Position marks how far a page is down, and
        /// the page name used in failure text.
        /// </summary>
        private sealed class PageScroll {
            public MainWindow window;
            public BookScrollBar.IScrolls source;
            public string page;
            public System.Action cachedWheelNotch;
            public PageScroll() {

            }
            /// <summary>
            /// Does nothing while the bar is hidden. Otherwise it sends the bar a left-button press
            /// at the thumb's centre, a move to the bar's bottom with the left button held, and a
            /// release there. This drags the thumb as far down as it goes.
            /// </summary>
            internal void DragThumbDown() {
                if (!this.window._scrollBar.Visible) {
                    return;
                }
                Point grip = Point.Round(new PointF(this.window._scrollBar.Width / 2f, (float)this.window._scrollBar.Thumb.Top + (float)this.window._scrollBar.Thumb.Height / 2f));
                // The foot sits at Height, one past the bar's last row, so the drag ends at or
                // beyond the bar's end.
                Point foot = new Point(grip.X, this.window._scrollBar.Height);
                // 513, 512 and 514 are the Win32 left-button-down, mouse-move and left-button-up
                // messages, and wParam 1 marks the left button held. The points are in the bar's
                // client coordinates.
                MainWindow.SendMessage(this.window._scrollBar.Handle, 513, new IntPtr(1), MainWindow.nk(grip));
                MainWindow.SendMessage(this.window._scrollBar.Handle, 512, new IntPtr(1), MainWindow.nk(foot));
                MainWindow.SendMessage(this.window._scrollBar.Handle, 514, IntPtr.Zero, MainWindow.nk(foot));
            }
            internal void WheelDown() {
                this.ScrollUntilStill(
                this.cachedWheelNotch ??= () => {
                    this.WheelNotch();
                }
                );
            }
            internal void WheelNotch() {
                // −120 is one wheel notch toward the user, which scrolls the page down.
                this.window._scrollBar.Wheel(-120);
            }
            /// <summary>
            /// Applies one notch at a time and returns as soon as a notch leaves source.Position
            /// unchanged, which is taken as the end of the page. The 2000-notch cap turns a page
            /// that never stops into an exception naming it, instead of a hang.
            /// </summary>
            internal void ScrollUntilStill(System.Action notch) {
                for (int i = 0; i < 2000; i++) {
                    int position = this.source.Position;
                    notch();
                    if (this.source.Position == position) {
                        return;
                    }
                }
                throw new InvalidOperationException($"{this.page} was still scrolling after 2000 notches.");
            }
        }
        /// <summary>
        /// Scrolls a page by wheel messages sent to leaf, while judging stillness by the position
        /// of the PageScroll's source.
        /// </summary>
        private sealed class LeafScroll {
            public ScrollableControl leaf;
            public PageScroll scroll;
            public System.Action cachedLeafNotch;
            public LeafScroll() {

            }
            internal void WheelLeafDown() {
                this.scroll.ScrollUntilStill(
                this.cachedLeafNotch ??= () => {
                    this.LeafNotch();
                }
                );
            }
            internal void LeafNotch() {
                // Wheel messages carry screen coordinates, so the leaf's centre is converted
                // before it is sent.
                Point point = this.leaf.PointToScreen(new Point(this.leaf.ClientSize.Width / 2, this.leaf.ClientSize.Height / 2));
                // 522 is the mouse-wheel message. −7864320 is −120 × 65536, a notch of −120 in the
                // high word of wParam, with no keys held in the low word.
                MainWindow.SendMessage(this.leaf.Handle, 522, new IntPtr(-7864320), MainWindow.nk(point));
            }
        }

        private sealed partial class ci {
            public MainWindow auz;
            public string folder;
            /// <summary>
            /// Holds the largest measure − other seen by CheckEdges, with that side's other value
            /// and the frame and side it came from, plus a count of frames checked. It starts
            /// zeroed, so the first side whose measure exceeds its other takes its place.
            /// </summary>
            public (double Measure, double Other, string Which, int Frames) edges;
            /// <summary>
            /// Lets CheckScrolledBorder build the bar-notch delegate once across calls.
            /// </summary>
            public System.Action cachedBarNotch;
            public ci() {

            }
            /// <summary>
            /// Paints the loading window's hanging boards at the window's client size into a
            /// premultiplied 32-bit bitmap, then measures them with Lopsided. The bitmap is
            /// disposed in finally, even when painting or measuring throws.
            /// </summary>
            internal double LopsidedBoards(LoadingWindow.Look look) {
                Bitmap bitmap = new Bitmap(this.auz.ClientSize.Width, this.auz.ClientSize.Height, PixelFormat.Format32bppPArgb);
                RectangleF book;
                float unit;
                try {
                    (book, unit) = LoadingWindow.BookOn(bitmap.Size);
                    using (Graphics graphics = Graphics.FromImage(bitmap)) {
                        LoadingWindow.PaintBoards(graphics, book, unit, look, hanging: true);
                    }
                    return MainWindow.Lopsided(bitmap, book, unit);
                }
                finally {
                    bitmap?.Dispose();
                }
            }
            internal void SaveFrame(string name) {
                using Bitmap bitmap = this.Frame();
                bitmap.Save(Path.Combine(this.folder, name + ".png"), ImageFormat.Png);
                // The file is saved before the edge check, so the frame is on disk even when that
                // check throws. Every saved frame also feeds edges.
                this.CheckEdges(bitmap, name);
            }
            /// <summary>
            /// Clips _chapterLine to the frame and throws if nothing remains. It then counts pixels
            /// whose byte at bits 8–15 exceeds the byte at bits 16–23 by more than HtTop, which in
            /// ARGB order are green and red.
            /// </summary>
            internal int ChapterLineGreen() {
                using Bitmap bitmap = this.Frame();
                Rectangle source = Rectangle.Intersect(Rectangle.Round(this.auz._chapterLine), new Rectangle(Point.Empty, bitmap.Size));
                if (source.Width <= 0 || source.Height <= 0) {
                    throw new InvalidOperationException("JalleDex's CHAPTER line was not written on the page.");
                }
                // For example, p = 0xFF40A020 has 0xA0 = 160 against 0x40 = 64, so it counts
                // whenever HtTop is below 96.
                return MainWindow.Pixels(bitmap, source).Count(p => (p >> 8 & 0xFF) > (p >> 16 & 0xFF) + MainWindow.HtTop);
            }
            /// <summary>
            /// For each side, measure is the difference between the outermost line and the line
            /// inside it, and other is the difference between the next two lines in. A border drawn
            /// as a line of its own shows up as a large measure against a small other. Top and
            /// bottom walk w positions along rows, and left and right walk h positions down
            /// columns.
            /// </summary>
            internal void CheckEdges(Bitmap frame, string name) {
                MainWindow.EdgeSampler perimeter = new MainWindow.EdgeSampler();
                perimeter.w = frame.Width;
                perimeter.h = frame.Height;
                perimeter.pixels = MainWindow.Pixels(frame, new Rectangle(Point.Empty, frame.Size));
                var sides = new (string Edge, double Measure, double Other)[4];
                sides[0] = ("top", perimeter.Difference(perimeter.w, (int x) => x, perimeter.SecondRow), perimeter.Difference(perimeter.w, perimeter.SecondRowAgain, perimeter.ThirdRow));
                sides[1] = ("left", perimeter.Difference(perimeter.h, perimeter.FirstColumn, perimeter.SecondColumn), perimeter.Difference(perimeter.h, perimeter.SecondColumnAgain, perimeter.ThirdColumn));
                sides[2] = ("right", perimeter.Difference(perimeter.h, perimeter.LastColumn, perimeter.SecondLastColumn), perimeter.Difference(perimeter.h, perimeter.SecondLastColumnAgain, perimeter.ThirdLastColumn));
                sides[3] = ("bottom", perimeter.Difference(perimeter.w, perimeter.LastRow, perimeter.SecondLastRow), perimeter.Difference(perimeter.w, perimeter.SecondLastRowAgain, perimeter.ThirdLastRow));
                for (int i = 0; i < sides.Length; i++) {
                    (string edge, double measure, double other) = sides[i];
                    // Throws when measure exceeds both 1 and twice other. For example, 5.0 against
                    // 2.0 fails (5 > 4), while 3.0 against 2.0 passes.
                    if (measure > Math.Max(1.0, 2.0 * other)) {
                        throw new InvalidOperationException($"{name}: the window's {edge} edge is a line of its own, {measure:0.0} from the line inside it against {other:0.0} between the next two.");
                    }
                    // Keeps the side with the greatest measure − other across all frames, leaving
                    // the frame count as it was.
                    if (measure - other > this.edges.Measure - this.edges.Other) {
                        this.edges = (measure, other, name + "'s " + edge, this.edges.Frames);
                    }
                }
                // The count rises once per frame, not once per side.
                this.edges.Frames++;
            }
            /// <summary>
            /// Builds a client-sized frame from the animation surface while it is visible,
            /// otherwise through avy. The caller disposes the bitmap.
            /// </summary>
            internal Bitmap Frame() {
                Bitmap bitmap = new Bitmap(this.auz.ClientSize.Width, this.auz.ClientSize.Height);
                if (this.auz._animation.Visible) {
                    this.auz._animation.DrawToBitmap(bitmap, ((Control)this.auz).ClientRectangle);
                }
                else {
                    this.avy(bitmap);
                }
                return bitmap;
            }
            /// <summary>
            /// Shows chapter 1 without a turn, then maximises and restores the window, timing how
            /// long each WindowState assignment takes to return. Afterwards the window must be back
            /// at the size it started with.
            /// </summary>
            internal string CheckMaximiseAndRestore() {
                this.auz.ShowTab(1, false);
                Size before = this.auz.Size;
                List<string> sizes = new List<string>();
                FormWindowState[] states = new FormWindowState[2] {
                    FormWindowState.Maximized,
                    FormWindowState.Normal
                };
                foreach (FormWindowState state in states) {
                    // The flag is cleared before each change, so only that state change can set
                    // it.
                    this.auz._rebuiltBeneathTheBook = false;
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    this.auz.WindowState = state;
                    long elapsed = stopwatch.ElapsedMilliseconds;
                    if (!this.auz._rebuiltBeneathTheBook) {
                        throw new InvalidOperationException($"{state}: the pages were rebuilt without the window painted whole at its new size over them.");
                    }
                    if (this.auz._tab != 1 || !this.auz._content.Visible || this.auz._animation.Visible) {
                        throw new InvalidOperationException($"{state}: the live page did not come back after the rebuild.");
                    }
                    sizes.Add($"{((state == FormWindowState.Maximized) ? ScreenText.A("maximised") : ScreenText.A("restored"))} to {this.auz.ClientSize.Width} x {this.auz.ClientSize.Height} in {elapsed} ms");
                }
                if (this.auz.Size != before) {
                    throw new InvalidOperationException("The restore did not put the window back at its size.");
                }
                // The report lists each state with its client size and the time its assignment
                // took.
                return "One book through a maximise and a restore, the window painted whole at its new size before its pages were rebuilt beneath it: " + string.Join("; ", sizes) + ".\n";
            }
            internal Color TabColour(int tab) {
                using Bitmap bitmap = this.Frame();
                RectangleF rectangleF = this.auz._tabBounds[tab];
                // Samples one pixel 8% in from the tab's left and 55% down its height. For
                // example, a tab at (100, 20) sized 50 × 20 is sampled at (104, 31).
                return bitmap.GetPixel((int)((float)rectangleF.Left + (float)rectangleF.Width * 0.08f), (int)((float)rectangleF.Top + (float)rectangleF.Height * 0.55f));
            }
            /// <summary>
            /// Works like LopsidedBoards, but paints the open manuscript and measures it against
            /// the live window's BookBounds and BookUnit.
            /// </summary>
            internal double LopsidedOpenBook() {
                Bitmap bitmap = new Bitmap(this.auz.ClientSize.Width, this.auz.ClientSize.Height, PixelFormat.Format32bppPArgb);
                try {
                    using (Graphics graphics = Graphics.FromImage(bitmap)) {
                        this.auz.PaintManuscript(graphics);
                    }
                    return MainWindow.Lopsided(bitmap, this.auz.BookBounds, this.auz.BookUnit);
                }
                finally {
                    bitmap?.Dispose();
                }
            }
            /// <summary>
            /// Fills LOG with 300 lines and goes to the end so there is room to wheel up. It reads
            /// the line and thumb, wheels one notch up (120) and one down (−120), and reads again
            /// after each.
            /// </summary>
            internal string CheckLogWheel() {
                this.auz.ShowTab(Array.IndexOf(MainWindow.Tabs, "LOG"), false);
                this.auz._log.Text = string.Join(Environment.NewLine, Enumerable.Range(1, 300).Select((int i) => $"Line {i} of the log."));
                // Putting the caret at the end and scrolling to it leaves the log at its bottom
                // before the first reading.
                this.auz._log.SelectionStart = this.auz._log.TextLength;
                this.auz._log.ScrollToCaret();
                BookScrollBar.TextScroll log = new BookScrollBar.TextScroll(this.auz._log);
                (int lineBefore, float thumbBefore) = this.LogReading(ref log);
                this.WheelOverLog(120);
                (int lineUp, float thumbUp) = this.LogReading(ref log);
                this.WheelOverLog(-120);
                (int lineBack, float thumbBack) = this.LogReading(ref log);
                string text = $"from line {lineBefore} to {lineUp} and back to {lineBack}, the bar's thumb from {thumbBefore:0} to {thumbUp:0} and back to {thumbBack:0}";
                if (lineBefore <= 0 || lineUp >= lineBefore || lineBack != lineBefore || thumbUp >= thumbBefore || thumbBack != thumbBefore) {
                    throw new InvalidOperationException("The wheel over the log did not scroll it: " + text + ".");
                }
                return "The wheel over the log scrolls it: " + text + ".\n";
            }
            internal (int Line, float Thumb) LogReading(ref BookScrollBar.TextScroll log) {
                // The bar is made to follow the log first, so the thumb read reflects the log's
                // current position.
                this.auz._scrollBar.Follow();
                return (log.Position, this.auz._scrollBar.Thumb.Top);
            }
            internal void WheelOverLog(int delta) {
                Point point = this.auz._log.PointToScreen(new Point(this.auz._log.Width / 2, this.auz._log.Height / 2));
                // The wheel delta goes in the high word of wParam. The screen point is packed with
                // x in the low 16 bits and y in the high bits. For example, x 300 and y 200 give
                // 200 × 65536 + 300 = 13107500.
                MainWindow.SendMessage(this.auz._log.Handle, 522, new IntPtr(delta << 16), new IntPtr(point.Y << 16 | (point.X & 0xFFFF)));
            }
            /// <summary>
            /// Collects every case where a chapter comes up with the keyboard off its keyboard home
            /// or its page scrolled from where it was, then throws once with all of them.
            /// </summary>
            internal string CheckNothingLit() {
                List<string> lit = new List<string>();
                for (int i = 0; i < MainWindow.Tabs.Length; i++) {
                    // Showing a different chapter first (tab 1 before tab 0, tab 0 before the
                    // rest) makes the next ShowTab a real turn.
                    this.auz.ShowTab(i == 0 ? 1 : 0, false);
                    int from = this.ScrolledDown(MainWindow.Tabs[i]);
                    this.auz.ShowTab(i, false);
                    if (!this.auz._animation.Focused) {
                        throw new InvalidOperationException("The turning leaf did not have the keyboard, so where it goes as the leaf lands cannot be seen.");
                    }
                    // The motion is finished here, so focus and scroll are read where the landing
                    // leaves them.
                    this.auz.FinishMotion(land: false, keepLanded: true);
                    this.CheckKeyboard("Turned onto " + MainWindow.Tabs[i], from, lit);
                }
                int options = Array.IndexOf(MainWindow.Tabs, "OPTIONS");
                this.auz.ShowTab(options, false);
                // The first selectable tab stop on OPTIONS is the starting focus. First throws if
                // OPTIONS has none.
                Control keyboardHome = MainWindow.Descendants(this.auz._pages["OPTIONS"]).First((Control control) => control.CanSelect && control.TabStop);
                keyboardHome.Focus();
                if (!keyboardHome.Focused) {
                    throw new InvalidOperationException("OPTIONS' first setting, " + this.Describe(keyboardHome) + ", could not be given the keyboard.");
                }
                int battleSettings = Array.IndexOf(MainWindow.Tabs, "BATTLE SETTINGS");
                int battleFrom = this.ScrolledDown("BATTLE SETTINGS");
                this.auz.ShowTab(battleSettings, false);
                this.CheckKeyboard("BATTLE SETTINGS shown without a turn from " + this.Describe(keyboardHome) + " on OPTIONS", battleFrom, lit);
                this.auz.ShowTab(options, false);
                ((ScrollableControl)this.auz._pages["OPTIONS"]).AutoScrollPosition = Point.Empty;
                int optionsFrom = this.ScrolledDown("OPTIONS");
                this.auz.ShowCentreFold(false);
                if (!this.auz._centreFoldOpen || !this.auz._animation.Focused) {
                    throw new InvalidOperationException("The centre fold did not come up with the keyboard.");
                }
                // BATTLE SETTINGS' scroll is read again, since showing it earlier may have moved
                // it.
                battleFrom = this.ScrolledDown("BATTLE SETTINGS");
                this.auz.ShowTab(battleSettings, false);
                this.CheckKeyboard("BATTLE SETTINGS shown without a turn from the centre fold over OPTIONS", battleFrom, lit);
                // OPTIONS has to keep its scroll while it lies beneath the centre fold that is put
                // away.
                if (this.ScrolledDown("OPTIONS") != optionsFrom) {
                    lit.Add($"OPTIONS, beneath the centre fold put away for BATTLE SETTINGS, went from {optionsFrom} to {this.ScrolledDown("OPTIONS")} px down.");
                }
                if (lit.Count > 0) {
                    throw new InvalidOperationException("A chapter came up with a control lit:\n" + string.Join("\n", lit));
                }
                return $"Nothing lit as a chapter comes up: the keyboard on the page itself (the log on LOG) and no page scrolled, turned onto each of the {MainWindow.Tabs.Length} chapters, shown without a turn from {this.Describe(keyboardHome)} on OPTIONS, and from the centre fold over OPTIONS, which stayed where it was.\n";
            }
            /// <summary>
            /// AutoScrollPosition.Y is negative when a page is scrolled, so a Y of −240 reports
            /// 240. A page that is not scrollable reports 0.
            /// </summary>
            internal int ScrolledDown(string chapter) {
                if (!(this.auz._pages[chapter] is ScrollableControl scrollableControl)) {
                    return 0;
                }
                return -scrollableControl.AutoScrollPosition.Y;
            }
            /// <summary>
            /// Appends to lit instead of throwing, so several cases can be reported together. A
            /// case is added when there is no keyboard home, focus is elsewhere, or the shown
            /// page's scroll differs from from.
            /// </summary>
            internal void CheckKeyboard(string how, int from, List<string> lit) {
                Control home = this.auz.KeyboardHome();
                Control focused = MainWindow.Descendants(this.auz).FirstOrDefault((Control control) => control.Focused);
                int down = this.ScrolledDown(this.auz.ShownPage);
                if (home == null || focused != home || down != from) {
                    lit.Add($"{how}: the keyboard is on {this.Describe(focused)}, not {this.Describe(home)}; the page went from {from} to {down} px down.");
                }
            }
            /// <summary>
            /// Names a control by its type and text, names the shown page as "the page", and names
            /// null as "nothing".
            /// </summary>
            internal string Describe(Control control) {
                if (control != null) {
                    if (control != this.auz._pages[this.auz.ShownPage]) {
                        return control.GetType().Name + " \"" + control.Text + "\"";
                    }
                    return "the page";
                }
                return "nothing";
            }
            /// <summary>
            /// Shows tab 0 first so moving to LOG is a turn, then lands it. If the landing did not
            /// focus the log, the check focuses it itself, and the report says which happened. Any
            /// selected text then fails the check.
            /// </summary>
            internal string CheckLogHighlight() {
                this.auz.ShowTab(0, false);
                this.auz.ShowTab(Array.IndexOf(MainWindow.Tabs, "LOG"), false);
                this.auz.FinishMotion(land: false, keepLanded: true);
                bool focused = this.auz._log.Focused;
                if (!focused) {
                    this.auz._log.Focus();
                }
                if (!this.auz._log.Focused) {
                    throw new InvalidOperationException("The log could not be given focus to see what it highlights.");
                }
                int highlighted = this.auz._log.SelectionLength;
                if (highlighted != 0) {
                    throw new InvalidOperationException($"Turning to the log highlighted {highlighted} of its {this.auz._log.TextLength} characters.");
                }
                return $"Nothing highlighted as the log comes up (focus {((!focused) ? ScreenText.A("given by the check") : ScreenText.A("given by the landing"))}).\n";
            }
            /// <summary>
            /// For the wheel and then the book's bar, this resets BATTLE SETTINGS to the top and
            /// applies up to six notches down, stopping early once a notch no longer moves the
            /// page. After each notch that moves it, messages are pumped and avu's bitmap is
            /// compared with a fresh frame inside the page area.
            /// </summary>
            internal string CheckScrolledBorder(string book) {
                MainWindow.WheelScroll scroll = new MainWindow.WheelScroll();
                this.auz.ShowTab(Array.IndexOf(MainWindow.Tabs, "BATTLE SETTINGS"), false);
                scroll.page = (ScrollableControl)this.auz._pages["BATTLE SETTINGS"];
                // The page host's area is converted from screen to window client coordinates,
                // which the frames use.
                Rectangle pageArea = this.auz.RectangleToClient(this.auz._pageHost.RectangleToScreen(this.auz._pageHost.ClientRectangle));
                (double Peek, string Where) worst = (0.0, "nowhere");
                int notches = 0;
                (string Way, Action Notch)[] ways = new (string Way, Action Notch)[2] {
                    ("the wheel", new Action(scroll.ScrollDown)),
                    ("the book's bar", this.cachedBarNotch ??= new Action(this.BarNotch))
                };
                for (int i = 0; i < ways.Length; i++) {
                    (string way, Action notch) = ways[i];
                    scroll.page.AutoScrollPosition = Point.Empty;
                    this.auz._scrollBar.Follow();
                    this.auz.Refresh();
                    for (int j = 1; j <= 6; j++) {
                        Point autoScrollPosition = scroll.page.AutoScrollPosition;
                        int y = autoScrollPosition.Y;
                        notch();
                        autoScrollPosition = scroll.page.AutoScrollPosition;
                        if (autoScrollPosition.Y == y) {
                            break;
                        }
                        notches++;
                        Application.DoEvents();
                        using Bitmap left = this.avu();
                        using Bitmap right = this.Frame();
                        double unlike = MainWindow.Unlike(left, right, pageArea);
                        // Only a difference above the worst so far, which starts at 0, replaces it
                        // and saves the pair. So identical frames never write files.
                        if (!(unlike <= worst.Peek)) {
                            worst = (unlike, $"{way}, notch {j}");
                            // The saved files are named by book, so the two books' pairs do not
                            // overwrite each other.
                            string stem = book == "JalleDex" ? "kings" : "shoguns";
                            left.Save(Path.Combine(this.folder, stem + "-scrolled-as-left.png"), ImageFormat.Png);
                            right.Save(Path.Combine(this.folder, stem + "-scrolled-painted-whole.png"), ImageFormat.Png);
                        }
                    }
                }
                // The notches are counted across both ways, so six can come from one way alone.
                if (notches < 6) {
                    throw new InvalidOperationException(book + "'s BATTLE SETTINGS scrolled only " + notches + " notches, too few to see its border held.");
                }
                if (worst.Peek > 0.0) {
                    throw new InvalidOperationException($"{book}'s BATTLE SETTINGS, scrolled down by {worst.Where}, is not the page painted whole: {worst.Peek:P2} of its 8 x 8 blocks differ (the two saved as -scrolled-as-left and -scrolled-painted-whole).");
                }
                return $"{book}'s BATTLE SETTINGS scrolled down {notches} notches by the wheel and the book's bar: each time the page as the scroll left it is the page painted whole.\n";
            }
            internal void BarNotch() {
                this.auz._scrollBar.Wheel(-120);
            }
            /// <summary>
            /// Scrolls each chapter except LOG through PageEndsClearOfItsFoot and records how far
            /// it scrolled. BATTLE SETTINGS must scroll. The same is then done for the prologue's
            /// chapters 0–3 with the footer hidden.
            /// </summary>
            internal string CheckPageFeet(string book) {
                List<string> feet = new List<string>();
                string[] tabs = MainWindow.Tabs;
                foreach (string chapter in tabs) {
                    if (!(chapter == "LOG")) {
                        this.auz.ShowTab(Array.IndexOf(MainWindow.Tabs, chapter), false);
                        int scrolled = this.auz.PageEndsClearOfItsFoot();
                        if (chapter == "BATTLE SETTINGS" && scrolled == 0) {
                            throw new InvalidOperationException(book + "'s BATTLE SETTINGS did not scroll, so its foot was not reached.");
                        }
                        feet.Add($"{chapter} {scrolled}");
                    }
                }
                // The prologue flag is set before the tabs are shown, so ShowTab brings up the
                // prologue's chapters.
                this.auz._prologue = true;
                if (this.auz._footer != null) {
                    this.auz._footer.Visible = false;
                }
                for (int j = 0; j < 4; j++) {
                    this.auz.ShowTab(j, false);
                    feet.Add($"its Prologue's chapter {MainWindow.Numerals[j]} {this.auz.PageEndsClearOfItsFoot()}");
                }
                // Turns the prologue off, resets its chapter to 0, shows the footer again and
                // returns to tab 0, so later checks start from the ordinary book.
                this.auz._prologue = false;
                this.auz._prologueChapter = 0;
                if (this.auz._footer != null) {
                    this.auz._footer.Visible = true;
                }
                this.auz.ShowTab(0, false);
                return book + "'s pages all end clear of their foot by the book's bar and the wheel, px of scrolling: " + string.Join(", ", feet) + ".\n";
            }
        }
    }
}
