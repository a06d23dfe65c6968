using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>How your men act in a battle you did not start. One pass per decision, a function of
    /// the battle and of what the previous pass remembered (ADR-026).</summary>
    public static class AllyBattlePlan
    {
        /// <summary>Where the line is breaking (ADR-025): well beaten, but still on its feet.</summary>
        public const double BreakingShare = 0.6;

        /// <summary>How long a group keeps drawing off before it counts as re-formed.</summary>
        public const float PullBackSeconds = 15f;

        /// <summary>How long a group reads as re-forming before it goes back in.</summary>
        public const float RegroupSeconds = 10f;

        /// <summary>How near, in metres, an enemy's edge has to be for a group to count as in the
        /// fight or closing (ADR-026).</summary>
        public const float EngageReach = 10f;

        /// <summary>How many seconds off a charge counts as about to reach the line (ADR-027).</summary>
        public const float MeleeSeconds = 5f;

        /// <summary>How soon, in seconds, an enemy has to be able to reach a group for it to read
        /// as closing.</summary>
        public const float ClosingSeconds = 5f;

        /// <summary>What counts as significant enemy power. Same threshold as
        /// <see cref="AllyCommand"/> (ADR-027).</summary>
        public const float SignificantPower = 0.2f;

        /// <summary>One pass of the plan: every group of yours gets a role and the reason for it,
        /// and the memory to read back next pass. Once the fight has started it stays started;
        /// before that, nothing goes in until <see cref="WhyTheFightStarts"/> gives a reason.
        /// With <paramref name="reinforceOwnFront"/>, a reserve also goes in when the main foot
        /// is engaged and breaking (ADR-026, ADR-035).</summary>
        public static AllyPlanPass Decide(AllyStep step, IReadOnlyList<AllyUnit> units, HisArmy him,
                                          AllyPlanMemory memory, float now, bool reinforceOwnFront = false)
        {
            // Nothing is ordered without groups, an enemy army or a step. The memory given comes
            // back as it was, so a skipped pass loses nothing.
            if (units == null || units.Count == 0 || him == null || step == AllyStep.None)
                return new AllyPlanPass(Array.Empty<AllyOrder>(), memory, null);

            // Once the fight has started it has started (ADR-036).
            var fightIsOn = memory?.FightIsOn ?? false;

            // The reason is only asked for before the fight is on. Afterwards it stays null, and
            // foot that engages are captioned "the fight is on".
            var starts = fightIsOn ? null : WhyTheFightStarts(units, him);
            // Written back through the memory, this makes the fight stay on for good: next pass
            // fightIsOn is true, and so is this.
            var engaged = fightIsOn || starts != null;

            // The main foot and reserve come from last pass's memory, so they stay fixed while
            // their groups stand. They are not re-ranked by size every pass.
            var (mainFoot, reserve) = FootOf(step, units, memory);
            // This only reads as breaking when a reserve exists to answer it. With no reserve, no
            // group acts on it.
            var ownFrontBreaking = reinforceOwnFront && reserve != null && units.Any(u => u.Slot == mainFoot
                && u.Engaged && IsBreaking(u.Men, u.PeakMen));

            var knightsKeepBy = KnightsKeepBy(units, mainFoot, memory?.KnightsBy);

            var foot = new Foot(
                Left: units.Any(IsTheirFoot),
                Fighting: units.Any(u => IsTheirFoot(u) && u.Engaged),
                OthersFighting: units.Any(u => !u.Knights && u.Men > 0 && u.Engaged));

            // Every group is read on its own.
            var orders = new List<AllyOrder>(units.Count);
            // Orders go out by slot, whatever order the units came in, so two passes over the same
            // battle read alike.
            foreach (var unit in units.OrderBy(u => u.Slot))
            {
                AllyMemory was = null;
                // With no memory, or no record for this slot, `was` stays null, and the group is
                // read as new.
                memory?.Groups.TryGetValue(unit.Slot, out was);
                var (role, caption) = RoleOf(
                    step, unit, him, was, now, engaged, starts, foot, unit.Slot == reserve,
                    ownFrontBreaking);
                orders.Add(new AllyOrder(unit.Slot, role, caption));
            }

            // The reserve is remembered only while it is still held back. Once it goes in, the
            // memory drops it, and FootOf never makes it the reserve again.
            var heldBack = orders.Any(o => o.Slot == reserve && o.Role == AllyRole.Reserve);

            // The groups' memory is rebuilt from this pass's orders. A group absent this pass
            // loses its record.
            return new AllyPlanPass(orders, new AllyPlanMemory(
                Remember(memory?.Groups, orders, now), mainFoot,
                heldBack ? reserve : null, engaged, knightsKeepBy), starts);
        }

        /// <summary>Whether something is close enough to a group to count as in its reach, in
        /// metres. A reach of zero or less, or an endless one, counts as no reach at all
        /// (ADR-035).</summary>
        public static bool InReach(float enemyApart, float reach)
            => reach > 0 && !float.IsInfinity(reach) && enemyApart <= reach;

        /// <summary>Which of your units the knights keep by: the main foot when there is one, else
        /// the one they kept by last pass while it still stands, else your largest group that is
        /// not knights, or <c>null</c> when none is left (ADR-026, ADR-037).</summary>
        public static int? KnightsKeepBy(IReadOnlyList<AllyUnit> units, int? mainFoot, int? kept)
        {
            // Where a main foot exists, the knights always keep by it, whatever they kept by
            // before.
            if (mainFoot != null) return mainFoot;

            var own = (units ?? Array.Empty<AllyUnit>()).Where(u => !u.Knights && u.Men > 0).ToList();
            // A kept unit counts only while it is still non-knight and has men. A null `kept`
            // never matches.
            if (own.Any(u => u.Slot == kept)) return kept;

            // Ties in size go to the lowest slot, so the choice does not flicker between equal
            // groups.
            return own
                .OrderByDescending(u => u.Men)
                .ThenBy(u => u.Slot)
                .Select(u => (int?)u.Slot)
                .FirstOrDefault();
        }

        /// <summary>Which of his groups is in the fight, or <c>null</c> while none of it is
        /// (ADR-025, ADR-026, ADR-037). <paramref name="kept"/> is the one chosen last pass; it
        /// stays while it is still fighting, else the largest fighting group is taken.</summary>
        public static int? WhereHisMenFight(IReadOnlyList<HisGroup> his, int? kept = null)
        {
            var melee = (his ?? Array.Empty<HisGroup>()).Where(g => g.Engaged && g.Men > 0).ToList();
            // The group chosen last pass wins over a larger one, as long as it is still engaged
            // with men.
            if (melee.Any(g => g.Slot == kept)) return kept;

            return melee
                .OrderByDescending(g => g.Men)
                .ThenBy(g => g.Slot)
                .Select(g => (int?)g.Slot)
                .FirstOrDefault();
        }

        /// <summary>Their largest engaged foot or horse group that is breaking, for a spare group to
        /// go toward (ADR-026, ADR-037). <c>null</c> while no such group is breaking.</summary>
        public static int? WhereHisLineBreaks(IReadOnlyList<HisGroup> his)
        {
            // Only engaged foot or horse count, and only past the breaking share. With a peak of
            // 100, 60 men is breaking and 61 is not.
            return (his ?? Array.Empty<HisGroup>())
                .Where(g => g.Engaged && g.Men > 0
                    && g.Kind is PhysicalClass.Infantry or PhysicalClass.Cavalry
                    && IsBreaking(g.Men, g.PeakMen))
                .OrderByDescending(g => g.Men)
                .ThenBy(g => g.Slot)
                .Select(g => (int?)g.Slot)
                .FirstOrDefault();
        }

        /// <summary>A point as it sits relative to a middle and a facing (ADR-026): how far across
        /// the facing and how far along it. Kept in plain numbers instead of a vector type.</summary>
        public static (float Across, float Depth) Offset(
            (float X, float Y) point, (float X, float Y) middle, (float X, float Y) facing)
        {
            // `s` and `c` are the facing's X and Y once made unit length. With facing (0,1), a
            // point (3,4) from the middle reads Across 3, Depth 4.
            var (s, c) = Unit(facing);
            var (x, y) = (point.X - middle.X, point.Y - middle.Y);

            return (
                Across: x * c - y * s,
                Depth: x * s + y * c);
        }

        /// <summary>Where that relative position sits in the field: the inverse of
        /// <see cref="Offset"/>, about the same middle and facing.</summary>
        public static (float X, float Y) Point(
            (float Across, float Depth) offset, (float X, float Y) middle, (float X, float Y) facing)
        {
            // This turns the other way. With facing (1,0), an offset of Across -4, Depth 3 comes
            // back as (3,4).
            var (s, c) = Unit(facing);
            return (
                X: middle.X + offset.Across * c + offset.Depth * s,
                Y: middle.Y - offset.Across * s + offset.Depth * c);
        }

        /// <summary>Which way a group goes to come in on the end of their line rather than its
        /// middle: the end their foot already stands beyond, if it does (ADR-035). Otherwise
        /// <paramref name="hisHorseRight"/>, where any of their cavalry is, decides: away from it,
        /// and with none, the right.</summary>
        public static FlankSide OuterFlank(float footRight, float hisHalfWidth, float? hisHorseRight)
        {
            // Only a foot standing strictly beyond the half-width decides. With a half-width of
            // 50, -60 gives Left, and exactly 50 falls through.
            if (Math.Abs(footRight) > hisHalfWidth) return footRight > 0 ? FlankSide.Right : FlankSide.Left;

            // A null or non-positive horse position goes Right.
            return hisHorseRight is > 0 ? FlankSide.Left : FlankSide.Right;
        }

        // ---------------------------------------------------------------- foot

        /// <summary>Which of your foot is the main foot this pass, and which is the reserve, as
        /// slot numbers. Without memory the largest is the main foot and, at
        /// <see cref="AllyStep.FightBesideWithReserve"/>, the next largest the reserve. With memory
        /// a reserve still standing stays the reserve, and the main foot of last pass stays while it
        /// stands; otherwise the largest other foot takes its place, and with none left the reserve
        /// becomes the main foot (ADR-026, ADR-035, ADR-037).</summary>
        static (int? MainFoot, int? Reserve) FootOf(
            AllyStep step, IReadOnlyList<AllyUnit> units, AllyPlanMemory memory)
        {
            // Largest first, ties to the lowest slot. Knights and empty groups are never foot
            // here.
            var theirFoot = units.Where(IsTheirFoot).OrderByDescending(u => u.Men).ThenBy(u => u.Slot)
                .Select(u => u.Slot).ToList();

            // The first pass, with no memory, is the only time a reserve is picked. Later passes
            // only keep or drop it.
            if (memory == null)
                return (theirFoot.Count > 0 ? (int?)theirFoot[0] : null,
                    step == AllyStep.FightBesideWithReserve && theirFoot.Count >= 2
                        ? (int?)theirFoot[1] : null);

            // A remembered reserve stays only while it is still standing foot.
            var weld = memory.Reserve is int from && theirFoot.Contains(from) ? from : (int?)null;

            // The main foot can never be the reserve too. The fallback is the largest foot that is
            // not the reserve.
            var kept = memory.MainFoot is int previous && theirFoot.Contains(previous) && previous != weld
                ? (int?)previous
                : theirFoot.Where(slot => slot != weld).Cast<int?>().FirstOrDefault();

            // When the reserve is the only foot left, it becomes the main foot and the reserve
            // slot is emptied.
            return kept == null && weld != null ? (weld, null) : (kept, weld);
        }

        static bool IsTheirFoot(AllyUnit unit) => unit.Kind == PhysicalClass.Infantry
                                                  && !unit.Knights && unit.Men > 0;

        // ---------------------------------------------------------------- roles

        /// <summary>One unit's role and the reason it has, read with its own record forward: a group
        /// that was pulled back is still drawing off or still reforming until its time runs out.
        /// <paramref name="fightIsOn"/> is what the battle has come to, not what this group sees
        /// (ADR-026, ADR-036).</summary>
        static (AllyRole Role, string Caption) RoleOf(
            AllyStep step, AllyUnit unit, HisArmy him, AllyMemory was,
            float now, bool fightIsOn, string starts,
            Foot foot, bool isReserve, bool ownLineBreaking)
        {
            // A pull-back always runs its full time, whatever the step. Pulled back at 100, it
            // draws off until 115, then reads Regroup.
            if (was?.Role == AllyRole.PullBack)
            {
                // The switch to Regroup gives it a new start time in Remember. So re-forming runs
                // from 115 to 125: 15 seconds, then 10.
                return now - was.Since < PullBackSeconds
                    ? (AllyRole.PullBack, "it is drawing off to re-form")
                    : (AllyRole.Regroup, "it has drawn off and re-forms");
            }

            // After the regroup time the group falls through to the ordinary roles below.
            if (was?.Role == AllyRole.Regroup && now - was.Since < RegroupSeconds)
                return (AllyRole.Regroup, "it is re-forming");

            // A group that was ever pulled back, or is re-forming, is never pulled back again,
            // however hurt it is.
            var wasInTheFight = was?.PulledBack == true || was?.Role == AllyRole.Regroup;
            // Badly hurt groups are pulled back only at this step, and only foot or horse. Archers
            // and horse archers never are.
            if (step == AllyStep.FightBesideWithReserve && !wasInTheFight
                && unit.Kind is PhysicalClass.Infantry or PhysicalClass.Cavalry
                && AllyCommand.IsBadlyHurt(unit.Men, unit.PeakMen))
            {
                return (AllyRole.PullBack,
                    $"it is down to {unit.Men} of {unit.PeakMen}");
            }

            // Knights are read before their kind, so a knight group's kind never decides its role.
            if (unit.Knights)
            {
                // Without any foot of their own, the knights go in as soon as anyone is fighting
                // or your line is gone.
                if (!foot.Left)
                {
                    // No foot of theirs for them to ride with: they ride with your men or theirs
                    // (ADR-020, ADR-035).
                    if (was?.Role == AllyRole.Engage) return (AllyRole.Engage, "they are in the fight");
                    if (unit.Engaged) return (AllyRole.Engage, "an enemy has reached them");
                    if (him.Fighting) return (AllyRole.Engage, "your men are in the fight");
                    if (foot.OthersFighting) return (AllyRole.Engage, "their army's men are in the fight");
                    if (!him.HasLine) return (AllyRole.Engage, "you have no line left");
                    return (AllyRole.KeepWithTheirFoot,
                        "they have no foot of their own and go in with your men or theirs");
                }

                // Any engaged group of theirs starts the fight itself. So this is reached only
                // while none is engaged.
                if (!fightIsOn) return (AllyRole.KeepLevel, "the fight has not started");

                // Once in, knights stay in. The engagement is kept from last pass even after
                // contact ends.
                if (was?.Role == AllyRole.Engage) return (AllyRole.Engage, "they are in the fight");
                if (unit.Engaged) return (AllyRole.Engage, "an enemy has reached them");
                if (!foot.Fighting) return (AllyRole.KeepWithTheirFoot, "their foot has not reached the enemy yet");
                return (AllyRole.Engage, "their foot is in the fight");
            }

            switch (unit.Kind)
            {
                // Horse archers skirmish from the first pass, before the fight and whatever their
                // memory.
                case PhysicalClass.RangedCavalry:
                    return (AllyRole.Skirmish, "horse archers skirmish");

                case PhysicalClass.Ranged:
                    if (fightIsOn)
                        return (AllyRole.Skirmish, "archers take a place at range and shoot");

                    // Before the fight, a group that began skirmishing keeps skirmishing even once
                    // the enemy draws off.
                    if (was?.Role == AllyRole.Skirmish) return (AllyRole.Skirmish, "they shoot from range");
                    // An enemy already within their bows' reach (ADR-026).
                    if (InReach(unit.EnemyApart, unit.Reach))
                        return (AllyRole.Skirmish, $"the enemy is {unit.EnemyApart:0} m off, within their bows' reach of {unit.Reach:0} m");
                    // An enemy about to reach them (ADR-027).
                    if (unit.Closing) return (AllyRole.Skirmish, "enemy foot or horse are about to reach them");
                    return (AllyRole.KeepLevel, "archers stand with their army and shoot what comes in range");

                case PhysicalClass.Cavalry:
                    // Cavalry hold the flank until the fight is on, and only then go in.
                    if (!fightIsOn) return (AllyRole.GuardFlank, "the fight has not started");
                    if (unit.Engaged) return (AllyRole.Engage, "an enemy is on it");
                    // Nothing of yours to strike at the side of (ADR-026, ADR-037).
                    if (!him.HasFoe) return (AllyRole.Engage, "the fight is on");
                    return (AllyRole.StrikeHisFoe, "your men are fighting");

                default:
                    // Their foot (ADR-025).
                    if (isReserve)
                    {
                        if (unit.Engaged) return (AllyRole.Engage, "an enemy reached it");
                        // The one threat with no answer: your line breaking (ADR-020).
                        if (him.Breaking) return (AllyRole.StrikeAtTheBreak, "your line is breaking");
                        // Their own main foot breaking in the fight (ADR-037).
                        if (ownLineBreaking) return (AllyRole.StrikeAtTheBreak, "their own main foot is breaking");
                        // Withdrawn, there is no line left to hold and no break to exploit (ADR-035).
                        if (!him.HasLine) return (AllyRole.Engage, "you have no line left");
                        return (AllyRole.Reserve, "held back fresh for where your line breaks");
                    }

                    if (unit.Engaged) return (AllyRole.Engage, "an enemy is on it");

                    // A reserve that struck is no longer the reserve next pass. It reaches here
                    // and keeps striking.
                    if (was?.Role == AllyRole.StrikeAtTheBreak)
                        return (AllyRole.StrikeAtTheBreak, "it went in to support the breaking line");

                    if (!fightIsOn)
                        return (AllyRole.KeepLevel,
                            $"you have not engaged yet");

                    // `starts` is set only on the pass the fight begins. After that the caption is
                    // the fixed one.
                    return (AllyRole.Engage, starts ?? "the fight is on");
            }
        }

        // ---------------------------------------------------------------- charging

        /// <summary>Why the fight has started, for the report, or <c>null</c> while it has not:
        /// you have no line left, your men are fighting, one of their groups is fighting, your line
        /// is about to meet the enemy, or their foot is (ADR-027).</summary>
        public static string WhyTheFightStarts(IReadOnlyList<AllyUnit> units, HisArmy him)
        {
            // Your line being gone comes first, so a missing army also reads as no line left.
            if (him == null || !him.HasLine) return "you have no line left";
            if (him.Fighting) return "your men are fighting";

            var ours = (units ?? Array.Empty<AllyUnit>()).OrderBy(u => u.Slot).ToList();

            var on = ours.FirstOrDefault(u => u.Engaged);
            // Slots count from zero. The report counts groups from one.
            if (on != null) return $"their group {on.Slot + 1} is fighting";

            if (him.Closing) return "your line is about to meet the enemy";

            // Only their foot closing starts the fight. Their archers or horse closing do not.
            var foot = ours.FirstOrDefault(u => u.Closing && IsTheirFoot(u));
            return foot != null ? $"their group {foot.Slot + 1} is about to meet the enemy" : null;
        }

        /// <summary>Melee that counts as closing rather than some unit only crossing the field: it
        /// is melee, and it brings more than <see cref="SignificantPower"/> of your strength, or
        /// you have no strength left. Same threshold as <see cref="AllyCommand"/> (ADR-027).</summary>
        public static bool CountsForClosing(bool enemyIsMelee, float enemyPower, float ownPower)
            => enemyIsMelee && (ownPower <= 0 || enemyPower > ownPower * SignificantPower);

        /// <summary>Whether a group is in the fight: men of it are in melee, or an enemy's edge is
        /// within <see cref="EngageReach"/> (ADR-026).</summary>
        public static bool IsFighting(int menInMelee, float edgeGap)
            => menInMelee > 0 || edgeGap <= EngageReach;

        /// <summary>Whether an enemy is closing on a group: its edge is within
        /// <see cref="EngageReach"/>, or it can reach the group within
        /// <see cref="ClosingSeconds"/> (ADR-026, ADR-027).</summary>
        public static bool IsClosing(float edgeGap, float secondsToContact)
            => edgeGap <= EngageReach || secondsToContact <= ClosingSeconds;

        // ---------------------------------------------------------------- reading the enemy

        /// <summary>How soon something closing on a group at the speed given gets there (ADR-026,
        /// ADR-027). Zero once it is already there, however fast it is; with no speed of its own,
        /// it never gets there.</summary>
        public static float SecondsToContact(float edgeGap, float enemyTopSpeed)
        {
            // A gap of zero or less is contact, even at speed zero.
            if (edgeGap <= 0) return 0;
            // With a gap of 20 m at 4 m/s, contact is 5 s off, which just counts as closing. At no
            // speed the time is endless, and only the reach can count.
            return enemyTopSpeed > 0 ? edgeGap / enemyTopSpeed : float.PositiveInfinity;
        }

        /// <summary>The gap between two formations' edges (ADR-026): centre to centre, less the two
        /// half-extents along the way, each seen in its own width and facing. The larger of the two
        /// readings is kept. Zero when they are in contact or interlocking.</summary>
        public static float EdgeGap((float X, float Y) middle, (float X, float Y) facing,
                                    float width, float depth,
                                    (float X, float Y) other, (float X, float Y) otherFacing,
                                    float otherWidth, float otherDepth)
            => Math.Max(
                GapInItsFrame(middle, facing, width, depth,
                    other, otherFacing, otherWidth, otherDepth),
                GapInItsFrame(other, otherFacing, otherWidth, otherDepth,
                    middle, facing, width, depth));

        /// <summary>The gap between the edges as seen in this formation's frame: the other's extents
        /// are turned into this facing and taken off the offset between the two middles, across and
        /// in depth (ADR-026).</summary>
        static float GapInItsFrame((float X, float Y) middle, (float X, float Y) facing,
                                   float width, float depth,
                                   (float X, float Y) other, (float X, float Y) otherFacing,
                                   float otherWidth, float otherDepth)
        {
            // Each reading puts the other inside the box that encloses it in this frame. The gap
            // can only come out too small, so EdgeGap keeps the larger of the two.
            var (s, c) = Unit(facing);
            var (os, oc) = Unit(otherFacing);
            // `across` is |cos| of the angle between the facings, `deep` is |sin|. Same facing
            // gives 1 and 0; square to each other gives 0 and 1, and width and depth swap.
            var across = Math.Abs(os * s + oc * c);
            var deep = Math.Abs(os * c - oc * s);

            var otherAcross = otherWidth / 2 * across + otherDepth / 2 * deep;
            var otherDeep = otherWidth / 2 * deep + otherDepth / 2 * across;

            var taking = Offset(other, middle, facing);
            // With middles 30 m apart in depth and both 10 m deep, the depth gap is 30 - 5 - 5 =
            // 20. Overlap clamps to zero.
            var gapAcross = Math.Max(0, Math.Abs(taking.Across) - (width / 2 + otherAcross));
            var gapDeep = Math.Max(0, Math.Abs(taking.Depth) - (depth / 2 + otherDeep));

            // When both axes are open, the gap is the corner-to-corner distance, not either axis
            // alone.
            return (float)Math.Sqrt(gapAcross * gapAcross + gapDeep * gapDeep);
        }

        /// <summary>A direction made one long; a direction too short to tell counts as straight
        /// ahead.</summary>
        static (float X, float Y) Unit((float X, float Y) vector)
        {
            // The length is worked in double. A NaN length also fails the test below, so it reads
            // as straight ahead.
            var length = Math.Sqrt((double)vector.X * vector.X + (double)vector.Y * vector.Y);
            if (!(length > 1e-6)) return (0f, 1f);
            return ((float)(vector.X / length), (float)(vector.Y / length));
        }

        // ---------------------------------------------------------------- memory

        /// <summary>Writes the groups ordered this pass back to the memory, each with the time their
        /// current role has been in place--read back next pass to count how long a group has been
        /// drawing off. A group whose role did not change keeps its time, so one that has drawn off
        /// long enough to count as re-formed genuinely counts, next pass and after. Once pulled back,
        /// a group stays marked as such.</summary>
        public static IReadOnlyDictionary<int, AllyMemory> Remember(
            IReadOnlyDictionary<int, AllyMemory> memory, IReadOnlyList<AllyOrder> orders, float now)
        {
            // The old memory is never changed. Each pass builds a new dictionary.
            var groups = new Dictionary<int, AllyMemory>();
            foreach (var order in orders ?? Array.Empty<AllyOrder>())
            {
                // What this group was last pass, if anything.
                var was = default(AllyMemory);
                if (memory != null) memory.TryGetValue(order.Slot, out was);
                var pulledBack = was?.PulledBack == true
                    || order.Role is AllyRole.PullBack or AllyRole.Regroup;

                // An unchanged role keeps its first time, which lets the timers run out. Any
                // change of role starts the clock again at now.
                groups[order.Slot] = was != null && was.Role == order.Role
                    ? was with {PulledBack = pulledBack}
                    : new AllyMemory(order.Role, now, pulledBack);
            }
            return groups;
        }

        /// <summary>Whether a group has fallen to <see cref="BreakingShare"/> of its peak or below
        /// (ADR-025); only a group of at least ten men at its peak counts.</summary>
        public static bool IsBreaking(int men, int peakMen) => peakMen >= 10 && men <= peakMen * BreakingShare;

        /// <summary>What your foot is doing this pass: whether any is left, whether it is in the
        /// fight, and whether any other group that is not knights is.</summary>
        sealed record Foot(bool Left, bool Fighting, bool OthersFighting);
    }
}
