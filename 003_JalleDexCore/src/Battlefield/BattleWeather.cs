using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// CK3's weather, read at the battle the player walked into, dressed onto the scene.
    /// </summary>
    public static class BattleWeather
    {
        /// <summary>CK3's winter thresholds: mild, normal and harsh.</summary>
        public const double ShippedMild = 0.2;
        public const double ShippedNormal = 0.5;
        public const double ShippedHarsh = 0.9;

        /// <summary>The chance, in percent, that a wet month rains on a battle.</summary>
        public const int WetMonthRainPercent = 15;

        /// <summary>
        /// The harshness percent that leaves CK3's winter as it is, and the most it can be raised to.
        /// </summary>
        public const int AsCk3Harshness = 100;
        public const int MostHarshness = 200;

        /// <summary>What each winter level dresses the map with.</summary>
        public const float MildSnow = 0.85f;
        public const float NormalSnow = 0.9f;
        public const float HarshSnow = 1.0f;

        /// <summary>A wet month's rain.</summary>
        public const float WetMonthRain = 0.9f;

        /// <summary>A rainy season's rain: full strength.</summary>
        public const float RainySeasonRain = 1.0f;

        /// <summary>The light presets the weather names.</summary>
        public const string Overcast = "TOD_12_00_Overcast";
        public const string Foggy = "TOD_06_00_Foggy";
        public const string HeavyRain = "TOD_12_00_HeavyRain";

        /// <summary>The overcast light at dawn.</summary>
        public const string MorningOvercast = "TOD_06_00_Overcast";

        /// <summary>The regions with a rainy season, and its months.</summary>
        public static IReadOnlyList<(string Region, int[] Months)> RainySeasons { get; } =
            new (string Region, int[] Months)[]
            {
                ("seasonal_region_deccan", new[] { 6, 7, 8, 9, 10 }),
                ("seasonal_region_rajasthan", new[] { 7, 8, 9 }),
                ("seasonal_region_bengal", new[] { 6, 7 }),
                ("seasonal_region_peninsular_southeast_asia", new[] { 6, 7, 8, 9, 10 }),
                ("seasonal_region_maritime_southeast_asia", new[] { 10, 11, 12, 1, 2, 3 }),
                ("seasonal_region_east_africa", new[] { 6, 7, 8 }),
                ("seasonal_region_west_africa", Array.Empty<int>()),
            };

        /// <summary>The regions with wet months, the name said for each, and its months.</summary>
        public static IReadOnlyList<(string Region, string Name, int[] Months)> WetMonths { get; } =
            new (string Region, string Name, int[] Months)[]
            {
                ("world_europe", "Europe", new[] { 3, 4, 5, 9, 10, 11 }),
                ("world_steppe", "the steppe", new[] { 3, 4, 5, 9, 10, 11 }),
                ("world_asia_japan", "Japan", new[] { 6, 7, 9, 10 }),
            };

        /// <summary>
        /// Every region the weather asks CK3 about: the rainy seasons first, then the wet months.
        /// </summary>
        public static IReadOnlyList<string> RegionsAsked { get; } =
            RainySeasons.Select(r => r.Region).Concat(WetMonths.Select(w => w.Region)).ToArray();

        /// <summary>Which winter a severity comes to.</summary>
        public static WinterLevel LevelOf(double severity, double mild = ShippedMild,
            double normal = ShippedNormal, double harsh = ShippedHarsh) =>
            severity < mild ? WinterLevel.None
            : severity < normal ? WinterLevel.Mild
            : severity < harsh ? WinterLevel.Normal
            : WinterLevel.Harsh;

        /// <summary>
        /// CK3's winter scaled by the harshness percent, or null when the severity did not read.
        /// <paramref name="why"/> names the scaling when the percent is not 100.
        /// </summary>
        public static WinterLevel? WinterAt(double? severity, int harshnessPercent,
            double mild, double normal, double harsh, out string why)
        {
            why = string.Empty;
            if (severity == null) return null;
            // The percent is clamped to 0 to 200 before scaling. A severity of 0.6 at 150% feels
            // like 0.9, which is harsh. At 0% it feels like 0, which is no winter.
            var percent = Math.Max(0, Math.Min(MostHarshness, harshnessPercent));
            var felt = severity.Value * percent / 100.0;
            var level = LevelOf(felt, mild, normal, harsh);
            // The reason uses the clamped percent, so a request of 250 is reported as 200.
            if (percent != AsCk3Harshness)
            {
                why = string.Format(CultureInfo.InvariantCulture,
                    "; weather harshness {0}% makes it {1:0.###} = {2}",
                    percent, felt, level.ToString().ToLowerInvariant());
            }
            return level;
        }

        /// <summary>
        /// A desert map never rains: the terrain named Desert, the province's own terrain when
        /// none is named, or an Aserai scene.
        /// </summary>
        public static bool IsDesertMap(string terrain, string sceneId,
            TerrainKind provinceTerrain = TerrainKind.Unknown) =>
            (string.IsNullOrWhiteSpace(terrain)
                ? provinceTerrain == TerrainKind.Desert
                : string.Equals(terrain.Trim(), "Desert", StringComparison.OrdinalIgnoreCase))
            || (sceneId ?? string.Empty).Trim()
                .StartsWith("aserai_", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The rain and snow densities the scene carries: falling snow makes the rain at least as dense.
        /// </summary>
        public static (float Rain, float Snow) SceneDensities(float? rain, float? snow)
        {
            // Null, zero or negative snow all count as none.
            var snowDensity = snow is > 0 ? snow.Value : 0f;
            // Rain is never thinner than the snow. No rain with snow at 0.9 gives (0.9, 0.9).
            return (Math.Max(rain ?? 0f, snowDensity), snowDensity);
        }

        /// <summary>
        /// The battle's weather from CK3's winter, month and region, with the reason said out loud.
        /// </summary>
        public static BattleWeatherChoice Decide(WinterLevel? winter, int? month, Func<string, bool> inRegion,
            bool desertMap, string battleId, int wetMonthRainPercent = WetMonthRainPercent,
            bool? mapWhite = null)
        {
            if (inRegion == null) throw new ArgumentNullException(nameof(inRegion));
            if (winter == null)
            {
                // Nothing to judge means nothing to say, not "clear".
                return Clear("CK3's winter at the province did not read, so the weather is left as it was");
            }
            // Unless the map is known to be green, a winter is snow.
            if (mapWhite != false && winter != null)
                switch (winter.Value)
                {
                    case WinterLevel.Mild: return new BattleWeatherChoice("winter", null, MildSnow, Overcast, "a mild winter in CK3: snow on the ground and snowfall");
                    case WinterLevel.Normal: return new BattleWeatherChoice("winter", null, NormalSnow, Overcast, "a normal winter in CK3: snow on the ground and heavy snow");
                    case WinterLevel.Harsh: return new BattleWeatherChoice("winter", null, HarshSnow, Foggy, "a harsh winter in CK3: snow on the ground, a blizzard and fog");
                }
            // Reached only for no winter, or for a winter on a map known to be green.
            var weather = WithoutSnow(winter == WinterLevel.None ? "no winter" : $"a {winter.Value.ToString().ToLowerInvariant()} winter in CK3, but its map is green here, so no snow",
                month, inRegion, desertMap, battleId, wetMonthRainPercent);
            // Here a null mapWhite counts as green, so a no-winter battle on an unknown map keeps
            // its rain and gets no snow overlay.
            if (!(mapWhite ?? false)) return weather;
            // The snow obeys the rain: a wet month and a winter map is a snowfall, not a tint.
            if (weather.Rain is not float n) return weather with { Season = "winter", Why = $"CK3's map is white here: snow on the ground, none falling; {weather.Why}" };
            return weather with { Season = "winter", Rain = null, Snow = n,
                Why = $"CK3's map is white here: snow on the ground; {weather.Why}, falling as snow on it" };
        }

        /// <summary>
        /// The weather from the month and the region alone: the first region with a rainy season
        /// decides, else the first region with wet months, where a keyed roll decides the rain.
        /// </summary>
        private static BattleWeatherChoice WithoutSnow(string noWinter, int? month, Func<string, bool> inRegion,
            bool desertMap, string battleId, int wetMonthRainPercent)
        {
            // A missing month or one outside 1 to 12 gives no rain at all, not a roll.
            if (month is not int m || m is < 1 or > 12)
                return Clear(noWinter == "no winter"
                    ? "no winter in CK3, and its month did not read, so no rain either"
                    : $"{noWinter}, and its month did not read, so no rain either");
            // Only the first rainy-season region the battle lies in decides, even out of season.
            // Wet months are never consulted after it, and west Africa, with no months, always
            // comes out dry.
            foreach (var (region, months) in RainySeasons)
            {
                if (!inRegion(region)) continue;
                if (months.Contains(m)) return desertMap
                    ? Clear($"CK3's rainy season in {region}, but a desert map never rains")
                    : new BattleWeatherChoice(null, RainySeasonRain, null, HeavyRain,
                        $"CK3's rainy season in {region}: heavy rain");
                return Clear($"{noWinter}, and {region} is out of its rainy season in month {m}");
            }
            // Likewise only the first wet-month region decides. A desert map or a dry month
            // returns before any roll is made.
            foreach (var (region, name, months) in WetMonths)
            {
                if (!inRegion(region)) continue;
                if (!months.Contains(m)) return Clear($"{noWinter}, and month {m} is not one of {name}'s wet months");
                if (desertMap) return Clear($"a wet month in {name}, but a desert map never rains");
                // The threshold is clamped to 0 to 100. At 0 a wet month never rains, and at 100
                // it always does, since the roll tops out at 99.
                var threshold = Math.Max(0, Math.Min(AsCk3Harshness, wetMonthRainPercent));
                var rolled = Roll(battleId);
                return rolled < threshold
                    ? new BattleWeatherChoice(null, WetMonthRain, null, Overcast,
                        $"a wet month in {name}: rolled {rolled} of 100, under {threshold}, so rain")
                    : Clear($"a wet month in {name}: rolled {rolled} of 100, not under {threshold}, so dry");
            }
            return Clear($"{noWinter}, and nowhere CK3 rains or has wet months");
        }

        /// <summary>
        /// The light at the battle's hour: the named light at noon, its dawn form at hour 6,
        /// and none at any other hour.
        /// </summary>
        public static string? LightAt(string? light, int hour) =>
            light is null ? null : hour switch
            {
                12 => light,
                6 => light == Foggy ? Foggy : MorningOvercast,
                _ => null,
            };

        /// <summary>
        /// Dresses the scene with the weather and the hour; the season falls back to the ground's,
        /// then to the scene's own.
        /// </summary>
        public static RequestScene Dress(RequestScene scene, BattleWeatherChoice weather, string? ground,
            int hour, bool randomTimeOfDay = false) =>
            scene is null ? throw new ArgumentNullException(nameof(scene))
            : weather is null ? throw new ArgumentNullException(nameof(weather))
            : scene with
            {
                Season = weather.Season ?? ground ?? scene.Season,
                TimeOfDay = hour,
                Rain = weather.Rain,
                Snow = weather.Snow,
                Atmosphere = LightAt(weather.Atmosphere, hour),
                RandomTimeOfDay = randomTimeOfDay ? true : null,
            };

        /// <summary>
        /// A pure keyed draw from 0 to 99: FNV-1a 32 over the ordinal UTF-16 code units of
        /// "rain:" and the battle id.
        /// </summary>
        public static int Roll(string battleId)
        {
            // FNV-1a's 32-bit offset basis. The unchecked multiply below wraps modulo 2^32, so the
            // same battle id always gives the same roll on every run and machine.
            var hash = 2166136261u;
            // A null battle id hashes the same as an empty one rather than throwing.
            var key = "rain:" + (battleId ?? string.Empty);
            for (var index = 0; index < key.Length; index++)
                unchecked { hash = (hash ^ key[index]) * 16777619u; }
            // Keeps the draw within 0 to 99. With the default threshold of 15, the rolls 0 to 14
            // rain, which is 15 of the 100 values.
            return (int)(hash % 100u);
        }

        /// <summary>
        /// Every field is null, so Dress falls back to the ground's season and clears rain, snow
        /// and light.
        /// </summary>
        private static BattleWeatherChoice Clear(string why) => new(null, null, null, null, why);
    }

    /// <summary>A man kept out of the battle, with the width and depth he takes up.</summary>
    public readonly record struct KeptWithHim(int Id, float Width, float Depth);

    /// <summary>One kept man's place: where he holds, where he is sent, and the way he faces.</summary>
    public readonly record struct BehindHim(int Id, Spot Hold, Spot Sent, Spot Facing);

    /// <summary>
    /// The place geometry for men kept out of the battle: a line behind the general and the
    /// place they were given.
    /// </summary>
    public static class BehindTheGeneral
    {
        /// <summary>How far the line of kept men stays short of the general's rear edge.</summary>
        public const float GapMetres = 2.5f;

        /// <summary>
        /// Where the kept men stand, side by side in the order they were handed in, five metres
        /// apart. Each holds on the line behind the general; when held, he is sent up to twelve
        /// metres further forward, but never past the place itself.
        /// </summary>
        public static IReadOnlyList<BehindHim> Places(
            BackPlace place, AdvanceBody general, bool held, IReadOnlyList<KeptWithHim> kept)
        {
            // Sized up front. A null or empty list of kept men gives an empty list, never null.
            var answered = new List<BehindHim>(kept?.Count ?? 0);
            if (kept == null || kept.Count == 0) return answered;
            // The place's own heading, or the general's when the place has none.
            var forward = CavalryWingPlan.Unit(Readable(place.Facing) ? place.Facing : general.Facing);
            var right = CavalryWingPlan.RightOf(forward);
            // The general's own body box is laid out along his facing, which can differ from the
            // place's heading.
            var toward = Readable(general.Facing) ? CavalryWingPlan.Unit(general.Facing) : forward;
            var tail = Size(general.Depth);
            // The middle of the general's box, half his depth behind his front.
            var tailCentre = new Spot(general.Front.X - toward.X * tail / 2f,
                general.Front.Y - toward.Y * tail / 2f);
            // The rear edge of the general's own square, measured along the place's heading.
            var edge = Math.Abs(CavalryWingPlan.Dot(toward, forward)) * tail / 2f +
                       Math.Abs(CavalryWingPlan.Dot(CavalryWingPlan.RightOf(toward), forward)) * Size(general.Width) / 2f;
            var borne = CavalryWingPlan.Dot(tailCentre, forward) - edge;
            // The place's own position along the heading, stepped back by the general's depth.
            var across = CavalryWingPlan.Dot(place.At, forward) - tail;
            // Whichever of the two lies further back wins, less the gap, so the line clears both
            // the general and the place.
            var line = Math.Min(borne, across) - GapMetres;
            // A held man goes at most 12 m beyond the line, and never within the gap of the place,
            // nor behind the line. A line at 40 with the place at 47 sends him to max(40, min(52,
            // 44.5)) = 44.5.
            var ahead = held ? Math.Max(line, Math.Min(line + 12f, across - GapMetres)) : line;
            var total = 0f;
            foreach (var man in kept) total += Size(man.Width);
            // The frontage is every width plus 5 m between neighbours. Widths 10 and 20 make 35.
            total += (kept.Count - 1) * 5f;
            // The row is centred on the place's sideways position. For 35 m it starts 17.5 m to
            // its left.
            var run = CavalryWingPlan.Dot(place.At, right) - total / 2f;
            foreach (var man in kept)
            {
                var width = Size(man.Width);
                // Each man stands at the middle of his own width. With widths 10 and 20 the
                // centres fall at -12.5 and +7.5 from the place.
                var lateral = run + width / 2f;
                answered.Add(new BehindHim(man.Id,
                    Along(forward, right, line, lateral), Along(forward, right, ahead, lateral), forward));
                run += width + 5f;
            }
            return answered;
        }

        /// <summary>
        /// What a benched man is asked to do: ride with his general to his own place when the
        /// general rides without a target, or go with him when the general does anything but refine.
        /// </summary>
        public static BackCall Call(BackCall own, BackCall? generals, BehindHim? place) =>
            own.Move == BackMove.Refine && generals != null
                ? (generals.Move == BackMove.RideWith && generals.Target is null
                    ? (place is { } beside
                        ? new BackCall(BackMove.RideWith, null, own.Why,
                            beside.Sent, beside.Facing, own.TooMany)
                        : own)
                    : generals.Move != BackMove.Refine
                        ? own with { Why = "they go with their general: " + generals.Why }
                        : own)
                : own;

        /// <summary>
        /// A kept man's pace to his place, or none when the place lies behind him along his facing.
        /// </summary>
        public static float? PaceOf(float generalsPace, Spot front, BehindHim place)
        {
            // The way still left from the front to where the man is sent.
            var remaining = CavalryWingPlan.Minus(place.Sent, front);
            // Up to 1 m behind along the facing still counts as ahead, so a man standing on his
            // spot is not dropped.
            var opposed = CavalryWingPlan.Dot(remaining, CavalryWingPlan.Unit(place.Facing)) < -1f;
            return opposed ? (float?)null : CavalryWingPlan.PaceAtItsPlace(generalsPace, front, place.Hold, place.Facing);
        }

        /// <summary>
        /// This rebuilds a point from its coordinates along the forward and right directions that
        /// the dot products above produced.
        /// </summary>
        private static Spot Along(Spot forward, Spot right, float ahead, float across) =>
            new(forward.X * ahead + right.X * across, forward.Y * ahead + right.Y * across);

        /// <summary>
        /// A heading must be finite and at least 0.01 long, or it cannot be turned into a
        /// direction.
        /// </summary>
        private static bool Readable(Spot way) =>
            CavalryWingPlan.Finite(way) && CavalryWingPlan.Dot(way, way) >= 0.0001f;

        /// <summary>
        /// NaN, infinite or negative sizes count as zero, so a bad width neither poisons the sums
        /// nor shrinks the row.
        /// </summary>
        private static float Size(float metres) => float.IsNaN(metres) || float.IsInfinity(metres) ? 0 : Math.Max(0, metres);
    }
}
