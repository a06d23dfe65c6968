namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

/// <summary>Which lance a jousting rider carries, and which painted tournament lance matches a
/// rider's house colours.</summary>
public static class JoustEquipment
{
    /// <summary>The native lance a rider carries when no prepared lance is laid.</summary>
    public const string NativeLanceId = "vlandia_lance_1_t3";

    public const string VlandianModuleId = "VlandianKnightsLancesRedux";
    public const string VlandianTournamentLanceId = "tournament_lance_1";

    public const string WarSailsModuleId = "NavalDLC";

    /// <summary>Riders below this prowess use the plain tournament lance.</summary>
    public const int PlainBelowProwess = 10;

    public static bool IsVlandian(RequestHero hero)
        => hero is not null && string.Equals(hero.CombatCulture, "vlandia", StringComparison.OrdinalIgnoreCase);

    public static bool PackLoaded(IEnumerable<string> modules)
    {
        // A null module list counts as none installed, and names match without regard to case.
        var installed = new HashSet<string>(modules ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Both modules must be present. Either one alone does not count as the pack being loaded.
        return installed.Contains(VlandianModuleId) && installed.Contains(WarSailsModuleId);
    }

    /// <summary>The module a prepared joust must declare in its manifests, or <c>null</c> to build as
    /// before. A prepared joust needs the pack installed and at least one hero.</summary>
    public static string ModuleFor(IEnumerable<RequestHero> heroes, bool prepared, IEnumerable<string> loaded)
        => prepared && PackLoaded(loaded) && heroes.Any() ? VlandianModuleId : null;

    /// <summary>
    /// Null terms give false, because null never equals the module id.
    /// </summary>
    public static bool Offered(RequestJoust terms) => terms?.LanceModule == VlandianModuleId;

    /// <summary>True when this rider uses the plain lance: below the prowess threshold, without a
    /// realm, or of a lowborn house.</summary>
    public static bool RidesPlain(Duellist rider)
    {
        if (rider is null) throw new ArgumentNullException(nameof(rider));
        var champion = IntroDuel.ChampionOf(rider, player: false);
        // A missing prowess counts as 0, so that rider rides plain.
        return rider.Hero.Prowess.GetValueOrDefault() < PlainBelowProwess || champion.Realm is null
            || champion.Banner?.Source == RealmBannerSource.Ck3Lowborn;
    }

    /// <summary>The tournament lance for one rider. <paramref name="background"/>/<paramref name="emblem"/> are ARGB.</summary>
    public static string TournamentLanceFor(Duellist rider, uint background, uint emblem)
        => RidesPlain(rider) ? VlandianTournamentLanceId : Painted(background, emblem, rider.Hero.Id);

    /// <summary>Six painted tournament lances. They differ in the pennon's field and field-ends;
    /// the two colours uniquely name all six.</summary>
    public static IReadOnlyList<(string Id, LanceColour Field, LanceColour FieldEnd)> PaintedLances { get; } =
        new (string, LanceColour, LanceColour)[]
        {
            ("tournament_lance_2", LanceColour.Blue, LanceColour.White),
            ("tournament_lance_3", LanceColour.Blue, LanceColour.Yellow),
            ("tournament_lance_4", LanceColour.Black, LanceColour.White),
            ("tournament_lance_5", LanceColour.Black, LanceColour.Red),
            ("tournament_lance_6", LanceColour.Red, LanceColour.Yellow),
            ("tournament_lance_7", LanceColour.Red, LanceColour.White),
        };

    /// <param name="background">ARGB, the bout's house field.</param>
    /// <param name="emblem">ARGB, the bout's banner device.</param>
    public static string Painted(uint background, uint emblem, string seed)
    {
        // Only the red, green and blue bytes are read, so the alpha byte never changes the colour.
        var colours = new[] { ColourOf(background), ColourOf(emblem) };
        // Each lance scores 0 to 2, one point for each of its two colours found among the bout's
        // two colours. For example, a Red background and a White emblem give tournament_lance_7 a
        // score of 2, and no other lance scores 2.
        var best = PaintedLances.Max(lance => (colours.Contains(lance.Field) ? 1 : 0)
            + (colours.Contains(lance.FieldEnd) ? 1 : 0));
        // This is never empty, because the lance that set the best score is always included. When
        // nothing matches, all six tie at 0.
        var nearest = PaintedLances.Where(lance => (colours.Contains(lance.Field) ? 1 : 0)
            + (colours.Contains(lance.FieldEnd) ? 1 : 0) == best).ToArray();
        // Ties are broken by a stable hash of the seed, so one hero always gets the same lance. A
        // null seed is hashed as an empty string.
        return nearest[Stable(seed ?? string.Empty) % nearest.Length].Id;
    }

    public enum LanceColour { Other, Red, Yellow, Blue, White, Black }

    public static LanceColour ColourOf(uint argb)
    {
        var red = (argb >> 16) & 0xFF;
        var green = (argb >> 8) & 0xFF;
        var blue = argb & 0xFF;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var value = max / 255f;
        var saturation = max == 0 ? 0 : (max - min) / (float)max;

        // Dark colours become Black whatever their hue.
        if (value < 0.25f) return LanceColour.Black;
        // Greys stop here. This also covers max == min, so the hue division below never divides by
        // zero.
        if (saturation < 0.2f) return value >= 0.55f ? LanceColour.White : LanceColour.Black;

        // Worked example: 0xFFC81E1E has red 200, green 30 and blue 30. Value is 0.78, saturation
        // is 0.85, hue is 0, so the result is Red.
        float hue;
        if (max == red) hue = 60 * (((float)green - blue) / (max - min));
        else if (max == green) hue = 60 * (2 + (((float)blue - red) / (max - min)));
        else hue = 60 * (4 + (((float)red - green) / (max - min)));
        // When red is the largest and blue is above green, the hue comes out negative. Wrapping it
        // keeps it in 0–360, so magentas land at 330 or above.
        if (hue < 0) hue += 360;

        // Greens (70–170) and purples (260–330) have no lance colour and come back as Other.
        return hue < 20 || hue >= 330 ? LanceColour.Red
            : hue < 70 ? LanceColour.Yellow
            : hue >= 170 && hue < 260 ? LanceColour.Blue
            : LanceColour.Other;
    }

    /// <summary>Stable (FNV-1a per char): <see cref="string.GetHashCode()"/> is randomised per process,
    /// so it cannot pick the same lance for the same seed every time.</summary>
    private static uint Stable(string text)
    {
        uint hash = 2166136261;
        foreach (var character in text) { hash ^= character; hash *= 16777619; }
        return hash;
    }
}
