using System;

namespace JalleDex.Core
{
    /// <summary>
    /// Puts finished pixels onto the screen's channel, fading from pale ink over the game's picture to
    /// the picture alone.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One picture, one printing: the ink off the picture, fade over the picture to it, leaving the
    /// picture untouched. The fade is not a flat transparency — where walls ruled off under a lighter
    /// paper once came on through a darker one, a strong enough fade is all there is then.
    /// </para>
    /// <para>
    /// The fade's width is the caller's: the printing meets the game's frame rather than starting one
    /// of its own. The printing's brush gives the fade's near edge a soft waviness, which a cosine ramp,
    /// being monotone, has no fold to give.
    /// </para>
    /// </remarks>
    public static class PrintedPicture
    {
        /// <summary>
        /// The brush's own scale: how far the fade's edge runs first and last, in units of the fade.
        /// </summary>
        public const double Wander = 0.7;

        /// <summary>
        /// The picture over the page, as far through its printing as the fade says — marks the game
        /// drew over the picture and wants to keep down this layer above it.
        /// </summary>
        /// <remarks>
        /// Where the picture has gone to nothing at a mark's place the mark carries itself: it is laid
        /// over the printed ink by its own alpha before the fade is applied.
        /// </remarks>
        public static void Print(int[] picture, int[] page, int width, int height, double fade, int[] over = null)
        {
            Check(picture, width, height, nameof(picture));
            Check(page, width, height, nameof(page));
            if (over != null) Check(over, width, height, nameof(over));
            // !(fade > 0) rejects zero, negatives and NaN together; infinity is rejected on its
            // own.
            if (!(fade > 0) || double.IsInfinity(fade))
                throw new ArgumentOutOfRangeException(nameof(fade), fade, "The fade is some pixels wide.");

            // The brush pushes the edge in by at most Wander (0.7) fades, and the ramp takes one
            // fade more, so past 1.7 fades the picture is whole. A fade of 10 ramps only pixels
            // within 17 of the edge.
            double wave = 1.7 * fade;
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x, printedPixel = picture[index], pagePixel = page[index];
                // No half pixel is added here, so the outermost ring reads zero and shows the page
                // alone.
                double inset = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                double shown = 1;

                // Near the edge the printing is only as far along as the ramp reads and the brush lets
                // through; further in it is shown whole.
                if (inset < wave)
                {
                    // The brush runs from -1 to 1 and is brought to 0 to Wander fades. It is
                    // sampled in fade units, so its grain grows with the fade.
                    double depth = (Brush(x / fade, y / fade) + 1) / 2 * Wander * fade;
                    // Nothing shows until the inset passes the brush's depth, and everything shows
                    // one fade later.
                    double far = Math.Max(0, Math.Min(1, (inset - depth) / fade));
                    shown = far * far * (3 - 2 * far);
                }

                // A multiply of ink by page: page 200 and ink 128 give about 100.4.
                double printed = Inked((printedPixel >> 16) & 0xFF, (pagePixel >> 16) & 0xFF),
                       printedGreen = Inked((printedPixel >> 8) & 0xFF, (pagePixel >> 8) & 0xFF),
                       printedBlue = Inked(printedPixel & 0xFF, pagePixel & 0xFF);

                // The game's own marks drawn over the intermediate, alpha-blended onto the ink before
                // the fade.
                if (over != null)
                {
                    int burning = over[index];
                    // An alpha of 0 leaves the ink as it was, and 255 puts the mark in its place.
                    double overAlpha = ((burning >> 24) & 0xFF) / 255.0;
                    printed += (((burning >> 16) & 0xFF) - printed) * overAlpha;
                    printedGreen += (((burning >> 8) & 0xFF) - printedGreen) * overAlpha;
                    printedBlue += ((burning & 0xFF) - printedBlue) * overAlpha;
                }

                // Each index is read before it is written and no other index is read, so the
                // picture can be overwritten in place. The result is opaque.
                picture[index] = unchecked((int)0xFF000000) | (Faded((pagePixel >> 16) & 0xFF, printed, shown) << 16)
                    | (Faded((pagePixel >> 8) & 0xFF, printedGreen, shown) << 8) | Faded(pagePixel & 0xFF, printedBlue, shown);
            }
        }

        /// <summary>
        /// How much of the printing there is: a channel of the old picture falls to what the ink is of
        /// it.
        /// </summary>
        private static double Inked(int ink, int page) => (double)page * ink / 255;

        /// <summary>
        /// A mix's remainder by the rule a tint is laid over a picture by: the picture kept only as
        /// much as there is of it.
        /// </summary>
        private static int Faded(int page, double printed, double shown)
        {
            // shown 0 gives the page, and 1 gives the printed ink.
            double remaining = Math.Max(0, Math.Min(1, shown)), seen = page * (1 - remaining) + printed * remaining;
            return (int)Math.Round(seen);
        }

        /// <summary>
        /// A grain brush: two grids of smooth noise at different scales mixed, from -1 to 1.
        /// </summary>
        private static double Brush(double x, double y)
        {
            // The weights add to 1, so the 0-to-1 mix maps onto -1 to 1.
            return (Smooth(x / 2.3, y / 2.3) * 0.65 + Smooth(x / 0.77 + 17, y / 0.77 + 5) * 0.35) * 2 - 1;
        }

        /// <summary>
        /// A grain's worth of noise: hashed values on a grid of units, graded smoothly between them.
        /// </summary>
        /// <remarks>
        /// Nothing pseudo-random: the same position has to give the same value on every read.
        /// </remarks>
        private static double Smooth(double x, double y)
        {
            int left = (int)Math.Floor(x), top = (int)Math.Floor(y);
            double fx = x - left, fy = y - top;
            // Smoothing the fractions flattens the slope at each grid point, so cells join without
            // creases.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            double upper = Hash(left, top) + (Hash(left + 1, top) - Hash(left, top)) * fx;
            double lower = Hash(left, top + 1) + (Hash(left + 1, top + 1) - Hash(left, top + 1)) * fx;
            return upper + (lower - upper) * fy;
        }

        private static double Hash(int x, int y)
        {
            // The wrap-around of the unsigned products is part of the hash, hence unchecked.
            uint value = unchecked((uint)x * 374761393u + (uint)y * 668265263u);
            value = unchecked((value ^ (value >> 13)) * 1274126177u);
            value = value ^ (value >> 16);
            // Only the low 24 bits are kept, giving a value from 0 to 1 inclusive.
            return (value & 0xFFFFFF) / 16777215.0;
        }

        private static void Check(int[] pixels, int width, int height, string name)
        {
            if (pixels == null) throw new ArgumentNullException(name);
            if (width <= 0 || height <= 0 || pixels.Length < width * height)
                throw new ArgumentException(width + " x " + height + " pixels were asked for and " + pixels.Length + " given.", name);
        }
    }
}
