using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace JalleDex.Host;

/// Laying a cover's new lettering over the picture it already carries,
/// weathered by a CoverWear: edges roughened, ink lost in streaks, a tarnish
/// and a mottle over its colour, the plate's light showing through and the
/// whole a shade paler. Pure picture maths.
internal static class CoverAging
{
    /// Lays the ink (the new lettering alone on transparency) over the cover,
    /// weathered by the given wear. Both bitmaps must be the same size.
    internal static void Lay(Bitmap cover, Bitmap ink, CoverWear wear)
    {
        // Both byte arrays are indexed with the same pixel offsets, so a size mismatch would read
        // the wrong pixels.
        if (cover.Size != ink.Size)
            throw new ArgumentException("The ink is not the cover's size.", nameof(ink));
        int width = cover.Width, height = cover.Height;

        // The cover's own pixels, and the new rubbing alone on transparency.
        byte[] p = Read(cover), marks = Read(ink);

        // The rubbing's bounding box, padded a little to contain anti-aliased
        // edges. Pixels outside this box are unchanged.
        int minX = width, minY = height, maxX = -1, maxY = -1;
        // Bytes come as B, G, R, A per pixel, so +3 is the ink's alpha.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (marks[(y * width + x) * 4 + 3] != 0)
                {
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                }
        // No ink at all: the cover is left as it is and never written back.
        if (maxX < 0) return;
        // The padding only widens the area whose light is averaged. The pixels it adds carry no
        // ink and are skipped below.
        minX = Math.Max(0, minX - 2); minY = Math.Max(0, minY - 2);
        maxX = Math.Min(width - 1, maxX + 2); maxY = Math.Min(height - 1, maxY + 2);

        // The average light of the cover's opaque pixels within the box.
        double target = 0;
        int samples = 0;
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                int i = (y * width + x) * 4;
                // Only nearly opaque cover pixels count, so clear parts of the plate do not drag
                // the average down.
                if (p[i + 3] >= 200) { target += Light(p, i); samples++; }
            }
        // With no opaque pixel the average is a mid grey. The floor of 1 keeps the division by
        // target finite on a black plate.
        target = samples == 0 ? 128 : Math.Max(1, target / samples);

        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                int j = (y * width + x) * 4;
                float prior = marks[j + 3] / 255f;
                if (prior <= 0) continue;

                // Noise at three scales: broad stains, a middle mottle, and
                // per-pixel grain for the edges.
                float broad = Noise(x / 34f, y / 34f, wear.Seed),
                      middle = Noise(x / 9f, y / 9f, wear.Seed + 17),
                      gnaw = Hash(x, y, wear.Seed + 29);

                // Roughen the ink's edges: partly covered pixels lose more,
                // fully covered ones are left whole.
                float priorEff = prior * (1f - wear.Rough * (1f - prior)
                                        * (0.6f * gnaw + 0.4f * middle) * 1.6f);
                // This cannot happen while Rough is below 0.625 (1/1.6), but a Times-scaled wear
                // can wipe faint edge pixels. For example, prior 0.5, Rough 0.12 and a noise mix
                // of 0.5 leave 0.476.
                if (priorEff <= 0) continue;

                // Ink lost in streaks, stretched wider than they are tall.
                float streak = Noise(x / 2.8f, y / 1.35f, wear.Seed + 41);
                // Loss 0 skips streaks entirely. With Loss 0.2, streak noise below 0.70 keeps the
                // ink and noise above 0.82 removes it.
                float holed = wear.Loss <= 0 ? 1
                    : 1 - SmoothStep(1 - wear.Loss - 0.10f, 1 - wear.Loss + 0.02f, streak);
                // Fade thins the ink's coverage, not its colour: Fade 0.11 leaves 89 %.
                float gone = priorEff * holed * (1f - wear.Fade);
                if (gone <= 0) continue;

                // The ink's colour, from its nearest solid pixel, mottled,
                // tarnished and lit by the plate beneath.
                int bgIdx = NearestSolid(marks, width, height, x, y);
                float backB = marks[bgIdx + 0],
                      backG = marks[bgIdx + 1],
                      backR = marks[bgIdx + 2];
                // The tint runs from 1 - Mottle to 1 + Mottle, so 0.9 to 1.1 at Mottle 0.10.
                float textureTint = 1 + wear.Mottle * (middle - 0.5f) * 2;
                // There is no tarnish where the broad noise is below 0.30, and the full
                // TarnishAmount above 0.8.
                float stain = wear.TarnishAmount * SmoothStep(0.30f, 0.8f, broad);
                backR = Lerp(backR * textureTint, wear.Tarnish.R, stain);
                backG = Lerp(backG * textureTint, wear.Tarnish.G, stain);
                backB = Lerp(backB * textureTint, wear.Tarnish.B, stain);
                // This reads the cover at this pixel before it is overwritten just below. Grain 0
                // keeps the ink flat; Grain 1 scales it by this pixel's light over the average.
                // For example, light 150 against 100 at Grain 0.14 gives 1.07.
                float lightHere = Lerp(1, (float)(Light(p, j) / target), wear.Grain);
                backR *= lightHere; backG *= lightHere; backB *= lightHere;

                // The rubbing goes over the cover as it is now.
                p[j + 2] = Mix(p[j + 2], backR, gone);
                p[j + 1] = Mix(p[j + 1], backG, gone);
                p[j + 0] = Mix(p[j + 0], backB, gone);
            }

        Write(cover, p);
    }

    /// The pixel itself when it is nearly opaque, otherwise the most opaque
    /// ink pixel within a 2-pixel radius (the first found, row by row).
    private static int NearestSolid(byte[] marks, int w, int h,
                                    int x, int y)
    {
        int jx = (y * w + x) * 4;
        // This is the same threshold as the opaque sampling in Lay.
        if (marks[jx + 3] >= 200) return jx;
        int bestI = jx, bestA = marks[jx + 3];
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
            {
                int nx = x + dx, ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                int ni = (ny * w + nx) * 4;
                // The strict comparison keeps the first of equally opaque pixels.
                if (marks[ni + 3] > bestA)
                {
                    bestI = ni;
                    bestA = marks[ni + 3];
                }
            }
        return bestI;
    }

    /// <summary>
    /// Rec. 601 luma weights, with red at +2 because of the B, G, R, A byte order.
    /// </summary>
    private static double Light(byte[] p, int i) => p[i + 2] * 0.299 + p[i + 1] * 0.587 + p[i] * 0.114;

    private static byte Mix(byte under, float over, float alpha)
        => (byte)Math.Clamp(MathF.Round(under + (over - under) * alpha), 0, 255);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float SmoothStep(float from, float to, float x)
    {
        // Equal bounds would divide by zero; Lay's bounds always differ.
        float t = Math.Clamp((x - from) / (to - from), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// Value noise: hashes at the lattice points, smoothly interpolated - a
    /// field at the scale you give it, unlike adding noise per pixel.
    private static float Noise(float x, float y, int seed)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = x - ix, fy = y - iy;
        float u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
        float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed),
              c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
        return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
    }

    private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // Unchecked so the multiplications wrap instead of throwing in a checked build.
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177;
            // 24 bits convert to float exactly, giving a value in 0..1.
            return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }

    private static byte[] Read(Bitmap bitmap)
    {
        BitmapData d = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                                       ImageLockMode.ReadOnly,
                                       PixelFormat.Format32bppArgb);
        try
        {
            byte[] bytes = new byte[d.Stride * d.Height];
            Marshal.Copy(d.Scan0, bytes, 0, bytes.Length);
            // The pixel maths assumes packed rows; a padded stride would
            // shear every row.
            if (d.Stride != bitmap.Width * 4)
                throw new InvalidOperationException("A cover's rows are not packed.");
            return bytes;
        }
        finally { bitmap.UnlockBits(d); }
    }

    private static void Write(Bitmap bitmap, byte[] bytes)
    {
        BitmapData d = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                                       ImageLockMode.WriteOnly,
                                       PixelFormat.Format32bppArgb);
        try { Marshal.Copy(bytes, 0, d.Scan0, bytes.Length); }
        finally { bitmap.UnlockBits(d); }
    }
}
