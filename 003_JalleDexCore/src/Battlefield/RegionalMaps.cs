namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An add-on's maps standing in for the stock ones in the battles the
/// game fights within that add-on's own regions.
///
/// Whether the battle is in the region is the caller's to measure. Of the
/// add-on's maps, only those for the battle's terrain (and, where a map
/// needs something, for a party that has it) are in the running; of the
/// battles that have such maps, only a share go to one of them, and the
/// rest are fought on a stock map. The draw is asked of the battle's id,
/// so the same battle always gets the same answer.
/// </summary>
public static class RegionalMaps
{
    /// <summary>
    /// The default share of battles in a heritage's regions that is fought on
    /// one of its maps. At 100 every battle with a suitable map uses one; at 0
    /// every battle is fought on a stock map.
    /// </summary>
    public const int AddOnShare = 70;

    /// <summary>The lowest share of battles a user can choose to have fought on an add-on's maps in its regions.</summary>
    public const int LeastShare = 0;

    /// <summary>The largest share of battles a user can choose to have fought on an add-on's maps in its regions.</summary>
    public const int MostShare = 100;

    /// <summary>Clamps a share to the range the slider offers.</summary>
    public static int Clamp(int share) => Math.Min(MostShare, Math.Max(0, share));

    /// <summary>
    /// Chooses the map for this battle.
    /// </summary>
    /// <param name="addOn">What the heritage is called in the offers, in words.</param>
    /// <param name="region">What the heritage's regions are called in the offers, in words.</param>
    /// <param name="inRegion">The battle is fought in the heritage's regions.</param>
    /// <param name="terrain">The terrain of the province the battle is fought over, from the campaign's map; empty where unknown.</param>
    /// <param name="features">
    /// What the party has with it. A map that needs something is in the
    /// running only where the party has it; a map that needs nothing is
    /// in the running for any party.
    /// </param>
    /// <param name="maps">An add-on's catalogue (every map it adds, siege or not).</param>
    /// <param name="battleId">
    /// What the battle is, from the contract; stable, so the choice is
    /// asked of the battle and not of a run.
    /// </param>
    /// <param name="share">The chance the battle is fought on an add-on's map, as a percentage.</param>
    /// <param name="deal">
    /// Picks one of the ids of the maps that suit the battle. Null, or where
    /// it picks none of them, the map is drawn from the battle's id.
    /// </param>
    public static RegionalChoice Choose(string addOn, string region, bool inRegion, string? terrain,
        IReadOnlyCollection<string> features, IReadOnlyList<RegionalMap> maps, string battleId, int share = AddOnShare,
        Func<IReadOnlyList<string>, string?>? deal = null)
    {
        // Clamping first keeps the draw and the stock share in the text within 0 to 100. Below 0
        // acts as 0, and above 100 acts as 100.
        share = Clamp(share);
        // Null features count as none. Needs are matched regardless of case, so "Horses" meets a
        // map that needs "horses".
        var has = new HashSet<string>(features ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (!inRegion)
            return new RegionalChoice(null, $"The battle is not in {region}, so {addOn}'s maps are not used.");
        // A blank terrain could never match a map's terrain list, so it is turned away here with
        // its own reason.
        if (string.IsNullOrWhiteSpace(terrain))
            return new RegionalChoice(null,
                $"The battle is in {region}, but CK3's terrain for the province is not known, so {addOn}'s maps are not used.");
        // Castles never serve field battles. Ordering by id makes the index drawn below pick the
        // same map whatever order the catalogue is in.
        var suits = (maps ?? Array.Empty<RegionalMap>())
            .Where(m => !m.Siege && m.Terrains.Contains(terrain!, StringComparer.OrdinalIgnoreCase)
                && (m.Needs == null || has.Contains(m.Needs)))
            .OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        if (suits.Count == 0)
            return new RegionalChoice(null,
                $"The battle is in {region} on {terrain}"
                + $", and none of {addOn}'s maps is for {terrain}, so the ground is a stock map.");
        // The "pool" draw lands in 0 to 99. At share 70, buckets 0 to 69 go to the add-on and 70
        // to 99 to a stock map. Share 0 always draws stock, and share 100 never does.
        if (Bucket(battleId, "pool", MostShare) >= share)
            return new RegionalChoice(null,
                $"The battle is in {region} on {terrain}"
                + $"; {suits.Count} of {addOn}'s maps suit it, and this battle drew the stock share ({MostShare - share}%).");
        // The dealer sees the suitable ids in ordinal order. An id it returns that is not among
        // them, or a null, leaves pick null.
        var dealt = deal?.Invoke(suits.Select(map => map.Id).ToList());
        var pick = suits.FirstOrDefault(map => string.Equals(map.Id, dealt, StringComparison.Ordinal));
        // The "map" salt gives a draw independent of the pool draw for the same battle. With 3
        // suitable maps, the bucket is 0, 1 or 2.
        var map = pick ?? suits[Bucket(battleId, "map", suits.Count)];
        // Features are sorted so the same party always reads the same way in the text.
        var what = has.Count == 0
            ? terrain!
            : terrain + ", " + string.Join(", ", has.OrderBy(f => f, StringComparer.Ordinal));
        return new RegionalChoice(map.Id,
            $"The battle is in {region} on {what}: {addOn}'s {map.Id}"
            + (map.Needs == null ? string.Empty : $" (for the {map.Needs})")
            + $", one of {suits.Count} that suit it"
            + $" ({share}% of battles there are fought on its maps)"
            + (pick == null ? "." : ", dealt in turn."),
            map);
    }

    /// <summary>
    /// Chooses the castle for this siege.
    ///
    /// A siege is asked of neither terrain nor needs: any of the add-on's
    /// castles is in the running, and a share of sieges goes to one of them.
    /// </summary>
    /// <param name="addOn">What the heritage is called in the offers, in words.</param>
    /// <param name="region">What the heritage's regions are called in the offers, in words.</param>
    /// <param name="inRegion">The siege is in the heritage's regions.</param>
    /// <param name="maps">An add-on's catalogue (every map it adds, battle or not).</param>
    /// <param name="battleId">
    /// What the battle the siege belongs to is, from the contract; the castle
    /// is asked of the battle, never of a roll of the dice.
    /// </param>
    /// <param name="share">The chance the siege is fought at an add-on's castle, as a percentage.</param>
    public static RegionalChoice ChooseSiege(string addOn, string region, bool inRegion,
        IReadOnlyList<RegionalMap> maps, string battleId, int share = AddOnShare)
    {
        share = Clamp(share);
        if (!inRegion)
            return new RegionalChoice(null, $"The siege is not in {region}, so {addOn}'s castles are not used.");
        var castles = (maps ?? Array.Empty<RegionalMap>())
            .Where(m => m.Siege)
            .OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        if (castles.Count == 0)
            return new RegionalChoice(null,
                $"The siege is in {region}, but none of {addOn}'s installed maps is a castle,"
                + " so the castle is a stock one.");
        // This is the same "pool" draw as field battles. A battle id therefore falls in the stock
        // share for a siege exactly when it would for a field battle at the same share.
        if (Bucket(battleId, "pool", MostShare) >= share)
            return new RegionalChoice(null,
                $"The siege is in {region}; {addOn} has {castles.Count} castle(s),"
                + $" and this siege drew the stock share ({MostShare - share}%).");
        // Castles are ordered by id, so the same battle always gets the same castle while the
        // catalogue is unchanged.
        var map = castles[Bucket(battleId, "map", castles.Count)];
        return new RegionalChoice(map.Id,
            $"The siege is in {region}: {addOn}'s {map.Id}, one of {castles.Count} castle(s)"
            + $" ({share}% of sieges there are fought at its castles).",
            map);
    }

    /// <summary>
    /// This is 32-bit FNV-1a over "salt:battleId", taken modulo count. count must be above zero, or
    /// the remainder throws. Every caller passes 100 or a list count already checked non-zero. A
    /// null id hashes as an empty one.
    /// </summary>
    static int Bucket(string battleId, string salt, int count)
    {
        uint hash = 2166136261;
        string value = salt + ":" + (battleId ?? string.Empty);
        // Each UTF-16 char is mixed in whole, not byte by byte. The multiply must wrap modulo
        // 2^32, hence unchecked.
        foreach (char c in value) unchecked { hash = (hash ^ c) * 16777619; }

        // The unsigned remainder is always in 0 to count-1, so it is a valid list index.
        return (int)(hash % (uint)count);
    }
}
