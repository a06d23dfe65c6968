using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How the men of a stronghold's garrison split into the game's troops in battle - the choice only:
/// which game troop, how many of each, and at most how many of each.
/// </summary>
public static class GarrisonMuster
{
    /// <summary>The share the archers take - one man in this many.</summary>
    public const int ArcherDenominator = 3;

    /// <summary>The game's troop for the stronghold's archers.</summary>
    public const string ArcherTypeKey = "bowmen";

    /// <summary>The game's troop for the stronghold's pikemen.</summary>
    public const string PikemenTypeKey = "pikemen_unit";

    /// <summary>The melee troop a stronghold of <paramref name="fortLevel"/> fields - pikemen from <see cref="PikemenFromFortLevel"/>, armoured foot from <see cref="HeavyInfantryFromFortLevel"/>.</summary>
    /// <param name="fortLevel">The stronghold's level.</param>
    /// <returns>The melee game troop's key, or null where the stronghold has none.</returns>
    public static string MeleeTypeKeyFor(int fortLevel) => fortLevel < HeavyInfantryFromFortLevel
        ? fortLevel < PikemenFromFortLevel ? null : PikemenTypeKey
        : HeavyInfantryTypeKey;

    /// <summary>The game's heaviest infantrymen.</summary>
    public const string HeavyInfantryTypeKey = "armored_footmen";

    /// <summary>The fort level from which the garrison's melee men are pikemen.</summary>
    public const int PikemenFromFortLevel = 11;

    /// <summary>The fort level from which the garrison's melee men are armoured foot.</summary>
    public const int HeavyInfantryFromFortLevel = 16;

    /// <summary>
    /// The fort's men split into the parts they come into the gates as: the melee men in the type
    /// <see cref="MeleeTypeKeyFor"/> selects, and a bow rank of one man in
    /// <see cref="ArcherDenominator"/> whenever that makes at least one; the ceiling is shared out
    /// in the same proportion.
    /// </summary>
    /// <param name="men">The men the fort has mustered.</param>
    /// <param name="maxMen">The fort's own ceiling, handed over for the battle's reinforcements.</param>
    /// <param name="fortLevel">The stronghold's level.</param>
    /// <returns>The parts, melee first, each a game troop type key and its men.</returns>
    public static IReadOnlyList<Part> For(int fortLevel, int men, int maxMen)
    {
        // Zero men is allowed and yields a single melee part with no men.
        if (men < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(men), men, "a garrison cannot hold fewer than nobody");
        }

        // Integer division, so 10 men give 3 archers and 7 melee, while 1 or 2 men give no archers
        // at all.
        int archers = men / ArcherDenominator;
        int swords = men - archers;
        // Below fort level 11 this is null, and the part comes in as the battle's own levy
        // (IsLevy).
        string melee = MeleeTypeKeyFor(fortLevel);

        if (archers == 0)
        {
            return new[] { new Part(melee, swords, Math.Max(maxMen, 0)) };
        }

        // Archers are non-zero here, so men is too and the division is defined. The product is
        // taken in long so a large ceiling cannot overflow. The archers' share rounds down: a
        // ceiling of 20 over 3 archers of 10 men gives 6.
        int archersMax = (int)((long)Math.Max(maxMen, 0) * archers / men);
        // The melee part takes the remainder, so the two ceilings always add up to the clamped
        // ceiling (14 + 6 = 20).
        int swordsMax = Math.Max(maxMen, 0) - archersMax;
        return new[]
        {
            new Part(melee, swords, swordsMax),
            new Part(ArcherTypeKey, archers, archersMax),
        };
    }

    /// <summary>
    /// One part of the garrison - the game's troop type it comes in as, its men, and at most how many of it.
    /// </summary>
    public sealed record Part(string TypeKey, int Men, int MaxMen)
    {
        /// <summary>Whether this part has no troop type of its own - the battle's own levy.</summary>
        public bool IsLevy => TypeKey is null;
    }
}
