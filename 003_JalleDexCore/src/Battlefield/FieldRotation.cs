using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>What a rotation has left to come, and which field came last.</summary>
    public sealed record FieldRound(IReadOnlyList<string> ToCome, string? Last);

    /// <summary>The rotations kept so far, keyed by the set of fields they rotate over.</summary>
    public sealed record FieldRounds(IReadOnlyDictionary<string, FieldRound>? Pools)
    {
        /// <summary>No rotations kept yet.</summary>
        public static FieldRounds None { get; } = new FieldRounds(Pools: null);
    }

    /// <summary>
    /// Which of a battle's fields comes next, until every field has been one.
    /// </summary>
    /// <remarks>
    /// Fields are drawn at random from a pool, and the one drawn last is not drawn first again, so
    /// no field comes again until all of them have come once.
    /// </remarks>
    public static class FieldRotation
    {
        /// <summary>The key a set of fields' rotation is kept under: the distinct non-blank names,
        /// sorted ordinally and joined with '|'.</summary>
        public static string KeyOf(IEnumerable<string>? fields)
            => string.Join(
                "|",
                (fields ?? Enumerable.Empty<string>())
                    .Where(field => !string.IsNullOrWhiteSpace(field))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(field => field, StringComparer.Ordinal));

        /// <summary>
        /// The next field for this set of fields, and the rotations with this set's one advanced.
        /// </summary>
        /// <remarks>
        /// With no fields, or nothing to draw, the rotations come back unchanged with no field.
        /// </remarks>
        public static (string? Next, FieldRounds Rounds) Next(IReadOnlyList<string>? fields, FieldRounds? rounds, System.Random random)
        {
            if (random is null)
            {
                throw new ArgumentNullException(nameof(random));
            }

            // Null rotations are treated as none kept yet.
            var got = rounds ?? FieldRounds.None;

            // Duplicates stay in the list handed on, while the key drops them, so ["a", "a", "b"]
            // and ["b", "a"] share the key "a|b".
            var names = (fields ?? Array.Empty<string>())
                .Where(field => !string.IsNullOrWhiteSpace(field))
                .ToList();
            if (names.Count == 0)
            {
                return (null, got);
            }

            var key = KeyOf(names);
            FieldRound? round = null;
            // With nothing kept under this key, round stays null, so there is no pool left to come
            // and no last field to match.
            got.Pools?.TryGetValue(key, out round);

            var turn = FairRotation.Next(
                names,
                round?.ToCome,
                field => string.Equals(field, round?.Last, StringComparison.Ordinal),
                StringComparer.Ordinal,
                random);
            if (!turn.Any)
            {
                // The rotations come back unchanged, so a failed draw leaves no new entry behind.
                return (null, got);
            }

            // one entry per set of fields: this one's is overwritten, the others are kept
            var pools = new Dictionary<string, FieldRound>(StringComparer.Ordinal);
            // The entries are copied into a new dictionary, so the FieldRounds passed in is not
            // changed.
            foreach (var pair in got.Pools ?? new Dictionary<string, FieldRound>())
            {
                pools[pair.Key] = pair.Value;
            }

            // The drawn field is stored as Last, so the next call for this set can keep it from
            // coming first again.
            pools[key] = new FieldRound(turn.ToCome, turn.Next);
            return (turn.Next, new FieldRounds(pools));
        }
    }
}
