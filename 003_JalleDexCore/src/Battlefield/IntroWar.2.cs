using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Presentation glue for the war intro's one card: builds the single <see cref="IntroWarCard"/>
/// and the realm rows inside it from a <see cref="RequestWar"/>.
///
/// - Bandit bands (hired bands, mercenary companies and holy orders) are their own list, never
///   among the realms. <see cref="KindOf"/> decides it.
/// - What does not fit is offered, not shown: "and 12 more" renders as nothing at all when
///   nothing is beyond.
/// </summary>
// Nothing here paints: it returns the one card and decides which layout fits.
public static class IntroWar
{
    /// <summary>
    /// The bands are recognised by the realm's own title KEY, never its display name: a feudal
    /// realm can share a name.
    /// </summary>
    public static readonly IReadOnlyList<string> BandKeyWords = new[] { "laamp", "mercenary", "holy_order" };

    /// <summary>
    /// The rank a realm tier denotes, from empire down to barony, and zero for anything else.
    /// </summary>
    public static int RankOf(RealmTier? tier) => tier switch
    {
        RealmTier.Empire => 5,
        RealmTier.Kingdom => 4,
        RealmTier.Duchy => 3,
        RealmTier.County => 2,
        RealmTier.Barony => 1,
        _ => 0,
    };

    /// <summary>
    /// The war's one card: laid out in the first layout tier whose height fits the budget, or in
    /// the last tier tried when none does. A great holy war lays out each side as a crusade.
    /// <c>null</c> when the war has no name.
    /// </summary>
    public static IntroWarCard Of(RequestWar war, string? language = null, IReadOnlyCollection<string>? onTheField = null)
    {
        // A null war or a blank name yields no card at all.
        if (war is null || string.IsNullOrWhiteSpace(war.Name))
        {
            return null;
        }
        // The score bar does not depend on the layout, so it is built once and shared by every
        // tier tried.
        var bar  = BarOf(war, language);
        IntroWarCard card = null;
        foreach (var layout in WarCardLayout.Tiers)
        {
            // Both sides are rebuilt for each tier because SideOf's row count depends on the
            // layout. Crusade sides ignore the tier, but their card is still measured against it.
            card = new IntroWarCard(war.Name,
                war.GreatHolyWar == true
                    ? CrusadeSideOf(war.Attackers, onTheField, war.Ledger?.Attackers, war.Ledger?.Defenders,
                        war.Ledger?.Score, true, language)
                    : SideOf(war.Attackers, layout, war.Ledger?.Attackers, war.Ledger?.Defenders, war.Ledger?.Score, true, language),
                war.GreatHolyWar == true
                    ? CrusadeSideOf(war.Defenders, onTheField, war.Ledger?.Defenders, war.Ledger?.Attackers,
                        war.Ledger?.Score, false, language)
                    : SideOf(war.Defenders, layout, war.Ledger?.Defenders, war.Ledger?.Attackers, war.Ledger?.Score, false, language),
                layout, bar);
            // The first tier whose card fits in 980 wins. When none fits, the loop ends with the
            // last tier's card, so the most compact tier tried is returned rather than null.
            if (layout.HeightFor(card) <= 980d)
            {
                break;
            }
        }
        return card;
    }

    /// <summary>
    /// The war's own score bar, or <c>null</c> when there is no score within range to show,
    /// so such a card draws nothing at all.
    /// </summary>
    public static IntroWarScoreBar BarOf(RequestWar war, string? language = null)
        => war?.Ledger?.Score?.Total is { } total && total is >= -100 and <= 100
            ? new IntroWarScoreBar(total, TotalInWords(total, language))
            : null;

    /// <summary>
    /// The war's total score in words. Positive is to the attackers.
    /// </summary>
    public static string TotalInWords(int total, string? language = null)
    {
        var text = BattleText.For(language);
        // Math.Abs drops the sign because the wording names the side. For example, -30 reads "30%
        // to the defenders", and 0 reads "even".
        var words = total switch
        {
            > 0 => text.Interpolated($"war score {Math.Abs(total)}% to the attackers"),
            < 0 => text.Interpolated($"war score {Math.Abs(total)}% to the defenders"),
            _   => text.Literal("war score even"),
        };
        return words;
    }

    public static string ScoreInWords(RequestWarScore? score, bool attackers, string? language = null)
    {
        if (score is null)
        {
            return string.Empty;
        }
        var text = BattleText.For(language);
        // Score parts are signed toward the attackers, so the defenders' view flips them. For
        // example, Battles = -12 reads "+12% from battles" for the defenders and is dropped for
        // the attackers. Only parts in this side's favour are listed.
        var sign = attackers ? 1 : -1;
        var parts = new (string what, int? points)[]
            {
                ("battles", score.Battles), ("occupation", score.Occupation),
                ("objectives", score.Objectives), ("prisoners", score.Prisoners),
            }
            .Where(part => part.points is { } p && p * sign > 0)
            .Select(part => ScorePart(part.what, part.points.Value * sign, language))
            .ToList();
        // When no part favours this side, there is no "war score" heading at all.
        return parts.Count == 0 ? string.Empty : text.Interpolated($"war score {string.Join(", ", parts)}");
    }

    /// <summary>
    /// The last arm covers prisoners and any other part name.
    /// </summary>
    private static string ScorePart(string what, int points, string? language)
    {
        var text = BattleText.For(language);
        return what switch
        {
            "battles"    => text.Interpolated($"+{points}% from battles"),
            "occupation" => text.Interpolated($"+{points}% from occupation"),
            "objectives" => text.Interpolated($"+{points}% from objectives"),
            _            => text.Interpolated($"+{points}% from prisoners"),
        };
    }

    /// <summary>
    /// One war's two ledgers: what this side dealt out and what it suffered. Only a WHOLE pair
    /// totals; empty until both are in hand.
    /// </summary>
    public static IReadOnlyList<string> TotalsInWords(RequestWarSideLedger? ours, RequestWarSideLedger? theirs,
        string? language = null)
    {
        if (ours is null || theirs is null || !ours.IsWhole() || !theirs.IsWhole())
        {
            return Array.Empty<string>();
        }
        // Every battle has one winner, so the total fought is both sides' wins. For example, ours
        // 3 and theirs 2 gives "won 3 of 5 battles". "Killed" is the other side's losses.
        var fought = ours.BattlesWon.Value + theirs.BattlesWon.Value;
        var text = BattleText.For(language);
        var battles = fought switch
        {
            0 => text.Literal("no battles fought yet"),
            1 => text.Interpolated($"won {Count(ours.BattlesWon)} of {Count(fought)} battle · killed {Count(theirs.BattleLosses)} · lost {Count(ours.BattleLosses)}"),
            _ => text.Interpolated($"won {Count(ours.BattlesWon)} of {Count(fought)} battles · killed {Count(theirs.BattleLosses)} · lost {Count(ours.BattleLosses)}"),
        };
        // This line counts only this side's own losses, never the other side's.
        var seat = text.Interpolated($"attrition {Count(ours.Attrition)} · knights {Count(ours.KnightsLost)} · commanders {Count(ours.CommandersLost)} · died in sieges {Count(ours.DiedInSieges)}");
        return new[] { battles, seat };
    }

    /// <summary>Thousands-separated in the invariant culture; a missing value counts as zero.</summary>
    private static string Count(int? value) => (value ?? 0).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// "and 4 more". Empty once nothing more remains: a word never promises a row it will not draw.
    /// </summary>
    private static string More(int beyond, string? language)
        => beyond <= 0 ? string.Empty : BattleText.For(language).Interpolated($"and {beyond} more");

    /// <summary>
    /// The crusade's own layout: the side's leader first, then up to three of the realms already
    /// on the field, and every other realm listed by name, highest rank first.
    ///
    /// <paramref name="onTheField"/> names the realms already on the field.
    /// </summary>
    public static IntroWarSide CrusadeSideOf(
        IReadOnlyList<RequestWarRealm> realms,
        IReadOnlyCollection<string> onTheField = null,
        RequestWarSideLedger ours = null,
        RequestWarSideLedger theirs = null,
        RequestWarScore score = null,
        bool attackers = true,
        string language = null)
    {
        var sides = (realms ?? Array.Empty<RequestWarRealm>())
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Name)).ToList();
        // Field names match the realms' display names ordinally, so case matters.
        var field = new HashSet<string>(onTheField ?? Array.Empty<string>(), StringComparer.Ordinal);
        // The leader first, then the realms already on the field.
        var main = sides.Take(1).Concat(sides.Skip(1).Where(r => field.Contains(r.Name))).Take(4).ToList();
        // Matching by reference, not by name, keeps a second realm that shares a shown realm's
        // name in the listed rest.
        var rest = sides.Where(r => !main.Any(m => ReferenceEquals(m, r)))
            .OrderByDescending(r => RankOf(r.Tier)).Select(r => r.Name).ToList();
        var shown = WarCardLayout.ListedInLines(rest, out var listed);
        return new IntroWarSide(main, More(rest.Count - listed, language), Array.Empty<RequestWarRealm>(),
            string.Empty, null, string.Empty,
            ScoreInWords(score, attackers, language), TotalsInWords(ours, theirs, language), shown);
    }

    /// <summary>
    /// What fought one war: whoever leads a side comes first, then the realms by rank; bands and
    /// vassals each get their own list, vassals by rank too. Each list shows as many as the
    /// layout allows and offers the rest.
    /// </summary>
    public static IntroWarSide SideOf(IReadOnlyList<RequestWarRealm> realms,
        WarCardLayout layout = null,
        RequestWarSideLedger ours = null,
        RequestWarSideLedger theirs = null,
        RequestWarScore score = null,
        bool attackers = true,
        string language = null)
    {
        // Without a layout, the first tier's row count is used.
        layout ??= WarCardLayout.Tiers[0];
        // Null and unnamed realms are dropped first, so the leader is the first named realm.
        var sides = (realms ?? Array.Empty<RequestWarRealm>())
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Name)).ToList();
        var head = sides.FirstOrDefault();
        var rest = sides.Skip(1).ToList();
        var bands = rest.Where(r => KindOf(r) == WarRealmKind.Band).ToList();
        var vassals = rest.Where(r => KindOf(r) == WarRealmKind.Realm && IsVassal(r))
            .OrderByDescending(r => RankOf(r.Tier)).ToList();
        var main = rest.Where(r => KindOf(r) == WarRealmKind.Realm && !IsVassal(r))
            .OrderByDescending(r => RankOf(r.Tier)).ToList();
        // The leader is inserted after sorting so it stays first whatever its rank. A band leader
        // heads the bands. Any other leader heads the main list even when it is a vassal.
        if (head is not null)
        {
            (KindOf(head) == WarRealmKind.Band ? bands : main).Insert(0, head);
        }
        // Main rows follow the layout, while bands and vassals are capped at five each. More turns
        // a zero or negative overflow into an empty string.
        return new IntroWarSide(
            main.Take(layout.RealmsShown).ToList(), More(main.Count - layout.RealmsShown, language),
            bands.Take(5).ToList(), More(bands.Count - 5, language),
            vassals.Take(5).ToList(),
            More(vassals.Count - 5, language),
            ScoreInWords(score, attackers, language), TotalsInWords(ours, theirs, language), string.Empty);
    }

    /// <summary>
    /// How much of the war this realm carried. Empty when nothing was recorded.
    /// </summary>
    public static string ContributionInWords(RequestWarRealm realm, string? language = null)
        => realm?.Contribution is { } pct
            ? BattleText.For(language).Interpolated($"contribution {Count(pct)}")
            : string.Empty;

    /// <summary>
    /// What this realm's own battles cost. Empty when nothing was recorded.
    /// </summary>
    public static string LossesInWords(RequestWarRealm realm, string? language = null)
        => realm?.BattleLosses is { } losses
            ? losses == 1
                ? BattleText.For(language).Literal("1 man lost")
                : BattleText.For(language).Interpolated($"{Count(losses)} men lost")
            : string.Empty;

    /// <summary>
    /// A blank or whitespace-only VassalOf does not make a realm a vassal.
    /// </summary>
    public static bool IsVassal(RequestWarRealm realm) => !string.IsNullOrWhiteSpace(realm?.VassalOf);

    /// <summary>Whether the realm has a contribution or losses to print.</summary>
    public static bool HasStats(RequestWarRealm realm) => realm?.Contribution is not null || realm?.BattleLosses is not null;

    /// <summary>
    /// Which class a realm sits in, by its own key word, never its display name: a bandit
    /// captain can be named anything, and the keys are the contract (see
    /// <see cref="BandKeyWords"/>).
    /// </summary>
    public static WarRealmKind KindOf(RequestWarRealm realm)
    {
        var key = realm?.TitleKey;
        // The key words match anywhere in the key, ignoring case. A realm with no key is always a
        // Realm.
        return key is not null && BandKeyWords.Any(word => key.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            ? WarRealmKind.Band
            : WarRealmKind.Realm;
    }
}
