using System;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Reads the two champions out of a duel-or-joust request for the black card.
    /// </summary>
    /// <remarks>
    /// Only a duel or a joust gives a card.  The bout's host realm and banner go on the card,
    /// and a joust carries its round beneath it.  Whatever is unknown is left out rather than
    /// filled in.
    /// </remarks>
    public static class IntroDuel
    {
        public static IntroDuelCard Of(Contract.BattleRequest request)
        {
            // && binds tighter than ||, so this reads: no request, or neither a duel nor a joust.
            // Any other engagement gets no card rather than an error.
            if (request == null || request.Engagement != Contract.EngagementKind.Duel
                && request.Engagement != Contract.EngagementKind.Joust)
            {
                return null;
            }

            // A joust and a duel read their fighters from different places. The second value each
            // returns is not needed here.
            var fighters = request.Engagement == Contract.EngagementKind.Joust
                ? JoustContest.Fighters(request, out _)
                : DuelResult.Fighters(request, out _);
            if (fighters == null)
            {
                return null;
            }

            var tournament = request.Engagement == Contract.EngagementKind.Joust;

            // In a joust the card shows the rider's melee skill as read from his prowess, and
            // leaves out his sheet, his martial and his traits.
            IntroChampion Champion(Duellist rider, bool atHome)
            {
                var champion = ChampionOf(rider, atHome) with
                {
                    Language = request.PresentationLanguage(),
                };
                // A joust's traits become an empty list rather than null, as a duel's are. A rider
                // without prowess gets no mounted skill rather than a made-up one.
                return tournament
                    ? champion with
                    {
                        MountedSkill = rider.Hero.Prowess is int prowess
                            ? ProwessCombatProfile.FromProwess(
                                prowess,
                                request.Source?.ProwessScaling).MeleeSkill
                            : (int?)null,
                        Sheet = null,
                        Martial = null,
                        Traits = System.Array.Empty<string>(),
                    }
                    : champion;
            }
            // Only the first fighter is marked as the player's.
            var challenger = Champion(fighters.Value.Item1, true);
            var challenged = Champion(fighters.Value.Item2, false);

            var terms = TermsOf(request);

            // The bout's own hosts: the joust's, or the duel's where it names one.
            var bannerOfTheField = request.Engagement == Contract.EngagementKind.Joust
                ? request.Joust?.HostBanner
                : request.Duel?.HostBanner;
            // A blank duel host realm becomes null so the card leaves it out. A joust's host realm
            // is passed on as it stands.
            var realmOfTheField = request.Engagement == Contract.EngagementKind.Joust
                ? request.Joust?.HostRealm
                : string.IsNullOrWhiteSpace(request.Duel?.HostRealm) ? null : request.Duel.HostRealm;
            // Only a joust that carries an identity has a round to show.
            var round = tournament && request.Joust?.Identity != null
                ? JoustContest.RoundName(request.Joust.Identity.Round, request.PresentationLanguage())
                : null;

            return new IntroDuelCard(challenger, challenged, terms, bannerOfTheField, realmOfTheField, round);
        }

        /// <summary>The champion the black card ranks against the other one.</summary>
        /// <remarks>
        /// The hero's realm is the one his realm index names; without a valid index the side's
        /// first realm and the side's own realm name, title and banner stand in.
        /// </remarks>
        public static IntroChampion ChampionOf(Duellist duellist, bool player)
        {
            if (duellist == null)
            {
                throw new ArgumentNullException(nameof(duellist));
            }

            var hero = duellist.Hero;
            var side = duellist.Side;
            var realms = side.Ck3?.Realms ?? Array.Empty<Contract.RequestCk3Realm>();
            // An index out of range counts as no index. With index 3 and two realms, the first
            // realm is used, and the side's own name, title and banner may stand in.
            var hasIndex = hero.RealmIndex is int i && i >= 0 && i < realms.Count;
            var belonging = hasIndex ? realms[hero.RealmIndex.Value] : realms.FirstOrDefault();

            // Without a realm index, the side's own realm name stands in.
            var realm = belonging?.RealmName?.Name ?? belonging?.HouseName
                ?? (hasIndex ? null : side.RealmName?.Name);
            // He fights for his house when its realm has a name and a ruler other than himself.
            // Names compare ordinally, so a difference in case counts as another ruler.
            var signedForHisHouse = belonging?.RealmName?.Name != null
                && !string.IsNullOrWhiteSpace(belonging.Ruler)
                && !string.Equals(belonging.Ruler, hero.Name, System.StringComparison.Ordinal);
            // Traits with a null or blank name are dropped. The hero's sheet faith wins over his
            // realm's faith.
            return new IntroChampion(
                hero.Name,
                realm,
                signedForHisHouse,
                belonging?.RealmName?.TitleKey ?? belonging?.ArmsKey ?? (hasIndex ? null : side.RealmName?.TitleKey),
                belonging?.Banner ?? (hasIndex ? null : side.RealmBanner),
                Known(belonging?.Culture),
                Known(hero.Sheet?.Faith) ?? Known(belonging?.Faith),
                hero.Age,
                hero.Prowess,
                hero.Martial,
                (hero.Traits ?? Array.Empty<Contract.RequestTrait>())
                    .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                    .Select(t => t.Name)
                    .ToList(),
                player,
                hero.Sheet);
        }

        /// <summary>The sentence a duel's or tournament's span names the bout under.</summary>
        public static string TermsOf(Contract.BattleRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Engagement == Contract.EngagementKind.Joust)
            {
                return JalleDex.Core.Localization.BattleText.For(request.PresentationLanguage()).Literal(
                    "Three clean lance hits or a knockout wins; a rider who comes off fights on, on foot.");
            }

            if (DuelResult.Tournament(request))
            {
                var text = JalleDex.Core.Localization.BattleText.For(request.PresentationLanguage());
                var host = request.Duel?.HostRealm;
                if (!string.IsNullOrWhiteSpace(host))
                {
                    // The host goes through Interpolated so it is placed inside the translated
                    // sentence. Without a host, the plain literal is used.
                    return DuelResult.Sparring(request)
                        ? text.Interpolated($"A tournament bout, to a knockout, with blunted weapons, held by {host}")
                        : text.Interpolated($"A tournament bout, to a knockout, with real weapons, held by {host}");
                }

                return text.Literal(DuelResult.Sparring(request)
                    ? "A tournament bout, to a knockout, with blunted weapons"
                    : "A tournament bout, to a knockout, with real weapons");
            }

            return JalleDex.Core.Localization.BattleText.For(request.PresentationLanguage()).Literal(DuelResult.ToTheDeath(request) ? "A duel to the death" : "A duel, to a knockout");
        }

        /// <summary>
        /// A blank value, or "unknown" in any case, counts as not known, so the card leaves it out.
        /// </summary>
        private static string Known(string name) =>
            string.IsNullOrWhiteSpace(name) || string.Equals(name, "unknown", StringComparison.OrdinalIgnoreCase)
                ? null
                : name;
    }
}
