/*
 * Nested helpers of the main window that capture and compare what the window shows, lay out the
 * battle settings page and draw chronicle sides. ScreenCheck, CloseCheck, WindowShot and
 * ShotSeries render the window into bitmaps, either through the overlay's DrawToBitmap or through
 * PrintWindow with a DrawToBitmap fallback, and then compare regions or save PNGs. Several checks
 * stop _motionTimer and set _previewProgress by hand, so a frame is drawn at a chosen point of a
 * motion and not by the timer. A failed check throws InvalidOperationException with a message
 * rather than returning false, except ArtMatches, which returns a bool. BattleSettingsLayout and
 * BattleSettingsPage build rows of section panels and hook their resize and visibility events back
 * to SynchronizeBattleSettingsRows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using JalleDex.Core.Battlefield;
using JalleDex.Orchestration;

namespace JalleDex.Host;

sealed partial class MainWindow : Form, IMessageFilter
{
    sealed partial class ScreenCheck
    {
        /// <summary>
        /// Returns a new bitmap of auz's client area that the caller must dispose; unlike PrintInto
        /// it has no DrawToBitmap fallback and throws when PrintWindow reports failure. The HDC is
        /// released in finally so the Graphics is usable and disposable even after the throw.
        /// </summary>
        internal Bitmap CaptureWindow()
        {
            var bitmap = new Bitmap(auz.ClientSize.Width, auz.ClientSize.Height);
            using var graphics = Graphics.FromImage(bitmap);
            var dc = graphics.GetHdc();
            try { if (!PrintWindow(auz.Handle, dc, 3)) throw new InvalidOperationException("Windows did not hand back the window as it was left."); }
            finally { graphics.ReleaseHdc(dc); }
            return bitmap;
        }

        /// <summary>
        /// Returns an empty string when the GPU path is off or has failed; otherwise it checks that
        /// the renderer started ahead is the one the card really uses. With fresh set, it drops the
        /// current renderer and starts a new ahead task first. It throws when a renderer already
        /// exists (so none is pending), when the first frame marks the GPU failed, or when _gpu
        /// differs from the task's result.
        /// </summary>
        internal string ReportRendererAhead(string what, bool fresh)
        {
            if (!BookTurnGpu.Enabled || auz._gpuFailed) return string.Empty;
            if (fresh)
            {
                auz._gpu?.Dispose();
                auz._gpu = null;
                auz._gpuAhead = RendererAhead();
            }
            var run = (auz._gpu is null ? auz._gpuAhead : null) ?? throw new InvalidOperationException(what
                + ": no renderer was being made ahead for the card.");
            var wait = Stopwatch.StartNew();
            // Blocks the UI thread until the ahead task finishes; the time is reported as the
            // wait.
            run.Wait();
            wait.Stop();
            var first = Stopwatch.StartNew();
            // Taking and discarding a snapshot forces the first frame, which is what the second
            // stopwatch times.
            using (Snapshot())
            {
            }
            first.Stop();
            if (auz._gpuFailed) throw new InvalidOperationException(what
                + ": the card failed at its first frame.");
            if (run.Result is null || auz._gpu != run.Result) throw new InvalidOperationException(what
                + " made its own renderer instead of taking the one made ahead.");
            return what + " took the renderer made ahead: " + wait.ElapsedMilliseconds
                + " ms waited for it, its first frame " + first.ElapsedMilliseconds + " ms.\n";
        }

        /// <summary>
        /// Draws front and back covers at four wear levels into one board. Example: width = 16 + 4
        /// × 316 = 1280, so each 300-wide cover has a 16-pixel gap. The front row starts at y 16
        /// and the back row at y 484. Each caption sits 8 pixels below its 428-tall cover.
        /// </summary>
        internal void SaveCoverWear()
        {
            (string label, float wear)[] rows =
            [
                ("fresh", 0f), ("a little", 0.6f), ("as made", 1f), ("more", 1.6f),
            ];
            var width = 16 + rows.Length * 316;
            using var board = new Bitmap(width, 952);
            using var graphics = Graphics.FromImage(board);
            graphics.Clear(Color.FromArgb(24, 20, 18));
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using var caption = new Font(ScreenText.FontFamily, 15, GraphicsUnit.Pixel);
            using var ink = new SolidBrush(Color.FromArgb(222, 212, 190));
            for (var column = 0; column < rows.Length; column++)
                for (var reverse = 0; reverse < 2; reverse++)
                {
                    using var cover = auz.RenderCover(reverse == 1, rows[column].wear);
                    var x = 16 + column * 316;
                    var y = 16 + reverse * 468;
                    graphics.DrawImage(cover, new Rectangle(x, y, 300, 428));
                    graphics.DrawString(rows[column].label + " (" + rows[column].wear.ToString("0.0") + ")",
                        caption, ink, x, y + 428 + 8);
                }

            board.Save(Path.Combine(folder, "covers-wear.png"), System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Compares the drawn art leaf against the art expected for the chapter on a 9 × 9 grid at
        /// tenths of the leaf, skipping the edges. The expected bitmap is read at leaf-relative
        /// coordinates, so it must be at least leaf-sized.
        /// </summary>
        internal bool ArtMatches(int chapter)
        {
            using var visible = new Bitmap(auz.ClientSize.Width, auz.ClientSize.Height);
            if (auz._animation.Visible) auz._animation.DrawToBitmap(visible, auz.ClientRectangle);
            else auz.DrawToBitmap(visible, auz.ClientRectangle);
            // During a turn, the chapter being left is checked against the departing art and the
            // current tab against the arriving art; any other chapter falls back to a fresh
            // Illumination.
            var home = chapter == auz._turnFrom ? auz._departingArt
                : chapter == auz._tab ? auz._arrivingArt : null;
            var illuminated = home ?? auz.Illumination(chapter);
            var leaf = Rectangle.Round(auz.ArtLeaf);
            const int Samples = 10;
            long difference = 0;
            for (var row = 1; row < Samples; row++)
                for (var column = 1; column < Samples; column++)
                {
                    var x = leaf.Width * column / Samples;
                    var y = leaf.Height * row / Samples;
                    var produced = visible.GetPixel(leaf.Left + x, leaf.Top + y);
                    var expected = illuminated.GetPixel(x, y);
                    difference += Math.Abs(produced.R - expected.R) + Math.Abs(produced.G - expected.G)
                        + Math.Abs(produced.B - expected.B);
                }

            // The mean per-channel difference must be under 12: 81 samples × 3 channels = 243, so
            // the summed difference must stay below 2916.
            return difference / ((Samples - 1) * (Samples - 1) * 3.0) < 12;
        }

        /// <summary>
        /// Refresh first so pending paints reach the window before PrintWindow copies it; when
        /// PrintWindow returns false the same bitmap is filled by DrawToBitmap instead.
        /// </summary>
        internal void PrintInto(Bitmap bitmap)
        {
            auz.Refresh();
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var dc = graphics.GetHdc();
                bool printed;
                try { printed = PrintWindow(auz.Handle, dc, 3); }
                finally { graphics.ReleaseHdc(dc); }
                if (!printed) auz.DrawToBitmap(bitmap, auz.ClientRectangle);
            }
        }

        /// <summary>
        /// During a motion, the overlay must span exactly the client rectangle while the live
        /// content stays visible beneath it; any other state throws.
        /// </summary>
        internal void AssertCovered()
        {
            if (!auz._content.Visible || !auz._animation.Visible || auz._animation.Bounds != auz.ClientRectangle)
                throw new InvalidOperationException("An animation frame uncovered or hid the live content.");
        }

        /// <summary>
        /// Clicks the front book and freezes the opening at its first frame by stopping the timer.
        /// It returns how much the book's area changed from the closed snapshot in a software-only
        /// render, plus the width of _coverSquares.
        /// </summary>
        internal (double, float) MeasureOpening()
        {
            using var closed = Snapshot();
            var bounds = auz.ShelfBookBounds(auz.FrontBook);
            auz.ChooseShelfBook(auz.FrontBook);
            auz._motionTimer.Stop();
            // The opening must start from the same rectangle the book had on the shelf, within
            // Near's tolerance.
            if (auz._motion != Motion.Opening || !Near(auz.ClosedCoverBounds, bounds))
                throw new InvalidOperationException("Clicking " + auz.BookName + " in front did not open it where it stood.");

            auz._previewProgress = 0;
            // Both flags are restored right after the snapshot so later frames go back to normal
            // timer-driven, GPU-capable drawing.
            auz._softwareOnly = true;
            using var software = Snapshot();
            auz._softwareOnly = false;
            auz._previewProgress = null;
            return (Changed(closed, software, bounds), auz._coverSquares.Width);
        }

        /// <summary>
        /// Keeps repainting the overlay and dispatching messages about every 10 ms for the given
        /// time, so timers and paints run while the caller's code still holds the UI thread.
        /// </summary>
        internal void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                auz._animation.Refresh();
                PumpMessages();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs the message loop until the motion reaches Closed, checking on every pass that the
        /// overlay still covers the content. If the timeout passes first it throws.
        /// </summary>
        internal void WaitForLanding(int timeout)
        {
            var watch = Stopwatch.StartNew();
            while (auz._motion != Motion.Closed && watch.ElapsedMilliseconds < timeout)
            {
                AssertCovered();
                auz._animation.Refresh();
                PumpMessages();
                Thread.Sleep(10);
            }
            if (auz._motion != Motion.Closed) throw new InvalidOperationException("Animation timer failed to land.");
        }
    }

    /// <summary>
    /// Compares rows or columns of a packed ARGB pixel array of width w and height h; each index
    /// method maps a position along an edge to a row-major index (y × w + x).
    /// </summary>
    sealed class EdgeSampler
    {
        public int[] pixels;

        public int w;

        public int h;

        public Func<int, int> secondRowAt;

        public Func<int, int> secondRowAgainAt;

        public Func<int, int> thirdRowAt;

        public Func<int, int> firstColumnAt;

        public Func<int, int> secondColumnAt;

        public Func<int, int> secondColumnAgainAt;

        public Func<int, int> thirdColumnAt;

        public Func<int, int> lastColumnAt;

        public Func<int, int> secondLastColumnAt;

        public Func<int, int> secondLastColumnAgainAt;

        public Func<int, int> thirdLastColumnAt;

        public Func<int, int> lastRowAt;

        public Func<int, int> secondLastRowAt;

        public Func<int, int> secondLastRowAgainAt;

        public Func<int, int> thirdLastRowAt;

        public EdgeSampler()
        {
        }

        /// <summary>
        /// Averages the absolute red, green and blue differences between pixels at first(i) and
        /// second(i) for i below count, with alpha ignored. The result is on a 0–255 scale per
        /// channel. A count of 0 gives 0 / 0.0, which is NaN.
        /// </summary>
        internal double Difference(int count, Func<int, int> first, Func<int, int> second)
        {
            double total = 0;
            for (var i = 0; i < count; i++)
            {
                var a = pixels[first(i)];
                var b = pixels[second(i)];
                total += Math.Abs(((a >> 16) & 0xff) - ((b >> 16) & 0xff)) + Math.Abs(((a >> 8) & 0xff) - ((b >> 8) & 0xff))
                         + Math.Abs((a & 0xff) - (b & 0xff));
            }

            return total / (count * 3.0);
        }

        /// <summary>
        /// Example with w = 100: SecondRow(5) = 105, ThirdRow(5) = 205, LastColumn(2) = 299,
        /// ThirdLastColumn(2) = 297.
        /// </summary>
        internal int SecondRow(int x) => w + x;

        internal int SecondRowAgain(int x) => w + x;

        internal int ThirdRow(int x) => 2 * w + x;

        internal int FirstColumn(int y) => y * w;

        internal int SecondColumn(int y) => y * w + 1;

        internal int SecondColumnAgain(int y) => y * w + 1;

        internal int ThirdColumn(int y) => y * w + 2;

        internal int LastColumn(int y) => y * w + w - 1;

        internal int SecondLastColumn(int y) => y * w + w - 2;

        internal int SecondLastColumnAgain(int y) => y * w + w - 2;

        internal int ThirdLastColumn(int y) => y * w + w - 3;

        /// <summary>
        /// With h = 50 and w = 100, LastRow(5) = 4905 and ThirdLastRow(5) = 4705; h below 3 makes
        /// ThirdLastRow index before the array.
        /// </summary>
        internal int LastRow(int x) => (h - 1) * w + x;

        internal int SecondLastRow(int x) => (h - 2) * w + x;

        internal int SecondLastRowAgain(int x) => (h - 2) * w + x;

        internal int ThirdLastRow(int x) => (h - 3) * w + x;
    }

    sealed class WheelScroll
    {
        public ScrollableControl page;

        public Action scrollDown;

        public WheelScroll()
        {
        }

        /// <summary>
        /// Sends one WM_MOUSEWHEEL to the page with the pointer at its centre. The high word of
        /// wParam is -120, one notch toward the user, which scrolls down. The lParam packs screen Y
        /// in the high word and X in the low 16 bits.
        /// </summary>
        internal void ScrollDown()
        {
            var spot = page.PointToScreen(new Point(page.ClientSize.Width / 2, page.ClientSize.Height / 2));
            SendMessage(page.Handle, 0x020A, (IntPtr)(-7864320), (IntPtr)(spot.Y << 16 | (spot.X & 0xffff)));
        }
    }

    sealed class BattleSettingsLayout
    {
        public MainWindow window;

        public Panel page;

        public Panel rightPage;

        public bool wide;

        public int gutter;

        public EventHandler followPage;

        public EventHandler followRightPage;

        public BattleSettingsLayout()
        {
        }

        /// <summary>
        /// Both follow handlers pass their own page to the settings scroll, which is skipped while
        /// that scroll is null.
        /// </summary>
        internal void FollowPage(object a, EventArgs b)
        {
            window._battleSettingsScroll?.Follow(page);
        }

        internal void FollowRightPage(object a, EventArgs b)
        {
            window._battleSettingsScroll?.Follow(rightPage);
        }

        /// <summary>
        /// Any layout, resize or visibility change of a page or section resynchronises the rows, so
        /// paired columns stay aligned as content grows.
        /// </summary>
        internal void PageLayout(object a, LayoutEventArgs b)
        {
            window.SynchronizeBattleSettingsRows();
        }

        internal void RightPageLayout(object a, LayoutEventArgs b)
        {
            window.SynchronizeBattleSettingsRows();
        }

        /// <summary>
        /// Builds a fixed-width column holding the sections, with the top padding set by apart.
        /// Sections tagged UnderSection are not placed on their own; in paired mode they travel
        /// with the section they name as Above. Pairing needs a wide layout and at least two placed
        /// sections; each section panel is then arranged to _wrap width, and otherwise to the full
        /// content width.
        /// </summary>
        internal Control Build(List<Control> sections, int apart)
        {
            var panel = window.Column();
            panel.Margin = Padding.Empty;
            panel.MinimumSize = new Size(window.BattleSettingsContentWidth, 0);
            panel.MaximumSize = new Size(window.BattleSettingsContentWidth, 0);
            panel.Padding = new Padding(0, apart, 0, 0);
            var placed = sections.Where(section => section.Tag is not UnderSection).ToList();
            var pair = wide && placed.Count > 1;
            foreach (var control in sections)
            {
                if (control is FlowLayoutPanel section)
                    window.ArrangeBattleSettingsSection(section, pair ? window._wrap : window.BattleSettingsContentWidth, wide && !pair, gutter);
                // Handlers are added on every call, so building with the same controls twice
                // subscribes them twice.
                control.SizeChanged += SectionResized;
                control.VisibleChanged += SectionShown;
            }

            if (pair)
            {
                // Each section packs as one unit with the sections placed under it.
                var rows = new List<(Control left, Control right)>();
                // Placed sections pair in order: 5 placed gives rows (0,1), (2,3) and (4, empty
                // Block), so the last left column keeps its width.
                for (var i = 0; i < placed.Count; i += 2)
                    rows.Add((Pack(placed[i], sections), i + 1 < placed.Count ? Pack(placed[i + 1], sections) : window.Block()));
                panel.Controls.Add(SideBySide(rows, gutter));
            }
            else panel.Controls.AddRange(sections.ToArray());

            return panel;
        }

        internal void SectionResized(object a, EventArgs b)
        {
            window.SynchronizeBattleSettingsRows();
        }

        internal void SectionShown(object a, EventArgs b)
        {
            window.SynchronizeBattleSettingsRows();
        }

        /// <summary>
        /// Returns the top section unchanged when nothing is under it. Otherwise it moves the top
        /// and its attached sections, in list order, into a new Block so they lay out as one cell.
        /// </summary>
        internal Control Pack(Control top, List<Control> sections)
        {
            var attached = sections.Where(section => section.Tag is UnderSection u && ReferenceEquals(u.Above, top)).ToArray();
            if (attached.Length == 0) return top;
            var stack = window.Block();
            stack.Controls.Add(top);
            stack.Controls.AddRange(attached);
            return stack;
        }
    }

    sealed class UnderMatch
    {
        public Control top;

        public UnderMatch()
        {
        }

        /// <summary>
        /// Uses the same rule as Pack: a section is under top only when its UnderSection tag points
        /// at that exact control instance.
        /// </summary>
        internal bool IsUnder(Control section)
        {
            return section.Tag is UnderSection u && ReferenceEquals(u.Above, top);
        }
    }

    /// <summary>
    /// Points on and just outside each edge of box. Right and Bottom are exclusive, so for box (10,
    /// 20, 30, 40) LastRow has y 59, OneBelow y 60 and TwoBelow y 61, while OneLeft has x 9 and
    /// LastColumn x 39.
    /// </summary>
    sealed class BoxEdges
    {
        public Rectangle box;

        public BoxEdges()
        {
        }

        internal Point Top(int x)
        {
            return new Point(x, box.Top);
        }

        internal Point OneAboveTop(int x)
        {
            return new Point(x, box.Top - 1);
        }

        internal Point TwoAboveTop(int x)
        {
            return new Point(x, box.Top - 2);
        }

        internal Point LastRow(int x)
        {
            return new Point(x, box.Bottom - 1);
        }

        internal Point OneBelow(int x)
        {
            return new Point(x, box.Bottom);
        }

        internal Point TwoBelow(int x)
        {
            return new Point(x, box.Bottom + 1);
        }

        internal Point LeftColumn(int y)
        {
            return new Point(box.Left, y);
        }

        internal Point OneLeft(int y)
        {
            return new Point(box.Left - 1, y);
        }

        internal Point TwoLeft(int y)
        {
            return new Point(box.Left - 2, y);
        }

        internal Point LastColumn(int y)
        {
            return new Point(box.Right - 1, y);
        }

        internal Point OneRight(int y)
        {
            return new Point(box.Right, y);
        }

        internal Point TwoRight(int y)
        {
            return new Point(box.Right + 1, y);
        }
    }

    sealed class SideFilter
    {
        public StorySide side;

        public Func<StorySpeech, bool> matches;

        public SideFilter()
        {
        }

        /// <summary>
        /// A speech belongs to the side whose Role equals its own; names play no part.
        /// </summary>
        internal bool SpokenBySide(StorySpeech speech)
        {
            return speech.Role == side.Role;
        }
    }

    sealed class ChronicleSides
    {
        public Graphics g;

        public Font nameFont;

        public bool stackedSides;

        public float sideWidth;

        public float nameWidth;

        public float shieldWidth;

        public float top;

        public float height;

        public float sideHeight;

        public float shieldHeight;

        public MainWindow window;

        public ChronicleEntry entry;

        public float u;

        public SolidBrush ink;

        public StringFormat centred;

        public ChronicleSides()
        {
        }

        /// <summary>
        /// Returns the wrapped height of the side's name at the width its layout gives it: the
        /// whole side width when stacked, otherwise the name column only.
        /// </summary>
        internal float MeasureName(StorySide side)
        {
            return g.MeasureString(side.Name, nameFont, (int)(stackedSides ? sideWidth : nameWidth)).Height;
        }

        /// <summary>
        /// A null side draws nothing. Stacked, the shield is centred across the side, the
        /// shield-plus-name block is centred vertically, and the name fills the space below a 5u
        /// gap. Side by side, the shield sits on the inner edge: the left side's at its right end,
        /// the right side's at x with the name 6u further right.
        /// </summary>
        internal void DrawSide(StorySide side, float x, bool right)
        {
            if (side is null) return;
            if (stackedSides)
            {
                var shield = new RectangleF(x + (sideWidth - shieldWidth) / 2, top + (height - sideHeight) / 2, shieldWidth, shieldHeight);
                PaintChronicleShield(g, window.ChronicleBanner(entry, side.Role), shield, u);
                g.DrawString(side.Name, nameFont, ink, new RectangleF(x, shield.Bottom + 5 * u, sideWidth,
                    sideHeight - shieldHeight - 5 * u), centred);
            }
            else
            {
                var shield = new RectangleF(right ? x : x + sideWidth - shieldWidth, top + (height - shieldHeight) / 2,
                    shieldWidth, shieldHeight);
                var text = new RectangleF(right ? x + shieldWidth + 6 * u : x, top, nameWidth, height);
                g.DrawString(side.Name, nameFont, ink, text, centred);
                PaintChronicleShield(g, window.ChronicleBanner(entry, side.Role), shield, u);
            }
        }
    }

    sealed class WindowShot
    {
        public MainWindow window;

        public string folder;

        public WindowShot()
        {
        }

        /// <summary>
        /// Refreshes so pending paints land, then prints the client area, falling back to
        /// DrawToBitmap when PrintWindow fails. It saves to folder/name.png, overwriting any
        /// earlier shot of that name. The bitmap is disposed even when saving throws.
        /// </summary>
        internal void Save(string name)
        {
            var bitmap = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
            try
            {
                window.Refresh();
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    var dc = graphics.GetHdc();
                    bool printed;
                    try { printed = PrintWindow(window.Handle, dc, 3); }
                    finally { graphics.ReleaseHdc(dc); }
                    if (!printed) window.DrawToBitmap(bitmap, window.ClientRectangle);
                }
                bitmap.Save(System.IO.Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            finally { bitmap.Dispose(); }
        }
    }

    sealed class ShotSeries
    {
        public bool scrolled;

        public string prefix;

        public WindowShot shot;

        public ShotSeries()
        {
        }

        /// <summary>
        /// Saves the shot as prefix-name and notes when the scrolled battles page has been
        /// recorded.
        /// </summary>
        internal void Record(string name)
        {
            SavePrefixed(name);
            if (name == "battles-scrolled") scrolled = true;
        }

        internal void SavePrefixed(string name)
        {
            shot.Save(prefix + "-" + name);
        }
    }

    sealed class CloseCheck
    {
        public MainWindow window;

        public string folder;

        public CloseCheck()
        {
        }

        /// <summary>
        /// Sends the key straight to ProcessCmdKey with an empty message, skipping real input;
        /// whether the key was handled is ignored.
        /// </summary>
        internal void PressKey(Keys keys)
        {
            var handled = new Message();
            window.ProcessCmdKey(ref handled, keys);
        }

        /// <summary>
        /// Shelved means: motion Closed, overlay and content both visible, centre fold shut, timer
        /// stopped and no tab or centre-fold move queued.
        /// </summary>
        internal void AssertShelved()
        {
            if (window._motion != Motion.Closed || !window._animation.Visible || !window._content.Visible
                || window._centreFoldOpen || window._motionTimer.Enabled || window._queuedTab is not null
                || window._queuedCentreFold) throw new InvalidOperationException(ScreenText.L("The closing did not leave both books on the shelf with no queued navigation."));
        }

        /// <summary>
        /// Runs one way of returning to the books and checks the closing it starts. First frame:
        /// the book area must match the pages before closing within .05. Stops .2, .5, .8 and 1:
        /// the overlay covers the content, and GPU and software renders agree within .05. Landing:
        /// the front book is kept, and each shelf book's area changes by at most .02 from the last
        /// preview.
        /// </summary>
        internal void CheckClose(string name, Action close)
        {
            using var start = Capture();
            var tab = window._tab;
            var front = window.FrontBook;
            var frames = window._gpuFrames;
            close();
            // Stopping the timer freezes the motion so the frames below are set only through
            // _previewProgress.
            window._motionTimer.Stop();
            if (window._motion != Motion.Closing || window._tab != tab)
                throw new InvalidOperationException(ScreenText.F($"{name}: returning to BOOKS did not start closing the current chapter."));

            window._previewProgress = 0;
            using (var first = Capture())
            {
                first.Save(Path.Combine(folder, name + "-start.png"), ImageFormat.Png);
                if (Unlike(start, first, window.BookBounds) > .05)
                    throw new InvalidOperationException(ScreenText.F($"{name}: closing replaced the current pages before the cover moved."));
            }

            foreach (var progress in new[] { .2f, .5f, .8f, 1f })
            {
                window._previewProgress = progress;
                if (!window._content.Visible || !window._animation.Visible || window._animation.Bounds != window.ClientRectangle)
                    throw new InvalidOperationException(ScreenText.L("Closing uncovered the live controls."));
                using var render = Capture();
                render.Save(Path.Combine(folder, $"{name}-{progress:0.0}.png"), ImageFormat.Png);
                if (BookTurnGpu.Enabled && !window._gpuFailed)
                {
                    window._softwareOnly = true;
                    using var software = Capture();
                    window._softwareOnly = false;
                    if (Unlike(render, software, window.ClientRectangle) > .05)
                        throw new InvalidOperationException(ScreenText.F($"{name}: closing differs between the graphics card and software at {progress:0.0}."));
                }
            }

            // With the GPU active, the previews above must have added at least 5 frames to the GPU
            // counter.
            if (BookTurnGpu.Enabled && !window._gpuFailed && window._gpuFrames - frames < 5)
                throw new InvalidOperationException(ScreenText.F($"{name}: closing bypassed the graphics card."));

            // The last preview is captured before the preview is cleared and the motion finished,
            // so it can be compared with the settled shelf.
            using var end = Capture();
            window._previewProgress = null;
            window.FinishMotion(true, true);
            AssertShelved();
            if (window.FrontBook != front)
                throw new InvalidOperationException(ScreenText.L("Closing changed which book is in front."));

            using var closed = Capture();
            if (Unlike(end, closed, window.ShelfBookBounds(0)) > .02 || Unlike(end, closed, window.ShelfBookBounds(1)) > .02)
                throw new InvalidOperationException(ScreenText.F($"{name}: the closed covers jumped as the shelf returned."));
        }

        /// <summary>
        /// Reads the overlay when it is showing, since it covers the window during a motion;
        /// otherwise it prints the window with a DrawToBitmap fallback. The caller disposes the
        /// bitmap.
        /// </summary>
        internal Bitmap Capture()
        {
            var bitmap = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
            if (window._animation.Visible) window._animation.DrawToBitmap(bitmap, window.ClientRectangle);
            else
            {
                window.Refresh();
                using var graphics = Graphics.FromImage(bitmap);
                var dc = graphics.GetHdc();
                bool printed;
                try { printed = PrintWindow(window.Handle, dc, 3); }
                finally { graphics.ReleaseHdc(dc); }
                if (!printed) window.DrawToBitmap(bitmap, window.ClientRectangle);
            }
            return bitmap;
        }
    }

    sealed class ShelfReturn
    {
        public string target;

        public MainWindow.CloseCheck check;

        public ShelfReturn()
        {
        }

        /// <summary>
        /// "keyboard" presses Ctrl+B, "books" clicks the books link, and "seal" clicks the seal;
        /// any other value clicks the wordmark. The click lands at the control's centre with
        /// integer halving: Left 100 and Width 41 give x 120.
        /// </summary>
        internal void GoBack()
        {
            if (target == "keyboard") { check.PressKey(Keys.Control | Keys.B); return; }
            var at = target is "books" ? check.window._booksLink : target is "seal"
                ? check.window._seal : check.window._wordmark;
            check.window.BookClick(Point.Round(new PointF(at.Left + at.Width / 2, at.Top + at.Height / 2)));
        }
    }

    sealed partial class BattleSettingsPage
    {
        public List<(int apart, List<Control> sections, List<Control> under)> rows;

        public MainWindow window;

        public List<Action> largeBattleRows;

        public SliderBar mostMenBar;

        public BookFlowLayoutPanel engineSlots;

        public FlowLayoutPanel cpuRelief;

        public FlowLayoutPanel largeBattle;

        public List<SliderBar> levyGroupBars;

        public bool engineCapacityShown;

        public Action refreshRbmLines;

        public int[] soundChannelChoices;

        public int[] animationIntervals;

        public CorpseRetentionMode[] corpseChoices;

        public LevyStrength[] levyOrder;

        public IReadOnlyList<BattleAiStop> aiOrder;

        public Control aiField;

        public ToggleRow fallBack;

        public Control cavalryReturn;

        public Control rankDepth;

        public ToggleRow holdRanks;

        public BattleAiStop stopShown;

        public Label rbmRestarts;

        public Label rbmCombat;

        public Label rbmFrameRate;

        public DefensiveEquipmentStrength[] equipmentStops;

        public Control extraGarrison;

        public ExtraGarrisonMen[] extraGarrisonOrder;

        public List<Control> perBanner;

        public BannerClothDetailChoice[] clothStops;

        public string[] speechModes;

        public ToggleRow night;

        public IReadOnlyList<int> stops;

        public Action death;

        public Action wound;

        public Action maim;

        public Action enemyDeath;

        public Action enemyWound;

        public Action enemyMaim;

        public Action<int> firstChoice;

        public Action<int> secondChoice;

        public BattleSettingsPage()
        {
        }

        /// <summary>
        /// Starts a new row with its gap converted by Px and empty section and under lists;
        /// Sections and Under always use the newest row.
        /// </summary>
        internal void AddRow(float apart = 0)
        {
            rows.Add(((int)window.Px(apart), [], []));
        }

        internal FlowLayoutPanel Sections()
        {
            // Calling Sections or Under before any AddRow indexes rows at -1 and throws
            // ArgumentOutOfRangeException.
            return Half(rows[rows.Count - 1].sections);
        }

        internal FlowLayoutPanel Under()
        {
            return Half(rows[rows.Count - 1].under);
        }
    }
}
