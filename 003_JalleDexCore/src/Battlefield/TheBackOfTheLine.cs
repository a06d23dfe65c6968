namespace JalleDex.Core.Battlefield
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// What the king's overseer calls when an enemy goes in against the back of the king's line.
    /// </summary>
    /// <remarks>
    /// The line is out in front and fighting, and the king is somewhere behind it. If the men behind it break, the
    /// king has no line left.
    ///
    /// A man goes at what comes at the back of the line only when what he takes with him can answer what stands with
    /// the enemy, he is not too far from his place, and he would not go alone into the enemy's army. Men stand
    /// together when they are within thirty metres of each other, now and at the last looking.
    /// </remarks>
    public static class TheBackOfTheLine
    {
        /// <summary>The furthest from the back of its line that a man can be held with it overnight (m).</summary>
        public const float KeepOnShare = 2f;

        /// <summary>
        /// How old the last looking can be and still be compared with this one (s).
        /// </summary>
        public const float LastPassSeconds = 2f;

        /// <summary>
        /// Was he in the same place a looking ago? Nothing is held over when there was no looking of him to compare - a
        /// decision built from one looking does not hold anything over.
        /// </summary>
        public static List<BackThreat> OverTwoPasses(IReadOnlyList<BackThreat> now, IReadOnlyList<BackThreat> last, float sinceLast)
        {
            var result = new List<BackThreat>(now != null ? now.Count : 0);
            // A zero, negative or over-two-second gap, or no last looking at all, leaves every
            // Before null, so nothing is held over.
            bool recent = last != null && sinceLast > 0f && sinceLast <= LastPassSeconds;
            foreach (BackThreat e in now ?? Array.Empty<BackThreat>())
            {
                BackSeen? before = null;
                if (recent)
                {
                    foreach (BackThreat l in last)
                    {
                        // Only the first earlier sighting with this Id and men left is taken; a
                        // dead earlier sighting counts as no looking.
                        if (l.Id == e.Id && l.Men > 0)
                        {
                            before = new BackSeen(l.Middle, l.Facing, l.Width, l.Depth, l.HeldByOurs);
                            break;
                        }
                    }
                }

                // Before is set on every threat, so an earlier Before is cleared when nothing
                // recent matches.
                result.Add(e with { Before = before });
            }

            return result;
        }

        public static BackCall Decide(
            BackKeeper group,
            BackLine? line,
            IReadOnlyList<BackThreat> enemies,
            int? kept,
            BackLords? lords = null,
            BackPlace? holdAt = null)
        {
            var all = (enemies ?? Array.Empty<BackThreat>()).Where(e => e.Men > 0).ToList();
            // Ties in gap fall to the lower Id, so the same enemies always come in the same order.
            var ordered = all.Select(e => (Enemy: e, Gap: Gap(group, e))).OrderBy(n => n.Gap).ThenBy(n => n.Enemy.Id).ToList();

            // How far the group has come from its place; past 150 metres it takes on nothing new and rides back.
            float drift = group.Place.HasValue ? Distance(group.Middle, group.Place.GetValueOrDefault()) : 0f;
            // Exactly 150 metres is not yet too far. A group with no place never counts as
            // chasing.
            bool chasing = drift > 150f;

            // Past 150 metres from the place no enemy counts as on them, even one in contact.
            var onThem = chasing
                ? new List<(BackThreat Enemy, float Gap)>()
                : ordered.Where((n, index) => OnThem(group, line, n.Enemy, n.Gap, index == 0)).ToList();

            if (onThem.Count > 0)
            {
                // The kept enemy stays the target while it is on them; otherwise the nearest is
                // taken.
                int index = onThem.FindIndex(n => n.Enemy.Id == kept);
                var best = onThem[index >= 0 ? index : 0];
                string coming = ComingAt(group, best.Enemy) is float speed && best.Gap > 10f && speed >= 1f
                    ? $", coming at them at {speed:0.0} m/s"
                    : string.Empty;
                return new BackCall(
                    BackMove.Kept,
                    best.Enemy.Id,
                    $"an enemy is on them, {best.Gap:0} m off{coming}, " +
                    ChampionsCover.Odds(StrengthGoing(group, best.Enemy), HisFreeAt(best.Enemy, all, best.Enemy.Id != kept)));
            }

            // He goes in with his lords when they charge, or rides behind them.
            if (lords is BackLords with && (group.Rides || !with.Riders))
            {
                // The lords' target must be one of the living enemies, or neither charging nor
                // riding behind applies.
                int attacking = ordered.FindIndex(n => n.Enemy.Id == with.Target);
                if (with.Charging && attacking >= 0)
                {
                    return new BackCall(
                        BackMove.Kept,
                        with.Target,
                        $"he goes in with his lords, {ordered[attacking].Gap:0} m off");
                }

                // The facing is made unit length; a zero facing gives no place to ride to.
                float facing = (float)Math.Sqrt((with.Facing.X * with.Facing.X) + (with.Facing.Y * with.Facing.Y));
                if (facing > 0.0001f && attacking >= 0)
                {
                    // Lord depth 10 and group depth 6 give 5 + 5 + 3 = 13 m behind the lords'
                    // middle, along their facing. Negative depths count as zero.
                    float behind = (Math.Max(0f, with.Depth) / 2f) + 5f + (Math.Max(0f, group.Depth) / 2f);
                    return new BackCall(
                        BackMove.Beside,
                        with.Target,
                        "rides with his lords",
                        Place: new Spot(with.Middle.X - ((with.Facing.X / facing) * behind), with.Middle.Y - ((with.Facing.Y / facing) * behind)),
                        Facing: with.Facing);
                }
            }

            // Too far from his place: he rides back to it.
            if (chasing)
            {
                return HoldAt(holdAt, $"they are {drift:0} m from their place, past the {150f:0} m they go from it, and ride back to it");
            }

            // What comes at the back of the line within ten seconds, and why each one cannot be answered, if it cannot.
            var upsets = ordered
                .Where(n => n.Enemy.Melee && !InFrontOfTheLine(line, n.Enemy))
                .Select(n => (n.Enemy, n.Gap, Meets: AllyBattlePlan.SecondsToContact(n.Gap, n.Enemy.TopSpeed)))
                .Where(n => n.Meets <= 10f)
                .Select(n => (n.Enemy, n.Gap, n.Meets, Why: WhyNotGoAt(group, n.Enemy, n.Gap, all, n.Enemy.Id != kept)))
                .ToList();

            var held = upsets.Where(n => n.Why == null).ToList();
            // The kept enemy comes first, then the soonest to meet, then the nearest, then the
            // lowest Id, so the choice does not flicker between equals.
            var taken = held
                .Where(n => n.Meets <= 5f)
                .OrderBy(n => n.Enemy.Id != kept ? 1 : 0)
                .ThenBy(n => n.Meets)
                .ThenBy(n => n.Gap)
                .ThenBy(n => n.Enemy.Id)
                .ToList();
            if (taken.Count > 0)
            {
                var n = taken[0];
                return new BackCall(
                    BackMove.Kept,
                    n.Enemy.Id,
                    $"it has come at the back of the line, {n.Gap:0} m off, {n.Meets:0.0} s from them, " +
                    ChampionsCover.Odds(StrengthGoing(group, n.Enemy), HisFreeAt(n.Enemy, all, n.Enemy.Id != kept)));
            }

            // Once a kept enemy is past five seconds they stay on it while it is answerable and
            // within ten.
            int index2 = kept is not null ? held.FindIndex(n => n.Enemy.Id == kept) : -1;
            if (index2 >= 0 && held[index2].Meets <= 10f)
            {
                return new BackCall(
                    BackMove.Kept,
                    kept,
                    $"it is still near the back of the line, {held[index2].Gap:0} m off, " +
                    ChampionsCover.Odds(StrengthGoing(group, held[index2].Enemy), HisFreeAt(held[index2].Enemy, all, false)));
            }

            // Upsets are still in nearest-first order, so the nearest one that cannot be answered
            // is named as too many.
            foreach (var n in upsets)
            {
                if (n.Why == null)
                {
                    continue;
                }

                // The kept enemy is given twice the time: a kept enemy 8 s off still sends them to
                // hold, another 8 s off does not.
                if (n.Meets <= 5f * (n.Enemy.Id == kept ? 2f : 1f))
                {
                    return HoldAt(holdAt, n.Why!, n.Enemy.Id);
                }
            }

            return HoldAt(holdAt, kept is null ? "nothing comes at the back of the line" : "what they went at has gone, back in front of the line or away");
        }

        /// <summary>
        /// He goes to the place he was given and holds it, facing as it says, or stays where he is when he was given
        /// none. The reason, and what was too many for him, go with it either way.
        /// </summary>
        private static BackCall HoldAt(BackPlace? holdAt, string why, int? tooMany = null)
        {
            // With a place given, the group moves to it and faces as it says; without one it holds
            // where it stands.
            return holdAt is BackPlace place
                ? new BackCall(BackMove.Beside, null, why, place.At, place.Facing, tooMany)
                : new BackCall(BackMove.Holding, null, why, TooMany: tooMany);
        }

        /// <summary>Is that enemy standing in front of the line, or in front of any of its blocks?</summary>
        public static bool InFrontOfTheLine(BackLine? line, BackThreat enemy)
        {
            if (InFront(line, enemy))
            {
                return true;
            }

            if (line is BackLine l && l.Blocks is not null)
            {
                foreach (BackLine block in l.Blocks)
                {
                    if (InFront(block, enemy))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>What the group goes at the back of the line with: itself, its close guard, and what hangs on it.</summary>
        /// <remarks>
        /// A man goes with the guard beside him only when he rides as the guard does, or when the guard's riding is not
        /// known. The lords already on the enemy count by their strength, or by their number where that is not known.
        /// </remarks>
        public static float StrengthGoing(BackKeeper group, BackThreat enemy)
        {
            // A NaN strength means it is not known, and the number of lords stands in for it.
            // Negatives count as zero.
            var enemyStrength = float.IsNaN(enemy.LordsStrengthOnIt) ? Math.Max(0, enemy.LordsOnIt) : Math.Max(0f, enemy.LordsStrengthOnIt);
            return ChampionsCover.StrengthOf(group.Power, group.Men)
                + (BesideGoes(group) ? ChampionsCover.StrengthOf(group.BesidePower, group.Beside) : 0f)
                + enemyStrength;
        }

        /// <summary>
        /// What the enemy and the men standing with him have free to answer a man going at him: each one's strength,
        /// less what ours already hold of it over two passes. Standing with him is
        /// <see cref="ChampionsCover"/>'s rule.
        /// </summary>
        public static float HisFreeAt(BackThreat enemy, IReadOnlyList<BackThreat> enemies, bool going)
        {
            float free = 0f;
            foreach (BackThreat other in enemies ?? Array.Empty<BackThreat>())
            {
                // The enemy counts himself, since StandsWith is true for his own Id.
                if (other.Men <= 0 || !StandsWith(other, enemy, going))
                {
                    continue;
                }

                free += ChampionsCover.FreeStrength(ChampionsCover.StrengthOf(other.Power, other.Men), other.Men, HeldOverTwoPasses(other, going));
            }

            return free;
        }

        /// <summary>
        /// Is <paramref name="his" /> standing with <paramref name="target" /> there in front of it.
        /// </summary>
        /// <remarks>
        /// Two men stand together when they are within thirty metres of each other now, and, where both were seen at the
        /// last looking, whether they were that close then as well.
        /// </remarks>
        public static bool StandsWith(BackThreat his, BackThreat target, bool going)
        {
            if (his.Id == target.Id)
            {
                return true;
            }

            bool close = GapBetween(his, target) <= 30f;
            // Null when either was not seen at the last looking; the now and then answers are put
            // together by WithItOverTwoPasses.
            bool? before = his.Before is BackSeen b && target.Before is BackSeen t
                ? AllyBattlePlan.EdgeGap(
                    (b.Middle.X, b.Middle.Y), (b.Facing.X, b.Facing.Y), b.Width, b.Depth,
                    (t.Middle.X, t.Middle.Y), (t.Facing.X, t.Facing.Y), t.Width, t.Depth) <= 30f
                : null;
            return ChampionsCover.WithItOverTwoPasses(close, before, going);
        }

        /// <summary>What a man is held with two passes ago, for what he is held with now - none of it, where there is no looking before.</summary>
        public static int HeldOverTwoPasses(BackThreat his, bool going)
        {
            return ChampionsCover.HeldOverTwoPasses(his.HeldByOurs, his.Before is BackSeen b ? b.HeldByOurs : null, going);
        }

        private static bool BesideGoes(BackKeeper group)
        {
            // When the guard's riding is not known it is taken to ride as the group does.
            return group.Beside > 0 && (group.BesideRides ?? group.Rides) == group.Rides;
        }

        /// <summary>
        /// Why a man cannot go in and answer an enemy, or <see langword="null" /> when he can: men on foot do not go at
        /// riders further than 25 metres off, no man goes more than 150 metres from his place, no man goes alone into
        /// the enemy's army, and what goes must be a match for what the enemy has free.
        /// </summary>
        private static string? WhyNotGoAt(BackKeeper group, BackThreat enemy, float gap, IReadOnlyList<BackThreat> enemies, bool going)
        {
            if (!group.Rides && enemy.Riders && gap > 25f)
            {
                return $"{enemy.Men} riders at the back of the line are {gap:0} m off, further than men on foot go at riders";
            }

            if (group.Place is Spot place)
            {
                // The distance limit is measured from the group's place, not from where it stands
                // now, so an enemy past 150 metres of that place is refused however close the
                // group has drifted to him.
                group.Middle = place;
                var away = Gap(group, enemy);
                if (away > 150f)
                {
                    return $"{enemy.Men} at the back of the line are {away:0} m from their place, past the {150f:0} m they go from it";
                }
            }

            // Alone into an army: none of ours holds him, and a body of his on foot stands with him.
            if (ChampionsCover.HeldOverTwoPasses(enemy.HeldByOurs, enemy.Before?.HeldByOurs, going) <= 0
                && enemies.Any(other =>
                    other.Id != enemy.Id && !other.Riders && other.Men >= 4 && StandsWith(other, enemy, going)))
            {
                return $"{enemy.Men} at the back of the line stand with more of his, and none of ours is on them: they would go alone into his army";
            }

            float mine = StrengthGoing(group, enemy);
            float his = HisFreeAt(enemy, enemies, going);
            if (!ChampionsCover.Favourable(mine, his))
            {
                return $"{enemy.Men} at the back of the line are more than the {MenGoing(group, enemy)} of them can match: " +
                       ChampionsCover.ShortOfTheOdds(mine, his);
            }

            return null;
        }

        /// <summary>How many men a group has to go with, its guard included when it goes with them, and the lords already on the enemy.</summary>
        private static int MenGoing(BackKeeper group, BackThreat enemy) =>
            group.Men + (BesideGoes(group) ? group.Beside : 0) + Math.Max(0, enemy.LordsOnIt);

        /// <summary>Is that enemy close enough to put on the group's back, or coming at it fast?</summary>
        private static bool OnThem(BackKeeper group, BackLine? line, BackThreat enemy, float gap, bool nearest) =>
            gap <= 10f
            || (gap <= 30f
                && ((ComingAt(group, enemy) is float speed && speed >= 1f && !InFrontOfTheLine(line, enemy))
                    || (nearest && group.MenInMelee > 0)));

        /// <summary>How fast the enemy is heading at the group - how much of his speed is towards it. Nothing when he stands on top of it.</summary>
        private static float ComingAt(BackKeeper group, BackThreat enemy)
        {
            float dx = group.Middle.X - enemy.Middle.X;
            float dy = group.Middle.Y - enemy.Middle.Y;
            float distance = (float)Math.Sqrt((dx * dx) + (dy * dy));
            if (distance < 0.0001f)
            {
                return 0f;
            }

            // The part of his velocity along the line from him to the group: positive when
            // closing, negative when drawing off. Enemy at (0,0), group at (30,40), velocity
            // (3,4): (3·30 + 4·40) / 50 = 5 m/s.
            return ((enemy.Velocity.X * dx) + (enemy.Velocity.Y * dy)) / distance;
        }

        /// <summary>How far apart two threats are, edge to edge.</summary>
        private static float GapBetween(BackThreat one, BackThreat other) => AllyBattlePlan.EdgeGap(
            (one.Middle.X, one.Middle.Y),
            (one.Facing.X, one.Facing.Y),
            one.Width,
            one.Depth,
            (other.Middle.X, other.Middle.Y),
            (other.Facing.X, other.Facing.Y),
            other.Width,
            other.Depth);

        private static float Distance(Spot one, Spot other)
        {
            float dx = one.X - other.X;
            float dy = one.Y - other.Y;
            return (float)Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Counts men, not strength; the guard always counts here, riding or not, and lords on the
        /// enemy are not floored at zero.
        /// </summary>
        public static bool Matches(BackKeeper group, BackThreat enemy) =>
            ChampionsCover.CanAnswer(group.Men + group.Beside + enemy.LordsOnIt, enemy.Men);

        /// <summary>Is that enemy standing in front of a line, over the middle of it?</summary>
        public static bool InFront(BackLine? line, BackThreat enemy)
        {
            if (line is not BackLine l)
            {
                return false;
            }

            (float across, float beyond) = AllyBattlePlan.Offset(
                (enemy.Middle.X, enemy.Middle.Y),
                (l.Middle.X, l.Middle.Y),
                (l.Facing.X, l.Facing.Y));
            // At exactly half the depth he is not yet in front.
            return beyond > l.Depth / 2f && Math.Abs(across) <= l.Width / 2f;
        }

        /// <summary>How far apart the group and the enemy are.</summary>
        private static float Gap(BackKeeper group, BackThreat enemy) => AllyBattlePlan.EdgeGap(
            (group.Middle.X, group.Middle.Y),
            (group.Facing.X, group.Facing.Y),
            group.Width,
            group.Depth,
            (enemy.Middle.X, enemy.Middle.Y),
            (enemy.Facing.X, enemy.Facing.Y),
            enemy.Width,
            enemy.Depth);

        /// <summary>
        /// The earlier decision - an enemy on them, then riding with the lords, then what comes at the back of the
        /// line - which weighs men by their number rather than by their strength.
        /// </summary>
        public static BackCall DecideV2(BackKeeper group, BackLine? line, IReadOnlyList<BackThreat> enemies, int? kept, BackLords? lords = null)
        {
            var ordered = (enemies ?? Array.Empty<BackThreat>()).Where(e => e.Men > 0).Select(e => (Enemy: e, Gap: Gap(group, e))).OrderBy(n => n.Gap).ThenBy(n => n.Enemy.Id).ToList();
            // Any man in melee puts them on the nearest enemy, however far off it is.
            if (ordered.Count > 0 && (group.MenInMelee > 0 || ordered[0].Gap <= 10f))
            {
                // The kept enemy is only kept while within ten metres.
                var kept2 = ordered.FindIndex(n => n.Enemy.Id == kept && n.Gap <= 10f);
                var n = ordered[kept2 >= 0 ? kept2 : 0];
                return new BackCall(BackMove.Kept, n.Enemy.Id, $"an enemy is on them, {n.Gap:0} m off");
            }

            if (lords is BackLords with && (group.Rides || !with.Riders))
            {
                var attacking = ordered.FindIndex(n => n.Enemy.Id == with.Target);
                if (with.Charging && attacking >= 0)
                {
                    return new BackCall(BackMove.Kept, with.Target, $"he goes in with his lords, {ordered[attacking].Gap:0} m off");
                }

                float facing = (float)Math.Sqrt((with.Facing.X * with.Facing.X) + (with.Facing.Y * with.Facing.Y));
                if (facing > 0.0001f && attacking >= 0)
                {
                    // Behind the lords, facing where they face.
                    float behind = (Math.Max(0f, with.Depth) / 2f) + 5f + (Math.Max(0f, group.Depth) / 2f);
                    return new BackCall(
                        BackMove.Beside,
                        with.Target,
                        "rides with his lords",
                        Place: new Spot(with.Middle.X - ((with.Facing.X / facing) * behind), with.Middle.Y - ((with.Facing.Y / facing) * behind)),
                        Facing: with.Facing);
                }
            }

            // Only the line itself is checked, not its blocks, and nothing here is dropped for
            // being more than ten seconds off.
            var melee = ordered.Where(n => n.Enemy.Melee && !InFront(line, n.Enemy)).Select(n => (n.Enemy, n.Gap, Meets: AllyBattlePlan.SecondsToContact(n.Gap, n.Enemy.TopSpeed))).ToList();
            var can = melee.Where(n => Matches(group, n.Enemy)).ToList();

            var taken = can.Where(n => n.Meets <= 5f).OrderBy(n => n.Enemy.Id != kept ? 1 : 0).ThenBy(n => n.Meets).ThenBy(n => n.Gap).ThenBy(n => n.Enemy.Id).ToList();
            if (taken.Count > 0)
            {
                var n = taken[0];
                return new BackCall(
                    BackMove.Kept,
                    n.Enemy.Id,
                    $"it has come at the back of the line, {n.Gap:0} m off, {n.Meets:0.0} s from them");
            }

            int index = kept is not null ? can.FindIndex(n => n.Enemy.Id == kept) : -1;
            if (index >= 0 && can[index].Meets <= 10f)
            {
                return new BackCall(BackMove.Kept, kept, $"it is still near the back of the line, {can[index].Gap:0} m off");
            }

            foreach (var n in melee)
            {
                if (Matches(group, n.Enemy))
                {
                    continue;
                }

                if (n.Meets <= 5f * (n.Enemy.Id == kept ? 2f : 1f))
                {
                    // There is no place to go to here: the group always holds where it stands.
                    return new BackCall(BackMove.Holding, null, $"{n.Enemy.Men} at the back of the line are more than the {group.Men + group.Beside + n.Enemy.LordsOnIt} of them can match", TooMany: n.Enemy.Id);
                }
            }

            return new BackCall(BackMove.Holding, null, kept is null ? "nothing comes at the back of the line" : "what they went at has gone, back in front of the line or away");
        }
    }
}
