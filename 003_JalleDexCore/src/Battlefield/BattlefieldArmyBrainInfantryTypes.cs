/*
 * Enumerations used when infantry approach and meet a foe: why an approach was refused, which
 * stage it has reached, which face makes contact, and a regiment's role, weapon, rank duty and
 * kind. Several of them start with Unknown or None at zero, so a field left at its default reads
 * as that member.
 */
namespace JalleDex.Core.Battlefield
{
  /// <summary>
  /// None is zero, so a default refusal value reads as no refusal.
  /// </summary>
  public enum InfantryApproachRefusal
  {
    None,
    InvalidInput,
    FaceTooSmall,
    InvalidLane,
    LaneTooNarrow,
    OutsideLane,
    NoLegalSpan,
    FinalBodyBlocked,
    InvalidTurnGeometry,
    InvalidTurnBody,
    TurnSweepBlocked,
    DestinationBlocked,
    InvalidObstacle,
    RouteBlocked
  }

  public enum InfantryApproachStage
  {
    Blocked,
    Dressing,
    Ready,
    Clashing,
    // Later pieces of the brain name the blocked stage by these.
    March = Blocked,
    Continue = Blocked,
    RoundCorner = Blocked
  }

  public enum InfantryContactFace
  {
    Front,
    Right,
    Rear,
    Left
  }

  public enum InfantryContactReadiness
  {
    Unknown,
    Ready,
    Unavailable
  }

  public enum InfantryCombatRole
  {
    Unknown,
    SpearLine,
    Assault,
    FootArcher
  }

  public enum InfantryFight
  {
    Over,
    GoesOn,
    OnAtAnother
  }

  public enum InfantryMeleeFootwork
  {
    KeepLane,
    CloseToReach,
    FightAtReach
  }

  public enum InfantryPrimaryWeapon
  {
    Unknown,
    Spear,
    OtherMelee
  }

  public enum InfantryRankRole
  {
    ShieldAndSpear,
    Shield,
    SupportingSpear,
    Other
  }

  /// <summary>
  /// None shares the value of Unknown and Levy that of Levies.
  /// </summary>
  public enum InfantryRegimentKind
  {
    Unknown,
    Levies,
    MenAtArms,
    Mixed,
    None = Unknown,
    Levy = Levies
  }

  public enum InfantrySpearDuty
  {
    None,
    SupportShieldFile,
    ReadyNativeBrace
  }
}
