using System;
using System.Collections.Generic;

namespace JalleDex.Core
{
    /// <summary>
    /// Reads the colour a page is printed on and strips it away, leaving the ink knocked out over black
    /// with an alpha taken from how much of it was ink at all.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every menu bitmap that is laid flush over another must come across this way. Their outer edge is
    /// the page's own, and a picture keeps it on the screen: straight where a panel was cut off from the
    /// hall, curving in lines where it was eaten by a door. Crossfaded, two pages of a thousand figures
    /// leave only half the page visible, and the old value still standing under the other half — the
    /// earth-coloured band read along the breastplates. White ink is untouched by this, which is what
    /// keeps an ink pad's page from having to be white too.
    /// </para>
    /// <para>
    /// Scan the top rows and go by what is most of them: the ink and the eaten-away corners are
    /// outnumbered there by the page.
    /// </para>
    /// </remarks>
    public static class PaintedPage
    {
        /// <summary>
        /// The page's colour; a six-bit-per-channel bucket count of the top rows and the one painted most
        /// often wins, so the ink and the eaten-away corners are spoken over.
        /// </summary>
        public static int PaperColour(int[] pixels, int width, int height)
        {
            Check(pixels, width, height);
            // The top twentieth of the rows, at least one: a height of 100 scans 5 rows, a height
            // of 10 scans 1.
            int rows = Math.Max(1, height / 20);

            // Counted a 6-bit value per channel at a time and each colour's own total run along with it:
            // the paper is not one colour but shades of one, so its return also averages the run.
            Dictionary<int, (int Count, long R, long G, long B)> buckets =
                new Dictionary<int, (int Count, long R, long G, long B)>();
            // -1 stands for no bucket yet. Check ensures a positive width, so best is set before
            // it is read.
            int best = -1;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int colour = pixels[y * width + x];
                    int r = (colour >> 16) & 0xFF, g = (colour >> 8) & 0xFF, b = colour & 0xFF;
                    // The top six bits of each channel are packed into 18 bits: a red of 200 falls
                    // in bucket row 50.
                    int bucket = ((r >> 2) << 12) | ((g >> 2) << 6) | (b >> 2);
                    buckets.TryGetValue(bucket, out var n);
                    n = (n.Count + 1, n.R + r, n.G + g, n.B + b);
                    buckets[bucket] = n;
                    // Strictly greater, so a tie keeps the bucket that reached the count first.
                    if (best < 0 || n.Count > buckets[best].Count) best = bucket;
                }
            }

            var win = buckets[best];
            // The winner is the average of the real colours in the bucket, not the bucket's
            // centre, and it is made opaque.
            return unchecked((int)0xFF000000) | ((int)(win.R / win.Count) << 16) | ((int)(win.G / win.Count) << 8) | (int)(win.B / win.Count);
        }

        /// <summary>
        /// Turns the picture into ink over black with how much of it is ink at all for an alpha.
        /// </summary>
        /// <remarks>
        /// The ink is the most any channel is required to be below the paper. Taking the back off rather
        /// than recolouring — the ink a mix of its own pixel and the paper — is what lets one layout go
        /// over a sun-soaked hall and a wet stone alike: the difference is in the pixel, so whatever the
        /// game laid behind it survives in the part that was ink, blending in rather than shining through
        /// in its own colour.
        /// </remarks>
        public static void Lift(int[] pixels, int width, int height, int paper, double feather)
        {
            Check(pixels, width, height);
            // NaN fails every comparison, so it would slip through the range test without its own
            // check.
            if (feather < 0 || feather > 0.5 || double.IsNaN(feather))
                throw new ArgumentOutOfRangeException(nameof(feather), feather,
                    "A share of the shorter side, up to half of it.");

            // The paper's alpha is ignored.
            int pr = (paper >> 16) & 0xFF, pg = (paper >> 8) & 0xFF, pb = paper & 0xFF;
            // A feather of zero makes the band zero and turns the edge fade off.
            double band = feather * Math.Min(width, height);

            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int pixel = pixels[index];
                int r = (pixel >> 16) & 0xFF, g = (pixel >> 8) & 0xFF, b = pixel & 0xFF;
                // The channel darkened most sets the cover: paper 200 and pixel 150 give 0.25.
                double cover = Math.Max(Darkened(r, pr), Math.Max(Darkened(g, pg), Darkened(b, pb)));

                // Anything as light as the paper or lighter becomes fully transparent zero.
                if (cover <= 0) { pixels[index] = 0; continue; }

                double shown = cover;
                if (band > 0)
                {
                    // Distance to the nearest edge, and through it to how far in the step is done: the
                    // canvas's own edge is the limit either way, so an artwork that runs behind one is
                    // not feathered a second time.
                    double inset = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y)) + 0.5;
                    double t = Math.Min(1.0, inset / band);
                    // Smoothstep: t = 0.5 gives 0.5, and t = 0.25 gives 0.15625.
                    shown *= t * t * (3 - 2 * t);
                }

                int alpha = (int)Math.Round(shown * 255);
                // Anything that rounds to zero alpha is stored as plain zero, with no colour left
                // under it.
                if (alpha == 0) { pixels[index] = 0; continue; }

                pixels[index] = (alpha << 24) | (Pigment(r, pr, cover, shown) << 16)
                    | (Pigment(g, pg, cover, shown) << 8) | Pigment(b, pb, cover, shown);
            }
        }

        /// <summary>
        /// How far a channel is below the paper, as a share of the paper — a blank page's own shading off
        /// the flat colour is most of the ink an antialiased one has, so much of its page alpha is written
        /// down here instead of left to register on screen as the ghost of a blank page.
        /// </summary>
        private static double Darkened(int channel, int paper)
        {
            // A paper channel of zero cannot be darkened, so it gives 0 rather than dividing by
            // zero. The result is held between 0 and 1.
            return paper > 0 ? Math.Max(0, Math.Min(1, (double)(paper - channel) / paper)) : 0;
        }

        /// <summary>
        /// A channel's ink: the page left behind counted out of its drawn value in the share the ink
        /// itself showed — whole where it is there, thinner where it is read across rather than shown.
        /// </summary>
        private static int Pigment(int channel, int paper, double cover, double shown)
        {
            // Counted out of the whole paper and only then the share the ink showed, rounded once — two
            // roundings back to back cost a channel a unit either way, which is the pigment's thickness.
            double ink = Math.Max(0, Math.Min(255, (channel - paper * (1 - cover)) / cover));
            // The caller only gets here with cover above zero. The channel is scaled by shown, the
            // same share the alpha is, so the stored colour is premultiplied. With paper 200,
            // channel 150 and cover 0.25, the ink is (150 - 150) / 0.25 = 0.
            return (int)Math.Round(ink * shown);
        }

        private static void Check(int[] pixels, int width, int height)
        {
            if (pixels == null) throw new ArgumentNullException(nameof(pixels));
            // A longer array is accepted; whatever lies past width * height is left alone.
            if (width <= 0 || height <= 0 || pixels.Length < width * height)
                throw new ArgumentException(width + " x " + height + " pixels were asked for and " + pixels.Length + " given.", nameof(pixels));
        }
    }
}
