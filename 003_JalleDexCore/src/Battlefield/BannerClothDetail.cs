using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How finely a banner's cloth is drawn where it stands.
/// </summary>
public static class BannerClothDetail
{
    /// <summary>The choice taken when none is given.</summary>
    public const BannerClothDetailChoice Default = BannerClothDetailChoice.Extra;

    /// <summary>
    /// These spellings are what gets stored. Renaming one makes old stored values read back as Off.
    /// </summary>
    public const string OffId = "off";
    public const string NormalId = "normal";
    public const string ExtraId = "extra";

    /// <summary>Past this distance, the stock cloth and its blend.</summary>
    public const float NormalReachMetres = 50f;

    /// <summary>Past this distance, the stock cloth and its blend.</summary>
    public const float ExtraReachMetres = 110f;

    /// <summary>
    /// How far the wind turns the cloth out at the Extra choice.
    /// </summary>
    public const float ExtraGustStrength = 2.0f;

    /// <summary>
    /// The last level, counted out from the camera, at which the engine still draws the cloth.
    /// </summary>
    public const int LastClothLevel = 3;

    /// <summary>
    /// The highest level the sizing camera asks for.
    /// </summary>
    public const int TopLevel = 7;

    /// <summary>The bias the intro use takes while it plays, whatever the user's category.</summary>
    public const int IntroLodBias = -4;

    /// <summary>The stable identifier a choice is stored under; never displayed.</summary>
    public static string IdOf(BannerClothDetailChoice choice) => choice switch
    {
        BannerClothDetailChoice.Off => OffId,
        BannerClothDetailChoice.Normal => NormalId,
        BannerClothDetailChoice.Extra => ExtraId,
        _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, "no such cloth detail"),
    };

    /// <summary>Reads back <see cref="IdOf"/>'s spelling, compared ordinally.</summary>
    public static bool TryParse(string id, out BannerClothDetailChoice choice)
    {
        // A null or unmatched id matches no candidate, so it returns false with Off.
        foreach (BannerClothDetailChoice candidate in Enum.GetValues(typeof(BannerClothDetailChoice)))
        {
            if (string.Equals(id, IdOf(candidate), StringComparison.Ordinal))
            {
                choice = candidate;
                return true;
            }
        }
        choice = BannerClothDetailChoice.Off;
        return false;
    }

    /// <summary>
    /// Reads a stored value.
    /// </summary>
    /// <remarks>
    /// A value it does not recognise reads as OFF rather than <see cref="Default"/>.
    /// </remarks>
    public static BannerClothDetailChoice FromRequest(string id)
        => TryParse(id, out var choice) ? choice : BannerClothDetailChoice.Off;

    /// <summary>
    /// The engine's cloth level bias for a user category at an environment detail.
    /// </summary>
    public static int LodBias(BannerClothDetailChoice choice, int environmentDetail)
    {
        var wanted = WantedReach(choice);
        // Off wants no reach, so its bias is 0.
        if (wanted <= 0f)
        {
            return 0;
        }
        var levels = LevelReaches(environmentDetail);
        var shift = LevelShift(environmentDetail);
        // floor is 6 − shift. Seat can reach floor, so the bias never drops below −3, and
        // levels[seat] never indexes past 6.
        var floor = 3 - shift - (-3);
        var seat = 0;
        // A level within half a metre short of the wanted reach counts as reaching it. At detail 4
        // the reaches are 15, 22.5, 30, 50, 70, 130, 210. Normal (50) stops at seat 3 and gives
        // bias 0; Extra (110) stops at seat 5 and gives −2.
        while (seat < floor && levels[seat] + 0.5f < wanted)
        {
            seat++;
        }
        // The bias is never positive. At detail 1 the reaches are 4.95 up to 69.3, so both Normal
        // and Extra hit the floor and give −3.
        return Math.Min(0, 3 - shift - seat);
    }

    /// <summary>
    /// Like <see cref="LodBias(BannerClothDetailChoice, int)"/>, but takes the intro's own figure
    /// while the intro plays.
    /// </summary>
    public static int LodBias(BannerClothDetailChoice choice, int environmentDetail, bool introPlaying)
        => introPlaying ? IntroLodBias : LodBias(choice, environmentDetail);

    /// <summary>
    /// How far out the cloth is drawn at a detail level and bias, or infinite when every level
    /// draws it.
    /// </summary>
    public static float Reach(int environmentDetail, int lodBias)
    {
        // Even the top level falls among the cloth levels, so the cloth reaches everywhere.
        if (TopLevel + lodBias <= LastClothLevel)
        {
            return float.PositiveInfinity;
        }
        // With the bias at or above −3, degrade is at most 6 and stays inside the seven reaches.
        // For example, detail 4 with bias −2 gives 5, which is 130 m, at least the 110 m Extra
        // wants.
        var degrade = LastClothLevel - LevelShift(environmentDetail) - lodBias;
        return degrade < 0 ? 0f : LevelReaches(environmentDetail)[degrade];
    }

    /// <summary>One level coarser below detail 1.</summary>
    private static int LevelShift(int environmentDetail) => environmentDetail <= 0 ? 1 : 0;

    /// <summary>
    /// The distances at which the levels begin, for the environment detail clamped to 1–4.
    /// </summary>
    private static float[] LevelReaches(int environmentDetail)
    {
        // Details 1–4 map to rows 0–3. Anything below 1 uses row 0, and LevelShift coarsens it by
        // a further level.
        var detail = Math.Max(0, Math.Min(3, environmentDetail - 1));
        var first = 4.95f + 3.35f * detail;
        var small = 2.475f + 1.675f * detail;
        var large = 6.6f + 4.4666667f * detail;
        var reaches = new float[7];
        reaches[0] = first;
        reaches[1] = reaches[0] + small;
        reaches[2] = reaches[1] + small;
        reaches[3] = reaches[2] + large;
        reaches[4] = reaches[3] + large;
        reaches[5] = reaches[4] + 19.8f + 13.4f * detail;
        reaches[6] = reaches[5] + 26.4f + 17.866667f * detail;
        return reaches;
    }

    /// <summary>
    /// How hard the wind turns the cloth out for a choice.
    /// </summary>
    public static float GustStrength(BannerClothDetailChoice choice)
        // Only Extra turns the cloth out.
        => choice == BannerClothDetailChoice.Extra ? ExtraGustStrength : 0f;

    /// <summary>
    /// Whether the cloth ends between two levels at a bias: drawn at the inside one, not at the
    /// outside one.
    /// </summary>
    public static bool EngineAgrees(int lodBias, float levelInside, float levelOutside)
        => levelInside + lodBias <= LastClothLevel && levelOutside + lodBias > LastClothLevel;

    /// <summary>The reach in metres a category asks for; none for Off.</summary>
    private static float WantedReach(BannerClothDetailChoice choice) => choice switch
    {
        BannerClothDetailChoice.Normal => NormalReachMetres,
        BannerClothDetailChoice.Extra => ExtraReachMetres,
        _ => 0f,
    };
}
