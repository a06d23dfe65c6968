using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>The stable-only rules: when a hero rides.</summary>
    /// <remarks>
    /// The ow leaves mounting to the stable — mount a unit and the hero
    /// walks (what was dockwork, then, was managing each group).
    ///
    /// Champion Prowess sets the threshold for himself and starts mounted
    /// at it, so the default mounts at Captain rank: put up on a rung and
    /// he walks, key on and he rides. On a Guard Ladder the hero takes its
    /// place on the higher of the two rungs by lower bound — lore put him
    /// on the 6-10 Guard a battle before fixed tiers, and a lowered 5-9 is
    /// no opinion, against Prowess's number. The two are never both in
    /// play: the editor says which a battle has.
    ///
    /// A play calls the battle mid-fight: it flips him between his own rungs
    /// (Riding lifts every threshold, so the change is up or stand down) and,
    /// on Guard, names the rung his block rides from until it says to stop.
    /// The stable then puts him where he would ride — a Riding Bonus always,
    /// the class the groups call for otherwise — and leads whichever group
    /// mirrors his own class, his Riding counted; so a hero told to stand up
    /// under the lance word walks, and a hero charging with a screen before
    /// him leads the screen.
    ///
    /// Prowess lives in 0..51, where 51 is Off and no key fits him. Guard
    /// Level lives in 1..11, where 11 is Off.
    /// </remarks>
    public static class WhoRides
    {
        public const int LowestProwess = 0;
        public const int DefaultProwess = 10;
        public const int HighestProwess = 50;
        /// <summary>
        /// One past HighestProwess: a Mounted From at or above this makes ChampionWalks always
        /// true.
        /// </summary>
        public const int ProwessOff = 51;

        public const int GuardLadderRidesFrom = 6;
        public const int LowestGuardLevel = 1;
        public const int GuardOff = 11;

        /// <summary>
        /// Out-of-range input lands on the nearest end, so 70 becomes Off (51) rather than 50, and
        /// -3 becomes 0.
        /// </summary>
        public static int ClampProwess(int value)
            => Math.Max(LowestProwess, Math.Min(ProwessOff, value));

        /// <summary>
        /// Same clamping for Guard Level: 0 becomes 1, and 20 becomes Off (11).
        /// </summary>
        public static int ClampGuardLevel(int value)
            => Math.Max(LowestGuardLevel, Math.Min(GuardOff, value));

        /// <summary>
        /// Whether he rides, in one test: foot until Prowess reaches
        /// Mounted From, whatever the battle calls him to. Off is never
        /// reached, Default's Captain-rank rung by default, and on a Ladder
        /// he has no number of his own to put in Mounted From.
        /// </summary>
        public static bool ChampionWalks(int? prowess, int? mountedFrom)
            => mountedFrom == null
                ? false
                : mountedFrom.Value < ProwessOff
                    ? prowess != null && prowess.Value < mountedFrom.Value
                    : true;

        /// <summary>
        /// Whether a point of Guard Level rides, in one test: a point
        /// organizes an army into blocks as it is mustered, so only a hero
        /// who commands can be riding one, and then it is the higher rung of
        /// the two he walks between — ride-and-fight blocks mustered down by
        /// lower bound pace an infantry advance in a kissable team. Off
        /// organizes none: every block musters at its natural rank, walking.
        /// To the hero the levels are what Prowess is to a Champion: a rung
        /// put up is the wave up to it, and it walks until the call comes.
        /// </summary>
        public static bool GuardRides(int level, int mountedFrom)
            => level >= mountedFrom;

        /// <summary>
        /// Whether a call through a Guard point flips a play's riding
        /// relation — <c>null</c> when the relation stays, so the call
        /// reasserts a stand the blocks changed back field, where Champion's
        /// <c>rides: null</c> only marks a battle without a ladder.
        /// </summary>
        public static bool? GuardChange(bool? rides, bool troopRides, bool riderRides)
            => rides == troopRides
                ? (bool?)null
                : rides == true && !riderRides
                    ? (bool?)null
                    : rides;

        /// <summary>
        /// Which class the hero leads as, like his tarmak tags placing him:
        /// the Mounted class when he rides, the dismounted class when he
        /// walks — on Guard that is the block he rides from, and misplaced
        /// Guard troops had Constitution added or subtracted (10% and 15%),
        /// so the place is rides on.
        /// </summary>
        public static FormationSlot GuardClass(FormationSlot natural, bool? change)
            => change == null ? natural
                : change.Value ? FormationSlots.Mounted(natural)
                : FormationSlots.Dismounted(natural);

        /// <summary>
        /// His Riding as he leads: a Riding Bonus point is 15% (or subtracts
        /// 15% placed against him), the Guard rung he mounts a 60 base.
        /// </summary>
        public static int GuardRiding(int level) => 60 + 15 * level;

        /// <summary>
        /// Whether his Riding and position mirror a group's: riding with
        /// riding, walking with walking, and foot he needs a group shooting
        /// too — a melee unit stayed his company.
        /// </summary>
        public static bool WouldLead(bool heroRides, bool heroShoots, bool groupRides, bool groupShoots)
            => heroRides == groupRides && (heroRides || heroShoots || !groupShoots);

        /// <summary>
        /// The mirrored group with the most men as he leads it, or <c>null</c>
        /// when none mirrors him.
        /// </summary>
        public static int? GroupToLead(bool heroRides, bool heroShoots, IReadOnlyList<CaptainCandidate> groups)
        {
            // A null list throws, so a null result only ever means no group qualified.
            if (groups == null) throw new ArgumentNullException(nameof(groups));
            int? chosen = null;
            // Starting at zero means a group with zero or fewer men is never chosen.
            var best = 0;
            for (var i = 0; i < groups.Count; i++)
            {
                var candidate = groups[i];
                // Strictly greater keeps the earlier group on a tie: with sizes 30, 30 the first
                // (index 0) wins.
                if (candidate.Men <= best) continue;
                // best only rises for groups he mirrors, so a larger group he cannot lead never
                // hides a smaller one he can.
                if (!WouldLead(heroRides, heroShoots, candidate.Rides, candidate.Shoots)) continue;
                best = candidate.Men;
                // The index into groups is kept, not the candidate, so the caller's list order
                // must stay fixed.
                chosen = i;
            }
            // Null for an empty list, or when no mirrored group has men.
            return chosen;
        }
    }
}
