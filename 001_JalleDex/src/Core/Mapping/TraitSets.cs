using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalleDex.Core.Contract;
// ReSharper disable PropertyCanBeMadeInitOnly.Global

namespace JalleDex.Core.Mapping;

/// <summary>
///     The operator-facing surface of trait-aware fielding: condition-bound kit/piece sets
///     ordered by prowess floor. Kept as data so that a change to the sets is a one-file change.
///     Unparameterised conditions and person conditions (a bare "female", "Christian") are
///     strict: an unknown answer means no grant and no success.
/// </summary>
public sealed class TraitSets
{
    /// <summary>
    ///     The CK3 religion that answers the bare Christian conditions.
    /// </summary>
    public const string Christianity = "christianity_religion";

    public TraitSets(IReadOnlyDictionary<int, IReadOnlyList<TraitSet>> champions)
    {
        Champions = champions ?? throw new ArgumentNullException(nameof(champions));
    }

    /// <summary>The champions ladder, keyed by the prowess floor of each group of sets.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<TraitSet>> Champions { get; }

    /// <summary>
    ///     The person's traits and, when their conditions hold, the kit they dress in, together
    ///     with the rule each piece is sent under.
    /// </summary>
    public (IReadOnlyList<string> Traits, IReadOnlyList<RequestPiece> GrantedPieces) Dress(
        TraitPerson person)
    {
        if (person == null) throw new ArgumentNullException(nameof(person));

        var traits = new List<string>();
        var granted = new List<RequestPiece>();

        // Matching sets are taken in list order, so the traits and pieces come out in that order.
        foreach (var set in At(person.Prowess).Where(s => Holds(s.When, person)))
        {
            traits.Add(set.Name); // one trait per set, whatever the kit holds

            IReadOnlyList<KeyValuePair<string, string>> kit;
            if (set.Kits.Count > 0)
            {
                // One alternative from the kit, made deterministic off the person's seed: the
                // same seed is the same person, so the same kit.
                kit = set.Kits[Choice(set.Kits.Count, person.Seed, set.Name, "kit")];
            }
            else // a kit-less set picks each slot on its own, off the same seed
            {
                kit = set.Pieces
                    .Select(slot => new KeyValuePair<string, string>(slot.Key,
                        slot.Value[Choice(slot.Value.Count, person.Seed, set.Name, slot.Key)]))
                    .ToList();
            }

            foreach (var piece in kit)
                granted.Add(new RequestPiece(piece.Key, piece.Value,
                    set.WhereEmpty.Contains(piece.Key) ? RequestPieceRule.WhereEmpty :
                    set.WhereItHolds.Contains(piece.Key) ? RequestPieceRule.WhereItHolds :
                    (RequestPieceRule?)null));
        }

        return (traits, granted);
    }

    /// <summary>
    ///     The bare CK3 conditions of a set, checked against the person. Unknown is no, strictly:
    ///     an undeclared gender or religion fails any test on it.
    /// </summary>
    public static bool Holds(TraitConditions when, TraitPerson person)
    {
        if (when.Female.HasValue && when.Female != person.Female) return false;
        if (when.Trait != null &&
            (person.Traits == null || !person.Traits.Contains(when.Trait, System.StringComparer.Ordinal)))
            return false;
        // A null religion fails both Christian true and Christian false.
        if (when.Christian.HasValue &&
            (person.Religion == null ||
             when.Christian != string.Equals(person.Religion, Christianity, System.StringComparison.Ordinal)))
            return false;
        if (when.SideCommander.HasValue && person.SideCommander != when.SideCommander) return false;
        if (when.Government != null &&
            !string.Equals(person.Government, when.Government, System.StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Only the single highest floor at or below the prowess counts, and groups do not add up. With
    /// floors 0, 8 and 12, prowess 10 uses only the 8 group. Negative prowess is treated as 0. With
    /// no floor that low, no set applies.
    /// </summary>
    private IReadOnlyList<TraitSet> At(int prowess) =>
        Champions
            .Where(p => p.Key <= Math.Max(0, prowess))
            .OrderByDescending(p => p.Key)
            .Select(p => p.Value)
            .FirstOrDefault() ?? Array.Empty<TraitSet>();

    /// <summary>
    ///     Stable, well-distributed, dependency-free pick: FNV-1a over the person's seed, the
    ///     set and the slot.
    /// </summary>
    internal static int Choice(int count, string seed, string set, string slot)
    {
        // FNV-1a's multiply is meant to wrap modulo 2^32, and unchecked keeps that from throwing.
        unchecked
        {
            var hash = 2166136261U;
            foreach (var b in Encoding.UTF8.GetBytes(seed + "\u001F" + set + "\u001F" + slot))
                hash = (hash ^ b) * 16777619U;
            // The count must be positive, because an empty kit list or slot list would divide by
            // zero here.
            return (int)(hash % (uint)count);
        }
    }
}
