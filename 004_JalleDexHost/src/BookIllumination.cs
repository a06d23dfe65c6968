namespace JalleDex.Host;

using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

/// <summary>
/// The frame around a painted page: inked gilt, as far from the words as the page.
/// </summary>
/// <remarks>
/// One ornament, laid around the page. The hairline the page used to stroke goes
/// with it.
///
/// The ornament distorts, so it has to be one: the engraving, rebuilt.
/// </remarks>
internal static class BookIllumination
{
    // Both ornaments ship whatever the edition in hand: one app, two Bladesworns.
    // Flattened to the page's weight of ink, held here.
    private static readonly Lazy<Bitmap> JalleDex = new(
        () => Load("jalledex-page-ornament.png"));

    /// <summary>
    /// Both Lazy fields also cache a null from Load, so a missing or unreadable file is not retried
    /// and every paint for that edition returns false.
    /// </summary>
    private static readonly Lazy<Bitmap> ShogunsBlade = new(
        () => Load("shogunsblade-page-ornament.png"));

    /// <summary>Where the engraving stops stretching across the middle of the page.</summary>
    private static readonly Lazy<Join> KingsSpreadJoin = new(() => QuietJoin(JalleDex.Value));
    /// <summary>
    /// Each join is found once, on the first spread of that edition, from the already cached
    /// ornament.
    /// </summary>
    private static readonly Lazy<Join> ShogunsSpreadJoin = new(() => QuietJoin(ShogunsBlade.Value));

    /// <summary>The ornament's own plainest column: the one place to stretch it.</summary>
    /// <remarks>
    /// A join that stretched where the ink is would paint a straight cut through
    /// the engraving, which is the one thing a join has to avoid.
    ///
    /// Found, not fixed: the ornament is replaceable art, and a join chosen once
    /// would stop being the quiet place the moment the art changed.
    /// </remarks>
    /// <param name="X">The column, in ornament pixels.</param>
    /// <param name="HasInk">Whether any opaque pixel falls in that column at all.</param>
    private readonly record struct Join(int X, bool HasInk);

    /// <summary>
    /// Only the middle band, 35% to 65% of the width, is scored, so the join never lands in the
    /// corner work: an 800-pixel ornament offers columns 280 to 520, both ends included.
    /// </summary>
    private static Join QuietJoin(Bitmap ornament)
    {
        if (ornament is null) return new Join(0, false);

        int from = ornament.Width * 35 / 100;
        int to = ornament.Width * 65 / 100;
        var score = new int[ornament.Width];
        // Read premultiplied, the form the ornament was loaded in, one row of ints at a time.
        var data = ornament.LockBits(new Rectangle(0, 0, ornament.Width, ornament.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppPArgb);
        try
        {
            var row = new int[ornament.Width];
            for (int y = 0; y < ornament.Height; y++)
            {
                // One row at a time by stride, because the locked buffer may be padded past Width
                // pixels.
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                for (int x = from; x <= to; x++)
                {
                    int pixel = row[x];
                    // Alpha under 64 of 255 counts as paper and costs nothing, so faint
                    // antialiased fringes do not push the join away.
                    if ((uint)pixel >> 24 < 64) continue;

                    // Every opaque pixel costs something; one that is greener than it
                    // is red is the leafwork, and a stretch through it shows most.
                    int green = pixel >> 8 & 0xFF;
                    int red = pixel >> 16 & 0xFF;
                    // A column crossing 10 leafwork pixels scores 80, more than one crossing 50
                    // plain gilt pixels.
                    score[x] += green > red ? 8 : 1;
                }
            }
        }
        finally
        {
            ornament.UnlockBits(data);
        }

        // MinBy keeps the first of equal scores, so among several empty columns the leftmost in
        // the band wins.
        int join = Enumerable.Range(from, to - from + 1).MinBy(x => score[x]);
        return new Join(join, score[join] > 0);
    }

    /// <summary>The frame around a painted page.</summary>
    /// <remarks>
    /// A thin rim against the incision, a wide quiet inner margin, the frame near
    /// the words: the words stay the content and the abstract decoration gets the
    /// space. The previous framed version was built by the illustrator to exactly
    /// this hierarchy and was refused; the correction is to the layout only, and
    /// the illustration inside stays his.
    ///
    /// Surface likeness: only the sizes are moved, in response to his framing
    /// feedback (the dark field between the rim and the ornament was the
    /// complaint, not the art).
    /// </remarks>
    internal static RectangleF Frame(RectangleF page, float u)
    {
        // Width grows by 10u and height by 6u on each side: a 400×600 page at u = 2 gives a
        // 440×624 frame.
        return RectangleF.Inflate(page, 10 * u, 6 * u);
    }

    /// <summary>
    /// One ornament laid across the two pages of an opening: one picture, not two
    /// copies -- which he refused outright in the album-spread direction (the title
    /// cover reverted to one picture across the spread for that reason).
    /// </summary>
    /// <remarks>
    /// Stretched across the spine mid-span, at the column of the engraving that
    /// carries the least ink. Stretching across written pages would distort
    /// letters, which is what the album direction was about.
    /// </remarks>
    internal static bool TryPaintSpread(Graphics g, RectangleF page, float u, bool shoguns)
    {
        var ornament = (shoguns ? ShogunsBlade : JalleDex).Value;
        if (ornament is null) return false;

        var frame = Frame(page, u);
        // The frame's height sets the scale and the width is made up by stretching: an 800×1000
        // ornament in a 1200×600 frame scales by 0.6, draws 480 wide, and leaves 720 to absorb.
        float scale = frame.Height / ornament.Height;
        float stretch = frame.Width - ornament.Width * scale; // the amount to absorb
        // An opening no wider than the scaled ornament has nothing to absorb, so it gets the
        // single-page painting instead.
        if (stretch <= 0)
            return TryPaint(g, page, u, shoguns);

        // The quietest stretching join: the stretch costs nearly nothing there.
        var join = (shoguns ? ShogunsSpreadJoin : KingsSpreadJoin).Value;
        // Clip and quality settings come back in finally, so a failed draw leaves the caller's
        // Graphics as it was.
        var state = g.Save();
        try
        {
            // Only what falls inside the page, 2u in from its edge, is painted; the frame's
            // overhang beyond the page is clipped away.
            g.IntersectClip(RectangleF.Inflate(page, -2 * u, -2 * u));
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The art's own edges stay at their scale; the join between the
            // two pieces draws no seam, for the same reason the ribbon did not.
            using var edges = new ImageAttributes();

            // Three pieces: the two flanks at the source scale, and the join
            // stretched to take what the frame is wider than the ornament by.
            // Painting one rectangle would smear across spine and art alike.
            void Part(float sourceX, float sourceWidth, float x, float width) =>
                g.DrawImage(ornament, new[]
                {
                    new PointF(x, frame.Top),
                    new PointF(x + width, frame.Top),
                    new PointF(x, frame.Bottom),
                }, new RectangleF(sourceX, 0, sourceWidth, ornament.Height), GraphicsUnit.Pixel, edges);

            // WrapMode.TileFlipXY: each piece's edge pixels are sampled against
            // their own mirror rather than the empty outside, so where two pieces
            // meet no faded seam is drawn between them.
            edges.SetWrapMode(WrapMode.TileFlipXY);

            // A touch past the join, so the preserved flanks never share a pixel.
            float joinWidth = join.X * scale;
            // The stretched column's drawn width: the whole surplus plus one column at scale,
            // 720.6 in the example above.
            float joinHeight = stretch + scale;

            Part(0, join.X, frame.Left, joinWidth);
            // A column with no opaque pixel would paint nothing, so it is skipped; the right flank
            // is still placed after its width.
            if (join.HasInk)
                // A stretched join through leafwork draws the same line the four-corner
                // join did. The one pixel of paper exception keeps it a copy, not a cut.
                Part(join.X, 1, frame.Left + joinWidth, joinHeight);

            // And taken up by the one piece drawn at its own scale, so the asset's
            // spacing (the fleur-grouping gaps) survives wherever it does not have to
            // stretch. Its outer edge is past the join: the whole visible remainder
            // of frame is its own scale.
            float tailStart = join.X + 1f;
            // The right flank starts one column past the join, so the widths add up to the frame:
            // X·scale + stretch + scale + (W − X − 1)·scale = W·scale + stretch.
            Part(tailStart, ornament.Width - tailStart, frame.Left + joinWidth + joinHeight, (ornament.Width - tailStart) * scale);

            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            // A GDI+ failure reports false rather than throwing, the same as having no ornament.
            return false;
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// <summary>Paints the picture around the page. False if there is none to paint.</summary>
    internal static bool TryPaint(Graphics g, RectangleF page, float u, bool shoguns)
    {
        var ornament = (shoguns ? ShogunsBlade : JalleDex).Value;
        if (ornament is null) return false;

        var frame = Frame(page, u);
        // An empty or inverted frame has nothing to draw into.
        if (frame.Width <= 0 || frame.Height <= 0) return false;

        var state = g.Save();
        try
        {
            // Nothing of it inside the page: it is an edge, not a subject.
            g.IntersectClip(RectangleF.Inflate(page, -2 * u, -2 * u));
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Scaled to the frame in both directions, so the ornament's aspect follows the page's.
            g.DrawImage(ornament, frame);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            return false;
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// <summary>
    /// Null on any read or decode failure, so a missing asset means no ornament rather than an
    /// exception.
    /// </summary>
    private static Bitmap? Load(string name)
    {
        // One canonical copy, cloned firmly to the common form every product surface
        // uses. The emitted assets are indexed paletted; painting them as drawn made
        // the exported proof's ornament mismatch the host's own solid-color drawing.
        try
        {
            using var bytes = new MemoryStream(File.ReadAllBytes(
                Path.Combine(AppContext.BaseDirectory, "assets", "book", name)));
            using var decoded = new Bitmap(bytes);
            return decoded.Clone(new Rectangle(0, 0, decoded.Width, decoded.Height),
                PixelFormat.Format32bppPArgb);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or ExternalException or OutOfMemoryException)
        {
            return null;
        }
    }
}
