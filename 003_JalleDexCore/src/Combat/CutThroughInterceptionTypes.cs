/*
 * Enums describing a blow that may cut through: its damage, attacker, collision, weapon family and
 * swing direction, and the reason it was rejected. BlowDamage and CutThroughDamageType list the
 * same three kinds, but the second puts Unknown at zero, so their values differ by one and a
 * numeric cast between them does not map Cut to Cut.
 */
namespace JalleDex.Core.Combat
{
  public enum BlowDamage
  {
    Cut,
    Pierce,
    Blunt
  }

  public enum CutThroughAttackerKind
  {
    Unknown,
    Player,
    Ai
  }

  public enum CutThroughCollisionState
  {
    Unknown,
    AgentHit,
    Blocked,
    Parried,
    WorldHit
  }

  public enum CutThroughDamageType
  {
    Unknown,
    Cut,
    Pierce,
    Blunt
  }

  public enum CutThroughWeaponFamily
  {
    Unknown,
    OneHandedSword,
    TwoHandedSword,
    OneHandedAxe,
    TwoHandedAxe,
    Polearm
  }

  public enum CutThroughSwingDirection
  {
    Unknown,
    Left,
    Right,
    Overhead
  }

  /// <summary>
  /// None is zero, so a default reason reads as not rejected.
  /// </summary>
  public enum CutThroughRejectionReason
  {
    None,
    MissingOptions,
    Disabled,
    AttackerNotAllowed,
    UnknownAttacker,
    WeaponNotAllowed,
    SwingDirectionNotAllowed,
    DamageTypeNotAllowed,
    CollisionNotEligible,
    ShieldHit,
    AlternativeAttack,
    PassiveAttack,
    InvalidDamage,
    InsufficientDamage,
    ArmorAbsorptionTooHigh,
    InvalidMomentum,
    NoRemainingMomentum
  }
}
