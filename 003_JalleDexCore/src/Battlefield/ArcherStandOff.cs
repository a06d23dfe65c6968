using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What an archer body knows of where its side is standing, so it can change its mind about
    /// where it should stand.
    /// </summary>
    public readonly record struct ArcherSigns(
        ArcherDanger Danger,
        float? CoverAt);

    /// <summary>The battle as a body waiting in it knows it now.</summary>
    /// <param name="InDanger">Whether a sign of danger still stands.</param>
    /// <param name="CoverAt">The fewest metres to a body of the side's own in front of it; none if there is none.</param>
    /// <param name="EnemyClosing">The speed its nearest sign of danger is closing on it.</param>
    public readonly record struct ArcherSituation(
        bool InDanger,
        float? CoverAt,
        float EnemyClosing)
    {
        /// <summary>The battle as a body waiting in it knows it when there is none.</summary>
        public static ArcherSituation Safe =>
            new ArcherSituation(false, null, 0f);
    }

    /// <summary>The distance a side's archers keep, turned into a place to stand and a decision about standing there.</summary>
    public static class ArcherStandOff
    {
        /// <summary>A body closer to the enemy than this share of the reach moves away.</summary>
        public const float TooCloseShare = 0.4f;

        /// <summary>The share of the reach an archer body stops at and aims from.</summary>
        public const float RangeShare = 0.5f;

        /// <summary>The nearer share of the reach a body falls back to from danger.</summary>
        public const float MediumShare = 0.6f;

        /// <summary>The farthest share a body falls back to from danger.</summary>
        public const float FallBackShare = 0.7f;

        /// <summary>The closest share a body will stand to in danger.</summary>
        public const float DangerTooCloseShare = 0.7f;

        /// <summary>The further share a body wants to be with the enemy far off.</summary>
        public const float LongShare = 0.9f;

        /// <summary>A tenth of the reach of slack before a body standing far out is called in closer.</summary>
        public const float CloseInSlackShare = 0.1f;

        /// <summary>The closing speed below which the enemy counts as standing.</summary>
        public const float StandingEnemySpeed = 1f;

        /// <summary>How soon an enemy horse closing on the body counts as a sign of danger.</summary>
        public const float HorseSeconds = 10f;

        /// <summary>How close enemies must be to the body to count as danger around it.</summary>
        public const float NearbyShare = 1.5f;

        /// <summary>The ratio in enemies over own in a body's sight the sign carries.</summary>
        public const float OutnumberedRatio = 2f;

        /// <summary>How long a sign of danger is held after it was last seen.</summary>
        public const float DangerHoldSeconds = 10f;

        /// <summary>
        /// Where the archers' own body should stand and whether it should be standing there, given
        /// where their own side is, the enemy, and where the body is now.
        /// </summary>
        /// <param name="group">Where the archers stand.</param>
        /// <param name="enemy">Where the enemy was found.</param>
        /// <param name="target">Where the body was sent.</param>
        /// <param name="reach">The distance this side's archers keep, in metres; Infinity or less says there is none here.</param>
        /// <param name="fallingBack">Whether the body is already falling back, which keeps it at the farther distance.</param>
        /// <param name="situation">What the body can see for itself: a threat close to it, the nearest shoulder worth leaning on, how fast the closest threat is coming.</param>
        /// <param name="skirmishingFreely">Whether the body may close in to its line when the enemy is standing and it is far off.</param>
        public static StandOff Decide(
            Spot group,
            Spot enemy,
            Spot target,
            float reach,
            bool fallingBack,
            ArcherSituation situation,
            bool skirmishingFreely)
        {
            // Negated so that NaN, zero and negative reach all land here along with Infinity; the
            // body keeps its target and any falling back ends.
            if (!(reach > 0f) || float.IsInfinity(reach))
            {
                return new StandOff(StandOffKind.Unchanged, target, false);
            }

            // which way the body is from the enemy
            var dx = group.X - enemy.X;
            var dy = group.Y - enemy.Y;
            var distance = (float)Math.Sqrt(dx * dx + dy * dy);
            // Zero or NaN distance gives no way away from the enemy, so nothing moves and falling
            // back stays as it was.
            if (!(distance > 0f))
            {
                return new StandOff(StandOffKind.Unchanged, target, fallingBack);
            }

            // Unit vector pointing from the enemy toward the body; every spot chosen below lies
            // along it.
            var awayX = dx / distance;
            var awayY = dy / distance;

            // how far to stand: in danger, at the long share of the reach whatever the cover;
            // otherwise at the shares of the reach, never nearer the enemy than the cover in front
            float tooCloseDistance;
            float atLeast;
            float wideAway;
            float lineAt;
            // In danger, all three distances become the long share and cover is ignored. Reach 100
            // gives too close at 70 and a stand at 90.
            if (situation.InDanger)
            {
                tooCloseDistance = reach * DangerTooCloseShare;
                var commonAt = reach * LongShare;
                lineAt = commonAt;
                wideAway = commonAt;
                atLeast = commonAt;
            }
            else
            {
                // Cover is capped at the long share, and no cover counts as 0 so the shares alone
                // decide. Reach 100 with cover 75 puts all three distances at 75; cover 95 is
                // capped to 90.
                var cover = situation.CoverAt is { } metres ? Math.Min(metres, reach * LongShare) : 0f;
                tooCloseDistance = reach * TooCloseShare;
                atLeast = Math.Max(reach * RangeShare, cover);
                wideAway = Math.Max(reach * FallBackShare, cover);
                lineAt = Math.Max(reach * MediumShare, cover);
            }

            // Once falling back, the body stays too close until it reaches the wider distance.
            // With reach 100 and no cover, a body at 45 is fine if it was not falling back, but
            // goes on falling back if it was.
            var tooClose = distance <= tooCloseDistance || (fallingBack && distance < wideAway);
            var commit = tooClose ? wideAway : atLeast;

            // the place the body was sent holds if it lies on the far side and far enough off
            var intended = (target.X - enemy.X, target.Y - enemy.Y);
            // Projection of the target onto the away direction; a negative value means the target
            // lies past the enemy on the other side.
            var along = intended.Item1 * awayX + intended.Item2 * awayY;
            var beyond = (float)Math.Sqrt(intended.Item1 * intended.Item1 + intended.Item2 * intended.Item2);
            if (along >= 0f && beyond >= commit)
            {
                // Only a calm body closes in, and only when it is more than a tenth of the reach
                // past its line. Reach 100 with no cover closes in once the target is more than 70
                // from the enemy.
                if (!tooClose && skirmishingFreely
                    && situation.EnemyClosing < StandingEnemySpeed
                    && beyond > lineAt + reach * CloseInSlackShare)
                {
                    return new StandOff(StandOffKind.ClosesIn, Along(enemy, awayX, awayY, lineAt), false);
                }

                // The target holds, and the falling-back flag now follows only whether the body is
                // too close.
                return new StandOff(StandOffKind.Unchanged, target, tooClose);
            }

            // Too close moves the body out to the wider distance; otherwise it is pulled out to
            // the nearer one.
            return new StandOff(
                tooClose ? StandOffKind.FallsBack : StandOffKind.PullsBack,
                Along(enemy, awayX, awayY, commit),
                tooClose);
        }

        /// <summary>
        /// The signs of danger around an archers body and the nearest cover of its own side
        /// standing between it and the enemy.
        /// </summary>
        /// <param name="archers">Where the archers were found, and the way their host is turned.</param>
        /// <param name="enemy">Where the enemy was found.</param>
        /// <param name="field">Every body worth reckoning, as the group reads them.</param>
        /// <param name="reach">The distance this side's archers keep, in metres; Infinity or less says there is none here.</param>
        public static ArcherSigns Read(
            FieldGroup archers, FieldGroup enemy, IReadOnlyList<FieldGroup> field, float reach)
        {
            var danger = ArcherDanger.None;
            float? cover = null;

            var dx = archers.Middle.X - enemy.Middle.X;
            var dy = archers.Middle.Y - enemy.Middle.Y;
            var distance = (float)Math.Sqrt(dx * dx + dy * dy);
            // Without a usable reach the radius is 0, so only bodies at the archers' very middle
            // count as in sight.
            var nearby = reach > 0f && !float.IsInfinity(reach) ? reach * NearbyShare : 0f;

            var enemies = 0;
            // The archers count among their own side, so own is never below their own men.
            var own = archers.Men;
            foreach (var group in field ?? Array.Empty<FieldGroup>())
            {
                // Empty bodies count neither for numbers, horse danger nor cover.
                if (group.Men <= 0)
                {
                    continue;
                }

                var midX = group.Middle.X - archers.Middle.X;
                var midY = group.Middle.Y - archers.Middle.Y;
                var inSight = (float)Math.Sqrt(midX * midX + midY * midY) <= nearby;
                if (group.Enemy)
                {
                    if (inSight)
                    {
                        enemies += group.Men;
                    }

                    // Enemy horse is not limited to the sight radius: any horse body not in melee
                    // whose SecondsToContact at its top speed is HorseSeconds or less raises the
                    // sign.
                    if (group.Kind == FieldGroupKind.Horse && group.MenInMelee == 0
                        && AllyBattlePlan.CountsForClosing(true, group.Power, archers.Power)
                        && AllyBattlePlan.SecondsToContact(
                                AllyBattlePlan.EdgeGap(
                                    (archers.Middle.X, archers.Middle.Y),
                                    (archers.Facing.X, archers.Facing.Y),
                                    archers.Width, archers.Depth,
                                    (group.Middle.X, group.Middle.Y),
                                    (group.Facing.X, group.Facing.Y),
                                    group.Width, group.Depth),
                                group.TopSpeed)
                            <= HorseSeconds)
                    {
                        danger |= ArcherDanger.HorseComing;
                    }

                    // Enemy bodies never count as own men or as cover.
                    continue;
                }

                if (inSight)
                {
                    own += group.Men;
                }

                // Only own foot can be cover. A zero distance gives no line between enemy and
                // archers and would divide by zero below.
                if (group.Kind != FieldGroupKind.Foot || distance <= 0f
                    || !AllyBattlePlan.CountsForClosing(true, group.Power, archers.Power))
                {
                    continue;
                }

                // a foot body of the side's own standing between the enemy and the archers is
                // cover: it counts at its distance from the enemy plus half of both depths
                var beyondX = group.Middle.X - enemy.Middle.X;
                var beyondY = group.Middle.Y - enemy.Middle.Y;
                // The component along the line from the enemy to the archers, and the distance off
                // that line.
                var along = (beyondX * dx + beyondY * dy) / distance;
                var across = Math.Abs(beyondX * dy - beyondY * dx) / distance;
                // The body must lie strictly between the two and within half its width of the
                // line.
                if (along > 0f && along < distance && across <= group.Width / 2f)
                {
                    // Along 40 with depths 10 and 6 gives cover at 48.
                    var atReach = along + (group.Depth + archers.Depth) / 2f;
                    // Cover past the long share is dropped, matching the cap in Decide.
                    if (atReach <= reach * LongShare)
                    {
                        cover = cover is { } metres ? Math.Min(metres, atReach) : atReach;
                    }
                }
            }

            // The enemies > 0 guard keeps empty surroundings from counting. With 30 own in sight,
            // 60 enemies in sight raise the sign.
            if (enemies > 0 && enemies >= own * OutnumberedRatio)
            {
                danger |= ArcherDanger.Outnumbered;
            }

            // NoCover is raised whenever no cover was found, including when reach leaves nothing
            // within the long share.
            if (cover is null)
            {
                danger |= ArcherDanger.NoCover;
            }

            return new ArcherSigns(danger, cover);
        }

        /// <summary>
        /// Whether a sign of danger still stands: one seen now does, and one seen before is held
        /// for <see cref="DangerHoldSeconds"/> after it was last seen.
        /// </summary>
        public static bool StillInDanger(ArcherDanger now, float time, float? lastSignAt) =>
            now != ArcherDanger.None || lastSignAt is { } at && time - at < DangerHoldSeconds;

        /// <summary>The signs of danger the body heard, as how it says them.</summary>
        public static string Said(ArcherDanger danger)
        {
            if (danger == ArcherDanger.None)
            {
                return "no sign of danger";
            }

            // Signs are listed in a fixed order and joined with commas.
            var parts = new List<string>();
            if ((danger & ArcherDanger.HorseComing) != 0)
            {
                parts.Add("enemy horse coming");
            }

            if ((danger & ArcherDanger.Outnumbered) != 0)
            {
                parts.Add("outnumbered nearby");
            }

            if ((danger & ArcherDanger.NoCover) != 0)
            {
                parts.Add("no foot of its side in front");
            }

            return string.Join(", ", parts);
        }

        /// <summary>The spot a distance beyond the enemy along the way an archers body is coming from it.</summary>
        private static Spot Along(Spot enemy, float awayUnitX, float awayUnitY, float metres) =>
            new Spot(enemy.X + awayUnitX * metres, enemy.Y + awayUnitY * metres);
    }
}
