/*
 * Draws the bookshelf, the covers and their ornaments with GDI+, and handles choosing a book,
 * opening it and working the centre fold. ShelfPlaces gives both covers their resting rectangles.
 * ShelfBookBounds moves them between those places while _motion is Shelving, timed by
 * ShelvingProgress, and both the software painter PaintBookShelf and PaintShelfOnTheGpu draw from
 * those bounds. ChooseShelfBook either opens a book at once or starts the shelving motion;
 * FinishShelving then hands over to OpenSelectedBook, which resets the prologue state and drops
 * cached surfaces. Covers, the seal and chapter paintings are rendered or loaded on first use and
 * kept in fields.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Orchestration;
using JalleDex.Orchestration.ShogunsBlade;
using Microsoft.Win32;
using DGlyph = System.Drawing.Graphics;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Builds a pointed arch: straight sides from the bottom up to the springing line, then two
    /// Béziers that meet at the top centre; CloseFigure supplies the bottom edge. The springing
    /// height is the smaller of 43% of the width and 32% of the height. For a 100×200 box that
    /// gives 43, so the curves start 43 below the top, take their lower control points 18 below it
    /// and their upper ones 10 below it.
    /// </summary>
    private static GraphicsPath GothicArch(RectangleF r)
    {
        var path = new GraphicsPath();
        float springing = MathF.Min(r.Width * 0.43f, r.Height * 0.32f),
              upper = r.Top + springing,
              flat = r.Top + springing * (18f / 43f),
              narrow = r.Top + springing * (10f / 43f);
        path.AddLine(r.Left, r.Bottom, r.Left, upper);
        path.AddBezier(r.Left, upper, r.Left, flat, r.Left + r.Width * 0.32f, narrow,
                       r.Left + r.Width / 2, r.Top);
        path.AddBezier(r.Left + r.Width / 2, r.Top, r.Right - r.Width * 0.32f, narrow,
                       r.Right, flat, r.Right, upper);
        path.AddLine(r.Right, upper, r.Right, r.Bottom);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Fills r the way a "cover" fit does: scale is the larger ratio, so the art covers r fully and
    /// only the part that fits is cropped from the source. Example: 1000×500 art into 200×200 gives
    /// scale 0.4 and a 500×500 crop. That crop is taken from x=500 (the right edge) by default, or
    /// x=250 when centred; vertically it is always centred.
    /// </summary>
    private static void CoverArt(Graphics g, Image art, RectangleF r, bool centred = false)
    {
        // An empty or inverted rectangle has nothing to fill and would only feed zero sizes into
        // the scale arithmetic.
        if (r.Width <= 0 || r.Height <= 0) return;
        float scale = MathF.Max(r.Width / art.Width, r.Height / art.Height);
        float sourceWidth = MathF.Min(art.Width, r.Width / scale),
              sourceHeight = MathF.Min(art.Height, r.Height / scale);

        var source = new RectangleF(
            centred ? (art.Width - sourceWidth) / 2 : art.Width - sourceWidth,
            (art.Height - sourceHeight) / 2, sourceWidth, sourceHeight);
        // The clip and interpolation changes are undone by Restore, so the caller's Graphics
        // leaves this method unchanged.
        var state = g.Save();
        g.IntersectClip(r);
        g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
        using var wrap = new Imaging.ImageAttributes();
        // With bicubic filtering, the samples at the crop's edges reach outside it; mirrored
        // wrapping keeps those edges from blending toward transparent or dark pixels.
        wrap.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
        // The three points are the destination's top-left, top-right and bottom-left corners,
        // which map the crop onto r without rotation.
        g.DrawImage(art,
                    [r.Location, new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom)],
                    source, GraphicsUnit.Pixel, wrap);
        g.Restore(state);
    }

    private static void DrawFrame(Graphics g, RectangleF r, Color colour, float weight)
    {
        // The pen width never falls below half a pixel, so very small weights still leave a
        // visible line.
        using var pen = new Pen(colour, MathF.Max(0.5f, weight));
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }

    /// <summary>
    /// Draws a single line of text, centred both ways in the area and ended with an ellipsis when
    /// it does not fit.
    /// </summary>
    private static void Centre(Graphics g, string text, Font font, Brush brush, RectangleF area)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        g.DrawString(text, font, brush, area, format);
    }

    private static void Diamond(Graphics g, float x, float y, float radius, Color colour)
    {
        using var brush = new SolidBrush(colour);
        // An upright rhombus whose half-width is 60% of its half-height.
        g.FillPolygon(brush, [new PointF(x, y - radius), new PointF(x + radius * 0.6f, y),
                               new PointF(x, y + radius), new PointF(x - radius * 0.6f, y)]);
    }

    /// <summary>
    /// A mirrored scroll: on each side one long wave runs from 9 pixels off centre out to the full
    /// width, and a small arch sits between 0.3 and 0.6 of the width. A diamond covers the centre.
    /// The pen is translucent (alpha 160), and it thickens with width but is never thinner than
    /// 0.6.
    /// </summary>
    private static void Flourish(Graphics g, PointF centre, float width, Color colour)
    {
        using var pen = new Pen(Color.FromArgb(160, colour), MathF.Max(0.6f, width / 110));
        foreach (int side in new[] { -1, 1 })
        {
            g.DrawBezier(pen, centre.X + side * 9, centre.Y,
                         centre.X + side * width * 0.35f, centre.Y - width * 0.13f,
                         centre.X + side * width * 0.73f, centre.Y + width * 0.15f,
                         centre.X + side * width, centre.Y);
            g.DrawBezier(pen, centre.X + side * width * 0.3f, centre.Y,
                         centre.X + side * width * 0.4f, centre.Y - width * 0.15f,
                         centre.X + side * width * 0.6f, centre.Y - width * 0.15f,
                         centre.X + side * width * 0.58f, centre.Y);
        }
        Diamond(g, centre.X, centre.Y, MathF.Max(3, width * 0.055f), colour);
    }

    /// <summary>
    /// dx and dy are ±1 and point the two arms away from the corner point (x, y); an L bracket is
    /// drawn first.
    /// </summary>
    private static void Corner(Graphics g, float x, float y, int dx, int dy, float size, Color colour)
    {
        using var pen = new Pen(Color.FromArgb(160, colour), MathF.Max(0.6f, size / 45));
        g.DrawLines(pen, [new PointF(x, y + dy * size), new PointF(x, y),
                           new PointF(x + dx * size, y)]);
        // Three nested quarter-curves at a quarter, a half and three quarters of size, for example
        // 10, 20 and 30 when size is 40. Both control points sit on the diagonal point, so each
        // curve bows outward from the corner.
        for (int i = 1; i <= 3; i++)
        {
            float reach = size * i / 4;
            g.DrawBezier(pen, x, y + dy * reach, x + dx * reach, y + dy * reach,
                         x + dx * reach, y + dy * reach, x + dx * reach, y);
        }
        // A small diamond is set a quarter of the way out along the diagonal.
        Diamond(g, x + dx * size * 0.24f, y + dy * size * 0.24f, size * 0.085f, colour);
    }

    private static void Swords(Graphics g, PointF centre, float size, Color colour)
    {
        using var pen = new Pen(colour, MathF.Max(1, size / 14));
        // Each side draws one blade, running from a raised tip on that side to a grip low on the
        // opposite side, so the two blades cross. A short guard line and a small ring mark the
        // grip end.
        foreach (int side in new[] { -1, 1 })
        {
            var tip = new PointF(centre.X + side * size * 0.72f, centre.Y - size);
            var grip = new PointF(centre.X - side * size * 0.58f, centre.Y + size * 0.75f);
            g.DrawLine(pen, tip, grip);
            g.DrawLine(pen, grip.X - size * 0.2f, grip.Y - size * 0.3f,
                       grip.X + size * 0.3f, grip.Y + size * 0.02f);
            g.DrawEllipse(pen, grip.X - 1, grip.Y - 1, size * 0.13f, size * 0.13f);
        }
        Diamond(g, centre.X, centre.Y, size * 0.2f, colour);
    }

    /// <summary>
    /// Used as the window title when a book opens.
    /// </summary>
    private string BookName => _shogunsBook ? "ShōgunsBlade" : "JalleDex";

    /// <summary>The open volume's leafed faces.</summary>
    private Bitmap ActiveBoards => _shogunsBook ? _shogunsBoards : _kingsBoards;

    /// <summary>The raised bands read as the binding metal — gold for the JalleDex,
    /// silver for the ShōgunsBlade.</summary>
    private Color BindingMetal => _shogunsBook ? Silver : BookTheme.LightGold;

    /// <summary>
    /// Only the ShōgunsBlade has an identifier here; the JalleDex yields null.
    /// </summary>
    private string? BookId => _shogunsBook ? "ShogunsBlade" : null;

    /// <summary>The book held in front of the other when the shelf opens.</summary>
    private int FrontBook => _shogunsBook ? 1 : 0;

    /// <summary>
    /// The two covers set where they rest: the front one centred, the back one smaller and
    /// a gap to its left, both on whole pixels.
    /// </summary>
    private (RectangleF front, RectangleF back) ShelfPlaces()
    {
        // Rounds all four values so the covers land on whole pixels.
        static RectangleF Whole(RectangleF box) => new(
            MathF.Round(box.X), MathF.Round(box.Y),
            MathF.Round(box.Width), MathF.Round(box.Height));

        float gapUnit = 42 * BookUnit;
        // size is the cover height. It is capped at 68% of the client height, and also capped by
        // width: the front cover's half-width (0.35·size) plus the rear cover's width (0.56·size)
        // makes 0.91·size, so the rear book keeps one gap from the left edge. Max(1, …) keeps the
        // size positive in very narrow windows.
        float size = MathF.Min(ClientSize.Height * 0.68f,
                               MathF.Max(1f, ClientSize.Width / 2f - 2 * gapUnit)
                               / 0.91f);
        var cover = new SizeF(size * 0.7f, size);
        var rear = new SizeF(cover.Width * 0.8f, cover.Height * 0.8f);
        // Both covers are centred vertically on this baseline. Example: a 1200×800 client at
        // BookUnit 1 gives gap 42, size min(544, 567) = 544, front at (409.6, 137) sized
        // 380.8×544, and back at x≈62.96 sized 304.64×435.2.
        float baseline = ClientSize.Height / 2f + 9 * BookUnit;
        var front = new RectangleF(
            (ClientSize.Width - cover.Width) / 2, baseline - cover.Height / 2, cover.Width, cover.Height);
        var back = new RectangleF(
            front.Left - gapUnit - rear.Width, baseline - rear.Height / 2, rear.Width, rear.Height);
        return (Whole(front), Whole(back));
    }

    /// <summary>Where a shelf book stands at this instant: at rest in its place, or while
    /// shelving travelling between the two places, the arriving book swelling and the
    /// receding one shrinking and sinking.</summary>
    private RectangleF ShelfBookBounds(int index)
    {
        var (front, back) = ShelfPlaces();
        // At rest each book simply sits in its place; the front one is chosen by which volume is
        // open.
        if (_motion != Motion.Shelving)
        {
            return index == FrontBook ? front : back;
        }

        float progress = ShelvingProgress;
        float eased = Smooth(progress);
        // swell is 0 at both ends of the swap and 1 halfway through, so the size and offset
        // effects appear only mid-motion and the books settle exactly into their places.
        float swell = (float)Math.Sin(Math.PI * progress);
        // The arriving book travels from the back place to the front place, growing by up to 5%
        // and dropping by 3.5% of the front height. The other book travels forward to back,
        // shrinks by LogoShare at most, and its negative offset lifts it by up to 10% of the front
        // height.
        return index == _shelvingTo
            ? About(Between(back, front, eased), 1 + 0.05f * swell, 0.035f * front.Height * swell)
            : About(Between(front, back, eased), 1 - LogoShare * swell, -0.1f * front.Height * swell);
    }

    /// <summary>How far the shelf swap has dimmed the receding book, peaking midway.</summary>
    private float ShelvingDepth =>
        _motion == Motion.Shelving ? (float)Math.Sin(Math.PI * ShelvingProgress) : 0;

    /// <summary>
    /// Scales the box about its own centre, then shifts it down by the offset. Example: a 100×200
    /// box at the origin with scale 1.05 and down 7 becomes 105×210 at (-2.5, 2).
    /// </summary>
    private static RectangleF About(RectangleF box, float scale, float down) => new(
        box.X + box.Width * (1 - scale) / 2,
        box.Y + box.Height * (1 - scale) / 2 + down,
        box.Width * scale,
        box.Height * scale);

    /// <summary>The state of the shelf-to-shelf swap at this instant.</summary>
    private float ShelvingProgress =>
        _previewProgress ?? Math.Clamp(_motionClock.ElapsedMilliseconds / 520f, 0, 1);

    /// <summary>
    /// Linear interpolation of all four values: t=0 gives from, t=1 gives to.
    /// </summary>
    private static RectangleF Between(RectangleF from, RectangleF to, float t) => new(
        from.X + (to.X - from.X) * t,
        from.Y + (to.Y - from.Y) * t,
        from.Width + (to.Width - from.Width) * t,
        from.Height + (to.Height - from.Height) * t);

    private bool OverShelfBook(Point point)
    {
        // Hit-tests against the current, possibly moving, bounds rather than the resting places.
        return ShelfBookBounds(0).Contains(point) || ShelfBookBounds(1).Contains(point);
    }

    private void PaintBookShelf(Graphics graphics)
    {
        // Both covers are rendered on first paint and then reused.
        _kingsShelfCover ??= RenderCover(false);
        _shogunsShelfCover ??= RenderCover(true);
        // During a swap, the book being brought forward counts as the front one. The loop draws
        // the other book first, so the front book always lands on top.
        int fronting = _motion == Motion.Shelving ? _shelvingTo : FrontBook;
        foreach (int shown in new[] { 1 - fronting, fronting })
        {
            var cover = shown == 0 ? _kingsShelfCover : _shogunsShelfCover;
            // Only the book behind is dimmed, by up to 38% at the swap's midpoint; at rest
            // ShelvingDepth is 0 and the plain draw is used.
            float fade = shown == fronting ? 0 : 0.38f * ShelvingDepth;
            if (fade <= 0)
            {
                graphics.DrawImage(cover, ShelfBookBounds(shown));
                continue;
            }

            var box = ShelfBookBounds(shown);
            using var shade = new Imaging.ImageAttributes();
            // A new ColorMatrix starts as identity, so this scales red, green and blue by 1 - fade
            // and leaves alpha alone.
            shade.SetColorMatrix(new Imaging.ColorMatrix
            {
                Matrix00 = 1 - fade,
                Matrix11 = 1 - fade,
                Matrix22 = 1 - fade
            });
            graphics.DrawImage(cover, new PointF[] { box.Location,
                new(box.Right, box.Top), new(box.Left, box.Bottom) },
                new RectangleF(0, 0, cover.Width, cover.Height), GraphicsUnit.Pixel, shade);
        }

        // Labels and the focus underline are left off while the books are moving.
        if (_motion == Motion.Shelving)
        {
            return;
        }

        using var labelFont = new Font(
            ScreenText.FontFamily,
            11 * BookUnit, FontStyle.Regular, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.FromArgb(206, 195, 172));
        for (int index = 0; index < 2; index++)
        {
            var box = ShelfBookBounds(index);
            Centre(graphics, index == 0 ? "JalleDex" : "ShōgunsBlade", labelFont, labelBrush,
                   new RectangleF(box.Left, box.Bottom + 8 * BookUnit, box.Width, 22 * BookUnit));
            if (ContainsFocus && _shelfFocus == index)
            {
                // The keyboard's choice is underlined in the book's own metal.
                using var selection = new Pen(
                    index == 0 ? BookTheme.LightGold : Silver, BookUnit);
                // The underline spans the middle 30% of the cover's width, 30 units below it.
                graphics.DrawLine(
                    selection,
                    box.Left + box.Width * 0.35f, box.Bottom + 30 * BookUnit,
                    box.Right - box.Width * 0.35f, box.Bottom + 30 * BookUnit);
            }
        }
    }

    private void OpenSelectedBook(bool shoguns)
    {
        // Pages are resettled further down only when the volume actually changes.
        bool turnsPages = _shogunsBook != shoguns;
        _shogunsBook = shoguns;
        _shelfFocus = shoguns ? 1 : 0;
        Text = BookName;
        // Each book keeps its own setup.
        _prologue = shoguns
            ? Standing().Built != ShogunsBladeBuilt.Inscribed
            : !_settings.JalleDexSetupCompleted;
        _prologueChapter = 0;
        _prologueStays = false;
        // The footer is hidden during the prologue; it may not exist yet when this runs.
        if (_footer != null)
        {
            _footer.Visible = !_prologue;
        }
        ShowRebuild();
        // Opening the ShōgunsBlade past its prologue switches it on. In preview the setting
        // changes but is not written to disk.
        if (shoguns && !_prologue && !_settings.ShogunsBladeEnabled)
        {
            _settings.ShogunsBladeEnabled = true;
            if (!_preview)
            {
                _settings.Save();
            }
        }
        _shogunsRow?.Reflect(_settings.ShogunsBladeEnabled);
        // The cached book, desk and binding-shadow surfaces are dropped here, so they are rebuilt
        // for the volume now open.
        _bookSurface?.Dispose();
        _bookSurface = null;
        _deskSurface?.Dispose();
        _deskSurface = null;
        _bindingShadow?.Dispose();
        _bindingShadow = null;
        ForgetIlluminations();
        if (turnsPages)
        {
            Resettle(false);
        }
        FillChronicle();
        OpenFromCover();
    }

    private void ChooseShelfBook(int index)
    {
        _shelfFocus = index;
        // The book already in front, or animations switched off while no frames are being
        // rendered, opens at once with no swap.
        if (index == FrontBook || (!_renderingFrames && !BookTheme.AnimationsEnabled))
        {
            OpenSelectedBook(index == 1);
            return;
        }

        _shelvingTo = index;
        _motion = Motion.Shelving;
        _animation.Visible = true;
        // Restarting the clock sets ShelvingProgress back to 0; the timer drives the repaints.
        _motionClock.Restart();
        _motionTimer.Start();
        _animation.Invalidate();
    }

    private void FinishShelving()
    {
        // Opens the volume the shelving motion was heading to.
        OpenSelectedBook(_shelvingTo == 1);
    }

    /// <summary>The book left on the shelf sliding off to the left, slowly at first and
    /// sharply after, as a hand draws a book off a shelf.</summary>
    private void PaintSideBookLeaving(Graphics graphics)
    {
        if (AsideAt(OpeningElapsed) is not { } box)
        {
            return; // gone, or never there
        }
        graphics.DrawImage(AsideCover(), box);
    }

    /// <summary>Where the travelling book stands at <paramref name="elapsed"/>,
    /// or <see langword="null"/> once it has left the room.</summary>
    private RectangleF? AsideAt(float elapsed)
    {
        // t reaches 1 when elapsed reaches 0.55, at which point the book has gone.
        float t = Math.Clamp(elapsed / 0.55f, 0, 1); // slow start, sharp finish
        if (t >= 1)
        {
            return null;
        }
        var place = ShelfPlaces().back;
        // The distance grows with t², so it starts slowly and speeds up. Over the full run the
        // cover's right edge ends 8 units past the window's left edge; at t=0.5 it has covered a
        // quarter of that distance.
        float run = (place.Right + 8 * BookUnit) * t * t;
        return new RectangleF(place.Left - run, place.Top, place.Width, place.Height);
    }

    /// <summary>The cover of the book that is not in front.</summary>
    private Bitmap AsideCover()
    {
        // Renders the cover on demand if the shelf has not been painted yet.
        return FrontBook == 1
            ? _kingsShelfCover ?? (_kingsShelfCover = RenderCover(false))
            : _shogunsShelfCover ?? (_shogunsShelfCover = RenderCover(true));
    }

    /// <summary>The shelf chrome and the two covers drawn on the GPU, prepared once for the
    /// whole journey. Returns <see langword="false"/> when the GPU path is not taken, and
    /// the software painting runs instead.</summary>
    private bool PaintShelfOnTheGpu(DGlyph graphics)
    {
        // The GPU path is never tried when it is disabled, after it has failed once, or in
        // software-only mode.
        if (!BookTurnGpu.Enabled || _gpuFailed || _softwareOnly)
        {
            return false;
        }
        nint dc = 0;
        try
        {
            _gpu ??= Renderer();
            // The HDC is held only inside the try; the finally block always releases it, including
            // when an exception propagates.
            dc = graphics.GetHdc();
            _gpu.Bind(dc, ClientSize);
            // The shelf textures are uploaded once and reused for every frame of the swap; the
            // chrome bitmap is disposed straight after the upload.
            if (!_gpu.ShelfPrepared)
            {
                using var chrome = OpeningChrome();
                _gpu.PrepareShelf(BookSurface(), _kingsShelfCover ??= RenderCover(false),
                                  _shogunsShelfCover ??= RenderCover(true), chrome);
            }
            int fronting = _shelvingTo;
            int previous = 1 - fronting;
            float fade = 0.38f * ShelvingDepth;
            // The receding book is passed first and the arriving one second, together with the
            // dimming for the receding book, matching what the software painter draws.
            var lift = new ShelfShape(
                ShelfBookBounds(previous), ShelfBookBounds(fronting), previous == 0, fade);
            if (_gpu.DrawShelf(lift))
            {
                _gpuFrames++;
                return true;
            }
        }
        catch (Exception exception) when (exception is COMException
                                                        or DllNotFoundException
                                                        or SharpGen.Runtime.SharpGenException
                                                        or EntryPointNotFoundException)
        {
        }
        finally
        {
            if (dc != 0)
            {
                graphics.ReleaseHdc(dc);
            }
        }
        // Reached when DrawShelf returns false or one of the listed exceptions is caught. The
        // renderer is disposed and _gpuFailed is set, so later frames stay on the software path.
        _gpuFailed = true;
        _gpu?.Dispose();
        _gpu = null;
        return false;
    }

    /// <summary>The picture printed across the front cover's open quarter — the ShōgunsBlade
    /// illustration while that volume is open, otherwise the book's own art.</summary>
    private Image? ChapterPicture() => _shogunsBook ? _shogunsIllustration ?? _art : _art;

    /// <summary>One chapter's own painting, loaded once from the file the open volume names
    /// for that tab (see <see cref="_pagePaintings"/>); no file yields
    /// <see langword="null"/>.</summary>
    private Bitmap? ChapterPainting(int tab)
    {
        string[] paintings = _shogunsBook ? _shogunsPagePaintings : _pagePaintings;
        var bitmaps = _shogunsBook ? _shogunsPageArt : _pageArt;
        // Each tab's bitmap is cached per volume and loaded on first request when the volume names
        // a file; with no file the result is null.
        return bitmaps[tab]
            ?? (paintings[tab] is { } file ? bitmaps[tab] = BookPainting.Load(file) : null);
    }

    /// <summary>
    /// A frame with rounded top corners and square bottom corners. The corner radius is min(28% of
    /// the height, 12% of the width); for a 300×100 area that is 28, with 56-wide arcs.
    /// </summary>
    private static GraphicsPath IllustrationFrame(RectangleF area)
    {
        var path = new GraphicsPath();
        float corner = MathF.Min(area.Height * 0.28f, area.Width * 0.12f);
        float arc = 2 * corner;
        path.AddLine(area.Left, area.Bottom, area.Left, area.Top + corner);
        path.AddArc(area.Left, area.Top, arc, arc, 180, 90);
        path.AddLine(area.Left + corner, area.Top, area.Right - corner, area.Top);
        path.AddArc(area.Right - arc, area.Top, arc, arc, 270, 90);
        path.AddLine(area.Right, area.Top + corner, area.Right, area.Bottom);
        path.CloseFigure();
        return path;
    }

    /// <summary>Whether the Shōgunate Edition's cover is the one shown — chosen, enabled,
    /// forged and its shaders prepared — rather than the binding art itself. A preview may
    /// stage it (see <see cref="_previewShogunateCover"/>).</summary>
    private bool ShogunateCoverShown()
    {
        // A staged preview value wins. Otherwise the cover is never shown in preview, and outside
        // it every one of the four conditions must hold.
        return _previewShogunateCover ?? (!_preview
            && _settings.ShogunateEditionChosen
            && _settings.ShogunateEditionEnabled
            && _host.ShogunateEditionBuiltShown() == ShogunateEditionBuilt.Forged
            && _host.ShogunateEditionShadersPreparedShown());
    }

    /// <summary>The binding art with the Shōgunate Edition lettering laid over it, rendered
    /// once. <see langword="null"/> when either picture will not load.</summary>
    private Image? ShogunateCover()
    {
        // The loaded flag is set before the pictures are read, so a failed load is not retried and
        // keeps returning null.
        if (_shogunateCoverLoaded) return _shogunateCover;
        _shogunateCoverLoaded = true;
        string root = Path.Combine(AppContext.BaseDirectory, "assets", "book");
        using var binding = LoadPicture(Path.Combine(root, "shogunsblade-binding.png"));
        using var lettering = LoadPicture(Path.Combine(root, "shogunsblade-shogunate-edition-lettering.png"));
        if (binding is null || lettering is null) return null;
        var cover = new Bitmap(binding.Width, binding.Height,
                               Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(cover))
        {
            g.CompositingMode = Drawing2D.CompositingMode.SourceCopy;
            // Both images are drawn at their native pixel sizes, so nothing is resampled; the
            // lettering sits at the fixed offset ShogunateLetteringAt.
            g.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImage(binding, new Rectangle(0, 0, binding.Width, binding.Height),
                        0, 0, binding.Width, binding.Height, GraphicsUnit.Pixel);
            g.DrawImage(lettering,
                        new Rectangle(ShogunateLetteringAt.X, ShogunateLetteringAt.Y,
                                       lettering.Width, lettering.Height),
                        0, 0, lettering.Width, lettering.Height, GraphicsUnit.Pixel);
        }
        return _shogunateCover = Premultiplied(Solid(cover));
    }

    /// <summary>The ShōgunsBlade's cover: the Shōgunate Edition's when asked for and loaded;
    /// otherwise the binding art, or plain paper in silver frames when it is missing, with
    /// the cover name and the torii in lacquer red.</summary>
    private void PaintShogunsCover(Graphics graphics, DGlyph ink, bool edition = false)
    {
        // All cover variants fill the same fixed 700×1000 canvas.
        if (edition && ShogunateCover() is { } shogunate)
        {
            graphics.DrawImage(shogunate, new Rectangle(0, 0, 700, 1000));
            return;
        }
        if (_shogunsBinding is not null)
        {
            graphics.DrawImage(_shogunsBinding, new Rectangle(0, 0, 700, 1000));
        }
        else
        {
            // With no binding art, the cover falls back to plain paper with an outer silver frame
            // and an inner grey one.
            graphics.Clear(Color.FromArgb(232, 230, 216));
            DrawFrame(graphics, new(24, 24, 652, 952), Silver, 2);
            DrawFrame(graphics, new(40, 40, 620, 920), Color.FromArgb(140, 150, 153), 1);
        }
        using var face = CoverName(_shogunsLettering, "ShōgunsBlade", ShogunsNameBox);
        // The gradient rectangle extends one pixel above and below the path, so GDI+'s tiled
        // gradient does not wrap a stripe of the opposite colour onto the edge rows.
        using var face0 = new Drawing2D.LinearGradientBrush(
            RectangleF.Inflate(face.GetBounds(), 0, 1), LacquerTop, LacquerFoot, 90f);
        ink.FillPath(face0, face);
        // The name and the torii are drawn through ink, while the background goes to graphics.
        Torii(ink, new PointF(ShogunsNameBox.Left + ShogunsNameBox.Width / 2, 632), 136,
              LacquerTop, LacquerFoot);
    }

    /// <summary>The lacquer red torii rendered once to a 160-pixel seal.</summary>
    private Bitmap ShogunsSeal()
    {
        // The seal is rendered on first request and then returned from the cache.
        if (_shogunsSeal != null)
        {
            return _shogunsSeal;
        }
        var mask = new Bitmap(160, 160);
        using (var g = Graphics.FromImage(mask))
        {
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            Torii(g, new PointF(80, 80), 136, LacquerTop, LacquerFoot);
        }
        return _shogunsSeal = mask;
    }

    private static GraphicsPath CoverName(CoverLettering face, string text, RectangleF box) =>
        face.NamePath(text, box);

    /// <summary>A torii gate — curved top beam, tie beam, strut, lower beam and two
    /// posts — filled top to foot in a lacquer gradient, centred on
    /// <paramref name="centre"/> at the given width.</summary>
    private static void Torii(Graphics g, PointF centre, float width, Color top, Color foot)
    {
        // The torii is designed in a 104-wide unit space (x from -52 to 52), so s maps it to the
        // requested width. P shifts y by 46 to centre the design's 1..92 height on the centre
        // point. At width 136 it spans about ±59 vertically, which fits the 160-pixel seal.
        float s = width / 104f;
        PointF P(float x, float y) => new(centre.X + x * s, centre.Y + (y - 46) * s);
        // Winding fill keeps overlapping pieces, such as the posts crossing the beams, solid where
        // alternate filling would cut holes in them.
        using var path = new Drawing2D.GraphicsPath(Drawing2D.FillMode.Winding);
        path.StartFigure();
        path.AddBezier(P(-52, 1), P(-30, 9.5f), P(30, 9.5f), P(52, 1));
        path.AddLine(P(52, 1), P(48.5f, 10.5f));
        path.AddBezier(P(48.5f, 10.5f), P(28, 16.5f), P(-28, 16.5f), P(-48.5f, 10.5f));
        path.CloseFigure();
        path.AddPolygon([P(-43, 15), P(43, 15), P(43, 21.5f), P(-43, 21.5f)]);
        path.AddPolygon([P(-4.2f, 21), P(4.2f, 21), P(4.2f, 34), P(-4.2f, 34)]);
        path.AddPolygon([P(-41.5f, 33), P(41.5f, 33), P(41.5f, 40.5f), P(-41.5f, 40.5f)]);
        path.AddPolygon([P(-31.5f, 21), P(-24, 21), P(-25, 92), P(-34.5f, 92)]);
        path.AddPolygon([P(24, 21), P(31.5f, 21), P(34.5f, 92), P(25, 92)]);
        using var brush = new Drawing2D.LinearGradientBrush(
            RectangleF.Inflate(path.GetBounds(), 0, 1), top, foot, 90);
        g.FillPath(brush, path);
    }

    private void ChooseCentreFoldArt()
    {
        // The old painting is disposed before the replacement is chosen. The surface and source
        // are cleared so the fold is redrawn from the new art.
        _centreFoldPainting?.Dispose();
        _centreFoldPainting = BookArtworkImage.Choose(_settings, !_preview);
        _centreFoldSurface?.Dispose();
        _centreFoldSurface = null;
        _centreFoldSource = null;
    }

    /// <summary>Closes the centre fold back to the current tab when it is open or queued,
    /// otherwise opens it.</summary>
    private void ToggleCentreFold()
    {
        if (_centreFoldOpen || _queuedCentreFold)
        {
            ShowTab(_tab, true, false);
        }
        else
        {
            ShowCentreFold(true);
        }
    }

    /// <summary>The Tab key: on the ShōgunsBlade, or while the centre fold is shut, it
    /// toggles the fold; otherwise it turns to the next painting, closing the fold when
    /// there is none.</summary>
    private void PressCentreFoldTab()
    {
        // On the JalleDex with the fold open, Tab turns only while no motion runs (_motion at its
        // zero value), and it closes the fold when there is no next painting.
        if (_shogunsBook || (!_centreFoldOpen && !_queuedCentreFold))
        {
            ToggleCentreFold();
            return;
        }
        if ((int)_motion == 0 && _centreFoldOpen && !TurnCentreFoldPainting())
        {
            ToggleCentreFold();
        }
    }

    private bool TurnCentreFoldPainting()
    {
        // A null from Turn means there is no further painting, and the caller closes the fold.
        var next = BookArtworkImage.Turn(_centreFoldPainting?.Artwork, _centreFoldForward,
                                         _settings, !_preview);
        if (next == null)
        {
            return false;
        }

        bool animated = Visible && _content.Visible
                     && (_renderingFrames || BookTheme.AnimationsEnabled);
        if (animated)
        {
            // The turn starts while the old painting is still held; the swap happens after it, and
            // RunPageTurn runs only once the new painting is in place and the surface has been
            // dropped.
            BeginPageTurn(_centreFoldForward);
        }
        _centreFoldPainting?.Dispose();
        _centreFoldPainting = next;
        _centreFoldSurface?.Dispose();
        _centreFoldSurface = null;
        _centreFoldSource = null;
        if (animated)
        {
            RunPageTurn();
        }
        else
        {
            _animation.Invalidate();
        }
        return true;
    }

    private void ShowCentreFold(bool animate = true)
    {
        // The fold never opens during a book's prologue.
        if (_prologue) return;
        // While another motion runs, the fold is queued instead, and any queued tab is cleared so
        // the fold wins.
        if (animate && (int)_motion != 0) { _queuedCentreFold = true; _queuedTab = null; return; }
        // An instant open first completes any page turn still under way.
        if (!animate && _motion == Motion.Turning) FinishMotion(false, true);
        if (_centreFoldOpen) return;
        CloseChroniclePicture();
        // The turn direction follows the current tab: tabs below 2.5 (0, 1, 2) turn forward, later
        // ones back.
        _centreFoldForward = _tab < 2.5;
        bool animated = animate && Visible && _content.Visible
                     && (_renderingFrames || BookTheme.AnimationsEnabled);
        if (animated) BeginPageTurn(_centreFoldForward);
        _centreFoldOpen = true;
        // Focus is taken off the right-hand battle settings before their visibility is updated for
        // the open fold.
        if (_battleSettingsRight.ContainsFocus) ActiveControl = null;
        UpdateBattleSettingsRightVisibility();
        _previousPage = _nextPage = RectangleF.Empty;
        if (animated) RunPageTurn();
        else FinishMotion(false, true);
    }

    /// <summary>One leaf's pixels from the centre fold's surface, clipped to the turning
    /// page's outline when the leaf is the reading or the art leaf.</summary>
    private Bitmap CaptureCentreFoldLeaf(RectangleF leaf)
    {
        // The reading leaf uses its precomputed pixel rectangle; any other leaf is rounded to
        // whole pixels.
        var pixels = leaf == ReadingLeaf ? ReadingPixels : Rectangle.Round(leaf);
        // Each side is at least 1 pixel, because a Bitmap cannot be created with a zero dimension.
        var capture = new Bitmap(Math.Max(1, pixels.Width), Math.Max(1, pixels.Height),
                                 Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(capture))
        {
            // The translation brings the leaf's area of the full centre-fold surface to the
            // capture's origin.
            g.TranslateTransform(-pixels.Left, -pixels.Top);
            // Only the reading and art leaves are clipped to the turning page's outline; any other
            // leaf is copied as a plain rectangle.
            using var outline = leaf == ReadingLeaf || leaf == ArtLeaf
                              ? TurnOutline(leaf == ArtLeaf) : null;
            if (outline is not null)
            {
                g.SetClip(outline, Drawing2D.CombineMode.Intersect);
            }
            g.DrawImageUnscaled(CentreFoldSurface(), 0, 0);
        }
        return capture;
    }
}
