using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Ck3;

// One change of a wound trait, as CK3's CombatSide::wound/maim expresses it.
// The two are the only ways a trait changes: CK3 grants or strips traits solely
// through add_trait and remove_trait on this code path, so every trait a replay
// records is the answer of one of these two calls.
public sealed record WoundStep(
    WoundAction Action,
    string? FromTrait,
    string? ToTrait,
    bool AlsoWounds,
    string Why);

/// <summary>
/// Models how wound and maiming traits change, so that a replay can say what each step did.
/// </summary>
public static class Ck3WoundModel
{
    // The wound ranks, lowest first.
    public static readonly IReadOnlyList<string> WoundRanks =
        ["wounded_1", "wounded_2", "wounded_3"];

    // The maimings, with their draw weights and whether each also wounds.
    public static readonly IReadOnlyList<(string Trait, int Weight, bool AlsoWounds)> Maimings =
        [
            ("one_legged", 4, true),
            ("disfigured", 2, true),
            ("one_eyed", 4, true),
            ("maimed", 4, false),
        ];

    // The rank a character's traits put them at: 0 when unwounded, 1 for the
    // first wound, and so on.  The ranks are checked from wounded_3 down and the
    // first hit returns, so a character is at the highest rank present - a trait
    // set that somehow held two is read at the higher one.
    public static int WoundRank(IEnumerable<string> traits)
    {
        if (traits == null)
            throw new ArgumentNullException(nameof(traits));

        // Trait names match case-sensitively here, unlike the cache keys.
        var held = new HashSet<string>(traits, StringComparer.Ordinal);
        for (int i = WoundRanks.Count - 1; i >= 0; i--)
            if (held.Contains(WoundRanks[i]))
                return i + 1;
        return 0;
    }

    // What CombatSide::wound does to a character, given the traits they carry.
    //
    // CK3 keeps at most one wound trait: if the character already has one, it
    // removes it and adds the next, so the two are never held together.  A
    // character at wounded_3 dies rather than gaining a fourth wound.
    public static WoundStep Wound(IEnumerable<string> traits)
    {
        // A null trait list throws from WoundRank.
        int rank = WoundRank(traits);
        if (rank >= WoundRanks.Count)
            return new WoundStep(WoundAction.Kill, WoundRanks[WoundRanks.Count - 1], null, false,
                "already at wounded_3, and CK3 kills rather than wounding a fourth time");
        if (rank == 0)
            return new WoundStep(WoundAction.Add, null, WoundRanks[0], false,
                "not wounded, so the first rank is added");
        // For example, rank 1 advances wounded_1 to wounded_2.
        return new WoundStep(WoundAction.Advance, WoundRanks[rank - 1], WoundRanks[rank], false,
            $"already {WoundRanks[rank - 1]}, so the rank advances");
    }

    // What CombatSide::maim does: give the character a permanent trait, drawn as
    // CK3 would draw it.  `roll` is a random integer the session chooses; this
    // maps it into the weighted draw.
    //
    // Maimings already held are left out of the draw, and with all four held the
    // draw yields nothing.
    public static WoundStep Maim(IEnumerable<string> traits, int roll)
    {
        if (traits == null)
            throw new ArgumentNullException(nameof(traits));

        var held = new HashSet<string>(traits, StringComparer.Ordinal);
        // The eligible list keeps the order of Maimings, and the draw depends on that order.
        var eligible = Maimings.Where(m => !held.Contains(m.Trait)).ToList();
        if (eligible.Count == 0)
            return new WoundStep(WoundAction.None, null, null, false,
                "they already carry all four of CK3's maimings, so there is none left to give");

        int total = eligible.Sum(m => m.Weight);
        // This folds a negative roll into range as well. With nothing held the total is 14: a roll
        // of 9 gives one_eyed (9-4-2 = 3, below 4), and a roll of -3 gives 11.
        int at = ((roll % total) + total) % total;

        foreach (var (trait, weight, alsoWounds) in eligible)
        {
            if (at < weight)
                return new WoundStep(WoundAction.Add, null, trait, alsoWounds,
                    $"maimed: {trait}" + (alsoWounds ? ", which in CK3 also inflicts a wound" : ""));
            at -= weight;
        }

        // Unreachable: the weights sum to `total`.  Kept because the alternative
        // is an unspecified answer, and a replay must not turn on one.
        throw new InvalidOperationException(
            $"the maiming roll {roll} fell through {eligible.Count} weighted branches");
    }

    // A deterministic roll for `maim`, so a replay is a function of its inputs.
    //
    // CK3 draws this with its own RNG, and that draw is not recoverable from the
    // outside: the trait a character finishes with depends on how many other draws
    // preceded it.  What a replay can do is pick one fixed draw and say which
    // outcomes it could take, which is what this does, keyed on the battle and the
    // fighter so two maimings at the same battle do not collapse to one answer.
    public static int Roll(string battleId, int characterHandle)
    {
        // FNV-1a over the battle id's characters, then the handle.
        uint h = 2166136261;
        // A null battle id hashes the same as an empty one.
        foreach (char c in battleId ?? "")
            h = (h ^ c) * 16777619;
        // The handle is folded in as one 32-bit value, not byte by byte.
        h ^= (uint)characterHandle;
        h *= 16777619;
        // And masked to a positive int, so the modulo in Maim cannot be negative.
        return (int)(h & 0x7FFFFFFF);
    }
}
