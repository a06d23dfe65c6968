using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Ck3
{
    /// <summary>
    /// The settings for a champion's fate when he goes down: the three chances the
    /// player sets, the weights of the state model the chances are scaled by, and
    /// the switches that decide who can be hurt at all.
    ///
    /// A chance is what a champion with the reference settings and no prowess is
    /// given; every other champion's chance is scaled by how his own outcome in the
    /// model compares with that reference, and is never more than certain.
    /// </summary>
    public sealed class ChampionFateSettings
    {
        /// <summary>The chance of being killed at the reference, from 0 to 1.</summary>
        public double DeathChance { get; set; } = 0.05;

        /// <summary>The chance of being wounded at the reference, from 0 to 1. See <see cref="DeathChance"/>.</summary>
        public double WoundChance { get; set; } = 0.2;

        /// <summary>The chance of being maimed at the reference, from 0 to 1. See <see cref="DeathChance"/>.</summary>
        public double MaimChance { get; set; } = 0.1;

        /// <summary>
        /// What replaces <see cref="DeathChance"/> for the enemy side. Null is none:
        /// the enemy side uses the player's setting.
        /// </summary>
        public double? EnemyDeathChance { get; set; }

        /// <summary>What replaces <see cref="WoundChance"/> for the enemy side. See <see cref="EnemyDeathChance"/>.</summary>
        public double? EnemyWoundChance { get; set; }

        /// <summary>What replaces <see cref="MaimChance"/> for the enemy side. See <see cref="EnemyDeathChance"/>.</summary>
        public double? EnemyMaimChance { get; set; }

        /// <summary>
        /// The weights of a knight's outcomes in one round: staying as he is, being
        /// wounded one rank further, being maimed, being killed and being made
        /// incapable. The higher, the likelier.
        /// </summary>
        public double KnightNone { get; set; } = 2000;
        /// <summary>See <see cref="KnightNone"/>.</summary>
        public double KnightWounded { get; set; } = 100;
        /// <summary>See <see cref="KnightNone"/>.</summary>
        public double KnightMaimed { get; set; } = 40;
        /// <summary>See <see cref="KnightNone"/>.</summary>
        public double KnightKilled { get; set; } = 30;
        /// <summary>See <see cref="KnightNone"/>.</summary>
        public double KnightIncapable { get; set; } = 1;

        /// <summary>As <see cref="KnightNone"/>, but for a commander, who is never made incapable.</summary>
        public double CommanderNone { get; set; } = 1000;
        /// <summary>See <see cref="CommanderNone"/>.</summary>
        public double CommanderWounded { get; set; } = 25;
        /// <summary>See <see cref="CommanderNone"/>.</summary>
        public double CommanderMaimed { get; set; } = 10;
        /// <summary>See <see cref="CommanderNone"/>.</summary>
        public double CommanderKilled { get; set; } = 5;

        /// <summary>
        /// The rounds the model runs a champion through. 1-10, whole.
        /// </summary>
        public int Rounds { get; set; } = 2;

        /// <summary>
        /// What <see cref="KnightNone"/> is multiplied by in each state of a knight:
        /// unhurt, the three wound ranks, and maimed. The maimed entry is used for an
        /// unhurt knight who already has a maiming. Applies to a knight and not to a
        /// commander.
        /// </summary>
        public double[] KnightNoneByState { get; set; }
            = { 1.0, 1.1, 1.2, 1.3, 1.3 };

        /// <summary>
        /// Whether prowess makes being wounded, maimed and killed less likely.
        /// </summary>
        public bool ProwessProtects { get; set; }

        /// <summary>
        /// The least share of a weight that prowess can leave, from 0 to 1.
        /// Repaired to 0.1 by <see cref="Validate"/> when outside 0-1.
        /// </summary>
        public double MinProwessFactor { get; set; } = 0.1;

        /// <summary>
        /// The prowess over which the weight of being wounded falls from all of it
        /// to <see cref="MinProwessFactor"/>.
        /// </summary>
        public double WoundProwessSpan { get; set; } = 40;

        /// <summary>As <see cref="WoundProwessSpan"/>, for the weights of being maimed and of being killed.</summary>
        public double KillProwessSpan { get; set; } = 30;

        /// <summary>
        /// What the weight of being killed is multiplied by for a champion at the
        /// third wound rank.
        /// </summary>
        public double ThirdRankKillMultiplier { get; set; } = 4;

        /// <summary>
        /// What the weight of being killed is multiplied by.
        /// </summary>
        public double DeathMultiplier { get; set; } = 4;

        /// <summary>As <see cref="DeathMultiplier"/>, for being wounded.</summary>
        public double WoundMultiplier { get; set; } = 4;

        /// <summary>As <see cref="DeathMultiplier"/>, for being maimed.</summary>
        public double MaimMultiplier { get; set; } = 4;

        /// <summary>
        /// Whether a champion other than the player can be hurt at all.
        /// </summary>
        public bool ChampionsCanDie { get; set; } = true;

        /// <summary>
        /// Whether the player can be hurt at all, written separately from <see cref="ChampionsCanDie"/>
        /// so neither writes the other.
        /// </summary>
        public bool PlayerCanDie { get; set; }

        /// <summary>
        /// Whether a decapitation always kills a champion who can be hurt.
        /// </summary>
        public bool DecapitationIsCertainDeath { get; set; }

        /// <summary>Fills every enemy chance that is not set with the player's own, and says whether any was filled.</summary>
        public bool MirrorEnemyFromYours()
        {
            // Computed before the fills below. Once they run, all three enemy chances are set, and
            // checking afterwards would always read false.
            bool adopted = EnemyDeathChance == null || EnemyWoundChance == null || EnemyMaimChance == null;
            EnemyDeathChance ??= DeathChance;
            EnemyWoundChance ??= WoundChance;
            EnemyMaimChance ??= MaimChance;
            return adopted;
        }

        /// <summary>
        /// What one side fights with: the player's side, or a side with no enemy
        /// chance set, uses these settings; the enemy side gets a copy with its own
        /// chances.
        /// </summary>
        public ChampionFateSettings ForSide(bool isPlayerSide)
        {
            // Setting any one enemy chance gives the enemy side a copy, and any unset ones fall
            // back to the player's.
            bool overridden = EnemyDeathChance != null || EnemyWoundChance != null || EnemyMaimChance != null;
            if (isPlayerSide || !overridden)
            {
                // The player's side gets this very instance, not a copy, so a change made through
                // it changes these settings.
                return this;
            }

            ChampionFateSettings c = Copy();
            c.DeathChance = EnemyDeathChance ?? DeathChance;
            c.WoundChance = EnemyWoundChance ?? WoundChance;
            c.MaimChance = EnemyMaimChance ?? MaimChance;
            // Cleared so the copy reads as having no enemy override, and ForSide on it returns it
            // as it is.
            c.EnemyDeathChance = null;
            c.EnemyWoundChance = null;
            c.EnemyMaimChance = null;
            return c;
        }

        /// <summary>Whether a champion can be hurt at all: the player by <see cref="PlayerCanDie"/>, anyone else by <see cref="ChampionsCanDie"/>.</summary>
        public bool CanBeHurt(bool? isPlayer)
        {
            // A null isPlayer reads as not the player.
            return (isPlayer == true) ? PlayerCanDie : ChampionsCanDie;
        }

        /// <summary>A settings value with every multiplier neutral and prowess protecting.</summary>
        public static ChampionFateSettings Reference() => new ChampionFateSettings
        {
            DeathMultiplier = 1, WoundMultiplier = 1, MaimMultiplier = 1,
            ProwessProtects = true
        };

        /// <summary>Repairs every value that is not usable and returns a line for each repair.</summary>
        public IReadOnlyList<string> Validate()
        {
            // Empty when nothing needed repair. Lines come in the order the values are checked.
            List<string> repairs = new List<string>();

            void Chance(string name, double value, Action<double> set)
            {
                if (double.IsNaN(value) || value < 0 || value > 1)
                {
                    // NaN and negative values go to 0. Values above 1, infinity included, go to 1.
                    double repaired = (double.IsNaN(value) || value < 0) ? 0 : 1;
                    set(repaired);
                    repairs.Add(name + " was " + value.ToString("G6", CultureInfo.InvariantCulture) + ", which is not a chance between 0 and 1; it is now " + repaired.ToString(CultureInfo.InvariantCulture));
                }
            }

            Chance(nameof(DeathChance), DeathChance, v => DeathChance = v);
            Chance(nameof(WoundChance), WoundChance, v => WoundChance = v);
            Chance(nameof(MaimChance), MaimChance, v => MaimChance = v);

            // An enemy chance left null stays null; only a set one is checked.
            if (EnemyDeathChance is double ed)
            {
                Chance(nameof(EnemyDeathChance), ed, v => EnemyDeathChance = v);
            }
            if (EnemyWoundChance is double ew)
            {
                Chance(nameof(EnemyWoundChance), ew, v => EnemyWoundChance = v);
            }
            if (EnemyMaimChance is double em)
            {
                Chance(nameof(EnemyMaimChance), em, v => EnemyMaimChance = v);
            }

            // Used for every weight, span and multiplier, not only the knight ones. NaN, infinity
            // or anything below min becomes min.
            void Knight(string name, double value, double min, Action<double> set)
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value < min)
                {
                    set(min);
                    repairs.Add(name + " was " + value.ToString("G6", CultureInfo.InvariantCulture)
                        + ", which is not a usable weight; it is now " + min.ToString(CultureInfo.InvariantCulture));
                }
            }

            // The staying weights have a minimum of 1, so every non-final state's pool totals more
            // than 0.
            Knight(nameof(KnightNone), KnightNone, 1, v => KnightNone = v);
            Knight(nameof(KnightWounded), KnightWounded, 0, v => KnightWounded = v);
            Knight(nameof(KnightMaimed), KnightMaimed, 0, v => KnightMaimed = v);
            Knight(nameof(KnightKilled), KnightKilled, 0, v => KnightKilled = v);
            Knight(nameof(KnightIncapable), KnightIncapable, 0, v => KnightIncapable = v);
            Knight(nameof(CommanderNone), CommanderNone, 1, v => CommanderNone = v);
            Knight(nameof(CommanderWounded), CommanderWounded, 0, v => CommanderWounded = v);
            Knight(nameof(CommanderMaimed), CommanderMaimed, 0, v => CommanderMaimed = v);
            Knight(nameof(CommanderKilled), CommanderKilled, 0, v => CommanderKilled = v);

            // Factor divides by a span, so a span may not fall below 1.
            Knight(nameof(WoundProwessSpan), WoundProwessSpan, 1, v => WoundProwessSpan = v);
            Knight(nameof(KillProwessSpan), KillProwessSpan, 1, v => KillProwessSpan = v);
            Knight(nameof(ThirdRankKillMultiplier), ThirdRankKillMultiplier, 0, v => ThirdRankKillMultiplier = v);
            Knight(nameof(DeathMultiplier), DeathMultiplier, 0, v => DeathMultiplier = v);
            Knight(nameof(WoundMultiplier), WoundMultiplier, 0, v => WoundMultiplier = v);
            Knight(nameof(MaimMultiplier), MaimMultiplier, 0, v => MaimMultiplier = v);

            // Unlike the chances, an out-of-range floor goes back to 0.1 rather than to the nearer
            // end.
            if (double.IsNaN(MinProwessFactor) || MinProwessFactor < 0 || MinProwessFactor > 1)
            {
                repairs.Add(nameof(MinProwessFactor) + " was " + MinProwessFactor.ToString("G6", CultureInfo.InvariantCulture)
                    + ", which is not a fraction; it is now 0.1");
                MinProwessFactor = 0.1;
            }

            if (Rounds < 1 || Rounds > 10)
            {
                repairs.Add("Rounds was " + Rounds + ", which is outside 1-10; it is now 2"); Rounds = 2;
            }

            // Stickiness reads the entries by state number, from unhurt to maimed. There, an array
            // shorter than five reads as 1 for every state.
            if (KnightNoneByState is null || KnightNoneByState.Length != 5)
            {
                repairs.Add(nameof(KnightNoneByState) + " must have exactly five entries (unhurt, the three wound ranks, maimed); it is back to 1.0/1.1/1.2/1.3/1.3");
                KnightNoneByState = new[] { 1.0, 1.1, 1.2, 1.3, 1.3 };
            }
            else
            {
                for (int i = 0; i < KnightNoneByState.Length; i++)
                {
                    // Each lambda takes its own copy of the index, since a for loop shares one
                    // variable across iterations.
                    int index = i;
                    // 0.01 keeps a knight's staying weight from being scaled to nothing.
                    Knight(nameof(KnightNoneByState) + "[" + index + "]", KnightNoneByState[index], 0.01, v => KnightNoneByState[index] = v);
                }
            }

            return repairs;
        }

        /// <summary>
        /// The per-state array is cloned, so changing it on the copy leaves the original alone. A
        /// null array comes back as the defaults.
        /// </summary>
        public ChampionFateSettings Copy() => new ChampionFateSettings
        {
            DeathChance = DeathChance, WoundChance = WoundChance, MaimChance = MaimChance,
            EnemyDeathChance = EnemyDeathChance, EnemyWoundChance = EnemyWoundChance, EnemyMaimChance = EnemyMaimChance,
            ProwessProtects = ProwessProtects,
            PlayerOnlyDiesWounded = PlayerOnlyDiesWounded,
            KnightNone = KnightNone, KnightWounded = KnightWounded, KnightMaimed = KnightMaimed,
            KnightKilled = KnightKilled, KnightIncapable = KnightIncapable,
            CommanderNone = CommanderNone, CommanderWounded = CommanderWounded,
            CommanderMaimed = CommanderMaimed, CommanderKilled = CommanderKilled,
            KnightNoneByState = (double[])(KnightNoneByState ?? new[] { 1.0, 1.1, 1.2, 1.3, 1.3 }).Clone(),
            WoundProwessSpan = WoundProwessSpan, KillProwessSpan = KillProwessSpan,
            MinProwessFactor = MinProwessFactor,
            ThirdRankKillMultiplier = ThirdRankKillMultiplier, Rounds = Rounds,
            DeathMultiplier = DeathMultiplier, WoundMultiplier = WoundMultiplier, MaimMultiplier = MaimMultiplier,
            ChampionsCanDie = ChampionsCanDie,
            PlayerCanDie = PlayerCanDie, DecapitationIsCertainDeath = DecapitationIsCertainDeath,
        };

        /// <summary>
        /// Whether the player can only be killed once he is already wounded.
        /// </summary>
        public bool PlayerOnlyDiesWounded { get; set; } = true;
    }

    /// <summary>The state model a champion's fate is decided by.</summary>
    public static class ChampionFateModel
    {
        /// <summary>
        /// Every pool and distribution is indexed by (int)FateState, so the states' numbers must
        /// stay within 0-6.
        /// </summary>
        private const int StateCount = 7;
        private const uint RollSpan = 10000u;

        /// <summary>The chances the editor offers, in percent.</summary>
        public static readonly IReadOnlyList<int> ChancePercents = new[]
            { 2, 5, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };

        public static double DeathChance(ChampionFateSettings settings) => settings.DeathChance;
        public static double WoundChance(ChampionFateSettings settings) => settings.WoundChance;
        public static double MaimChance(ChampionFateSettings settings) => settings.MaimChance;

        /// <summary>
        /// The offered chance nearest to the one given, as a fraction.
        /// </summary>
        public static double NearestChance(double chance)
        {
            double percent = chance * 100;
            int nearest = ChancePercents[0];
            // Strict < keeps the earlier, smaller offered value on a tie. NaN compares false
            // everywhere and yields 0.02, and chances above 1 yield 1.
            foreach (int offered in ChancePercents)
            {
                if (Math.Abs(offered - percent) < Math.Abs(nearest - percent))
                {
                    nearest = offered;
                }
            }

            return nearest / 100d;
        }

        /// <summary>The wound rank a state stands for; 0 for any state that is not a wound rank.</summary>
        public static int WoundRankOf(FateState state)
        {
            switch (state)
            {
                case FateState.Wounded1:
                    return 1;
                case FateState.Wounded2:
                    return 2;
                case FateState.Wounded3:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>A champion who has been wounded before starts where his wounds left him.</summary>
        public static FateState StartingState(int woundRank)
        {
            // Any rank above 3 is the last rank, and a negative rank is unhurt.
            if (woundRank >= 3)
            {
                return FateState.Wounded3;
            }

            switch (woundRank)
            {
                case 2:
                    return FateState.Wounded2;
                case 1:
                    return FateState.Wounded1;
                default:
                    return FateState.Unhurt;
            }
        }

        /// <summary>
        /// How far prowess makes a wound less likely; 1 when prowess does not protect.
        /// </summary>
        public static double WoundFactor(int prowess, ChampionFateSettings settings)
        {
            return settings == null || !settings.ProwessProtects ? 1 : Factor(prowess, settings.WoundProwessSpan, settings.MinProwessFactor);
        }

        /// <summary>As <see cref="WoundFactor"/>, for being maimed and being killed.</summary>
        public static double KillFactor(int prowess, ChampionFateSettings settings)
        {
            return settings == null || !settings.ProwessProtects ? 1 : Factor(prowess, settings.KillProwessSpan, settings.MinProwessFactor);
        }

        private static double Factor(int prowess, double span, double floor)
        {
            // Worked example with span 40: prowess 10 gives 30/40 = 0.75, and prowess 36 gives
            // 0.1. Anything from there up is held at the floor. Prowess 0 gives 1, so the
            // prowess-0 reference is unscaled. Negative prowess gives a factor above 1.
            double factor = (span - prowess) / span;
            return factor > floor ? factor : floor;
        }

        /// <summary>
        /// The weights of every outcome of one round for a champion in the given state.
        /// </summary>
        public static double[] Pool(FateState state, ChampionKind kind, int prowess,
            bool canDie, bool canBeMaimed, bool alreadyMaimed, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Anything that is not a knight, the player included, uses the commander weights. It
            // gets no per-state stickiness and cannot be made incapable.
            bool commander = kind != ChampionKind.Knight;
            double[] pool = new double[StateCount];

            // Worked example at the defaults, for an unhurt knight without prowess protection:
            // 2000 to stay, 100×4 = 400 wounded, 40×4 = 160 maimed, 30×4 = 120 killed and 1
            // incapable. That is 2681 in all, so one round kills about 4.5%.
            double noneWorth = commander ? settings.CommanderNone : settings.KnightNone;
            double woundWorth = (commander ? settings.CommanderWounded : settings.KnightWounded) * settings.WoundMultiplier;
            double maimWorth = (commander ? settings.CommanderMaimed : settings.KnightMaimed) * settings.MaimMultiplier;
            double deathWorth = (commander ? settings.CommanderKilled : settings.KnightKilled) * settings.DeathMultiplier;

            // The weight of staying as he is lands on the champion's own state. This is the first
            // write to the pool, so plain assignment suffices. Commanders and the player keep this
            // weight unscaled.
            pool[(int)state] = noneWorth * (commander ? 1.0 : Stickiness(state, alreadyMaimed, settings));

            if (state != FateState.Wounded3)
            {
                // From Maimed, a wound moves the champion to the first wound rank. NextWound sends
                // every state other than unhurt and the first two ranks there.
                pool[(int)NextWound(state)] += woundWorth * WoundFactor(prowess, settings);
            }

            // maimed champions are not maimed again
            if (canBeMaimed && state != FateState.Maimed)
            {
                // Maiming is scaled by the kill factor, not the wound factor.
                pool[(int)FateState.Maimed] += maimWorth * KillFactor(prowess, settings);
            }

            // a player who may only die wounded can only be wounded while unhurt
            if (canDie && (!NeedsWoundToDie(kind, settings) || WoundRankOf(state) >= 1))
            {
                // Reached only when the champion may die and, for a player who needs a wound to
                // die, holds a wound rank. Maimed counts as rank 0, so such a player cannot be
                // killed from it. The extra multiplier applies only at the third rank.
                double third = state == FateState.Wounded3 ? settings.ThirdRankKillMultiplier : 1;
                pool[(int)FateState.Killed] += deathWorth * KillFactor(prowess, settings) * third;
            }

            // only knights can be made incapable
            if (!commander)
            {
                // The incapable weight is used as set: neither prowess nor any multiplier touches
                // it.
                pool[(int)FateState.Incapable] += settings.KnightIncapable;
            }

            return pool;
        }

        /// <summary>
        /// Whether a champion can only be killed once he is wounded: the player, when
        /// <see cref="ChampionFateSettings.PlayerOnlyDiesWounded"/> is set.
        /// </summary>
        public static bool NeedsWoundToDie(ChampionKind kind, ChampionFateSettings settings)
        {
            return kind == ChampionKind.Player && settings != null && settings.PlayerOnlyDiesWounded;
        }

        /// <summary>A played character is measured against the same reference as a commander.</summary>
        private static ChampionKind Baseline(ChampionKind kind)
        {
            return kind == ChampionKind.Player ? ChampionKind.Commander : kind;
        }

        /// <summary>
        /// What a knight's weight of staying as he is is multiplied by in a state.
        /// </summary>
        private static double Stickiness(FateState state, bool alreadyMaimed, ChampionFateSettings settings)
        {
            double[] perState = settings.KnightNoneByState;
            if (perState == null || perState.Length < 5)
            {
                return 1;
            }

            // an unhurt knight who already has a maiming stands as a maimed one
            int index = (int)(state == FateState.Unhurt && alreadyMaimed ? FateState.Maimed : state);
            return index >= 0 && index < perState.Length ? perState[index] : 1;
        }

        private static FateState NextWound(FateState state)
        {
            switch (state)
            {
                case FateState.Unhurt:
                    return FateState.Wounded1;
                case FateState.Wounded1:
                    return FateState.Wounded2;
                case FateState.Wounded2:
                    return FateState.Wounded3;
                default:
                    return FateState.Wounded1;
            }
        }

        /// <summary>
        /// Whether a champion holds fewer maimings than there are, and so can be maimed.
        /// </summary>
        public static bool CanBeMaimed(IReadOnlyCollection<string> heldMaimings)
        {
            // Once every listed maiming is held, Maimed drops out of the pool.
            return HeldCount(heldMaimings) < Ck3WoundModel.Maimings.Count;
        }

        private static int HeldCount(IReadOnlyCollection<string> heldMaimings)
        {
            if (heldMaimings == null || heldMaimings.Count == 0)
            {
                return 0;
            }

            // Ordinal set, so a trait held twice counts once and matching is case-sensitive.
            HashSet<string> held = new HashSet<string>(heldMaimings, StringComparer.Ordinal);
            return Ck3WoundModel.Maimings.Count(m => held.Contains(m.Trait));
        }

        /// <summary>
        /// The distribution over the seven states after <see cref="ChampionFateSettings.Rounds"/> rounds.
        /// </summary>
        public static double[] Distribution(ChampionKind kind, int prowess, int woundRank,
            IReadOnlyCollection<string> heldMaimings, bool canDie, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Only the maimings the wound model lists count. An unlisted trait neither blocks nor
            // marks a maiming.
            bool canBeMaimed = CanBeMaimed(heldMaimings);
            bool alreadyMaimed = HeldCount(heldMaimings) > 0;

            double[] current = new double[StateCount];
            current[(int)StartingState(woundRank)] = 1;

            for (int round = 0; round < settings.Rounds; round++)
            {
                double[] next = new double[StateCount];
                for (int i = 0; i < StateCount; i++)
                {
                    double mass = current[i];
                    if (mass <= 0)
                    {
                        continue;
                    }

                    FateState state = (FateState)i;
                    // Killed and Incapable absorb: their mass carries forward unchanged every
                    // round.
                    if (state == FateState.Killed || state == FateState.Incapable)
                    {
                        // final states stay where they are
                        next[i] += mass;
                        continue;
                    }

                    double[] pool = Pool(state, kind, prowess, canDie, canBeMaimed, alreadyMaimed, settings);
                    double total = 0;
                    for (int j = 0; j < StateCount; j++)
                    {
                        total += pool[j];
                    }

                    // Validated settings keep the staying weight positive, so this is reached only
                    // with unvalidated ones.
                    if (total <= 0)
                    {
                        // nothing to draw: the state stays
                        next[i] += mass;
                        continue;
                    }

                    for (int j = 0; j < StateCount; j++)
                    {
                        if (pool[j] > 0)
                        {
                            // Each state's mass is split in proportion to its pool, so the
                            // distribution keeps its total of 1 apart from rounding.
                            next[j] += mass * pool[j] / total;
                        }
                    }
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// A chance scaled by how a champion's outcome compares with the reference's.
        /// Clamped between nothing and certainty; anything not a number, or nothing
        /// to compare, reads as none.
        /// </summary>
        private static double Level(double slider, double mine, double reference)
        {
            if (double.IsNaN(slider) || double.IsNaN(mine) || double.IsNaN(reference))
            {
                return 0;
            }

            // If the model never sends the champion, or the reference, to the outcome, the chance
            // is 0 rather than a scaled value.
            if (slider <= 0 || mine <= 0 || reference <= 0)
            {
                return 0;
            }

            // Worked example: a set chance of 0.05, with the champion killed in 0.09 of the model
            // against 0.03 for the reference, gives 0.15. A ratio that would push past 1 is held
            // at 1.
            double level = slider * mine / reference;
            return level > 1 ? 1 : level;
        }

        /// <summary>
        /// The chance a champion is killed.
        /// </summary>
        public static double DeathChance(ChampionKind kind, int prowess, int woundRank,
            IReadOnlyCollection<string> heldMaimings, bool canBeHurt, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (!canBeHurt)
            {
                return 0;
            }

            // canDie is passed as true, since whether he can be hurt at all was settled above.
            double[] mine = Distribution(kind, prowess, woundRank, heldMaimings, true, settings);
            // The reference is the baseline kind at prowess 0, unhurt and unmaimed, run with these
            // same settings. A player is measured against a commander. So with
            // PlayerOnlyDiesWounded, an unhurt player's chance stays below the set one.
            double[] baseline = Distribution(Baseline(kind), 0, 0, null, true, settings);
            return Level(settings.DeathChance, mine[(int)FateState.Killed], baseline[(int)FateState.Killed]);
        }

        /// <summary>
        /// The chance a champion is wounded beyond the rank he already has.
        /// </summary>
        public static double WoundChance(ChampionKind kind, int prowess, int woundRank,
            IReadOnlyCollection<string> heldMaimings, bool canBeHurt, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (!canBeHurt)
            {
                return 0;
            }

            double[] mine = Distribution(kind, prowess, woundRank, heldMaimings, true, settings);
            double[] baseline = Distribution(Baseline(kind), 0, 0, null, true, settings);
            // Only wounds beyond his current rank count, while the reference counts any rank from
            // 1 to 3 reached from unhurt. At rank 3 nothing lies beyond, so Worsened gives 0 and
            // so does the chance.
            return Level(settings.WoundChance, Worsened(mine, woundRank), Worsened(baseline, 0));
        }

        /// <summary>The share of a distribution at a wound rank above the given one. A champion already at the last rank is worsened not at all.</summary>
        public static double Worsened(double[] distribution, int woundRank)
        {
            double worsened = 0;
            // Reads entries 1-3, where the wound ranks sit. A negative rank counts as 0, and a
            // rank of 3 or more adds nothing.
            for (int rank = Math.Max(woundRank, 0) + 1; rank <= 3; rank++)
            {
                worsened += distribution[rank];
            }

            return worsened;
        }

        /// <summary>
        /// The chance a champion is maimed.
        /// </summary>
        public static double MaimChance(ChampionKind kind, int prowess, int woundRank,
            IReadOnlyCollection<string> heldMaimings, bool canBeHurt, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (!canBeHurt)
            {
                return 0;
            }

            double[] mine = Distribution(kind, prowess, woundRank, heldMaimings, true, settings);
            double[] baseline = Distribution(Baseline(kind), 0, 0, null, true, settings);
            return Level(settings.MaimChance, mine[(int)FateState.Maimed], baseline[(int)FateState.Maimed]);
        }

        /// <summary>
        /// Whether a decapitation kills: only when the setting says so and the
        /// champion can be hurt at all.
        /// </summary>
        public static bool DecapitationKills(bool canBeHurt, ChampionFateSettings settings)
        {
            return settings != null && settings.DecapitationIsCertainDeath && canBeHurt;
        }

        /// <summary>A decision that kills for certain.</summary>
        public static ChampionFateDecision CertainDeath()
        {
            // Reports certain death with no wound or maiming chance, no new rank and no maiming.
            return new ChampionFateDecision(true, null, null, 1, 0, 0);
        }

        /// <summary>
        /// A fate's decision from the three chances and a seed to draw them against.
        /// A death ends the decision; otherwise a wound and a maiming are each drawn,
        /// and a maiming that also wounds raises the wound rank.
        /// </summary>
        public static ChampionFateDecision Decide(string seed, ChampionKind kind, int prowess,
            int woundRank, IReadOnlyCollection<string> heldMaimings, bool canBeHurt, ChampionFateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Ranks outside 0-3 are clamped first, so the chances and the new rank below all work
            // from the same rank.
            int rank = woundRank < 0 ? 0 : (woundRank > 3 ? 3 : woundRank);
            double deathChance = DeathChance(kind, prowess, rank, heldMaimings, canBeHurt, settings);
            double woundChance = WoundChance(kind, prowess, rank, heldMaimings, canBeHurt, settings);
            double maimChance = MaimChance(kind, prowess, rank, heldMaimings, canBeHurt, settings);

            // The death roll hashes the seed alone. The wound, maim and maiming-key draws each
            // append their own suffix, so the four draws differ for one seed.
            if (Rolled(seed, string.Empty, deathChance))
            {
                return new ChampionFateDecision(true, null, null,
                    deathChance, woundChance, maimChance);
            }

            // Holds the new wound rank, or null when the rank does not change.
            int? round = null;
            // At the last rank there is no further wound to give, so no wound roll is made.
            if (rank < 3 && Rolled(seed, ":wound", woundChance))
            {
                round = rank + 1;
            }

            string maiming = null;
            if (Rolled(seed, ":maim", maimChance))
            {
                WoundStep step = Ck3WoundModel.Maim(heldMaimings ?? Array.Empty<string>(),
                    (int)Hash(seed + ":maim:key") & int.MaxValue);
                if (step.Action == WoundAction.Add && step.ToTrait != null)
                {
                    maiming = step.ToTrait;
                    if (step.AlsoWounds)
                    {
                        // the maiming wounds one rank further too, up to the last
                        int raised = (round ?? rank) + 1;
                        round = raised > 3 ? 3 : raised;
                        if (round <= rank)
                        {
                            round = null;
                        }
                    }
                }
            }

            return new ChampionFateDecision(false, round, maiming, deathChance, woundChance, maimChance);
        }

        private static bool Rolled(string seed, string suffix, double chance)
        {
            // NaN fails every comparison, so it needs its own check to read as no chance.
            if (chance <= 0 || double.IsNaN(chance))
            {
                return false;
            }

            if (chance >= 1)
            {
                return true;
            }

            // Chances resolve in steps of one ten-thousandth. A chance of 0.05 gives 500, so the
            // roll passes when the hash falls in 0-499 of 0-9999. A chance too small to round to
            // one step never passes.
            uint realized = (uint)Math.Round(chance * RollSpan, MidpointRounding.AwayFromZero);
            // The same seed and suffix always give the same roll, so a fate decided twice with one
            // seed comes out the same.
            return Hash(seed + suffix) % RollSpan < realized;
        }

        /// <summary>
        /// A stable 32-bit hash. Not a security property: it only has to be the same
        /// everywhere the fate is decided, and it is.
        /// </summary>
        public static uint Hash(string text)
        {
            uint hash = 2166136261u;
            if (text == null)
            {
                // Null hashes the same as an empty string.
                return hash;
            }

            foreach (char c in text)
            {
                // 32-bit FNV-1a, taken over UTF-16 chars rather than bytes. The uint multiply
                // wraps in the default unchecked context. Changing the constants or the per-char
                // loop changes every decision drawn from a given seed.
                hash = (hash ^ c) * 16777619u;
            }

            return hash;
        }

        /// <summary>A line for the mod log, so a changed result is not taken for a broken model.</summary>
        public static string Describe(ChampionKind kind, int prowess, ChampionFateSettings settings)
        {
            // Uses rank 0 and no maimings, with canBeHurt true whatever the switches say. Null
            // settings throw from DeathChance before the format reads them.
            double killed = DeathChance(kind, prowess, 0, null, true, settings);
            double wounded = WoundChance(kind, prowess, 0, null, true, settings);
            double maimed = MaimChance(kind, prowess, 0, null, true, settings);

            return string.Format(CultureInfo.InvariantCulture,
                "{0}{1} who goes down: {2:0.0}% killed, {3:0.0}% wounded, {4:0.0}% maimed",
                kind == ChampionKind.Commander ? "a commander" :
                    (kind == ChampionKind.Player ? "the played character" : "a champion"),
                settings.ProwessProtects ? string.Format(CultureInfo.InvariantCulture, " of prowess {0}", prowess) : string.Empty,
                killed * 100, wounded * 100, maimed * 100);
        }
    }
}
