namespace JalleDex.Host;

using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using JalleDex.Core;

/// <summary>The two paintings the Legend is dressed in, and where a Legend is written.</summary>
/// <remarks>
/// The paintings are PNGs in the app's assets, so they ship with it rather than
/// living beside a mod: a Player's book is not asking for permission to be as
/// beautiful as his last one.
///
/// Which one the writer sees is the Bladesworn he chose, just as the theme is.
/// The other one is waiting in the same folder for the day she changes her mind.
/// </remarks>
internal static class BookPainting
{
    /// <summary>The paintings: named by the Bladesworn, for the same reason themes are.</summary>
    internal const string JalleDex = "jalledex";
    internal const string ShogunsBlade = "shogunsblade";

    /// <summary>Where the painting's own illumination meets the page it sits on.</summary>
    /// <remarks>
    /// Each genre's emitted artwork stops at its own edge (segment rule 5): one
    /// feather hides the seam for both.
    /// </remarks>
    private const double Feather = 0.04;

    /// <summary>The paintings he has to choose from; empty means no art asset is installed.</summary>
    /// <remarks>
    /// Read at the moment the Legend is written, not into a fixed list: a painting
    /// the Player drops next to the app is one more page for the next Legend, the
    /// same way a theme is. Edition-scoped since segment rule 2 -- each seal carries
    /// its own art, and a King's Blade Legend never lists an Imperial painting. An
    /// installation without the art simply has no choice to offer.
    /// </remarks>
    internal static IReadOnlyDictionary<string, string> InFolder(string book)
    {
        // The seal's own art, in the `assets/paintings/<book>` slot the vendored
        // `art:paintings` task (and the same script's `sync-host-paintings`) fill --
        // "one folder picked by edition", and the same slot is the downstream
        // customisation point: drop your own images NEXT TO the seal's and they join
        // the choice below.
        var scoped = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are bare file names compared ignoring case: the choice lists in a stable order, and
        // two names differing only in case collapse to the one enumerated last.
        try
        {
            foreach (string file in Directory.EnumerateFiles(
                Path.Combine(AppContext.BaseDirectory, "assets", "paintings", book)))
                // `IsPicture`, not a PNG-only list: a Player's "instead" page is every
                // picture the app draws, and their own paintings are not required to be PNG.
                if (WindowBackground.IsPicture(file)) scoped[Path.GetFileName(file)] = file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No paintings = no choice. A broken folder must not stop a save.
        }

        return scoped;
    }

    /// <summary>
    /// A painting from its file, with the opaque matte dark art carries around itself
    /// made see-through so it meets the page instead of stopping at a seam.
    /// </summary>
    /// <remarks>
    /// The page is not one colour, so "around the illumination" is not one either: the
    /// matte is what the file is made of at its edge, and where a file has no edge the
    /// page already is its matte. The shared seam-lift reads that resting colour and
    /// fades only in the exact neighbourhood of it -- a borderless painting has no such
    /// colour and is returned as it was.
    ///
    /// Contract: the alpha is fitted to the asset's pixels, which preserves the art only
    /// because every asset keeps dark illumination away from its own outer border
    /// (segment rule 5).
    ///
    /// Reading and decoding stay here with the authored brand art: only the
    /// COMPUTATION is shared.
    /// </remarks>
    internal static Bitmap? Load(string path)
    {
        // The file is read whole and released before the pixels are taken. Without
        // that the painting's file handle lives as long as the image -- and the
        // folder picker's dialog cannot open over the page a painting is on.
        try
        {
            using var bytes = new MemoryStream(File.ReadAllBytes(path));
            using var decoded = new Bitmap(bytes);
            int width = decoded.Width, height = decoded.Height;
            // A dense width × height buffer, row y starting at index y·width; the write-back loop
            // depends on that layout.
            var pixels = new int[width * height];

            var data = decoded.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Per row, not as one stream: the buffer stride is never assumed to be
                // the pixel width.
                for (int y = 0; y < height; y++)
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * width, width);
            }
            finally
            {
                decoded.UnlockBits(data);
            }

            // null for an image with no single page colour: nothing is lifted.
            PaintedPage.Lift(pixels, width, height, PaintedPage.PaperColour(pixels, width, height), Feather);

            // Written back premultiplied, the form the page is painted in.
            var lifted = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            var out1 = lifted.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Copied back row by row for the same reason: the new bitmap's stride need not
                // equal width × 4.
                for (int y = 0; y < height; y++)
                    Marshal.Copy(pixels, y * width, out1.Scan0 + y * out1.Stride, width);
            }
            finally
            {
                lifted.UnlockBits(out1);
            }

            return lifted;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or ExternalException or OutOfMemoryException)
        {
            // Any read, decode or GDI+ failure gives no painting instead of an exception, so one
            // broken file in the folder cannot stop the page.
            return null;
        }
    }

    /// <summary>Draws the painting whole into the box: as large as it fits, centred.</summary>
    internal static void Paint(Graphics g, Image painting, RectangleF box)
    {
        // A box under one pixel in either direction draws nothing.
        if (box.Width < 1 || box.Height < 1) return;

        // The smaller ratio wins so the whole painting fits: a 1600×1200 painting in an 800×400
        // box scales by 1/3 to about 533×400, leaving about 133 each side to centre it.
        float scale = Math.Min(box.Width / painting.Width, box.Height / painting.Height);
        var size = new SizeF(painting.Width * scale, painting.Height * scale);
        var target = new RectangleF(
            box.Left + (box.Width - size.Width) / 2,
            box.Top + (box.Height - size.Height) / 2,
            size.Width, size.Height);

        var state = g.Save();
        try
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // SourceOver blends the see-through matte onto whatever page is already painted
            // beneath.
            g.CompositingMode = CompositingMode.SourceOver;
            g.DrawImage(painting, target);
        }
        finally
        {
            g.Restore(state);
        }
    }
}
