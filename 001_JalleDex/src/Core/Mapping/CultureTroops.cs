using System.Linq;
using JalleDex.Core.Ck3;
using System.Collections.Generic;
// ReSharper disable PropertyCanBeMadeInitOnly.Global

namespace JalleDex.Core.Mapping;

/// <summary>
///     The troops of one culture: its levies, a fallback troop, the troop for each base unit
///     type, and the hero ladder.
///
///     HeroLadder, descending by MinProwess: the first tier the champion reaches gets the pick.
/// </summary>
public sealed class CultureTroops
{
    public CultureTroops(string levies, string fallback, IReadOnlyDictionary<Ck3UnitBaseType, string> byBaseType, IReadOnlyList<HeroTier> heroLadder)
    {
        Levies     = levies;
        Fallback   = fallback;
        ByBaseType = byBaseType;
        // The ladder is sorted once here so the first tier reached is the highest. Tiers with
        // equal MinProwess keep their input order because the sort is stable.
        HeroLadder = heroLadder.OrderByDescending(t => t.MinProwess).ToList();
    }

    public string Levies { get; }
    public string Fallback { get; }
    public IReadOnlyDictionary<Ck3UnitBaseType, string> ByBaseType { get; }
    public IReadOnlyList<HeroTier> HeroLadder { get; }
}
