using System;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Pure arena-standard logic.
    /// </summary>
    public static class ArenaFlags
    {
        /// <summary>The shortest standard that still reads as one from the crowd.</summary>
        public const float ShortestStandard = 0.5f;
        /// <summary>The tallest one.</summary>
        public const float TallestStandard = 15f;

        /// <summary>
        /// Whether a ClothMetaMesh names a flag standard's generator at all.  Everything else
        /// that can hang from a pole stays a banner item.
        /// </summary>
        public static bool IsFlag(string clothMetaMesh) =>
            clothMetaMesh != null && clothMetaMesh.StartsWith("flag_", StringComparison.Ordinal)
            && clothMetaMesh.Length > "flag_".Length;

        /// <summary>
        /// The standard each arena carries, as its ITEM, resolved by the arena's culture
        /// through BannerPlan.  A Japanese arena flies the khuzait standard.
        /// </summary>
        public static string StandardItem(string sceneId, string kind = null, string crowdCulture = null) =>
            BannerPlan.ItemId(kind == "arena" && crowdCulture == "japanese"
                ? "khuzait" : ArenaCrowd.CultureOfArena(sceneId, kind, crowdCulture), 3);

        /// <summary>
        /// A standard's whole placement, from the prefab's own cloth bounds in the instance's
        /// local space: the pole position, the height offset, the yaw and a description.
        /// Null when the cloth's span is outside the allowed range.
        /// </summary>
        /// <param name="ringCentre">The arena's centre, which the standard is turned to face;
        /// <c>null</c> leaves it unturned.</param>
        public static (float X, float Y, float Z, float Yaw, string Description)? Stand(
            (float X, float Y, float Z) standardMin, (float X, float Y, float Z) standardMax,
            (float X, float Y) pole, float poleTop,
            (float X, float Y)? ringCentre)
        {
            float span = standardMax.Z - standardMin.Z;
            // The negated test also rejects a NaN span; spans from 0.5 to 15 inclusive pass.
            if (!(span >= ShortestStandard) || span > TallestStandard)
                return null;

            // A square footprint, with equal X and Y extents, takes the along-X branch.
            bool alongX = standardMax.X - standardMin.X >= standardMax.Y - standardMin.Y;
            float yaw = 0f;
            string outStretch = "unturned, the ring's middle not found";
            if (ringCentre is { } centre)
            {
                float dx = centre.X - pole.X, dy = centre.Y - pole.Y;
                float distance = (float)Math.Sqrt(dx * dx + dy * dy);
                // A ring centre within 0.01 of the pole gives no usable direction, so the standard
                // stays unturned.
                if (distance > 0.01f)
                {
                    dx /= distance; dy /= distance;
                    // Which axis the cloth HANGS along is a property of its mesh, not of the
                    // feast hall; which way along that axis it stretches is ours to read.
                    yaw = alongX
                        ? (float)Math.Atan2(-dx, dy)
                        : (float)Math.Atan2(dy, dx);
                    // The description shows yaw in degrees; the returned Yaw stays in radians.
                    outStretch = string.Format(
                        "its cloth along its {0}, turned {1:0}° to face the ring",
                        alongX ? "X" : "Y", yaw * 180 / Math.PI);
                }
            }

            // The Z offset lowers the prefab so its cloth top meets the pole top; e.g. poleTop 6
            // with standardMax.Z 1.5 gives 4.5.
            return (pole.X, pole.Y, poleTop - standardMax.Z, yaw,
                string.Format("a {0:0.0} m standard on the pole, its top at {1:0.0} m, {2}", span, poleTop, outStretch));
        }
    }
}
