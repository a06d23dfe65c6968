/*
 * Contract for an army brain driven from outside: it is given a plan and a commander's martial and
 * boldness values, takes the field through one of the three TakeThe calls, and is ticked with the
 * current time and a read of its situation, returning the orders it wants issued. Its read-only
 * properties and per-id queries report phase, plan, counts and what each group is doing, and the
 * Take...News methods return lists of strings. Nullable results let a query report that it has
 * nothing for an id.
 */
namespace JalleDex.Core.Battlefield
{
  public interface IArmyBrain
  {
    Spot Anchor { get; }
    int AnchoredSide { get; }
    float ArchersFellBackAt { get; }
    string ArchersFellBackBecause { get; }
    float ArchersForward { get; }
    int BackedUpTheMiddle { get; }
    bool BetweenWaves { get; }
    bool BowsFiring { get; }
    bool CaptureInfantryDiagnostics { get; set; }
    bool Defending { get; }
    int FellBack { get; }
    bool FightBegun { get; }
    Spot Forward { get; }
    float FrameSpeed { get; }
    System.Nullable<Spot> GeneralsPlace { get; }
    System.Collections.Generic.IReadOnlyList<InfantryApproachDecision> InfantryApproachDecisions { get; }
    bool InfantryDiagnosticBetweenWaves { get; }
    float InfantryDiagnosticFirstContactAt { get; }
    bool InfantryDiagnosticLostABattle { get; }
    int LeftToOthers { get; }
    float LineGap { get; }
    System.Nullable<LordsInTheFight> LordsGo { get; }
    bool MoreToCome { get; }
    float MostBehind { get; }
    int OrdersGiven { get; }
    ArmyPhase Phase { get; }
    ArmyPlan Plan { get; }
    int ReformedInHand { get; }
    int Reforms { get; }
    float ReserveWentAt { get; }
    int SlowedForItsOwn { get; }
    float Speed { get; }
    TheStand Stand { get; }
    System.Collections.Generic.IReadOnlyList<int> StoodTurnedAway { get; }
    int WavesEnded { get; }
    int WentRoundTheEnd { get; }

    bool BowsWithin(float seconds);
    void CancelPendingFootCharge(int id);
    void CommandedBy(int martial, int boldness);
    System.Collections.Generic.IReadOnlyDictionary<int, int> CoverGoesFor();
    Spot FacingOf(in BrainPost post);
    void FightsBy(ArmyPlan plan);
    System.Nullable<int> FootTaskTargetOf(int id);
    void ForgetFrontRun(int id);
    System.Nullable<float> FormationPaceOf(int id);
    InfantryDiagnosticState[] GetInfantryDiagnosticState();
    void GiveAccount(SideReport into);
    System.Nullable<InfantryApproachPlan> InfantryApproachOf(int id);
    bool IsFree(int id);
    void ItsFightIsOver(int id);
    Spot PlaceOf(in BrainPost post);
    BrainPost PostAt(Spot place, Spot facing);
    void RejectOrder(in ArmyOrder order);
    ArrayRole RoleOf(int id);
    System.Nullable<(int Target, float GapSeen, bool Active)> RunInOf(int id);
    int ShootsAtOf(int id);
    bool ShootsFarOf(int id);
    float SteppedUpOf(int id);
    System.Collections.Generic.IReadOnlyList<string> TakeComposureNews();
    System.Collections.Generic.IReadOnlyList<string> TakeCoverNews();
    System.Collections.Generic.IReadOnlyList<string> TakeReserveNews();
    void TakeTheFieldAsDrawnUp(float now, in ArmySituation seen, bool stands);
    void TakeTheFieldWhereItStands(float now, in ArmySituation seen, bool stands);
    /// <summary>
    /// archersForward defaults to 0, so callers may leave it out; the default is fixed into each
    /// call site at compile time.
    /// </summary>
    void TakeTheStand(float now, in ArmySituation seen, Spot centre, Spot forward,
      DefensivePlan plan, int anchoredSide, float archersForward = 0f);
    /// <summary>
    /// Returns this moment's orders as a read-only list; seen, like the other in parameters, is
    /// passed by read-only reference, so the brain cannot reassign it.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<ArmyOrder> Tick(float now, in ArmySituation seen);
  }
}
