using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The constants of `map_data/8th_map_seasons_old.txt`, the file
    /// `map_colors.txt` picks and the one CK3's debug date reads: the winter levels
    /// per level, the date the season starts and peaks, how much of it a biome adds
    /// inland, and the one texel's masks. One record is a different map.
    /// </summary>
    public sealed record MapSnowLook
    {
        /// <summary>`WinterDatesettings`: the day of year snow starts creeping up a on northern slope.</summary>
        public double SnowStartDay { get; init; } = 273;

        /// <summary>`SnowDateSettings`: the day of year the season's definitely on.</summary>
        public double SnowPeakDay { get; init; } = 365;

        /// <summary>The level CK3's caps name, `none` to `very_hard`, and what each adds to the date's season.</summary>
        public IReadOnlyList<double> WinterLevels { get; init; } = new[] { 0.0, 0.3, 0.6, 1.0 };

        /// <summary>
        /// Cover multiplies the scaled season by 1 + Extent and caps it at 1, so with 0.43 a season
        /// of 0.7 already reaches 1.
        /// </summary>
        public double Extent { get; init; } = 0.43;

        /// <summary>`DebugWinterValue`: what CK3 adds while its developer snow view is open.</summary>
        public double DebugWinterValue { get; init; } = 0.0;

        /// <summary>How far round the globe one noise hemisphere reaches over a texel.</summary>
        public double SnowHemispherePosition { get; init; } = 0.861;

        /// <summary>How lumpy the hemisphere's edge is.</summary>
        public double SnowHemisphereContrast { get; init; } = 0.4;

        /// <summary>How much noise it takes to melt a little snow.</summary>
        public double SnowAreaPosition { get; init; } = 0.3;

        /// <summary>How harshly it switches.</summary>
        public double SnowAreaContrast { get; init; } = 0.9;

        /// <summary>`Levels`'s position in the frost hemisphere's scan: later in winter than the snow one.</summary>
        public double FrostHemispherePosition { get; init; } = 0.861;

        /// <summary>
        /// This is the width of the frost hemisphere ramp around FrostHemispherePosition. 0.861 ±
        /// 0.4 runs from 0.461 to 1.261, twice as wide as the snow ramp. It must not be 0, since
        /// the ramp divides by it.
        /// </summary>
        public double FrostHemisphereContrast { get; init; } = 0.80;

        /// <summary>
        /// Centre of the frost area scan. Frost passes no harshness, so the centre stays put
        /// whatever the game winter.
        /// </summary>
        public double FrostAreaPosition { get; init; } = 0.2;

        /// <summary>
        /// Width of that scan: 0.2 ± 0.25 ramps from -0.05 to 0.45, so an overlay value of 0.45 or
        /// more gives full frost.
        /// </summary>
        public double FrostAreaContrast { get; init; } = 0.5;

        /// <summary>
        /// What frost's mask is multiplied by over the snow one, the one value a
        /// `.txt` differs by: the default is frost a whole winter late, `0.5` the
        /// older one's half, and `map_colors.txt` names what a map's is after.
        /// </summary>
        public double FrostMultiplier { get; init; } = 0.65;

        /// <summary>`GameSnowMask.y`: how far a game winter reaches the noise's level.</summary>
        public double GameMaskImpact { get; init; } = 1.0;

        /// <summary>`GameSnowMask.xz`: a winter's amount this small does nothing.</summary>
        public double GameMaskMin { get; init; } = 0.0;

        /// <summary>
        /// Upper edge of the game-winter smoothstep: a gameSnow of 0.14 gives 0.5, and 0.28 or more
        /// gives the full GameMaskImpact. It must differ from GameMaskMin.
        /// </summary>
        public double GameMaskMax { get; init; } = 0.28;

        /// <summary>`NamingheightmapAdd.x`: how much the provinces' height raises the season.</summary>
        public double HeightWeight { get; init; } = 0.23;

        /// <summary>`NamingheightmapAdd.yzw`: how sharply it is counted.</summary>
        public double HeightContrast { get; init; } = 14.0;

        /// <summary>`TerrainHeightBlend.x = 3 / namingheight.ckm`: snow a uniformly high map gains.</summary>
        public double TerrainHeightAdd { get; init; } = 3.0;

        /// <summary>`SnowLook.x`: a height's fraction at which a province counts as fully snowy, below it less.</summary>
        public double TerrainHeightMin { get; init; } = 15;

        /// <summary>`SnowLook.y`.</summary>
        public double TerrainHeightMax { get; init; } = 80;

        /// <summary>How close to snow a texel's noise must be before it shows.</summary>
        public double DetailBlendRange { get; init; } = 0.25;
    }
}
