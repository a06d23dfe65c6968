/*
 * Holds the per-regiment bookkeeping for the army brain. Block is a mutable set of properties for
 * one of its own bodies of troops. ArcherTurn is a small immutable value, and the enums name block
 * states and task kinds. Many fields start at -1, NaN or negative infinity instead of zero, so
 * code reading a fresh block can tell an unset target or time from a real one. StopsBacking is the
 * only method, and it puts the backing-related fields back to their starting values.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

public sealed partial class ArmyBrain : IArmyBrain
{
    private readonly partial record struct EnemyTrack;

    /// <summary>
    /// Positional readonly record struct. Two turns with the same target, floats and flag compare
    /// equal by value, and a turn cannot be changed after it is built. Block.Turned holds one of
    /// these or null.
    /// </summary>
    private readonly record struct ArcherTurn(int Target, float Gap, float Could, float Would, bool Told);

    /// <summary>
    /// Each instance is identified by the id given to its constructor. Every property except Id and
    /// Losses can be reassigned freely, so the class enforces no consistency between related
    /// fields. Callers must keep each group in step themselves.
    /// </summary>
    private sealed class Block
    {
        public Block(int id)
        {
            Id = id;
        }

        public int Id { get; }
        public ArrayRole Role { get; set; }

        // His measure of where he put the body
        public float Across { get; set; }
        public float Ahead { get; set; }
        public float FacingAcross { get; set; }
        /// <summary>
        /// Facing is held as across and ahead components. Defaulting the ahead part to 1 with
        /// across at 0 gives a unit facing straight ahead, so a new block has a usable nonzero
        /// direction before any placement is set. RowFacingAhead uses the same default.
        /// </summary>
        public float FacingAhead { get; set; } = 1f;
        public float RearAcross { get; set; }
        public float RearAhead { get; set; }

        public Spot StandFacing { get; set; }
        public BlockState State { get; set; } = BlockState.InLine;
        public AdvancingRegiment Advance { get; set; }

        /// <summary>
        /// Integer references default to -1 rather than 0, so a new block starts with no approach,
        /// clash or alternate target. Helps, ShootsAt, GaveUpOn, Target, GoesInAt and the other -1
        /// fields follow the same convention.
        /// </summary>
        public int ApproachTarget { get; set; } = -1;
        public InfantryContactSpan? ApproachSpan { get; set; }

        public InfantryContactFace ClashFace { get; set; }
        public int ClashTarget { get; set; } = -1;
        public int FrontAlternateTarget { get; set; } = -1;

        public LocalFootAssault Assault { get; set; }
        public ReserveTask EdgeTask { get; set; }
        public int Helps { get; set; } = -1;
        /// <summary>
        /// NaN marks a time not yet recorded. Every ordered comparison with NaN is false, so an
        /// elapsed-time test against an unset stamp fails until a real time is stored.
        /// </summary>
        public float HelpsSeenAt { get; set; } = float.NaN;
        /// <summary>
        /// Negative infinity is used here instead of NaN. Subtracting it from any finite time gives
        /// positive infinity, so a test for enough time having passed succeeds on the first check.
        /// PlaceSeenAt and FrontRunIssuedAt start the same way.
        /// </summary>
        public float LookedForFreeAt { get; set; } = float.NegativeInfinity;

        public Spot? StoodAt { get; set; }
        public float StoodFor { get; set; }
        public float StoodSeenAt { get; set; }
        public bool GoesAnyway { get; set; }

        public Spot? Backs { get; set; }
        public float BacksSince { get; set; } = float.NaN;
        public float HeldUpSince { get; set; } = float.NaN;
        public int SupportFront { get; set; } = -1;
        public float SupportAcross { get; set; } = float.NaN;
        public float LaneRoom { get; set; } = float.NaN;

        public bool BehindAFight { get; set; }
        public float BehindOursSince { get; set; } = float.NaN;
        public float SteppedUp { get; set; }
        public Spot? StandsAt { get; set; }
        public Spot? WentBackFrom { get; set; }
        public Spot WentBackFacing { get; set; }
        public bool LineWentPast { get; set; }

        public bool InTheRow { get; set; }
        public int LaidInRow { get; set; }
        public float RowAcross { get; set; }
        public float RowAhead { get; set; }
        public float RowFacingAcross { get; set; }
        public float RowFacingAhead { get; set; } = 1f;
        public Spot? RowAt { get; set; }
        public Spot? RowFacing { get; set; }
        public Spot? RowToldFacing { get; set; }
        public float RowTurnedAt { get; set; } = float.NaN;
        public float RowStepSince { get; set; } = float.NaN;
        public float RowFoughtSince { get; set; } = float.NaN;
        public ArcherTurn? Turned { get; set; }
        public Spot RowForward { get; set; }
        public bool RowTakenInItsFight { get; set; }
        public int ShootsAt { get; set; } = -1;

        public Spot? PlaceKept { get; set; }
        public float PlaceSeenAt { get; set; } = float.NegativeInfinity;
        public float BetterPlaceSince { get; set; } = float.NaN;
        public float PlacedAcross { get; set; }
        public float PlacedAhead { get; set; }
        public float PlacedAt { get; set; } = float.NaN;

        public bool OverTheLine { get; set; }
        public bool ToItsEnd { get; set; }
        public bool OwnFight { get; set; }
        public int End { get; set; }

        /// <summary>
        /// Resets the fields tied to backing another block to their initializer values, including
        /// SecondLine and the NaN times. It leaves WasSecondLine, GaveUpBacking and the target
        /// fields untouched. A field that joins this group needs a reset here, or its value carries
        /// into the next backing task.
        /// </summary>
        public void StopsBacking()
        {
            Backs = null;
            BacksSince = float.NaN;
            HeldUpSince = float.NaN;
            ToItsEnd = false;
            SecondLine = false;
            SupportFront = -1;
            SupportAcross = float.NaN;
            LaneRoom = float.NaN;
            OwnFight = false;
            End = 0;
        }

        public bool MadeItsMove { get; set; }
        public bool GaveUpBacking { get; set; }
        public bool GaveUpForFace { get; set; }
        public int LeftTheLastOf { get; set; } = -1;
        /// <summary>
        /// Get-only and created with the block, so one LossWatch instance lasts as long as the
        /// block. Its contents may change, but the reference cannot be replaced.
        /// </summary>
        public LossWatch Losses { get; } = new LossWatch();
        public int GaveUpOn { get; set; } = -1;
        public float GaveUpAt { get; set; } = float.NaN;

        public BrainPost? ArcherPost { get; set; }
        public int Target { get; set; } = -1;

        public int FootHandoffTarget { get; set; } = -1;
        public float FootHandoffSince { get; set; }
        public float FootHandoffSide { get; set; }
        public Spot? FootHandoffWaypoint { get; set; }
        public bool FootHandoffEgress { get; set; }
        public bool FootHandoffRecovery { get; set; }
        public AdvanceBody? FootHandoffRecoveryOrigin { get; set; }
        /// <summary>
        /// This list and the array below have no initializer. They are null until assigned, unlike
        /// the -1 and NaN markers used elsewhere.
        /// </summary>
        public IReadOnlyList<Spot> FootHandoffRecoveryPath { get; set; }
        public int FootHandoffRecoveryLeg { get; set; }
        public bool FootHandoffRecoveryEndTask { get; set; }
        public AdvanceBody[] FootHandoffRecoveryField { get; set; }
        public AdvanceBody? FootHandoffRecoveryPose { get; set; }
        public Spot? FootHandoffRecoveryGoal { get; set; }
        public bool FootDetourRefused { get; set; }
        public int KeptClearOf { get; set; } = -1;

        public float ChargedAt { get; set; }
        public int StartMen { get; set; }
        public int MostMen { get; set; }

        public bool CoversOnFoot { get; set; }
        public Spot? CoverHold { get; set; }
        public Spot CoverHoldWas { get; set; }
        public float CoverPace { get; set; } = float.NaN;
        public float CoverHoldSeenAt { get; set; } = float.NaN;
        public int CoverLeftOn { get; set; } = -1;
        public float CoverLeftAt { get; set; } = float.NaN;
        public bool SaidSpent { get; set; }
        /// <summary>
        /// This set has no initializer and is null until a set is assigned.
        /// </summary>
        public HashSet<int> CoverSaidNo { get; set; }

        public int LordsOn { get; set; } = -1;
        public EdgeRoute? LordsRoute { get; set; }
        public int LordsLeg { get; set; }
        public bool LordsRoundHisCorner { get; set; }
        public bool LordsCharging { get; set; }

        public bool Committed { get; set; }
        public bool Retired { get; set; }
        public bool RetiredForHorse { get; set; }
        public float RefusedSince { get; set; } = float.NaN;
        public float HorseSeenAt { get; set; }
        public BrainPost? HorseSentBackFrom { get; set; }
        public float WasOff { get; set; } = float.NaN;
        public float WasOffAt { get; set; }
        public bool BreaksOff { get; set; }
        public float BrokeOffAt { get; set; }
        public int GoesInAt { get; set; } = -1;
        public int WentInAt { get; set; } = -1;
        public float LostHimSince { get; set; } = float.NaN;
        public bool Handed { get; set; }

        public Spot? HisPlace { get; set; }
        public Spot? HisFacing { get; set; }
        public float FrontRunIssuedAt { get; set; } = float.NegativeInfinity;

        public bool HasGiven { get; set; }
        public ArmyOrderKind GivenKind { get; set; }
        public Spot GivenPlace { get; set; }
        public Spot GivenFacing { get; set; }
        public bool GivenStands { get; set; }
        public int GivenTarget { get; set; }
        public bool GivenRuns { get; set; }
        public bool GivenKeepsArrangement { get; set; }
        public float GivenWidth { get; set; }

        public float OwnWidth { get; set; } = float.NaN;
        public float ReformWidth { get; set; } = float.NaN;
        public float LineWidth { get; set; } = float.NaN;
        public bool SecondLine { get; set; }
        public bool CompactSupport { get; set; }
        /// <summary>
        /// Computed from State rather than stored, so it cannot disagree with it. Only the Charging
        /// state makes it true.
        /// </summary>
        public bool ChargingNow => State == BlockState.Charging;
        public float ShallowWidth { get; set; }
        public float DressUntil { get; set; }
        public Spot DressAt { get; set; }
        public Spot DressFacing { get; set; }
        public bool WasSecondLine { get; set; }
        public float LeavesItSince { get; set; } = float.NaN;
        public float InPlaceSince { get; set; } = float.NaN;
    }

    /// <summary>
    /// InLine is the first member, so it is also default(BlockState). Block still sets it
    /// explicitly as State's initializer.
    /// </summary>
    private enum BlockState
    {
        InLine,
        Charging,
        Fought,
        Free
    }

    private enum LordsTaskKind
    {
        Charge,
        PutToFlight
    }

    /// <summary>
    /// BackUp is the zero member, so a default ReserveTaskKind reads as BackUp.
    /// </summary>
    private enum ReserveTaskKind
    {
        BackUp,
        CoverHorse,
        Opening,
        Archers,
        Riders,
        MenAtArms,
        Foot,
        Flank,
        HoldsTheFlank,
        CutsOff,
        Gap,
        Joins,
        Shooters,
        TakeBack,
        TakeShooter,
        TakeRider,
        TakeAtArms,
        TakeUnformed,
        Close,
        HoldLast
    }
}
