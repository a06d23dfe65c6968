using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// How much of the ground is snow, according to CK3's own map shader; the port
    /// of `map_data/gfx/FX/8th_map_seasons.fxh` and its `.txt`.
    ///
    /// A node colours a province whose `map_data/heightmap.dds` texel is not water
    /// to what its `map_data/winter.dds` mask gives: a dark texel is in snow up to
    /// `cover`, steps up to a second, brighter shade when it is whiter than `0.5`
    /// and one brighter still above the height where it has not snowed at all this
    /// year. Frost is the transition between green and snow, drawn brighter. Runs
    /// on the CPU because that is the only thing this game does.
    ///
    /// Every constant in the `.txt` is a magic number: `MapSnowNoise` is a table of
    /// them that stays being. `TerrainHeight` needs `namingheightmap.dds` and
    /// `RampDownDateWinterValuesAdd` needs a bookmark; both are out by default.
    /// </summary>
    ///
    /// <seealso href="https://ck3.paradoxwikis.com/Map_seasons_modding">the mask, which is the `MapSnow.Described` the user sees</seealso>
    public static class MapSnow
    {
        /// <summary>
        /// No leap day: the lengths add up to 365, so DayOfYear runs 0 to 364 and a 29 February
        /// reads as the 28th.
        /// </summary>
        private static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// Crossed with itself in Drawn, this gives 5 × 5 = 25 samples that are averaged.
        /// </summary>
        private static readonly double[] TextureHeights = { 0.1, 0.3, 0.5, 0.7, 0.9 };

        /// <summary>CK3's own `white` test, to show where it is and why.</summary>
        public const double WhiteCover = 0.5;

        /// <summary>
        /// Day of year, zero-based, for a non-leap CK3 calendar from a month `1..12`
        /// and a day of month `1..`. A day past the month's length reads as its last
        /// day, because the calendar runs past them.
        /// </summary>
        public static int DayOfYear(int month, int day)
        {
            // DaysInMonth is read at month - 1, so a month outside 1..12 would index past the
            // table.
            if (month < 1 || month > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(month), month, "a month is 1 to 12");
            }

            // The day is held to 1..month length before the -1. 3 March gives 31 + 28 + 2 = 61, 30
            // February gives 31 + 27 = 58, and a day of 0 or below counts as the 1st.
            return DaysInMonth.Take(month - 1).Sum() + Math.Max(0, Math.Min(day, DaysInMonth[month - 1]) - 1);
        }

        /// <summary>
        /// The part of the calendar the map adds to `RampUpDateWinterValues` and
        /// `RampDownDateWinterValues` on its own: a cosine of the day of year,
        /// `0..1` through the first half of the year and down over the second, the
        /// ramps start it and the sign make the season peak when the date does not.
        /// One day later is the same number, so is one after the first of January.
        /// </summary>
        public static double Calendar(MapSnowLook look, int dayOfYear)
        {
            if (look == null)
            {
                throw new ArgumentNullException(nameof(look));
            }

            // The cosine argument climbs 0..1 over days 0..182, holds at 1 through day 183, then
            // falls back. So day 0 gives 1, days 182 and 183 give 0, and day 364 gives just under
            // 1.
            double season = Math.Cos((Clamp01(dayOfYear / 182.0) - Clamp01((dayOfYear - 183.0) / 182.0)) * Math.PI) * 0.5 + 0.5;
            // Start and peak days land on the same 0..1 scale as the back half of the year: the
            // default 273 gives 90 / 182 ≈ 0.49 and 365 gives 1. With the defaults the result
            // stays 0 until season passes 0.49 and reaches 1 only at season 1.
            double start = Clamp01((look.SnowStartDay - 183.0) / 182.0);
            double peak = Clamp01((look.SnowPeakDay - 183.0) / 182.0);

            // An equal or reversed start and peak would make the divisor zero or negative, so they
            // become a hard step at peak instead.
            return peak > start
                ? Clamp01((season - start) / (peak - start))
                : season >= peak ? 1.0 : 0.0;
        }

        /// <summary>
        /// `RampUpDateWinterValues` indexed by the winter level a save writes as a
        /// number and CK3 as a name; two levels past the table, out of it, stay at
        /// nothing because they are new in a `.ckm` this port cannot read yet.
        /// </summary>
        public static double LevelValue(MapSnowLook look, WinterLevel level)
        {
            if (look == null)
            {
                throw new ArgumentNullException(nameof(look));
            }

            int at = (int)level;

            // A level outside the table, negative ones included, reads as 0 instead of throwing;
            // the default table covers 0..3.
            return at < 0 || at >= look.WinterLevels.Count ? 0.0 : look.WinterLevels[at];
        }

        /// <summary>
        /// `Texture(x, y).r`: the grid bilinearly interpolated, its texels wrapping so
        /// the map is a sphere. CK3 samples the mask point to point and scales by the
        /// height of the heightmap, so whole provinces would show its steps.
        /// <paramref name="cell"/> is given already wrapped, column and row.
        /// </summary>
        public static double GridAt(double x, double z, double mapWidth, double mapHeight, int columns, int rows, Func<int, int, double> cell)
        {
            // Every neighbour goes through Wrap, so the -1 and +1 texels at an edge come from the
            // opposite side. Columns and rows must be positive or Wrap divides by zero.
            double At(int k, int r) =>
                cell(Wrap(k, columns), Wrap(r, rows));
            if (cell == null)
            {
                throw new ArgumentNullException(nameof(cell));
            }

            // The -0.5 puts texel centres on whole numbers. With 4 columns over a width of 400, x
            // = 50 lands on column 0 alone, and x = 0 averages columns 3 and 0 half and half.
            double u = x / mapWidth * columns - 0.5;
            double v = z / mapHeight * rows - 0.5;
            // Floor rather than a cast, so u = -0.5 goes to -1 and not 0.
            int left = (int)Math.Floor(u);
            int top = (int)Math.Floor(v);
            double across = u - left;
            double down = v - top;
            double upper = At(left, top) * (1.0 - across) + At(left + 1, top) * across;
            double lower = At(left, top + 1) * (1.0 - across) + At(left + 1, top + 1) * across;

            return upper * (1.0 - down) + lower * down;
        }

        /// <summary>
        /// CK3's amount of snow over one texel, `0..1`: the data texel's sampled
        /// value (the two values `Cover` mixes) the two masks cut the season down by,
        /// scaled by how snowy the terrain itself is, blurred over the shader's own
        /// five detail heights and over the noise's alpha, and cut again where the
        /// terrain itself never snows this year.
        /// <paramref name="noSnow"/> is already old days out of new ones and clamped,
        /// `0` makes every other input of this function moot.
        /// </summary>
        /// <seealso href="map_data/gfx/FX/8th_map_seasons.fxh"/>
        /// <seealso href="map_data/8th_map_seasons_old.txt"/>
        public static double Cover(
            MapSnowLook look,
            MapSnowNoise noise,
            double calendar,
            double mapY,
            double gameSnow,
            double height,
            double noSnow)
        {
            if (look == null)
            {
                throw new ArgumentNullException(nameof(look));
            }

            if (noise == null)
            {
                throw new ArgumentNullException(nameof(noise));
            }

            // The early return also skips both noise loops; a noSnow just above 0.05 still goes
            // through the full mix.
            if (noSnow < 0.05)
            {
                // A place the terrain itself never lets snow lie is green whatever
                // the calendar says, and CK3's masks would each cut a little of this
                // off without knowing where they are.
                return 0;
            }

            // A mapY of 0 gives 1 and a mapY of 1 gives 0. WinterMask subtracts this from the
            // season, so with the default ramp (lower edge 0.661) the hemisphere scan alone stays
            // 0 wherever mapY is 0.661 or less.
            double hemisphere = Clamp01(1.0 - mapY);
            // With the defaults 15..80, a height of 15 or below gives 0, 47.5 gives 0.5, and 80 or
            // above gives 1.
            double heightMask = Remap(height, look.TerrainHeightMin, look.TerrainHeightMax);
            double season = (calendar + look.DebugWinterValue) * 1.5;
            // Capped at 1 but not raised from below. A calendar of 0.4 gives 0.6 × 1.43 = 0.858,
            // and any calendar from about 0.466 up gives 1.
            season = Math.Min(1, season + season * look.Extent);
            var detailed = 0.0;

            foreach (var blending in noise.Alpha)
            {
                double detail = blending.Level;
                double weight = blending.Weight;
                // `Levels(GameSnow, mask, ashSeason, color)`: a province a CK3 shader
                // winter snows is snowier itself whatever the date says, so it makes
                // the season its neighbours inland share earlier and harder;
                // `color = 1`, the whole effect, every mask passes it on.
                double gameMask = Smoothstep(look.GameMaskMin, look.GameMaskMax, gameSnow)
                    * look.GameMaskImpact * detail;
                // Screen blend, a + b - ab: a season of 0.5 and a gameMask of 0.5 give 0.75. With
                // both inputs in 0..1 it never falls below either of them.
                double ash = Clamp01(season + gameMask - season * gameMask);
                // `ash = max(ash, ash)` then `(ash - mask) / 0.1` clamped.
                double noIce = Smoothstep(0, 0.1, ash);
                var drawn = 0.0;

                foreach (var pair in noise.Pairs)
                {
                    double pixel = pair.Level;
                    double opacity = pair.Weight;
                    double pixelDetail = pixel * opacity;
                    // Snow passes gameMask as the harshness that shifts and widens its area scan.
                    // Frost passes 0, so its scan window stays fixed, and only frost is scaled by
                    // FrostMultiplier.
                    double snow = WinterMask(ash, hemisphere, heightMask, gameMask, pixel, pixelDetail, look.TerrainHeightAdd, look.SnowAreaPosition, look.SnowAreaContrast, look.SnowHemispherePosition, look.SnowHemisphereContrast, gameMask) * noSnow * noIce;
                    double frost = WinterMask(ash, hemisphere, heightMask, gameMask, pixel, pixelDetail, look.TerrainHeightAdd, look.FrostAreaPosition, look.FrostAreaContrast, look.FrostHemispherePosition, look.FrostHemisphereContrast, 0.0) * noSnow * look.FrostMultiplier * noIce;
                    // The pair's weight goes in as snowDetail, and level × weight goes in as
                    // detail, which sets the sink.
                    drawn += Drawn(look, snow, frost, opacity, pixelDetail);
                }

                // `DetailShader`'s output alpha is its `blur_mask`, so the pair
                // average is a texel's in snow by the weight its noise map gives it.
                detailed += weight * drawn / noise.Pairs.Count;
            }

            // The alpha weights must not sum to zero; FromTexels makes them sum to 1. A NaN here
            // comes back unchanged from Clamp01.
            return Clamp01(detailed / noise.Alpha.Sum(blend => blend.Weight));
        }

        /// <summary>The reading for `1836.1.1`, in the words CK3's map gives them; what the map-seasons window prints.</summary>
        public static string Describe(int dayOfYear, double calendar, double gameSnow, double height, double noSnow, double cover) =>
            string.Format(
                CultureInfo.InvariantCulture,
                "CK3's map on day {0} of its year: calendar snow {1:0.00}, nearby provinces' winter {2:0.00}, height {3:0.0}, snow allowed {4:0.00} -> {5:0}% of the ground in snow, {6}",
                dayOfYear + 1,
                calendar,
                gameSnow,
                height,
                noSnow,
                cover * 100,
                cover >= WhiteCover ? "white" : "green");

        /// <summary>
        /// `WinterMask` at one blurred height; CK3 scans each region with its own
        /// contrast and position rather than blurring a mask.
        /// </summary>
        private static double WinterMask(double winter, double hemisphere, double heightMask, double gameMask, double noise, double detail, double heightAdd, double position, double contrast, double hemiPosition, double hemiContrast, double harshness)
        {
            // LevelsScan is a linear ramp over position ± range / 2. The default 0.861 and 0.4
            // ramp from 0.661 to 1.061, so an input of 0.861 gives 0.5.
            double mask = LevelsScan(winter - hemisphere, hemiPosition, hemiContrast);

            // CK3 raises the mask toward winter linearly; `Clamp01(x + mask*add - x*add)`
            // is this with the increase over the shader's `(1 - mask)` temporary
            // dropped, because that would put a little snow everywhere above minus
            // the add, which a summer snowline is exactly where there is none.
            mask += heightAdd * heightMask * mask;
            // Screen blend again, so a game winter raises the mask even where the hemisphere scan
            // gave 0.
            mask = Clamp01(mask + gameMask - mask * gameMask);

            // The final multiply by mask keeps the result at 0 wherever the mask is 0, whatever
            // the noise.
            return LevelsScan(Overlay(noise + mask, detail), position - harshness, contrast + harshness) * mask;
        }

        /// <summary>
        /// `DetailShader`'s output over one pair, watching `snow`: where neither is
        /// snowing it is what CK3's blend draws anyway, so the cost is paid only
        /// where there can be snow; `detail` is the noise's opacity, which is drawn
        /// only if it is sunk.
        /// </summary>
        private static double Drawn(MapSnowLook look, double snow, double frost, double snowDetail, double detail)
        {
            // There is nothing to draw without snow or frost, and this skips the 25-sample loop.
            if (snow <= 0 && frost <= 0)
            {
                return 0;
            }

            // With the defaults, scale is 0.25 × 14 × snow = 3.5 × snow.
            double scale = Math.Max(look.DetailBlendRange * look.HeightContrast * snow, 0);
            // A detail at or below 0.25 gives no sink, 0.625 gives 1, and 1 gives 2.
            double sink = Smoothstep(0.25, 1, detail) * 2;
            var drawn = 0.0;

            foreach (double heightA in TextureHeights)
            foreach (double heightB in TextureHeights)
            {
                double a = heightA * look.HeightWeight + 1 - snow, b = (1 - heightB) * (1 - look.HeightWeight) * snowDetail + snow;
                // Subtracting max - scale leaves the larger of a and b at exactly scale and the
                // other at scale minus their gap, floored at 0.
                double amount = Math.Max(a, b) - scale;
                double alpha = Math.Max(a - amount, 0), mask = Math.Max(b - amount, 0);
                // The 1e-5 keeps the share defined when both are 0, as when snow is 0 and only
                // frost is drawn.
                mask = mask / (alpha + mask + 1e-5);
                double blend = 1 - mask;
                // Sharpens the share toward 1: 0.5 becomes 1 - 0.5^5 = 0.96875.
                mask = 1 - blend * blend * blend * blend * blend;
                // Floored at 1e-6 so a deep sink never leaves the mask at exactly 0.
                mask = Math.Max(1e-6, mask - sink);
                // Screens frost over the mask: a frost of 0 leaves the mask as it is, and a frost
                // of 1 gives 1.
                drawn += 1 - (1 - frost) * (1 - mask);
            }

            return drawn / (TextureHeights.Length * TextureHeights.Length);
        }

        /// <summary>
        /// In C#, % keeps the dividend's sign, so adding n maps -1 to n - 1: Wrap(-1, 4) = 3.
        /// </summary>
        private static int Wrap(int i, int n) => (i % n + n) % n;

        private static double Remap(double value, double from, double to) =>
            Clamp01((value - from) / (to - from));

        private static double LevelsScan(double value, double position, double range) =>
            Clamp01((value - (position - range / 2)) / range);

        private static double Overlay(double b, double blend) =>
            b < 0.5 ? 2 * b * blend : 1 - 2 * (1 - b) * (1 - blend);

        private static double Smoothstep(double from, double to, double x)
        {
            double at = Clamp01((x - from) / (to - from));

            return at * at * (3 - 2 * at);
        }

        /// <summary>
        /// A NaN fails both comparisons and comes back unchanged.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }

    /// <summary>
    /// The 17 noise textures of `gfx/FX/8th_nose/` and its alphas: as
    /// `Bitmap.SmallNoise` and `Bitmap.Noise` point to point, then the unique
    /// pairs and their fractions. `pairs` thins them because CK3 blurs all 1024
    /// every pass (`8th_map_seasons.shader`), which nothing rendered needs.
    /// </summary>
    public sealed class MapSnowNoise
    {
        public MapSnowNoise(
            IReadOnlyList<(double Level, double Weight)> pairs,
            IReadOnlyList<(double Level, double Weight)> alpha)
        {
            // Cover loops over Alpha and divides by Pairs.Count, so neither may be empty.
            if (pairs == null || pairs.Count == 0)
            {
                throw new ArgumentException("the noise needs at least one texel", nameof(pairs));
            }

            if (alpha == null || alpha.Count == 0)
            {
                throw new ArgumentException("the noise needs at least one alpha", nameof(alpha));
            }

            Pairs = pairs;
            Alpha = alpha;
        }

        /// <summary>each noise texel's level `0..1` and its share of the noise's pixels.</summary>
        public IReadOnlyList<(double Level, double Weight)> Pairs { get; }

        /// <summary>each of the two noises' alpha level `0..1` and its share.</summary>
        public IReadOnlyList<(double Level, double Weight)> Alpha { get; }

        /// <summary>
        /// BGRA textures to pairs: blue and green point to point, their pair count
        /// over the texels the red covers `red` from black to white. `pairs` keeps
        /// at most that many texels; `bins` is the red's resolution, because a
        /// texel's colour is what CK3 puts on the ground and a texel's red decides
        /// how much of it the season eats, so the same blue in two places belongs in
        /// two required amounts of snow, with the red's own share each.
        /// </summary>
        /// <exception cref="ArgumentException">No texels for the noise.</exception>
        public static MapSnowNoise FromTexels(IReadOnlyList<(byte Blue, byte Green, byte Red)> texels, int pairs = 1024, int bins = 16)
        {
            if (texels == null || texels.Count == 0)
            {
                throw new ArgumentException("no texels to sample", nameof(texels));
            }

            // The stride is count / pairs rounded down, at least 1. 4096 texels give a stride of 4
            // and 1024 samples, while 1500 texels give a stride of 1 and keep all 1500.
            int keep = Math.Max(1, texels.Count / pairs);
            var sampled = new List<(double Level, double Weight)>();
            for (int at = 0; at < texels.Count; at += keep)
            {
                // Blue becomes the level and green the weight, both as byte / 255 and not
                // normalised to a total.
                sampled.Add((texels[at].Blue / 255.0, texels[at].Green / 255.0));
            }

            var hist = new int[bins];
            foreach (var t in texels)
            {
                // Red × bins / 256 spreads 0..255 over the bins; with 16 bins, red 255 lands in
                // bin 15.
                hist[Math.Min(bins - 1, t.Red * bins / 256)]++;
            }

            // Bin centres are flipped so a dark red gets a high level: with 16 bins, bin 0 gives
            // 0.96875 and bin 15 gives 0.03125. Weights are shares of all texels and sum to 1, and
            // empty bins are dropped.
            var colors = hist.Select((n, bin) => (Level: 1 - (bin + 0.5) / bins, Weight: (double)n / texels.Count))
                .Where(c => c.Weight > 0)
                .ToList();

            return new MapSnowNoise(sampled, colors);
        }
    }
}
