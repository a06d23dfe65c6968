/*
 * Part of the main window that works out the shape of a page turning about the spine, tries to
 * paint that turn through the GPU renderer over a spread painted on the CPU, and maps keyboard
 * shortcuts to shelf, book and tab moves. It also holds helpers that measure frames: pixel and
 * block differences, mirror symmetry and rectangle nearness, plus a check that scrolls each shown
 * page to its end and throws on overflow. The turn code shares _turnForward, the motion clock and
 * the page pair, and the GPU path keeps _gpu and _gpuFailed between frames.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using JalleDex.Orchestration;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    private TurningLeafShape? TurningLeaf()
    {
        // Progress is _previewProgress when set, else elapsed time over 620 ms clamped to 0..1,
        // then eased by Smooth; at 155 ms the raw 0.25 becomes 0.15625.
        var progress = Smooth(_previewProgress ?? Math.Clamp(_motionClock.ElapsedMilliseconds / 620f, 0, 1));
        var leaf = ReadingLeaf;
        var angle = TurningAngle(progress);
        var cosine = (float)Math.Cos(angle);
        // The projected width shrinks with the cosine, so halfway through (angle π/2, cosine 0)
        // the leaf is edge-on and no shape is returned.
        var halfWidth = ReadingPixels.Width * Math.Abs(cosine);
        if (halfWidth <= 1) return null;
        // Depth lifts the outer edge above the top and below the bottom to fake perspective,
        // peaking as the leaf stands upright.
        var depth = (float)Math.Sin(angle) * 24 * BookUnit;
        var spine = Spine;
        // A negative cosine (angle past π/2) puts the leaf right of the spine; a forward turn
        // starts at angle π, so leafEdge = spine + width.
        var leafEdge = cosine < 0 ? spine + halfWidth : spine - halfWidth;
        // The points run outer-top, spine-top, outer-bottom, with spine-bottom passed apart, and
        // Math.Min gives the leaf's left x whichever side it lies on.
        return new TurningLeafShape(
            [new PointF(leafEdge, leaf.Top - depth), new PointF(spine, leaf.Top), new PointF(leafEdge, leaf.Bottom + depth)],
            new PointF(spine, leaf.Bottom),
            Math.Min(leafEdge, spine),
            halfWidth,
            cosine,
            depth,
            BookUnit);
    }

    /// <summary>
    /// Paints the turn through the GPU renderer, over the spread the CPU made; a failure turns the GPU path off for good.
    /// </summary>
    private bool PaintTurnOnTheGpu(Graphics graphics)
    {
        if (!BookTurnGpu.Enabled || _gpuFailed || _softwareOnly || _departingPage == null || _arrivingPage == null) return false;
        // Starting at zero lets the finally block release the device context only when GetHdc
        // succeeded.
        var device = IntPtr.Zero;
        try
        {
            // The renderer is made once and kept across frames until a failure disposes it.
            _gpu ??= Renderer();
            device = graphics.GetHdc();
            _gpu.Bind(device, ClientSize);
            // The spread and both turn arts go to Prepare only while the renderer is not yet
            // prepared, and the spread bitmap is disposed as soon as Prepare returns; the page
            // order swaps with the turn direction.
            if (!_gpu.Prepared) using (var spread = TurnSpread())
                    _gpu.Prepare(spread, TurnArt(true), TurnArt(false), _turnForward ? _departingPage : _arrivingPage, _turnForward ? _arrivingPage : _departingPage);
            // Only a true result from Draw counts a frame; a false result falls through to the
            // same shutdown as a caught exception.
            if (_gpu.Draw(Rectangle.Round(ArtLeaf), ReadingPixels, _turnForward, TurningLeaf(), BookUnit)) { _gpuFrames++; return true; }
        }
        catch (Exception exception) when (exception is SharpGen.Runtime.SharpGenException or DllNotFoundException or EntryPointNotFoundException or System.Runtime.InteropServices.COMException) { }
        finally { if (device != IntPtr.Zero) graphics.ReleaseHdc(device); }
        // Reached after Draw returns false or one of the filtered interop exceptions; any other
        // exception propagates without setting this flag.
        _gpuFailed = true;
        _gpu?.Dispose();
        _gpu = null;
        return false;
    }

    private Bitmap TurnSpread()
    {
        // The size is at least 1×1 so a zero-sized client area still gives a valid bitmap; the
        // caller owns and disposes it.
        var spread = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(spread))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The surface is laid first so the tabs and chrome are painted over it.
            EdgeToEdge.Lay(graphics, BookSurface(true), 0, 0);
            PaintBookTabs(graphics);
            PaintBookChrome(graphics);
        }
        return spread;
    }

    /// <summary>
    /// A forward turn runs the angle from π down to 0 and a backward turn from 0 up to π.
    /// </summary>
    private double TurningAngle(float t) => (_turnForward ? 1f - t : t) * Math.PI;

    /// <summary>
    /// Smoothstep: 0, 0.5 and 1 map to themselves, with zero slope at both ends so the turn eases
    /// in and out.
    /// </summary>
    private static float Smooth(float t) => t * t * (3 - 2 * t);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_motion is Motion.Closed && keyData is Keys.Enter or Keys.Space)
        {
            ChooseShelfBook(_shelfFocus);
            return true;
        }
        if (_motion is Motion.Shelving && keyData is Keys.Enter or Keys.Escape or Keys.Space)
        {
            FinishShelving();
            return true;
        }
        if (_motion is Motion.Closing or Motion.Shelving && keyData is Keys.Enter or Keys.Escape or Keys.Space)
        {
            FinishMotion(true, true);
            return true;
        }
        // With the book closed there are two shelf books, and 1 - focus flips between index 0 and
        // 1, so focus must already be 0 or 1.
        if (_motion == Motion.Closed && keyData is Keys.Tab or Keys.Left or Keys.Right or (Keys.Tab | Keys.Shift))
        {
            _shelfFocus = 1 - _shelfFocus;
            _animation.Invalidate();
            return true;
        }
        if (keyData == (Keys.B | Keys.Control))
        {
            CloseBook();
            return true;
        }
        // While the book is closing or moving to the chapters or rules, the tab shortcuts below go
        // to the base handler unhandled.
        if (_motion is Motion.Closing or Motion.ToChapters or Motion.ToRules) return base.ProcessCmdKey(ref msg, keyData);

        if (keyData == (Keys.D0 | Keys.Control))
        {
            ToggleCentreFold();
            return true;
        }
        if (_centreFoldOpen && keyData == Keys.Escape)
        {
            ShowTab(_tab, true, false);
            return true;
        }
        // With the centre fold open, Ctrl+Tab or Alt+Right goes to tab 3 and Ctrl+Shift+Tab or
        // Alt+Left to tab 2.
        if (_centreFoldOpen && keyData is (Keys.Tab | Keys.Control) or (Keys.Tab | Keys.Control | Keys.Shift) or (Keys.Left | Keys.Alt) or (Keys.Right | Keys.Alt))
        {
            ShowTab(keyData.HasFlag(Keys.Right) || keyData == (Keys.Tab | Keys.Control) ? 3 : 2, true, false);
            return true;
        }
        if (keyData is (Keys.Tab | Keys.Control) or (Keys.Tab | Keys.Control | Keys.Shift))
        {
            int direction = ((keyData & Keys.Shift) != 0) ? -1 : 1;
            // Counting from a queued tab lets repeated presses step past a turn still pending;
            // adding LeafCount keeps the sum non-negative, so with six leaves Shift from 0 gives
            // (0 - 1 + 6) % 6 = 5.
            ShowTab(((_queuedTab ?? Leaf) + direction + LeafCount) % LeafCount, true, false);
            return true;
        }
        // Only a bare Control modifier qualifies; Ctrl+1..6 map to pages 0..5, and a number past
        // LeafCount is swallowed without moving.
        if ((keyData & ~Keys.KeyCode) == Keys.Control && (keyData & Keys.KeyCode) is >= Keys.D1 and <= Keys.D6)
        {
            int page = (keyData & Keys.KeyCode) - Keys.D1;
            if (page < LeafCount) ShowTab(page, true, false);
            return true;
        }
        if (keyData is (Keys.Left | Keys.Alt) or (Keys.Right | Keys.Alt))
        {
            int direction = keyData.HasFlag(Keys.Right) ? 1 : -1;
            // Alt+arrows step without wrapping, so Alt+Left on the first leaf stays there.
            ShowTab(Math.Clamp((_queuedTab ?? Leaf) + direction, 0, LeafCount - 1), true, false);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static double Changed(Bitmap a, Bitmap b, RectangleF area)
    {
        // Clipping to the overlap of both bitmaps keeps every GetPixel in range.
        var box = Rectangle.Intersect(Rectangle.Round(area),
            new Rectangle(0, 0, Math.Min(a.Width, b.Width), Math.Min(a.Height, b.Height)));
        int changed = 0, sampled = 0;
        for (int y = box.Top; y < box.Bottom; y += 2)
            for (int x = box.Left; x < box.Right; x += 2)
            {
                var p = a.GetPixel(x, y);
                var q = b.GetPixel(x, y);
                sampled++;
                // Every second pixel on every second row is sampled, and alpha is ignored;
                // (100,100,100) against (105,104,104) sums to 13 and counts as changed.
                if (Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B) > 12) changed++;
            }
        return sampled == 0 ? 0 : (double)changed / sampled;
    }

    private static double Lopsided(Bitmap book, RectangleF board, float u)
    {
        double uneven = 0;
        int runs = 0;
        // Rows skip the top and bottom tenth of the board and step by two; columns cover a band 9u
        // wide from the board's left edge.
        for (int y = (int)(board.Top + board.Height * 0.1f); y < board.Bottom - board.Height * 0.1f; y += 2)
        {
            for (int x = (int)Math.Ceiling(board.Left); x < board.Left + 9 * u; x++)
            {
                var inner = Channels(book.GetPixel(x, y));
                // Each inner pixel is compared with its mirror across the board's centre and that
                // mirror's two neighbours, allowing one pixel of slack.
                int mirrored = (int)Math.Round(board.Left + board.Right - x - 1);
                var across = new[] { mirrored - 1, mirrored, mirrored + 1 }.Select(i => Channels(book.GetPixel(i, y))).ToArray();
                for (int channel = 0; channel < 4; channel++)
                {
                    float low = across.Min(pixel => pixel[channel]), high = across.Max(pixel => pixel[channel]);
                    // Only the distance outside the three mirrored values counts; inner 50 against
                    // 40, 45 and 48 adds 2.
                    uneven += Math.Max(0, Math.Max(low - inner[channel], inner[channel] - high));
                }
                runs++;
            }
        }
        // The total is averaged over every pixel and all four channels.
        return runs == 0 ? 0 : uneven / (runs * 4);
    }

    /// <summary>
    /// The share of eight-pixel squares whose average colour differs by more than twelve between two frames.
    /// </summary>
    private static double Unlike(Bitmap a, Bitmap b, RectangleF area)
    {
        var box = Rectangle.Intersect(Rectangle.Round(area), new Rectangle(0, 0, Math.Min(a.Width, b.Width), Math.Min(a.Height, b.Height)));
        var first = Pixels(a, box);
        var second = Pixels(b, box);
        int differing = 0, examined = 0;
        // Only whole 8×8 blocks are examined, so a part-block strip at the right or bottom edge is
        // skipped.
        for (int y = 0; y + 8 <= box.Height; y += 8)
            for (int x = 0; x + 8 <= box.Width; x += 8)
            {
                long r = 0, g = 0, bl = 0;
                for (int yy = y; yy < y + 8; yy++)
                    for (int xx = x; xx < x + 8; xx++)
                    {
                        int p = first[yy * box.Width + xx], q = second[yy * box.Width + xx];
                        // The int holds 0xAARRGGBB, and signed differences are summed, so opposite
                        // changes inside one block cancel; every red raised by 13 gives 832 / 64 =
                        // 13 and the block differs.
                        r += ((p >> 16) & 0xff) - ((q >> 16) & 0xff);
                        g += ((p >> 8) & 0xff) - ((q >> 8) & 0xff);
                        bl += (p & 0xff) - (q & 0xff);
                    }
                examined++;
                if ((Math.Abs(r) + Math.Abs(g) + Math.Abs(bl)) / 64.0 > 12) differing++;
            }
        return examined == 0 ? 0 : (double)differing / examined;
    }

    /// <summary>
    /// True only when position and size each agree to within half a pixel.
    /// </summary>
    private static bool Near(RectangleF a, RectangleF b) =>
        Math.Abs(a.X - b.X) < .5f && Math.Abs(a.Y - b.Y) < .5f && Math.Abs(a.Width - b.Width) < .5f && Math.Abs(a.Height - b.Height) < .5f;

    private static int[] Pixels(Bitmap bitmap, Rectangle box)
    {
        // Locking as 32bppArgb gives the same int layout whatever the bitmap's own format.
        var bits = bitmap.LockBits(box, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var values = new int[box.Width * box.Height];
            // Rows are copied one by one because Stride can exceed four bytes per pixel times the
            // width; the result is row-major, box.Width per row.
            for (int y = 0; y < box.Height; y++) System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, values, y * box.Width, box.Width);
            return values;
        }
        finally { bitmap.UnlockBits(bits); }
    }

    /// <summary>
    /// Scrolls the shown page, and the right-hand battle settings page when it is open, to the end in every way offered,
    /// and refuses the page when the scrolling stops short, when anything on it ends below the page's foot, or when a
    /// row's words do not fit. Returns the bar's end.
    /// </summary>
    private int PageEndsClearOfItsFoot()
    {
        // Layout is forced before anything is measured so bounds reflect the current size and text
        // zoom.
        PerformLayout();
        _content.PerformLayout();
        var surfaces = new List<(ScrollableControl Backing, Control Flow)> { ((ScrollableControl)_pages[ShownPage], _pageHost!) };
        if (BattleSettingsSpreadVisible && _battleSettingsRightPage is { } battleSettingsRightPage)
        {
            surfaces.Add((battleSettingsRightPage, _battleSettingsRight));
            SynchronizeBattleSettingsRows();
        }
        foreach (var (backing, flow) in surfaces) backing.PerformLayout();
        string page = BookName + "'s " + ShownPage;
        var source = _scrollBar!.Source ?? throw new InvalidOperationException(page + " has nothing for the book's bar to read.");
        // The current position is saved so the finally block can put the page back after every
        // test, even one that throws.
        int position = source.Position;
        var ways = new List<(string Name, Action Scroll)> { ("the book's bar, pulled down", () => source.ScrollTo(source.Most)), ("the wheel over the book's bar", () => _scrollBar.Wheel(-120)) };
        foreach (var (leaf, _) in surfaces) ways.Add(("the wheel over the page", () => leaf.VerticalScroll.Value = leaf.VerticalScroll.Maximum));
        try
        {
            foreach (var (name, scroll) in ways)
            {
                // Each way starts from the top, and the bar follows its source before and after,
                // so each way must reach the end by itself.
                source.ScrollTo(0);
                _scrollBar.Follow();
                scroll();
                _scrollBar.Follow();
                if (source.Position != source.Most) throw new InvalidOperationException($"{page}: {name} stopped at {source.Position} px, and the bar's end is {source.Most} px.");
                foreach (var (backing, flow) in surfaces)
                {
                    // The foot is the higher of the flow's and backing's screen bottoms, less the
                    // backing's bottom padding.
                    int edge = Math.Min(flow.RectangleToScreen(flow.ClientRectangle).Bottom, backing.RectangleToScreen(backing.ClientRectangle).Bottom) - backing.Padding.Bottom;
                    // Only visible controls with no visible children are measured, and the one
                    // reaching furthest below the foot is reported.
                    var overhang = Descendants(backing).Where(control => control.Visible && !control.Controls.Cast<Control>().Any(inside => inside.Visible))
                        .Select(control => (Control: control, Spill: control.RectangleToScreen(control.ClientRectangle).Bottom - edge)).MaxBy(found => found.Spill);
                    if (overhang.Control == null) throw new InvalidOperationException(page + " has nothing on it to check.");
                    if (overhang.Spill > 0) throw new InvalidOperationException($"{page}: at the end of {name}, {overhang.Control.GetType().Name} \"{overhang.Control.Text}\" ends {overhang.Spill} px below the page's foot, at {ClientSize.Width} x {ClientSize.Height} and text zoom {_settings.TextScale}.");
                }
            }
            // Word fit is checked once, after all scroll ways, on visible toggle rows only.
            foreach (var (backing, _) in surfaces)
            {
                var long_ = Descendants(backing).OfType<ToggleRow>().FirstOrDefault(row => row.Visible && !row.WordsFit);
                if (long_ != null) throw new InvalidOperationException($"{page}: the words of \"{long_.Text}\" run past the foot of their row, at {ClientSize.Width} x {ClientSize.Height} and text zoom {_settings.TextScale}.");
            }
            return source.Most;
        }
        finally
        {
            source.ScrollTo(position);
            _scrollBar.Follow();
            _battleSettingsRightBar?.Follow();
        }
    }
}
