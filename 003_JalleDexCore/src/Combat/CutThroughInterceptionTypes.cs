namespace JalleDex.Core.Combat
{
  /// <summary>
  /// BlowDamage has no Unknown member, so Cut is 0 here but 1 in CutThroughDamageType. Casting a
  /// value between the two enums shifts it by one.
  /// </summary>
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
}
