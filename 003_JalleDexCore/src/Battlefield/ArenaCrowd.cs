using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The calls the arena crowd is dressed by, and the shape of their roll.
    /// </summary>
    public static class ArenaCrowd
    {
        /// <summary>
        /// The cap on spectators.
        /// </summary>
        public const int MostSpectators = 500;

        public static string CharacterId(string role, string culture) => role + "_" + culture;

        /// <summary>
        /// The culture an ARENA's crowd is dressed as, read off its scene id: the part
        /// between <c>arena_</c> and the last underscore.  Null off an arena, so a
        /// progression fight keeps its own troops.
        /// </summary>
        public static string CultureOfArena(string sceneId,
            string kind = null, string crowdCulture = null)
        {
            // Any other kind gives null; a null kind falls through to the scene-id check.
            if (kind != null && kind != "arena") return null;
            // A japanese arena crowd is returned before the scene id is read.
            if (kind == "arena" && crowdCulture == "japanese") return "japanese";
            if (!DuelGround.IsArena(sceneId, null)) return null;
            string rest = sceneId.Substring("arena_".Length);
            // Everything up to the last underscore is the culture; e.g. arena_x_y_1 gives x_y, and
            // arena_abc has no cut and gives null.
            int cut = rest.LastIndexOf('_');
            return cut > 0 ? rest.Substring(0, cut) : null;
        }

        public static IReadOnlyList<(string Role, float Weight)> Roles { get; } =
            new[]
            {
                ("townswoman", .2f), ("townsman", .2f),
                ("armorer", .1f), ("merchant", .1f), ("musician", .1f), ("weaponsmith", .1f),
                ("ransom_broker", .1f), ("barber", .05f), ("female_dancer", .05f),
            };

        /// <summary>
        /// Weights are summed rather than assumed to total 1, so roles can be reweighted without
        /// rescaling. E.g. roll 0.45 passes both 0.2 weights, about 0.05 remains, and armorer is
        /// picked.
        /// </summary>
        public static string RoleFor(float roll)
        {
            float sum = 0;
            foreach (var r in Roles) sum += r.Weight;
            // The roll is clamped below 1 so it always falls inside the weighted range.
            float pick = Math.Max(0f, Math.Min(roll, 0.999999f)) * sum;
            foreach (var r in Roles)
                if (pick < r.Weight) return r.Role;
                else pick -= r.Weight;
            // Covers float rounding that leaves pick past the last weight.
            return Roles[Roles.Count - 1].Role;
        }

        /// <summary>
        /// The sampled <paramref name="density"/> is blended toward its excess over 0.5 by
        /// distance and by height, and the two are mixed by their factors 40/60.
        /// </summary>
        public static float Chance(
            float density, float distanceSquared, float nearest, float furthest,
            float height, float lowest, float highest)
        {
            // Only density above 0.5 survives at the far, high edge; e.g. density 0.8 gives 0.3 at
            // the furthest, highest point and 0.8 at the nearest, lowest.
            float keep = Math.Max(density - 0.5f, 0f);
            // nearest and furthest bound distanceSquared directly, so they are in squared units.
            float byDistance = 1f - Fraction(distanceSquared, nearest, furthest);
            // The height fraction is squared, so falloff starts slowly; halfway up still keeps
            // 0.75 of the blend.
            float byHeight = 1f - (float)Math.Pow(Fraction(height, lowest, highest), 2);
            return
                (keep + byDistance * (density - keep)) * DensityFloor
                + (keep + byHeight * (density - keep)) * DensitySpread;
        }

        private static float Fraction(float value, float from, float to)
        {
            // An empty or inverted range counts as 0, which keeps full density.
            if (!(to > from)) return 0f;
            return Math.Max(0f, Math.Min(1f, (value - from) / (to - from)));
        }

        // The weights of the distance and height terms in Chance.
        public const float DensityFloor = .4f;
        public const float DensitySpread = .6f;
    }
}
