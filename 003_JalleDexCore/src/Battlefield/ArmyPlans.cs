using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// THE PLAN AN ARMY COMES TO THE FIELD WITH — chosen once, before a ball is
    /// in the air, from its commander's Tactics score, the ground, the other side,
    /// and how well he knows what each plan does.
    ///
    /// <para>
    /// V3 scores and chooses BY WHERE THE PLAN OPENS on the Tactics scale: a plan
    /// opens at 10 for the first of <see cref="PlansOnTheScale"/> plans and up to
    /// 30 for the last, and <see cref="PlansOpenAt"/> counts how many a score may
    /// draw — so a higher score knows, and gets, never fewer of the plans.
    /// </para>
    ///
    /// <para>
    /// The legacy 7–25 rungs — the banded <see cref="KnowsV2"/> ladder and the old
    /// own/against/ground weights — are kept as the legacy path: a build without
    /// the V3 hook replays the battle that was recorded.
    /// </para>
    /// </summary>
    public static class ArmyPlans
    {
        // ---------------------------------------------------------------------
        // Share floors — an ARMY's own mix.
        // ---------------------------------------------------------------------

        /// <summary>ShootThenIn wants archers: at least this share of an army's foot and archers.</summary>
        public const float ArcherHeavyShare = 0.25f;

        /// <summary>ArchersBattle takes at least this share of archers.</summary>
        public const float ArchersBattleShare = 0.4f;

        /// <summary>StrongWing needs a wing to command: at least this share of an army's men in horse.</summary>
        public const float StrongWingShare = 0.15f;

        /// <summary>HorseFirst's share floor of horse.</summary>
        public const float HorseFirstShare = 0.25f;

        /// <summary>HorseArcherHarassment's share floor of ready mounted archers.</summary>
        private const float MountedHarassmentShare = 0.15f;

        /// <summary>The band rung that opens HorseArcherHarassment (legacy ladder only).</summary>
        private const int KnowsMountedHarassment = 15;

        // ---------------------------------------------------------------------
        // THE SCORE DRIVING THE ROLL
        // ---------------------------------------------------------------------

        /// <summary>Band rung for the legacy ladder: the flanking plans.</summary>
        public const int KnowsTheFlanks = 15;

        /// <summary>Band rung for the legacy ladder: any plan at all.</summary>
        public const int KnowsAPlan = 10;

        /// <summary>Band rung for the legacy ladder: the archers' battle.</summary>
        public const int KnowsArchersBattles = 20;

        /// <summary>Band rung for the legacy ladder: reading the other side's mix.</summary>
        public const int ReadsHisArmy = 15;

        /// <summary>Band rung for the legacy ladder: reading the ground.</summary>
        public const int ReadsTheGround = 20;

        /// <summary>The score of a commander with no score at all.</summary>
        public const int UnknownMartial = 10;

        /// <summary>Fortune's part: no commander is right about every plan.</summary>
        public const float Luck = 0.1f;

        /// <summary>A plan within this share of the best, still open, is a rival.</summary>
        public const float AmongShare = 0.9f;

        /// <summary>None of the rivals is so far behind the others: at least this share of the best.</summary>
        public const float NeverBehindShare = 0.75f;

        /// <summary>At most this ratio between the best and the worst own-strength weight.</summary>
        public const float MostToOne = 2f;

        /// <summary>Ground weight floor.</summary>
        public const float LeastGround = 0.6f;

        /// <summary>Ground weight cap.</summary>
        public const float MostGround = 1.5f;

        /// <summary>Legacy ground weight floor.</summary>
        private const float LeastGroundV2 = 0.7f;

        /// <summary>Legacy ground weight cap.</summary>
        private const float MostGroundV2 = 1.3f;

        /// <summary>With this many times his men an army goes straight in and does not weigh the rise of the ground.</summary>
        public const float GoesStraightInAt = 2f;

        /// <summary>Cap on the own-army weight.</summary>
        public const float MostOwn = 1.3f;

        /// <summary>Floor of the weight against his mix.</summary>
        public const float LeastAgainst = 0.8f;

        /// <summary>Cap of the weight against his mix.</summary>
        public const float MostAgainst = 1.2f;

        /// <summary>A commander's style is a nudge, not an order: at least this share.</summary>
        public const float LeastTraits = 0.85f;

        /// <summary>Trait weight cap.</summary>
        public const float MostTraits = 1.15f;

        /// <summary>Cap on how far a commander misreads his own army.</summary>
        public const float MostMisread = 0.25f;

        // ---------------------------------------------------------------------
        // Ground the planner reads
        // ---------------------------------------------------------------------

        private const float HillMetres = 8f, SteepFrom = 0.1f, SteepAt = 0.35f, WetAt = 0.3f, WoodedAt = 0.4f;
        /// <summary>
        /// With the line above: a gap of 160 m or more counts as wide and 60 m or less as narrow,
        /// each flank's room is full at 80 m, and sides within 10 m of each other count as even.
        /// </summary>
        private const float WideMetres = 160f, NarrowMetres = 60f, RoomMetres = 80f, SameRoomMetres = 10f;
        /// <summary>
        /// Serves both as the open-ground bonus and as the base of the default turning weight.
        /// </summary>
        private const float AtHomeInTheOpen = 1.05f;

        // ---------------------------------------------------------------------
        // Rolls and re-drawing in the field
        // ---------------------------------------------------------------------

        /// <summary>Salt of the misreading roll.</summary>
        private const int MisreadRoll = 1;

        /// <summary>Salt of the luck roll.</summary>
        private const int LuckRoll = 2;

        /// <summary>The share of each floor a general already holding the plan needs to keep it.</summary>
        public const float KeepsShare = 0.8f;

        /// <summary>The edge the plan held is given over the others when he looks again.</summary>
        public const float ChangesFor = 1.1f;

        /// <summary>That edge when something has happened in the field.</summary>
        public const float ChangesOnAnEvent = 1.1f;

        /// <summary>How often a general may change his plan in one battle.</summary>
        public const int MostChanges = 4;

        /// <summary>The least time a plan is held before it may be changed.</summary>
        public const float BetweenChangesSeconds = 30f;

        /// <summary>How often a general looks at his plan when nothing has happened.</summary>
        public const float LooksEverySeconds = 10f;

        /// <summary>The plans scored: the legacy eight, or with V3 the supported advance and the mounted archers too.</summary>
        private static ArmyPlanKind[] Kinds => BattleAi.ThisBattleIsV3
            ? new[]
            {
                ArmyPlanKind.LineAssault, ArmyPlanKind.ShootThenIn, ArmyPlanKind.ArchersBattle,
                ArmyPlanKind.PinAndFlank, ArmyPlanKind.StrongWing, ArmyPlanKind.HorseFirst,
                ArmyPlanKind.SteadyCentre, ArmyPlanKind.Elephants, ArmyPlanKind.SupportedAdvance,
                ArmyPlanKind.HorseArcherHarassment,
            }
            : new[]
            {
                ArmyPlanKind.LineAssault, ArmyPlanKind.ShootThenIn, ArmyPlanKind.ArchersBattle,
                ArmyPlanKind.PinAndFlank, ArmyPlanKind.StrongWing, ArmyPlanKind.HorseFirst,
                ArmyPlanKind.SteadyCentre, ArmyPlanKind.Elephants,
            };

        // ---------------------------------------------------------------------
        // THE CHOOSER
        // ---------------------------------------------------------------------

        /// <summary>
        /// The plan, chosen ONCE, before the ball: everything the pass does after
        /// this is that plan's shape. V3 opens from the question's TACTICS score —
        /// a plan is a candidate exactly when its rung has been reached — so a
        /// higher score may draw a plan a lower one may not. Without the hook it
        /// runs the legacy choice the replay depends on.
        /// </summary>
        public static PlanChoice Choose(ArmyPlanQuestion question, IReadOnlyList<string> deck)
        {
            // The flag is read again by Kinds, MartialOf, DrawsAPlan and every scoring helper, so
            // it must hold one value for the whole choice.
            if (!BattleAi.ThisBattleIsV3) return ChooseV2(question, deck);
            // A null question, or one that draws no plan, gives null rather than a PlanChoice.
            if (question == null || !DrawsAPlan(question)) return null;

            var scores = ScoreAll(question);
            // Both bests start at 0, so they rest on no score being negative.
            var best = 0f;
            var bestWithLuck = 0f;
            foreach (var score in scores)
            {
                best = Math.Max(best, score.Score);
                bestWithLuck = Math.Max(bestWithLuck, score.WithLuck);
            }

            // The rivals the roll is taken among: a plan within 90 % of the best
            // still open; when the other side has drawn, the plan it drew is left
            // out, widening the net before falling back to all the rivals.
            var open = Within(scores, AmongShare, best, bestWithLuck, null);
            var rivals = open;
            if (question.OtherSideDrew is { } other)
            {
                rivals = Within(scores, AmongShare, best, bestWithLuck, other);
                // With the other side's draw left out, the net first widens to three quarters of
                // the best WithLuck. Only when that is empty too may the other side's plan be
                // drawn again.
                rivals = rivals.Count > 0 ? rivals : Within(scores, NeverBehindShare, best, bestWithLuck, other);
                rivals = rivals.Count > 0 ? rivals : open;
            }

            // THE ROLL: among acceptable plans, the one not drawn for longest —
            // deterministic.
            var drawn = LongestWithout(rivals, deck);
            // The plans considered are the open ones. They include the other side's draw even when
            // it was kept out of the roll.
            var considering = new List<ArmyPlanKind>(open.Count);
            foreach (var score in open) considering.Add(score.Kind);

            return new PlanChoice(ArmyPlan.Of(drawn.Kind, question.Tactics, question.SupportSlot), drawn.WithLuck,
                                  scores, considering, After(deck, drawn.Kind), OpenSideOf(question),
                                  question.OtherSideDrew);
        }

        /// <summary>Whether a general of this martial score knows the plan; on the V3 scale the score counts twice.</summary>
        public static bool Knows(int martial, ArmyPlanKind kind) =>
            BattleAi.ThisBattleIsV3 ? KnowsAt(martial * 2, kind)
                                    : KnowsV2(martial, kind);

        /// <summary>
        /// THE GENERAL WHO MISREADS THEIR OWN ARMY: how far his numbers about
        /// what he has may be wrong; least for the officer of 25 and above.
        /// </summary>
        public static float MisreadsBy(int martial, int judgement) =>
            Held((martial < 10 ? 0.25f : martial < 15 ? 0.20f : martial < 20 ? 0.15f : martial < 25 ? 0.10f : 0.05f)
                     * (1f - 0.15f * judgement),
                 0f,
                 MostMisread);

        // ---------------------------------------------------------------------
        // Scoring one plan
        // ---------------------------------------------------------------------
        private static PlanScore[] ScoreAll(ArmyPlanQuestion question)
        {
            // Kinds builds a new array on each read. Its order is the order of the returned
            // scores, and the tie order in Reconsider.
            var scores = new PlanScore[Kinds.Length];
            for (var i = 0; i < Kinds.Length; i++) scores[i] = Score(question, Kinds[i]);
            return scores;
        }

        private static PlanScore Score(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            var refused = Refuses(question, kind);
            if (refused != null) return new PlanScore(kind, refused, 1, 1, 1, 1, 1, 1, 1);

            var commander = question.Commander;
            var martial = MartialOf(commander);

            // Own is capped at 1.3, MostOwn's value, before Against multiplies it.
            var own = Math.Min(1.3f, Own(question, kind));

            // The general with a head for the field reads what the other side HAS
            // (15), and the ground (20).
            if (martial >= 15 && question.His.Men > 0) own *= Held(Against(question.Ours, question.His, kind), 0.8f, 1.2f);

            // The three readings below each apply only from a score: Against from martial 15,
            // Ground from 20, and an army with twice his men skips the rise. Traits are held to
            // [0.85, 1.15]: HorseFirst with boldness 3 would give 1.21, held to 1.15.
            return new PlanScore(
                kind,
                (string)null,
                own,
                Strength(question, kind),
                martial >= 20 ? Ground(question.Ground, commander.Likes, kind,
                                       question.OurMen >= question.HisMen * 2f) : 1,
                ArmyLeanings.Factor(commander.Leaning, kind),
                Held(1f + Bold(kind) * commander.Boldness, 0.85f, 1.15f),
                1f + MisreadsBy(martial, commander.Judgement) * Roll(question.Seed, kind, MisreadRoll),
                1f + Luck * Roll(question.Seed, kind, LuckRoll));
        }

        /// <summary>The general's Tactics points as the AI reads them — V3 reads the PLAN SCORE; V2 still reads its own field.</summary>
        private static int MartialOf(CommanderProfile commander) =>
            BattleAi.ThisBattleIsV3 ? commander.PlanMartial ?? 10 : MartialOfV2(commander);

        /// <summary>A plan is something to draw at all (V3: Tactics 10 and a line to work — every plan is at least a line of battle).</summary>
        private static bool DrawsAPlan(ArmyPlanQuestion question) => BattleAi.ThisBattleIsV3
            ? question.Tactics >= 10 && question.Ours.Foot > 0
            : DrawsAPlanV2(question);

        /// <summary>
        /// The legacy gate needs Tactics 20, martial 10 and some foot.
        /// </summary>
        private static bool DrawsAPlanV2(ArmyPlanQuestion question) =>
            question.Tactics >= 20 && MartialOf(question.Commander) >= 10 && question.Ours.Foot > 0;

        // ---------------------------------------------------------------------
        // THE SCORE SCALE
        //
        // Tactics is ONE ladder. Each plan OPENS at a score, rising in this
        // order, and a general knows and is offered every plan whose rung he has
        // reached — so a higher score knows, and is offered, never fewer of the
        // deck. A plan not on the scale opens at the bottom.
        // ---------------------------------------------------------------------

        /// <summary>
        /// THE DEFAULT DECK, by position on the score scale: opens at 10, and
        /// <see cref="PlansOnTheScale"/> plans exactly.
        /// </summary>
        private static readonly ArmyPlanKind[] ScaleV3 = new[]
        {
            ArmyPlanKind.LineAssault, ArmyPlanKind.ShootThenIn,
            ArmyPlanKind.SupportedAdvance, ArmyPlanKind.HorseFirst, ArmyPlanKind.StrongWing,
            ArmyPlanKind.PinAndFlank, ArmyPlanKind.HorseArcherHarassment,
            ArmyPlanKind.ArchersBattle, ArmyPlanKind.SteadyCentre,
        };

        /// <summary>The number of plans on the scale; the spacing width in <see cref="OpensAt"/>.</summary>
        public static int PlansOnTheScale => ScaleV3.Length;

        /// <summary>
        /// THE SCORE PUTS THE PLAN ON THE SCALE: the lowest Tactics score that opens
        /// it — 10 for the first plan, 30 for the last, evenly spaced and rounded.
        /// </summary>
        public static int OpensAt(ArmyPlanKind kind)
        {
            var place = Array.IndexOf(ScaleV3, kind);
            // IndexOf gives -1 for a plan not on the scale, so Elephants opens at 10 like the
            // first plan. PlansOpenAt walks only ScaleV3, so it never counts Elephants.
            if (place <= 0) return 10;
            var span = 20;
            var last = ScaleV3.Length - 1;
            // Rounds to the nearest whole rung, halves going up: adding last before dividing by 2
            // * last adds one half. With the nine plans on the scale (last = 8) the rungs come out
            // as 10, 13, 15, 18, 20, 23, 25, 28 and 30. A scale of one plan makes last 0, but
            // place is then 0 and the method has already returned, so it never divides by zero.
            return 10 + (2 * span * place + last) / (2 * last);
        }

        /// <summary>How many of the scale's plans may be drawn at a Tactics score: never fewer as the score rises.</summary>
        public static int PlansOpenAt(int tactics)
        {
            var count = 0;
            foreach (var kind in ScaleV3) if (tactics >= OpensAt(kind)) count++;
            return count;
        }

        /// <summary>True when a general of this Tactics score knows the plan — its rung has been reached.</summary>
        public static bool KnowsAt(int tactics, ArmyPlanKind kind) => tactics >= OpensAt(kind);

        /// <summary>
        /// WHY THIS GENERAL MAY NOT DRAW IT — or <c>null</c> when he may. V3
        /// refuses a plan by SCORE: a plan has opened on the scale or it has not,
        /// and each plan's gate keeps its meaning — a wing is not a plan to a
        /// general with no horse, and an army without archers does not shoot
        /// first.
        /// </summary>
        private static string Refuses(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            // V3 refuses by question.Tactics on the scale as it stands, where Knows doubles the
            // commander's martial instead.
            if (!KnowsAt(question.Tactics, kind))
                return string.Format("its commander's Tactics {0} is not up to it: it opens at {1}",
                                     question.Tactics, OpensAt(kind));

            var ours = question.Ours;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                case ArmyPlanKind.ArchersBattle:
                {
                    var need = kind == ArmyPlanKind.ArchersBattle ? ArchersBattleShare : ArcherHeavyShare;
                    if (ours.ArcherShare < need)
                        return "its archers are " + Percent(ours.ArcherShare)
                             + " of its archers and foot, and it takes " + Percent(need);
                    // Even with archers enough, a shooting plan is refused once our foot is twice
                    // his foot.
                    if (HasTwiceHisMen(question))
                        return "it has twice his men, and goes in";
                    return null;
                }

                case ArmyPlanKind.PinAndFlank:
                    // Below Tactics 30 SentRound is 0, so until then PinAndFlank, which opens at
                    // 23, needs wings.
                    if (question.Wings <= 0 && SentRound(question) <= 0)
                        return "it has nobody to turn him with";
                    // Few reserves and no wings: unless an assault laps the ends
                    // itself, a straight assault sends the same men round.
                    if (question.Wings <= 0 && SentRound(question) <= 2
                        && RegimentAdvance.LapsTheEndsAt(question.Tactics) <= 1f)
                        return "it would send round the ends whom a straight assault sends";
                    return null;

                case ArmyPlanKind.StrongWing:
                    // This is checked before the horse share, so an army drawn up already is
                    // refused StrongWing whatever horse it has.
                    if (question.DrawnUpAlready)
                        return "its horse stand drawn up already, and no wing rides across to the other end";
                    return ours.HorseShare >= StrongWingShare
                             ? null
                             : "its horse are " + Percent(ours.HorseShare)
                           + " of its men, and it takes " + Percent(StrongWingShare);

                case ArmyPlanKind.HorseFirst:
                    if (ours.HorseShare < HorseFirstShare)
                        return "its horse are " + Percent(ours.HorseShare)
                             + " of its men, and it takes " + Percent(HorseFirstShare);
                    return question.HisHorseAreOut
                             ? "his horse are on the field, and are met first whatever the plan"
                             : null;

                case ArmyPlanKind.SteadyCentre:
                    // SentRound is positive only at Tactics 30 with reserves, the same score that
                    // opens SteadyCentre.
                    return SentRound(question) > 0
                             ? null
                             : "it has nobody to stand behind its middle";

                case ArmyPlanKind.Elephants:
                    return ours.Elephants > 0 ? null : "it has no war elephants";
                case ArmyPlanKind.SupportedAdvance:
                    // A missing slot or a negative one refuses the plan.
                    return question.SupportSlot is int s && s >= 0 ? null : "it has no men-at-arms to be its reserve";
                case ArmyPlanKind.HorseArcherHarassment:
                    // Here 15 counts men: at least 15 ready mounted archers, and then at least 15
                    // % of all our men.
                    if (ReadyHorseArchers(question) < 15)
                        return "it has no ready mounted-archer group";
                    if (ReadyHorseArcherShare(question) < MountedHarassmentShare)
                        return string.Format("ready mounted archers are less than {0} of its men", Percent(MountedHarassmentShare));
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>Ready mounted archers, capped to the army's actual mix.</summary>
        private static int ReadyHorseArchers(ArmyPlanQuestion question) =>
            System.Math.Max(0, System.Math.Min(question.Ours.HorseArchers, question.ReadyHorseArchers));

        /// <summary>
        /// Max(1, Men) keeps an empty army from dividing by zero. A negative ready count reads as
        /// 0.
        /// </summary>
        private static float ReadyHorseArcherShare(ArmyPlanQuestion question) =>
            (float)ReadyHorseArchers(question) / System.Math.Max(1, question.Ours.Men);

        /// <summary>The reserves its commander may send round: below Tactics 30, none.</summary>
        private static int SentRound(ArmyPlanQuestion question) =>
            question.Tactics >= 30 ? question.Reserves : 0;

        /// <summary>Twice his men has nothing for an army's archers to shoot at: he goes in.</summary>
        private static bool HasTwiceHisMen(ArmyPlanQuestion question)
        {
            var his = question.His;
            // His foot is the larger of his foot plus archers and what his head count leaves after
            // horse, mounted archers and elephants. Example: foot 300 and archers 100, with 500
            // men of whom 50 are horse, gives 450, so we need 900 foot. Only our foot count, not
            // our archers.
            var foot = Math.Max(his.Foot + his.Archers, question.HisMen - his.Horse - his.HorseArchers - his.Elephants);
            // With no foot on his side the test is false, so the shooting plans stay open against
            // an all-mounted army.
            return foot > 0 && question.Ours.Foot >= foot * 2f;
        }

        /// <summary>Own: how well the army's own mix suits the plan.</summary>
        private static float Own(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            if (!BattleAi.ThisBattleIsV3) return OwnV2(question, kind);
            var ours = question.Ours;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                    // A plan below its share floor is refused before it is scored, so these terms
                    // start at their base. ShootThenIn at 25 % archers scores 0.97 and at 50 %
                    // scores 1.27, before the cap of 1.3.
                    return 0.97f + 1.2f * (ours.ArcherShare - ArcherHeavyShare);
                case ArmyPlanKind.ArchersBattle:
                    return 1.12f + 1.5f * (ours.ArcherShare - ArchersBattleShare);
                case ArmyPlanKind.PinAndFlank:
                    // The counts are capped at 4 reserves and 2 wings, so PinAndFlank tops out at
                    // 1.12.
                    return 0.9f + 0.04f * Math.Min(4, SentRound(question)) + 0.03f * Math.Min(2, question.Wings);
                case ArmyPlanKind.StrongWing:
                    return 1.02f + 0.9f * (ours.HorseShare - StrongWingShare);
                case ArmyPlanKind.HorseFirst:
                    return 1.06f + 1.2f * (ours.HorseShare - HorseFirstShare);
                case ArmyPlanKind.SteadyCentre:
                    return 0.94f + 0.03f * Math.Min(4, SentRound(question));
                case ArmyPlanKind.Elephants:
                    return 1.06f + Math.Min(0.2f, ours.Elephants / (float)Math.Max(1, ours.Men));
                case ArmyPlanKind.SupportedAdvance:
                    return 0.89f + 0.23f * ours.FootShare;
                case ArmyPlanKind.HorseArcherHarassment:
                    // Weighs the ready share above 15 % one for one: 30 % ready gives 1.17.
                    return 1.02f + (ReadyHorseArcherShare(question) - MountedHarassmentShare);
                default:
                    return 0.85f + 0.25f * ours.FootShare;     // LineAssault: strength counts.
            }
        }

        /// <summary>
        /// Against: what the plan does to HIS mix.
        /// </summary>
        private static float Against(in ArmyMix ours, in ArmyMix his, ArmyPlanKind kind)
        {
            if (!BattleAi.ThisBattleIsV3) return AgainstV2(ours, his, kind);
            // theirs is only the part of his rider share above ours, and 0 when we have riders
            // enough. Part gives our share of both sides' archers or horse.
            var theirs = Math.Max(0f, his.RiderShare - ours.HorseShare);
            var archers = Part(ours.Archers, his.Archers);
            var horse = Part(ours.Horse, his.Horse);

            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                    return (0.85f + 0.3f * archers) * (1f - 0.25f * his.RiderShare);
                case ArmyPlanKind.ArchersBattle:
                    return (0.8f + 0.4f * archers) * (1f - 0.35f * his.RiderShare);
                case ArmyPlanKind.PinAndFlank:
                    return (1f - 0.5f * theirs) * (1f + 0.15f * (his.FootShare - 0.7f));
                case ArmyPlanKind.StrongWing:
                    return 0.85f + 0.3f * horse;
                case ArmyPlanKind.HorseFirst:
                    return (0.8f + 0.3f * horse) * (1f + 0.4f * (his.ArcherShare - 0.15f));
                case ArmyPlanKind.SteadyCentre:
                    return (1f + 0.25f * (his.FootShare - 0.7f)) * (1f + 0.2f * theirs);
                case ArmyPlanKind.Elephants:
                    return (1f + 0.3f * his.RiderShare) * (1f - 0.3f * (his.ArcherShare - 0.15f));
                case ArmyPlanKind.HorseArcherHarassment:
                    // Mounted archers do best against foot, worst against riders
                    // and archers.
                    return 1.05f + 0.15f * his.FootShare - 0.32f * his.RiderShare - 0.12f * his.ArcherShare;
                // LineAssault and SupportedAdvance both take this term; SupportedAdvance has no
                // case of its own here.
                default:
                    return (1f + 0.3f * (his.ArcherShare - 0.15f)) * (1f - 0.4f * theirs);
            }
        }

        // ---------------------------------------------------------------------
        // Own strength: ONE weight per plan, multiplying the whole score.
        // ---------------------------------------------------------------------

        private static float Strength(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            if (!BattleAi.ThisBattleIsV3) return StrengthV2(question, kind);
            // An empty side on either hand leaves Strength at 1, and keeps the ratio and its log
            // away from zero.
            if (question.OurMen <= 0 || question.HisMen <= 0) return 1f;

            // log2 of strength against HIM, held between half and twice.
            var advantage = (float)(Math.Log(Held(question.OurMen / (float)question.HisMen, 0.5f, 2f)) / Math.Log(2.0));

            float backing;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:    backing = -0.08f; break;
                case ArmyPlanKind.ArchersBattle:  backing = -0.12f; break;
                case ArmyPlanKind.PinAndFlank:    backing =  0.12f; break;
                case ArmyPlanKind.StrongWing:     backing = -0.04f; break;
                case ArmyPlanKind.HorseFirst:     backing =  0f;    break;
                case ArmyPlanKind.SteadyCentre:   backing = -0.1f;  break;
                case ArmyPlanKind.Elephants:      backing =  0.04f; break;
                case ArmyPlanKind.SupportedAdvance: backing = -0.04f; break;
                case ArmyPlanKind.HorseArcherHarassment: backing = -0.03f; break;
                default:                          backing =  0.12f; break; // the straight assault buys mass.
            }

            // advantage lies in [-1, 1], so each weight stays within 1 ± |backing|. At twice his
            // men LineAssault gets 1.12 and ArchersBattle 0.88; at half his men the signs swap.
            return 1f + backing * advantage;
        }

        // ---------------------------------------------------------------------
        // Bold: ONE disposition weight per plan, multiplying the whole score.
        // ---------------------------------------------------------------------

        private static float Bold(ArmyPlanKind kind) => BattleAi.ThisBattleIsV3
            ? kind switch
            {
                ArmyPlanKind.ShootThenIn => -0.05f,     // safe, slow.
                ArmyPlanKind.ArchersBattle => -0.07f,   // safe, slow.
                ArmyPlanKind.PinAndFlank => -0.04f,
                ArmyPlanKind.StrongWing => 0.02f,
                ArmyPlanKind.HorseFirst => 0.07f,       // bold.
                ArmyPlanKind.SteadyCentre => -0.05f,    // safe.
                ArmyPlanKind.Elephants => 0.05f,
                ArmyPlanKind.SupportedAdvance => -0.035f,
                ArmyPlanKind.HorseArcherHarassment => -0.025f,
                _ => 0.06f,                             // LineAssault: the straight assault.
            }
            : BoldV2(kind);

        private static float BoldV2(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return -0.05f;
                case ArmyPlanKind.ArchersBattle: return -0.07f;
                case ArmyPlanKind.PinAndFlank: return -0.04f;
                case ArmyPlanKind.StrongWing: return 0.02f;
                case ArmyPlanKind.HorseFirst: return 0.07f;
                case ArmyPlanKind.SteadyCentre: return -0.05f;
                case ArmyPlanKind.Elephants: return 0.05f;
                default: return 0.06f;
            }
        }

        // ---------------------------------------------------------------------
        // WHAT EACH PLAN REQUIRES OF ITS GROUND
        // ---------------------------------------------------------------------
        private static float Ground(GroundLeaning ground, GroundLiking likes, ArmyPlanKind kind,
                                    bool goesStraightIn = false)
        {
            if (!BattleAi.ThisBattleIsV3) return GroundV2(ground, likes, kind);

            // 8 m of rise is a full hill, so 4 m higher reads 0.5. The reading is held to [-1, 1]
            // and is negative when the ground falls away.
            var up = Read(ground.HigherByMetres) is float higher ? Held(higher / HillMetres, -1f, 1f) : 0f;
            // Gradient counts from 0.1 and is full at 0.35, so a gradient of 0.2 reads 0.4. Its
            // sign is dropped, so a slope weighs the same up or down.
            var steep = Read(ground.SteepestAhead) is float gradient
                            ? Held((Math.Abs(gradient) - SteepFrom) / (SteepAt - SteepFrom), 0f, 1f) : 0f;
            // Each side's room is full at 80 m. A missing or non-finite side stays null, and that
            // skips the turning weights in (3).
            var leftRoom = Read(ground.OpenLeftMetres) is float left ? Held(left / RoomMetres, 0f, 1f) : (float?)null;
            var rightRoom = Read(ground.OpenRightMetres) is float right ? Held(right / RoomMetres, 0f, 1f) : (float?)null;

            // With either side unknown, room and widestSide stay 1, so the downhill flanking
            // blends treat unknown sides as full room.
            var room = 1f;
            var widestSide = 1f;
            if (leftRoom is float leftOpen && rightRoom is float rightOpen)
            {
                room = (leftOpen + rightOpen) / 2f;
                widestSide = Math.Max(leftOpen, rightOpen);
            }

            // An army with twice his men skips both rise parts, but steepness, wet, wood, narrows
            // and room still weigh for it.
            float score = 1f;

            // (1) The rise ahead — the gentle part and the steep part weigh apart.
            if (!goesStraightIn && up > 0f)
            {
                // The rise is split by steepness. 4 m up (0.5) at gradient 0.2 (0.4) gives 0.3 of
                // gentle rise and 0.2 of steep, so LineAssault gets 1.06 × 0.92 ≈ 0.975.
                var steepBefore = up * (1f - steep);
                var steepRemainder = up * steep;
                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.ShootThenIn:
                        blend = (1f + 0.1f * steepBefore) * (1f + 0.5f * steepRemainder);
                        break;
                    case ArmyPlanKind.ArchersBattle:
                        blend = (1f + 0.12f * steepBefore) * (1f + 0.5f * steepRemainder);
                        break;
                    case ArmyPlanKind.SteadyCentre:
                        blend = (1f + 0.05f * steepBefore) * (1f + 0.3f * steepRemainder);
                        break;
                    case ArmyPlanKind.PinAndFlank:
                        blend = 1f - 0.05f * up;
                        break;
                    case ArmyPlanKind.StrongWing:
                        blend = (1f + 0.05f * steepBefore) * (1f - 0.2f * steepRemainder);
                        break;
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f + 0.05f * up;
                        break;
                    case ArmyPlanKind.Elephants:
                        blend = (1f + 0.1f * steepBefore) * (1f - 0.4f * steepRemainder);
                        break;
                    case ArmyPlanKind.SupportedAdvance:
                        blend = (1f + 0.15f * steepBefore) * (1f - 0.3f * steepRemainder);
                        break;
                    default:
                        blend = (1f + 0.2f * steepBefore) * (1f - 0.4f * steepRemainder);
                        break;
                }

                score *= AtHome(likes, GroundLiking.Hills, blend);
            }
            else if (!goesStraightIn && up < 0f)
            {
                var down = -up;
                var steepBefore = down * (1f - steep);
                var steepRemainder = down * steep;
                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.ShootThenIn:
                    case ArmyPlanKind.ArchersBattle:
                        blend = 1f + 0.3f * steepRemainder;
                        break;
                    case ArmyPlanKind.SteadyCentre:
                        blend = (1f - 0.05f * steepBefore) * (1f - 0.3f * steepRemainder);
                        break;
                    case ArmyPlanKind.PinAndFlank:
                        blend = (1f + 0.1f * steepBefore * room) * (1f + 0.4f * steepRemainder * room);
                        break;
                    case ArmyPlanKind.StrongWing:
                        blend = (1f + 0.1f * steepBefore * widestSide) * (1f + 0.4f * steepRemainder * widestSide);
                        break;
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f - 0.05f * down;
                        break;
                    default:
                        blend = (1f - 0.1f * steepBefore) * (1f - 0.4f * steepRemainder);
                        break;
                }

                score *= AtHome(likes, GroundLiking.Hills, blend);
            }

            // (2) Steep, wet, wooded and narrow ground ahead.
            if (steep > 0f)
            {
                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.HorseFirst:
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f - 0.2f * steep;
                        break;
                    case ArmyPlanKind.StrongWing:
                    case ArmyPlanKind.Elephants:
                        blend = 1f - 0.15f * steep;
                        break;
                    default:
                        blend = 1f;
                        break;
                }

                score *= AtHome(likes, GroundLiking.Hills, blend);
            }

            if (Read(ground.WetAhead) is float water)
            {
                var normalized = Held(water / WetAt, 0f, 1f);

                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.ShootThenIn:
                        blend = 1f + 0.4f * normalized;
                        break;
                    case ArmyPlanKind.ArchersBattle:
                        blend = 1f + 0.5f * normalized;
                        break;
                    case ArmyPlanKind.PinAndFlank:
                        blend = 1f - 0.15f * normalized;
                        break;
                    case ArmyPlanKind.StrongWing:
                    case ArmyPlanKind.Elephants:
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f - 0.3f * normalized;
                        break;
                    case ArmyPlanKind.HorseFirst:
                        blend = 1f - 0.4f * normalized;
                        break;
                    case ArmyPlanKind.SteadyCentre:
                        blend = 1f - 0.1f * normalized;
                        break;
                    default:
                        blend = 1f - 0.2f * normalized;
                        break;
                }

                score *= AtHome(likes, GroundLiking.Water, blend);
            }

            if (Read(ground.WoodedAhead) is float wood)
            {
                var normalized = Held(wood / WoodedAt, 0f, 1f);

                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.ShootThenIn:
                        blend = 1f - 0.3f * normalized;
                        break;
                    case ArmyPlanKind.ArchersBattle:
                    case ArmyPlanKind.HorseFirst:
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f - 0.4f * normalized;
                        break;
                    case ArmyPlanKind.PinAndFlank:
                        blend = 1f + 0.1f * normalized;
                        break;
                    case ArmyPlanKind.StrongWing:
                        blend = 1f - 0.25f * normalized;
                        break;
                    case ArmyPlanKind.Elephants:
                        blend = 1f - 0.3f * normalized;
                        break;
                    default:
                        blend = 1f + 0.15f * normalized;
                        break;
                }

                score *= AtHome(likes, GroundLiking.Woods, blend);
            }

            if (Read(ground.NarrowestGapMetres) is float gap)
            {
                // A gap of 160 m or more reads 0, 60 m or less reads 1, and 110 m reads 0.5.
                // Narrows skip AtHome, so no liking softens them.
                var narrow = Held((WideMetres - gap) / (WideMetres - NarrowMetres), 0f, 1f);

                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.PinAndFlank:
                        blend = 1f - 0.4f * narrow;
                        break;
                    case ArmyPlanKind.StrongWing:
                        blend = 1f - 0.35f * narrow;
                        break;
                    case ArmyPlanKind.HorseFirst:
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 1f - 0.3f * narrow;
                        break;
                    case ArmyPlanKind.SteadyCentre:
                        blend = 1f + 0.3f * narrow;
                        break;
                    case ArmyPlanKind.Elephants:
                        blend = 1f - 0.1f * narrow;
                        break;
                    case ArmyPlanKind.SupportedAdvance:
                        blend = 1f + 0.15f * narrow;
                        break;
                    default:
                        blend = 1f + 0.1f * narrow;
                        break;
                }

                score *= blend;
            }

            // (3) Room to turn — where the plan asks for it.
            if (leftRoom is float leftShare && rightRoom is float rightShare)
            {
                float blend;
                switch (kind)
                {
                    case ArmyPlanKind.PinAndFlank:
                        // PinAndFlank's floor is NeverBehindShare, 0.75, so changing the rivals'
                        // share moves this weight too. With full room it reaches 1.1.
                        blend = NeverBehindShare + 0.35f * room;
                        break;
                    case ArmyPlanKind.StrongWing:
                        blend = NeverBehindShare + 0.25f * Math.Max(leftShare, rightShare)
                              + 0.25f * Math.Abs(leftShare - rightShare);
                        break;
                    case ArmyPlanKind.HorseFirst:
                        blend = 0.85f + 0.2f * room;
                        break;
                    case ArmyPlanKind.HorseArcherHarassment:
                        blend = 0.8f + 0.3f * room;
                        break;
                    case ArmyPlanKind.SteadyCentre:
                        blend = 1.1f - 0.1f * room;
                        break;
                    case ArmyPlanKind.Elephants:
                        blend = 0.9f + 0.1f * room;
                        break;
                    default:
                        // LineAssault and SupportedAdvance fall here and lose a little with room:
                        // 1.05 with both sides closed, 1.0 with both full.
                        blend = AtHomeInTheOpen - 0.05f * room;
                        break;
                }

                score *= blend;

                // The extra 1.05 needs both sides at the full 80 m and a commander who likes open
                // ground. It goes only to the four plans that ride round.
                if ((kind == ArmyPlanKind.PinAndFlank || kind == ArmyPlanKind.StrongWing ||
                     kind == ArmyPlanKind.HorseFirst || kind == ArmyPlanKind.HorseArcherHarassment)
                    && leftShare >= 1f && rightShare >= 1f && (likes & GroundLiking.Open) != 0)
                    score *= AtHomeInTheOpen;
            }

            // Whatever the factors multiply to, the ground weight ends in [0.6, 1.5].
            return Held(score, LeastGround, MostGround);
        }

        /// <summary>
        /// Halves the loss of a factor below 1 when the commander's likings include this ground, so
        /// 0.8 becomes 0.9. A factor of 1 or more passes through, so a liking never raises a bonus.
        /// </summary>
        private static float AtHome(GroundLiking likes, GroundLiking ground, float factor) =>
            factor < 1f && (likes & ground) != 0 ? 1f - (1f - factor) / 2f : factor;

        private static int OpenSideOf(ArmyPlanQuestion question)
        {
            if (!BattleAi.ThisBattleIsV3) return OpenSideOfV2(question);
            // Only a general who knows StrongWing, Tactics 20 on the scale, reads an open side.
            // The result is 1 when the right has more room, -1 for the left and 0 for neither.
            if (!KnowsAt(question.Tactics, ArmyPlanKind.StrongWing)) return 0;

            var left = Read(question.Ground.OpenLeftMetres);
            var right = Read(question.Ground.OpenRightMetres);
            if (left is float leftMetres && right is float rightMetres)
            {
                // Each side counts at most 80 m, and a difference under 10 m picks no side. Left
                // 30 and right 120 give 80 − 30 = 50, so 1.
                var room = Math.Min(rightMetres, RoomMetres) - Math.Min(leftMetres, RoomMetres);
                if (Math.Abs(room) < SameRoomMetres) return 0;
                return room > 0 ? 1 : -1;
            }

            // With one side unknown, a comparison with null is false, so only a known side under
            // 10 m decides, and it points to the other side.
            if (left < SameRoomMetres) return 1;
            if (right < SameRoomMetres) return -1;
            return 0;
        }

        // ---------------------------------------------------------------------

        private static List<PlanScore> Within(IReadOnlyList<PlanScore> scores, float share, float best,
                                              float bestWithLuck, ArmyPlanKind? butFor)
        {
            var picked = new List<PlanScore>(scores.Count);
            // A rival must clear two bars. Its luck-weighted score must be within share of the
            // best luck-weighted score, and its bare score at least three quarters of the best
            // bare score.
            foreach (var score in scores)
                if (score.Kind != butFor && score.WithLuck >= bestWithLuck * share
                    && score.Score >= best * NeverBehindShare)
                    picked.Add(score);
            // Sorted by WithLuck, highest first, with ties by enum value, so the order, and with
            // it the draw, is the same on every run.
            picked.Sort((one, other) => other.WithLuck == one.WithLuck
                ? one.Kind.CompareTo(other.Kind) : other.WithLuck.CompareTo(one.WithLuck));
            return picked;
        }

        private static PlanScore LongestWithout(IReadOnlyList<PlanScore> open, IReadOnlyList<string> deck)
        {
            var chosen = open[0];
            var lastDrawn = LastDrawn(chosen.Kind, deck);
            for (var i = 1; i < open.Count; i++)
            {
                var at = LastDrawn(open[i].Kind, deck);
                // The test is strictly less than. Among plans last drawn at the same place,
                // including never drawn (-1), the first in the sorted list, the highest WithLuck,
                // is kept. open must not be empty, since open[0] is read first.
                if (at < lastDrawn) { chosen = open[i]; lastDrawn = at; }
            }
            return chosen;
        }

        private static int LastDrawn(ArmyPlanKind kind, IReadOnlyList<string> deck)
        {
            var name = kind.ToString();
            for (var at = (deck?.Count ?? 0) - 1; at >= 0; at--)
                if (string.Equals(deck[at]?.Trim(), name, StringComparison.OrdinalIgnoreCase)) return at;
            return -1;
        }

        /// <summary>The record of draws after this one: the plans drawn before, longest ago first, the drawn one last.</summary>
        public static IReadOnlyList<string> After(IReadOnlyList<string> deck, ArmyPlanKind drawn)
        {
            var rest = new List<ArmyPlanKind>(Kinds.Length);
            // Only plans in Kinds that appear in the deck carry over, once each. Unknown names and
            // repeats drop out, so the record never grows past Kinds.Length. Deck A, B, A, C with
            // B drawn gives A, C, B.
            foreach (var kind in Kinds) if (kind != drawn && LastDrawn(kind, deck) >= 0) rest.Add(kind);
            rest.Sort((one, other) => LastDrawn(one, deck).CompareTo(LastDrawn(other, deck)));
            rest.Add(drawn);
            return rest.ConvertAll(kind => kind.ToString());
        }

        /// <summary>
        /// NaN and infinities read as absent, so a bad reading skips its ground factor rather than
        /// spreading through the product.
        /// </summary>
        private static float? Read(float? value) => value is float f && !float.IsNaN(f) && !float.IsInfinity(f) ? f : (float?)null;
        /// <summary>
        /// Our share of the two counts together; 0 when both are 0.
        /// </summary>
        private static float Part(int ours, int his) => ours / (float)Math.Max(1, ours + his);
        private static float Held(float value, float least, float most) => Math.Max(least, Math.Min(most, value));
        /// <summary>
        /// Whole percent in the invariant culture. 0.2496 shows as 25 %, so a refusal can read "25
        /// %" for a share just under a 25 % floor.
        /// </summary>
        private static string Percent(float share) => (share * 100f).ToString("0", CultureInfo.InvariantCulture) + " %";

        // ---------------------------------------------------------------------
        // Fortune — deterministic per battle.
        // ---------------------------------------------------------------------

        private static float Roll(int seed, ArmyPlanKind kind, int salt)
        {
            // The seed, the plan's enum value and the salt are fed byte by byte through FNV-1a,
            // then stirred by two xor-shift-multiply rounds. The roll depends only on those three
            // numbers, so a recorded battle replays its rolls exactly. Renumbering ArmyPlanKind
            // changes every roll. The uint products wrap.
            var hash = Mix(Mix(Mix(2166136261u, seed), (int)kind), salt);
            var mixed = (hash ^ (hash >> 16)) * 0x7feb352du;
            mixed = (mixed ^ (mixed >> 15)) * 0x846ca68bu;
            // The top 24 bits over 2^23, less one, give a roll in [-1, 1). So the luck factor lies
            // in [0.9, 1.1), and the misread factor lies within MisreadsBy of 1.
            return (float)((mixed ^ (mixed >> 16)) >> 8) / (1 << 23) - 1f;
        }

        private static uint Mix(uint hash, int part)
        { for (var shift = 0; shift < 32; shift += 8) hash = (hash ^ (uint)((part >> shift) & 0xff)) * 16777619u; return hash; }
        // =====================================================================
        // V2 / LEGACY — a build without the V3 hook still answers with the
        // band ladder the battle was recorded under.
        // =====================================================================

        /// <summary>
        /// The legacy 7–25 draw: a commander below the legacy gate draws no plan.
        /// </summary>
        public static PlanChoice ChooseV2(ArmyPlanQuestion question, IReadOnlyList<string> deck)
        {
            // This goes through DrawsAPlan, Kinds and the scoring helpers, which all switch on
            // ThisBattleIsV3, so it reproduces the legacy choice only when the flag is off.
            if (question == null || !DrawsAPlan(question)) return null;

            var scores = ScoreAllV2(question, null);
            var best = 0f;
            var bestWithLuck = 0f;
            foreach (var score in scores)
            {
                best = Math.Max(best, score.Score);
                bestWithLuck = Math.Max(bestWithLuck, score.WithLuck);
            }

            // The nearer rivals first, the wider net when the other side's draw
            // is taken away, the whole of it when nothing else is open.
            var open = Within(scores, AmongShare, best, bestWithLuck, null);
            var rivals = open;
            if (question.OtherSideDrew is { } other)
            {
                rivals = Within(scores, AmongShare, best, bestWithLuck, other);
                rivals = rivals.Count > 0 ? rivals : Within(scores, NeverBehindShare, best, bestWithLuck, other);
                rivals = rivals.Count > 0 ? rivals : open;
            }

            var drawn = LongestWithout(rivals, deck);
            var considering = new List<ArmyPlanKind>(open.Count);
            foreach (var score in open) considering.Add(score.Kind);

            return new PlanChoice(ArmyPlan.OfV2(drawn.Kind, question.Tactics), drawn.WithLuck,
                                  scores, considering, After(deck, drawn.Kind), OpenSideOf(question),
                                  question.OtherSideDrew);
        }

        // ---------------------------------------------------------------------
        // Re-drawing in the field
        // ---------------------------------------------------------------------

        /// <summary>
        /// A general looks at his plan again in the field and, when another open
        /// plan scores at least as well as the one he holds with its edge, changes
        /// to it; otherwise the change says why he keeps it.
        /// </summary>
        public static PlanChange Reconsider(PlanState state, ArmyPlanQuestion question, float now,
            ArmyPhase phase, PlanEvent happened = PlanEvent.None)
        {
            // An event that could not be acted on earlier waits in Pending, so a call that brings
            // no new event still counts as one.
            happened = happened == PlanEvent.None ? state.Pending : happened;

            if (WhyNotLook(state, now, phase, happened) is { } wontLook)
            {
                // When he may not look, the event is stored as Pending so that the next permitted
                // look treats it as one. Otherwise the state comes back unchanged.
                var kept = happened != state.Pending ? state with { Pending = happened } : state;
                return new PlanChange(kept, false, wontLook);
            }

            // Pending is spent here, before the refusal below, so a look that finds no plan to
            // draw still uses up the event.
            state = state with { Pending = PlanEvent.None };

            if (question == null || !DrawsAPlan(question))
                return new PlanChange(state, false, "it has no plan to draw");

            // The held plan is scored with KeepsShare, so its share floors drop to 80 %. A general
            // holding StrongWing keeps it down to 12 % horse, where drawing it fresh takes 15 %.
            // Own, Against, Strength, Ground, Bold, MartialOf and Kinds still switch on
            // ThisBattleIsV3, so in a V3 battle these are V3's weights under V2's refusals.
            var scores = ScoreAllV2(question, state.Plan.Kind);
            var currentWithLuck = 0f;
            foreach (var score in scores)
                if (score.Kind == state.Plan.Kind)
                    currentWithLuck = score.WithLuck * (happened == PlanEvent.None ? ChangesFor : ChangesOnAnEvent);

            PlanScore chosen = null;
            foreach (var score in scores)
            {
                if (score.Refused != null || score.WithLuck < currentWithLuck) continue;
                // While exchanging, a general may not take a plan that shoots
                // longer than the one he holds.
                if (phase == ArmyPhase.Exchanging
                    && ArmyPlan.OfV2(score.Kind, question.Tactics).ShootsForSeconds > state.Plan.ShootsForSeconds)
                    continue;
                var takes = score.Kind == question.OtherSideDrew;
                var tooCould = chosen != null && chosen.Kind == question.OtherSideDrew;
                // Prefers any plan but the one the other side drew. A later plan replaces the
                // current choice when the choice is the other side's draw and it is not, or when
                // both stand alike and it has the higher WithLuck. Equal WithLuck keeps the
                // earlier plan in Kinds order. The other side's plan wins only when nothing else
                // qualifies.
                if (chosen == null || (tooCould && !takes) || (tooCould == takes && score.WithLuck > chosen.WithLuck))
                    chosen = score;
            }

            // Keeping the plan restarts only the look timer. ChosenAt stays, so the 30-second hold
            // still runs from the last change.
            if (chosen == null) return new PlanChange(state with { LookedAt = now }, false, "no other is so much better");
            return new PlanChange(new PlanState(ArmyPlan.OfV2(chosen.Kind, question.Tactics), now,
                    state.Changes + 1, now, PlanEvent.None), true,
                $"{chosen.Kind} for {state.Plan.Kind}");
        }

        /// <summary>
        /// Why a general MAY NOT look at his plan again now: closing or standing,
        /// too many changes, the plan held too short a time, or he has just looked
        /// and nothing has happened. <c>null</c> when he may look.
        /// </summary>
        public static string WhyNotLook(PlanState state, float now, ArmyPhase phase,
                                        PlanEvent happened = PlanEvent.None)
        {
            // The checks run in this order, and an event gets past only the last one. Closing or
            // standing, the cap of four changes and the 30-second hold refuse a look whatever has
            // happened. Example: with the plan chosen at 0 and last looked at at 35, a call at 40
            // with nothing pending is refused; one at 45 may look.
            if (phase == ArmyPhase.Closing || phase == ArmyPhase.Standing) return "it is going in, or stands";
            if (state.Changes >= MostChanges) return "it has changed its plan as often as it may";
            if (now - state.ChosenAt < BetweenChangesSeconds) return "it has had this plan too short a time";
            // A pending event counts as something having happened, so it lets him look within the
            // ten seconds.
            return happened == PlanEvent.None && state.Pending == PlanEvent.None && now - state.LookedAt < LooksEverySeconds
                ? "its commander has just looked" : null;
        }

        /// <summary>
        /// Whether the plan is one a commander of this martial score KNOWS on the
        /// banded (V2 / 7–25) ladder, kept for a build without the V3 hook.
        /// </summary>
        public static bool KnowsV2(int martial, ArmyPlanKind kind)
        {
            switch (kind)
            {
                // The flanking shapes and a body kept back take the flanks' rung.
                case ArmyPlanKind.PinAndFlank:
                    return martial >= KnowsTheFlanks;
                case ArmyPlanKind.StrongWing:
                    return martial >= KnowsTheFlanks;
                case ArmyPlanKind.SteadyCentre:
                    return martial >= KnowsTheFlanks;
                // Letting his archers fight takes the higher rung.
                case ArmyPlanKind.ArchersBattle:
                    return martial >= KnowsArchersBattles;
                // The straight assault and the rest are every general's plan.
                default:
                    // Every other plan, HorseArcherHarassment and SupportedAdvance included, is
                    // known at any martial on this ladder.
                    return true;
            }
        }

        private static PlanScore[] ScoreAllV2(ArmyPlanQuestion question, ArmyPlanKind? has)
        {
            var scores = new PlanScore[Kinds.Length];
            for (var i = 0; i < Kinds.Length; i++)
                scores[i] = ScoreV2(question, Kinds[i], Kinds[i] == has);
            return scores;
        }

        /// <summary>Legacy score: the banded refusals, the plan held keeping it at a lower floor.</summary>
        private static PlanScore ScoreV2(ArmyPlanQuestion question, ArmyPlanKind kind, bool has)
        {
            var refused = RefusesV2(question, kind, has ? KeepsShare : 1f);
            if (refused != null) return new PlanScore(kind, refused, 1, 1, 1, 1, 1, 1, 1);

            var commander = question.Commander;
            var martial = MartialOf(commander);

            var own = Math.Min(MostOwn, Own(question, kind));
            // The Against and Ground gates use KnowsTheFlanks and KnowsArchersBattles, 15 and 20,
            // the values of ReadsHisArmy and ReadsTheGround. Moving either rung moves these gates.
            if (martial >= KnowsTheFlanks /* Against */ && question.His.Men > 0)
                own *= Held(Against(question.Ours, question.His, kind), LeastAgainst, MostAgainst);

            return new PlanScore(
                kind,
                (string)null,
                own,
                Strength(question, kind),
                martial >= KnowsArchersBattles /* Ground */ ? Ground(question.Ground, commander.Likes, kind, false) : 1,
                ArmyLeanings.Factor(commander.Leaning, kind),
                Held(1f + Bold(kind) * commander.Boldness, LeastTraits, MostTraits),
                1f + MisreadsBy(martial, commander.Judgement) * Roll(question.Seed, kind, MisreadRoll),
                1f + Luck * Roll(question.Seed, kind, LuckRoll));
        }

        /// <summary>The general's Tactics points as the legacy 7–25 AI reads them.</summary>
        private static int MartialOfV2(CommanderProfile commander) =>
            commander.Martial ?? 10;

        private static string RefusesV2(ArmyPlanQuestion question, ArmyPlanKind kind, float of)
        {
            var martial = MartialOf(question.Commander);
            // Knows doubles martial in a V3 battle, so this gate also follows the flag.
            if (!Knows(martial, kind))
                return string.Format("its commander's martial {0} is not up to it", martial);

            var ours = question.Ours;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                case ArmyPlanKind.ArchersBattle:
                {
                    // of is 1 for a fresh draw and KeepsShare for the plan held, and scales each
                    // share floor.
                    var need = (kind == ArmyPlanKind.ArchersBattle ? ArchersBattleShare : ArcherHeavyShare) * of;
                    if (ours.ArcherShare < need)
                        return "its archers are " + Percent(ours.ArcherShare)
                             + " of its archers and foot, and it takes " + Percent(need);
                    if (HasTwiceHisMen(question)) return "it has twice his men, and goes in";
                    return null;
                }
                case ArmyPlanKind.PinAndFlank:
                    if (question.Wings <= 0 && SentRound(question) <= 0)
                        return "it has nobody to turn him with";
                    if (question.Wings <= 0 && SentRound(question) <= 2
                        && RegimentAdvance.LapsTheEndsAt(question.Tactics) <= 1f)
                        return "it would send round the ends whom a straight assault sends";
                    return null;
                case ArmyPlanKind.StrongWing:
                    return ours.HorseShare >= StrongWingShare * of
                             ? null
                             : "its horse are " + Percent(ours.HorseShare)
                           + " of its men, and it takes " + Percent(StrongWingShare * of);
                case ArmyPlanKind.HorseFirst:
                    if (ours.HorseShare < HorseFirstShare * of)
                        return "its horse are " + Percent(ours.HorseShare)
                             + " of its men, and it takes " + Percent(HorseFirstShare * of);
                    return question.HisHorseAreOut
                             ? "his horse are on the field, and are met first whatever the plan"
                             : null;
                case ArmyPlanKind.SteadyCentre:
                    return SentRound(question) > 0
                             ? null
                             : "it has nobody to stand behind its middle";
                case ArmyPlanKind.Elephants:
                    return ours.Elephants > 0 ? null : "it has no war elephants";
                // SupportedAdvance and HorseArcherHarassment land here and are not refused on this
                // path.
                default:
                    return null;
            }
        }

        private static float OwnV2(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            var ours = question.Ours;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                    return 0.97f + 1.2f * (ours.ArcherShare - ArcherHeavyShare);
                case ArmyPlanKind.ArchersBattle:
                    return 1.12f + 1.5f * (ours.ArcherShare - ArchersBattleShare);
                case ArmyPlanKind.PinAndFlank:
                    return 0.9f + 0.04f * Math.Min(4, SentRound(question)) + 0.03f * Math.Min(2, question.Wings);
                case ArmyPlanKind.StrongWing:
                    return 1.02f + 0.9f * (ours.HorseShare - StrongWingShare);
                case ArmyPlanKind.HorseFirst:
                    return 1.06f + 1.2f * (ours.HorseShare - HorseFirstShare);
                case ArmyPlanKind.SteadyCentre:
                    return 0.94f + 0.03f * Math.Min(4, SentRound(question));
                case ArmyPlanKind.Elephants:
                    return 1.06f + Math.Min(0.2f, ours.Elephants / (float)Math.Max(1, ours.Men));
                default:
                    return 0.85f + 0.25f * ours.FootShare;
            }
        }

        private static float AgainstV2(in ArmyMix ours, in ArmyMix his, ArmyPlanKind kind)
        {
            var theirs = Math.Max(0f, his.RiderShare - ours.HorseShare);
            var archers = Part(ours.Archers, his.Archers);
            var horse = Part(ours.Horse, his.Horse);

            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn:
                    return (0.85f + 0.3f * archers) * (1f - 0.25f * his.RiderShare);
                case ArmyPlanKind.ArchersBattle:
                    return (0.8f + 0.4f * archers) * (1f - 0.35f * his.RiderShare);
                case ArmyPlanKind.PinAndFlank:
                    // LeastGroundV2 stands here for its value 0.7, the foot-share pivot V3 writes
                    // as a literal. Changing the legacy ground floor moves this term too, and with
                    // it replayed scores.
                    return (1f - 0.5f * theirs) * (1f + 0.15f * (his.FootShare - LeastGroundV2));
                case ArmyPlanKind.StrongWing:
                    return 0.85f + 0.3f * horse;
                case ArmyPlanKind.HorseFirst:
                    return (0.8f + 0.3f * horse) * (1f + 0.4f * (his.ArcherShare - 0.15f));
                case ArmyPlanKind.SteadyCentre:
                    return (1f + 0.25f * (his.FootShare - LeastGroundV2)) * (1f + 0.2f * theirs);
                case ArmyPlanKind.Elephants:
                    return (1f + 0.3f * his.RiderShare) * (1f - 0.3f * (his.ArcherShare - 0.15f));
                default:
                    return (1f + 0.3f * (his.ArcherShare - 0.15f)) * (1f - 0.4f * theirs);
            }
        }

        private static float StrengthV2(ArmyPlanQuestion question, ArmyPlanKind kind)
        {
            if (question.OurMen <= 0 || question.HisMen <= 0) return 1f;
            var advantage = (float)(Math.Log(Held(question.OurMen / (float)question.HisMen, 0.5f, 2f)) / Math.Log(2.0));

            float backing;
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: backing = -0.08f; break;
                case ArmyPlanKind.ArchersBattle: backing = -0.12f; break;
                case ArmyPlanKind.PinAndFlank: backing = 0.12f; break;
                case ArmyPlanKind.StrongWing: backing = -0.04f; break;
                case ArmyPlanKind.HorseFirst: backing = 0f; break;
                case ArmyPlanKind.SteadyCentre: backing = -0.1f; break;
                case ArmyPlanKind.Elephants: backing = 0.04f; break;
                default: backing = 0.12f; break;
            }
            return 1f + backing * advantage;
        }

        private static float GroundV2(GroundLeaning ground, GroundLiking likes, ArmyPlanKind kind)
        {
            float score = 1f;

            // The rise applies directly, without AtHome; only steepness, wet and wood are softened
            // by a liking. HorseFirst 8 m up at gradient 0.35 gets 1.12 × 0.8 ≈ 0.90, or 1.12 ×
            // 0.9 ≈ 1.01 for a general who likes hills.
            if (Read(ground.HigherByMetres) is float up)
                score *= 1f + Held(up / HillMetres, -1f, 1f) * UpWeight(kind);

            if (Read(ground.SteepestAhead) is float gradient)
            {
                var steep = Held((Math.Abs(gradient) - SteepFrom) / (SteepAt - SteepFrom), 0f, 1f);
                score *= AtHome(likes, GroundLiking.Hills, 1f + steep * SteepWeight(kind));
            }

            if (Read(ground.WetAhead) is float water)
            {
                var wet = Held(water / WetAt, 0f, 1f);
                score *= AtHome(likes, GroundLiking.Water, 1f + wet * WetWeight(kind));
            }

            if (Read(ground.WoodedAhead) is float wood)
            {
                var wooded = Held(wood / WoodedAt, 0f, 1f);
                score *= AtHome(likes, GroundLiking.Woods, 1f + wooded * WoodedWeight(kind));
            }

            if (Read(ground.NarrowestGapMetres) is float gap)
            {
                var room = Held((WideMetres - gap) / (WideMetres - NarrowMetres), 0f, 1f);
                score *= 1f + room * RoomWeight(kind);
            }

            if (Read(ground.OpenLeftMetres) is float left && Read(ground.OpenRightMetres) is float right)
            {
                var leftRoom = Held(left / RoomMetres, 0f, 1f);
                var rightRoom = Held(right / RoomMetres, 0f, 1f);
                score *= TurningWeightV2(kind, leftRoom, rightRoom);
                if ((kind == ArmyPlanKind.PinAndFlank || kind == ArmyPlanKind.StrongWing || kind == ArmyPlanKind.HorseFirst)
                    && leftRoom >= 1f && rightRoom >= 1f
                    && (likes & GroundLiking.Open) != 0)
                    score *= AtHomeInTheOpen;
            }

            // The legacy ground weight ends in [0.7, 1.3], narrower than V3's [0.6, 1.5].
            return Held(score, LeastGroundV2, MostGroundV2);
        }

        private static float UpWeight(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return 0.1f;
                case ArmyPlanKind.ArchersBattle: return 0.12f;
                case ArmyPlanKind.PinAndFlank: return -0.05f;
                case ArmyPlanKind.StrongWing: return 0.05f;
                case ArmyPlanKind.HorseFirst: return 0.12f;
                case ArmyPlanKind.SteadyCentre: return 0.06f;
                case ArmyPlanKind.Elephants: return 0.04f;
                default: return 0.08f;
            }
        }

        private static float SteepWeight(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return 0.05f;
                case ArmyPlanKind.ArchersBattle: return 0.08f;
                case ArmyPlanKind.PinAndFlank: return -0.05f;
                case ArmyPlanKind.StrongWing: return -0.15f;
                case ArmyPlanKind.HorseFirst: return -0.2f;
                case ArmyPlanKind.SteadyCentre: return 0.02f;
                case ArmyPlanKind.Elephants: return -0.12f;
                default: return -0.05f;
            }
        }

        private static float WetWeight(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return 0.08f;
                case ArmyPlanKind.ArchersBattle: return 0.12f;
                case ArmyPlanKind.PinAndFlank: return -0.08f;
                case ArmyPlanKind.StrongWing: return -0.15f;
                case ArmyPlanKind.HorseFirst: return -0.2f;
                case ArmyPlanKind.SteadyCentre: return 0.02f;
                case ArmyPlanKind.Elephants: return -0.12f;
                default: return -0.08f;
            }
        }

        private static float WoodedWeight(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return -0.15f;
                case ArmyPlanKind.ArchersBattle: return -0.2f;
                case ArmyPlanKind.PinAndFlank: return 0.05f;
                case ArmyPlanKind.StrongWing: return -0.12f;
                case ArmyPlanKind.HorseFirst: return -0.2f;
                case ArmyPlanKind.SteadyCentre: return 0.02f;
                case ArmyPlanKind.Elephants: return -0.12f;
                default: return 0.05f;
            }
        }

        private static float RoomWeight(ArmyPlanKind kind)
        {
            switch (kind)
            {
                case ArmyPlanKind.ShootThenIn: return 0.05f;
                case ArmyPlanKind.ArchersBattle: return 0.08f;
                case ArmyPlanKind.PinAndFlank: return -0.2f;
                case ArmyPlanKind.StrongWing: return -0.15f;
                case ArmyPlanKind.HorseFirst: return -0.15f;
                case ArmyPlanKind.SteadyCentre: return 0.12f;
                case ArmyPlanKind.Elephants: return -0.05f;
                default: return 0.05f;
            }
        }

        private static float TurningWeightV2(ArmyPlanKind kind, float leftRoom, float rightRoom)
        {
            var room = (leftRoom + rightRoom) / 2f;
            switch (kind)
            {
                case ArmyPlanKind.PinAndFlank: return 0.85f + 0.2f * room;
                // One side full and the other closed gives 0.8 + 0.2 + 0.1 = 1.1.
                case ArmyPlanKind.StrongWing: return 0.8f + 0.2f * Math.Max(leftRoom, rightRoom) + 0.1f * Math.Abs(leftRoom - rightRoom);
                case ArmyPlanKind.HorseFirst: return 0.88f + 0.12f * room;
                case ArmyPlanKind.SteadyCentre: return 1.08f - 0.08f * room;
                case ArmyPlanKind.Elephants: return 0.92f + 0.08f * room;
                default: return AtHomeInTheOpen - 0.05f * room;
            }
        }

        private static int OpenSideOfV2(ArmyPlanQuestion question)
        {
            // The legacy path reads the open side from martial 20, with the archers' rung as the
            // threshold.
            if (MartialOf(question.Commander) < KnowsArchersBattles) return 0;

            var left = Read(question.Ground.OpenLeftMetres);
            var right = Read(question.Ground.OpenRightMetres);
            if (left is float leftMetres && right is float rightMetres)
            {
                var room = Math.Min(rightMetres, RoomMetres) - Math.Min(leftMetres, RoomMetres);
                if (Math.Abs(room) < SameRoomMetres) return 0;
                return room > 0 ? 1 : -1;
            }

            if (left < SameRoomMetres) return 1;
            if (right < SameRoomMetres) return -1;
            return 0;
        }
    }
}
