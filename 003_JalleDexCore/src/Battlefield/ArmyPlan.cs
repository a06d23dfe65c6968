namespace JalleDex.Core.Battlefield;

/// <summary>
/// A plan for how an army ought to fight, worked out from the plan's kind and the commander's
/// tactics, and handed to every regiment: when they halt to trade shots, which rows stand in
/// reserve, when and where the cavalry rides, and how close a charge must come before they lap the ends.
/// </summary>
public sealed record ArmyPlan
{
    /// <summary>How much longer the archers' battle halts to shoot, and how much longer any other plan halts where the foe does not shoot back.</summary>
    public const float ArchersBattleTimes = 1.5f;

    /// <summary>The furthest the pinning-and-flanking plan lets its regiments lap the ends.</summary>
    public const float FlanksAtEvenNumbers = 1f;

    /// <summary>
    /// Private: plans come only from FromTactics, Of and OfV2, and only Of's supported advance sets
    /// a support slot.
    /// </summary>
    ArmyPlan(
        ArmyPlanKind kind,
        float shootsForSeconds,
        int reservesToTheEnds,
        MiddleReserves middle,
        HorseGoes horse,
        HorseSides sides,
        float lapsTheEndsAt,
        int? supportSlot = null)
    {
        Kind = kind;
        ShootsForSeconds = shootsForSeconds;
        ReservesToTheEnds = reservesToTheEnds;
        Middle = middle;
        Horse = horse;
        Sides = sides;
        LapsTheEndsAt = lapsTheEndsAt;
        SupportSlot = supportSlot;
    }

    public ArmyPlanKind Kind { get; }

    /// <summary>Whether the plan halts to trade shots at all.</summary>
    public bool HaltsToShoot => ShootsForSeconds > 0f;

    /// <summary>How long the plan halts to trade shots.</summary>
    public float ShootsForSeconds { get; }

    /// <summary>How many rows come off the line as the ends' reserves; from two, the outermost row at each end goes.</summary>
    public int ReservesToTheEnds { get; }

    /// <summary>What the middle rows are used for.</summary>
    public MiddleReserves Middle { get; }

    /// <summary>When the cavalry wing rides.</summary>
    public HorseGoes Horse { get; }

    /// <summary>Which way the army's own mounted men ride.</summary>
    public HorseSides Sides { get; }

    /// <summary>
    /// How close his charge must come for the regiment to go by the ends rather than hold its place.
    /// </summary>
    public float LapsTheEndsAt { get; }

    /// <summary>Which back position serves the supported advance; none for every other plan.</summary>
    public int? SupportSlot { get; }

    /// <summary>Whether the plan is the horse archers' harassment.</summary>
    public bool UsesMountedHarassment => Kind == ArmyPlanKind.HorseArcherHarassment;

    /// <summary>Where the allies go: round his flank where a flanking plan has reserves at the ends, else at the nearest.</summary>
    public AllyPart Ally => Kind is ArmyPlanKind.PinAndFlank or ArmyPlanKind.StrongWing && ReservesToTheEnds > 0
        ? AllyPart.TurnsHisFlank
        : AllyPart.GoesAtTheNearest;

    /// <summary>How long it halts to shoot — stretched where he does not shoot back, save in the archers' battle, which is already stretched.</summary>
    public float ShootsFor(bool heShootsBack) =>
        heShootsBack || Kind == ArmyPlanKind.ArchersBattle ? ShootsForSeconds : ShootsForSeconds * ArchersBattleTimes;

    /// <summary>
    /// What each row of the formation becomes, by where it stands across the line. Without reserves at
    /// the ends and without a second line, every row stays as it is. Free units mark every row first;
    /// with reserves at the ends, the leftmost and rightmost rows take those ends; with a second line,
    /// the row nearest the centre that is not an end becomes it.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ReservePart> PartsOf(System.Collections.Generic.IReadOnlyList<float> across, bool outerOnesGone)
    {
        // Every row starts at ReservePart's default, which is what remains wherever no rule below
        // marks it.
        ReservePart[] part = new ReservePart[across.Count];
        // A FreeUnits middle with fewer than two end reserves also returns here, so free units are
        // only marked where there are ends.
        if (ReservesToTheEnds < 2 && Middle != MiddleReserves.SecondLine)
        {
            return part;
        }

        // Runs only for a FreeUnits middle. The end marks below overwrite two of these rows.
        for (int at = 0; at < part.Length && Middle == MiddleReserves.FreeUnits; at++)
        {
            part[at] = ReservePart.FreeUnit;
        }

        int left = -1;
        int right = -1;
        // Where the outer rows are already gone, no ends are chosen. Left and right then stay -1,
        // so any row may become the second line.
        if (!outerOnesGone && ReservesToTheEnds >= 2)
        {
            // With fewer than two rows the ends cannot be two distinct rows. This return also
            // skips the second line.
            if (part.Length < 2)
            {
                return part;
            }

            // The leftmost row has the smallest across value, and a tie keeps the earliest index.
            left = 0;
            for (int i = 1; i < across.Count; i++)
            {
                left = across[i] < across[left] ? i : left;
            }

            // Seeded with a row other than left, so the two ends always differ, even when every
            // row stands at the same place. A tie goes to the latest index: across -3, 0, 3, 3
            // gives left 0 and right 3.
            right = left == 0 ? 1 : 0;
            for (int i = 0; i < across.Count; i++)
            {
                right = i != left && across[i] >= across[right] ? i : right;
            }

            part[left] = ReservePart.TakesTheLeftEnd;
            part[right] = ReservePart.TakesTheRightEnd;
        }

        int reserve = -1;
        for (int at = 0; at < across.Count && Middle == MiddleReserves.SecondLine; at++)
        {
            // The row nearest the centre by absolute distance, ends excluded, with a tie keeping
            // the earliest index. Across -3, -1, 1, 3 with ends 0 and 3 picks row 1.
            if (at != left && at != right && (reserve < 0 || System.Math.Abs(across[at]) < System.Math.Abs(across[reserve])))
            {
                reserve = at;
            }
        }

        // Stays -1 when no row is left over, as when two rows are both taken as ends.
        if (reserve >= 0)
        {
            part[reserve] = ReservePart.SecondLine;
        }

        return part;
    }

    /// <summary>
    /// When the wing rides, given when it would ride today and whether his horse are out. The
    /// engaging horse rides at once while his horse are in, and never waits for the charge once they
    /// are out; the other plans only hold it back while his horse are out.
    /// </summary>
    public WingWaits HorseWaits(WingWaits today, bool hisHorseAreOut)
    {
        if (!BattleAi.ThisBattleIsV3)
        {
            return HorseWaitsV2(today, hisHorseAreOut);
        }

        if (Horse == HorseGoes.AtTheEngage)
        {
            // While his horse are in, this gives default WingWaits, the at-once ride. Once they
            // are out, a wait for the charge is pulled forward to the bows and any other wait is
            // kept.
            return !hisHorseAreOut ? default : today == WingWaits.TheCharge ? WingWaits.TheBows : today;
        }

        // Unlike the original reading, the other plans no longer hold back while his horse are in.
        if (!hisHorseAreOut)
        {
            return today;
        }

        // Later only ever delays. The plan's wait is taken where today's comes earlier in enum
        // order; otherwise today stands.
        return Horse switch
        {
            HorseGoes.NotBeforeTheBows => Later(today, WingWaits.TheBows),
            HorseGoes.AtTheClash => Later(today, WingWaits.TheClash),
            _ => today,
        };
    }

    /// <summary>
    /// The line assault, or shoot-then-in for an archer-heavy army. Unlike Of, the exchange here
    /// reads tactics as given, with no floor of thirty.
    /// </summary>
    public static ArmyPlan FromTactics(int tactics, bool archerHeavy) =>
        new(
            archerHeavy ? ArmyPlanKind.ShootThenIn : ArmyPlanKind.LineAssault,
            archerHeavy ? ArmyBrain.ExchangeSeconds(tactics) : 0f,
            EndsAt(tactics),
            Earned(tactics, MiddleReserves.SecondLine),
            HorseGoes.AsHeReadsIt,
            HorseSides.EachItsOwn,
            RegimentAdvance.LapsTheEndsAt(tactics));

    /// <summary>One of the plans, read from the commander's tactics; the support slot counts only for the supported advance.</summary>
    public static ArmyPlan Of(ArmyPlanKind kind, int tactics, int? supportSlot = null)
    {
        // Shared by every plan. Only the pinning-and-flanking plan caps it at FlanksAtEvenNumbers.
        float lapsTheEndsAt = RegimentAdvance.LapsTheEndsAt(tactics);
        // Tactics thirty is the threshold. At 29 a plan gets no end reserves and backs the line
        // up; at 30 it gets two end reserves and its asked middle. The steady centre and supported
        // advance never take end reserves, and the strong wing and supported advance always back
        // the line up. Any kind not listed, the line assault included, becomes the line assault. A
        // negative support slot becomes none. With an exchange of, say, 10 s, shoot-then-in halts
        // 10 s and the archers' battle 15 s, and ShootsFor never stretches the latter again.
        return kind switch
        {
            ArmyPlanKind.ShootThenIn => new ArmyPlan(
                kind,
                MostSeconds(tactics),
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.ArchersBattle => new ArmyPlan(
                kind,
                MostSeconds(tactics) * ArchersBattleTimes,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.PinAndFlank => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.FreeUnits),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                System.Math.Min(lapsTheEndsAt, FlanksAtEvenNumbers)),
            ArmyPlanKind.StrongWing => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                MiddleReserves.BackTheLineUp,
                HorseGoes.NotBeforeTheBows,
                HorseSides.AllToTheOpenSide,
                lapsTheEndsAt),
            ArmyPlanKind.HorseFirst => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheEngage,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.SteadyCentre => new ArmyPlan(
                kind,
                0f,
                0,
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.Elephants => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.SupportedAdvance => new ArmyPlan(
                kind,
                0f,
                0,
                MiddleReserves.BackTheLineUp,
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt,
                supportSlot is >= 0 ? supportSlot : null),
            ArmyPlanKind.HorseArcherHarassment => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            _ => new ArmyPlan(
                ArmyPlanKind.LineAssault,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
        };
    }

    /// <summary>The exchange's length for the shooting plans, never read below tactics thirty.</summary>
    static float MostSeconds(int tactics) => ArmyBrain.ExchangeSeconds(System.Math.Max(tactics, 30));

    /// <summary>The outer rows that come off the line as reserves: two from tactics thirty, none below.</summary>
    static int EndsAt(int tactics) => tactics >= 30 ? 2 : 0;

    /// <summary>What the middle is served from: backing the line up while the plan doesn't earn it, the asked middle when it does.</summary>
    static MiddleReserves Earned(int tactics, MiddleReserves middle) =>
        tactics >= 30 ? middle : MiddleReserves.BackTheLineUp;

    /// <summary>
    /// Compares by the enum's underlying order. On a tie, either argument is the same value.
    /// </summary>
    static WingWaits Later(WingWaits one, WingWaits other) => one <= other ? other : one;

    /// <summary>
    /// Original reading: the bow and clash waits apply whether or not his horse are out. The
    /// engaging horse keeps today's wait once his horse are out.
    /// </summary>
    public WingWaits HorseWaitsV2(WingWaits today, bool hisHorseAreOut)
    {
        return Horse switch
        {
            HorseGoes.AtTheEngage => hisHorseAreOut ? today : default,
            HorseGoes.NotBeforeTheBows => Later(today, WingWaits.TheBows),
            HorseGoes.AtTheClash => Later(today, WingWaits.TheClash),
            _ => today,
        };
    }

    /// <summary>One of the plans read the original battle's way — the frozen path behind <see cref="BattleAi.ThisBattleIsV3"/>, where the newer plans fall back to the line assault.</summary>
    public static ArmyPlan OfV2(ArmyPlanKind kind, int tactics)
    {
        // The same plans as Of, except the supported advance and the horse archers' harassment
        // fall to the line assault here. No support slot is ever set.
        float lapsTheEndsAt = RegimentAdvance.LapsTheEndsAt(tactics);
        return kind switch
        {
            ArmyPlanKind.ShootThenIn => new ArmyPlan(
                kind,
                MostSeconds(tactics),
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.ArchersBattle => new ArmyPlan(
                kind,
                MostSeconds(tactics) * ArchersBattleTimes,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.PinAndFlank => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.FreeUnits),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                System.Math.Min(lapsTheEndsAt, FlanksAtEvenNumbers)),
            ArmyPlanKind.StrongWing => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                MiddleReserves.BackTheLineUp,
                HorseGoes.NotBeforeTheBows,
                HorseSides.AllToTheOpenSide,
                lapsTheEndsAt),
            ArmyPlanKind.HorseFirst => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheEngage,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.SteadyCentre => new ArmyPlan(
                kind,
                0f,
                0,
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            ArmyPlanKind.Elephants => new ArmyPlan(
                kind,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AtTheClash,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
            _ => new ArmyPlan(
                ArmyPlanKind.LineAssault,
                0f,
                EndsAt(tactics),
                Earned(tactics, MiddleReserves.SecondLine),
                HorseGoes.AsHeReadsIt,
                HorseSides.EachItsOwn,
                lapsTheEndsAt),
        };
    }
}
