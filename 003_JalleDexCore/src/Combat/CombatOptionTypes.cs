namespace JalleDex.Core.Combat
{
    // How deadly a square strike at full gallop is; written in the settings file by HorseChargeOptions.Key.
    public enum HorseChargeDeadliness
    {
        BadlyHurts,
        KillsUnlessHeavyArmour,
        KillsAnyoneHitSquarely
    }

    // How a usage holds a polearm.
    public enum PolearmGrip
    {
        None,
        OneHanded,
        TwoHanded
    }

    public sealed class SpearRulesOptions
    {
        public SpearRulesOptions(bool realisticThrusts = true, bool realisticBrace = true, bool longSpearsBrace = true, bool rearRanksThrustPast = true)
        {
            RealisticThrusts = realisticThrusts;
            RealisticBrace = realisticBrace;
            LongSpearsBrace = longSpearsBrace;
            RearRanksThrustPast = rearRanksThrustPast;
        }

        public bool RealisticThrusts { get; }
        public bool RealisticBrace { get; }
        public bool LongSpearsBrace { get; }
        public bool RearRanksThrustPast { get; }

        public static SpearRulesOptions Defaults { get; } = new SpearRulesOptions();
    }

    public sealed class RealisticBattleSoundsOptions
    {
        public RealisticBattleSoundsOptions(bool missileHitsHeardOnlyNearby = true, bool insults = true)
        {
            MissileHitsHeardOnlyNearby = missileHitsHeardOnlyNearby;
            Insults = insults;
        }

        public bool MissileHitsHeardOnlyNearby { get; }
        public bool Insults { get; }

        public static RealisticBattleSoundsOptions Defaults { get; } = new RealisticBattleSoundsOptions();
    }
}
