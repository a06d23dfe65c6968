using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The same arithmetic, run again inside the battle that has been spawned. It feeds the count
    /// that went into the wave back into it and reads off the count that is standing.
    /// </summary>
    public static class LevyGroups
    {
        public const int DefaultPerGroup = 500;

        public const int DefaultPerGroupSiege = 500;

        public const int MinimumPerGroup = 100;

        public const int MaximumPerGroup = 6000;

        public const int MaximumPerGroupWithoutExperimental = 1000;

        public const int Maximum = MaximumPerGroup;

        public static string ReadoutFor(int perGroup) => ClampPerGroup(perGroup).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

        // The battle has this many groups for a side to build an order from; a wing's kits are dealt
        // round them, so one carried weapon names their group and covers every one that wears it.
        public const int Slots = 8;

        // The fewest a horseman or a footman keeps to have a wing of their kind to themselves; below
        // it they stand with the other side, like the rest of the wings that never fill up.
        public const int FewestForTwoWings = 30;

        /// <summary>
        /// Group ids are expected not to contain this mark, since LevyOf cuts every id at its first
        /// one.
        /// </summary>
        public const char PartMark = '#';

        // With nobody to head the other side up, the one that has the field anyway does.
        public const float DefenderAdvantage = 1f;

        // For a team of one the other commander leads, so what he fields never passes this share of
        // what the small team fields.
        public const float MaximumSideRatio = 0.75f;

        /// <summary>
        /// Experimental play lifts the per-group ceiling from 1000 to 6000.
        /// </summary>
        public static int MostPerGroup(bool experimental)
        {
            return experimental ? MaximumPerGroup : MaximumPerGroupWithoutExperimental;
        }

        /// <summary>
        /// What a battle runs with. A group that never gets its men is a wasted drop, so the count
        /// given is just enough to put as many of them on the field as there are.
        /// </summary>
        public static int ForBattle(int perGroup, bool experimental)
        {
            // Clamped to 100..6000 first, then capped by the mode: 50 gives 100, and 5000 without
            // experimental gives 1000.
            return Math.Min(ClampPerGroup(perGroup), MostPerGroup(experimental));
        }

        public static bool IsValidPerGroup(int perGroup)
        {
            return perGroup >= MinimumPerGroup && perGroup <= MaximumPerGroup;
        }

        public static int ClampPerGroup(int perGroup)
        {
            if (perGroup < MinimumPerGroup)
            {
                return MinimumPerGroup;
            }

            if (perGroup > MaximumPerGroup)
            {
                return MaximumPerGroup;
            }
            return perGroup;
        }

        /// <summary>
        /// How many of each side go in first. The battle is as big as the smaller side, so a team of
        /// one is never short of a worthy opponent, and the wings that team fielded are what it fights
        /// with. What is left goes in as there is room for it.
        /// </summary>
        public static (int attackers, int defenders) OpeningWave(int battleSize, int attackers, int defenders)
        {
            // Negative inputs count as zero, and an empty battle or two empty sides field nobody.
            attackers = Math.Max(0, attackers);
            defenders = Math.Max(0, defenders);
            battleSize = Math.Max(0, battleSize);
            var totalSide = attackers + defenders;
            if (totalSide == 0 || battleSize == 0)
            {
                return (0, 0);
            }

            // The cap keeps defRatio at 0.75 or less, so the attackers' share never drops below
            // 0.25 here.
            var defRatio = Math.Min(MaximumSideRatio, (float)defenders / totalSide * DefenderAdvantage);
            var atkRatio = 1f - defRatio;
            // The side with the smaller share is sized first. On an even split that is the
            // attackers, and the ceiling below hands them the odd man.
            var defenderHeadsTeam = defRatio < atkRatio;
            var heavierShare = defenderHeadsTeam ? defRatio : atkRatio;
            // The smaller side is promised at least a quarter of the battle. With battle 1000,
            // attackers 900 and defenders 100, the defenders' 0.1 is raised to 0.25, so they could
            // take 250 but have only 100, and the attackers fill the other 900.
            if (1f - heavierShare > MaximumSideRatio)
            {
                heavierShare = 0.25f;
            }

            var (sizeOfHeavySide, sizeOfLightSide) = defenderHeadsTeam
                ? (defenders, attackers)
                : (attackers, defenders);
            // Capped by the side's own size. Whatever it cannot fill goes to the other side, so
            // the two never sum past battleSize. With battle 1000, attackers 2000 and defenders
            // 1000, the defenders get ceil(333.3) = 334 and the attackers 666.
            var inHeavyWave = Math.Min((int)Math.Ceiling(heavierShare * battleSize), sizeOfHeavySide);
            var inLightWave = Math.Min(battleSize - inHeavyWave, sizeOfLightSide);

            // Results come back as (attackers, defenders) whichever side was sized first.
            return defenderHeadsTeam ? (inLightWave, inHeavyWave) : (inHeavyWave, inLightWave);
        }

        /// <summary>
        /// How many of these have a way in once the wave is on. Foot men and mounted men have a wing
        /// each, so within one wing it is for who you are marching against, and that is the head count
        /// of the other feet or the other horse - this side's include the people who head something
        /// up, who stand apart and are counted for somewhere else: a regiment that leads a flank does
        /// not have that flank to itself. A wing that came in light with people to spare blows the
        /// rest before it meets anybody.
        /// </summary>
        public static int OnTheField(int men, int sideWave, int sideHeroes, int sideMen, int sideFootMen,
            bool siege, bool mounted = false)
        {
            // Heroes in the wave come off first, since they are counted elsewhere and take no levy
            // place.
            var sideStanding = Math.Max(0, sideWave - Math.Max(0, sideHeroes));
            // In a siege this wing competes with the side's foot men; in the open it competes with
            // all the side's men.
            var sideHere = siege ? sideFootMen : sideMen;
            if (siege && mounted)
            {
                // Outside the walls a foot regiment stands with the mounted men and says nothing of how
                // many there are on foot; it is counted with the side it is in, like a captain.
                sideStanding = Math.Max(0, sideStanding - Math.Max(0, sideFootMen));
                // Mounted men in a siege compete only with those not on foot, and the foot men
                // come off the standing count as well.
                sideHere = Math.Max(0, sideMen - Math.Max(0, sideFootMen));
            }

            // Nobody to field, no room or an empty pool all give zero, which also keeps the
            // division below off zero.
            if (men <= 0 || sideStanding == 0 || sideHere <= 0)
            {
                return 0;
            }

            // With room for the whole pool everyone goes in. Otherwise men get the pool's
            // fraction, rounded half away from zero and never above men. With 200 men, a wave of
            // 550 with 50 heroes and 1000 side men, 500/1000 of 200 gives 100. The product is
            // taken in double so it cannot overflow int.
            return sideStanding >= sideHere
                ? men
                : Math.Min(men, (int)Math.Round((double)sideStanding * men / sideHere, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Who has how many men to a group, on the field or not. Most of a committed levy goes in
        /// first, for there will be nobody left to dribble in a single group up, and what is held
        /// back is split over the groups left while there is space for them: a regiment kept out of
        /// the fight can still take a wing of men that are on it.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Split(IReadOnlyList<(string Id, int OnTheField)> levies,
            int groups, int perGroup, int slotCount = Slots)
        {
            FormationIndexLayout.ValidateCount(slotCount);
            var given = new Dictionary<string, int>(StringComparer.Ordinal);
            if (levies == null)
            {
                return given;
            }

            // Every levy starts with one group, and a repeated id shares a single entry.
            foreach (var (id, _) in levies)
            {
                given[id] = 1;
            }

            // Without a positive per-group size there is no telling how many groups a levy wants,
            // so each keeps one.
            if (perGroup <= 0)
            {
                return given;
            }

            // groups counts every group the side already has, so only the slots left over are
            // handed out, one at a time. A negative result hands out none.
            for (var spare = slotCount - Math.Max(0, groups); spare > 0; spare--)
            {
                // Each spare goes to the levy with the most men per group so far among those still
                // short of Wanted, the earlier one on a tie. With 8 slots, 6 groups, perGroup 500,
                // A 1200 and B 700, A takes the first. B (700 against A's 600) takes the second,
                // leaving A 2 and B 2.
                var longest = levies
                    .Select((levy, index) => (levy, index))
                    .Where(l => given[l.levy.Id] < Wanted(l.levy.OnTheField, perGroup))
                    .OrderByDescending(l => (double)l.levy.OnTheField / given[l.levy.Id])
                    .ThenBy(l => l.index)
                    .Select(l => l.levy.Id)
                    .FirstOrDefault();
                // Every levy has what it wants, so the remaining slots stay empty.
                if (longest == null)
                {
                    break;
                }

                given[longest]++;
            }

            return given;
        }

        /// <summary>
        /// The groups a levy is dealt once what is still standing at deployment is known: how many
        /// each levy passed into parts, and whether it gave a group up for a regiment of men-at-arms to
        /// share with. What was faster when it was not worth refusing a man a group gave so many of the
        /// levy that a side ended up in groups with nobody to share with and the fight was poorer for
        /// it; and a levy with a group of foot and a group of horse keeps one regardless.
        /// </summary>
        public static TeamGroups AtDeployment(IReadOnlyList<FormationGroup> groups,
            IReadOnlyDictionary<string, int> onTheField, int perGroup, bool onFoot = false,
            int slotCount = Slots, bool horseWings = false)
        {
            FormationIndexLayout.ValidateCount(slotCount);
            if (groups == null)
            {
                throw new ArgumentNullException(nameof(groups));
            }

            if (onTheField == null)
            {
                throw new ArgumentNullException(nameof(onTheField));
            }

            // A group missing from onTheField counts its whole Count as standing.
            int Standing(FormationGroup group) => onTheField.TryGetValue(group.Id, out var men) ? men : group.Count;
            // Only regiments with nobody standing and a standing regiment to share with may yield.
            // The smallest yield first, and the later one on a tie.
            var yielded = groups
                .Select((group, index) => (group, index))
                .Where(g => g.group.Kind == FormationGroupKind.MenAtArms && Standing(g.group) <= 0
                    && HostFor(g.group, groups, Standing, onFoot) != null)
                .OrderBy(g => g.group.Count)
                .ThenByDescending(g => g.index)
                .Select(g => g.group.Id)
                .ToList();
            // Split is told every yielded regiment is out, so it may hand out their slots as well.
            var split = Split(groups.Where(group => group.Kind == FormationGroupKind.Levies)
                .Select(group => (group.Id, Standing(group))).ToList(), groups.Count - yielded.Count, perGroup,
                slotCount);
            var parts = split.Values.Sum(group => group - 1);
            var spareGroups = Math.Max(0, slotCount - groups.Count);
            // Only as many regiments give their slot up as the levy parts need beyond the slots
            // already free. Take never runs short, because Split could hand out no more than the
            // free slots plus every yielded one. With 8 slots, 8 groups and one levy split in 3,
            // that is 2 parts over, so the first 2 step aside.
            var yieldedInTheBattle = yielded.Take(Math.Max(0, parts - spareGroups)).ToList();

            // While the split leaves groups spare, a side's one regiment of horse is given two of them.
            if (horseWings && parts < spareGroups)
            {
                // This needs at least one slot left after the levy parts for the second wing.
                var horse = TheOneRegimentOfHorse(groups, Standing, onFoot);
                if (horse != null)
                {
                    // A copy with the same ordinal comparer leaves Split's result as it was. Parts
                    // counts horse regiments as well as levies, so the 2 takes effect in Plan.
                    var widened = split.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                    widened[horse.Id] = 2;
                    split = widened;
                }
            }

            return new TeamGroups(split,
                Plan(groups, split, yieldedInTheBattle, Standing, onFoot, slotCount), yieldedInTheBattle);
        }

        /// <summary>
        /// Where every group fights. A levy that passed into more than one is read off for each of
        /// them; what was in one wing is still in one wing. A levy whose group yielded to a regiment of
        /// men-at-arms belongs there rather than with the other farmers but declares its own wings, so
        /// the one coming back up into a wing says what sort of group it is.
        /// </summary>
        public static IReadOnlyList<FormationAssignment> Plan(IReadOnlyList<FormationGroup> groups,
            IReadOnlyDictionary<string, int> split, int slotCount = Slots)
        {
            return Plan(groups, split, Array.Empty<string>(), group => group.Count, false, slotCount);
        }

        private static IReadOnlyList<FormationAssignment> Plan(IReadOnlyList<FormationGroup> groups,
            IReadOnlyDictionary<string, int> split, IReadOnlyCollection<string> yielded,
            Func<FormationGroup, int> standing, bool onFoot, int slotCount)
        {
            if (groups == null)
            {
                throw new ArgumentNullException(nameof(groups));
            }

            // The common case stays what it was: every group where it is wanted.
            var declared = FormationSlots.Plan(groups, slotCount);
            // A null split counts as no split.
            if (yielded.Count == 0 && (split == null || !groups.Any(g => Parts(g, split) > 1)))
            {
                return declared;
            }

            // Yielded regiments take no slot of their own. Every other group is expanded into its
            // parts, and the first part keeps the plain id.
            var fighting = groups.Where(g => !yielded.Contains(g.Id)).ToList();
            var parts = new List<FormationGroup>();
            foreach (var group in fighting)
            {
                for (var part = 1; part <= PartsOf(group, split); part++)
                {
                    parts.Add(group with { Id = PartId(group.Id, part) });
                }
            }

            // More parts than slots falls back to the plain plan, dropping both the split and the
            // yielding.
            if (parts.Count > slotCount)
            {
                return declared;
            }

            // Group ids must be distinct, as ToDictionary throws on a repeat.
            var headed = declared.ToDictionary(a => a.Id, a => a.Declares, StringComparer.Ordinal);
            // Every part declares what its whole levy declared and shares with nobody.
            var wings = FormationSlots.Plan(parts, slotCount)
                .Select(a => a with { Declares = headed[LevyOf(a.Id)], SharesWith = null })
                .ToDictionary(a => a.Id, StringComparer.Ordinal);

            var assignments = new List<FormationAssignment>();
            // Output keeps the groups' order, with a split group's parts side by side.
            foreach (var group in groups)
            {
                if (yielded.Contains(group.Id))
                {
                    // A yielded group takes the slot of its host's first part but keeps its own
                    // declaration. The host is sought among fighting groups only.
                    var host = HostFor(group, fighting, standing, onFoot)
                        ?? throw new InvalidOperationException(group.Id + " gave its group up with nobody to share with");
                    assignments.Add(new FormationAssignment(group.Id, wings[host.Id].Slot,
                        headed[group.Id], host.Id));
                }
                else
                {
                    for (var part = 1; part <= PartsOf(group, split); part++)
                    {
                        assignments.Add(wings[PartId(group.Id, part)]);
                    }
                }
            }

            return assignments;
        }

        /// <summary>
        /// The regiment of men-at-arms a group that gave its own up stands in with.
        /// </summary>
        private static FormationGroup HostFor(FormationGroup group, IReadOnlyList<FormationGroup> groups,
            Func<FormationGroup, int> standing, bool onFoot)
        {
            // When the side fights on foot, both families are read after Dismounted.
            var said = FormationSlots.Family(onFoot ? FormationSlots.Dismounted(group.Natural) : group.Natural);

            // Men-at-arms still standing: those of the same family first, then the nearest in tier,
            // then the largest, then the first in order.
            var home = groups
                .Select((g, index) => (host: g, index))
                .Where(h => h.host.Id != group.Id && h.host.Kind == FormationGroupKind.MenAtArms && standing(h.host) > 0)
                .OrderBy(h => FormationSlots.Family(onFoot ? FormationSlots.Dismounted(h.host.Natural) : h.host.Natural) == said ? 0 : 1)
                .ThenBy(h => Math.Abs((long)h.host.Tier - group.Tier))
                .ThenByDescending(h => h.host.Count)
                .ThenBy(h => h.index)
                .Select(h => h.host)
                .FirstOrDefault();
            // Null when no other men-at-arms has anyone standing.
            return home;
        }

        // A part's name is its levy's name with the part number after the mark; the first part keeps
        // the plain name.
        public static string PartId(string levyId, int part) => part <= 1 ? levyId : levyId + PartMark + part;

        /// <summary>
        /// What a group's name is before it was divided, so meeting an enemy levy is read the same way
        /// - heads of levies and their kits are the levy's, not each half's - divided or not.
        /// </summary>
        public static string LevyOf(string id)
        {
            // PartId("north", 3) is "north#3", and this gives "north" back; an id with no mark
            // comes back unchanged.
            var mark = id.IndexOf(PartMark);
            return mark < 0 ? id : id.Substring(0, mark);
        }

        /// <summary>
        /// What each of these gets: the men spread over them, whether that is one side's wave over the
        /// regiments it was marched in with or what a levy that was dealt more than one group is read
        /// off for. Round robin, so the first ones take the remainder.
        /// </summary>
        public static IReadOnlyList<int> Shares(int men, int groups)
        {
            // Fewer than one group gives an empty list, and negative men are spread as zero.
            if (groups < 1)
            {
                return Array.Empty<int>();
            }

            men = Math.Max(0, men);
            // 10 men over 3 gives 4, 3, 3; the shares always sum to men.
            return Enumerable.Range(0, groups)
                .Select(g => men / groups + (g < men % groups ? 1 : 0))
                .ToList();
        }

        /// <summary>
        /// What each of these is headed in with once what has fallen out of the fight is known. Each
        /// group takes its share of them; whoever stands in a group that is already full, or in none of
        /// these, goes to the first group that still has room, and to the last once none has.
        /// </summary>
        public static IReadOnlyList<int> Deal(IReadOnlyList<int> standingIn, IReadOnlyList<int> groups)
        {
            if (standingIn == null || groups == null || groups.Count == 0)
            {
                // With no groups the input is copied back unchanged, and a null input gives an
                // empty list.
                return standingIn?.ToList() ?? new List<int>();
            }

            // The quotas spread the entries themselves over the groups, so they sum to
            // standingIn.Count and every entry uses up exactly one.
            var left = Shares(standingIn.Count, groups.Count).ToArray();
            var dealt = new int[standingIn.Count];
            var unstood = new List<int>();
            // First pass: an entry keeps its group while that group's quota lasts; the rest wait.
            for (var i = 0; i < standingIn.Count; i++)
            {
                var index = IndexOf(groups, standingIn[i]);
                if (index >= 0 && left[index] > 0)
                {
                    left[index]--;
                    dealt[i] = groups[index];
                }
                else
                {
                    unstood.Add(i);
                }
            }

            var at = 0;
            foreach (var i in unstood)
            {
                // Second pass fills quotas from the first group on, stopping at the last. With
                // standingIn 3,3,3,5 and groups 3,5 the quotas are 2 and 2, the third 3 moves, and
                // the result is 3,3,5,5.
                while (at < groups.Count - 1 && left[at] == 0)
                {
                    at++;
                }

                left[at]--;
                dealt[i] = groups[at];
            }

            return dealt;
        }

        /// <summary>
        /// The group of a split levy that takes its reinforcements: the one with the fewest still
        /// standing, the lowest on a tie. With none of them standing it is left to the regiment rules.
        /// </summary>
        public static int Reinforcement(IReadOnlyList<int> groups, IReadOnlyDictionary<int, int> standing,
            int slotCount = Slots)
        {
            FormationIndexLayout.ValidateCount(slotCount);
            if (groups == null || groups.Count == 0)
            {
                throw new ArgumentException("a split levy has groups", nameof(groups));
            }

            if (standing == null)
            {
                // Without standing counts the first group takes them.
                return groups[0];
            }

            // Groups absent from standing or with nobody standing are left out.
            var thinnest = groups
                .Where(g => standing.TryGetValue(g, out var men) && men > 0)
                .OrderBy(g => standing[g])
                .ThenBy(g => g)
                .ToList();
            return thinnest.Count > 0
                ? thinnest[0]
                : RegimentReinforcement.Formation(groups[0], standing, slotCount);
        }

        // Deals a split levy's groups out in turn, so each gets as many as the others.
        public sealed class Dealer
        {
            private readonly IReadOnlyList<int> _groups;
            private readonly int[] _dealt;

            public Dealer(IReadOnlyList<int> groups)
            {
                if (groups == null || groups.Count == 0)
                {
                    throw new ArgumentException("a split levy has groups", nameof(groups));
                }

                _groups = groups;
                _dealt = new int[groups.Count];
            }

            /// <summary>
            /// The group dealt next: whichever one has been dealt fewest so far, the first on a tie.
            /// </summary>
            public int Next()
            {
                // Counts start equal, so groups come out in order and cycle: 2,5,6 gives 2,5,6,2
                // and so on.
                var picked = 0;
                for (var part = 1; part < _dealt.Length; part++)
                {
                    if (_dealt[part] < _dealt[picked])
                    {
                        picked = part;
                    }
                }

                _dealt[picked]++;
                return _groups[picked];
            }
        }

        private static int Wanted(int onTheField, int perGroup)
        {
            // Ceiling division: 1001 with 500 gives 3, and zero or fewer men want one.
            return onTheField <= perGroup ? 1 : (onTheField + perGroup - 1) / perGroup;
        }

        private static int Parts(FormationGroup group, IReadOnlyDictionary<string, int> split)
        {
            // Only levies and horse regiments can take more than one part. A missing entry or a
            // value of 1 or less means one.
            return group.Kind == FormationGroupKind.Levies || IsHorse(group) ? split.TryGetValue(group.Id, out var parts) && parts > 1 ? parts : 1 : 1;
        }

        // A regiment of men-at-arms whose natural place is with the cavalry.
        private static bool IsHorse(FormationGroup group)
        {
            return group.Kind == FormationGroupKind.MenAtArms && FormationSlots.Family(group.Natural) == FormationSlot.Cavalry;
        }

        /// <summary>
        /// The side's one regiment of horse, when it has one: it is given a wing of its own so it is in
        /// the fight once the side's foot men are out of it, instead of standing there watching a
        /// levy's group where another horseman is wanted. More than one regiment and what the others
        /// are read off have to stand together, and under enough of them is not enough to be worth a
        /// whole wing.
        /// </summary>
        private static FormationGroup TheOneRegimentOfHorse(IReadOnlyList<FormationGroup> groups,
            Func<FormationGroup, int> standing, bool onFoot)
        {
            if (onFoot)
            {
                return null;
            }

            var horse = groups.Where(g => IsHorse(g) && standing(g) > 0).ToList();
            // Only exactly one standing horse regiment with at least 30 standing qualifies.
            return horse.Count == 1 && standing(horse[0]) >= FewestForTwoWings ? horse[0] : null;
        }

        private static int PartsOf(FormationGroup group, IReadOnlyDictionary<string, int> split)
        {
            // A null split means every group is whole.
            return split == null ? 1 : Parts(group, split);
        }

        private static int IndexOf(IReadOnlyList<int> groups, int index)
        {
            for (var i = 0; i < groups.Count; i++)
            {
                if (groups[i] == index)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
