using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>What kind of piece a kit item is.</summary>
    /// <remarks>
    /// The weapon class and usage are only compared for shields.
    /// </remarks>
    public sealed record KitPieceKind(string Type, string? WeaponClass = null, string? Usage = null);

    /// <summary>
    /// The stand-ins one round puts out: coats and leg pieces, each keyed by the stand-in and
    /// valued by the piece it stands for.
    /// </summary>
    public sealed record KitRound(IReadOnlyDictionary<string, string> Coats, IReadOnlyDictionary<string, string> Legs);

    /// <summary>
    /// The extra kit pieces and what they stand in for.
    /// </summary>
    public static class ExtraKits
    {
        /// <summary>The prefix every extra piece's item id carries.</summary>
        public const string PiecePrefix = "kb_flavour_";

        /// <summary>Whether an item is one of them.</summary>
        public static bool IsPiece(string? itemId)
            => itemId is not null && itemId.StartsWith(PiecePrefix, StringComparison.Ordinal);

        /// <summary>
        /// Whether a piece can stand for another of its kind.
        /// </summary>
        /// <remarks>
        /// Head, body and leg armour stand for any piece of the same type; a shield only for one with
        /// the same weapon class and usage, and only where both are known. Nothing else stands for
        /// anything.
        /// </remarks>
        public static bool StandsFor(KitPieceKind piece, KitPieceKind own)
        {
            if (piece is null)
            {
                throw new ArgumentNullException(nameof(piece));
            }

            if (own is null)
            {
                throw new ArgumentNullException(nameof(own));
            }

            // Types are compared ordinally, so a difference in case alone means the pieces are of
            // different kinds.
            if (!string.Equals(piece.Type, own.Type, StringComparison.Ordinal))
            {
                return false;
            }

            switch (own.Type)
            {
                case "HeadArmor":
                case "BodyArmor":
                case "LegArmor":
                    return true;
                case "Shield":
                    // Only own's fields are checked for null. If they are known, the piece's must
                    // equal them, so a piece with an unknown class or usage never matches.
                    return own.WeaponClass != null && own.Usage != null
                        && string.Equals(piece.WeaponClass, own.WeaponClass, StringComparison.Ordinal)
                        && string.Equals(piece.Usage, own.Usage, StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The coat and legs a man is worn as, given the rounds' stand-ins.
        /// </summary>
        /// <remarks>
        /// The legs become the stand-in of the last round that names one for them. The coat's round
        /// is the last that names a stand-in for it; where that round has legs of its own, the legs
        /// found there keep the coat and take that round's pair, and otherwise the coat's stand-in
        /// is worn.
        /// </remarks>
        public static (string? Coat, string? Legs) WornTogether(
            string? coat,
            string? legs,
            IReadOnlyList<KitRound>? rounds)
        {
            if (rounds is null)
            {
                throw new ArgumentNullException(nameof(rounds));
            }

            var pair = legs;
            KitRound? matched = null;
            string? matchedCoat = null;
            foreach (var round in rounds)
            {
                pair = StandsFor(round.Legs, legs) ?? pair;
                // The coat, too, is looked up as given in every round, and a later match replaces
                // an earlier one.
                var fits = StandsFor(round.Coats, coat);
                if (fits is not null)
                {
                    matched = round;
                    matchedCoat = fits;
                }
            }

            // With no round naming the coat, or a coat round without legs, the original coat is
            // kept with whatever legs were found.
            if (matched is null || matched.Legs.Count == 0)
            {
                return (coat, pair);
            }

            return pair is not null && matched.Legs.TryGetValue(pair, out var withIt)
                ? (coat, withIt)
                : (matchedCoat, pair);
        }

        /// <summary>What stands for a piece among a round's standings, by the piece named.</summary>
        private static string? StandsFor(IReadOnlyDictionary<string, string> added, string? piece)
        {
            if (piece is null)
            {
                return null;
            }

            foreach (var pair in added)
            {
                if (string.Equals(pair.Value, piece, StringComparison.Ordinal))
                {
                    return pair.Key;
                }
            }

            return null;
        }
    }
}
